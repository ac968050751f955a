/*
 * Runs the open-sea part of a crossing. UpdateSeaStory reads how far the boat is into the ship
 * segment, builds up the storm, times rollers and strikes, and spawns foes through SpawnSeaFoes
 * and the Spawn helpers, or the boss serpent once the crossing length is passed. Every creature,
 * rock, loot piece or gull becomes a SeaFoe in m_seaFoes. UpdateSeaFoes walks that list each
 * frame, runs each kind's behaviour, seats the model on the waves with PlaceFoe and destroys it
 * once it falls behind or strays. ShipDistance treats the hull as a capsule and is the contact
 * test for rocks, loot and breath. SeaBossDone closes the open-ended segment, and ClearSeaFoes
 * tears everything down and resets the timers.
 */
using System;
using System.Collections.Generic;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace SnakewaySurfer
{
    /// <summary>The runner itself: scenery, obstacles, coins, physics, jump
    /// curve, pictures and collisions. One MonoBehaviour, no UI layout.</summary>
    internal sealed partial class SurfGame : MonoBehaviour
    {
        // --- seas and storms ------------------------------------------------

        /// <summary>The serpent rears up, takes aim ahead of the boat and draws
        /// in its breath.</summary>
        private void StartBreath(SeaFoe f)
        {
            // The aim leads the boat to where it will be after the windup plus .35 s at its
            // current heading and speed. For example, at speed 20 with a 1 s windup the aim lands
            // 27 units ahead of the hull's centre.
            Vector2 at = ShipCenter();
            Vector2 drift = HeadingVector() * m_boatSpeed;
            // Phase 4 marks a breath in progress. Wait = -1 is the sentinel that UpdateBreath
            // checks so the blow's animation and sounds start once. Clearing Struck allows one hit
            // for this breath.
            f.Phase = 4;
            f.T = 0f;
            f.Struck = false;
            f.Wait = -1f;
            // Dir is zeroed so the serpent stops travelling while it rears.
            f.Dir = Vector2.zero;
            f.Aim = at + drift * (BreathWindup(f) + .35f);
            f.Facing = Angle2(f.Aim - f.P);
            SpawnSplash(f.P, f.Boss ? 2f : 1.1f);
            m_audio.Play("sfx_serpent_taunt|sfx_serpent_alerted", 1f, f.Boss ? .75f : .95f);
            TriggerWatched(f.Anim, "taunt", null);
        }

        /// <summary>Returns 0 while the breath goes on, 1 when it is over and
        /// 2 when its hit was parried.</summary>
        private int UpdateBreath(SeaFoe f, float dt, string why)
        {
            // f.T was reset to 0 by StartBreath, so the blow begins when T passes the windup.
            float windup = BreathWindup(f);
            float width = f.Boss ? 7f : 5f;
            f.Dir = Vector2.zero;
            // The serpent rises from its resting depth (-2.4 for serpents, -3 for the boss, as set
            // at spawn) toward the surface at 5 units per second.
            f.Y = Mathf.MoveTowards(f.Y, f.Boss ? 0f : -.1f, dt * 5f);
            // The head tracks the aim at 10 degrees per second only during the first half of the
            // windup. After that the direction is locked, so a boat that turns late can slip out
            // of the beam.
            if (f.T < windup * .5f)
                f.Facing = Mathf.MoveTowardsAngle(f.Facing, Angle2(f.Aim - f.P), 10f * dt);
            Vector2 fwd = Dir2(f.Facing);
            Vector2 mouth = f.P + fwd * (f.Length * .3f);
            // The reach is the mouth-to-aim distance plus 12, kept within 16..42. An aim 20 away
            // gives 32, while an aim 2 away gives 14, which is raised to 16.
            float reach = Mathf.Clamp(Vector2.Distance(mouth, f.Aim) + 12f, 16f, 42f);
            SerpentMarker(f, mouth, mouth + fwd * reach, width);
            float blow = f.T - windup;
            if (blow < 0f)
            {
                // During the windup the marker shows steadily until the last .35 s. It then
                // blinks, because FloorToInt(T*12) flips parity every 1/12 s.
                f.Markers[0].SetActive(f.T < windup - .35f || Mathf.FloorToInt(f.T * 12f) % 2 == 0);
                return 0;
            }
            f.Markers[0].SetActive(true);
            // Wait is below zero only on the first blowing frame, so the attack animation, sounds
            // and shake fire exactly once. After that Wait becomes the spray distance.
            if (f.Wait < 0f)
            {
                f.Wait = 0f;
                TriggerWatched(f.Anim, f.Attack?.Animation ?? "attack", null);
                AttackSound(f.Attack, false, 1f);
                m_audio.Play("sfx_dragon_coldbreath_start", .9f, f.Boss ? .7f : .85f);
                m_audio.Play("sfx_ship_waterimpact|sfx_serpent_attack", .8f, .8f);
                m_shake = Mathf.Max(m_shake, f.Boss ? .3f : .15f);
            }
            // The beam grows from nothing to full reach over the first .3 s of the blow. With
            // reach 30 and blow .15, it is 15 long.
            float length = reach * Mathf.Clamp01(blow / .3f);
            // side is fwd turned a right angle, used to scatter splashes and foam across the
            // beam's width.
            Vector2 side = new Vector2(fwd.y, -fwd.x);
            GameObject fx = FindFx("vfx_dragon_coldbreath");
            // Wait holds how far along the breath the spray has got.
            while (f.Wait <= length)
            {
                Vector2 p = mouth + fwd * f.Wait;
                // Wait moves in steps of 4 from 0, so Wait/4 counts the steps. The effect plays on
                // every third step, at 0, 12, 24 units along the beam.
                if (fx != null && Mathf.RoundToInt(f.Wait / 4f) % 3 == 0)
                {
                    // Spray sits higher at the mouth (1.4 above the wave) than further out (.6).
                    float y = SeaHeight(p.x, p.y) + (f.Wait < 1f ? 1.4f : .6f);
                    // The effect's lifetime covers what is left of the breath, at least .5 s, plus
                    // .8 s.
                    PlayFx(fx, new Vector3(p.x, y, p.y), Quaternion.Euler(0f, f.Facing, 0f),
                        Mathf.Max(.5f, BreathTime - blow) + .8f, null, f.Boss ? 1.6f : 1.2f);
                }
                SpawnSplash(p + side * UnityEngine.Random.Range(-.3f, .3f) * width, f.Boss ? 1.3f : .9f);
                AddFoam(p + side * UnityEngine.Random.Range(-.4f, .4f) * width,
                    UnityEngine.Random.Range(.8f, 1.4f) * width * .3f, 1.4f, .6f, 2.2f, null, null, 0f);
                // Carrying Wait across frames means each 4-unit step of the growing beam gets its
                // splash and foam exactly once.
                f.Wait += 4f;
            }
            if (!f.Struck)
            {
                // The beam is sampled every 1.5 units and tested against the hull with half the
                // beam width. Struck allows only one hit per breath, even when that hit is not
                // parried.
                for (float o = 0f; o <= length; o += 1.5f)
                {
                    // Contact is a beam sample lying within half the beam width of the hull, as
                    // ShipDistance measures it.
                    if (ShipDistance(mouth + fwd * o) < width * .5f)
                    {
                        f.Struck = true;
                        // If the hit was not parried, the loop ends and the breath runs to its
                        // normal end. If it was parried, the markers are hidden and 2 cuts the
                        // breath short.
                        if (SeaHit(f, false, why) != 2) break;
                        HideMarkers(f);
                        return 2;
                    }
                }
            }
            // The breath lasts 1.1 s after the windup, so it always returns 1 on a frame where it
            // was not parried.
            if (blow >= BreathTime)
            {
                HideMarkers(f);
                return 1;
            }
            return 0;
        }

        /// <summary>A resting serpent sways its head from side to side.</summary>
        private float SerpentSwing(SeaFoe f)
        {
            // Only living serpents and the boss sway, and only in phase 0; every other case
            // returns no offset.
            if (f.Dead || (f.Kind != "serpent" && f.Kind != "boss") || f.Phase != 0) return 0f;
            // The sway is ±8 degrees at 4.5 radians per second. Bob offsets the phase so serpents
            // do not sway in step.
            return Mathf.Sin(m_seaClock * 4.5f + f.Bob) * 8f;
        }

        private int SeaStars
        {
            // The stars of the current ship segment, or 0 with no segment. They scale spawn rates,
            // foe counts and hit points throughout this file.
            get { return m_shipSeg?.Stars ?? 0; }
        }

        private void UpdateSeaStory(float dt)
        {
            Segment sea = m_shipSeg;
            if (sea == null) return;
            // along is the distance travelled into the sea segment, shifted by m_seaSkip.
            float along = m_z - sea.Start + m_seaSkip;
            // The crossing is never shorter than 200 units, whatever the setting holds.
            float len = Mathf.Max(200f, Plugin.OceanLength.Value);

            // A beaten boss with the segment still open-ended (End at MaxValue) while m_seaPhase
            // is 2 makes SeaBossDone run again to close it.
            if (m_seaBossBeaten && sea.End == float.MaxValue
                && m_seaPhase == 2) SeaBossDone();

            bool bossAlive = m_seaBoss != null && !m_seaBoss.Dead;
            // The storm swells over the later part of the crossing and calms
            // once the serpent is beaten.
            float swell = m_seaBossBeaten ? 0f
                : Mathf.Clamp01((along - len * 0.6f) / (len * 0.18f));
            // The storm follows the swell at 1/7 per second, so going from 0 to 1 takes 7 s. After
            // the boss it calms at 1/9 per second.
            m_storm = Mathf.MoveTowards(m_storm, swell, dt / (m_seaBossBeaten ? 9f : 7f));

            // The boss spawns once, when along passes len; a non-null m_seaBoss blocks repeats. If
            // the serpent is turned off or its prefab is missing, the crossing ends without a
            // fight.
            if (!m_seaBossBeaten && m_seaBoss == null && along >= len)
            {
                if (Plugin.SeaSerpent.Value
                    && Pictures.Prefab("Serpent") != null) SpawnSeaBoss();
                else SeaBossDone();
            }

            if (m_storm > .5f)
            {
                m_rollerTimer -= dt;
                if (m_rollerTimer <= 0f)
                {
                    // Rollers come every 5–7.5 s, divided by 1 + .12 × stars; with 5 stars that is
                    // about 3.1–4.7 s. While the boss lives they come every 8–11 s, unscaled.
                    // Roller height scales with the storm.
                    m_rollerTimer = bossAlive ? UnityEngine.Random.Range(8f, 11f)
                        : UnityEngine.Random.Range(5f, 7.5f) / (1f + .12f * SeaStars);
                    SpawnRoller(WindVector(), UnityEngine.Random.Range(1.6f, 2.4f) * m_storm,
                        UnityEngine.Random.Range(4.5f, 5.5f), false, null);
                }
            }
            if (m_storm > .6f)
            {
                m_strikeTimer -= dt;
                if (m_strikeTimer <= 0f)
                {
                    // Strikes come every 3.4–5.8 s, divided by 1 + .1 × stars, once the storm is
                    // past .6.
                    m_strikeTimer = UnityEngine.Random.Range(3.4f, 5.8f) / (1f + .1f * SeaStars);
                    StartSeaStrike();
                }
            }

            // Foes are spaced by distance, not time. Spawning stops while the boss lives and
            // within 90 units of a closed segment's end.
            if (!bossAlive && m_z >= m_nextFoeZ
                && (sea.End == float.MaxValue || m_z < sea.End - 90f))
            {
                SpawnSeaFoes(along, len, sea);
                float t = Mathf.Clamp01(along / len);
                // The gap to the next spawn shrinks from 42 to 24 across the crossing, divided by
                // the star factor and varied by ±20%. At halfway with 2 stars: 33 / 1.3 ≈ 25.4, so
                // 20.3–30.5.
                m_nextFoeZ = m_z + Mathf.Lerp(42f, 24f, t)
                    / (1f + .15f * SeaStars) * UnityEngine.Random.Range(.8f, 1.2f);
            }
        }

        /// <summary>Picks what comes next on the sea by how far along the
        /// crossing the boat is.</summary>
        private void SpawnSeaFoes(float along, float len, Segment sea)
        {
            // The first 60 units hold only loot (60%) or a gull flock.
            if (along < 60f) { if (UnityEngine.Random.value < .6f) SpawnLoot(false); else SpawnGulls(); return; }

            // Living serpents and flyers are counted so the branches below can cap how many are
            // out at once.
            int serpents = m_seaFoes.FindAll(f => f.Kind == "serpent" && !f.Dead).Count;
            int flyers = m_seaFoes.FindAll(f => (f.Kind == "drake" || f.Kind == "squito")
                && !f.Dead).Count;
            float r = UnityEngine.Random.value;

            if (m_seaBossBeaten)
            {
                // Calmer lanes: loot most often, now and then gulls overhead.
                if (sea.End != float.MaxValue && sea.End - m_z < 260f && r < .45f && flyers < 2)
                    SpawnFlyer("squito");
                else if (r < .65f) SpawnLoot(UnityEngine.Random.value < .25f);
                else if (r < .82f) SpawnLeviathan();
                else SpawnRocks();
                if (UnityEngine.Random.value < .25f) SpawnGulls();
                return;
            }

            // The crossing splits at 33% and 62%. Drakes come only after 12%, serpents only from
            // the middle third on, and the late cap 1 + stars/2 uses integer division, so 3 stars
            // allow 2.
            float t = along / len;
            if (t < .33f)
            {
                // When r < .24 but the flyer cap or the 12% threshold fails, r is still below .55,
                // so rocks spawn instead.
                if (r < .24f && flyers < 2 && t > .12f) SpawnFlyer("drake");
                else if (r < .55f) SpawnRocks();
                else if (r < .7f) SpawnLeviathan();
                else SpawnLoot(UnityEngine.Random.value < .25f);
            }
            else if (t < .62f)
            {
                if (r < .3f && serpents < 1) SpawnSerpent();
                else if (r < .45f && flyers < 1) SpawnFlyer("drake");
                else if (r < .68f) SpawnRocks();
                else if (r < .8f) SpawnLeviathan();
                else SpawnLoot(UnityEngine.Random.value < .3f);
            }
            else
            {
                if (r < .4f && serpents < 1 + SeaStars / 2) SpawnSerpent();
                else if (r < .62f) SpawnRocks();
                else if (r < .75f) SpawnLeviathan();
                else SpawnLoot(UnityEngine.Random.value < .35f);
            }
        }

        /// <summary>The character's model, dropped in without its control logic.</summary>
        private GameObject SeaPicture(GameObject prefab, float length, out Animator anim)
        {
            // The model sits at the holder's origin and all scaling goes on the holder, leaving
            // the model's own transform untouched.
            var holder = new GameObject(prefab.name + "_Sea") { layer = m_layer };
            holder.transform.SetParent(m_stage, false);
            var model = UnityEngine.Object.Instantiate(Picture(prefab), holder.transform, false);
            model.transform.localPosition = Vector3.zero;
            model.transform.localRotation = Quaternion.identity;
            float mesh;
            // Each prefab's mesh size is cached in m_lengths: the larger horizontal bound, 1 when
            // no bounds are found, never below .1.
            if (!m_lengths.TryGetValue(prefab, out mesh))
            {
                Bounds b;
                mesh = Pictures.MeshBounds(model, out b) ? Mathf.Max(b.size.x, b.size.z) : 1f;
                m_lengths[prefab] = Mathf.Max(.1f, mesh);
                mesh = m_lengths[prefab];
            }
            // Scale maps the mesh to the wanted length, within .05..20. A mesh 4 wide asked for
            // length 12 gets scale 3.
            holder.transform.localScale = Vector3.one * Mathf.Clamp(length / mesh, .05f, 20f);
            // anim can be null for models without an Animator; callers check it.
            anim = model.GetComponentInChildren<Animator>();
            return holder;
        }

        private SeaFoe SpawnCreature(string kind, string prefabs, float length, Vector2 at)
        {
            GameObject prefab = null;
            // prefabs is a '|'-separated list tried in order, and the first found is used. With
            // none found, null is returned and callers must handle it.
            foreach (string n in prefabs.Split('|')) { prefab = Pictures.Prefab(n); if (prefab != null) break; }
            if (prefab == null) return null;
            Animator anim;
            var go = SeaPicture(prefab, length, out anim);
            var info = CreatureInfo.Of(prefab);
            var ch = prefab.GetComponent<Character>();
            // Radius defaults to a quarter of the length, and Bob is a random phase for bobbing
            // and sway.
            var f = new SeaFoe { Kind = kind, Go = go, Anim = anim, Info = info,
                Label = Localize(ch != null ? ch.m_name : prefab.name), P = at, Length = length,
                Radius = length * .25f, Bob = UnityEngine.Random.Range(0f, 10f) };
            if (anim != null)
            {
                // Only serpents and the boss are flagged as in water; flying comes from the
                // prefab's info.
                SetParam(anim, "inWater", kind == "serpent" || kind == "boss");
                SetParam(anim, "onGround", false);
                SetParam(anim, "flying", info.Flying);
            }
            m_seaFoes.Add(f);
            return f;
        }

        /// <summary>A spot a little ahead of the boat, spread either side.</summary>
        private Vector2 AheadSpot(float ahead, float spread = 1f)
        {
            // x lands within ±20 × spread of the boat, kept inside the sea's half width; the spot
            // is ahead along z.
            return new Vector2(
                Mathf.Clamp(m_x + UnityEngine.Random.Range(-20f, 20f) * spread, -SeaHalfWidth, SeaHalfWidth),
                m_z + ahead);
        }

        private void SpawnSerpent()
        {
            float side = UnityEngine.Random.value < .5f ? -1f : 1f;
            // Serpents rise 14–24 to one side of the boat and 50–70 ahead.
            var at = new Vector2(m_x + side * UnityEngine.Random.Range(14f, 24f),
                m_z + UnityEngine.Random.Range(50f, 70f));
            var f = SpawnCreature("serpent", "Serpent",
                12f + SeaStars * .5f, at);
            if (f == null) return;
            f.Y = -2.4f;
            f.Side = side;
            // Hit points are 2 + stars/2 with integer division, so 3 stars give 3.
            f.Hp = f.MaxHp = 2 + SeaStars / 2;
            f.Radius = 1.3f;
            f.Facing = 180f;
            f.Attack = f.Info?.PickMelee("");
            f.Wait = UnityEngine.Random.Range(0.5f, 1.5f);
            // Half the serpents are set to breath, the rest to lunge.
            f.Move = UnityEngine.Random.value < .5f ? "breath" : "lunge";
        }

        private void SpawnFlyer(string kind)
        {
            Vector2 at = AheadSpot(UnityEngine.Random.Range(55f, 65f));
            var f = kind == "drake" ? SpawnCreature("drake", "Hatchling", 2.6f, at)
                : SpawnCreature("squito", "Deathsquito", 1.6f, at);
            if (f == null) return;
            f.Y = kind == "drake" ? 7f : 3.5f;
            f.Facing = 180f;
            f.Radius = kind == "drake" ? 1.6f : 1.2f;
            f.Side = UnityEngine.Random.value < .5f ? -1f : 1f;
            // Drakes prefer a ranged attack and fall back to melee; squitos take melee only.
            f.Attack = kind == "drake"
                ? f.Info?.PickRanged() ?? f.Info?.PickMelee("") : f.Info?.PickMelee("");
            f.Wait = UnityEngine.Random.Range(0.8f, 1.6f);
        }

        private void SpawnLeviathan()
        {
            // Only one living leviathan is allowed at a time.
            if (m_seaFoes.Exists(f => f.Kind == "leviathan" && !f.Dead)) return;
            float side = UnityEngine.Random.value < .5f ? -1f : 1f;
            // Unlike the other spawns, x is measured from the sea's centre, not the boat.
            var at = new Vector2(side * UnityEngine.Random.Range(4f, 16f),
                m_z + UnityEngine.Random.Range(80f, 95f));
            var f = SpawnCreature("leviathan", "Leviathan",
                UnityEngine.Random.Range(16f, 20f), at);
            if (f == null) return;
            f.Y = -.6f;
            f.Facing = UnityEngine.Random.Range(0f, 360f);
            f.Radius = f.Length * .32f;
            f.Hp = f.MaxHp = 2;
            // Dir.x takes the opposite sign of side, so it drifts across toward the other side at
            // .6–1.4 units per second.
            f.Dir = new Vector2(-side * UnityEngine.Random.Range(.6f, 1.4f), 0f);
        }

        private void SpawnRocks()
        {
            GameObject prefab = null;
            string[] names = { "rock4_coast", "RockFinger", "RockThumb",
                "rock3_mountain", "rock4_heath", "Rock_7" };
            // Up to six random picks are made, since any name may be missing; the loop stops at
            // the first found.
            for (int i = 0; i < 6 && prefab == null; i++)
                prefab = Pictures.Prefab(names[UnityEngine.Random.Range(0, names.Length)]);
            if (prefab == null) return;
            // The integer Range excludes its top, giving 2–4 rocks, or 2–5 once there is at least
            // one star.
            int count = UnityEngine.Random.Range(2, 5 + Mathf.Min(1, SeaStars));
            // A gap is kept open within 14 of the boat's x, clamped to ±40. Rocks within 7 of it
            // are pushed to its edge: with gap 10, x 13 becomes 17 and x 8 becomes 3. The +.01
            // sends x equal to the gap to the right.
            float gap = Mathf.Clamp(m_x + UnityEngine.Random.Range(-14f, 14f), -40f, 40f);
            for (int i = 0; i < count; i++)
            {
                float x = UnityEngine.Random.Range(-46f, 46f);
                if (Mathf.Abs(x - gap) < 7f) x = gap + Mathf.Sign(x - gap + .01f) * 7f;
                // 81 is the middle of the 72–90 band the rocks spawn in.
                if (IslandWeight(x, m_z + 81f) > 0f) continue;   // clear of the shore and the beach
                float height = UnityEngine.Random.Range(4.5f, 8f);
                Animator anim;
                var go = SeaPicture(prefab, height, out anim);
                go.transform.localRotation = Quaternion.Euler(0f, UnityEngine.Random.Range(0f, 360f), 0f);
                m_seaFoes.Add(new SeaFoe { Kind = "rock", Go = go,
                    P = new Vector2(x, m_z + UnityEngine.Random.Range(72f, 90f)),
                    Y = -.2f, Radius = height * .42f, Length = height, Hp = 9999 });
            }
        }

        private void SpawnLoot(bool driftwood)
        {
            // Driftwood falls back to FineWood, and a chest falls back to a barrel effect. With
            // neither, a coin copy is used, and with no coin template nothing spawns.
            GameObject prefab = driftwood ? Pictures.Item("Wood") ?? Pictures.Item("FineWood")
                : Pictures.Prefab("shipwreck_karve_chest") ?? FindFx("barrell|BeerBarrel|barrel");
            GameObject go;
            if (prefab != null)
            {
                Animator anim;
                go = SeaPicture(prefab, driftwood ? 1.8f : 1.4f, out anim);
            }
            else if (m_coinTemplate != null)
                go = UnityEngine.Object.Instantiate(m_coinTemplate, m_stage, false);
            else return;
            Vector2 at = AheadSpot(UnityEngine.Random.Range(60.0f, 75f), .9f);
            m_seaFoes.Add(new SeaFoe { Kind = driftwood ? "wood" : "loot", Go = go,
                P = at, Y = -.15f, Radius = 2f, Facing = UnityEngine.Random.Range(0f, 360f),
                Bob = UnityEngine.Random.Range(0f, 10f), Hp = 9999 });
        }

        private void SpawnGulls()
        {
            if (Pictures.Prefab("Seagal") == null) return;
            float side = UnityEngine.Random.value < .5f ? -1f : 1f;
            int count = UnityEngine.Random.Range(2, 5);
            // A flock off to one side that sweeps across ahead of the boat.
            Vector2 mid = new Vector2(-side * 45f, m_z + UnityEngine.Random.Range(10f, 40f));
            for (int i = 0; i < count; i++)
            {
                var f = SpawnCreature("gull", "Seagal", 1.1f,
                    mid + UnityEngine.Random.insideUnitCircle * 4f);
                // A missing prefab ends the flock early and skips the cry.
                if (f == null) return;
                f.Y = UnityEngine.Random.Range(7f, 11f);
                f.Dir = new Vector2(side * UnityEngine.Random.Range(7f, 9f),
                    UnityEngine.Random.Range(1f, 4f));
                // The facing uses the same convention as Angle2: 0 degrees is +z.
                f.Facing = Mathf.Atan2(f.Dir.x, f.Dir.y) * Mathf.Rad2Deg;
                f.Hp = 9999;
            }
            m_audio.Play("sfx_seagull_idle", .5f, UnityEngine.Random.Range(.9f, 1.1f));
        }

        private void SpawnSeaBoss()
        {
            // The boss rises 18 to the boat's right and 40 ahead.
            Vector2 at = new Vector2(m_x + 18f, m_z + 40f);
            var f = SpawnCreature("boss", "Serpent", 21f + SeaStars, at);
            if (f == null) { SeaBossDone(); return; }
            f.Boss = true;
            f.Y = -3f;
            // With 2 stars the boss takes 6 + 4 = 10 hits.
            f.Hp = f.MaxHp = 6 + 2 * SeaStars;
            f.Radius = 2.2f;
            f.Side = 1f;
            f.Attack = f.Info?.PickMelee("");
            f.Wait = 3.5f;
            f.Phase = 0;
            m_seaBoss = f;
            ApplyStarsTint(f);
            m_audio.Play("sfx_serpent_taunt|sfx_serpent_alerted", 1f, .75f);
            m_shake = Mathf.Max(m_shake, .4f);
            Plugin.Log.LogInfo($"The serpent rises: {f.Hp} hits to beat.");
        }

        private static void ApplyStarsTint(SeaFoe f)
        {
            // Each _Color is multiplied by a cool blue-grey, darkening the red and green most.
            foreach (var r in f.Go.GetComponentsInChildren<Renderer>())
                foreach (var m in r.materials)
                    if (m.HasProperty("_Color")) m.color = m.color * new Color(.75f, .85f, .95f, 1f);
        }

        private void SeaBossDone()
        {
            m_seaBossBeaten = true;
            if (m_shipSeg != null && m_shipSeg.End == float.MaxValue)
            {
                // The sea then ends at least 200 units ahead, or 35% of the ocean length when that
                // is longer.
                CloseSegment(m_shipSeg, m_z + Mathf.Max(200f, Plugin.OceanLength.Value * .35f));
                m_landfallZ = float.MaxValue;
            }
        }

        private void UpdateSeaFoes(float dt)
        {
            // The boss flash fades at 3 per second.
            m_seaBossFlash = Mathf.MoveTowards(m_seaBossFlash, 0f, dt * 3f);
            // Animation watches are updated here only when m_things is empty.
            if (m_things.Count == 0) UpdateAnimWatches(dt);
            UpdateBallistaBolts(dt);
            // The loop runs backward so RemoveAt does not skip the next entry.
            for (int i = m_seaFoes.Count - 1; i >= 0; i--)
            {
                var f = m_seaFoes[i];
                // An entry whose object is gone is dropped before anything touches it.
                if (f.Go == null) { m_seaFoes.RemoveAt(i); continue; }
                f.T += dt;

                // Behaviour runs only while the game is running, but placement and culling below
                // still happen every frame.
                if (m_state == State.Running) switch (f.Kind)
                {
                    case "serpent":
                        UpdateSerpent(f, dt);
                        KeepOffIslands(f);
                        break;
                    case "boss":
                        UpdateSeaBoss(f, dt);
                        KeepOffIslands(f);
                        break;
                    case "drake":
                    case "squito":
                        UpdateFlyer(f, dt);
                        break;
                    case "leviathan":
                        UpdateLeviathan(f, dt);
                        break;
                    case "rock":
                        // A chance of dt × 9 per frame gives about nine foam puffs a second around
                        // each rock, on its rim.
                        if (UnityEngine.Random.value < dt * 9f)
                        {
                            float rd = UnityEngine.Random.Range(0f, 6.2831855f);
                            Vector2 rv = new Vector2(Mathf.Cos(rd), Mathf.Sin(rd));
                            AddFoam(f.P + rv * (f.Radius * 1.05f), UnityEngine.Random.Range(.9f, 1.6f),
                                UnityEngine.Random.Range(1f, 1.6f), .75f, 1.6f, rv * .8f);
                        }
                        // Struck lets each rock ram the boat only once.
                        if (!f.Struck && ShipDistance(f.P) < f.Radius)
                        {
                            f.Struck = true;
                            Ram(f.P, "You ran onto the rocks!");
                        }
                        break;
                    case "loot":
                    case "wood":
                        // Loot drifts at .6 of the wind and turns 8 degrees per second.
                        f.P += WindVector() * (.6f * dt);
                        f.Facing += 8f * dt;
                        if (!f.Dead && ShipDistance(f.P) < f.Radius) PickLoot(f);
                        break;
                    case "gull":
                        f.P += f.Dir * dt;
                        break;
                }

                // Dead creatures stay in the list so PlaceFoe can tumble them; the check below
                // removes them once T passes 4. Any other dead foe goes at once.
                if (f.Dead && f.Kind != "boss" && f.Kind != "serpent"
                    && f.Kind != "drake" && f.Kind != "squito" && f.Kind != "leviathan")
                {
                    DestroyFoe(f); m_seaFoes.RemoveAt(i); continue;
                }
                PlaceFoe(f, dt);
                // The towed foe is never culled.
                if (f != m_towed)
                {
                    // Foes are culled 40 units behind the boat, 90 across from it, or 4 s after
                    // dying.
                    if (f.P.y < m_z - 40f || Mathf.Abs(f.P.x - m_x) > 90f
                        || (f.Dead && f.T > 4f))
                    {
                        if (f == m_seaBoss && !f.Dead)
                            f.P = new Vector2(m_x + f.Side * 20f, m_z + 30f);   // circles back around
                        else { DestroyFoe(f); m_seaFoes.RemoveAt(i); }
                    }
                }
            }
            UpdateSeaShots(dt);
            UpdateSeaStrikes(dt);
        }

        private void PlaceFoe(SeaFoe f, float dt)
        {
            float sea = SeaHeight(f.P.x, f.P.y);
            // A ±.15 bob rides on the wave height; rocks skip the bob and sit at SeaY instead of
            // the wave.
            float wag = f.Kind == "rock" ? 0f
                : Mathf.Sin(m_seaClock * 1.7f + f.Bob) * .15f;
            f.Go.transform.localPosition = new Vector3(f.P.x,
                (f.Kind == "rock" ? SeaY : sea) + f.Y + wag, f.P.y);
            Quaternion aim = Quaternion.Euler(0f, f.Facing + SerpentSwing(f), 0f);
            // Dead creatures roll about their length at 120 degrees per second, up to 150.
            if (f.Dead && (f.Kind == "serpent" || f.Kind == "boss"
                || f.Kind == "drake" || f.Kind == "squito")) aim *= Quaternion.Euler(0f, 0f, Mathf.Min(150f, f.T * 120f));
            if (f.Kind != "rock")
                f.Go.transform.localRotation = Quaternion.Slerp(f.Go.transform.localRotation, aim,
                    1f - Mathf.Exp(-8f * dt));
            if (f.Anim != null)
            {
                bool live = f.Kind == "serpent" || f.Kind == "boss";
                if (live && !f.Anim.enabled) f.Anim.enabled = true;
                // While alive, serpents and the boss never report a speed under 5, so their swim
                // animation keeps going even when still.
                SetParam(f.Anim, "forward_speed", live && !f.Dead
                    ? Mathf.Max(f.Dir.magnitude, 5f) : f.Dir.magnitude);
                // The animator's controller and parameters are logged once per serpent.
                if (live && !f.LoggedAnim)
                {
                    f.LoggedAnim = true;
                    var ps = new List<string>();
                    foreach (var p in f.Anim.parameters) ps.Add($"{p.name}:{p.type}");
                    var controller = f.Anim.runtimeAnimatorController;
                    Plugin.Log.LogInfo($"Serpent animator: controller {(controller != null ? controller.name : "none")}, enabled {f.Anim.enabled}, params {string.Join(", ", ps)}");
                }
            }
        }

        private void DestroyFoe(SeaFoe f)
        {
            // Markers are destroyed and the list emptied, so a second call finds nothing left.
            foreach (var m in f.Markers) if (m != null) UnityEngine.Object.Destroy(m);
            f.Markers.Clear();
            if (f.Go != null) UnityEngine.Object.Destroy(f.Go);
        }

        private void ClearSeaFoes()
        {
            foreach (var f in m_seaFoes) DestroyFoe(f);
            m_seaFoes.Clear();
            foreach (var s in m_seaShots)
            {
                if (s.Go != null) UnityEngine.Object.Destroy(s.Go);
                if (s.Marker != null) UnityEngine.Object.Destroy(s.Marker);
            }
            m_seaShots.Clear();
            foreach (var b in m_ballistaBolts) { if (b.Go != null) UnityEngine.Object.Destroy(b.Go); }
            m_ballistaBolts.Clear();
            if (m_aimLine != null) { UnityEngine.Object.Destroy(m_aimLine.gameObject); m_aimLine = null; }
            foreach (var s in m_seaStrikes) if (s.Marker != null) UnityEngine.Object.Destroy(s.Marker);
            m_seaStrikes.Clear();
            // These resets let the next crossing spawn its boss again. The roller and strike
            // timers give 4 s and 3 s before the first storm events.
            m_seaBoss = null;
            m_seaBossBeaten = false;
            m_nextFoeZ = 0f;
            m_rollerTimer = 4f;
            m_strikeTimer = 3f;
        }

        // --- the boat -------------------------------------------------------

        private float ShipDistance(Vector2 p)
        {
            Vector2 at = ShipCenter();
            Vector2 along = HeadingVector();
            // The hull is a capsule: a segment along the heading, shipLength − 2·beam long,
            // rounded by the beam. With length 10 and beam 2, half is 3, so a point 5 ahead on the
            // axis clamps to 3 and gives 2 − 2 = 0, touching the bow. Points inside come out
            // negative.
            float half = Mathf.Max(0f, m_shipLength * .5f - m_shipBeam);
            float n = Mathf.Clamp(Vector2.Dot(p - at, along), -half, half);
            return Vector2.Distance(p, at + along * n) - m_shipBeam;
        }

        private static Vector2 Dir2(float degrees)
        {
            // 0 degrees points along +z and 90 along +x; Angle2 is the inverse.
            return new Vector2(Mathf.Sin(degrees * Mathf.Deg2Rad), Mathf.Cos(degrees * Mathf.Deg2Rad));
        }
        private static float Angle2(Vector2 v) { return Mathf.Atan2(v.x, v.y) * Mathf.Rad2Deg; }

        /// <summary>The boat's end against a serpent, log, rock or leviathan:
        /// slow hard, lurch and turn away from it, and the hit handling says the rest.</summary>
        private void Ram(Vector2 at, string why)
        {
            // away runs from the obstacle to the boat. The sign of its dot with the heading turned
            // right picks the side for both the lurch and the turn.
            Vector2 away = ShipCenter() - at;
            // The boat keeps 30% of its speed.
            m_boatSpeed *= .3f;
            m_lurchV += (Vector2.Dot(away, new Vector2(HeadingVector().y, -HeadingVector().x)) > 0f
                ? 1f : -1f) * 90f;
            // The heading turns 25 degrees away; the +.01 picks a side for a dead-on hit. The
            // result stays within ±MaxHeading.
            m_heading = Mathf.Clamp(m_heading + Mathf.Sign(Vector2.Dot(away,
                new Vector2(HeadingVector().y, -HeadingVector().x)) + .01f) * 25f, -MaxHeading, MaxHeading);
            SpawnSplash(at, 1.4f);
            m_audio.Play("sfx_ship_impact|sfx_wood_hit", 1f, .8f);
            m_shake = Mathf.Max(m_shake, .5f);
            // The crash goes through the common Hit path as a heavy Thing with an empty label and
            // the given message.
            Hit(new Thing { Label = "", JumpOrSlide = true, Heavy = true }, why);
        }
    }
}
