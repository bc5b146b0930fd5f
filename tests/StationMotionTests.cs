/*
 * Checks the visible and audible motion of work stations while colonists use them: the quern's
 * crank following the work clip, the mill's pulleys, belt and beacon, the oven's fire, light,
 * embers and peel, and the hum, strikes and drinking gulp. Each test sets up a station with one
 * bill, its input and a colonist, and steps fast engine frames until work starts. It then runs
 * frames at real pace to watch the scene nodes change, and finally waits for the product on the
 * ground to check that everything comes to rest.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using Ascent;
using Ascent.Engine;
using Ascent.Entities;
using Ascent.Maps;
using Godot;
using Xunit;

using static AshFarming.Tests.Colony;

namespace AshFarming.Tests;

[Collection("game")]
public class StationMotionTests
{
    /// <summary>
    /// Spawns a station with a single bill for the given item, so the work to be done is fixed.
    /// </summary>
    static CraftingStation Station(Map map, string dec, int x, int z, string item)
    {
        var s = Spawn<CraftingStation>(map, dec, x, z);
        s.Bills.Add(new CraftingBill(s, Dec.Database<ItemDec>.Get(item)));
        return s;
    }

    /// <summary>
    /// Finds a named child of the entity's mesh scene; the as-cast yields null when the node is
    /// missing or of another type.
    /// </summary>
    static T Piece<T>(Entity e, string name) where T : Node =>
        ((MeshRenderer)e.Renderer).Node.FindChild(name) as T;

    // Fast frames (engine time only) until the colonist plays the clip, or a count runs out.
    static void FramesUntil(Func<bool> done, int most = 3000)
    {
        // Stops as soon as the condition holds; the assert then fails the test if the frame count
        // ran out first.
        for (int f = 0; f < most && !done(); f++) Game.Frame();
        Assert.True(done());
    }

    // Frames at the engine's pace for some real seconds, with a look after each.
    static void Real(double seconds, Action each = null)
    {
        var clock = Stopwatch.StartNew();
        // The 15 ms sleep makes the loop run at roughly real pace, so the number of frames follows
        // the seconds asked for instead of a fixed count.
        while (clock.Elapsed.TotalSeconds < seconds) { Game.Frame(); each?.Invoke(); Thread.Sleep(15); }
    }

    [Fact]
    public void AWorkedQuernTurnsItsCrankWhereItsClipPutsTheHandAndAnIdleOneComesToRest()
    {
        var map = NewMap(16);
        var quern = Station(map, "AshFarm_HandQuern", 5, 5, "AshFarm_Flour");
        Spawn<Item>(map, "AshFarm_WheatGrain", 3, 3, 2);
        var ada = Colonist(map, 5, 8);
        var crank = Piece<MeshInstance3D>(quern, "Crank");
        Assert.NotNull(crank.Mesh);
        FramesUntil(() => ada.ActiveTask?.CurrentAnimation?.DecName == "AshFarm_HandQuern_Work");

        var turns = new HashSet<float>();
        Real(.3, () =>
        {
            // With the clip's 0.5 scale, a progress of 1.5 gives a cycle of 0.75, so the crank
            // should sit at 0.75 of a turn plus a quarter turn, 2π.
            double cycle = ada.ActiveTask.CurrentAnimationProgress * .5; // the clip's ScaleFactor
            Assert.Equal((cycle - Math.Floor(cycle)) * Mathf.Tau + Math.PI / 2, crank.Rotation.Y, 1e-5);
            turns.Add(crank.Rotation.Y);
        });
        Assert.True(turns.Count > 5);
        Assert.True(StationMotion.IsWorked(quern));

        FramesUntil(() => Lying(map, "AshFarm_Flour") > 0);
        // After the flour lands, the station must stop counting as worked within 0.45 s, and the
        // crank must then hold still.
        Real(.45);
        Assert.False(StationMotion.IsWorked(quern));
        var rest = crank.Rotation;
        Real(.2);
        Assert.Equal(rest, crank.Rotation);
    }

    [Fact]
    public void AWorkedMillRunsItsPulleysBeltAndBeaconAndThePulleysEaseToRestAfter()
    {
        var map = NewMap(16);
        var mill = Station(map, Mill.MillName, 5, 5, "AshFarm_Flour");
        Spawn<Item>(map, "AshFarm_WheatGrain", 3, 3, 2);
        Colonist(map, 5, 8);
        var pulleys = new[] { "PulleyA", "PulleyB" }.Select(n => Piece<MeshInstance3D>(mill, n)).ToArray();
        var belt = (StandardMaterial3D)Piece<MeshInstance3D>(mill, "Belt").MaterialOverride;
        var glass = (StandardMaterial3D)Piece<MeshInstance3D>(mill, "Beacon").MaterialOverride;
        FramesUntil(() => StationMotion.IsWorked(mill));
        var before = pulleys.Select(p => p.Rotation).ToArray();
        Real(.5);
        // Each pulley must have turned round its own Z axis, compared to two decimal places.
        Assert.All(pulleys.Zip(before), p => Assert.NotEqual(p.Second.Z, p.First.Rotation.Z, 2)); // round their own Z axis
        Assert.NotEqual(0f, belt.Uv1Offset.X);
        Assert.True(glass.EmissionEnergyMultiplier > 0f && Piece<OmniLight3D>(mill, "BeaconLight").LightEnergy > 0f);

        FramesUntil(() => Lying(map, "AshFarm_Flour") > 0);
        Real(2.9);
        // The first line covers the pulleys and the third the beacon; 2.9 s after the flour, no
        // pulley may still be turning and no beacon lit.
        var lines = StationMotion.Describe().Where(l => l.StartsWith(Mill.MillName)).ToList();
        Assert.Contains("PulleyA OK, PulleyB OK, 2 wheels on the map, 0 turning", lines[0]);
        Assert.Contains("Beacon OK, 1 on the map, 0 lit", lines[2]);
    }

    [Fact]
    public void AWorkedOvenLightsItsFireTakesItsPeelFromDoughToEmptyAndPutsItAllOutAfter()
    {
        var map = NewMap(16);
        var oven = Station(map, OvenFuel.OvenName, 5, 5, "AshFarm_BreadLoaf");
        Spawn<Item>(map, "AshFarm_Flour", 3, 3, 2);
        var ada = Colonist(map, 8, 8);
        var wood = (Item)Dec.Database<ItemDec>.Get("Wood").MakeEntity();
        wood.StackCount = 2;
        ada.Inventory.TryAddToInventory(wood);
        // Wood is loaded by hand first, so the oven has fuel and the bill can be worked.
        OvenFuel.RefuelWorker.Load(ada, oven);
        var fire = new[] { "Fire", "Sparks", "Smoke" }.Select(n => Piece<GpuParticles3D>(oven, n)).ToArray();
        var light = Piece<OmniLight3D>(oven, "OvenLight");
        var coals = (StandardMaterial3D)Piece<MeshInstance3D>(oven, "Embers").MaterialOverride;
        var peel = Piece<MeshInstance3D>(oven, "Peel");
        Assert.All(fire, p => Assert.False(p.Emitting || p.Visible));
        Assert.True(peel.Visible);

        FramesUntil(() => ada.ActiveTask?.CurrentAnimation?.DecName == "AshFarm_ClayOven_Work");
        Assert.Equal("AshFarm_ToolPeelDough", ada.ActiveTask.HeldTool.DecName);
        Real(.8);
        Assert.All(fire, p => Assert.True(p.Emitting && p.Visible));
        Assert.InRange(light.LightEnergy, .4f, 2f);
        Assert.True(coals.EmissionEnergyMultiplier > .4f);
        Assert.False(peel.Visible);
        // The held tool switches from the dough peel to the empty peel once the stroke passes 2.2
        // s.
        FramesUntil(() => ada.ActiveTask.CurrentAnimationProgress > 2.3f); // the dough goes in at 2.2 s of the stroke
        Assert.Equal("AshFarm_ToolPeel", ada.ActiveTask.HeldTool.DecName);

        FramesUntil(() => Lying(map, "AshFarm_BreadLoaf") > 0);
        Real(1.7);
        Assert.All(fire, p => Assert.False(p.Emitting || p.Visible));
        Assert.True(light.LightEnergy < .3f);
        Assert.True(peel.Visible);
    }

    [Fact]
    public void AWorkedQuernsLoopFadesInThenStopsTheBenchStrikesItsMortarAndADrinkGulps()
    {
        var map = NewMap(16);
        var quern = Station(map, "AshFarm_HandQuern", 3, 3, "AshFarm_Flour");
        Spawn<Item>(map, "AshFarm_WheatGrain", 3, 6, 2);
        var bench = Station(map, "AshFarm_HerbalBench", 12, 3, "AshFarm_BloodrootInjector");
        Spawn<Item>(map, "AshFarm_Bloodroot", 12, 6, 2);
        var ada = Colonist(map, 3, 8);
        var bo = Colonist(map, 12, 8);
        var hum = Piece<AudioStreamPlayer3D>(quern, "Hum");
        Assert.Null(Piece<AudioStreamPlayer3D>(bench, "Hum"));
        // Both colonists must be in their work clips before listening starts, and the hum is not
        // yet playing then, so the fade-in is watched from its start.
        FramesUntil(() => ada.ActiveTask?.CurrentAnimation?.DecName == "AshFarm_HandQuern_Work"
            && bo.ActiveTask?.CurrentAnimation?.DecName == "Craft");
        Assert.False(hum.Playing);

        var shots = new Dictionary<AudioStreamPlayer3D, Vector3>(); // the one-off sounds, where they play
        // Records each audio player under the root that is playing, keyed to its position, so
        // one-off sounds can be matched to where they came from.
        void Listen() { foreach (var p in Game.Tree.Root.GetChildren().OfType<AudioStreamPlayer3D>().Where(p => p.Playing)) shots[p] = p.GlobalPosition; }
        var levels = new List<float>();
        Real(.8, () => { Listen(); if (hum.Playing) levels.Add(hum.VolumeDb); });
        // The hum's volume must rise over the 0.8 s and end above −3 dB.
        Assert.True(levels.Count > 10 && levels.Last() > levels.First() && levels.Last() > -3f);
        Assert.InRange(shots.Values.Count(at => at.DistanceTo(bench.PositionWorld) < .01f), 1, 2); // a stroke each 0.68-0.92 s

        FramesUntil(() => Lying(map, "AshFarm_Flour") > 0);
        Real(2.6);
        Assert.False(hum.Playing);

        var at = ada.PositionWorld.ToMapSpace();
        var spirit = Spawn<Item>(map, "AshFarm_SorghumSpirit", at.X, at.Z);
        shots.Clear();
        Chemicals.Start(ada, spirit, true);
        Real(.5, Listen);
        Assert.Single(shots.Values, at => at.DistanceTo(ada.PositionWorld) < 1.5f);
    }
}
