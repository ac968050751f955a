/*
 * Runs the sea encounters of a surfing run each frame: serpents, a boss that never leaves, flyers
 * and their spit shots, leviathans and lightning strikes, and also builds the visual for a
 * ballista bolt. Each foe is a state machine keyed on f.Phase, with f.T as the time within the
 * current phase; these methods only reset f.T, or set it negative to lengthen a recovery. Blows go
 * through SeaHit, and its 0, 1 or 2 result lets a lunge or breath choose how long its foe
 * recovers. Shots and strikes stay in m_seaShots and m_seaStrikes until they land, each with a
 * water marker that blinks shortly before impact. OtherAttacking holds back a serpent or boss
 * attack while another one is in progress.
 */
using System;
using UnityEngine;
using UnityEngine.UI;

namespace SnakewaySurfer
{
    internal sealed partial class SurfGame : MonoBehaviour
    {
        /// <summary>
        /// Routes a sea foe's blow through Hit and reports the outcome: 2 when parried, 1 when Hit
        /// left lives, hull and hurt timer unchanged with the run still going, and 0 otherwise. The
        /// parry test reads the block state before Hit runs, because Hit can change m_hurtTime and
        /// m_hull. A parry needs no hurt or hull grace active, blocking held, and the block pressed
        /// no more than ParryWindow seconds ago.
        /// </summary>
        private int SeaHit(SeaFoe foe, bool heavy, string why)
        {
            bool parried = m_hurtTime <= 0f && m_hullGrace <= 0f && m_blocking &&
                           m_runTime - m_blockPressed <= Plugin.ParryWindow.Value;
            // These snapshots let the harmless test below tell whether Hit did anything.
            int life0 = m_lives; float hurt0 = m_hurtTime, hull0 = m_hull;
            // A null foe still gets a label, "it".
            Hit(new Thing { Label = foe?.Label ?? "it", Heavy = heavy }, why);
            if (parried)
            {
                if (foe?.Anim != null) SetTrigger(foe.Anim, "stagger");
                return 2;  // swung away, and it spends its beat reeling
            }
            // With Invincible on, a blow is never reported as harmless, so it gets the full 80
            // lurch and 0.4 shake.
            bool harmless = m_lives == life0 && Mathf.Approximately(m_hull, hull0) &&
                                     m_state == State.Running && Mathf.Approximately(m_hurtTime, hurt0) && !Plugin.Invincible.Value;
            // The lurch kick takes a random sign; harmless blows rock the boat less (35 against
            // 80) and shake it less.
            m_lurchV += (UnityEngine.Random.value < 0.5f ? -1f : 1f) * (harmless ? 35f : 80f);
            m_shake = Mathf.Max(m_shake, harmless ? 0.2f : 0.4f);
            return harmless ? 1 : 0;
        }

        /// <summary>
        /// Wood first tries MendWithDriftwood, and it pays coins like other loot only when that
        /// returns false. Wood is worth 5 coins; anything else gives 8 to 15, because Random.Range
        /// with ints leaves out its upper bound. Foam is added in every case.
        /// </summary>
        private void PickLoot(SeaFoe f)
        {
            f.Dead = true;
            if (f.Kind == "wood" && MendWithDriftwood()) { }
            else
            {
                int v = f.Kind == "wood" ? 5 : UnityEngine.Random.Range(8, 16);
                m_coins += v;
                m_audio.Play("sfx_pickup|sfx_pickable_pick|sfx_gui_button", 1f, 0.9f);
                m_audio.Play("sfx_coins_placed|sfx_pickable_pick", 0.6f, 1f);
            }
            AddFoam(f.P, 1.5f, 0.9f, 0.7f, 2f);
        }
        /// <summary>
        /// Keeps one reusable warning strip in Markers[0] and creates it only when the list is
        /// empty. The strip is centred on the midpoint of from and to, is as long as their
        /// distance, and is turned to the angle of the line between them.
        /// </summary>
        private void SerpentMarker(SeaFoe f, Vector2 from, Vector2 to, float width)
        {
            GameObject m = f.Markers.Count > 0 && f.Markers[0] != null ? f.Markers[0] : WaterMarker(false);
            if (f.Markers.Count == 0) f.Markers.Add(m);
            Vector2 mid = (from + to) * 0.5f;
            PlaceWaterMarker(m, mid, width, Vector2.Distance(from, to), Angle2(to - from));
            m.SetActive(true);
        }
        /// <summary>
        /// Only hides the markers; they stay in the list so they can be reused.
        /// </summary>
        private void HideMarkers(SeaFoe f) { foreach (GameObject mk in f.Markers) if (mk != null) mk.SetActive(false); }

