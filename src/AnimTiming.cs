/*
 * Works out, for each animator and trigger, how many seconds pass between firing an attack trigger
 * and the moment its clip reaches the blow event, and caches the answer. A clip's blow time comes
 * from HitTime and is cached per clip. A trigger's delay can come from several paths. Delay
 * guesses it by matching clip names, Prewarm measures it by stepping the animator, Learn
 * overwrites it with an observed value, and Estimate fills it only when nothing is known yet.
 * Delays are keyed by controller name plus trigger, so animators that share a controller name also
 * share timings.
 */
using System.Collections.Generic;
using UnityEngine;

namespace SnakewaySurfer
{
    /// <summary>
    /// Knows, for an animation trigger, how long until the weapon actually meets the target.
    /// </summary>
    internal static class AnimTiming
    {
        // Animation event names that mark the blow.
        private const string HitEvent = "OnAttackTrigger";
        private const string HitEventShort = "Hit";

        /// <summary>
        /// Delays keyed by Key(). A value stored here is returned by Delay as is, and its presence
        /// makes Prewarm and Estimate skip that trigger.
        /// </summary>
        private static readonly Dictionary<string, float> s_delay = new Dictionary<string, float>();
        /// <summary>
        /// Blow time per clip. A -1 is stored for clips without a blow event so their events are
        /// not scanned again.
        /// </summary>
        private static readonly Dictionary<AnimationClip, float> s_hitTime = new Dictionary<AnimationClip, float>();
        /// <summary>
        /// Keys already logged by ReportMissing, so each animator and trigger pair is reported
        /// once.
        /// </summary>
        private static readonly HashSet<string> s_reported = new HashSet<string>();

        private static string Key(Animator anim, string trigger)
        {
            RuntimeAnimatorController ctrl = anim.runtimeAnimatorController;
            // Falls back to the GameObject name when there is no controller. For example,
            // controller "Troll" with trigger "attack_slam" gives "Troll|attack_slam".
            return (ctrl != null ? ctrl.name : anim.gameObject.name) + "|" + trigger;
        }

        /// <summary>When a clip's weapon reaches the hit, read from the clip's own events.</summary>
        public static float HitTime(AnimationClip clip)
        {
            // Checked before the cache lookup, because a null dictionary key would throw.
            if (clip == null) return -1f;
            if (s_hitTime.TryGetValue(clip, out float t)) return t;

            t = -1f;
            foreach (var ev in clip.events)
            {
                if (ev.functionName != HitEvent && ev.functionName != HitEventShort) continue;
                // Keeps the earliest matching event. Events at 0.40 s and 0.25 s give 0.25 s.
                if (t < 0f || ev.time < t) t = ev.time;
            }
            s_hitTime[clip] = t;

            // Runs only on the first call for a clip, since later calls return from the cache. It
            // lists the clip's events when some exist but none is a recognised blow event.
            if (t < 0f && clip.events.Length > 0)
                Plugin.Log.LogInfo($"Clip '{clip.name}' ({clip.length:0.00} s) events: " +
                    string.Join(", ", System.Array.ConvertAll(clip.events, e =>
                        $"{e.functionName}({e.stringParameter}{e.intParameter})@{e.time:0.00}")));
            return t;
        }

        /// <summary>Seconds from firing the trigger to the hit, from the clip it plays.</summary>
        public static float Delay(Animator anim, string trigger, float fallback)
        {
            // The fallback is never cached, so a later call tries again.
            if (anim == null || string.IsNullOrEmpty(trigger)) return fallback;
            string key = Key(anim, trigger);
            if (s_delay.TryGetValue(key, out float d)) return d;

            float guessed = Guess(anim, trigger);
            if (guessed > 0f)
            {
                // Adds 0.1 s to the clip's blow time, so a blow at 0.45 s gives 0.55 s. Once
                // cached, this guess also stops Prewarm from measuring the trigger.
                s_delay[key] = guessed + 0.1f;
                Plugin.Log.LogInfo($"Attack timing {key}: guessed {guessed + 0.1f:0.00} s from its clip.");
                return guessed + 0.1f;
            }
            return fallback;
        }

