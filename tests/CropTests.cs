/*
 * Drives the mod's crop rules through the running game. Each test builds a fresh map, sets terrain
 * and roofs tile by tile, spawns plants, machines and colonists from database entries, then
 * advances the clock by frames or hours. It then checks growth values, worker tasks, accepted zone
 * tiles and readout text. A roof is a Rockcrete tile one level above the ground tile. The
 * collection attribute makes every test share one booted game, so each test works on its own new
 * map rather than on fresh global state.
 */
using System;
using System.Linq;
using System.Reflection;
using Ascent;
using Ascent.AI;
using Ascent.Entities;
using Ascent.Maps;
using Ascent.UI;
using Ascent.Worlds;
using Godot;
using Xunit;

using static AshFarming.Tests.Colony;

namespace AshFarming.Tests;

[Collection("game")]
public class CropTests
{
    static Map NewMap(double hour = 12) => Colony.NewMap(hour: hour);

    /// <summary>
    /// The cast to T throws if the entry makes a different entity type. Growth is set only on
    /// plants, and before Spawn, so the plant enters the map at that stage; other entities ignore
    /// the growth argument.
    /// </summary>
    static T Spawn<T>(Map map, string dec, int x, int z, float growth = 0) where T : Entity
    {
        var e = (T)Dec.Database<EntityDec>.Get(dec).MakeEntity();
        if (e is Plant p) p.Growth = growth;
        e.Spawn(map, new Vector3(x, 0, z));
        return e;
    }

    /// <summary>
    /// Ground tiles live at y = 0, and Roof writes the tile at y = 1 above the same x and z. That
    /// is how these tests put a roof over a ground tile.
    /// </summary>
    static void Ground(Map map, string terrain, int x, int z) => map.GetTileAt(new Vector3I(x, 0, z)).SetTerrain(Dec.Database<TerrainDec>.Get(terrain));
    static void Roof(Map map, int x, int z) => map.GetTileAt(new Vector3I(x, 1, z)).SetTerrain(Dec.Database<TerrainDec>.Get("Rockcrete"));
    /// <summary>
    /// Crop("Beans") reads AshFarm_BeansPlant, the same entry Spawn reaches by its full name. The
    /// worker and zone checks therefore compare against the spawned plants' entries.
    /// </summary>
    static PlantDec Crop(string name) => Dec.Database<PlantDec>.Get("AshFarm_" + name + "Plant");

    /// <summary>
    /// Overwrites whatever Plants level the colonist started with, so sowing thresholds are tested
    /// against an exact number.
    /// </summary>
    static Human Colonist(Map map, int skill)
    {
        var h = Colony.Colonist(map, 0, 0);
        h.Skills.Levels[SkillDecOf.Plants] = skill;
        return h;
    }

    /// <summary>
    /// TryAddTile may refuse a tile, so Positions holds only the accepted ones. The zone is added
    /// to the map even when it ends up empty.
    /// </summary>
    static GrowZone Zone(Map map, string crop, params (int X, int Z)[] tiles)
    {
        var zone = new GrowZone { Crop = Crop(crop) };
        foreach (var (x, z) in tiles) zone.TryAddTile(map.GetTileAt(new Vector3I(x, 0, z)));
        map.Zones.Add(zone);
        return zone;
    }

    [Fact]
    public void AnIdleColonistSowsTheZoneOnceItHasTheSkill()
    {
        var map = NewMap();
        var ann = Colonist(map, 2);
        Zone(map, "Beans", (3, 3), (4, 3));
        Game.RunFrames(900);
        Assert.Empty(map.GetSpawnedEntities<Plant>());
        // Nothing is sown at Plants 2 over 900 frames, but both tiles are sown at 3. The count
        // also checks that each sown plant is a bean, one per zone tile.
        ann.Skills.Levels[SkillDecOf.Plants] = 3;
        Game.RunFrames(900);
        Assert.Equal(2, map.GetSpawnedEntities<Plant>().Count(p => p.Dec == Crop("Beans")));
    }

