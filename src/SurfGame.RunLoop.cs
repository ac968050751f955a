/*
 * Turns the configured biomes into runtime spawn, prop and weather data, starts and ends runs, and
 * drives the per-frame loop of a Unity runner minigame. ResolveBiomes fills m_biomes, which
 * ResetRun and UpdateRun later index by biome number. Update first drops the whole game object if
 * the local player is no longer valid. It then handles real damage, the exit key, loading and
 * pause, and steps a state machine through Countdown, Running, Crashed and Menu. Running hands
 * each frame to exactly one mode, ending in UpdateRun for ordinary running, and shared effects,
 * avatar and camera are updated after the switch.
 */
using System;
using System.Collections.Generic;
using BepInEx;
using HarmonyLib;
using UnityEngine;
using UnityEngine.Rendering;

namespace SnakewaySurfer
{
    internal sealed partial class SurfGame : MonoBehaviour
    {
        // ----------------------------------------------------------------- setup

        void ResolveBiomes()
        {
            Pictures.ClearCaches();
            // Collects every prefab or creature name that failed to resolve, across all biomes, so
            // they are reported together in one warning at the end.
            var missing = new List<string>();
            for (int i = 0; i < Biomes.Defaults.Length; i++)
            {
                var def = Plugin.BiomeConfig(i);
                // Sky and fog lookups clamp the index to the last array entry, so with three sky
                // entries biome 5 reuses s_sky[2].
                var rt = new BiomeRuntime
                {
                    Def = def,
                    Sky = s_sky[Mathf.Min(i, s_sky.Length - 1)],
                    Fog = s_fog[Mathf.Min(i, s_fog.Length - 1)],
                    Ground = MakeGroundMaterial(def.Ground, TerrainTexture(def.Name))
                };
                Texture snow;
                // Only the two snowy biomes get the snow normal map, and only when that texture
                // was loaded and the ground shader has a _BumpMap slot; enabling _NORMALMAP makes
                // the shader sample it.
                if ((def.Name == "Mountains" || def.Name == "Deep North")
                    && s_terrainTextures != null && s_terrainTextures.TryGetValue("_snownormal", out snow)
                    && rt.Ground.HasProperty("_BumpMap"))
                {
                    rt.Ground.SetTexture("_BumpMap", snow);
                    rt.Ground.EnableKeyword("_NORMALMAP");
                }
                // These are defaults only: GameWeather.Apply receives fog, colours, ambient, sun
                // and sky by ref and may replace any of them for this biome.
                rt.FogColor = rt.Sky;
                rt.Ambient = rt.Sky * Plugin.AmbientLight.Value;
                rt.SunIntensity = Plugin.LightIntensity.Value;
                GameWeather.Apply(i, rt.Def.Name, ref rt.Fog, ref rt.FogColor,
                    ref rt.Ambient, ref rt.SunColor, ref rt.SunIntensity, ref rt.Sky);
                rt.Water = Plugin.SwampWater.Value && def.Name == "Swamp" && m_waterMaterial != null;
                // Each resolved giant is stored with its display label; names that do not resolve
                // go to the missing list.
                foreach (var name in Pictures.SplitList(def.Giants))
                {
                    var prefab = Pictures.Monster(name);
                    if (prefab != null) rt.Giants.Add((prefab, MonsterLabel(prefab)));
                    else missing.Add(name);
                }
                // A Monsters or Flyers value of "auto" (trimmed, any case) means the creature list
                // comes from the biome's spawn table instead of being parsed from the config text.
                bool autoMonsters = def.Monsters.Trim().Equals("auto", StringComparison.OrdinalIgnoreCase);
                bool autoFlyers = def.Flyers.Trim().Equals("auto", StringComparison.OrdinalIgnoreCase);
                List<SpawnEntry> table = (autoMonsters || autoFlyers) ? SpawnTables.ForBiome(i)
                                                                      : new List<SpawnEntry>();
                // If auto was asked for but no spawn table exists, the built-in monster and flyer
                // lists are joined with a comma and parsed as one table.
                if (table.Count == 0 && (autoMonsters || autoFlyers))
                {
                    Plugin.Log.LogWarning("No spawn table found for the " + def.Name
                        + "; using the built-in creature list.");
                    table = SpawnTables.Parse(Biomes.Defaults[i].FallbackMonsters + ", "
                        + Biomes.Defaults[i].FallbackFlyers, missing);
                }
                // Location creatures merge into the auto table: a prefab already present has the
                // location weight added, so weight 2 plus 0.5 gives 2.5, and a new one is added
                // with GroupMax 1.
                if (autoMonsters)
                {
                    foreach (var e in SpawnTables.Parse(def.Locations, missing))
                    {
                        var existing = table.Find(t => t.Prefab == e.Prefab);
                        if (existing != null) existing.Weight += e.Weight;
                        else { e.GroupMax = 1; table.Add(e); }
                    }
                }
                // The source is the auto table when monsters are auto, otherwise the parsed
                // Monsters text. Flyers found here are kept only when monsters are auto or flyers
                // are not; when only flyers are auto they are taken from the table further down
                // instead.
                foreach (var e in autoMonsters ? table : SpawnTables.Parse(def.Monsters, missing))
                {
                    if (e.Flying) { if (!autoFlyers || autoMonsters) rt.Flyers.Add(e); }
                    else rt.Monsters.Add(e);
                }
                // A creature used as a giant is removed from ordinary spawns. If that removal
                // empties the list, the built-in ground creatures, minus giants, refill it; a list
                // that was already empty is left empty.
                if (rt.Monsters.RemoveAll(m => rt.Giants.Exists(g => g.Item1 == m.Prefab)) > 0
                    && rt.Monsters.Count == 0)
                    rt.Monsters.AddRange(SpawnTables.Parse(Biomes.Defaults[i].FallbackMonsters, missing)
                        .FindAll(m => !m.Flying && !rt.Giants.Exists(g => g.Item1 == m.Prefab)));
                if (autoFlyers && !autoMonsters) rt.Flyers.AddRange(table.FindAll(e => e.Flying));
                // With auto flyers the Swamp always offers a bat at weight 1 when none passes
                // IsBat and the Bat creature exists.
                if (autoFlyers && def.Name == "Swamp")
                {
                    if (!rt.Flyers.Exists(f => IsBat(f.Prefab)))
                    {
                        var bat = Pictures.Monster("Bat");
                        if (bat != null) rt.Flyers.Add(new SpawnEntry
                        {
                            Prefab = bat, Label = SpawnTables.Label(bat), Weight = 1f, Flying = true
                        });
                    }
                }
                // With manual flyers, anything gathered above is dropped and the list is exactly
                // the parsed Flyers text.
                if (!autoFlyers)
                {
                    rt.Flyers.Clear();
                    rt.Flyers.AddRange(SpawnTables.Parse(def.Flyers, missing));
                }
                foreach (var name in Pictures.SplitList(def.Pickables))
                {
                    var prefab = Pictures.Prefab(name);
                    if (prefab != null) rt.Pickables.Add(prefab); else missing.Add(name);
                }
                // Landmarks are ';'-separated "label: prefabs" entries. Entries with no colon, or
                // with the colon first, are skipped. A trailing '*' marks a far landmark and is
                // stripped, so "Tower*: a, b" gives label "Tower" with far set. An entry is kept
                // only if at least one prefab resolved.
                foreach (var entry in def.Landmarks.Split(';'))
                {
                    int colon = entry.IndexOf(':');
                    if (colon <= 0) continue;
                    string label = entry.Substring(0, colon).Trim();
                    bool far = label.EndsWith("*");
                    var parts = new List<GameObject>();
                    foreach (var name in Pictures.SplitList(entry.Substring(colon + 1)))
                    {
                        var prefab = Pictures.Prefab(name);
                        if (prefab != null) parts.Add(prefab); else missing.Add(name);
                    }
                    if (parts.Count > 0) rt.Landmarks.Add((label.TrimEnd('*'), far, parts));
                }
                foreach (var name in Pictures.SplitList(def.Scenery))
                {
                    var prefab = Pictures.Prefab(name);
                    if (prefab != null) rt.Scenery.Add(prefab); else missing.Add(name);
                }
                foreach (var name in Pictures.SplitList(def.Logs))
                {
                    var prefab = Pictures.Prefab(name);
                    if (prefab != null) rt.Logs.Add(prefab); else missing.Add(name);
                }
                m_biomes.Add(rt);
                // One summary line per biome: monster weights to one decimal place with their
                // group size range, flyer weights, and scenery and log counts.
                Plugin.Log.LogInfo(string.Format(
                    "{0}: monsters [{1}], flyers [{2}], {3} scenery, {4} logs", def.Name,
                    string.Join(", ", rt.Monsters.ConvertAll(
                        m => string.Format("{0} {1:0.0} x{2}-{3}",
                            m.Prefab.name, m.Weight, m.GroupMin, m.GroupMax)).ToArray()),
                    string.Join(", ", rt.Flyers.ConvertAll(
                        m => string.Format("{0} {1:0.0}", m.Prefab.name, m.Weight)).ToArray()),
                    rt.Scenery.Count, rt.Logs.Count));
            }
            if (missing.Count > 0)
                Plugin.Log.LogWarning("Not found in this game version (skipped): "
                    + string.Join(", ", missing.ToArray()));
            // The coin template is built only if the Coins prefab exists; terrain sources are
            // looked up after every biome has been built.
            var coins = Pictures.Prefab("Coins");
            if (coins != null) m_coinTemplate = Picture(coins);
            FindTerrainSources();
        }

