using System;
using System.Linq;
using HarmonyLib;
using BepInEx;
using BepInEx.Configuration;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.Rendering;
using UnityEngine.SceneManagement;
using TMPro;
using SoftReferenceableAssets;
using Object = UnityEngine.Object;

namespace SnakewaySurfer
{
    internal sealed partial class SurfGame : MonoBehaviour
    {
        bool m_startSea;        // picked menu tile / riding start is at sea

        // ============================================================
        //  The boat's hammer: equipped while afloat, put away again when the
        //  boat no longer needs it.
        // ============================================================
        void RepairHammer(bool on)
        {
            // Calling this with an unchanged state does nothing, so it can run every frame without
            // re-wielding.
            if (on == m_hammerOut) return;
            if (on)
            {
                Wield("Hammer", false);
                m_hammerOut = true;
            }
            else
            {
                // The flag clears even if something else is in hand. Only a held hammer is put
                // away, so another wielded item is left alone.
                m_hammerOut = false;
                if (m_wieldName == "Hammer") Unwield();
            }
        }

        // ============================================================
        //  The island: a workbench with its extension and a warm glow, one
        //  background tree and a harbour ring, set beside the open sea.
        // ============================================================
        void BuildIsland(Island i)
        {
            i.Built = true;
            // The bench is pulled 0.38 R off centre against Side, and the tree goes 0.45 R toward
            // Side. For example, with R = 10 they sit 3.8 m and 4.5 m either side of the centre.
            Vector2 docked = i.C - new Vector2(i.Side * i.R * 0.38f, 0f);

            // The workbench, sitting on the island ground.
            GameObject benchPrefab = Pictures.Prefab("piece_workbench");
            if (benchPrefab != null)
            {
                Animator an;
                GameObject wb = SeaPicture(benchPrefab, 2.4f, out an);
                wb.transform.localPosition = new Vector3(docked.x, IslandTop(docked), docked.y);
                // Faces out over the water.
                wb.transform.localRotation = Quaternion.Euler(0f, i.Side > 0 ? -90f : 90f, 0f);
                i.Bench = wb;

                // The workbench extension, parented under the bench.
                GameObject ext = Pictures.Prefab("piece_workbench_ext1");
                if (ext != null)
                {
                    Vector2 workP = docked + new Vector2(0f, 2.6f);
                    GameObject pb = SeaPicture(ext, 1.4f, out an);
                    pb.transform.SetParent(wb.transform, true);
                    // The bench is turned, so the stage-space point is taken to world space and
                    // then into the bench's own space. A plain local offset would land in the
                    // wrong place.
                    pb.transform.localPosition = wb.transform.InverseTransformPoint(
                        m_stage.TransformPoint(new Vector3(workP.x, IslandTop(workP), workP.y)));
                }

                // The warm light every workbench carries.
                Light glow = new GameObject("Glow").AddComponent<Light>();
                glow.gameObject.layer = m_layer;
                glow.transform.SetParent(wb.transform, false);
                glow.transform.localPosition = Vector3.up * 1.5f;
                glow.type = LightType.Point;
                glow.range = 9f;
                glow.intensity = 1.2f;
                glow.color = new Color(1f, 0.8f, 0.5f);
                // Lights only the minigame layer. Layer 8 would give mask 256.
                glow.cullingMask = 1 << m_layer;
            }

            // One background tree: the first of these prefabs that exists.
            string[] treeNames = { "Beech1", "Pinetree_01", "Birch1", "FirTree" };
            // If none of these prefabs exist, no tree is placed, and i.Bench stays null when there
            // was no workbench either.
            foreach (string name in treeNames)
            {
                GameObject treePrefab = Pictures.Prefab(name);
                if (treePrefab == null) continue;
                Vector2 P = i.C + new Vector2(i.Side * i.R * 0.45f,
                    UnityEngine.Random.Range(-2f, 2f));
                GameObject t = Object.Instantiate(Picture(treePrefab), m_stage, false);
                t.SetActive(true);
                t.transform.localScale = Vector3.one * 0.4f;
                t.transform.localPosition = new Vector3(P.x, IslandTop(P) - 0.2f, P.y);
                t.transform.localRotation = Quaternion.Euler(0f, UnityEngine.Random.Range(0f, 360f), 0f);
                // Parent under the bench; with no bench the tree takes its place.
                if (i.Bench != null) t.transform.SetParent(i.Bench.transform, true);
                else i.Bench = t;
                break; // only the first one we find
            }

            // Harbour ring — a flat yellow quad, shared material.
            if (m_harbourMaterial == null)
            {
                // This is made once and reused by every island. Queue 3105 draws after Unity's
                // standard Transparent queue (3000).
                m_harbourMaterial = new Material(Shader.Find("Sprites/Default"))
                {
                    name        = "SurfHarbour",
                    mainTexture = Ring(),
                    color       = new Color(1f, 0.82f, 0.35f, 0.5f),
                    renderQueue = 3105,
                };
            }
            GameObject ring = GameObject.CreatePrimitive(PrimitiveType.Quad);
            Object.Destroy(ring.GetComponent<Collider>());
            ring.name = "HarbourRing";
            ring.layer = m_layer;
            ring.transform.SetParent(m_stage, false);
            Renderer rr = ring.GetComponent<Renderer>();
            rr.material = m_harbourMaterial;
            rr.shadowCastingMode = ShadowCastingMode.Off;
            rr.receiveShadows = false;
            i.Ring = ring;
        }

