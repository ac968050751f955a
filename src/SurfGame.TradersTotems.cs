using System;
using System.Collections.Generic;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;
using Object = UnityEngine.Object;

namespace SnakewaySurfer
{
    internal sealed partial class SurfGame : MonoBehaviour
    {
        private void ThrowSpear()
        {
            m_spears--;
            // Throws go toward the boss: backward when he stands behind the player, otherwise
            // forward, including when there is no boss at all.
            float swing = m_bossGo != null && m_bossGo.transform.localPosition.z < m_z ? -1f : 1f;

            // Pick the throw's looks: the first HitItem the boss actually has; unknown items fall back
            // to a plain spear.  The picture is turned so that its longest side points along the throw.
            GameObject src = null;
            // HitItem holds alternatives split by '|', tried in order. The first that resolves to
            // a picture wins. If none does, src stays null and the throw becomes a plain cylinder.
            foreach (string itemName in m_boss.HitItem.Split('|'))
            {
                src = Pictures.Item(itemName.Trim());
                if (src != null) break;
            }
            GameObject go;
            if (src != null)
            {
                Quaternion look = Quaternion.identity;
                // This trial copy is measured first. It is kept as it is when its longest side
                // already runs along z, so the picture is built only once in that case.
                GameObject trial = Fitted(Picture(src), Quaternion.identity, Vector3.one * 2.2f, true, 3f);
                if (Pictures.MeshBounds(trial, out Bounds b))
                {
                    Vector3 sz = b.size;
                    // On ties, x is preferred over y, and y over z. A longest z side keeps the
                    // identity turn.
                    if (sz.x >= sz.y && sz.x >= sz.z) look = Quaternion.Euler(0f, 90f, 0f);
                    else if (sz.y >= sz.x && sz.y >= sz.z) look = Quaternion.Euler(90f, 0f, 0f);
                }
                if (look == Quaternion.identity) go = trial;
                else
                {
                    // The trial has already been fitted with the identity turn, so it is thrown
                    // away and a fresh copy is fitted with the chosen turn.
                    Destroy(trial);
                    go = Fitted(Picture(src), look, Vector3.one * 2.2f, true, 3f);
                }
            }
            else
            {
                go = GameObject.CreatePrimitive(PrimitiveType.Cylinder);
                // The primitive's collider is removed so the spear takes no part in physics.
                Destroy(go.GetComponent<Collider>());
                go.transform.SetParent(m_stage, false);
                go.transform.localScale = new Vector3(0.12f, 1.1f, 0.12f);
                go.transform.localRotation = Quaternion.Euler(90f, 0f, 0f);
            }
            Pictures.SetLayer(go, m_layer);
            // The spear starts 0.6 ahead of the player along the throw and 1.6 above the
            // player's height. Y is kept relative to the road.
            Spear spear = new Spear { Go = go, X = m_x, Z = m_z + swing * 0.6f, Y = m_y + 1.6f, Dir = swing };
            go.transform.localPosition = new Vector3(spear.X, RoadY(spear.Z) + spear.Y, spear.Z);
            m_flying.Add(spear);
            SetTrigger("attack_throw");
            m_audio.Play("sfx_spear_throw|sfx_spear_swing|sfx_club_swing");
        }

