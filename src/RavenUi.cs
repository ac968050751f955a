/*
 * Renders a character template offscreen into a cached 256-pixel portrait and draws it each
 * repaint inside a procedurally built disc and ring, with a typed-out speech bubble underneath.
 * Portrait poses a copy of the template on its own layer and frames a camera from the mesh bounds.
 * It renders twice through Shot to recover alpha, then destroys the copy and the rig in finally.
 * Disc and Bubble build their textures once and keep them in static fields, while Bubble rescales
 * its shared style on every call. Draw only paints during Repaint events.
 */
#nullable disable
using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using UnityEngine.Rendering;

namespace SnakewaySurfer;

/// Portraits of the speakers, rendered once and cached, and the medallions and bubbles drawn with them.
internal static class RavenUi
{
    /// A square render of the character, transparent behind it.
    /// The two passes over black and white give the alpha; the colour is then divided back out of it.
    public static Texture2D Portrait(GameObject template)
    {
        if (template == null) return null;
        // Failed renders that reach the end store null here too, so such a template returns null
        // without rendering again.
        if (s_portraits.TryGetValue(template, out var cut)) return cut;
        cut = null;

        GameObject actor = null;
        GameObject rig = null;
        RenderTexture rt = null;
        // Shot changes RenderTexture.active, so the previous target is kept and restored in
        // finally.
        var prev = RenderTexture.active;
        try
        {
            // Every child goes onto the configured layer because the camera and both lights are
            // masked to that layer alone.
            var layer = Plugin.RenderLayer.Value;
            actor = UnityEngine.Object.Instantiate(template);
            actor.SetActive(true);
            foreach (var child in actor.GetComponentsInChildren<Transform>(true))
                child.gameObject.layer = layer;
            actor.transform.position = new Vector3(0f, -6000f, 0f);

            actor.transform.rotation = Quaternion.Euler(0f, SurfStory.HeadYaw(actor) - 20f, 0f);
            var animator = actor.GetComponentInChildren<Animator>();
            // Advancing the animator half a second evaluates a pose before the bounds are
            // measured.
            if (animator != null) { animator.Rebind(); animator.Update(0.5f); }
            foreach (var smr in actor.GetComponentsInChildren<SkinnedMeshRenderer>(true))
                smr.updateWhenOffscreen = true;

            // Returning here skips the cache write at the end, so a template without usable bounds
            // is tried again on the next call.
            if (!Pictures.MeshBounds(actor, out var b) || b.size.y < 0.01f) return null;

            rig = new GameObject("RavenPortraitRig");
            var cam = rig.AddComponent<Camera>();
            cam.enabled = false;
            cam.clearFlags = CameraClearFlags.SolidColor;
            cam.backgroundColor = new Color(0, 0, 0, 0);
            cam.cullingMask = 1 << layer;
            cam.fieldOfView = 24f;
            cam.allowHDR = false;
            // Distance fits the largest extent into the vertical view: at 24 degrees halfH is tan
            // 12° ≈ 0.213, so r = 1 gives dist ≈ 1/0.213 × 1.05 ≈ 4.94.
            var halfH = Mathf.Tan(cam.fieldOfView * 0.5f * Mathf.Deg2Rad);
            var r = Mathf.Max(b.extents.y, b.extents.x, b.extents.z);
            var dist = r / halfH * 1.05f;
            cam.nearClipPlane = 0.05f;
            cam.farClipPlane = dist + r * 4;
            // The camera sits on the +z side of the bounds, raised by 0.15 r, and looks back at
            // their centre.
            rig.transform.position = b.center + new Vector3(0f, r * 0.15f, dist);
            rig.transform.rotation = Quaternion.LookRotation(b.center - rig.transform.position);

            var key = new GameObject("Key").AddComponent<Light>();
            key.transform.SetParent(rig.transform, false);
            key.transform.rotation = Quaternion.Euler(35, 200, 0);
            key.type = LightType.Directional;
            key.intensity = 1.5f;
            key.cullingMask = 1 << layer;
            var rim = new GameObject("Rim").AddComponent<Light>();
            rim.transform.SetParent(rig.transform, false);
            rim.transform.rotation = Quaternion.Euler(20, 20, 0);
            rim.type = LightType.Directional;
            rim.intensity = 1.2f;
            rim.color = new Color(0.7f, 0.82f, 1f);
            rim.cullingMask = 1 << layer;

            rt = RenderTexture.GetTemporary(256, 256, 24, RenderTextureFormat.ARGB32);
            cam.renderingPath = RenderingPath.Forward;
            cam.targetTexture = rt;
            var fog = RenderSettings.fog;
            // Fog over the portrait is a grey patch.
            RenderSettings.fog = false;
            // The two renders must use the same pose and lights, since alpha is read from how far
            // each pixel moves between a black and a white background.
            var black = Shot(cam, rt, Color.black, 256);
            var white = Shot(cam, rt, Color.white, 256);
            RenderSettings.fog = fog;
            cam.targetTexture = null;

            var pix = new Color32[black.Length];
            var n = 0;
            for (var i = 0; i < pix.Length; i++)
            {
                var a = black[i]; var b1 = white[i];
                // An opaque pixel is identical in both shots, so the difference is 0 and alpha is
                // 255. A fully clear one goes from 0 to 255 in each channel, giving 765 / 3 = 255
                // and alpha 0. Byte channels promote to int, so the division truncates.
                var alpha = Mathf.Clamp(255 - (b1.r - a.r + (b1.g - a.g) + (b1.b - a.b)) / 3, 0, 255);
                // Near-transparent pixels are cleared and not counted in n.
                if (alpha < 3) { pix[i] = new Color32(0, 0, 0, 0); continue; }
                n++;
                // Dividing the over-black colour by alpha undoes its darkening, then it is
                // brightened by 1.35 with a small offset: alpha 255 and red 100 give 100 × 1.35 +
                // 12 = 147.
                var boost = 255f / alpha * 1.35f;
                pix[i] = new Color32(
                    (byte)Mathf.Min(255, a.r * boost + 12),
                    (byte)Mathf.Min(255, a.g * boost + 12),
                    (byte)Mathf.Min(255, a.b * boost + 16),
                    (byte)alpha);
            }
            cut = new Texture2D(256, 256, TextureFormat.RGBA32, false);
            cut.SetPixels32(pix);
            cut.Apply();
            Plugin.Log.LogInfo($"Raven portrait of {template.name}: {n} of {pix.Length} pixels.");
            // Under 50 visible pixels, the portrait counts as empty and null is cached in its
            // place.
            if (n < 50) cut = null;
        }
        catch (Exception e)
        {
            Plugin.Log.LogWarning($"Raven portrait failed: {e.Message}");
            cut = null;
        }
        finally
        {
            RenderTexture.active = prev;
            // The temporary texture, the posed copy and the rig are released on every path,
            // including the early return and exceptions.
            if (rt != null) RenderTexture.ReleaseTemporary(rt);
            if (actor != null) UnityEngine.Object.DestroyImmediate(actor);
            if (rig != null) UnityEngine.Object.DestroyImmediate(rig);
        }
        s_portraits[template] = cut;
        return cut;
    }

