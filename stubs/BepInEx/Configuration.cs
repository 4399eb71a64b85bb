// Stand-in for the mod loader's settings files (BepInEx.Configuration): bound entries kept in a plain .cfg file.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using BepInEx.Logging;

namespace BepInEx.Configuration;

public sealed class ConfigDefinition : IEquatable<ConfigDefinition>
{
    public string Section { get; }
    public string Key { get; }

    public ConfigDefinition(string section, string key)
    {
        Check(section, nameof(section));
        Check(key, nameof(key));
        Section = section;
        Key = key;
    }

    private static void Check(string value, string what)
    {
        if (value == null) throw new ArgumentNullException(what);
        if (value != value.Trim() || value.IndexOfAny(new[] { '=', '\n', '\t', '\\', '"', '\'', '[', ']' }) >= 0)
            throw new ArgumentException($"Cannot use whitespace at the ends or any of = \\n \\t \\ \" ' [ ] in a setting's {what}: '{value}'");
    }

    public bool Equals(ConfigDefinition other) => other is not null && Section == other.Section && Key == other.Key;
    public override bool Equals(object obj) => Equals(obj as ConfigDefinition);
    public override int GetHashCode() => HashCode.Combine(Section, Key);
    public static bool operator ==(ConfigDefinition a, ConfigDefinition b) => a is null ? b is null : a.Equals(b);
    public static bool operator !=(ConfigDefinition a, ConfigDefinition b) => !(a == b);
    public override string ToString() => Section + "." + Key;
}

public class ConfigDescription
{
    public string Description { get; }
    public AcceptableValueBase AcceptableValues { get; }

    /// <summary>
    /// The tags argument is dropped in this stub, while BepInEx keeps it as the description's Tags
    /// property.
    /// </summary>
    public ConfigDescription(string description, AcceptableValueBase acceptableValues = null, params object[] tags)
    {
        Description = description ?? throw new ArgumentNullException(nameof(description));
        AcceptableValues = acceptableValues;
    }

    public static ConfigDescription Empty { get; } = new ConfigDescription("");
}

public abstract class AcceptableValueBase
{
    public Type ValueType { get; }

    protected AcceptableValueBase(Type valueType) { ValueType = valueType; }

    /// <summary>
    /// BepInEx's AcceptableValueBase also declares an abstract IsValid check, which this stub
    /// lacks, so only Clamp is available here.
    /// </summary>
    public abstract object Clamp(object value);
    public abstract string ToDescriptionString();
}

public class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
{
    public virtual T MinValue { get; }
    public virtual T MaxValue { get; }

    public AcceptableValueRange(T minValue, T maxValue) : base(typeof(T))
    {
        if (maxValue == null) throw new ArgumentNullException(nameof(maxValue));
        if (minValue == null) throw new ArgumentNullException(nameof(minValue));
        if (minValue.CompareTo(maxValue) >= 0) throw new ArgumentException("minValue has to be lower than maxValue");
        MinValue = minValue;
        MaxValue = maxValue;
    }

    public override object Clamp(object value)
    {
        if (MinValue.CompareTo(value) > 0) return MinValue;
        if (MaxValue.CompareTo(value) < 0) return MaxValue;
        return value;
    }

    public override string ToDescriptionString() =>
        $"# Acceptable value range: From {TomlTypeConverter.ConvertToString(MinValue, typeof(T))} to {TomlTypeConverter.ConvertToString(MaxValue, typeof(T))}";
}

public abstract class ConfigEntryBase
{
    public ConfigFile ConfigFile { get; }
    public ConfigDefinition Definition { get; }
    public ConfigDescription Description { get; }
    public Type SettingType { get; }
    public object DefaultValue { get; }
    public abstract object BoxedValue { get; set; }