        /// <summary>
        /// Serpent state machine on f.Phase: 0 circles to a spot beside the ship, 1 rears and aims,
        /// 2 lunges, 3 recovers, 4 breathes, and 9 dives away for good. charge is the wind-up
        /// length; it shortens 0.1 s per SeaStars down to a floor of 1.1 s, so SeaStars 3 gives 1.3
        /// s.
        /// </summary>
        private void UpdateSerpent(SeaFoe f, float dt)
        {
            // A dead serpent just sinks 1.2 units a second.
            if (f.Dead) { f.Y -= dt * 1.2f; return; }
            // fwd is the ship's velocity, heading times speed, so fwd * t is how far the ship
            // travels in t seconds.
            Vector2 sc = ShipCenter(), fwd = HeadingVector() * m_boatSpeed;
            float charge = Mathf.Max(1.1f, 1.6f - 0.1f * SeaStars);
            switch (f.Phase)
            {
                case 0:  // come up and circle the ship, off its side, dry and wet
                    {
                        // want is the offset from the serpent to its goal: either a breath spot,
                        // or a point 14 units to its side and 6 ahead in y of the ship, led by 0.8
                        // s of ship travel.
                        Vector2 want = (f.Move == "breath" ? BreathSpot(f, 30f) : sc + new Vector2(f.Side * 14f, 6f) + fwd * 0.8f) - f.P;
                        float speed = m_boatSpeed + 4f;
                        f.Dir = want.normalized * speed;
                        // The weave fades out near the goal: it is zero within 3 units and a full
                        // ±35 degrees from 15 units, so at 9 units it is half.
                        float weave = Mathf.Sin(f.T * 2.4f + f.Bob) * 35f * Mathf.Clamp01((want.magnitude - 3f) / 12f);
                        f.Facing = Mathf.MoveTowardsAngle(f.Facing, Angle2(want) + weave, 160f * dt);
                        // It moves along its facing rather than along want, so the 160 degrees a
                        // second turn rate shapes the path.
                        f.P += Dir2(f.Facing) * (speed * dt);
                        f.Y = Mathf.MoveTowards(f.Y, -2.4f, dt * 2f);
                        if (UnityEngine.Random.value < dt * 10f) AddFoam(f.P - Dir2(f.Facing) * 2f, UnityEngine.Random.Range(0.6f, 1.1f), 1.2f, 0.45f, 1.8f);
                        f.Wait -= dt;
                        // All three branches share the same arrival test. If another serpent or
                        // boss is mid-attack, it waits 0.4 s and checks again.
                        if (want.magnitude < 3f && f.Wait <= 0f && OtherAttacking(f)) { f.Wait = 0.4f; }
                        else if (want.magnitude < 3f && f.Wait <= 0f && f.Move == "breath") { StartBreath(f); }
                        else if (want.magnitude < 3f && f.Wait <= 0f)
                        {
                            f.Phase = 1; f.T = 0f;
                            // fwd is the ship's speed along its heading, so fwd * charge is where
                            // the ship will be when the wind-up ends; 0.25 s leads it further.
                            f.Aim = sc + fwd * (charge + 0.25f);
                            f.Facing = Angle2(f.Aim - f.P);
                            SpawnSplash(f.P, 1f);
                            m_audio.Play("sfx_serpent_alerted|sfx_serpent_idle", 0.9f, 1f);
                            TriggerWatched(f.Anim, f.Attack?.Animation ?? "attack");
                        }
                        break;
                    }
                case 1:  // bared above the water and charging; they have ~1.6s to turn
                    {
                        f.Y = Mathf.MoveTowards(f.Y, -0.3f, dt * 5f);
                        Vector2 fr = Dir2(f.Facing);
                        f.P += fwd * dt;  // it levels with the ship while it rears
                        float reach = Vector2.Distance(f.P, f.Aim) + 5f;
                        // warn stays true through the wind-up; in the last 0.35 s it flips every
                        // 1/12 s, so the marker blinks just before the lunge.
                        bool warn = f.T < charge - 0.35f || Mathf.FloorToInt(f.T * 12) % 2 == 0;
                        SerpentMarker(f, f.P, f.P + fr * reach, 3.2f);
                        f.Markers[0].SetActive(warn);
                        // The lunge speed is reach / 0.6, so the lunge covers the whole marked
                        // line in the 0.6 s that phase 2 lasts.
                        if (f.T >= charge) { f.Phase = 2; f.T = 0f; f.Dir = fr * (reach / 0.6f); f.Struck = false; AttackSound(f.Attack, false, 1f); m_audio.Play("sfx_serpent_attack|sfx_serpent_attack_trigger", 1f, 1f); }
                        break;
                    }
                case 2:  // the bare lunge down the line
                    {
                        f.P += f.Dir * dt;
                        // The hit point is the head, 35% of the body length ahead of the centre
                        // along the facing.
                        Vector2 head = f.P + Dir2(f.Facing) * (f.Length * 0.35f);
                        // Struck lets one lunge hit at most once.
                        if (!f.Struck && ShipDistance(head) < 0.9f)
                        {
                            f.Struck = true;
                            int r = SeaHit(f, true, "The " + f.Label + " struck the ship!");
                            m_audio.Play("sfx_serpent_attack_hit", 1f, 1f);
                            // After a parry the recovery starts at -1.5, so phase 3 lasts 3.1 s
                            // instead of 1.6 s.
                            if (r == 2) { f.Phase = 3; f.T = -1.5f; f.Dir = Vector2.zero; HideMarkers(f); break; }
                        }
                        if (f.T >= 0.6f) { f.Phase = 3; f.T = 0f; f.Dir = Vector2.zero; HideMarkers(f); }
                        break;
                    }
                case 4:  // the breath: a held cone until it runs out
                    {
                        int r = UpdateBreath(f, dt, "The " + f.Label + "'s breath hit the ship!");
                        // Any nonzero result from UpdateBreath ends the breath; 2 (a parry) gives
                        // the same long recovery as a parried lunge.
                        if (r != 0) { f.Phase = 3; f.T = r == 2 ? -1.5f : 0f; }
                        break;
                    }
                case 3:  // spends the dip and turns down
                    // It drifts at 60% of the ship's speed, so it falls behind while it recovers.
                    f.P += fwd * dt * 0.6f;
                    if (f.T > 1.6f)
                    {
                        // Each finished attack flips the side and swaps lunge for breath or back
                        // again; after two attacks it leaves instead of circling.
                        f.Attacks++; f.Phase = 0; f.T = 0f; f.Side = -f.Side;
                        f.Wait = 1.2f;
                        f.Move = f.Move == "breath" ? "lunge" : "breath";
                        SpawnSplash(f.P, 0.8f);
                        if (f.Attacks >= 2) f.Phase = 9;
                    }
                    break;
                case 9:  // slipped under and away
                    f.Y = Mathf.MoveTowards(f.Y, -4f, dt * 2f);
                    f.P += Dir2(f.Facing) * (6f * dt);
                    // It is marked dead once it gets within 0.1 of its -4 depth.
                    if (f.Y <= -3.9f) { f.Dead = true; f.T = 99f; }
                    break;
            }
        }
        /// <summary>
        /// The circling depths used here (-2.4 and -2.8) are below the -1.2 line, and the reared
        /// heights (-0.3 and -0.2) are above it.
        /// </summary>
        private bool Surfaced(SeaFoe f) { return f.Y > -1.2f; }
        /// <summary>
        /// Pushes the foe out to a safe radius around each island, R * 0.8 + Length * 0.6 + 2; an
        /// island with R 10 and a foe with Length 6 give 13.6. A foe sitting right on the centre is
        /// pushed along +x.
        /// </summary>
        private void KeepOffIslands(SeaFoe f)
        {
            foreach (Island isl in m_islands)
            {
                float safe = isl.R * 0.8f + f.Length * 0.6f + 2f;
                Vector2 d = f.P - isl.C; float dist = d.magnitude;
                if (dist < safe) f.P = isl.C + (dist > 0.01f ? (d / dist) : Vector2.right) * safe;
            }
        }
        private bool OtherAttacking(SeaFoe f)
        {
            // True when any other live serpent or boss is winding up (1), lunging (2) or breathing
            // (4). The boss's dive under the hull (5) does not count.
            return m_seaFoes.Exists(o => o != f && !o.Dead && (o.Kind == "serpent" || o.Kind == "boss") && (o.Phase == 1 || o.Phase == 2 || o.Phase == 4));
        }
        /// <summary>
        /// Boss state machine that uses the serpent's phase numbers, plus 5 for a dive under the
        /// hull; it never leaves and cycles from 0 through an attack and 3 back to 0. A dead boss
        /// that is m_towed is moved by TowBody; any other dead boss sinks. Its wind-up is 0.1 s
        /// longer than the serpent's, with a floor of 1.2 s.
        /// </summary>
        private void UpdateSeaBoss(SeaFoe f, float dt)
        {
            if (f.Dead && f == m_towed) { TowBody(f, dt); return; }
            if (f.Dead) { f.Y -= dt * 0.8f; return; }
            Vector2 sc = ShipCenter(), fwd = HeadingVector() * m_boatSpeed;
            float charge = Mathf.Max(1.2f, 1.7f - 0.1f * SeaStars);

            switch (f.Phase)
            {
                case 0:  // horizon cross, then circle the whole ship
                    {
                        f.Y = Mathf.MoveTowards(f.Y, -2.8f, dt * 2f);
                        // The goal angle moves around the ship at 40 degrees a second in the
                        // direction of Side. The radius swings between 16 and 24, and the goal is
                        // led by half a second of ship travel.
                        float a = Angle2(f.P - sc) + f.Side * 40f * dt;
                        Vector2 want = sc + Dir2(a) * (20f + 4f * Mathf.Sin(f.T * 1.9f + f.Bob)) + fwd * 0.5f - f.P;
                        float speed = m_boatSpeed + 10f;
                        f.Facing = Mathf.MoveTowardsAngle(f.Facing, Angle2(want) + Mathf.Sin(f.T * 2.2f + f.Bob) * 25f, 180f * dt);
                        // The step is capped at want's length, so the boss stops on the goal
                        // instead of overshooting it.
                        f.P += want.normalized * Mathf.Min(speed * dt, want.magnitude);
                        f.Dir = want.normalized * speed;
                        if (UnityEngine.Random.value < dt * 14f) AddFoam(f.P - Dir2(f.Facing) * 3f, UnityEngine.Random.Range(1f, 1.8f), 1.5f, 0.5f, 2f);
                        f.Wait -= dt;
                        if (f.Wait <= 0f && OtherAttacking(f)) f.Wait = 0.4f;
                        else if (f.Wait <= 0f)
                        {
                            // low is the share of health lost; Hp 50 of MaxHp 100 gives 0.5.
                            float low = 1f - (float)f.Hp / f.MaxHp;
                            float r = UnityEngine.Random.value;
                            // When low is above 0.4, the dive under, lunge, breath and slam each
                            // get a quarter of the rolls. Otherwise the dive's quarter goes to the
                            // lunge, which then gets half.
                            f.Move = low > 0.4f && r < 0.25f ? "under" : r < 0.5f ? "lunge" : r < 0.75f ? "breath" : "slam";
                            f.T = 0f;
                            if (f.Move == "under") { f.Phase = 5; m_audio.Play("sfx_serpent_idle|sfx_serpent_alerted", 0.8f, 0.7f); break; }
                            // The boss jumps 85% of the way to its breath spot before it starts
                            // the breath.
                            if (f.Move == "breath") { f.P = Vector2.Lerp(f.P, BreathSpot(f, 32f), 0.85f); StartBreath(f); break; }
                            f.Phase = 1; f.Dir = Vector2.zero;
                            // Lunge and slam start from a random point 10 to 16 units out on its
                            // side and 10 to 18 ahead in y, reached by a 70% jump.
                            Vector2 at = sc + new Vector2(f.Side * UnityEngine.Random.Range(10f, 16f), UnityEngine.Random.Range(10f, 18f));
                            f.P = Vector2.Lerp(f.P, at, 0.7f);
                            // Aim leads the ship by charge + 0.3 s of travel, so the marked line
                            // crosses where the ship will be.
                            f.Aim = sc + fwd * (charge + 0.3f); f.Facing = Angle2(f.Aim - f.P);
                            SpawnSplash(f.P, 2f);
                            m_audio.Play("sfx_serpent_taunt|sfx_serpent_alerted", 1f, 0.8f);
                            // The slam opens with the taunt animation; the lunge uses the attack's
                            // own animation, or "attack" if it has none.
                            TriggerWatched(f.Anim, f.Move == "slam" ? "taunt" : (f.Attack?.Animation ?? "attack"));
                        }
                        break;
                    }
                case 1:  // spotted: champs above the water, charging
                    {
                        f.Y = Mathf.MoveTowards(f.Y, -0.2f, dt * 6f);
                        f.P += fwd * dt;
                        if (f.Move == "lunge")
                        {
                            Vector2 fr = Dir2(f.Facing);
                            float reach = Vector2.Distance(f.P, f.Aim) + 8f;
                            SerpentMarker(f, f.P, f.P + fr * reach, 4.4f);
                            // Same blink as the serpent's marker: steady at first, then flipping
                            // every 1/12 s in the last 0.35 s.
                            f.Markers[0].SetActive(f.T < charge - 0.35f || Mathf.FloorToInt(f.T * 12) % 2 == 0);
                            // A speed of reach / 0.65 matches the 0.65 s length of phase 2.
                            if (f.T >= charge) { f.Phase = 2; f.T = 0f; f.Dir = fr * (reach / 0.65f); f.Struck = false; AttackSound(f.Attack, false, 1f); m_audio.Play("sfx_serpent_attack|sfx_serpent_attack_trigger", 1f, 0.8f); }
                        }
                        else if (f.T >= charge * 1.2f)  // the slam throws the first wave out
                        {
                            // This points from the boss toward the ship.
                            Vector2 toShip = (sc - f.P).normalized;
                            // The slam waits 20% longer than a lunge's wind-up, then sends a
                            // roller toward the ship from 3 units in front of the boss; the
                            // roller's second value grows 0.3 per SeaStars.
                            SpawnRoller(toShip, 2.6f + 0.3f * SeaStars, 0f, true, f.P + toShip * 3f);
                            SpawnSplash(f.P + toShip * 4f, 2.4f);
                            m_audio.Play("sfx_serpent_attack_hit|sfx_ship_waterimpact", 1f, 0.7f);
                            m_shake = Mathf.Max(m_shake, 0.35f);
                            f.Phase = 3; f.T = 0f;
                        }
                        break;
                    }
                case 4:  // the kraken's breath: a held cone until it runs out
                    {
                        int r = UpdateBreath(f, dt, "The " + f.Label + " of the deep's breath hit the ship!");
                        if (r != 0) { f.Phase = 3; f.T = r == 2 ? -2f : 0f; }
                        break;
                    }
                case 2:  // the lunge lands
                    {
                        f.P += f.Dir * dt;
                        Vector2 head = f.P + Dir2(f.Facing) * (f.Length * 0.35f);
                        // The boss's head hits from 1.2 units, against the serpent's 0.9.
                        if (!f.Struck && ShipDistance(head) < 1.2f)
                        {
                            f.Struck = true;
                            int r = SeaHit(f, true, "The " + f.Label + " of the deep struck the ship!");
                            m_audio.Play("sfx_serpent_attack_hit", 1f, 0.8f);
                            // A parried lunge starts recovery at -2, making it 4.3 s long.
                            if (r == 2) { f.Phase = 3; f.T = -2f; f.Dir = Vector2.zero; HideMarkers(f); break; }
                        }
                        if (f.T >= 0.65f) { f.Phase = 3; f.T = 0f; f.Dir = Vector2.zero; HideMarkers(f); }
                        break;
                    }
                case 3:  // recover and dive into the next wide circle
                    f.P += fwd * dt * 0.7f;
                    // The next circle gets a fresh random side and a wait of 2.5 to 4 s divided by
                    // 1 + 0.1 × SeaStars; at SeaStars 5 that is about 1.7 to 2.7 s.
                    if (f.T > 2.3f) { f.Phase = 0; f.T = 0f; f.Side = UnityEngine.Random.value < 0.5f ? -1f : 1f; f.Wait = UnityEngine.Random.Range(2.5f, 4f) / (1f + 0.1f * SeaStars); SpawnSplash(f.P, 1.6f); }
                    break;
                case 5:  // the clawed phase: it sails along under the boat while it watches, then launches
                    {
                        f.Y = Mathf.MoveTowards(f.Y, -4f, dt * 3f);
                        const float peekTime = 2.2f;  // keeps the peek, then the run-up below
                        // For the first 2.2 s Aim follows the ship. After that it stays fixed,
                        // which gives the player the 1.5 s blink to sail clear.
                        if (f.T < peekTime) f.Aim = sc;  // keeps watching the ship until the launch
                        // It chases the aim at boat speed + 14, so it keeps up while underwater.
                        f.P = Vector2.MoveTowards(f.P, f.Aim, (m_boatSpeed + 14f) * dt);
                        GameObject centre = f.Markers.Count > 1 && f.Markers[1] != null ? f.Markers[1] : WaterMarker(true);
                        // The centre ring has to sit at index 1, so an empty list first gets a
                        // hidden strip at index 0.
                        if (f.Markers.Count < 2) { if (f.Markers.Count == 0) { f.Markers.Add(WaterMarker(false)); f.Markers[0].SetActive(false); } f.Markers.Add(centre); }
                        PlaceWaterMarker(centre, f.Aim, 9f, 9f, 0f);
                        // The ring is steady while tracking and blinks every 1/12 s once Aim is
                        // fixed.
                        centre.SetActive(f.T < peekTime || Mathf.FloorToInt(f.T * 12) % 2 == 0);
                        if (f.T >= peekTime + 1.5f)  // then up under the hull
                        {
                            centre.SetActive(false);
                            f.P = f.Aim;
                            f.Y = -0.2f;
                            f.Facing = UnityEngine.Random.Range(0f, 360f);
                            SpawnSplash(f.Aim, 3f);
                            m_audio.Play("sfx_serpent_attack_hit|sfx_ship_impact", 1f, 0.7f);
                            m_shake = Mathf.Max(m_shake, 0.5f);
                            // The hit needs the ship within 2.3 units of the fixed aim, so only a
                            // ship still near the ring is struck.
                            if (ShipDistance(f.Aim) < 2.3f)
                            {
                                int rr = SeaHit(f, true, "The " + f.Label + " of the deep burst up under the ship!");
                                m_lurchV += 160f * (UnityEngine.Random.value < 0.5f ? -1f : 1f);
                                if (rr == 2) f.T = -2f;
                            }
                            // Min keeps the -2 from a parry; otherwise T, which is at least 3.7
                            // here, restarts at 0.
                            f.Phase = 3; f.T = Mathf.Min(f.T, 0f);
                        }
                        break;
                    }
            }
        }
        // ===== flyer sea-foes ==================================================

