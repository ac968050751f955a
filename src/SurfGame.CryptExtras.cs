/*
 * Runs the dungeon stretches of a run. A following camera blends in as the runner nears a dungeon
 * and swings with each corner. Inside, the weather darkens and the main camera clears to a solid
 * colour. Pieces are moved between the per-corner frames, and everything is torn down once the
 * runner is well past the end. The code also plans and builds dungeon extras (forks with dead-end
 * recesses, and mud banks that must be dug through), drives the runner through them each frame,
 * and loads the game's dungeon rooms into a kit of named parts. Shared fields on the partial class
 * carry the state: m_crypt holds the current run, and m_junctions and m_digs hold the extras
 * planned for the segment in m_cryptSeg. BuildCryptExtras only builds what PlanCryptExtras has put
 * in those lists.
 */
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using Random = UnityEngine.Random;

namespace SnakewaySurfer
{
    internal sealed partial class SurfGame : MonoBehaviour
    {

        // ---------------------------------------------------------------------
        //  The dungeon in front of the forest, laid straight on you as the camera steps inside
        // ---------------------------------------------------------------------

        private void PlaceCryptCamera(float dt)
        {
            CryptRun c = m_crypt;
            // The runner counts as near from 22 m before Start to 2 m past End, and never while
            // the menu is up.
            bool near = c != null && m_z > c.Start - 22f && m_z < c.End + 2f && m_state != State.Menu;
            // m_cryptView moves towards 1 or 0 at 1/1.3 per second, so a full blend in or out
            // takes 1.3 s. It is the weight that mixes this camera over the pose the camera
            // already had.
            m_cryptView = Mathf.MoveTowards(m_cryptView, near ? 1f : 0f, dt / 1.3f);
            // Called before the early return so the main camera's clear flags are put back even
            // after the view has faded out.
            CryptBackground();
            if (m_cryptView <= 0f || c == null)
            {
                // Forgetting the focus makes the next entry snap it onto the runner instead of
                // sliding from a stale spot.
                m_cryptFocusSet = false;
                return;
            }

            // Each corner's sweep waits for you to pass it, so the camera swings as you run
            // round rather than cutting.
            float turnDeg = 0f;
            for (int i = 0; i < c.Corners.Count; i++)
            {
                // A corner counts as passed once it is armed or the runner is more than 4 m beyond
                // it.
                bool gone = c.Armed[i] || m_z > c.Corners[i] + 4f;
                c.CamTurn[i] = Mathf.MoveTowards(c.CamTurn[i], gone ? 1f : 0f, dt / 0.55f);
                if (m_z > c.Corners[i] + 3f)
                {
                    // Past 3 m the turn also gets a floor set by distance, so it cannot lag behind
                    // a fast runner. At 4.5 m beyond a corner the floor is 0.5, and at 6 m it is
                    // 1.
                    c.CamTurn[i] = Mathf.Max(c.CamTurn[i], Mathf.InverseLerp(c.Corners[i] + 3f, c.Corners[i] + 6f, m_z));
                }
                // Each corner adds 90 degrees signed by its Dirs entry, eased by
                // SmoothStep.
                turnDeg += c.Dirs[i] * 90f * Mathf.SmoothStep(0f, 1f, c.CamTurn[i]);
            }

            RemoveGust();
            // The focus follows 60% of the sideways offset and 40% of the height above the dungeon
            // floor, mapped into world space by StagePoint.
            Vector3 focus = StagePoint(new Vector3(m_x * 0.6f, c.Floor + m_y * 0.4f, m_z));
            if (!m_cryptFocusSet)
            {
                m_cryptFocus = focus;
                m_cryptFocusSet = true;
            }
            else
            {
                // This smoothing does not depend on frame rate: each frame closes 1 - e^(-14·dt)
                // of the gap. At 60 fps that is about 21% per frame.
                m_cryptFocus = Vector3.Lerp(m_cryptFocus, focus, 1f - Mathf.Exp(-14f * dt));
            }

            // The yaw sweeps with the turn instead of stepping around rooms at a time.
            Quaternion yaw = m_stage.rotation * Quaternion.Euler(0f, turnDeg, 0f);
            // The eye sits behind and above the focus along the turned yaw, at the configured
            // height plus 0.6 and at 85% of the configured distance.
            Vector3 eye = m_cryptFocus + yaw * new Vector3(0f, Plugin.CameraHeight.Value + 0.6f, -Plugin.CameraDistance.Value * 0.85f);
            // The camera aims at a point 7 m ahead of the focus and 1 m above it, along the same
            // turned yaw.
            Quaternion want = Quaternion.LookRotation(m_cryptFocus + yaw * new Vector3(0f, 1f, 7f) - eye);

            // With w at 1 the camera sits fully on the dungeon eye. Shake is scaled by w as well,
            // so it fades with the blend.
            float w = Mathf.SmoothStep(0f, 1f, m_cryptView);
            m_camera.transform.position = Vector3.Lerp(m_camera.transform.position, eye, w)
                + (m_shake > 0.001f ? UnityEngine.Random.insideUnitSphere * m_shake * w : Vector3.zero);
            m_camera.transform.rotation = Quaternion.Slerp(m_camera.transform.rotation, want, w);
            m_camFinal = m_camera.transform.position;
            m_camFinalRot = m_camera.transform.rotation;
        }

