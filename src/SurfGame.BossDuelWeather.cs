/*
 * Runs the boss's close-quarters duel and the parry counter-combo, places and builds crypt lava
 * beds, fades boss weather in and out, and holds the run's FX, camera and start/stop entry points.
 * Each frame UpdateDuel keeps the boss at a stand-off distance ahead of the player and lets it
 * swing at a locked lane. A well-timed block hands control to StartCombo and UpdateCombo, whose
 * blows end in BossHit. UpdateBossWeather returns a fading weight that ApplyBossWeather uses to
 * blend fog and light toward the boss's environment, while StartWeather and ClearWeather own the
 * particle copies in m_weatherObjects. Begin builds the game object and Stop destroys it.
 */
using System;
using System.Collections.Generic;
using BepInEx;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.SceneManagement;

namespace SnakewaySurfer
{
    internal sealed partial class SurfGame : MonoBehaviour
    {
        private void UpdateDuel(float dt, BossDef def)
        {
            // The boss object is gone, so duel, combo and recede state are all reset so nothing
            // keeps tracking it.
            if (m_bossGo == null)
            {
                EndDuel(false);
                EndCombo();
                m_recede = 0f;
                return;
            }
            // Eases toward 1 at 1.2 per second, so a full pull from 0 takes about 0.83 s.
            m_duelPull = Mathf.MoveTowards(m_duelPull, 1f, dt * 1.2f);
            // Stand-off is 0.9 of the boss's height but never under 5: height 8 gives 7.2, and
            // without boss info 4 × 0.9 = 3.6 is raised to 5.
            float standOff = Mathf.Max(5f, (m_bossInfo != null ? m_bossInfo.Height : 4f) * 0.9f);
            // The Lerp with dt × 2.5 closes a fixed fraction of the gap each frame, so the boss
            // slows as it nears the stand-off.
            if (Dueling || InCombo) m_bossOff = Mathf.Lerp(m_bossOff, standOff, dt * 2.5f);
            else
            {
                m_recede -= dt;
                float ahead = BossDistance(def);
                // Moves back out to its normal distance at a speed of at least 8, or fast enough
                // to cross the gap in about 1.2 s: ahead 30 and stand-off 6 give (30 − 6) / 1.2 =
                // 20 per second.
                m_bossOff = Mathf.MoveTowards(m_bossOff, ahead, dt * Mathf.Max(8f, (ahead - standOff) / 1.2f));
                // Once the boss is within 0.3 of its normal spot, the recede countdown is cleared.
                if (Mathf.Abs(m_bossOff - ahead) < 0.3f) m_recede = 0f;
            }
            m_bossZ = m_z + m_bossOff;
            if (m_bossThing != null) m_bossThing.Z = m_bossZ;
            // While a swing is in flight the boss slides toward the targeted lane, otherwise
            // toward the player's lane, at 60% of the lane offset and 4 units per second.
            float x = Mathf.MoveTowards(m_bossGo.transform.localPosition.x,
                LaneX(m_duelLand >= 0f ? m_duelLane : m_lane) * 0.6f, dt * 4f);
            // Flies(def) true gives no lift here; any other boss is raised by 0.4 of def.Fly.
            float fly = Flies(def) ? 0f : def.Fly * 0.4f;
            m_bossGo.transform.localPosition = new Vector3(x, RoadY(m_bossZ) + fly, m_bossZ);
            // A 180° yaw turns the boss to face −z, back toward the player behind it, at up to
            // 360° per second.
            m_bossGo.transform.localRotation = Quaternion.RotateTowards(m_bossGo.transform.localRotation,
                Quaternion.Euler(0f, 180f, 0f), 360f * dt);
            // Forward speed is 0 during the combo so the boss's run animation stops while it is
            // struck.
            if (m_bossAnim != null) SetParam(m_bossAnim, "forward_speed", InCombo ? 0f : m_speed);
            if (InCombo) { UpdateCombo(dt, def); return; }
            if (!Dueling) return;
            // A negative m_duelLand means no swing is pending, so the boss counts down to its next
            // one.
            if (m_duelLand < 0f)
            {
                m_duelTimer -= dt;
                if (m_duelTimer <= 0f) DuelSwing(def);
                return;
            }
            m_duelLand -= dt;
            // The marker is re-placed every frame because m_z advances, keeping it 0.6 ahead of
            // the player on the locked lane.
            if (m_duelMarker != null) PlaceMarker(m_duelMarker, m_duelLane, m_z + 0.6f);
            if (m_duelLand > 0f) return;
            // Reset to the −1 sentinel so later frames wait on m_duelTimer again instead of
            // landing twice.
            m_duelLand = -1f;
            if (m_duelMarker != null) { UnityEngine.Object.Destroy(m_duelMarker); m_duelMarker = null; }
            m_shake = Mathf.Max(m_shake, 0.2f);
            if (def.StrikeSfx.Length > 0) m_audio.Play(def.StrikeSfx, 0.8f, 1f, false);
            // Every landed swing uses up one try, whether it hits, misses or is parried.
            m_duelTries--;
            // Compares the player's current x, not lane, with the locked lane's centre, so moving
            // during the windup dodges; a 1.3 tolerance covers a player mid-slide.
            bool hit = Mathf.Abs(m_x - LaneX(m_duelLane)) < 1.3f;
            // A parry needs the swing to connect, the block to be held, and the block pressed no
            // more than ParryWindowNow seconds before the landing.
            if (hit && m_blocking && m_runTime - m_blockPressed <= ParryWindowNow)
            {
                // A parried swing ends the duel and opens a counter: the player lands a combo on the boss (UpdateCombo).
                PlayBlock(true);
                Flash(new Color(1f, 0.95f, 0.75f), 0.6f);
                m_blockXp += 2f;
                Plugin.Log.LogInfo("Parried " + def.Name + ": counter.");
                EndDuel(false);
                StartCombo(def);
                return;
            }
            // An unparried hit goes through Hit with the boss as the crash source; the tries check
            // below still runs afterwards.
            if (hit) Hit(new Thing { Label = def.Name, CrashText = def.Name + " struck you down! (Parry its swing: block just before it lands.)" }, def.Name + " struck you down! (Parry its swing: block just before it lands.)");
            // With no tries left the duel ends with EndDuel(true) rather than the false used for
            // parries and a missing boss.
            if (m_duelTries <= 0) { EndDuel(true); return; }
            // The next swing starts 0.7 s after this one lands.
            m_duelTimer = 0.7f;
        }

