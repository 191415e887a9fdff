// Stand-in for the BepInEx mod loader: plug-in base, attributes, paths.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    // A plug-in's base. Config, Logger and Info are made here, in the constructor, so they are
    // ready before the plug-in's own Awake runs (AddComponent constructs, then runs Awake).
    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        public PluginInfo Info { get; }
        public ConfigFile Config { get; }
        protected ManualLogSource Logger { get; }

        protected BaseUnityPlugin()
        {
            var meta = GetType().GetCustomAttribute<BepInPlugin>();
            if (meta == null) throw new InvalidOperationException("BepInPlugin attribute missing on " + GetType().FullName);
            // The chain loader's PluginInfo when it is loading this type, else one made here.
            PluginInfo info = Chainloader.Loading;
            if (info == null || info.TypeName != GetType().FullName)
                info = new PluginInfo { Metadata = meta, TypeName = GetType().FullName, Location = GetType().Assembly.Location };
            info.Instance = this;
            Info = info;
            Chainloader.PluginInfos[meta.GUID] = info;
            Logger = new ManualLogSource(meta.Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, meta.GUID + ".cfg"), false, meta);
        }
    }

    [AttributeUsage(AttributeTargets.Class)]
    public class BepInPlugin : Attribute
    {
        public string GUID { get; }
        public string Name { get; }
        public Version Version { get; }

        public BepInPlugin(string GUID, string Name, string Version)
        {
            this.GUID = GUID;
            this.Name = Name;
            System.Version v;
            this.Version = System.Version.TryParse(Version, out v) ? v : null;
        }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class BepInDependency : Attribute
    {
        [Flags]
        public enum DependencyFlags { HardDependency = 1, SoftDependency = 2 }

        public string DependencyGUID { get; }
        public DependencyFlags Flags { get; }
        public Version MinimumVersion { get; }

        public BepInDependency(string DependencyGUID, DependencyFlags Flags = DependencyFlags.HardDependency)
        {
            this.DependencyGUID = DependencyGUID;
            this.Flags = Flags;
        }

        public BepInDependency(string DependencyGUID, string MinimumDependencyVersion) : this(DependencyGUID)
        {
            Version v;
            MinimumVersion = Version.TryParse(MinimumDependencyVersion, out v) ? v : null;
        }
    }

    public class PluginInfo
    {
        public BepInPlugin Metadata { get; internal set; }
        public BaseUnityPlugin Instance { get; internal set; }
        // The plug-in DLL's path.
        public string Location { get; internal set; }
        public string TypeName { get; internal set; }

        public override string ToString() { return Metadata != null ? Metadata.Name + " " + Metadata.Version : TypeName; }
    }

    // The loader's folders. The game root is a folder of this process under the temp folder unless
    // a host sets another with SetGameRoot.
    public static class Paths
    {
        public static string GameRootPath { get; private set; } =
            System.IO.Path.Combine(System.IO.Path.GetTempPath(), "bepinex-standin-" + Environment.ProcessId);
        public static string BepInExRootPath { get { return System.IO.Path.Combine(GameRootPath, "BepInEx"); } }
        public static string ConfigPath { get { return System.IO.Path.Combine(BepInExRootPath, "config"); } }
    }
}
