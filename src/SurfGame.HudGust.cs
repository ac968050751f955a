using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.Rendering;

namespace SnakewaySurfer
{
    internal sealed partial class SurfGame : MonoBehaviour
    {
        private void DrawGui()
        {
            // Scale against a 1080-pixel-high screen. At 720 px k is 0.667, so the big font is 48.
            float k = Screen.height / 1080f;
            // The styles copy GUI.skin, which is only readable inside OnGUI, so they are built
            // here once. Sizes are reassigned every call so a resolution change takes effect.
            if (m_big == null)
            {
                m_big = new GUIStyle(GUI.skin.label)
                {
                    alignment = TextAnchor.MiddleCenter,
                    fontStyle = FontStyle.Bold
                };
                m_mid = new GUIStyle(GUI.skin.label)
                {
                    alignment = TextAnchor.MiddleCenter,
                    fontStyle = FontStyle.Bold,
                    wordWrap = true
                };
                m_small = new GUIStyle(GUI.skin.label)
                {
                    alignment = TextAnchor.UpperLeft,
                    fontStyle = FontStyle.Bold
                };
            }
            m_big.fontSize = Mathf.RoundToInt(72f * k);
            m_mid.fontSize = Mathf.RoundToInt(34f * k);
            m_small.fontSize = Mathf.RoundToInt(26f * k);
            // Everything biome-related waits until m_biomes has entries, so BiomeAt is never asked
            // about an empty list.
            bool atSea = m_biomes.Count > 0 && (m_atSea || SegAt(m_z).Sea);
            string hud = m_biomes.Count > 0 ? Progress.Describe(BiomeAt(m_z), StarsAt(m_z), atSea) : "";
            string extra = m_biomes.Count > 0 ? StretchHud() : "";
            // Lives show only when the run started with more than one or the player holds more
            // than one.
            string livesText = Plugin.StartLives > 1 || m_lives > 1 ? $"   ·   lives {m_lives}" : "";
            string text = $"{hud}\n{m_z:0} m   ·   {m_coins} coins   ·   {m_speed:0.0} m/s{extra}";
            if (m_livesFlash > 0f && livesText.Length > 0)
            {
                if (m_smallRich == null) m_smallRich = new GUIStyle(m_small) { richText = true };
                m_smallRich.fontSize = m_small.fontSize;
                // The tint is at full strength while m_livesFlash is 0.667 or more, then eases
                // back to white.
                Color tint = Color.Lerp(Color.white, new Color(1f, 0.8f, 0.25f), Mathf.Clamp01(m_livesFlash * 1.5f));
                // The shadow is drawn from the plain text so the colour tags never show in it.
                ShadowedRich(new Rect(24f * k, 18f * k, 1400f * k, 200f * k), text + livesText, text + "<color=#" + ColorUtility.ToHtmlStringRGB(tint) + ">" + livesText + "</color>", m_smallRich);
            }
            else Shadowed(new Rect(24f * k, 18f * k, 1400f * k, 200f * k), text + livesText, m_small);
            // The bar sits below the measured height of the text plus an 8·k gap, so it moves down
            // when the line wraps.
            HealthBarGui(26f * k, 18f * k + m_small.CalcHeight(new GUIContent(text + livesText), 1400f * k) + 8f * k, k);
            if (m_coinPop > 0f)
            {
                m_coinPop -= Time.deltaTime;
                // The outer alpha is saved and restored around the pop, so the fade touches only
                // this label.
                float f = s_guiAlpha; s_guiAlpha *= Mathf.Clamp01(m_coinPop / 0.4f);
                if (m_smallGold == null) m_smallGold = new GUIStyle(m_small) { richText = true };
                m_smallGold.fontSize = m_small.fontSize;
                string pop = $"+{m_coinPopAmount}";
                // The label rises 30·k pixels per second once m_coinPop falls below 0.8. At
                // m_coinPop 0.3 and k 1 it sits 15 px higher.
                ShadowedRich(new Rect(24f * k + 160f * k, 18f * k + 2f * k - (0.8f - m_coinPop) * 30f * k, 200f * k, 60f * k), pop, "<color=#FFD24A>" + pop + "</color>", m_smallGold);
                s_guiAlpha = f;
            }
            float screenW = Screen.width;
            float screenH = Screen.height;
            // The in-run overlays are drawn once per repaint, and not on the crash or menu screens.
            if (m_state != State.Crashed && m_state != State.Menu && Event.current.type == EventType.Repaint)
            {
                HudGui(k, screenW, screenH);
                AbilityIconsGui(24f * k, 84f * k, k);
                WetGui(24f * k, 118f * k, k);
                TotemGui(k);
            }
            if (m_shopOpen && m_state == State.Running) ShopGui(k, screenW, screenH);

            switch (m_state)
            {
                case State.Countdown:
                    {
                        // CeilToInt shows 3 with 2.3 s left. "Run!" appears once the time reaches
                        // zero.
                        int n = Mathf.CeilToInt(Plugin.Countdown.Value - m_stateTime);
                        Shadowed(new Rect(0f, screenH * 0.25f, screenW, 120f * k), n > 0 ? n.ToString() : "Run!", m_big);
                        // The count check comes before m_segments[0] is read. A shore start shows
                        // the boat controls instead.
                        if (m_segments.Count > 0 && m_segments[0].Shore)
                            Shadowed(new Rect(screenW * 0.15f, screenH * 0.62f, screenW * 0.7f, 200f * k),
                                $"Run down to the longship, then:\nA / D: steer     W / S: sail (oars, half, full)     {KeyName(Plugin.ThrowKey.Value)}: ballista\n{KeyName(Plugin.BlockKey.Value)}: block (tap just before a hit to parry)     {Plugin.ExitKey.Value}: stop",
                                m_mid);
                        else
                            Shadowed(new Rect(screenW * 0.15f, screenH * 0.62f, screenW * 0.7f, 200f * k),
                                $"A / D or ←/→: change lane     W / Space: jump     S / Ctrl: slide\n{Plugin.SprintKey.Value}: sprint     {KeyName(Plugin.BlockKey.Value)}: block (tap just before a hit to parry)\n{Plugin.ExitKey.Value}: stop running",
                                m_mid);
                        break;
                    }

                case State.Running:
                    if (m_aimTime > 0f)
                        AimGui(k, screenW, screenH);
                    else if (m_bannerTime > 0f)
                    {
                        // Shown when paused, or when the raven is silent and the banner is either
                        // kept or popups are enabled.
                        if (m_paused || (!RavenTalks && (m_bannerKeep || Plugin.PopupText.Value)))
                            Shadowed(new Rect(0f, screenH * 0.2f - 90f * k, screenW, 300f * k), m_banner, m_big);
                    }
                    // The coach's speech bubble. Under the banner, over the lanes.
                    if (m_aimTime <= 0f && !m_paused)
                        RavenGui(k, screenW, screenH);
                    if (m_aimTime <= 0f && m_hint.Length > 0 && Plugin.PopupText.Value)
                        Shadowed(new Rect(0f, screenH * 0.52f, screenW, 120f * k), m_hint, m_big);
                    break;

                case State.Crashed:
                    Shadowed(new Rect(screenW * 0.1f, screenH * 0.2f, screenW * 0.8f, 120f * k), m_crashText, m_mid);
                    // This requires m_highestBiome to be a valid index into m_biomes when the run
                    // crashes.
                    Shadowed(new Rect(screenW * 0.1f, screenH * 0.32f, screenW * 0.8f, 300f * k), $"{m_z:0} m, {m_coins} coins, reached {m_biomes[m_highestBiome].Def.Name}\n\n{m_rewardText}", m_mid);
                    {
                        var (biome, stars, sea) = CrashPlace();
                        // The checkpoint option is listed only when CanResume allows that spot.
                        string checkpoint = CanResume(biome, stars, sea) ? "     C: from the checkpoint" : "";
                        Shadowed(new Rect(screenW * 0.05f, screenH * 0.7f, screenW * 0.9f, 100f * k), $"Space: run again     R: retry {Progress.Describe(biome, stars, sea)}{checkpoint}     M: pick a start     {Plugin.ExitKey.Value}: back to the longhouse", m_mid);
                    }
                    break;

                case State.Menu:
                    MenuGui(k, screenW, screenH);
                    break;
            }
        }

