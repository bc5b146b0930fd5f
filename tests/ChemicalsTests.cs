/*
 * Exercises the chemicals feature end to end in a fresh world for each test: a colonist is ordered
 * through a task's context action to drink or inject, frames run until the dose registers, and the
 * test then checks doses, moods, stats, animation poses, log lines and a native-host event. Doses
 * are read through the Chemicals.Surface entry "DosesOf", while the drunk, hungover, high and
 * crashing states are asked of Chemicals by colonist name at the current game time. Other tests
 * cover self-use in a low mood, the developer commands and a save followed by a load. The only
 * state one test changes for the next is the static Chemicals.DevFilm flag, which its test resets
 * in a finally block.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Ascent;
using Ascent.AI;
using Ascent.Entities;
using Ascent.Maps;
using Ascent.Worlds;
using Godot;
using RenriMex.NativeKit;
using Xunit;

using static AshFarming.Tests.Colony;

namespace AshFarming.Tests;

/// <summary>
/// Sharing the "game" xUnit collection with the other game tests makes them run one after another,
/// which they need because each replaces the one World.Active.
/// </summary>
[Collection("game")]
public class ChemicalsTests
{
    /// <summary>
    /// The name given here is also the key that Chemicals.Drunk, High and the other state queries
    /// look the colonist up by.
    /// </summary>
    private static Human Colonist(string name, int x, int z) => Colony.Colonist(World.Active.ActiveMap, x, z, name);

    private static Item Stack(string dec, int count, int x, int z) => Spawn<Item>(World.Active.ActiveMap, dec, x, z, count);

    /// <summary>A fresh world at speed 16, so that a 4-second drink takes a quarter of a real second.</summary>
    private static void NewColony(float speed = 16f) => NewMap(speed: speed);

    /// <summary>Clicks the item's context action for the colonist, gathered from every task worker.</summary>
    private static void Order(Human who, Item item, string label) =>
        Dec.Database<TaskDec>.List.Where(d => d.TaskWorker != null)
            .SelectMany(d => d.TaskWorker.GetContextActionsFor(who, item)).Single(b => b.Label == label).OnClick();

    /// <summary>Real-time frames until done holds (or the time is up); each runs after every short slice.</summary>
    private static void RunUntil(Func<bool> done, double seconds, Action each = null)
    {
        // The time limit is wall-clock time from the Stopwatch, not game time, so a slower machine
        // fits fewer slices into it. When done already holds, no frame runs at all.
        var clock = System.Diagnostics.Stopwatch.StartNew();
        while (!done() && clock.Elapsed.TotalSeconds < seconds) { Game.RunRealSeconds(0.03); each?.Invoke(); }
    }

    /// <summary>
    /// The cast throws InvalidCastException if the Surface entry has another delegate type. The
    /// array's Length is the number of doses of that kind, which the tests wait on.
    /// </summary>
    private static double[] Doses(Human who, string kind) =>
        ((Func<object, string, double[]>)Chemicals.Surface["DosesOf"])(who, kind);

    private static float Stat(Human who, string stat) => who.Stats.GetValue(Dec.Database<StatDec>.Get(stat));

    /// <summary>
    /// The hard cast throws when the renderer is not a RigRenderer. The result is null when the
    /// current state has no action type.
    /// </summary>
    private static string Pose(Human who) => ((RigRenderer)who.Renderer).Node.AnimTree.CurrentState.ActionType?.DecName;

    private static bool HasMood(Human who, string mood) => who.Mood.TimedEffects.Keys.Any(e => e.DecName == mood);

    [Fact]
    public void AnOrderedDrinkHoldsItsClipAndToolThenSpendsOneItemAndNotesTheDose()
    {
        NewColony();
        var ada = Colonist("Ada Chem", 2, 2);
        // Three bottles five tiles away, so the walk, the drink and the spending of exactly one
        // bottle can all be seen.
        var spirit = Stack("AshFarm_SorghumSpirit", 3, 7, 2);
        var taken = new List<Dictionary<string, object>>();
        // Each "ChemicalTaken" payload is recorded, and its "Kind" entry is checked at the end.
        new NativeHost("test.chem", "test", _ => { }, "Test").Subscribe("ChemicalTaken", d => taken.Add((Dictionary<string, object>)d));
        // The flags are ORed over the slices because the drink clip and the held bottle last only
        // while the drink task runs, so a single check after the loop could miss them.
        bool clip = false, tool = false;
        var log = GameFixture.LogOf(() =>
        {
            Order(ada, spirit, "Drink Ashshine");
            RunUntil(() => taken.Count > 0, 5, () =>
            {
                clip |= Pose(ada) == "AshFarm_Use_Drink";
                tool |= ada.ActiveTask?.HeldTool?.DecName == "AshFarm_ToolBottle";
            });
        });
        Assert.Contains("Ada Chem goes to take", log);
        // "(ordered)" marks a player order, against "(their own idea)" for self-use in the
        // low-mood test.
        Assert.Contains("(ordered)", log);
        Assert.Contains("Ada Chem drinks (spirit)", log);
        Assert.True(clip && tool);
        Assert.Equal(2, spirit.StackCount);
        Assert.Single(Doses(ada, "spirit"));
        Assert.True(HasMood(ada, "AshFarm_DrankSpirit"));
        Assert.Equal("spirit", taken.Single()["Kind"]);
    }

    [Fact]
    public void TwoDrinksWithinSixHoursMakeDrunkThenHungoverEachWithItsStatsAndPose()
    {
        NewColony();
        var bo = Colonist("Bo Chem", 2, 2);
        var spirit = Stack("AshFarm_SorghumSpirit", 4, 5, 2);
        // Waiting for each dose count before the next order keeps the second order from arriving
        // while the first drink is still running.
        foreach (int n in new[] { 1, 2 })
        {
            Order(bo, spirit, "Drink Ashshine");
            RunUntil(() => Doses(bo, "spirit").Length == n, 5);
        }
        Assert.True(Chemicals.Drunk("Bo Chem", Chemicals.Now()));
        // Assert.Equal with precision 3 compares the floats rounded to three decimals.
        Assert.Equal(0.3f, Stat(bo, "MoveSpeed"), 3);
        Assert.Equal(0.85f, Stat(bo, "GlobalWorkSpeed"), 3);
        RunUntil(() => Pose(bo) == "AshFarm_Drunk_Sway", 6);
        Assert.Equal("AshFarm_Drunk_Sway", Pose(bo));
        // After 4.5 game hours, drunk has turned into hungover, with its own mood and smaller stat
        // penalties.
        Game.RunHours(4.5);
        Assert.True(Chemicals.Hungover("Bo Chem", Chemicals.Now()));
        Assert.True(HasMood(bo, "AshFarm_Hungover") && !HasMood(bo, "AshFarm_Drunk"));
        Assert.Equal(0.95f, Stat(bo, "MoveSpeed"), 3);
        Assert.Equal(0.9f, Stat(bo, "GlobalWorkSpeed"), 3);
        // A short real-time slice lets the animation tree move to the hangover pose before it is
        // read.
        Game.RunRealSeconds(0.1);
        Assert.Equal("AshFarm_Hungover_Stand", Pose(bo));
        // By 13 game hours after the drinks, MoveSpeed is back to 1, so the hangover factor has
        // ended.
        Game.RunHours(8.5);
        Assert.Equal(1f, Stat(bo, "MoveSpeed"), 3);
    }

    [Fact]
    public void RootfireGivesAHighThenACrashThatDrainsSleepAndStacksWhenInjectedAgain()
    {
        NewColony(30f);
        var cy = Colonist("Cy Chem", 2, 2);
        // The calm colonist takes no dose and serves as the baseline for how fast sleep falls.
        var calm = Colonist("Cy Calm", 2, 8);
        var shots = Stack("AshFarm_BloodrootInjector", 2, 4, 2);
        Order(cy, shots, "Inject rootfire");
        RunUntil(() => Doses(cy, "rootfire").Length == 1, 5);
        Assert.True(Chemicals.High("Cy Chem", Chemicals.Now()));
        Assert.Equal(1.2f, Stat(cy, "MoveSpeed"), 3);
        Assert.Equal(0.4f, Stat(cy, "PainSensitivity"), 3);
        Game.RunHours(9.2);
        Assert.True(Chemicals.Crashing("Cy Chem", Chemicals.Now()));
        Assert.True(HasMood(cy, "AshFarm_RootfireCrash") && !HasMood(cy, "AshFarm_RootfireHigh"));
        Assert.Equal(0.85f, Stat(cy, "MoveSpeed"), 3);
        // Sleep falls faster than for the calm colonist beside them: 1/16 more a crashing hour.
        float Sleep(Human h) => h.Needs.GetNormalizedValue(NeedDecOf.Sleep);
        float cyBefore = Sleep(cy), calmBefore = Sleep(calm);
        Game.RunHours(4);
        // At 1/16 extra an hour, four crashing hours cost about 0.25 more sleep, so calm loss
        // minus Cy's loss should be near -0.25, within the window of -0.29 to -0.21.
        Assert.InRange((calmBefore - Sleep(calm)) - (cyBefore - Sleep(cy)), -0.29f, -0.21f);
        // Again during the crash: a new high, and the crash after it runs 18 hours, not 12.
        Order(cy, shots, "Inject rootfire");
        RunUntil(() => Doses(cy, "rootfire").Length == 2, 5);
        Assert.True(Chemicals.High("Cy Chem", Chemicals.Now()));
        Assert.False(HasMood(cy, "AshFarm_RootfireCrash"));
        // The sum is written as 8 hours of high and then 14 of crash. A 12-hour crash would have
        // ended by 20 hours, so crashing at 22 and no longer at 28 fits only the 18-hour crash.
        Game.RunHours(8 + 14);
        Assert.True(Chemicals.Crashing("Cy Chem", Chemicals.Now()));
        Game.RunHours(6);
        Assert.False(Chemicals.Crashing("Cy Chem", Chemicals.Now()));
        Assert.Equal(1f, Stat(cy, "MoveSpeed"), 3);
    }

    [Fact]
    public void AColonistInALowMoodHelpsThemselvesButNotWhenContentOrDrafted()
    {
        NewColony();
        var di = Colonist("Di Chem", 2, 2);
        var spirit = Stack("AshFarm_SorghumSpirit", 2, 6, 6);
        // In a normal mood, 2.5 real seconds pass without any self-use.
        Game.RunRealSeconds(2.5);
        Assert.Empty(Doses(di, "spirit"));
        // The crash mood lowers the colonist's mood, but being drafted must still hold them back.
        di.Mood.AddTimedMoodEffect(Dec.Database<MoodEffectDec>.Get(Chemicals.CrashMood), 6f);
        di.Combat.IsDrafted = true;
        Game.RunRealSeconds(2.5);
        Assert.Empty(Doses(di, "spirit"));
        var log = GameFixture.LogOf(() =>
        {
            // The colonist is undrafted inside LogOf so the log catches the self-use decision and
            // its "(their own idea)" tag.
            di.Combat.IsDrafted = false;
            RunUntil(() => Doses(di, "spirit").Length > 0, 6);
        });
        Assert.Contains("Di Chem goes to take", log);
        Assert.Contains("(their own idea)", log);
        Assert.Equal(1, spirit.StackCount);
    }

    [Fact]
    public void PushingMoodsLowStacksFourCrashesOverADrinksGoodMood()
    {
        NewColony();
        var bo = Colonist("Bo Chem", 2, 2);
        // The good mood comes first, so the test shows the crashes from DevLowMood outweigh it and
        // leave mood at exactly 0.
        bo.Mood.AddTimedMoodEffect(Dec.Database<MoodEffectDec>.Get("AshFarm_DrankSpirit"), 6f);
        Chemicals.DevLowMood();
        Assert.Equal(0f, bo.Mood.CurrentMood);
    }

    [Fact]
    public void ADeveloperUseWithNoColonistSaysSo()
    {
        NewColony();
        // A spirit lies on the map but no colonist exists, so DevUse has nobody to use it.
        Stack("AshFarm_SorghumSpirit", 1, 2, 2);
        Assert.Contains("chemicals: nobody, or no spirit on the map", GameFixture.LogOf(() => Chemicals.DevUse("spirit")));
    }

    [Fact]
    public void TheFilmingCameraGoesToTheColonistWhoseUseItIs()
    {
        NewColony();
        // Ada is spawned first and stands nearby, so the camera must follow whoever takes the
        // dose, not the first or nearest colonist.
        Colonist("Ada Film", 2, 2);
        var bo = Colonist("Bo Film", 4, 2);
        var spirit = Stack("AshFarm_SorghumSpirit", 1, 5, 2);
        Chemicals.DevFilm = true;
        try
        {
            var log = GameFixture.LogOf(() => { Order(bo, spirit, "Drink Ashshine"); RunUntil(() => Doses(bo, "spirit").Length > 0, 5); });
            Assert.Contains("chemicals: camera on Bo Film", log);
            Assert.DoesNotContain("camera on Ada Film", log);
        }
        finally { Chemicals.DevFilm = false; }
    }

    [Fact]
    public void ASaveAndALoadKeepTheDosesTheDrunkAndTheBurn()
    {
        NewColony();
        var ev = Colonist("Ev Chem", 2, 2);
        // Dose is called directly, so no task runs. Two spirits make the colonist drunk and one
        // rootfire makes them high.
        Chemicals.Dose(ev, Chemicals.Spirit);
        Chemicals.Dose(ev, Chemicals.Spirit);
        Chemicals.Dose(ev, Chemicals.Rootfire);
        var file = Path.GetTempFileName();
        SaveManager.Save(file);
        var log = GameFixture.LogOf(() => SaveManager.Load(file));
        Assert.Contains("chemicals: loaded the doses of", log);
        // After the load, ev refers to the entity from before it, so the colonist is found again
        // by name.
        var back = World.Active.ActiveMap.GetSpawnedEntities<Human>().Single(h => h.Name.FullName == "Ev Chem");
        Assert.Equal(2, Doses(back, "spirit").Length);
        Assert.True(Chemicals.Drunk("Ev Chem", Chemicals.Now()) && Chemicals.High("Ev Chem", Chemicals.Now()));
        // The drunk and high factors multiply: 1.2 × 0.3 = 0.36.
        Assert.Equal(1.2f * 0.3f, Stat(back, "MoveSpeed"), 3);
    }
}
