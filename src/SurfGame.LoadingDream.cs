/*
 * Runs the crypt stretches of a surf run, the cover shown while a run loads, the dream intro and
 * the boss duel. Crypt code builds water strips for drowned legs, slows the run while wading,
 * drops iron grates that turn on lane obstacles, and sometimes picks swimmers for spawns. A load
 * is driven by m_loadTime: BeginLoad or CoverNow sets it, UpdateLoad advances it each frame, runs
 * the queued action once the cover is full, then either hands each frame to UpdateDream or holds
 * and fades out. OnGUI and ApplyLoadScreen read m_loadAlpha and m_loadBlink to draw either the
 * rippling wave or a black cover. Duel methods arm a melee weapon for the boss and hold off the
 * boss's attack timers until the duel ends.
 */
using System;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace SnakewaySurfer
{
    internal sealed partial class SurfGame : MonoBehaviour
    {
        // Yaw that lays a template's long side across the lane: 90 when its mesh runs longer along z. Cached per template.
        private float LongYaw(GameObject template)
        {
            float yaw;
            // A cache hit skips the costly instantiate-and-measure below.
            if (m_longYaw.TryGetValue(template, out yaw))
            {
                return yaw;
            }
            yaw = 0f;
            // A throwaway copy is measured at identity rotation so the bounds reflect the
            // template's own axes. Example: bounds 1 wide in x and 3 long in z gives 3 > 1.2, so
            // the yaw is 90.
            GameObject ghost = UnityEngine.Object.Instantiate(template, m_stage, false);
            ghost.SetActive(true);
            ghost.transform.localPosition = Vector3.zero;
            ghost.transform.localRotation = Quaternion.identity;
            Bounds world;
            if (Pictures.MeshBounds(ghost, out world) && world.size.z > world.size.x * 1.2f)
            {
                yaw = 90f;
            }
            // The result is cached even when no mesh bounds were found, so such a template keeps
            // yaw 0 and is never measured again.
            UnityEngine.Object.Destroy(ghost);
            m_longYaw[template] = yaw;
            return yaw;
        }

        /// <summary>
        /// Builds a flat grid spanning the crypt's full width from z0 to z1, with rows about 4
        /// units apart and 5 columns. Example: z0 = 10, z1 = 27 gives ceil(4.25) = 5 rows, 6 × 5 =
        /// 30 vertices and 5 × 4 × 6 = 120 triangle indices.
        /// </summary>
        private void FloodLeg(CryptLeg leg, Transform root, float z0, float z1, float y)
        {
            // Without a water material no surface is built at all.
            if (m_waterMaterial == null) { return; }
            int rows = Mathf.Max(1, Mathf.CeilToInt((z1 - z0) / 4f));
            const int cols = 5;
            Vector3[] verts = new Vector3[(rows + 1) * cols];
            Vector2[] uvs = new Vector2[verts.Length];
            for (int r = 0; r <= rows; r++)
            {
                // Lerp keeps the last row exactly at z1 whatever the row spacing.
                float z = Mathf.Lerp(z0, z1, r / (float)rows);
                for (int k = 0; k < cols; k++)
                {
                    float x = Mathf.Lerp(-CryptHalf, CryptHalf, k / (float)(cols - 1));
                    // The surface sits 0.3 above the floor height y.
                    verts[r * cols + k] = new Vector3(x, y + 0.3f, z);
                    // UVs come from position, not from the grid index, so the texture repeats
                    // every 10 units regardless of leg length.
                    uvs[r * cols + k] = new Vector2(x / 10f, z / 10f);
                }
            }
            int[] tris = new int[rows * (cols - 1) * 6];
            int ti = 0;
            for (int r = 0; r < rows; r++)
            {
                for (int k = 0; k < cols - 1; k++)
                {
                    // a and b are neighbours in one row, c and d the same columns one row further
                    // on.
                    int a = r * cols + k;
                    int b = a + 1;
                    int c = a + cols;
                    int d = c + 1;
                    // a, c, d runs clockwise seen from above, as does a, d, b, so in Unity's
                    // winding both triangles face up.
                    tris[ti++] = a;
                    tris[ti++] = c;
                    tris[ti++] = d;
                    tris[ti++] = a;
                    tris[ti++] = d;
                    tris[ti++] = b;
                }
            }
            Mesh mesh = new Mesh();
            mesh.name = "CryptWater";
            mesh.vertices = verts;
            mesh.uv = uvs;
            // Tinted with the swamp's biome colour.
            Color32[] tint = new Color32[verts.Length];
            // Every vertex gets the same colour.
            Color32 silt = Heightmap.GetBiomeColor(Heightmap.Biome.Swamp);
            for (int i = 0; i < tint.Length; i++) { tint[i] = silt; }
            mesh.colors32 = tint;
            mesh.triangles = tris;
            mesh.RecalculateNormals();
            mesh.RecalculateBounds();
            // The runtime mesh is kept on the leg alongside its other meshes.
            leg.Meshes.Add(mesh);

            GameObject go = new GameObject("CryptWater");
            go.layer = m_layer;
            go.transform.SetParent(root, false);
            go.AddComponent<MeshFilter>().sharedMesh = mesh;
            Renderer renderer = go.AddComponent<MeshRenderer>();
            renderer.sharedMaterial = m_waterMaterial;
            // A water sheet casting shadows would darken the floor under it.
            renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
        }

        // Whether the leg holding z is a drowned one; a point just past a corner still counts for the leg before it.
        private bool CryptFlooded(float z)
        {
            if (m_crypt == null) { return false; }
            int i = 0;
            // i ends as the number of corners at or before z, which is also the leg index.
            while (i < m_crypt.Corners.Count && z >= m_crypt.Corners[i]) { i++; }
            // Legs is indexed up to Corners.Count, so it needs one more entry than Corners.
            // Example: with a corner at 50, z = 52 lies within CryptHalf (5.5) of it and steps back
            // to the leg before that corner.
            if (i > 0 && z < m_crypt.Corners[i - 1] + CryptHalf) { i--; }
            return m_crypt.Legs[i].Flooded;
        }

        // Inside the crypt the run is slower, and wading through a drowned leg slows it further; eased in and out.
        private float CryptSpeed()
        {
            // Wading eases between 0 and 1 over 0.6 s; it is updated before the early return so it
            // also drains back to 0 outside the crypt.
            bool down = InCrypt(m_z);
            m_wade = Mathf.MoveTowards(m_wade, down && CryptFlooded(m_z) ? 1f : 0f, Time.deltaTime / 0.6f);
            if (!down) { return 1f; }
            // Example: a dry crypt gives 0.88; fully wading gives 0.88 × 0.82 ≈ 0.72.
            return 0.88f * Mathf.Lerp(1f, 0.82f, m_wade);
        }

        // An iron grate across the whole crypt, hung above the road: built from the theme's gate-bar pieces, or plain
        // bars where none load, with a high obstacle in each lane that only counts once the grate drops.
        private void BuildIronGate(CryptIronGate gate, Transform root, float y)
        {
            // Marked built first; UpdateIronGates ignores gates that aren't.
            gate.Built = true;
            GameObject bars = new GameObject("IronGate");
            bars.layer = m_layer;
            bars.transform.SetParent(root, false);
            // The grate starts raised, GateUp above the floor height y.
            bars.transform.localPosition = new Vector3(0f, y + GateUp, gate.Z);
            gate.Grate = bars.transform;

            float width = CryptHalf * 2f;
            // Tall enough to reach from its dropped height up to just past the wall top.
            float height = (WallH - GateDown) + 0.4f;
            // Bays are close to 2.2 wide. Example: CryptHalf 5.5 gives width 11, 5 bays, each
            // frame 2.2 wide.
            int bayCount = Mathf.Max(1, Mathf.RoundToInt(width / 2.2f));
            float frame = width / bayCount;
            for (int b = 0; b < bayCount; b++)
            {
                bool placed = false;
                // Names are separated by '|'; the first one that yields a template is used, and
                // since the search restarts for each bay, every bay gets the same piece.
                foreach (string name in m_crypt.Theme.GateBars.Split('|'))
                {
                    GameObject template = CryptTemplate(name);
                    if (template == null) { continue; }
                    GameObject prefab = Picture(template);
                    // Fitted 0.02 wider than its bay so neighbouring pieces overlap instead of
                    // leaving a seam.
                    GameObject bay = Fitted(prefab, Quaternion.Euler(0f, LongYaw(prefab), 0f), new Vector3(frame + 0.02f, height, 0.22f), false, float.MaxValue);
                    bay.transform.SetParent(bars.transform, false);
                    // Centred in bay b.
                    bay.transform.localPosition = new Vector3(-CryptHalf + frame * (b + 0.5f), 0f, 0f);
                    placed = true;
                    break;
                }
                if (!placed)
                {
                    // Fallback bars every 0.3 from 0.15 into the bay. Example: frame 2.2 gives
                    // bars at 0.15, 0.45 … 2.05, seven per bay.
                    for (float k = 0.15f; k < frame; k += 0.3f)
                    {
                        GameObject bar = GameObject.CreatePrimitive(PrimitiveType.Cube);
                        // The cube's own collider goes; hits come only from the lane Things below.
                        UnityEngine.Object.Destroy(bar.GetComponent<Collider>());
                        bar.layer = m_layer;
                        bar.transform.SetParent(bars.transform, false);
                        bar.transform.localScale = new Vector3(0.07f, height, 0.07f);
                        // A cube is centred on its position, so it is lifted by half its height to
                        // stand on the grate's origin.
                        bar.transform.localPosition = new Vector3(-CryptHalf + frame * b + k, height * 0.5f, 0f);
                        bar.GetComponent<Renderer>().sharedMaterial = SolidTint(new Color(0.16f, 0.16f, 0.18f));
                    }
                }
            }

            // One obstacle per lane, placed under m_stage at road height rather than on the moving
            // grate, so the hit zone stays put while the grate falls.
            for (int l = 0; l < 3; l++)
            {
                GameObject anchor = new GameObject("IronGateLane");
                anchor.layer = m_layer;
                anchor.transform.SetParent(m_stage, false);
                anchor.transform.localPosition = new Vector3(LaneX(l), y, gate.Z);
                // Non-collidable until the drop, so a raised gate can be passed freely.
                Thing thing = new Thing { Go = anchor, Kind = Kind.High, Lane = l, Z = gate.Z, HalfLength = 0.3f, Collidable = false, CrashText = "A gate came down on you in a " + m_crypt.Theme.Name + "! (Roll under them as they drop.)" };
                m_things.Add(thing);
                gate.Lanes.Add(thing);
            }
        }

        // Where the grate hangs before it drops.
        private float GateUp { get { return WallH - 0.4f; } }

        // A gate drops once the player is close enough ahead of it with no corner between; from then on it blocks
        // all three lanes, and it lands with a shake.
        private void UpdateIronGates(float dt)
        {
            CryptRun run = m_crypt;
            foreach (CryptIronGate gate in run.Gates)
            {
                // Gates that were never built or have lost their grate are skipped.
                if (!gate.Built || gate.Grate == null) { continue; }
                if (!gate.Dropped)
                {
                    // Triggers only while the gate is still ahead and within a speed-scaled
                    // distance. Example: speed 10 drops it once it is under 21 units away,
                    // provided no corner lies between the player and the gate.
                    if (gate.Z - m_z < m_speed * 1.5f + 6f && gate.Z > m_z && !CornerBetween(m_z + 1f, gate.Z))
                    {
                        gate.Dropped = true;
                        gate.Fall = 0f;
                        m_audio.Play("sfx_gate_close|sfx_door_close|sfx_metal_blocked", 1f, 0.7f, false);
                        // From here on each lane Thing blocks and shows a slide marker.
                        foreach (Thing thing in gate.Lanes)
                        {
                            thing.Collidable = true;
                            thing.Markers.Add(MakeMarker(thing.Lane, gate.Z, 2.2f, SlideMaterial));
                        }
                    }
                }
                else if (gate.Fall < 1f)
                {
                    // The drop takes 0.45 s of game time.
                    gate.Fall += dt / 0.45f;
                    float f = Mathf.Clamp01(gate.Fall);
                    Vector3 p = gate.Grate.localPosition;
                    // Squaring f makes the grate speed up as it falls instead of moving evenly.
                    p.y = run.Floor + Mathf.Lerp(GateUp, GateDown, f * f);
                    gate.Grate.localPosition = p;
                    // Runs only on the frame f reaches 1; after that Fall is at least 1 and this
                    // branch is skipped, so the landing sound and shake happen once.
                    if (f >= 1f)
                    {
                        m_audio.Play("sfx_metal_blocked|sfx_HitMetal|sfx_wood_blocked", 0.9f, 0.6f, false);
                        // Max keeps any stronger shake already running.
                        m_shake = Mathf.Max(m_shake, 0.12f);
                    }
                }
            }
        }

        // In a drowned leg, sometimes a swimmer from the theme's own pool instead of the biome's monsters.
        private SpawnEntry CryptPick(float z, BiomeRuntime b)
        {
            List<SpawnEntry> pool;
            // Swimmers need a crypt, a drowned leg at z, a non-empty pool for the theme, and a 35%
            // roll; otherwise the biome's monsters are used.
            if (m_crypt != null && CryptFlooded(z) && m_cryptSwimmers.TryGetValue(m_crypt.Theme.Name, out pool) && pool.Count > 0 && UnityEngine.Random.value < 0.35f)
            {
                return SpawnTables.Pick(pool);
            }
            return SpawnTables.Pick(b.Monsters);
        }

        /// <summary>
        /// The default lines StartDream shows when none are given.
        /// </summary>
        internal static string[] FirstDream { get { return s_firstDream; } }

        // -------- Run loading: a cover fades in, the queued action runs under it, and it fades back out
        // -------- (or hands over to the dream). --------

        // m_loadTime is negative while nothing is being covered.
        private bool Loading { get { return m_loadTime >= 0f; } }

        private void BeginLoad(Action action)
        {
            // m_loadTime at 0 makes Loading true and starts the fade-in from nothing.
            m_loadTime = 0f;
            m_loadRan = false;
            m_loadFrames = 0;
            m_loadHeld = 0f;
            m_loadAction = action;
            // A load started here always uses the wave cover, not the game's loading screen.
            m_loadBlink = true;
            m_audio.Play(WaveSound, 0.35f, 0.8f, false);
        }

        // Puts the cover straight up at full strength, with nothing left to run under it.
        private void CoverNow()
        {
            if (!Plugin.LoadingScreen.Value && m_dreamLines == null) { return; } // DreamIntro keeps the picture even with the loading screen off
            m_loadTime = LoadFadeIn; // already fully up
            m_loadBlink = m_dreamLines == null; // the dream has its own first screen and wave
            if (m_loadBlink) { m_audio.Play(WaveSound, 0.35f, 0.8f, false); }
            m_loadAlpha = 1f;
            // Marking the action as run sends UpdateLoad straight to the dream or the
            // hold-and-fade stage.
            m_loadRan = true;
            m_loadHeld = 0f;
            m_loadAction = null;
        }

        /// <summary>
        /// Returns true while the cover is rising, running the action, showing the dream or holding
        /// full; false once it is fading out or idle.
        /// </summary>
        private bool UpdateLoad(bool canInput)
        {
            if (m_loadTime < 0f) { return false; }
            // Real time, so the fade runs even while the game is paused.
            float dt = Mathf.Min(Time.unscaledDeltaTime, 0.1f);
            m_loadTime += dt;
            if (!m_loadRan)
            {
                m_loadAlpha = Mathf.Clamp01(m_loadTime / LoadFadeIn);
                // Hold the full cover for a frame before running the action under it.
                if (m_loadAlpha < 1f || m_loadFrames++ < 1)
                {
                    return true;
                }
                m_loadRan = true;
                // Cleared before the call, so an action that starts a new load keeps the action it
                // queues.
                Action a = m_loadAction;
                m_loadAction = null;
                if (a != null) { a(); }
                return true;
            }
            if (m_dreamLines != null)
            {
                UpdateDream(dt, canInput);
                return true;
            }
            m_loadHeld += dt;
            // The blink cover and the plain cover each have their own hold time before opening.
            if (m_loadHeld < (m_loadBlink ? BlinkHold : LoadHold)) { return true; }
            // Alpha falls linearly from wherever it is, over BlinkOpen or LoadFadeOut seconds.
            m_loadAlpha -= dt / (m_loadBlink ? BlinkOpen : LoadFadeOut);
            if (m_loadAlpha <= 0f)
            {
                m_loadAlpha = 0f;
                m_loadTime = -1f; // idle, so the next start gets its own fade from zero
            }
            return false;
        }

        private bool LoadNative()
        {
            // The answer is cached only once a Hud exists; before that, false is returned uncached
            // so the check runs again later.
            if (m_loadChecked) { return m_loadNative; }
            if (Hud.instance == null) { return false; }
            m_loadChecked = true;
            Hud hud = Hud.instance;
            // A loading screen that sits under our own HUD is never the game's.
            m_loadNative = hud.m_loadingScreen != null && hud.m_teleportingProgress != null
                && (m_hudRoot == null || !hud.m_loadingScreen.transform.IsChildOf(m_hudRoot.transform));
            if (!m_loadNative) { Plugin.Log.LogInfo("No game loading screen to use: a plain fade instead."); }
            return m_loadNative;
        }

        private void ApplyLoadScreen()
        {
            Hud hud = Hud.instance;
            if (hud == null || !LoadNative()) { return; }
            // The wave cover and the idle state don't use the game's screen; if it was up, it is
            // taken down.
            if (!Loading || m_loadBlink)
            {
                if (m_loadShown) { EndLoadScreen(); }
                return;
            }
            // Recorded so EndLoadScreen knows the game's screen needs resetting.
            m_loadShown = true;
            hud.m_loadingScreen.gameObject.SetActive(true);
            hud.m_loadingScreen.alpha = m_loadAlpha;
            LoadBackdrop(hud, m_loadAlpha);
            // The game's progress widgets are hidden so only the plain screen shows.
            SetActive(hud.m_loadingProgress, false);
            SetActive(hud.m_sleepingProgress, false);
            SetActive(hud.m_teleportingProgress, false);
        }

        // Only ever write a property when it actually has to change.
        private static void SetActive(GameObject go, bool on)
        {
            if (go != null && go.activeSelf != on) { go.SetActive(on); }
        }

        // A black canvas just beneath the game's loading screen, faded with it.
        private void LoadBackdrop(Hud hud, float alpha)
        {
            if (m_loadBack == null)
            {
                // The backdrop's order is set one below the game's root canvas so it sits just
                // beneath the loading screen; without one it falls back to -100.
                Canvas gameCanvas = hud.m_loadingScreen.GetComponentInParent<Canvas>();
                gameCanvas = gameCanvas != null ? gameCanvas.rootCanvas : null;
                m_loadBack = new GameObject("SurfLoadBack");
                Canvas canvas = m_loadBack.AddComponent<Canvas>();
                canvas.renderMode = RenderMode.ScreenSpaceOverlay;
                canvas.sortingOrder = gameCanvas != null ? gameCanvas.sortingOrder - 1 : -100;
                GameObject dark = new GameObject("Dark", typeof(RectTransform));
                dark.transform.SetParent(m_loadBack.transform, false);
                m_loadBackImage = dark.AddComponent<Image>();
                m_loadBackImage.raycastTarget = false;
                // Anchored to the whole screen with zero offsets.
                Stretch((RectTransform)dark.transform, Vector2.zero, Vector2.one);
            }
            if (m_loadBackImage != null)
            {
                // Tracks the cover's alpha each call.
                m_loadBackImage.color = new Color(0f, 0f, 0f, Mathf.Clamp01(alpha));
            }
        }

        private void EndLoadScreen()
        {
            // The backdrop and dream text are removed even if the game's screen was never shown;
            // only the game's screen reset depends on m_loadShown.
            if (m_loadBack != null)
            {
                UnityEngine.Object.Destroy(m_loadBack);
                m_loadBack = null;
                m_loadBackImage = null;
            }
            RemoveDreamText();
            if (!m_loadShown) { return; }
            m_loadShown = false;
            Hud hud = Hud.instance;
            if (hud != null && hud.m_loadingScreen != null)
            {
                hud.m_loadingScreen.alpha = 0f;
                SetActive(hud.m_teleportingProgress, false);
                hud.m_loadingScreen.gameObject.SetActive(false);
            }
        }

        // True only the first time this character starts a run.
        private bool FirstRun()
        {
            // Independent of the first-run check: with the raven story on, any stage other than 3
            // is marked as dreamed on every call.
            if (m_player != null && Plugin.RavenStory.Value && SurfStory.Stage(m_player) != 3)
            {
                SurfStory.MarkDreamed(m_player);
            }
            // The marker lives in the player's custom data, so the check is per character; with no
            // player it is never a first run.
            if (m_player == null || m_player.m_customData.ContainsKey("SnakewaySurfer.FirstRun"))
            {
                return false;
            }
            m_player.m_customData["SnakewaySurfer.FirstRun"] = "1";
            return true;
        }

        private void StartDream(string[] lines = null)
        {
            // With the intro off nothing changes, and m_dreamLines keeps whatever it held.
            if (!Plugin.DreamIntro.Value) { return; }
            m_dreamLines = lines ?? s_firstDream;
            m_dreamLine = 0;
            // Starting at -1 gives about a second of dark before the first line, since DreamAlpha
            // is 0 for negative times.
            m_dreamTime = -1f;
            // A negative value means no skip is under way.
            m_dreamSkip = -1f;
            m_dreamPortal = 0f;
            m_audio.Play(WaveSound, 0.35f, 0.7f, false);
            MakeDreamText();
        }

        // Each line fades in, stays, and fades out; a skip fades out from wherever it was.
        private float DreamAlpha()
        {
            float t = m_dreamTime;
            // Rises over DreamIn, holds for DreamStay, falls over DreamOut; e.g. halfway through
            // DreamIn it is 0.5, and after the fall it stays at 0 through DreamGap.
            float alpha = t < 0f ? 0f : t < DreamIn ? t / DreamIn : t < DreamIn + DreamStay ? 1f : 1f - (t - DreamIn - DreamStay) / DreamOut;
            alpha = Mathf.Clamp01(alpha);
            // During a skip the skip value caps the alpha, so it only falls.
            if (m_dreamSkip >= 0f) { alpha = Mathf.Min(alpha, m_dreamSkip); }
            return alpha;
        }

        private void UpdateDream(float udt, bool canInput)
        {
            // While m_dreamPortal counts down the lines pause; a confirm key ends the dream at
            // once, and when the timer runs out the text canvas is made again, which MakeDreamText
            // skips if it still exists.
            if (m_dreamPortal > 0f)
            {
                if (canInput && KeyDown(new[] { KeyCode.Space, KeyCode.Return, KeyCode.KeypadEnter }))
                {
                    m_dreamPortal = 0f;
                    EndDream();
                    return;
                }
                m_dreamPortal -= udt;
                if (m_dreamPortal <= 0f)
                {
                    m_dreamPortal = 0f;
                    MakeDreamText();
                }
                return;
            }
            m_dreamTime += udt;
            // A skip is not taken in the first 0.5 s of the first line; from the second line on it
            // is taken at any time.
            if (m_dreamSkip < 0f && canInput && (m_dreamLine > 0 || m_dreamTime > 0.5f))
            {
                if (KeyDown(new[] { KeyCode.Space, KeyCode.Return, KeyCode.KeypadEnter }))
                {
                    // The skip starts at the current alpha, so the text fades from where it is
                    // without a jump.
                    m_dreamSkip = DreamAlpha();
                }
            }
            if (m_dreamSkip >= 0f)
            {
                // Fades at 1.5 per second: from full it ends in about 0.67 s, then the dream ends.
                m_dreamSkip -= udt * 1.5f;
                if (m_dreamSkip <= 0f)
                {
                    EndDream();
                    return;
                }
            }
            else if (m_dreamTime >= DreamIn + DreamStay + DreamOut + DreamGap)
            {
                m_dreamLine++;
                m_dreamTime = 0f;
                if (m_dreamLine >= m_dreamLines.Length)
                {
                    EndDream();
                    return;
                }
            }
            if (m_dreamText != null)
            {
                // Text and alpha are written every frame, so a line change shows on the next
                // frame.
                m_dreamText.text = m_dreamLines[m_dreamLine];
                m_dreamText.alpha = DreamAlpha();
            }
        }

        /// <summary>
        /// Ends the dream by switching to the blink cover with a fresh hold, so UpdateLoad then
        /// holds for BlinkHold and opens with the wave.
        /// </summary>
        private void EndDream()
        {
            m_dreamLines = null;
            m_dreamPortal = 0f;
            RemoveDreamText();
            m_loadBlink = true;
            m_loadHeld = 0f;
            m_audio.Play(WaveSound, 0.35f, 0.8f, false);
        }

        // A black canvas on top of everything carrying a copy of the game's own dream text field.
        private void MakeDreamText()
        {
            // Only one dream canvas exists at a time.
            if (m_dreamCanvas != null) { return; }
            Hud hud = Hud.instance;
            try
            {
                m_dreamCanvas = new GameObject("SurfDream");
                Canvas canvas = m_dreamCanvas.AddComponent<Canvas>();
                canvas.renderMode = RenderMode.ScreenSpaceOverlay;
                // The high sorting order keeps it above the game's and this code's other canvases.
                canvas.sortingOrder = 30000;
                CanvasScaler scaler = m_dreamCanvas.AddComponent<CanvasScaler>();
                // Copying the game's scaler makes the copied text size match the game's; the
                // fallback scales from 1920×1080 halfway between width and height.
                CanvasScaler gameScaler = hud != null && hud.m_loadingScreen != null ? hud.m_loadingScreen.GetComponentInParent<CanvasScaler>() : null;
                if (gameScaler != null)
                {
                    scaler.uiScaleMode = gameScaler.uiScaleMode;
                    scaler.referenceResolution = gameScaler.referenceResolution;
                    scaler.screenMatchMode = gameScaler.screenMatchMode;
                    scaler.matchWidthOrHeight = gameScaler.matchWidthOrHeight;
                    scaler.scaleFactor = gameScaler.scaleFactor;
                }
                else
                {
                    scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
                    scaler.referenceResolution = new Vector2(1920f, 1080f);
                    scaler.matchWidthOrHeight = 0.5f;
                }
                GameObject dark = new GameObject("Dark", typeof(RectTransform));
                dark.transform.SetParent(m_dreamCanvas.transform, false);
                Image darkImage = dark.AddComponent<Image>();
                darkImage.color = Color.black;
                darkImage.raycastTarget = false;
                Stretch((RectTransform)dark.transform, Vector2.zero, Vector2.one);

                SleepText sleep = null;
                if (hud != null)
                {
                    // The dream field is looked for under the sleeping progress first, then
                    // anywhere in the HUD, inactive objects included.
                    sleep = hud.m_sleepingProgress != null ? hud.m_sleepingProgress.GetComponentInChildren<SleepText>(true) : null;
                    if (sleep == null)
                    {
                        sleep = hud.GetComponentInChildren<SleepText>(true);
                    }
                }
                // Without a dream field the black canvas stays but m_dreamText is null, and OnGUI
                // draws the lines with its own label instead.
                if (sleep == null || sleep.m_dreamField == null) { return; }

                GameObject copy = UnityEngine.Object.Instantiate(sleep.m_dreamField.gameObject, m_dreamCanvas.transform, false);
                copy.name = "SurfDreamText";
                // The copied SleepText components are removed at once, leaving the field driven
                // only by UpdateDream.
                foreach (SleepText own in copy.GetComponentsInChildren<SleepText>(true))
                {
                    UnityEngine.Object.DestroyImmediate(own);
                }
                // The same middle band, 12–88% across and 38–62% up, that OnGUI's fallback label
                // uses.
                Stretch((RectTransform)copy.transform, new Vector2(0.12f, 0.38f), new Vector2(0.88f, 0.62f));
                copy.SetActive(true);
                m_dreamText = copy.GetComponent<TMP_Text>();
                m_dreamText.enabled = true;
                m_dreamText.canvasRenderer.SetAlpha(1f);
                m_dreamText.text = "";
                // Starts blank and invisible; UpdateDream fills in text and alpha.
                m_dreamText.alpha = 0f;
            }
            catch (Exception e)
            {
                // On failure m_dreamText is null, so the OnGUI fallback label takes over; the
                // canvas made so far is left for RemoveDreamText.
                Plugin.Log.LogWarning("Couldn't copy the game's dream text: " + e.Message);
                m_dreamText = null;
            }
        }

        /// <summary>
        /// Fits rt to the given fractions of its parent, with zero offsets and no extra scale or
        /// rotation.
        /// </summary>
        private static void Stretch(RectTransform rt, Vector2 min, Vector2 max)
        {
            rt.anchorMin = min;
            rt.anchorMax = max;
            rt.pivot = new Vector2(0.5f, 0.5f);
            rt.offsetMin = Vector2.zero;
            rt.offsetMax = Vector2.zero;
            rt.localScale = Vector3.one;
            rt.localRotation = Quaternion.identity;
        }

        private void RemoveDreamText()
        {
            if (m_dreamCanvas != null)
            {
                UnityEngine.Object.Destroy(m_dreamCanvas);
            }
            // Both references are cleared even when the canvas was already gone.
            m_dreamCanvas = null;
            m_dreamText = null;
        }

        private void OnGUI()
        {
            // The cover counts only while loading; idle, m_loadAlpha is ignored.
            float cover = Loading ? m_loadAlpha : 0f;
            // Wave cover: the rippling view goes under the GUI, the GUI fades by 1 − cover, and
            // the warm haze goes on top.
            if (Loading && m_loadBlink)
            {
                // Texture drawing is done only on Repaint; the other IMGUI events are for layout
                // and input.
                if (Event.current.type == EventType.Repaint)
                {
                    DrawWave(cover);
                }
                s_guiAlpha = 1f - cover;
                DrawGui();
                s_guiAlpha = 1f;
                if (Event.current.type == EventType.Repaint)
                {
                    DrawWaveHaze(cover);
                }
                return;
            }
            // Otherwise the GUI and camp menu are drawn until the cover is nearly opaque at 0.98.
            if (cover < 0.98f)
            {
                s_guiAlpha = 1f - cover;
                DrawGui();
                if (m_campMenu && m_big != null)
                {
                    float scale = Screen.height / 1080f;
                    CampMenuGui(scale, Screen.width, Screen.height);
                }
                s_guiAlpha = 1f;
            }
            if (!Loading) { return; }
            // A black IMGUI fill stands in when there is no game loading screen, or while the
            // dream is shown and its canvas isn't up yet.
            if (!LoadNative() || (m_dreamLines != null && m_dreamCanvas == null && m_dreamPortal <= 0f))
            {
                Fill(new Rect(0f, 0f, Screen.width, Screen.height), new Color(0f, 0f, 0f, cover));
            }
            // The fallback label is used only when the copied text field couldn't be made.
            if (m_dreamLines != null && m_dreamPortal <= 0f && m_dreamText == null && Event.current.type == EventType.Repaint)
            {
                float scale = Screen.height / 1080f;
                if (m_dreamStyle == null)
                {
                    m_dreamStyle = new GUIStyle(GUI.skin.label) { alignment = TextAnchor.MiddleCenter, fontStyle = FontStyle.Italic, wordWrap = true };
                }
                m_dreamStyle.fontSize = Mathf.RoundToInt(36f * scale);
                m_dreamStyle.normal.textColor = new Color(0.85f, 0.83f, 0.78f, DreamAlpha());
                GUI.Label(new Rect(Screen.width * 0.12f, Screen.height * 0.38f, Screen.width * 0.76f, Screen.height * 0.24f), m_dreamLines[m_dreamLine], m_dreamStyle);
            }
        }

        private bool DrawWave(float cover)
        {
            return DrawWaveFrom(m_waveRt, cover);
        }

        // Renders the camera at half resolution into rt, for the ripple to draw from.
        internal static void CaptureWave(Camera cam, ref RenderTexture rt)
        {
            // Half the screen size in each direction; too small a screen, or a missing or disabled
            // camera, leaves rt as it was.
            int w = Screen.width / 2;
            int h = Screen.height / 2;
            if (cam == null || !cam.isActiveAndEnabled || w < 8 || h < 8) { return; }
            // The texture is rebuilt only when the screen size changes, releasing the old one
            // first.
            if (rt == null || rt.width != w || rt.height != h)
            {
                if (rt != null)
                {
                    rt.Release();
                    UnityEngine.Object.Destroy(rt);
                }
                rt = new RenderTexture(w, h, 24);
            }
            // The camera's own target is put back on both the normal and the failing path.
            RenderTexture previous = cam.targetTexture;
            try
            {
                cam.targetTexture = rt;
                cam.Render();
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("The dream ripple couldn't draw the view: " + e.Message);
                cam.targetTexture = previous;
                return;
            }
            cam.targetTexture = previous;
        }

        // The captured view drawn in horizontal bands, each swaying sideways more as the cover grows.
        internal static bool DrawWaveFrom(RenderTexture waveRt, float cover)
        {
            int w = Screen.width;
            int h = Screen.height;
            if (waveRt == null || !waveRt.IsCreated() || w < 8 || h < 8) { return false; }
            // SmoothStep eases the sway in and out; at full cover each band sways by up to 5% of
            // screen width.
            float strength = Mathf.SmoothStep(0f, 1f, cover);
            float sway = w * 0.05f * strength;
            float t = Time.unscaledTime;
            const int bands = 90;
            float bandH = h / (float)bands;
            // A dark base shows through wherever bands don't reach.
            Fill(new Rect(0f, 0f, w, h), new Color(0.12f, 0.1f, 0.14f, 1f));
            Color old = GUI.color;
            GUI.color = Color.white;
            for (int i = 0; i < bands; i++)
            {
                float top = i * bandH;
                // Two sines at different band frequencies and speeds, weighted 0.7 and 0.3, keep
                // the shift within ±sway.
                float shift = sway * (Mathf.Sin(i * 0.31f + t * 4.2f) * 0.7f + Mathf.Sin(i * 0.087f - t * 2.3f) * 0.3f);
                // GUI y runs down while texture v runs up, so the band's v range is flipped.
                Rect uv = new Rect(0f, 1f - (top + bandH) / h, 1f, bandH / h);
                // Each band is widened by sway on both sides and 1 pixel taller. Example: w = 1920
                // at full cover gives sway 96, a 2112-wide band whose left edge lies between −192
                // and 0, so no gap opens at either side.
                GUI.DrawTextureWithTexCoords(new Rect(shift - sway, top, w + 2f * sway, bandH + 1f), waveRt, uv);
            }
            GUI.color = old;
            return true;
        }

        private void DrawWaveHaze(float cover)
        {
            DrawHaze(cover);
        }

        internal static void DrawHaze(float cover)
        {
            // Alpha is cover² × 1.05, clamped: cover 0.5 gives about 0.26, and the haze is opaque
            // from about 0.976.
            Fill(new Rect(0f, 0f, Screen.width, Screen.height), new Color(1f, 0.92f, 0.76f, Mathf.Clamp01(cover * cover * 1.05f)));
        }

        private void OnDestroyWave()
        {
            // The texture is released before it is destroyed, and the field cleared so CaptureWave
            // makes a new one.
            if (m_waveRt != null)
            {
                m_waveRt.Release();
                UnityEngine.Object.Destroy(m_waveRt);
                m_waveRt = null;
            }
        }

        private bool Dueling { get { return m_duelTries > 0; } }

        private bool InCombo { get { return m_comboStep >= 0; } }

        /// <summary>
        /// Any of a duel, a combo or the recede timer counts as busy.
        /// </summary>
        private bool DuelBusy { get { return Dueling || InCombo || m_recede > 0f; } }

        // Three tries at the boss with a melee weapon; its own attacks wait meanwhile.
        private void ArmDuel()
        {
            m_duelTries = DuelTries;
            m_duelTimer = 1.1f;
            m_duelLand = -1f;
            m_iconPulse = 1f;
            // The boss's distance ahead of the player is recorded here.
            m_bossOff = m_bossZ - m_z;
            m_audio.Play("sfx_equip_start|sfx_pickable_pick", 1f, 0.9f, false);
            if (m_boss != null)
            {
                ArmForMelee(m_boss);
            }
            // Max with 99 leaves the boss attack and hit timers at least 99 s away during the
            // duel; EndDuel sets them back.
            m_bossAttackTimer = Mathf.Max(m_bossAttackTimer, 99f);
            m_bossHitTimer = Mathf.Max(m_bossHitTimer, 99f);
        }

        private void ArmForMelee(BossDef def)
        {
            // Flying bosses get ModerWeapon, silvered only if it was wielded; others get the
            // boss's own hit item.
            if (Flies(def))
            {
                if (Wield(ModerWeapon, true))
                {
                    Silver(m_wielded);
                }
                return;
            }
            Wield(def.HitItem, true);
        }

        private void EndDuel(bool spent)
        {
            m_duelTries = 0;
            m_duelLand = -1f;
            if (m_duelMarker != null)
            {
                UnityEngine.Object.Destroy(m_duelMarker);
                m_duelMarker = null;
            }
            m_bossAttackTimer = 2f;
            // A spent duel brings the boss's hit back sooner (3 s against 6 s), starts a 1.5 s
            // recede and drops the weapon; otherwise the weapon stays in hand.
            m_bossHitTimer = spent ? 3f : 6f;
            if (spent)
            {
                m_audio.Play("sfx_wood_break|sfx_unarmed_blocked", 1f, 0.8f, false);
                m_recede = 1.5f;
                Unwield();
            }
        }
    }
}
