/*
 * Checks the farming content against the running game. The developer menu's Report must list every
 * plant, item, station and prop as OK, along with the grain category, the meal recipes and the
 * crop list. Calling Content.Apply again after the one at boot must add no second loot row,
 * hauling task or craftable.
 */
using System.Linq;
using Ascent.AI;
using Ascent.Entities;
using Ascent.UI;
using Dec;
using Xunit;

namespace AshFarming.Tests;

/// <summary>
/// In the same "game" collection as the chemicals tests, so these never run alongside a test that
/// swaps the world.
/// </summary>
[Collection("game")]
public class ContentTests
{
    [Fact]
    public void TheReportFindsEveryDecAndNothingIsMissing()
    {
        // Click returns whether the "Report" entry ran, and LogOf captures everything the report
        // writes.
        var report = GameFixture.LogOf(() => Assert.True(Menu.Developer.Click("Report")));
        Assert.Contains("── report ──", report);
        Assert.DoesNotContain("MISSING", report);
        Assert.DoesNotContain("report failed", report);
        foreach (var n in Content.PlantNames)
        {
            // The format {n,-28} left-aligns the name in 28 columns, matching the report's column
            // layout, so only an exact line matches.
            Assert.Contains($"PlantDec {n,-28}: OK", report);
            Assert.Contains($"material {n,-28}: plant shader", report);
        }
        // The two spaces after ItemDec keep the same column width as "PlantDec ".
        foreach (var n in Content.ItemNames) Assert.Contains($"ItemDec  {n,-28}: OK", report);
        foreach (var n in Content.StationNames) Assert.Contains($"station  {n,-28}: OK", report);
        foreach (var n in Content.PropNames) Assert.Contains($"prop     {n,-28}: OK", report);
        Assert.Contains("grain category        : under Grains, 5 items", report);
        Assert.Contains("SimpleMeal takes wheat grain: yes", report);
        Assert.Contains("FineMeal   takes wheat grain: yes", report);
        // Single throws unless exactly one line holds the crop list, and every plant must appear
        // in that line.
        var crops = report.Split('\n').Single(l => l.Contains("grow zone crop list   : "));
        foreach (var n in Content.PlantNames) Assert.Contains(n, crops);
    }

    [Fact]
    public void ApplyRunTwiceLeavesOneLootRowAndOneOfEachHaulingTask()
    {
        // The game's InitializeDecs ran Apply once at boot; this is the second run.
        Assert.Contains("ruin loot (decs initialised)", GameFixture.Log);
        Content.Apply("test");
        var unit = Database<ItemDec>.Get(Content.UnitName);
        var rows = Database<LootTableDec>.Get(Content.LootTable).Loot;
        // Assert.Single with a predicate requires exactly one row holding the unit item and
        // returns it, so a repeated Apply that added a second row would fail here.
        var row = Assert.Single(rows, r => r.Items.Any(i => i.Item == unit));
        Assert.Equal((1, Content.LootChance), (row.NumRolls, row.Probability));
        var hauling = Database<WorkCategoryDec>.Get("Hauling").Tasks;
        Assert.Single(hauling, t => t.DecName == OvenFuel.TaskName);
        Assert.Single(hauling, t => t.DecName == RackDrying.TaskName);
    }

    [Fact]
    public void EachExtraCraftableStandsOnceOnItsStation()
    {
        Content.Apply("test");
        // Each craftable must stand exactly once on its station's list after the repeated Apply.
        foreach (var (station, item) in Content.ExtraCraftables)
            Assert.Single(Database<CraftingStationDec>.Get(station).Craftables, c => c.DecName == item);
    }
}
