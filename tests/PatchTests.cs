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
        finally { harmony.UnpatchAll(harmony.Id); }
    }
}