    protected internal ConfigEntryBase(ConfigFile configFile, ConfigDefinition definition, Type settingType, object defaultValue,
        ConfigDescription configDescription)
    {
        ConfigFile = configFile ?? throw new ArgumentNullException(nameof(configFile));
        Definition = definition ?? throw new ArgumentNullException(nameof(definition));
        SettingType = settingType ?? throw new ArgumentNullException(nameof(settingType));
        Description = configDescription ?? ConfigDescription.Empty;
        if (Description.AcceptableValues != null && !SettingType.IsAssignableFrom(Description.AcceptableValues.ValueType))
            throw new ArgumentException("configDescription.AcceptableValues is for a different type than the setting's");
        DefaultValue = defaultValue;
    }

    public string GetSerializedValue() => TomlTypeConverter.ConvertToString(BoxedValue, SettingType);

    public void SetSerializedValue(string value)
    {
        try
        {
            BoxedValue = TomlTypeConverter.ConvertToValue(value, SettingType);
        }
        catch (Exception e)
        {
            ConfigFile.Log.LogWarning($"Config value of setting \"{Definition}\" could not be parsed and will be ignored. Reason: {e.Message}; Value: {value}");
        }
    }

    protected T ClampValue<T>(T value)
    {
        if (Description.AcceptableValues != null) return (T)Description.AcceptableValues.Clamp(value);
        return value;
    }

    /// <summary>
    /// BepInEx raises the entry's own SettingChanged event at this point; this stub has no such
    /// event and only tells the file.
    /// </summary>
    protected void OnSettingChanged(object sender) => ConfigFile.OnSettingChanged(sender, this);

    public void WriteDescription(TextWriter writer)
    {
        if (!string.IsNullOrEmpty(Description.Description))
            foreach (string line in Description.Description.Replace("\r\n", "\n").Split('\n'))
                writer.WriteLine("## " + line);
        writer.WriteLine("# Setting type: " + SettingType.Name);
        writer.WriteLine("# Default value: " + TomlTypeConverter.ConvertToString(DefaultValue, SettingType));
        if (Description.AcceptableValues != null)
        {
            writer.WriteLine(Description.AcceptableValues.ToDescriptionString());
        }
        else if (SettingType.IsEnum)
        {
            writer.WriteLine("# Acceptable values: " + string.Join(", ", Enum.GetNames(SettingType)));
            if (SettingType.IsDefined(typeof(FlagsAttribute), false))
                writer.WriteLine("# Multiple values can be set at the same time by separating them with , (e.g. Debug, Warning)");
        }
    }
}

public sealed class ConfigEntry<T> : ConfigEntryBase
{
    private T m_value;

    internal ConfigEntry(ConfigFile configFile, ConfigDefinition definition, T defaultValue, ConfigDescription configDescription)
        : base(configFile, definition, typeof(T), defaultValue, configDescription)
    {
        m_value = ClampValue(defaultValue);
    }

    public T Value
    {
        get => m_value;
        set
        {
            value = ClampValue(value);
            if (EqualityComparer<T>.Default.Equals(m_value, value)) return;
            m_value = value;
            OnSettingChanged(this);
        }
    }

    public override object BoxedValue
    {
        get => Value;
        set => Value = (T)value;
    }
}

public class ConfigFile
{
    internal static readonly ManualLogSource Log = Logger.CreateLogSource("BepInEx");

    private readonly object m_ioLock = new object();
    private readonly BepInPlugin m_owner;
    private bool m_disableSaving;

    protected Dictionary<ConfigDefinition, ConfigEntryBase> Entries { get; } = new Dictionary<ConfigDefinition, ConfigEntryBase>();
    private Dictionary<ConfigDefinition, string> OrphanedEntries { get; } = new Dictionary<ConfigDefinition, string>();

    public string ConfigFilePath { get; }

    public ConfigFile(string configPath, bool saveOnInit, BepInPlugin ownerMetadata)
    {
        if (configPath == null) throw new ArgumentNullException(nameof(configPath));
        m_owner = ownerMetadata;
        ConfigFilePath = Path.GetFullPath(configPath);
        if (File.Exists(ConfigFilePath)) Reload();
        else if (saveOnInit) Save();
    }