    [Fact]
    public void SowingRulesRefuseAndAllowEachKind()
    {
        var map = NewMap();
        var ann = Colonist(map, 6);
        var worker = new TaskWorker_Plant();
        // True only when the worker offers a task and that task is a sowing one. A cut or any
        // other task counts as not sowing.
        bool Sows(string crop, int x, int z) { Task t = null; return worker.TryGetTaskForTile(ann, new Vector3I(x, 0, z), Crop(crop), ref t) && t is TaskSowPlant; }
        // Row z = 1 holds one case per tile: (0,1) untouched ground, (1,1) fertile soil, (2,1)
        // sand, (3,1) roofed, (4,1) bare rockcrete, and (5,1) rockcrete with a hydroponics bay
        // under a roof.
        Ground(map, "FertileSoil", 1, 1);
        Ground(map, "Sand", 2, 1);
        Roof(map, 3, 1);
        Ground(map, "Rockcrete", 4, 1);
        Ground(map, "Rockcrete", 5, 1);
        Spawn<StaticEntity>(map, "AshFarm_HydroponicsBay", 5, 1);
        Roof(map, 5, 1);
        // Each pair is a refused tile followed by an allowed one. Rice needs the fertile soil,
        // bloodroot the sand and mushroom the roof. Wheat is refused on bare rockcrete but sown on
        // the roofed bay, where mushroom is refused.
        Assert.Equal(new[] { false, true }, new[] { Sows("Rice", 0, 1), Sows("Rice", 1, 1) });
        Assert.Equal(new[] { false, true }, new[] { Sows("Bloodroot", 0, 1), Sows("Bloodroot", 2, 1) });
        Assert.Equal(new[] { false, true }, new[] { Sows("Mushroom", 0, 1), Sows("Mushroom", 3, 1) });
        Assert.Equal(new[] { false, true, false }, new[] { Sows("Wheat", 4, 1), Sows("Wheat", 5, 1), Sows("Mushroom", 5, 1) });
        ann.Skills.Levels[SkillDecOf.Plants] = 3;
        Assert.False(Sows("Tobacco", 0, 1));
        // A grown crop its sower could no longer sow is still cut.
        ann.Skills.Levels[SkillDecOf.Plants] = 0;
        Spawn<Plant>(map, "AshFarm_BeansPlant", 6, 1, 1f);
        Task cut = null;
        Assert.True(worker.TryGetTaskForTile(ann, new Vector3I(6, 0, 1), Crop("Beans"), ref cut) && cut is TaskCutPlant);
    }

    [Fact]
    public void ZoneTilesAndReadoutsTellTheRules()
    {
        var map = NewMap();
        Ground(map, "Rockcrete", 5, 5);
        // Bare rockcrete takes no wheat tile, and the same tile is accepted once a hydroponics bay
        // stands on it, though not for corn. After a storage zone takes the bay tile at (7,5), the
        // wheat zone refuses it.
        Assert.Empty(Zone(map, "Wheat", (5, 5)).Positions);
        Spawn<StaticEntity>(map, "AshFarm_HydroponicsBay", 5, 5);
        Assert.Single(Zone(map, "Wheat", (5, 5)).Positions);
        Assert.Empty(Zone(map, "Corn", (5, 5)).Positions);
        Spawn<StaticEntity>(map, "AshFarm_HydroponicsBay", 7, 5);
        Assert.True(new StorageZone().TryAddTile(map.GetTileAt(new Vector3I(7, 0, 5))));
        Assert.Empty(Zone(map, "Wheat", (7, 5)).Positions);

        Ground(map, "FertileSoil", 1, 1);
        Roof(map, 2, 1);
        var rice = Zone(map, "Rice", (1, 1), (2, 1), (3, 1));
        Assert.Equal(new[] { "1 of 3 tiles: under a roof, no sunlight (needs a grow lamp)",
            "2 of 3 tiles: soil too poor for rice (needs fertility 120 % or better)" }, Lines(rice.MakeInfoReadout));
        Roof(map, 1, 8);
        var mushroom = Zone(map, "Mushroom", (1, 8), (2, 8));
        Assert.Equal(new[] { "1 of 2 tiles: no roof, mushroom won't grow there", "Sown by colonists with Plants 4+" }, Lines(mushroom.MakeInfoReadout));

        // Flattens the entry's readout into "label: value" pairs joined by "; ", so order and
        // wording are compared as one string.
        string Rows(string crop) => string.Join("; ", Crop(crop).GetInfoReadout().Select(r => $"{r.Label}: {r.Value}"));
        Assert.Equal("Growing time: 5 days; Soil: fertility 30 % or better; Needs a roof: Yes; Sowing skill: Plants 4", Rows("Mushroom"));
        Assert.Equal("Growing time: 5 days; Soil: fertility 60 % or better; Also yields: Straw x4", Rows("Wheat"));
        Assert.Contains("Soil sensitivity: Half", Rows("Sorghum"));
        Assert.Contains("Hardy: Any soil, frost, ash", Rows("Ashgrass"));
    }

