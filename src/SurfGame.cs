/*
 * Holds the state and tuning of the runner minigame, plus helpers that learn attack windups from
 * animation clips, weigh the road toward a boss arena, place arena torches and raise a boss
 * landmark ahead. TriggerWatched queues a watch, and UpdateAnimWatches advances it each frame
 * until the clip's timing is learned or guessed. PrewarmTimings reads a prefab's attack triggers
 * once, through a hidden copy. ArenaWeight is the shared measure that ArenaFlatten, ArenaWalls and
 * SpawnArenaTorches build on: it looks up the segment under a z and eases over one GroundTile.
 * UpdateBackdrop picks the landmark from the current or upcoming boss segment and swaps it only
 * after the old one has sunk out of sight.
 */
using UnityEngine;
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using BepInEx.Configuration;

namespace SnakewaySurfer;

/// <summary>
/// The runner minigame: the camera drives forward along a generated road through the biomes, with obstacles to
/// dodge, coins to take and bosses waiting at the end of their stretch.
/// </summary>
internal sealed partial class SurfGame : MonoBehaviour
{
    /// <summary>
    /// A static handle to a running instance, reachable from code that holds no reference to it.
    /// </summary>
    public static SurfGame Active;

    // Attack timings already read from a prefab's clips.
    static readonly HashSet<GameObject> s_warmed = new();

    // Sky colour and fog density per biome.
    static readonly Color[] s_sky =
    {
        new(0.50f, 0.70f, 0.92f),
        new(0.42f, 0.52f, 0.66f),
        new(0.20f, 0.26f, 0.36f),
        new(0.55f, 0.74f, 0.80f),
        new(0.20f, 0.20f, 0.24f),
        new(0.40f, 0.46f, 0.58f),
        new(0.55f, 0.68f, 0.90f),
        new(0.60f, 0.72f, 0.92f),
        new(0.05f, 0.0f, 0.05f),
    };
    /// <summary>
    /// Runs in step with s_sky, one entry per biome, nine in all. The ninth is several times denser
    /// than the rest.
    /// </summary>
    static readonly float[] s_fog = { 0.028f, 0.034f, 0.040f, 0.026f, 0.022f, 0.030f, 0.032f, 0.025f, 0.248f };

    const float LaneWidth = 2.6f;
    const float TrackHalf = 4.3f;
    const float StraddleStartX = 11.3f;

    // Sideways rock of the ground each biome's stretch of road runs over.
    static readonly float[] s_hills = { 0.15f, 0.26f, 0.08f, 0.32f, 0.30f, 0.12f, 0.48f, 0.10f, 0f };
    const float WaterDepth = 0.3f;
    const float Gravity = 32f;
    /// <summary>
    /// The length of one ground tile. ArenaWeight also uses it as the distance over which a boss
    /// arena eases in and out.
    /// </summary>
    const float GroundTile = 40f;

    Player m_player;
    int m_layer;
    Transform m_stage;
    Transform m_templates;

    Camera m_camera;

    Light m_light;
    Camera m_mainCamera;          // the game's own gameplay camera, while ours is down
    Camera m_ownCamera;
    bool m_usingGameCamera;
    SurfCameraFog m_mainFog;      // what the game's fog was before the swap
    Color m_mainBackground;
    Vector3 m_camFinal;           // where the camera actually is this frame, shake included
    int m_mainMask;

    GameObject m_hudRoot;
    bool m_hudWasActive;

    GameObject m_avatar;
    Animator m_avatarAnim;
    GameObject m_coinTemplate;

    Material m_trackMaterial;
    Material m_waterMaterial;
    Texture2D m_groundTexture;
    Mesh m_cube;

    State m_state;
    float m_stateTime;
    float m_z;                    // how far along
    float m_x;                    // which lane, 0 = middle
    float m_y;                    // height above the road
    float m_vy;
    float m_slide;
    bool m_rollPending;
    bool m_rollAnim;
    float m_speed;
    float m_runTime;
    int m_coins;
    int m_highestBiome;
    float m_nextRowZ;             // where the next obstacle goes
    float m_nextSceneryZ;         // where the next standing thing goes
    float m_nextGroundZ;          // where the road runs out to next
    float m_hurtTime;             // counts up briefly after a stumble
    float m_bannerTime;
    bool m_bannerKeep;
    float m_lastHealth;
    bool m_consoleWasVisible;

