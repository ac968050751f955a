// Stand-in for the BepInEx loader: the plug-in attribute, the plug-in base class and the root folder.
using System;
using System.IO;
using System.Reflection;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx;

/// <summary>Folders the loader uses. The host may set the root before loading a plug-in.</summary>
public static class Paths
{
    static string s_root;

    /// <summary>The BepInEx folder; defaults to "BepInEx" under the process's current folder.</summary>
    public static string BepInExRootPath
    {
        get { return s_root ?? Path.Combine(Directory.GetCurrentDirectory(), "BepInEx"); }
        set { s_root = value; }
    }

    /// <summary>Where each plug-in's &lt;GUID&gt;.cfg lives.</summary>
    public static string ConfigPath => Path.Combine(BepInExRootPath, "config");
}

/// <summary>Marks a plug-in class: its unique id, display name and version.</summary>
[AttributeUsage(AttributeTargets.Class, AllowMultiple = false)]
public class BepInPlugin : Attribute
{
    public string GUID { get; }
    public string Name { get; }
    public string Version { get; }

    public BepInPlugin(string GUID, string Name, string Version)
    {
        this.GUID = GUID;
        this.Name = Name;
        this.Version = Version;
    }
}

/// <summary>Base of every plug-in: its config file and log source are ready before Awake.</summary>
public abstract class BaseUnityPlugin : MonoBehaviour
{
    public ConfigFile Config { get; }
    public ManualLogSource Logger { get; }

    protected BaseUnityPlugin()
    {
        var meta = GetType().GetCustomAttribute<BepInPlugin>()
            ?? throw new InvalidOperationException(GetType().FullName + " has no [BepInPlugin] attribute");
        Logger = new ManualLogSource(meta.Name);
        Config = new ConfigFile(Path.Combine(Paths.ConfigPath, meta.GUID + ".cfg"), meta);
    }
}
