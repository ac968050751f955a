/*
 * Runs the roadside creatures of a lane runner and the player's view of them. With a time step dt,
 * UpdateCreature wakes a creature when the player comes within a range that grows with speed. It
 * plays footsteps and counts an attack down through FireIn; when the attack lands it adds
 * shockwaves, hazard patches or shots to m_things as new Things. Food and coins are spawned the
 * same way. UpdateRegen refills lives, which HealthBarGui draws. Animator parameters are set only
 * when the controller declares them, and PlaceAvatar and PlaceCamera pose the hero and camera and
 * ease sky, fog and sunlight toward the biome and boss settings ahead. The shared state includes
 * m_z, m_speed, m_lane, m_shake and m_things.
 */
using System;
using System.Collections.Generic;
using BepInEx;
using HarmonyLib;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.Rendering;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using TMPro;
using SoftReferenceableAssets;

namespace SnakewaySurfer
{
    internal sealed partial class SurfGame : MonoBehaviour
    {
        /// <summary>
        /// Advances one creature by dt. gap is how far it is ahead of the player along the road,
        /// and every range test below compares against it.
        /// </summary>
        private void UpdateCreature(Thing t, float dt)
        {
            float gap = t.Z - m_z;
            // Creatures more than one unit behind the player get no update at all.
            if (gap < -1f) return;
            if (t.Info == null) return;
            // The wake range grows with the player's speed. At m_speed 10, a sleeper wakes at gap
            // 20, a swooper at 16.5 and any other creature at 37.
            float range = t.Sleeping ? ((m_speed * 1.3f) + 7f)
                : (t.Swoop ? ((m_speed * 1.15f) + 5f) : ((m_speed * 2.5f) + 12f));
            if (!t.Alerted && gap < range) {
                t.Alerted = true;
                // A sleeper uses its wake sound when it has one, else its alert sound. Volume
                // falls with distance: gap 10 gives 0.9, and gap 55 or more is silent.
                string shout = t.Sleeping && t.Info.WakeSound.Length > 0 ? t.Info.WakeSound : t.Info.AlertSound;
                if (shout.Length > 0) m_audio.Play(shout, Mathf.Clamp01(1.1f - gap / 50f));
                if (t.Sleeping) {
                    t.Sleeping = false;
                    if (t.Anim != null) SetParam(t.Anim, "sleeping", false);
                    // Holds back a woken sleeper's first attack by at least 0.6 of cooldown, which
                    // drains at Haste times real time.
                    t.Cooldown = Mathf.Max(t.Cooldown, 0.6f);
                }
                else if (t.Swoop) {
                    // A swooper aims 1.56 units off the centre of the player's current lane, on
                    // the side opposite t.Side. XSpeed is set so the sideways move takes one
                    // second.
                    t.TargetX = LaneX(m_lane) + t.Side * -2.6f * 0.6f;
                    t.XSpeed = Mathf.Abs(t.TargetX - t.X) / 1f;
                    t.MoveSpeed = Mathf.Max(t.MoveSpeed, 3f);
                    t.Collidable = true;
                }
                else if (t.MoveSpeed <= 0f && t.Anim != null && UnityEngine.Random.value < 0.6f) {
                    foreach (AnimatorControllerParameter param in t.Anim.parameters) {
                        if (param.type != AnimatorControllerParameterType.Trigger || !param.name.ToLowerInvariant().Contains("taunt")) continue;
                        t.Anim.SetTrigger(param.name);
                        break;
                    }
                }
                // Creatures with a move speed start moving only once alerted, and the animator's
                // forward_speed is matched when that parameter exists.
                if (t.MoveSpeed > 0f) {
                    t.Speed = t.MoveSpeed;
                    if (t.Anim != null) SetParam(t.Anim, "forward_speed", t.MoveSpeed);
                }
            }
            // An alerted swooper moves its height toward 1.35 at 3.5 units per second.
            if (t.Swoop && t.Alerted) t.BaseY = Mathf.MoveTowards(t.BaseY, 1.35f, 3.5f * dt);
            // Footsteps only play for moving creatures that have a step sound, are not swoopers,
            // and are within 35 units.
            if (t.Speed > 0f && t.Info.StepSound.Length > 0 && gap < 35f && !t.Swoop) {
                t.StepTimer -= dt;
                if (t.StepTimer <= 0f) {
                    // Step interval is 2.4 divided by pace, with pace floored at 1, and stompers
                    // stretch it by 1.4. Pace 4 gives 0.6 s.
                    t.StepTimer = Mathf.Clamp(2.4f / Mathf.Max(1f, t.Pace), 0.18f, 0.6f)
                        * (t.Stomper ? 1.4f : 1f);
                    // Stompers are louder. At gap 9 the volume is 0.9 for a stomper and 0.6 for
                    // anything else.
                    m_audio.Play(t.Info.StepSound, Mathf.Clamp01((t.Stomper ? 1.1f : 0.8f) - gap / 45f));
                    // A stomper shakes the camera more the closer it is: at gap 15 the shake is
                    // raised to 0.125 unless it is already higher.
                    if (t.Stomper) m_shake = Mathf.Max(m_shake, Mathf.Clamp01(1f - gap / 30f) * 0.25f);
                }
            }
            // Everything below needs an attack and an alerted creature.
            if (t.Attack == null || !t.Alerted) return;
            t.Cooldown -= dt * t.Haste;
            // A non-negative FireIn means a windup is running. The update where it first drops
            // below zero is the moment the attack lands.
            if (t.FireIn >= 0f) {
                t.FireIn -= dt;
                if (t.FireIn < 0f) {
                    // A ranged attack only launches its shot and plays no body effects. FireIn
                    // stays negative, so the ranged branch below can fire again after its
                    // cooldown.
                    if (t.Attack.Ranged) { FireShot(t); return; }
                    AttackLands(t);
                    // With Move "slams" and three smashes, the creature does two lane slams 0.55 s
                    // apart. The third landing falls through to the shockwave branch and ends the
                    // chain.
                    if (t.Move == "slams" && t.Smashes > 1) {
                        LaneSlam(t);
                        t.Smashes--;
                        TriggerAttack(t, true);
                        t.FireIn = 0.55f;
                        return;
                    }
                    // Other smashers send one shockwave per landing and retrigger 0.55 s later
                    // until Smashes reaches zero. A creature with no smashes but a special move
                    // finishes through MoveLands.
                    if (t.Smashes > 0) {
                        Shockwave(t);
                        t.Smashes--;
                        if (t.Smashes > 0) { TriggerAttack(t, true); t.FireIn = 0.55f; return; }
                    }
                    else if (t.Move.Length > 0) { MoveLands(t); return; }
                }
            } else if (t.Attack.Ranged && t.Ranged.Length == 0) {
                // Ranged creatures whose Ranged string is empty. The windup comes from the attack
                // animation's timing, with 0.35 s as the fallback, and dist is how much the gap
                // closes during it.
                float windup = AnimTiming.Delay(t.Anim, t.Attack.Animation, 0.35f);
                float dist = (m_speed + t.Speed) * windup;
                // Fires only inside a window of gaps. At m_speed 10, creature speed 0 and a 0.35 s
                // windup, dist is 3.5, so a shot starts when gap is between 14.5 and 31.5.
                if (t.Cooldown <= 0f && gap < dist + m_speed * 1.6f + 12f && gap > dist + m_speed * 0.6f + 5f) {
                    TriggerAttack(t, true);
                    t.FireIn = windup;
                    // Shots then repeat at most every 2.4 s of haste-scaled cooldown.
                    t.Cooldown = 2.4f;
                }
            } else if (!t.Attacked && t.Cooldown <= 0f) {
                // Melee creatures attack once per life, since Attacked is never cleared here.
                float windup = AnimTiming.Delay(t.Anim, t.Attack.Animation, FallbackWindup(t));
                // a smasher's shockwaves travel forward as markers, so it begins while it
                // is still a little farther away than a one-hit swipe.
                float fireable = t.Smashes > 0 ? (m_speed + t.Speed) * (windup + 1.2f) + 6f : (m_speed + t.Speed) * (windup + 0.15f) + 1.5f + t.HalfLength;
                // Gas moves start even earlier. At combined speed 10 with a 0.5 s windup, the
                // threshold is 24 units plus HalfLength, against 23 for a smasher and 8 plus
                // HalfLength for a swipe.
                if (t.Move.StartsWith("gas")) fireable = (m_speed + t.Speed) * (windup + 1.5f) + 4f + t.HalfLength;
                // A smasher's three markers are made once, when the gap comes within 1.2 s of
                // closing at combined speed beyond the firing distance, which is 12 units earlier
                // at combined speed 10.
                if (t.Smashes > 0 && t.Markers.Count == 0 && t.Move.Length == 0 && gap < fireable + (m_speed + t.Speed) * 1.2f) {
                    for (int i = 0; i < 3; i++) t.Markers.Add(MakeMarker(i, t.Z - 2f, 1.4f, JumpMaterial));
                }
                // Markers are re-placed every update 2 units in front of the creature, so they
                // follow a smasher that moves.
                if (t.Smashes > 0 && t.Move.Length == 0)
                    for (int i = 0; i < t.Markers.Count && i < 3; i++) PlaceMarker(t.Markers[i], i, t.Z - 2f);
                // Crossing the threshold starts the windup. The first branch above counts FireIn
                // down and lands the attack.
                if (gap < fireable) {
                    t.Attacked = true;
                    TriggerAttack(t, true);
                    t.FireIn = windup;
                }
            }
        }