        // Land height at the island's ground (just under the bench) — the bench sits
        // on the actual island ground, not at sea level.
        float IslandTop(Vector2 p)
        {
            // Only the height is used; the vegetation weight returned through veg is dropped.
            float veg = 0f; return IslandLand(p.x, p.y, -5.6f, ref veg);
        }

        // Hull health as six wood icons above the minimap rose: full icons are
        // hull left, dark ones are hull lost. While moored the next icon pulses
        // green; with the hull low the full ones pulse red.
        void HullHud(float k, Rect rose)
        {
            Sprite wood = ItemIcon("Wood");
            if (wood == null) return;

            // For example, with k = 1 and no flash: icons of 44 px with 5 px gaps span 6·44 + 5·5
            // = 289 px, centred over the rose.
            float size = 44f * k * (1f + 0.25f * m_hullFlash);
            float gap = 5f * k;
            float total = 6f * size + 5f * gap;
            float left = rose.center.x - total * 0.5f;
            float y = rose.y - size - 10f * k;
            // The 0.01 makes a hull of 2.9999 count as 3 full icons.
            int full = Mathf.FloorToInt(m_hull + 0.01f);
            for (int h = 0; h < HullMax; h++)
            {
                Color c = h < full ? Color.white : new Color(0.2f, 0.2f, 0.2f, 0.6f);
                // Only the first empty icon pulses, and only while moored. At a full hull, no icon
                // index equals full.
                if (h == full && m_moored != null && m_hull < HullMax)
                    c = Color.Lerp(new Color(0.2f, 0.2f, 0.2f, 0.6f), new Color(0.6f, 1f, 0.6f),
                        0.5f + 0.5f * Mathf.Sin(m_repairPulse * 8f));
                else if (h < full && m_hull <= 2f)
                    c = Color.Lerp(Color.white, new Color(1f, 0.3f, 0.2f),
                        0.5f + 0.5f * Mathf.Sin(m_repairPulse * 7f));
                DrawSprite(new Rect(left + h * (size + gap), y, size, size), wood, c);
            }
        }

        // ------------------------------------------------------------
        // Lava: one shared material for every glowing surface, with an
        // emission boost where the shader supports it.
        // ------------------------------------------------------------
        Material LavaMaterial()
        {
            if (m_lavaMaterial == null)
            {
                Shader sh = FindPlainShader() ?? Shader.Find("Sprites/Default");
                m_lavaMaterial = new Material(sh)
                {
                    name = "SurfLava",
                    color = LavaColor,
                };
                // With a shader that has no emission property, only the flat colour applies.
                if (m_lavaMaterial.HasProperty("_EmissionColor"))
                {
                    m_lavaMaterial.EnableKeyword("_EMISSION");
                    m_lavaMaterial.SetColor("_EmissionColor", LavaColor * 2f);
                }
            }
            return m_lavaMaterial;
        }