        // A label with its drop shadow, faded by s_guiAlpha; the rich text carries its own colours.
        private static void ShadowedRich(Rect r, string plain, string rich, GUIStyle style)
        {
            // The style's colour is restored afterwards because callers share the style. The
            // shadow offset is a fixed 2 px, not scaled by k.
            Color old = style.normal.textColor;
            style.normal.textColor = new Color(0f, 0f, 0f, 0.8f * s_guiAlpha);
            GUI.Label(new Rect(r.x + 2f, r.y + 2f, r.width, r.height), plain, style);
            style.normal.textColor = new Color(1f, 1f, 1f, s_guiAlpha);
            GUI.Label(r, rich, style);
            style.normal.textColor = old;
        }

        private static void Shadowed(Rect r, string text, GUIStyle style)
        {
            Color old = style.normal.textColor;
            style.normal.textColor = new Color(0f, 0f, 0f, 0.8f * s_guiAlpha);
            GUI.Label(new Rect(r.x + 2f, r.y + 2f, r.width, r.height), text, style);
            style.normal.textColor = new Color(1f, 1f, 1f, s_guiAlpha);
            GUI.Label(r, text, style);
            style.normal.textColor = old;
        }

        // The gust's two flat shapes: a round disc or a spike. Every triangle is added a second
        // time with the opposite winding, so the shape shows from both sides.
        private static Mesh GustMesh(bool spike)
        {
            var v = new List<Vector3>();
            var t = new List<int>();
            if (spike)
            {
                // A triangle flaring to a point along +Y.
                v.Add(new Vector3(-0.5f, 0f, 0f)); v.Add(new Vector3(0f, 1f, 0f)); v.Add(new Vector3(0.5f, 0f, 0f));
                t.AddRange(new int[] { 0, 1, 2 });
            }
            else
            {
                // A fan of 22 vertices around the centre.
                v.Add(Vector3.zero);
                for (int i = 0; i < 22; i++)
                {
                    float a = i * Mathf.PI * 2f / 22f;
                    v.Add(new Vector3(Mathf.Cos(a) * 0.5f, Mathf.Sin(a) * 0.5f, 0f));
                }
                for (int i = 0; i < 22; i++)
                    t.AddRange(new int[] { 0, 1 + (i + 1) % 22, 1 + i });
            }
            // The count is taken before the loop so the reversed copies appended below are not
            // walked again. Reading t.Count live would make the loop chase its own additions
            // without end.
            int n = t.Count;
            // Swapping the second and third index reverses the winding. Each face then exists once
            // per side, so back-face culling never hides the shape.
            for (int i = 0; i < n; i += 3) t.AddRange(new int[] { t[i], t[i + 2], t[i + 1] });
            Mesh m = new Mesh { name = spike ? "GustSpike" : "GustDisc" };
            m.SetVertices(v); m.SetTriangles(t, 0); m.RecalculateNormals(); m.RecalculateBounds();
            return m;
        }