        /// <summary>
        /// Reads Plugin.Smashers as a list of entries of the form "key" or "key:count". An entry
        /// matches when Pictures.Monster(key) is this prefab or the key equals the prefab name,
        /// ignoring case. The first match returns its count clamped to 1 to 6, and returns 1 when
        /// the count is missing or unparsable. No match returns 0.
        /// </summary>
        private static int SmashCount(GameObject prefab)
        {
            string name = prefab != null ? prefab.name : "";
            foreach (string entry in Pictures.SplitList(Plugin.Smashers.Value)) {
                string[] parts = entry.Split(':');
                string key = parts[0].Trim();
                if (Pictures.Monster(key) != prefab && !string.Equals(key, name, StringComparison.OrdinalIgnoreCase)) continue;
                int count;
                return parts.Length > 1 && int.TryParse(parts[1].Trim(), out count) ? Mathf.Clamp(count, 1, 6) : 1;
            }
            return 0;
        }

        // the creature's ground slam: named attack animations first, else its
        // last area melee attack.
        private static CreatureAttack PickSmash(CreatureInfo info)
        {
            // Hints are tried in this order across all melee attacks, so an attack matching "rage"
            // wins over an earlier one matching "slam". Item and animation names are both checked,
            // ignoring case.
            foreach (string hint in new[] { "rage", "berserk", "slam", "smash", "groundslam" }) {
                foreach (CreatureAttack a in info.Melee)
                    if (a.Item.ToLowerInvariant().Contains(hint) || a.Animation.ToLowerInvariant().Contains(hint)) return a;
            }
            // The fallback starts with the first attack and is replaced by each later area attack.
            // It ends as the last area attack, or the first attack when none is area, or null when
            // Melee is empty.
            CreatureAttack widest = null;
            foreach (CreatureAttack a in info.Melee)
                if (widest == null || a.Area) widest = a;
            return widest;
        }