        private void UpdateFlyer(SeaFoe f, float dt)
        {
            // Flyers: a drake lobs two spit shots and leaves, and any other kind makes one
            // nose-dive and leaves. The phases are 0 take station, 1 attack beat, 2 dive
            // (non-drakes only) and 9 fly off.
            Vector2 sc = ShipCenter(), fwd = HeadingVector() * m_boatSpeed;
            // A dead flyer falls 9 units a second. Struck doubles as a flag, so the splash plays
            // only once as it drops below -1.
            if (f.Dead) { f.Y -= dt * 9f; if (f.Y < -1f && !f.Struck) { f.Struck = true; SpawnSplash(f.P, 0.7f); } return; }
            bool drake = f.Kind == "drake";
            switch (f.Phase)
            {
                case 0:  // in over the far quarter, a level beat up
                    {
                        Vector2 goal = sc + new Vector2(f.Side * (drake ? 9f : 6f), drake ? 20f : 16f) - f.P;
                        // Each frame it moves with the ship and closes a share min(1, dt × 1.6) of
                        // the gap, about 2.7% at 60 fps, which gives an easing approach.
                        f.P += fwd * dt + goal * Mathf.Min(1f, dt * 1.6f);
                        f.Facing = Mathf.MoveTowardsAngle(f.Facing, Angle2(sc - f.P), 200f * dt);
                        f.Wait -= dt;
                        // It attacks only once its wait is spent and it is within 4 units of its
                        // station.
                        if (f.Wait <= 0f && goal.magnitude < 4f) { f.Phase = 1; f.T = 0f; TriggerWatched(f.Anim, f.Attack?.Animation ?? "attack"); AttackSound(f.Attack, false, 0.8f); }
                        break;
                    }
                case 1:  // the attack beat: lob at the wake ahead / set up a nose-dive
                    {
                        f.P += fwd * dt;
                        f.Facing = Mathf.MoveTowardsAngle(f.Facing, Angle2(sc - f.P), 200f * dt);
                        if (drake)
                        {
                            const float kBreathe = 0.55f;
                            if (f.T >= kBreathe)
                            {
                                // The target is 1.05 s of ship travel ahead, matching the shot's
                                // 1.05 s flight, so the shot lands where the ship will be if it
                                // holds course.
                                Vector2 target = sc + fwd * 1.05f;
                                SeaShot sh = new SeaShot { From = f.P, To = target, FromY = f.Y, Flight = 1.05f, Owner = f, Radius = 2.6f, Why = "The " + f.Label + "'s spit hit the ship!" };
                                sh.Go = f.Attack != null ? MakeShotVisual(f.Attack) : new GameObject("Spit"); sh.Go.transform.SetParent(m_stage, false);
                                sh.Marker = WaterMarker(true);
                                // The ring's width equals the shot's hit diameter.
                                PlaceWaterMarker(sh.Marker, target, sh.Radius * 2f, sh.Radius * 2f, 0f);
                                m_seaShots.Add(sh);
                                f.Attacks++;
                                // It leaves after two shots; between shots it takes station again
                                // with a 2.2 s wait.
                                f.Phase = f.Attacks >= 2 ? 9 : 0; f.Wait = 2.2f; f.T = 0f;
                            }
                        }
                        else
                        {
                            if (f.T < 0.8f) f.Aim = sc + fwd * 0.45f;  // it leads the nose-dive a touch
                            Vector2 dir = (f.Aim - f.P).normalized;
                            GameObject warn = f.Markers.Count > 0 ? f.Markers[0] : WaterMarker(false);
                            if (f.Markers.Count == 0) { f.Markers.Add(warn); }
                            // The warning strip runs from the flyer through the aim and 6 units
                            // past it, centred at half its length.
                            float reach = Vector2.Distance(f.P, f.Aim) + 6f;
                            PlaceWaterMarker(warn, f.P + dir * (reach * 0.5f), 1.8f, reach, Angle2(dir));
                            // The strip is steady for 0.8 s while aiming, then blinks for 0.3 s
                            // with the aim fixed.
                            warn.SetActive(f.T < 0.8f || Mathf.FloorToInt(f.T * 12) % 2 == 0);
                            // A speed of reach / 0.35 covers the strip in the 0.35 s dive.
                            if (f.T >= 1.1f) { f.Phase = 2; f.T = 0f; f.Dir = dir * (reach / 0.35f); f.Struck = false; m_audio.Play("sfx_deathsquito_attack|sfx_deathsquito_idle", 0.9f, 1f); }
                        }
                        break;
                    }
                case 2:  // the nose-dive itself
                    f.P += f.Dir * dt;
                    f.Y = Mathf.MoveTowards(f.Y, 1.6f, dt * 8f);
                    // The dive stings at most once, and the SeaHit result is not used, so a parry
                    // does not change the flyer's path.
                    if (!f.Struck && ShipDistance(f.P) < 0.6f) { f.Struck = true; SeaHit(f, false, "A " + f.Label + " stung you!"); }
                    if (f.T >= 0.35f) { HideMarkers(f); f.Phase = 9; f.T = 0f; }
                    break;
                case 9:  // out to the far quarter the other way
                    // It drifts out to its side and ahead while rising, still moving with the
                    // ship.
                    f.P += new Vector2(f.Side * 14f, 6f) * dt + fwd * dt;
                    f.Y += dt * 2f;
                    // After 4 s it is set dead; Struck is set first, so the dead fall skips the
                    // splash.
                    if (f.T > 4f) { f.Dead = true; f.Struck = true; f.Y = -10f; }
                    break;
            }
        }