        /// <summary>
        /// Inside the dungeon the game's own background is wrong for a camera that looks at
        /// stone, so the main camera clears to a solid colour while it is dark in there, and
        /// gets its own clear flags back on the way out.
        /// </summary>
        private void CryptBackground()
        {
            // Only when the game camera is in use and the darkness is past 0.6.
            bool inside = m_usingGameCamera && m_cryptDark > 0.6f;
            // m_cryptClear records whether solid colour is in force. Returning when nothing has
            // changed means m_mainClear is captured only on the way in, so repeated calls inside
            // never overwrite it with SolidColor.
            if (m_mainCamera == null || inside == m_cryptClear)
            {
                return;
            }

            if (inside)
            {
                m_mainClear = m_mainCamera.clearFlags;
                m_mainCamera.clearFlags = CameraClearFlags.SolidColor;
            }
            else
            {
                m_mainCamera.clearFlags = m_mainClear;
            }

            m_cryptClear = inside;
        }

        /// <summary>
        /// Dark interiors: the sky, fog, ambient and sun drawn towards the dungeon's own look
        /// as far as it has grown dark.
        /// </summary>
        private void ApplyCryptWeather(ref float fog, ref Color fogColor, ref Color ambient,
            ref Color sunColor, ref float sunIntensity, ref Color sky)
        {
            float d = m_cryptDark;
            // d is the lerp weight from 0 to 1, and at 0 every value is left as it came. For
            // example, at d = 0.5 the fog density lands halfway between its own value and 0.028.
            if (d <= 0f)
            {
                return;
            }

            sky = Color.Lerp(sky, Color.black, d);
            // Falls back to the burial chamber look once m_crypt is null, so the fade after
            // release still has colours to blend towards.
            CryptTheme th = m_crypt != null ? m_crypt.Theme : s_burialChamber;
            fogColor = Color.Lerp(fogColor, th.Fog, d);
            fog = Mathf.Lerp(fog, 0.028f, d);
            ambient = Color.Lerp(ambient, th.Ambient, d);
            sunColor = Color.Lerp(sunColor, new Color(0.55f, 0.6f, 0.8f), d);
            sunIntensity = Mathf.Lerp(sunIntensity, 0.06f, d);
        }

        /// <summary>
        /// Each call re-homes every loose child of every frame onto the frame that owns its
        /// along-distance, skipping pinned pieces and the avatar. It bakes the run once the runner
        /// is 30 m past the end, with the view and the darkness both faded and no torch held.
        /// </summary>
        private void UpdateCryptFrames()
        {
            CryptRun c = m_crypt;
            if (c == null)
            {
                return;
            }
            // Children are collected first and reparented afterwards, because changing a parent
            // while enumerating its children would disturb the enumeration.
            m_cryptMove.Clear();
            foreach (Transform f in c.Frames)
            {
                foreach (Transform ch in f)
                {
                    if (!m_cryptPinned.Contains(ch) && (m_avatar == null || ch != m_avatar.transform))
                    {
                        m_cryptMove.Add(ch);
                    }
                }
            }
            foreach (Transform ch in m_cryptMove)
            {
                // The child's local z picks its frame. SetParent with worldPositionStays false
                // keeps the child's local position and rotation values unchanged in the new
                // parent.
                Transform f = CryptFrameAt(ch.localPosition.z);
                if (ch.parent != f)
                {
                    ch.SetParent(f, false);
                }
            }
            if (m_z > c.End + 30f && m_cryptView <= 0f && m_cryptDark <= 0f && !m_torchHeld)
            {
                BakeCrypt();
            }
        }

        /// <summary>
        /// On the way out. The stage rests where the last frame ends up, so the run goes on
        /// from what you came out of; the contents then move back onto the stage.
        /// </summary>
        private void BakeCrypt()
        {
            CryptRun c = m_crypt;
            // The last frame carries the pose left after all the turns. Moving the stage onto that
            // pose and zeroing the frame's local pose keeps the frame's children where they stood
            // in the world.
            Transform last = c.Frames[c.Frames.Count - 1];
            if (last != m_stage)
            {
                m_stage.SetPositionAndRotation(last.position, last.rotation);
                last.localPosition = Vector3.zero;
                last.localRotation = Quaternion.identity;
            }
            // The name is read before ReleaseCrypt clears m_crypt.
            string theme = c.Theme.Name;
            ReleaseCrypt();
            Plugin.Log.LogInfo($"Out of the {theme}; stage now at {m_stage.position}.");
        }

