using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using Object = UnityEngine.Object;

namespace SnakewaySurfer
{
    // ====================================================================
    //  THE GAME
    // ====================================================================

    internal sealed partial class SurfGame : MonoBehaviour
    {
        private void AimGui(float k, float w, float h)
        {
            if (m_aimDone >= 0f) return;
            // m_aim is in viewport terms with y up, while GUI y grows downward.
            float cx = m_aim.x * w, cy = (1f - m_aim.y) * h;
            Hud hud = Hud.instance;
            Image cross = hud != null && hud.m_crosshair != null ? hud.m_crosshair.GetComponent<Image>() : null;
            Sprite sprite = cross != null ? cross.sprite : null;
            if (sprite != null)
            {
                // Valheim's own crosshair, at its natural size: the aim is where it is.
                float px = HudSize(cross, 32f) * k;
                DrawSprite(new Rect(cx - px * 0.5f, cy - px * 0.5f, px, px), sprite, new Color(1, 1, 1, 0.9f));
            }
            else Shadowed(new Rect(cx - 60 * k, cy - 60 * k, 120 * k, 120 * k), "+", m_big);
            // The bow's draw ring closes in and turns gold at full draw.
            if (m_drawing && hud != null && hud.m_crosshairBow != null && hud.m_crosshairBow.sprite != null)
            {
                // The ring shrinks to 15% of its size and fades from transparent white to yellow
                // as m_draw goes from 0 to 1.
                float px = HudSize(hud.m_crosshairBow, 128f) * k * Mathf.Lerp(1f, 0.15f, m_draw);
                DrawSprite(new Rect(cx - px * 0.5f, cy - px * 0.5f, px, px), hud.m_crosshairBow.sprite, Color.Lerp(new Color(1, 1, 1, 0f), Color.yellow, m_draw));
            }
            // The arrows left
            Sprite arrow = ItemIcon(ModerArrow);
            if ((object)arrow != null)
            {
                float px = 30 * k;
                // The arrows form a row centred under the crosshair: three at 30 px start 45 px
                // left of centre.
                for (int i = 0; i < m_arrowsLeft; i++) DrawSprite(new Rect(cx - m_arrowsLeft * px * 0.5f + i * px, cy + 44 * k, px, px), arrow, Color.white);
            }
            // How long the aim has left
            Bar(new Rect(cx - 50 * k, cy + 80 * k, 100 * k, 6 * k), Mathf.Clamp01(m_aimTime / AimSeconds), new Color(1f, 0.85f, 0.3f));
            if (!Plugin.PopupText.Value) return;
            Shadowed(new Rect(w * 0.1f, h * 0.12f, w * 0.8f, 100 * k), "Mouse to aim, hold to draw, let go to loose  (" + Mathf.Max(0f, m_aimTime).ToString("0.0") + " s)", m_mid);
        }

        private static float HudSize(Image image, float fallback)
        {
            float measured = image.rectTransform != null ? image.rectTransform.rect.width : 0f;
            // A width of 4 or less, or 600 or more, is taken as unusable and the fallback size is
            // used.
            return measured > 4f && measured < 600f ? measured : fallback;
        }

        // A lane switch is refused while a divider wall stands between the two lanes; the refusal
        // knocks and shakes.
        private bool CanSwitch(int from, int to)
        {
            // Divider n stands between lanes n and n+1, so the lower of the two lanes names it.
            int low = Mathf.Min(from, to);
            // Backwards, so dividers more than 30 m behind can be removed while scanning.
            for (int i = m_dividers.Count - 1; i >= 0; i--)
            {
                var (start, stop, path) = m_dividers[i];
                if (stop < m_z - 30f) { m_dividers.RemoveAt(i); continue; }
                // A switch is refused from 0.4 m before a divider starts to 0.2 m after it ends.
                if (path == low && m_z >= start - 0.4f && m_z <= stop + 0.2f)
                {
                    m_audio.Play("sfx_wood_hit", 0.5f, 1.3f); m_shake = Mathf.Max(m_shake, 0.08f);
                    return false;
                }
            }
            return true;
        }