        // One of the gust's inks: a flat material with its own queue.
        private Material GustMaterial(Color c, int queue)
        {
            Shader sh = Shader.Find("Sprites/Default");
            // Only the Sprites/Default material gets a render queue. In the fallbacks the
            // body-over-ink order set by 3101 / 3100 is not applied.
            if (sh != null) return new Material(sh) { color = c, renderQueue = queue };
            Shader un = Shader.Find("Unlit/Color");
            return un != null && un.isSupported ? new Material(un) { color = c } : SolidTint(c);
        }

        // A part of the gust: a cloud puff (a disc) or a streak (a spike), two shapes - a dark
        // one a little larger behind, a white one on top. The meshes are shared and built once.
        private Transform GustPart(Transform parent, bool spike, Material body, Material ink)
        {
            Transform part = new GameObject(spike ? "Spike" : "Puff").transform;
            part.gameObject.layer = m_layer;
            part.SetParent(parent, false);
            // Both meshes are static and built on first use, then shared by every part. RemoveGust
            // leaves them in place.
            Mesh mesh = spike ? (s_gustSpike ?? (s_gustSpike = GustMesh(true))) : (s_gustDisc ?? (s_gustDisc = GustMesh(false)));
            bool[] bodies = { false, true };
            for (int pass = 0; pass < 2; pass++)
            {
                GameObject go = new GameObject("Shape") { layer = m_layer };
                go.transform.SetParent(part, false);
                // The ink lies a hair behind the body; the body draws on top.
                go.transform.localPosition = new Vector3(0f, bodies[pass] ? 0f : (spike ? -0.06f : 0f), bodies[pass] ? 0f : 0.03f);
                go.transform.localScale = spike
                    ? (bodies[pass] ? new Vector3(1f, 1f, 1f) : new Vector3(1.45f, 1.14f, 1f))
                    : (bodies[pass] ? new Vector3(1f, 1f, 1f) : new Vector3(1.16f, 1.16f, 1f));
                go.AddComponent<MeshFilter>().sharedMesh = mesh;
                Renderer r = go.AddComponent<MeshRenderer>();
                r.sharedMaterial = bodies[pass] ? body : ink;
                r.shadowCastingMode = ShadowCastingMode.Off;
                r.receiveShadows = false;
            }
            return part;
        }