        private void ReleaseCrypt()
        {
            CryptRun c = m_crypt;
            if (c == null)
            {
                return;
            }
            // Each leg's root object and its meshes are destroyed first. The frames are emptied
            // and destroyed after that.
            foreach (CryptLeg leg in c.Legs)
            {
                if (leg.Root != null)
                {
                    Destroy(leg.Root);
                }
                DestroyLegMeshes(leg);
            }
            m_cryptMove.Clear();
            // Starts at index 1, so frame 0 is neither emptied nor destroyed here.
            for (int i = 1; i < c.Frames.Count; i++)
            {
                if (c.Frames[i] == null)
                {
                    continue;
                }
                foreach (Transform ch in c.Frames[i])
                {
                    if (!m_cryptPinned.Contains(ch))
                    {
                        m_cryptMove.Add(ch);
                    }
                }
            }
            foreach (Transform ch in m_cryptMove)
            {
                ch.SetParent(m_stage, false);   // outside the transform being destroyed
            }
            m_cryptMove.Clear();
            // Frames are destroyed only after their loose children have been moved onto the stage,
            // so those children survive.
            for (int i = 1; i < c.Frames.Count; i++)
            {
                if (c.Frames[i] != null)
                {
                    Destroy(c.Frames[i].gameObject);
                }
            }
            m_cryptPinned.Clear();
            // Once m_crypt is null, the null checks across the class stop dungeon work for this
            // run.
            m_crypt = null;
            m_rising.Clear();
            m_icicles.Clear();
            ClearDrops();
            m_lurker = null;
            m_cryptOver = 0f;
            m_cryptBonk = -1f;
            m_cryptLagPos = Vector3.zero;
            m_cryptLagYaw = 0f;
        }

        /// <summary>
        /// A fuller reset than ReleaseCrypt: it also hides the gust, returns the avatar to the
        /// stage, drops the torch and zeroes the view and the darkness. The closing CryptBackground
        /// call, with darkness now 0, restores the clear flags if they had been switched.
        /// </summary>
        private void ClearCrypt()
        {
            if (m_gust != null)
            {
                m_gust.SetActive(false);
            }
            m_gustCorner = -1;
            m_gustGone = -1f;
            if (m_avatar != null && m_avatar.transform.parent != m_stage)
            {
                m_avatar.transform.SetParent(m_stage, false);
            }
            ReleaseCrypt();
            // With the count back at 0 (an even number), ThemeFor picks the burial chamber for the
            // next forest dungeon.
            m_forestDungeons = 0;
            if (m_torchHeld)
            {
                HoldTorch(false);
            }
            m_cryptView = 0f;
            m_cryptDark = 0f;
            m_cryptFocusSet = false;
            m_avatarDrawn = false;
            CryptBackground();
        }

        /// <summary>The chest in the game's own coats, from its own vault.</summary>
        private bool SpawnChest(int lane, float z)
        {
            // Uses the theme's chest while a dungeon is running and the forest crypt chest
            // otherwise, falling back to the forest crypt chest if the theme's prefab is not
            // found. If neither exists, nothing is added and the method returns false.
            GameObject prefab = Pictures.Prefab(m_crypt != null ? m_crypt.Theme.Chest : "TreasureChest_forestcrypt")
                ?? Pictures.Prefab("TreasureChest_forestcrypt");
            if (prefab == null)
            {
                return false;
            }
            GameObject chest = Fitted(Picture(prefab), Quaternion.Euler(0f, 180f, 0f), new Vector3(1.3f, 1.1f, 1f), true, 1.6f);
            chest.transform.localPosition = new Vector3(LaneX(lane), RoadY(z), z);
            // The chest is listed as Kind.Coin, with a 0.5 m half-length and its own label.
            m_things.Add(new Thing { Go = chest, Kind = Kind.Coin, Lane = lane, Z = z, HalfLength = 0.5f, Label = "Chest" });
            return true;
        }

        /// <summary>The approach's own coins and ground, given back when a re-seed orphans them.</summary>
        private void CryptClearRows(int from)
        {
            // Walks backwards from the end down to from, so RemoveAt never shifts an entry that
            // has not been visited yet. Ground and scenery are always kept.
            for (int i = m_things.Count - 1; i >= from; i--)
            {
                Thing t = m_things[i];
                if (t.Kind != Kind.Ground && t.Kind != Kind.Scenery && InCrypt(t.Z) && CryptNoRow(t.Z))
                {
                    DestroyThing(t);
                    m_things.RemoveAt(i);
                }
            }
        }

        /// <summary>A moving thing that has fallen behind the runner with a dungeon turn between
        /// it and them.</summary>
        private bool CryptGoneBehind(Thing t)
        {
            // Speed > 0 picks out moving things. The 1 m margin behind the runner is also the far
            // end of the range searched for a corner.
            return m_crypt != null && t.Speed > 0f && t.Z < m_z - 1f && CornerBetween(t.Z, m_z - 1f);
        }

        private static string DungeonMaterial(CryptTheme theme)
        {
            // Names with alternatives are joined by '|'. A theme not listed gets an empty string.
            switch (theme.Name)
            {
                case "burial chamber":
                    return "SurtlingCore";
                case "sunken crypt":
                    return "IronScrap|Iron";
                case "frost cave":
                    return "Crystal|Obsidian";
                case "infested mine":
                    return "BlackCore|Softtissue";
                case "troll cave":
                    return "TrollHide";
                case "charred fortress":
                    return "FlametalOreNew|FlametalOre|Flametal";
                default:
                    return "";
            }
        }