        // The glow flickers.
        void UpdateLava()
        {
            if (m_lavaMaterial != null && m_lavaMaterial.HasProperty("_EmissionColor"))
            {
                // This stays between 1.0 and 2.4 times LavaColor. The material is shared, so every
                // lava surface flickers together.
                float flicker = 1.7f + 0.5f * Mathf.Sin(Time.time * 2.3f)
                                     + 0.2f * Mathf.Sin(Time.time * 5.1f);
                m_lavaMaterial.SetColor("_EmissionColor", LavaColor * flicker);
            }
        }

        // Maybe lay a lava hazard centred on this slice, only in the Ashlands.
        // Never in crypt hallways, never on a boss slice and never inside an arena.
        // Either a channel across the road or a floor pool, plus some cracks.
        bool MaybeLavaRow(float z, bool crypt)
        {
            if (crypt || !Plugin.Lava.Value) return false;
            // The empty check guards the index into m_biomes.
            if (m_biomes.Count == 0 || m_biomes[BiomeAt(z)].Def.Name != "Ashlands") return false;
            if (SegAt(z).Boss) return false;
            // Lava is kept out even where an arena only just begins to weigh in.
            if (ArenaWeight(z, out _) > 0.05f) return false;
            if (UnityEngine.Random.value > LavaRowChance) return false;
            // 45% of rows get a channel and the rest a pool on a random lane. Cracks follow either
            // way.
            if (UnityEngine.Random.value < 0.45f) { LavaChannel(z); }
            else { LavaPool(z, -1); }
            LavaCracks(z);
            return true;
        }

        // One glowing strip, following the road's slope.
        GameObject LavaStrip(float x, float z, float width, float length)
        {
            GameObject go = GameObject.CreatePrimitive(PrimitiveType.Cube);
            Object.Destroy(go.GetComponent<Collider>());
            go.name = "Lava";
            go.layer = m_layer;
            go.transform.SetParent(m_stage, false);
            // The slope comes from the road height 1 m either side. For example, a drop of 0.4 m
            // over 2 m gives about -11.3°, which is negated into the x tilt.
            float pitch = Mathf.Atan2(RoadY(z + 1f) - RoadY(z - 1f), 2f) * Mathf.Rad2Deg;
            // The strip is 0.06 thick, so lifting it by half that puts its underside on the road
            // surface.
            go.transform.localPosition = new Vector3(x, RoadY(z) + 0.03f, z);
            go.transform.localRotation = Quaternion.Euler(-pitch, 0f, 0f);
            go.transform.localScale = new Vector3(width, 0.06f, length);
            Renderer r = go.GetComponent<Renderer>();
            r.sharedMaterial = LavaMaterial();
            r.shadowCastingMode = ShadowCastingMode.Off;
            r.receiveShadows = false;
            return go;
        }

        // An orange light that carries with its stage.
        void LavaGlow(float x, float z, float range, float intensity)
        {
            Light l = new GameObject("LavaGlow").AddComponent<Light>();
            l.gameObject.layer = m_layer;
            l.transform.SetParent(m_stage, false);
            l.transform.localPosition = new Vector3(x, RoadY(z) + 0.8f, z);
            l.type = LightType.Point;
            l.range = range;
            l.intensity = intensity;
            l.color = new Color(1f, 0.45f, 0.12f);
            l.shadows = LightShadows.None;
            l.cullingMask = 1 << m_layer;
            m_things.Add(new Thing
            {
                Go = l.gameObject, Kind = Kind.Scenery, Z = z, HalfLength = 1f,
            });
        }

        // Lava across the whole road width, to be jumped: one 9.4 m strip at the
        // road's slope, with a low hazard in every lane.
        void LavaChannel(float z)
        {
            // The hazard pads' half-length 0.75 matches this 1.5 m strip. The pads are empty
            // objects, so the strip is the only thing seen.
            GameObject go = LavaStrip(0f, z, 9.4f, 1.5f);
            m_things.Add(new Thing { Go = go, Kind = Kind.Scenery, Z = z, HalfLength = 1.0f });
            LavaGlow(0f, z, 8f, 1.6f);
            for (int lane = 0; lane < 3; lane++)
            {
                GameObject pad = new GameObject("LavaLane");
                pad.layer = m_layer;
                pad.transform.SetParent(m_stage, false);
                pad.transform.localPosition = new Vector3(LaneX(lane), RoadY(z), z);
                m_things.Add(new Thing
                {
                    Go = pad, Kind = Kind.Low, Lane = lane,
                    Z = z, HalfLength = 0.75f,
                    CrashText = "You ran into the lava in the Ashlands! (Jump the glowing channels.)",
                });
            }
        }

