// Stand-in for BepInEx's ConfigFile: bound settings kept in a real .cfg file, unknown keys kept as orphans.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace BepInEx.Configuration;

public class SettingChangedEventArgs : EventArgs
{
    public SettingChangedEventArgs(ConfigEntryBase changedSetting) => ChangedSetting = changedSetting;

    public ConfigEntryBase ChangedSetting { get; }
}

/// <summary>
/// BepInEx's ConfigFile implements IDictionary&lt;ConfigDefinition, ConfigEntryBase&gt;; this stub
/// offers only enumeration, the indexer getter, ContainsKey and Remove.
/// </summary>
public class ConfigFile : IEnumerable<KeyValuePair<ConfigDefinition, ConfigEntryBase>>
{
    private readonly object ioLock = new object();
    private readonly BepInPlugin owner;
    private bool reading;

    public ConfigFile(string configPath, bool saveOnInit) : this(configPath, saveOnInit, null)
    {
    }

    public ConfigFile(string configPath, bool saveOnInit, BepInPlugin ownerMetadata)
    {
        ConfigFilePath = Path.GetFullPath(configPath ?? throw new ArgumentNullException(nameof(configPath)));
        owner = ownerMetadata;
        if (File.Exists(ConfigFilePath)) Reload();
        else if (saveOnInit) Save();
    }

    public string ConfigFilePath { get; }
    public bool SaveOnConfigSet { get; set; } = true;

    public event EventHandler<SettingChangedEventArgs> SettingChanged;

    protected Dictionary<ConfigDefinition, ConfigEntryBase> Entries { get; } = new Dictionary<ConfigDefinition, ConfigEntryBase>();

    // Lines of the file that no Bind has claimed (yet); plug-ins read this by reflection to move old keys.
    protected Dictionary<ConfigDefinition, string> OrphanedEntries { get; } = new Dictionary<ConfigDefinition, string>();

    public ConfigEntryBase this[ConfigDefinition key]
    {
        get
        {
            lock (ioLock) return Entries[key];
        }
    }

    public bool ContainsKey(ConfigDefinition key)
    {
        lock (ioLock) return Entries.ContainsKey(key);
    }

    public bool Remove(ConfigDefinition key)
    {
        lock (ioLock) return Entries.Remove(key);
    }

    public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        => Bind(new ConfigDefinition(section, key), defaultValue, new ConfigDescription(description));

    public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription = null)
        => Bind(new ConfigDefinition(section, key), defaultValue, configDescription);

    public ConfigEntry<T> Bind<T>(ConfigDefinition configDefinition, T defaultValue, ConfigDescription configDescription = null)
    {
        lock (ioLock)
        {
            if (Entries.TryGetValue(configDefinition, out ConfigEntryBase bound))
                return bound as ConfigEntry<T> ?? throw new InvalidOperationException($"{configDefinition} is already bound as {bound.SettingType.Name}");
            var entry = new ConfigEntry<T>(this, configDefinition, defaultValue, configDescription);
            Entries[configDefinition] = entry;
            // A value the file already holds wins over the default.
            if (OrphanedEntries.TryGetValue(configDefinition, out string text))
            {
                reading = true;
                try { entry.SetSerializedValue(text); }
                finally { reading = false; }
                OrphanedEntries.Remove(configDefinition);
            }
            if (SaveOnConfigSet) Save();
            return entry;
        }
    }

    // Reads the file again: bound settings take its values, every other key becomes an orphan.
    public void Reload()
    {
        // BepInEx raises a ConfigReloaded event once a reload finishes; this stub has no such
        // event.
        lock (ioLock)
        {
            OrphanedEntries.Clear();
            if (!File.Exists(ConfigFilePath)) return;
            string section = "";
            reading = true;
            try
            {
                foreach (string raw in File.ReadAllLines(ConfigFilePath))
                {
                    string line = raw.Trim();
                    if (line.Length == 0 || line.StartsWith("#")) continue;
                    if (line.StartsWith("[") && line.EndsWith("]"))
                    {
                        section = line.Substring(1, line.Length - 2).Trim();
                        continue;
                    }
                    int eq = line.IndexOf('=');
                    if (eq < 0) continue;
                    ConfigDefinition def;
                    try { def = new ConfigDefinition(section, line.Substring(0, eq).Trim()); }
                    catch (ArgumentException) { continue; }   // a line no setting could have written
                    string value = line.Substring(eq + 1).Trim();
                    if (Entries.TryGetValue(def, out ConfigEntryBase entry)) entry.SetSerializedValue(value);
                    else OrphanedEntries[def] = value;
                }
            }
            finally { reading = false; }
        }
    }

    // Writes every bound setting with its description, then the orphans, section by section.
    public void Save()
    {
        lock (ioLock)
        {
            var text = new StringWriter { NewLine = "\n" };
            if (owner != null)
            {
                text.WriteLine($"## Settings file was created by plugin {owner.Name} v{owner.Version}");
                text.WriteLine("## Plugin GUID: " + owner.GUID);
            }
            var sections = Entries.Keys.Select(d => d.Section).Concat(OrphanedEntries.Keys.Select(d => d.Section))
                .Distinct().OrderBy(s => s, StringComparer.Ordinal);
            foreach (string section in sections)
            {
                text.WriteLine();
                text.WriteLine($"[{section}]");
                foreach (var kv in Entries.Where(kv => kv.Key.Section == section))
                {
                    text.WriteLine();
                    kv.Value.WriteDescription(text);
                    text.WriteLine($"{kv.Key.Key} = {kv.Value.GetSerializedValue()}");
                }
                foreach (var kv in OrphanedEntries.Where(kv => kv.Key.Section == section))
                {
                    text.WriteLine();
                    text.WriteLine($"{kv.Key.Key} = {kv.Value}");
                }
            }
            string dir = Path.GetDirectoryName(ConfigFilePath);
            if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
            File.WriteAllText(ConfigFilePath, text.ToString(), new UTF8Encoding(false));
        }
    }

    internal void OnSettingChanged(object sender, ConfigEntryBase changed)
    {
        // BepInEx saves first and then calls each SettingChanged handler inside its own try/catch
        // that logs errors. Here the event fires before the save, so a throwing handler propagates
        // out of the Value setter and the save is skipped.
        SettingChanged?.Invoke(sender, new SettingChangedEventArgs(changed));
        // Values that come from the file itself need no write back.
        if (SaveOnConfigSet && !reading) Save();
    }

    public IEnumerator<KeyValuePair<ConfigDefinition, ConfigEntryBase>> GetEnumerator()
    {
        lock (ioLock) return Entries.ToList().GetEnumerator();
    }

    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
}
