// Stand-in for the Unity engine: audio clips with their samples, audio sources and the listener (nothing is heard).
using System;

namespace UnityEngine;

/// <summary>A sound: interleaved samples at a frequency.</summary>
public sealed class AudioClip : Object
{
    float[] m_data = new float[0];

    public int samples { get; private set; }
    public int channels { get; private set; } = 1;
    public int frequency { get; private set; } = 44100;

    /// <summary>A clip of lengthSamples samples per channel, silent until SetData.</summary>
    public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream)
        => new AudioClip { name = name, samples = lengthSamples, channels = channels, frequency = frequency, m_data = new float[lengthSamples * channels] };

    public bool SetData(float[] data, int offsetSamples)
    {
        int at = offsetSamples * channels;
        if (data == null || at < 0 || at >= m_data.Length) return false;
        Array.Copy(data, 0, m_data, at, Math.Min(data.Length, m_data.Length - at));
        return true;
    }
}

/// <summary>Plays a clip: keeps its settings and playing state.</summary>
public class AudioSource : Behaviour
{
    float m_started = -1f;

    public AudioClip clip { get; set; }
    public float volume { get; set; } = 1f;
    public float pitch { get; set; } = 1f;
    public bool loop { get; set; }
    public bool playOnAwake { get; set; } = true;
    public float spatialBlend { get; set; }
    public Audio.AudioMixerGroup outputAudioMixerGroup { get; set; }

    public void Play() => m_started = Time.time;
    public void Stop() => m_started = -1f;
}

/// <summary>The listener: only its global pause flag.</summary>
public class AudioListener : Behaviour
{
    public static bool pause { get; set; }
}
