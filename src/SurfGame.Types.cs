/*
 * Declares the nested state types of SurfGame: enums for the game's phase, the kinds of track
 * objects, sail settings and special moves, plus classes for per-object, per-biome, crypt,
 * sea-fight, terrain, grass and trader data. Each class is a bag of public mutable fields with
 * defaults and no methods, so the start values shown are the only rules set here. All the types
 * are private and nested, so only SurfGame's own code can create or read them. Several of them
 * point at one another, such as Thing to Thing through Partner, CryptIronGate to its lane Things,
 * and SeaShot to its SeaFoe through Owner.
 */
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using SoftReferenceableAssets;
using Random = UnityEngine.Random;

namespace SnakewaySurfer
{
    internal sealed partial class SurfGame : MonoBehaviour
    {
        /// <summary>
        /// default(State) is Countdown, the first member, so a State field that is never assigned
        /// reads as Countdown.
        /// </summary>
        private enum State
        {
            Countdown,
            Running,
            Crashed,
            Menu
        }

        /// <summary>
        /// Members take the values 0 to 8 in declaration order, so a Thing whose Kind is never set
        /// counts as Block. Inserting a member in the middle shifts the number of every member
        /// after it, which changes any integer cast of these values.
        /// </summary>
        private enum Kind
        {
            Block,
            Low,
            High,
            Coin,
            Scenery,
            Ground,
            Slow,
            Item,
            BossHit
        }

        /// <summary>
        /// Its lists are readonly fields, so the list objects themselves can't be replaced and are
        /// only emptied or added to in place.
        /// </summary>
        private sealed class CryptRun
        {
            public float Start;
            public float End;
            public float Floor;
            public float NextWhoosh;
            public bool Looted;
            public bool LurkerOut;
            /// <summary>
            /// Every new CryptRun points at the one shared s_burialChamber object, not its own
            /// instance. Changing a field through Theme therefore changes it for every run still
            /// holding that default.
            /// </summary>
            public CryptTheme Theme = s_burialChamber;
            public readonly List<float> Corners = new List<float>();
            public readonly List<int> Dirs = new List<int>();
            public readonly List<bool> Armed = new List<bool>();
            public readonly List<float> CamTurn = new List<float>();
            public readonly List<Transform> Frames = new List<Transform>();
            public readonly List<CryptLeg> Legs = new List<CryptLeg>();
            public readonly List<CryptPile> Piles = new List<CryptPile>();
            /// <summary>
            /// Each entry pairs a Light with a float kept beside it.
            /// </summary>
            public readonly List<ValueTuple<Light, float>> Glows = new List<ValueTuple<Light, float>>();
            public readonly List<CryptIronGate> Gates = new List<CryptIronGate>();
            public readonly List<float> Lava = new List<float>();
            public float NextSound = 3f;
            /// <summary>
            /// NaN fails every &lt;, &gt; and == test, so comparisons against LurkerZ are false
            /// until a real value is stored. float.IsNaN is the way to test for the unset state.
            /// </summary>
            public float LurkerZ = float.NaN;
        }

        private sealed class CryptJunction
        {
            public float Z;
            public bool Built;
            /// <summary>
            /// -1 is not a valid list index, so Corner holds no index until one is assigned.
            /// </summary>
            public int Corner = -1;
        }

        private sealed class DigWall
        {
            public float Z;
            public int Hits;
            public bool Built;
            public bool Burst;
            public readonly List<GameObject> Pieces = new List<GameObject>();
        }

