// Stand-in for the Unity engine: the EventSystems and SocialPlatforms namespaces, which src/ imports but whose types it never names.
namespace UnityEngine.EventSystems
{
    internal static class NamespaceMarker { }
}

namespace UnityEngine.SocialPlatforms
{
    internal static class NamespaceMarker { }
}
