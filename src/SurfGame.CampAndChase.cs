/*
 * Runs the campfire rest and the crypt and boss-chase hazards of a run. UpdateCamp advances a camp
 * clock that moves the runner toward the camp spot and fires queued timed steps. It then counts a
 * leave timer down to EndCamp or reads keys for the rest menu, which CampMenuGui draws and also
 * takes mouse picks for; both picks go through PickCamp. CampCamera and CampAvatar blend the
 * camera and animator from the same camp fields. Icicles spawn hidden and are woken by
 * UpdateIcicles when the runner closes in. Chase strikes made by ChaseStrikeAt are counted down,
 * flashed, landed and cleared by UpdateChaseStrikes.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace SnakewaySurfer
{
    internal sealed partial class SurfGame : MonoBehaviour
    {
        /// <summary>
        /// Order matters: clocks first, then walking, due steps and ambience, then either the leave
        /// countdown or the menu. The leave branch returns early, so menu keys are never read while
        /// setting off. canInput gates only the keyboard.
        /// </summary>
        private void UpdateCamp(float dt, bool canInput)
        {
            // m_campT is the clock that both the walk end time and every queued step time are
            // compared against.
            m_campT += dt;
            m_hurtTime = Mathf.Max(0f, m_hurtTime - dt);

            // walking over (continuous - depends on this frame's time step)
            if (m_campWalk > 0f && m_campT < m_campWalkEnd)
            {
                // MoveTowards never overshoots m_campZ. For example, a walk speed of 2 at dt 0.02
                // moves 0.04 this frame.
                m_z = Mathf.MoveTowards(m_z, m_campZ, m_campWalk * dt);
            }

            // the narrated moments along the way
            while (m_campSteps.Count > 0 && m_campSteps[0].Item1 <= m_campT)
            {
                Action action = m_campSteps[0].Item2;
                // The step is removed before it runs, so a throwing step is not retried, and an
                // action that clears the list finds it already gone.
                m_campSteps.RemoveAt(0);
                // A failing step is logged and the loop goes on to the next due step.
                try { action(); }
                catch (Exception ex) { Plugin.Log.LogWarning("Camp step failed: " + ex.Message); }
            }

            // a soft crackle and a gutter of flame now and then
            if (m_campCrackle >= 0f)
            {
                m_campCrackle -= dt;
                if (m_campCrackle <= 0f)
                {
                    // The next crackle comes 2.2 to 3.2 seconds later, at a slightly varied pitch.
                    m_campCrackle = UnityEngine.Random.Range(2.2f, 3.2f);
                    m_audio.Play("sfx_fire_loop|sfx_fireplace_loop|sfx_FireAddFuel", 0.3f, UnityEngine.Random.Range(0.9f, 1.1f));
                }
            }
            if (m_campLight != null)
            {
                // The target flickers roughly between 2.2 and 2.7. The intensity moves toward it
                // at most 3 per second, which softens the noise into a flicker.
                float target = 2.2f + 0.5f * Mathf.PerlinNoise(Time.time * 6f, 0.7f);
                m_campLight.intensity = Mathf.MoveTowards(m_campLight.intensity, target, dt * 3f);
            }

            // when you set off again, the camera glides back and you're running
            if (m_campLeaveT >= 0f)
            {
                // A negative value means not leaving; PickCamp starts this timer at 0.
                m_campLeaveT += dt;
                // Once leaving, the menu is skipped. EndCamp runs once the timer passes 1.7 s.
                if (m_campLeaveT > 1.7f)
                {
                    EndCamp();
                }
                return;
            }

            // the choice where the game always asks you: keep going, or come back
            if (m_campMenu)
            {
                // The same menu clock drives the fade in CampMenuGui.
                m_campMenuT += dt;
                // Keys are ignored for the first 0.6 s after the menu opens; mouse clicks in
                // CampMenuGui use the same threshold.
                if (canInput && m_campMenuT > 0.6f)
                {
                    // Left or up picks the first option and right or down the second. The hover
                    // sound plays on each press, even if that option is already chosen.
                    if (KeyDown(KeyCode.LeftArrow, KeyCode.A, KeyCode.UpArrow, KeyCode.W))
                    {
                        m_campPick = 0;
                        MenuHoverSound();
                    }
                    else if (KeyDown(KeyCode.RightArrow, KeyCode.D, KeyCode.DownArrow, KeyCode.S))
                    {
                        m_campPick = 1;
                        MenuHoverSound();
                    }
                    else if (KeyDown(KeyCode.Space, KeyCode.Return, KeyCode.KeypadEnter, KeyCode.E))
                    {
                        PickCamp(m_campPick);
                    }
                }
            }
        }

        /// <summary>
        /// The guard makes a second pick a no-op once the menu has closed, so a key and a click in
        /// the same frame act only once.
        /// </summary>
        private void PickCamp(int pick)
        {
            if (!m_campMenu) return;
            m_campMenu = false;
            // Pending narrated steps are dropped so none runs after the choice.
            m_campSteps.Clear();
            // CampMenuGui unlocks the cursor on every GUI pass while the menu is open, so it is
            // locked again here.
            Cursor.lockState = CursorLockMode.Locked;
            Cursor.visible = false;

            // 1 is waking up; any other value keeps going.
            if (pick == 1)
            {
                // come back to your own world
                m_audio.Play("sfx_raven_teleport|sfx_gui_select", 0.6f, 1f);
                Crash("You rested by the fire. The dream will be here when you come back.");
                // false resets the camp flags only and leaves props and the light in place.
                ClearCampScene(false);
                Quit();
            }
            else
            {
                // keep going: sets off along the road into the dream
                m_audio.Play("sfx_runestone_activate|sfx_gui_select", 0.6f, 1.1f);
                Hold(null);
                // The sit emote is ended and a flex is triggered. The camp itself ends 1.7 s
                // later, when UpdateCamp calls EndCamp.
                this.SetTrigger("emote_stop");
                AvatarBool("emote_sit", false);
                this.SetTrigger("emote_flex");
                // CampCamera starts easing the view out once this timer reaches 1 second.
                m_campLeaveT = 0f;
            }
        }

        /// <summary>
        /// Resets run state after the leave timer runs out. Props, the camp light and m_campView
        /// are left as they are; ClearCampScene(true) removes those.
        /// </summary>
        private void EndCamp()
        {
            m_camping = false;
            m_campLeaveT = -1f;
            m_campSteps.Clear();
            Hold(null);
            Unwield();
            this.SetTrigger("emote_stop");
            AvatarBool("emote_sit", false);
            m_campCrouch = false;
            m_campWalk = 0f;
            m_campCrackle = -1f;
            // m_nextRowZ ends up at least 45 units ahead of the runner, and a value already
            // further ahead is kept.
            m_nextRowZ = Mathf.Max(m_nextRowZ, m_z + 45f);
            m_audio.Play("sfx_perfect_dodge", 0.7f, 1f);
        }

        /// <summary>
        /// With all false only the camp flags, steps, leave timer and crackle are reset. With all
        /// true it also destroys every prop, drops the light and segment references, empties the
        /// loot strings, zeroes the view and calls EndTow.
        /// </summary>
        private void ClearCampScene(bool all)
        {
            m_camping = false;
            m_campMenu = false;
            m_campSteps.Clear();
            m_campLeaveT = -1f;
            Hold(null);
            m_campCrackle = -1f;
            if (all)
            {
                foreach (GameObject go in m_campProps)
                {
                    // Props destroyed elsewhere compare equal to null in Unity and are skipped.
                    if (go != null) UnityEngine.Object.Destroy(go);
                }
                m_campProps.Clear();
                m_campLight = null;
                m_campSeg = null;
                m_campLoot = m_campLootSea = "";
                // A view of 0 makes CampCamera return at once.
                m_campView = 0f;
                EndTow();
            }
        }

        private void CampAvatar()
        {
            if (!m_camping) return;
            // stepping matches the walk condition in UpdateCamp, so the animation stops exactly
            // when the movement does.
            bool stepping = m_campWalk > 0f && m_campT < m_campWalkEnd;
            AvatarFloat("forward_speed", stepping ? m_campWalk : 0f);
            AvatarBool("crouching", m_campCrouch);
            if (m_avatarAnim != null)
            {
                // Animator playback is slowed to 0.8 only while stepping.
                m_avatarAnim.speed = stepping ? 0.8f : 1f;
            }
        }

        // A cosy over-the-shoulder frame of the bonfire and the outfit by it, eased in
        // while camping and eased out again when you set off.
        private void CampCamera(float dt)
        {
            // The target is 1 while camping with a leave timer below 1 s, which includes -1 when
            // not leaving; a full swing takes 1.6 s. When EndCamp runs at 1.7 s, the view has
            // fallen only 0.7 / 1.6 ≈ 0.44, to about 0.56. It keeps easing out after that.
            m_campView = Mathf.MoveTowards(m_campView, m_camping && m_campLeaveT < 1f ? 1f : 0f, dt / 1.6f);
            if (m_campView <= 0f || m_camera == null) return;

            // Once camping ends the frame follows the runner's m_z, so the fade-out stays near the
            // runner rather than the fire.
            float z = m_camping ? m_campZ : m_z;
            // The look point is 0.8 ahead and 0.9 above the road. The camera spot is 4.2 to the
            // side, 2.6 behind and 2.4 above. Both are in stage space and are turned into world
            // space through m_stage.
            Vector3 lookAt = new Vector3(0f, RoadY(z + 0.8f) + 0.9f, z + 0.8f);
            Vector3 spot = new Vector3(4.2f, RoadY(z - 2.6f) + 2.4f, z - 2.6f);
            Vector3 campPos = m_stage.TransformPoint(spot);
            Quaternion campRot = Quaternion.LookRotation(m_stage.TransformPoint(lookAt) - campPos);
            // The blend starts from whatever pose the camera already has this frame: a = 1 gives
            // exactly the camp frame, and a = 0.5 gives halfway.
            float a = Mathf.SmoothStep(0f, 1f, m_campView);
            m_camera.transform.position = Vector3.Lerp(m_camera.transform.position, campPos, a);
            m_camera.transform.rotation = Quaternion.Slerp(m_camera.transform.rotation, campRot, a);
            // The blended pose is written back to m_camFinal and m_camFinalRot.
            m_camFinal = m_camera.transform.position;
            m_camFinalRot = m_camera.transform.rotation;
        }

        // Two big choices in the middle of the screen, over a dim veil.
        private void CampMenuGui(float k, float w, float h)
        {
            // k multiplies every size and font size; w and h span the whole screen.
            if (!m_campMenu) return;

            Cursor.lockState = CursorLockMode.None;
            Cursor.visible = true;

            float t = Time.unscaledTime;
            float fade = Mathf.SmoothStep(0f, 1f, Mathf.Clamp01(m_campMenuT / 1.2f));
            // The global GUI alpha is saved here and restored on every exit, including the early
            // return after a click.
            float back = s_guiAlpha;

            Fill(new Rect(0f, 0f, w, h), new Color(0.05f, 0.02f, 0.1f, 0.45f * fade));
            DreamMotes(w, h, k, t, fade);

            // The title's alpha pulses between 85% and 100% of the faded value.
            s_guiAlpha = back * fade * (0.85f + 0.15f * Mathf.Sin(t * 1.7f));
            Shadowed(new Rect(w * 0.1f, h * 0.18f + Mathf.Sin(t * 0.9f) * 4f * k, w * 0.8f, 80f * k),
                     "The fire burns low. Rest a while?", m_big);
            s_guiAlpha = back * fade;
            Shadowed(new Rect(w * 0.15f, h * 0.28f, w * 0.7f, 90f * k),
                     "This dreamworld will wait for you. Come back any time and carry on from here.", m_mid);

            // The styles are built lazily on the first GUI pass, since GUI.skin is only usable
            // inside OnGUI. Font sizes are reset each pass so k changes take effect.
            if (m_campLabel == null)
            {
                m_campLabel = new GUIStyle(GUI.skin.label) { alignment = TextAnchor.MiddleCenter, fontStyle = FontStyle.Bold, wordWrap = false };
            }
            if (m_campNote == null)
            {
                m_campNote = new GUIStyle(GUI.skin.label) { alignment = TextAnchor.MiddleCenter, fontStyle = FontStyle.Italic, wordWrap = true };
            }
            if (m_campHint == null)
            {
                m_campHint = new GUIStyle(GUI.skin.label) { alignment = TextAnchor.MiddleCenter, fontStyle = FontStyle.Bold };
            }
            m_campLabel.fontSize = Mathf.RoundToInt(40f * k);
            m_campNote.fontSize = Mathf.RoundToInt(24f * k);
            m_campHint.fontSize = Mathf.RoundToInt(22f * k);

            string[] labels = { "Keep dreaming", "Open your eyes" };
            string[] notes = { "yawn, stretch, and run on", "wake up back in your world" };
            float bw = 400f * k, bh = 130f * k, gap = 60f * k;
            // This centres the two buttons and the gap. For example, w = 1920 and k = 1 give left
            // = 960 − 400 − 30 = 530; the second button starts at 990 and ends at 1390.
            float left = w * 0.5f - bw - gap * 0.5f;
            float top = h * 0.45f;
            Event e = Event.current;
            for (int i = 0; i < 2; i++)
            {
                // Each button bobs up to 5k pixels, with the two out of phase by 2.1 radians.
                float bob = Mathf.Sin(t * 1.3f + i * 2.1f) * 5f * k;
                Rect r0 = new Rect(left + i * (bw + gap), top + bob, bw, bh);
                bool under = r0.Contains(e.mousePosition);
                // Hover changes the pick only on MouseMove and only when it differs, so the sound
                // plays once per entry.
                if (under && e.type == EventType.MouseMove && m_campPick != i) { m_campPick = i; MenuHoverSound(); }
                if (under && e.type == EventType.MouseDown && e.button == 0 && m_campMenuT > 0.6f)
                {
                    // The click is consumed. The alpha is restored before returning, and the rest
                    // of the buttons are not drawn this pass.
                    e.Use();
                    PickCamp(i);
                    s_guiAlpha = back;
                    return;
                }
                bool chosen = m_campPick == i;
                // The chosen button pulses by ±4% and is rebuilt around the same centre.
                float grow = chosen ? 1f + 0.04f * Mathf.Sin(t * 3f) : 1f;
                Rect b = new Rect(r0.center.x - r0.width * grow * 0.5f, r0.center.y - r0.height * grow * 0.5f, r0.width * grow, r0.height * grow);
                Fill(b, chosen ? new Color(0.35f, 0.25f, 0.5f, 0.55f) : new Color(0.12f, 0.08f, 0.18f, 0.45f));
                Shadowed(new Rect(b.x, b.y + 18f * k, b.width, 56f * k), labels[i], m_campLabel);
                Shadowed(new Rect(b.x + 12f * k, b.y + 78f * k, b.width - 24f * k, 36f * k), notes[i], m_campNote);
            }
            // The hint sits 40k below the unbobbed bottom of the buttons.
            Shadowed(new Rect(0f, top + bh + 40f * k, w, 40f * k), "Arrows or mouse to pick, Space or click", m_campHint);
            s_guiAlpha = back;
        }

        private void RockLine(Transform root, Vector3 from, Vector3 to, Vector3 away, int rows, bool over = false)
        {
            // a row of rock pieces from one point to another: standing walls of the
            // given number of rock-heights, or (over) low mounds lying across the road
            string[] walls = m_crypt.Theme.Walls.Split('|');
            // Theme walls are a '|' separated list of template keys.
            float len = Vector3.Distance(from, to);
            // n is at least 1, so the division below is safe. Pieces are spaced at most 1.7
            // apart, with n + 1 pieces covering both ends.
            int n = Mathf.Max(1, Mathf.CeilToInt(len / 1.7f));
            for (int i = 0; i <= n; i++)
            {
                Vector3 at = Vector3.Lerp(from, to, (float)i / n);
                float w = UnityEngine.Random.Range(2f, 2.8f);
                // chunks that lie over the road are little hills you hop
                float h = over ? UnityEngine.Random.Range(1.4f, 2f) : WallH * rows + UnityEngine.Random.Range(-0.3f, 0.9f);
                // standing walls are pushed outward by about half their width
                if (!over) at += away * (w * 0.5f - 0.35f);
                // Keys are tried from a random start, wrapping around, so a missing template falls
                // through to the next. If none resolve, this point gets no piece.
                int start = UnityEngine.Random.Range(0, walls.Length);
                for (int k = 0; k < walls.Length; k++)
                {
                    GameObject templ = CryptTemplate(walls[(start + k) % walls.Length]);
                    if (templ == null) continue;
                    GameObject wall = Fitted(Picture(templ), Quaternion.Euler(0f, UnityEngine.Random.Range(0f, 360f), 0f),
                                             new Vector3(w, h, over ? w * 0.8f : w), false, float.MaxValue);
                    wall.transform.SetParent(root, false);
                    // Standing walls are sunk by up to 0.25; mounds sit at the point itself.
                    wall.transform.localPosition = at + Vector3.down * (over ? 0f : UnityEngine.Random.Range(0f, 0.25f));
                    break;
                }
            }
        }

        // One glowing sconce of the crypt theme with a point light just in front of it.
        // The light starts dark and is registered with its place along the road, so it
        // can be woken when the runner comes close.
        private void GlowCrystal(Transform root, Vector3 at, float yaw, float range)
        {
            CryptTheme th = m_crypt.Theme;
            // outward is the facing of yaw. The sconce stands 0.45 along it at the crypt floor
            // height, and the light sits 0.4 further out at 70% of the sconce height.
            Vector3 outward = Quaternion.Euler(0f, yaw, 0f) * Vector3.forward;
            Vector3 spot = new Vector3(at.x, m_crypt.Floor, at.z) + outward * 0.45f;
            GameObject stone = CryptPiece(root, th.Sconce, Quaternion.Euler(0f, UnityEngine.Random.Range(0f, 360f), 0f),
                                          th.SconceSize, spot, true, 2.2f, false);
            if (stone != null)
            {
                LightUp(stone); // its own child lights are switched off
                foreach (Light l in stone.GetComponentsInChildren<Light>(true)) l.enabled = false;
            }
            Light lt = new GameObject("CryptGlow").AddComponent<Light>();
            lt.gameObject.layer = m_layer;
            lt.transform.SetParent(root, false);
            lt.transform.localPosition = spot + outward * 0.4f + Vector3.up * (th.SconceSize.y * 0.7f);
            lt.type = LightType.Point;
            lt.range = range;
            lt.intensity = th.SconceIntensity;
            lt.color = th.SconceColor;
            lt.shadows = LightShadows.None;
            // The light affects only objects on m_layer.
            lt.cullingMask = 1 << m_layer;
            lt.enabled = false;
            // The registered z is at.z, not the shifted light position.
            m_crypt.Glows.Add((lt, at.z));
        }

        // Hangs a hidden icicle over a road lane. When you reach it, it shows with a
        // jump marker, falls with a crash - a low hazard you jump - and stays on the
        // road as an obstacle.
        private bool SpawnIcicle(int lane, float z)
        {
            GameObject model = null;
            // The first key that resolves to a template wins. If none do, a tinted cube is used
            // instead.
            foreach (string key in m_crypt.Theme.Icicle.Split('|'))
            {
                model = CryptTemplate(key);
                if (model != null) break;
            }
            GameObject go = new GameObject("Icicle");
            go.layer = m_layer;
            go.transform.SetParent(m_stage, false);
            go.transform.localPosition = new Vector3(LaneX(lane), RoadY(z), z);
            GameObject ice;
            if (model != null)
            {
                ice = Fitted(Picture(model), Quaternion.Euler(0f, UnityEngine.Random.Range(0f, 360f), 0f),
                             new Vector3(1.43f, 1.25f, 0.8f), false, float.MaxValue);
            }
            else
            {
                ice = GameObject.CreatePrimitive(PrimitiveType.Cube);
                // The primitive's own collider is removed; hits come from the Thing entry instead.
                UnityEngine.Object.Destroy(ice.GetComponent<Collider>());
                ice.layer = m_layer;
                ice.transform.localScale = new Vector3(0.35f, 1.25f, 0.35f);
                ice.transform.localRotation = Quaternion.Euler(0f, 45f, 0f);
                ice.GetComponent<Renderer>().sharedMaterial = SolidTint(new Color(0.7f, 0.88f, 1f));
            }
            ice.transform.SetParent(go.transform, false);
            // The ice hangs 1.2 + WallH above the road anchor and stays hidden until it drops.
            ice.transform.localPosition = new Vector3(0f, 1.2f + WallH, 0f);
            ice.SetActive(false);
            // The Thing is not collidable until its fall finishes in UpdateIcicles.
            Thing t = new Thing
            {
                Go = go,
                Kind = Kind.Low,
                Lane = lane,
                Z = z,
                HalfLength = 0.35f,
                Collidable = false,
                CrashText = m_crypt.Theme.FallText
            };
            m_things.Add(t);
            m_icicles.Add(new Icicle { T = t, Ice = ice });
            // Both paths return true.
            return true;
        }

        /// <summary>
        /// The lane counts as free unless a collidable blocking Thing sits within 5 units of z. The
        /// excepted Thing, other lanes, and ground, scenery, coin and item kinds are ignored. An
        /// empty list yields true.
        /// </summary>
        private bool LaneClear(int lane, float z, Thing except)
        {
            foreach (Thing o in m_things)
            {
                if (o == except || o.Lane != lane || !o.Collidable) continue;
                if (o.Kind == Kind.Ground || o.Kind == Kind.Scenery || o.Kind == Kind.Coin || o.Kind == Kind.Item) continue;
                if (Mathf.Abs(o.Z - z) < 5f) return false;
            }
            return true;
        }

        private void UpdateIcicles(float dt)
        {
            // The loop runs backward so RemoveAt does not skip entries.
            for (int i = m_icicles.Count - 1; i >= 0; i--)
            {
                Icicle hz = m_icicles[i];
                Thing t = hz.T;
                // An icicle whose objects are gone is simply forgotten.
                if (t.Go == null || hz.Ice == null)
                {
                    m_icicles.RemoveAt(i);
                    continue;
                }
                if (!hz.Dropped)
                {
                    // It triggers once ahead of the runner within speed × 1.25 + 5 units, with no
                    // corner between them. At speed 20 that is 30 units, or 1.5 s away.
                    if (t.Z > m_z && t.Z - m_z < m_speed * 1.25f + 5f && !CornerBetween(m_z + 1f, t.Z))
                    {
                        hz.Dropped = true;
                        // the icicle moves into YOUR lane when that lane is free there
                        if (m_lane != t.Lane && LaneClear(m_lane, t.Z, t))
                        {
                            t.Lane = m_lane;
                            Vector3 lp = t.Go.transform.localPosition;
                            t.Go.transform.localPosition = new Vector3(LaneX(t.Lane), lp.y, lp.z);
                        }
                        hz.Ice.SetActive(true);
                        t.Markers.Add(MakeMarker(t.Lane, t.Z, 1.6f, JumpMaterial));
                        // Without a crypt, fixed sound and effect keys are used.
                        m_audio.Play(m_crypt != null ? m_crypt.Theme.CrackSound : "sfx_rock_destroyed", 0.85f, UnityEngine.Random.Range(1.05f, 1.25f));
                        GameObject fx = FindFx(m_crypt != null ? m_crypt.Theme.CrackFx : "vfx_RockHit");
                        if (fx != null) PlayFx(fx, t.Go.transform.localPosition + Vector3.up * (WallH + 0.5f), Quaternion.identity, 2f, null, 1f);
                    }
                }
                else if (hz.Fall < 1f)
                {
                    // The fall lasts 0.5 s. With p × p easing it has covered only a quarter of the
                    // drop at half time, then speeds up.
                    hz.Fall += dt / 0.5f;
                    float p = Mathf.Clamp01(hz.Fall);
                    // The drop ends at −0.5, slightly below the anchor.
                    float drop = Mathf.Lerp(1.2f + WallH, -0.5f, p * p);
                    hz.Ice.transform.localPosition = new Vector3(0f, drop, 0f);
                    if (p >= 1f)
                    {
                        // The icicle becomes a hazard only on landing. After this neither branch
                        // runs, but the entry stays listed until its objects are gone.
                        t.Collidable = true;
                        m_audio.Play(m_crypt != null ? m_crypt.Theme.ShatterSound : "sfx_rock_hit", 1f, UnityEngine.Random.Range(0.9f, 1.1f));
                        GameObject fx = FindFx(m_crypt != null ? m_crypt.Theme.ShatterFx : "vfx_RockHit");
                        if (fx != null) PlayFx(fx, t.Go.transform.localPosition + Vector3.up * 0.3f, Quaternion.identity, 2f, null, 1f);
                        m_shake = Mathf.Max(m_shake, 0.1f);
                    }
                }
            }
        }

        // ---------------------------------------------------------------- the chase

        // The direction sign while a boss chases, and whether the camera is turned around.
        private float ChaseSign { get { return m_chase ? -1f : 1f; } }
        /// <summary>
        /// The camera counts as turned once m_camBack passes 0.5.
        /// </summary>
        private bool Mirrored { get { return m_camBack > 0.5f; } }

        // Is a chasing boss in the current segment or the one just ahead?
        private bool ChaseAhead()
        {
            // Both settings must be on and segments must exist.
            if (!Plugin.BossChase.Value || !Plugin.BossFights.Value || m_segments.Count == 0) return false;
            // Both the runner's segment and the one 150 units ahead are checked.
            return ChaseSeg(SegAt(m_z)) || ChaseSeg(SegAt(m_z + 150f));
        }

        private static bool ChaseSeg(Segment s)
        {
            if (!s.Boss) return false;
            BossDef d = Progress.BossOf(s.Biome);
            return d != null && Chases(d);
        }

        private static bool Chases(BossDef def)
        {
            // Only the exact, case-sensitive mode "run" chases.
            return Plugin.BossChase.Value && def.Mode == "run";
        }

        // How far behind you he follows: his own setting, else worked out from his
        // height, never less than 12.
        private static float ChaseDistance(BossDef def)
        {
            // For example, MaxHeight 5 gives 6 + 8 = 14, while MaxHeight 3 gives 10.8, which is
            // raised to 12.
            if (def.Chase > 0f) return def.Chase;
            return Mathf.Max(12f, 6f + 1.6f * def.MaxHeight);
        }

        private static bool HasBranches(BossDef def)
        {
            // It searches each move list and then the star moves for the exact entry "branches".
            foreach (string[] attack in def.Moves)
            {
                if (Array.IndexOf(attack, "branches") >= 0) return true;
            }
            return Array.IndexOf(def.StarMoves, "branches") >= 0;
        }

        // Extra flat width beside the road where a boss with branch attacks is fought: it ramps
        // up over the first 30 metres of his segment, and down again over those of the next.
        private float ExtraFlat(float z)
        {
            if (!Plugin.BossFights.Value || m_segments.Count == 0) return 0f;
            Segment seg = SegAt(z);
            // ramp is 0 to 1 over the first 30 units of the segment. At 15 units in, it is 0.5,
            // giving 3.55 of the 7.1.
            float ramp = Mathf.SmoothStep(0f, 1f, Mathf.Clamp01((z - seg.Start) / 30f));
            // The pattern only binds cur when BossOf returns a BossDef, so a null result reads as
            // false.
            bool now = seg.Boss && Progress.BossOf(seg.Biome) is BossDef cur && HasBranches(cur);
            bool last = seg.PrevBoss && Progress.BossOf(seg.PrevBiome) is BossDef prv && HasBranches(prv);
            // With branch bosses both here and in the last segment, the full width is held. With
            // only the current one, the width ramps up. With only the last one, it ramps down.
            return (now ? (last ? 1f : ramp) : (last ? 1f - ramp : 0f)) * 7.1f;
        }

        /// <summary>
        /// This maps ExtraFlat's 0 to 7.1 range onto 0 to 3.9 in proportion: 3.55 gives 1.95.
        /// </summary>
        private float ExtraTrack(float z)
        {
            float f = ExtraFlat(z);
            return f <= 0f ? 0f : f / 7.1f * 3.9f;
        }

        // Warning time before a chase strike lands: shorter with each hit on the boss
        // and with more stars, never under 1.1 seconds.
        private float ChaseWarn()
        {
            // For example, one hit and 3 stars give 1.45 / 1.18 ≈ 1.23 s. Two hits and 5 stars
            // give 1.3 / 1.3 = 1.0, which is raised to 1.1. A null m_bossSeg counts as zero stars.
            float baseTime = m_bossHits >= 2 ? 1.3f : m_bossHits == 1 ? 1.45f : 1.6f;
            float time = baseTime / (1f + 0.06f * (m_bossSeg?.Stars ?? 0));
            return Mathf.Max(1.1f, time);
        }

        // the boss's first attack whose item or animation matches one of the keys,
        // else a random one of his attacks
        private CreatureAttack BossAttackFor(string keys)
        {
            if (m_bossInfo == null) return null;
            // Melee attacks come before ranged ones, so a key matching both finds the melee one.
            var all = new List<CreatureAttack>(m_bossInfo.Melee);
            all.AddRange(m_bossInfo.Ranged);
            if (all.Count == 0) return null;
            // Keys are tried in the given order and the first key with any match wins. Empty keys
            // are skipped, and no match falls back to a random attack.
            foreach (string key in keys.Split('|').Where(s => s.Length > 0))
            {
                foreach (CreatureAttack attack in all)
                {
                    if (attack.Item.IndexOf(key, StringComparison.OrdinalIgnoreCase) >= 0 ||
                        attack.Animation.IndexOf(key, StringComparison.OrdinalIgnoreCase) >= 0) return attack;
                }
            }
            return all[UnityEngine.Random.Range(0, all.Count)];
        }

        // plays the boss's attack animation and sound
        private void ChaseAnimate(CreatureAttack attack)
        {
            // Nothing plays without an attack or animator, or while m_bossHidden is positive.
            if (attack == null || m_bossAnim == null || m_bossHidden > 0f) return;
            TriggerWatched(m_bossAnim, attack.Animation, null);
            AttackSound(attack, false, 0.8f);
        }

        // One strike on the chase: the lanes are marked, the boss's animation is timed
        // to land with the warning, and optionally a ball flies in from him.
        private ChaseStrike ChaseStrikeAt(BossDef def, int[] lanes, float warn, float active, string look, string attackKeys, bool ball = false)
        {
            ChaseStrike st = new ChaseStrike
            {
                Lanes = lanes,
                Warn = warn,
                Active = active,
                Look = look,
                Attack = BossAttackFor(attackKeys),
                CrashText = look == "gas" ? def.Name + "'s poison caught you! (Leave the red lanes.)"
                    : (look == "fire" || look == "breath") ? def.Name + "'s fire caught you! (Leave the red lanes.)"
                    : (look == "wall" || look == "vines") ? def.Name + "'s roots caught you! (Leave the red lanes.)"
                    : def.Name + " struck you down! (Leave the red lanes.)"
            };
            // One marker is made per distinct lane in first-seen order, the same order Distinct
            // yields in UpdateChaseStrikes, so Markers[index] pairs with its lane.
            var seen = new HashSet<int>();
            foreach (int lane in lanes)
            {
                if (!seen.Add(lane)) continue;
                st.Markers.Add(MakeMarker(lane, m_z, 3.2f, m_markerMaterial));
            }
            if (st.Attack != null && m_bossAnim != null)
            {
                float delay = AnimTiming.Delay(m_bossAnim, st.Attack.Animation, 0.6f);
                // AnimAt is the warning time left when the animation should start. For example,
                // warn 1.4 and delay 0.5 start it at 0.9. A delay longer than warn starts it only
                // as the strike lands.
                st.AnimAt = Mathf.Max(0f, warn - delay);
            }
            if (ball && m_bossGo != null)
            {
                st.Ball = MakeBall(def, st.Attack);
                // The ball starts 70% of the boss's height above him. Its flight lasts no longer
                // than 1.1 s or the warning, and it stays hidden until then.
                st.From = m_bossGo.transform.localPosition + Vector3.up * def.MaxHeight * 0.7f;
                st.Flight = Mathf.Min(warn, 1.1f);
                st.Ball.SetActive(false);
            }
            m_chaseStrikes.Add(st);
            return st;
        }

        // The flying part of a strike: the attack's own projectile when it has one,
        // else a glowing orb in the boss's tint.
        private GameObject MakeBall(BossDef def, CreatureAttack attack)
        {
            GameObject go = attack?.Projectile != null ? MakeShotVisual(attack) : new GameObject("Ball");
            go.layer = m_layer;
            go.transform.SetParent(m_stage, false);
            if (attack?.Projectile == null)
            {
                GameObject ball = GameObject.CreatePrimitive(PrimitiveType.Sphere);
                UnityEngine.Object.Destroy(ball.GetComponent<Collider>());
                ball.layer = m_layer;
                ball.transform.SetParent(go.transform, false);
                ball.transform.localScale = Vector3.one * 0.9f;
                ball.GetComponent<Renderer>().sharedMaterial = TintMaterial(def.Tint);
                Light glow = new GameObject("Glow").AddComponent<Light>();
                glow.gameObject.layer = m_layer;
                glow.transform.SetParent(go.transform, false);
                glow.type = LightType.Point;
                glow.range = 5f;
                glow.intensity = 1.6f;
                glow.color = def.Tint;
                glow.cullingMask = 1 << m_layer;
            }
            else
            {
                // Projectile visuals are scaled up by half.
                go.transform.localScale *= 1.5f; // a fireball/arrow, not the mini thing its creature throws
            }
            return go;
        }

        private bool InLane(int lane)
        {
            // The runner counts as in a lane when within 1.17 of its centre x.
            return Mathf.Abs(m_x - LaneX(lane)) < 1.17f;
        }

        /// <summary>
        /// Each strike has two phases: a warning countdown, then an active window after it lands.
        /// The loop runs backward so removals keep indices valid.
        /// </summary>
        private void UpdateChaseStrikes(float dt, BossDef def)
        {
            for (int i = m_chaseStrikes.Count - 1; i >= 0; i--)
            {
                ChaseStrike st = m_chaseStrikes[i];
                st.Age += dt;
                if (!st.Landed)
                {
                    float was = st.Warn;
                    st.Warn -= dt;
                    // Comparing the old and new Warn makes the animation fire only in the one
                    // frame that crosses AnimAt.
                    if (st.AnimAt >= 0f && was > st.AnimAt && st.Warn <= st.AnimAt) ChaseAnimate(st.Attack);
                    // Markers stay steady until 0.6 s remain, then blink every 0.1 s. For example,
                    // 0.55 floors to 5 (off) and 0.45 floors to 4 (on).
                    bool on = st.Warn > 0.6f || Mathf.FloorToInt(st.Warn * 10f) % 2 == 0;
                    int index = 0;
                    foreach (int lane in Distinct(st.Lanes))
                    {
                        if (index < st.Markers.Count && st.Markers[index] != null)
                        {
                            // Markers are re-placed at the runner's z every frame, so they travel
                            // with him.
                            PlaceMarker(st.Markers[index], lane, m_z);
                            st.Markers[index].SetActive(on);
                        }
                        index++;
                    }
                    if (st.Ball != null)
                    {
                        // p runs from 0 to 1 over the last Flight seconds. For example, Flight 1.1
                        // with 0.55 left gives p = 0.5.
                        float p = 1f - Mathf.Clamp01(st.Warn / st.Flight);
                        if (p > 0f)
                        {
                            st.Ball.SetActive(true);
                            // The target is the mean x of the listed lanes; a repeated lane weighs
                            // twice.
                            float cx = 0f; foreach (int lane in st.Lanes) cx += LaneX(lane);
                            cx /= Mathf.Max(1, st.Lanes.Length);
                            Vector3 target = new Vector3(cx, RoadY(m_z) + 0.4f, m_z);
                            // The start is shifted so its z sits ChaseDistance behind the runner.
                            // The sine arc adds up to 6 units of height at p = 0.5.
                            Vector3 pos = Vector3.Lerp(st.From + new Vector3(0f, 0f, m_z - st.From.z - ChaseDistance(def)), target, p)
                                          + Vector3.up * Mathf.Sin(p * Mathf.PI) * 6f;
                            st.Ball.transform.localPosition = pos;
                        }
                    }
                    if (st.Warn <= 0f) LandStrike(st, def);
                }
                else
                {
                    st.Active -= dt;
                    // Hurt limits each strike to one hit for its whole active window.
                    if (!st.Hurt)
                    {
                        foreach (int lane in st.Lanes)
                        {
                            if (InLane(lane))
                            {
                                st.Hurt = true;
                                m_audio.Play("sfx_hit", 1f, 1f);
                                // Hit gets a throwaway Thing that carries only the boss's name.
                                Hit(new Thing { Label = def.Name }, st.CrashText);
                                break;
                            }
                        }
                    }
                    FollowHazards(st, def, dt);
                    // The strike is cleared before it leaves the list.
                    if (st.Active <= 0f)
                    {
                        ClearStrike(st);
                        m_chaseStrikes.RemoveAt(i);
                    }
                }
            }
        }

        /// <summary>
        /// Lanes are yielded in first-seen order with repeats skipped, matching how ChaseStrikeAt
        /// built the markers.
        /// </summary>
        private static IEnumerable<int> Distinct(int[] lanes)
        {
            var seen = new HashSet<int>();
            foreach (int lane in lanes)
            {
                if (seen.Add(lane)) yield return lane;
            }
        }

    }
}
