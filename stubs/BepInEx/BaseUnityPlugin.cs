// Replacement for BepInEx: the plug-in base component, its attribute, its info and the config folder.
using System;
using System.IO;
using System.Reflection;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            var metadata = GetType().GetCustomAttribute<BepInPlugin>() ?? throw new InvalidOperationException(GetType().Name + " has no BepInPlugin attribute");
            Info = new PluginInfo(metadata, this);
            // A bare source that only prints to the console; BepInEx creates it through
            // Logger.CreateLogSource, which registers it with the log listeners.
            Logger = new ManualLogSource(metadata.Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, metadata.GUID + ".cfg"), false, metadata);
            Chainloader.PluginInfos[metadata.GUID] = Info;
        }

        public PluginInfo Info { get; }
        public ConfigFile Config { get; }
        protected ManualLogSource Logger { get; }
    }

    [AttributeUsage(AttributeTargets.Class)]
    public class BepInPlugin : Attribute
    {
        public BepInPlugin(string GUID, string Name, string Version)
        {
            this.GUID = GUID;
            this.Name = Name;
            this.Version = new Version(Version);
        }

        public string GUID { get; }
        public string Name { get; }
        public Version Version { get; }
    }

    public class PluginInfo
    {
        internal PluginInfo(BepInPlugin metadata, BaseUnityPlugin instance)
        {
            Metadata = metadata;
            Instance = instance;
        }

        public BepInPlugin Metadata { get; }
        public BaseUnityPlugin Instance { get; }
    }

    public static class Paths
    {
        public static string ConfigPath { get; set; } = Path.Combine(Directory.GetCurrentDirectory(), "BepInEx", "config");
    }
}