    Vector3 m_camPos;
    bool m_camPlaced;

    SurfAudio m_audio;
    string[] m_dream;

    int m_lastTick;
    float m_stepTimer;

    // Real terrain textures, borrowed from the live world. Null = the flat colour fallback.
    static Dictionary<string, Texture> s_terrainTextures;
    static List<(Texture2D tex, Color tint)> s_slices;
    Material m_terrainLand;
    Material m_terrainTrack;
    Texture2D m_landMask;
    Texture2D m_trackMask;

    // The game's own shader property for hiding distant LOD groups.
    internal const string LodHide = "_LodHideDistance";

    bool m_paused;
    bool m_menuPaused;
    float m_coinPop;
    int m_coinPopAmount;
    GUIStyle m_smallGold;

    const float LandWidth = 90f;
    const float LandStep = 3f;      // one ring every three metres

    float m_lifeRegen;
    float m_foodBoost;

    float m_rollCooldown;

    bool m_envPlaced;

    float m_shake;

    GUIStyle m_big;
    GUIStyle m_mid;
    GUIStyle m_small;
    GUIStyle m_smallRich;

    GameObject m_gust;
    Transform m_gustFlip;
    Transform m_gustSoft;
    Transform m_gustSharp;
    Transform m_gustTrail;
    float m_gustBoilAt;
    int m_gustBoil;
    bool m_gustPlaced;
    static Mesh s_gustDisc;
    static Mesh s_gustSpike;
    const float GustGoneTime = 0.55f;

    Transform[] m_haze;
    Material[] m_hazeMats;
    static Mesh s_hazeMesh;
    static Texture2D s_hazeTex;
    static readonly float[] s_hazeAt = { 0.00f, 0.11f, 0.25f, 0.42f, 0.62f, 0.84f };
    static readonly float[] s_hazeAlpha = { 0.85f, 0.60f, 0.40f, 0.24f, 0.13f, 0.06f };

    float m_staminaIdle;

    bool m_sprinting;
    bool m_blocking;
    float m_sprintLook;
    float m_guardDown;
    float m_blockSlow;
    float m_blockXp;
    float m_dodgeXp;

    float m_screenFlash;
    static Texture2D s_vignette;

    float m_iconPulse;

    const int HullMax = 6;
    float m_hullGrace;      // counts down after a scrape
    float m_hullFlash;      // counts up after a scrape
    float m_repairPulse;    // counts up after a patch
    Island m_moored;
    float m_repairTick;

    Material m_harbourMaterial;
    const float IslandShore = 0.8f;
    const float MooringReach = 10f;
    bool m_hammerOut;

    Material m_lavaMaterial;

    const float LavaRowChance = 0.22f;
    static readonly Color LavaColor = new(1f, 0.45f, 0.04f);

    int m_menuCol;
    int m_menuRow;
    int m_menuCols;
    int m_menuRows;

    static Texture2D s_white;
    static float s_guiAlpha;

    // The menu unrolling behind the title — 0 closed, 1 fully open.
    float m_menuOpen;
    bool m_menuLeaving;
    Action m_menuAfter;             // the pane to build once it has closed
    const float MenuOpenTime = 1.1f;
    const float MenuCloseTime = 0.85f;

    GUIStyle m_midLine;

    const float DropHeight = 4.5f;
    const float DropTime = 0.45f;

    float m_bossFlyNow;
    bool m_bossLanded;
    int m_landBreaths;
    float m_flightClock;
    float m_wingSfx;

    const string ModerWeapon = "AtgeirSilver|AtgeirIron|AtgeirBronze";
    static readonly Color SilverSheen;

    const float SeaY = -1.6f;
    const int OceanN = 73;
    const float OceanStep = 3.4f;
    const float RimReach = 8f;
    static readonly Bounds OceanBounds;
    const float RippleTile = 9f;
    GameObject m_ocean;
    Mesh m_oceanMesh;
    Material m_oceanMaterial;
    GameObject m_foamGo;
    Mesh m_foamMesh;
    Material m_foamMaterial;
    float m_seaClock;
    float m_streakTimer;
    Vector2 m_rippleDrift;
    float m_surfTimer;
    float m_reefTimer;
    Segment m_beachSea;
    static Texture2D s_seaNormals;
    static Texture2D s_foamTex;
    static Texture2D s_cueRing;
    float m_cueFlash;
    GameObject m_tileRing;
    Material m_tileRingMaterial;
    static readonly Color s_markerRed;
    static readonly Color s_markerParry;