        /// <summary>At the run's end: a single loot like a chest, the dungeon's own material,
        /// more of it the more stars the stretch has, announced with a flash and a banner.</summary>
        private void DungeonLoot(CryptRun c)
        {
            if (m_player == null)
            {
                return;
            }
            // One more than the segment's stars, so a zero-star stretch still counts 1.
            int stars = 1 + SegAt(c.Start).Stars;
            string prize = Rewards.GiveDungeonLoot(m_player, DungeonMaterial(c.Theme), stars,
                "SnakewaySurfer_LastLootUtc");
            // A null prize means nothing was given, so there is no sound, flash or banner.
            if (prize == null)
            {
                return;
            }
            // Successive prizes are appended to the same text, separated by commas.
            m_lootText = m_lootText.Length > 0 ? m_lootText + ", " + prize : prize;
            m_audio.Play("sfx_coins_pile_destroyed|sfx_pickup", 0.8f, 1f, false);
            m_iconPulse = 1f;
            Flash(new Color(1f, 0.85f, 0.4f), 0.35f);
            m_banner = "The " + c.Theme.Name + "'s spoils: " + prize;
            m_bannerTime = 2.5f;
            Plugin.Log.LogInfo($"Dungeon spoils: {prize}.");
        }

        // ---------------------------------------------------------------------
        //  Ways off (a dead end, a dungeon's own fork) and things in the way
        //  (a mud bank - and the wet)
        // ---------------------------------------------------------------------

        private float CryptExitFor(Segment s)
        {
            // Only the segment planned by PlanCryptExtras has an exit. Any other segment, and
            // every segment after ResetCryptExtras, gets NaN, which callers can test with
            // float.IsNaN.
            return ReferenceEquals(m_cryptSeg, s) && !float.IsNaN(m_cryptExitZ) ? m_cryptExitZ : float.NaN;
        }

        private void PlanCryptExtras(CryptRun c, Segment s)
        {
            m_junctions.Clear();
            m_digs.Clear();
            m_cryptSeg = s;
            m_cryptExitZ = c.End;
            int last = c.Legs.Count - 1;
            bool sunken = ReferenceEquals(c.Theme, s_sunkenCrypt);
            int mud = 0;
            foreach (CryptLeg leg in c.Legs)
            {
                // Each leg is trimmed inwards: 20 m at the first leg's start and 15.5 m at the
                // other legs' starts, then 20 m off the last leg's end and 19.5 m off the other
                // legs' ends.
                float a = leg.A + (leg.Index == 0 ? 20f : 15.5f);
                float b = leg.B - (leg.Index == last ? 20f : 19.5f);
                // Mud banks appear only in the sunken crypt, at most five of them, never on the
                // first leg, and only where the trimmed span exceeds 14 m. For example, a middle
                // leg from 100 to 160 trims to 115.5–140.5 (25 m), so it gets a bank at 117.5.
                // That leaves 23 m, less than the 30 m needed for the burst piles.
                if (sunken && mud < 5 && leg.Index > 0 && b - a > 14f)
                {
                    var dig = new DigWall { Z = a + 2f, Burst = Random.value < 0.65f };
                    m_digs.Add(dig);
                    mud++;
                    // A bank that bursts, with more than 30 m left in the leg, gets two piles 22 m
                    // and 24 m past it, one on each side.
                    if (dig.Burst && b - dig.Z > 30f)
                    {
                        c.Piles.Add(new CryptPile { Z = dig.Z + 22f, Side = -1 });
                        c.Piles.Add(new CryptPile { Z = dig.Z + 24f, Side = 1 });
                    }
                }
            }
            // A junction in a dogleg where both legs are long enough that a turn off it still
            // leaves real ground before the next one.
            for (int k = 0; k + 1 < c.Corners.Count && m_junctions.Count < 3; k += 2)
            {
                // Stepping k by 2 takes the corners in pairs. The turn at corner k qualifies if
                // the run-up from the previous corner (or Start) is at least 34 m, the arm to
                // corner k+1 is at least 26 m, and the stretch after it is at least 40 m. It also
                // needs no mud bank within 40 m, and then wins a 60% roll.
                float prevLen = c.Corners[k] - (k == 0 ? c.Start : c.Corners[k - 1]);
                float armLen = c.Corners[k + 1] - c.Corners[k];
                float nextLen = (k + 2 < c.Corners.Count ? c.Corners[k + 2] : c.End) - c.Corners[k + 1];
                if (prevLen >= 34f && armLen >= 26f && nextLen >= 40f
                    && !DigNear(c.Corners[k], 40f) && Random.value < 0.6f)
                {
                    m_junctions.Add(new CryptJunction { Z = c.Corners[k], Corner = k });
                }
            }
            // A straight leg that is long enough to easily be a corridor of its own gets a turnoff
            // part-way down - the classic cave fork.
            foreach (CryptLeg leg in c.Legs)
            {
                if (m_junctions.Count >= 3)
                {
                    break;
                }
                // Candidate forks sit at the leg's rounded midpoint and only on inner legs at
                // least 64 m long. The cap of three junctions covers both loops together.
                float z = Mathf.Round((leg.A + leg.B) * 0.5f);
                if (leg.Index != 0 && leg.Index != last && leg.B - leg.A >= 64f
                    && !DigNear(z, 40f) && Random.value <= 0.45f)
                {
                    m_junctions.Add(new CryptJunction { Z = z, Corner = -1 });
                }
            }
            // Marking the current z means UpdateForks reacts only to forks crossed from now on.
            m_junctionLastZ = m_z;
            Plugin.Log.LogInfo($"Dungeon extras: {m_junctions.Count} junctions, {m_digs.Count} mud banks.");
        }