    private static readonly Dictionary<GameObject, Texture2D> s_portraits = new Dictionary<GameObject, Texture2D>();

    private static Color32[] Shot(Camera cam, RenderTexture rt, Color background, int size)
    {
        // Only the colour changes between shots; the background alpha stays 0.
        cam.backgroundColor = new Color(background.r, background.g, background.b, 0);
        cam.Render();
        // ReadPixels copies from the active render texture, so the camera's target must be made
        // active first.
        RenderTexture.active = rt;
        var t = new Texture2D(size, size, TextureFormat.RGBA32, false);
        t.ReadPixels(new Rect(0, 0, size, size), 0, 0);
        t.Apply();
        var p = t.GetPixels32();
        UnityEngine.Object.Destroy(t);
        return p;
    }

    private static Texture2D s_disc;
    private static Texture2D s_ring;

    private static Texture2D Disc(bool ring)
    {
        var cached = ring ? s_ring : s_disc;
        if (cached != null) return cached;
        var t = new Texture2D(128, 128, TextureFormat.RGBA32, false) { wrapMode = TextureWrapMode.Clamp };
        var pix = new Color[128 * 128];
        for (var y = 0; y < 128; y++)
            for (var x = 0; x < 128; x++)
            {
                // d is the distance from the centre as a fraction of the 64-pixel radius. The ring
                // peaks at d = 0.95 and fades to zero 0.04 either side. The disc is solid up to
                // 0.94 and gone by 0.97.
                var d = Vector2.Distance(new Vector2(x + 0.5f, y + 0.5f), new Vector2(64, 64)) / 64f;
                var a = ring
                    ? Mathf.Clamp01(1f - Mathf.Abs(d - 0.95f) / 0.04f)
                    : Mathf.Clamp01((0.97f - d) / 0.03f);
                pix[y * 128 + x] = new Color(1, 1, 1, a);
            }
        t.SetPixels(pix);
        t.Apply();
        if (ring) s_ring = t; else s_disc = t;
        return t;
    }

