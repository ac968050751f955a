/*
 * The partial class adds per-frame helpers to the surf run. A countdown to the nearest blow coming
 * down your lane drives two cues: a world-space ring on the player's tile and an on-screen ring
 * over the avatar. Both cues call NextBlowIn on every call and share m_cueFlash for their gold
 * flicker. Banners are mirrored as messages from a raven figure with its own arrive, talk and
 * leave timing. Splashes and creatures moving in water add short-lived ripple quads to m_ripples,
 * which UpdateRipples ages and destroys. Spawn entries that have a schema become set-piece
 * formations, and UpdateSchema dispatches their per-frame behaviour.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace SnakewaySurfer
{
    // The surf run mini-game: this part holds the blow cue, the raven messenger, water ripples
    // and the schema-borne spawns.
    internal sealed partial class SurfGame : MonoBehaviour
    {
        /// <summary>
        /// Builds a 128x128 white texture once and caches it in s_cueRing; only its alpha varies.
        /// For each pixel, r is the distance of the pixel centre from the middle in units of the
        /// 64-pixel radius.
        /// </summary>
        private static Texture2D CueRing()
        {
            if (s_cueRing != null)
            {
                return s_cueRing;
            }
            Texture2D t = new Texture2D(128, 128, TextureFormat.RGBA32, false);
            t.wrapMode = TextureWrapMode.Clamp;
            s_cueRing = t;
            Color[] p = new Color[128 * 128];
            for (int y = 0; y < 128; y++)
            {
                for (int x = 0; x < 128; x++)
                {
                    float r = Vector2.Distance(new Vector2(x + 0.5f, y + 0.5f), new Vector2(64f, 64f)) / 64f;
                    // Alpha peaks on the circle r = 0.88 and reaches zero 0.07 either side;
                    // squaring it softens the edges. For example, a pixel 56.3 px out gives r ≈
                    // 0.88 and alpha 1, while one 60.8 px out gives r = 0.95 and alpha 0. The
                    // corners, beyond r = 1, stay transparent.
                    float a = Mathf.Clamp01(1f - Mathf.Abs(r - 0.88f) / 0.07f);
                    p[y * 128 + x] = new Color(1f, 1f, 1f, a * a);
                }
            }
            s_cueRing.SetPixels(p);
            s_cueRing.Apply();
            return s_cueRing;
        }

        // Seconds until the next blow on your lane, if it lands within 1.6 seconds; otherwise -1.
        private float NextBlowIn()
        {
            // No cue outside a running stage or while no boss is present.
            if (m_state != State.Running || m_boss == null)
            {
                return -1f;
            }
            // In a duel the cue comes from m_duelLand instead of the things list. If you are
            // within 1.56 of the duel lane's centre, that value is returned as it is, without the
            // 1.6-second limit applied below.
            if (Dueling && m_duelLand >= 0f)
            {
                return Mathf.Abs(m_x - LaneX(m_duelLane)) < 1.56f ? m_duelLand : -1f;
            }
            float best = -1f;
            foreach (Thing t in m_things)
            {
                // Only collidable, labelled things that have to be dodged sideways count. Jump or
                // slide obstacles, scenery, ground, coins, items, boss hits, slow zones and
                // anything whose lane centre is more than 1.56 from your x are skipped.
                if (!t.Collidable || t.Label.Length == 0 || t.JumpOrSlide || t.Kind == Kind.Scenery ||
                    t.Kind == Kind.Ground || t.Kind == Kind.Coin || t.Kind == Kind.Item || t.Kind == Kind.BossHit ||
                    t.Kind == Kind.Slow || Mathf.Abs(LaneX(t.Lane) - m_x) > 1.56f)
                {
                    continue;
                }
                // d is the gap from you to the thing's near end; a negative gap means it has
                // already reached or passed you.
                float d = t.Z - t.HalfLength - m_z;
                if (d < 0f)
                {
                    continue;
                }
                // The closing speed is your speed plus the thing's speed when that is positive,
                // floored at 1 so a small sum cannot blow up the division. For example, with d =
                // 12, m_speed = 10 and t.Speed = 5, eta is 0.8 s and counts; d = 30 gives 2 s,
                // which is skipped.
                float eta = d / Mathf.Max(1f, m_speed + Mathf.Max(0f, t.Speed));
                if (eta >= 1.6f)
                {
                    continue;
                }
                // Keeps the smallest eta; best stays -1 when nothing qualifies.
                if (best < 0f || eta < best)
                {
                    best = eta;
                }
            }
            return best;
        }

        // The ring on your tile: orange while a blow closes in, flickering gold inside the parry window.
        private void UpdateTileCue(float dt)
        {
            float eta = NextBlowIn();
            // The window is floored at 0.05 s, so a zero or negative ParryWindowNow still leaves a
            // short gold moment.
            float window = Mathf.Max(0.05f, ParryWindowNow);
            bool gold = eta >= 0f && eta <= window;
            // The marker colour is set on every call, so it falls back to red as soon as the
            // window passes, even when no blow follows.
            if (m_markerMaterial != null)
            {
                m_markerMaterial.color = gold ? s_markerParry : s_markerRed;
            }
            // With no blow coming, the ring is only hidden so it can be reused; ClearTileCue is
            // what destroys it.
            if (eta < 0f)
            {
                if (m_tileRing != null)
                {
                    m_tileRing.SetActive(false);
                }
                return;
            }
            // The ring is built on first need. If the shader cannot be found, nothing is drawn
            // this frame and the build is tried again on the next one.
            if (m_tileRing == null)
            {
                Shader sh = Shader.Find("Sprites/Default");
                if (sh == null)
                {
                    return;
                }
                // Queue 3105 draws the ring after the ripples, which use 3100, so the ring shows
                // on top of them.
                m_tileRingMaterial = new Material(sh) { name = "SurfTileRing", mainTexture = CueRing(), renderQueue = 3105 };
                m_tileRing = GameObject.CreatePrimitive(PrimitiveType.Quad);
                // The primitive's collider is removed so the flat quad never takes part in
                // physics.
                UnityEngine.Object.Destroy(m_tileRing.GetComponent<Collider>());
                m_tileRing.name = "TileRing";
                m_tileRing.layer = m_layer;
                m_tileRing.transform.SetParent(m_stage, false);
                Renderer r = m_tileRing.GetComponent<Renderer>();
                r.sharedMaterial = m_tileRingMaterial;
                r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                r.receiveShadows = false;
            }
            m_tileRing.SetActive(true);
            // Starts wide, closes in while the blow comes near, flickers once you can act.
            float rise = Mathf.Clamp01((eta - window) / 1.2f);
            float size = 2.47f * (1f + 2f * rise);
            m_tileRing.transform.localScale = new Vector3(size, size, 1f);
            // The ring sits 0.1 above the road, plus up to 0.3 more by water weight so it stays
            // above the surface. The 90-degree turn about x lays the quad flat.
            m_tileRing.transform.localPosition = new Vector3(m_x, RoadY(m_z) + 0.1f + WaterWeight(m_z) * 0.3f, m_z);
            m_tileRing.transform.localRotation = Quaternion.Euler(90f, 0f, 0f);
            if (gold)
            {
                // m_cueFlash advances 18 radians per second. |sin| repeats every π, so alpha
                // pulses between 0.6 and 1 about 5.7 times a second.
                m_cueFlash += dt * 18f;
                float a = 0.6f + 0.4f * Mathf.Abs(Mathf.Sin(m_cueFlash));
                m_tileRingMaterial.color = new Color(1f, 0.95f, 0.35f, a);
            }
            else
            {
                m_tileRingMaterial.color = new Color(1f, 0.45f, 0.15f, (1f - rise) * 0.9f);
            }
        }

        /// <summary>
        /// Destroys the ring object and clears the reference so the next cue builds a new one, and
        /// puts the marker colour back to red.
        /// </summary>
        private void ClearTileCue()
        {
            if (m_tileRing != null)
            {
                Destroy(m_tileRing);
            }
            m_tileRing = null;
            if (m_markerMaterial != null)
            {
                m_markerMaterial.color = s_markerRed;
            }
        }

        // The incoming blow on screen: a ring over your head that closes in and turns gold
        // once the dodge lands.
        private void ParryCueGui(float k)
        {
            // Resetting m_cueFlash while no blow is near makes the next flicker start from sin 0,
            // that is alpha 0.6. k scales every pixel size below.
            float eta = NextBlowIn();
            if (eta < 0f || m_avatar == null || m_camera == null)
            {
                m_cueFlash = 0f;
                return;
            }
            // Over the avatar's head rather than on the tile.
            Vector3 head = m_avatar.transform.position + m_stage.up * 2.4f;
            Vector3 p = m_camera.WorldToScreenPoint(head);
            // A point behind the camera has z <= 0 and would project mirrored, so nothing is
            // drawn.
            if (p.z <= 0f)
            {
                return;
            }
            // Screen space has y pointing up while GUI space has y pointing down, hence the flip.
            Vector2 c = new Vector2(p.x, Screen.height - p.y);
            float window = Mathf.Max(0.05f, ParryWindowNow);
            float basePx = 46f * k;
            Color prev = GUI.color;
            // Outside the window, a tinted ring shrinks onto a fixed faint white target ring, and
            // the two meet as eta reaches the window. With k = 1, pull 1 gives a radius of 138 px
            // and pull 0 gives 46 px.
            if (eta > window)
            {
                float pull = Mathf.Clamp01((eta - window) / 1.2f);
                float px = basePx * (1f + 2f * pull);
                GUI.color = new Color(1f, 0.85f, 0.4f, (1f - pull) * 0.85f * s_guiAlpha);
                GUI.DrawTexture(new Rect(c.x - px, c.y - px, px * 2f, px * 2f), CueRing());
                GUI.color = new Color(1f, 1f, 1f, 0.35f * s_guiAlpha);
                GUI.DrawTexture(new Rect(c.x - basePx, c.y - basePx, basePx * 2f, basePx * 2f), CueRing());
            }
            else
            {
                // No dt is passed to this method, so it uses Time.deltaTime. It shares m_cueFlash
                // with UpdateTileCue, and each of them adds its own step.
                m_cueFlash += Time.deltaTime * 18f;
                float a = 0.6f + 0.4f * Mathf.Abs(Mathf.Sin(m_cueFlash));
                // Inside the window, two concentric gold rings pulse with a: the outer one at 1.05
                // to 1.15 times the base radius, the inner one at 0.8 of that.
                float px = basePx * (1.05f + 0.1f * a);
                GUI.color = new Color(1f, 0.9f, 0.3f, a * s_guiAlpha);
                GUI.DrawTexture(new Rect(c.x - px, c.y - px, px * 2f, px * 2f), CueRing());
                GUI.DrawTexture(new Rect(c.x - px * 0.8f, c.y - px * 0.8f, px * 1.6f, px * 1.6f), CueRing());
            }
            // Restores the tint so later GUI drawing is not coloured by the cue.
            GUI.color = prev;
        }

        // Hugin exists only where the corner popup is off.
        private bool RavenTalks => Plugin.Raven.Value && !Plugin.PopupText.Value;

        // Hugin, copied from the game's own raven (not Munin), with his exclamation mark hidden.
        private GameObject RavenTemplate()
        {
            // The search runs at most once: m_ravenLooked is set before it, so a missing raven or
            // a thrown exception caches null instead of searching again on every call.
            if (m_ravenLooked)
            {
                return m_ravenTemplate;
            }
            m_ravenLooked = true;
            try
            {
                Raven raven = null;
                // FindObjectsOfTypeAll also returns inactive objects and loaded assets, so a raven
                // can be found even when none is active in the scene. The first non-Munin raven
                // with a visual is taken.
                foreach (Raven r in Resources.FindObjectsOfTypeAll<Raven>())
                {
                    if (r != null && !r.m_isMunin && r.m_visual != null)
                    {
                        raven = r;
                        break;
                    }
                }
                if (raven != null)
                {
                    m_ravenTemplate = Pictures.MakePicture(raven.m_visual, m_templates, m_layer);
                    // With no exclamation object the name is empty, and the loop below hides
                    // nothing.
                    string exclaim = raven.m_exclamation != null ? raven.m_exclamation.name : "";
                    foreach (Transform tr in m_ravenTemplate.GetComponentsInChildren<Transform>(true))
                    {
                        // Every descendant with that name is hidden, including inactive and nested
                        // ones.
                        if (exclaim.Length > 0 && tr.name == exclaim)
                        {
                            tr.gameObject.SetActive(false);
                        }
                    }
                }
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("Couldn't find Hugin: " + e.Message);
                m_ravenTemplate = null;
            }
            if (m_ravenTemplate == null)
            {
                Plugin.Log.LogInfo("No raven to carry the run's messages.");
            }
            return m_ravenTemplate;
        }

        private void UpdateRaven(float dt)
        {
            // A fresh banner is a new message: it was shown again for longer, or its text changed.
            bool fresh = m_bannerTime > 0f && m_banner.Length > 0 && (m_bannerTime > m_prevBannerTime + 0.05f || m_banner != m_prevBanner);
            m_prevBannerTime = m_bannerTime;
            m_prevBanner = m_banner;
            if (fresh && RavenTalks && m_state == State.Running)
            {
                // Long enough to read it, while always outlasting the banner by a breath.
                RavenSay(m_banner, Mathf.Clamp(m_bannerTime, 2f, 8f) + 1.5f);
            }
            if (!m_ravenOn)
            {
                return;
            }
            m_ravenAge += dt;
            m_ravenTextAge += dt;
            // A negative m_ravenLeave means he is talking: his time counts down, and he leaves
            // early if the run stops running. Otherwise the leave phase counts up, and he is
            // removed after 0.5 s.
            if (m_ravenLeave < 0f)
            {
                m_ravenTime -= dt;
                if (m_ravenTime <= 0f || m_state != State.Running)
                {
                    RavenLeave();
                }
            }
            else
            {
                m_ravenLeave += dt;
                if (m_ravenLeave > 0.5f)
                {
                    RemoveRaven();
                }
            }
        }

        // (Re)speak the message; the raven flies in if he was not already there.
        private void RavenSay(string text, float seconds)
        {
            // The portrait is built once, on the first message, from whatever RavenTemplate
            // returns, which can be null.
            if (ReferenceEquals(m_ravenPortrait, null))
            {
                m_ravenPortrait = RavenUi.Portrait(RavenTemplate());
            }
            // Arrival resets and sounds happen only when he is absent or already leaving. Speaking
            // during his departure cancels it, so he stays.
            if (!m_ravenOn || m_ravenLeave >= 0f)
            {
                m_ravenOn = true;
                m_ravenAge = 0f;
                m_ravenLeave = -1f;
                m_audio.Play("sfx_raven_flap|sfx_raven_teleport", 0.6f, 1f, false);
                m_audio.Play("sfx_raven_kaw", 0.55f, UnityEngine.Random.Range(0.95f, 1.08f), false);
            }
            // Display time is the largest of the request, 5 s, and 2.5 s plus 0.07 s per
            // character; for example, a 100-character message stays 9.5 s.
            seconds = Mathf.Max(new[] { seconds, 5f, 2.5f + text.Length * 0.07f });
            m_ravenText = text;
            // Resetting the text age passes a fresh start to RavenUi.Draw, so the new text is
            // drawn as new.
            m_ravenTextAge = 0f;
            m_ravenTime = seconds;
        }

        // Fly off with a poof.
        private void RavenLeave()
        {
            // Calling it again while he is already leaving or gone does nothing. It only starts
            // the 0.5 s leave phase, which UpdateRaven counts up.
            if (!m_ravenOn || m_ravenLeave >= 0f)
            {
                return;
            }
            m_ravenLeave = 0f;
            m_audio.Play("sfx_raven_flap|sfx_raven_poof", 0.5f, 1f, false);
        }

        /// <summary>
        /// Resets him fully; with m_ravenOn false, the next RavenSay counts as a new arrival with
        /// its sounds.
        /// </summary>
        private void RemoveRaven()
        {
            m_ravenOn = false;
            m_ravenLeave = -1f;
            m_ravenText = "";
        }

        private void PlaceRaven()
        {
        }

        private void RavenGui(float k, float w, float h)
        {
            if (!m_ravenOn)
            {
                return;
            }
            // While he is leaving, the text is blanked so only the departing portrait is drawn.
            RavenUi.Draw(m_ravenPortrait, m_ravenLeave >= 0f ? "" : m_ravenText, m_ravenTextAge, m_ravenAge, m_ravenLeave, 0, false, s_guiAlpha);
        }

        // In the water: on the ground over a water stretch or in the shallows.
        private bool InWater => m_biomes.Count > 0 && m_y < 0.2f && (WaterWeight(m_z) > 0.5f || InShallows);
        /// <summary>
        /// In the shallows: not at sea, on a shore stretch, and with the road more than 0.05 below
        /// the sea height at your position.
        /// </summary>
        private bool InShallows => !m_atSea && ShoreWeight(m_z) > 0f && RoadY(m_z) < SeaHeight(m_x, m_z) - 0.05f;

        // A splash sound and a ripple at your feet while you are in the water.
        private void Splash(float strength)
        {
            if (!InWater)
            {
                return;
            }
            // Volume grows with strength: 0.2 + 0.4 × strength, so strength 1 plays at 0.6.
            m_audio.Play("sfx_footstep_water|sfx_land_water", 0.4f * strength + 0.2f, UnityEngine.Random.Range(0.9f, 1.1f), false);
            // In the shallows the ripple sits on the sea surface; on a water stretch it sits 0.3
            // above the road, the same surface CreatureRipples uses.
            float surface = InShallows ? SeaHeight(m_x, m_z) : RoadY(m_z) + 0.3f;
            AddRipple(m_x + UnityEngine.Random.Range(-0.2f, 0.2f), surface, m_z, strength);
        }

        // And a faint ripple under creatures in the water near you: often while they move,
        // seldom while they stand still.
        private void CreatureRipples(Thing t, float dt)
        {
            // Only active creatures over water, and no more than 45 m along the road from you,
            // make ripples.
            if (t.Go == null || !t.Go.activeInHierarchy || m_biomes.Count == 0 || WaterWeight(t.Z) < 0.5f
                || Mathf.Abs(t.Z - m_z) > 45f)
            {
                return;
            }
            // A creature more than 0.6 above the water surface, for example mid-jump or flying,
            // leaves no ripple.
            if (t.Go.transform.localPosition.y - (RoadY(t.Z) + 0.3f) > 0.6f)
            {
                return;
            }
            t.RippleTimer -= dt;
            if (t.RippleTimer > 0f)
            {
                return;
            }
            bool moving = t.Speed != 0f || t.Chaser || Mathf.Abs(t.X - t.TargetX) > 0.05f;
            // Each creature keeps its own timer: a moving one ripples every 0.25 to 0.4 s, a still
            // one every 0.9 to 1.5 s, with a weaker ripple.
            t.RippleTimer = moving ? UnityEngine.Random.Range(0.25f, 0.4f) : UnityEngine.Random.Range(0.9f, 1.5f);
            Vector3 lp = t.Go.transform.localPosition;
            AddRipple(lp.x + UnityEngine.Random.Range(-0.3f, 0.3f), RoadY(t.Z) + 0.3f,
                lp.z + UnityEngine.Random.Range(-0.3f, 0.3f), moving ? 0.6f : 0.35f);
        }

        // A soft ring texture for the ripples.
        private static Texture2D Ring()
        {
            // Same construction as CueRing at 64x64, with coordinates normalised to -1..1. Alpha
            // peaks at r = 0.82 and fades to zero at 0.70 and 0.94, so the centre stays clear.
            if (s_ring != null)
            {
                return s_ring;
            }
            Texture2D t = new Texture2D(64, 64, TextureFormat.RGBA32, false);
            t.wrapMode = TextureWrapMode.Clamp;
            s_ring = t;
            Color[] p = new Color[64 * 64];
            for (int y = 0; y < 64; y++)
            {
                for (int x = 0; x < 64; x++)
                {
                    float nx = (x + 0.5f) / 64f * 2f - 1f, ny = (y + 0.5f) / 64f * 2f - 1f;
                    float r = Mathf.Sqrt(nx * nx + ny * ny);
                    float a = Mathf.Clamp01(1f - Mathf.Abs(r - 0.82f) / 0.12f);
                    p[y * 64 + x] = new Color(1f, 1f, 1f, a * a);
                }
            }
            s_ring.SetPixels(p);
            s_ring.Apply();
            return s_ring;
        }

        // Leeches sway their body, and turn it towards their sideways travel degree by degree.
        private void SwimWiggle(Thing t, float dt)
        {
            // Applies only to things whose object name starts with "Leech" and that have a first
            // child to turn. Ignoring dt <= 0 keeps the speed division below valid.
            if (t.Go == null || t.Go.transform.childCount == 0 || !t.Go.name.StartsWith("Leech") || dt <= 0f)
            {
                return;
            }
            Transform body = t.Go.transform.GetChild(0);
            // On the first call the body's rest rotation is recorded, so yaw and sway are applied
            // on top of it instead of piling up. A random phase seed from 0 to 20 keeps leeches
            // from swaying in step.
            if (!t.WiggleSet)
            {
                t.WiggleSet = true;
                t.WiggleBase = body.localRotation;
                t.LastX = t.X;
                if (t.Seed == 0f)
                {
                    t.Seed = UnityEngine.Random.value * 20f;
                }
            }
            // Sideways speed comes from the change in X since the last frame; a NaN LastX counts
            // as standing still.
            float speed = (float.IsNaN(t.LastX) ? 0f : (t.X - t.LastX) / dt);
            t.LastX = t.X;
            bool moving = Mathf.Abs(speed) > 0.05f || t.Speed != 0f || t.Chaser;
            // Which way the creature's nose points along the road.
            float signZ = Mathf.Sign((t.Go.transform.localRotation * t.WiggleBase * Vector3.forward).z);
            if (signZ == 0f)
            {
                signZ = 1f;
            }
            // The target yaw is 9 degrees per m/s of sideways speed, capped at ±32. signZ flips it
            // so the body turns towards its travel whichever way it faces; for example, 2 m/s
            // gives 18 degrees. The yaw then eases towards it at 120 degrees per second.
            float target = Mathf.Clamp(speed * 9f, -32f, 32f) * signZ;
            // Moving leeches sway ±14 degrees at 5.5 rad/s; still ones sway ±5 degrees at 2 rad/s.
            float sway = Mathf.Sin(m_runTime * (moving ? 5.5f : 2f) + t.Seed) * (moving ? 14f : 5f);
            t.WiggleYaw = Mathf.MoveTowards(t.WiggleYaw, target, 120f * dt);
            body.localRotation = t.WiggleBase * Quaternion.Euler(0f, t.WiggleYaw + sway, 0f);
        }

        private void AddRipple(float x, float surface, float z, float strength)
        {
            // The base material is built once and shared as the template for every ripple. Without
            // the shader, no ripple is made.
            if (m_rippleMaterial == null)
            {
                Shader sh = Shader.Find("Sprites/Default");
                if (sh == null)
                {
                    return;
                }
                m_rippleMaterial = new Material(sh) { name = "SurfRipple", mainTexture = Ring(), color = new Color(0.85f, 0.9f, 0.85f, 0.55f), renderQueue = 3100 };
            }
            // New ripples are dropped once more than 60 are alive, so at most 61 exist at a time.
            if (m_ripples.Count > 60)
            {
                return;
            }
            GameObject go = GameObject.CreatePrimitive(PrimitiveType.Quad);
            UnityEngine.Object.Destroy(go.GetComponent<Collider>());
            go.name = "Ripple";
            go.layer = m_layer;
            go.transform.SetParent(m_stage, false);
            go.transform.localPosition = new Vector3(x, surface + 0.02f, z);
            go.transform.localRotation = Quaternion.Euler(90f, 0f, 0f);
            Renderer r = go.GetComponent<Renderer>();
            // Each ripple owns a copy of the material so that fading one ripple leaves the others
            // as they are; UpdateRipples destroys that copy together with the quad.
            r.sharedMaterial = new Material(m_rippleMaterial); // their own alpha
            r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            r.receiveShadows = false;
            // Strength sets both lifetime and final size; for example, strength 1 gives 1.3 s and
            // 2.8 units, strength 0.35 gives 1.04 s and 1.76 units.
            m_ripples.Add(new Ripple { Go = go, Life = 0.9f + 0.4f * strength, Size = 1.2f + 1.6f * strength });
        }

        private void UpdateRipples(float dt)
        {
            // Iterating backwards lets RemoveAt drop entries without skipping the next one.
            for (int i = m_ripples.Count - 1; i >= 0; i--)
            {
                Ripple r = m_ripples[i];
                r.Age += dt;
                // A ripple whose object is already gone is removed from the list; an expired one
                // has its own material destroyed before its object.
                if (r.Go == null || r.Age >= r.Life)
                {
                    if (r.Go != null)
                    {
                        UnityEngine.Object.Destroy(r.Go.GetComponent<Renderer>().sharedMaterial);
                        UnityEngine.Object.Destroy(r.Go);
                    }
                    m_ripples.RemoveAt(i);
                    continue;
                }
                float f = r.Age / r.Life;
                // The ripple grows from 0.3 towards Size along the square root of its progress,
                // quickly at first, while alpha falls linearly from 0.55. At a quarter of its life
                // it is halfway grown, with alpha 0.41.
                float size = Mathf.Lerp(0.3f, r.Size, Mathf.Sqrt(f));
                r.Go.transform.localScale = new Vector3(size, size, 1f);
                Renderer rend = r.Go.GetComponent<Renderer>();
                Color c = rend.sharedMaterial.color;
                c.a = 0.55f * (1f - f);
                rend.sharedMaterial.color = c;
            }
        }

        // The jump and slide marker materials, made on first use.
        private Material JumpMaterial { get { if (m_markerMaterial == null) { MakeMarkerMaterials(); } return m_jumpMaterial; } }
        /// <summary>
        /// Like JumpMaterial, it tests m_markerMaterial rather than its own field before building.
        /// </summary>
        private Material SlideMaterial { get { if (m_markerMaterial == null) { MakeMarkerMaterials(); } return m_slideMaterial; } }

        // One schema-borne setup per creature: a helper beside the road, a chaser, ranged
        // creatures off to the side, a herd or crosser, a pair of chargers, a swarm or a leaper.
        private bool SpawnFormation(SpawnEntry e, int lane, float z, int biomeIndex, int slot)
        {
            // Returns false when nothing was spawned: no schema, a crypt position, a later slot
            // with no side setup, or no matching tag. Tags are checked in order and the first one
            // that applies wins.
            Schema info = Schemas.For(e.Prefab);
            if (info == null || InCrypt(z))
            {
                return false;
            }
            // A helper stands beside the road, turned towards it.
            if (info.Has("helper"))
            {
                // The helper sits at ±6.8, outside the lanes, and is not collidable. Marking it as
                // already attacked keeps UpdateSchema's marker and ranged-attack steps from ever
                // starting for it.
                Thing t = SpawnCreature(e, lane, z, Kind.Block, 0f, biomeIndex, "still");
                int side = UnityEngine.Random.value < 0.5f ? -1 : 1;
                t.X = side * 6.8f;
                t.FreeX = true;
                t.Collidable = false;
                t.Helper = true;
                t.Attacked = true;
                t.Go.transform.localPosition = new Vector3(t.X, RoadY(z), z);
                t.Go.transform.localRotation = Quaternion.Euler(0f, side > 0 ? 60f : -60f, 0f);
                return true;
            }
            // A chaser, or sometimes one that comes from behind.
            if (info.Has("chaser") || (info.Has("behind") && UnityEngine.Random.value < 0.35f))
            {
                // A "behind" creature becomes a chaser on 35% of spawns; otherwise the checks
                // continue.
                Thing t = SpawnCreature(e, lane, z, Kind.Block, 0f, biomeIndex, "still");
                MakeChaser(t, false);
                return true;
            }
            // Ranged creatures may stand off to one side of the road, one or two of them.
            if (info.Has("sideline") && UnityEngine.Random.value < 0.45f
                && CreatureInfo.Of(e.Prefab).Ranged.Count > 0 && Plugin.RangedAttacks.Value)
            {
                // Needs a 45% roll, at least one ranged attack, and ranged attacks turned on. A
                // second creature on the same side follows 9 m further on 40% of these spawns.
                int side = UnityEngine.Random.value < 0.5f ? -1 : 1;
                // Closer in the crypt, further out everywhere else.
                for (int n = UnityEngine.Random.value < 0.4f ? 2 : 1, si = 0; si < n; si++)
                {
                    Thing t = SpawnCreature(e, lane, z + si * 9f, Kind.Block, 0f, biomeIndex, "sideline");
                    t.X = side * (InCrypt(t.Z) ? 4.8f : 6.5f + UnityEngine.Random.Range(0f, 1.6f));
                    t.TargetX = t.X;
                    t.FreeX = true;
                    t.Collidable = false;
                    t.Sideline = true;
                    t.Attacked = true;
                    t.Side = side;
                    // A random starting cooldown of 0 to 0.6 s keeps a pair from acting in step.
                    t.Cooldown = UnityEngine.Random.Range(0f, 0.6f);
                    t.Go.transform.localPosition = new Vector3(t.X, InCrypt(t.Z) ? RoadY(t.Z) : HillHeight(t.X, t.Z), t.Z);
                    t.Go.transform.localRotation = Quaternion.Euler(0f, side > 0 ? 60f : -60f, 0f);
                }
                return true;
            }
            // The rest only for the first slot.
            if (slot > 0)
            {
                return false;
            }
            // A herd, or a lone crosser, comes across the road from one side.
            bool herd = info.Has("herd") && UnityEngine.Random.value < 0.7f;
            if (herd || info.Has("crosser"))
            {
                // Range with ints excludes its maximum, so a herd has 3 to 5 members. They are
                // placed 3.4 m apart along the road and 0.7 further out each, starting at ±8.3,
                // turned to face across the road.
                int many = herd ? UnityEngine.Random.Range(3, 6) : 1;
                int side = UnityEngine.Random.value < 0.5f ? -1 : 1;
                for (int n = 0; n < many; n++)
                {
                    Thing t = SpawnCreature(e, 1, z + n * 3.4f, Kind.Block, 0f, biomeIndex, "still");
                    t.Crosser = true;
                    t.Side = side;
                    t.FreeX = true;
                    t.X = side * (8.3f + n * 0.7f);
                    t.Go.transform.localPosition = new Vector3(t.X, CrosserY(t.X, t.Z), t.Z);
                    t.Go.transform.localRotation = Quaternion.Euler(0f, side > 0 ? 90f : -90f, 0f);
                }
                return true;
            }
            // A pair of chargers: one on this lane and one on a neighbouring lane.
            if (info.Has("line") && UnityEngine.Random.value < 0.25f)
            {
                // An edge lane pairs with the middle lane; the middle lane pairs with a random
                // edge lane. This happens on 25% of spawns.
                int other = lane == 2 ? 1 : lane == 0 ? 1 : (UnityEngine.Random.value < 0.5f ? 0 : 2);
                SpawnCreature(e, lane, z, Kind.Block, 0f, biomeIndex, "charger");
                SpawnCreature(e, other, z, Kind.Block, 0f, biomeIndex, "charger");
                return true;
            }
            // A flock, each stepping one lane this way or that along the way.
            if (info.Has("swarm"))
            {
                // The flock size is drawn from the entry's group range with both ends raised to at
                // least 2, then clamped to 2..4. For example, GroupMin 1 and GroupMax 6 draw from
                // 2..6, and anything above 4 becomes 4.
                int flock = Mathf.Clamp(UnityEngine.Random.Range(Mathf.Max(2, e.GroupMin), Mathf.Max(2, e.GroupMax) + 1), 2, 4);
                int l = lane;
                for (int n = 0; n < flock; n++)
                {
                    if (n > 0 && UnityEngine.Random.value < 0.6f)
                    {
                        // From the second member on, each one has a 60% chance to drift one lane,
                        // clamped to the road's three lanes.
                        l = Mathf.Clamp(l + (UnityEngine.Random.value < 0.5f ? -1 : 1), 0, 2);
                    }
                    // Members are spaced 4.5 m apart along the road.
                    float zz = z + n * 4.5f;
                    if (info.Has("headleap") && UnityEngine.Random.value < 0.35f)
                    {
                        // A "headleap" member becomes a high obstacle at 1.35 with ClearHeight 0,
                        // on 35% of members.
                        Thing h = SpawnCreature(e, l, zz, Kind.High, 1.35f, biomeIndex, "charger");
                        h.ClearHeight = 0f;
                    }
                    else
                    {
                        Thing t = SpawnCreature(e, l, zz, Kind.Block, 0f, biomeIndex, "");
                        if (info.Has("leaper") && UnityEngine.Random.value < 0.35f)
                        {
                            MakeLeaper(t);
                        }
                    }
                }
                return true;
            }
            // A single leaper.
            if (info.Has("leaper"))
            {
                MakeLeaper(SpawnCreature(e, lane, z, Kind.Block, 0f, biomeIndex, "still"));
                return true;
            }
            return false;
        }

        // A leaper stands still on its own lane until its hop.
        private void MakeLeaper(Thing t)
        {
            // Pins it to its lane centre with no forward or sideways motion, and clears Switcher
            // so no lane switching runs. UpdateSchema keeps handing it to UpdateLeaper while its
            // Phase is below 2.
            t.Leaper = true;
            t.MoveSpeed = 0f;
            t.Speed = 0f;
            t.Switcher = false;
            t.FreeX = true;
            t.X = LaneX(t.Lane);
        }

        // A chaser starts hidden and harmless; a high one flies at head height.
        private void MakeChaser(Thing t, bool high)
        {
            // Hidden and not collidable, with Phase 0. UpdateSchema sends every chaser to
            // UpdateChaser on each frame before any other schema step.
            t.Chaser = true;
            t.ChaseHigh = high;
            t.Collidable = false;
            t.Swoop = false;
            t.FreeX = true;
            t.MoveSpeed = 0f;
            t.Speed = 0f;
            t.Phase = 0;
            t.BaseY = high ? 1.35f : 0f;
            t.Go.SetActive(false);
        }

        // Flying schemas: from behind or chasing, tracking your lane, or hovering high to
        // shoot or drop things.
        private void FlyerSchema(Thing t)
        {
            Schema info = t.Schema;
            if (info == null)
            {
                return;
            }
            // A "behind" flyer becomes a high chaser on 40% of spawns; otherwise it falls through
            // to the chaser checks below.
            if (info.Has("behind") && UnityEngine.Random.value < 0.4f)
            {
                MakeChaser(t, true);
                return;
            }
            if (info.Has("chaser") && UnityEngine.Random.value < 0.5f)
            {
                MakeChaser(t, false);
                t.BaseY = 0.4f;
                return;
            }
            // Reached by a "chaser" flyer that lost the 50% roll, so such flyers split evenly
            // between a low chaser at 0.4 and a tracker.
            if (info.Has("chaser"))
            {
                // Otherwise a chaser tracks your lane.
                t.Tracker = true;
                t.FreeX = true;
                t.X = LaneX(t.Lane);
                t.TargetX = t.X;
                return;
            }
            if (info.Has("flyshooter") || info.Has("bomb") || info.Has("tickdrop"))
            {
                t.Collidable = false;
                t.Swoop = false;
                // Hovering attackers are not collidable and do not swoop. Droppers hover at 8
                // above the road, shooters at 3.6.
                t.BaseY = info.Has("bomb") || info.Has("tickdrop") ? 8f : 3.6f;
                t.Go.transform.localPosition = new Vector3(LaneX(t.Lane), RoadY(t.Z) + t.BaseY, t.Z);
            }
        }

        // Returns true while a schema takes over the creature (its normal move logic is skipped).
        private bool UpdateSchema(Thing t, float dt)
        {
            if (t.Info == null)
            {
                return false;
            }
            // Order matters here. Nuisance, chaser and sideline creatures return at once. A
            // tracker only moves and then continues into the later steps. Helpers and crossers
            // return next, and a leaper returns only while UpdateLeaper claims it.
            float d = t.Z - m_z; // metres to you
            if (t.Nuisance)
            {
                UpdateBat(t, dt);
                return true;
            }
            if (t.Chaser)
            {
                UpdateChaser(t, dt);
                return true;
            }
            if (t.Sideline)
            {
                UpdateSideline(t, dt, d);
                return true;
            }
            if (t.Tracker && t.Go != null)
            {
                // A tracker creeps towards your lane while it is still well ahead of you;
                // its lane follows where it is.
                if (d > m_speed * 0.45f + 3f && d < 60f)
                {
                    t.X = Mathf.MoveTowards(t.X, m_x, 3.4f * dt);
                }
                t.TargetX = t.X;
                // Lane follows from X: rounding X / LaneWidth and adding 1, so -LaneWidth maps to
                // lane 0 and 0 maps to lane 1, clamped to 0..2.
                t.Lane = Mathf.Clamp(Mathf.RoundToInt(t.X / LaneWidth) + 1, 0, 2);
                Vector3 tp = t.Go.transform.localPosition;
                t.Go.transform.localPosition = new Vector3(t.X, tp.y, tp.z);
            }
            if (t.Helper)
            {
                UpdateHelper(t, d);
                return true;
            }
            if (t.Crosser)
            {
                UpdateCrosser(t, dt, d);
                return true;
            }
            if (t.Leaper && t.Phase < 2 && UpdateLeaper(t, dt, d))
            {
                return true;
            }
            if (t.Switcher)
            {
                UpdateSwitcher(t, dt, d);
            }
            // Its telegraph belongs to the threat ahead: once it has passed you, it is gone — one still
            // waiting behind you would be blowing up under your heels.
            if (d < -2f)
            {
                ClearMarkers(t);
            }
            // Lanes are chosen once per creature: only while HitLanes is still empty, it has not
            // attacked, and it has a move and an attack.
            if (t.Move.Length > 0 && !t.Attacked && t.HitLanes.Length == 0 && t.Attack != null)
            {
                // Markers come up ahead of the windup; for smashes a second earlier.
                float wind = AnimTiming.Delay(t.Anim, t.Attack.Animation, FallbackWindup(t));
                // For example, at a closing speed of 10 with a 0.5 s windup, markers appear 10 ×
                // 1.5 + 4 = 19 m ahead, or 10 × 2.5 + 6 = 31 m for smashes.
                float lead = t.Smashes > 0
                    ? (m_speed + t.Speed) * (wind + 2f) + 6f
                    : (m_speed + t.Speed) * (wind + 1f) + 4f;
                if (d < lead && d > 0f)
                {
                    t.HitLanes = ChooseLanes(t);
                    foreach (int l in t.HitLanes)
                    {
                        // A "gas3" move uses the slide material; other moves use the marker
                        // material that the tile cue also recolours.
                        t.Markers.Add(MakeMarker(l, t.Z - 2f, 3.6f, t.Move == "gas3" ? SlideMaterial : m_markerMaterial));
                    }
                }
            }
            // Markers follow the creature 2 m in front of it each frame, each one paired with the
            // lane at the same index; slam markers stay where they were made.
            if (t.Markers.Count > 0 && t.Move != "slams")
            {
                for (int hi = 0; hi < t.Markers.Count && hi < t.HitLanes.Length; hi++)
                {
                    PlaceMarker(t.Markers[hi], t.HitLanes[hi], t.Z - 2f);
                }
            }
            // Ranged attacks: fired once, while the creature is still well ahead.
            if (t.Ranged.Length > 0 && !t.Attacked && t.Alerted && d < m_speed * 2.2f + 16f && d > m_speed * 1.2f + 8f)
            {
                t.Attacked = true;
                TriggerAttack(t, true);
                AreaShot(t);
            }
            return false;
        }

        // The lanes a move hits: all three for gas, two of three for slams, otherwise its own
        // lane and a neighbouring one (yours if you are beside it).
        private int[] ChooseLanes(Thing t)
        {
            if (t.Move == "gas3")
            {
                return new[] { 0, 1, 2 };
            }
            if (t.Move == "slams")
            {
                // Two of the three lanes, in either order.
                int skipped = UnityEngine.Random.Range(0, 3);
                List<int> path = new List<int>();
                for (int i = 0; i < 3; i++)
                {
                    if (i != skipped)
                    {
                        path.Add(i);
                    }
                }
                if (UnityEngine.Random.value < 0.5f)
                {
                    path.Reverse();
                }
                return path.ToArray();
            }
            int lane = Mathf.Clamp(t.Lane, 0, 2);
            // The second lane is your lane when it is directly beside the creature's. Otherwise an
            // edge lane pairs with the middle, and the middle with a random edge. For example,
            // creature lane 1 with you in 0 gives {1, 0}; creature lane 0 with you in 2 gives {0,
            // 1}.
            int other = m_lane != lane && Mathf.Abs(m_lane - lane) == 1
                ? m_lane
                : (lane == 2 ? 1 : lane == 0 ? 1 : (UnityEngine.Random.value < 0.5f ? 0 : 2));
            return new[] { lane, other };
        }
    }
}
