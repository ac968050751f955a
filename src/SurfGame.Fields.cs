/*
 * Holds the per-instance state of the SurfGame component as fields that the class's methods share:
 * lists, dictionaries and sets, timers, counters, cached arrays and text strings. Every List,
 * Dictionary and HashSet is built by a field initializer and marked readonly. Each one therefore
 * exists before any method runs, and it can be cleared or refilled but never replaced.
 * Reassignable arrays start empty instead of null. Many float and int fields start at sentinel
 * values such as -1, -99, -999, NaN or float.MaxValue instead of zero.
 */
using System;
using System.Collections.Generic;
using BepInEx;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.SceneManagement;
using TMPro;

namespace SnakewaySurfer
{
    internal sealed partial class SurfGame : MonoBehaviour
    {
        private readonly List<BiomeRuntime> m_biomes = new List<BiomeRuntime>();
        /// <summary>
        /// Starts at 6 and is not readonly, so it can be changed while the component runs.
        /// </summary>
        private int m_lapBiomes = 6;
        /// <summary>
        /// Keys are GameObject references. An entry stays in the dictionary until it is removed
        /// explicitly, even if its key object has been destroyed.
        /// </summary>
        private readonly Dictionary<GameObject, GameObject> m_pictureOf = new Dictionary<GameObject, GameObject>();
        private readonly List<Thing> m_things = new List<Thing>();

        /// <summary>
        /// With m_laneAt sized to three and m_maxLane starting at 2, lane indices run from 0 to 2,
        /// and the starting value 1 is the middle slot.
        /// </summary>
        private int m_lane = 1;
        /// <summary>
        /// Fixed length of three. The field is readonly, so only the contents can change. An index
        /// outside 0 to 2 throws IndexOutOfRangeException.
        /// </summary>
        private readonly float[] m_laneAt = new float[3];
        private int m_shownBiome = -1;
        private readonly Dictionary<string, GameObject> m_itemTemplates = new Dictionary<string, GameObject>();
        private float m_bossDeathSide = 1f;
        private int m_lives = 3;
        /// <summary>
        /// Starts as an empty array, not null, so loops over it do nothing until a real array is
        /// assigned.
        /// </summary>
        private Renderer[] m_avatarRenderers = new Renderer[0];
        private int m_bossSide = -1;
        private float m_bossSink = -1f;
        /// <summary>
        /// Starts far below zero (-999), so any ordinary z value compares greater than it.
        /// </summary>
        private float m_lastLandmarkZ = -999f;
        private int m_furthestBoss = -1;
        private readonly Dictionary<string, bool> m_bossFound = new Dictionary<string, bool>();
        /// <summary>
        /// The banner, crash, reward, hint, loot and raven strings all start empty rather than
        /// null, so string calls on them cannot throw a NullReferenceException.
        /// </summary>
        private string m_banner = "";

        private string m_crashText = "";
        private string m_rewardText = "";
        /// <summary>
        /// Keyed by Color through Dictionary's Equals and GetHashCode, so a lookup matches only a
        /// color whose four components are exactly equal. A color that differs in the last float
        /// gets its own entry.
        /// </summary>
        private readonly Dictionary<UnityEngine.Color, Material> m_tints = new Dictionary<UnityEngine.Color, Material>();
        private readonly Dictionary<Animator, float> m_pausedAnimators = new Dictionary<Animator, float>();
        private readonly HashSet<GameObject> m_loggedTriggers = new HashSet<GameObject>();
        private float m_gasSfxAt = -99f;
        /// <summary>
        /// A separate cache from m_tints with the same key type, so one color can map to a
        /// different Material in each.
        /// </summary>
        private readonly Dictionary<UnityEngine.Color, Material> m_solidTints = new Dictionary<UnityEngine.Color, Material>();
        private float m_fogNow = 0.011f;
        private Color m_fogColorNow = Color.gray;
        private Color m_ambientNow = Color.gray;
        /// <summary>
        /// Taken from the first element of s_sky when the instance is created, so that sequence
        /// must have at least one element or construction throws.
        /// </summary>
        private Color m_skyBase = s_sky[0];
        private float m_sunBase = 1f;