        // A floor pool over 1..2 lanes. lane0 < 0 draws a random lane; >= 0 keeps
        // that lane as the pool's left edge where it can.
        void LavaPool(float z, int lane0 = -1)
        {
            float len = UnityEngine.Random.Range(7f, 12f);
            int lane = lane0 >= 0 ? lane0 : UnityEngine.Random.Range(0, 3);
            int lanes = UnityEngine.Random.value < 0.35f ? 2 : 1;
            // A two-lane pool that starts on lane 2 would spill past the road, so it shifts left.
            // A kept lane0 also shifts left half the time when it can. For example, lane0 = 1
            // gives lanes 1–2 or 0–1.
            if (lanes == 2 && (lane == 2 || (lane0 >= 0 && UnityEngine.Random.value < 0.5f && lane > 0))) lane--;
            for (int li = lane; li < lane + lanes; li++)
            {
                // Each lane is split into pieces of at most 2 m, so the pool bends with the road.
                // For example, len 7.3 gives 4 pieces of 1.825 m. Each piece is 0.05 m longer so
                // the seams overlap.
                int segs = Mathf.CeilToInt(len / 2f);
                float seg = len / segs;
                GameObject go = new GameObject("LavaPool");
                go.layer = m_layer;
                go.transform.SetParent(m_stage, false);
                go.transform.localPosition = new Vector3(LaneX(li), RoadY(z), z);
                // Untextured one-surface planes, several to a lane.
                for (int s = 0; s < segs; s++)
                {
                    float s0 = z - len * 0.5f + seg * (s + 0.5f);
                    LavaStrip(LaneX(li), s0, 2.34f, seg + 0.05f).transform.SetParent(go.transform, true);
                }
                m_things.Add(new Thing
                {
                    Go = go, Kind = Kind.Low, Lane = li,
                    Z = z, HalfLength = len * 0.5f,
                    CrashText = "You ran into the lava in the Ashlands! (Keep out of the glowing pools.)",
                });
            }
            // This uses the lowest lane after any shift. A two-lane pool moves the light 1.3 m
            // toward the second lane.
            LavaGlow(LaneX(lane) + (lanes - 1) * LaneWidth * 0.5f, z, 9f, 1.8f);
        }

        // Thin glowing cracks scattered beside the track, off the water, as
        // pure scenery.
        void LavaCracks(float z)
        {
            // Between 2 and 4 cracks are made; the integer upper bound is excluded. Ones landing
            // under the sea are skipped, so fewer may appear.
            int count = UnityEngine.Random.Range(2, 5);
            for (int i = 0; i < count; i++)
            {
                // Cracks land 1–9 m beyond the flat shoulder, on a random side of the track.
                float x = (UnityEngine.Random.value < 0.5f ? -1 : 1)
                        * (TrackHalf + ExtraFlat(z) + UnityEngine.Random.Range(1f, 9f));
                float zz = z + UnityEngine.Random.Range(-8f, 8f);
                if (UnderSea(x, zz)) continue;
                GameObject go = GameObject.CreatePrimitive(PrimitiveType.Cube);
                Object.Destroy(go.GetComponent<Collider>());
                go.name = "LavaCrack";
                go.layer = m_layer;
                go.transform.SetParent(m_stage, false);
                go.transform.localPosition = new Vector3(x, HillHeight(x, zz) + 0.02f, zz);
                go.transform.localRotation = Quaternion.Euler(0f, UnityEngine.Random.Range(0f, 180f), 0f);
                go.transform.localScale = new Vector3(UnityEngine.Random.Range(0.15f, 0.35f), 0.05f, UnityEngine.Random.Range(2f, 5f));
                Renderer r = go.GetComponent<Renderer>();
                r.sharedMaterial = LavaMaterial();
                r.shadowCastingMode = ShadowCastingMode.Off;
                m_things.Add(new Thing { Go = go, Kind = Kind.Scenery, Z = zz, HalfLength = 2.5f });
            }
        }