    GameObject m_ravenTemplate;
    bool m_ravenLooked;
    float m_ravenTime;
    float m_ravenAge;
    float m_prevBannerTime;
    bool m_ravenOn;
    float m_ravenTextAge;
    Texture2D m_ravenPortrait;

    Material m_rippleMaterial;
    static Texture2D s_ring;
    Material m_markerMaterial;
    Material m_jumpMaterial;
    Material m_slideMaterial;
    Material m_gasMaterial;
    Material m_tarMaterial;
    float m_slowTime;
    static Texture2D s_puff;
    Material m_puffMaterial;

    const int SeaTo = 4;
    const float SeaHalfWidth = 48f;
    const float ShoreRamp = 70f;
    const float MaxHeading = 75f;
    int m_seaPhase;
    float m_seaPhaseT;
    Vector3 m_leapFrom;
    float m_leapToZ;
    bool m_atSea;
    Segment m_shipSeg;
    float m_seaBlend;
    float m_heading;
    float m_turnRate;
    float m_boatSpeed;
    float m_windAngle;
    float m_windTarget;
    float m_windShift;
    float m_surf;
    float m_seaTime;
    float m_storm;
    float m_scrape;
    float m_boatY;
    float m_pitch;
    float m_roll;
    float m_lurch;
    float m_lurchV;
    float m_reload;
    float m_shipSternZ;
    Vector2 m_shipHelm;
    Vector3 m_bowLocal;
    const float LeapAshore = 0.7f;
    GameObject m_ship;
    Transform m_mast;
    Transform m_sailBottom;
    Transform m_sailFurled;
    Transform m_sailMid;
    Transform m_sailUnfurled;
    Transform m_rudderObj;
    Vector3 m_helmLocal;
    float m_centerLocalZ;
    float m_keelLocalY;
    EffectList m_sailEffect;
    LineRenderer m_safeLine;
    AudioSource m_oceanLoop;
    AudioSource m_windLoop;
    static readonly BossDef s_seaStorm;
    const float SideReach = 1.7f;

    Sprite m_hudWind;
    Sprite m_hudCompass;
    Sprite m_hudShip;
    Sprite m_hudFull;
    Sprite m_hudHalf;
    Sprite m_hudOars;
    bool m_hudSprites;

    const float BreathTime = 1.1f;
    const float BallistaReload = 0.5f;
    const float SeaBoltSpeed = 62f;
    float m_nextFoeZ;
    SeaFoe m_seaBoss;
    bool m_seaBossBeaten;
    float m_seaBossFlash;
    Material m_ringMaterial;
    GameObject m_boltTemplate;
    float m_aimWorld;
    LineRenderer m_aimLine;
    const float AimArc = 80f;
    const float AimReach = 30f;

    static readonly Ability[] s_abilities;
    const string BankKey = "SnakewaySurfer.Bank";
    const string OwnedKey = "SnakewaySurfer.Abilities";
    int m_coinsBanked;
    bool m_shopOpen;
    TraderStop m_shopTrader;
    float m_shopTime;
    bool m_trollUsed;
    bool m_valkyrieUsed;
    GUIStyle m_shopNote;

    static readonly Dictionary<GUIStyle, GUIStyle> s_left = new();
    static readonly Dictionary<string, (string vars, string guard)[]> s_sights = new();
    float m_nextSightZ;
    bool m_lastSightCrypt;
    const float SeaLevel = 30f;
    List<ClutterSystem.Clutter> m_clutter;
    bool m_grassBroken;

    int m_spears;
    const float SpearSpeed = 32f;
    GameObject m_tomb;
    float m_tombY;
    int m_totemLane;
    int m_totems;
    GameObject m_totemMarker;
    float m_totemFlash;
    Vector2 m_totemBeamFrom;
    Vector2 m_totemBeamTo;
    float m_totemBeamTime;

    static readonly TraderDef[] s_traders;
    Material m_traderMarker;
    float m_livesFlash;
    const float TraderChance = 1f;
    const float TraderClear = 14f;
    int m_forestDungeons;

    bool m_lurkerRoared;
    Thing m_lurker;
    GameObject m_wielded;
    ItemDrop.ItemData.SharedData m_wieldShared;
    float m_stanceF;
    int m_stanceI;
    bool m_stanceSaved;
    float m_avatarYaw;
    const float RollAwayTime = 1.5f;