        // The boss's swing at the player's lane: a flier claws or bites, others use a melee attack.
        private void DuelSwing(BossDef def)
        {
            // For a flier the order of claw and bite is a 50/50 coin flip; other bosses get a
            // fixed list of melee names.
            string terms = Flies(def)
                ? (UnityEngine.Random.value < 0.5f ? "claw|bite" : "bite|claw")
                : "attack|punch|swing|slam|melee|claw|bite";
            CreatureAttack atk = BossAttackFor(terms);
            // Landing time comes from the animation's timing with 1.1 s as the default, clamped to
            // 0.8–1.8 s: a strike at 2.4 s lands at 1.8 s.
            float land = (Mathf.Clamp(atk != null && m_bossAnim != null ? AnimTiming.Delay(m_bossAnim, atk.Animation, 1.1f) : 1.1f, 0.8f, 1.8f));
            // The target lane is locked now, so the player must change lanes after the swing
            // starts to dodge.
            m_duelLane = m_lane;
            m_duelLand = land;
            // Animation and sound are only used when the boss is visible, that is when
            // m_bossHidden is not positive.
            if (atk != null && m_bossAnim != null && m_bossHidden <= 0f)
            {
                // Watched: the landing time follows what is left of the animation.
                TriggerWatched(m_bossAnim, atk.Animation, left =>
                {
                    // Only updates a swing that is still pending, so a late callback cannot revive
                    // a swing that has already landed and reset to −1.
                    if (m_duelLand > 0f) m_duelLand = Mathf.Clamp(left, 0.6f, 2f);
                });
                AttackSound(atk, false, 0.9f);
            }
            // The marker is destroyed in UpdateDuel when the swing lands.
            m_duelMarker = MakeMarker(m_duelLane, m_z + 0.6f, 3f, m_markerMaterial);
        }

        // The counter after a parry: the boss staggers and the player strikes it three times; the last blow hits it
        // for real (BossHit).
        private void StartCombo(BossDef def)
        {
            // No counter when the boss is gone or m_bossSink is non-negative.
            if (m_bossGo == null || m_bossSink >= 0f) return;
            // Arms for melee only when nothing is wielded; EndCombo unwields again.
            if (m_wielded == null) ArmForMelee(def);
            m_comboWeapon = SwingWeapon();
            m_comboStep = 0;
            // The first swing comes after 0.2 s, and −1 means no blow is in flight.
            m_comboTimer = 0.2f;
            m_comboBlowIn = -1f;
            // Freezes the offset at the boss's current distance so the stand-off Lerp in
            // UpdateDuel continues smoothly from there.
            m_bossOff = m_bossZ - m_z;
            if (m_bossAnim != null) SetTrigger(m_bossAnim, "stagger");
            m_audio.Play("sfx_creature_stagger|sfx_unarmed_blocked", 0.8f, 0.9f, false);
            // Pushes the boss's attack and hit timers to at least 99 s so they cannot fire
            // mid-combo; UpdateCombo sets real values when it ends.
            m_bossAttackTimer = Mathf.Max(m_bossAttackTimer, 99f);
            m_bossHitTimer = Mathf.Max(m_bossHitTimer, 99f);
        }