        // ============================================================
        //  Start menu: a grid of biomes (columns) and reached checkpoints
        //  (rows). Only unlocked tiles can be picked.
        // ============================================================
        void EnterMenu()
        {
            m_unlocked.Clear();
            // LoopBiomes of 0 or less means every biome. The result is always between 1 and the
            // biome count.
            int allowed = Mathf.Clamp(Progress.AllowedBiomes(Plugin.LoopBiomes.Value <= 0 ? m_biomes.Count : Mathf.Clamp(Plugin.LoopBiomes.Value, 1, m_biomes.Count)), 1, m_biomes.Count);
            int maxStars = 0;
            // With the crossing on, the sea gets its own column before the
            // biome at index 4; the lands past it shift one to the right.
            m_menuSeaCol = (Crossing && allowed > 4) ? 4 : -1;
            foreach (var (biome, stars) in Progress.Checkpoints(m_player))
            {
                if (biome >= allowed) continue;
                // A biome-4 checkpoint opens the sea tile on that row. The land tile after the sea
                // opens only once that checkpoint has been landed on.
                if (m_menuSeaCol >= 0 && biome == 4)
                {
                    m_unlocked.Add((m_menuSeaCol, stars));
                    if (Progress.Landed(m_player, stars, 4))
                        m_unlocked.Add((m_menuSeaCol + 1, stars));
                }
                else m_unlocked.Add((MenuColumnOf(biome), stars));
                maxStars = Mathf.Max(maxStars, stars);
            }
            m_unlocked.Add((0, 0));          // a start is always open
            m_menuCols = allowed + (m_menuSeaCol >= 0 ? 1 : 0);
            // Without looping there is a single row. Otherwise there is one row past the deepest
            // checkpoint reached, up to 4.
            m_menuRows = Plugin.LoopBiomes.Value <= 0 ? 1 : Mathf.Min(4, maxStars + 1);
            m_menuCol = Mathf.Clamp(m_startSea && m_menuSeaCol >= 0 ? m_menuSeaCol : MenuColumnOf(m_startBiome), 0, m_menuCols - 1);
            m_menuRow = Mathf.Clamp(m_startStars, 0, m_menuRows - 1);
            // If the remembered land-after-sea tile is locked, fall back to the sea tile on the
            // same row. Otherwise use (0, 0), which is always unlocked.
            if (!m_unlocked.Contains((m_menuCol, m_menuRow)) && m_menuSeaCol >= 0 && m_menuCol == m_menuSeaCol + 1) m_menuCol = m_menuSeaCol;
            if (!m_unlocked.Contains((m_menuCol, m_menuRow))) { m_menuCol = 0; m_menuRow = 0; }
            m_state = State.Menu;
            m_stateTime = 0f;
            m_menuOpen = 0f;
            m_menuClose = -1f;
            m_menuLeaving = false;
            m_menuPicked = (-1, -1);
            m_menuAfter = null;
            m_menuHover.Clear();
            m_audio.Play(WaveSound, volume: 0.45f, pitch: 0.85f, step: false);
        }

        // Worth the menu: the menu is enabled and there is more than one
        // checkpoint to choose between.
        bool MenuWorthIt()
        {
            int count = 0;
            int allowed = Progress.AllowedBiomes(Plugin.LoopBiomes.Value <= 0 ? m_biomes.Count : Mathf.Clamp(Plugin.LoopBiomes.Value, 1, m_biomes.Count));
            foreach (var (biome, _) in Progress.Checkpoints(m_player))
                if (biome < allowed) count++;
            return Plugin.StartMenu.Value && count > 1;
        }

