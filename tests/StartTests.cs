/*
 * Checks the single start that the shared host runs. The plug-in must become the static instance,
 * and Harmony's patch records on two game methods must show entries owned by the plug-in's Guid.
 * The island's root must also be found by its path once the host's frames have run.
 */
using System.Linq;
using AlveLia;
using HarmonyLib;
using TamarackIsland;
using UnityEngine;
using Xunit;

namespace Tests
{
    public class StartTests
    {
        [Fact]
        public void TheStartPatchesTheGameAndBuildsTheIsland()
        {
            MartelloTowerPlugin p = Host.Plugin;
            Assert.Same(p, MartelloTowerPlugin.Instance);
            // The game's load method carries the towers' prefix and the load hook's postfix, both the plug-in's.
            Patches load = Harmony.GetPatchInfo(AccessTools.Method(typeof(SaveLoadManager), "LoadNeeds"));
            // Harmony records each patch with its owner id, so matching on the Guid picks out the
            // plug-in's patches among any others on the same method.
            Assert.Contains(load.Prefixes, x => x.owner == TamarackApi.Guid);
            Assert.Contains(load.Postfixes, x => x.owner == TamarackApi.Guid);
            // A prefix or a postfix on the item population method is enough here; the two lists
            // are joined so either one passes.
            Assert.Contains(Harmony.GetPatchInfo(AccessTools.Method(typeof(PrefabsDirectory), "PopulateShipItems")).Postfixes.Concat(
                Harmony.GetPatchInfo(AccessTools.Method(typeof(PrefabsDirectory), "PopulateShipItems")).Prefixes), x => x.owner == TamarackApi.Guid);
            Assert.NotNull(GameObject.Find(TamarackNames.IslandPath));
        }
    }
}