        private void ResetCryptExtras()
        {
            m_junctions.Clear();
            m_digs.Clear();
            m_cryptSeg = null;
            m_cryptExitZ = float.NaN;
            m_digWielded = false;
            m_wetTime = 0f;
        }

        private bool InForkOrDig(float z)
        {
            foreach (CryptJunction j in m_junctions)
            {
                // A fork's zone reaches from 30 m plus max(16, TurnWindow) before it to 14 m
                // after. With a TurnWindow of 10, that runs from 46 m before to 14 m after.
                if (z > j.Z - Mathf.Max(16f, TurnWindow) - 30f && z < j.Z + 14f)
                {
                    return true;
                }
            }
            foreach (DigWall d in m_digs)
            {
                if (z > d.Z - 8f && z < d.Z + 6f)
                {
                    return true;
                }
            }
            return false;
        }

        private bool DigNear(float z, float within)
        {
            return m_digs.Exists(delegate(DigWall d) { return Mathf.Abs(d.Z - z) < within; });
        }

        private bool DigBetween(float a, float b)
        {
            // Only banks not yet dug through count, and both bounds are strict.
            return m_digs.Exists(delegate(DigWall d) { return d.Hits < DigHits && d.Z > a && d.Z < b; });
        }

        private CryptJunction JunctionAtCorner(int k)
        {
            // A negative k returns null without searching, because forks on a straight leg store
            // -1 as their corner.
            return k >= 0 ? m_junctions.Find(delegate(CryptJunction j) { return j.Corner == k; }) : null;
        }

        /// <summary>The along-ranges a fork's side openings cut out of a straight leg's wall.</summary>
        private List<ValueTuple<float, float>> JunctionGaps(CryptLeg leg)
        {
            var g = new List<ValueTuple<float, float>>();
            foreach (CryptJunction j in m_junctions)
            {
                // Only straight-leg forks strictly inside the leg cut a gap, and each gap is 8 m
                // wide, centred on the fork.
                if (j.Corner < 0 && j.Z > leg.A && j.Z < leg.B)
                {
                    g.Add(new ValueTuple<float, float>(j.Z - 4f, j.Z + 4f));
                }
            }
            return g;
        }

        private bool InJunctionGap(CryptLeg leg, float z, float pad)
        {
            foreach (ValueTuple<float, float> g in JunctionGaps(leg))
            {
                if (z > g.Item1 - pad && z < g.Item2 + pad)
                {
                    return true;
                }
            }
            return false;
        }

        private void WallAlongGaps(CryptLeg leg, Transform root, float x, float z0, float z1, float y)
        {
            // cur walks from z0: each stretch of wall runs up to the next gap's start, then cur
            // jumps past that gap's end. With z0 = 0, z1 = 100 and a gap at 46–54, the walls cover
            // 0–46 and 54–100.
            float cur = z0;
            foreach (ValueTuple<float, float> g in JunctionGaps(leg))
            {
                if (g.Item1 > cur && g.Item1 < z1)
                {
                    WallAlong(root, x, cur, g.Item1, y, 1);
                }
                cur = Mathf.Max(cur, g.Item2);
            }
            if (z1 > cur)
            {
                WallAlong(root, x, cur, z1, y, 1);
            }
        }

        /// <summary>A recess behind a doorway: floor, and the two sides that close it.</summary>
        private void PocketFloor(Transform root, float x0, float x1, float z0, float z1, float y)
        {
            CryptTheme th = m_crypt.Theme;
            // Tiles are about 3.7 m, with at least one per axis. An 11 m span gets three tiles of
            // about 3.67 m each.
            int nx = Mathf.Max(1, Mathf.CeilToInt((x1 - x0) / 3.7f));
            int nz = Mathf.Max(1, Mathf.CeilToInt((z1 - z0) / 3.7f));
            // Rocky themes overlap the tiles by CryptWall and give each a random quarter-turn.
            // Other themes overlap by 0.03 m with no turn.
            float sx = (x1 - x0) / nx, sz = (z1 - z0) / nz, ov = th.Rocky ? CryptWall : 0.03f;
            float placed = 0;
            for (int a = 0; a < nx; a++)
            {
                for (int b = 0; b < nz; b++)
                {
                    Quaternion r = th.Rocky ? Quaternion.Euler(0f, 90f * Random.Range(0, 4), 0f) : Quaternion.identity;
                    placed += CryptPiece(root, th.Floors, r, new Vector3(sx + ov, 0.25f, sz + ov),
                        new Vector3(x0 + sx * (a + 0.5f), y - 0.25f, z0 + sz * (b + 0.5f)), false, float.MaxValue, false) != null ? 1 : 0;
                }
            }
            // If no floor piece could be placed, a plain cube without a collider, 0.2 m thick,
            // fills the recess with its top at y.
            if (placed == 0)
            {
                GameObject cube = GameObject.CreatePrimitive(PrimitiveType.Cube);
                Destroy(cube.GetComponent<Collider>());
                cube.layer = m_layer;
                cube.transform.SetParent(root, false);
                cube.transform.localPosition = new Vector3((x0 + x1) * 0.5f, y - 0.1f, (z0 + z1) * 0.5f);
                cube.transform.localScale = new Vector3(x1 - x0, 0.2f, z1 - z0);
                cube.GetComponent<Renderer>().sharedMaterial = BorrowMaterial("stone_floor_2x2")
                    ?? m_biomes[Mathf.Min(1, m_biomes.Count - 1)].Ground;
            }
        }

