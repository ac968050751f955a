/*
 * Builds and runs the crypt stretch as a corridor of legs joined by corners, each leg placed under
 * its own frame. UpdateCrypt builds a leg once it comes into range ahead and tears it down once it
 * is well behind. It also switches torch lights on and off by distance, wakes bone piles that
 * raise sunken monsters, dims the scene and handles the carried torch. CryptTurn takes a
 * lane-change press near a corner, and CryptCorner arms the corner, sends the player the wrong way
 * at a junction, or holds her at the wall and plays a bump. CryptAvatar moves the avatar into the
 * current leg's frame and eases out the jump this causes. Shared state lives in m_crypt (Legs,
 * Corners, Dirs, Armed, Glows, Piles), together with m_z, m_cryptPinned and m_rising.
 */
using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

namespace SnakewaySurfer
{
    /// <summary>The crypt stretch of the run: corridor legs built ahead of the
    /// player, corners to be turned, bone piles that raise the dead, and the
    /// torch she carries through the dark.</summary>
    internal sealed partial class SurfGame : MonoBehaviour
    {
        /// <summary>
        /// Lays a wall at fixed x from z0 to z1, with rows stacked by WallH. Rocky themes hand the
        /// whole run to RockLine, with an outward normal taken from the sign of x. Other themes
        /// tile it with wall pieces turned 90° so they run along z.
        /// </summary>
        private void WallAlong(Transform root, float x, float z0, float z1, float y, int rows = 1)
        {
            float len = z1 - z0;
            // Runs shorter than 0.2 produce nothing, so callers may pass empty or reversed spans
            // without harm.
            if (len < 0.2f) return;
            if (m_crypt.Theme.Rocky)
            {
                RockLine(root, new Vector3(x, y, z0), new Vector3(x, y, z1), new Vector3(Mathf.Sign(x), 0f, 0f), rows, false);
                return;
            }
            // The wall is split into pieces close to 4 long. For example, len 9 gives
            // RoundToInt(2.25) = 2 pieces of 4.5 each. Every piece is 0.03 longer than its slot,
            // so neighbours overlap slightly and no seam shows.
            int n = Mathf.Max(1, Mathf.RoundToInt(len / 4f));
            float seg = len / n;
            for (int r = 0; r < rows; r++)
                for (int i = 0; i < n; i++)
                    CryptPiece(root, m_crypt.Theme.Walls, Quaternion.Euler(0f, 90f, 0f),
                        new Vector3(CryptWall, WallH, seg + 0.03f),
                        new Vector3(x, y + r * WallH, z0 + seg * (i + 0.5f)), false, float.MaxValue, true);
        }
        /// <summary>
        /// Lays a wall across the corridor at depth z, from x0 to x1. lift raises the whole wall;
        /// for example, the gate lintel passes WallH so it sits above the doorway. away is the z
        /// direction the wall faces, given to RockLine as its normal, and a positive lift is passed
        /// through as RockLine's last flag.
        /// </summary>
        private void WallAcross(Transform root, float z, float x0, float x1, float y,
            int rows = 1, float lift = 0f, int away = 1)
        {
            float len = x1 - x0;
            if (len < 0.2f) return;
            if (m_crypt.Theme.Rocky)
            {
                RockLine(root, new Vector3(x0, y + lift, z), new Vector3(x1, y + lift, z),
                    new Vector3(0f, 0f, away), rows, lift > 0f);
                return;
            }
            int n = Mathf.Max(1, Mathf.RoundToInt(len / 4f));
            float seg = len / n;
            for (int r = 0; r < rows; r++)
                for (int i = 0; i < n; i++)
                    CryptPiece(root, m_crypt.Theme.Walls, Quaternion.identity,
                        new Vector3(seg + 0.03f, WallH, CryptWall),
                        new Vector3(x0 + seg * (i + 0.5f), y + lift + r * WallH, z), false, float.MaxValue, true);
        }
        /// <summary>
        /// Works out once which way the wall-torch model faces by its own geometry, so that a yaw
        /// can turn its mount toward the wall. The result is cached in m_sconceYaw, where NaN means
        /// not yet measured, so every later call returns the first answer whatever template it is
        /// given.
        /// </summary>
        private float SconceYaw(GameObject template)
        {
            if (!float.IsNaN(m_sconceYaw)) return m_sconceYaw;
            // Caching 0 before measuring means that a template with no mesh bounds settles on 0
            // and is not probed again.
            m_sconceYaw = 0f;
            var probe = UnityEngine.Object.Instantiate(template, m_stage, false);
            probe.SetActive(true);
            probe.transform.localPosition = Vector3.zero;
            probe.transform.localRotation = Quaternion.identity;
            // A throwaway copy is placed at the stage origin with no rotation, so the bounds
            // centre read in stage space is the model's own offset. Its larger horizontal axis
            // picks the yaw: a centre at (0.3, 1, 0.1) gives |x| > |z| with x > 0, so -90.
            if (Pictures.MeshBounds(probe, out var b))
            {
                Vector3 mount = m_stage.InverseTransformPoint(b.center);
                if (Mathf.Abs(mount.x) > Mathf.Abs(mount.z))
                    m_sconceYaw = mount.x > 0f ? -90f : 90f;
                else
                    m_sconceYaw = mount.z < 0f ? 180f : 0f;
            }
            UnityEngine.Object.Destroy(probe);
            return m_sconceYaw;
        }
        /// <summary>
        /// Places one wall light at a leg-local point facing yaw. Crystal themes and
        /// standing-sconce themes branch to their own builders; a standing sconce gets at least the
        /// theme's SconceRange. Otherwise the wall-torch prefab is used if it exists, with a
        /// separate point light in either case.
        /// </summary>
        private void Sconce(Transform root, Vector3 at, float yaw, float range = 8f)
        {
            if (m_crypt.Theme.Crystals)
            {
                GlowCrystal(root, at, yaw, range);
                return;
            }
            if (m_crypt.Theme.StandingSconce)
            {
                StandingTorch(root, at, yaw, Mathf.Max(range, m_crypt.Theme.SconceRange));
                return;
            }
            var template = Pictures.Prefab("piece_walltorch");
            GameObject torch = null;
            if (template != null)
            {
                var visual = Picture(template);
                torch = UnityEngine.Object.Instantiate(visual, root, false);
                torch.transform.localPosition = at;
                // The caller's yaw is added to the model's own correction from SconceYaw, so a yaw
                // of 90 points the mounted side of the model the intended way.
                torch.transform.localRotation = Quaternion.Euler(0f, yaw + SconceYaw(visual), 0f);
                LightUp(torch);
                // The prefab's own lights are switched off after LightUp, so only the single glow
                // built below lights the scene.
                foreach (var lit in torch.GetComponentsInChildren<Light>(true)) lit.enabled = false;
            }
            var glow = new GameObject("CryptGlow").AddComponent<Light>();
            glow.gameObject.layer = m_layer;
            glow.transform.SetParent(root, false);
            // The glow sits 0.35 up and 0.45 out from the mount along the facing direction, so it
            // hangs in front of the flame rather than inside the wall.
            glow.transform.localPosition = at + Quaternion.Euler(0f, yaw, 0f) * new Vector3(0f, 0.35f, 0.45f);
            glow.type = LightType.Point;
            glow.range = range;
            glow.intensity = 1.35f;
            glow.color = new Color(1f, 0.6f, 0.28f);
            glow.shadows = LightShadows.None;
            glow.cullingMask = 1 << m_layer;
            // Every glow starts dark and is listed in Glows with its z. UpdateCrypt then switches
            // it on only while the player is near that z.
            glow.enabled = false;
            m_crypt.Glows.Add((glow, at.z));
        }
        /// <summary>
        /// Sets a free-standing torch on the floor 0.55 in front of the point along yaw, then adds
        /// a point light using the theme's intensity and colour. Like wall sconces, the light
        /// starts off and is handed to UpdateCrypt through Glows.
        /// </summary>
        private void StandingTorch(Transform root, Vector3 at, float yaw, float range)
        {
            var theme = m_crypt.Theme;
            Vector3 fwd = Quaternion.Euler(0f, yaw, 0f) * Vector3.forward;
            Vector3 place = new Vector3(at.x, m_crypt.Floor, at.z) + fwd * 0.55f;
            var torch = CryptPiece(root, theme.Sconce, Quaternion.identity, theme.SconceSize, place, true, 2.2f, false);
            if (torch != null)
            {
                LightUp(torch);
                foreach (var child in torch.GetComponentsInChildren<Light>(true)) child.enabled = false;
            }
            var glow = new GameObject("CryptGlow").AddComponent<Light>();
            glow.gameObject.layer = m_layer;
            glow.transform.SetParent(root, false);
            // The light sits 0.2 above the torch's set height and a further 0.3 forward, near the
            // top of the model.
            glow.transform.localPosition = place + new Vector3(0f, theme.SconceSize.y + 0.2f, 0f) + fwd * 0.3f;
            glow.type = LightType.Point;
            glow.range = range;
            glow.intensity = theme.SconceIntensity;
            glow.color = theme.SconceColor;
            glow.shadows = LightShadows.None;
            glow.cullingMask = 1 << m_layer;
            glow.enabled = false;
            m_crypt.Glows.Add((glow, at.z));
        }
        /// <summary>
        /// Builds one leg's geometry under its frame: the floor, side walls and pillars, the corner
        /// treatment, sconces, theme extras, decor, bone piles, flooding, gates, lava, the lurker,
        /// and the entrance or exit gate. All of it hangs under one root, so tearing the leg down
        /// is a single Destroy.
        /// </summary>
        private void BuildLeg(CryptLeg leg)
        {
            var run = m_crypt;
            // Built is set first, so UpdateCrypt will not start this leg again even after its root
            // has been destroyed.
            leg.Built = true;
            var frame = run.Frames[leg.Index];
            var root = new GameObject("CryptLeg" + leg.Index);
            root.layer = m_layer;
            root.transform.SetParent(frame, false);
            leg.Root = root;
            // The root is listed in m_cryptPinned until UpdateCrypt removes it just before
            // destroying the leg.
            m_cryptPinned.Add(root.transform);
            int legCount = run.Corners.Count;
            // There is one more leg than corners, so the leg whose Index equals Corners.Count is
            // the last one and has no corner of its own.
            bool isFirst = leg.Index == 0, isLast = leg.Index == legCount;
            // Inner legs start CryptHalf past their own start corner and end CryptHalf past their
            // end corner, so they reach across the corner floor. The first and last legs are
            // clipped to run.Start and run.End.
            float z0 = isFirst ? run.Start : (leg.A + CryptHalf);
            float z1 = isLast ? run.End : (leg.B + CryptHalf);
            float floor = run.Floor;
            float half = 5.8f;
            var theme = run.Theme;
            // Each row of floor has five strips: two side strips 1.6 wide next to the walls, and
            // the three 2.6-wide lanes at LaneX. A 13-long leg gives n = 5 rows of 2.6 each.
            int n = Mathf.Max(1, Mathf.CeilToInt((z1 - z0) / 2.6f));
            float seg = (z1 - z0) / n;
            float floorTip = 1.6000001f;
            bool floorBuilt = false;
            // Tiles overlap by fc, which is a full wall thickness on rocky themes because their
            // tiles are also spun at random by multiples of 90°, and 0.03 otherwise.
            float fc = theme.Rocky ? CryptWall : 0.03f;
            for (int i = 0; i < n; i++)
                for (int lane = -1; lane < 4; lane++)
                {
                    bool side = lane < 0 || lane > 2;
                    float w = side ? floorTip : 2.6f;
                    float x = side ? (lane < 0 ? -1f : 1f) * (CryptHalf - floorTip * 0.5f) : LaneX(lane);
                    var spin = theme.Rocky ? Quaternion.Euler(0f, 90f * UnityEngine.Random.Range(0, 4), 0f)
                        : Quaternion.identity;
                    floorBuilt |= CryptPiece(root.transform, theme.Floors, spin,
                        new Vector3(w + fc, 0.25f, seg + fc),
                        new Vector3(x, floor - 0.25f, z0 + seg * (i + 0.5f)), false, float.MaxValue,
                        false) != null;
                }
            // If no floor piece could be made, a plain 11-wide slab covers the whole leg. Its
            // collider is removed so it adds nothing to physics. Its material is the borrowed
            // stone floor, or failing that a biome ground.
            if (!floorBuilt)
            {
                var apron = GameObject.CreatePrimitive(PrimitiveType.Cube);
                UnityEngine.Object.Destroy(apron.GetComponent<Collider>());
                apron.layer = m_layer;
                apron.transform.SetParent(root.transform, false);
                apron.transform.localPosition = new Vector3(0f, floor - 0.1f, (z0 + z1) * 0.5f);
                apron.transform.localScale = new Vector3(11f, 0.2f, z1 - z0);
                apron.GetComponent<Renderer>().sharedMaterial =
                    BorrowMaterial("stone_floor_2x2") ?? m_biomes[Mathf.Min(1, m_biomes.Count - 1)].Ground;
            }
            // The straight: a wall down each side with pillars along it, and at
            // the corner a tall pillar marking the way.
            int dir = isLast ? 0 : run.Dirs[leg.Index];
            var cornerJunction = isLast ? null : JunctionAtCorner(leg.Index);
            foreach (int side in new[] { -1, 1 })
            {
                // The wall on the side away from the turn carries on past the corner by CryptWall
                // to close the outer side. The wall on the turning side stops CryptHalf short to
                // leave the opening. At a junction both walls stop short, since both sides open.
                float wz1 = isLast ? run.End : (side == -dir && cornerJunction == null ? leg.B + CryptHalf + CryptWall : leg.B - CryptHalf);
                WallAlongGaps(leg, root.transform, side * half, z0, wz1, floor);
                // Pillars stand every 8 along each wall, from 4 past z0 to 2 before the wall's
                // end, skipping junction gaps.
                for (float az = z0 + 4f; az < wz1 - 2f; az += 8f)
                    if (!InJunctionGap(leg, az, 1.5f))
                        CryptPiece(root.transform, theme.Pillars, Quaternion.identity,
                            new Vector3(0.75f, WallH + 0.35f, 0.75f),
                            new Vector3(side * half, floor, az), false, float.MaxValue, false);
            }
            if (!isLast)
            {
                CryptPiece(root.transform, theme.TallPillar, Quaternion.identity,
                    new Vector3(0.95f, WallH + 1.1f, 0.95f),
                    new Vector3(dir * half, floor, leg.B - half), false, float.MaxValue, false);
                // A plain corner gets an end wall just past the corner floor, with a sconce on it
                // facing back down the leg. A junction gets a second tall pillar instead, so both
                // openings are marked.
                if (cornerJunction == null)
                {
                    WallAcross(root.transform, leg.B + CryptHalf + 0.3f, -half - 0.3f, half + 0.3f,
                        floor, 1, 0f, 1);
                    Sconce(root.transform, new Vector3(dir * 1.6f, floor + 1.7f, leg.B + CryptHalf),
                        180f, 9f);
                }
                else
                {
                    CryptPiece(root.transform, theme.TallPillar, Quaternion.identity,
                        new Vector3(0.95f, WallH + 1.1f, 0.95f),
                        new Vector3(-dir * half, floor, leg.B - half), false, float.MaxValue, false);
                }
            }
            // Sconces alternate walls from a random first side, at random spacing SconceGap ± 2.
            // They stop 6 before the end of the last leg, or CryptHalf + 3 before a corner. The
            // left wall faces 90 and the right wall -90, so both face the corridor.
            int side0 = UnityEngine.Random.value < 0.5f ? -1 : 1;
            for (float z = z0 + 6f; z < (isLast ? run.End - 6f : leg.B - CryptHalf - 3f); z += UnityEngine.Random.Range(theme.SconceGap - 2f, theme.SconceGap + 2f))
            {
                if (InJunctionGap(leg, z, 2f)) continue;
                Sconce(root.transform, new Vector3(side0 * CryptHalf, floor + 1.7f, z),
                    side0 < 0 ? 90f : -90f, 8f);
                side0 = -side0;
            }
            BuildCryptExtras(leg, root.transform, floor);
            foreach (int side in new[] { -1, 1 })
                for (float z = z0 + 3f; z < z1 - 3f; z += UnityEngine.Random.Range(4f, 8f))
                {
                    // Each decor slot is filled with chance 0.55 and left empty within 6 of any
                    // corner, so props do not crowd the turns.
                    if (UnityEngine.Random.value > 0.55f) continue;
                    if (CornerNear(z, 6f)) continue;
                    string prop = theme.Decor[UnityEngine.Random.Range(0, theme.Decor.Length)];
                    CryptPiece(root.transform, prop, Quaternion.Euler(0f, UnityEngine.Random.Range(0f, 360f), 0f),
                        new Vector3(0.9f, 1.1f, 1.3f), new Vector3(side * 5f, floor, z), true, 1.3f, false);
                }
            // Bone piles in the range [A, B) get their model here, at x = ±4.75. RaiseDead later
            // finds the burst position through pile.Go.
            foreach (var pile in run.Piles)
                if (pile.Z >= leg.A && pile.Z < leg.B)
                    pile.Go = CryptPiece(root.transform, theme.Pile, Quaternion.Euler(0f, UnityEngine.Random.Range(0f, 360f), 0f),
                        new Vector3(1.4f, 1.2f, 1.6f), new Vector3(pile.Side * 4.75f, floor, pile.Z),
                        true, 2f, false);
            if (leg.Flooded) FloodLeg(leg, root.transform, z0, z1, floor);
            foreach (var gate in run.Gates)
                if (!gate.Built && gate.Z >= leg.A && gate.Z < leg.B) BuildIronGate(gate, root.transform, floor);
            foreach (float z in run.Lava)
                if (z >= leg.A && z < leg.B) BuildLava(root.transform, z, floor);
            // The lurker is spawned only by the leg that holds its z, and only while LurkerOut is
            // not yet set.
            if (!run.LurkerOut && !float.IsNaN(run.LurkerZ) && run.LurkerZ >= leg.A && run.LurkerZ < leg.B)
                SpawnLurker(run);
            // The entrance gate faces back toward the start (-1) and the exit gate faces forward
            // (+1).
            if (isFirst) CryptGate(root.transform, run.Start, floor, -1);
            if (isLast) CryptGate(root.transform, run.End, floor, 1);
        }
        /// <summary>
        /// Reports whether any corner lies strictly within the given distance of z; it is false
        /// outside a crypt.
        /// </summary>
        private bool CornerNear(float z, float within)
        {
            if (m_crypt == null) return false;
            foreach (float c in m_crypt.Corners)
                if (Mathf.Abs(z - c) < within) return true;
            return false;
        }
        /// <summary>
        /// Frames a doorway 2 × 5.8 wide at z. Each side has a two-row wall out to ±18.5, a tall
        /// pillar, and a gate torch with its own light. A one-row lintel lifted by WallH spans the
        /// mouth. These gate lights are not added to Glows, so they stay lit while the leg exists.
        /// </summary>
        private void CryptGate(Transform root, float z, float y, int outward)
        {
            float mouth = 5.8f;
            // The wall face is moved half a wall thickness outward, so the wall's inner face lines
            // up with z.
            float face = z + outward * (CryptWall * 0.5f);
            foreach (int s in new[] { -1, 1 })
            {
                // Each side wall reaches 0.3 into the mouth (to ±5.5), so it tucks behind the
                // pillar at ±6.0.
                float px = s < 0 ? -18.5f : (mouth - 0.3f);
                float nx = s < 0 ? -(mouth - 0.3f) : 18.5f;
                WallAcross(root, face, px, nx, y, 2, 0f, outward);
                CryptPiece(root, m_crypt.Theme.TallPillar, Quaternion.identity,
                    new Vector3(1f, WallH * 2f + 0.6f, 1f),
                    new Vector3(s * (mouth + 0.2f), y, face + outward * 0.3f), false, float.MaxValue, false);
                var torch = CryptPiece(root, m_crypt.Theme.GateTorch, Quaternion.identity,
                    new Vector3(0.6f, 1.8f, 0.6f), new Vector3(s * 5.3f, y, z + outward * 1.6f),
                    true, 1.5f, false);
                if (torch != null) LightUp(torch);
                var glow = new GameObject("CryptGateGlow").AddComponent<Light>();
                glow.gameObject.layer = m_layer;
                glow.transform.SetParent(root, false);
                glow.transform.localPosition = new Vector3(s * 5.3f, y + 1.9f, z + outward * 1.6f);
                glow.type = LightType.Point;
                glow.range = 9f;
                glow.intensity = 1.6f;
                glow.color = m_crypt.Theme.GateLight;
                glow.shadows = LightShadows.None;
                glow.cullingMask = 1 << m_layer;
            }
            WallAcross(root, face, -mouth, mouth, y, 1, WallH, outward);
        }
        /// <summary>
        /// Runs the crypt once per frame: it streams legs in and out, pays loot once, updates
        /// hazards and torch lights, wakes piles, raises the dead, and sets the darkness, the
        /// carried torch and ambient sounds. It does nothing outside a crypt.
        /// </summary>
        private void UpdateCrypt(float dt)
        {
            var run = m_crypt;
            if (run == null) return;
            foreach (var leg in run.Legs)
            {
                // A leg is built once its start comes within AheadDistance + 30 of the player. It
                // is destroyed once its far end, plus CryptHalf + 2, is more than 40 behind. The
                // last leg is kept until the crypt itself goes away.
                if (!leg.Built && leg.A < m_z + AheadDistance + 30f)
                    BuildLeg(leg);
                else if (leg.Root != null && leg.B + CryptHalf + 2f < m_z - 40f && leg.Index < run.Legs.Count - 1)
                {
                    // Anything it conjured into this leg goes with it.
                    m_cryptPinned.Remove(leg.Root.transform);
                    UnityEngine.Object.Destroy(leg.Root);
                    leg.Root = null;
                    DestroyLegMeshes(leg);
                }
            }
            // Loot is paid once, the first time the player is 2 past the exit while Running.
            if (!run.Looted && m_z > run.End + 2f && m_state == State.Running)
            {
                run.Looted = true;
                DungeonLoot(run);
            }
            UpdateIronGates(dt);
            UpdateIcicles(dt);
            UpdateDrops(dt);
            UpdateLurker();
            // Only the nearby torches are lit; the rest stay dark to spare us.
            for (int i = run.Glows.Count - 1; i >= 0; i--)
            {
                // Lights are checked back to front so RemoveAt does not skip an entry. A light
                // that Unity has destroyed with its leg compares equal to null and is dropped. The
                // rest are on only from 10 behind to 30 ahead of the player.
                var (light, z) = run.Glows[i];
                if (light == null) run.Glows.RemoveAt(i);
                else light.enabled = z > m_z - 10f && z < m_z + 30f;
            }
            foreach (var pile in run.Piles)
            {
                // A pile wakes inside a window that moves with speed. At speed 10 the window is
                // from 15 to 30 ahead. A pile first seen closer than the near edge is passed over
                // without ever being marked Woken.
                if (pile.Woken || pile.Z - m_z > m_speed * 2.2f + 8f) continue;
                if (pile.Z - m_z < Mathf.Max(9f, m_speed * 1.1f + 4f)) continue;
                // No pile wakes if a corner or a dig lies between it and the player.
                if (CornerBetween(m_z + 1f, pile.Z) || DigBetween(m_z, pile.Z)) continue;
                pile.Woken = true;
                RaiseDead(pile);
            }
            // The risen climb up out of the floor.
            for (int i = m_rising.Count - 1; i >= 0; i--)
            {
                var (t, age) = m_rising[i];
                if (t.Go == null) { m_rising.RemoveAt(i); continue; }
                age += dt;
                float depth = run.Theme.RiseDepth;
                // The rise lasts 0.4 + 0.26 × RiseDepth seconds, which is 0.79 s for a depth of
                // 1.5. BaseY follows a smoothstep from -depth up to 0. The body becomes collidable
                // once past 60%, and leaves the list at 100%.
                float k = Mathf.Clamp01(age / (0.4f + 0.26f * depth));
                t.BaseY = Mathf.Lerp(-depth, 0f, Mathf.SmoothStep(0f, 1f, k));
                var p = t.Go.transform.localPosition;
                t.Go.transform.localPosition = new Vector3(p.x, RoadY(t.Z) + t.BaseY, t.Z);
                if (k > 0.6f) t.Collidable = true;
                if (k >= 1f) m_rising.RemoveAt(i); else m_rising[i] = (t, age);
            }
            // The dark comes down inside the crypt.
            m_cryptDark = Mathf.Clamp01((m_z - (run.Start - 4f)) / 10f)
                          * Mathf.Clamp01((run.End + 8f - m_z) / 10f);
            // A guttering torch, to light our way down the dark.
            bool want = m_z > run.Start - 3f && m_z < run.End + 6f && m_state != State.Menu;
            // HoldTorch is called only when the wanted state differs from m_torchHeld. The torch
            // is wanted from 3 before the start to 6 after the end, except in the menu.
            if (want != m_torchHeld) HoldTorch(want);
            if (m_torchLight != null)
            {
                // The flicker factor stays near 0.81–1.05. It is scaled by the darkness times 1.5
                // plus 0.15, so it is 0.15 at the edge of the dark and full strength once
                // m_cryptDark reaches about 0.57.
                float flick = 0.86f + 0.14f * Mathf.PerlinNoise(Time.time * 7f, 0.3f)
                            + 0.05f * Mathf.Sin(Time.time * 23f);
                m_torchLight.intensity = 1.75f * flick * Mathf.Clamp01(m_cryptDark * 1.5f + 0.15f);
            }
            // Someone else in the dark, now and then.
            if (m_cryptDark > 0.5f)
            {
                // The ambient-sound countdown runs only while it is more than half dark. Each time
                // it fires, the rare clip is chosen with chance 0.22 and the next delay is set
                // between 3.5 and 8 s.
                run.NextSound -= dt;
                if (run.NextSound <= 0f)
                {
                    run.NextSound = UnityEngine.Random.Range(3.5f, 8f);
                    string clip = UnityEngine.Random.value < 0.22f ? run.Theme.IdleRare : run.Theme.Idle;
                    m_audio.Play(clip, UnityEngine.Random.Range(0.18f, 0.35f), UnityEngine.Random.Range(0.85f, 1.05f), false);
                }
            }
        }
        /// <summary>
        /// Destroys the meshes listed on the leg, skipping any already gone, and empties the list
        /// so a second call does nothing.
        /// </summary>
        private void DestroyLegMeshes(CryptLeg leg)
        {
            foreach (var mesh in leg.Meshes)
                if (mesh != null) UnityEngine.Object.Destroy(mesh);
            leg.Meshes.Clear();
        }
        /// <summary>
        /// Spawns two or three monsters sunk in the floor near a pile and queues them in m_rising
        /// for UpdateCrypt to lift. The theme's own raised table is used if it has entries,
        /// otherwise the biome's monsters. If both are empty nothing spawns, and because the caller
        /// has already set Woken, the pile is not tried again.
        /// </summary>
        private void RaiseDead(CryptPile pile)
        {
            var biome = CryptBiome();
            var theme = m_crypt.Theme;
            var table = m_cryptRaised.TryGetValue(theme.Name, out var raised) && raised.Count > 0
                ? raised : biome.Monsters;
            if (table.Count == 0) return;
            // A burst pile blocks two lanes out of three.
            var lanes = new List<int> { 0, 1, 2 };
            lanes.RemoveAt(UnityEngine.Random.Range(0, 3));
            // Bodies use the two lanes left after one random lane is removed. For example,
            // removing lane 1 leaves {0, 2}, giving lane 0, then lane 2, then (from 2 stars up) a
            // third in lane 0 placed 6 further on.
            int count = StarsAt(pile.Z) >= 2 ? 3 : 2;
            for (int i = 0; i < count; i++)
            {
                int lane = lanes[i % 2];
                float z = pile.Z + (i >= 2 ? 6f : UnityEngine.Random.Range(-1f, 1f));
                var entry = SpawnTables.Pick(table);
                var body = SpawnCreature(entry, lane, z, Kind.Block,
                    0f, BiomeAt(z), "waiter");
                // Held sunk in the floor; the rise lifts it out.
                body.BaseY = -theme.RiseDepth;
                body.Collidable = false;
                body.Cooldown = Mathf.Max(body.Cooldown, 1.1f);
                var p0 = body.Go.transform.localPosition;
                body.Go.transform.localPosition = new Vector3(p0.x,
                    RoadY(z) + body.BaseY, z);
                m_rising.Add((body, 0f));
                var fx0 = FindFx(theme.RiseFx);
                if (fx0 != null) PlayFx(fx0, new Vector3(LaneX(lane), RoadY(z) + 0.1f, z),
                    Quaternion.identity, 3f, null, 1f);
            }
            m_audio.Play(theme.RiseSound, 0.9f, 1f, false);
            m_shake = Mathf.Max(m_shake, 0.06f);
            if (theme.PileBurst)
            {
                // The burst effect is placed at x = Side × 4.75, matching where BuildLeg set the
                // pile. The pile model is then removed. A pile whose leg is not built has no Go
                // and bursts with no effect.
                if (pile.Go != null)
                {
                    var fx = FindFx(theme.BurstFx);
                    if (fx != null) PlayFx(fx, new Vector3(pile.Side * (3.75f + 1f),
                        RoadY(pile.Z) + 0.6f, pile.Z), Quaternion.identity, 3f, null, 1f);
                    m_audio.Play(theme.BurstSound, 0.9f, 1f, false);
                    UnityEngine.Object.Destroy(pile.Go);
                    pile.Go = null;
                }
            }
        }
        /// <summary>
        /// Lights or puts out the carried torch. m_torchHeld is set first so UpdateCrypt's
        /// comparison settles at once.
        /// </summary>
        private void HoldTorch(bool hold)
        {
            m_torchHeld = hold;
            if (hold)
            {
                // The torch is wielded only if the hands are empty. If something else is already
                // held, the light is hung from the avatar instead.
                if (m_wielded == null && Wield("Torch", false) && m_wielded != null)
                {
                    // Every flame alight, its own lights off and no shadows cast.
                    LightUp(m_wielded);
                    foreach (var light in m_wielded.GetComponentsInChildren<Light>(true)) light.enabled = false;
                    foreach (var r in m_wielded.GetComponentsInChildren<Renderer>(true))
                        r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                }
                if (m_torchLight == null && m_avatar != null)
                {
                    m_torchLight = new GameObject("TorchLight").AddComponent<Light>();
                    m_torchLight.gameObject.layer = m_layer;
                    bool inHand = m_wielded != null && m_wieldName == "Torch";
                    // In the hand, the light follows the torch and sits 0.45 above it in world
                    // space. Otherwise it sits at a fixed offset on the avatar. It is the only
                    // light here that casts shadows, and it lights only m_layer.
                    m_torchLight.transform.SetParent(inHand ? m_wielded.transform : m_avatar.transform, false);
                    if (!inHand)
                        m_torchLight.transform.localPosition = new Vector3(0.35f, 1.9f, 0.35f);
                    else
                        m_torchLight.transform.position = m_wielded.transform.position + Vector3.up * 0.45f;
                    m_torchLight.type = LightType.Point;
                    m_torchLight.range = 15f;
                    m_torchLight.intensity = 0.30f;
                    m_torchLight.color = new Color(1f, 0.64f, 0.32f);
                    m_torchLight.shadows = LightShadows.Soft;
                    m_torchLight.shadowStrength = 0.85f;
                    m_torchLight.cullingMask = 1 << m_layer;
                }
                m_audio.Play("sfx_torch_ignite|fx_torch|sfx_fireplace_ignite", 0.6f, 1f, false);
            }
            else
            {
                if (m_torchLight != null) UnityEngine.Object.Destroy(m_torchLight.gameObject);
                m_torchLight = null;
                // The held item is put away only if it is the torch, so anything else the player
                // wields is kept.
                if (m_wieldName == "Torch") Unwield();
            }
        }
        /// <summary>A turning key and the road under the pane agree on the
        /// junction at hand. Returns the step the engine should apply.</summary>
        private int CryptTurn(int step)
        {
            // Filters a lane-change step near the next corner. The press is recorded in any case,
            // so CryptCorner can still accept it for 0.6 s. A step in the corner's direction, made
            // within TurnWindow with no bump running and the corner not yet armed, arms the
            // corner, centres the lane and is swallowed by returning 0. Any other step passes
            // through.
            int i = NextCorner();
            if (step == 0 || i < 0 || m_crypt == null) return step;
            float c = m_crypt.Corners[i];
            m_cryptPressTime = Time.time;
            m_cryptPressDir = step;
            if (m_crypt.Armed[i] || m_z < c - TurnWindow || m_cryptBonk >= 0f
                || step != m_crypt.Dirs[i])
                return step;
            m_crypt.Armed[i] = true;
            m_lane = 1;
            m_audio.Play("sfx_unarmed_swing", 0.55f, 0.95f, false);
            return 0;
        }
        /// <summary>
        /// Runs once per frame against the first corner ahead of last frame's position (m_z minus
        /// speed × dt), so a corner crossed this frame is still handled. An armed corner lets the
        /// player through.
        /// </summary>
        private void CryptCorner(float dt)
        {
            if (m_crypt == null) { m_cryptOver = 0f; return; }
            int idx = -1;
            float before = m_z - m_speed * dt;
            for (int i = 0; i < m_crypt.Corners.Count; i++)
                if (m_crypt.Corners[i] > before) { idx = i; break; }
            if (idx < 0) { m_cryptOver = 0f; return; }
            float c = m_crypt.Corners[idx];
            const float limit = 5.2f;
            if (m_crypt.Armed[idx])
            {
                if (m_z >= c) m_cryptOver = 0f;
                return;
            }
            // A recent press toward the opening, or riding in that lane, takes
            // the corner.
            if (m_cryptBonk < 0f && m_z >= c - TurnWindow)
            {
                // Lane 1 + dir means lane 0 for a left turn and lane 2 for a right turn, so riding
                // in the opening's lane is enough.
                bool good = (m_cryptPressDir == m_crypt.Dirs[idx]
                              && Time.time - m_cryptPressTime < 0.6f)
                             || m_lane == 1 + m_crypt.Dirs[idx];
                if (good)
                {
                    m_crypt.Armed[idx] = true;
                    m_lane = 1;
                    m_audio.Play("sfx_unarmed_swing", 0.55f, 0.95f, false);
                    return;
                }
            }
            // At a junction, missing the turn takes the wrong way.
            if (m_cryptBonk < 0f && m_z > c - TurnPoint)
            {
                var jun = JunctionAtCorner(idx);
                if (jun != null) { WrongWay(jun); return; }
            }
            // Without a good turn, m_z is held at c - TurnPoint and the overshoot builds up in
            // m_cryptOver, capped at 5.2. At speed 12 and dt 0.1 it reaches 1.2, 2.4, 3.6, 4.8 and
            // then 5.2, so the bump triggers on the fifth frame.
            if (m_z > c - TurnPoint)
            {
                float over = m_z - (c - TurnPoint);
                m_z = c - TurnPoint;
                if (m_cryptBonk < 0f)
                    m_cryptOver = Mathf.Min(limit, m_cryptOver + over);
            }
            if (m_cryptBonk < 0f && m_cryptOver >= limit - 0.001f)
            {
                m_cryptBonk = 0f;
                m_audio.Play("sfx_wood_hit", 1f, 0.6f, false);
                m_audio.Play("sfx_rock_hit|sfx_stone_hit|sfx_hit", 0.8f, 0.8f, false);
                m_shake = Mathf.Max(m_shake, 0.30f);
                m_lane = 1;
                Hit(new Thing { Label = "", JumpOrSlide = true, Heavy = true },
                    "You ran into the wall of a " + m_crypt.Theme.Name + ". (Press toward the opening at a corner.)");
            }
            // During the bump, m_cryptOver eases from 5.2 to 0 over BonkTime. The corner is then
            // armed, so the player carries on after the penalty.
            if (m_cryptBonk >= 0f)
            {
                m_cryptBonk += dt;
                m_cryptOver = Mathf.Lerp(limit, 0f, Mathf.SmoothStep(0f, 1f, m_cryptBonk / BonkTime));
                if (m_cryptBonk >= BonkTime) { m_cryptBonk = -1f; m_cryptOver = 0f; m_crypt.Armed[idx] = true; }
            }
        }
        /// <summary>Seats the avatar in the frame of the leg she is on. When the
        /// frame changes, the jump in her drawn pose is kept as an offset that
        /// eases away, so the turn reads as a glide.</summary>
        private void CryptAvatar(float dt)
        {
            // The avatar's pose is kept because SetParent with false does not keep it. The gap
            // from last frame's drawn pose becomes a position and yaw offset.
            if (m_avatar == null) return;
            var t = m_avatar.transform;
            var frame = CryptFrameAt(m_z);
            if (t.parent != frame)
            {
                t.SetParent(frame, false);
                if (m_avatarDrawn)
                {
                    m_cryptLagPos = m_avatarDrawnPos - t.position;
                    m_cryptLagYaw = Mathf.DeltaAngle(t.eulerAngles.y, m_avatarDrawnRot.eulerAngles.y);
                }
            }
            // The offset decays at a rate of 9 per second whatever the frame rate. At 60 fps, k is
            // about 0.14 per frame, and about 10% of the jump is left after a quarter second.
            float k = 1f - Mathf.Exp(-9f * dt);
            m_cryptLagPos = Vector3.Lerp(m_cryptLagPos, Vector3.zero, k);
            m_cryptLagYaw = Mathf.Lerp(m_cryptLagYaw, 0f, k);
            if (m_cryptLagPos.sqrMagnitude > 1e-6f) t.position += m_cryptLagPos;
            if (Mathf.Abs(m_cryptLagYaw) > 0.01f)
                t.rotation = Quaternion.AngleAxis(m_cryptLagYaw, Vector3.up) * t.rotation;
            // The pose drawn this frame is stored so the next frame change can measure its jump
            // from it.
            m_avatarDrawnPos = t.position;
            m_avatarDrawnRot = t.rotation;
            m_avatarDrawn = true;
        }
    }
}