        // One frame of the menu: hover eases, the keyboard walks to the next
        // unlocked tile in the pressed direction, and space or enter picks.
        // Picking runs the window's close animation before the run actually begins.
        void UpdateMenu(bool canInput)
        {
            // Unscaled time keeps the menu moving when game time is slowed or stopped. The 0.1 s
            // cap stops a hitch from jumping the animations.
            float dt = Mathf.Min(Time.unscaledDeltaTime, 0.1f);
            m_menuOpen += dt;

            // Hover progress for every tile: the selected one swells, the rest
            // settle.
            for (int r = 0; r < m_menuRows; r++)
            {
                for (int c = 0; c < m_menuCols; c++)
                {
                    // The picked tile stays swollen through the whole close animation. Once a
                    // close has begun, no other tile counts as selected.
                    bool on = (m_menuPicked == (c, r)) || (m_menuClose < 0 && m_menuCol == c && m_menuRow == r);
                    float cur = m_menuHover.TryGetValue((c, r), out float h) ? h : 0f;
                    // A tile swells fully in 1/6 s and settles in 1/3 s.
                    m_menuHover[(c, r)] = Mathf.MoveTowards(cur, on ? 1f : 0f, dt * (on ? 6f : 3f));
                }
            }

            if (m_menuClose >= 0f)
            {
                m_menuClose += dt;
                if (m_menuClose >= MenuCloseTime && m_menuAfter != null)
                {
                    // The callback is cleared before it runs, so it fires exactly once, even if it
                    // sets a new m_menuAfter itself.
                    Action after = m_menuAfter;
                    m_menuAfter = null;
                    after();
                }
                return;
            }
            if (!canInput) return;

            int dc = KeyDown(KeyCode.A, KeyCode.LeftArrow) ? -1
                   : KeyDown(KeyCode.D, KeyCode.RightArrow) ? 1 : 0;
            int dr = KeyDown(KeyCode.W, KeyCode.UpArrow) ? -1
                   : KeyDown(KeyCode.S, KeyCode.DownArrow) ? 1 : 0;
            if (dc != 0 || dr != 0)
            {
                int c = m_menuCol, r = m_menuRow;
                // This tries up to 8 steps to hop over locked tiles. Clamping keeps it on the grid
                // at the edges. If no unlocked tile is reached, the selection stays put.
                for (int t = 0; t < 8; t++)
                {
                    c = Mathf.Clamp(c + dc, 0, m_menuCols - 1);
                    r = Mathf.Clamp(r + dr, 0, m_menuRows - 1);
                    if (m_unlocked.Contains((c, r))) { m_menuCol = c; m_menuRow = r; MenuHoverSound(); break; }
                }
            }
            // Difficulty: Tab cycles the three difficulties at the menu.
            if (KeyDown(KeyCode.Tab)) { Plugin.Difficulty.Value = (Plugin.Level + 1) % 3; MenuHoverSound(); }
            // Picks are ignored until the menu has been open longer than 0.4 s.
            if (m_menuOpen > 0.4f && KeyDown(KeyCode.Space, KeyCode.Return, KeyCode.KeypadEnter))
                PickMenu(m_menuCol, m_menuRow);
        }

        void MenuHoverSound() =>
            m_audio.Play("sfx_gui_select|sfx_gui_button", volume: 0.3f, pitch: UnityEngine.Random.Range(0.92f, 1.08f), step: false);

        void PickMenu(int c, int r)
        {
            // Only the first pick per close counts; later ones are ignored.
            if (m_menuClose >= 0) return;
            m_menuPicked = (c, r);
            m_menuClose = 0f;
            m_menuAfter = () => StartColumn(c, r);
            m_audio.Play("sfx_runestone_activate|sfx_gui_select", volume: 0.55f);
        }

        // Close the whole window and then run `after`.
        void CloseMenu(Action after)
        {
            // Leaving makes the backdrop fade out instead of darkening toward 0.92.
            m_menuLeaving = true;
            m_menuClose = 0f;
            m_menuAfter = after;
            m_audio.Play("sfx_gui_inventory_close|sfx_gui_button", volume: 0.5f);
        }

        // The menu column of a biome: biomes from index 4 on move one column
        // right while the sea has a column of its own.
        int MenuColumnOf(int biome) => (m_menuSeaCol >= 0 && biome >= 4) ? biome + 1 : biome;

        // A menu column index: (biome, atSea).
        (int, bool) MenuColumn(int col)
        {
            // This is the inverse of MenuColumnOf. With the sea at column 4: column 3 gives (3,
            // false), 4 gives (4, true) and 5 gives (4, false).
            if (m_menuSeaCol >= 0 && col >= m_menuSeaCol)
                return col == m_menuSeaCol ? (4, true) : (col - 1, false);
            return (col, false);
        }

        // A picked tile turns into a fresh run straight away.
        void StartColumn(int col, int stars)
        {
            var (b, sea) = MenuColumn(col);
            StartFrom(b, stars, sea);
        }

