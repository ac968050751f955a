/*
 * Plays game sound effects through ten 2D AudioSources added to a host object, finding each sound
 * by name from ZSFX components in loaded prefabs. Play takes a name, PlayEffects takes an
 * EffectList, and both turn it into a Sound record that FromSfx builds from a ZSFX and m_sounds
 * caches per key. Both then pass the record to PlaySound, which picks a source, a random clip and
 * a random pitch. Source 0 is kept for footsteps and the other nine are reused in turn. Nothing is
 * heard while Plugin.Sounds is off, because PlaySound checks it again.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Audio;
using Random = UnityEngine.Random;

namespace SnakewaySurfer
{
    internal sealed class SurfAudio
    {
        /// <summary>
        /// Playback settings taken from one ZSFX. FromSfx only builds one with at least one clip,
        /// so PlaySound can index Clips without a length check.
        /// </summary>
        private sealed class Sound
        {
            public AudioClip[] Clips = Array.Empty<AudioClip>();
            public float Volume = 1f;
            public float MinPitch = 1f;
            public float MaxPitch = 1f;
            public AudioMixerGroup Mixer;
        }

        /// <summary>
        /// Maps a root object's name to the first ZSFX found under it, and is shared by all
        /// instances. It stays null until a lookup misses the prefab path and is filled only while
        /// null, so ZSFX objects loaded after that are not in it.
        /// </summary>
        private static Dictionary<string, ZSFX> s_byName;

        private readonly AudioSource[] m_sources;
        private readonly Dictionary<string, Sound> m_sounds = new Dictionary<string, Sound>();
        /// <summary>
        /// Starts at 1 because slot 0 belongs to footsteps.
        /// </summary>
        private int m_next = 1;

        public SurfAudio(GameObject host)
        {
            // Slot 0 is for footsteps and slots 1 to 9 are shared in turn, so at most nine other
            // sounds overlap.
            m_sources = new AudioSource[10];
            for (int a = 0; a < m_sources.Length; a++)
            {
                AudioSource source = host.AddComponent<AudioSource>();
                source.playOnAwake = false;
                // No distance attenuation: the sounds are played as 2D.
                source.spatialBlend = 0f;
                source.loop = false;
                m_sources[a] = source;
            }
        }

        /// <summary>
        /// Looks first for a prefab of that exact name and takes a ZSFX on it or on any child,
        /// inactive ones included. Only on a miss does it fall back to the root-name map.
        /// </summary>
        private static ZSFX FindSfx(string name)
        {
            GameObject prefab = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(name) : null;
            if (prefab != null)
            {
                ZSFX inside = prefab.GetComponentInChildren<ZSFX>(true);
                if (inside != null)
                {
                    return inside;
                }
            }
            if (s_byName == null)
            {
                s_byName = new Dictionary<string, ZSFX>();
                foreach (ZSFX found in Resources.FindObjectsOfTypeAll<ZSFX>())
                {
                    if (found == null) { continue; }
                    // Keyed by the root object's name, so the name passed in must match that root.
                    // When several ZSFX share a root, the first one enumerated wins.
                    string root = found.transform.root.gameObject.name;
                    if (!s_byName.ContainsKey(root))
                    {
                        s_byName[root] = found;
                    }
                }
            }
            ZSFX result;
            if (s_byName.TryGetValue(name, out result) && result != null)
            {
                return result;
            }
            return null;
        }

        private Sound Load(string name)
        {
            Sound cached;
            if (m_sounds.TryGetValue(name, out cached))
            {
                return cached;
            }
            // A missing sound is cached as null too, so the search and the warning happen once per
            // name, not on every call.
            Sound built = FromSfx(FindSfx(name));
            if (built == null)
            {
                Plugin.Log.LogWarning("Sound " + name + " not found; it stays silent.");
            }
            m_sounds[name] = built;
            return built;
        }

        private static Sound FromSfx(ZSFX sfx)
        {
            if (sfx == null)
            {
                return null;
            }
            AudioSource source = sfx.GetComponent<AudioSource>();
            // Clips come from m_audioClips when it has any, else from the AudioSource's own clip.
            // With neither, no Sound is made.
            AudioClip[] clips = sfx.m_audioClips != null && sfx.m_audioClips.Length > 0
                ? sfx.m_audioClips
                : (source != null && source.clip != null) ? new AudioClip[] { source.clip } : new AudioClip[0];
            if (clips.Length == 0)
            {
                return null;
            }
            // Volume is the midpoint of the ZSFX volume range, clamped to 0..1, times the source
            // volume. For example, m_minVol 0.6 and m_maxVol 1.0 give 0.8, and a source volume of
            // 0.5 makes that 0.4.
            return new Sound
            {
                Clips = clips,
                Volume = Mathf.Clamp01((sfx.m_minVol + sfx.m_maxVol) * 0.5f) * (source != null ? source.volume : 1f),
                MinPitch = sfx.m_minPitch,
                MaxPitch = sfx.m_maxPitch,
                Mixer = source != null ? source.outputAudioMixerGroup : null
            };
        }

        public void PlayEffects(EffectList effects, float volume = 1f, float pitch = 1f)
        {
            if (effects == null || effects.m_effectPrefabs == null)
            {
                return;
            }
            foreach (EffectList.EffectData effect in effects.m_effectPrefabs)
            {
                if (effect == null || effect.m_prefab == null || !effect.m_enabled)
                {
                    continue;
                }
                ZSFX inside = effect.m_prefab.GetComponentInChildren<ZSFX>(true);
                if (inside == null)
                {
                    continue;
                }
                // The "prefab:" prefix keeps these entries apart from names cached by Load in the
                // same dictionary. A null from FromSfx is cached as well, and PlaySound then skips
                // it.
                string key = "prefab:" + effect.m_prefab.name;
                if (!m_sounds.ContainsKey(key))
                {
                    m_sounds[key] = FromSfx(inside);
                }
                PlaySound(m_sounds[key], volume, pitch, false);
            }
        }

        public void Play(string name, float volume = 1f, float pitch = 1f, bool step = false)
        {
            if (!Plugin.Sounds.Value || string.IsNullOrEmpty(name))
            {
                return;
            }
            Sound sound = null;
            // Names joined by '|' are tried left to right and the first one that loads is played,
            // so "a|b" plays b only when a is not found.
            foreach (string choice in name.Split(new char[] { '|' }))
            {
                sound = Load(choice);
                if (sound != null)
                {
                    break;
                }
            }
            PlaySound(sound, volume, pitch, step);
        }

        private void PlaySound(Sound sound, float volume, float pitch, bool step)
        {
            if (sound == null || !Plugin.Sounds.Value)
            {
                return;
            }
            AudioSource source;
            if (step)
            {
                // One dedicated source for footsteps.
                source = m_sources[0];
            }
            else
            {
                source = m_sources[m_next];
                // Cycles through 1..9 and wraps back to 1, so after slot 9 comes slot 1, never
                // slot 0.
                m_next = m_next + 1 < m_sources.Length ? m_next + 1 : 1;
            }
            // Stopping first cuts off whatever the reused source was still playing, so the oldest
            // of the overlapping sounds gives way.
            source.Stop();
            source.outputAudioMixerGroup = sound.Mixer;
            // The int overload of Random.Range excludes its upper bound, which keeps the index
            // within 0..Length-1.
            source.clip = sound.Clips[Random.Range(0, sound.Clips.Length)];
            source.pitch = Random.Range(sound.MinPitch, sound.MaxPitch) * pitch;
            // The volume is clamped to 0..1 after the caller's factor and Plugin.SoundVolume are
            // applied, so factors above 1 can't push it past full.
            source.volume = Mathf.Clamp01(sound.Volume * volume * Plugin.SoundVolume.Value);
            source.Play();
        }
    }
}