        private void Shockwave(Thing t)
        {
            // The warning markers for this smash are removed before the wave appears.
            ClearMarkers(t);
            float z = t.Z - 1.5f;
            // No wave forms when its starting point is less than 2 units ahead of the player.
            if (z - m_z < 2f) return;
            // The shake peaks at 0.35 next to the player and fades to nothing at 30 units.
            m_shake = Mathf.Max(m_shake, Mathf.Clamp01(1f - Mathf.Abs(t.Z - m_z) / 30f) * 0.35f);
            BiomeRuntime biome = m_biomes[BiomeAt(z)];
            // One wave slab per lane across all three lanes, each tracked as its own Thing.
            for (int lane = 0; lane < 3; lane++) {
                GameObject wave = GameObject.CreatePrimitive(PrimitiveType.Cube);
                // The physics collider is dropped. The slab exists to the game only through its
                // Thing entry added below.
                Destroy(wave.GetComponent<Collider>());
                wave.name = "Shockwave";
                wave.layer = m_layer;
                wave.transform.SetParent(m_stage, false);
                wave.transform.localScale = new Vector3(2.4699998f, 0.2f, 0.7f);
                wave.transform.localPosition = new Vector3(LaneX(lane), RoadY(z) + 0.15f, z);
                Renderer wr = wave.GetComponent<Renderer>();
                wr.sharedMaterial = m_terrainTrack ?? biome.Ground;
                wr.shadowCastingMode = ShadowCastingMode.Off;
                MakeMarker(lane, z, 1.6f, JumpMaterial).transform.SetParent(wave.transform, true);
                // Only the first of the attack's effects is placed on each slab, because the loop
                // breaks after one.
                if (t.Attack != null)
                    foreach (GameObject particle in t.Attack.Effects) {
                        GameObject fx = UnityEngine.Object.Instantiate(Picture(particle), wave.transform, false);
                        fx.transform.localPosition = Vector3.zero;
                        foreach (ParticleSystem ps in fx.GetComponentsInChildren<ParticleSystem>(true)) ps.Play(true);
                        break;
                    }
                // Each slab moves at 7 plus 0.5 per biome index, so 8 in biome 2, lives 4 s, and
                // is flagged Heavy. The crash text names the biome at the wave.
                m_things.Add(new Thing {
                    Go = wave, Kind = Kind.Low, Lane = lane, Z = z, BaseY = 0.15f, HalfLength = 0.4f,
                    Speed = 7f + 0.5f * BiomeAt(z), Label = t.Label,
                    CrashText = "A " + t.Label + "'s smash knocked you flat in the " + biome.Def.Name + "!",
                    Life = 4f, Heavy = true
                });
            }
        }