    [Fact]
    public void GrowthFollowsDaylightRoofLampAndDark()
    {
        // The map starts at 18:00, so the first 12 hours are night and end at 06:00. Only the
        // roofed mushroom grows then: 12 h of a 5-day crop is 0.5/5 = 0.1, and 18 h gives 0.15.
        // The lamp at (9,1) reaches the roofed wheat at (8,1); the mushroom at (1,8) has no roof
        // and never grows.
        var map = NewMap(hour: 18);
        var open = Spawn<Plant>(map, "AshFarm_WheatPlant", 1, 1);
        var roofed = Spawn<Plant>(map, "AshFarm_WheatPlant", 3, 1);
        var lamped = Spawn<Plant>(map, "AshFarm_WheatPlant", 8, 1);
        Spawn<StaticEntity>(map, GrowLamp.LampName, 9, 1);
        var dark = Spawn<Plant>(map, "AshFarm_MushroomPlant", 5, 5);
        var bare = Spawn<Plant>(map, "AshFarm_MushroomPlant", 1, 8);
        foreach (var (x, z) in new[] { (3, 1), (8, 1), (5, 5) }) Roof(map, x, z);
        Plant[] all = { open, roofed, lamped, dark, bare };
        Game.RunHours(12);
        Assert.Equal(new[] { 0f, 0f, 0f, 0.1f, 0f }, all.Select(p => MathF.Round(p.Growth, 2)));
        Game.RunHours(6);
        // Wheat takes 5 days: sun 06:00-12:00 is half a day's light, a lamp 6 h x 1.6.
        Assert.Equal(new[] { 0.1f, 0f, 0.08f, 0.15f, 0f }, all.Select(p => MathF.Round(p.Growth, 2)));
        var readout = Lines(b => open.MakeInfoReadout(b));
        Assert.Contains("Sunlight 100 %", readout);
        Assert.Contains("Hearth & Harvest: no roof over it, not growing (mushrooms grow in the dark)", Lines(b => bare.MakeInfoReadout(b)));
    }

    [Fact]
    public void AshgrassOnSandGrowsItsLastQuarterInADay()
    {
        var map = NewMap(hour: 0);
        Ground(map, "Sand", 1, 1);
        // Starting at 0.75 leaves exactly the quarter that one 24-hour run should add. The
        // assertion allows 0.01 either way.
        var sand = Spawn<Plant>(map, "AshFarm_AshgrassPlant", 1, 1, 0.75f);
        Game.RunHours(24);
        // Four days to grow, whatever the soil: a day's steps on sand are not rounded away.
        Assert.Equal(1f, sand.Growth, 0.01f);
    }