        // Builds the gust the first time one comes for us: a cloud of puffs, a row of spikes
        // and a trail of dots, hidden until it is needed.
        private void BuildGust()
        {
            m_gust = new GameObject("SurfGust");
            m_gust.layer = m_layer;
            m_gust.transform.SetParent(transform, false);
            Material body = GustMaterial(new Color(0.92f, 0.91f, 0.88f, 0.94f), 3101);
            Material ink = GustMaterial(new Color(0.08f, 0.07f, 0.09f, 0.85f), 3100);
            // The flip for travel away from +X lives on a child, so the rolling scale in
            // UpdateGust doesn't fight it.
            m_gustFlip = new GameObject("Flip").transform;
            m_gustFlip.SetParent(m_gust.transform, false);
            m_gustSoft = new GameObject("Cloud").transform;
            m_gustSoft.SetParent(m_gustFlip, false);
            m_gustSharp = new GameObject("Gusts").transform;
            m_gustSharp.SetParent(m_gustFlip, false);
            m_gustTrail = new GameObject("Curl").transform;
            m_gustTrail.SetParent(m_gustFlip, false);
            // Positions are where the blobs sit, in multiples of their radius, with their size:
            // one big round head with its satellites around it and a tail that peters out.
            float[,] puffs =
                {
                    { 0f, 0f, 1f },          // the head, the biggest
                    { 0.45f, 0.35f, 0.75f }, { -0.42f, 0.12f, 0.62f },
                    { 0.2f, 0.78f, 0.55f },  // a wisp over the top
                    { -0.15f, -0.32f, 0.72f }, { 0.58f, -0.26f, 0.6f },
                    { 0.98f, 0.95f, 0.2f }, { 1.2f, 0.62f, 0.13f }, // the tail that peters out
                    { -0.75f, -0.5f, 0.15f },
                };
            for (int i = 0; i < puffs.GetLength(0); i++)
                m_gustBlobs.Add((GustPart(m_gustSoft, false, body, ink),
                                 new Vector2(puffs[i, 0], puffs[i, 1]), puffs[i, 2]));
            // Four spikes: position across, length and thickness.
            float[,] spikes = { { -0.55f, 0.85f, 0.36f }, { -0.18f, 1.3f, 0.4f }, { 0.2f, 1.05f, 0.38f }, { 0.55f, 0.7f, 0.32f } };
            for (int i = 0; i < spikes.GetLength(0); i++)
                m_gustSpikes.Add((GustPart(m_gustSharp, true, body, ink),
                                  new Vector2(spikes[i, 0], 0f), spikes[i, 1], spikes[i, 2]));
            for (int i = 0; i < 12; i++)
                m_gustDots.Add(GustPart(m_gustTrail, false, body, ink));
            m_gust.SetActive(false);
        }