        // the creature's own attack: effects at its body and an area attack's hazard
        // patch on the road.
        private void AttackLands(Thing t)
        {
            CreatureAttack a = t.Attack;
            if (a == null || t.Go == null) return;
            // The effects point sits 0.5 up and 1 unit toward the player from the creature's
            // position.
            Vector3 mouth = t.Go.transform.localPosition + new Vector3(0f, 0.5f, -1f);
            foreach (GameObject particle in a.Effects) PlayFx(particle, mouth, Quaternion.Euler(0f, 180f, 0f));
            int n = 0;
            // Only the first two impact effects play, each placed a further 0.5 down and 1 unit
            // nearer the player.
            foreach (GameObject particle in a.Impact) if (n++ < 2) PlayFx(particle, mouth + new Vector3(0f, -0.5f, -1f), Quaternion.Euler(0f, 180f, 0f));
            // Volume falls with distance: 10 units away gives 0.95, and 48 or more is silent.
            AttackSound(a, true, Mathf.Clamp01(1.2f - Mathf.Abs(t.Z - m_z) / 40f));

            // An area attack with no special move leaves an invisible "AttackCloud" block in the
            // creature's lane, 1.5 units in front of it, with half-length 1.6. It lasts 2.5 s.
            if (a.Area && t.Move.Length == 0) {
                GameObject hit = new GameObject("AttackCloud");
                hit.transform.SetParent(m_stage, false);
                hit.transform.localPosition = mouth;
                m_things.Add(new Thing {
                    Go = hit, Kind = Kind.Block, Lane = t.Lane, Z = t.Z - 1.5f, HalfLength = 1.6f,
                    Label = t.Label,
                    CrashText = "You ran into a " + t.Label + "'s attack in the " + m_biomes[BiomeAt(m_z)].Def.Name + "!",
                    Life = 2.5f
                });
            }
        }

        private void FireShot(Thing shooter)
        {
            CreatureAttack a = shooter.Attack;
            float z = shooter.Z - 1.2f;
            // No shot when it would start within 3 units of the player.
            if (z - m_z < 3f) return;
            // In the crypt, a corner or dig between player and shooter stops the shot.
            if (m_crypt != null && shooter.Z > m_z) {
                if (CornerBetween(m_z + 1f, shooter.Z) || DigBetween(m_z, shooter.Z)) return;
            }
            // The fallback speed is 9 plus 0.6 per biome index, so 12 in biome 5.
            float speed = shooter.ShotSpeed > 0f ? shooter.ShotSpeed : 9f + 0.6f * BiomeAt(shooter.Z);
            // a free-moving shooter fires from where it is and the shot eases across to the player's lane.
            float fromX = shooter.FreeX ? shooter.X : LaneX(shooter.Lane), toX = LaneX(m_lane);
            // life is the time until shot and player meet, floored at 0.3 s. A 30-unit gap at shot
            // speed 9 and player speed 11 gives 1.5 s, and xSpeed finishes the sideways ease in
            // that same time.
            float life = Mathf.Max(0.3f, (z - m_z) / (speed + m_speed));
            float xSpeed = Mathf.Abs(toX - fromX) / life;
            GameObject shot = MakeShotVisual(a);
            shot.transform.localPosition = new Vector3(fromX, RoadY(z) + 1.1f, z);
            // Faces the shot along its velocity: sideways drift per second against forward speed
            // toward the player.
            shot.transform.localRotation = Quaternion.LookRotation(new Vector3((toX - fromX) / life, 0f, -speed));
            // an arrow under the shot, so the landing spot is readable without looking back.
            GameObject mark = MakeMarker(m_lane, z, 1.4f, SlideMaterial);
            // The arrow goes 1.02 units below the shot along the stage's up axis, then is parented
            // keeping that world position so it travels with the shot.
            mark.transform.position = shot.transform.position - m_stage.up * 1.02f;
            mark.transform.SetParent(shot.transform, true);
            string place = m_biomes[BiomeAt(m_z)].Def.Name;
            // The lane is the player's lane at the moment of firing. A High hazard, per its crash
            // text, is dodged by sliding.
            m_things.Add(new Thing {
                Go = shot, Kind = Kind.High, Lane = m_lane, Z = z, BaseY = 1.1f, HalfLength = 0.45f,
                Speed = speed, Label = shooter.Label,
                CrashText = "A " + shooter.Label + "'s shot hit you in the " + place + "! (Slide under them.)",
                FreeX = true, X = fromX, TargetX = toX, XSpeed = xSpeed
            });
        }