        // A tombstone where the player just fell: it rises out of the road just ahead and stays
        // until it is cleared.
        private void RaiseTomb()
        {
            // Only one tomb exists at a time. If this method returns early, ClearTomb has left
            // m_tombTime at -1, so UpdateTomb does nothing.
            ClearTomb();
            if (m_atSea || m_avatar == null) return;
            GameObject source = Pictures.Prefab("Player_tombstone");
            if (source == null) return;
            float tombZ = m_z + 1.2f;
            GameObject go = Instantiate(Picture(source), m_stage, false);
            go.SetActive(true);   // came from a dormant prefab
            m_tombY = RoadY(tombZ);
            // It starts 1.4 below the road. UpdateTomb lifts it by exactly that amount.
            go.transform.localPosition = new Vector3(m_x, m_tombY - 1.4f, tombZ);
            go.transform.localRotation = Quaternion.Euler(0f, 180f, 0f);
            // It mourns: tint every material toward blue and let it glow softly.
            foreach (Renderer renderer in go.GetComponentsInChildren<Renderer>(true))
                foreach (Material material in renderer.materials)
                {
                    // Renderer.materials hands out per-renderer copies, so the prefab's shared
                    // materials are not tinted. Each colour moves 55% toward pale blue and keeps
                    // some of its own hue.
                    if (material.HasProperty("_Color")) material.color = Color.Lerp(material.color, new Color(0.70f, 0.82f, 1.00f), 0.55f);
                    if (material.HasProperty("_EmissionColor"))
                    {
                        // Standard-style shaders show no emission unless this keyword is enabled.
                        material.EnableKeyword("_EMISSION");
                        material.SetColor("_EmissionColor", new Color(0.18f, 0.26f, 0.45f));
                    }
                }
            // The mourning light, lighting only the stage's layer.
            GameObject glowGo = new GameObject("SurfTombGlow");
            glowGo.transform.SetParent(go.transform, false);
            glowGo.transform.localPosition = new Vector3(0f, 1.2f, -0.6f);
            Light glow = glowGo.AddComponent<Light>();
            glow.type = LightType.Point;
            glow.color = new Color(0.55f, 0.70f, 1f);
            glow.range = 5f;
            glow.intensity = 1.4f;
            glow.shadows = LightShadows.None;
            // Only the stage's layer is lit, so the game world around the overlay stays unlit by
            // it.
            glow.cullingMask = 1 << m_layer;
            // It is registered as scenery that does not collide, so the player runs through it.
            m_things.Add(new Thing { Go = go, Kind = Kind.Scenery, Z = tombZ, HalfLength = 1f, Collidable = false });
            m_tomb = go;
            // Zero starts the rise in UpdateTomb.
            m_tombTime = 0f;
            GameObject fx = FindFx("vfx_odin_despawn|vfx_ghost_death|vfx_Potion_stamina_medium");
            if (!ReferenceEquals(fx, null)) PlayFx(fx, new Vector3(m_x, m_tombY + 0.4f, tombZ), Quaternion.identity, 2.5f);
            m_audio.Play("sfx_odin_despawn|sfx_ghost_death|sfx_dream_start", 0.7f, 1f, false);
        }

        private void UpdateTomb(float dt)
        {
            // A negative time means no tomb, or one that was cleared.
            if (m_tomb == null || m_tombTime < 0f) return;
            m_tombTime += dt;
            // The rise eases in over 1.5 s. At 0.75 s SmoothStep gives 0.5, so the tomb is halfway
            // up.
            float rise = Mathf.SmoothStep(0f, 1f, m_tombTime / 1.5f);
            Vector3 pos = m_tomb.transform.localPosition;
            // Once fully risen, it bobs ±0.04 with a period of about 4.8 s (2π / 1.3).
            pos.y = Mathf.Lerp(m_tombY - 1.4f, m_tombY, rise)
                + (rise >= 1f ? Mathf.Sin(m_tombTime * 1.3f) * 0.04f : 0f);
            m_tomb.transform.localPosition = pos;
        }

        private void ClearTomb()
        {
            if (m_tomb != null) Destroy(m_tomb);
            m_tomb = null;
            // -1 is the "stopped" mark that UpdateTomb checks.
            m_tombTime = -1f;
        }

        // YAGLUTH'S FOCUS ---------------------------------------------------------

        private bool TotemBoss { get { return m_boss != null && m_boss.Prefab == "GoblinKing"; } }

        private void ResetTotems(BossDef def)
        {
            // Only GoblinKing carries totems; his count comes from def.Amount. Every other boss
            // gets 0.
            m_totems = def.Prefab == "GoblinKing" ? def.Amount : 0;
            EndTotemBeam();
        }