        /// <summary>
        /// Gives a value in [-0.5, 0.5) that is fixed for a given (a, b) pair. The jitter therefore
        /// holds still between boil steps. Swapping the arguments gives x and y their own offsets.
        /// </summary>
        private static float GustHash(int a, int b)
        {
            return Mathf.Repeat(Mathf.Sin(a * 12.9898f + b * 78.233f) * 43758.547f, 1f) - 0.5f;
        }

        // Drives the gust while a corner is coming: it fills out as the player nears the corner,
        // then, once the corner is armed, it dissolves.
        private void UpdateGust(CryptRun c)
        {
            int ci = NextCorner();
            float dt = Time.deltaTime;

            // Once the corner the gust belongs to is armed, the gust dissolves.
            bool armedNow = m_gustCorner >= 0 && m_gustCorner < c.Armed.Count && c.Armed[m_gustCorner];
            // m_gustGone is -1 while holding and counts seconds once dissolving. It only starts if
            // the gust is actually showing, so an armed corner with no visible gust just hides it.
            if (m_gustGone < 0f && armedNow && m_gust != null && m_gust.activeSelf) m_gustGone = 0f;
            if (m_gustGone >= 0f)
            {
                m_gustGone += dt;
                // After 0.55 s the corner is forgotten, so the next corner can claim the gust.
                if (m_gustGone > GustGoneTime) { m_gustGone = -1f; m_gustCorner = -1; }
            }

            // The window opens TurnWindow + 14 m before the corner. c.Armed[ci] is only read once
            // ci >= 0 has passed.
            bool due = m_gustGone < 0f && ci >= 0 && !c.Armed[ci]
                       && m_z > c.Corners[ci] - TurnWindow - 14f && m_cryptBonk < 0f;
            // A new corner forces a fresh placement in its own frame.
            if (due && m_gustCorner != ci) { m_gustCorner = ci; m_gustPlaced = false; }
            // When nothing is due and nothing is dissolving, the gust is hidden. A dissolve runs
            // to its end even after the gust stops being due.
            if (!due && m_gustGone < 0f)
            {
                if (m_gust != null && m_gust.activeSelf) m_gust.SetActive(false);
                return;
            }
            if (m_gust == null) BuildGust();
            if (!m_gust.activeSelf) m_gust.SetActive(true);

            // This uses m_gustCorner, not ci, so a dissolving gust stays on the corner it belonged
            // to even after NextCorner moves on.
            int gci = m_gustCorner;
            float gcorner = c.Corners[gci];
            int gdir = c.Dirs[gci];
            float at = Time.time;
            // InverseLerp runs from the window's start to TurnPoint short of the corner. Midway
            // between them k is 0.5, and it is clamped at both ends.
            float k = Mathf.Clamp01(Mathf.InverseLerp(gcorner - TurnWindow - 14f, gcorner - TurnPoint, m_z)); // 0 approaching, 1 here

            // Placed in the corner's own frame, just past the turn and up above the floor.
            float gone = m_gustGone >= 0f ? Mathf.Clamp01(m_gustGone / GustGoneTime) : 0f; // 0 holding, 1 gone
            // Position and flip are set only while holding. During the dissolve the gust stays
            // where it was last placed.
            if (m_gustGone < 0f)
            {
                Transform frame = CryptFrameAt(gcorner - 1f);
                m_gust.transform.position = frame.TransformPoint(new Vector3(0f, c.Floor + 3.2f, gcorner + 0.6f));
                m_gustPlaced = true;
                // Positive when the corner's turn direction points along camera right. Otherwise
                // the child is mirrored in x.
                float flip = Vector3.Dot(frame.TransformDirection(new Vector3(gdir, 0f, 0f)), m_camera.transform.right);
                m_gustFlip.localScale = new Vector3(flip >= 0f ? 1f : -1f, 1f, 1f);
            }
            // Facing the camera, so it reads the same whichever way the corner turns.
            m_gust.transform.rotation = m_camera.transform.rotation;
            m_gust.transform.localScale = Vector3.one * (2.1f * (1f - 0.6f * gone * gone));

            // The boil: every 0.11 s the puffs are reseeded from a frame count, not the clock.
            if (at >= m_gustBoilAt) { m_gustBoilAt = at + 0.11f; m_gustBoil++; }
            float dens = Mathf.Lerp(1f, 0.45f, k) * (1f - gone);
            // While dissolving the cloud squashes, stretches upward and drifts back.
            Vector3 stretch = gone > 0f ? new Vector3(1f - 0.55f * gone, 1f + 0.35f * gone, 1f) : Vector3.one;
            m_gustSoft.localPosition = new Vector3(-1.05f + Mathf.Sin(at * 1.6f) * 0.25f - 0.8f * gone, 0.05f, 0f);
            m_gustSoft.localScale = stretch;
            for (int i = 0; i < m_gustBlobs.Count; i++)
            {
                var (t, p, s) = m_gustBlobs[i];
                float scale = s * dens * (1f + 0.1f * Mathf.Sin(at * 2.4f + i * 1.3f));
                t.localPosition = new Vector3(p.x + GustHash(m_gustBoil, i) * 0.06f, p.y + GustHash(i, m_gustBoil) * 0.06f, 0f);
                // Kept above zero: dens reaches 0 when gone hits 1.
                t.localScale = Vector3.one * Mathf.Max(0.001f, scale);
            }
            // The spikes grow as the corner nears, and their length pulses so they leap.
            float grow = Mathf.Lerp(0.55f, 1.35f, k) * (1f - gone * 0.8f);
            m_gustSharp.localPosition = new Vector3(0.85f + 3.5f * gone * gone, -0.15f, 0f);
            for (int i = 0; i < m_gustSpikes.Count; i++)
            {
                var (t, p, len, thick) = m_gustSpikes[i];
                float leap = len * grow * (0.72f + 0.38f * Mathf.Abs(Mathf.Sin(at * 4.2f + i * 1.9f)));
                t.localPosition = new Vector3(p.x + GustHash(m_gustBoil, i + 20) * 0.05f, p.y, 0f);
                t.localRotation = Quaternion.Euler(0f, 0f, -16f - 12f * Mathf.Sin(at * 3.1f + i) - 20f * gone);
                t.localScale = new Vector3(Mathf.Max(0.001f, thick * Mathf.Lerp(0.8f, 1.1f, k)), Mathf.Max(0.001f, leap), 1f);
            }
            // The dots ride a curved path with a small spiral on it, growing and shrinking
            // as they go, faster while the gust dissolves.
            float wink = Mathf.Lerp(0.6f, 1.2f, k) * (1f - gone);
            for (int i = 0; i < m_gustDots.Count; i++)
            {
                // The i / 12 offset spreads the dots evenly along the path. They travel 0.7 path
                // lengths a second, up to 2.7 at the end of the dissolve.
                float u = Mathf.Repeat(at * (0.7f + gone * 2f) + (float)i / m_gustDots.Count, 1f);
                Vector2 A = new Vector2(-0.6f, 0.5f), B = new Vector2(0.9f, 1.4f), C = new Vector2(2.9f, 0.35f);
                // A quadratic Bézier from A through B toward C.
                Vector2 p = (1f - u) * (1f - u) * A + 2f * (1f - u) * u * B + u * u * C;
                // Three full turns over the path, with the spiral radius growing with u.
                float a2 = u * 6f * Mathf.PI;
                p += new Vector2(Mathf.Cos(a2), Mathf.Sin(a2)) * (0.22f * u);
                m_gustDots[i].localPosition = new Vector3(p.x, p.y, 0f);
                // sin(u·π) is 0 at both ends, so each dot swells from nothing and shrinks back
                // before it wraps round.
                m_gustDots[i].localScale = Vector3.one * Mathf.Max(0.001f, 0.3f * Mathf.Sin(u * Mathf.PI) * wink);
            }

            // The whoosh fires only while holding and inside TurnWindow. It plays at most once per
            // 1.5 s, kept on the run object c.
            if (m_gustGone < 0f && m_z >= gcorner - TurnWindow && at >= c.NextWhoosh)
            {
                c.NextWhoosh = at + 1.5f;
                m_audio.Play("sfx_dodge", 0.45f, UnityEngine.Random.Range(0.55f, 0.65f), false);
            }
        }

