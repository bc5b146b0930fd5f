using System.Linq;
using System.Reflection;
using AshFarming;
using HarmonyLib;
using RenriMex.NativeKit;
using Xunit;

namespace AshFarming.Tests;

[Collection("game")]
public class PatchTests
{
    [Fact]
    public void EveryGamePatchClassAppliesToTheStandIns()
    {
        var mod = typeof(FarmingMod).Assembly;
        int classes = AccessTools.GetTypesFromAssembly(mod).Count(t => t.GetCustomAttribute<GamePatchAttribute>() != null);
        var harmony = new Harmony("ashfarming.tests.patches");
        try
        {
            Assert.Equal(classes, GamePatches.Apply(harmony, mod));
        }
        finally
        {
            // Harmony unpatches by patch method, whoever applied it: the mod's own patches go too and are put back.
            harmony.UnpatchAll(harmony.Id);
            GamePatches.Apply(new Harmony(FarmingMod.ModId), mod);
        }
    }
}
