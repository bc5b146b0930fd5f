/*
 * Runs the mod's powered machines in a live game: grow lamps that follow day and night, solar
 * panels, the hydroponics bay, the soil conditioner, the compost bin, and the reach overlay for a
 * selected or placed machine. Each test builds a map at a set hour and ground, spawns machines,
 * then steps frames or hours. It checks grid membership, lighting data, material glow, terrain
 * names and readout text. Power loss is produced by switching the grid's Supply off mid-test.
 */
using System;
using System.Linq;
using System.Reflection;
using Ascent;
using Ascent.Entities;
using Ascent.Maps;
using Ascent.UI;
using Ascent.Worlds;
using Godot;
using Xunit;

using static AshFarming.Tests.Colony;

namespace AshFarming.Tests;

[Collection("game")]
public class MachineTests
{
    static Map NewMap(string ground = "RegularSoil", double hour = 12) => Colony.NewMap(16, hour: hour, ground: ground);

    static MeshInstance3D NodeOf(Entity e) =>
        ((MeshRenderer)e.Renderer).Node;

    /// <summary>
    /// Reads ElectricGrid's non-public consumers list by reflection and looks for the entity's
    /// PoweredComp. Single throws if the entity has none or several.
    /// </summary>
    static bool OnGrid(Map map, Entity e) =>
        ((System.Collections.Generic.List<PoweredComp>)typeof(ElectricGrid).GetField("consumers", BindingFlags.Instance | BindingFlags.NonPublic)
            .GetValue(map.ElectricGrid)).Contains(e.Components.OfType<PoweredComp>().Single());

    /// <summary>
    /// Throws if the named child is missing or its override material is not a StandardMaterial3D.
    /// </summary>
    static float Glow(Node node, string child) => ((StandardMaterial3D)node.GetNodeOrNull<MeshInstance3D>(child).MaterialOverride).EmissionEnergyMultiplier;

    [Fact]
    public void GrowLampsLightTheirSquareByDayAndLeaveTheGridAtNight()
    {
        var map = NewMap(hour: 17);
        var lamp = Spawn<StaticEntity>(map, GrowLamp.LampName, 5, 5);
        Game.RunFrames(10);
        // (7,3) is two tiles from the lamp at (5,5) on both axes and is lit. (8,5) is three tiles
        // out, where Lit gives null rather than false.
        Assert.True(GrowLamp.Lit(map, new Vector3I(7, 0, 3)));
        Assert.Null(GrowLamp.Lit(map, new Vector3I(8, 0, 5)));
        Assert.True(map.Lighting.GetLightDataAt(new Vector3I(5, 0, 5)) > map.Lighting.GetLightDataAt(new Vector3I(12, 0, 12)));
        Assert.Equal(1.6f, Glow(NodeOf(lamp), "Tubes"));
        Assert.All(NodeOf(lamp).GetChildren().OfType<OmniLight3D>(), l => Assert.Equal(GrowLamp.Strength, l.LightEnergy));

        // At 60 the later hour runs reach sunset at 18:30 and sunrise at 06:30.
        World.Active.Time.TimeScale = 60;
        var dusk = GameFixture.LogOf(() => Game.RunHours(1.5));
        Assert.Contains("grow lamp: sunset, the lamps are off for the night", dusk);
        Assert.False(OnGrid(map, lamp));
        // At night the lamp leaves the grid and its light and glow drop to zero, yet Lit still
        // reports true. Only the power cut below makes it false.
        Assert.True(GrowLamp.Lit(map, new Vector3I(5, 0, 5)));
        Assert.Equal(0f, map.Lighting.GetLightDataAt(new Vector3I(5, 0, 5)));
        Assert.Equal(0f, Glow(NodeOf(lamp), "Tubes"));

        var dawn = GameFixture.LogOf(() => Game.RunHours(12));
        Assert.Contains("grow lamp: sunrise, the lamps are on", dawn);
        Assert.True(OnGrid(map, lamp));
        Assert.True(GrowLamp.Lit(map, new Vector3I(5, 0, 5)));
        Assert.True(map.Lighting.GetLightDataAt(new Vector3I(5, 0, 5)) > map.Lighting.GetLightDataAt(new Vector3I(12, 0, 12)));

        map.ElectricGrid.Supply = false;
        Game.RunFrames(10);
        Assert.False(GrowLamp.Lit(map, new Vector3I(5, 0, 5)));
        Assert.Equal(0f, Glow(NodeOf(lamp), "Tubes"));
    }