        private void RemoveGust()
        {
            if (m_gust != null) UnityEngine.Object.Destroy(m_gust);
            m_gust = null;
            m_gustBlobs.Clear();
            m_gustSpikes.Clear();
            m_gustDots.Clear();
            m_gustCorner = -1;
            m_gustGone = -1f;
        }

        // One vertical strip: 1 wide across, from the road (y 0) up to y 1; UpdateHaze scales it.
        // UVs run along u 0..1 and height v 0 at road.
        private static Mesh HazeMesh()
        {
            Mesh m = new Mesh { name = "SurfHaze" };
            m.vertices = new[] { new Vector3(-0.5f, 0f, 0f), new Vector3(0.5f, 0f, 0f), new Vector3(-0.5f, 1f, 0f), new Vector3(0.5f, 1f, 0f) };
            m.uv = new[] { new Vector2(0f, 0f), new Vector2(1f, 0f), new Vector2(0f, 1f), new Vector2(1f, 1f) };
            m.triangles = new[] { 0, 2, 1, 1, 2, 3 };
            m.RecalculateBounds();
            // Pad the bounds so the flat strip is not culled.
            m.bounds = new Bounds(m.bounds.center, m.bounds.size + Vector3.one * 2f);
            return m;
        }

        // A tall, narrow gradient: a solid band near the road, then smoothly to nothing at the top.
        private static Texture2D HazeTexture()
        {
            // Four columns are enough because the gradient varies only with height.
            const int w = 4, h = 64;
            Texture2D t = new Texture2D(w, h, TextureFormat.RGBA32, false) { wrapMode = TextureWrapMode.Clamp, name = "SurfHaze" };
            Color[] px = new Color[w * h];
            for (int y = 0; y < h; y++)
            {
                float v = y / (float)(h - 1);
                // Opaque up to v 0.45, then smoothly to 0. At v 0.725 alpha is 0.5.
                float a = v < 0.45f ? 1f : 1f - Mathf.SmoothStep(0f, 1f, (v - 0.45f) / 0.55f);
                for (int x = 0; x < w; x++)
                    px[y * w + x] = new Color(1f, 1f, 1f, a);
            }
            t.SetPixels(px);
            t.Apply(false);
            return t;
        }