        private void UpdateCombo(float dt, BossDef def)
        {
            // A blow in flight counts down and lands once it crosses zero.
            if (m_comboBlowIn >= 0f)
            {
                m_comboBlowIn -= dt;
                if (m_comboBlowIn < 0f)
                {
                    // Only the last blow calls BossHit; the earlier ones just stagger the boss.
                    ComboBlow(def, m_comboStep >= ComboBlows);
                    // If that blow left the boss sinking or removed, the combo ends at once
                    // instead of waiting for the remaining timer.
                    if (m_bossSink >= 0f || m_boss == null) { EndCombo(); RollAway(); return; }
                }
            }
            m_comboTimer -= dt;
            // The next swing waits for both the swing timer and any blow still in flight.
            if (m_comboTimer > 0f || m_comboBlowIn >= 0f) return;
            if (m_comboStep < ComboBlows)
            {
                // The player's swing: the blow lands when the animation's strike does.
                string trig = SwingTrigger(m_comboWeapon, m_comboStep);
                // The blow lands at the animation's strike, defaulting to 0.32 s and clamped to
                // 0.15–0.6 s, or 0.3 s with no trigger or animator.
                float strike = trig != null && m_avatarAnim != null ? Mathf.Clamp(AnimTiming.Delay(m_avatarAnim, trig, 0.32f), 0.15f, 0.6f) : 0.3f;
                // The watched callback only retimes a blow that is still pending, clamped to
                // 0.1–0.7 s.
                if (trig != null && m_avatarAnim != null) TriggerWatched(m_avatarAnim, trig, left => { if (m_comboBlowIn > 0f) m_comboBlowIn = Mathf.Clamp(left, 0.1f, 0.7f); });
                m_comboBlowIn = strike;
                m_comboStep++;
                // The gap to the next swing is the strike time plus 0.22 s, or plus 0.5 s after
                // the last: a 0.3 s strike gives 0.52 s between swings and 0.8 s before the combo
                // closes.
                m_comboTimer = strike + (m_comboStep == ComboBlows ? 0.5f : 0.22f);
                // The swing sound tries the attack's start effect, then the weapon's own start
                // effect, then a generic club swing with slightly random pitch.
                EffectList fx = m_comboWeapon?.m_attack?.m_startEffect;
                if (fx?.m_effectPrefabs == null || fx.m_effectPrefabs.Length == 0) fx = m_comboWeapon?.m_startEffect;
                if (fx != null && fx.m_effectPrefabs != null && fx.m_effectPrefabs.Length > 0) m_audio.PlayEffects(fx, 0.9f, 1f);
                else m_audio.Play("sfx_club_swing", 0.7f, UnityEngine.Random.Range(0.95f, 1.08f), false);
                return;
            }
            // Combo done: back to the run, the boss falls back.
            EndCombo();
            RollAway();
            // The boss recedes for 1.6 s, attacks again after 2.2 s, and m_bossHitTimer is set to
            // 6 s.
            m_recede = 1.6f;
            m_bossAttackTimer = 2.2f;
            m_bossHitTimer = 6f;
        }

        private void ComboBlow(BossDef def, bool last)
        {
            if (m_bossGo == null) return;
            // The impact point is the boss's position shifted ±0.6 sideways, raised 25–45% of
            // MaxHeight, and pulled toward the player by a quarter of the offset, but at least 1.
            Vector3 at = m_bossGo.transform.localPosition + new Vector3(UnityEngine.Random.Range(-0.6f, 0.6f),
                def.MaxHeight * UnityEngine.Random.Range(0.25f, 0.45f), -Mathf.Max(1f, m_bossOff * 0.25f));
            bool sparked = false;
            // Only hit-effect prefabs that are enabled and contain a particle system are spawned
            // as sparks; the whole effect list is also handed to the audio player.
            if (m_comboWeapon?.m_hitEffect?.m_effectPrefabs != null)
            {
                foreach (EffectList.EffectData e in m_comboWeapon.m_hitEffect.m_effectPrefabs)
                    if (e?.m_prefab != null && e.m_enabled && e.m_prefab.GetComponentInChildren<ParticleSystem>(true) != null)
                    { PlayFx(e.m_prefab, at, Quaternion.identity, 2f); sparked = true; }
                m_audio.PlayEffects(m_comboWeapon.m_hitEffect, 1f, 1f);
            }
            // Falls back to a shared spark FX when the weapon spawned none.
            if (!sparked)
            {
                GameObject spark = FindFx("vfx_HitSparks|vfx_hit_metal|vfx_blocked");
                if (spark != null) PlayFx(spark, at, Quaternion.identity, 2f);
            }
            // The final blow is louder and pitched down to 0.8; earlier blows are quieter with a
            // random pitch of 0.95–1.1.
            m_audio.Play("sfx_hit", last ? 1f : 0.75f, last ? 0.8f : UnityEngine.Random.Range(0.95f, 1.1f), false);
            m_shake = Mathf.Max(m_shake, last ? 0.3f : 0.15f);
            // Only the last blow damages the boss through BossHit; the others just re-trigger its
            // stagger.
            if (last) BossHit();
            else if (m_bossAnim != null) SetTrigger(m_bossAnim, "stagger");
        }