        // Finds the clip whose name best matches the trigger and reads when its blow lands.
        private static float Guess(Animator anim, string trigger)
        {
            RuntimeAnimatorController ctrl = anim.runtimeAnimatorController;
            if (ctrl == null) return -1f;

            string want = Normal(trigger);
            // Replace is case-sensitive, so only lowercase "attack" is removed. For "attack_slam",
            // want is "attackslam" and bare is "slam".
            string bare = Normal(trigger.Replace("attack", ""));
            AnimationClip best = null;
            int bestScore = 0;

            foreach (AnimationClip clip in ctrl.animationClips)
            {
                // Clips without a blow event never compete.
                if (HitTime(clip) < 0f) continue;
                string name = Normal(clip.name);
                // For "Troll_Attack_Slam", normalised to "trollattackslam", the name ends with
                // "attackslam" and scores 3. A clip named "slam_heavy" contains "slam" and scores
                // 1. Because the comparison is strict and bestScore starts at 0, a score of 0 is
                // never chosen and ties keep the earlier clip.
                int score = name.EndsWith(want) ? 3
                    : bare.Length > 0 && name.EndsWith(bare) ? 2
                    : bare.Length > 0 && name.Contains(bare) ? 1 : 0;
                if (score > bestScore) { best = clip; bestScore = score; }
            }
            return best != null ? HitTime(best) : -1f;
        }

        private static string Normal(string s)
        {
            return s.ToLowerInvariant().Replace("_", "").Replace(" ", "");
        }

        /// <summary>Plays each trigger through the controller and times how long until its clip reaches the blow.</summary>
        public static void Prewarm(Animator anim, IEnumerable<string> triggers)
        {
            if (anim == null || anim.runtimeAnimatorController == null) return;

            var declared = new HashSet<string>();
            // Only declared trigger parameters are collected, so undeclared names are never fired.
            foreach (AnimatorControllerParameter p in anim.parameters)
                if (p.type == AnimatorControllerParameterType.Trigger) declared.Add(p.name);

            bool played = false;
            foreach (string trigger in triggers)
            {
                // Triggers that already have a stored delay are skipped, so Prewarm never
                // overwrites a value.
                if (string.IsNullOrEmpty(trigger) || !declared.Contains(trigger) || s_delay.ContainsKey(Key(anim, trigger))) continue;

                played = true;
                // Rebind followed by a zero-length Update resets the animator to its default state
                // before each trigger, so every measurement starts from the same pose.
                anim.Rebind();
                anim.Update(0f);
                anim.SetTrigger(trigger);

                const float step = 1f / 60f;
                float t = 0f;
                // Runs 240 steps of 1/60 s, simulating at most 4 s. If no clip with a blow starts
                // in that time, nothing is recorded for the trigger.
                for (int i = 0; i < 240; i++)
                {
                    anim.Update(step);
                    t += step;
                    float left = Remaining(anim);
                    if (left >= 0f)
                    {
                        // The elapsed time plus what is left of the clip. If a clip with 0.30 s to
                        // its blow starts after 10 steps (about 0.167 s), the stored delay is
                        // about 0.47 s.
                        s_delay[Key(anim, trigger)] = t + left;
                        Plugin.Log.LogInfo($"Attack timing {Key(anim, trigger)}: {t + left:0.00} s, played through the animator.");
                        break;
                    }
                }
            }

            // Resets the animator once more so it is not left mid-attack, but only if some trigger
            // was actually fired.
            if (played)
            {
                anim.Rebind();
                anim.Update(0f);
            }
        }

        /// <summary>Record, measured against what the clip does on its own, how long until its hit.</summary>
        public static void Learn(Animator anim, string trigger, float delay)
        {
            string key = Key(anim, trigger);
            // Logs only for a new key or a change of more than 0.15 s, yet the value is always
            // stored. An old value of 0.50 and a new one of 0.60 are stored silently.
            if (!s_delay.TryGetValue(key, out float old) || Mathf.Abs(old - delay) > 0.15f)
                Plugin.Log.LogInfo($"Attack timing {key}: blow {delay:0.00} s after the trigger (was {(s_delay.ContainsKey(key) ? old.ToString("0.00") : "unknown")}).");
            s_delay[key] = delay;
        }