        /// <summary>
        /// Uses the Character's name token when the prefab has a Character, otherwise the prefab
        /// name, and localizes it only when a Localization instance exists.
        /// </summary>
        static string MonsterLabel(GameObject prefab)
        {
            var character = prefab.GetComponent<Character>();
            string name = character != null ? character.m_name : prefab.name;
            return Localization.instance == null ? name : Localization.instance.Localize(name);
        }

        /// <summary>
        /// Pictures are cached per prefab and rebuilt when the entry is missing or the cached
        /// object has been destroyed (Unity null); PrewarmTimings runs only for a newly built
        /// picture.
        /// </summary>
        GameObject Picture(GameObject prefab)
        {
            if (!m_pictureOf.TryGetValue(prefab, out var picture) || picture == null)
            {
                picture = Pictures.MakePicture(prefab, m_templates, m_layer);
                m_pictureOf[prefab] = picture;
                PrewarmTimings(prefab, picture);
            }
            return picture;
        }

        /// <summary>
        /// Does nothing while an avatar exists or the player has no animator, so Update keeps
        /// retrying it. The copy is placed under the stage at the current run position, and only
        /// renderers enabled at this point are recorded.
        /// </summary>
        void MakeAvatar()
        {
            if (m_avatar != null || m_player == null || m_player.m_animator == null) return;
            var shell = Pictures.MakePicture(m_player.m_animator.gameObject, m_templates, m_layer);
            shell.transform.SetParent(m_stage, false);
            shell.transform.localPosition = new Vector3(m_x, m_y, m_z);
            shell.transform.localRotation = Quaternion.identity;
            shell.transform.localScale = Vector3.one;
            m_avatar = shell;
            m_avatarAnim = shell.GetComponent<Animator>() ?? shell.GetComponentInChildren<Animator>();
            m_avatarRenderers = Array.FindAll(shell.GetComponentsInChildren<Renderer>(true),
                r => r.enabled);
            // Parameter hashes are rebuilt from scratch so they match the newly built animator.
            m_avatarParams.Clear();
            if (m_avatarAnim != null)
                foreach (var p in m_avatarAnim.parameters) m_avatarParams.Add(p.nameHash);
        }