        private void EndCombo()
        {
            // Returns the step and blow values to −1, the idle values that StartCombo replaces.
            m_comboStep = -1;
            m_comboBlowIn = -1f;
            m_comboWeapon = null;
            Unwield();
            // While the run is still going, m_hurtTime is raised to at least 0.8 s.
            if (m_state == State.Running) m_hurtTime = Mathf.Max(m_hurtTime, 0.8f);
        }

        // Lava beds in a crypt run: at most one per leg, by the theme's chance, kept clear of the leg's ends and of
        // iron gates.
        private void PlanLava(CryptRun c)
        {
            if (c.Theme.LavaChance <= 0f) return;
            int last = c.Legs.Count - 1;
            foreach (CryptLeg lg in c.Legs)
            {
                // The first leg keeps 18 clear at its start and other legs 11; the last leg keeps
                // 18 clear at its end and others 13. A middle leg from 100 to 160 allows lava
                // between 111 and 147.
                float from = lg.A + (lg.Index == 0 ? 18f : 11f);
                float to = lg.B - (lg.Index == last ? 18f : 13f);
                // Legs with less than 1 unit of room, or that fail the chance roll, get no lava.
                if (to - from < 1f || UnityEngine.Random.value > c.Theme.LavaChance) continue;
                float z = UnityEngine.Random.Range(from, to);
                // A position within 9 of any gate is dropped, not re-rolled, so that leg stays
                // clear.
                if (c.Gates.Exists(g => Mathf.Abs(g.Z - z) < 9f)) continue;
                c.Lava.Add(z);
            }
        }

        // A lava bed across the run: a glowing strip, a dark bank before and after it, a light over it, and a low
        // obstacle in each lane.
        private void BuildLava(Transform root, float z, float y)
        {
            GameObject bed = GameObject.CreatePrimitive(PrimitiveType.Cube);
            // Colliders are removed because the lane Things below handle crashes.
            UnityEngine.Object.Destroy(bed.GetComponent<Collider>());
            bed.name = "CryptLava"; bed.layer = m_layer;
            bed.transform.SetParent(root, false);
            bed.transform.localPosition = new Vector3(0f, y + 0.02f, z);
            // The bed is 11 wide and 1.6 deep; the banks sit ±0.92 from its centre, just past its
            // 0.8 half-depth.
            bed.transform.localScale = new Vector3(11f, 0.05f, 1.6f);
            Renderer r = bed.GetComponent<Renderer>();
            r.sharedMaterial = LavaMaterial(); r.shadowCastingMode = ShadowCastingMode.Off;
            foreach (int side in new[] { -1, 1 })
            {
                GameObject bank = GameObject.CreatePrimitive(PrimitiveType.Cube);
                UnityEngine.Object.Destroy(bank.GetComponent<Collider>());
                bank.layer = m_layer;
                bank.transform.SetParent(root, false);
                bank.transform.localPosition = new Vector3(0f, y + 0.03f, z + side * 0.92f);
                bank.transform.localScale = new Vector3(11f, 0.06f, 0.26f);
                bank.GetComponent<Renderer>().sharedMaterial = SolidTint(new Color(0.12f, 0.05f, 0.03f));
            }
            Light glow = new GameObject("CryptLavaGlow").AddComponent<Light>();
            glow.gameObject.layer = m_layer;
            glow.transform.SetParent(root, false);
            glow.transform.localPosition = new Vector3(0f, y + 0.7f, z);
            glow.type = LightType.Point; glow.range = 7f; glow.intensity = 1.8f;
            glow.color = new Color(1f, 0.42f, 0.12f); glow.shadows = LightShadows.None;
            // The glow only lights objects on the game's layer.
            glow.cullingMask = 1 << m_layer;
            // Created switched off; its z is stored with it in m_crypt.Glows.
            glow.enabled = false;
            m_crypt.Glows.Add((glow, z));
            for (int lane = 0; lane < 3; lane++)
            {
                GameObject g = new GameObject("CryptLavaLane"); g.layer = m_layer;
                // Lane obstacles sit under m_stage, not under the bed's root.
                g.transform.SetParent(m_stage, false);
                g.transform.localPosition = new Vector3(LaneX(lane), y, z);
                // HalfLength 0.8 matches half the bed's 1.6 depth, so each lane's hazard spans the
                // glowing strip.
                m_things.Add(new Thing { Go = g, Kind = Kind.Low, Lane = lane, Z = z, HalfLength = 0.8f, CrashText = "You ran into the lava in a " + m_crypt.Theme.Name + "! (Jump the glowing channels.)" });
            }
        }