    static Texture2D s_gaugeRing;
    static Texture2D s_gaugeArc;
    static Texture2D s_gaugeDisc;
    static Texture2D s_gaugeTick;

    // Fallback windup for a swing whose clip timing is not yet known, scaled by the creature's height.
    static float FallbackWindup(Thing t) => Mathf.Clamp(0.35f + 0.15f * t.Height, 0.4f, 1.4f);

    // The distant landmark standing over the road ahead of a boss stretch.
    GameObject m_backdrop;
    BossDef m_backdropDef;
    float m_backdropShow;
    float m_backdropLift;
    float m_backdropHeight;
    float m_backdropNear;
    bool m_backdropSky;
    Texture2D m_backdropTexture;
    Material m_backdropMaterial;

    float m_nextTorchZ;
    int m_torchCount;

    Material m_boltCore;
    Material m_boltGlow;
    Light m_antlerGlow;
    float m_sparkTimer;

    int m_startBiome;
    int m_startStars;
    bool m_explicitStart;
    float m_bonusDistance;

    Segment m_itemSeg;
    int m_items;
    float m_nextItemZ;
    float m_itemNagTime;

    BossDef m_boss;
    Segment m_bossSeg;
    GameObject m_bossGo;
    Animator m_bossAnim;
    CreatureInfo m_bossInfo;
    Thing m_bossThing;

    int m_bossHits;
    const int BossHitsNeeded = 3;
    float m_bossIntro;
    float m_bossAttackTimer;
    float m_bossHitTimer;
    float m_bossTurn;
    float m_bossZ;
    int m_bossMove;

    float m_bossRise;

    Segment m_itemStartSeg;
    float m_itemStartZ;

    static Material s_beamMaterial;

    const float BossLead = 10f;

    MaterialPropertyBlock m_gasBlock;
    Quaternion m_bossDeathRot;

    float m_bossHidden;

    float m_meteorClock;
    float m_aimTime;
    Vector2 m_aim;           // −1..1 each axis; (0,0) is dead ahead down the middle of the road
    float m_aimClock;
    const float AimSeconds = 6f;
    const int ArrowsPerGrab = 3;

    const string ModerBow = "BowDraugrFang|BowHuntsman|BowFineWood|Bow";
    const string ModerArrow = "ArrowObsidian|ArrowIron|ArrowFlint";

    static MethodInfo s_mouseDelta;
    static object s_mouseTarget;
    static bool s_mouseLooked;

    int m_arrowsLeft;
    const float AimDistance = 32f;
    float m_draw;
    bool m_drawing;
    bool m_drawArmed;
    bool m_arrowLanded;

    int m_branchGroup;

    const int MazePaths = 6;
    const float PathWidth = 2.6f;
    float m_mazeStart;
    float m_mazeEnd;
    GameObject m_mazeGuide;
    GameObject m_mazeGuideEnd;
    Material m_mazeGuideMat;
    Material m_mazeGuideEndMat;

    SeaFoe m_towed;
    LineRenderer m_rope;             // the line between boat and the catch

    GameObject m_harpoon;
    Vector3 m_harpoonFrom;
    const float HarpoonFlight = 0.45f;

    bool m_camping;
    float m_campT;
    float m_campZ;
    float m_campWalk;
    float m_campWalkEnd;
    bool m_campCrouch;
    float m_campView;
    bool m_campSea;
    Segment m_campSeg;
    Light m_campLight;
    GameObject m_campHeld;
    bool m_campMenu;
    float m_campMenuT;
    int m_campPick;
    GUIStyle m_campLabel;
    GUIStyle m_campNote;
    GUIStyle m_campHint;

    const float IcicleTop = 1.2f;    // metres above the road for an icicle at minimum height

    bool m_chase;
    float m_camBack;
    float m_bossOff;

    int m_minLane;
    float m_extraLanes;
    Thing m_dash;
    float m_dashBack;

    bool m_summonLit;
    bool m_summonFormed;

    const float SummonRise = 0.9f;
    const float SummonForm = 0.9f;
    const float SummonVolume = 0.55f;

    SurfGame.Segment m_itemsPlanned;
    bool m_resumeNext;

    float m_seaSkip;
    bool m_quietToBoss;

