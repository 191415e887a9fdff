// The start: does what the hosts do (the game lays out its world, the mod loader loads the plug-in,
// the engine runs frames) and nothing of the plug-in's own work. The plug-in's log goes to the console.
using System;
using UnityEngine;

namespace Example
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            int frames = 600;
            if (args.Length > 0 && (!int.TryParse(args[0], out frames) || frames < 0))
            {
                Console.Error.WriteLine("usage: dotnet run --project example -- [frames]");
                return 2;
            }
            World.Build();
            World.LoadPlugin();
            // A save is loaded and the player is at the helm.
            World.StartGame();
            EngineLoop.Frames(frames);
            Console.WriteLine("example: " + frames + " frames run, " + Time.time.ToString("F1") + " s of game time.");
            return 0;
        }
    }
}