        // ---- the drake's spit, shared with whatever else fires one --------------

        private void UpdateSeaShots(float dt)
        {
            // The loop walks backwards, so RemoveAt on landing does not skip the next shot.
            for (int i = m_seaShots.Count - 1; i >= 0; i--)
            {
                SeaShot sh = m_seaShots[i];
                sh.T += dt;
                // k is the flight progress, from 0 to 1.
                float k = Mathf.Clamp01(sh.T / sh.Flight);
                Vector2 p = Vector2.Lerp(sh.From, sh.To, k);
                // Height blends from the launch height (SeaY + FromY) to the sea surface at the
                // target, plus an arc that peaks 3 units up halfway; at k 0.5 the sine term is 3.
                float y = Mathf.Lerp(SeaY + sh.FromY, SeaHeight(sh.To.x, sh.To.y), k) + Mathf.Sin(k * Mathf.PI) * 3f;
                if (sh.Go != null) sh.Go.transform.localPosition = new Vector3(p.x, y, p.y);
                if (sh.Marker != null)
                {
                    // The ring blinks during the last 30% of the flight.
                    sh.Marker.SetActive(k < 0.7f || Mathf.FloorToInt(sh.T * 12) % 2 == 0);
                    PlaceWaterMarker(sh.Marker, sh.To, sh.Radius * 2f, sh.Radius * 2f, 0f);
                }
                if (k >= 1f)
                {
                    // Only the first impact effect of the owner's attack plays, because the loop
                    // breaks after it.
                    if (sh.Owner?.Attack != null) { foreach (GameObject o in sh.Owner.Attack.Impact) { PlayFx(o, new Vector3(sh.To.x, SeaHeight(sh.To.x, sh.To.y), sh.To.y), Quaternion.identity, 3f, null, 1f); break; } AttackSound(sh.Owner.Attack, true, 0.9f); }
                    AddFoam(sh.To, 2f, 1f, 0.7f, 1.5f);
                    // A hit needs the game running and the ship inside the shot's radius at
                    // landing time.
                    if (m_state == State.Running && ShipDistance(sh.To) < sh.Radius) SeaHit(sh.Owner, false, sh.Why);
                    if (sh.Go != null) UnityEngine.Object.Destroy(sh.Go);
                    if (sh.Marker != null) UnityEngine.Object.Destroy(sh.Marker);
                    m_seaShots.RemoveAt(i);
                }
            }
        }