    [Fact]
    public void ARoofedCropReadsItsGrowLampsNightAndGrowsAgainFromDawn()
    {
        var map = NewMap(hour: 17);
        Spawn<StaticEntity>(map, GrowLamp.LampName, 3, 3);
        var wheat = Spawn<Plant>(map, "AshFarm_WheatPlant", 5, 5);
        map.GetTileAt(new Vector3I(5, 1, 5)).SetTerrain(Dec.Database<TerrainDec>.Get("Rockcrete"));
        World.Active.Time.TimeScale = 60;
        // The lamp at (3,3) is two tiles from the roofed wheat at (5,5). Eight hours from 17:00
        // reaches 01:00, and six more reach 07:00.
        Game.RunHours(8);
        Assert.Contains("Under a roof: the grow lamp is off for the night, growing again from dawn", Lines(wheat.MakeInfoReadout));
        float night = wheat.Growth;
        Game.RunHours(6);
        Assert.True(wheat.Growth > night);
    }

    [Fact]
    public void AGridOfSolarPanelsAloneRunsTheBayByTheSun()
    {
        var map = NewMap();
        map.ElectricGrid.Supply = false;
        var panel = Spawn<SolarPowerGenerator>(map, "SolarPanel", 2, 2);
        Spawn<StaticEntity>(map, HydroponicsBay.Name, 6, 6);
        var wheat = Spawn<Plant>(map, "AshFarm_WheatPlant", 6, 6);
        Game.RunFrames(60);
        Assert.Contains(HydroponicsBay.Describe(), l => l.Contains(": powered"));
        Assert.True(wheat.Growth > 0);
        Assert.EndsWith("output 400 W", Lines(panel.MakeInfoReadout).Last());

        // Hour 25 is 01:00 the next day. Growth is recorded after two frames and must not change
        // over 60 more.
        World.Active.Time.CurrentTime = TimeSpan.FromHours(25);
        Game.RunFrames(2);
        float night = wheat.Growth;
        Game.RunFrames(60);
        Assert.Contains(HydroponicsBay.Describe(), l => l.Contains(": NO POWER"));
        Assert.Equal(night, wheat.Growth);
        Assert.EndsWith("output 0 W", Lines(panel.MakeInfoReadout).Last());
    }

    [Fact]
    public void AReachIsDrawnWhileItsMachineIsPlacedOrSelected()
    {
        var map = NewMap();
        var lamp = Spawn<StaticEntity>(map, GrowLamp.LampName, 5, 5);
        var bin = Spawn<StorageContainer>(map, Compost.Name, 9, 9);
        MeshInstance3D Reach(Node node) => node.GetNodeOrNull<MeshInstance3D>("AshFarmReach");
        Game.RunFrames(5);
        Assert.False(Reach(NodeOf(lamp)).Visible);

        Selection.Select(lamp);
        Game.RunFrames(5);
        Assert.True(Reach(NodeOf(lamp)).Visible);
        Assert.False(Reach(NodeOf(bin)).Visible);

        Selection.Select(null);
        // Placing a conditioner draws the reach on its build-site preview, found at the tree root
        // by name, and hides the lamp's reach.
        var placing = new MouseModePlaceFurniture(new BuildSiteFurnitureSpawner(Dec.Database<EntityDec>.Get(SoilConditioner.Name), new Vector3(2, 0, 2)));
        Mouse.ActiveMode = placing;
        Game.RunFrames(5);
        var preview = Game.Tree.Root.GetChildren().OfType<MeshInstance3D>().Single(n => n.Name == SoilConditioner.Name + "_BuildSite");
        Assert.True(Reach(preview).Visible);
        Assert.False(Reach(NodeOf(lamp)).Visible);
        // Leaves the shared game with no placing mode for the tests that follow.
        placing.Exit();
        Mouse.ActiveMode = null;
    }