        // Start a brand-new run at a fixed biome/checkpoint. `sea`: the ride
        // starts out at sea.
        void StartFrom(int biome, int stars, bool sea = false)
        {
            m_startBiome = biome;
            m_startStars = stars;
            m_startSea = sea;
            m_explicitStart = true;
            if (!Plugin.LoadingScreen.Value) m_audio.Play("sfx_perfect_dodge", volume: 1f);
            BeginLoad(ResetRun);
        }

        // Where to restart after a crash: a crash at sea or on the shore puts
        // you back into the sea; a rush restarts at checkpoint 3.
        (int biome, int stars, bool sea) CrashPlace()
        {
            Segment s = SegAt(m_z);
            // Any sea or shore crash restarts in the sea column, which stands at biome index 4.
            if (m_atSea || s.Sea || s.Shore) return (4, s.Stars, true);
            return (s.Biome, s.Rush ? 3 : s.Stars, false);
        }

        static Texture2D White()
        {
            if (s_white == null) s_white = Texture2D.whiteTexture;
            return s_white;
        }

        // A flat coloured rectangle, faded by the current GUI alpha.
        static void Fill(Rect r, Color c)
        {
            Color o = GUI.color;
            // Scales alpha by the current GUI alpha and restores GUI.color so later draws are
            // unaffected.
            GUI.color = new Color(c.r, c.g, c.b, c.a * s_guiAlpha);
            GUI.DrawTexture(r, White());
            GUI.color = o;
        }

        // An eight-pointed star: two squares an eighth turn apart.
        static void Star(Vector2 centre, float size, Color c)
        {
            Matrix4x4 save = GUI.matrix;
            for (int arm = 0; arm < 2; arm++)
            {
                // RotateAroundPivot changes GUI.matrix. It is reset after each square so the turns
                // don't add up.
                GUIUtility.RotateAroundPivot(arm == 0 ? 0f : 45f, centre);
                Fill(new Rect(centre.x - size * 0.35f, centre.y - size * 0.35f,
                    size * 0.7f, size * 0.7f), c);
                GUI.matrix = save;
            }
        }

        static float Smooth(float x)
        {
            x = Mathf.Clamp01(x);
            // This is the smoothstep curve. For example, 0.25 gives 0.156 and 0.5 gives 0.5.
            return x * x * (3 - 2 * x);
        }

        /// <summary>
        /// Returns a value in [0, 1) that varies erratically with x; the same x always gives the
        /// same value.
        /// </summary>
        static float Hash(float x) => Mathf.Repeat(Mathf.Sin(x * 12.9898f) * 43758.547f, 1f);

        // Rotate a point by degrees around the origin (UI space).
        static Vector2 Rotate(Vector2 v, float degrees)
        {
            float r = degrees * Mathf.Deg2Rad;
            float c = Mathf.Cos(r), s = Mathf.Sin(r);
            // For example, (1, 0) turned by 90° gives (0, 1). With GUI y pointing down, that turns
            // clockwise on screen.
            return new Vector2(v.x * c - v.y * s, v.x * s + v.y * c);
        }