        // ===== sea hazards: the leviathan and the lightning ====================

        private void UpdateLeviathan(SeaFoe f, float dt)
        {
            // It keeps drifting along Dir even when dead, because the move comes before the dead
            // check. While alive it rams the ship once, when within its radius.
            f.P += f.Dir * dt;
            if (f.Dead) { f.Y -= dt * 1.4f; return; }
            if (!f.Struck && ShipDistance(f.P) < f.Radius) { f.Struck = true; Ram(f.P, "You rammed a leviathan!"); }
        }

        /// <summary>
        /// Places a lightning warning ring about 1.3 s of ship travel ahead, ±4 units, and 1.5 to 7
        /// units out to one random side. The warning time shrinks 0.1 s per SeaStars from 1.5 s
        /// down to a floor of 1.15 s.
        /// </summary>
        private void StartSeaStrike()
        {
            Vector2 fwd = HeadingVector();
            // (fwd.y, -fwd.x) is fwd turned a quarter turn, so side is perpendicular to the
            // heading.
            Vector2 side = new Vector2(fwd.y, -fwd.x) * ((UnityEngine.Random.value < 0.5f ? -1f : 1f) * UnityEngine.Random.Range(1.5f, 7f));
            Vector2 at = ShipCenter() + fwd * (m_boatSpeed * 1.3f + UnityEngine.Random.Range(-4f, 4f))
                         + side;
            SeaStrike s = new SeaStrike { At = at, Warn = Mathf.Max(1.15f, 1.5f - 0.1f * SeaStars), Marker = WaterMarker(true) };
            PlaceWaterMarker(s.Marker, at, 7f, 7f, 0f);
            m_seaStrikes.Add(s);
            m_audio.Play("sfx_thunder|sfx_distant thunder", 0.25f, 1.4f);
        }