    const float CryptHalf = 5.5f;
    const float CryptWall = 0.6f;
    int m_cryptPressDir;        // which A/D is still held — +1 left, -1 right, 0 none

    const float TurnPoint = 0.25f;

    const float BonkTime = 0.7f;        // the stumble, then ready again

    CryptRun m_crypt;
    float m_cryptView;
    float m_cryptDark;
    Vector3 m_cryptFocus;
    bool m_cryptFocusSet;
    Vector3 m_cryptLagPos;
    float m_cryptLagYaw;
    Vector3 m_avatarDrawnPos;      // where the avatar last drew, valid while m_avatarDrawn is set
    bool m_avatarDrawn;
    float m_cryptOver;
    Light m_torchLight;
    bool m_torchHeld;
    CameraClearFlags m_mainClear;
    bool m_cryptClear;

    float m_junctionLastZ;
    const float PocketDepth = 14f;
    const float SideGap = 8f;
    Segment m_cryptSeg;
    float m_digCooldown;
    bool m_digWielded;
    const int DigHits = 3;
    float m_wetTime;
    float m_forkTurnFade;

    static readonly CryptTheme s_burialChamber;

    static readonly CryptTheme s_sunkenCrypt;

    static readonly CryptTheme s_frostCave;

    static readonly CryptTheme s_infestedMine;

    static readonly CryptTheme s_charredFortress;

    float m_wade;

    const float GateDown = 1.15f;

    float m_loadAlpha;
    bool m_loadRan;
    int m_loadFrames;
    float m_loadHeld;
    Action m_loadAction;
    bool m_loadShown;
    bool m_loadChecked;
    bool m_loadNative;

    const float LoadFadeIn = 0.4f;
    const float LoadHold = 1.2f;
    const float LoadFadeOut = 0.8f;
    const float BlinkHold = 0.3f;
    const float BlinkOpen = 1.4f;

    string[] m_dreamLines;
    int m_dreamLine;
    float m_dreamTime;
    TMPro.TMP_Text m_dreamText;
    GameObject m_dreamCanvas;
    GUIStyle m_dreamStyle;
    const float DreamIn = 1.5f;
    const float DreamStay = 3.2f;
    const float DreamOut = 1.5f;
    const float DreamGap = 0.5f;
    float m_dreamPortal;
    const float DreamPortalTime = 2.2f;
    static readonly string[] s_firstDream = { "The Grenade's away – ride in the Mistlands boat" };
    bool m_loadBlink;
    GameObject m_loadBack;
    UnityEngine.UI.Image m_loadBackImage;

    RenderTexture m_waveRt;
    internal const string WaveSound = "sfx_demister_start|sfx_runestone_interact";

    int m_duelTries;
    float m_duelTimer;
    int m_duelLane;
    GameObject m_duelMarker;
    float m_duelPull;
    const int DuelTries = 3;
    const int ComboBlows = 3;
    float m_comboTimer;
    ItemDrop.ItemData.SharedData m_comboWeapon;
    float m_recede;

    static readonly CryptTheme s_trollCave;

    static readonly Dictionary<string, GameObject> s_fx = new();

    EnvSetup m_bossEnv;
    BossDef m_bossEnvDef;

    float m_flash;
    float m_weatherWeight;            // 0..1 how much of the weather mix is the current boss's own override

    // Fires a trigger and watches the clip it starts, so its windup is learned for next time.
    void TriggerWatched(Animator anim, string trigger, Action<float> onKnown = null)
    {
        // A dead animator or an empty trigger is ignored, so nothing is queued for it.
        if (anim == null || string.IsNullOrEmpty(trigger))
            return;
        // If SetTrigger gives back null, the missing trigger is reported and no watch is queued.
        if (SetTrigger(anim, trigger) == null)
        {
            AnimTiming.ReportMissing(anim, trigger);
            return;
        }
        // Before records what the animator is playing at the moment of the trigger, so that
        // UpdateAnimWatches can later tell which clip the trigger started.
        m_animWatches.Add(new AnimWatch { Anim = anim, Trigger = trigger, OnKnown = onKnown, Before = AnimTiming.Playing(anim) });
    }

