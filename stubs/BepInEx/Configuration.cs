// Stand-in for BepInEx configuration: a .cfg file of sections and keys, bound to typed, clamped entries.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;

namespace BepInEx.Configuration;

/// <summary>Where a setting lives in its file: a section and a key.</summary>
public class ConfigDefinition
{
    public string Section { get; }
    public string Key { get; }

    /// <summary>
    /// No check is made on the names here. Real BepInEx throws for a null section or key, for
    /// surrounding whitespace and for characters such as '=', '[', ']' or a newline.
    /// </summary>
    public ConfigDefinition(string section, string key)
    {
        Section = section;
        Key = key;
    }

    public override string ToString() => Section + "." + Key;
}

/// <summary>A setting's text for the file and the values it accepts.</summary>
public class ConfigDescription
{
    public string Description { get; }
    public AcceptableValueBase AcceptableValues { get; }

    public ConfigDescription(string description, AcceptableValueBase acceptableValues = null)
    {
        // A null description becomes empty text in this stub. The real ConfigDescription throws
        // ArgumentNullException.
        Description = description ?? "";
        AcceptableValues = acceptableValues;
    }
}

/// <summary>Limits on a setting's values.</summary>
public abstract class AcceptableValueBase
{
    /// <summary>The nearest acceptable value to the one given.</summary>
    public abstract object Clamp(object value);

    /// <summary>The comment line written above the setting.</summary>
    public abstract string ToDescriptionString();
}

/// <summary>Keeps a value between MinValue and MaxValue.</summary>
public class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
{
    public T MinValue { get; }
    public T MaxValue { get; }

    public AcceptableValueRange(T minValue, T maxValue)
    {
        if (minValue.CompareTo(maxValue) > 0)
        {
            throw new ArgumentException("minValue must not be above maxValue");
        }
        MinValue = minValue;
        MaxValue = maxValue;
    }

    public override object Clamp(object value)
    {
        if (MinValue.CompareTo(value) > 0)
        {
            return MinValue;
        }
        if (MaxValue.CompareTo(value) < 0)
        {
            return MaxValue;
        }
        return value;
    }

    public override string ToDescriptionString() =>
        "# Acceptable value range: From " + ConfigFile.Format(MinValue) + " to " + ConfigFile.Format(MaxValue);
}

/// <summary>A bound setting, untyped: what the file needs to write it.</summary>
public abstract class ConfigEntryBase
{
    public ConfigFile ConfigFile { get; }
    public ConfigDefinition Definition { get; }
    public ConfigDescription Description { get; }
    public Type SettingType { get; }
    public object DefaultValue { get; }

    public abstract object BoxedValue { get; }

    protected ConfigEntryBase(ConfigFile file, ConfigDefinition definition, Type type, object defaultValue, ConfigDescription description)
    {
        ConfigFile = file;
        Definition = definition;
        SettingType = type;
        DefaultValue = defaultValue;
        Description = description ?? new ConfigDescription("");
    }

    internal object ClampBoxed(object value) =>
        Description.AcceptableValues == null ? value : Description.AcceptableValues.Clamp(value);
}

/// <summary>A bound setting of type T; setting Value clamps it and saves the file.</summary>
public sealed class ConfigEntry<T> : ConfigEntryBase
{
    T m_value;

    internal ConfigEntry(ConfigFile file, ConfigDefinition definition, T defaultValue, ConfigDescription description)
        : base(file, definition, typeof(T), defaultValue, description)
    {
        m_value = (T)ClampBoxed(defaultValue);
    }

    public override object BoxedValue => m_value;

    public T Value
    {
        get { return m_value; }
        set
        {
            T v = (T)ClampBoxed(value);
            if (EqualityComparer<T>.Default.Equals(v, m_value))
            {
                return;
            }
            m_value = v;
            // The file is saved on every change. This stub raises no SettingChanged event, which
            // real BepInEx raises before saving.
            ConfigFile.Save();
        }
    }

    internal void Load(T value)
    {
        m_value = (T)ClampBoxed(value);
    }
}

/// <summary>
/// One plug-in's settings file. The existing file is read when it is made; every Bind and every
/// change of a value writes the whole file again, keeping settings read from it but not bound.
/// </summary>
public class ConfigFile
{
    readonly BepInPlugin m_owner;
    readonly List<ConfigEntryBase> m_entries = new List<ConfigEntryBase>();
    /// <summary>Values read from the file, keyed "section\nkey", in file order.</summary>
    readonly Dictionary<string, string> m_read = new Dictionary<string, string>();
    readonly List<(string Section, string Key)> m_readOrder = new List<(string Section, string Key)>();

    public string ConfigFilePath { get; }

    public ConfigFile(string configPath, BepInPlugin owner = null)
    {
        ConfigFilePath = configPath;
        m_owner = owner;
        if (File.Exists(configPath))
        {
            Read(File.ReadAllLines(configPath));
        }
    }