        /// <summary>
        /// String fields default to "" rather than null, so string calls on them need no null
        /// check. An empty sound name is one that SurfAudio.Play returns on at once.
        /// </summary>
        private sealed class CryptTheme
        {
            public string Name = "";
            public Room.Theme Rooms;
            public string Biome = "";
            public string Walls = "";
            public string Floors = "";
            public string Pillars = "";
            public float WallHeight = 2.4f;
            public bool LowUpright;
            public string Monsters = "";
            public string Flyers = "";
            public string Swimmers = "";
            public string Raised = "";
            public string Pile = "";
            public string RiseSound = "";
            public string RiseFx = "";
            public string Chest = "";
            public string Low = "";
            public string[] Decor = Array.Empty<string>();
            public string GateTorch = "";
            public Color GateLight;
            public string Idle = "";
            public string IdleRare = "";
            /// <summary>
            /// Colors with no initializer, namely GateLight, Ambient and Fog, start as
            /// default(Color), which is transparent black (0,0,0,0), until a theme sets them.
            /// </summary>
            public Color Ambient;
            public Color Fog;
            public float SconceGap = 13f;
            public string Sconce = "piece_walltorch";
            public float SconceRange = 8f;
            public string Door = "";
            public bool StandingSconce;
            public Color SconceColor = new Color(1f, 0.6f, 0.28f);
            public float Flooded;
            public string Icicle = "";
            public string CrackSound = "";
            public string ShatterSound = "";
            public bool Icicles;
            public bool HighFlyersOnly;
            public float DropChance;
            public bool IronGates;
            public bool Rocky;
            public bool Crystals;
            public bool PileBurst;
            public float LavaChance;
            public string High = "stone_pillar";
            public string Droppers = "";
            public string DropSound = "";
            public string DropLandSound = "";
            public string BurstFx = "";
            public string BurstSound = "";
            public float RiseDepth = 1.9f;
            /// <summary>
            /// Several of these strings hold names joined by '|', the same separator SurfAudio.Play
            /// splits sound names on and tries from left to right.
            /// </summary>
            public string TallPillar = "stone_pillar_high|stone_pillar";
            public Vector3 SconceSize = new Vector3(0.9f, 1.15f, 0.9f);
            public float SconceIntensity = 1.25f;
            public float MinLength = 160f;
            public float MaxLength = 320f;
            public string Lurker = "";
            public float FallChance = 0.45f;
            /// <summary>
            /// This frost-cave message is the value of every theme object that doesn't set its own
            /// FallText.
            /// </summary>
            public string FallText = "An icicle fell in your way in a frost cave! (Jump the spikes, or get out from under them.)";
            public string CrackFx = "vfx_ice_hit|vfx_ice_destroyed|vfx_RockHit";
            public string ShatterFx = "vfx_ice_destroyed|vfx_icecube_destroyed|vfx_RockHit";
            public string GateBars = "iron_grate|dungeon_sunkencrypt_irongate|iron_wall_2x2";
        }

        /// <summary>
        /// LayoutKind.Auto lets the runtime order the two fields as it likes, so the struct has no
        /// fixed memory layout to rely on for native interop.
        /// </summary>
        [StructLayout(LayoutKind.Auto)]
        private struct PrefabCopy
        {
            public GameObject prefab;
            public GameObject go;
        }

        private sealed class CryptIronGate
        {
            public float Z;
            public bool Built;
            public bool Dropped;
            public float Fall;
            public Transform Grate;
            public readonly List<Thing> Lanes = new List<Thing>();
        }

        /// <summary>
        /// Most fields serve only some Kinds. A Thing made with only a few fields set has every
        /// other bool false and every number zero, apart from the initializers given here.
        /// </summary>
        private sealed class Thing
        {
            public GameObject Go;
            public Kind Kind;
            public int Lane;
            public float Z;
            public float Y;
            public float HalfLength;
            public string Label = "";
            public string CrashText = "";
            /// <summary>
            /// Collidable starts true, so an object counts as hittable unless it is turned off
            /// explicitly.
            /// </summary>
            public bool Collidable = true;
            public float Speed;
            public float Haste = 1f;
            /// <summary>
            /// default(Special) is None, the first member, so a Thing has no special move unless
            /// one is set.
            /// </summary>
            public Special Special;
            public Transform Moving;
            public float TriggerDistance;
            public bool Triggered;
            public float Progress;
            public int Side;
            public float BaseY;
            public bool FreeX;
            public bool Meander;
            public bool Jumped;
            public float X;
            public float TargetX;
            public float XSpeed;
            public Animator Anim;
            public CreatureAttack Attack;
            public CreatureInfo Info;
            public float ClearHeight;
            public float Height;
            public bool Swoop;
            public bool Sleeping;
            public bool Stomper;
            public bool Rise;
            /// <summary>
            /// Level starts at 1, not 0.
            /// </summary>
            public int Level = 1;
            public float Life;
            public int Smashes;
            public bool Alerted;
            /// <summary>
            /// Group starts at -1, which lies outside any list index.
            /// </summary>
            public int Group = -1;
            public float MoveSpeed;
            public float Pace;
            public float StepTimer;
            public bool Attacked;
            public float Cooldown;
            public Schema Schema;
            public bool JumpOrSlide;
            public bool Switcher;
            public float SwitchTimer;
            public string Move = "";
            /// <summary>
            /// FireIn and ChargeIn begin at -1, so any test of the form value &gt;= 0 is false for
            /// them until they are set.
            /// </summary>
            public float FireIn = -1f;
            public float ChargeIn = -1f;
            public string Ranged = "";
            public bool Crosser;
            public bool Leaper;
            public bool Nuisance;
            public float Seed;
            public bool Heavy;
            /// <summary>
            /// Array.Empty returns one shared zero-length array, so HitLanes can be looped over
            /// without a null check. It must be replaced, not written into.
            /// </summary>
            public int[] HitLanes = Array.Empty<int>();
            public Thing Partner;
            public int Phase;
            public float PhaseTime;
            public float FromX;
            public float FromY;
            public float FromZ;
            public float ToZ;
            public bool Chaser;
            public bool ChaseHigh;
            public bool Helper;
            public bool Torch;
            public float ChargeSpeed;
            public bool Threat;
            public bool Wall;
            public bool Dodged;
            public float RippleTimer;
            public float WiggleYaw;
            /// <summary>
            /// default(Quaternion) is all zeros, not Quaternion.identity, so WiggleBase is no
            /// usable rotation until it is assigned; WiggleSet sits beside it as a flag.
            /// </summary>
            public Quaternion WiggleBase;
            public bool WiggleSet;
            /// <summary>
            /// LastX starts as NaN, which matches no comparison until a real value is stored.
            /// </summary>
            public float LastX = float.NaN;
            public string Hint = "";
            public readonly List<GameObject> Markers = new List<GameObject>();
            public bool Sideline;
            public bool Tree;
            public float ShotSpeed;
            public bool Tracker;
        }