        private void SidePocket(Transform root, int s, float zc, float width, float y)
        {
            // s is the side sign. The recess spans x from CryptHalf out to 19.5 on that side, with
            // end walls 0.3 m beyond each edge and the back wall 0.3 m past 19.5.
            const float inner = CryptHalf, outer = 19.5f; // the arm wall face, to the pocket's back
            float z0 = zc - width * 0.5f, z1 = zc + width * 0.5f;
            PocketFloor(root, s < 0 ? -outer : inner, s < 0 ? -inner : outer, z0, z1, y);
            float pw0 = s < 0 ? -(outer + CryptWall) : inner, pw1 = s < 0 ? -inner : outer + CryptWall;
            WallAcross(root, z0 - 0.3f, pw0, pw1, y, 1, 0f, -1);
            WallAcross(root, z1 + 0.3f, pw0, pw1, y, 1, 0f, 1);
            WallAlong(root, s * (outer + 0.3f), z0 - CryptWall, z1 + CryptWall, y, 1);
            // The door stands just inside the back wall, turned 90 degrees to face across the
            // corridor.
            DeadEndDoor(root, new Vector3(s * (outer - 0.15f), y, zc), 90f);
        }

        private void AheadPocket(Transform root, float from, float y)
        {
            const float half = 5.8f;
            // The recess runs PocketDepth metres ahead, between side walls at ±5.8 m, with a back
            // wall 0.3 m beyond its end.
            float z0 = from + PocketDepth;
            PocketFloor(root, -CryptHalf, CryptHalf, from, z0, y);
            WallAlong(root, -half, from, z0 + CryptWall, y, 1);
            WallAlong(root, half, from, z0 + CryptWall, y, 1);
            WallAcross(root, z0 + 0.3f, -half - 0.3f, half + 0.3f, y, 1, 0f, 1);
            DeadEndDoor(root, new Vector3(0f, y, z0 - 0.15f), 0f);
        }

        private void DeadEndDoor(Transform root, Vector3 at, float yaw)
        {
            // A theme with an empty door name gets no door.
            if (m_crypt.Theme.Door.Length == 0)
            {
                return;
            }
            // The door is 2.4 m wide across the direction it faces: it is laid along x at yaw 0
            // and along z otherwise.
            CryptPiece(root, m_crypt.Theme.Door, Quaternion.Euler(0f, yaw, 0f),
                new Vector3(yaw == 0f ? 2.4f : 0.4f, 2.8f, yaw == 0f ? 0.4f : 2.4f), at, true, 2f, false);
        }

        /// <summary>Builds a leg's recesses and mud banks.</summary>
        private void BuildCryptExtras(CryptLeg leg, Transform root, float y)
        {
            CryptRun c = m_crypt;
            foreach (CryptJunction j in m_junctions)
            {
                // The Built flags make each junction and bank get built only once, however often
                // this method is called.
                if (j.Built)
                {
                    continue;
                }
                // A corner junction is built on the leg whose index matches its corner. The side
                // recess goes opposite the turn's direction at the leg's end, and the ahead recess
                // goes past the corner.
                if (j.Corner >= 0 && j.Corner == leg.Index)
                {
                    j.Built = true;
                    int side = c.Dirs[j.Corner];
                    SidePocket(root, -side, leg.B, 11f, y);
                    AheadPocket(root, leg.B + CryptHalf + CryptWall, y);
                }
                else if (j.Corner < 0 && j.Z > leg.A && j.Z < leg.B)
                {
                    j.Built = true;
                    SidePocket(root, -1, j.Z, SideGap, y);
                    SidePocket(root, 1, j.Z, SideGap, y);
                }
            }
            foreach (DigWall w in m_digs)
            {
                if (w.Built || w.Z < leg.A || w.Z > leg.B)
                {
                    continue;
                }
                w.Built = true;
                // One pile per lane (0 to 2), each with a random yaw and up to 0.3 m of jitter
                // along z. Only piles that were actually placed are kept for digging to shrink.
                for (int l = 0; l < 3; l++)
                {
                    GameObject pile = CryptPiece(root, "mudpile2|mudpile",
                        Quaternion.Euler(0f, Random.Range(0f, 360f), 0f), new Vector3(3.9f, 2.8f, 2.4f),
                        new Vector3(LaneX(l), y, w.Z + Random.Range(-0.3f, 0.3f)), false, float.MaxValue, false);
                    if (pile != null)
                    {
                        w.Pieces.Add(pile);
                    }
                }
            }
        }

        /// <summary>
        /// While the runner is wet, stamina regenerates at half speed and costs 1.5 times as much.
        /// </summary>
        private float WetStaminaRegen => m_wetTime > 0f ? 0.5f : 1f;
        private float WetStaminaCost => m_wetTime > 0f ? 1.5f : 1f;