    public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description) =>
        Bind(section, key, defaultValue, new ConfigDescription(description));

    /// <summary>
    /// Any T is bound in this stub. Real BepInEx throws ArgumentException for a type its TOML
    /// converter cannot handle, while here such values are read through Convert.ChangeType.
    /// </summary>
    public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription = null)
    {
        foreach (ConfigEntryBase e in m_entries)
        {
            if (e.Definition.Section == section && e.Definition.Key == key)
            {
                return e as ConfigEntry<T> ?? throw new ArgumentException(
                    "Setting " + e.Definition + " is already bound as " + e.SettingType.Name);
            }
        }
        var entry = new ConfigEntry<T>(this, new ConfigDefinition(section, key), defaultValue, configDescription);
        if (m_read.TryGetValue(section + "\n" + key, out string raw) && TryParse(raw, out T parsed))
        {
            entry.Load(parsed);
        }
        m_entries.Add(entry);
        // Every Bind saves the whole file in this stub. Real BepInEx saves on Bind only while
        // SaveOnConfigSet is true, which it is by default.
        Save();
        return entry;
    }

    void Read(string[] lines)
    {
        string section = "";
        foreach (string l in lines)
        {
            string line = l.Trim();
            if (line.Length == 0 || line.StartsWith("#"))
            {
                continue;
            }
            if (line.StartsWith("[") && line.EndsWith("]"))
            {
                section = line.Substring(1, line.Length - 2).Trim();
                continue;
            }
            int eq = line.IndexOf('=');
            if (eq < 0)
            {
                continue;
            }
            string key = line.Substring(0, eq).Trim();
            string id = section + "\n" + key;
            if (!m_read.ContainsKey(id))
            {
                m_readOrder.Add((section, key));
            }
            m_read[id] = line.Substring(eq + 1).Trim();
        }
    }

    /// <summary>Writes every bound setting, and every unbound one read from the file, by section.</summary>
    public void Save()
    {
        var bySection = new SortedDictionary<string, List<string>>(StringComparer.Ordinal);
        List<string> Block(string s)
        {
            if (!bySection.TryGetValue(s, out var b))
            {
                bySection[s] = b = new List<string>();
            }
            return b;
        }
        var bound = new HashSet<string>();
        foreach (ConfigEntryBase e in m_entries)
        {
            bound.Add(e.Definition.Section + "\n" + e.Definition.Key);
            List<string> b = Block(e.Definition.Section);
            foreach (string d in e.Description.Description.Split('\n'))
            {
                b.Add("## " + d.TrimEnd('\r'));
            }
            b.Add("# Setting type: " + e.SettingType.Name);
            b.Add("# Default value: " + Format(e.DefaultValue));
            if (e.Description.AcceptableValues != null)
            {
                b.Add(e.Description.AcceptableValues.ToDescriptionString());
            }
            b.Add(e.Definition.Key + " = " + Format(e.BoxedValue));
            b.Add("");
        }
        foreach (var (section, key) in m_readOrder)
        {
            if (!bound.Contains(section + "\n" + key))
            {
                List<string> b = Block(section);
                b.Add(key + " = " + m_read[section + "\n" + key]);
                b.Add("");
            }
        }
        var text = new StringBuilder();
        if (m_owner != null)
        {
            text.Append("## Settings file was created by plugin ").Append(m_owner.Name).Append(" v").Append(m_owner.Version).Append('\n');
            text.Append("## Plugin GUID: ").Append(m_owner.GUID).Append("\n\n");
        }
        foreach (var pair in bySection)
        {
            text.Append('[').Append(pair.Key).Append("]\n\n");
            foreach (string line in pair.Value)
            {
                text.Append(line).Append('\n');
            }
        }
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(ConfigFilePath)));
        File.WriteAllText(ConfigFilePath, text.ToString());
    }

    /// <summary>A value as the file writes it (invariant culture, lower-case booleans, escaped strings).</summary>
    internal static string Format(object value)
    {
        switch (value)
        {
            case null:
                return "";
            case string s:
                return s.Replace("\\", "\\\\").Replace("\n", "\\n").Replace("\r", "\\r").Replace("\t", "\\t");
            case bool b:
                return b ? "true" : "false";
            case IFormattable f:
                return f.ToString(null, CultureInfo.InvariantCulture);
            default:
                return value.ToString();
        }
    }

    static bool TryParse<T>(string raw, out T value)
    {
        value = default;
        Type t = typeof(T);
        try
        {
            object v;
            if (t == typeof(string))
            {
                v = Unescape(raw);
            }
            else if (t == typeof(bool))
            {
                v = bool.Parse(raw);
            }
            else if (t.IsEnum)
            {
                v = Enum.Parse(t, raw, true);
            }
            else
            {
                v = Convert.ChangeType(raw, t, CultureInfo.InvariantCulture);
            }
            value = (T)v;
            return true;
        }
        catch (Exception e) when (e is FormatException || e is ArgumentException || e is OverflowException || e is InvalidCastException)
        {
            return false;
        }
    }

    static string Unescape(string s)
    {
        if (s.IndexOf('\\') < 0)
        {
            return s;
        }
        var b = new StringBuilder(s.Length);
        for (int i = 0; i < s.Length; i++)
        {
            char c = s[i];
            if (c == '\\' && i + 1 < s.Length)
            {
                char n = s[++i];
                b.Append(n == 'n' ? '\n' : n == 'r' ? '\r' : n == 't' ? '\t' : n);
            }
            else
            {
                b.Append(c);
            }
        }
        return b.ToString();
    }
}