        /// <summary>
        /// Per-biome data. SunColor starts as a warm near-white, while Sky, FogColor and Ambient
        /// start as transparent black until they are assigned.
        /// </summary>
        private sealed class BiomeRuntime
        {
            public BiomeDef Def;
            public Color Sky;
            public Material Ground;
            public float Fog;
            public Color FogColor;
            public Color Ambient;
            public float SunIntensity;
            public Color SunColor = new Color(1f, 0.96f, 0.88f);
            public bool Water;
            public readonly List<SpawnEntry> Monsters = new List<SpawnEntry>();
            public readonly List<SpawnEntry> Flyers = new List<SpawnEntry>();
            public readonly List<GameObject> Scenery = new List<GameObject>();
            public readonly List<GameObject> Logs = new List<GameObject>();
            /// <summary>
            /// Each Giants entry pairs an object with a string.
            /// </summary>
            public readonly List<ValueTuple<GameObject, string>> Giants = new List<ValueTuple<GameObject, string>>();
            /// <summary>
            /// Each Landmarks entry holds a string, a flag and a list of objects.
            /// </summary>
            public readonly List<ValueTuple<string, bool, List<GameObject>>> Landmarks = new List<ValueTuple<string, bool, List<GameObject>>>();
            public readonly List<GameObject> Pickables = new List<GameObject>();
        }

        private sealed class Island
        {
            public bool SetSail;
            public bool Saved;
            public float Along;
            public Vector2 C;
            public float R;
            public float Top;
            public float Side;
            public bool Built;
            public GameObject Bench;
            public GameObject Ring;
        }

        private sealed class MineDrop
        {
            public int Lane;
            public float Z;
        }

        private sealed class IceShard
        {
            public GameObject Go;
            public Vector3 From;
            public Vector3 To;
            public float Wait;
            public float Time;
            public float Duration;
            public int Lane;
            public float X;
            public float Z;
            public GameObject Marker;
        }

        private sealed class IceCrystal
        {
            public Thing Thing;
            public float Fuse;
            public float Full;
            public GameObject Marker;
            public Vector3 Scale;
        }

        private sealed class Roller
        {
            public Vector2 Dir;
            public float Crest;
            public float Speed;
            public float Height;
            public float Age;
            public bool Passed;
            public bool Small;
            public Vector2 Origin;
            public float StartCrest;
        }

        private sealed class Foam
        {
            public Vector2 P;
            public Vector2 V;
            public Vector2 Axis;
            public float Width;
            public float Length;
            public float Grow;
            public float Age;
            public float Life;
            public float Alpha;
        }

        private sealed class Ripple
        {
            public GameObject Go;
            public float Age;
            public float Life;
            public float Size;
        }

        /// <summary>
        /// Duration starts at 0.9 rather than zero.
        /// </summary>
        private sealed class Lob
        {
            public GameObject Go;
            public Vector3 From;
            public Vector3 To;
            public float Time;
            public float Z;
            public CreatureAttack Attack;
            public float Duration = 0.9f;
            public string Kind = "";
            public int[] Lanes = Array.Empty<int>();
            public string Label = "";
            public readonly List<GameObject> Markers = new List<GameObject>();
        }