        private void SpawnBranches(BossDef def, BiomeRuntime b, int sections)
        {
            // The section is at least 30 m long, or 3.2 s of travel at the current speed. Sections
            // are 12 m apart.
            float depth = Mathf.Max(30f, m_speed * 3.2f);
            float start = AheadZ(2.2f);
            float end = 0f;
            for (int s = 0; s < sections; s++)
            {
                int group = ++m_branchGroup;
                float z0 = start + s * (depth + 12f), z1 = z0 + depth;
                // This is the distance from start to the far end of the latest section; after the
                // loop, of the last one.
                end = z1 - start;
                // two dividers split the road into three lanes
                foreach (int path in new[] { 0, 1 })
                {
                    m_dividers.Add((z0, z1, path));
                    // Path 0 sits at x −1.3 and path 1 at x +1.3.
                    float x = (path - 0.5f) * LaneWidth;
                    // a strip of the biome's ground under the divider
                    GroundStrip(b, x, z0 - 0.5f, z1 + 0.5f, 0.8f);
                    bool drew = false;
                    // the boss's vines make up the divider, with logs where there are none
                    for (float z = z0; z < z1; z += 1.6f)
                    {
                        Quaternion rotation = Quaternion.Euler(UnityEngine.Random.Range(-22f, 22f), UnityEngine.Random.Range(0f, 360f), UnityEngine.Random.Range(-22f, 22f));
                        drew |= VinePiece(def, new Vector3(x + UnityEngine.Random.Range(-0.2f, 0.2f), 0f, z + UnityEngine.Random.Range(-0.5f, 0.5f)), UnityEngine.Random.Range(1.2f, 2.3f), rotation) != null;
                    }
                    // Logs stand in only when no vine could be drawn for this divider. They come
                    // in 6 m pieces, each 0.3 m longer than its span so they overlap.
                    if (!drew)
                        for (float z = z0; z < z1 - 0.1f; z += 6f)
                        {
                            float length = Mathf.Min(6f, z1 - z);
                            RootPiece(b, def, new Vector3(x, 0f, z + length * 0.5f), new Vector3(0.45f, 1.3f, length + 0.3f), Quaternion.Euler(90f, 0f, 0f));
                        }
                }
                // one or two lanes stay open, the rest are walled off at the end of the section
                List<int> blocked = new List<int> { 0, 1, 2 };
                // The picked lanes stay open; one always remains, so open[0] below always
                // exists.
                int wanted = UnityEngine.Random.value < 0.5f ? 1 : 2;
                List<int> open = new List<int>();
                for (int i = 0; i < wanted; i++) { int pick = blocked[UnityEngine.Random.Range(0, blocked.Count)]; blocked.Remove(pick); open.Add(pick); }
                foreach (int lane in blocked)
                {
                    float z = z1 - 1.5f;
                    // a wall of vines across the lane, or a log where there are none
                    GameObject blockage = new GameObject("VineWall");
                    blockage.layer = m_layer; blockage.transform.SetParent(m_stage, false);
                    blockage.transform.localPosition = new Vector3(LaneX(lane), RoadY(z), z); // ride the ground
                    int pieces = 0;
                    for (int i = 0; i < 4; i++)
                    {
                        // The four vines sit 0.35 and 1.05 m either side of the lane centre and
                        // lean outward.
                        GameObject tentacle = VinePiece(def, new Vector3(LaneX(lane) + (i - 1.5f) * LaneWidth * 0.27f, 0f, z + UnityEngine.Random.Range(-0.3f, 0.3f)), UnityEngine.Random.Range(2.3f, 3.0f), Quaternion.Euler(UnityEngine.Random.Range(-12f, 12f), UnityEngine.Random.Range(0f, 360f), (i - 1.5f) * -9f), false);
                        if (tentacle == null) continue;
                        tentacle.transform.SetParent(blockage.transform, true); pieces++;
                    }
                    if (pieces == 0) { Object.Destroy(blockage); blockage = RootPiece(b, def, new Vector3(LaneX(lane), 0f, z), new Vector3(2.34f, 2.6f, 1f), Quaternion.Euler(0f, 0f, 90f), false); }
                    m_things.Add(new Thing { Go = blockage, Kind = Kind.Block, Lane = lane, Z = z, HalfLength = 0.6f, Group = group, Label = def.Name, CrashText = def.Name + "'s roots closed that path! (Look ahead, or slide under a torch to burn them.)", Wall = true });
                    // A 60% chance of a torch root in the walled lane, 35% of the way into the
                    // section. Sliding under it burns this wall.
                    if (UnityEngine.Random.value < 0.6f) SpawnTorchRoot(b, lane, z0 + depth * 0.35f, group, def);
                }
                if (s == sections - 1)
                {
                    // The boss's hit item waits on the last section, up an open lane.
                    GameObject hitItem = ItemTemplate(def.HitItem);
                    if ((object)hitItem != null) SpawnPickup(hitItem, open[0], z0 + depth * 0.6f, Kind.BossHit);
                }
            }
            m_banner = "The roots split the path! Pick a branch."; m_bannerTime = 2f;
            // The boss holds off until the branches are passed.
            float reach = (end + (start - m_z)) / Mathf.Max(1f, m_speed);
            // The timers are only raised, never shortened: the attack waits 0.6 s and the hit 3 s
            // past the branches.
            m_bossAttackTimer = Mathf.Max(m_bossAttackTimer, reach + 0.6f);
            m_bossHitTimer = Mathf.Max(m_bossHitTimer, reach + 3f);
        }