        // The first of the '|'-separated FX names that can be found, cached by name.
        private static GameObject FindFx(string names)
        {
            foreach (string n in names.Split('|'))
            {
                if (n.Length == 0) continue;
                // Misses are cached too, with a null value, so a name that cannot be found is only
                // searched once.
                if (!s_fx.TryGetValue(n, out GameObject prefab))
                {
                    // Not cached yet: look it up once.
                    prefab = Pictures.Prefab(n);
                    if (prefab == null)
                        foreach (GameObject o in Resources.FindObjectsOfTypeAll<GameObject>())
                            if (o != null && o.name == n && o.transform.parent == null) { prefab = o; break; }
                    s_fx[n] = prefab;
                }
                // Names are tried in order, so earlier names win whenever they resolve.
                if (prefab != null) return prefab;
            }
            return null;
        }

        // An FX instantiated under the stage (or any parent), scaled if asked, Play()ed, destroyed after its life.
        private GameObject PlayFx(GameObject prefab, Vector3 local, Quaternion rotation, float life = 4f, Transform parent = null, float scale = 1f)
        {
            // Parents under the given transform, or m_stage when none is given.
            GameObject go = Instantiate(Picture(prefab), parent != null ? parent : m_stage);
            go.SetActive(true);
            go.transform.localPosition = local;
            go.transform.localRotation = rotation;
            // The scale multiplies the prefab's own local scale.
            if (scale != 1f) go.transform.localScale *= scale;
            foreach (ParticleSystem p in go.GetComponentsInChildren<ParticleSystem>(true))
            {
                if (scale != 1f)
                {
                    ParticleSystem.MainModule main = p.main;
                    // Hierarchy scaling makes the particles follow the scaled transform instead of
                    // keeping their authored size.
                    main.scalingMode = ParticleSystemScalingMode.Hierarchy;
                }
                p.Play(true);
            }
            // Light ranges scale with the FX, and each light is then limited to the game's layer.
            foreach (Light l in go.GetComponentsInChildren<Light>(true)) l.range *= scale;
            foreach (Light l in go.GetComponentsInChildren<Light>(true)) l.cullingMask = 1 << m_layer;
            // The instance is destroyed after life seconds whether or not its particles have
            // finished.
            UnityEngine.Object.Destroy(go, life);
            return go;
        }

        // Lights up an FX object: turns on its inactive fire, flame and "enabled" children, plays its particles and puts
        // its lights on our layer.
        private void LightUp(GameObject go)
        {
            foreach (Transform t in go.GetComponentsInChildren<Transform>(true))
            {
                string n = t.name.ToLowerInvariant();
                // Wakes inactive children named with "enabled", "fire" or "flame", skipping any
                // whose name contains "disabled" or "low".
                if (!t.gameObject.activeSelf && !n.Contains("disabled") && !n.Contains("low")
                    && !n.Contains("smoke_low") && (n.Contains("enabled") || n.Contains("fire") || n.Contains("flame")))
                    t.gameObject.SetActive(true);
            }
            foreach (ParticleSystem p in go.GetComponentsInChildren<ParticleSystem>(true)) p.Play(true);
            foreach (Light l in go.GetComponentsInChildren<Light>(true)) l.cullingMask = 1 << m_layer;
        }

        // A hit's voice: the weapon's impact samples when it has any, else its swing sounds.
        private void AttackSound(CreatureAttack attack, bool impact = false, float volume = 1f)
        {
            if (attack == null) return;
            // Impact sounds are used only when asked for and present; otherwise the start sounds
            // are used, with one picked at random.
            List<string> sounds = impact && attack.ImpactSounds.Count > 0 ? attack.ImpactSounds : attack.StartSounds;
            if (sounds.Count > 0) { m_audio.Play(sounds[UnityEngine.Random.Range(0, sounds.Count)], volume, 1f, false); return; }
            // With no sample lists, the attack's single Sound name is the last resort.
            if (attack.Sound.Length > 0) m_audio.Play(attack.Sound, volume, 1f, false);
        }

