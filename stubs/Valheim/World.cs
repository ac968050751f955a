// Stand-in for the game: camera, weather and daylight, terrain and biomes, zones and locations, grass, dungeon rooms and spawn tables.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using SoftReferenceableAssets;
using UnityEngine;
using UnityEngine.Rendering;

/// <summary>The game's camera controller, on the main camera's GameObject: each LateUpdate it stands behind the local player.</summary>
public class GameCamera : MonoBehaviour
{
    public static GameCamera instance;
    public Camera m_camera;
    public Camera m_skyCamera;
    public float m_fov = 65f;
    public float m_distance = 4f;
    public float m_height = 1.8f;

    private void Awake()
    {
        instance = this;
        m_camera = GetComponent<Camera>();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void LateUpdate()
    {
        Player player = Player.m_localPlayer;
        if (player == null)
        {
            return;
        }
        Transform target = player.transform;
        Vector3 eye = target.position + Vector3.up * m_height;
        transform.SetPositionAndRotation(eye - target.forward * m_distance + Vector3.up * 0.5f, target.rotation);
        if (m_camera != null)
        {
            m_camera.fieldOfView = m_fov;
        }
        if (m_skyCamera != null)
        {
            m_skyCamera.fieldOfView = m_fov;
            m_skyCamera.transform.rotation = transform.rotation;
        }
    }
}

/// <summary>A weather: daytime fog, light and ambient, with its particle systems and environment object as data.</summary>
public class EnvSetup
{
    public string m_name = "";
    public float m_fogDensityDay = 0.001f;
    public Color m_fogColorDay = new Color(0.75f, 0.8f, 0.85f, 1f);
    public Color m_ambColorDay = new Color(0.5f, 0.5f, 0.5f, 1f);
    public Color m_sunColorDay = Color.white;
    public float m_lightIntensityDay = 1.2f;
    public GameObject[] m_psystems = new GameObject[0];
    public GameObject m_envObject;
}

/// <summary>One weather of a biome by name, with its odds.</summary>
public class EnvEntry
{
    public string m_environment = "";
    public float m_weight = 1f;
}

/// <summary>A biome's weathers.</summary>
public class BiomeEnvSetup
{
    public Heightmap.Biome m_biome = Heightmap.Biome.Meadows;
    public List<EnvEntry> m_environments = new List<EnvEntry>();
}

/// <summary>A place with its own weather.</summary>
public class EnvZone : MonoBehaviour
{
    public string m_environment = "";
}

/// <summary>The weather manager: the time of day from the world's clock, the weather of the local player's biome
/// (a weighted pick per weather period) and the light and fog it sets.</summary>
public class EnvMan : MonoBehaviour
{
    public static EnvMan instance;
    public List<EnvSetup> m_environments = new List<EnvSetup>();
    public List<BiomeEnvSetup> m_biomes = new List<BiomeEnvSetup>();
    /// <summary>Seconds of world time a day lasts.</summary>
    public long m_dayLengthSec = 1200;
    /// <summary>Seconds of world time a weather lasts.</summary>
    public float m_environmentDuration = 600f;
    /// <summary>The sun.</summary>
    public Light m_dirLight;
    public EnvSetup m_currentEnv;
    /// <summary>0 midnight, 0.25 sunrise, 0.5 noon, 0.75 sunset.</summary>
    public float m_smoothDayFraction = 0.5f;
    private Heightmap.Biome m_currentBiome = Heightmap.Biome.Meadows;

    private void Awake()
    {
        instance = this;
    }