        private void StartTotemBeam(BossDef def)
        {
            // A charge of zero or more means a beam is already on its way, so it is not restarted.
            if (m_totemCharge >= 0f) return;
            if (m_totems <= 0)
            {
                // He is down to no totems: his beam strikes the player's lane directly.
                BossStrike(def, new[] { m_lane }, AheadZ(1.6f), 5f, "breath");
                return;
            }
            // The lane is fixed at the start of the charge. A player who changes lanes afterwards
            // escapes the miss damage.
            m_totemLane = m_lane;
            // This 2 s default stands when no animation timing is available.
            m_totemCharge = 2f;
            CreatureAttack beam = BossAttackFor("beam");
            if (beam != null && m_bossAnim != null && m_bossHidden <= 0f)
            {
                m_totemCharge = Mathf.Clamp(AnimTiming.Delay(m_bossAnim, beam.Animation, 2f), 1.4f, 3f);
                // The callback only adjusts a charge that is still counting down, and keeps it
                // between 1 and 3 s.
                TriggerWatched(m_bossAnim, beam.Animation, left => { if (m_totemCharge > 0f) m_totemCharge = Mathf.Clamp(left, 1f, 3f); });
                AttackSound(beam);
            }
            m_totemMarker = MakeMarker(m_totemLane, m_z + 3f, 8f, m_markerMaterial);
            // The next boss attack waits until at least 1.2 s after this beam lands.
            m_bossAttackTimer = Mathf.Max(m_bossAttackTimer, m_totemCharge + 1.2f);
            m_audio.Play("sfx_gui_craftitem|sfx_pickable_pick", 0.6f, 0.8f, false);
        }

        private void EndTotemBeam()
        {
            m_totemCharge = -1f;
            if (m_totemMarker != null) { Destroy(m_totemMarker); m_totemMarker = null; }
        }

        // Where the boss sits on the overlay, in screen coordinates, with a generous hit circle.
        private bool BossOnScreen(out Vector2 at, out float radius)
        {
            at = Vector2.zero;
            radius = 0f;
            if (m_bossGo == null || m_camera == null || !Pictures.MeshBounds(m_bossGo, out Bounds bounds)) return false;
            Vector3 center = m_camera.WorldToScreenPoint(bounds.center);
            Vector3 top = m_camera.WorldToScreenPoint(bounds.center + m_stage.up * bounds.extents.y);
            // A point with z ≤ 0 lies behind the camera and has no usable screen position.
            if (center.z <= 0f) return false;
            // Screen coordinates start at the bottom left and GUI coordinates at the top left, so
            // y is flipped.
            at = new Vector2(center.x, Screen.height - center.y);
            // The radius is 80% of the box's projected half-height, kept between 5% of the screen
            // height and a quarter of it. Example: a 100 px half-height on a 1080 px screen
            // gives 80 px, above the 54 px floor.
            radius = Mathf.Clamp(Mathf.Abs(top.y - center.y) * 0.8f, Screen.height * 0.05f, Screen.height * 0.25f);
            return true;
        }

        private void UpdateTotemBeam(float dt)
        {
            // Both timers decay even when no beam is charging, so the flash and the dot line
            // always finish.
            m_totemFlash = Mathf.Max(0f, m_totemFlash - dt);
            m_totemBeamTime = Mathf.Max(0f, m_totemBeamTime - dt);
            if (m_totemCharge < 0f) return;

            // The marker keeps its place ahead of the player.
            if (m_totemMarker != null) PlaceMarker(m_totemMarker, m_totemLane, m_z + 3f);

            m_totemCharge -= dt;
            if (m_totemCharge > 0f) return;

            // The aim is read only on the frame the beam lands. Earlier hovering does not count.
            Vector2 aim = new Vector2(Input.mousePosition.x, Screen.height - Input.mousePosition.y);
            bool hit = BossOnScreen(out Vector2 center, out float radius) && Vector2.Distance(aim, center) <= radius;
            m_totemBeamFrom = center;
            // On a miss, the line ends low in the middle of the screen.
            m_totemBeamTo = hit ? aim : new Vector2(Screen.width * 0.5f, Screen.height * 0.75f);
            m_totemBeamTime = 0.5f;
            // The charge ends before the effects play, so StartTotemBeam can start a new one.
            EndTotemBeam();

            GameObject fx = FindFx("fx_goblinking_beam_hit");
            if (!ReferenceEquals(fx, null))
            {
                Vector3 at = hit && m_bossGo != null
                    ? m_bossGo.transform.localPosition + Vector3.up * 3f
                    : new Vector3(LaneX(m_totemLane), RoadY(m_z + 2f), m_z + 2f);
                PlayFx(fx, at, Quaternion.identity, 2f);
            }
            m_shake = Mathf.Max(m_shake, 0.35f);
            if (hit)
            {
                // At zero totems, the next beam strikes the player's lane directly instead.
                m_totems--;
                m_totemFlash = 0.8f;
                Flash(new Color(0.5f, 1f, 0.6f), 0.5f);
                m_audio.Play("sfx_goblinking_beam_hit|sfx_fireball_hit", 1f, 1.1f, false);
                BossHit();
            }
            else
            {
                m_audio.Play("sfx_goblinking_beam_hit|sfx_fireball_hit", 1f, 0.9f, false);
                // A miss hurts only if the player is still within this distance of the beam's
                // lane.
                if (Mathf.Abs(m_x - LaneX(m_totemLane)) < 1.5600001f)
                    Hit(new Thing { Label = "", CrashText = "Yagluth's beam burned you! (Hold a totem over him as it lands.)" }, "Yagluth's beam burned you! (Hold a totem over him as it lands.)");
            }
        }