        // The boss arena's weather: the location's own environment first, then the names in the boss's Env list.
        private EnvSetup EnvFor(BossDef def)
        {
            if (EnvMan.instance == null) return null;
            // The location's own environment name goes first, or an empty entry that the loop
            // skips.
            List<string> names = new List<string> { m_locationEnv.TryGetValue(def.Location, out string own) ? own : "" };
            names.AddRange(def.Env.Split('|'));
            foreach (string n in names)
            {
                if (n.Length == 0) continue;
                EnvSetup env = EnvMan.instance.GetEnv(n);
                // Returns the first name the environment manager knows; null when none resolve.
                if (env != null) return env;
            }
            return null;
        }

        // Fades the boss's weather in and out; a new boss's weather only starts once the old one has faded. Storms
        // flash lightning with thunder following.
        private float UpdateBossWeather(float dt, BossDef def, float weight)
        {
            // With boss weather switched off the weather behaves as if there were no boss and
            // fades out.
            if (!Plugin.BossWeather.Value) def = null;
            // A new boss's weather only takes over once the old weight has dropped to 0.01 or
            // less; until then the target below is 0, so the old weather fades first.
            if (def != m_bossEnvDef && m_weatherWeight <= 0.01f)
            {
                ClearWeather();
                m_bossEnvDef = def;
                m_bossEnv = def != null ? EnvFor(def) : null;
                if (def != null) StartWeather(def);
            }
            float target = def != null && def == m_bossEnvDef ? weight : 0f;
            // Weight moves by dt / 2.5, so a full fade from 1 to 0 or back takes 2.5 s.
            m_weatherWeight = Mathf.MoveTowards(m_weatherWeight, target, dt / 2.5f);
            // Particle copies show only above 0.3 weight, and they are replayed when re-shown.
            bool show = m_weatherWeight > 0.3f;
            foreach (GameObject o in m_weatherObjects)
            {
                if (o == null || o.activeSelf == show) continue;
                o.SetActive(show);
                if (show)
                    foreach (ParticleSystem p in o.GetComponentsInChildren<ParticleSystem>(true)) p.Play(true);
            }
            // The lightning flash decays from 1 to 0 in 0.2 s.
            m_flash = Mathf.MoveTowards(m_flash, 0f, dt * 5f);
            // Thunder only runs for storm bosses above half weight and on frames with time
            // passing.
            if (m_bossEnvDef != null && m_bossEnvDef.Storm && m_weatherWeight > 0.5f && dt > 0f)
            {
                m_thunderTimer -= dt;
                if (m_thunderTimer <= 0f)
                {
                    // Strikes come every 2.5–7 s, with their thunder sounding 0.3–1.6 s after the
                    // flash.
                    m_thunderTimer = UnityEngine.Random.Range(2.5f, 7f);
                    m_flash = 1f;
                    m_thunderDelay = UnityEngine.Random.Range(0.3f, 1.6f);
                    LightningFlash();
                }
                if (m_thunderDelay > 0f)
                {
                    m_thunderDelay -= dt;
                    if (m_thunderDelay <= 0f)
                        m_audio.Play(m_thunderSound.Length > 0 ? m_thunderSound : "sfx_thunder|sfx_distant thunder", UnityEngine.Random.Range(0.6f, 1f), 1f, false);
                }
            }
            return m_weatherWeight;
        }

        // Copies the weather's particle systems onto our camera (hidden until faded in) and picks its thunder sound.
        private void StartWeather(BossDef def)
        {
            // Starts from the boss's storm sound; a thunder prefab found below is put in front of
            // it.
            m_thunderSound = def.StormSound;
            if (m_bossEnv == null)
            {
                Plugin.Log.LogInfo("No weather found for " + def.Name + "'s arena (tried '" + (m_locationEnv.TryGetValue(def.Location, out string own) ? own : "") + "', '" + def.Env + "').");
                return;
            }
            // A null particle list counts as empty.
            GameObject[] systems = m_bossEnv.m_psystems ?? new GameObject[0];
            if (systems.Length == 0 && EnvMan.instance != null)
            {
                // No rain or snow: borrow the particles of the first Env name that has some.
                foreach (string n in def.Env.Split('|'))
                {
                    EnvSetup other = n.Length > 0 ? EnvMan.instance.GetEnv(n) : null;
                    if (other?.m_psystems != null && other.m_psystems.Length != 0)
                    {
                        systems = other.m_psystems;
                        Plugin.Log.LogInfo(def.Name + "'s weather '" + m_bossEnv.m_name + "' has no rain or snow; using '" + other.m_name + "''s.");
                        break;
                    }
                }
            }
            foreach (GameObject ps in systems)
            {
                // Each system is copied under the camera so the rain or snow follows the view.
                if (ps == null || m_camera == null) continue;
                GameObject copy = Instantiate(ps, m_camera.transform, false);
                copy.transform.localPosition = Vector3.zero;
                Pictures.SetLayer(copy, m_layer);
                // Copies start hidden; UpdateBossWeather shows them once the weight passes 0.3.
                copy.SetActive(false);
                foreach (ParticleSystem p in copy.GetComponentsInChildren<ParticleSystem>(true))
                {
                    ParticleSystem.CollisionModule collision = p.collision;
                    // Collision is turned off on the copied particles.
                    collision.enabled = false;
                    p.Play(true);
                }
                m_weatherObjects.Add(copy);
            }
            Thunder thunder = m_bossEnv.m_envObject != null ? m_bossEnv.m_envObject.GetComponentInChildren<Thunder>(true) : null;
            if (thunder != null && thunder.m_thunderEffect?.m_effectPrefabs != null)
            {
                foreach (EffectList.EffectData e in thunder.m_thunderEffect.m_effectPrefabs)
                {
                    if (e?.m_prefab != null && e.m_prefab.GetComponentInChildren<ZSFX>(true) != null)
                    {
                        // The thunder prefab's name goes first, with any storm sound kept after a
                        // '|' as an alternative.
                        m_thunderSound = e.m_prefab.name + (m_thunderSound.Length > 0 ? "|" + m_thunderSound : "");
                        break;
                    }
                }
            }
            Plugin.Log.LogInfo(string.Format("{0}'s weather: '{1}' (fog {2:0.000}, {3} particle systems{4}).",
                def.Name, m_bossEnv.m_name, m_bossEnv.m_fogDensityDay, m_weatherObjects.Count, def.Storm ? ", thunder" : ""));
        }

