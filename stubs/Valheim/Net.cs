// Stand-in for the game: the network session, world clock, prefab registry and world objects (ZDOs).
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

/// <summary>The session: world name and the world clock, which advances with the frames.</summary>
public class ZNet : MonoBehaviour
{
    public static ZNet instance;
    public string m_worldName = "World";
    public long m_worldUID = 1;
    /// <summary>World time in seconds.</summary>
    public double m_netTime = 2040.0;

    void Awake() { instance = this; }

    void Update() { m_netTime += Time.deltaTime; }

    public string GetWorldName() { return m_worldName; }
    public long GetWorldUID() { return m_worldUID; }
    public double GetTimeSeconds() { return m_netTime; }
    public void SetNetTime(double time) { m_netTime = time; }
}

/// <summary>The registry of network prefabs, looked up by name hash.</summary>
public class ZNetScene : MonoBehaviour
{
    public static ZNetScene instance;
    public List<GameObject> m_prefabs = new List<GameObject>();
    public Dictionary<int, GameObject> m_namedPrefabs = new Dictionary<int, GameObject>();

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake()
    {
        instance = this;
        foreach (GameObject go in m_prefabs)
        {
            if (go != null) m_namedPrefabs[go.name.GetStableHashCode()] = go;
        }
    }

    public GameObject GetPrefab(string name) { return GetPrefab(name.GetStableHashCode()); }

    public GameObject GetPrefab(int hash)
    {
        return m_namedPrefabs.TryGetValue(hash, out GameObject go) ? go : null;
    }
}

/// <summary>Links a world object to its ZDO.</summary>
public class ZNetView : MonoBehaviour
{
    /// <summary>A ZDO to take over at the next Awake (an object loaded from its saved ZDO).</summary>
    public static ZDO m_initZDO;

    [NonSerialized]
    public ZDO m_zdo;

    void Awake()
    {
        m_zdo = m_initZDO ?? new ZDO(Utils.GetPrefabName(gameObject).GetStableHashCode());
        m_initZDO = null;
    }

    public ZDO GetZDO() { return m_zdo; }
    public bool IsValid() { return m_zdo != null; }
    public bool IsOwner() { return true; }
    public void ClaimOwnership() { }
}

/// <summary>A world object's saved data: its prefab and typed values by name hash.</summary>
public class ZDO
{
    int m_prefab;
    readonly Dictionary<int, object> m_values = new Dictionary<int, object>();

    public ZDO(int prefab) { m_prefab = prefab; }

    public int GetPrefab() { return m_prefab; }
    public void SetPrefab(int prefab) { m_prefab = prefab; }

    public void Set(string name, string value) { m_values[name.GetStableHashCode()] = value; }
    public void Set(int hash, bool value) { m_values[hash] = value; }

    T Get<T>(int hash, T fallback) { return m_values.TryGetValue(hash, out object v) && v is T t ? t : fallback; }

    public string GetString(string name, string defaultValue = "") { return Get(name.GetStableHashCode(), defaultValue); }
    public bool GetBool(int hash, bool defaultValue = false) { return Get(hash, defaultValue); }
}