    private void Update()
    {
        double time = ZNet.instance != null ? ZNet.instance.GetTimeSeconds() : Time.time;
        double day = Math.Max(1, m_dayLengthSec);
        m_smoothDayFraction = (float)(time % day / day);
        Player player = Player.m_localPlayer;
        if (player != null && WorldGenerator.instance != null)
        {
            Vector3 p = player.transform.position;
            m_currentBiome = WorldGenerator.instance.GetBiome(p.x, p.z);
        }
        m_currentEnv = PickEnv(m_currentBiome, (long)(time / Math.Max(1f, m_environmentDuration))) ?? m_currentEnv;
        if (m_currentEnv == null)
        {
            return;
        }
        float daylight = Mathf.Clamp01(0.5f + Mathf.Sin((m_smoothDayFraction - 0.25f) * 2f * Mathf.PI) * 1.5f);
        RenderSettings.fog = true;
        RenderSettings.fogDensity = m_currentEnv.m_fogDensityDay;
        RenderSettings.fogColor = Color.Lerp(Color.black, m_currentEnv.m_fogColorDay, Mathf.Lerp(0.15f, 1f, daylight));
        RenderSettings.ambientLight = Color.Lerp(Color.black, m_currentEnv.m_ambColorDay, Mathf.Lerp(0.2f, 1f, daylight));
        if (m_dirLight != null)
        {
            m_dirLight.color = m_currentEnv.m_sunColorDay;
            m_dirLight.intensity = m_currentEnv.m_lightIntensityDay * daylight;
            m_dirLight.transform.rotation = Quaternion.Euler((m_smoothDayFraction - 0.25f) * 360f, 30f, 0f);
        }
    }

    /// <summary>The biome's weather for a weather period: a pick by weight, the same for the whole period.</summary>
    private EnvSetup PickEnv(Heightmap.Biome biome, long period)
    {
        BiomeEnvSetup setup = m_biomes.Find(b => b != null && b.m_biome == biome);
        if (setup == null || setup.m_environments.Count == 0)
        {
            return null;
        }
        float total = 0f;
        foreach (EnvEntry e in setup.m_environments)
        {
            total += e.m_weight;
        }
        float roll = (float)new System.Random((int)(period * 7919 + (int)biome)).NextDouble() * total;
        foreach (EnvEntry e in setup.m_environments)
        {
            roll -= e.m_weight;
            if (roll <= 0f)
            {
                return GetEnv(e.m_environment);
            }
        }
        return GetEnv(setup.m_environments[setup.m_environments.Count - 1].m_environment);
    }

    public EnvSetup GetEnv(string name) => m_environments.Find(e => e != null && e.m_name == name);

    public Heightmap.Biome GetCurrentBiome() => m_currentBiome;

    /// <summary>Night runs from sunset (0.75) to sunrise (0.25).</summary>
    public static bool IsNight() => instance != null && (instance.m_smoothDayFraction < 0.25f || instance.m_smoothDayFraction > 0.75f);
}

/// <summary>A square patch of terrain centred on its transform (m_width * m_scale metres a side); its material is data.</summary>
public class Heightmap : MonoBehaviour
{
    [Flags]
    public enum Biome
    {
        Meadows = 1,
        Swamp = 2,
        Mountain = 4,
        BlackForest = 8,
        Plains = 16,
        AshLands = 32,
        DeepNorth = 64,
        Ocean = 256,
        Mistlands = 512
    }

    private static readonly List<Heightmap> s_heightmaps = new List<Heightmap>();
    public int m_width = 64;
    public float m_scale = 1f;
    public Material m_material;

    private void Awake() => s_heightmaps.Add(this);

    private void OnDestroy() => s_heightmaps.Remove(this);

    /// <summary>The patch under a point, or null.</summary>
    public static Heightmap FindHeightmap(Vector3 point)
    {
        foreach (Heightmap map in s_heightmaps)
        {
            Vector3 c = map.transform.position;
            float half = map.m_width * map.m_scale * 0.5f;
            if (Mathf.Abs(point.x - c.x) <= half && Mathf.Abs(point.z - c.z) <= half)
            {
                return map;
            }
        }
        return null;
    }

    /// <summary>The terrain mask colour a biome is painted with: one channel (or pair) a biome.</summary>
    public static Color32 GetBiomeColor(Biome biome) => biome switch
    {
        Biome.Swamp => new Color32(255, 0, 0, 0),
        Biome.Mountain => new Color32(0, 255, 0, 0),
        Biome.BlackForest => new Color32(0, 0, 255, 0),
        Biome.Plains => new Color32(0, 0, 0, 255),
        Biome.AshLands => new Color32(255, 0, 0, 255),
        Biome.DeepNorth => new Color32(0, 255, 0, 255),
        Biome.Mistlands => new Color32(0, 0, 255, 255),
        _ => new Color32(0, 0, 0, 0)
    };
}

/// <summary>The world's shape from its seed: biomes by distance from the centre and large noise patches, heights by biome.</summary>
public class WorldGenerator
{
    public static WorldGenerator instance { get; private set; }
    private readonly float m_offsetX;
    private readonly float m_offsetZ;