        // YAGLUTH'S FOCUS: while his beam charges, a totem follows the mouse; held over him when the
        // beam lands, it costs him one of his totems.
        private void TotemGui(float k)
        {
            if (!TotemBoss || m_state != State.Running) return;
            Sprite icon = IconOf("GoblinTotem");
            // Remaining: a row of icons under the health pips.
            for (int i = 0; i < m_totems; i++)
                DrawSprite(new Rect((24 + i * 26) * k, 152 * k, 24 * k, 24 * k), icon, 0.85f * s_guiAlpha);

            // The beam just fired: a fading line of dots from him to where it landed.
            if (m_totemBeamTime > 0f)
            {
                // The fade runs from 1 to 0 over the same 0.5 s as m_totemBeamTime.
                float fade = m_totemBeamTime / 0.5f;
                Vector2 span = m_totemBeamTo - m_totemBeamFrom;
                // There is one dot about every 8k px, with 2 to 200 steps. The loop draws both
                // ends, so a 400 px line at k = 1 gives 50 steps and 51 dots.
                int dots = Mathf.Clamp(Mathf.CeilToInt(span.magnitude / (8f * k)), 2, 200);
                for (int d = 0; d <= dots; d++)
                {
                    Vector2 at = m_totemBeamFrom + span * (d / (float)dots);
                    Fill(new Rect(at.x - 5f * k, at.y - 5f * k, 10f * k, 10f * k), new Color(0.55f, 1f, 0.6f, fade * s_guiAlpha));
                }
            }
            // Everything below is drawn only while the beam is charging.
            if (m_totemCharge < 0f) return;

            // Free the cursor but hide it: the totem is drawn in its place.
            Cursor.lockState = CursorLockMode.None;
            Cursor.visible = false;
            Vector2 aim = new Vector2(Input.mousePosition.x, Screen.height - Input.mousePosition.y);
            // This is the same test UpdateTotemBeam makes on landing, so green shows a hit if the
            // mouse stays put.
            bool hit = BossOnScreen(out Vector2 center, out float radius) && Vector2.Distance(aim, center) <= radius;

            // The telegraph: a ring around Yagluth that shrinks as the beam comes, and the totem
            // following the mouse.  Green while the mouse is on him, orange otherwise.
            float pressure = Mathf.Clamp01(m_totemCharge / 2f);
            float ringSize = radius * (1f + pressure * 1.5f);
            // GUI.color is saved and restored so the tint does not spill into later GUI drawing.
            Color keep = GUI.color;
            GUI.color = hit ? new Color(0.5f, 1f, 0.55f, 0.9f * s_guiAlpha) : new Color(1f, 0.45f, 0.2f, 0.7f * s_guiAlpha);
            GUI.DrawTexture(new Rect(center.x - ringSize, center.y - ringSize, ringSize * 2f, ringSize * 2f), CueRing());
            GUI.DrawTexture(new Rect(center.x - radius, center.y - radius, radius * 2f, radius * 2f), CueRing());
            GUI.color = keep;
            float size = 64 * k * (hit ? 1.15f : 1f);
            DrawSprite(new Rect(aim.x - size * 0.5f, aim.y - size * 0.5f, size, size), icon, s_guiAlpha);
        }

        private void ResetTraders()
        {
            m_traderStops.Clear();
        }

        // TRADERS ---------------------------------------------------------