        private readonly List<AnimWatch> m_animWatches = new List<AnimWatch>();
        private float m_backdropDist = 70f;
        private readonly Dictionary<string, GameObject> m_locationPictures = new Dictionary<string, GameObject>();
        private readonly List<ZoneSystem.ZoneLocation> m_heldLocations = new List<ZoneSystem.ZoneLocation>();
        private readonly Dictionary<string, GameObject> m_locationAssets = new Dictionary<string, GameObject>();
        /// <summary>
        /// The three value-tuple parts have no names and are read as Item1, Item2 and Item3, so
        /// their order must be kept the same everywhere they are written or read.
        /// </summary>
        private readonly Dictionary<string, (EffectList, EffectList, float)> m_summonFx = new Dictionary<string, (EffectList, EffectList, float)>();
        private readonly List<Bolt> m_bolts = new List<Bolt>();
        private readonly List<Segment> m_segments = new List<Segment>();
        /// <summary>
        /// An unnamed five-part tuple. Two Vector3 and two float slots look alike, so swapping them
        /// compiles without error.
        /// </summary>
        private readonly List<(GameObject, Vector3, Vector3, float, float)> m_meteors = new List<(GameObject, Vector3, Vector3, float, float)>();
        private float m_aimDone = -1f;
        private string m_drawState = "bow_aim";
        private float m_drawTime = 0.9f;
        private SkinnedMeshRenderer[] m_bossBody = new SkinnedMeshRenderer[0];
        private readonly List<Arrow> m_arrows = new List<Arrow>();
        /// <summary>
        /// m_dividers and m_mazeWalls share the tuple shape (float, float, int) but are kept in
        /// separate lists.
        /// </summary>
        private readonly List<(float, float, int)> m_dividers = new List<(float, float, int)>();
        private readonly List<(float, float, int)> m_mazeWalls = new List<(float, float, int)>();
        private int m_subLane = -1;
        private readonly List<(Thing, float)> m_burning = new List<(Thing, float)>();
        private readonly List<(Thing, float, GameObject)> m_mazeVines = new List<(Thing, float, GameObject)>();
        private float m_mazeVineTimer = 1.5f;
        private float m_harpoonT = -1f;
        private string m_campLoot = "";
        private string m_campLootSea = "";
        private readonly List<(float, Action)> m_campSteps = new List<(float, Action)>();
        private readonly List<GameObject> m_campProps = new List<GameObject>();
        private float m_campLeaveT = -1f;
        private float m_campCrackle = -1f;
        private readonly List<Icicle> m_icicles = new List<Icicle>();
        private float m_bossScale = 1f;
        private int m_maxLane = 2;
        private readonly List<ChaseStrike> m_chaseStrikes = new List<ChaseStrike>();
        private readonly List<Vine> m_vines = new List<Vine>();
        private readonly List<GameObject> m_extraLaneObjects = new List<GameObject>();
        private float m_summon = -1f;
        private float m_summonDelay = 3f;
        private readonly List<GameObject> m_summonItems = new List<GameObject>();
        private string m_hint = "";
        private readonly List<CheckStone> m_checkStones = new List<CheckStone>();
        private readonly HashSet<Segment> m_halfPlanned = new HashSet<Segment>();
        private float m_cryptPressTime = -10f;
        private readonly HashSet<Transform> m_cryptPinned = new HashSet<Transform>();
        private readonly List<Transform> m_cryptMove = new List<Transform>();
        private Quaternion m_avatarDrawnRot = Quaternion.identity;
        private float m_cryptBonk = -1f;
        /// <summary>
        /// Starts as NaN. NaN compares false with every value, including itself, so a test for "not
        /// set yet" needs float.IsNaN rather than ==. The same holds for m_cryptExitZ, m_beachNear
        /// and m_beachFar.
        /// </summary>
        private float m_sconceYaw = float.NaN;
        private readonly List<(Thing, float)> m_rising = new List<(Thing, float)>();
        private readonly Dictionary<string, List<GameObject>> m_cryptHigh = new Dictionary<string, List<GameObject>>();
        private string m_lootText = "";
        private readonly List<CryptJunction> m_junctions = new List<CryptJunction>();
        private readonly List<DigWall> m_digs = new List<DigWall>();
        private float m_cryptExitZ = float.NaN;
        private readonly Dictionary<Room.Theme, bool> m_roomsLoaded = new Dictionary<Room.Theme, bool>();
        private readonly List<DungeonDB.RoomData> m_heldRooms = new List<DungeonDB.RoomData>();
        private readonly Dictionary<string, GameObject> m_kit = new Dictionary<string, GameObject>();
        private readonly Dictionary<GameObject, float> m_longYaw = new Dictionary<GameObject, float>();
        private readonly Dictionary<string, List<SpawnEntry>> m_cryptSwimmers = new Dictionary<string, List<SpawnEntry>>();
        private readonly Dictionary<string, List<SpawnEntry>> m_cryptRaised = new Dictionary<string, List<SpawnEntry>>();
        private readonly Dictionary<string, BiomeRuntime> m_cryptBiomes = new Dictionary<string, BiomeRuntime>();
        private float m_loadTime = -1f;
        private float m_dreamSkip = -1f;
        private float m_duelLand = -1f;
        private int m_comboStep = -1;
        private float m_comboBlowIn = -1f;
        private readonly List<GameObject> m_weatherObjects = new List<GameObject>();
        private float m_thunderTimer = 3f;
        private float m_thunderDelay = -1f;
        private string m_thunderSound = "";
        private readonly Dictionary<string, string> m_locationEnv = new Dictionary<string, string>();
        /// <summary>
        /// Thirty-two entries, zero until written. Unlike the readonly collections, the array
        /// itself can be replaced.
        /// </summary>
        private float[] m_mainCullDistances = new float[32];
        private Quaternion m_camFinalRot = Quaternion.identity;
        private readonly HashSet<int> m_runBiomes = new HashSet<int>();
        private readonly HashSet<int> m_avatarParams = new HashSet<int>();
        private float m_runAnimSpeed = 7f;
        private readonly List<(Transform, Vector2, float)> m_gustBlobs = new List<(Transform, Vector2, float)>();
        private readonly List<(Transform, Vector2, float, float)> m_gustSpikes = new List<(Transform, Vector2, float, float)>();
        private readonly List<Transform> m_gustDots = new List<Transform>();
        private int m_gustCorner = -1;
        private float m_gustGone = -1f;
        private float m_stamina = 100f;
        private float m_blockPressed = -99f;
        private float m_staminaShort = -99f;
        private Color m_flashColor = Color.red;
        private readonly Dictionary<string, Sprite> m_icons = new Dictionary<string, Sprite>();
        /// <summary>
        /// Starts at the HullMax constant rather than at zero.
        /// </summary>
        private float m_hull = HullMax;
        private readonly List<Island> m_islands = new List<Island>();
        private float m_wreck = -1f;
        private readonly List<(GameObject, Vector2, float, float)> m_wreckCrates = new List<(GameObject, Vector2, float, float)>();
        /// <summary>
        /// Value tuples compare by their components, so (2, 3) added twice is stored once and
        /// Contains finds any equal pair.
        /// </summary>
        private readonly HashSet<(int, int)> m_unlocked = new HashSet<(int, int)>();
        private int m_menuSeaCol = -1;
        private float m_menuClose = -1f;
        /// <summary>
        /// Starts at (-1, -1), a pair that no zero-or-higher index pair can equal.
        /// </summary>
        private (int, int) m_menuPicked = (-1, -1);
        /// <summary>
        /// Keyed by the same (int, int) pairs as m_unlocked. A pair missing from this dictionary
        /// has no stored float, and the indexer throws KeyNotFoundException for it, so TryGetValue
        /// is needed.
        /// </summary>
        private readonly Dictionary<(int, int), float> m_menuHover = new Dictionary<(int, int), float>();
        private readonly List<MineDrop> m_drops = new List<MineDrop>();
        private readonly List<(Thing, float)> m_dropping = new List<(Thing, float)>();
        private readonly Dictionary<string, List<SpawnEntry>> m_cryptDroppers = new Dictionary<string, List<SpawnEntry>>();
        private readonly List<IceShard> m_shards = new List<IceShard>();
        private readonly List<IceCrystal> m_crystals = new List<IceCrystal>();
        private Vector3[] m_oceanVerts = new Vector3[0];
        private readonly List<Roller> m_rollers = new List<Roller>();
        private readonly List<Foam> m_foam = new List<Foam>();
        private float m_beachNear = float.NaN;
        private float m_beachFar = float.NaN;
        /// <summary>
        /// The four foam lists keep vertices, UVs, colors and triangle indices apart. They are
        /// readonly, so they are cleared and refilled in place rather than replaced.
        /// </summary>
        private readonly List<Vector3> m_foamVerts = new List<Vector3>();
        private readonly List<Vector2> m_foamUvs = new List<Vector2>();
        private readonly List<Color> m_foamColors = new List<Color>();
        private readonly List<int> m_foamTris = new List<int>();
        private string m_ravenText = "";
        private float m_ravenLeave = -1f;
        private string m_prevBanner = "";
        private readonly List<Ripple> m_ripples = new List<Ripple>();
        private readonly List<Lob> m_lobs = new List<Lob>();
        private readonly Dictionary<string, Material> m_starMaterials = new Dictionary<string, Material>();
        private Sail m_sail = Sail.Half;
        private float m_sailPos = 0.5f;
        private float m_windStrength = 0.7f;
        private float m_windStrengthTarget = 0.7f;
        private float m_windTimer = 18f;
        /// <summary>
        /// Starts at float.MaxValue, so every finite z compares below it until a real value is
        /// stored.
        /// </summary>
        private float m_landfallZ = float.MaxValue;
        private float m_deckRun = 1f;
        private float m_shipLength = 16f;
        private float m_shipBeam = 2.2f;
        private string m_attachAnim = "";
        private readonly List<SeaFoe> m_seaFoes = new List<SeaFoe>();
        private readonly List<SeaShot> m_seaShots = new List<SeaShot>();
        private readonly List<BallistaBolt> m_ballistaBolts = new List<BallistaBolt>();
        private readonly List<SeaStrike> m_seaStrikes = new List<SeaStrike>();
        private float m_strikeTimer = 3f;
        private float m_rollerTimer = 4f;
        private Quaternion m_boltTurn = Quaternion.identity;
        private readonly Dictionary<GameObject, float> m_lengths = new Dictionary<GameObject, float>();
        private readonly HashSet<string> m_owned = new HashSet<string>();
        private readonly List<Ability> m_shopStock = new List<Ability>();
        private float m_lastCoinAt = -10f;
        private readonly Dictionary<string, Sprite> m_shopIcons = new Dictionary<string, Sprite>();
        private readonly Dictionary<string, int> m_lastSight = new Dictionary<string, int>();
        private readonly List<Bounds> m_sightAreas = new List<Bounds>();
        private TerrainSource[] m_sources = new TerrainSource[0];
        /// <summary>
        /// Keyed by long values. Two different inputs that end up as the same long share one stored
        /// height.
        /// </summary>
        private readonly Dictionary<long, float> m_centerHeights = new Dictionary<long, float>();
        private readonly List<GrassBatch> m_grass = new List<GrassBatch>();
        private float m_clutterWater = 27f;
        private float m_clutterAmount = 1f;
        private readonly List<Spear> m_flying = new List<Spear>();
        private float m_tombTime = -1f;
        private float m_totemCharge = -1f;
        private readonly List<TraderStop> m_traderStops = new List<TraderStop>();
        private readonly Dictionary<string, (EffectList, EffectList, EffectList)> m_traderFx = new Dictionary<string, (EffectList, EffectList, EffectList)>();
        private Renderer[] m_wieldedRenderers = new Renderer[0];
        private string m_wieldName = "";
        private readonly List<GameObject> m_stowed = new List<GameObject>();
        /// <summary>
        /// Starts at -1 like the other timer fields.
        /// </summary>
        private float m_rollAway = -1f;
    }
}
