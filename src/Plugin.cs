/*
 * Sets up a BepInEx plugin for a three-lane running minigame. Awake binds every setting as a
 * static ConfigEntry that the rest of the program reads, moves configs left on older defaults to
 * current ones, applies the assembly's Harmony patches and creates a persistent object carrying
 * SurfStory. Per-biome settings live in private arrays that run parallel to Biomes.Defaults, and
 * BiomeConfig hands them out as fresh BiomeDef values. A postfix on the game's terminal setup
 * registers the console commands, which pass their work to SurfGame, Progress, SurfStory, Probe or
 * Compare. All entries are null until Awake has run.
 */
using System;
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace SnakewaySurfer
{
    // Subway-Surfers style surfing of the game's actual biomes.
    // Type "surfsup" after logging in: the minigame stage opens, you run down
    // 3 lanes while the biomes go past with their real ground textures, grass,
    // trees and rocks - and their real creatures coming at you. Jump logs and
    // slide under hanging ones; hit something and you lose a life. Farther
    // gets harder (faster, more monsters, more variety).
    [BepInPlugin(PluginGUID, PluginName, PluginVersion)]
    public class Plugin : BaseUnityPlugin
    {
        /// <summary>
        /// Used twice: as the plugin's identity in the BepInPlugin attribute and as the Harmony
        /// instance ID in Awake. The patches applied there are grouped under this same string.
        /// </summary>
        public const string PluginGUID = "com.landenex.snakewaysurfer";
        public const string PluginName = "SnakewaySurfer";
        /// <summary>
        /// Passed only to the BepInPlugin attribute; nothing else in this file reads it.
        /// </summary>
        public const string PluginVersion = "1.16.0";

        /// <summary>
        /// Set to the running component in Awake and not read anywhere in this file. It stays null
        /// until Awake runs.
        /// </summary>
        static Plugin instance = null;

        /// <summary>
        /// The component's BepInEx logger, copied into a static in Awake so other classes can log
        /// without holding a reference to the plugin. It is null before Awake.
        /// </summary>
        internal static ManualLogSource Log = null;

        // Configuration.
        internal static ConfigEntry<float> BiomeLength, StartSpeed, SpeedPerBiome, MaxSpeed,
            MonsterMove,
            RoadRoll, JumpHeight, SlideTime, LaneSwitchSpeed, Countdown,
            RunLevelsPerBiome, MaxRunLevels, RunXpPerSecond, MaxRunXpSeconds, FoodCooldownMinutes, MinRunSecondsForFood,
            MonsterHeight, SceneryDensity;
        /// <summary>
        /// Like every ConfigEntry field here, these are static and stay null until Awake binds
        /// them, so any read of .Value before that throws. Values are read live through .Value, so
        /// a value changed at runtime shows on the next read.
        /// </summary>
        internal static ConfigEntry<bool> RangedAttacks, SwampWater;
        internal static ConfigEntry<string> CircletItem;
        /// <summary>
        /// Boolean switches bound with a plain string description carry no value range; any true or
        /// false is accepted as stored.
        /// </summary>
        internal static ConfigEntry<bool> DebugLog, Invincible, GameLighting, UseGameCamera,
            GameTerrainShader, GameTerrainShape, GameGrass, AllowPause;
        internal static ConfigEntry<string> TrackStyle;
        internal static ConfigEntry<int> LoopBiomes;
        internal static ConfigEntry<float> GameSpeed, GameLightScale, GiantChance, HillHeight, FogStrength, TrackBrightness,
            AmbientLight, RollStamina;
        internal static ConfigEntry<bool> DistanceHaze, WaveGuide, GameGroundTextures;

        internal static ConfigEntry<float> SprintSpeed, MaxStamina, SprintStamina, BlockStamina, BlockHoldStamina,
            BlockSpeed, StaminaRegen, ParryWindow;
        internal static ConfigEntry<bool> SkillXp;
        internal static ConfigEntry<bool> PopupText, StartMenu, ParryDuel;
        /// <summary>
        /// Keys are stored as KeyCode values. Mouse0 and Mouse1 are members of KeyCode, so mouse
        /// buttons bind the same way as keyboard keys, as the Block and Throw defaults do.
        /// </summary>
        internal static ConfigEntry<KeyCode> BlockKey, SprintKey, ThrowKey;
        internal static ConfigEntry<bool> BossFights, BossChase, BossWeather, BossSummon, IgnoreBossGate, BossLandmarks, MonumentSky, OceanCrossing, SeaSerpent, Dungeons,
            MidCheckpoints, CampBreak, PortalPiece;
        internal static ConfigEntry<float> MonumentSize, OceanLength, SailSpeed;
        internal static ConfigEntry<bool> Traders, Places, Lava;
        internal static ConfigEntry<bool> Raven, LoadingScreen, DreamIntro;
        internal static ConfigEntry<bool> RavenStory, DreamEverySleep;
        internal static ConfigEntry<float> PortalMinutes, RavenMinutes, MuninDays;
        internal static ConfigEntry<float> ViewDistance;
        /// <summary>
        /// Lives is bound between 1 and 9 and Difficulty between 0 and 2. In this file Difficulty
        /// is read only through Level, which clamps it again.
        /// </summary>
        internal static ConfigEntry<int> Lives, Difficulty;
        /// <summary>
        /// Indexed by Level, so entry 0 is Gentle, 1 Normal and 2 Hard, matching the 0 to 2 range
        /// that Difficulty is bound to.
        /// </summary>
        internal static readonly string[] DifficultyNames = new string[] { "Gentle", "Normal", "Hard" };

        // The track's difficulty: Gentle gives two extra lives and a kinder
        // ramp, Hard one life fewer and a faster run; whichever the player
        // set last (the menu, or the config) applies from the next run.
        internal static int Level { get { return Mathf.Clamp(Difficulty.Value, 0, 2); } }
        /// <summary>
        /// Lives adjusted for difficulty and held at 1 or more. With Lives 3, Gentle gives 3 + 2 =
        /// 5, Normal 3 and Hard 2. With Lives 1 on Hard, 1 - 1 = 0 is raised to 1, so a run never
        /// starts with zero lives. With the top value of 9 on Gentle it reaches 11.
        /// </summary>
        internal static int StartLives { get { return Mathf.Max(1, Lives.Value + (Level == 0 ? 2 : Level == 2 ? -1 : 0)); } }
        /// <summary>
        /// Speed multiplier chosen by Level: 0.85 for Gentle, 1.15 for Hard, 1 otherwise. Applied
        /// to the default 9 m/s start, it gives 9 × 0.85 = 7.65 or 9 × 1.15 = 10.35.
        /// </summary>
        internal static float SpeedScale { get { return Level == 0 ? 0.85f : Level == 2 ? 1.15f : 1f; } }
        /// <summary>
        /// Creature multiplier chosen by Level: 0.7 Gentle, 1.25 Hard, 1 Normal. Like StartLives
        /// and SpeedScale, it reads Difficulty on every call, so a changed setting takes effect on
        /// the next read without restarting.
        /// </summary>
        internal static float FoeScale { get { return Level == 0 ? 0.7f : Level == 2 ? 1.25f : 1f; } }
        internal static ConfigEntry<float> CameraDistance, CameraHeight, CameraFov, LightIntensity;
        internal static ConfigEntry<string> TrackPiece;
        /// <summary>
        /// Bound between 1000 and 9000 metres, so the stage can never be placed lower than 1000
        /// above the player.
        /// </summary>
        internal static ConfigEntry<float> StageHeight;
        /// <summary>
        /// Bound to 8 through 31. Unity has 32 layers, 0 to 31, and the range keeps the minigame
        /// out of 0 to 7.
        /// </summary>
        internal static ConfigEntry<int> RenderLayer;
        internal static ConfigEntry<KeyCode> ExitKey, PauseKey;
        internal static ConfigEntry<bool> StopWhenHurt;
        internal static ConfigEntry<float> HurtThreshold;
        internal static ConfigEntry<bool> Sounds;
        internal static ConfigEntry<float> SoundVolume;
        internal static ConfigEntry<string> Swoopers, Ambushers, Smashers;  // creatures that fly / lie in wait / stomp
        /// <summary>
        /// Bound below with a long default schema string. In Awake the stored value is passed
        /// through Schemas.Upgrade once for each of migration steps 6 to 8.
        /// </summary>
        internal static ConfigEntry<string> CreatureSchemas;

        /// <summary>
        /// Private per-biome entries filled in Awake. Index i in every array belongs to
        /// Biomes.Defaults[i], and BiomeConfig reads them by that index, so all nine arrays must
        /// keep that length and order.
        /// </summary>
        static ConfigEntry<string>[] s_monsters, s_flyers, s_scenery, s_logs, s_foods, s_giants, s_locations, s_landmarks, s_pickables;

        /// <summary>
        /// Unity calls Awake once, when the component is created. The order inside matters. Entries
        /// that the migration steps change are bound before balanceVersion is checked.
        /// CreatureSchemas is bound before its upgrade steps. Harmony patching and the story object
        /// come last, after every entry exists.
        /// </summary>
        void Awake()
        {
            instance = this;
            // BaseUnityPlugin.Logger is the source BepInEx created for this plugin; storing it in
            // the static Log shares it with other classes.
            Log = base.Logger;

            // Config.Bind returns the value saved under this section and key if the file has one,
            // and otherwise writes the default. AcceptableValueRange holds the value between 100
            // and 5000, so an edited file cannot move it outside that range.
            BiomeLength = Config.Bind("1 - Run", "Biome Length", 500f, new ConfigDescription(
                "Metres of track per biome. The run goes Meadows, Black Forest, Swamp, Mountains, Plains, Mistlands, Ashlands, Deep North, and Deep North never ends.", new AcceptableValueRange<float>(100f, 5000f)));
            StartSpeed = Config.Bind("1 - Run", "Start Speed", 9f, new ConfigDescription(
                "Running speed at the start, in metres per second (a vanilla sprint is about 7).", new AcceptableValueRange<float>(3f, 30f)));
            SpeedPerBiome = Config.Bind("1 - Run", "Speed Per Biome", 1.5f, new ConfigDescription(
                "How much faster you run for each biome you get through (it rises smoothly, not in steps).", new AcceptableValueRange<float>(0f, 10f)));
            MaxSpeed = Config.Bind("1 - Run", "Max Speed", 22f, new ConfigDescription(
                "Running speed never goes above this.", new AcceptableValueRange<float>(5f, 50f)));
            MonsterMove = Config.Bind("1 - Run", "Monster Movement", 1f, new ConfigDescription(
                "Some monsters come at you instead of standing still: fast ones (wolves, deer, fenrings...) charge, slow ones walk, a little more in later biomes. This scales their speed; 0 keeps them all still.", new AcceptableValueRange<float>(0f, 3f)));
            // The overload with a plain string description binds without a range. Later booleans,
            // strings and keys are bound the same way.
            RangedAttacks = Config.Bind("1 - Run", "Ranged Attacks", true,
                "Monsters with a ranged attack (archers, stone-throwing greydwarfs, mages...) shoot down the track toward your lane. Slide under the shot or change lane.");
            // The section is decided by Bind's first argument, not by the order of the calls. Look
            // settings are mixed in among Run settings here and still land in "3 - Look".
            RoadRoll = Config.Bind("3 - Look", "Road Roll", 1f, new ConfigDescription(
                "How much the road rolls up and down; it gets stronger with every biome. 0 makes it flat.", new AcceptableValueRange<float>(0f, 3f)));
            SwampWater = Config.Bind("3 - Look", "Swamp Water", true, "In the Swamp you run through shallow water.");
            JumpHeight = Config.Bind("1 - Run", "Jump Height", 1.6f, new ConfigDescription(
                "How high a jump goes, in metres. Logs are 0.7 m high.", new AcceptableValueRange<float>(0.8f, 4f)));
            SlideTime = Config.Bind("1 - Run", "Slide Time", 0.8f, new ConfigDescription(
                "How long a slide lasts, in seconds.", new AcceptableValueRange<float>(0.3f, 2f)));
            LaneSwitchSpeed = Config.Bind("1 - Run", "Lane Switch Speed", 14f, new ConfigDescription(
                "How fast you move sideways between lanes, in metres per second (lanes are 2.6 m apart).", new AcceptableValueRange<float>(4f, 40f)));
            Countdown = Config.Bind("1 - Run", "Countdown", 3f, new ConfigDescription(
                "Seconds of countdown before each run.", new AcceptableValueRange<float>(0f, 10f)));
            ExitKey = Config.Bind("1 - Run", "Exit Key", KeyCode.Escape, "Stops the minigame and puts you back in the world. Stopping mid-run still counts the run for rewards.");
            StopWhenHurt = Config.Bind("1 - Run", "Stop When Hurt", true,
                "Stop the minigame as soon as something damages your character in the real world. Health lost because food is wearing off doesn't count.");
            HurtThreshold = Config.Bind("1 - Run", "Hurt Threshold", 1f, new ConfigDescription(
                "Smallest health drop (in one frame) that counts as being hurt.", new AcceptableValueRange<float>(0.1f, 50f)));
            Sounds = Config.Bind("3 - Look", "Sounds", true, "Play sounds for the countdown, jumps, slides, lane changes, coins, new biomes and crashes. Only you hear them.");
            SoundVolume = Config.Bind("3 - Look", "Sound Volume", 0.8f, new ConfigDescription(
                "Volume of the minigame sounds.", new AcceptableValueRange<float>(0f, 1f)));
            RunLevelsPerBiome = Config.Bind("2 - Rewards", "Run Levels Per Biome", 0.08f, new ConfigDescription(
                "Not used since 1.14 (see Run XP Per Second).", new AcceptableValueRange<float>(0f, 10f)));
            MaxRunLevels = Config.Bind("2 - Rewards", "Max Run Levels Per Run", 0.75f, new ConfigDescription(
                "Not used since 1.14 (see Max Run XP Seconds).", new AcceptableValueRange<float>(0f, 10f)));
            RunXpPerSecond = Config.Bind("2 - Rewards", "Run XP Per Second", 0.5f, new ConfigDescription(
                "Run skill XP for each second of the run, as real XP (the game's own skill gain, so it takes longer to level as your skill gets high). 1 = the same as running in the world for that long. 0 turns XP off.", new AcceptableValueRange<float>(0f, 5f)));
            MaxRunXpSeconds = Config.Bind("2 - Rewards", "Max Run XP Seconds", 300f, new ConfigDescription(
                "Seconds of a run that count for XP at most (longer runs give no more). 0 = no limit.", new AcceptableValueRange<float>(0f, 3600f)));
            FoodCooldownMinutes = Config.Bind("2 - Rewards", "Food Cooldown Minutes", 30f, new ConfigDescription(
                "Real-time minutes after a food reward before the next run can give food again (saved on your character, so relogging doesn't reset it). XP has no cooldown.", new AcceptableValueRange<float>(0f, 1440f)));
            MinRunSecondsForFood = Config.Bind("2 - Rewards", "Min Run Seconds For Food", 30f, new ConfigDescription(
                "A run must last at least this many seconds to give food.", new AcceptableValueRange<float>(0f, 600f)));
            CircletItem = Config.Bind("3 - Look", "Circlet Item", "HelmetDverger",
                "Helmet item other players see on you while you surf (prefab name). HelmetDverger is the Dverger circlet. Empty: keep your own helmet.");
            CameraDistance = Config.Bind("3 - Look", "Camera Distance", 6.5f, new ConfigDescription(
                "How far behind you the minigame camera sits.", new AcceptableValueRange<float>(2f, 20f)));
            CameraHeight = Config.Bind("3 - Look", "Camera Height", 3.4f, new ConfigDescription(
                "How high above the track the minigame camera sits.", new AcceptableValueRange<float>(0.5f, 15f)));
            CameraFov = Config.Bind("3 - Look", "Camera Field Of View", 65f, new ConfigDescription(
                "Minigame camera field of view in degrees.", new AcceptableValueRange<float>(30f, 110f)));
            FogStrength = Config.Bind("3 - Look", "Fog Strength", 1f, new ConfigDescription(
                "How thick the minigame's fog is (each biome has its own; the Swamp and Mistlands are thickest). 0 turns it off.", new AcceptableValueRange<float>(0f, 4f)));
            WaveGuide = Config.Bind("3 - Look", "Wave Guide", false,
                "At sea, a band through the ship while a rolling wave comes at her side on (waves no longer do damage, so it's off by default).");
            DistanceHaze = Config.Bind("3 - Look", "Distance Haze", true,
                "Thin sheets of mist across the far end of the view, so the end of the track fades away even where the game's own fog doesn't reach the minigame.");
            AmbientLight = Config.Bind("3 - Look", "Ambient Light", 0.45f, new ConfigDescription(
                "Brightness of the light that comes from the sky colour everywhere (shadows get darker as it goes down).", new AcceptableValueRange<float>(0f, 2f)));
            HillHeight = Config.Bind("3 - Look", "Hill Height", 1f, new ConfigDescription(
                "How tall the hills beside the track are (each biome has its own; Mountains are highest). 0 makes the land flat.", new AcceptableValueRange<float>(0f, 3f)));
            TrackBrightness = Config.Bind("3 - Look", "Track Brightness", 0.6f, new ConfigDescription(
                "Darkens the paved track (1 = the build piece's own colour, which looked washed out).", new AcceptableValueRange<float>(0.1f, 1.5f)));
            GiantChance = Config.Bind("1 - Run", "Giant Chance", 0.22f, new ConfigDescription(
                "Chance that a row of obstacles is a troll set piece instead, in biomes that have Giants (the Black Forest by default).", new AcceptableValueRange<float>(0f, 1f)));
            LightIntensity = Config.Bind("3 - Look", "Light Intensity", 0.45f, new ConfigDescription(
                "Brightness of the minigame's own sun.", new AcceptableValueRange<float>(0f, 4f)));
            // Default 9. Migration steps 2 and 3 below change this entry in files that still hold
            // older values.
            MonsterHeight = Config.Bind("3 - Look", "Monster Height", 9f, new ConfigDescription(
                "Monsters in the lanes are their real size, but anything taller than this (or much wider than a lane) is shrunk to fit.", new AcceptableValueRange<float>(1f, 20f)));
            SceneryDensity = Config.Bind("3 - Look", "Scenery Density", 1f, new ConfigDescription(
                "How many trees and rocks line the track. Lower it if the minigame runs slowly.", new AcceptableValueRange<float>(0.2f, 3f)));
            TrackPiece = Config.Bind("3 - Look", "Track Piece", "stone_floor_2x2",
                "Build piece whose material paves the track (prefab name, e.g. stone_floor_2x2, wood_floor).");
            // Bound between 1000 and 9000 metres; StageHeight is the property other code reads.
            StageHeight = Config.Bind("3 - Look", "Stage Height", 4000f, new ConfigDescription(
                "How far above you the (invisible to everyone else) minigame track is built.", new AcceptableValueRange<float>(1000f, 9000f)));
            // The range keeps the layer a valid Unity layer index; a value outside 8 to 31 is held
            // at the nearest end.
            RenderLayer = Config.Bind("3 - Look", "Render Layer", 30, new ConfigDescription(
                "Unity layer the minigame draws on. Only change it if another mod uses layer 30 and things show up wrong.", new AcceptableValueRange<int>(8, 31)));

            // Per-biome settings, one section for each biome.
            s_monsters = new ConfigEntry<string>[Biomes.Defaults.Length];
            // Every per-biome array is sized from Biomes.Defaults.Length, so the loop below fills
            // each one completely and the index lines up with BiomeConfig.
            s_flyers = new ConfigEntry<string>[Biomes.Defaults.Length];
            s_scenery = new ConfigEntry<string>[Biomes.Defaults.Length];
            s_logs = new ConfigEntry<string>[Biomes.Defaults.Length];
            s_foods = new ConfigEntry<string>[Biomes.Defaults.Length];
            s_giants = new ConfigEntry<string>[Biomes.Defaults.Length];
            s_locations = new ConfigEntry<string>[Biomes.Defaults.Length];
            s_landmarks = new ConfigEntry<string>[Biomes.Defaults.Length];
            s_pickables = new ConfigEntry<string>[Biomes.Defaults.Length];
            // One section per default biome. The section name joins the 1-based position and the
            // biome's name, so index 0 gives a name starting "4.1 - " and index 7 one starting
            // "4.8 - ". If a biome's position or name changes, Bind opens a new section, and
            // values saved under the old name are no longer read.
            for (int i = 0; i < Biomes.Defaults.Length; i++)
            {
                // The biome's BiomeDef supplies each entry's default, so a new file starts with
                // that biome's own lists. The description strings are the same for every biome.
                BiomeDef d = Biomes.Defaults[i];
                string section = "4." + (i + 1) + " - " + d.Name;
                // Stored as a single string; nothing in this loop parses or checks the list.
                // Whatever is saved is passed on unchanged through BiomeConfig.
                s_monsters[i] = Config.Bind(section, "Monsters", d.Monsters,
                    "Monsters in the lanes. \"auto\" uses the game's own spawn tables for this biome (the creatures that really live here, as common as they really are, in their group sizes). Or a comma-separated list of creature names as in the game's text keys (\"greydwarfbrute\" for $enemy_greydwarfbrute) or prefab names, each optionally with :weight and :group size (\"greydwarf:6:3\"). Unknown names are skipped and logged.");
                s_flyers[i] = Config.Bind(section, "Flyers", d.Flyers,
                    "Flying monsters at head height; slide under them. \"auto\": the flying creatures from this biome's spawn tables. Same naming as Monsters. Empty: hanging logs only.");
                s_scenery[i] = Config.Bind(section, "Scenery", d.Scenery, "Trees and rocks beside the track (prefab names).");
                s_logs[i] = Config.Bind(section, "Logs", d.Logs, "Log prefabs used for things to jump over and hanging logs to slide under.");
                // Same pattern as Monsters; migration step 3 may set the third biome's value.
                s_giants[i] = Config.Bind(section, "Giants", d.Giants,
                    "Big monsters used for set pieces: one beside the track slams a log down across the outer lane as you run past, or one jumps down straddling the track so you must slide between its legs. Same naming as Monsters. Empty: no set pieces in this biome.");
                s_locations[i] = Config.Bind(section, "Location Monsters", d.Locations,
                    "With Monsters on \"auto\": creatures that live at places in this biome (troll caves, crypts, villages) instead of the world spawn tables, added with these weights. Same naming as Monsters.");
                // Migration step 5 checks this entry for the first biome against one exact older
                // string.
                s_landmarks[i] = Config.Bind(section, "Landmarks", d.Landmarks,
                    "Creature homes put beside the track now and then near those creatures, as \"Prefab: home, home; Prefab*: home\" (creature prefab names; a trailing * matches a name start; homes are prefab names such as Spawner_GreydwarfNest or goblin_totempole).");
                s_pickables[i] = Config.Bind(section, "Pickables", d.Pickables,
                    "Plants, mushrooms, stones and bushes along the track edge (prefab names). Empty: none.");
                // Bound last in the loop, though it fills s_foods, which was declared fifth; the
                // order of Binds does not affect which array an entry goes into.
                s_foods[i] = Config.Bind(section, "Foods", d.Foods,
                    "Foods you can win when this is the furthest biome you reached; one is picked at random. Item names as in the game's text keys (\"carrotsoup\" for $item_carrotsoup) or prefab names.");
            }
            // Per-release defaults: the first start after each update moves
            // any config still on the older release's defaults to the new
            // ones (anything tuned keeps its value).
            var balanceVersion = Config.Bind("9 - Debug", "Balance Version", 0,
                "Internal: which release's default changes have been applied to this file. Leave it alone.");
            // Each step runs once per config file. It applies only when the stored version is
            // below its number, then stamps that number, and the next check sees the new value. A
            // file at version 1 therefore runs steps 2 through 8 in order on one start. A new file
            // starts at 0 and runs every step. Those steps only change values that still match the
            // older defaults they test for.
            if (balanceVersion.Value < 1)
            {
                // Floats are compared with Mathf.Approximately because a value read back from the
                // file may not match the literal exactly. Only a value still on the old default is
                // moved. Together with step 4, a file at version 0 holding 1 goes 1 → 0.25 → 0.08
                // in a single start.
                if (Mathf.Approximately(RunLevelsPerBiome.Value, 1f)) RunLevelsPerBiome.Value = 0.25f;
                balanceVersion.Value = 1;
            }
            if (balanceVersion.Value < 2)
            {
                // Traced together with step 3: a height still at 2.2 becomes 4.2 here, then 9 in
                // step 3 during the same start.
                if (Mathf.Approximately(MonsterHeight.Value, 2.2f)) MonsterHeight.Value = 4.2f;
                balanceVersion.Value = 2;
            }
            if (balanceVersion.Value < 3)
            {
                // Real creature spawn tables replace the hand lists on the
                // biomes still using their defaults (tuned lists stay).
                for (int i = 0; i < Biomes.Defaults.Length; i++)
                {
                    // Plain string equality with the biome's Fallback lists. Only a list left
                    // exactly as that fallback becomes "auto". Any edit, even a space, keeps the
                    // stored list.
                    if (s_monsters[i].Value == Biomes.Defaults[i].FallbackMonsters) s_monsters[i].Value = "auto";
                    if (s_flyers[i].Value == Biomes.Defaults[i].FallbackFlyers) s_flyers[i].Value = "auto";
                }
                if (s_giants[2].Value == "") s_giants[2].Value = "abomination";
                // Uses <= rather than an exact match, so any height at or below 4.2, tuned or not,
                // is raised to 9. That includes the value step 2 has just set.
                if (MonsterHeight.Value <= 4.2f) MonsterHeight.Value = 9f;
                balanceVersion.Value = 3;
            }
            if (balanceVersion.Value < 4)
            {
                // Moves only a value still at 0.25, whether that 0.25 was stored earlier or set by
                // step 1 in this same start.
                if (Mathf.Approximately(RunLevelsPerBiome.Value, 0.25f)) RunLevelsPerBiome.Value = 0.08f;
                balanceVersion.Value = 4;
            }
            if (balanceVersion.Value < 5)
            {
                // Replaced with the first biome's current default only when the stored Landmarks
                // text is exactly that single older entry; any other text is kept.
                if (s_landmarks[0].Value == "Greyling: Spawner_GreydwarfNest") s_landmarks[0].Value = Biomes.Defaults[0].Landmarks;
                balanceVersion.Value = 5;
            }
            // Entries bound from here on are not touched by the migration steps above. A setting
            // added here needs only its Bind, unless its default later changes and a new step is
            // added.
            DebugLog = Config.Bind("9 - Debug", "Log Details", false,
                "Log which monsters, scenery and logs were found for each biome when a run starts.");
            Invincible = Config.Bind("9 - Debug", "Invincible", false,
                "Testing: run through everything instead of crashing (a banner says what would have got you).");
            GameTerrainShader = Config.Bind("3 - Look", "Game Terrain Shader", false,
                "Testing: draw the land with the game's own terrain shader. It doesn't draw on the minigame's stage (the ground shows the sky), so by default the land uses the game's ground textures on a plain shader (Game Ground Textures).");
            GameTerrainShape = Config.Bind("3 - Look", "Game Terrain Shape", true,
                "Shape the land beside the track like this world's real ground: each biome borrows a ring of terrain from a spot in your world where that biome is (the game's own height formulas, with its rivers, Mistlands cliffs and mountain slopes), plus the game's paint mask for the ground textures. Off: the minigame's own rolling hills.");
            GameGrass = Config.Bind("3 - Look", "Game Grass", true,
                "Grow the game's own grass and ground clutter beside the track, by the game's rules for each biome (and its grass quality setting).");
            // Bound as a free string with no list of allowed values, so the binding itself does
            // not check the style names in the description.
            TrackStyle = Config.Bind("3 - Look", "Track Style", "dirt",
                "\"dirt\" (the game's dirt ground), \"paved\" (its paved road), \"stone\" (the Track Piece's stone floor), or \"hoed\" / \"hoed paved\" (drawn by the game's terrain shader like a hoed path; it can look very dark).");
            // A boolean switch; BepInEx accepts only true or false for it, so no range is needed.
            UseGameCamera = Config.Bind("3 - Look", "Use Game Camera", true,
                "Draw the minigame through the game's own camera, with its post effects (bloom, colour grading, ambient occlusion) and sky. Off: the minigame's own plain camera.");
            GameLighting = Config.Bind("3 - Look", "Game Lighting", true,
                "Light and fog each biome the way the game's own daytime weather for that biome does (fog density and colour, ambient light, sun). Off: the minigame's own simpler values (Fog Strength, Ambient Light and Light Intensity).");
            GameLightScale = Config.Bind("3 - Look", "Game Light Scale", 0.8f, new ConfigDescription(
                "With Game Lighting: scales the sun and ambient light (the game's shaders and post effects differ from the minigame's).", new AcceptableValueRange<float>(0.1f, 3f)));
            // The first entry in "2 - Keys"; that section holds Start Menu as well as the key
            // bindings.
            AllowPause = Config.Bind("2 - Keys", "Allow Pause", true,
                "The Pause Key freezes the minigame: the run, creatures, effects and sounds. It also pauses by itself while the game's menu (Esc) is open.");
            PauseKey = Config.Bind("2 - Keys", "Pause Key", KeyCode.P, "Pauses and resumes the minigame.");
            SprintKey = Config.Bind("2 - Keys", "Sprint Key", KeyCode.LeftShift,
                "Hold to sprint: faster, so you can get past an attack before it lands. Uses stamina.");
            BlockKey = Config.Bind("2 - Keys", "Block Key", KeyCode.Mouse1,
                "Hold to block a creature's attack with your shield (holding it drains stamina, each blocked hit costs more, and you slow down, which helps to pick a way through). Press it just before the hit lands to parry: no stamina, and the attacker staggers. Logs, gas and tar can't be blocked, and a bat in the face knocks your guard down for a moment.");
            ThrowKey = Config.Bind("2 - Keys", "Throw Key", KeyCode.Mouse0,
                "Throws a spear you picked up at the boss (Eikthyr): it flies down your lane, so throw when he's lined up with you.");
            SprintSpeed = Config.Bind("1 - Run", "Sprint Speed", 1.35f, new ConfigDescription(
                "How much faster you run while sprinting.", new AcceptableValueRange<float>(1f, 2f)));
            // Bound between 10 and 500. The stamina costs below are bound separately, each from 0
            // up, so a value of 0 makes that action free.
            MaxStamina = Config.Bind("1 - Run", "Stamina", 100f, new ConfigDescription(
                "Stamina for sprinting and blocking. It recharges after a second of not using it.", new AcceptableValueRange<float>(10f, 500f)));
            SprintStamina = Config.Bind("1 - Run", "Sprint Stamina Per Second", 18f, new ConfigDescription(
                "Stamina used each second of sprinting.", new AcceptableValueRange<float>(0f, 100f)));
            RollStamina = Config.Bind("1 - Run", "Roll Stamina", 12f, new ConfigDescription(
                "Stamina used by each roll (and each dive from the air). Without enough you can't roll.", new AcceptableValueRange<float>(0f, 100f)));
            BlockStamina = Config.Bind("1 - Run", "Block Stamina", 30f, new ConfigDescription(
                "Stamina used by each blocked hit (a parry is free). Without enough, the guard breaks and the hit gets through.", new AcceptableValueRange<float>(0f, 200f)));
            BlockHoldStamina = Config.Bind("1 - Run", "Block Hold Stamina Per Second", 8f, new ConfigDescription(
                "Stamina used each second the block is held. At none left the guard stays up, but blocked hits break through it (a parry still works).", new AcceptableValueRange<float>(0f, 100f)));
            BlockSpeed = Config.Bind("1 - Run", "Block Speed", 0.75f, new ConfigDescription(
                "How fast you run behind your shield, from your normal speed (it eases in and out).", new AcceptableValueRange<float>(0.3f, 1f)));
            SkillXp = Config.Bind("2 - Rewards", "Block And Dodge XP", true,
                "Blocking and Dodge skill XP as the game gives it: 1 for each blocked hit, 2 for each parry (Blocking), and 1 for each attack you roll under, jump or step out of the way of (Dodge). Given with the Run XP when the run ends.");
            StaminaRegen = Config.Bind("1 - Run", "Stamina Regen Per Second", 22f, new ConfigDescription(
                "Stamina recovered each second once you stop sprinting and blocking for a second.", new AcceptableValueRange<float>(1f, 200f)));
            // Bound between 0.05 and 1 second. It is a float entry like the others, read through
            // .Value wherever the parry timing is checked.
            ParryWindow = Config.Bind("1 - Run", "Parry Window", 0.3f, new ConfigDescription(
                "Seconds before a hit in which pressing block parries it.", new AcceptableValueRange<float>(0.05f, 1f)));
            ParryDuel = Config.Bind("1 - Run", "Parry Duel", true,
                "Bosses (not Eikthyr or Moder) are hurt by parrying: grab the weapon on the track and the boss closes in and swings at your lane up to three times; parry a swing and your blow lands. Off: grabbing the weapon hurts the boss straight away.");
            StartMenu = Config.Bind("2 - Keys", "Start Menu", true,
                "surfsup (with nothing after it) opens a grid of the biomes and star laps you've reached, to pick where to start. Off: it starts at your latest checkpoint.");
            PopupText = Config.Bind("3 - Look", "Popup Text", false,
                "Show text pop-ups during the run (\"Entering ...\", boss messages, JUMP!/SLIDE!). Off: the run speaks through sounds, flashes and the HUD instead.");
            Raven = Config.Bind("3 - Look", "Hugin Messages", true,
                "The run's messages (entering a biome, a boss's items, lives left, a boss beaten) come from Hugin, the tutorial raven: he flies in at the top right of the screen, says it in the game's own speech popup, and flies off. Off: no messages, unless Popup Text is on.");
            LoadingScreen = Config.Bind("3 - Look", "Portal Loading Screen", true,
                "Runs load behind the game's own portal loading screen (the swirl you see when you teleport), fading in when the run is ready. Off: the run just starts.");
            // Bound without an AcceptableValueRange, so the binding does not hold it to the 100 to
            // 400 in its description. Any limit is left to the code that reads the value.
            ViewDistance = Config.Bind("3 - Look", "View Distance", 230f,
                "How far ahead (metres) the track, trees and places are built, 100 to 400. Further shows more but costs frame rate; the biome's fog still hides the far end.");
            DreamIntro = Config.Bind("3 - Look", "First-Run Dream", true,
                "The very first run (per character) starts with a short dream, in the game's own dream text, instead of the start menu. Space wakes you early. \"surfprogress dream\" sees it again.");
            RavenStory = Config.Bind("4 - Ravens", "Raven Story", true,
                "The way into the dream run: a strange portal turns up near you; step through and Hugin starts nagging you to go to sleep (more often and ruder the longer you stay up; after a day his brother Munin joins in and they talk about you). Sleep, and you dream the run. Off: no portal and no ravens (surfsup still works).");
            PortalMinutes = Config.Bind("4 - Ravens", "Portal After Minutes", 5f, new ConfigDescription(
                "Minutes of play (per session) before the strange portal appears near you, until you've stepped through it once.", new AcceptableValueRange<float>(0f, 120f)));
            RavenMinutes = Config.Bind("4 - Ravens", "Raven Chat Minutes", 4f, new ConfigDescription(
                "About how many minutes between the ravens' remarks (Hugin comes back sooner the longer you stay awake).", new AcceptableValueRange<float>(0.5f, 60f)));
            MuninDays = Config.Bind("4 - Ravens", "Munin After Days", 1f, new ConfigDescription(
                "In-game days awake before Munin joins Hugin.", new AcceptableValueRange<float>(0.05f, 20f)));
            DreamEverySleep = Config.Bind("4 - Ravens", "Dream Every Sleep", true,
                "After the first time, every sleep dreams the run too. Off: only the first sleep after the ravens' nagging does.");
            // Swoopers, Ambushers and Smashers are free strings of creature names. Smashers pairs
            // each name with a count after a colon, for example goblinbrute:3.
            Swoopers = Config.Bind("1 - Run", "Swoopers", "deathsquito",
                "Flying creatures that wait beside the track and dive across the lanes at head height as you come (slide under them).");
            Ambushers = Config.Bind("1 - Run", "Ambushers", "abomination",
                "Creatures that lie hidden and burst up as you get close (in the lanes, and as the Swamp's straddling giant).");
            Smashers = Config.Bind("1 - Run", "Smashers", "greydwarfbrute:1, goblinbrute:3, seekerbrute:1, stonegolem:1",
                "Brutes that smash the ground: each blow sends a shockwave down all three lanes (jump it). The number is how many blows in a row (the goblin brute's berserk smash hits three times).");
            // One long "Prefab: tags" string, separated by semicolons. It is stored as given, and
            // only its migration below passes it through Schemas.Upgrade.
            CreatureSchemas = Config.Bind("1 - Run", "Creature Schemas",
                "Boar: hurdle charger; Neck: hurdle waiter; Greyling: hurdle charger; Deer: crosser; Hare: crosser; Greydwarf: swarm charger; Greydwarf_Elite: sweep stomper waiter; Greydwarf_Shaman: gas2 waiter; Troll: lob smash stomper charger; Skeleton: shooter waiter; Skeleton_NoArcher: waiter; Skeleton_Poison: waiter; Bjorn: charger sweep; Draugr: shooter waiter charger sideline; Draugr_Elite: waiter charger; Draugr_Ranged: shooter waiter sideline; Blob: hurdle gas3 waiter; BlobElite: hurdle gas3 waiter; Leech: hurdle swarm switcher behind; Abomination: ambush smash sweep; Wraith: chaser; Wolf: hurdle switcher swarm charger; Fenring: leaper; Ulv: leaper; Fenring_Cultist: fire waiter; StoneGolem: ambush smash; Hatchling: flyshooter; Goblin: swarm shooter charger line; GoblinArcher: shooter waiter; GoblinBrute: slams stomper waiter; GoblinShaman: fire waiter; Lox: herd stomper charger; Deathsquito: behind; BlobTar: shooter tar hurdle waiter; Unbjorn: charger sweep gas2; Seeker: switcher swarm leaper charger; SeekerBrute: charger sweep; Tick: hurdle swarm headleap charger; Gjall: bomb tickdrop; Charred_Archer: shooter waiter sideline; Charred_Mage: fire waiter; Dverger*: helper talk",
                "What each creature does, as \"Prefab: tags; Prefab: tags\" (a trailing * matches a name start). Tags: charger, waiter, switcher, swarm, herd, line, crosser, shooter, flyshooter, sweep, gas2, gas3, smash, slams, lob, fire, tar, bomb, tickdrop, leaper, headleap, hurdle, stomper, ambush, chaser, behind, helper, talk, sideline. Creatures not listed behave as before.");
            // Older schema values are brought up to date, one release at a time.
            if (balanceVersion.Value < 6) { CreatureSchemas.Value = Schemas.Upgrade(CreatureSchemas.Value); balanceVersion.Value = 6; }
            // Like step 6, this passes the stored value once through Schemas.Upgrade. A file at
            // version 5 gets three calls in a row, one for each step. A new file runs them on the
            // default string. These steps sit after the CreatureSchemas Bind because they need the
            // entry to exist.
            if (balanceVersion.Value < 7) { CreatureSchemas.Value = Schemas.Upgrade(CreatureSchemas.Value); balanceVersion.Value = 7; }
            if (balanceVersion.Value < 8) { CreatureSchemas.Value = Schemas.Upgrade(CreatureSchemas.Value); balanceVersion.Value = 8; }
            // Bound as an int between 0 and 8. The description gives 0 its own meaning: no loop.
            LoopBiomes = Config.Bind("1 - Run", "Loop Biomes", 6, new ConfigDescription(
                "How many biomes one lap of the run has (6 = Meadows to the Mistlands). After the last one the run goes back to the Meadows with 1-star creatures, then 2, then 3. 0: no loop, the run goes through every biome and stays in the last.", new AcceptableValueRange<int>(0, 8)));
            BossFights = Config.Bind("1 - Run", "Boss Fights", true,
                "Each biome ends with its boss once you've beaten that boss in this world: some coins become its summoning item (the game's own amount, e.g. 2 deer trophies for Eikthyr), you stay in the biome until you have them all, then you face the boss. Beating it saves a checkpoint for the next biome (\"surfsup\" starts at your latest one; \"surfsup swamp\" or \"surfsup 3 1\" picks one). Off: no items or bosses, the run goes straight on.");
            // Bound between 1 and 9. StartLives adds the difficulty's change to this raw value and
            // holds the result at 1 or more.
            Lives = Config.Bind("1 - Run", "Lives", 3, new ConfigDescription(
                "Hits you can take before the run is over (three strikes and you're out). 1: the first hit ends it.", new AcceptableValueRange<int>(1, 9)));
            // Bound between 0 and 2. Level clamps it again to the same range before use.
            Difficulty = Config.Bind("1 - Run", "Difficulty", 1, new ConfigDescription(
                "0 Gentle (two extra lives, slower run and monsters), 1 Normal, 2 Hard (one life fewer, faster run and monsters). Also picked at the bottom of the run menu (click it or press Tab).", new AcceptableValueRange<int>(0, 2)));
            BossLandmarks = Config.Bind("1 - Run", "Boss Landmarks", true,
                "Boss arenas show the boss's own place from the game (Eikthyr's altar, the Elder's stones, Moder's peak...) looming far ahead, with the land rising beside a flatter path and torches lining it. Off: arenas only take on the boss's colour.");
            MonumentSize = Config.Bind("1 - Run", "Boss Landmark Size", 2f,
                "How big the boss's place looms on the skyline ahead of its arena, 1 to 3. 1: as before 1.16.21. 2 (default): extra large, further off and towering over the land, with the air clearing a little more so it shows.");
            MonumentSky = Config.Bind("1 - Run", "Boss Landmark On Sky", true,
                "The boss's place is drawn once into a flat picture that stands far off on the skyline like part of the sky (it can't reach into the track). Off: the place itself as a 3D model, nearer.");
            BossChase = Config.Bind("1 - Run", "Boss Chase", true,
                "Eikthyr chases you from behind: the camera swings round to face him, and his attacks come up the lanes behind you (red lanes mark where they will land). Left and right follow the screen while it faces back. The other bosses wait ahead. Off: Eikthyr stays ahead too.");
            BossWeather = Config.Bind("3 - Look", "Boss Weather", true,
                "A boss arena takes on the weather of the boss's own place in the game: Eikthyr's thunderstorm with lightning and thunder, the Elder's forest mist, Bonemass's rain, Moder's snowstorm...");
            BossSummon = Config.Bind("1 - Run", "Boss Summoning", true,
                "A boss is summoned as in the game: its summoning items float up, the altar's sparkles and sounds play, and then the boss forms. Off: it just turns up.");
            IgnoreBossGate = Config.Bind("9 - Debug", "Ignore Boss Gate", false,
                "Testing: the run normally only reaches as far as the furthest boss beaten in this world (the Meadows only, until Eikthyr is dead). On: every biome and boss is open, and surfsup can start anywhere.");
            // Bound between 0.25 and 8 times; a value outside that range is held at the nearer
            // end.
            GameSpeed = Config.Bind("9 - Debug", "Game Speed", 1f, new ConfigDescription(
                "Testing: speeds the whole minigame up (2 = twice as fast), to reach later biomes quickly. Distance and rewards count as normal.", new AcceptableValueRange<float>(0.25f, 8f)));
            GameGroundTextures = Config.Bind("3 - Look", "Game Ground Textures", true,
                "Use the game's own terrain textures for the land beside the track when they can be found (else a generated texture tinted per biome).");
            PortalPiece = Config.Bind("4 - Ravens", "Strange Portal Piece", true,
                "A Strange Portal to build with the hammer (Misc tab, 10 ectoplasm and 10 feathers, no workbench needed). Use it to choose where it leads: one of your checkpoints (walk in and run from there) or the dream (the ravens' strange portal: sleep to dream the run). Needs a restart to change.");
            CampBreak = Config.Bind("1 - Run", "Campfire Break", true,
                "After each biome boss (and after the serpent of the deep, which you harpoon and tow ashore) you make camp: a fire, food and mead, more of a camp at higher stars, your lives restored and any crafting drop the boss left. Then you choose to keep dreaming or open your eyes (back to the game, progress saved). Off: the run just goes on.");
            MidCheckpoints = Config.Bind("1 - Run", "Mid-Biome Checkpoints", true,
                "Halfway through each biome a ward stone lights up as you pass, and another once you hold all of the boss's summoning items; at sea, mooring at an island counts. Only the latest one is kept. After a fall there, C on the crash screen starts again from it. Off: only the checkpoints after bosses.");
            OceanCrossing = Config.Bind("1 - Run", "Ocean Crossing", true,
                "Between the Mountains and the Plains the run crosses the ocean: the track runs down a beach to a longship and the camera rises above it. A / D steer, W / S set the sail (oars, half, full), the Throw Key fires the bow ballista and the Block Key blocks and parries. The wind never stops and turns now and then: as in the game a sail is fastest with the wind from the side and useless heading into it (tack across it). In the middle a storm brings rolling waves (meet them bow or stern first, never side on), lightning and a sea serpent. Beating Moder saves a checkpoint at the crossing; making it opens the Plains in the start menu. Off: the Plains follow the Mountains as before.");
            // Bound between 300 and 4000 metres. SailSpeed below is bound separately between 6 and
            // 40 m/s.
            OceanLength = Config.Bind("1 - Run", "Ocean Length", 900f, new ConfigDescription(
                "Metres of sea before the serpent rises in the storm; the far shore is about a third as far again after it.", new AcceptableValueRange<float>(300f, 4000f)));
            SailSpeed = Config.Bind("1 - Run", "Sail Speed", 16f, new ConfigDescription(
                "The longship's speed (m/s) under full sail with the wind from the side; half sail is about 60% of it, the oars a steady 6.", new AcceptableValueRange<float>(6f, 40f)));
            SeaSerpent = Config.Bind("1 - Run", "Sea Serpent", true,
                "A sea serpent rises in the storm and must be beaten with the ballista to reach the far shore. Off: the storm just passes.");
            // Each of these switches, like the others here, is a plain boolean with no range, read
            // through its static entry.
            Dungeons = Config.Bind("1 - Run", "Dungeons", true, "Once in each stretch of the Black Forest the track runs into a burial chamber, once in each stretch of the Swamp into a sunken crypt, once in each stretch of the Mountains into a frost cave, and once in each stretch of the Mistlands into an infested mine: dark halls seen from above, lit by the torch you carry. The halls turn 90 degrees: press A or D toward the opening as you reach a corner (a torch burns on the wall ahead and the camera starts to swing round), or run into the wall. Burial chambers: skeletons, bone piles that raise more as you come, ghosts drifting in through the walls. Sunken crypts: draugr and blobs, flooded halls with leeches (slower going), mud piles to jump, grave mounds that raise draugr, and iron gates that crash down as you come (roll under them). Frost caves: rough rock lit by glowing crystals, ulvs, fenrings, cultists breathing fire, bats, and icicles that crack loose over your lane as you come (jump the spike or move). Infested mines: black marble halls with dvergr lanterns, seekers, egg sacs that burst, and ticks that drop from the roof onto your lane (a red mark as one lets go). The Black Forest's burial chambers take turns with troll caves: mossy rock and blue mushrooms, greydwarfs, one troll waiting in the longest hall, and rocks falling from the roof as it roars. Charred fortresses (Ashlands, when Loop Biomes reaches it): grausten halls lit by lava lanterns, charred warriors, archers and mages, spawners that raise more, spiked beams, flametal gates that drop (roll under) and channels of lava across the halls (jump them). Old chests are worth ten coins. Off: those biomes run on as before.");
            Traders = Config.Bind("1 - Run", "Traders", true, "Now and then one of the game's traders stands by the track in front of their camp: Haldor in the Black Forest, the Bog Witch in the Swamp, and Hildir in the Meadows from the 1-star lap on. Coins and a gold mark lead along the lane on their side; run past them in that lane and they give you your lives back, or one extra if you have them all. Off: no traders.");
            Places = Config.Bind("1 - Run", "Places", true, "Each biome's own places stand beside the track now and then, as in the world: abandoned houses, stone circles and ruined towers in the Meadows, tower ruins and greydwarf camps in the Black Forest, draugr huts and sunken ruins in the Swamp, graves, drake nests and towers in the Mountains, standing stones, tar pits and fuling camps in the Plains, giant skeletons, dvergr towers and swords in stone in the Mistlands, charred ruins and morgen holes in the Ashlands. Some have one of their own waiting in the lane by them. Off: only the Swamp's crypt entrances and fire spouts.");
            Lava = Config.Bind("1 - Run", "Lava", true, "In the open Ashlands some rows are lava instead: a glowing channel across the track (jump it) or a pool along one or two lanes (keep out of it), with glowing cracks in the ash beside the track. Off: none (the charred fortresses keep theirs).");

            // The GUID serves as the Harmony ID, so patches from this plugin can be told apart
            // from other mods' patches on the same methods.
            var harmony = new Harmony(PluginGUID);
            // PatchAll scans this assembly for classes marked HarmonyPatch, including
            // InitTerminalPatch below, and applies them. It runs after every Bind, so patched code
            // that reads a ConfigEntry finds it already set rather than null.
            harmony.PatchAll(Assembly.GetExecutingAssembly());

            // The ravens' story lives on its own object, which outlasts scene loads.
            var story = new GameObject("SnakewaySurfer_Story");
            // DontDestroyOnLoad keeps the object, and the SurfStory component on it, alive through
            // scene loads, instead of leaving them tied to the scene that was active during Awake.
            UnityEngine.Object.DontDestroyOnLoad(story);
            // No reference to the component is kept here; it lasts as long as its GameObject.
            // Other code reaches it through SurfStory's static Command.
            story.AddComponent<SurfStory>();
        }

        /// <summary>
        /// Builds a new BiomeDef for biome index i. Name and Ground come from Biomes.Defaults.
        /// Every other field comes from that biome's config entries, read at the moment of the
        /// call, so edits show on the next call. i must lie in 0 to Biomes.Defaults.Length - 1, or
        /// the array reads throw. The entries are null before Awake.
        /// </summary>
        internal static BiomeDef BiomeConfig(int i)
        {
            var d = Biomes.Defaults[i];
            // A new object each call, so callers can change the returned BiomeDef without
            // affecting the defaults or the config entries.
            return new BiomeDef
            {
                Name = d.Name, Ground = d.Ground,
                Monsters = s_monsters[i].Value, Flyers = s_flyers[i].Value, Scenery = s_scenery[i].Value, Logs = s_logs[i].Value,
                Foods = s_foods[i].Value, Giants = s_giants[i].Value, Locations = s_locations[i].Value, Landmarks = s_landmarks[i].Value, Pickables = s_pickables[i].Value
            };
        }

        /// <summary>
        /// Unity calls this when the plugin component is destroyed. The run is stopped through
        /// SurfGame.Stop at that point.
        /// </summary>
        void OnDestroy()
        {
            SurfGame.Stop();
        }

        /// <summary>
        /// Targets Terminal's InitTerminal by its name as a string, so the patch depends on that
        /// method existing under that name. PatchAll in Awake applies it.
        /// </summary>
        [HarmonyPatch(typeof(Terminal), "InitTerminal")]
        static class InitTerminalPatch
        {
            /// <summary>
            /// Runs after InitTerminal. The commands are constructed here and not stored in any
            /// field. Their handlers run when the matching command is typed in the console.
            /// </summary>
            static void Postfix()
            {
                // surfsup needs a loaded player. It passes the console context, the typed
                // arguments and null to SurfGame.Begin, which handles any biome or star arguments.
                new Terminal.ConsoleCommand("surfsup", "surfsup [biome] [stars] - kill some time: run the Snakeway through the biomes, dodging monsters on 3 lanes (starts at your latest checkpoint, or the biome you name)", args =>
                {
                    Player p = Player.m_localPlayer;
                    // Player.m_localPlayer is null until the player has loaded into a world. The
                    // handler reports that on the console and returns before anything else
                    // happens.
                    if (p == null)
                    {
                        args.Context.AddString("Load into a world first.");
                        return;
                    }
                    SurfGame.Begin(p, args.Context, args.Args, null);
                });
                // surfprogress needs a player and no active run. Progress.Command does the work,
                // and its returned text is written to the console.
                new Terminal.ConsoleCommand("surfprogress", "surfprogress [wipe | set <biome> [stars] | dream] - testing: show this character's SnakewaySurfer progress, erase all of it, set the checkpoints reached (e.g. \"surfprogress set plains 1\"), or see the first-run dream again", args =>
                {
                    Player p = Player.m_localPlayer;
                    if (p == null)
                    {
                        args.Context.AddString("Load into a world first.");
                        return;
                    }
                    // Checked after the player check. While SurfGame.Active is set, the progress
                    // data is left alone and the command only prints a message.
                    if (SurfGame.Active != null)
                    {
                        args.Context.AddString("Stop the run first.");
                        return;
                    }
                    args.Context.AddString(Progress.Command(p, args.Args));
                });
                // surfstory passes its arguments straight to SurfStory.Command and prints the
                // string it returns.
                new Terminal.ConsoleCommand("surfstory", "surfstory [reset | portal | hugin [days awake] | munin [episode] | next] - testing: the ravens' story (the strange portal, Hugin's nagging, Munin's episodes)", args =>
                {
                    Player p = Player.m_localPlayer;
                    if (p == null) { args.Context.AddString("Load into a world first."); return; }
                    args.Context.AddString(SurfStory.Command(p, args.Args));
                });
                // surfportal is a shortcut for "surfstory portal".
                new Terminal.ConsoleCommand("surfportal", "surfportal - testing: the ravens' strange portal, right now, in front of you", args =>
                {
                    Player p = Player.m_localPlayer;
                    if (p == null) { args.Context.AddString("Load into a world first."); return; }
                    // Builds the arguments as {"surfstory", "portal"} because the arguments begin
                    // with the command's own name at index 0. SurfStory.Command then sees exactly
                    // what typing "surfstory portal" would give it.
                    args.Context.AddString(SurfStory.Command(p, new[] { "surfstory", "portal" }));
                });
                // surfprobe and surfcompare skip the local-player check that the other commands
                // make. They hand only the console context to Probe.Run and Compare.Run.
                new Terminal.ConsoleCommand("surfprobe", "surfprobe - write this spot's weather, fog, light, camera effects, terrain material and nearby creatures to the log (for tuning SnakewaySurfer)", args =>
                {
                    Probe.Run(args.Context);
                });
                // Like surfprobe, this passes only args.Context on; any typed arguments after the
                // command name are ignored here.
                new Terminal.ConsoleCommand("surfcompare", "surfcompare - put the minigame's version of the creature you're looking at beside the real one and log both (size, pose, animation); again to remove it", args =>
                {
                    Compare.Run(args.Context);
                });
            }
        }
    }
}
