// Stand-in for BepInEx's ConfigEntryBase and ConfigEntry<T>: one bound setting, clamped, with change events.
using System;
using System.IO;
using BepInEx.Logging;

namespace BepInEx.Configuration;

public abstract class ConfigEntryBase
{
    private static readonly ManualLogSource Log = new ManualLogSource("BepInEx");

    protected internal ConfigEntryBase(ConfigFile configFile, ConfigDefinition definition, Type settingType, object defaultValue, ConfigDescription description)
    {
        if (!TomlTypeConverter.CanConvert(settingType)) throw new ArgumentException($"a setting of type {settingType.Name} cannot be kept in a config file");
        if (description?.AcceptableValues != null && !settingType.IsAssignableFrom(description.AcceptableValues.ValueType))
            throw new ArgumentException($"the acceptable values are {description.AcceptableValues.ValueType.Name}, the setting is {settingType.Name}");
        ConfigFile = configFile;
        Definition = definition;
        SettingType = settingType;
        Description = description ?? ConfigDescription.Empty;
        DefaultValue = ClampValue(defaultValue);
    }

    public ConfigFile ConfigFile { get; }
    public ConfigDefinition Definition { get; }
    public ConfigDescription Description { get; }
    public Type SettingType { get; }
    public object DefaultValue { get; }
    public abstract object BoxedValue { get; set; }

    public string GetSerializedValue() => TomlTypeConverter.ConvertToString(BoxedValue, SettingType);

    // As the loader does, text that does not parse is logged and the value stays as it was.
    public void SetSerializedValue(string value)
    {
        try
        {
            BoxedValue = TomlTypeConverter.ConvertToValue(value, SettingType);
        }
        catch (Exception e)
        {
            Log.LogWarning($"Config value of setting \"{Definition}\" could not be parsed and will be ignored. Reason: {e.Message}; Value: {value}");
        }
    }

    protected object ClampValue(object value)
        => Description.AcceptableValues != null ? Description.AcceptableValues.Clamp(value) : value;

    protected void OnSettingChanged(object sender) => ConfigFile.OnSettingChanged(sender, this);

    internal void WriteDescription(TextWriter writer)
    {
        if (Description.Description.Length > 0)
            writer.WriteLine("## " + Description.Description.Replace("\r", "").Replace("\n", "\n## "));
        writer.WriteLine("# Setting type: " + SettingType.Name);
        writer.WriteLine("# Default value: " + TomlTypeConverter.ConvertToString(DefaultValue, SettingType));
        // For an enum marked [Flags], BepInEx also writes a line saying that several values may be
        // set at once, separated by commas; this stub writes only the list of names.
        if (Description.AcceptableValues != null) writer.WriteLine(Description.AcceptableValues.ToDescriptionString());
        else if (SettingType.IsEnum) writer.WriteLine("# Acceptable values: " + string.Join(", ", Enum.GetNames(SettingType)));
    }
}

public sealed class ConfigEntry<T> : ConfigEntryBase
{
    private T value;

    internal ConfigEntry(ConfigFile configFile, ConfigDefinition definition, T defaultValue, ConfigDescription description)
        : base(configFile, definition, typeof(T), defaultValue, description)
    {
        value = (T)DefaultValue;
    }

    public event EventHandler SettingChanged;

    public T Value
    {
        get => value;
        set
        {
            T clamped = (T)ClampValue(value);
            // Setting the same value again is no change: no event, no save.
            if (Equals(this.value, clamped)) return;
            this.value = clamped;
            SettingChanged?.Invoke(this, EventArgs.Empty);
            OnSettingChanged(this);
        }
    }

    public override object BoxedValue
    {
        get => Value;
        set => Value = (T)value;
    }
}