    void UpdateAnimWatches(float dt)
    {
        // Walks backwards so that RemoveAt does not shift entries that have yet to be visited.
        for (int i = m_animWatches.Count - 1; i >= 0; i--)
        {
            AnimWatch watch = m_animWatches[i];
            if (watch.Anim == null)
            {
                m_animWatches.RemoveAt(i);
                continue;
            }
            // Timing is read only once Since has grown past zero, so a pass on which it is still
            // zero only counts time.
            if (watch.Since > 0f)
            {
                // A non-negative answer means the clip's remaining time is known exactly. The
                // learned windup is the time already spent plus what is left.
                float left = AnimTiming.Remaining(watch.Anim);
                if (left >= 0f)
                {
                    AnimTiming.Learn(watch.Anim, watch.Trigger, watch.Since + left);
                    // The callback receives only the time still to wait from now, not the total
                    // since the trigger.
                    watch.OnKnown?.Invoke(left);
                    m_animWatches.RemoveAt(i);
                    continue;
                }
                // Runs at most once per watch, because Clip is set here. NewClip compares what is
                // playing against the Before snapshot taken at trigger time.
                if (watch.Clip == null && AnimTiming.NewClip(watch.Anim, watch.Before, out AnimationClip clip, out float played, out float speed))
                {
                    watch.Clip = clip;
                    // The guess treats 45 percent of the clip as windup, less what has already
                    // played, scaled by playback speed. Example: a 2 s clip with 0.2 s played at
                    // speed 1.5 gives (0.9 − 0.2) / 1.5 ≈ 0.47 s.
                    float windup = Mathf.Max(0f, clip.length * 0.45f - played) / speed;
                    watch.Guess = watch.Since + windup;
                    watch.OnKnown?.Invoke(windup);
                }
            }
            watch.Since += dt;
            // && binds tighter than ||, so the watch ends either after 2.6 s in total, or 0.4 s
            // past a non-negative guess, whichever comes first.
            if (watch.Since > 2.6f || watch.Guess >= 0f && watch.Since > watch.Guess + 0.4f)
            {
                // A watch that found its clip stores its guessed timing under the clip's name. One
                // that never saw a new clip is reported as missing instead.
                if (watch.Clip != null)
                    AnimTiming.Estimate(watch.Anim, watch.Trigger, watch.Guess, watch.Clip.name);
                else
                    AnimTiming.ReportMissing(watch.Anim, watch.Trigger);
                m_animWatches.RemoveAt(i);
            }
        }
    }

    // Reads every attack trigger a creature will use out of its own clips, on a hidden copy, once per prefab.
    void PrewarmTimings(GameObject prefab, GameObject picture)
    {
        // HashSet.Add returns false for a prefab already seen, so each prefab is handled at most
        // once. It stays marked even when it has no Character or no attacks, so it is never tried
        // again.
        if (!s_warmed.Add(prefab) || prefab.GetComponent<Character>() == null)
            return;
        // Melee and ranged attack animations go into one list, and duplicate triggers are kept as
        // they come.
        CreatureInfo info = CreatureInfo.Of(prefab);
        var triggers = new List<string>();
        foreach (CreatureAttack attack in info.Melee)
            triggers.Add(attack.Animation);
        foreach (CreatureAttack attack in info.Ranged)
            triggers.Add(attack.Animation);
        if (triggers.Count == 0)
            return;
        // The copy is parented to the stage and then moved far below it with its renderers off, so
        // it is never visible. The finally block destroys it even when warming throws.
        GameObject copy = Instantiate(picture, m_stage, false);
        try
        {
            copy.transform.localPosition = new Vector3(0f, -500f, 0f);
            foreach (Renderer r in copy.GetComponentsInChildren<Renderer>(true))
                r.enabled = false;
            Animator anim = copy.GetComponentInChildren<Animator>(true);
            if (anim != null)
                AnimTiming.Prewarm(anim, triggers);
        }
        catch (Exception e)
        {
            Plugin.Log.LogWarning("Attack timing warm-up for " + prefab.name + " failed: " + e.Message);
        }
        finally
        {
            DestroyImmediate(copy);
        }
    }

    /// <summary>
    /// Keeps sky objects well inside the far clip plane, capped at 420. For example, a far plane of
    /// 300 gives 255, and one of 1000 gives 420.
    /// </summary>
    float SkyDistance => Mathf.Min(m_camera.farClipPlane * 0.85f, 420f);

    float ArenaWeight(float z, out BossDef def)
    {
        // A shortcut for callers that do not need the wall height.
        return ArenaWeight(z, out def, out _);
    }