    public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        => Bind(new ConfigDefinition(section, key), defaultValue, new ConfigDescription(description ?? ""));

    public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription = null)
        => Bind(new ConfigDefinition(section, key), defaultValue, configDescription);

    public ConfigEntry<T> Bind<T>(ConfigDefinition configDefinition, T defaultValue, ConfigDescription configDescription = null)
    {
        if (!TomlTypeConverter.CanConvert(typeof(T)))
            throw new ArgumentException($"Type {typeof(T)} is not supported by the config system.");
        lock (m_ioLock)
        {
            if (Entries.TryGetValue(configDefinition, out ConfigEntryBase existing))
                return existing as ConfigEntry<T>
                    ?? throw new InvalidOperationException($"Setting {configDefinition} is already bound with type {existing.SettingType.Name}");

            var entry = new ConfigEntry<T>(this, configDefinition, defaultValue, configDescription);
            Entries[configDefinition] = entry;
            if (OrphanedEntries.TryGetValue(configDefinition, out string fromFile))
            {
                m_disableSaving = true;
                try { entry.SetSerializedValue(fromFile); }
                finally { m_disableSaving = false; }
                OrphanedEntries.Remove(configDefinition);
            }
            // This stub saves after every new binding, while BepInEx saves here only when
            // SaveOnConfigSet is on.
            Save();
            return entry;
        }
    }

    // Reads the file again: every bound entry takes the file's value;
    // keys nobody bound are kept and written back on the next save.
    public void Reload()
    {
        // BepInEx raises a ConfigReloaded event after reading the file; this stub raises none.
        lock (m_ioLock)
        {
            OrphanedEntries.Clear();
            string section = "";
            m_disableSaving = true;
            try
            {
                foreach (string raw in File.ReadAllLines(ConfigFilePath))
                {
                    string line = raw.Trim();
                    if (line.Length == 0 || line.StartsWith("#")) continue;
                    if (line.StartsWith("[") && line.EndsWith("]"))
                    {
                        section = line.Substring(1, line.Length - 2);
                        continue;
                    }
                    int eq = line.IndexOf('=');
                    if (eq < 0) continue;
                    string key = line.Substring(0, eq).Trim();
                    string value = line.Substring(eq + 1).Trim();
                    ConfigDefinition definition;
                    try { definition = new ConfigDefinition(section, key); }
                    catch (ArgumentException) { continue; }
                    if (Entries.TryGetValue(definition, out ConfigEntryBase entry)) entry.SetSerializedValue(value);
                    else OrphanedEntries[definition] = value;
                }
            }
            finally { m_disableSaving = false; }
        }
    }

    public void Save()
    {
        lock (m_ioLock)
        {
            string dir = Path.GetDirectoryName(ConfigFilePath);
            if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
            var text = new StringBuilder();
            using (var writer = new StringWriter(text, CultureInfo.InvariantCulture) { NewLine = "\n" })
            {
                if (m_owner != null)
                {
                    writer.WriteLine($"## Settings file was created by plugin {m_owner.Name} v{m_owner.Version}");
                    writer.WriteLine($"## Plugin GUID: {m_owner.GUID}");
                    writer.WriteLine();
                }
                var all = Entries.Select(e => (def: e.Key, entry: e.Value, value: e.Value.GetSerializedValue()))
                    .Concat(OrphanedEntries.Select(o => (def: o.Key, entry: (ConfigEntryBase)null, value: o.Value)));
                foreach (var section in all.GroupBy(x => x.def.Section).OrderBy(g => g.Key, StringComparer.Ordinal))
                {
                    writer.WriteLine("[" + section.Key + "]");
                    foreach (var item in section.OrderBy(x => x.def.Key, StringComparer.Ordinal))
                    {
                        writer.WriteLine();
                        item.entry?.WriteDescription(writer);
                        writer.WriteLine(item.def.Key + " = " + item.value);
                    }
                    writer.WriteLine();
                }
            }
            File.WriteAllText(ConfigFilePath, text.ToString(), new UTF8Encoding(false));
        }
    }

    /// <summary>
    /// This stub only saves, and skips that while a reload or a bind from the file holds
    /// m_disableSaving. BepInEx also raises the file's SettingChanged event and saves only when
    /// SaveOnConfigSet is on.
    /// </summary>
    internal void OnSettingChanged(object sender, ConfigEntryBase changedEntry)
    {
        if (changedEntry == null) throw new ArgumentNullException(nameof(changedEntry));
        if (!m_disableSaving) Save();
    }
}

