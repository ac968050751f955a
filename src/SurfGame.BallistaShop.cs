/*
 * Runs the ship's aimed ballista in the sea fight, the coin bank and ability shop, and the placing
 * of biome sights along the track. UpdateSeaAim turns the mouse into m_aimWorld, which
 * FireSeaBallista reads to launch a bolt into m_ballistaBolts. UpdateBallistaBolts then moves each
 * bolt, sweeps its path against the foes with SegmentGap and passes any strike to BoltHits, which
 * takes hit points and pays coins. The bank and the owned abilities live in the player's
 * m_customData: OpenShop deposits the run's coins before stocking up to three abilities, and
 * UpdateShop or ShopGui buy them through Buy. SpawnSight chooses a picture, PlaceSight sets it on
 * the bank and records its area for InSight and ClearTrees, and SightKeeper may add a guard
 * nearby.
 */
using System;
using System.Collections.Generic;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace SnakewaySurfer {
    internal sealed partial class SurfGame : MonoBehaviour
    {
        /// <summary>
        /// When not steering, not running or without a ship, the aim line is hidden and the aim
        /// snaps back to the heading, so the next aim starts straight ahead.
        /// </summary>
        private void UpdateSeaAim(bool canInput, bool steering)
        {
            if (!steering || m_state != State.Running || m_ship == null)
            {
                if (m_aimLine != null) m_aimLine.gameObject.SetActive(false);
                m_aimWorld = m_heading;
                return;
            }
            if (canInput) m_aimWorld += MouseLook().x;
            // DeltaAngle handles the wrap: heading 350 and aim 20 give a difference of 30, not
            // -330. A difference beyond AimArc is cut to AimArc either side of the heading.
            m_aimWorld = m_heading + Mathf.Clamp(Mathf.DeltaAngle(m_heading, m_aimWorld), -AimArc, AimArc);
            // The line is built once on first use and kept; later frames only move and recolour
            // it.
            if (m_aimLine == null)
            {
                GameObject g = new GameObject("BallistaAim"); g.layer = m_layer;
                g.transform.SetParent(m_stage, false);
                m_aimLine = g.AddComponent<LineRenderer>();
                // Points are local to m_stage, the line's parent, the same frame the bolt
                // positions use.
                m_aimLine.useWorldSpace = false;
                m_aimLine.sharedMaterial = BoltMaterial(false);
                m_aimLine.positionCount = 14; m_aimLine.startWidth = 0.09f; m_aimLine.endWidth = 0.30f;
                m_aimLine.numCapVertices = 2;
                m_aimLine.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                m_aimLine.receiveShadows = false;
            }
            m_aimLine.gameObject.SetActive(true);
            Vector2 dir = Dir2(m_aimWorld);
            // The line starts at the bow: the ship's centre plus half its length along the
            // heading.
            Vector2 from = ShipCenter() + HeadingVector() * (m_shipLength * 0.5f);
            float y = m_boatY + 1.3f;
            // Fourteen points, matching positionCount, run from 2 units ahead to 2 + AimReach. f
            // steps 0, 1/13 … 1, and the height drops 0.9 over the whole length to suggest the
            // bolt's fall.
            for (int i = 0; i < 14; i++)
            {
                float f = i / 13f;
                Vector2 p = from + dir * (2f + f * AimReach);
                m_aimLine.SetPosition(i, new Vector3(p.x, y - f * 0.9f, p.y));
            }
            // Alpha is 0.75 when ready (m_reload at or below zero) and 0.25 while reloading; the
            // far end fades to 35% of that.
            float a = m_reload <= 0f ? 0.75f : 0.25f;
            m_aimLine.startColor = new Color(1f, 0.92f, 0.7f, a);
            m_aimLine.endColor = new Color(1f, 0.6f, 0.3f, a * 0.35f);
        }

        // The sea fight's own shot: a fast horizontal bolt aimed by mouse.
        private void FireSeaBallista()
        {
            m_reload = BallistaReload;
            Vector2 dir = Dir2(m_aimWorld);
            Vector2 from = ShipCenter() + HeadingVector() * (m_shipLength * 0.5f);
            GameObject g = MakeBallistaBolt();
            // The bolt leaves 1.6 above the boat, slightly above the aim line's 1.3.
            float y = m_boatY + 1.6f;
            g.transform.localPosition = new Vector3(from.x, y, from.y);
            g.transform.localRotation = Quaternion.LookRotation(new Vector3(dir.x, 0f, dir.y));
            // The boat's own forward speed is added to the bolt's velocity, so a shot fired while
            // sailing keeps the ship's motion. Life 1.1 is the seconds it flies before it expires.
            m_ballistaBolts.Add(new BallistaBolt { Go = g, P = from,
                V = dir * SeaBoltSpeed + HeadingVector() * m_boatSpeed, Y = y, Life = 1.1f });
            GameObject fire = FindFx("fx_turret_fire");
            if (fire != null)
            {
                PlayFx(fire, new Vector3(from.x, y, from.y),
                    Quaternion.LookRotation(new Vector3(dir.x, 0f, dir.y)), 2.0f);
            }
            m_audio.Play("fx_turret_fire|sfx_bow_fire|sfx_crossbow_fire", 0.8f, UnityEngine.Random.Range(0.95f, 1.05f));
            m_lurchV += UnityEngine.Random.Range(-4f, 4f);   // a shot kicks the rudder
        }

        /// <summary>
        /// The list is walked backwards so RemoveAt(i) never skips the next bolt. Each bolt moves
        /// by V·dt and sinks 1.2 units a second. It is removed on its first hit or when its life
        /// runs out.
        /// </summary>
        private void UpdateBallistaBolts(float dt)
        {
            for (int i = m_ballistaBolts.Count - 1; i >= 0; i--)
            {
                BallistaBolt b = m_ballistaBolts[i];
                // The previous position is kept so the hit test covers the whole stretch flown
                // this frame, and a fast bolt cannot step over a foe between frames.
                Vector2 was = b.P;
                b.P += b.V * dt; b.Life -= dt; b.Y -= dt * 1.2f;
                if (b.Go != null) b.Go.transform.localPosition = new Vector3(b.P.x, b.Y, b.P.y);
                SeaFoe hit = null;
                foreach (SeaFoe f in m_seaFoes)
                {
                    if (f.Dead || f.Kind == "gull" || f.Kind == "loot" || f.Kind == "wood") continue;
                    // Rocks, leviathans, drakes and squitos can be hit at any time. Every other
                    // kind can only be hit while Surfaced.
                    if (f.Kind != "rock" && f.Kind != "leviathan" && f.Kind != "drake"
                        && f.Kind != "squito" && !Surfaced(f)) continue;
                    // Serpents and the boss are tested as a segment along their facing, reaching
                    // 40% of Length each side of P; a Length of 10 gives a segment from P-4 to
                    // P+4. Other kinds are a point, since ax is zero.
                    Vector2 ax = Dir2(f.Facing) * (f.Kind == "serpent" || f.Kind == "boss" ? f.Length * 0.4f : 0f);
                    // A hit needs the gap under the foe's radius plus 0.4. The first foe found in
                    // list order wins.
                    if (SegmentGap(was, b.P, f.P - ax, f.P + ax) < f.Radius + 0.4f) { hit = f; break; }
                }
                if (hit != null) BoltHits(hit, b.P);
                if (hit != null || b.Life <= 0f)
                {
                    // A bolt that expires without a hit leaves foam where it ended.
                    if (hit == null) AddFoam(b.P, 0.7f, 0.7f, 0.6f, 1.2f);
                    if (b.Go != null) UnityEngine.Object.Destroy(b.Go);
                    m_ballistaBolts.RemoveAt(i);
                }
            }
        }

        // Closest pass between two horizontal segments, sampled - bolts are fast and few.
        private static float SegmentGap(Vector2 a0, Vector2 a1, Vector2 b0, Vector2 b1)
        {
            // Seven evenly spaced samples of the bolt's path are each projected onto the foe's
            // segment, clamped to its ends, and the smallest distance is kept. For a path from
            // (0,0) to (6,0) and a point foe at (3,1), the sample at i=3 is (3,0), so the gap is
            // 1.
            float best = float.MaxValue;
            for (int i = 0; i <= 6; i++)
            {
                Vector2 p = Vector2.Lerp(a0, a1, i / 6f);
                Vector2 d = b1 - b0;
                // A foe segment shorter than 0.01 units (squared length at or below 1e-4) is
                // treated as its start point, which avoids dividing by almost zero.
                float t = d.sqrMagnitude > 1e-4f ? Mathf.Clamp01(Vector2.Dot(p - b0, d) / d.sqrMagnitude) : 0f;
                best = Mathf.Min(best, Vector2.Distance(p, b0 + d * t));
            }
            return best;
        }

        // A ballista bolt striking a beast. The rock is unharmed; a beast takes a hit,
        // and the one that takes its last dies and pays out coins.
        private void BoltHits(SeaFoe f, Vector2 at)
        {
            // Effects play one unit above the wave height at the point of impact.
            Vector3 w = new Vector3(at.x, SeaHeight(at.x, at.y) + 1f, at.y);
            // A rock takes no damage and only sparks. The caller still removes the bolt, so rocks
            // shield what lies behind them.
            if (f.Kind == "rock")
            {
                m_audio.Play("sfx_arrow_hit|sfx_wood_hit", 0.7f, 0.9f);
                GameObject spark = FindFx("vfx_RockHit|vfx_rock_hit|vfx_Place_stone");
                if (spark != null) PlayFx(spark, w, Quaternion.identity, 2f);
                return;
            }
            // Every other kind loses one hit point per bolt.
            f.Hp--;
            m_audio.Play("sfx_hit", 1f, f.Boss ? 0.75f : 1f);
            // A leviathan uses the Leviathan prefab's effect lists. Its last hit triggers "dive"
            // and the leave effects; earlier hits trigger "shake" and the reaction effects. Its
            // death pays 5 coins and sets Struck, unlike the other kinds below, which clear it.
            if (f.Kind == "leviathan")
            {
                Leviathan leviathan = Pictures.Prefab("Leviathan")?.GetComponent<Leviathan>();
                if (f.Anim != null)
                    SetTrigger(f.Anim, f.Hp <= 0 ? "dive" : "shake");
                EffectList effects = f.Hp <= 0 ? leviathan?.m_leaveEffects : leviathan?.m_reactionEffects;
                m_audio.PlayEffects(effects, 1f, 1f);
                PlayEffectParticles(effects, new Vector3(f.P.x, SeaY, f.P.y));
                if (f.Hp <= 0)
                {
                    f.Dead = true; f.T = 0f;
                    f.Struck = true;
                    m_coins += 5;
                }
                return;
            }
            // The boss and serpents borrow the Serpent prefab's effects, drakes borrow the
            // Hatchling's, and any other kind borrows the Deathsquito's.
            GameObject hitPrefab = f.Kind == "boss" ? Pictures.Prefab("Serpent")
                : f.Kind == "serpent" ? Pictures.Prefab("Serpent")
                : f.Kind == "drake" ? Pictures.Prefab("Hatchling") : Pictures.Prefab("Deathsquito");
            Character hitCharacter = hitPrefab != null ? hitPrefab.GetComponent<Character>() : null;
            // A surviving foe gets hit effects. Ordinary foes stagger, while the boss flashes its
            // bar and icon instead.
            if (f.Hp > 0)
            {
                if (hitCharacter != null)
                {
                    m_audio.PlayEffects(hitCharacter.m_hitEffects, 0.9f, 1f);
                    PlayEffectParticles(hitCharacter.m_hitEffects, w);
                }
                if (f.Anim != null && !f.Boss) SetTrigger(f.Anim, "stagger");
                if (f.Boss) { m_seaBossFlash = 1f; m_iconPulse = 1f; }
                return;
            }
            // From here the foe is dead: T restarts its death timing and its markers are hidden.
            f.Dead = true; f.T = 0f; f.Struck = false;
            HideMarkers(f);
            if (hitCharacter != null)
            {
                m_audio.PlayEffects(hitCharacter.m_deathEffects, 1f, 1f);
                PlayEffectParticles(hitCharacter.m_deathEffects, w);
            }
            // The reward is 40 coins for the boss, 10 for a serpent and 4 for anything else.
            m_coins += f.Boss ? 40 : f.Kind == "serpent" ? 10 : 4;
            SpawnSplash(f.P, f.Boss ? 3f : 1.2f);
            if (f.Boss)
            {
                // Beating the boss adds 30% of a biome's length to m_bonusDistance, shakes and
                // flashes the screen, logs the distance, and then calls SeaBossDone before
                // FireHarpoon.
                m_bonusDistance += Plugin.BiomeLength.Value * 0.3f;
                m_audio.Play("sfx_levelup", 1f, 1.1f);
                m_shake = Mathf.Max(m_shake, 0.5f);
                Flash(new Color(1f, 0.95f, 0.75f), 0.5f);
                Plugin.Log.LogInfo(string.Format("The serpent of the deep is beaten at {0:0} m.", m_z));
                SeaBossDone();
                FireHarpoon(f);
            }
        }

        // Plays the effects of a Valheim character action and keeps only the particle side.
        // The full prefabs include ragdoll bodies; the sea fight needs the splash/puff, not
        // another independent physical creature.
        private void PlayEffectParticles(EffectList effects, Vector3 at)
        {
            // A prefab is played only if it is enabled, contains no Ragdoll anywhere in its
            // children (inactive ones included) and has at least one ParticleSystem. A prefab with
            // both a ragdoll and particles is skipped entirely.
            if (effects?.m_effectPrefabs == null) return;
            foreach (EffectList.EffectData effect in effects.m_effectPrefabs)
            {
                if (effect?.m_prefab == null || !effect.m_enabled) continue;
                if (effect.m_prefab.GetComponentInChildren<Ragdoll>(true) != null) continue;
                if (effect.m_prefab.GetComponentInChildren<ParticleSystem>(true) == null) continue;
                PlayFx(effect.m_prefab, at, Quaternion.identity, 4f);
            }
        }

        // A band of water or a ring fixed on one point.
        private GameObject WaterMarker(bool ring)
        {
            // Both materials are made once and shared by every marker. The ring uses the Ring
            // texture in a transparent render queue (3110).
            if (m_markerMaterial == null) MakeMarkerMaterials();
            if (ring && m_ringMaterial == null)
                m_ringMaterial = new Material(Shader.Find("Sprites/Default")) {
                    name = "SurfRing", mainTexture = Ring(), color = new Color(1f, 0.2f, 0.05f, 0.9f),
                    renderQueue = 3110 };
            GameObject g = GameObject.CreatePrimitive(PrimitiveType.Quad);
            // The quad's collider is removed so a marker never takes part in physics.
            UnityEngine.Object.Destroy(g.GetComponent<Collider>());
            g.name = ring ? "SeaRing" : "SeaStreak"; g.layer = m_layer;
            g.transform.SetParent(m_stage, false);
            var r = g.GetComponent<Renderer>();
            r.sharedMaterial = ring ? m_ringMaterial : m_markerMaterial;
            r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            r.receiveShadows = false;
            return g;
        }

        // Lays a marker flat on the water, turned to the given angle.
        private void PlaceWaterMarker(GameObject m, Vector2 centre, float width, float length, float angle)
        {
            if (m == null) return;
            // The marker sits on the higher of the wave height and SeaY, plus 0.35, and rises 1.4
            // for each unit of storm. Wave 0.2, SeaY 0.5 and storm 0.5 give 0.5 + 0.35 + 0.7 =
            // 1.55.
            float y = Mathf.Max(SeaHeight(centre.x, centre.y), SeaY) + 0.35f + 1.4f * m_storm;
            m.transform.localPosition = new Vector3(centre.x, y, centre.y);
            // Pitching 90° lays the quad flat, and angle turns it about the vertical. The quad's
            // local y then lies along the water and carries the length, which is never under 0.5.
            m.transform.localRotation = Quaternion.Euler(90f, angle, 0f);
            m.transform.localScale = new Vector3(width, Mathf.Max(0.5f, length), 1f);
        }

        // The shop, the bank and the roll of abilities a runner is keeping.
        private bool Has(string id) { return m_owned.Contains(id); }
        /// <summary>
        /// The parry window doubles while the "serpent" ability is owned.
        /// </summary>
        private float ParryWindowNow { get { return Plugin.ParryWindow.Value * (Has("serpent") ? 2f : 1f); } }

        /// <summary>
        /// The bank lives in the player's m_customData under BankKey as a decimal string. No
        /// player, no key or an unparsable value reads as 0. Writes are floored at 0 and dropped
        /// when there is no player.
        /// </summary>
        private int Bank
        {
            get { string s; int v; return m_player != null && m_player.m_customData.TryGetValue(BankKey, out s)
                && int.TryParse(s, out v) ? v : 0; }
            set { if (m_player != null) m_player.m_customData[BankKey] = Mathf.Max(0, value).ToString(); }
        }

        /// <summary>
        /// Only coins gained since the last deposit are added: m_coins 30 with 12 banked adds 18
        /// and marks 30 as banked. Calling it twice never counts a coin twice.
        /// </summary>
        private void DepositCoins()
        {
            if (m_coins > m_coinsBanked) Bank += m_coins - m_coinsBanked;
            m_coinsBanked = m_coins;
        }

        // A coin gathered - the raspberry's quick pair counts one more.
        private int CoinGain()
        {
            // Golden doubles each coin. Raspberry adds one more when the previous coin came under
            // 0.9 s of run time earlier: with both owned, coins at 10.0 s and 10.5 s pay 2 then 3.
            int g = Has("golden") ? 2 : 1;
            if (Has("raspberry") && m_runTime - m_lastCoinAt < 0.9f) g++;
            m_lastCoinAt = m_runTime;
            return g;
        }

        /// <summary>
        /// Owned ids are stored as a comma list, which ResetShop splits back apart.
        /// </summary>
        private void SaveOwned() { if (m_player != null) m_player.m_customData[OwnedKey] = string.Join(",", m_owned); }

        // Starts the shop afresh; a resumed run takes back the abilities it owned.
        private void ResetShop(bool resuming)
        {
            // Per-run flags and the banked mark are cleared. Only a resumed run reloads the saved
            // list, and empty pieces from the split are ignored.
            m_coinsBanked = 0;
            m_shopOpen = false;
            m_trollUsed = false;
            m_valkyrieUsed = false;
            m_owned.Clear();
            if (resuming && m_player != null && m_player.m_customData.TryGetValue(OwnedKey, out var saved))
                foreach (string p in saved.Split(','))
                    if (p.Length > 0) m_owned.Add(p);
            // Saving here means a fresh run writes an empty list over whatever the last run owned.
            SaveOwned();
        }

        /// <summary>
        /// Ending the abilities clears them both in memory and in the saved data.
        /// </summary>
        private void AbilitiesEnd() { m_owned.Clear(); SaveOwned(); }

        private void OpenShop(TraderStop t)
        {
            // Depositing first makes the Bank shown and spent in the shop include this run's
            // coins.
            DepositCoins();
            int stars = SegAt(m_z).Stars;
            var can = new List<Ability>();
            // Stock must belong to this trader. Prices of 200 or more need a segment of at least
            // two stars, and owned abilities are left out, except honey, which can be bought again
            // and again.
            foreach (var a in s_abilities)
                if (a.Trader == t.Def.Prefab && (a.Price < 200 || stars >= 2) && (a.Id == "honey" || !m_owned.Contains(a.Id))) can.Add(a);
            m_shopStock.Clear();
            // Up to three different abilities are drawn at random, each removed from the pool once
            // picked.
            while (can.Count > 0 && m_shopStock.Count < 3)
            { int i = UnityEngine.Random.Range(0, can.Count); m_shopStock.Add(can[i]); can.RemoveAt(i); }
            // Cheapest first, so a thin purse still has something to look at.
            m_shopStock.Sort((x, y) => x.Price.CompareTo(y.Price));
            // With nothing to sell the shop never opens and no sound plays.
            if (m_shopStock.Count == 0) return;
            m_shopTrader = t; m_shopOpen = true; m_shopTime = 0f;
            m_audio.Play("sfx_gui_inventory_open|sfx_gui_button", 0.7f, 1f);
        }

        private void CloseShop()
        {
            m_shopOpen = false; m_shopTrader = null;
            m_hurtTime = Mathf.Max(m_hurtTime, 3f);     // a beat before the next step
            m_audio.Play("sfx_gui_inventory_close|sfx_gui_button", 0.6f, 1f);
        }

        private void Buy(Ability a)
        {
            // A purchase is refused, with a lower-pitched close sound, when the bank is short or
            // the ability is already owned (honey excepted).
            if (Bank < a.Price || (a.Id != "honey" && m_owned.Contains(a.Id)))
            { m_audio.Play("sfx_gui_inventory_close|sfx_gui_button", 0.6f, 0.7f); return; }
            Bank -= a.Price;
            // Honey gives a life at once, capped at one above the starting lives, and is never
            // added to the owned list.
            if (a.Id == "honey") { m_lives = Mathf.Min(Plugin.StartLives + 1, m_lives + 1); m_livesFlash = 1.2f; }
            else { m_owned.Add(a.Id); SaveOwned(); }
            m_audio.Play("sfx_coins_placed|sfx_gui_craftitem_end", 0.9f, 1f);
            if (m_shopTrader?.Anim != null) SetTrigger(m_shopTrader.Anim, "Talk");
            if (m_shopTrader != null) PlayTraderSound(m_shopTrader, 1, 0.9f);
        }

        /// <summary>
        /// The run's speed is held at zero on every frame the shop is open.
        /// </summary>
        private void UpdateShop(float dt, bool canInput)
        {
            m_shopTime += dt;
            m_speed = 0f;
            // Keys and clicks are ignored until the shop has been open for 0.4 seconds.
            if (!canInput || m_shopTime < 0.4f) return;
            // KeyCode.Alpha1 + i maps stock slot 0 to key 1, slot 1 to key 2 and so on, because
            // the digit keys are consecutive in the enum.
            for (int i = 0; i < m_shopStock.Count; i++)
                if (Input.GetKeyDown(KeyCode.Alpha1 + i)) Buy(m_shopStock[i]);
            if (KeyDown(KeyCode.Space, KeyCode.Return, KeyCode.KeypadEnter, KeyCode.E)) CloseShop();
        }

        private Sprite IconOf(string item)
        {
            // Each lookup is cached, a missing item included, so an unknown name asks ObjectDB
            // only once.
            if (!m_shopIcons.TryGetValue(item, out var s))
            {
                GameObject p = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(item) : null;
                var drop = p != null ? p.GetComponent<ItemDrop>() : null;
                s = drop != null ? drop.m_itemData.GetIcon() : null;
                m_shopIcons[item] = s;
            }
            return s;
        }

        // An icon is a slice of a sheet, so it is read by its own pixel rect.
        private static void DrawSprite(Rect r, Sprite s, float alpha)
        {
            if (s == null || s.texture == null) return;
            Rect u = s.textureRect;
            Texture t = s.texture;
            Color c0 = GUI.color;
            GUI.color = new Color(1f, 1f, 1f, alpha);
            // The sprite's pixel rect is turned into 0–1 texture coordinates: x 64 on a 256-wide
            // sheet becomes 0.25. GUI.color is restored afterwards so later drawing keeps its own
            // tint.
            GUI.DrawTextureWithTexCoords(r, t, new Rect(u.x / t.width, u.y / t.height,
                u.width / t.width, u.height / t.height));
            GUI.color = c0;
        }

        private void ShopGui(float k, float w, float h)
        {
            // A mouse to read the stall with - Valheim hides it with a world in play.
            Cursor.lockState = CursorLockMode.None;
            Cursor.visible = true;
            // k scales the layout and w, h are the screen size. The panel eases in over 0.35 s on
            // top of the global GUI alpha.
            float a = Mathf.SmoothStep(0f, 1f, m_shopTime / 0.35f) * s_guiAlpha;
            Fill(new Rect(0f, 0f, w, h), new Color(0.05f, 0.02f, 0.1f, 0.45f * a));
            float pw = Mathf.Min(900f * k, w * 0.92f), rowH = 112f * k;
            // Panel height is a 120k header, one row per item and a 70k footer: three items at k =
            // 1 give 120 + 336 + 70 = 526. The panel bobs up and down by up to 3k.
            float ph = 120f * k + rowH * m_shopStock.Count + 70f * k;
            Rect p = new Rect((w - pw) * 0.5f, (h - ph) * 0.5f + Mathf.Sin(Time.unscaledTime * 1.3f) * 3f * k, pw, ph);
            Fill(p, new Color(0.12f, 0.08f, 0.16f, 0.88f * a));
            Fill(new Rect(p.x, p.y, p.width, 3f * k), new Color(0.95f, 0.78f, 0.35f, a));
            Fill(new Rect(p.x, p.yMax - 3f * k, p.width, 3f * k), new Color(0.95f, 0.78f, 0.35f, a));

            // The text fades in with the panel.
            float savedAlpha = s_guiAlpha; s_guiAlpha = a;
            // BogWitch gets a readable title; any other trader shows its prefab name, or "Trader"
            // when none is set.
            string who = m_shopTrader?.Def.Prefab == "BogWitch" ? "The Bog Witch" : m_shopTrader?.Def.Prefab ?? "Trader";
            Shadowed(new Rect(p.x, p.y + 14f * k, p.width, 50f * k), who, m_mid);
            DrawSprite(new Rect(p.x + p.width * 0.5f - 70f * k, p.y + 66f * k, 30f * k, 30f * k),
                IconOf("Coins"), a);
            Shadowed(new Rect(p.x + p.width * 0.5f - 34f * k, p.y + 62f * k, 200f * k, 40f * k),
                Bank.ToString(), LeftStyle(m_mid));

            Event e = Event.current;
            for (int i = 0; i < m_shopStock.Count; i++)
            {
                Ability it = m_shopStock[i];
                Rect r = new Rect(p.x + 20f * k, p.y + 112f * k + i * rowH, p.width - 40f * k, rowH - 10f * k);
                // This owned test matches the one Buy applies, so a row shown as buyable is one
                // Buy accepts.
                bool owned = it.Id != "honey" && m_owned.Contains(it.Id);
                bool can = Bank >= it.Price && !owned;
                bool hover = r.Contains(e.mousePosition);
                Fill(r, new Color(1f, 1f, 1f, (hover && can ? 0.12f : 0.05f) * a));
                DrawSprite(new Rect(r.x + 10f * k, r.y + 10f * k, r.height - 20f * k, r.height - 20f * k),
                    IconOf(it.Icon), (can || owned) ? a : a * 0.5f);
                float tx = r.x + r.height + 6f * k;
                Shadowed(new Rect(tx, r.y + 4f * k, r.xMax - 196f * k - tx, 38f * k),
                    $"{i + 1}. {it.Name}", LeftStyle(m_mid));
                // The note style is created once, but its size is recomputed each call so it keeps
                // to 80% of the current small font.
                if (m_shopNote == null) m_shopNote = new GUIStyle(m_small) { alignment = TextAnchor.UpperLeft, wordWrap = true };
                m_shopNote.fontSize = Mathf.RoundToInt(m_small.fontSize * 0.8f);
                Shadowed(new Rect(tx, r.y + 44f * k, r.xMax - 196f * k - tx, rowH - 54f * k), it.Text, m_shopNote);
                Shadowed(new Rect(r.xMax - 150f * k, r.y + 20f * k, 140f * k, 40f * k),
                    owned ? "Owned" : it.Price.ToString(), LeftStyle(m_mid));
                if (!owned) DrawSprite(new Rect(r.xMax - 186f * k, r.y + 26f * k, 28f * k, 28f * k),
                    IconOf("Coins"), can ? a : a * 0.4f);
                // A click buys only on a hovered, affordable row, with the left button, after the
                // same 0.4 s delay the keys use. Use() consumes the event so nothing else reacts
                // to it.
                if (hover && can && e.type == EventType.MouseDown && e.button == 0 && m_shopTime > 0.4f)
                { e.Use(); Buy(it); }
            }
            Rect go = new Rect(p.x, p.yMax - 56f * k, p.width, 40f * k);
            if (go.Contains(e.mousePosition) && e.type == EventType.MouseDown && e.button == 0 && m_shopTime > 0.4f)
            { e.Use(); CloseShop(); }
            Shadowed(go, "1-3 or click to buy     Space or click here: run on", m_small);
            s_guiAlpha = savedAlpha;
        }

        /// <summary>
        /// One left-aligned, word-wrapped copy is cached per source style instead of being built
        /// every frame.
        /// </summary>
        static GUIStyle LeftStyle(GUIStyle s)
        {
            if (!s_left.TryGetValue(s, out var l))
                s_left[s] = l = new GUIStyle(s) { alignment = TextAnchor.MiddleLeft, wordWrap = true };
            return l;
        }

        // Abilities owned, drawn as a row of icons.
        private void AbilityIconsGui(float x, float y, float k)
        {
            // Icons follow the order of s_abilities, 34k apart.
            foreach (var it in s_abilities)
                if (m_owned.Contains(it.Id))
                { DrawSprite(new Rect(x, y, 30f * k, 30f * k), IconOf(it.Icon), 0.9f * s_guiAlpha); x += 34f * k; }
        }

        private bool InSight(float x, float z)
        {
            // A point counts as in sight when it falls within 2 units, in x and z only, of any
            // recorded sight area. Areas whose far z edge is more than 60 behind the runner are
            // dropped along the way, walking backwards so removal is safe.
            for (int i = m_sightAreas.Count - 1; i >= 0; i--)
            {
                Bounds b = m_sightAreas[i];
                if (b.max.z < m_z - 60f) m_sightAreas.RemoveAt(i);
                else if (x > b.min.x - 2f && x < b.max.x + 2f && z > b.min.z - 2f && z < b.max.z + 2f) return true;
            }
            return false;
        }

        /// <summary>
        /// Sights appear only when the Places setting is on and the biome has a table.
        /// </summary>
        private bool HasSights(string biome) { return Plugin.Places.Value && s_sights.ContainsKey(biome); }

        // One sight: a random picture that belongs to the biome, not the last one shown
        // there, and its keeper if there is one.
        private bool SpawnSight(float z, int side, int biomeIndex)
        {
            string biome = m_biomes[biomeIndex].Def.Name;
            (string vars, string guard)[] table;
            if (!s_sights.TryGetValue(biome, out table) || table.Length == 0) return false;
            // Only the starting index avoids the last sight: a table of 3 with last 1 and a roll
            // of 1 starts at 2 and tries 2, 0, 1. If the others fail, the avoided one can still be
            // used.
            int avoid = m_lastSight.TryGetValue(biome, out int last) ? last : -1;
            int start = UnityEngine.Random.Range(0, table.Length);
            if (start == avoid && table.Length > 1) start = (start + 1) % table.Length;
            for (int t = 0; t < table.Length; t++)
            {
                int i = (start + t) % table.Length;
                string[] vars = table[i].vars.Split('|');
                int v0 = UnityEngine.Random.Range(0, vars.Length);
                // The '|' variants of an entry are tried from a random offset, and the first that
                // loads and places wins.
                for (int v = 0; v < vars.Length; v++)
                {
                    GameObject tpl = LocationPicture(vars[(v0 + v) % vars.Length]);
                    if (tpl == null) continue;
                    if (!PlaceSight(tpl, z, side)) continue;
                    // The index is recorded, and a keeper is tried, only after a successful
                    // placement.
                    m_lastSight[biome] = i;
                    SightKeeper(table[i].guard, z, side, biomeIndex);
                    return true;
                }
            }
            return false;
        }

        private bool PlaceSight(GameObject template, float z, int side)
        {
            // The picture goes 12 units beyond the track's half-width on the given side and turns
            // to face the track within ±25°. It is refused if that spot is under the sea.
            float w = TrackHalf + ExtraFlat(z);
            float cx = side * (w + 12f);                         // the bank's own width out
            if (UnderSea(cx, z)) return false;
            GameObject go = UnityEngine.Object.Instantiate(template, m_stage, false);
            go.SetActive(true);
            go.transform.localRotation = Quaternion.Euler(0f, (side < 0 ? 90f : -90f) + UnityEngine.Random.Range(-25f, 25f), 0f);
            go.transform.localScale = Vector3.one;
            go.transform.localPosition = new Vector3(cx, HillHeight(cx, z) - 0.3f, z);
            foreach (Renderer rd in go.GetComponentsInChildren<Renderer>(true))
            {
                // Renderers larger than 45 units across are hidden, and no renderer casts shadows.
                if (rd.bounds.size.x > 45f || rd.bounds.size.z > 45f) rd.enabled = false;   // oversized planes
                rd.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            }
            float len = 6f;
            if (Pictures.MeshBounds(go, out Bounds b))
            {
                // The inner edge of the picture's own mesh is pulled out to the bank.
                float inner = (side < 0 ? b.max.x : b.min.x) - m_stage.position.x;
                float want = side * (w + 3.5f);
                // fit only ever pushes the picture away from the track, never toward it. With w =
                // 10 on the left, want is -13.5; an inner edge at -9 gives a fit of -4.5, while an
                // edge at -15 gives 0.
                float fit = side < 0 ? Mathf.Min(0f, want - inner) : Mathf.Max(0f, want - inner);
                Vector3 sp = go.transform.localPosition;
                sp.x += fit;
                sp.y = HillHeight(sp.x, z) - 0.3f;
                go.transform.localPosition = sp;
                b.center += new Vector3(fit, 0f, 0f);
                // The Thing's half-length is half the picture's depth, kept between 4 and 30.
                len = Mathf.Clamp(b.size.z * 0.5f, 4f, 30f);
                ClearTrees(b);
                // Kept in stage coordinates.
                m_sightAreas.Add(new Bounds(b.center - m_stage.position, b.size));
            }
            LightUp(go);
            m_things.Add(new Thing { Go = go, Kind = Kind.Scenery, Z = z, HalfLength = len });
            return true;
        }

        // Bounds in world space: make way for what stands where the sight does.
        private void ClearTrees(Bounds world)
        {
            // Expand grows the total size, so the box gains 1 unit on each side in x and z and 50
            // up and down. Trees whose position falls inside are destroyed and dropped from
            // m_things.
            world.Expand(new Vector3(2f, 100f, 2f));
            for (int i = m_things.Count - 1; i >= 0; i--)
            {
                Thing t = m_things[i];
                if (!t.Tree || t.Go == null || !world.Contains(t.Go.transform.position)) continue;
                DestroyThing(t); m_things.RemoveAt(i);
            }
        }

        // The keeper of the place, there 70% of the time.
        private void SightKeeper(string who, float z, int side, int biomeIndex)
        {
            // There is no keeper when the name is empty or the 30% roll fails. Biome monsters
            // whose prefab name starts with the keeper's name (any case) are preferred, and
            // Pictures.Monster is the fallback.
            if (who.Length == 0 || UnityEngine.Random.value > 0.7f) return;
            var found = m_biomes[biomeIndex].Monsters.FindAll(e => e.Prefab != null
                && e.Prefab.name.StartsWith(who, StringComparison.OrdinalIgnoreCase));
            if (found.Count == 0)
            {
                GameObject m = Pictures.Monster(who);
                if (m == null) return;
                found.Add(new SpawnEntry { Prefab = m, Label = SpawnTables.Label(m) });
            }
            int lane = side < 0 ? 0 : 2;
            // The keeper stands 3–8 units before the sight, but no later than 3 before the next
            // row: z = 200 with a roll of 5 gives 195, and m_nextRowZ 190 lowers that to 187.
            float kz = Mathf.Min(z - UnityEngine.Random.Range(3f, 8f), m_nextRowZ - 3f);
            // The spot is given up if it ends more than 14 before the sight or within 30 of the
            // runner, or if it lies in a crypt, near a trader or in a blocked lane.
            if (kz < z - 14f || kz < m_z + 30f || InCrypt(kz) || NearTrader(kz, TraderClear) || !LaneClear(lane, kz, null)) return;
            SpawnCreature(found[UnityEngine.Random.Range(0, found.Count)], lane, kz, Kind.Block, 0f, biomeIndex, "waiter");
        }

        // Start again: the next swamp is a new place to see.
        private void ResetSwampSights()
        {
            // Sight spacing, the crypt flag, the last-shown memory and the recorded areas all
            // start over.
            m_nextSightZ = 0f;
            m_lastSightCrypt = false;
            m_lastSight.Clear();
            m_sightAreas.Clear();
        }
    }
}