        // The attack's projectile, else a stone, fitted to a set size so it reads as a
        // thrown threat, with a glow around it.
        private GameObject MakeShotVisual(CreatureAttack attack)
        {
            GameObject wrap = new GameObject("Shot");
            wrap.layer = m_layer;
            wrap.transform.SetParent(m_stage, false);
            GameObject visual = null;
            if (attack.Projectile != null) {
                visual = UnityEngine.Object.Instantiate(Picture(attack.Projectile), wrap.transform, false);
                visual.transform.localPosition = Vector3.zero;
                visual.transform.localRotation = Quaternion.identity;
                // A projectile prefab with no renderers is discarded, so the stone fallback
                // applies.
                if (visual.GetComponentsInChildren<Renderer>().Length == 0) { Destroy(visual); visual = null; }
            }
            if (visual == null) {
                // When no Stone prefab exists either, visual stays null and the shot is only its
                // glow.
                GameObject stone = Pictures.Prefab("Stone");
                if (stone != null) {
                    visual = UnityEngine.Object.Instantiate(Picture(stone), wrap.transform, false);
                    visual.transform.localPosition = Vector3.zero;
                }
            }
            Bounds bounds;
            // Scaling is skipped for a missing visual or near-zero bounds, which avoids dividing
            // by almost nothing.
            if (visual != null && Pictures.MeshBounds(visual, out bounds) && bounds.size.sqrMagnitude > 0.0001f) {
                // Shifts the visual so its mesh bounds are centred on the wrapper.
                visual.transform.position += wrap.transform.position - bounds.center;
                float longest = Mathf.Max(bounds.size.x, Mathf.Max(bounds.size.y, bounds.size.z));
                // The longest side is fitted to 0.9 units with the factor clamped to 0.05 to 2. A
                // 3-unit mesh gets 0.3, while a 0.1-unit mesh stops at 2 instead of 9.
                wrap.transform.localScale = Vector3.one * Mathf.Clamp(0.9f / longest, 0.05f, 2f);
            }
            Light glow = new GameObject("Glow").AddComponent<Light>();
            glow.gameObject.layer = m_layer;
            glow.transform.SetParent(wrap.transform, false);
            glow.type = LightType.Point;
            glow.range = 4f;
            glow.intensity = 1.3f;
            glow.color = new Color(1f, 0.75f, 0.45f);
            // The light only affects objects on the game's own layer.
            glow.cullingMask = 1 << m_layer;
            return wrap;
        }

        // bonus food on the road: items from the biome's food list, found by prefab name.
        private bool SpawnFood(int lane, float z)
        {
            // The food list comes from the biome at z, not the player's biome.
            List<string> names = Pictures.SplitList(m_biomes[BiomeAt(z)].Def.Foods);
            // Returns false when the list is empty or the random pick has no template, and nothing
            // is spawned.
            if (names.Count == 0) return false;
            GameObject original = ItemTemplate(names[UnityEngine.Random.Range(0, names.Count)]);
            if (original == null) return false;
            GameObject food = Fitted(original, Quaternion.identity, Vector3.one * 0.6f, true, 3f);
            food.transform.localPosition = new Vector3(LaneX(lane), RoadY(z) + 0.8f, z);
            // a glow behind it, like a bonus in an arcade.
            Light glow = new GameObject("Glow").AddComponent<Light>();
            glow.gameObject.layer = m_layer;
            glow.transform.SetParent(food.transform, false);
            glow.type = LightType.Point;
            glow.range = 3f;
            glow.intensity = 1.3f;
            glow.color = new Color(1f, 0.55f, 0.45f);
            glow.cullingMask = 1 << m_layer;
            // Food is collected like a coin, and the "Food" label tells it apart.
            m_things.Add(new Thing { Go = food, Kind = Kind.Coin, Label = "Food", Lane = lane, Z = z, Y = 0.8f, HalfLength = 0.4f });
            return true;
        }

        // the bar's speed depends on the difficulty, so a lost life comes back within a
        // round instead of costing the run.
        private static float RegenSeconds
        {
            // A lower level means a faster refill: 30 s per life at level 0, 45 s at level 1 and
            // 70 s above.
            get {
                switch (Plugin.Level) {
                    case 0: return 30f;
                    case 1: return 45f;
                    default: return 70f;
                }
            }
        }

        private void UpdateRegen(float dt)
        {
            // Both timers count down even while regen is paused.
            m_foodBoost = Mathf.Max(0f, m_foodBoost - dt);
            m_rollCooldown = Mathf.Max(0f, m_rollCooldown - dt);
            // Regen only runs while running, below the starting lives and not at sea. Any other
            // state drops the partial progress to zero.
            if (m_state != State.Running || m_lives >= Plugin.StartLives || m_atSea) { m_lifeRegen = 0f; return; }
            // Food triples the rate: at level 1 a life takes 15 s instead of 45 s.
            m_lifeRegen += dt / RegenSeconds * (m_foodBoost > 0f
                ? 3f : 1f);
            if (m_lifeRegen >= 1f) {
                // Overshoot past 1 is discarded, not carried into the next life.
                m_lifeRegen = 0f;
                m_lives++;
                m_livesFlash = 1f;
                m_audio.Play("sfx_eat|sfx_coins_placed", 0.5f, 1.2f);
            }
        }

