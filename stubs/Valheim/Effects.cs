// Stand-in for the game: sound and effect prefabs (ZSFX, EffectList, footsteps, thunder), the audio manager, localization and soft asset references.
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using UnityEngine;
using UnityEngine.Audio;

/// <summary>A sound effect prefab's settings: its clips and volume and pitch ranges (nothing is heard).</summary>
public class ZSFX : MonoBehaviour
{
    public AudioClip[] m_audioClips = new AudioClip[0];
    public float m_minVol = 1f;
    public float m_maxVol = 1f;
    public float m_minPitch = 1f;
    public float m_maxPitch = 1f;
}

/// <summary>The game's ambient audio: its mixer group and the ocean and wind loops.</summary>
public class AudioMan : MonoBehaviour
{
    public static AudioMan instance;
    public AudioMixerGroup m_ambientMixer;
    public AudioClip m_oceanAudio;
    public AudioClip m_windAudio;

    private void Awake()
    {
        instance = this;
    }
}

/// <summary>A list of effect prefabs (sounds, particles) made together.</summary>
[Serializable]
public class EffectList
{
    [Serializable]
    public class EffectData
    {
        public GameObject m_prefab;
        public bool m_enabled = true;
    }

    public EffectData[] m_effectPrefabs = new EffectData[0];
}

/// <summary>A creature's footstep effects.</summary>
public class FootStep : MonoBehaviour
{
    [Serializable]
    public class StepEffect
    {
        public GameObject[] m_effectPrefabs = new GameObject[0];
    }

    public List<StepEffect> m_effects = new List<StepEffect>();
}

/// <summary>A storm's thunder, on a weather's environment object.</summary>
public class Thunder : MonoBehaviour
{
    public EffectList m_thunderEffect = new EffectList();
}

/// <summary>Turns $tokens into the words of the loaded language.</summary>
public class Localization
{
    private static readonly Regex s_token = new Regex(@"\$[A-Za-z0-9_]+");
    public static Localization instance { get; } = new Localization();
    /// <summary>Words by token, without the $.</summary>
    public readonly Dictionary<string, string> m_words = new Dictionary<string, string>();

    public void AddWord(string key, string value) => m_words[key.TrimStart('$')] = value;

    /// <summary>Each known $token becomes its word; unknown ones stay as they are.</summary>
    public string Localize(string text)
    {
        if (string.IsNullOrEmpty(text))
        {
            return text ?? "";
        }
        return s_token.Replace(text, m => m_words.TryGetValue(m.Value.Substring(1), out string word) ? word : m.Value);
    }
}

namespace SoftReferenceableAssets
{
    /// <summary>A reference to an asset that is only at hand between Load and Release.</summary>
    public struct SoftReference<T> where T : UnityEngine.Object
    {
        private readonly T m_asset;
        private int m_loads;

        public SoftReference(T asset)
        {
            m_asset = asset;
            m_loads = 0;
        }

        public bool IsValid => (UnityEngine.Object)m_asset != null;

        public string Name => IsValid ? m_asset.name : "";

        /// <summary>The asset while loaded, else null.</summary>
        public T Asset => m_loads > 0 ? m_asset : null;

        public void Load() => m_loads++;

        public void Release() => m_loads = Math.Max(0, m_loads - 1);
    }
}