        // ----------------------------------------------------------------- run control

        void ResetRun()
        {
            // Every spawned thing is destroyed before the list is cleared, so nothing from the
            // last run stays in the scene.
            foreach (var thing in m_things) DestroyThing(thing);
            m_things.Clear();
            ClearCrypt();
            ClearCampScene(true);
            ResetSea();
            m_state = State.Countdown;
            m_stateTime = 0f;
            // Lane 1 is the centre lane, since LaneX(1) is 0, so x 0 matches it.
            m_z = 0f; m_x = 0f; m_y = 0f; m_vy = 0f; m_lane = 1; m_slide = 0f;
            m_runTime = 0f; m_coins = 0; m_highestBiome = 0;
            m_runBiomes.Clear();
            m_shownBiome = -1;
            // Spawn cursors start ahead of the player for rows and behind the player for scenery
            // and ground, so the track around z 0 is filled when SpawnAhead runs.
            m_nextRowZ = 45f; m_nextSceneryZ = -20f; m_nextGroundZ = -40f;
            m_crashText = "";
            ClearTomb();
            m_rewardText = "";
            m_lastHealth = m_player.GetHealth();
            m_speed = Plugin.StartSpeed.Value * Plugin.SpeedScale;
            m_camPlaced = false;
            m_envPlaced = false;
            m_lastTick = 0;
            m_lastLandmarkZ = -999f;
            m_lives = Plugin.StartLives;
            m_lifeRegen = 0f;
            m_foodBoost = 0f;
            m_rollCooldown = 0f;
            m_coinPop = 0f;
            m_dividers.Clear();
            m_nextTorchZ = 0f;
            ResetSwampSights();
            ResetTraders();
            m_livesFlash = 0f;
            ResetMaze();
            ResetCryptExtras();
            m_torchCount = 0;
            DestroyBackdrop();
            m_backdropShow = 0f;
            m_hurtTime = 0f;
            m_aimTime = 0f; m_camBack = 0f;
            m_hint = "";
            ResetMoves();
            ResetSpears();
            EndCombo();
            m_recede = 0f; m_rollAway = -1f;
            // Unless a start was picked explicitly, the run begins at the player's latest progress
            // within the allowed biomes. LoopBiomes 0 or less allows all biomes; otherwise it is
            // clamped, so 10 with 6 biomes gives 6.
            if (!m_explicitStart && m_player != null)
            {
                int cap = Plugin.LoopBiomes.Value <= 0 ? m_biomes.Count
                    : Mathf.Clamp(Plugin.LoopBiomes.Value, 1, m_biomes.Count);
                var latest = Progress.Latest(m_player, Progress.AllowedBiomes(cap));
                m_startBiome = latest.Item1; m_startStars = latest.Item2; m_startSea = false;
            }
            // Segments are reset before the shop, resume, spawning and avatar placement that
            // follow, which all read the new track.
            ResetSegments();
            ResetShop(m_resumeNext);
            ApplyResume();
            SpawnAhead();
            PlaceAvatar(0f);
        }