        // Is any trader stop within the given distance of z?
        private bool NearTrader(float z, float within)
        {
            // The comparison is strict, so a stop exactly `within` away does not count.
            foreach (var stop in m_traderStops) if (Mathf.Abs(stop.Z - z) < within) return true;
            return false;
        }

        // Is a trader stop near z on this side of the track?
        private bool TraderSide(float z, int side)
        {
            foreach (var stop in m_traderStops)
                if (stop.Side == side && Mathf.Abs(stop.Z - z) < 20f) return true;
            return false;
        }

        // PLANNING: each level segment whose biome and stars match a trader gets one, on open ground
        // in the first half of the segment, ahead of the horizon and clear of any crypt.
        private void PlanTraders(float horizon)
        {
            if (!Plugin.Traders.Value || m_biomes.Count == 0) return;
            foreach (Segment s in m_segments)
            {
                if (s.TraderChecked) continue;    // planned already
                // A biome index out of range yields an empty name.
                string biome = s.Biome < m_biomes.Count ? m_biomes[s.Biome].Def.Name : "";
                bool level = !s.Boss && !s.Sea && !s.Shore && !s.Rush;
                // Wait until this segment's crypt has been decided.
                if (level && !s.CryptChecked && Plugin.Dungeons.Value && m_biomes.Count >= 2 && ThemeFor(biome) != null) return;
                // The flag is set before any rejection, so each segment is decided exactly once.
                s.TraderChecked = true;

                // A trader for this biome and star level.
                TraderDef trader = Array.Find(s_traders, d => d.Biome == biome && s.Stars >= d.MinStars && s.Stars <= d.MaxStars);
                if (trader == null) continue;
                // Only level segments get one.
                if (!level || UnityEngine.Random.value > TraderChance) continue;

                // The free stretch: from the segment's start (and past the horizon) up to its middle,
                // split in two around a crypt that overlaps it.
                float end = s.End < float.MaxValue ? s.End : s.Start + Plugin.BiomeLength.Value;
                // The stretch starts at least GroundTile into the segment and at least 50 m beyond
                // the current horizon.
                float a = Mathf.Max(s.Start + GroundTile, horizon + 50f);
                // The stretch ends at the segment's middle, but at least 60 m after a and never
                // within 60 m of the end. Example: a = 100 and end = 400 give b = 200.
                float b = Mathf.Min(end - 60f, Mathf.Max(a + 60f, s.Start + (end - s.Start) * 0.5f));
                var spots = new List<(float A, float B)> { (a, b) };
                // A crypt overlapping the stretch splits it, leaving 35 m of clearance on each
                // side.
                if (m_crypt != null && m_crypt.End > a && m_crypt.Start < b)
                    spots = new List<(float A, float B)>
                    {
                        (a, Mathf.Min(b, m_crypt.Start - 35f)),
                        (Mathf.Max(a, m_crypt.End + 35f), b)
                    };
                // Pieces shorter than 1 m, including inverted ones, are dropped.
                spots.RemoveAll(sp => sp.B - sp.A < 1f);
                if (spots.Count == 0) continue;
                // One stop counted over every free stretch together, so the figure may stand in
                // either piece.
                float total = 0f;
                foreach (var sp in spots) total += sp.B - sp.A;
                // The pick is weighted by length. With pieces of 40 and 60 and a pick of 70, the
                // stop lands 30 m into the second piece.
                float pick = UnityEngine.Random.Range(0f, total);
                float tradeZ = spots[0].A;
                foreach (var sp in spots)
                {
                    if (pick <= sp.B - sp.A) { tradeZ = sp.A + pick; break; }
                    pick -= sp.B - sp.A;
                }
                int tradeSide = UnityEngine.Random.value < 0.5f ? -1 : 1;
                // The left side uses lane 0, the right side lane 2.
                m_traderStops.Add(new TraderStop { Def = trader, Z = tradeZ, Side = tradeSide, Lane = tradeSide < 0 ? 0 : 2 });
                Plugin.Log.LogInfo(string.Format("{0} trades by the track at {1:0} m ({2}).",
                    trader.Prefab, tradeZ, tradeSide < 0 ? "left" : "right"));
            }
        }