        // one segment per life, lit by how much of the current one has come back.
        private void HealthBarGui(float x, float y, float k)
        {
            // Extra lives beyond the start count add slots. With one slot or fewer no bar is
            // drawn.
            int slots = Mathf.Max(Plugin.StartLives, m_lives);
            if (slots <= 1) return;
            float w = 44f * k, h = 11f * k, gap = 5f * k;
            Color keep = GUI.color;
            for (int i = 0; i < slots; i++) {
                Rect r = new Rect(x + i * (w + gap), y, w, h);
                GUI.color = new Color(0f, 0f, 0f, 0.55f * s_guiAlpha);
                // A dark frame 1.5 units wider on each side is drawn behind every slot, filled or
                // not.
                GUI.DrawTexture(new Rect(r.x - 1.5f * k, r.y - 1.5f * k, r.width + 3f * k, r.height + 3f * k), Texture2D.whiteTexture);
                // Held lives are full, the next slot shows regen progress, and later ones are
                // empty. With 2 of 3 lives and regen 0.4, two slots are full and the third is 40%
                // filled.
                float fill = i < m_lives ? 1f : (i == m_lives ? m_lifeRegen : 0f);
                if (fill <= 0f) continue;
                bool spare = i >= m_lives;
                // The refilling slot is orange under a food boost, else dull red. Full slots shift
                // from red to gold while m_livesFlash, set to 1 on a regained life, is high.
                Color c = spare ? (m_foodBoost > 0f ? new Color(1f, 0.75f, 0.3f) : new Color(0.75f, 0.3f, 0.25f))
                    : Color.Lerp(new Color(0.85f, 0.12f, 0.08f), new Color(1f, 0.8f, 0.25f), Mathf.Clamp01(m_livesFlash * 1.5f));
                GUI.color = new Color(c.r, c.g, c.b, (spare ? 0.75f : 0.95f) * s_guiAlpha);
                GUI.DrawTexture(new Rect(r.x, r.y, r.width * fill, r.height), Texture2D.whiteTexture);
            }
            // Restores the caller's GUI colour.
            GUI.color = keep;
        }

        private void SpawnCoin(int lane, float z, float y)
        {
            // No template means no coin is placed.
            if (m_coinTemplate == null) return;
            GameObject coin = Fitted(m_coinTemplate, Quaternion.identity, new Vector3(0.5f, 0.5f, 0.5f), true, float.MaxValue);
            coin.transform.localPosition = new Vector3(LaneX(lane), RoadY(z) + y, z);
            m_things.Add(new Thing { Go = coin, Kind = Kind.Coin, Lane = lane, Z = z, Y = y, HalfLength = 0.3f });
        }

        private void SetParam(Animator anim, string name, float value)
        {
            // Sets the value only when the controller has a float parameter with this exact name.
            // Otherwise the call does nothing.
            foreach (AnimatorControllerParameter p in anim.parameters) if (p.name == name && p.type == AnimatorControllerParameterType.Float) { anim.SetFloat(name, value); return; }
        }

        private void SetParam(Animator anim, string name, bool value)
        {
            foreach (AnimatorControllerParameter p in anim.parameters) if (p.name == name && p.type == AnimatorControllerParameterType.Bool) { anim.SetBool(name, value); return; }
        }

        private void SetParam(Animator anim, string name, int value)
        {
            foreach (AnimatorControllerParameter p in anim.parameters) if (p.name == name && p.type == AnimatorControllerParameterType.Int) { anim.SetInteger(name, value); return; }
        }

        // Fires a creature's animation: the exact trigger when it has one, else the
        // bare name wearing its "1"/"2"... numbers, picked at random. Returns the
        // trigger that fired, or null.
        internal static string SetTrigger(Animator anim, string name)
        {
            // The list is only created once a numbered candidate turns up.
            List<string> numbered = null;
            foreach (AnimatorControllerParameter p in anim.parameters) {
                if (p.type != AnimatorControllerParameterType.Trigger) continue;
                // An exact match fires immediately, even if numbered variants were already
                // collected.
                if (p.name == name) { anim.SetTrigger(name); return name; }
                // A variant must continue with a digit right after the name. With name "hit",
                // "hit1" and "hit12" qualify, but "hits" does not.
                if (p.name.Length > name.Length && p.name.StartsWith(name) && char.IsDigit(p.name[name.Length]))
                    (numbered ?? (numbered = new List<string>())).Add(p.name);
            }
            if (numbered != null) {
                string pick = numbered[UnityEngine.Random.Range(0, numbered.Count)];
                anim.SetTrigger(pick);
                return pick;
            }
            return null;
        }

        private void SetTrigger(string name)
        {
            // The avatar wrappers check the hashed name against m_avatarParams, so names absent
            // from the avatar's controller are skipped.
            if (m_avatarAnim != null && m_avatarParams.Contains(Animator.StringToHash(name))) m_avatarAnim.SetTrigger(name);
        }

        private void AvatarFloat(string name, float value)
        {
            if (m_avatarAnim != null && m_avatarParams.Contains(Animator.StringToHash(name))) m_avatarAnim.SetFloat(name, value);
        }

        private void AvatarBool(string name, bool value)
        {
            if (m_avatarAnim != null && m_avatarParams.Contains(Animator.StringToHash(name))) m_avatarAnim.SetBool(name, value);
        }