    // How much of a boss arena the road is in at z, eased in over the first tile of the boss stretch and out
    // over the first tile after it.
    float ArenaWeight(float z, out BossDef def, out float walls)
    {
        // Worked case: a boss segment starts at 400 and z is 420, so t is SmoothStep of 20/40 =
        // 0.5. With no boss just before, the weight is 0.5. If the previous stretch was also a
        // boss, the weight stays at 1 and the walls blend between the two bosses' heights.
        def = null;
        walls = 0f;
        // With landmarks switched off or no road generated yet, the result is 0 and def stays
        // null.
        if (!Plugin.BossLandmarks.Value || m_segments.Count == 0)
            return 0f;
        Segment seg = SegAt(z);
        float t = Mathf.SmoothStep(0f, 1f, Mathf.Clamp01((z - seg.Start) / GroundTile));
        // prev is set only when the segment follows a boss stretch, and drives the fade out over
        // this segment's first tile.
        BossDef prev = seg.PrevBoss ? Progress.BossOf(seg.PrevBiome) : null;
        if (seg.Boss)
        {
            BossDef boss = Progress.BossOf(seg.Biome);
            if (boss != null)
            {
                def = boss;
                walls = Mathf.Lerp(prev != null ? prev.Walls : 0f, boss.Walls, t);
                // Back-to-back bosses keep the full arena. A fresh one fades in with t.
                return prev == null ? t : 1f;
            }
        }
        if (prev != null)
        {
            def = prev;
            // After a boss stretch, the arena and its walls fade out together as t grows.
            walls = prev.Walls * (1f - t);
            return 1f - t;
        }
        return 0f;
    }

    float ArenaFlatten(float z)
    {
        // Maps the arena weight onto how much hills are kept: 1 outside any arena, falling to 0.25
        // fully inside one.
        return 1f - 0.75f * ArenaWeight(z, out _);
    }

    float ArenaWalls(float z, float across)
    {
        ArenaWeight(z, out _, out float walls);
        if (walls <= 0f)
            return 0f;
        // The walls rise only away from the road, easing in between 14 and 39 metres across. At
        // 26.5 metres the factor is 0.5.
        return walls * Plugin.HillHeight.Value * Mathf.SmoothStep(0f, 1f, Mathf.Clamp01((across - 14f) / 25f));
    }

    void SpawnArenaTorches(float horizon)
    {
        while (m_nextTorchZ < horizon)
        {
            float z = m_nextTorchZ;
            // Torches stand every 12 metres. The cursor moves on before any check, so a skipped
            // spot is never retried.
            m_nextTorchZ += 12f;
            // Torches go up only where the arena is at least half in, a boss is known, and the
            // shore is barely present.
            if (ArenaWeight(z, out BossDef def) < 0.5f || def == null || ShoreWeight(z) > 0.15f)
                continue;
            // Falls back to a plain wooden ground torch when the boss names no torch of its own,
            // or names one that cannot be found.
            GameObject prefab = Pictures.Prefab(def.Torch) ?? Pictures.Prefab("piece_groundtorch_wood");
            if (prefab == null)
                continue;
            m_torchCount++;
            foreach (int side in new[] { -1, 1 })
            {
                // Pairs sit either side of the road, five and a half metres out plus however much
                // the road widens at that z.
                float x = side * (5.5f + ExtraFlat(z));
                GameObject torch = Instantiate(Picture(prefab), m_stage, false);
                torch.transform.localPosition = new Vector3(x, HillHeight(x, z), z);
                torch.transform.localRotation = Quaternion.identity;
                LightUp(torch);
                // Only one torch of each pair carries a light, alternating sides.
                if ((m_torchCount & 1) == (side >= 0 ? 1 : 0))
                {
                    // The glow is tinted toward the boss colour, casts no shadows, and lights only
                    // the minigame layer through its culling mask.
                    Light glow = new GameObject("ArenaGlow").AddComponent<Light>();
                    glow.gameObject.layer = m_layer;
                    glow.transform.SetParent(torch.transform, false);
                    glow.transform.localPosition = new Vector3(0f, 1.6f, 0f);
                    glow.type = LightType.Point;
                    glow.range = 9f;
                    glow.intensity = 1.5f;
                    glow.color = Color.Lerp(new Color(1f, 0.65f, 0.3f), def.Tint, 0.6f);
                    glow.cullingMask = 1 << m_layer;
                    glow.shadows = LightShadows.None;
                }
                // Each torch is registered as scenery, so it is tracked with the rest of the
                // spawned things.
                m_things.Add(new Thing { Go = torch, Kind = Kind.Scenery, Z = z, HalfLength = 0.5f });
            }
        }
    }

