/*
 * A plain stand-in for the BepInEx plugin loader: a plugin's attributes, its base class and its log.
 */
using System;
using System.Reflection;
using BepInEx.Logging;

namespace BepInEx
{
    // The plugin's id, name and version
    [AttributeUsage(AttributeTargets.Class)]
    public class BepInPlugin : Attribute
    {
        public readonly string GUID, Name, Version;
        public BepInPlugin(string GUID, string Name, string Version) { this.GUID = GUID; this.Name = Name; this.Version = Version; }
    }

    // A plugin that must be loaded first
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class BepInDependency : Attribute
    {
        public readonly string DependencyGUID;
        public BepInDependency(string DependencyGUID) { this.DependencyGUID = DependencyGUID; }
    }

    public class PluginInfo
    {
        public string Location { get; internal set; }
    }

    // A plugin, added to a GameObject by the loader, with a log named after it and its own DLL's path
    public abstract class BaseUnityPlugin : UnityEngine.MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            Logger = new ManualLogSource(GetType().GetCustomAttribute<BepInPlugin>().Name);
            Info = new PluginInfo { Location = GetType().Assembly.Location };
        }

        protected ManualLogSource Logger { get; }
        public PluginInfo Info { get; }
    }
}

namespace BepInEx.Logging
{
    public class ManualLogSource
    {
        public readonly string SourceName;
        public ManualLogSource(string sourceName) { SourceName = sourceName; }
        public void LogWarning(object data) => Console.WriteLine($"[Warning: {SourceName}] {data}");
        public void LogError(object data) => Console.WriteLine($"[Error  : {SourceName}] {data}");
    }
}