    [Fact]
    public void SolarPanelsMakeWhatTheSunOnTheirTileGivesNotTheLampLight()
    {
        var map = NewMap(hour: 9);
        var open = Spawn<SolarPowerGenerator>(map, "SolarPanel", 2, 2);
        var roofed = Spawn<SolarPowerGenerator>(map, "SolarPanel", 8, 8);
        map.GetTileAt(new Vector3I(8, 1, 8)).SetTerrain(Dec.Database<TerrainDec>.Get("Rockcrete"));
        map.InvalidateTile(new Vector3I(8, 1, 8));
        Spawn<StaticEntity>(map, GrowLamp.LampName, 8, 9);
        Game.RunFrames(1);
        // At 09:00 the expected light is sin(π/4) ≈ 0.707. Output is the entry's Output times that
        // light, rounded to a whole number.
        Assert.Equal(Mathf.Sin(Mathf.Pi / 4), open.LightLevel, 2);
        Assert.Equal(Mathf.RoundToInt(((PowerGeneratorDec)open.Dec).Output * open.LightLevel), open.GetOutput());
        Assert.True(map.Lighting.GetLightDataAt(new Vector3I(8, 0, 8)) > 0);
        // The roofed panel's tile has light above zero from the lamp at (8,9), yet the panel reads
        // 0 light and 0 output.
        Assert.Equal(0, roofed.GetOutput());
        Assert.Equal(0f, roofed.LightLevel);
        World.Active.Time.CurrentTime = TimeSpan.FromHours(22);
        // No frame runs after the clock moves to 22:00, so GetOutput follows the clock when it is
        // read.
        Assert.Equal(0, open.GetOutput());
    }

    [Fact]
    public void APlantOnAHydroponicsBayFeedsOnItsPowerAndSitsInAPot()
    {
        var map = NewMap("PoorSoil");
        var bay = Spawn<StaticEntity>(map, HydroponicsBay.Name, 4, 4);
        var potted = Spawn<Plant>(map, "AshFarm_WheatPlant", 4, 4);
        var ground = Spawn<Plant>(map, "AshFarm_WheatPlant", 8, 8);
        Game.RunFrames(60);
        Assert.Equal(HydroponicsBay.Fertility, potted.SoilFertility);
        // Poor soil gives the ground plant 0.3, while the potted one takes the bay's fertility and
        // sits raised by Lift.
        Assert.Equal(0.3f, ground.SoilFertility);
        Assert.Equal(HydroponicsBay.Lift, NodeOf(potted).Position.Y, 3);
        Assert.Equal(0f, NodeOf(ground).Position.Y);
        Assert.True(Glow(NodeOf(bay), "Light") > 1.5f);

        map.ElectricGrid.Supply = false;
        Game.RunFrames(2);
        // Fertility drops to 0 within two frames of the power cut. The bay's Light glow reads 0
        // only after 120 more frames.
        Assert.Equal(0f, potted.SoilFertility);
        Game.RunFrames(120);
        Assert.Equal(0f, Glow(NodeOf(bay), "Light"));
    }