        // The haze: a few vertical strips out along the way, each its own plane, so the fog has depth.
        private void BuildHaze()
        {
            Shader sh = Shader.Find("Sprites/Default");
            // Without the shader no strips are built. m_haze stays null and the build is retried
            // next frame.
            if (sh == null) return;
            if (s_hazeMesh == null) s_hazeMesh = HazeMesh();
            if (s_hazeTex == null) s_hazeTex = HazeTexture();
            m_haze = new Transform[s_hazeAt.Length];
            m_hazeMats = new Material[s_hazeAt.Length];
            for (int i = 0; i < s_hazeAt.Length; i++)
            {
                GameObject go = new GameObject("SurfHaze" + i) { layer = m_layer };
                go.transform.SetParent(transform, false);
                go.AddComponent<MeshFilter>().sharedMesh = s_hazeMesh;
                Renderer r = go.AddComponent<MeshRenderer>();
                // A fresh material per strip: the queue differs per strip, and the fades are
                // animated per strip through the material's color alpha.
                Material mat = new Material(sh) { mainTexture = s_hazeTex, renderQueue = 3010 - i };
                r.sharedMaterial = mat;
                r.shadowCastingMode = ShadowCastingMode.Off;
                r.receiveShadows = false;
                m_haze[i] = go.transform;
                m_hazeMats[i] = mat;
            }
        }