        /// <summary>Lets the wet wear off, and sends a runner who passes a straight leg's fork
        /// off the middle lane into its dead end.</summary>
        private float UpdateForks(float dt)
        {
            m_wetTime = Mathf.Max(0f, m_wetTime - dt);
            m_forkTurnFade = Mathf.Max(0f, m_forkTurnFade - dt);
            foreach (CryptJunction j in m_junctions)
            {
                // Only straight-leg forks crossed this very frame count: the last z was before the
                // fork and the current z is at or past it.
                if (j.Corner >= 0 || m_junctionLastZ >= j.Z || m_z < j.Z)
                {
                    continue;
                }
                // Only a runner off the middle lane in the Running state is turned back. The break
                // stops after one fork, because WrongWay moves m_z back.
                if (m_lane != 1 && m_state == State.Running)
                {
                    WrongWay(j);
                    break;
                }
            }
            m_junctionLastZ = m_z;
            return 1f;
        }

        /// <summary>The wrong fork is a dead end: a dark flash, a short way back, in the
        /// middle lane.</summary>
        private void WrongWay(CryptJunction j)
        {
            // The runner lands 8 m further back than max(16, TurnWindow) before the fork, which is
            // still inside the fork's zone in InForkOrDig. Setting m_junctionLastZ as well keeps
            // the same crossing from firing again straight away.
            m_z = j.Z - Mathf.Max(16f, TurnWindow) - 8f;
            m_junctionLastZ = m_z;
            m_lane = 1;
            m_cryptOver = 0f;
            m_cryptBonk = -1f;
            m_forkTurnFade = 0.6f;
            Flash(new Color(0.02f, 0.01f, 0.05f), 0.95f);
            m_audio.Play("sfx_unarmed_blocked|sfx_wood_blocked", 0.6f, 0.8f, false);
            m_audio.Play("sfx_raven_flap|sfx_dodge", 0.5f, 1f, false);
            m_hurtTime = Mathf.Max(m_hurtTime, 0.8f);
            Plugin.Log.LogInfo($"Dead end at the junction at {j.Z:0} m; back to {m_z:0} m.");
        }

        private void WetGui(float x, float y, float k)
        {
            if (m_wetTime <= 0f)
            {
                return;
            }
            // Looks up the game's "Wet" status effect by its stable hash code, only to borrow its
            // icon.
            StatusEffect se = ObjectDB.instance != null ? ObjectDB.instance.GetStatusEffect("Wet".GetStableHashCode()) : null;
            if (se != null && se.m_icon != null)
            {
                // Opacity runs from 0.6 to 1 as the wet time goes from 0 to 5 s (clamped), times
                // s_guiAlpha.
                DrawSprite(new Rect(x, y, 30f * k, 30f * k), se.m_icon,
                    (0.6f + 0.4f * Mathf.Clamp01(m_wetTime / 5f)) * s_guiAlpha);
            }
        }

        private float UpdateDig(float dt, bool canInput)
        {
            // The cooldown keeps counting down every frame, even when no bank is near.
            m_digCooldown -= dt;
            DigWall hit = null;
            foreach (DigWall d in m_digs)
            {
                // Takes the first standing bank in the list that lies no more than 2.2 m
                // ahead or less than 1 m behind; the first test is the clamp's own sum below, so a
                // runner held there still meets the bank.
                if (d.Hits < DigHits && d.Z - 2.2f <= m_z && d.Z - m_z > -1f)
                {
                    hit = d;
                    break;
                }
            }
            if (hit == null)
            {
                if (m_digWielded)
                {
                    m_digWielded = false;
                    Unwield();
                }
                return 1f;
            }
            // If Wield fails, m_digWielded stays false and wielding is tried again on the next
            // frame.
            if (!m_digWielded)
            {
                m_digWielded = Wield("PickaxeAntler|PickaxeBronze|PickaxeIron|PickaxeBlackMetal", false);
            }
            // Holds the runner 2.2 m short of the bank until it is dug through.
            m_z = Mathf.Min(m_z, hit.Z - 2.2f);
            if (canInput && (UnityEngine.Input.GetKeyDown(KeyCode.Mouse0) || UnityEngine.Input.GetKeyDown(KeyCode.Space)
                || UnityEngine.Input.GetKeyDown(KeyCode.E) || UnityEngine.Input.GetKeyDown(Plugin.ThrowKey.Value)) && m_digCooldown <= 0f)
            {
                // Swings are at least 0.35 s apart, however fast the keys are pressed.
                m_digCooldown = 0.35f;
                hit.Hits++;
                SetTrigger("swing_pickaxe");
                m_audio.Play("sfx_dig|sfx_mud_hit|sfx_rock_hit", 0.9f, Random.Range(0.9f, 1.1f), false);
                m_shake = Mathf.Max(m_shake, 0.12f);
                GameObject fx = FindFx("vfx_dig|vfx_Place_mud_road|vfx_RockHit");
                if (fx != null)
                {
                    PlayFx(fx, new Vector3(m_x, RoadY(hit.Z) + 0.6f, hit.Z - 1f), Quaternion.identity, 2f, null, 1f);
                }
                // For example, the first hit scales each pile by lerp(0.55, 0.85, 2/3) = 0.75, and
                // the second by 0.65, so the piles end at about 0.49 of their size. Piles are
                // destroyed once Hits reaches DigHits.
                float shrink = 1f - hit.Hits / 3f; // smaller with every hit, gone on the third
                foreach (GameObject pile in hit.Pieces)
                {
                    if (pile != null)
                    {
                        pile.transform.localScale *= Mathf.Lerp(0.55f, 0.85f, shrink);
                        if (hit.Hits >= DigHits)
                        {
                            Destroy(pile);
                        }
                    }
                }
                if (hit.Hits >= DigHits)
                {
                    m_audio.Play("sfx_rock_destroyed|sfx_mud_destroyed|sfx_dig", 1f, 0.85f, false);
                }
            }
            // Returns 0 while a bank still stands in front and 1 once it is dug through or when no
            // bank is near.
            return hit.Hits >= DigHits ? 1f : 0f;
        }