        // A lightning strike off to one side of the run (or around the boat at sea) with a bolt down to it.
        private void LightningFlash()
        {
            GameObject strike = FindFx("fx_Lightning|lightningAOE");
            if (strike == null) return;
            float side = UnityEngine.Random.value < 0.5f ? -1f : 1f;
            // At sea the strike lands 5–60 ahead of the boat; on land it lands 25–70 along
            // ChaseSign.
            float z = m_z + (m_atSea ? UnityEngine.Random.Range(5f, 60f) : ChaseSign * UnityEngine.Random.Range(25f, 70f));
            // At sea the x is 28–60 to either side of the boat; on land it is 14.3–44.3 from the
            // centre line.
            float x = m_atSea ? m_x + side * UnityEngine.Random.Range(28f, 60f) : side * UnityEngine.Random.Range(14.299999f, 44.3f);
            // The strike sits on the sea surface or the land height at that point.
            Vector3 at = new Vector3(x, m_atSea ? SeaHeight(x, z) : LandAt(x, z, out _, out _), z);
            PlayFx(strike, at, Quaternion.identity, 3f);
            // The bolt starts 70 above the strike with a random sideways offset of up to 10,
            // tinted by the boss's Tint or a pale blue.
            LightningBolt(at + new Vector3(UnityEngine.Random.Range(-10f, 10f), 70f, 0f), at, 0.9f, 0.4f, 0f,
                m_bossEnvDef?.Tint ?? new Color(0.6f, 0.8f, 1f));
        }

        /// <summary>
        /// Destroys the particle copies and clears the boss environment so the next
        /// UpdateBossWeather call can install new weather.
        /// </summary>
        private void ClearWeather()
        {
            foreach (GameObject o in m_weatherObjects)
                if (o != null) UnityEngine.Object.Destroy(o);
            m_weatherObjects.Clear();
            m_bossEnv = null;
            m_bossEnvDef = null;
            m_flash = 0f;
            ClearBolts();
        }

        /// <summary>
        /// Blends the caller's fog, light and sky values toward the environment's daytime values by
        /// weight w; does nothing without an environment, at zero weight, or with game lighting
        /// off.
        /// </summary>
        private void ApplyBossWeather(float w, ref float fog, ref Color fogColor, ref Color ambient, ref Color sunColor, ref float sunIntensity, ref Color sky)
        {
            if (m_bossEnv == null || w <= 0f || !Plugin.GameLighting.Value) return;
            EnvSetup e = m_bossEnv;
            // GameLightScale scales both the ambient colour and the sun intensity.
            float lift = Plugin.GameLightScale.Value;
            fog = Mathf.Lerp(fog, e.m_fogDensityDay * Plugin.FogStrength.Value, w);
            fogColor = Color.Lerp(fogColor, e.m_fogColorDay, w);
            ambient = Color.Lerp(ambient, e.m_ambColorDay * lift, w);
            sunColor = Color.Lerp(sunColor, e.m_sunColorDay, w);
            sunIntensity = Mathf.Lerp(sunIntensity, e.m_lightIntensityDay * lift, w);
            // The sky only moves 80% of the weight toward the fog colour.
            sky = Color.Lerp(sky, e.m_fogColorDay, w * 0.8f);
            if (m_bossEnvDef != null && m_bossEnvDef.Storm)
            {
                // A storm thickens the fog (not the sea storm) and darkens the fog, sky and sun.
                if (m_bossEnvDef != s_seaStorm) fog = Mathf.Lerp(fog, Mathf.Max(fog, 0.03f * Plugin.FogStrength.Value), w);
                Color storm = new Color(0.32f, 0.35f, 0.4f);
                fogColor = Color.Lerp(fogColor, storm, w * 0.6f);
                sky = Color.Lerp(sky, storm, w * 0.7f);
                // At full weight the sun keeps 55% of its intensity.
                sunIntensity *= 1f - 0.45f * w;
            }
        }