        // Per frame: each strip sits on the road ahead of the camera, upright and facing along
        // the camera's ground heading, tinted with the fog colour.
        private void UpdateHaze()
        {
            if (!Plugin.DistanceHaze.Value || m_camera == null || CryptCovers(m_z) || Plugin.FogStrength.Value <= 0f || m_seaBlend >= 0.99f)
            {
                if (m_haze != null) foreach (Transform t in m_haze) t.gameObject.SetActive(false);
                return;
            }
            if (m_haze == null) { BuildHaze(); if (m_haze == null) return; }
            Vector3 dir = m_camFinalRot * Vector3.forward;
            dir.y = 0f;
            // A straight-down camera has no ground heading, so +Z is used.
            if (dir.sqrMagnitude < 0.001f) dir = Vector3.forward;
            dir.Normalize();
            // Half the horizontal span of the view per unit of distance.
            float aspect = m_camera.aspect > 0.1f ? m_camera.aspect : 16f / 9f;
            // Unity's FOV is vertical. At 60° and 16:9 this gives about 1.03 of half-width per
            // unit of distance.
            float half = Mathf.Tan(Fov * 0.5f * Mathf.Deg2Rad) * aspect;
            // The strips' opacity follows the fog density, clamped to 0.5..1.6 and scaled by the
            // configured fog strength.
            float thick = Mathf.Clamp(FogDensity / Mathf.Max(1e-3f, 0.011f * ViewFog), 0.5f, 1.6f) * Mathf.Clamp(Plugin.FogStrength.Value, 0f, 2f);
            Color col = FogColor;
            for (int i = 0; i < m_haze.Length; i++)
            {
                float d = AheadDistance * s_hazeAt[i];
                Vector3 c = m_camFinal + dir * d;
                float y = StagePoint(new Vector3(0f, RoadY(m_z + d), m_z + d)).y;
                float drop = d * 0.35f;
                Transform t = m_haze[i];
                t.gameObject.SetActive(true);
                // drop is 0.35·d tall. The base sits 0.0975·d below the road height there.
                t.position = new Vector3(c.x, y + d * 0.06f - drop * 0.45f, c.z);
                t.rotation = Quaternion.LookRotation(dir);
                // The strip is 1.5 times the view width at its distance, plus one ground tile.
                t.localScale = new Vector3(2f * d * half * 1.5f + GroundTile, drop, 1f);
                // The strips fade to nothing as m_seaBlend nears 1.
                m_hazeMats[i].color = new Color(col.r, col.g, col.b, Mathf.Clamp01(s_hazeAlpha[i] * thick) * (1f - m_seaBlend));
            }
        }

        /// <summary>
        /// Stamina never tops out below 10, whatever is configured.
        /// </summary>
        private static float MaxStamina => Mathf.Max(10f, Plugin.MaxStamina.Value);

        // Pays for a roll; when short of stamina, plays a refusal sound and reports false.
        private bool SpendRollStamina()
        {
            // With meadstam a base cost of 20 becomes 10 before the wet multiplier.
            float cost = Plugin.RollStamina.Value * (Has("meadstam") ? 0.5f : 1f) * WetStaminaCost;
            // A zero or negative cost always succeeds and leaves stamina untouched.
            if (cost <= 0f) return true;
            if (m_stamina < cost)
            {
                m_staminaShort = Time.time;
                m_audio.Play("sfx_gui_inventory_close|sfx_gui_button", 0.6f, 0.7f, false);
                return false;
            }
            m_stamina -= cost;
            // Spending resets the idle timer.
            m_staminaIdle = 0f;
            return true;
        }

        private void ResetMoves()
        {
            m_stamina = MaxStamina;
            m_staminaIdle = 0f;
            m_sprinting = false;
            m_blocking = false;
            // Sets the last block press far in the past, so no parry window is open.
            m_blockPressed = -99f;
            m_guardDown = 0f;
            m_blockSlow = 0f;
            m_blockXp = 0f;
            m_dodgeXp = 0f;
            m_screenFlash = 0f;
            m_iconPulse = 0f;
            AvatarBool("blocking", false);
        }
    }
}
