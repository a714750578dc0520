// Stand-in for the BepInEx mod loader: plug-in attributes, paths, logging and the chainloader that
// loads plug-ins in dependency order as components of one loader object.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx {
[AttributeUsage(AttributeTargets.Class)]
public sealed class BepInPlugin : Attribute {
    public BepInPlugin(string GUID, string Name, string Version) { this.GUID = GUID; this.Name = Name; this.Version = Version; }
    public string GUID { get; }
    public string Name { get; }
    public string Version { get; }
}
[AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
public sealed class BepInDependency : Attribute {
    [Flags] public enum DependencyFlags { HardDependency = 1, SoftDependency = 2 }
    public BepInDependency(string DependencyGUID, DependencyFlags Flags = DependencyFlags.HardDependency) { this.DependencyGUID = DependencyGUID; this.Flags = Flags; }
    public string DependencyGUID { get; }
    public DependencyFlags Flags { get; }
}
public abstract class BaseUnityPlugin : MonoBehaviour {
    protected BaseUnityPlugin() { Logger = new ManualLogSource(GetType().GetCustomAttribute<BepInPlugin>()?.Name ?? GetType().Name); }
    protected ManualLogSource Logger { get; }
}
public static class Paths { public static string ConfigPath { get; set; } }
public class PluginInfo { public BaseUnityPlugin Instance { get; internal set; } }
}

namespace BepInEx.Logging {
public class ManualLogSource {
    public ManualLogSource(string sourceName) { SourceName = sourceName; }
    public string SourceName { get; }
    public void LogInfo(object data) => Log("Info", data);
    public void LogWarning(object data) => Log("Warning", data);
    public void LogError(object data) => Log("Error", data);
    /// <summary>
    /// Log lines go straight to the console; BepInEx instead hands each log event to its listeners,
    /// such as the console and its log file.
    /// </summary>
    void Log(string level, object data) => Console.WriteLine($"[{level,-7}:{SourceName,10}] {data}");
}
}

namespace BepInEx.Bootstrap {
public static class Chainloader {
    public static Dictionary<string, PluginInfo> PluginInfos { get; } = new();
    public static GameObject ManagerObject { get; private set; }
    static string Id(Type type) => type.GetCustomAttribute<BepInPlugin>().GUID;
    /// <summary>
    /// Loads the [BepInPlugin] classes among the given types; a plug-in loads after every
    /// dependency of it that is among them.
    /// </summary>
    public static void Load(IEnumerable<Type> types) {
        PluginInfos.Clear();
        ManagerObject = new GameObject("BepInEx_Manager");
        var pending = types.Where(t => t.GetCustomAttribute<BepInPlugin>() != null).ToList();
        while (pending.Count > 0) {
            // A hard dependency that is absent from the given types is ignored, and the plug-in
            // still loads; BepInEx skips a plug-in whose hard dependency is missing.
            var next = pending.First(t => t.GetCustomAttributes<BepInDependency>().All(d => pending.All(p => Id(p) != d.DependencyGUID)));
            pending.Remove(next);
            var info = PluginInfos[Id(next)] = new PluginInfo();
            info.Instance = (BaseUnityPlugin)ManagerObject.AddComponent(next);
        }
    }
}
}