    // Raises the boss's landmark out of the ground ahead while a boss stretch is near, and keeps it at a
    // distance just inside the fog.
    void UpdateBackdrop(float dt)
    {
        if (m_segments.Count == 0)
            return;
        // A landmark is wanted only for an unbeaten boss segment, either under the runner or 60
        // metres ahead.
        BossDef def = null;
        if (Plugin.BossLandmarks.Value)
        {
            Segment here = SegAt(m_z);
            Segment ahead = SegAt(m_z + 60f);
            Segment bossSeg = here.Boss ? here : ahead.Boss ? ahead : null;
            if (bossSeg != null && !bossSeg.Beaten)
                def = Progress.BossOf(bossSeg.Biome);
        }
        // A new landmark replaces the old one only once the old one has fully sunk. Until then,
        // the old one keeps lowering.
        if (def != m_backdropDef && m_backdropShow <= 0.001f)
        {
            DestroyBackdrop();
            if (def != null)
                BuildBackdrop(def);
            m_backdropDef = def;
        }
        float target = def != null && def == m_backdropDef ? 1f : 0f;
        // Rises over about 3 seconds and sinks over about 2.5 seconds.
        m_backdropShow = Mathf.MoveTowards(m_backdropShow, target, dt / (target > 0f ? 3f : 2.5f));
        // Nothing to place when no landmark is built, for example while the wanted boss differs
        // and the old one is still sinking.
        if (m_backdrop == null || m_backdropDef == null)
            return;
        // Distance tracks the fog: with a density of 0.01, 0.85/0.01 gives 85 metres, while a
        // density of 0.028 gives 30.4, which is raised to 32. The floor of 0.0005 keeps the
        // division finite when fog is zero.
        float dist = Mathf.Clamp(0.85f / Mathf.Max(0.0005f, m_fogNow), 32f, 95f * ViewScale) * MonumentFar;
        // Keeps the landmark beyond the boss's own standing distance, with a larger margin for the
        // "stand" mode.
        dist = Mathf.Max(dist, m_backdropDef.Mode == "stand" ? m_backdropDef.Distance + 22f : m_backdropDef.Distance + 14f);
        if (m_backdropSky)
            dist = SkyDistance;
        // Eases toward the target distance exponentially, so a sudden change in fog does not make
        // the landmark jump. A non-positive dt snaps straight to the target.
        m_backdropDist = Mathf.Lerp(m_backdropDist, dist, dt <= 0f ? 1f : 1f - Mathf.Exp(-dt));
        float z = m_z + m_backdropDist + m_backdropNear;
        float show = Mathf.SmoothStep(0f, 1f, m_backdropShow);
        // When hidden, the landmark sits its full height plus two metres below the road, and it
        // climbs up as show rises.
        float y = RoadY(z) + m_backdropLift - (1f - show) * (m_backdropHeight + 2f);
        m_backdrop.transform.localPosition = new Vector3(0f, y, z);
        // Turned off only once it is practically gone, so the sinking stays visible until the end.
        m_backdrop.SetActive(show > 0.001f);
        if (m_backdropSky)
        {
            // A sky landmark turns only about the vertical axis, to face where the camera actually
            // is this frame, shake included.
            Vector3 look = m_backdrop.transform.position - m_camFinal;
            look.y = 0f;
            if (look.sqrMagnitude > 1f)
                m_backdrop.transform.rotation = Quaternion.LookRotation(look);
        }
    }

    /// <summary>
    /// Read from the config and clamped to between 1 and 3.
    /// </summary>
    static float MonumentSize => Mathf.Clamp(Plugin.MonumentSize.Value, 1f, 3f);

    /// <summary>
    /// Pushes the landmark further away as it grows: a size of 3 gives twice the distance.
    /// </summary>
    static float MonumentFar => 1f + (MonumentSize - 1f) * 0.5f;

    /// <summary>
    /// Scales height a little faster than distance: a size of 3 gives 2.2.
    /// </summary>
    static float MonumentTall => 1f + (MonumentSize - 1f) * 0.6f;
}