        /// <summary>
        /// True only while a game exists and is in the Running state.
        /// </summary>
        public static bool RunningInPlace => Active != null && Active.m_state == State.Running;

        // How far ahead the world shows, and the scales derived from it.
        private static float AheadDistance => Mathf.Clamp(Plugin.ViewDistance.Value, 100f, 400f);
        /// <summary>
        /// ViewScale is 1 at 150, and ViewFog is its inverse: 300 gives a scale of 2 and fog of
        /// 0.5.
        /// </summary>
        private static float ViewScale => AheadDistance / 150f;
        private static float ViewFog => 1f / ViewScale;

        // Puts the game's main camera (and its sky camera) at this frame's run camera pose and field of view.
        public void ApplyGameCamera()
        {
            // Only used while the run drives the game's own camera.
            if (!m_usingGameCamera || m_mainCamera == null) return;
            m_mainCamera.transform.SetPositionAndRotation(m_camFinal, m_camFinalRot);
            m_mainCamera.fieldOfView = Fov;
            if (GameCamera.instance != null && GameCamera.instance.m_skyCamera != null)
            {
                GameCamera.instance.m_skyCamera.fieldOfView = Fov;
                // The sky camera gets the field of view and rotation but not the position.
                GameCamera.instance.m_skyCamera.transform.rotation = m_camFinalRot;
            }
        }

        /// <summary>
        /// Adds up to 7 degrees to the configured FOV, smoothstepped by m_sprintLook.
        /// </summary>
        private float Fov => Plugin.CameraFov.Value + 7f * Mathf.SmoothStep(0f, 1f, m_sprintLook);

        public static void Begin(Player player, Terminal terminal, string[] args = null, string[] dream = null)
        {
            // Messages go both to the terminal, when there is one, and to the centre of the
            // screen.
            void Say(string text)
            {
                if (terminal != null) terminal.AddString(text);
                player.Message(MessageHud.MessageType.Center, text);
            }
            if (Active != null) { Say("You're already surfing."); return; }
            if (player.IsDead() || player.IsTeleporting()) { Say("Not right now."); return; }
            // A dream start skips the seated and on-ground checks.
            if (dream == null && (player.IsAttached() || player.GetDoodadController() != null)) { Say("Stand up first, then type surfsup."); return; }
            if (dream == null && (player.InWater() || !player.IsOnGround())) { Say("Find solid ground first."); return; }
            // LoopBiomes of 0 or less allows every default biome; otherwise it is clamped between
            // 1 and the number of defaults.
            int worldCap = Plugin.LoopBiomes.Value <= 0 ? Biomes.Defaults.Length : Mathf.Clamp(Plugin.LoopBiomes.Value, 1, Biomes.Defaults.Length);
            (int startBiome, int startStars)? start = Progress.ParseStart(player, args ?? new string[0], worldCap, out string parseError, out bool explicitStart, out bool startSea);
            // A null start means the arguments could not be parsed, and parseError says why.
            if (start == null) { Say(parseError); return; }
            // Say, up front, where this world's run ends: the biome it's gated at and the boss that opens it.
            if (terminal != null && !Plugin.IgnoreBossGate.Value)
            {
                int allowed = Progress.AllowedBiomes(worldCap);
                BossDef gate = Progress.BossOf(allowed - 1);
                // Only mentions the gate when it actually stops the run short of the cap and a
                // boss guards it.
                if (allowed < worldCap && gate != null)
                    terminal.AddString("surfsup: this world's run reaches the " + Biomes.Defaults[allowed - 1].Name + "; defeat " + gate.Name + " in the world to go further.");
            }
            GameObject go = new GameObject("SnakewaySurfer_Game");
            SurfGame game = go.AddComponent<SurfGame>();
            // Start settings are stored on the new component before Init(player) runs.
            game.m_startBiome = start.Value.startBiome;
            game.m_startStars = start.Value.startStars;
            game.m_explicitStart = explicitStart;
            game.m_startSea = startSea;
            game.m_dream = dream;
            game.Init(player);
        }

        public static void Stop()
        {
            // Destroying the game object ends the run; does nothing when no game is active.
            if (Active != null) UnityEngine.Object.Destroy(Active.gameObject);
        }
    }
}