    [Fact]
    public void TheGamesPricklyPearFruitsBySunlightNotUnderARoof()
    {
        var map = NewMap(hour: 0);
        // Both plants spawn full grown, so only the FruitCarrierComp's fruit growth changes. The
        // roof goes on after both have spawned.
        var open = Spawn<Plant>(map, "PricklyPear", 1, 1, 1f);
        var roofed = Spawn<Plant>(map, "PricklyPear", 3, 1, 1f);
        Roof(map, 3, 1);
        Game.RunHours(24);
        // Four days to fruit: a whole day's sun is a quarter, a roof nothing.
        Assert.Equal(new[] { 0.25f, 0f }, new[] { open, roofed }.Select(p => MathF.Round(p.Components.OfType<FruitCarrierComp>().Single().FruitGrowth, 2)));
        Assert.Contains("Under a roof: no sunlight, not growing (needs a grow lamp)", Lines(b => roofed.MakeInfoReadout(b)));
    }

    [Fact]
    public void ARipePlantShowsItsFruitThenLosesIt()
    {
        var map = NewMap();
        var tomato = Spawn<Plant>(map, "AshFarm_TomatoPlant", 2, 2, 1f);
        var node = ((MeshRenderer)tomato.Renderer).Node;
        Assert.NotNull(node.GetNodeOrNull<MeshInstance3D>("FruitVisual"));
        // Halving growth removes the FruitVisual child within one frame, and restoring growth to 1
        // brings it back on the same held node.
        tomato.Growth = 0.5f;
        Game.RunFrames(1);
        Assert.Null(node.GetNodeOrNull<MeshInstance3D>("FruitVisual"));
        // The freed fruit leaves the renderer's culling items with it.
        var culling = (System.Collections.Generic.List<VisualInstance3D>)typeof(PlantRenderer)
            .GetField("CullingItems", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(tomato.Renderer);
        Assert.All(culling, c => Assert.True(GodotObject.IsInstanceValid(c)));
        tomato.Growth = 1f;
        Game.RunFrames(1);
        Assert.NotNull(node.GetNodeOrNull<MeshInstance3D>("FruitVisual"));
    }

    [Fact]
    public void AFullGrownHarvestFoldsYieldAndByproductIntoNearbyStacks()
    {
        var map = NewMap();
        var ann = Colonist(map, 0);
        Zone(map, "Wheat", (3, 3));
        var wheat = Spawn<Plant>(map, "AshFarm_WheatPlant", 3, 3, 1f);
        var grain = Spawn<Item>(map, "AshFarm_WheatGrain", 5, 3);
        var straw = Spawn<Item>(map, "AshFarm_Straw", 3, 1);
        Game.RunFrames(400);
        Assert.True(wheat.IsDestroyed);
        // Straw goes from 1 to 5 through the entry's Straw x4. The later cut adds 10 grain, so
        // grain went from 1 to 11 here. A count of 2 items shows that both yields joined the
        // existing stacks and no new stack spawned.
        Assert.Equal((11, 5), (grain.StackCount, straw.StackCount));
        Assert.Equal(2, map.GetSpawnedEntities<Item>().Count());
        // Cut short of full growth: the yield only.
        Spawn<Plant>(map, "AshFarm_WheatPlant", 4, 2, 0.9f).Harvest(ann);
        Game.RunFrames(1);
        Assert.Equal((21, 5), (grain.StackCount, straw.StackCount));
        Assert.Equal(2, map.GetSpawnedEntities<Item>().Count());
    }

    [Fact]
    public void ScarecrowDevCommandsStandOneAndReport()
    {
        var map = NewMap();
        Colonist(map, 0);
        Spawn<Plant>(map, "AshFarm_WheatPlant", 2, 2);
        Spawn<Plant>(map, "AshFarm_WheatPlant", 10, 10);
        var log = GameFixture.LogOf(() =>
        {
            Assert.True(Menu.Developer.Click("Scarecrow: stand one by the nearest plant"));
            Game.RunFrames(130);
            Assert.True(Menu.Developer.Click("Scarecrow: report"));
        });
        // Exactly one static entity on the map must pass Scarecrow.Is. The log must list one plant
        // in reach at factor 1.050 in sunlight and the other out of reach at 1.000.
        Assert.Single(map.GetSpawnedEntities<StaticEntity>(), Scarecrow.Is);
        Assert.Contains("factor 1.050, light Sun", log);
        Assert.Contains("1 plant(s) in reach; out of reach: AshFarm_WheatPlant factor 1.000", log);
    }
}