    private static GUIStyle Bubble(float k)
    {
        if (s_bubbleTex == null)
        {
            s_bubbleTex = new Texture2D(32, 32, TextureFormat.RGBA32, false) { wrapMode = TextureWrapMode.Clamp };
            var pix = new Color[32 * 32];
            for (var y = 0; y < 32; y++)
                for (var x = 0; x < 32; x++)
                {
                    // Clamping onto the square 12..20 measures distance to its edge, giving a
                    // rounded rectangle whose corners are about 12 pixels wide. The border of 12
                    // below matches them, so GUI stretching leaves the corners intact.
                    var qx = Mathf.Clamp(x + 0.5f, 12f, 20f);
                    var qy = Mathf.Clamp(y + 0.5f, 12f, 20f);
                    var d = Vector2.Distance(new Vector2(x + 0.5f, y + 0.5f), new Vector2(qx, qy));
                    pix[y * 32 + x] = new Color(1, 1, 1, Mathf.Clamp01(12f - d));
                }
            s_bubbleTex.SetPixels(pix);
            s_bubbleTex.Apply();
        }
        if (s_bubble == null)
            s_bubble = new GUIStyle(GUI.skin.label) { wordWrap = true, alignment = TextAnchor.UpperLeft, richText = false };
        s_bubble.normal.background = s_bubbleTex;
        s_bubble.border = new RectOffset(12, 12, 12, 12);
        // Padding and font size follow the screen scale on every call, so the cached style always
        // matches the current k.
        s_bubble.padding = new RectOffset(Mathf.RoundToInt(16 * k), Mathf.RoundToInt(16 * k),
            Mathf.RoundToInt(10 * k), Mathf.RoundToInt(12 * k));
        s_bubble.fontSize = Mathf.RoundToInt(19 * k);
        s_bubble.normal.textColor = new Color(0.16f, 0.11f, 0.06f);
        return s_bubble;
    }
    private static GUIStyle s_bubble;
    private static Texture2D s_bubbleTex;

    /// Called from OnGUI: the head in its medallion, and under it the bubble that types out the text.
    /// Munin's ring and bubble are silver; anyone else's are gold.
    public static void Draw(Texture2D portrait, string text, float textAge, float age, float leave, int slot, bool munin, float alpha)
    {
        if (Event.current.type != EventType.Repaint) return;
        // k scales sizes relative to a 1080-pixel-high screen and never drops below 0.6.
        var k = Mathf.Max(0.6f, Screen.height / 1080f);

        // The medallion fades in over 0.35 s from age, and out over 0.4 s once leave is zero or
        // more. A negative leave means it is not leaving: age 0.175 gives SmoothStep(0.5) = 0.5.
        var appear = Mathf.SmoothStep(0, 1, Mathf.Clamp01(age / 0.35f));
        var depart = leave >= 0f ? 1f - Mathf.Clamp01(leave / 0.4f) : 1f;
        var a = appear * depart * alpha;
        if (a <= 0.01f) return;

        var d = 120f * k;
        var gap = 18f * k;
        // Slots stack leftward by one diameter plus gap, and each slides in from 50 k to the right
        // while appearing. At k = 1 on a 1920-wide screen, slot 0 sits at x = 1772 and slot 1 at
        // 1634.
        var x = Screen.width - d - 28f * k - slot * (d + gap) + (1f - appear) * 50f * k;
        // Adding the slot to the phase keeps neighbouring medallions from bobbing in step.
        var y = Screen.height * 0.27f + Mathf.Sin(Time.unscaledTime * 1.8f + slot) * 3f * k;

        var prev = GUI.color;
        var rect = new Rect(x, y, d, d);

        GUI.color = new Color(0.10f, 0.10f, 0.14f, 0.78f * a);
        GUI.DrawTexture(rect, Disc(false));
        if (portrait != null)
        {
            GUI.color = new Color(1, 1, 1, a);
            // The portrait is inset 4% so the ring drawn next covers its edge.
            GUI.DrawTexture(new Rect(x + d * 0.04f, y + d * 0.04f, d * 0.92f, d * 0.92f), portrait, ScaleMode.ScaleToFit, true);
        }
        GUI.color = munin ? new Color(0.85f, 0.88f, 0.95f, a) : new Color(0.95f, 0.78f, 0.35f, a);
        GUI.DrawTexture(rect, Disc(true));

        if (text.Length > 0)
        {
            // 45 letters a second, after a short pause.
            var shown = Mathf.Clamp(Mathf.FloorToInt((textAge - 0.15f) * 45f), 0, text.Length);
            if (shown > 0)
            {
                var style = Bubble(k);
                var w = Mathf.Min(460 * k, Screen.width * 0.40f);
                // Height is measured on the full text, so the bubble keeps its final size while
                // letters appear.
                var h = style.CalcHeight(new GUIContent(text), w);
                // The bubble extends left from the medallion's right edge, and it is held at least
                // 20 k from the screen's right side.
                var x2 = Mathf.Min(Screen.width - w - 20f * k, x + d - w * 0.85f);
                var prevBg = GUI.backgroundColor;
                GUI.color = new Color(1, 1, 1, 0.94f * a);
                // The background colour tints the white bubble texture silver or cream.
                GUI.backgroundColor = munin ? new Color(0.90f, 0.92f, 0.97f) : new Color(0.97f, 0.93f, 0.82f);
                GUI.Label(new Rect(x2, y + d + 8f * k, w, h), text.Substring(0, shown), style);
                GUI.backgroundColor = prevBg;
            }
        }
        GUI.color = prev;
    }
}