        // A log from the biome fitted to the given size, or a tinted cube where the biome has none.
        private GameObject RootPiece(BiomeRuntime b, BossDef def, Vector3 at, Vector3 size, Quaternion rotation, bool scenery = true)
        {
            GameObject go;
            if (b.Logs.Count > 0) go = Fitted(Picture(b.Logs[UnityEngine.Random.Range(0, b.Logs.Count)]), rotation, size, false, float.MaxValue);
            else
            {
                go = GameObject.CreatePrimitive(PrimitiveType.Cube);
                Object.Destroy(go.GetComponent<Collider>());
                go.layer = m_layer; go.transform.SetParent(m_stage, false);
                go.transform.localScale = size;
                go.GetComponent<Renderer>().sharedMaterial = TintMaterial(def.Tint);
                // A cube's pivot is its centre, so it is lifted by half its height to rest on the
                // ground.
                at.y += size.y * 0.5f;
            }
            go.transform.localPosition = new Vector3(at.x, RoadY(at.z) + at.y, at.z); // ride the ground
            // With scenery false, the caller registers the object itself, for example as a wall.
            if (scenery) m_things.Add(new Thing { Go = go, Kind = Kind.Scenery, Z = at.z, HalfLength = size.z * 0.5f });
            return go;
        }

        // A high root across a lane with a torch under it: sliding under it grabs the torch.
        private void SpawnTorchRoot(BiomeRuntime b, int lane, float z, int group, BossDef def)
        {
            GameObject root = new GameObject("TorchVine");
            root.layer = m_layer; root.transform.SetParent(m_stage, false);
            // The root hangs 1.3 m above the road; the torch is placed 1.3 m below it, on the
            // road.
            root.transform.localPosition = new Vector3(LaneX(lane), RoadY(z) + 1.3f, z);
            bool drew = false;
            foreach (float side in new[] { -1f, 1f })
            {
                GameObject part = VinePiece(def, new Vector3(LaneX(lane) + side * LaneWidth * 0.5f, 0f, z + side * 0.15f), 2.3f, Quaternion.Euler(0f, UnityEngine.Random.Range(0f, 360f), side * 58f), false);
                if (part != null) { part.transform.SetParent(root.transform, true); drew = true; }
            }
            if (!drew) RootPiece(b, def, new Vector3(LaneX(lane), 1.3f, z), new Vector3(2.6f, 0.6f, 0.6f), Quaternion.Euler(0f, 0f, 90f), false).transform.SetParent(root.transform, true);
            // the torch itself, standing on the road under the root
            GameObject torchPrefab = Pictures.Prefab("piece_groundtorch_wood");
            if (torchPrefab != null)
            {
                GameObject torch = Object.Instantiate(Picture(torchPrefab), root.transform, true);
                torch.transform.position = root.transform.position - m_stage.up * 1.3f;
                torch.transform.rotation = m_stage.rotation;
                LightUp(torch);
            }
            // and its glow, seen only by the game's camera
            Light glow = new GameObject("TorchGlow").AddComponent<Light>();
            glow.gameObject.layer = m_layer;
            glow.transform.SetParent(root.transform, false);
            glow.transform.position = root.transform.position + new Vector3(0f, -0.6f, 0f);
            glow.type = LightType.Point;
            glow.range = 5f;
            glow.intensity = 1.8f;
            glow.color = new Color(1f, 0.6f, 0.25f);
            // Only objects on the game's own layer are lit.
            glow.cullingMask = 1 << m_layer;
            m_things.Add(new Thing { Go = root, Kind = Kind.High, Lane = lane, Z = z, HalfLength = 0.35f, Torch = true, Group = group, Label = def.Name, CrashText = "You ran into " + def.Name + "'s root! (Slide under it to grab the torch.)" });
        }