    public WorldGenerator(int seed)
    {
        System.Random random = new System.Random(seed);
        m_offsetX = random.Next(1000, 50000);
        m_offsetZ = random.Next(1000, 50000);
        instance = this;
    }

    public Heightmap.Biome GetBiome(float wx, float wz)
    {
        float distance = Mathf.Sqrt(wx * wx + wz * wz);
        float sea = Mathf.PerlinNoise((wx + m_offsetZ) * 0.0006f, (wz + m_offsetX) * 0.0006f);
        float patch = Mathf.PerlinNoise((wx + m_offsetX) * 0.0005f, (wz + m_offsetZ) * 0.0005f);
        if (distance > 1000f && sea < 0.3f)
        {
            return Heightmap.Biome.Ocean;
        }
        if (distance < 1000f)
        {
            return Heightmap.Biome.Meadows;
        }
        if (distance < 3000f)
        {
            return patch < 0.42f ? Heightmap.Biome.BlackForest : patch < 0.55f ? Heightmap.Biome.Swamp : Heightmap.Biome.Meadows;
        }
        if (distance < 5000f)
        {
            return patch < 0.45f ? Heightmap.Biome.Plains : patch < 0.55f ? Heightmap.Biome.Swamp : Heightmap.Biome.Mountain;
        }
        if (distance < 7000f)
        {
            return patch < 0.5f ? Heightmap.Biome.Mistlands : Heightmap.Biome.Mountain;
        }
        return wz > 0f ? Heightmap.Biome.DeepNorth : Heightmap.Biome.AshLands;
    }

    /// <summary>The height the ground would have at a point if it were of the given biome (water level 30);
    /// mask.a is the vegetation there.</summary>
    public float GetBiomeHeight(Heightmap.Biome biome, float wx, float wz, out Color mask, bool preGeneration = false, bool shallowOcean = false)
    {
        float x = wx + m_offsetX;
        float z = wz + m_offsetZ;
        float hill = Mathf.PerlinNoise(x * 0.01f, z * 0.01f) + 0.25f * Mathf.PerlinNoise(x * 0.05f, z * 0.05f);
        mask = new Color(0f, 0f, 0f, Mathf.PerlinNoise(x * 0.02f + 300f, z * 0.02f + 300f));
        return biome switch
        {
            Heightmap.Biome.Ocean => (shallowOcean ? 26f : 10f) - 8f * hill,
            Heightmap.Biome.Swamp => 29.5f + 2f * hill,
            Heightmap.Biome.BlackForest => 34f + 14f * hill,
            Heightmap.Biome.Mountain => 80f + 60f * hill,
            Heightmap.Biome.Plains => 33f + 5f * hill,
            Heightmap.Biome.Mistlands => 36f + 25f * hill,
            Heightmap.Biome.AshLands => 34f + 10f * hill,
            Heightmap.Biome.DeepNorth => 40f + 12f * hill,
            _ => 32f + 8f * hill
        };
    }

    public float GetHeight(float wx, float wz) => GetBiomeHeight(GetBiome(wx, wz), wx, wz, out _);

    /// <summary>Low values are deep forest, high values open ground.</summary>
    public static float GetForestFactor(Vector3 pos) => Mathf.PerlinNoise(pos.x * 0.004f + 100f, pos.z * 0.004f + 100f) * 1.5f;
}

/// <summary>Zones: the location prefabs, the water level, the world's global keys and the ground height.</summary>
public class ZoneSystem : MonoBehaviour
{
    public class ZoneLocation
    {
        public SoftReference<GameObject> m_prefab;
    }

    public static ZoneSystem instance;
    public List<ZoneLocation> m_locations = new List<ZoneLocation>();
    public float m_waterLevel = 30f;
    public readonly HashSet<string> m_globalKeys = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