        void Crash(string why)
        {
            // Only a running game can crash, so a second call, such as the one inside Quit after a
            // damage crash, does nothing.
            if (m_state != State.Running) return;
            m_state = State.Crashed;
            m_stateTime = 0f;
            DepositCoins();
            m_crashText = why;
            if (m_atSea && m_seaPhase == 2) StartWreck();  // the open-sea ship gives way
            SetTrigger("stagger");
            // Rewarded distance includes the bonus distance, and rewarded time excludes time at
            // sea and never goes below 0; block and dodge XP count only when SkillXp is on.
            m_rewardText = Rewards.Grant(m_player,
                m_z + m_bonusDistance, m_highestBiome,
                Mathf.Max(0f, m_runTime - m_seaTime),
                m_biomes.ConvertAll(b => b.Def),
                Plugin.SkillXp.Value ? m_blockXp : 0f,
                Plugin.SkillXp.Value ? m_dodgeXp : 0f, m_runBiomes);
            // Dungeon loot is added on its own line and then cleared so it is not reported twice.
            if (m_lootText.Length > 0)
            {
                m_rewardText = (m_rewardText.Length > 0 ? m_rewardText + "\n" : "")
                    + "Dungeon spoils: " + m_lootText;
                m_lootText = "";
            }
            // XP counters are zeroed after being granted so a later grant cannot count them again.
            m_blockXp = m_dodgeXp = 0f;
            Plugin.Log.LogInfo(string.Format("Run over after {0:0} m ({1:0} s, {2} coins, biome {3}): {4}",
                m_z, m_runTime, m_coins, m_highestBiome, why));
        }