// Values as text, in the invariant culture.
public static class TomlTypeConverter
{
    /// <summary>
    /// Only string, bool, int and float, plus enums, are converted here. BepInEx also converts the
    /// other numeric types, such as double and long, so binding those throws in this stub but not
    /// in BepInEx.
    /// </summary>
    private static readonly Dictionary<Type, (Func<object, string> toText, Func<string, object> fromText)> s_converters = new()
    {
        [typeof(string)] = (o => Escape((string)o), s => Unescape(Unquote(s))),
        [typeof(bool)] = (o => ((bool)o).ToString().ToLowerInvariant(), s => bool.Parse(s)),
        [typeof(int)] = (o => ((int)o).ToString(CultureInfo.InvariantCulture), s => int.Parse(s, CultureInfo.InvariantCulture)),
        [typeof(float)] = (o => ((float)o).ToString(CultureInfo.InvariantCulture), s => float.Parse(s, NumberStyles.Float, CultureInfo.InvariantCulture)),
    };

    public static bool CanConvert(Type type) => type.IsEnum || s_converters.ContainsKey(type);

    public static string ConvertToString(object value, Type valueType)
    {
        if (valueType.IsEnum) return value.ToString();
        if (!s_converters.TryGetValue(valueType, out var c)) throw new InvalidOperationException($"Cannot convert from type {valueType}");
        return c.toText(value);
    }

    public static object ConvertToValue(string value, Type valueType)
    {
        if (valueType.IsEnum) return Enum.Parse(valueType, value, true);
        if (!s_converters.TryGetValue(valueType, out var c)) throw new InvalidOperationException($"Cannot convert to type {valueType}");
        return c.fromText(value);
    }

    private static string Unquote(string s) =>
        s.Length >= 2 && s[0] == '"' && s[s.Length - 1] == '"' ? s.Substring(1, s.Length - 2) : s;

    /// <summary>
    /// This stub escapes only backslash, newline, carriage return, tab and double quote, while
    /// BepInEx also escapes further control characters.
    /// </summary>
    private static string Escape(string s)
    {
        if (string.IsNullOrEmpty(s)) return "";
        var sb = new StringBuilder(s.Length + 2);
        foreach (char c in s)
        {
            switch (c)
            {
                case '\\': sb.Append(@"\\"); break;
                case '\n': sb.Append(@"\n"); break;
                case '\r': sb.Append(@"\r"); break;
                case '\t': sb.Append(@"\t"); break;
                case '"': sb.Append("\\\""); break;
                default: sb.Append(c); break;
            }
        }
        return sb.ToString();
    }

    private static string Unescape(string s)
    {
        if (s.IndexOf('\\') < 0) return s;
        var sb = new StringBuilder(s.Length);
        for (int i = 0; i < s.Length; i++)
        {
            char c = s[i];
            if (c != '\\' || i + 1 >= s.Length) { sb.Append(c); continue; }
            char n = s[++i];
            switch (n)
            {
                case 'n': sb.Append('\n'); break;
                case 'r': sb.Append('\r'); break;
                case 't': sb.Append('\t'); break;
                case '\\': sb.Append('\\'); break;
                case '"': sb.Append('"'); break;
                default: sb.Append('\\').Append(n); break;
            }
        }
        return sb.ToString();
    }
}