    [Fact]
    public void TheSoilConditionerLiftsTheWorstWorkableTileEveryFourPoweredHours()
    {
        var map = NewMap("RegularSoil", hour: 8);
        var dry = Dec.Database<TerrainDec>.Get("DrySoil");
        map.GetTileAt(new Vector3I(7, 0, 5)).SetTerrain(dry);
        map.GetTileAt(new Vector3I(5, 0, 7)).SetTerrain(Dec.Database<TerrainDec>.Get("PoorSoil"));
        map.GetTileAt(new Vector3I(14, 0, 5)).SetTerrain(dry);                       // out of reach
        map.GetTileAt(new Vector3I(3, 0, 5)).SetTerrain(dry);
        Spawn<StaticEntity>(map, GrowLamp.LampName, 3, 5);                             // built over: not workable
        var machine = Spawn<StaticEntity>(map, SoilConditioner.Name, 5, 5);
        World.Active.Time.TimeScale = 60;
        // The worst workable tile is lifted one step at a time: DrySoil to AridSoil after 5 hours,
        // then the same tile again, as AridSoil is still worse than PoorSoil. The tile at (3,5)
        // has the lamp on it, and (14,5) is out of reach; both stay dry.
        Game.RunHours(5);
        Assert.Equal("AridSoil", map.GetTileAt(new Vector3I(7, 0, 5)).CurrentTerrain.DecName);
        Assert.Equal("DrySoil", map.GetTileAt(new Vector3I(3, 0, 5)).CurrentTerrain.DecName);
        Assert.True(Glow(NodeOf(machine), "Coil") > 0);
        Game.RunHours(4.5);
        Assert.Equal("PoorSoil", map.GetTileAt(new Vector3I(7, 0, 5)).CurrentTerrain.DecName);

        map.ElectricGrid.Supply = false;
        // With no power, eight more hours change nothing, and the readout states the stop.
        Game.RunHours(8);
        Assert.Equal("PoorSoil", map.GetTileAt(new Vector3I(7, 0, 5)).CurrentTerrain.DecName);
        Assert.Equal("PoorSoil", map.GetTileAt(new Vector3I(5, 0, 7)).CurrentTerrain.DecName);
        Assert.Equal("DrySoil", map.GetTileAt(new Vector3I(14, 0, 5)).CurrentTerrain.DecName);
        var panel = new BoxContainer();
        machine.MakeInfoReadout(panel);
        Assert.Contains(panel.GetChildren().OfType<Label>(), l => l.Text == "Conditioning: no power, stopped.");
    }

    [Fact]
    public void ACompostBinSpreadsALoadOfScrapsAndStrawOntoTheNearestSoilThatCanBeBettered()
    {
        Compost.Load(null);
        var map = NewMap("RegularSoil");
        map.GetTileAt(new Vector3I(7, 0, 5)).SetTerrain(Dec.Database<TerrainDec>.Get("PoorSoil"));
        var bin = Spawn<StorageContainer>(map, Compost.Name, 5, 5);
        string Readout() { var p = new BoxContainer(); bin.MakeInfoReadout(p); return p.GetChildren().OfType<Label>().Single(l => l.Name == "Compost Readout").Text; }
        // Load(null) empties the compost first. The readout ends with what is still missing:
        // spoiled food, then straw.
        Assert.EndsWith("Waiting for food to spoil.", Readout());

        Assert.Contains("compost: 20 scraps waiting", GameFixture.LogOf(Compost.DevScraps));
        Assert.EndsWith("Waiting for straw.", Readout());
        GameFixture.LogOf(Compost.DevDay);
        Assert.Equal("PoorSoil", map.GetTileAt(new Vector3I(7, 0, 5)).CurrentTerrain.DecName);

        var straw = (Item)Dec.Database<ItemDec>.Get(Compost.Straw).MakeEntity();
        straw.StackCount = 7;
        bin.TryStore(straw);
        var day = GameFixture.LogOf(Compost.DevDay);
        // One load uses 10 of the 20 scraps and 5 of the 7 straw, leaving the 2 counted below. It
        // turns PoorSoil at (7,5) into RegularSoil.
        Assert.Contains("compost: a load spread, (7, 0, 5) now RegularSoil (10 scraps left)", day);
        Game.RunFrames(1);
        Assert.Equal(2, bin.GetContents().Sum(i => i.StackCount));
        Assert.Contains("store    AshFarm_CompostBin at (5, 0, 5): 2 AshFarm_Straw", GameFixture.LogOf(Compost.DevStores));

        // Adding zero is refused. Adding 100 to the 10 scraps left stops at the cap of 40.
        Assert.False(Compost.Add(0));
        Compost.Add(100);
        Assert.StartsWith("Compost: 40 of 40 scraps", Readout());
    }
}
