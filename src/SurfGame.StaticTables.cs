/*
 * Fills the class's static tables in a static constructor and declares the small data classes and
 * helpers the rest of the game reads. The constructor runs once, before the first use of SurfGame.
 * It builds six CryptTheme presets, an opening dream text, eight-entry sky, fog and hill arrays,
 * haze pairs, shared colours and ocean bounds, a storm BossDef, the twelve-entry ability list,
 * per-biome sights and the trader list. InCopy maps a prefab's component to the matching transform
 * in a spawned copy, and SpriteOf reads the first UI sprite under an object. The nested classes
 * hold per-instance state, and only Crackle carries behaviour of its own.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using Random = UnityEngine.Random;

namespace SnakewaySurfer;

internal sealed partial class SurfGame : MonoBehaviour
{
    /// <summary>
    /// A static constructor runs once per app domain, before any static member of SurfGame is
    /// touched or any instance is made, so every table below exists before any method reads it.
    /// </summary>
    static SurfGame() {
        // Target-typed new: the field's declared collection type decides what is created here, and
        // the same holds for s_fx and s_left further down.
        s_warmed = new();
        // The themes set names as pipe-separated strings and creature lists as comma-separated
        // entries with colon-separated numbers. This one and troll cave share the "Black Forest"
        // biome string, and both set Rocky.
        s_burialChamber = new SurfGame.CryptTheme { Name = "burial chamber", Biome = "Black Forest", Rooms = Room.Theme.None, Rocky = true,
            Walls = "Rock_3|rock4_forest|Rock_4|rock1_mountain|stone_wall_4x2", Floors = "rock4_forest|Rock_3|stone_floor_2x2",
            Pillars = "wood_pole_log|wood_pole2|wood_pole", TallPillar = "wood_pole_log_4|wood_pole_log|wood_pole2",
            Door = "dungeon_forestcrypt_door|wood_door", WallHeight = 2.6f,
            Monsters = "Skeleton:3:3, Skeleton_NoArcher:2:2, Skeleton_Poison:0.6",
            Flyers = "Ghost:1", Raised = "Skeleton:2, Skeleton_NoArcher:1", Pile = "BonePileSpawner|crypt_skeleton_pile01",
            RiseSound = "sfx_skeleton_rise|sfx_skeleton_alerted",
            RiseFx = "vfx_skeleton_rise|vfx_RockHit|vfx_Place_stone_floor", Chest = "TreasureChest_forestcrypt", Low = "wood_log_26|stone_pillar",
            Decor = new[] { "crypt_skeleton_pile01", "crypt_skeleton_pile02", "crypt_skeleton_pile03", "crypt_skeleton_laying",
                "Pickable_ForestCryptRemains01", "Pickable_ForestCryptRemains02", "Pickable_ForestCryptRemains03", "Pickable_ForestCryptRemains04",
                "crypt_rock", "skull_pile", "crypt_skeleton_chest" },
            GateTorch = "piece_groundtorch_wood|piece_groundtorch", GateLight = new Color(1f, 0.62f, 0.3f),
            Ambient = new Color(0.10f, 0.10f, 0.12f), Fog = new Color(0.01f, 0.01f, 0.012f), Idle = "sfx_skeleton_idle|sfx_skeleton_basic_verse_idle", IdleRare = "sfx_ghost_idle|sfx_ghosts_idle" };
        // Of the six themes, only this one sets Flooded, and it sets it to 0.5. This theme and
        // charred fortress are the only two that set IronGates to true.
        s_sunkenCrypt = new SurfGame.CryptTheme { Name = "sunken crypt", Biome = "Swamp", Rooms = Room.Theme.SunkenCrypt,
            Walls = "SunkenKit_int_wall_4x4|SunkenKit_int_wall_2x4|stone_wall_4x2", Floors = "SunkenKit_int_floor_4x4|SunkenKit_int_floor_2x2|stone_floor_2x2",
            Pillars = "stone_pillar", WallHeight = 3.2f,
            Monsters = "Draugr:3:2, Draugr_Ranged:1.6, Draugr_Elite:0.5, Blob:1.4:2, BlobElite:0.3", Swimmers = "Leech:1:2",
            Raised = "Draugr:2, Draugr_Ranged:1", Pile = "Spawner_DraugrPile|draugr_pile|mudpile2",
            RiseSound = "sfx_DraugrSpawn|sfx_draugr_alerted",
            RiseFx = "vfx_DraugrSpawn|vfx_spawn_draugr|vfx_Place_mud_road|vfx_RockHit",
            Chest = "TreasureChest_sunkencrypt", Low = "mudpile2|mudpile", LowUpright = true,
            Decor = new[] { "Pickable_SunkenCryptRandom", "mudpile2", "crypt_skeleton_pile01", "crypt_skeleton_laying", "crypt_rock", "skull_pile", "crypt_skeleton_pile02" },
            GateTorch = "piece_groundtorch_green|piece_groundtorch_wood", GateLight = new Color(0.45f, 1f, 0.5f),
            Ambient = new Color(0.13f, 0.17f, 0.13f), Fog = new Color(0.01f, 0.02f, 0.012f), Idle = "sfx_draugr_idle", IdleRare = "sfx_blob_idle",
            SconceGap = 9f, StandingSconce = true,
            Sconce = "piece_groundtorch_green|piece_groundtorch_wood", SconceColor = new Color(0.45f, 1f, 0.5f), SconceRange = 11f, SconceIntensity = 1.6f, SconceSize = new Vector3(0.6f, 1.7f, 0.6f),
            Door = "dungeon_sunkencrypt_irongate", Flooded = 0.5f, IronGates = true };
        // Of the six themes, only this one sets HighFlyersOnly. It also sets Raised and Pile to
        // empty strings, as troll cave does. Icicles is true here and in troll cave.
        s_frostCave = new SurfGame.CryptTheme { Name = "frost cave", Biome = "Mountains", Rooms = Room.Theme.Cave, Rocky = true,
            Walls = "caverock_rockbun|caverock_curvedrock|caverock_cornerwall|caverock_flowstone|rock1_mountain|rock2_mountain|rock3_mountain",
            Floors = "caverock_floorbig|caverock_floorsmall|Ice_floor|rock1_mountain",
            Pillars = "caverock_ice_stalagmite|caverock_stalagmite|Stalagmite", TallPillar = "caverock_ice_stalagmite|caverock_stalagmite|Stalagmite",
            WallHeight = 3f, Monsters = "Ulv:2.5:3, Fenring:1.2, Fenring_Cultist:1.2", Flyers = "Bat:2",
            Raised = "", Pile = "", Chest = "TreasureChest_mountaincave|TreasureChest_mountains",
            Low = "caverock_rockbun|ice_rock1|rock1_mountain", LowUpright = true,
            Decor = new[] { "Pickable_MountainCaveObsidian", "Pickable_MountainCaveRandom", "caverock_ice_stalagmite|Stalagmite",
                "caverock_stalagmite|Stalagmite", "ice_rock1", "crystal1|crystal_wall_1x1", "crystal3|crystal_wall_1x1" },
            GateTorch = "piece_groundtorch_blue|piece_groundtorch_wood", GateLight = new Color(0.55f, 0.75f, 1f),
            Ambient = new Color(0.07f, 0.09f, 0.13f), Fog = new Color(0.012f, 0.02f, 0.035f), Idle = "sfx_fenring_idle|sfx_bat_idle", IdleRare = "sfx_fenring_howl|sfx_bat_alerted",
            SconceGap = 10f, Crystals = true,
            Sconce = "Pickable_MountainCaveCrystal|crystal_wall_1x1|crystal1", SconceColor = new Color(0.45f, 0.75f, 1f),
            Icicles = true,
            Icicle = "caverock_ice_stalagtite_falling|caverock_ice_stalagtite|Stalagtite_falling|Stalagtite", CrackSound = "sfx_ice_hit|sfx_rock_destroyed", ShatterSound = "sfx_ice_destroyed|sfx_rock_hit",
            HighFlyersOnly = true };
        // Of the six themes, only this one sets PileBurst, BurstFx, BurstSound, RiseDepth and the
        // dropper fields. DropChance is 0.25 here, and Droppers uses the same name:number form as
        // Raised.
        s_infestedMine = new SurfGame.CryptTheme { Name = "infested mine", Biome = "Mistlands", Rooms = Room.Theme.DvergerTown,
            Walls = "blackmarble_tile_wall_2x2|blackmarble_2x2x2|dvergrtown_wall_large|stone_wall_4x2",
            Floors = "blackmarble_tile_floor_2x2|blackmarble_floor|blackmarble_floor_large|stone_floor_2x2",
            Pillars = "blackmarble_column_1|blackmarble_column_2|stone_pillar", TallPillar = "blackmarble_column_3|blackmarble_column_2|stone_pillar_high",
            WallHeight = 3.2f,
            Monsters = "Seeker:3:2, SeekerBrute:0.7, Tick:1.5:3",
            Raised = "Seeker:2, Tick:1", Pile = "SeekerEgg|SeekerEgg_alwayshatch|SeekerAspic", PileBurst = true,
            BurstFx = "vfx_seekeregg_destroyed|vfx_egg_destroyed|vfx_RockHit",
            BurstSound = "sfx_seekeregg_destroyed|sfx_tick_hurt|sfx_seeker_hurt",
            RiseDepth = 0.6f,
            RiseSound = "sfx_seeker_alerted|sfx_tick_alerted",
            RiseFx = "vfx_seekerbrute_groundslam|vfx_RockHit",
            Chest = "TreasureChest_dvergrtown|TreasureChest_dvergr_loose_stone", Low = "dvergrprops_crate|dvergrcrate|dvergrprops_barrel",
            LowUpright = true, High = "dvergrprops_wood_beam|dvergrtown_wood_beam|stone_pillar",
            Decor = new[] { "dvergrprops_barrel", "dvergrprops_crate", "dvergrprops_pickaxe", "dvergrprops_hooknchain",
                "Pickable_DvergrMineTreasure", "Pickable_RoyalJelly", "blackmarble_pile", "dvergrprops_stool", "dvergrprops_crate_long" },
            GateTorch = "dvergrprops_lantern_standing|piece_groundtorch_wood", GateLight = new Color(1f, 0.82f, 0.55f),
            Ambient = new Color(0.08f, 0.07f, 0.1f), Fog = new Color(0.02f, 0.012f, 0.03f),
            Idle = "sfx_seeker_idle|sfx_tick_idle", IdleRare = "sfx_seeker_brute_idle|sfx_seeker_brute_mandible",
            SconceGap = 12f, Crystals = true,
            Sconce = "dvergrprops_lantern_standing|Pickable_DvergrLantern|dvergrprops_lantern", SconceColor = new Color(1f, 0.82f, 0.55f), SconceSize = new Vector3(0.8f, 1.9f, 0.8f),
            Droppers = "Tick:1", DropChance = 0.25f, DropSound = "sfx_gjall_tick_drop|sfx_tick_alerted",
            DropLandSound = "sfx_tick_attack_land|sfx_seeker_land" };
        // Three lines of text, kept in order in a string array.
        s_firstDream = new[] {
            "You dream of a road that runs on without end, and you upon it.",
            "The trees rush past like water. Something follows, close behind.",
            "A voice that is not your own whispers: run, and do not stop." };
        // Rooms combines two Room.Theme values with a bitwise OR, which only makes sense if that
        // enum is used as flags. Of the six themes, only this one sets GateBars and LavaChance,
        // which is 0.6 here.
        s_charredFortress = new SurfGame.CryptTheme { Name = "charred fortress", Biome = "Ashlands", Rooms = Room.Theme.AshlandRuins | Room.Theme.FortressRuins,
            Walls = "Piece_grausten_wall_4x2|Piece_grausten_wall_2x2|Grausten_Wall_4x2|stone_wall_4x2",
            Floors = "Piece_grausten_floor_2x2|Piece_grausten_floor_4x4|Grausten_Floor_2x2|stone_floor_2x2",
            Pillars = "Piece_grausten_pillarbeam_small|Piece_grausten_pillarbase_small|stone_pillar",
            TallPillar = "Piece_grausten_pillarbeam_medium|Piece_grausten_pillarbase_tapered|stone_pillar_high",
            WallHeight = 3f,
            Monsters = "Charred_Melee:3:2, Charred_Archer:1.6, Charred_Mage:0.6, Charred_Twitcher:1:2",
            Raised = "Charred_Melee:2, Charred_Twitcher:1", Pile = "charredspawner|CharredStone_Spawner|grausten_pile",
            RiseSound = "sfx_charred_mage_spawn_ground|sfx_charred_alert",
            RiseFx = "vfx_RockHit",
            Chest = "TreasureChest_charredfortress|TreasureChest_ashland_stone", Low = "grausten_pile|Grausten_box_low|Pickable_Ashstone",
            LowUpright = true, High = "Fortress_Spikey_Beam|Piece_grausten_pillarbeam_small|stone_pillar",
            Decor = new[] { "Pickable_Charredskull", "ashland_pot1_red", "ashland_pot2_green", "ashland_pot3_red",
                "grausten_pile", "Pickable_Ashstone", "Charred_Skull" },
            GateTorch = "lavalantern|piece_groundtorch_wood", GateLight = new Color(1f, 0.45f, 0.15f),
            Ambient = new Color(0.12f, 0.07f, 0.06f), Fog = new Color(0.04f, 0.015f, 0.01f),
            Idle = "sfx_charred_idle", IdleRare = "sfx_charred_twitcher_idle|sfx_charred_spawner_loop",
            SconceGap = 12f, Crystals = true,
            Sconce = "lavalantern|piece_groundtorch_wood", SconceColor = new Color(1f, 0.5f, 0.2f), SconceSize = new Vector3(0.7f, 1.4f, 0.7f),
            IronGates = true, GateBars = "flametal_gate|flametalgate|iron_grate|iron_wall_2x2", LavaChance = 0.6f };
        s_fx = new();
        // s_sky, s_fog and s_hills each have exactly eight entries. The same index 0 to 7
        // therefore picks a matching sky colour, fog density and hill height, and index 8 or above
        // throws on any of them.
        s_sky = new[] {
            new Color(0.56f, 0.76f, 0.95f), new Color(0.42f, 0.56f, 0.66f), new Color(0.46f, 0.5f, 0.42f),
            new Color(0.78f, 0.86f, 0.96f), new Color(0.82f, 0.8f, 0.64f), new Color(0.56f, 0.52f, 0.62f),
            new Color(0.48f, 0.22f, 0.16f), new Color(0.72f, 0.82f, 0.92f) };
        // These are fog densities, small numbers between 0.009 and 0.04. The sixth entry, 0.04, is
        // about four times the fifth, 0.009.
        s_fog = new[] { 0.011f, 0.017f, 0.026f, 0.013f, 0.009f, 0.04f, 0.02f, 0.022f };
        // Hill heights are paired with s_sky and s_fog by index. For example, index 3 gives 16,
        // the largest, while index 4 gives 2.5, the smallest.
        s_hills = new[] { 3.5f, 7f, 4.5f, 16f, 2.5f, 10f, 6f, 12f };
        // s_hazeAt and s_hazeAlpha are four-entry arrays paired by index, and both rise. For
        // example, at 0.86 the alpha is 0.45, and at 0.97 it is 0.9.
        s_hazeAt = new[] { 0.55f, 0.72f, 0.86f, 0.97f };
        s_hazeAlpha = new[] { 0.22f, 0.30f, 0.45f, 0.9f };
        LavaColor = new Color(1f, 0.38f, 0.06f);
        // Starts fully opaque.
        s_guiAlpha = 1f;
        // A blue channel of 1.08 is allowed because Unity's Color does not clamp its components.
        // Any colour scaled by this one gets slightly more blue and slightly less red and green.
        SilverSheen = new Color(0.86f, 0.92f, 1.08f);
        // Bounds takes a full size, so this box is centred on the origin at SeaY and reaches 984.2
        // each way in x and z. 40 is its full height.
        OceanBounds = new Bounds(new Vector3(0f, SeaY, 0f), new Vector3(1968.4f, 40f, 1968.4f));
        // Red and parry markers differ in alpha, 0.6 against 0.75, as well as in hue.
        s_markerRed = new Color(1f, 0.25f, 0.05f, 0.6f);
        s_markerParry = new Color(1f, 0.95f, 0.3f, 0.75f);
        // Env holds two names split by a pipe, like the theme strings. Storm and StormSound are
        // set only on this BossDef.
        s_seaStorm = new BossDef { Name = "Storm", Env = "ThunderStorm|Rain", Storm = true, StormSound = "sfx_thunder", Tint = new Color(0.55f, 0.7f, 0.95f) };
        // Twelve abilities with unique Ids and prices that never go down along the array, from 30
        // to 300. Each Trader value is one of BogWitch, Haldor or Hildir, the same three Prefab
        // names used in s_traders.
        s_abilities = new[] {
            new Ability { Id = "honey", Name = "Honey snack", Icon = "Honey", Text = "+1 life right away", Price = 30, Trader = "BogWitch" },
            new Ability { Id = "raspberry", Name = "Raspberry bush luck", Icon = "Raspberry", Text = "Coins picked up in quick succession give +1 extra each", Price = 35, Trader = "Haldor" },
            new Ability { Id = "deer", Name = "Deer hide boots", Icon = "DeerHide", Text = "Lane changes are 20% quicker", Price = 40, Trader = "Haldor" },
            new Ability { Id = "boar", Name = "Boar sniff", Icon = "TrophyBoar", Text = "Summoning items turn up more often", Price = 40, Trader = "Hildir" },
            new Ability { Id = "meadstam", Name = "Mead of stamina", Icon = "MeadStaminaMinor", Text = "Rolling and blocking cost half the stamina", Price = 70, Trader = "BogWitch" },
            new Ability { Id = "troll", Name = "Troll leather", Icon = "TrollHide", Text = "One free hit: the first knock does no harm", Price = 75, Trader = "Haldor" },
            new Ability { Id = "feather", Name = "Feather fall", Icon = "Feathers", Text = "Jumps float a little longer", Price = 80, Trader = "Hildir" },
            new Ability { Id = "magnet", Name = "Coin magnet", Icon = "Coins", Text = "Coins in the next lane fly to you", Price = 90, Trader = "Haldor" },
            new Ability { Id = "meadheal", Name = "Mead of healing", Icon = "MeadHealthMinor", Text = "Each blow you land on a boss gives back 1 life", Price = 120, Trader = "BogWitch" },
            new Ability { Id = "serpent", Name = "Serpent scale shield", Icon = "SerpentScale", Text = "Parry window is twice as long", Price = 140, Trader = "Hildir" },
            new Ability { Id = "golden", Name = "Golden hat", Icon = "HelmetYule", Text = "Every coin counts double", Price = 260, Trader = "Haldor" },
            new Ability { Id = "valkyrie", Name = "Valkyrie's wings", Icon = "TrophyGoblinKing", Text = "On your last life, a fatal blow lifts you back to the middle lane once", Price = 300, Trader = "Hildir" }
        };
        s_left = new();
        // The dictionary is keyed by exact biome strings, so a lookup with "Black Forest" must
        // match the spacing and case used in the themes. Each value is an array of tuples: a
        // pipe-separated name list and a single creature name. The creature name is empty for some
        // entries, such as StoneCircle, DrakeNest01 and Runestone_Ashlands.
        s_sights = new() {
            ["Meadows"] = new[] {
                ("WoodHouse1|WoodHouse2|WoodHouse3|WoodHouse4|WoodHouse5|WoodHouse6|WoodHouse7|WoodHouse8|WoodHouse9|WoodHouse10|WoodHouse11|WoodHouse12|WoodHouse13", "Greyling"),
                ("StoneTowerRuins04|StoneTowerRuins05", "Greyling"),
                ("StoneCircle|Dolmen01|Dolmen02|Dolmen03|ShipSetting01", ""),
                ("WoodFarm1|Runestone_Meadows|Runestone_Boars", "Boar")
            },
            ["Black Forest"] = new[] {
                ("StoneTowerRuins03|StoneTowerRuins07|StoneTowerRuins08|StoneTowerRuins09|StoneTowerRuins10", "Skeleton"),
                ("StoneHouse3|StoneHouse4|Ruin1|Ruin2", "Greydwarf"),
                ("Greydwarf_camp1", "Greydwarf"),
                ("Runestone_Greydwarfs|Runestone_BlackForest|Crypt2|Crypt3|Crypt4", "Skeleton")
            },
            ["Swamp"] = new[] {
                ("SwampHut1|SwampHut2|SwampHut3|SwampHut4|SwampHut5", "Draugr"),
                ("SwampRuin1|SwampRuin2|SwampWell1", "Draugr"),
                ("StoneTowerRuins07_sunk|StoneTowerRuins08_sunk|StoneTowerRuins09_sunk|StoneTowerRuins10_sunk|Runestone_Swamps|Runestone_Draugr", "Blob")
            },
            ["Mountains"] = new[] {
                ("MountainGrave01|MountainWell1", "Draugr"),
                ("DrakeNest01", ""),
                ("StoneTower1|StoneTower3|Waymarker01|Waymarker02|Runestone_Mountains", "Wolf")
            },
            ["Plains"] = new[] {
                ("StoneHenge1|StoneHenge2|StoneHenge3|StoneHenge4|StoneHenge5|StoneHenge6", ""),
                ("GoblinCamp2", "Goblin"),
                ("TarPit1|TarPit2|TarPit3", "BlobTar"),
                ("Ruin3|Runestone_Plains", "Goblin")
            },
            ["Mistlands"] = new[] {
                ("Mistlands_Giant1|Mistlands_Giant2", "Seeker"),
                ("Mistlands_GuardTower1_new|Mistlands_GuardTower2_new|Mistlands_GuardTower3_new|Mistlands_GuardTower1_ruined_new|Mistlands_GuardTower3_ruined_new", "Seeker"),
                ("Mistlands_Swords1|Mistlands_Swords2|Mistlands_Swords3|Mistlands_Statue1|Mistlands_Statue2|Mistlands_StatueGroup1", ""),
                ("Mistlands_Excavation1|Mistlands_Excavation2|Mistlands_Excavation3|Mistlands_RoadPost1|Runestone_Mistlands", "Tick")
            },
            ["Ashlands"] = new[] {
                ("CharredRuins1|CharredRuins2|CharredRuins3|CharredRuins4|CharredRuins9|CharredRuins12|CharredRuins13", "Charred_Melee"),
                ("CharredTowerRuins1|CharredTowerRuins2|CharredTowerRuins3", "Charred_Archer"),
                ("MorgenHole1|MorgenHole2|MorgenHole3", "Morgen"),
                ("Runestone_Ashlands", "")
            }
        };
        // Four traders. The two Meadows entries differ only in their star fields: Hildir sets
        // MinStars = 1 and Haldor sets MaxStars = 0. Every other entry leaves both fields at
        // TraderDef's defaults. Haldor's Meadows and Black Forest entries share the same camp,
        // sounds and lamp colour.
        s_traders = new[] {
            new TraderDef { Biome = "Meadows", Prefab = "Hildir", Camp = "Hildir_camp", MinStars = 1,
                Greet = "sfx_hildir_hello", Trade = "sfx_hildir_trade|sfx_hildir_talk", Bye = "sfx_hildir_bye",
                Lamp = new Color(1f, 0.72f, 0.5f) },
            new TraderDef { Biome = "Meadows", Prefab = "Haldor", Camp = "Vendor_BlackForest", MaxStars = 0,
                Greet = "sfx_haldor_greet", Trade = "sfx_haldor_yea|sfx_haldor_laugh",
                Bye = "sfx_haldor_laugh", Lamp = new Color(1f, 0.7f, 0.35f) },
            new TraderDef { Biome = "Black Forest", Prefab = "Haldor", Camp = "Vendor_BlackForest",
                Greet = "sfx_haldor_greet", Trade = "sfx_haldor_yea|sfx_haldor_laugh",
                Bye = "sfx_haldor_laugh", Lamp = new Color(1f, 0.7f, 0.35f) },
            new TraderDef { Biome = "Swamp", Prefab = "BogWitch", Camp = "BogWitch_Camp",
                Greet = "sfx_bogwitch_greet", Trade = "sfx_bogwitch_trade", Bye = "sfx_bogwitch_random",
                Lamp = new Color(0.65f, 1f, 0.55f) }
        };
        // Troll cave is the only theme that sets no Rooms value, so it keeps the field's default.
        // It is also the only one that sets MinLength and MaxLength, here 120 and 200, and the
        // only one with Lurker, FallChance, FallText, CrackFx and ShatterFx. Its Icicle list
        // reuses the same rock names as its Walls.
        s_trollCave = new SurfGame.CryptTheme { Name = "troll cave", Biome = "Black Forest", Rocky = true,
            Walls = "rock4_forest|Rock_3|rock1_mountain", Floors = "rock4_forest|Rock_3|rock1_mountain",
            Pillars = "", TallPillar = "", WallHeight = 2.8f, MinLength = 120f, MaxLength = 200f,
            Monsters = "Greydwarf:2:3, Greydwarf_Elite:0.7, Greydwarf_Shaman:0.5", Raised = "", Pile = "",
            Lurker = "Troll", Chest = "TreasureChest_trollcave|TreasureChest_forestcrypt",
            Low = "rock4_forest|Rock_3|rock1_mountain", LowUpright = true, High = "FirTree_log_half|PineTree_log_half|stone_pillar",
            Decor = new[] { "Pickable_Mushroom_yellow", "Pickable_Mushroom", "Pickable_Stone", "crypt_skeleton_laying", "skull_pile", "Pickable_Mushroom_yellow" },
            GateTorch = "Pickable_Mushroom_blue|Pickable_Mushroom_yellow", GateLight = new Color(0.45f, 0.65f, 1f),
            Ambient = new Color(0.07f, 0.08f, 0.06f), Fog = new Color(0.012f, 0.016f, 0.01f),
            Idle = "sfx_troll_idle|sfx_greydwarf_idle", IdleRare = "sfx_greydwarf_idle|sfx_troll_idle",
            SconceGap = 11f, Crystals = true, Sconce = "Pickable_Mushroom_blue|Pickable_Mushroom_yellow",
            SconceColor = new Color(0.45f, 0.65f, 1f), SconceSize = new Vector3(0.6f, 0.5f, 0.6f),
            SconceIntensity = 0.95f,
            Icicles = true, FallChance = 0.55f,
            Icicle = "rock4_forest|Rock_3|rock1_mountain", FallText = "A rock came down from the roof of a troll cave! (Get out from under it, or jump it.)",
            CrackSound = "sfx_rock_wall_crumble|sfx_rocks", ShatterSound = "sfx_rock_destroyed|sfx_rock_hit",
            CrackFx = "vfx_RockHit", ShatterFx = "vfx_RockDestroyed|vfx_RockHit" };
    }

    // The transform in a spawned copy that sits where the given component sits in its prefab.
    private static Transform InCopy(Component c, ref SurfGame.PrefabCopy copy) {
        // Unity's overloaded == also treats destroyed objects as null, so a destroyed component or
        // prefab returns null here rather than throwing.
        if (c == null || copy.prefab == null) {
            return null;
        }
        // PathFrom gives the component's position below the prefab root as a string, which
        // Transform.Find can follow in the copy, since the copy has the same hierarchy.
        string path = PathFrom(copy.prefab.transform, c.transform);
        // An empty path means the component sits on the prefab root itself, so the copy's root is
        // the match.
        if (path.Length != 0) {
            // Transform.Find returns null when no child lies at that path.
            return copy.go.transform.Find(path);
        }
        return copy.go.transform;
    }

    internal static Sprite SpriteOf(GameObject go) {
        // Passing true also searches inactive children. GetComponentInChildren checks go itself
        // first and then its children depth first, so the first Image found wins.
        Image image = go != null ? go.GetComponentInChildren<Image>(true) : null;
        if (image == null) {
            return null;
        }
        // The result can still be null if the Image has no sprite assigned.
        return image.sprite;
    }

    /// <summary>
    /// Pairs an Animator with a float callback and two clips. Trigger starts empty and Guess starts
    /// at -1 rather than 0.
    /// </summary>
    private sealed class AnimWatch {
        public Animator Anim;
        public float Since;
        public System.Action<float> OnKnown;
        public AnimationClip Before;
        public AnimationClip Clip;
        public string Trigger = "";
        public float Guess = -1f;
    }
    private sealed class Bolt {
        public GameObject Go;
        public LineRenderer Core, Glow;
        public Light Light;
        public Vector3 Top, Bottom;
        /// <summary>
        /// The list itself is fixed because it is readonly, but its LineRenderers can still be
        /// added and removed.
        /// </summary>
        public readonly List<LineRenderer> Forks = new();
        public float Age, Life, Width, Jag;
        public float LightPower;
        public float Rejag;
    }
    /// <summary>
    /// Redraws a flickering line between From and To on a random timer, and keeps Glow and Light in
    /// step with Core.
    /// </summary>
    private sealed class Crackle : MonoBehaviour {
        public LineRenderer Glow, Core;
        public Light Light;
        public Vector3 From, To;
        /// <summary>
        /// Starts at 0, so the first Update already drops it below zero and draws at once.
        /// </summary>
        private float m_next;
        private void Update() {
            // Both renderers must be set (and not destroyed) before anything is drawn; until then
            // Update does nothing.
            if (Core == null || Glow == null) {
                return;
            }
            m_next -= Time.deltaTime;
            if (m_next > 0f) {
                return;
            }
            // A new wait between 0.05 and 0.09 seconds gives roughly 11 to 20 redraws a second
            // whatever the frame rate, since the countdown uses Time.deltaTime.
            m_next = Random.Range(0.05f, 0.09f);
            // Only Core gets a freshly jagged shape; Glow is copied from it next, so both lines
            // always share the same points.
            JaggedLine(Core, From, To, 9, 0.22f);
            // The point count must be set before SetPosition, because SetPosition only writes
            // indices below positionCount.
            Glow.positionCount = Core.positionCount;
            for (int i = 0; i < Core.positionCount; i++) {
                Glow.SetPosition(i, Core.GetPosition(i));
            }
            if (Light != null) {
                // The flicker brightness is picked again on each redraw, between 1.4 and 2.8.
                Light.intensity = Random.Range(1.4f, 2.8f);
            }
        }
    }
    private sealed class Segment {
        public float Start;
        /// <summary>
        /// float.MaxValue leaves a segment open-ended until a real end is set, so any distance past
        /// Start falls inside it.
        /// </summary>
        public float End = float.MaxValue;
        public int Biome;
        public int Stars;
        public bool Boss;
        public bool Repeat;
        public bool Beaten;
        public int PrevBiome;
        public float PrevLevel;
        public bool PrevBoss;
        public bool Rush;
        public int RushIndex;
        public bool Sea;
        public bool Shore;
        public bool PrevSea;
        public bool CryptChecked;
        public bool TraderChecked;
        /// <summary>
        /// Each star counts as 1.5 biome steps. For example, Biome 2 with 2 stars gives 2 + 3 = 5,
        /// which is above Biome 4 with 0 stars at 4.
        /// </summary>
        public float Level => Biome + 1.5f * Stars;
    }
    private sealed class Arrow {
        public GameObject Go;
        public Vector3 Pos, Vel;
        public float Gravity;
        public float Life;
        public bool Stuck;
        public EffectList HitFx;
    }
    private sealed class Icicle {
        public Thing T;
        public GameObject Ice;
        public bool Dropped;
        public float Fall;
    }
    private sealed class ChaseStrike {
        public float Warn, Active;
        public CreatureAttack Attack;
        public bool Landed, Hurt;
        /// <summary>
        /// Starts as an empty array, not null, so code can read Lanes.Length before any lanes are
        /// assigned.
        /// </summary>
        public int[] Lanes = new int[0];
        /// <summary>
        /// The readonly lists keep a fixed reference; only their contents change.
        /// </summary>
        public readonly List<GameObject> Markers = new();
        public float Trail;
        public GameObject Ball;
        public Vector3 From;
        public float Flight;
        /// <summary>
        /// Defaults to "strike" and CrashText to an empty string, so neither string field is null
        /// on a new instance.
        /// </summary>
        public string Look = "strike";
        public readonly List<GameObject> Hazards = new();
        public float Age;
        /// <summary>
        /// Starts at -1 rather than 0.
        /// </summary>
        public float AnimAt = -1f;
        public string CrashText = "";
    }
    private sealed class Vine {
        public GameObject Go;
        public float Z, Age, Life, Depth;
    }
    private sealed class CheckStone {
        public float Z;
        public int Items;
        /// <summary>
        /// Holds a reference to the Segment the stone belongs to, so stone and segment share that
        /// object rather than a copy.
        /// </summary>
        public Segment Seg;
        public GameObject Go;
        public Light Glow;
        public bool Lit;
        public float LitT;
    }
    private sealed class CryptLeg {
        public float A, B;
        public int Index;
        public GameObject Root;
        public bool Built;
        public bool Flooded;
        /// <summary>
        /// The Meshes list is created per leg and never swapped out, being readonly; what owns or
        /// frees these meshes is decided outside this class.
        /// </summary>
        public readonly List<Mesh> Meshes = new();
    }
    private sealed class CryptPile {
        public float Z;
        /// <summary>
        /// Side is an int.
        /// </summary>
        public int Side;
        public bool Woken;
        public GameObject Go;
    }
}