        // SPAWNING: each planned trader comes in as it reaches the horizon; one inside a boss arena
        // or a crypt, or that cannot be placed, is dropped.
        private void SpawnTraders(float horizon)
        {
            foreach (TraderStop t in m_traderStops)
                if (!t.Spawned && t.Z <= horizon)
                {
                    // Spawned stays true even when placement fails. Done then marks the stop as
                    // dropped, so UpdateTraders ignores it.
                    t.Spawned = true;     // decided once, whatever the answer
                    if (ArenaWeight(t.Z, out _) <= 0.05f && !InCrypt(t.Z) && SpawnTrader(t)) continue;
                    t.Done = true;
                }
        }

        private bool SpawnTrader(TraderStop t)
        {
            GameObject source = Pictures.Prefab(t.Def.Prefab);
            if (source == null) return false;
            float edge = TrackHalf + ExtraFlat(t.Z);
            float farside = t.Side * (edge + 1.4f);
            if (UnderSea(farside, t.Z))
            {
                // Under water there: he moves to the other side of the track.
                t.Side = -t.Side;
                // The lane is mirrored between 0 and 2 to match the side.
                t.Lane = 2 - t.Lane;
                farside = -farside;
                if (UnderSea(farside, t.Z)) return false;    // under water on both sides
            }
            // Effect lists are cached once per prefab. A prefab without a Trader component caches
            // nulls, so its sounds fall back to the definition's names.
            if (!m_traderFx.ContainsKey(t.Def.Prefab))
            {
                Trader template = source.GetComponent<Trader>();
                m_traderFx[t.Def.Prefab] = template != null
                    ? (template.m_randomGreetFX, template.m_randomStartTradeFX, template.m_randomGoodbyeFX)
                    : (null, null, null);
            }

            var go = Instantiate(Picture(source), m_stage, false);
            go.SetActive(true);   // came from a dormant prefab
            go.transform.localPosition = new Vector3(farside, HillHeight(farside, t.Z), t.Z);
            go.transform.localRotation = Quaternion.Euler(0f, t.Side < 0 ? 90f : -90f, 0f);
            go.transform.localScale = Vector3.one;
            t.Figure = go;
            t.Anim = go.GetComponentInChildren<Animator>();
            var thing = new Thing { Go = go, Kind = Kind.Scenery, Z = t.Z, HalfLength = 2f };
            m_things.Add(thing);

            // The trader's lantern.
            Light glow = new GameObject("TraderLamp").AddComponent<Light>();
            glow.gameObject.layer = m_layer;
            glow.transform.SetParent(go.transform, false);
            glow.transform.localPosition = new Vector3(0f, 2.4f, 0.9f);
            glow.type = LightType.Point;
            glow.range = 7f;
            glow.intensity = 1.5f;
            glow.color = t.Def.Lamp;
            glow.shadows = LightShadows.None;
            glow.cullingMask = 1 << m_layer;
            t.Lamp = glow;

            // His own camp, taken from the world's location pieces.
            GameObject camp = LocationPicture(t.Def.Camp);
            if (camp != null) PlaceCamp(camp, t, edge);

            // Five coins in his lane leading up to him.
            for (int i = 0; i < 5; i++) SpawnCoin(t.Lane, t.Z - 13f + i * 2.4f, 0.9f);

            if (m_traderMarker == null)
            {
                if (m_markerMaterial == null) MakeMarkerMaterials();
                // A gold copy of the marker material.
                m_traderMarker = new Material(m_markerMaterial) { name = "SurfTraderMarker", color = new Color(1f, 0.78f, 0.25f, 0.45f) };
            }
            thing.Markers.Add(MakeMarker(t.Lane, t.Z, 3f, m_traderMarker));
            return true;
        }

