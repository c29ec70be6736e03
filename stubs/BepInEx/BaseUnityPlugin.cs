// Stand-in for BepInEx's BaseUnityPlugin and plug-in attributes: a MonoBehaviour with the loader's Logger and Config.
using System;
using System.IO;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx;

public abstract class BaseUnityPlugin : MonoBehaviour
{
    private ManualLogSource logger;
    private ConfigFile config;
    private readonly BepInPlugin info;

    // Logger and Config are made on first use, so a host that sets Paths after constructing the plug-in
    // still gets its folders.
    protected BaseUnityPlugin()
    {
        info = GetType().GetCustomAttributes(typeof(BepInPlugin), true) is BepInPlugin[] { Length: > 0 } found
            ? found[0]
            : new BepInPlugin(GetType().FullName, GetType().Name, "0.0.0");
    }

    public ManualLogSource Logger => logger ??= new ManualLogSource(info.Name);

    public ConfigFile Config => config ??= new ConfigFile(Path.Combine(Paths.ConfigPath, info.GUID + ".cfg"), false, info);
}

[AttributeUsage(AttributeTargets.Class)]
public class BepInPlugin : Attribute
{
    public BepInPlugin(string GUID, string Name, string Version)
    {
        this.GUID = GUID;
        this.Name = Name;
        this.Version = System.Version.TryParse(Version, out var v) ? v : null;
    }

    public string GUID { get; }
    public string Name { get; }
    public Version Version { get; }
}

[AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
public class BepInProcess : Attribute
{
    public BepInProcess(string ProcessName) => this.ProcessName = ProcessName;

    public string ProcessName { get; }
}