        // Grabbing a torch burns away the walls of its own lane and group.
        private void BurnBranch(Thing torch)
        {
            // inside the maze, one torch burns the whole maze ahead
            if (m_mazeEnd > m_z && m_z >= m_mazeStart - 6f) { BurnMaze(); return; }
            bool cleared = false;
            for (int i = m_things.Count - 1; i >= 0; i--)
            {
                Thing t = m_things[i];
                // Only walls of this torch's own lane and branch group burn.
                if (t.Kind != Kind.Block || t.Group != torch.Group || t.Lane != torch.Lane) continue;
                GameObject flame = FindFx("vfx_FireAddFuel|vfx_fireball_hit|fx_fireball_staff_explosion|piece_groundtorch_wood");
                if (flame != null)
                {
                    GameObject burn = Object.Instantiate(Picture(flame), m_stage, false);
                    burn.transform.localPosition = t.Go.transform.localPosition;
                    LightUp(burn);
                    m_things.Add(new Thing { Go = burn, Kind = Kind.Scenery, Z = t.Z, HalfLength = 1f, Life = 4f });
                }
                DestroyThing(t); m_things.RemoveAt(i);
                cleared = true;
            }
            m_audio.Play("sfx_pickup|sfx_pickable_pick|sfx_gui_button", 1f, 0.6f);
            m_banner = cleared ? "You grab the torch: the roots ahead burn away!" : "You grab a torch."; m_bannerTime = 1.6f;
        }

        private GameObject VinePiece(BossDef def, Vector3 at, float height, Quaternion rotation, bool scenery = true)
        {
            // The boss's own vine, scaled to the given height.
            GameObject vine = def.Vines.Length > 0 ? Pictures.Prefab(def.Vines) : null;
            // This returns null when the boss has no vines or none is found; callers then fall
            // back to logs.
            if (vine == null) return null;
            CreatureInfo info = CreatureInfo.Of(vine);
            // The vine is scaled to reach the given height, clamped to 0.15–3 times its own size.
            // A 4.6 m vine asked for 2.3 m gets 0.5. Without a usable height, 2.6 m is assumed.
            float factor = info.Height > 0.3f ? Mathf.Clamp(height / info.Height, 0.15f, 3f) : height / 2.6f;
            GameObject go = Creature(vine, rotation, factor);
            // standing on the ground, not floating above it
            go.transform.localPosition = new Vector3(at.x, RoadY(at.z) + at.y - 0.15f, at.z);
            if (scenery) m_things.Add(new Thing { Go = go, Kind = Kind.Scenery, Z = at.z, HalfLength = 1f });
            return go;
        }

        // A strip of the biome's ground laid on the road, following its slope.
        private void GroundStrip(BiomeRuntime b, float x, float z0, float z1, float width)
        {
            for (float z = z0; z < z1; z += 4f)
            {
                // the pieces overlap a little so no seam shows
                float length = Mathf.Min(4.2f, z1 - z + 0.2f);
                GameObject quad = GameObject.CreatePrimitive(PrimitiveType.Quad);
                Object.Destroy(quad.GetComponent<Collider>());
                quad.name = "PathDivide"; quad.layer = m_layer;
                quad.transform.SetParent(m_stage, false);
                float mid = z + length * 0.5f;
                // The slope comes from the road height 1 m either side of the piece's middle.
                float slope = Mathf.Atan2(RoadY(mid + 1f) - RoadY(mid - 1f), 2f) * Mathf.Rad2Deg;
                // It is raised 0.05 m so it does not flicker against the road surface.
                quad.transform.localPosition = new Vector3(x, RoadY(mid) + 0.05f, mid);
                // A quad faces sideways by default; 90° about x lays it flat, and the slope tilts
                // it along the road.
                quad.transform.localRotation = Quaternion.Euler(90f - slope, 0f, 0f);
                quad.transform.localScale = new Vector3(width, length, 1f);
                Renderer rend = quad.GetComponent<Renderer>();
                rend.sharedMaterial = b.Ground; // biome's ground
                rend.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                m_things.Add(new Thing { Go = quad, Kind = Kind.Scenery, Z = mid, HalfLength = length * 0.5f });
            }
        }