        /// <summary>
        /// Crashing first means a running game still grants rewards before closing; the reward text
        /// is flattened to one line for the centre message.
        /// </summary>
        void Quit()
        {
            if (m_state == State.Running) Crash("You stopped for a breather.");
            if (!string.IsNullOrEmpty(m_rewardText) && m_player != null)
                m_player.Message(MessageHud.MessageType.Center,
                    m_rewardText.Replace("\n", "   "), 0, null, false);
            Destroy(gameObject);
        }

        // ----------------------------------------------------------------- input, time

        bool KeyDown(params KeyCode[] keys)
        {
            // True if any of the given keys went down this frame.
            foreach (var key in keys) if (Input.GetKeyDown(key)) return true;
            return false;
        }

        void Update()
        {
            // The game object removes itself when the player is gone, dead, teleporting or no
            // longer the local player.
            if (m_player == null || m_player.IsDead() || m_player.IsTeleporting()
                || Player.m_localPlayer != m_player)
            {
                Destroy(gameObject);
                return;
            }

            bool consoleOpen = Console.IsVisible();
            // Input stays blocked on the frame the console closes, as well as while it is open or
            // chat has focus.
            bool consoleJustClosed = !consoleOpen && m_consoleWasVisible;
            bool chatTyping = Chat.instance != null && Chat.instance.HasFocus();
            bool canInput = !consoleOpen && !consoleJustClosed && !chatTyping;
            m_consoleWasVisible = consoleOpen;

            float hp = m_player.GetHealth();
            // Counts as a real hit only when health fell by more than the threshold since last
            // frame and is not within 0.5 of max: last 100, threshold 5, now 90 triggers if max is
            // above 90.5.
            if (Plugin.StopWhenHurt.Value && hp < m_lastHealth - Plugin.HurtThreshold.Value
                && hp < m_player.GetMaxHealth() - 0.5f)
            {
                Plugin.Log.LogInfo(string.Format(
                    "Real-world damage: health {0:0.0} -> {1:0.0} (max {2:0.0}).",
                    m_lastHealth, hp, m_player.GetMaxHealth()));
                Crash("Something hit you in the real world!");
                Quit();
                return;
            }
            // The baseline follows health every frame, so healing raises it and later drops are
            // measured from the new value.
            m_lastHealth = hp;

            if (canInput && Input.GetKeyDown(Plugin.ExitKey.Value))
            {
                if (m_state == State.Menu && !Loading && m_menuClose < 0f)
                    CloseMenu(Quit);
                else
                    Quit();
                return;
            }

            // While a load is in progress only the camera is placed and the rest of the frame is
            // skipped.
            if (UpdateLoad(canInput)) { PlaceCamera(0f); return; }

            // A manual pause clears m_menuPaused, so closing the game menu later will not undo it.
            if (canInput && Plugin.AllowPause.Value && Input.GetKeyDown(Plugin.PauseKey.Value))
            {
                m_menuPaused = false;
                SetPaused(!m_paused);
            }
            bool menuOpen = Menu.IsVisible();
            // An open game menu pauses the run and marks it as menu-caused; closing the menu
            // resumes only that kind of pause.
            if (menuOpen && !m_paused)
            {
                m_menuPaused = true;
                SetPaused(true);
            }
            else if (!menuOpen && m_paused && m_menuPaused)
            {
                m_menuPaused = false;
                SetPaused(false);
            }
            if (m_paused) { PlaceCamera(0f); return; }

            // dt is capped at 0.05 s before GameSpeed scaling, so a 0.2 s hitch advances 0.05 s,
            // or 0.075 s at GameSpeed 1.5.
            float dt = Mathf.Min(Time.deltaTime, 0.05f) * Plugin.GameSpeed.Value;
            m_stateTime += dt;
            m_bannerTime -= dt;
            if (m_bannerTime <= 0f) m_bannerKeep = false;

            UpdateRaven(dt);
            m_iconPulse = Mathf.MoveTowards(m_iconPulse, 0f, dt * 2f);
            m_screenFlash = Mathf.MoveTowards(m_screenFlash, 0f, dt * 1.6f);
            // The avatar is built only after 0.2 s in the current state and retried each frame
            // until it exists.
            if (m_avatar == null && m_stateTime > 0.2f) MakeAvatar();

            switch (m_state)
            {
                case State.Countdown:
                    // The tick is the seconds left rounded up; with Countdown 3 it is 3 at 0.1 s
                    // and 2 at 1.2 s, and each change to a positive value beeps.
                    int tick = Mathf.CeilToInt(Plugin.Countdown.Value - m_stateTime);
                    if (tick != m_lastTick && tick > 0) m_audio.Play("sfx_gui_button", 1f, 1f, false);
                    m_lastTick = tick;
                    UpdateShore(dt);
                    if (m_stateTime >= Plugin.Countdown.Value)
                    {
                        m_state = State.Running;
                        m_stateTime = 0f;
                        m_audio.Play("sfx_perfect_dodge", 1f, 1f, false);
                    }
                    break;

                // Exactly one mode runs per frame, checked in this order: sea, camp, aim, shop,
                // then ordinary running.
                case State.Running:
                    if (m_atSea) UpdateSea(dt, canInput);
                    else if (m_camping) UpdateCamp(dt, canInput);
                    else if (m_aimTime > 0f) UpdateAim(dt, canInput);
                    else if (m_shopOpen) UpdateShop(dt, canInput);
                    else UpdateRun(dt, canInput);
                    break;

                case State.Crashed:
                    UpdateTomb(dt);
                    // Keys are ignored for the first 0.8 s after a crash: Space or Enter loads a
                    // fresh run, R restarts where the run ended, M opens the menu, and C resumes
                    // only when CanResume allows the crash place.
                    if (canInput && m_stateTime > 0.8f && KeyDown(KeyCode.Space, KeyCode.Return, KeyCode.KeypadEnter))
                        BeginLoad(ResetRun);
                    else if (canInput && m_stateTime > 0.8f && KeyDown(KeyCode.R))
                    {
                        var (biome, stars, sea) = CrashPlace();
                        StartFrom(biome, stars, sea);
                    }
                    else if (canInput && m_stateTime > 0.8f && KeyDown(KeyCode.M))
                        EnterMenu();
                    else if (canInput && m_stateTime > 0.8f && KeyDown(KeyCode.C) && CanResume(CrashPlace().Item1, CrashPlace().Item2, CrashPlace().Item3))
                        ResumeFromCheckpoint();
                    break;

                case State.Menu:
                    UpdateMenu(canInput);
                    break;
            }

            // Things stay frozen while aiming.
            if (m_aimTime <= 0f) UpdateThings(dt);
            // After a run ends on the open sea, the ship keeps being placed, its turn rate easing
            // to 0 at 120 per second.
            if (m_atSea && m_state != State.Running && m_seaPhase == 2)
            {
                m_turnRate = Mathf.MoveTowards(m_turnRate, 0f, 120f * dt);
                PlaceShip(dt, m_x, m_z, false);   // the open-sea ship settles flat
                UpdateSeaLoops(dt);
                UpdateWreck(dt);
            }
            UpdateOcean(dt);
            UpdateRipples(dt);
            UpdateBolts(dt);
            UpdateArrows(dt);
            PlaceAvatar(dt);
            PlaceCamera(dt);
            CampCamera(dt);
        }