    private void Awake()
    {
        instance = this;
    }

    public bool GetGlobalKey(string name) => m_globalKeys.Contains(name);

    /// <summary>The ground's height under a point, from the world generator.</summary>
    public bool GetSolidHeight(Vector3 p, out float height, int heightMargin = 1000)
    {
        height = p.y;
        if (WorldGenerator.instance == null)
        {
            return false;
        }
        height = WorldGenerator.instance.GetHeight(p.x, p.z);
        return true;
    }
}

/// <summary>The grass and small plants the game scatters, with their rules as data.</summary>
public class ClutterSystem : MonoBehaviour
{
    public class Clutter
    {
        public bool m_enabled = true;
        public GameObject m_prefab;
        public Heightmap.Biome m_biome = Heightmap.Biome.Meadows;
        public int m_amount = 10;
        public bool m_instanced;
        public bool m_onUncleared = true;
        public bool m_snapToWater;
        public bool m_terrainTilt;
        public bool m_inForest;
        public float m_forestTresholdMin;
        public float m_forestTresholdMax = 1f;
        public float m_fractalScale;
        public float m_fractalOffset;
        public float m_fractalTresholdMin = 0.5f;
        public float m_fractalTresholdMax = 1f;
        public float m_minAlt;
        public float m_maxAlt = 1000f;
        public float m_minOceanDepth;
        public float m_maxOceanDepth;
        public float m_minTilt;
        public float m_maxTilt = 18f;
        public float m_minVegetation;
        public float m_maxVegetation;
        public float m_scaleMin = 1f;
        public float m_scaleMax = 1f;
        public float m_randomOffset;
    }

    public List<Clutter> m_clutter = new List<Clutter>();
    public float m_waterLevel = 30f;
    public float m_amountScale = 1f;
    /// <summary>The grass setting: 0 off, 1 low, 2 medium, 3 high.</summary>
    public int m_quality = 3;
}

/// <summary>Draws many copies of one mesh (grass); its settings are data.</summary>
public class InstanceRenderer : MonoBehaviour
{
    public Mesh m_mesh;
    public Material m_material;
    public Vector3 m_scale = Vector3.one;
    public ShadowCastingMode m_shadowCasting = ShadowCastingMode.Off;
}

/// <summary>A dungeon room and the themes rooms belong to.</summary>
public class Room : MonoBehaviour
{
    [Flags]
    public enum Theme
    {
        None = 0,
        SunkenCrypt = 1,
        Cave = 2,
        DvergerTown = 4,
        AshlandRuins = 8,
        FortressRuins = 16,
        Any = SunkenCrypt | Cave | DvergerTown | AshlandRuins | FortressRuins
    }
}

/// <summary>Every dungeon room the game can build from, loaded on demand.</summary>
public static class DungeonDB
{
    public class RoomData
    {
        public SoftReference<GameObject> m_prefab;
        public Room.Theme m_theme;
    }

    public static readonly List<RoomData> m_rooms = new List<RoomData>();

    public static List<RoomData> GetRooms() => m_rooms;
}

/// <summary>A spawn system; its spawn entries are data.</summary>
public class SpawnSystem : MonoBehaviour
{
    public class SpawnData
    {
        public bool m_enabled = true;
        public GameObject m_prefab;
        public Heightmap.Biome m_biome = Heightmap.Biome.Meadows;
        public int m_maxSpawned = 1;
        public float m_spawnInterval = 100f;
        public float m_spawnChance = 100f;
        public int m_groupSizeMin = 1;
        public int m_groupSizeMax = 1;
        public bool m_spawnAtDay = true;
        public bool m_spawnAtNight = true;
        public List<string> m_requiredEnvironments = new List<string>();
        public string m_requiredGlobalKey = "";
        public string m_requiredPersistentEvent = "";
    }
}

/// <summary>A list of spawn entries, kept on a prefab.</summary>
public class SpawnSystemList : MonoBehaviour
{
    public List<SpawnSystem.SpawnData> m_spawners = new List<SpawnSystem.SpawnData>();
}