        private static float SubX(int path)
        {
            // Six paths 2.6 m apart, centred on the road: path 0 at −6.5 m, path 5 at +6.5 m.
            return (path - 2.5f) * PathWidth;
        }

        // ====================================================================
        //  THE MAZE
        // ---------------------------------------------------------------------
        //  Six narrow paths instead of three lanes, split by walls of logs and vines.
        //  Dead ends are walled off, a torch burns the whole maze, and the boss grows
        //  vines across the player's path.
        // ====================================================================

        private bool InMaze => m_subLane >= 0;

        private void ResetMaze()
        {
            m_burning.Clear(); m_mazeVines.Clear();
            m_mazeVineTimer = 1.5f;
            m_mazeWalls.Clear(); m_mazeStart = m_mazeEnd = 0f; m_subLane = -1;
        }

        private void UpdateMaze()
        {
            // The maze counts as entered 6 m before its first cell. This window matches the one
            // BurnBranch uses to burn the whole maze.
            bool inMaze = m_mazeEnd > m_mazeStart && m_z >= m_mazeStart - 6f && m_z <= m_mazeEnd;
            if (inMaze && m_subLane < 0)
                m_subLane = m_lane <= 0 ? 1 : m_lane >= 2 ? 4 : m_x < 0f ? 2 : 3;
            else if (!inMaze && m_subLane >= 0)
            {
                // Paths 0–1, 2–3 and 4–5 map back to lanes 0, 1 and 2.
                m_lane = Mathf.Clamp(m_subLane / 2, 0, 2); // out the way the player ended
                m_subLane = -1;
            }
            // Maze state is kept until the player is 30 m past the end. Burning pieces and walls
            // behind are still handled until then.
            if (!inMaze && m_mazeEnd > 0f && m_z > m_mazeEnd + 30f) ResetMaze();
            if (m_subLane >= 0) m_lane = Mathf.Clamp(m_subLane / 2, 0, 2);
            UpdateMazeVines(Time.deltaTime);
            UpdateBurning(Time.deltaTime);
            UpdateMazeGuide();
        }

        // BURN THE MAZE: every wall piece from here to the maze's end catches, each after a delay
        // that grows with its distance, and crumbles when its time runs out (UpdateBurning).
        private void BurnMaze()
        {
            float from = m_z;
            foreach (Thing piece in m_things)
            {
                if (piece.Go == null || piece.Z < from - 1f || piece.Z > m_mazeEnd + 1.5f) continue;
                // pickups and the ground stand where they are
                if (piece.Kind == Kind.BossHit || piece.Kind == Kind.Item || piece.Kind == Kind.Coin || piece.Kind == Kind.Ground) continue;
                // scenery burns only when it is a root or vine; obstacles always do
                bool wall = piece.Kind == Kind.Scenery ? piece.Go.name.Contains("Root") || piece.Go.name.Contains("Vine") || piece.Go.name.Contains("TentaRoot") || piece.Go.name.Contains("_Fit")
                    : piece.Kind == Kind.Block || piece.Kind == Kind.High || piece.Kind == Kind.Low;
                // Anything more than 8.3 m from the road's centre is left standing.
                if (!wall || Mathf.Abs(piece.Go.transform.localPosition.x) > 8.3f) continue; // off the road
                piece.Collidable = false;
                // The delay is the distance ahead divided by 26, plus up to 0.12 s of jitter, so a
                // piece 52 m ahead catches after about 2 s. The piece stops colliding at once,
                // while it still stands.
                m_burning.Add((piece, (piece.Z - from) / 26f + UnityEngine.Random.Range(0f, 0.12f)));
            }
            // vines still growing never strike, and no new one grows
            foreach (var (barrier, _, _) in m_mazeVines) barrier.Collidable = false;
            // A timer of 99 keeps new vines from growing until UpdateMazeVines resets it to 1.5
            // outside the maze.
            m_mazeVines.Clear(); m_mazeVineTimer = 99f;
            // and the maze walls stop here
            for (int i = 0; i < m_mazeWalls.Count; i++)
            {
                var (start, stop, path) = m_mazeWalls[i];
                m_mazeWalls[i] = (start, Mathf.Min(stop, from), path);
            }
            m_audio.Play("sfx_fireball_hit|sfx_FireAddFuel|fx_fireball_staff_explosion|sfx_torch_ignite", 1f, 0.8f);
            m_audio.Play("sfx_bonfire_ignite|sfx_fireplace_ignite|sfx_torch_ignite", 0.9f, 1.0f);
            Flash(new Color(1f, 0.55f, 0.15f), 0.45f);
            m_shake = Mathf.Max(m_shake, 0.2f);
            Plugin.Log.LogInfo(string.Format("The torch burns the maze: {0} pieces from {1:0} to {2:0} m.", m_burning.Count, from, m_mazeEnd));
        }