        // His camp stands behind him, away from the track: the location's own copy of him and any
        // oversized piece are hidden, and it is set back so nothing of it reaches toward the track.
        private void PlaceCamp(GameObject template, TraderStop t, float edge)
        {
            GameObject camp = Instantiate(template, m_stage, false);
            camp.SetActive(true);
            camp.transform.localRotation = Quaternion.Euler(0f, t.Side < 0 ? 90f : -90f, 0f);
            camp.transform.localScale = Vector3.one;
            float inset = t.Side * (edge + 11f);
            camp.transform.localPosition = new Vector3(inset, HillHeight(inset, t.Z) - 0.2f, t.Z);

            // Hide the location's own copies of the trader, and anything over 26 m across; nothing
            // of the camp casts shadows.
            foreach (Transform child in camp.GetComponentsInChildren<Transform>(true))
                if (child != camp.transform && (child.name == t.Def.Prefab || child.name.StartsWith(t.Def.Prefab + " ("))) child.gameObject.SetActive(false);
            foreach (Renderer r in camp.GetComponentsInChildren<Renderer>(true))
                if (r.bounds.size.x > 26f || r.bounds.size.z > 26f) r.enabled = false;
            foreach (Renderer r in camp.GetComponentsInChildren<Renderer>(true)) r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;

            float half = 8f;
            if (Pictures.MeshBounds(camp, out Bounds meshes))
            {
                // Set back from his booth: nothing of it past the inset.
                float face = (t.Side < 0 ? meshes.max.x : meshes.min.x) - m_stage.position.x;
                float inboard = t.Side * (edge + 3.5f);
                // The camp only ever moves outward, until its face sits 3.5 beyond the track edge.
                float setBack = t.Side < 0 ? Mathf.Min(0f, inboard - face) : Mathf.Max(0f, inboard - face);
                Vector3 p = camp.transform.localPosition;
                p.x += setBack;
                // Height is taken again at the shifted x.
                p.y = HillHeight(p.x, t.Z) - 0.2f;    // a camp's tents and fire sit down in the ground
                camp.transform.localPosition = p;
                // The scenery half-length is half the camp's depth, kept between 4 and 16.
                half = Mathf.Clamp(meshes.size.z * 0.5f, 4f, 16f);
            }
            LightUp(camp);
            m_things.Add(new Thing { Go = camp, Kind = Kind.Scenery, Z = t.Z, HalfLength = half });
        }

        private void UpdateTraders(float dt)
        {
            m_livesFlash = Mathf.MoveTowards(m_livesFlash, 0f, dt);
            // The loop runs backwards so RemoveAt does not skip entries.
            for (int i = m_traderStops.Count - 1; i >= 0; i--)
            {
                TraderStop t = m_traderStops[i];
                if (t.Z < m_z - 60f) { m_traderStops.RemoveAt(i); continue; }
                if (!t.Spawned || t.Done || t.Figure == null) continue;

                float distance = t.Z - m_z;
                Vector3 p = t.Figure.transform.localPosition;
                // While the player approaches, z is capped at -4, so he turns mostly toward the
                // track. Once passed, he follows the player fully.
                Vector3 d = new Vector3(m_x - p.x, 0f, Mathf.Max(m_z - p.z, -4f));
                // LookRotation needs a non-zero direction.
                if (d.sqrMagnitude > 0.01f)
                {
                    t.Figure.transform.localRotation = Quaternion.Slerp(t.Figure.transform.localRotation, Quaternion.LookRotation(d), dt * 4f);
                }

                if (!t.Greeted && distance < 40f)
                {
                    t.Greeted = true;
                    if (t.Anim != null) { SetParam(t.Anim, "Stand", true); SetTrigger(t.Anim, "Greet"); }
                    PlayTraderSound(t, 0, 0.8f);
                }
                // Done stops a second trade on later frames.
                if (distance <= 0.3f) { t.Done = true; Trade(t); }
            }
        }

        private void Trade(TraderStop t)
        {
            OpenShop(t);
            if (t.Anim != null) SetTrigger(t.Anim, "Talk");
            PlayTraderSound(t, 1, 1f);
            m_audio.Play("sfx_pickup|sfx_pickable_pick|sfx_gui_button", 0.9f, 0.9f, false);
            m_audio.Play("sfx_coins_placed|sfx_coins_pile_destroyed|sfx_gui_craftitem_end", 0.7f, 1f, false);
            Flash(new Color(1f, 0.82f, 0.35f), 0.5f);
            GameObject fx = FindFx("vfx_Potion_health_medium|vfx_HealthUpgrade|vfx_Potion_health_minor");
            if (fx != null) PlayFx(fx, new Vector3(m_x, RoadY(m_z) + m_y + 0.2f, m_z), Quaternion.identity, 2.5f, scale: 1f);
            if (t.Lamp != null) t.Lamp.intensity = 2.6f;
        }

