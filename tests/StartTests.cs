/*
 * Checks the mod's start-up and shared plumbing against one running game: the loader starts it
 * once and logs how many patch classes it has, saved entries come back with their version, a new
 * map empties the compost and starvation ledgers, and capabilities are read back only with a
 * matching owner, name, version and type. The "game" collection, with parallel runs turned off in
 * the assembly setup, keeps these tests from touching the shared game at the same time.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using RenriMex.NativeKit;
using Ascent.Worlds;
using Xunit;

namespace AshFarming.Tests;

[Collection("game")]
public class StartTests
{
    [Fact]
    public void TheBootstrapDecStartsTheModOnceWithEveryPatch()
    {
        // Counts the types in the mod's assembly that carry GamePatchAttribute; the start-up log
        // line must report exactly that number.
        int classes = AccessTools.GetTypesFromAssembly(typeof(FarmingMod).Assembly).Count(t => t.GetCustomAttribute<GamePatchAttribute>() != null);
        Assert.Contains($"Hearth & Harvest started through the game mod loader: {classes} patches.", GameFixture.Log);
        // A second start under the same ModId through another route must not start again, and must
        // log that this copy stands down.
        var again = GameFixture.LogOf(() => FarmingMod.StartFromLoader(new Dictionary<string, object> { ["ModId"] = FarmingMod.ModId, ["Route"] = "test loader" }));
        Assert.Contains("already started through the game mod loader; the copy loaded through the test loader stands down.", again);
    }

    [Fact]
    public void SaveEntriesComeBackWithTheirVersionAndAMissingOneSaysSo()
    {
        var host = new NativeHost("test.save", "test", _ => { }, "Test");
        SaveLoad kept = null, absent = null;
        host.RegisterSaveData("test-kept", 3, () => "forty", info => kept = info);
        Ascent.Game.NewWorld();
        var file = Path.GetTempFileName();
        SaveManager.Save(file);
        // Registered only after the file was written, so the file holds no entry for it and the
        // load must report Existed false with null Data.
        host.RegisterSaveData("test-absent", 1, () => "never saved", info => absent = info);
        SaveManager.Load(file);
        Assert.True(kept.Existed);
        Assert.Equal(("forty", 3), (kept.Data, kept.Version));
        Assert.False(absent.Existed);
        Assert.Null(absent.Data);
    }

    [Fact]
    public void ANewWorldStartsWithNoneOfTheLastWorldsLedgers()
    {
        var map = Colony.NewMap();
        Colony.Spawn<Ascent.Entities.StorageContainer>(map, Compost.Name, 5, 5);
        Colony.Colonist(map, 2, 2, "Ada");
        Compost.DevScraps();
        Starvation.DevSet(0.79);
        Assert.NotEqual(("0", "{}"), (Compost.Save(), Starvation.Save()));

        Colony.NewMap();

        Assert.Equal(("0", "{}"), (Compost.Save(), Starvation.Save()));
    }

    [Fact]
    public void CapabilitiesReadBackByOwnerNameAndVersion()
    {
        foreach (var name in new[] { "crop-hardiness", "values", "trade-stock", "heat-sources", "doses" })
            Assert.True(Shared.TryRead<Dictionary<string, object>>(FarmingMod.ModId, name, 1, out var v) && v.Count > 0, name);
        Assert.False(Shared.TryRead<Dictionary<string, object>>(FarmingMod.ModId, "doses", 2, out _));
        Assert.False(Shared.TryRead<string>(FarmingMod.ModId, "doses", 1, out _));
        // The test expects a reader to get 1 rather than the producer's 5, which fails the v < 3
        // check passed alongside it.
        new NativeHost("test.caps", "test", _ => { }, "Test").PublishCapability("test.caps", "level", 1, () => 5, 1, v => v < 3);
        Assert.True(Shared.TryRead<int>("test.caps", "level", 1, out var level));
        Assert.Equal(1, level);
    }
}
