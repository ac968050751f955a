// Stand-in for the Unity engine: the UnityEngine.EventSystems and UnityEngine.SocialPlatforms namespaces.
// src/ imports both but names none of their types; a marker type makes each namespace exist.
namespace UnityEngine.EventSystems
{
    internal static class NamespaceMarker { }
}

namespace UnityEngine.SocialPlatforms
{
    internal static class NamespaceMarker { }
}