        /// <summary>
        /// Counts down each strike; with under 0.5 s left the ring blinks every 1/12 s. At zero the
        /// bolt falls, the ship is hit if within 3.2 units, and the strike is removed. The loop
        /// walks backwards so removal skips nothing.
        /// </summary>
        private void UpdateSeaStrikes(float dt)
        {
            for (int i = m_seaStrikes.Count - 1; i >= 0; i--)
            {
                SeaStrike s = m_seaStrikes[i];
                s.Warn -= dt;
                if (s.Marker != null) { PlaceWaterMarker(s.Marker, s.At, 7f, 7f, 0f); s.Marker.SetActive(s.Warn > 0.5f || Mathf.FloorToInt(s.Warn * 12) % 2 == 0); }
                if (s.Warn <= 0f)
                {
                    Vector3 wp = new Vector3(s.At.x, SeaHeight(s.At.x, s.At.y), s.At.y);
                    StormStrike(s_seaStorm, wp, true);
                    AddFoam(s.At, 3f, 1f, 0.8f, 1.5f);
                    m_audio.Play("sfx_thunder|sfx_distant thunder", 1f, 1f);
                    // 3.2 is a little inside the 3.5 radius of the 7-wide ring.
                    if (m_state == State.Running && ShipDistance(s.At) < 3.2f) Hit(new Thing { Label = "", JumpOrSlide = true }, "Lightning struck the ship! (Steer clear of the red rings.)");
                    if (s.Marker != null) UnityEngine.Object.Destroy(s.Marker);
                    m_seaStrikes.RemoveAt(i);
                }
            }
        }

