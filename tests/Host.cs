using Example;
using TamarackIsland;
using UnityEngine;
using Xunit;

// One world and one plug-in for the whole run, as in the game: Harmony's patches stay for the process.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    // The example's world with the plug-in loaded and a game started, frames run until the island stands.
    public static class Host
    {
        static MartelloTowerPlugin _plugin;
        static Layout _world;

        public static MartelloTowerPlugin Plugin { get { Start(); return _plugin; } }
        public static Layout World { get { Start(); return _world; } }

        static void Start()
        {
            if (_plugin != null) return;
            _world = Example.World.Build();
            _plugin = (MartelloTowerPlugin)Example.World.LoadPlugin();
            Example.World.StartGame();
            EngineLoop.Frames(600);
        }
    }
}