        /// <summary>
        /// Pause freezes animators under the stage, particles under this object, and all audio; the
        /// banner is held for 9999 s while paused.
        /// </summary>
        void SetPaused(bool paused)
        {
            m_paused = paused;
            if (paused)
            {
                m_pausedAnimators.Clear();
                foreach (var anim in m_stage.GetComponentsInChildren<Animator>())
                {
                    m_pausedAnimators[anim] = anim.speed;
                    anim.speed = 0f;
                }
                foreach (var ps in GetComponentsInChildren<ParticleSystem>())
                    if (ps.isPlaying) ps.Pause(false);
                AudioListener.pause = true;
            }
            else
            {
                // Saved speeds are restored, with 1 used for any saved speed of 0 or below;
                // animators destroyed while paused are skipped.
                foreach (var kv in m_pausedAnimators)
                    if (kv.Key != null) kv.Key.speed = kv.Value > 0f ? kv.Value : 1f;
                m_pausedAnimators.Clear();
                foreach (var ps in GetComponentsInChildren<ParticleSystem>())
                    if (ps.isPaused) ps.Play(false);
                AudioListener.pause = false;
            }
            m_banner = paused ? "Paused\n" + Plugin.PauseKey.Value + " to carry on" : "";
            m_bannerTime = paused ? 9999f : 0f;
        }

