// Stand-in for the Unity engine: the UnityEngine.Audio mixer group (a named output).
namespace UnityEngine.Audio;

public class AudioMixerGroup : Object
{
}
