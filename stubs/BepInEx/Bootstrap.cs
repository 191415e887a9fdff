// Stand-in for the BepInEx mod loader: the chain loader that loads plug-ins.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        // The loaded plug-ins by GUID (each BaseUnityPlugin registers itself when constructed).
        public static Dictionary<string, PluginInfo> PluginInfos { get; } = new Dictionary<string, PluginInfo>();

        // The PluginInfo of the type being loaded, taken by BaseUnityPlugin's constructor.
        internal static PluginInfo Loading;

        private static readonly ManualLogSource Log = new ManualLogSource("BepInEx");
        private static GameObject _manager;

        // Loads a plug-in type as the loader does: its BepInPlugin read into a PluginInfo
        // (Location = the DLL path given), then the type added to the loader's GameObject, so its
        // constructor and Awake run.
        public static BaseUnityPlugin Load(Type pluginType, string location)
        {
            var meta = pluginType.GetCustomAttribute<BepInPlugin>();
            if (meta == null) throw new ArgumentException(pluginType.FullName + " has no BepInPlugin attribute");
            var info = new PluginInfo { Metadata = meta, TypeName = pluginType.FullName, Location = location };
            Log.LogInfo("Loading [" + meta.Name + " " + meta.Version + "]");
            if (_manager == null)
            {
                _manager = new GameObject("BepInEx_Manager");
                UnityEngine.Object.DontDestroyOnLoad(_manager);
            }
            Loading = info;
            try { _manager.AddComponent(pluginType); }
            finally { Loading = null; }
            return info.Instance;
        }
    }
}