        private void PlayTraderSound(TraderStop t, int which, float volume)
        {
            var (greet, trade, bye) = m_traderFx.TryGetValue(t.Def.Prefab, out var fx) ? fx : (null, null, null);
            // 0 means greet, 1 trade, and anything else bye. The trader's own effect list is
            // preferred over the definition's sound names.
            EffectList e = which == 0 ? greet : (which == 1 ? trade : bye);
            if (e?.m_effectPrefabs != null && e.m_effectPrefabs.Length > 0) m_audio.PlayEffects(e, volume);
            else m_audio.Play(which == 0 ? t.Def.Greet : (which == 1 ? t.Def.Trade : t.Def.Bye), volume, 1f, false);
        }

        // CRYPT LURKER ---------------------------------------------------------

        // Some crypt themes hide a creature.  It waits in the longest inner room of the crypt, and
        // roars once the player comes close with nothing in between.
        private void PlanLurker(CryptRun c)
        {
            if (c.Theme.Lurker.Length == 0) return;
            // The lair is the longest inner room, if one is long enough.
            CryptLeg den = null;
            int last = c.Legs.Count - 1;
            foreach (CryptLeg leg in c.Legs)
            {
                // The first and last legs are never lairs. The first leg iterated stands in until
                // a middle leg of 24 m or more beats it, so den is null only when there are no
                // legs.
                bool middle = leg.Index > 0 && leg.Index < last;
                if (den == null || (middle && leg.B - leg.A >= 24f
                    && (den.Index == 0 || den.Index == last || leg.B - leg.A > den.B - den.A)))
                    den = leg;
            }
            if (den == null) return;
            // The lurker keeps 12 m from the room's start, 14 m from its end, and 20 m from either
            // crypt end. Example: a room from 100 to 140 gives 112 to 126, so the lurker stands at
            // 119.
            float roomA = Mathf.Max(den.A + 12f, c.Start + 20f);
            float roomB = Mathf.Min(den.B - 14f, c.End - 20f);
            c.LurkerZ = roomB > roomA ? Mathf.Lerp(roomA, roomB, 0.5f) : (den.A + den.B) * 0.5f;   // the room's middle if it is too short
        }

        private void SpawnLurker(CryptRun c)
        {
            // Marked before the spawn attempt, so a crypt gets only one try.
            c.LurkerOut = true;
            var warn = new List<string>();
            var table = SpawnTables.Parse(c.Theme.Lurker + ":1", warn);
            if (table.Count == 0) return;  // the prefab is not in these worlds: no hidden creature
            m_lurker = SpawnCreature(table[0], 1, c.LurkerZ, Kind.Block, 0f, BiomeAt(c.LurkerZ), "");
            m_lurkerRoared = false;
            Plugin.Log.LogInfo(string.Format("A {0} waits in the {1} at {2:0} m.", table[0].Label, c.Theme.Name, c.LurkerZ));
        }

        private void UpdateLurker()
        {
            CryptRun c = m_crypt;
            // NaN means no lurker was planned for this crypt.
            if (m_lurkerRoared || m_lurker == null || m_lurker.Go == null || float.IsNaN(c.LurkerZ)) return;
            float distance = m_lurker.Z - m_z;
            if (distance <= 0f || distance > 36f) return;   // already past it, or still far off
            if (CornerBetween(m_z + 1f, m_lurker.Z)) return;         // out of sight round a corner
            m_lurkerRoared = true;
            m_audio.Play("sfx_troll_alerted|sfx_troll_idle", 1f, 0.9f, false);
            m_audio.Play("sfx_rock_wall_crumble|sfx_rocks", 0.7f, 0.8f, false);
            m_shake = Mathf.Max(m_shake, 0.35f);
            if (m_lurker.Anim != null) SetTrigger(m_lurker.Anim, "taunt");
            // Icicles start about 1.3 s of travel plus 7 m ahead, so 27 m at speed 10. There are
            // at most two, the first in the player's lane, and none closer than 6 m to the lurker.
            float z = m_z + m_speed * 1.3f + 7f;
            for (int i = 0; i < 2 && z < m_lurker.Z - 6f; i++, z += UnityEngine.Random.Range(6f, 9f))
            {
                int lane = i == 0 ? m_lane : UnityEngine.Random.Range(0, 3);
                if (LaneClear(lane, z, null)) SpawnIcicle(lane, z);
            }
        }
    }
}