        public static void ReportMissing(Animator anim, string trigger)
        {
            // HashSet.Add returns false for a key it already holds.
            if (!s_reported.Add(Key(anim, trigger))) return;
            Plugin.Log.LogInfo($"Attack animation '{trigger}' on {anim.gameObject.name} didn't reach a blow (no OnAttackTrigger clip played).");
        }

        /// <summary>Assume the hit part way through a clip we can't read, recording it as measured.</summary>
        public static void Estimate(Animator anim, string trigger, float delay, string clip)
        {
            string key = Key(anim, trigger);
            // Unlike Learn, this never replaces an existing value.
            if (!s_delay.ContainsKey(key))
            {
                Plugin.Log.LogInfo($"Attack timing {key}: no blow marked in '{clip}', so about {delay:0.00} s (a little before the middle of the clip).");
                s_delay[key] = delay;
            }
        }

        /// <summary>Seconds until the playing clip reaches its blow, at its own pace.</summary>
        public static float Remaining(Animator anim)
        {
            for (int layer = 0; layer < anim.layerCount; layer++)
            {
                // The base layer is always read. Other layers are skipped below 1% weight.
                if (layer > 0 && anim.GetLayerWeight(layer) < 0.01f) continue;

                // During a transition, the destination state is the one read.
                bool next = anim.IsInTransition(layer);
                var clips = next ? anim.GetNextAnimatorClipInfo(layer) : anim.GetCurrentAnimatorClipInfo(layer);
                var state = next ? anim.GetNextAnimatorStateInfo(layer) : anim.GetCurrentAnimatorStateInfo(layer);

                foreach (var info in clips)
                {
                    float hit = HitTime(info.clip);
                    if (hit < 0f || info.clip.length <= 0f) continue;

                    // The modulo keeps the position inside the current loop. A normalizedTime of
                    // 2.25 on a 1.2 s clip gives 0.3 s.
                    float now = (state.normalizedTime % 1f) * info.clip.length;
                    float rate = Rate(anim, state);
                    // The first clip with a blow event wins, not the heaviest one. Once the blow
                    // time is past, the result is 0 rather than negative.
                    return Mathf.Max(0f, (hit - now) / rate);
                }
            }
            // A result of -1 means no weighted layer is playing a clip with a blow event.
            return -1f;
        }

        private static float Rate(Animator anim, AnimatorStateInfo state)
        {
            // Abs makes reverse playback count at its forward pace. The floors keep the result at
            // 0.05 or above, so Remaining never divides by zero. A state speed of 1, a multiplier
            // of 1.5 and an animator speed of 0.8 give a rate of 1.2.
            return Mathf.Max(0.05f, Mathf.Abs(state.speed * state.speedMultiplier) * Mathf.Max(0.05f, anim.speed));
        }

        /// <summary>The clip the controller is most strongly playing on its base layer.</summary>
        public static AnimationClip Playing(Animator anim)
        {
            // Returns the heaviest clip, or null when the layer reports no clips.
            var clips = anim.IsInTransition(0) ? anim.GetNextAnimatorClipInfo(0) : anim.GetCurrentAnimatorClipInfo(0);
            AnimationClip best = null;
            float bestWeight = -1f;
            foreach (var info in clips)
            {
                if (info.clip != null && info.weight > bestWeight) { best = info.clip; bestWeight = info.weight; }
            }
            return best;
        }

        /// <summary>A non-looping clip on the base layer other than the given one, with its position and rate.</summary>
        public static bool NewClip(Animator anim, AnimationClip before, out AnimationClip clip, out float now, out float rate)
        {
            bool next = anim.IsInTransition(0);
            var clips = next ? anim.GetNextAnimatorClipInfo(0) : anim.GetCurrentAnimatorClipInfo(0);
            var state = next ? anim.GetNextAnimatorStateInfo(0) : anim.GetCurrentAnimatorStateInfo(0);

            foreach (var info in clips)
            {
                if (info.clip == null || info.clip == before) continue;
                // Skips looping clips and clips shorter than 0.2 s.
                if (info.clip.isLooping || info.clip.length < 0.2f) continue;
                clip = info.clip;
                now = (state.normalizedTime % 1f) * info.clip.length;
                rate = Rate(anim, state);
                return true;
            }
            // Out parameters must be assigned on every path, so defaults are set, with a rate of
            // 1.
            clip = null; now = 0f; rate = 1f;
            return false;
        }
    }
}