        // Each burning piece waits out its delay, then goes up in a flame and is removed.
        private void UpdateBurning(float dt)
        {
            // The effect is looked up only when something is burning.
            GameObject flame = m_burning.Count > 0 ? FindFx("vfx_FireAddFuel|vfx_fireball_hit|fx_fireball_staff_explosion") : null;
            int sparks = 0;
            for (int i = m_burning.Count - 1; i >= 0; i--)
            {
                var (t, left) = m_burning[i];
                left -= dt;
                if (t.Go == null) { m_burning.RemoveAt(i); continue; }
                // Time is counted down every frame; a piece burns once its delay reaches zero.
                if (left > 0f) { m_burning[i] = (t, left); continue; }
                if (flame != null)
                {
                    GameObject burn = Object.Instantiate(Picture(flame), m_stage, false);
                    burn.transform.localPosition = t.Go.transform.localPosition + Vector3.up * 0.5f;
                    LightUp(burn);
                    m_things.Add(new Thing { Go = burn, Kind = Kind.Scenery, Z = t.Z, HalfLength = 1f, Life = 2.5f });
                }
                // At most two crackle attempts per frame, each with a 35% chance, so a large burn
                // does not stack sounds.
                if (sparks++ < 2 && UnityEngine.Random.value < 0.35f) m_audio.Play("sfx_fire_crackle|sfx_FireAddFuel|sfx_torch_ignite", 0.45f, UnityEngine.Random.Range(0.8f, 1.2f));
                // The index is looked up again because m_things changes order as things are added
                // and removed. The thing may also already be gone from it.
                int index = m_things.IndexOf(t);
                DestroyThing(t);
                if (index >= 0) m_things.RemoveAt(index);
                m_burning.RemoveAt(i);
            }
        }