        // the player's own Character, driven through the game's parameters so it runs in
        // full and forward-rolls through the crypt.
        private void PlaceAvatar(float dt)
        {
            if (m_avatar == null) return;
            // At sea, PlaceSeaAvatar does the placing and everything below is skipped.
            if (PlaceSeaAvatar()) return;
            Vector3 roll = RollAwayOffset(dt);
            // The roll offset shifts the avatar along the road, and its height follows the road at
            // that shifted spot.
            m_avatar.transform.localPosition = new Vector3(m_x, RoadY(m_z + roll.z) + m_y, m_z + roll.z + m_cryptOver);
            // While hurt, the avatar blinks, toggling every 1/12 s. At m_hurtTime 0.2 the step is
            // 2, which is even, so it is shown.
            bool blink = m_hurtTime <= 0f || Mathf.FloorToInt(m_hurtTime * 12f) % 2 == 0;
            foreach (Renderer r in m_avatarRenderers) if (r != null) r.enabled = blink;
            foreach (Renderer r in m_wieldedRenderers) if (r != null) r.enabled = blink;
            // the character leans into the lane changes while running.
            float lean = (LaneX(m_lane) - m_x) * -6f;
            m_avatar.transform.localRotation = Quaternion.Euler(0f, m_avatarYaw, m_state == State.Running ? lean : 0f);
            CryptAvatar(dt);
            // Running counts as charging only when not aiming and not camping. Otherwise the run
            // animation stops.
            bool charging = m_state == State.Running && m_aimTime <= 0f && !m_camping;
            AvatarFloat("forward_speed", charging ? m_runAnimSpeed : 0f);
            AvatarFloat("sideway_speed", 0f);
            AvatarBool("onGround", m_y <= 0.05f);
            AvatarBool("crouching", charging && m_slide > 0f && !m_rollAnim);
            AvatarBool("inWater", false);
            // Speed rides on the run rather than outrunning it: the clip stream steps,
            // and a stride out of step with its own clip reads as sliding.
            if (m_avatarAnim != null)
                m_avatarAnim.speed = charging ? Mathf.Clamp(m_speed / 9f, 1f, 1.7f) : 1f;
            CampAvatar();
        }