        // The start menu: a dimmed backdrop with drifting motes, a title, the
        // grid of tiles, the difficulty picker and a help line, all fading in
        // as the window opens and out as it closes.
        void MenuGui(float k, float w, float h)
        {
            // This is set on every GUI call so the mouse stays free for picking.
            Cursor.lockState = CursorLockMode.None;
            Cursor.visible = true;
            float T = Time.unscaledTime;
            float a0 = s_guiAlpha;
            float open = Smooth(m_menuOpen / MenuOpenTime);
            float closeK = m_menuClose < 0 ? 0f : Smooth(m_menuClose / MenuCloseTime);
            float vis = open * (1f - closeK);   // everything fades with the window

            // Backdrop dims in, and fades away as the window closes.
            float dim = m_menuLeaving ? 0.55f * open * (1 - closeK) : Mathf.Lerp(0.55f * open, 0.92f, closeK);
            Fill(new Rect(0, 0, w, h), new Color(0.05f, 0.02f, 0.1f, dim));
            DreamMotes(w, h, k, T, vis);

            // The title starts 0.15 s after the window, fades in over 0.9 s and slides down 24
            // px·k.
            float titleIn = Smooth((m_menuOpen - 0.15f) / 0.9f) * (1f - closeK);
            s_guiAlpha = a0 * titleIn * (0.85f + 0.15f * Mathf.Sin(T * 1.7f));
            Shadowed(new Rect(0f, h * 0.06f - (1 - titleIn) * 24f * k + Mathf.Sin(T * 0.9f) * 4f * k, w, 90f * k),
                "Where to?", m_big);
            s_guiAlpha = a0;

            // The tile grid: biomes left to right, checkpoints as deeper rows,
            // sized to fit the screen width.
            float gap = 14f * k;
            // Cells are at most 220 px·k and shrink so the row fits 90% of the width. For example,
            // 1920 px wide with 7 columns gives 234.9, which is capped at 220.
            float cw = Mathf.Min(220f * k, (w * 0.9f - gap * (m_menuCols - 1)) / Mathf.Max(1, m_menuCols));
            float ch = cw * 0.62f;
            float rw = m_menuCols * cw + (m_menuCols - 1) * gap;
            float rh = m_menuRows * ch + (m_menuRows - 1) * gap;
            float x0 = (w - rw) * 0.5f;
            float y0 = Mathf.Max(h * 0.2f, (h - rh) * 0.5f);
            Vector2 rowMid = new Vector2(w * 0.5f, y0 + rh * 0.5f);
            // Mouse input waits 0.35 s after opening and stops once a close begins.
            bool live = m_menuClose < 0 && m_menuOpen > 0.35f;
            Event e = Event.current;

            for (int r = 0; r < m_menuRows; r++)
            {
                for (int c = 0; c < m_menuCols; c++)
                {
                    Rect cell = new Rect(x0 + c * (cw + gap), y0 + r * (ch + gap), cw, ch);
                    bool ok = m_unlocked.Contains((c, r));
                    bool hover = live && ok && cell.Contains(e.mousePosition);
                    // Selection follows the mouse only on MouseMove, so a resting cursor does not
                    // override keyboard moves.
                    if (hover && e.type == EventType.MouseMove && (m_menuCol != c || m_menuRow != r))
                    {
                        m_menuCol = c; m_menuRow = r;
                        MenuHoverSound();
                    }
                    if (hover && e.type == EventType.MouseDown && e.button == 0)
                    {
                        e.Use();
                        PickMenu(c, r);
                    }
                    // OnGUI runs for layout and input events too. Tiles are drawn only on Repaint.
                    if (e.type == EventType.Repaint)
                        MenuCell(cell, c, r, ok, rowMid, T, k, closeK, a0);
                }
            }

            s_guiAlpha = a0 * vis;
            // The picker sits under the grid but always at least 115 px·k above the bottom.
            float capY = Mathf.Min(h - 115f * k, y0 + rh + 22f * k);

            // Difficulty picker: Tab or clicking a name picks the difficulty.
            float sw = 150f * k;
            for (int d = 0; d < 3; d++)
            {
                // The three names sit centred at offsets of -1, 0 and +1 widths.
                Rect sr = new Rect(w * 0.5f + (d - 1) * sw - sw * 0.5f, capY, sw, 40f * k);
                bool sel = Plugin.Level == d;
                if (live && sr.Contains(e.mousePosition) && e.type == EventType.MouseDown && e.button == 0 && !sel)
                { e.Use(); Plugin.Difficulty.Value = d; MenuHoverSound(); }
                s_guiAlpha = a0 * vis * (sel ? 0.85f + 0.15f * Mathf.Sin(T * 2f) : 0.35f);
                if (m_midLine == null)
                    m_midLine = new GUIStyle(m_mid) { wordWrap = false, richText = true,
                        clipping = TextClipping.Overflow };
                // The style is built once, so its font size is re-copied from m_mid on every call.
                m_midLine.fontSize = m_mid.fontSize;
                string nm = Plugin.DifficultyNames[d];
                if (sel) ShadowedRich(sr, nm, "<color=#FFD24A>" + nm + "</color>", m_midLine);
                else Shadowed(sr, nm, m_midLine);
            }

            s_guiAlpha = a0 * vis;
            Shadowed(new Rect(0, Mathf.Min(h - 70f * k, capY + 48f * k), w, 50f * k),
                $"Arrows or mouse to pick, Space or click to run     Tab: difficulty     {Plugin.ExitKey.Value}: back", m_small);
            // The incoming GUI alpha is restored for whatever draws next.
            s_guiAlpha = a0;
        }
    }
}