        private CryptTheme ThemeFor(string biome)
        {
            // Forest dungeons alternate on the parity of m_forestDungeons: an even count gives the
            // burial chamber, an odd count the troll cave. A biome with no theme gives null.
            if (biome == s_burialChamber.Biome) { return m_forestDungeons % 2 == 0 ? s_burialChamber : s_trollCave; }
            if (biome == s_sunkenCrypt.Biome) { return s_sunkenCrypt; }
            if (biome == s_frostCave.Biome) { return s_frostCave; }
            if (biome == s_infestedMine.Biome) { return s_infestedMine; }
            if (biome == s_charredFortress.Biome) { return s_charredFortress; }
            return null;
        }

        // ---------------------------------------------------------------------
        //  The ceiling, and the doors, sitting in the recesses the walls cut for them
        // ---------------------------------------------------------------------

        private float WallH => (m_crypt != null ? m_crypt.Theme.WallHeight : 2.4f) * 1.6f;

        // ---------------------------------------------------------------------
        //  The game's own dungeon rooms
        // ---------------------------------------------------------------------

        /// <summary>
        /// Loads the game's dungeon rooms of a theme, once, and keeps every part in them that
        /// draws something by its plain name, so the corridors can be built from them.
        /// </summary>
        private void LoadRooms(Room.Theme theme)
        {
            if (m_roomsLoaded.ContainsKey(theme))
            {
                return;
            }
            // The theme is marked as loaded before the attempt, so a failed load is not retried
            // until ReleaseRooms clears the mark.
            m_roomsLoaded[theme] = true;
            int loaded = 0;
            var names = new System.Text.StringBuilder();
            var seen = new HashSet<string>();
            try
            {
                foreach (DungeonDB.RoomData d in DungeonDB.GetRooms())
                {
                    // Room themes are bit flags, so a room matches when it shares any bit with the
                    // requested theme.
                    if (d == null || (d.m_theme & theme) == (Room.Theme)0 || !d.m_prefab.IsValid)
                    {
                        continue;
                    }
                    d.m_prefab.Load();
                    // Every loaded room is held so that ReleaseRooms can release it later.
                    m_heldRooms.Add(d);
                    GameObject asset = d.m_prefab.Asset;
                    if (asset == null)
                    {
                        continue;
                    }
                    ++loaded;
                    foreach (Transform t in asset.GetComponentsInChildren<Transform>(true))
                    {
                        string plain = BaseName(t.name);
                        // The first part seen under a name wins. Parts with no renderer on them or
                        // beneath them, and room roots, are skipped.
                        if (m_kit.ContainsKey(plain) || t.GetComponentInChildren<Renderer>(true) == null || t.GetComponent<Room>() != null)
                        {
                            continue;
                        }
                        m_kit[plain] = t.gameObject;
                        // The log lists at most 80 distinct part names.
                        if (seen.Add(plain) && seen.Count <= 80)
                        {
                            names.Append(plain).Append(", ");
                        }
                    }
                }
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning($"Couldn't load the {theme} rooms: {e.Message}");
            }
            Plugin.Log.LogInfo($"{theme} rooms: {loaded} loaded; their parts: {names}");
        }

        private static string BaseName(string name)
        {
            // Strips the " (n)" suffix that duplicated Unity objects get, so "Pillar (3)" becomes
            // "Pillar". A name that starts with " (" or does not end in ")" is returned unchanged.
            int i = name.IndexOf(" (", StringComparison.Ordinal);
            return i > 0 && name.EndsWith(")") ? name.Substring(0, i) : name;
        }

        private void ReleaseRooms()
        {
            foreach (DungeonDB.RoomData d in m_heldRooms)
            {
                try { if (d.m_prefab.IsValid) d.m_prefab.Release(); }
                catch (Exception) { /* nothing to undo */ }
            }
            m_heldRooms.Clear();
            // Clearing the loaded marks and the kit lets LoadRooms load every theme again from
            // scratch.
            m_roomsLoaded.Clear();
            m_kit.Clear();
        }

        /// <summary>A dungeon part: the game's prefab by name, else any loaded room part.</summary>
        private GameObject CryptTemplate(string name)
        {
            // The game's prefab comes first. A kit entry is used only if its object has not been
            // destroyed, by Unity's null check.
            return Pictures.Prefab(name) ?? (m_kit.TryGetValue(name, out GameObject g) && g != null ? g : null);
        }
    }
}
