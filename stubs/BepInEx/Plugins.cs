// Stand-in for the BepInEx 5 mod loader: plugins, their attributes, paths and the chainloader.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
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

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class BepInDependency : Attribute
    {
        /// <summary>
        /// The GUID is not stored anywhere in this stub.
        /// </summary>
        public BepInDependency(string DependencyGUID)
        {
        }
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            // Without a BepInPlugin attribute, Metadata is null and the next line throws a
            // NullReferenceException; BepInEx instead refuses the class with an error about the
            // missing attribute.
            Info = new PluginInfo { Metadata = GetType().GetCustomAttribute<BepInPlugin>(), Instance = this };
            Logger = new ManualLogSource(Info.Metadata.Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, Info.Metadata.GUID + ".cfg"), true);
        }

        public PluginInfo Info { get; }
        public ConfigFile Config { get; }
        protected ManualLogSource Logger { get; }
    }

    public class PluginInfo
    {
        public BepInPlugin Metadata { get; internal set; }
        public BaseUnityPlugin Instance { get; internal set; }
    }

    public static class Paths
    {
        public static string BepInExRootPath { get; private set; } = Path.Combine(Directory.GetCurrentDirectory(), "BepInEx");
        public static string ConfigPath { get; private set; } = Path.Combine(BepInExRootPath, "config");

        /// <summary>The host's call: where the loader's folder is.</summary>
        public static void SetRoot(string bepInExRoot)
        {
            BepInExRootPath = bepInExRoot;
            ConfigPath = Path.Combine(bepInExRoot, "config");
            Directory.CreateDirectory(ConfigPath);
        }
    }
}

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        public static Dictionary<string, PluginInfo> PluginInfos { get; } = new Dictionary<string, PluginInfo>();

        /// <summary>
        /// Loads every plugin class of the given assemblies onto one object kept across scene loads, on the
        /// calling thread, which becomes the engine's main thread.
        /// </summary>
        public static void Start(params Assembly[] assemblies)
        {
            Engine.MainThreadId = System.Threading.Thread.CurrentThread.ManagedThreadId;
            Directory.CreateDirectory(Paths.ConfigPath);
            UnityLogSource.Attach();
            var manager = new GameObject("BepInEx_Manager");
            UnityEngine.Object.DontDestroyOnLoad(manager);
            // Plugins are added in the assemblies' type order, with no sorting by dependency and
            // no check for missing dependencies; BepInEx does both before loading.
            foreach (Type type in assemblies.SelectMany(a => a.GetTypes())
                         .Where(t => typeof(BaseUnityPlugin).IsAssignableFrom(t) && !t.IsAbstract && t.GetCustomAttribute<BepInPlugin>() != null))
            {
                var plugin = (BaseUnityPlugin)manager.AddComponent(type);
                // A second plugin with the same GUID replaces the first entry, while its component
                // is still added; BepInEx loads only one plugin per GUID.
                PluginInfos[plugin.Info.Metadata.GUID] = plugin.Info;
            }
        }
    }
}