        // an over-the-back chase: near a boss the camera swings round to a wide side
        // view, then eases back to the chase behind the hero.
        private void PlaceCamera(float dt)
        {
            // The chase view needs a boss, m_bossSink below 2.2, and a state other than the menu.
            bool chasing = m_chase && m_boss != null && m_bossSink < 2.2f && m_state != State.Menu;
            // The blend takes 1.4 s to travel fully either way.
            m_camBack = Mathf.MoveTowards(m_camBack, chasing ? 1f : 0f, dt / 1.4f);
            // phase sweeps 0 to π. At 0 the camera is behind the hero; at π/2 it is to the side at
            // 1.25 times the distance; at π it sits ahead looking back.
            float phase = Mathf.SmoothStep(0f, 1f, m_camBack) * Mathf.PI;
            float wide = Plugin.CameraDistance.Value * (1f + 0.25f * Mathf.Sin(phase));
            float camX = m_x * 0.6f + Mathf.Sin(phase) * wide;
            float camZ = m_z - Mathf.Cos(phase) * wide;
            float lookX = m_x * 0.8f - Mathf.Sin(phase) * 7f;
            float lookZ = m_z + Mathf.Cos(phase) * 7f;
            // the camera never sinks below the road under the hero, and keeps clear of
            // the road under itself, so the road stays in its view whole.
            float cameraY = Mathf.Max(RoadY(m_z), RoadY(camZ) + 0.8f);
            Vector3 cameraSpot = StagePoint(new Vector3(camX, cameraY + Plugin.CameraHeight.Value * (1f + 0.15f * m_camBack) + 1.5f * Mathf.Sin(phase) + m_y * 0.4f, camZ));
            Vector3 lookSpot = StagePoint(new Vector3(lookX, RoadY(lookZ) + 1f, lookZ));
            // The first placement snaps, so the camera does not glide in from its old spot.
            if (!m_camPlaced) { m_camPos = cameraSpot; m_camPlaced = true; }
            else {
                // Exponential easing at rate 10 is frame-rate independent, covering about 15% of
                // the distance at dt 0.016. z is then copied exactly so the camera never trails
                // along the road.
                m_camPos = Vector3.Lerp(m_camPos, cameraSpot,
                    1f - Mathf.Exp(-10f * dt));
                m_camPos.z = cameraSpot.z;
            }
            // Shake decays by 0.8 per second and offsets the camera randomly within a sphere of
            // that radius.
            m_shake = Mathf.MoveTowards(m_shake, 0f, dt * 0.8f);
            m_camera.transform.position = m_camPos + (m_shake > 0.001f ? UnityEngine.Random.insideUnitSphere * m_shake : Vector3.zero);
            m_camera.transform.rotation = Quaternion.LookRotation(lookSpot - m_camPos);
            m_camera.fieldOfView = Fov;
            // The final pose is recorded here, after shake and before the sea and crypt camera
            // steps run.
            m_camFinal = m_camera.transform.position;
            m_camFinalRot = m_camera.transform.rotation;
            PlaceSeaCamera(dt);
            PlaceCryptCamera(dt);
            if (m_biomes.Count == 0) return;
            // Lighting follows the biome 30 units ahead, so it changes before the player reaches a
            // border.
            BiomeRuntime sky = m_biomes[BiomeAt(m_z + 30f)];
            float pace = dt <= 0f ? 0f : 1f - Mathf.Exp(-2f * dt);  // closes ~86% of the way second to second: a player's edit shows up quickly
            if (!m_envPlaced) { pace = 1f; m_envPlaced = true; }  // the first pass starts from the course itself, not lerps up from black
            Color tint = Color.white; float blend = 0f;
            BossDef weatherFrom = null;
            // A boss segment ahead applies its tint fully, or at 0.3 once m_bossSink is
            // non-negative.
            if (SegAt(m_z + 30f).Boss) {
                BossDef bossDef = Progress.BossOf(BiomeAt(m_z + 30f));
                if (bossDef != null) {
                    tint = bossDef.Tint;
                    blend = m_bossSink >= 0f ? 0.3f : 1f;
                    weatherFrom = bossDef;
                }
            }
            // With boss landmarks on, fog thins: 0.75 at full blend with MonumentSize 1. With them
            // off it thickens to 1.5.
            float regionPull = Plugin.BossLandmarks.Value ? 1f - (0.25f + 0.1f * (MonumentSize - 1f)) * blend : 1f + 0.5f * blend;
            Color skySet = Color.Lerp(sky.Sky, sky.Sky * 0.55f + tint * 0.2f, blend);
            float fogSet = sky.Fog * Plugin.FogStrength.Value * regionPull * ViewFog;
            Color fogColorSet = Color.Lerp(sky.FogColor, sky.FogColor * 0.6f + tint * 0.25f, blend);
            Color ambientSet = sky.Ambient * (1f - 0.25f * blend);
            Color sunSet = Color.Lerp(sky.SunColor, Color.Lerp(sky.SunColor, tint, 0.3f), blend);
            float sunBrightness = sky.SunIntensity * (1f - 0.3f * blend);
            BossDef stormKind = blend > 0f ? weatherFrom : null;
            float stormMix = blend;
            // At sea an active storm replaces the boss weather and uses the storm strength as its
            // mix.
            if (m_atSea && m_storm > 0f) { stormKind = s_seaStorm; stormMix = m_storm; }
            float bossClear = UpdateBossWeather(dt, stormKind, stormMix);
            // Boss, sea and crypt weather adjust the targets in that order, so the crypt has the
            // last word.
            ApplyBossWeather(bossClear, ref fogSet, ref fogColorSet, ref ambientSet, ref sunSet, ref sunBrightness, ref skySet);
            ApplySeaWeather(ref fogSet, ref fogColorSet, ref skySet, ref ambientSet);
            ApplyCryptWeather(ref fogSet, ref fogColorSet, ref ambientSet, ref sunSet, ref sunBrightness, ref skySet);
            // Every setting eases toward its target at the shared pace.
            m_skyBase = Color.Lerp(m_skyBase, skySet, pace);
            m_fogNow = Mathf.Lerp(m_fogNow, fogSet, pace);
            m_fogColorNow = Color.Lerp(m_fogColorNow, fogColorSet, pace);
            m_ambientNow = Color.Lerp(m_ambientNow, ambientSet, pace);
            m_light.color = Color.Lerp(m_light.color, sunSet, pace);
            m_sunBase = Mathf.Lerp(m_sunBase, sunBrightness, pace);
            // lightning brightens the sky and the sun.
            float bolt = m_flash * m_flash;
            m_camera.backgroundColor = Color.Lerp(m_skyBase, new Color(0.85f, 0.9f, 1f), bolt * 0.6f);
            // A full flash adds 2.5 to the sun's intensity.
            m_light.intensity = m_sunBase + 2.5f * bolt;
            UpdateBackdrop(dt);
        }

        /// <summary>
        /// Falls back to s_sky[0] until a camera exists.
        /// </summary>
        public Color SkyColor { get { return m_camera != null ? m_camera.backgroundColor : s_sky[0]; } }

        public Color FogColor { get { return m_fogColorNow; } }

        /// <summary>
        /// A lightning flash also lifts the ambient toward pale blue, up to 70% at full flash.
        /// </summary>
        public Color AmbientColor { get { return m_flash > 0f ? Color.Lerp(m_ambientNow, new Color(0.85f, 0.9f, 1f), m_flash * m_flash * 0.7f) : m_ambientNow; } }

        public float FogDensity { get { return m_fogNow; } }

        public float ViewAhead { get { return AheadDistance; } }

        public float SeaView { get { return m_seaBlend; } }

        private void ApplyFogNow()
        {
            // Fog is only pushed while the game's own camera is in use and enabled.
            if (!m_usingGameCamera || m_camera == null || !m_camera.enabled) return;
            SurfCameraFog.Apply(this);
        }
    }
}