        // In the maze, the boss grows a vine across the player's own path ahead: it shows as a marker
        // first and becomes solid when its time runs out.
        private void UpdateMazeVines(float dt)
        {
            for (int i = m_mazeVines.Count - 1; i >= 0; i--)
            {
                var (barrier, countdown, hidden) = m_mazeVines[i];
                if (barrier.Go == null) { m_mazeVines.RemoveAt(i); continue; }
                float left = countdown - dt;
                if (left <= 0f)
                {
                    // When the countdown ends, the marker wall becomes solid and the hidden vine
                    // appears.
                    barrier.Collidable = true;
                    if (hidden != null) hidden.SetActive(true); // the vine surfaces with the wall
                    if (m_boss != null) m_audio.Play(m_boss.StrikeSfx.Length > 0 ? m_boss.StrikeSfx : "sfx_wood_hit", 0.8f, 0.9f);
                    m_shake = Mathf.Max(m_shake, 0.12f);
                    m_mazeVines.RemoveAt(i);
                }
                else m_mazeVines[i] = (barrier, left, hidden);
            }
            // Outside the maze, with no boss, or when not running, the timer is held at 1.5, so
            // the first vine grows 1.5 s after entering.
            if (m_subLane < 0 || m_boss == null || m_state != State.Running) { m_mazeVineTimer = 1.5f; return; }
            m_mazeVineTimer -= dt;
            // The vine grows 1.3 s of travel plus 5 m ahead of the player.
            float harmAt = m_z + m_speed * 1.3f + 5f;
            if (m_mazeVineTimer > 0f || harmAt > m_mazeEnd - 3f) return; // none once the maze's end is close
            int stars = m_bossSeg?.Stars ?? 0;
            // sooner the more stars the boss has
            m_mazeVineTimer = UnityEngine.Random.Range(2.4f, 3.4f) / (1f + 0.15f * stars);
            BossDef boss = m_boss;
            GameObject wall = new GameObject("MazeVine");
            wall.layer = m_layer;
            wall.transform.SetParent(m_stage, false);
            wall.transform.localPosition = new Vector3(SubX(m_subLane), RoadY(harmAt), harmAt);
            GameObject marker = MakeMarker(1, harmAt, 1.8f, m_markerMaterial);
            marker.transform.SetParent(wall.transform, true);
            // This keeps the marker's height above the road but centres it on the wall's position.
            marker.transform.localPosition = new Vector3(0f, marker.transform.localPosition.y, 0f);
            marker.transform.localScale = new Vector3(2.34f, 1.8f, 1f);
            // the vine itself stays hidden until it strikes
            GameObject vine = VinePiece(boss, new Vector3(0f, 0f, harmAt), 2.4f, Quaternion.Euler(0f, UnityEngine.Random.Range(0f, 360f), 0f), false);
            if (vine != null)
            {
                vine.transform.SetParent(wall.transform, false);
                vine.transform.localPosition = Vector3.down * 0.15f;
                vine.SetActive(false);
            }
            Thing thing = new Thing { Go = wall, Kind = Kind.Block, Z = harmAt, HalfLength = 0.6f, Label = boss.Name, CrashText = boss.Name + "'s vine caught you in his maze! (Roll through, or step aside where you can.)", Collidable = false };
            OnPath(thing, m_subLane);
            m_things.Add(thing);
            // The countdown is the time to reach the vine minus 0.25 s, so it turns solid just
            // before the player gets there. At speed 10 it sits 18 m ahead and turns solid after
            // 1.55 s.
            m_mazeVines.Add((thing, (harmAt - m_z) / Mathf.Max(1f, m_speed) - 0.25f, vine));
        }

        // A path switch is refused while a maze wall stands between the two paths.
        private bool CanSwitchPath(int from, int to)
        {
            int low = Mathf.Min(from, to);
            foreach (var (start, stop, path) in m_mazeWalls)
            {
                if (path == low && m_z >= start - 0.4f && m_z <= stop + 0.2f)
                {
                    m_audio.Play("sfx_wood_hit", 0.5f, 1.3f); m_shake = Mathf.Max(m_shake, 0.08f);
                    return false;
                }
            }
            return true;
        }

