/*
 * Handles three jobs that share the m_things list, the m_stage parent and the m_layer render
 * layer: a maze guide strip with its vine walls, a harpoon tow at sea, and a scripted camp rest.
 * Maze dead ends are added as Block things on lane 10 plus the sub-path, and the guide scans for
 * exactly those to find where the player's path closes. A tow starts in FireHarpoon, which sets
 * m_towed and restarts m_harpoonT at zero. UpdateTow then flies the spear and draws the rope,
 * TowBody drags the foe, and EndTow or BeachCarcass finish it. A camp is queued by CampAfterBoss,
 * started by CheckCampStart, and becomes a time-sorted list of step actions built by
 * BuildCampSteps.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using HarmonyLib;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using SoftReferenceableAssets;

namespace SnakewaySurfer
{
    // ---------- The game itself ----------------------------------------------------------

    internal sealed partial class SurfGame : MonoBehaviour
    {
        /// <summary>
        /// Shows a translucent strip along the current maze sub-path up to the nearest active vine
        /// wall on it, plus a red end strip in front of that wall. Example: m_z=100 gives z0=100.8
        /// and end at most 130; a wall at Z=112 cuts end to 111.4, so the red strip spans 110.2 to
        /// 111.4.
        /// </summary>
        private void UpdateMazeGuide()
        {
            // A negative m_subLane means the player is not on a maze sub-path; the guides are
            // hidden and nothing is built.
            if (m_subLane < 0 || m_state != State.Running)
            {
                if (m_mazeGuide != null && m_mazeGuide.activeSelf)
                {
                    m_mazeGuide.SetActive(false);
                    m_mazeGuideEnd.SetActive(false);
                }
                return;
            }
            if (m_mazeGuide == null)
            {
                // The quads and materials are created lazily on first use; if the shader is
                // missing the guide is skipped this frame and retried on the next.
                Shader sh = Shader.Find("Sprites/Default");
                if (sh == null) return;
                m_mazeGuideMat = new Material(sh) { color = new Color(1f, 0.85f, 0.4f, 0.32f) };
                m_mazeGuideEndMat = new Material(sh) { color = new Color(1f, 0.25f, 0.15f, 0.6f) };
                m_mazeGuide = GuideQuad("MazeGuide", m_mazeGuideMat);
                m_mazeGuideEnd = GuideQuad("MazeGuideEnd", m_mazeGuideEndMat);
            }
            // The scan window runs from just ahead of the player to 30 m ahead, capped at the maze
            // end.
            float x = SubX(m_subLane);
            float z0 = m_z + 0.8f;
            float end = Mathf.Min(m_z + 30f, m_mazeEnd);
            bool sealed_path = false;
            foreach (Thing t in m_things)
            {
                // Walls are matched by the lane encoding MazeDeadEnd uses (10 + path), and the 0.6
                // offset is the wall's HalfLength, so the strip stops at the wall's near face. The
                // nearest wall wins because end only ever shrinks.
                if (t.Kind == Kind.Block && t.Lane == 10 + m_subLane && t.Z > z0 && t.Z - 0.6f < end
                    && t.Go != null && t.Go.activeSelf)
                {
                    end = t.Z - 0.6f;
                    sealed_path = true;
                }
            }
            // A window shorter than 0.5 m would give a near-zero quad, so the strip is hidden
            // instead.
            if (end - z0 < 0.5f)
                m_mazeGuide.SetActive(false);
            else
                LayGuide(m_mazeGuide, x, z0, end, 1.04f);
            // The red strip is at most 1.2 m long and never starts behind z0.
            if (sealed_path)
                LayGuide(m_mazeGuideEnd, x, Mathf.Max(z0, end - 1.2f), end, 1.95f);
            else
                m_mazeGuideEnd.SetActive(false);
        }

        /// <summary>
        /// Builds a flat visual-only quad: its collider is removed and it neither casts nor
        /// receives shadows.
        /// </summary>
        private GameObject GuideQuad(string name, Material mat)
        {
            GameObject q = GameObject.CreatePrimitive(PrimitiveType.Quad);
            UnityEngine.Object.Destroy(q.GetComponent<Collider>());
            q.name = name;
            q.layer = m_layer;
            q.transform.SetParent(m_stage, false);
            Renderer r = q.GetComponent<Renderer>();
            r.sharedMaterial = mat;
            r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            r.receiveShadows = false;
            return q;
        }

        /// <summary>
        /// Stretches a quad between z0 and z1 on the road, centred at their midpoint and tilted to
        /// follow the road slope. Example: a 10 m span rising 1 m gives atan2(1,10) of about 5.7
        /// degrees, so the X rotation is 84.3.
        /// </summary>
        private void LayGuide(GameObject quad, float x, float z0, float z1, float width)
        {
            float mz = (z0 + z1) * 0.5f;
            // The run is floored at 0.1 so a zero-length span cannot divide by zero.
            float ang = Mathf.Atan2(RoadY(z1) - RoadY(z0), Mathf.Max(0.1f, z1 - z0)) * Mathf.Rad2Deg;
            quad.SetActive(true);
            quad.transform.localPosition = new Vector3(x, RoadY(mz) + 0.09f, mz);
            // Rotating a Unity quad 90 degrees about X turns its face upward. Subtracting the
            // slope angle tilts it along the road, and the local Y scale then lies along Z.
            quad.transform.localRotation = Quaternion.Euler(90f - ang, 0f, 0f);
            quad.transform.localScale = new Vector3(width, z1 - z0, 1f);
        }

        /// <summary>
        /// Places a vine wall across one maze path and registers it as a blocking Wall on lane 10 +
        /// path. UpdateMazeGuide looks for that lane to end its strip.
        /// </summary>
        private void MazeDeadEnd(BossDef def, BiomeRuntime b, int path, float z, int group)
        {
            float x = SubX(path);
            GameObject wall = new GameObject("VineWall");
            wall.layer = m_layer;
            wall.transform.SetParent(m_stage, false);
            wall.transform.localPosition = new Vector3(x, RoadY(z), z);
            int made = 0;
            for (int i = 0; i < 2; i++)
            {
                // i=0 and i=1 give offsets of minus and plus 0.225 times PathWidth, so the two
                // vines flank the path centre and lean opposite ways by 7 degrees each.
                float side = (i - 0.5f) * PathWidth * 0.45f;
                GameObject vine = VinePiece(def,
                    new Vector3(x + side, 0f, z + UnityEngine.Random.Range(-0.25f, 0.25f)),
                    UnityEngine.Random.Range(2.1f, 2.7f),
                    Quaternion.Euler(UnityEngine.Random.Range(-10f, 10f), UnityEngine.Random.Range(0f, 360f), (i - 0.5f) * -14f),
                    false);
                if (vine == null) continue;
                Pinch(vine, 0.55f);
                vine.transform.SetParent(wall.transform, true);
                made++;
            }
            // If neither vine prefab could be made, the empty wall is replaced by a root piece
            // laid on its side, so the blocker always has a visible object.
            if (made == 0)
            {
                UnityEngine.Object.Destroy(wall);
                wall = RootPiece(b, def, new Vector3(x, 0f, z), new Vector3(2.21f, 2.4f, 0.9f), Quaternion.Euler(0f, 0f, 90f), false);
            }
            m_things.Add(new Thing
            {
                Go = wall, Kind = Kind.Block, Lane = 10 + path, FreeX = true, X = x, TargetX = x,
                Z = z, HalfLength = 0.6f, Group = group,
                CrashText = def.Name + "'s vines closed that path! (Look ahead for the way on, or roll under a torch to burn them.)",
                Wall = true
            });
        }

        /// <summary>
        /// Starts a tow of a sea foe: it records the target, resets the flight timer to zero and
        /// fixes the launch point at the stern. Then it builds the spear model, the rope, the throw
        /// animation and the sound. Nothing happens when CampBreak is off or there is no ship.
        /// </summary>
        private void FireHarpoon(SeaFoe f)
        {
            if (!Plugin.CampBreak.Value || m_ship == null) return;
            m_towed = f; m_harpoonT = 0f;
            m_harpoonFrom = SternPoint();
            // Falls back through the spear items in order; with none found, the tow still runs
            // with only a rope.
            GameObject proj = Pictures.Item("SpearChitin") ?? Pictures.Item("SpearBronze") ?? Pictures.Item("SpearFlint");
            if (proj != null)
            {
                m_harpoon = new GameObject("Harpoon") { layer = m_layer };
                m_harpoon.transform.SetParent(m_stage, false);
                GameObject model = UnityEngine.Object.Instantiate(Picture(proj), m_harpoon.transform, false);
                model.transform.localPosition = Vector3.zero;
                if (Pictures.MeshBounds(model, out Bounds b))
                {
                    // Turns the model so its longest axis points along local Z. X-longest is yawed
                    // 90 degrees and Y-longest is pitched 90 degrees, so LookRotation later aims
                    // the spear tip along its path.
                    Quaternion fix = b.size.x >= b.size.y && b.size.x >= b.size.z ? Quaternion.Euler(0f, 90f, 0f)
                                   : b.size.y >= b.size.z ? Quaternion.Euler(90f, 0f, 0f) : Quaternion.identity;
                    model.transform.localRotation = fix;
                    float longest = Mathf.Max(b.size.x, Mathf.Max(b.size.y, b.size.z));
                    // Scales the longest side to about 2.2 m, clamped to 0.2 to 6 times. A 1.1 m
                    // spear gets a scale of 2.
                    model.transform.localScale = Vector3.one * Mathf.Clamp(2.2f / Mathf.Max(0.05f, longest), 0.2f, 6f);
                }
                Pictures.SetLayer(m_harpoon, m_layer);
            }
            m_rope = MakeRope();
            // The null-conditional chain uses the item's secondary attack animation as an avatar
            // trigger only when all of its links exist.
            string anim = proj?.GetComponent<ItemDrop>()?.m_itemData?.m_shared?.m_secondaryAttack?.m_attackAnimation;
            if (!string.IsNullOrEmpty(anim))
                SetTrigger(anim);
            m_audio.Play("sfx_spear_throw|sfx_bow_fire|fx_turret_fire", 0.9f, 0.9f);
        }

        /// <summary>
        /// Creates a 14-point rope in stage-local space; UpdateTow rewrites every point each frame.
        /// </summary>
        private LineRenderer MakeRope()
        {
            GameObject go = new GameObject("TowRope") { layer = m_layer };
            go.transform.SetParent(m_stage, false);
            LineRenderer lr = go.AddComponent<LineRenderer>();
            lr.useWorldSpace = false;
            lr.positionCount = 14;
            lr.startWidth = lr.endWidth = 0.08f;
            Material mat = new Material(Shader.Find("Sprites/Default")) { renderQueue = 3000 };
            Color rope = new Color(0.42f, 0.30f, 0.18f, 1f);
            lr.sharedMaterial = mat;
            lr.startColor = rope; lr.endColor = rope;
            lr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            return lr;
        }

        /// <summary>
        /// The stern is 45% of the ship length behind the ship centre along the heading, raised 1.3
        /// above m_boatY.
        /// </summary>
        private Vector3 SternPoint()
        {
            Vector2 h = HeadingVector();
            Vector2 stern = ShipCenter() - h * (m_shipLength * 0.45f);
            return new Vector3(stern.x, m_boatY + 1.3f, stern.y);
        }

        /// <summary>
        /// The rope's far end sits 42% of the foe's length ahead of its centre along its facing,
        /// 0.25 above the local sea height.
        /// </summary>
        private Vector3 TowedHead(SeaFoe f)
        {
            Vector2 head = f.P + Dir2(f.Facing) * (f.Length * 0.42f);
            return new Vector3(head.x, SeaHeight(head.x, head.y) + 0.25f, head.y);
        }

        /// <summary>
        /// Drags a towed foe behind the stern. It caps f.T at 1.3, sinks f.Y toward -0.35 at one
        /// unit per second, and leaves the foe where it is while the spear is still flying.
        /// </summary>
        private void TowBody(SeaFoe f, float dt)
        {
            f.T = Mathf.Min(f.T, 1.3f);
            f.Y = Mathf.MoveTowards(f.Y, -0.35f, dt);
            if (m_harpoonT >= 0f && m_harpoonT < HarpoonFlight) return;
            Vector2 h = HeadingVector();
            Vector2 stern = ShipCenter() - h * (m_shipLength * 0.45f);
            // The target point trails the stern by 7 m plus the foe's head offset, so the foe's
            // head, not its centre, hangs 7 m back.
            Vector2 want = stern - h * (f.Length * 0.42f + 7f);
            // Exponential smoothing that does not depend on frame rate: at 60 fps each frame
            // covers about 1.5% of the remaining gap.
            f.P = Vector2.Lerp(f.P, want, 1f - Mathf.Exp(-0.9f * dt));
            Vector2 to = stern - f.P;
            // Turns at up to 40 degrees per second toward the stern; a near-zero offset is skipped
            // because its angle is undefined.
            if (to.sqrMagnitude > 0.01f)
                f.Facing = Mathf.MoveTowardsAngle(f.Facing, Angle2(to), 40f * dt);
        }

        /// <summary>
        /// Advances the spear flight and redraws the rope from the stern to the spear tip, or to
        /// the foe's head once the spear has landed. If the foe's object is gone, the tow ends.
        /// </summary>
        private void UpdateTow(float dt)
        {
            if (m_towed == null) return;
            if (m_towed.Go == null) { EndTow(); return; }
            // Without a ship, the rope is anchored at the launch point recorded in FireHarpoon.
            Vector3 a = m_ship != null ? SternPoint() : m_harpoonFrom;
            Vector3 b = TowedHead(m_towed);
            Vector3 tip = b;
            if (m_harpoonT >= 0f && m_harpoonT < HarpoonFlight)
            {
                m_harpoonT += dt;
                float k = Mathf.Clamp01(m_harpoonT / HarpoonFlight);
                // The spear follows a straight line from launch to head, lifted by a sine arc that
                // peaks 2.5 m high at mid-flight.
                tip = Vector3.Lerp(m_harpoonFrom, b, k) + Vector3.up * (Mathf.Sin(k * Mathf.PI) * 2.5f);
                if (m_harpoon != null)
                {
                    // The spear is aimed at a point 5% further along the same arc, so it noses
                    // over as it falls.
                    Vector3 ahead = Vector3.Lerp(m_harpoonFrom, b, Mathf.Min(1f, k + 0.05f))
                                  + Vector3.up * (Mathf.Sin(Mathf.Min(1f, k + 0.05f) * Mathf.PI) * 2.5f);
                    m_harpoon.transform.localPosition = tip;
                    if ((ahead - tip).sqrMagnitude > 1e-4f)
                        m_harpoon.transform.localRotation = Quaternion.LookRotation(ahead - tip);
                }
                // The impact fires only on the frame the timer first reaches HarpoonFlight. On
                // later frames the flight branch is skipped, so the sound, splash, shake and lurch
                // do not repeat.
                if (m_harpoonT >= HarpoonFlight)
                {
                    m_audio.Play("sfx_spear_hit|sfx_arrow_hit|sfx_wood_hit", 1f, 0.8f);
                    SpawnSplash(new Vector2(b.x, b.z), 1f);
                    m_shake = Mathf.Max(m_shake, 0.2f);
                    m_lurchV += UnityEngine.Random.Range(-10f, 10f);
                }
            }
            else if (m_harpoon != null)
            {
                // After impact, the spear stays stuck in the head and points away from the rope
                // anchor.
                m_harpoon.transform.localPosition = b;
                Vector3 d = b - a;
                if (d.sqrMagnitude > 1e-4f)
                    m_harpoon.transform.localRotation = Quaternion.LookRotation(d);
            }
            if (m_rope != null)
            {
                // The rope tightens only after impact, scaling with boat speed up to 4. Speed 2
                // gives taut 0.5, so the mid-rope sag is lerp(1.1, 0.25, 0.5) = 0.675.
                float taut = m_harpoonT >= HarpoonFlight ? Mathf.Clamp01(m_boatSpeed / 4f) : 0f;
                for (int i = 0; i < m_rope.positionCount; i++)
                {
                    float u = i / (float)(m_rope.positionCount - 1);
                    Vector3 p = Vector3.Lerp(a, tip, u);
                    p.y -= Mathf.Sin(u * Mathf.PI) * Mathf.Lerp(1.1f, 0.25f, taut);
                    // Each rope point is kept at least 0.05 above the sea so the sag never dips
                    // under the water.
                    p.y = Mathf.Max(p.y, SeaHeight(p.x, p.z) + 0.05f);
                    m_rope.SetPosition(i, p);
                }
            }
        }

        /// <summary>
        /// Clears the tow and sets m_harpoonT to -1, which keeps UpdateTow's flight branch and
        /// TowBody's hold check from running.
        /// </summary>
        private void EndTow()
        {
            m_towed = null; m_harpoonT = -1f;
            if (m_rope != null) UnityEngine.Object.Destroy(m_rope.gameObject);
            m_rope = null;
            if (m_harpoon != null) UnityEngine.Object.Destroy(m_harpoon);
            m_harpoon = null;
        }

        /// <summary>
        /// Ends the tow and lays the towed carcass on shore as non-colliding scenery on the side
        /// opposite the player, 3 m past m_leapToZ.
        /// </summary>
        private void BeachCarcass()
        {
            // The foe is copied before EndTow, because EndTow clears m_towed.
            SeaFoe f = m_towed;
            EndTow();
            if (f == null || f.Go == null) return;
            m_seaFoes.Remove(f);
            foreach (GameObject g in f.Markers) if (g != null) UnityEngine.Object.Destroy(g);
            f.Markers.Clear();
            if (f.Anim != null) f.Anim.enabled = false;
            // A player at m_x of zero or more gets the carcass at x=-11.3, and a player on the
            // negative side gets it at +11.3.
            float side = m_x >= 0f ? -1f : 1f;
            float x = side * 11.3f;
            float z = m_leapToZ + 3f;
            f.Go.transform.localPosition = new Vector3(x, HillHeight(x, z) + 0.2f, z);
            // Yawed 60 degrees toward the road, then rolled 150 degrees so the body lies mostly
            // upside down.
            f.Go.transform.localRotation = Quaternion.Euler(0f, side < 0f ? 60f : -60f, 0f) * Quaternion.Euler(0f, 0f, 150f);
            m_things.Add(new Thing
            {
                Go = f.Go, Kind = Kind.Scenery, Z = z, HalfLength = f.Length * 0.5f, Collidable = false
            });
        }
        private bool Camping { get { return m_camping; } }

        /// <summary>
        /// Queues a rest after a boss segment unless CampBreak is off or the segment is a rush. If
        /// the next segment is sea, only m_campLootSea is set and no land camp is queued.
        /// </summary>
        private void CampAfterBoss(Segment seg, Segment next, BossDef def)
        {
            if (!Plugin.CampBreak.Value || seg.Rush) return;
            string loot = BossCraftDrop(def);
            if (next.Sea) { m_campLootSea = loot; return; }
            m_campSeg = seg; m_campLoot = loot;
        }

        /// <summary>
        /// Maps the four listed boss prefabs to a drop name; any other boss gets an empty string,
        /// which makes the camp skip the reward.
        /// </summary>
        private static string BossCraftDrop(BossDef def)
        {
            switch (def.Prefab)
            {
                case "Dragon": return "DragonTear";
                case "GoblinKing": return "YagluthDrop";
                case "SeekerQueen": return "QueenDrop";
                case "Fader": return "FaderDrop";
            }
            return "";
        }

        /// <summary>
        /// Starts the queued land camp once the player is 18 m past the boss segment's end, and
        /// only if no crypt covers the spot 10 m ahead.
        /// </summary>
        private void CheckCampStart()
        {
            if (m_campSeg == null || m_camping || m_state != State.Running) return;
            // A segment whose End is float.MaxValue never triggers a camp.
            if (m_campSeg.End != float.MaxValue && m_z > m_campSeg.End + 18f && !CryptCovers(m_z + 10f))
            {
                string loot = m_campLoot;
                // The pending camp is cleared before starting, so it fires once.
                m_campSeg = null; m_campLoot = "";
                StartCamp(false, loot);
            }
        }

        /// <summary>
        /// Puts the run into camp mode and recentres the player on lane 1. It clears obstacles
        /// around the camp spot and schedules the camp steps.
        /// </summary>
        private void StartCamp(bool sea, string loot)
        {
            if (!Plugin.CampBreak.Value || m_player == null) return;
            m_camping = true; m_campSea = sea; m_campT = 0f; m_campMenu = false; m_campLeaveT = -1f;
            m_campPick = 0;
            m_lane = 1; m_x = 0f; m_y = 0f; m_vy = 0f; m_slide = 0f;
            // The camp spot is walk speed times walk time ahead: 1.6 x 3 = 4.8 m on land, and 1.1
            // x 4.5 = 4.95 m after a sea crossing.
            m_campWalk = sea ? 1.1f : 1.6f;
            m_campWalkEnd = sea ? 4.5f : 3f;
            m_campZ = m_z + m_campWalk * m_campWalkEnd;
            ResetMoves(); ResetSpears(); EndCombo();
            // Removes every non-ground, non-scenery thing strictly between 5 m behind the player
            // and 70 m past the camp. The loop runs backward so RemoveAt does not skip entries.
            for (int i = m_things.Count - 1; i >= 0; --i)
            {
                Thing t = m_things[i];
                if (t.Kind == Kind.Ground || t.Kind == Kind.Scenery) continue;
                if (t.Z <= m_z - 5f || t.Z >= m_campZ + 70f) continue;
                DestroyThing(t);
                m_things.RemoveAt(i);
            }
            // m_nextRowZ only moves forward, to at least 60 m past the camp.
            m_nextRowZ = Mathf.Max(m_nextRowZ, m_campZ + 60f);
            BuildCampSteps(loot);
            Plugin.Log.LogInfo(string.Format("Camp at {0:0} m ({1}).", m_campZ, sea ? "after the crossing" : "after the boss"));
        }

        /// <summary>
        /// The current segment's star count, clamped to 0 to 3.
        /// </summary>
        private int CampStars { get { return Mathf.Clamp(SegAt(m_z).Stars, 0, 3); } }

        /// <summary>
        /// Builds the timed camp script, with times counted from camp start. On land (walk end 3)
        /// it gives: crouch at 3, hammer swings at 3.3, 4.0 and 4.7, camp built at 5.3, sit and
        /// reward at 6, menu at 7.2. Then come eating from 7.8, drinking from 12.55, eating from
        /// 17.55 and drinking from 21.25.
        /// </summary>
        private void BuildCampSteps(string loot)
        {
            m_campSteps.Clear();
            float t = m_campWalkEnd;
            int stars = CampStars;
            // Sea camps always offer serpent meat first; on land, two or more stars upgrade both
            // food and mead.
            string food = m_campSea ? "SerpentMeatCooked|CookedLoxMeat|CookedMeat"
                        : (stars >= 2 ? "CookedLoxMeat|CookedMeat" : "CookedMeat|CookedDeerMeat");
            string mead = stars >= 2 ? "TankardOdin|Tankard" : "Tankard|TankardAnniversary";
            m_campSteps.Add((t, () => { m_campWalk = 0f; m_campCrouch = true; Wield("Hammer", false); }));
            for (int i = 0; i < 3; i++)
            {
                float at = t + 0.30f + i * 0.7f;
                m_campSteps.Add((at, () =>
                {
                    AvatarSwing(m_wieldShared, 0);
                    m_audio.Play("sfx_build_hammer_wood|sfx_wood_hit", 0.8f, UnityEngine.Random.Range(0.9f, 1.1f));
                }));
            }
            m_campSteps.Add((t + 2.3f, () => { BuildCamp(stars); Unwield(); m_campCrouch = false; }));
            t += 3.0f;

            m_campSteps.Add((t, () => { SetTrigger("emote_sit"); AvatarBool("emote_sit", true); }));
            // Refills lives to at least the starting count. The boss drop count reads CampStars
            // again when the step runs, so one star gives 2 items.
            m_campSteps.Add((t, () =>
            {
                m_lives = Mathf.Max(m_lives, Plugin.StartLives);
                m_livesFlash = 1f;
                if (loot.Length > 0 && m_player != null)
                {
                    string what = Rewards.GiveBossDrop(m_player, loot, 1 + CampStars);
                    if (what != null)
                    {
                        // Appends to the loot text with a comma separator.
                        m_lootText = (m_lootText.Length > 0 ? m_lootText + ", " : "") + what;
                        m_audio.Play("sfx_coins_pile_destroyed|sfx_pickup", 0.7f, 1f);
                        m_iconPulse = 1f;
                    }
                }
            }));
            t += 1.2f;

            m_campSteps.Add((t, () => { m_campMenu = true; m_campMenuT = 0f;
                m_audio.Play(WaveSound, 0.4f, 0.8f); }));
            t += 0.6f;
            Bite(ref t, food, 3);
            t += 1.4f;
            Sip(ref t, mead, 2);
            t += 2.2f;
            Bite(ref t, food, 2);
            t += 1.2f;
            Sip(ref t, mead, 3);
            t += 1.2f;

            // Sorted ascending by scheduled time.
            m_campSteps.Sort((a, b) => a.Item1.CompareTo(b.Item1));
        }

        /// <summary>
        /// Holds the food, plays a bite every 0.85 s starting 0.5 s in, and clears the hand. For 3
        /// bites, t advances by 0.5 + 2.55 + 0.3 = 3.35.
        /// </summary>
        private void Bite(ref float t, string food, int bites)
        {
            string n = food;
            m_campSteps.Add((t, () => Hold(n)));
            for (int i = 0; i < bites; i++)
                m_campSteps.Add((t + 0.5f + i * 0.85f, () => m_audio.Play("sfx_eat|sfx_pickup", 0.8f, UnityEngine.Random.Range(0.9f, 1.1f))));
            t += 0.5f + bites * 0.85f + 0.3f;
            m_campSteps.Add((t, () => Hold(null)));
        }

        /// <summary>
        /// Like Bite, but with one sip per second. For 2 sips, t advances by 0.5 + 2 + 0.3 = 2.8.
        /// </summary>
        private void Sip(ref float t, string mead, int sips)
        {
            string n = mead;
            m_campSteps.Add((t, () => Hold(n)));
            for (int i = 0; i < sips; i++)
                m_campSteps.Add((t + 0.5f + i * 1.0f, () => m_audio.Play("sfx_drink|sfx_eat", 0.8f, UnityEngine.Random.Range(0.9f, 1.05f))));
            t += 0.5f + sips * 1.0f + 0.3f;
            m_campSteps.Add((t, () => Hold(null)));
        }

        /// <summary>
        /// Replaces whatever the avatar holds with the first name that resolves as an item or
        /// prefab; null only empties the hand.
        /// </summary>
        private void Hold(string names)
        {
            if (m_campHeld != null) UnityEngine.Object.Destroy(m_campHeld);
            m_campHeld = null;
            if (names == null) return;
            GameObject src = null;
            foreach (string n in names.Split('|')) { src = Pictures.Item(n.Trim()) ?? Pictures.Prefab(n.Trim()); if (src != null) break; }
            Transform hand = AvatarHand(false);
            if (src == null || hand == null) return;
            m_campHeld = UnityEngine.Object.Instantiate(Picture(src), hand, false);
            m_campHeld.SetActive(true);
            m_campHeld.transform.localPosition = Vector3.zero; m_campHeld.transform.localRotation = Quaternion.identity;
            if (Pictures.MeshBounds(m_campHeld, out Bounds b))
            {
                float longest = Mathf.Max(b.size.x, Mathf.Max(b.size.y, b.size.z));
                // Scales the longest side toward 0.28 m, clamped to 0.05 to 4 times and multiplied
                // onto the model's existing scale.
                m_campHeld.transform.localScale *= Mathf.Clamp(0.28f / Mathf.Max(0.01f, longest), 0.05f, 4f);
            }
            Pictures.SetLayer(m_campHeld, m_layer);
        }

        /// <summary>
        /// Raises camp pieces by up to 0.36 where water is present, to match the sand mound.
        /// </summary>
        private float CampY(float z) { return RoadY(z) + WaterWeight(z) * 0.36f; }

        /// <summary>
        /// Builds the camp in tiers by stars: a fire always, a cooking station and bench from 1
        /// star, torches and a rug from 2, and a cauldron and bed at 3. It adds a fire light that
        /// starts at zero intensity. All of these are tracked in m_campProps and added as
        /// non-colliding scenery.
        /// </summary>
        private void BuildCamp(int stars)
        {
            // Where the water is, the camp is on little raised sand.
            if (WaterWeight(m_campZ) > 0.05f)
            {
                GameObject mound = GameObject.CreatePrimitive(PrimitiveType.Cylinder);
                UnityEngine.Object.Destroy(mound.GetComponent<Collider>());
                mound.name = "CampMound"; mound.layer = m_layer;
                mound.transform.SetParent(m_stage, false);
                // A 0.25 Y scale on the 2-unit Unity cylinder makes a 0.5 m tall disc 9 m across,
                // sunk 0.22 below the camp height.
                mound.transform.localScale = new Vector3(9f, 0.25f, 9f);
                mound.transform.localPosition = new Vector3(0f, CampY(m_campZ + 1f) - 0.22f, m_campZ + 1f);
                mound.GetComponent<Renderer>().sharedMaterial = m_biomes[BiomeAt(m_campZ)].Ground;
                m_campProps.Add(mound);
            }
            float y = CampY(m_campZ + 1.9f);
            Vector3 fire = new Vector3(0f, y, m_campZ + 1.9f);
            CampProp(stars >= 3 ? "fire_pit_iron|fire_pit" : "fire_pit|piece_firepit", fire, 0f, 1f);
            if (stars >= 1)
            {
                CampProp(stars >= 3 ? "piece_cookingstation_iron|piece_cookingstation" : "piece_cookingstation", fire, 0f, 1f);
                CampProp("piece_logbench01|piece_bench01", new Vector3(0f, CampY(m_campZ + 4.2f), m_campZ + 4.2f), 180f, 1f);
            }
            if (stars >= 2)
            {
                CampProp("piece_groundtorch_wood|piece_groundtorch", new Vector3(-2.6f, CampY(m_campZ + 1f), m_campZ + 1f), 0f, 1f);
                CampProp("piece_groundtorch_wood|piece_groundtorch", new Vector3(2.6f, CampY(m_campZ + 1f), m_campZ + 1f), 0f, 1f);
                CampProp("rug_fur|rug_wolf|rug_deer", new Vector3(0f, CampY(m_campZ) + 0.02f, m_campZ - 0.2f), 0f, 1f);
            }
            if (stars >= 3)
            {
                CampProp("piece_cauldron|Cauldron", new Vector3(1.7f, CampY(m_campZ + 2.4f), m_campZ + 2.4f), -30f, 1f);
                CampProp("piece_bed02|bed", new Vector3(-2.2f, CampY(m_campZ - 1.2f), m_campZ - 1.2f), 90f, 1f);
            }

            GameObject lgo = new GameObject("CampFireLight") { layer = m_layer };
            lgo.transform.SetParent(m_stage, false);
            lgo.transform.localPosition = fire + Vector3.up * 0.8f;
            m_campLight = lgo.AddComponent<Light>();
            m_campLight.type = LightType.Point; m_campLight.color = new Color(1f, 0.6f, 0.25f);
            m_campLight.range = 9f;
            m_campLight.intensity = 0f;
            m_campLight.shadows = LightShadows.None;
            m_campProps.Add(lgo);
            m_things.Add(new Thing { Go = lgo, Kind = Kind.Scenery, Z = fire.z, HalfLength = 1f, Collidable = false });

            GameObject build = FindFx("vfx_Place_wood_wall|vfx_Place_workbench|vfx_SawDust");
            if (build != null) PlayFx(build, fire + Vector3.up * 0.3f, Quaternion.identity, 2f);
            GameObject fuel = FindFx("vfx_FireAddFuel|vfx_fireplace_add_fuel|fx_fireplace_addfuel");
            if (fuel != null) PlayFx(fuel, fire + Vector3.up * 0.3f, Quaternion.identity, 2f);
            m_audio.Play("sfx_FireAddFuel|sfx_fire_addfuel|sfx_build_hammer_wood", 0.9f, 1f);
            m_campCrackle = 0f;
        }

        /// <summary>
        /// Spawns the first name in the list that resolves to a prefab, and only that one. If none
        /// resolves, nothing is placed.
        /// </summary>
        private void CampProp(string names, Vector3 at, float yaw, float scale)
        {
            foreach (string n in names.Split('|'))
            {
                GameObject src = Pictures.Prefab(n.Trim());
                if (src == null) continue;
                GameObject p = UnityEngine.Object.Instantiate(Picture(src), m_stage, false);
                p.SetActive(true);
                p.transform.localPosition = at; p.transform.localRotation = Quaternion.Euler(0f, yaw, 0f);
                p.transform.localScale = Vector3.one * scale;
                Pictures.SetLayer(p, m_layer);
                m_campProps.Add(p);
                m_things.Add(new Thing { Go = p, Kind = Kind.Scenery, Z = at.z, HalfLength = 1f, Collidable = false });
                break;
            }
        }
    }
}
