/*
 * Checks the stations' working rules from start to finish. These are the clay oven's fuel, counted
 * in points at three a log, loaded by haulers and burned per bake; the refuel queue's rule of
 * joining at half and leaving only when full; reading saves that stored logs; the drying rack's
 * bundles, drying time, rain and reload; and the electric mill's need for power, its load clip and
 * its pace. Most tests place entities on a new map and run frames or game hours. They then check
 * items on the ground, the station's info readout, or a save written and read back.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;
using Ascent;
using Ascent.AI;
using Ascent.Entities;
using Ascent.Maps;
using Ascent.UI;
using Ascent.Worlds;
using Godot;
using RenriMex.NativeKit;
using Xunit;

using static AshFarming.Tests.Colony;

namespace AshFarming.Tests;

[Collection("game")]
public class StationsTests
{
    static void Give(Human h, string dec, int count)
    {
        var item = (Item)Dec.Database<ItemDec>.Get(dec).MakeEntity();
        item.StackCount = count;
        h.Inventory.TryAddToInventory(item);
    }

    /// <summary>
    /// Builds the entity's info panel into a throwaway container, joins its label texts with " | ",
    /// and frees the container so no node is left behind.
    /// </summary>
    static string Readout(Entity e)
    {
        var panel = new BoxContainer();
        e.MakeInfoReadout(panel);
        var text = string.Join(" | ", panel.GetChildren().OfType<Label>().Select(l => l.Text));
        panel.Free();
        return text;
    }

    static void Run(int frames, Action each)
    {
        for (int f = 0; f < frames; f++) { Game.Frame(); each(); }
    }

    /// <summary>
    /// Publishes a weather capability under the world owner with only a Precip value; the rain test
    /// sets 1 and resets it to 0 in its finally block.
    /// </summary>
    static void Rain(double precip) =>
        Shared.Publish("renrimex.world", "weather", 1, () => new Dictionary<string, object> { ["Precip"] = precip });

    /// <summary>
    /// Saves and loads the current world, then finds the one mod entity of type T on the home map
    /// again, instead of reusing the reference held before the load.
    /// </summary>
    static T Reloaded<T>() where T : Entity
    {
        var file = Path.GetTempFileName();
        SaveManager.Save(file);
        SaveManager.Load(file);
        return World.Active.HomeMap.GetSpawnedEntities<T>().Single(e => e.Dec.DecName.StartsWith("AshFarm_"));
    }

    [Fact]
    public void AHaulerLoadsWoodIntoTheOvenByHandEachBakeBurnsSomeAndASaveKeepsTheRest()
    {
        var map = NewMap();
        var oven = Spawn<CraftingStation>(map, OvenFuel.OvenName, 5, 5);
        Spawn<Item>(map, "Wood", 2, 2, 2);
        Spawn<Item>(map, "AshFarm_Flour", 3, 3, 4);
        var ada = Colonist(map, 8, 8);
        var bill = new CraftingBill(oven, Dec.Database<ItemDec>.Get("AshFarm_BreadLoaf"));
        oven.Bills.Add(bill);
        Assert.False(bill.CanBeCraftedBy(ada));
        Assert.Contains("Fuel: 0/20 logs' worth (wood, or 3 straw a log) (out: a hauler will bring fuel)", Readout(oven));

        bool byHand = false;
        Run(2000, () => byHand |= ada.ActiveTask?.CurrentAnimation?.DecName == OvenFuel.RefuelAnimName);

        Assert.True(byHand);
        Assert.Equal(1, Lying(map, "AshFarm_BreadLoaf"));
        // Two logs give 6 points and one bake burns 3, which leaves 3; the readout shows that as
        // one log's worth, and it survives the reload.
        Assert.Equal(2 * OvenFuel.PerLog - OvenFuel.PerBake, OvenFuel.Fuel(oven));
        Assert.Contains("Fuel: 1/20 logs' worth", Readout(oven));
        Assert.Equal(3, OvenFuel.Fuel(Reloaded<CraftingStation>()));
    }

    [Fact]
    public void TheRestOfAStackThatDidNotFitIsLoadedByHandIntoTheNextOven()
    {
        var map = NewMap();
        var full = Spawn<CraftingStation>(map, OvenFuel.OvenName, 5, 5);
        var empty = Spawn<CraftingStation>(map, OvenFuel.OvenName, 9, 5);
        var ada = Colonist(map, 8, 8);
        Give(ada, "Wood", 10);
        OvenFuel.RefuelWorker.Load(ada, full);
        // Queues both ovens, the full one because it sits at half; the nine more logs and the
        // straw must then end as a full first oven and 9 points in the second.
        new OvenFuel.RefuelWorker().TryGetTaskFor(ada, out _); // both ovens queued, the full one at half
        Give(ada, "Wood", 9);
        OvenFuel.RefuelWorker.Load(ada, full);
        Spawn<Item>(map, "AshFarm_Straw", 2, 2, 12);

        Run(4000, () => { });

        Assert.Equal(new[] { OvenFuel.Capacity, 9 }, new[] { OvenFuel.Fuel(full), OvenFuel.Fuel(empty) });
    }

    [Fact]
    public void TheRefuelQueueTakesAnOvenAtHalfAndLetsItGoOnlyWhenFull()
    {
        var map = NewMap();
        var oven = Spawn<CraftingStation>(map, OvenFuel.OvenName, 5, 5);
        Spawn<Item>(map, "Wood", 2, 2, 30);
        var ada = Colonist(map, 8, 8);
        var bread = Dec.Database<ItemDec>.Get("AshFarm_BreadLoaf");
        void Load(int logs) { Give(ada, "Wood", logs); OvenFuel.RefuelWorker.Load(ada, oven); }
        void Bake(int times) { for (int i = 0; i < times; i++) new ToilCraft(ada, new CraftingBill(oven, bread)).DoWork(100); }
        // True only when the worker's next task is a pickup, meaning the oven is in the refuel
        // queue.
        bool Fetches() => new OvenFuel.RefuelWorker().TryGetTaskFor(ada, out var task) && task is TaskPickUp;

        // At three points a log and three a bake, 15 logs make 45 and five bakes drop that to 30,
        // which joins the queue; it stays queued at 45, leaves it at 60, and is not fetched for at
        // 45 on the way down.
        Load(15);
        Assert.False(Fetches()); // 45: never down at half
        Bake(5);
        Assert.True(Fetches()); // 30
        Load(5);
        Assert.True(Fetches()); // 45 on the way up
        Load(5);
        Assert.False(Fetches()); // 60
        Bake(5);
        Assert.False(Fetches()); // 45 on the way down
    }

    [Fact]
    public void AVersionOneSaveOfLogsIsReadAsPointsUpToTheCapacity()
    {
        var map = NewMap();
        Spawn<CraftingStation>(map, OvenFuel.OvenName, 5, 5);
        Spawn<CraftingStation>(map, OvenFuel.OvenName, 7, 5);
        var file = Path.GetTempFileName();
        SaveManager.Save(file);
        var save = JsonNode.Parse(File.ReadAllText(file))!;
        // Overwrites the oven entry with a version 1 record that counts logs per position.
        save["Mods"]![OvenFuel.SaveKey] = new JsonObject
        {
            ["Version"] = 1,
            ["Data"] = JsonSerializer.Serialize(new Dictionary<string, int> { ["5,0,5"] = 12, ["7,0,5"] = 25 }),
        };
        File.WriteAllText(file, save.ToJsonString());

        SaveManager.Load(file);

        var ovens = World.Active.HomeMap.GetSpawnedEntities<CraftingStation>().OrderBy(o => o.PositionWorld.X);
        // 12 logs read as 36 points; 25 logs would be 75, which is capped at the capacity of 60.
        Assert.Equal(new[] { 36, OvenFuel.Capacity }, ovens.Select(OvenFuel.Fuel));
    }

    [Fact]
    public void AHaulerHangsHealrootByHandItShowsOnTheRackDriesThroughASaveAndDropsAtTheSpot()
    {
        var map = NewMap();
        var rack = Spawn<StaticEntity>(map, "AshFarm_DryingRack", 5, 5);
        Spawn<Item>(map, "AshFarm_Healroot", 2, 2, 10);
        var ada = Colonist(map, 8, 8);

        bool hung = false;
        Run(1200, () => hung |= ada.ActiveTask?.CurrentAnimation?.DecName == "AshFarm_DryingRack_Hang");

        Assert.True(hung);
        // The ten healroot fill three of the rack's six bundles, and the first dry is due 24 game
        // hours after hanging.
        Assert.Contains("Drying: 3 of 6 bundles (10 healroot). Next dry in 24 h.", Readout(rack));
        rack = Reloaded<StaticEntity>();
        Assert.Contains("Drying: 3 of 6 bundles (10 healroot).", Readout(rack));
        World.Active.Time.TimeScale = 60;
        // At time scale 60, halfway through the 24 hours the bundles still hang, and their colour
        // has moved part of the way, with its blue between 0.5 and 0.9.
        Game.RunHours(12);
        var node = ((MeshRenderer)rack.Renderer).Node;
        var bundles = node.GetChildren().OfType<MeshInstance3D>().Where(b => b.Name.ToString().StartsWith("Bundle")).ToList();
        Assert.Equal(3, bundles.Count(b => b.Visible));
        Assert.InRange(((StandardMaterial3D)bundles[0].MaterialOverride).AlbedoColor.B, 0.5f, 0.9f);
        // 12.5 more hours take the total past 24; then all ten dried healroot must lie on the
        // ground and no bundle may show.
        Game.RunHours(12.5);
        Assert.Equal(10, Lying(rack.Map, "AshFarm_DriedHealroot"));
        Assert.Contains("Drying: empty.", Readout(rack));
        Assert.DoesNotContain(bundles, b => b.Visible);
    }

    [Fact]
    public void BundlesAreFetchedAndHungWholeAndAShortOneOnlyAlone()
    {
        var map = NewMap();
        var rack = Spawn<StaticEntity>(map, "AshFarm_DryingRack", 5, 5);
        var ada = Colonist(map, 8, 8);
        var healroot = Dec.Database<ItemDec>.Get("AshFarm_Healroot");
        Spawn<Item>(map, "AshFarm_Healroot", 2, 2, 11);
        // With eleven on the ground, only two whole bundles of four are fetched, 8 healroot.
        Assert.Contains("fetches 8 healroot", GameFixture.LogOf(() => new RackDrying.LoadWorker().TryGetTaskFor(ada, out _)));

        Give(ada, "AshFarm_Healroot", 10);
        // From ten in hand, two bundles of four are hung and the 2 left are kept; a later three is
        // hung alone as a short bundle, which gives 4, 4 and 3.
        RackDrying.LoadWorker.Hang(ada, rack, 0, healroot);
        Assert.Equal(2, ada.Inventory.GetStoredQuantity(healroot));
        Give(ada, "AshFarm_Healroot", 1);
        RackDrying.LoadWorker.Hang(ada, rack, 0, healroot);
        Assert.Equal(0, ada.Inventory.GetStoredQuantity(healroot));
        Assert.Contains("drying rack at 5,0,5: 4 healroot@0.0h 4 healroot@0.0h 3 healroot@0.0h - - -", RackDrying.Describe());
    }

    [Fact]
    public void FullRainDriesAnOpenRackAtFortyPercentAndLeavesTheDehydratorAlone()
    {
        var map = NewMap();
        var rack = Spawn<StaticEntity>(map, "AshFarm_DryingRack", 3, 3);
        var dryer = Spawn<StaticEntity>(map, "AshFarm_Dehydrator", 8, 3);
        map.ElectricGrid.Supply = true;
        var ada = Colonist(map, 6, 8);
        Give(ada, "AshFarm_Healroot", 4);
        RackDrying.LoadWorker.Hang(ada, rack, 0, Dec.Database<ItemDec>.Get("AshFarm_Healroot"));
        World.Active.Time.TimeScale = 60;
        Rain(1);
        try
        {
            Game.RunFrames(1);
            // Full rain slows the open rack to 0.4 of its pace, with the reason "rain", while the
            // powered dehydrator keeps 1.0 and gives no reason.
            var (pace, why) = RackDrying.Rate(rack);
            Assert.Equal((0.4, "rain"), (Math.Round(pace, 9), why));
            Assert.Equal((1.0, null), RackDrying.Rate(dryer));
            // At 0.4, a 24 hour dry takes 60 hours: none is done at 59, and all four are done by
            // 60.5.
            Game.RunHours(59);
            Assert.Equal(0, Lying(map, "AshFarm_DriedHealroot"));
            Game.RunHours(1.5);
            Assert.Equal(4, Lying(map, "AshFarm_DriedHealroot"));
        }
        finally { Rain(0); }
    }

    [Fact]
    public void TheMillTakesNoBillWithoutPowerIsLoadedWithItsClipWhileTheSackLeavesTheHandsAndGrindsThriceAsFastStanding()
    {
        var map = NewMap();
        var mill = Spawn<CraftingStation>(map, Mill.MillName, 5, 5);
        Spawn<Item>(map, "AshFarm_WheatGrain", 3, 3, 2);
        var ada = Colonist(map, 5, 8);
        var bill = new CraftingBill(mill, Dec.Database<ItemDec>.Get("AshFarm_Flour"));
        mill.Bills.Add(bill);
        map.ElectricGrid.Supply = false;
        Game.RunFrames(60);
        Assert.Null(ada.ActiveTask);

        map.ElectricGrid.Supply = true;
        var rig = ((RigRenderer)ada.Renderer).Node;
        int loading = 0, loaded = 0, frame = 0, ground = 0;
        bool inHandsBefore = false, inHandsAfter = false, clipWhileGrinding = false;
        Run(800, () =>
        {
            frame++;
            var task = ada.ActiveTask;
            if (task?.CurrentAnimation?.DecName == "AshFarm_ElectricMill_Load")
            {
                loading++;
                loaded = frame;
            }
            else if (loaded > 0 && ground == 0) clipWhileGrinding |= task?.CurrentAnimation != null;
            // The hands and the clip as the rig drew them this frame.
            var hand = rig.Attachments.HauledItem;
            var drawn = rig.AnimTree.CurrentState;
            if (drawn.ActionType?.DecName == "AshFarm_ElectricMill_Load")
            {
                // The sack must be in the hands before 0.44 s of the clip and gone from 0.45 s on.
                inHandsBefore |= hand != null && drawn.ActionTime < 0.44f;
                inHandsAfter |= hand != null && drawn.ActionTime >= 0.45f;
            }
            if (ground == 0 && Lying(map, "AshFarm_Flour") > 0) ground = frame;
        });

        // 2.967 s of the load clip at 60 frames a second is about 178 frames.
        Assert.InRange(loading, 175, 181); // 2.967 s of the _Load clip
        Assert.True(inHandsBefore);
        Assert.False(inHandsAfter);
        Assert.False(clipWhileGrinding);
        // Ten seconds of work at three times the pace is about 3.33 s, some 200 frames at 60 a
        // second.
        Assert.InRange(ground - loaded, 199, 205); // 10 s of work at three times the pace
        Assert.Contains("mill 3.00", Mill.Describe().First());
    }
}