        // ===== the ballista's bolt ============================================

        private GameObject MakeBallistaBolt()
        {
            // The template is built once, from the first of four item names that resolves. If none
            // resolve it stays null, so every call tries again and falls back to a plain shaft.
            if (m_boltTemplate == null)
            {
                GameObject src = Pictures.Item("TurretBoltWood") ?? Pictures.Item("TurretBolt") ?? Pictures.Item("BoltIron") ?? Pictures.Item("ArrowWood");
                if (src != null)
                {
                    m_boltTemplate = Picture(src);
                    // A throwaway copy is measured to find the model's longest side, then
                    // destroyed.
                    GameObject clone = UnityEngine.Object.Instantiate(m_boltTemplate, m_stage, false);
                    Bounds mb;
                    if (Pictures.MeshBounds(clone, out mb))
                    {
                        // Turns the longest axis onto local z: 90° about y takes x there, and 90°
                        // about x takes y there. A model that is longest along z leaves m_boltTurn
                        // as it was.
                        if (mb.size.x >= mb.size.y && mb.size.x >= mb.size.z) m_boltTurn = Quaternion.Euler(0f, 90f, 0f);
                        else if (mb.size.y >= mb.size.x && mb.size.y >= mb.size.z) m_boltTurn = Quaternion.Euler(90f, 0f, 0f); // lying down, along the channel it flies in
                    }
                    UnityEngine.Object.Destroy(clone);
                }
            }
            GameObject go = new GameObject("Bolt") { layer = m_layer };
            go.transform.SetParent(m_stage, false);
            if (m_boltTemplate != null)
            {
                GameObject picture = UnityEngine.Object.Instantiate(m_boltTemplate, go.transform, false);
                picture.transform.localRotation = m_boltTurn;
                picture.transform.localPosition = Vector3.zero;
                Bounds bb;
                if (Pictures.MeshBounds(picture, out bb))
                {
                    float longest = Mathf.Max(bb.size.x, Mathf.Max(bb.size.y, bb.size.z));
                    // Scales the longest side to 1.8 units, with the scale clamped to 0.2–6; a
                    // 0.9-long model gets 2. The 0.05 floor keeps a flat mesh from dividing by
                    // nearly zero.
                    picture.transform.localScale = Vector3.one * Mathf.Clamp(1.8f / Mathf.Max(0.05f, longest), 0.2f, 6f);
                }
            }
            else
            {
                // Nothing to copy: a plain shaft, lying along the flight.
                GameObject shaft = GameObject.CreatePrimitive(PrimitiveType.Cylinder); UnityEngine.Object.Destroy(shaft.GetComponent<Collider>()); shaft.transform.SetParent(go.transform, false);
                // Unity's cylinder is 2 tall along y, so a scale of 0.9 makes it 1.8 long,
                // matching the scaled model; the 90° turn about x lays it along z.
                shaft.transform.localScale = new Vector3(0.1f, 0.9f, 0.1f);
                shaft.transform.localRotation = Quaternion.Euler(90f, 0f, 0f);
            }
            Pictures.SetLayer(go, m_layer);
            TrailRenderer tr = go.AddComponent<TrailRenderer>();
            // A short 0.16 s trail that tapers to nothing and fades from warm white to clear.
            tr.time = 0.16f; tr.startWidth = 0.22f; tr.endWidth = 0f;
            tr.sharedMaterial = BoltMaterial(false);
            tr.startColor = new Color(1f, 0.96f, 0.85f, 0.6f); tr.endColor = new Color(1f, 1f, 1f, 0f);
            tr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            return go;
        }
    }
}
