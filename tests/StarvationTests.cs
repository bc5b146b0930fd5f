/*
 * Drives the starvation system through whole game hours on fresh maps. It judges the results by
 * the severity ledger, which Starvation.Save writes as JSON mapping each colonist's full name to a
 * number. The tests cover blunt injuries spread over the body until death, severity draining after
 * feeding, no healing while starving, an expedition living off its packs without dying, severity
 * kept through a save and a load, and the Spread calculation on its own.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using Ascent;
using Ascent.Entities;
using Ascent.Maps;
using Ascent.Worlds;
using Godot;
using Xunit;

namespace AshFarming.Tests;

[Collection("game")]
public class StarvationTests
{
    /// <summary>A fresh world at speed 120: one game hour per starvation sample.</summary>
    private static void NewColony() => Colony.NewMap(10, 120f);

    private static Human Colonist(string name, int x, float food)
    {
        var h = Colony.Colonist(World.Active.ActiveMap, x, 1, name);
        // Adds food − 1 to the food need: a food of 0 adds −1, and a food of 1 adds nothing.
        h.Needs.AddValue(NeedDecOf.Food, food - 1f);
        return h;
    }

    /// <summary>
    /// A colonist with no entry reads as 0, the default for double, which is also what a dead
    /// colonist is expected to show.
    /// </summary>
    private static double Severity(Human h) =>
        JsonSerializer.Deserialize<Dictionary<string, double>>(Starvation.Save()).GetValueOrDefault(h.Name.FullName);

    private static ComplexHealthTracker Body(Human h) => (ComplexHealthTracker)h.Health;

    private static Injury Wound(Human h, string part, float amount)
    {
        var ht = Body(h);
        var injury = new Injury(new DamageData { Amount = amount, Type = Dec.Database<DamageTypeDec>.Get("Blunt"), HitPart = part, ReportLabel = "wound" }, ht.Props.Body.AllParts[part]);
        // Replaces whatever injuries the part had with this one, so the returned object is the one
        // the test watches.
        ht.Injuries[part] = new List<Injury> { injury };
        return injury;
    }

    private static Item Meals(int count)
    {
        var item = (Item)Dec.Database<EntityDec>.Get("SimpleMeal").MakeEntity();
        item.StackCount = count;
        return item;
    }

    [Fact]
    public void AStarvingColonistGainsBluntInjuriesOverTheBodyAndDiesAtOne()
    {
        NewColony();
        var h = Colonist("Starving Ada", 1, 0f);
        Game.RunHours(24);
        var ours = Body(h).AllInjuries.Where(i => i.ReportLabel == Starvation.Label).ToList();
        Assert.True(ours.Select(i => i.Part).Distinct().Count() > 1);
        Assert.All(ours, i => Assert.Equal("Blunt", i.Type.DecName));
        Assert.InRange(Body(h).Pain, 0.09f, 0.26f);
        Assert.False(Body(h).IsDead);
        var log = GameFixture.LogOf(() => Game.RunHours(48));
        Assert.True(Body(h).IsDead);
        Assert.Contains("starvation: Starving Ada died", log);
        Assert.Equal(0, Severity(h));
    }

    [Fact]
    public void FeedingDrainsItBackWithARaisedAppetite()
    {
        NewColony();
        var h = Colonist("Fed Ben", 1, 1f);
        Starvation.DevSet(0.7);
        Game.RunHours(2);
        float painBefore = Body(h).Pain;
        double before = Severity(h);
        float foodBefore = h.Needs.GetNormalizedValue(NeedDecOf.Food);
        Game.RunHours(10);
        // Severity drained per game hour; the check allows ten hours give or take half an hour, so
        // the reading must sit 9.5 to 10.5 times this amount below the earlier one.
        double rate = Starvation.PerDay / 24 * Starvation.FactorOf(h.Name.FullName);
        Assert.InRange(Severity(h), before - 10.5 * rate, before - 9.5 * rate);
        Assert.True(Body(h).Pain < painBefore);
        // Raised appetite: the food need must fall by more than ten hours at 0.05 each, plus 0.1.
        Assert.True(h.Needs.GetNormalizedValue(NeedDecOf.Food) < foodBefore - 10 * 0.05f - 0.1f);
    }

    [Fact]
    public void AStarvingColonistDoesNotHealAndAFedOneDoes()
    {
        NewColony();
        var hungry = Colonist("Hungry Cy", 1, 0f);
        var fed = Colonist("Fed Dee", 3, 1f);
        var open = Wound(hungry, "Head", 3f);
        var healing = Wound(fed, "Head", 3f);
        Game.RunHours(4);
        Assert.Equal(3f, open.Amount);
        Assert.InRange(healing.Amount, 0.9f, 1.1f);
    }

    [Fact]
    public void TheExpeditionEatsFromItsPacksAndStopsShortOfLethal()
    {
        NewColony();
        var packer = Colonist("Packer Eve", 1, 0f);
        var guest = Colonist("Guest Fin", 3, 0f);
        packer.Inventory.TryAddToInventory(Meals(2));
        var stay = Colonist("Home Gus", 5, 1f);
        World.Active.ExpeditionManager.Start(new[] { packer, guest });
        Assert.False(packer.IsSpawned);
        Game.RunHours(2);
        Assert.Empty(packer.Inventory.StoredItems);
        // The guest carried no food, so a high food need here shows it ate from the packer's
        // meals.
        Assert.True(guest.Needs.GetNormalizedValue(NeedDecOf.Food) > 0.8f);
        Game.RunHours(100);
        foreach (var m in new[] { packer, guest })
        {
            Assert.False(Body(m).IsDead);
            // While away, severity is held at AwayCap instead of reaching a lethal value; once
            // back on the map, the guest dies within two hours.
            Assert.Equal(Starvation.AwayCap, Severity(m), 6);
        }
        World.Active.ExpeditionManager.End();
        Assert.True(guest.IsSpawned);
        Game.RunHours(2);
        Assert.True(Body(guest).IsDead);
    }

    [Fact]
    public void ASaveAndALoadKeepEachColonistsSeverity()
    {
        NewColony();
        var h = Colonist("Saved Hal", 1, 1f);
        Starvation.DevSet(0.6);
        var file = Path.GetTempFileName();
        SaveManager.Save(file);
        Starvation.DevSet(0.1);
        SaveManager.Load(file);
        Assert.Equal(0.6, Severity(h), 6);
    }

    [Fact]
    public void SpreadCapsEachPartAtHalfItsRoomAndPassesTheRestOn()
    {
        // The arm wants 0.5 but has room for 0.2; the torso takes the rest.
        var s = Starvation.Spread(3, new[] { ("Torso", 20.0, 0.0), ("Arm", 4.0, 1.8) });
        // Three points shared by maximum health, 20 and 4 out of 24, gives the torso 2.5 and the
        // arm 0.5; half the arm's 4 is 2, less the 1.8 already there, which leaves 0.2, and the
        // remaining 0.3 goes to the torso for 2.8.
        Assert.Equal(0.2, s["Arm"], 6);
        Assert.Equal(2.8, s["Torso"], 6);
        // Never within a point of full health, and never below nothing.
        s = Starvation.Spread(5, new[] { ("Finger", 1.5, 0.0), ("Toe", 10.0, 9.0) });
        // The finger's cap is its 1.5 less one point, 0.5, which is below half its health; half
        // the toe's health, 5, is already under the 9 it carries, so it gets nothing.
        Assert.Equal(0.5, s["Finger"], 6);
        Assert.Equal(0, s["Toe"]);
        // Every part capped: what has no room is not placed.
        s = Starvation.Spread(100, new[] { ("Torso", 40.0, 0.0), ("Head", 25.0, 0.0) });
        // Each part stops at half its maximum, 20 and 12.5, and the rest of the 100 is dropped.
        Assert.Equal((20.0, 12.5), (s["Torso"], s["Head"]));
    }
}