        private void SpawnMaze(BossDef def, BiomeRuntime b, int cells)
        {
            float cell = Mathf.Max(16f, m_speed * 1.35f);
            float start = AheadZ(2.4f);
            m_mazeWalls.Clear();
            m_mazeStart = start;
            m_mazeEnd = start + cells * cell;
            for (int c = 0; c < cells; c++)
            {
                int group = ++m_branchGroup;
                float z0 = start + c * cell, z1 = z0 + cell;
                bool last = c == cells - 1;
                // a wall between path p and p + 1; the first cell always splits the paths in pairs
                bool[] walls = new bool[5];
                for (int p = 0; p < walls.Length; p++)
                    walls[p] = c == 0 ? p % 2 == 1 : UnityEngine.Random.value < (p % 2 == 1 ? 0.7f : 0.4f);
                // the paths joined with no wall between them
                List<List<int>> rooms = new List<List<int>> { new List<int> { 0 } };
                // Consecutive paths with no wall between them form one room; each wall starts a
                // new room. For example, walls only at gaps 1 and 3 give rooms {0,1}, {2,3},
                // {4,5}.
                for (int p = 1; p < MazePaths; p++)
                {
                    if (walls[p - 1]) rooms.Add(new List<int>());
                    rooms[rooms.Count - 1].Add(p);
                }
                // dead ends, always leaving at least one path of each room open
                HashSet<int> deadEnds = new HashSet<int>();
                // The last cell gets no dead ends, so the hit item can go on any of the six paths.
                if (!last)
                    foreach (List<int> room in rooms)
                    {
                        if (room.Count < 2) continue;
                        // Random.Range with ints never returns its upper bound, so both branches
                        // leave at least one path of every room open.
                        int count = UnityEngine.Random.value < 0.6f ? room.Count - 1 : UnityEngine.Random.Range(0, room.Count);
                        List<int> open = new List<int>(room);
                        for (int i = 0; i < count; i++) { int pick = open[UnityEngine.Random.Range(0, open.Count)]; open.Remove(pick); deadEnds.Add(pick); }
                    }
                for (int p = 0; p < walls.Length; p++)
                {
                    if (!walls[p]) continue;
                    m_mazeWalls.Add((z0, z1, p));
                    // The wall between path p and p + 1 sits halfway between them: p = 0 gives
                    // −5.2 m.
                    MazeWall(def, b, (p + 1 - 3f) * PathWidth, z0, z1);
                }
                foreach (int path in deadEnds)
                {
                    MazeDeadEnd(def, b, path, z1 - 1.2f, group);
                    if (UnityEngine.Random.value < 0.4f)
                    {
                        SpawnTorchRoot(b, 0, z0 + cell * 0.35f, group, def);
                        // Spawned in lane 0 and then moved: this relies on SpawnTorchRoot adding
                        // its Thing last, so the last entry of m_things is the torch root just
                        // made.
                        OnPath(m_things[m_things.Count - 1], path);
                    }
                }
                if (last)
                {
                    // the boss's hit item waits on a random path of the last cell
                    GameObject hitItem = ItemTemplate(def.HitItem);
                    if ((object)hitItem != null)
                    {
                        Thing pickup = SpawnPickup(hitItem, 0, z0 + cell * 0.5f, Kind.BossHit);
                        OnPath(pickup, UnityEngine.Random.Range(0, MazePaths));
                    }
                }
            }
            // The boss holds off until the maze is passed.
            float reach = (m_mazeEnd - m_z) / Mathf.Max(1f, m_speed * Plugin.BlockSpeed.Value);
            m_bossAttackTimer = Mathf.Max(m_bossAttackTimer, reach + 0.6f);
            m_bossHitTimer = Mathf.Max(m_bossHitTimer, reach + 3f);
            m_audio.Play(def.StrikeSfx.Length > 0 ? def.StrikeSfx : "sfx_wood_hit", 0.8f, 0.8f);
            m_shake = Mathf.Max(m_shake, 0.25f);
        }

        // Puts a thing on one of the maze's six paths.
        private void OnPath(Thing t, int path)
        {
            t.FreeX = true;
            t.X = SubX(path);
            t.TargetX = t.X;
            // Lanes 10–15 mark maze paths apart from the ordinary lanes 0–2.
            t.Lane = 10 + path;
            if (t.Go != null)
            {
                Vector3 p = t.Go.transform.localPosition;
                t.Go.transform.localPosition = new Vector3(t.X, p.y, p.z);
            }
        }

        // A maze wall: a ground strip, a line of logs and thinned vines along it.
        private void MazeWall(BossDef def, BiomeRuntime b, float x, float zs, float ze)
        {
            GroundStrip(b, x, zs - 0.3f, ze + 0.3f, 0.45f);
            for (float z = zs; z < ze - 0.1f; z += 6f)
            {
                float length = Mathf.Min(6f, ze - z);
                RootPiece(b, def, new Vector3(x, 0f, z + length * 0.5f), new Vector3(0.35f, 0.9f, length + 0.3f), Quaternion.Euler(90f, 0f, 0f));
            }
            for (float z = zs + 1.2f; z < ze; z += 3.6f)
            {
                Quaternion rotation = Quaternion.Euler(UnityEngine.Random.Range(-6f, 6f), UnityEngine.Random.Range(0f, 360f), UnityEngine.Random.Range(-6f, 6f));
                Pinch(VinePiece(def, new Vector3(x, 0f, z + UnityEngine.Random.Range(-0.3f, 0.3f)), UnityEngine.Random.Range(1.8f, 2.3f), rotation), 0.38f);
            }
        }

        private static void Pinch(GameObject go, float across)
        {
            // VinePiece may return null; that case is skipped.
            if (go == null) return;
            Vector3 scale = go.transform.localScale;
            go.transform.localScale = new Vector3(scale.x * across, scale.y, scale.z * across);
        }
    }
}