        /// <summary>
        /// Hp and MaxHp both start at 1, and Radius and Length start at 1.5 and 2, so a foe created
        /// without these set still has nonzero size and health.
        /// </summary>
        private sealed class SeaFoe
        {
            public GameObject Go;
            public Animator Anim;
            public bool LoggedAnim;
            public CreatureInfo Info;
            public CreatureAttack Attack;
            public Vector2 P;
            public float Y;
            public float Facing;
            public string Kind = "";
            public string Label = "";
            public float Radius = 1.5f;
            public float Length = 2f;
            public int Phase;
            public float T;
            public float Wait;
            public int Attacks;
            public Vector2 Aim;
            public int Hp = 1;
            public int MaxHp = 1;
            public bool Struck;
            public bool Dead;
            public float Side = 1f;
            public bool Boss;
            public Vector2 Dir;
            public float Bob;
            public string Move = "";
            public readonly List<GameObject> Markers = new List<GameObject>();
        }

        private sealed class SeaShot
        {
            public GameObject Go;
            public Vector2 From;
            public Vector2 To;
            public float FromY;
            public float T;
            public float Flight;
            public GameObject Marker;
            /// <summary>
            /// Radius starts at 2.4 unless it is set when the shot is made.
            /// </summary>
            public float Radius = 2.4f;
            public string Why = "";
            public SeaFoe Owner;
        }

        private sealed class BallistaBolt
        {
            public GameObject Go;
            public Vector2 P;
            public Vector2 V;
            public float Y;
            public float Life;
        }

        private sealed class SeaStrike
        {
            public Vector2 At;
            public float Warn;
            public GameObject Marker;
        }

        private sealed class Ability
        {
            public int Price;
            public string Id = "";
            public string Name = "";
            public string Icon = "";
            public string Text = "";
            public string Trader = "";
        }

        /// <summary>
        /// default(Sail) is Oars, the first member.
        /// </summary>
        private enum Sail
        {
            Oars,
            Half,
            Full
        }

        private enum Special
        {
            None,
            Swing,
            Drop
        }

        private sealed class TerrainSource
        {
            public Heightmap.Biome Biome;
            public Vector2 Center;
            /// <summary>
            /// Radius starts at 170 for a source that doesn't set its own.
            /// </summary>
            public float Radius = 170f;
        }

        /// <summary>
        /// A fresh grid has zero sizes and three empty arrays, so it holds no cells until sizes and
        /// arrays are assigned.
        /// </summary>
        private sealed class LandGrid
        {
            public int Nx;
            public int Nz;
            public int Side;
            public float CenterZ;
            public float[] Y = Array.Empty<float>();
            public float[] H = Array.Empty<float>();
            public float[] Veg = Array.Empty<float>();
        }

        private sealed class GrassBatch
        {
            public GameObject Owner;
            public Mesh Mesh;
            public Material Material;
            public UnityEngine.Rendering.ShadowCastingMode Shadows;
            public int Count;
            public float Z;
            /// <summary>
            /// The array has a fixed length of 1023 and never grows, so a batch holds at most 1023
            /// matrices. That matches the per-call instance limit of Unity's
            /// Graphics.DrawMeshInstanced.
            /// </summary>
            public Matrix4x4[] Matrices = new Matrix4x4[1023];
        }

        private sealed class Spear
        {
            public GameObject Go;
            public float X;
            public float Z;
            public float Y;
            public float Dir;
        }

        /// <summary>
        /// MinStars 0 and MaxStars 99 form a range that covers nearly any star count unless a
        /// definition narrows it.
        /// </summary>
        private sealed class TraderDef
        {
            public string Biome = "";
            public int MinStars;
            public int MaxStars = 99;
            public string Prefab = "";
            public string Camp = "";
            public Color Lamp = new Color(1f, 0.75f, 0.4f);
            public string Greet = "";
            public string Trade = "";
            public string Bye = "";
        }

        /// <summary>
        /// Spawned, Greeted and Done all start false, and Figure, Anim and Lamp start null.
        /// </summary>
        private sealed class TraderStop
        {
            public TraderDef Def;
            public float Z;
            public int Side;
            public int Lane;
            public bool Spawned;
            public bool Greeted;
            public bool Done;
            public GameObject Figure;
            public Animator Anim;
            public Light Lamp;
        }
    }
}