        /// <summary>
        /// Runs after animation each frame; the HUD root is switched off again whenever it is found
        /// active.
        /// </summary>
        void LateUpdate()
        {
            UpdateCryptFrames();
            PlaceRaven();   // after the animation pass, so the pose sticks
            if (Loading && m_loadBlink) CaptureWave(m_camera, ref m_waveRt);
            UpdateHaze();
            ApplyFogNow();
            ApplyLoadScreen();
            DrawGrass();
            if (m_hudRoot != null && m_hudRoot.activeSelf) m_hudRoot.SetActive(false);
        }

        // ----------------------------------------------------------------- track queries

        int BiomeAt(float z) { return SegAt(z).Biome; }
        int StarsAt(float z) { return SegAt(z).Stars; }
        /// <summary>
        /// Lanes 0, 1 and 2 map to -LaneWidth, 0 and +LaneWidth.
        /// </summary>
        static float LaneX(int lane) { return (lane - 1) * LaneWidth; }

        // ----------------------------------------------------------------- running

        void UpdateRun(float dt, bool canInput)
        {
            m_runTime += dt;
            // Speed grows with progress and is capped before scaling: start 10, 2 per biome,
            // progress 1.5 gives 13, under a cap of 20, times SpeedScale.
            float prog = SpeedProgressAt(m_z);
            m_speed = Mathf.Min(Plugin.StartSpeed.Value + Plugin.SpeedPerBiome.Value * prog,
                                Plugin.MaxSpeed.Value) * Plugin.SpeedScale;
            // Each later factor multiplies the base, so a slow of 0.6 combines with moves, crypt,
            // dig and fork factors.
            if (m_slowTime > 0f) { m_slowTime -= dt; m_speed *= 0.6f; }
            m_speed *= UpdateMoves(dt, canInput);
            m_speed *= CryptSpeed();
            m_speed *= UpdateDig(dt, canInput);
            m_speed *= UpdateForks(dt);
            UpdateRegen(dt);
            UpdateTileCue(dt);
            UpdateSpears(dt, canInput);
            bool grounded = m_y <= 0.001f;

            UpdateMaze();

            if (canInput)
            {
                int turn = 0;
                // Mirrored swaps which key turns left and which turns right.
                if (KeyDown(KeyCode.A, KeyCode.LeftArrow)) turn = Mirrored ? 1 : -1;
                else if (KeyDown(KeyCode.D, KeyCode.RightArrow)) turn = Mirrored ? -1 : 1;
                turn = CryptTurn(turn);
                int next = m_lane + turn;
                // In the maze a turn moves between sub-paths, and the lane follows as half the
                // sub-path, so sub-path 3 gives lane 1.
                if (turn != 0 && InMaze)
                {
                    int target = m_subLane + turn;
                    if (target >= 0 && target < MazePaths && CanSwitchPath(m_subLane, target))
                    {
                        m_audio.Play("sfx_unarmed_swing", 0.4f, 1.3f, false);
                        m_subLane = target;
                        m_lane = Mathf.Clamp(target / 2, 0, 2);
                    }
                }
                else if (turn != 0 && next >= m_minLane && next <= m_maxLane && CanSwitch(m_lane, next))
                {
                    m_audio.Play("sfx_unarmed_swing", 0.5f, 1.15f, false);
                    m_lane = next;
                }

                if (KeyDown(KeyCode.W, KeyCode.UpArrow, KeyCode.Space))
                {
                    if (grounded)
                    {
                        // Launch speed sqrt(64 × height) gives an apex of exactly JumpHeight when
                        // Gravity is 32.
                        m_vy = Mathf.Sqrt(64f * Plugin.JumpHeight.Value);
                        m_slide = 0f;
                        SetTrigger("jump");
                        m_audio.Play("sfx_jump", 1f, 1f, false);
                    }
                }
                // A roll needs the cooldown spent and stamina; in the air it forces a fall of at
                // least 18 and waits to roll until landing.
                if (KeyDown(KeyCode.S, KeyCode.DownArrow, KeyCode.LeftControl, KeyCode.C)
                    && m_rollCooldown <= 0f && SpendRollStamina())
                {
                    m_rollCooldown = Plugin.SlideTime.Value + 0.45f;
                    if (grounded) { m_slide = Plugin.SlideTime.Value; Roll(); }
                    else { m_vy = Mathf.Min(m_vy, -18f); m_slide = Plugin.SlideTime.Value; m_rollPending = true; }
                }
            }

            // With feather, gravity is 0.6 times normal while falling.
            m_vy -= Gravity * dt * (Has("feather") && m_vy < 0f ? 0.6f : 1f);
            m_y += m_vy * dt;
            // Landing snaps to the ground; only falls faster than 4 play the landing sound and
            // splash.
            if (m_y < 0f)
            {
                if (m_vy < -4f) { m_audio.Play("sfx_land", 0.8f, 1f, false); Splash(1f); }
                m_y = 0f; m_vy = 0f;
                if (m_rollPending) { m_rollPending = false; Roll(); }
            }
            if (m_y <= 0.001f)
            {
                m_stepTimer -= dt;
                if (m_stepTimer <= 0f)
                {
                    // Step interval is 3.2 / speed clamped to 0.14–0.4 s: speed 16 gives 0.2 s,
                    // speed 5 gives 0.4 s.
                    m_stepTimer = Mathf.Clamp(3.2f / Mathf.Max(1f, m_speed), 0.14f, 0.4f);
                    m_audio.Play(Sfx.Step(m_biomes[BiomeAt(m_z)].Def.Name), 0.35f, 1f, true);
                    Splash(0.3f);
                }
            }
            // The slide timer runs down only on the ground, so a slide started in the air lasts
            // past landing.
            if (m_y <= 0.001f) m_slide = Mathf.Max(0f, m_slide - dt);

            m_hurtTime = Mathf.Max(0f, m_hurtTime - dt);
            // x eases toward the target lane or sub-path at LaneSwitchSpeed, 20 percent faster
            // with deer.
            m_x = Mathf.MoveTowards(m_x, InMaze ? SubX(m_subLane) : LaneX(m_lane),
                Plugin.LaneSwitchSpeed.Value * (Has("deer") ? 1.2f : 1f) * dt);
            m_z += m_speed * dt;
            CryptCorner(dt);

            // Stamps each lane with the run time whenever the player is within 1.3 of its centre.
            for (int i = 0; i < m_laneAt.Length; i++)
                if (Mathf.Abs(m_x - LaneX(i)) < 1.3f) m_laneAt[i] = m_runTime;

            var seg = SegAt(m_z);
            int biome = seg.Biome;
            m_highestBiome = Mathf.Max(m_highestBiome, biome);
            if (!seg.Sea) m_runBiomes.Add(biome);    // open water earns no Star mark
            // The banner key joins biome and stars, so biome 2 with one star gives 102; boss
            // segments never change it, and the first banner has no "Entering" and no sound.
            int shown = seg.Boss ? -1 : biome + 100 * seg.Stars;
            if (!seg.Boss && shown != m_shownBiome)
            {
                bool first = m_shownBiome == -1;
                m_shownBiome = shown;
                int stars = seg.Stars;
                string extra = stars > 0 ? " (" + stars + " star" + (stars > 1 ? "s" : "") + ")" : "";
                m_banner = first ? m_biomes[biome].Def.Name + extra
                                 : "Entering " + m_biomes[biome].Def.Name + extra + "!";
                m_bannerTime = 2.5f;
                if (!first) m_audio.Play("sfx_levelup", 1f, 1f, false);
            }

            CheckCollisions();

            // Collisions may have ended the run, and the updates below are meant only for a
            // running game.
            if (m_state != State.Running) return;   // a boss pass can end the run

            UpdateStretch(dt);
            UpdateCheckpoints(dt);
            CheckCampStart();
            SpawnAhead();
            UpdateCrypt(dt);
            UpdateTraders(dt);
            UpdateLava();
            UpdateHints();
            UpdateShore(dt);
        }
    }
}
