/*
 * Checks the mod's food rules in a running game: what colonists eat and the diet moods that
 * follow, how food ages and spoils onto the compost, how freshness blends when stacks merge or
 * split, and what storage does to the spoil rate. It also checks how crafted meals fold into
 * nearby stacks. Freshness is read through the Spoilage helper as the clock runs by hours. Two
 * tests save and reload to check that the mod's state survives. Compost and the weather feed are
 * reached through static calls, so the tests that use them set and clear them explicitly.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Ascent;
using Ascent.AI;
using Ascent.Entities;
using Ascent.Maps;
using Ascent.UI;
using RenriMex.NativeKit;
using Ascent.Worlds;
using Godot;
using Xunit;

namespace AshFarming.Tests;

[Collection("game")]
public class FoodTests
{
    private static Map NewMap(float speed = 60f) => Colony.NewMap(speed: speed);

    /// <summary>
    /// Spawns on whatever map is active, so it must follow NewMap. After a load, the active map is
    /// a different object.
    /// </summary>
    private static T Spawn<T>(string dec, int x, int z, int count = 1) where T : Entity =>
        Colony.Spawn<T>(World.Active.ActiveMap, dec, x, z, count);

    private static Human Colonist(string name) => Colony.Colonist(World.Active.ActiveMap, 1, 1, name);

    /// <summary>
    /// Saves to a fresh temp file and returns only what the mod logged during the load, so callers
    /// can check its load messages.
    /// </summary>
    private static string SaveAndLoad()
    {
        var file = Path.GetTempFileName();
        SaveManager.Save(file);
        return GameFixture.LogOf(() => SaveManager.Load(file));
    }

    [Fact]
    public void AHungryColonistEatsAndThreeFourFiveKindsOfMealGiveTheVariedDietMoods()
    {
        NewMap();
        var ann = Colonist("Ann");
        // Returns the name of the first active timed effect starting with AshFarm_VariedDiet, or
        // null when there is none.
        string Diet() => ann.Mood.TimedEffects.Keys.Select(e => e.DecName).FirstOrDefault(n => n.StartsWith("AshFarm_VariedDiet"));
        void Eat(string meal)
        {
            var food = Spawn<Item>(meal, 4, 4);
            // Adds the difference to bring the food need to 0.1 normalized. Every meal starts from
            // the same hunger, so the 0.3 check shows the meal was eaten.
            ann.Needs.AddValue(NeedDecOf.Food, 0.1f - ann.Needs.GetNormalizedValue(NeedDecOf.Food));
            Game.RunHours(1.5);
            Assert.True(food.IsDestroyed && !food.IsSpawned, meal + " eaten");
            Assert.True(ann.Needs.GetNormalizedValue(NeedDecOf.Food) > 0.3f);
        }
        // The second loaf repeats a kind. Three kinds give no mood, the fourth kind gives the base
        // mood, the fifth Good and the sixth Great.
        Eat("AshFarm_BreadLoaf");
        Eat("AshFarm_BreadLoaf");
        Eat("AshFarm_NutrientBars");
        Eat("AshFarm_AshPorridge");
        Assert.Null(Diet());
        Eat("AshFarm_RoastSquash");
        Assert.Equal("AshFarm_VariedDiet", Diet());
        Eat("AshFarm_Cornbread");
        Assert.Equal("AshFarm_VariedDietGood", Diet());
        Eat("AshFarm_MeatPie");
        Assert.Equal("AshFarm_VariedDietGreat", Diet());

        Assert.Contains("variety: loaded the meals of 1 colonists", SaveAndLoad());
        // The load replaces every entity, so the colonist is fetched again. Great holding after
        // the reload shows the eaten meals were restored, and 72 more hours let the mood lapse.
        ann = World.Active.ActiveMap.GetSpawnedEntities<Human>().Single();
        Game.RunHours(1.5);
        Assert.Equal("AshFarm_VariedDietGreat", Diet());
        Game.RunHours(72);
        Assert.Null(Diet());
    }

    private static Freshness F(Item item) => Spoilage.Of(item);

    [Fact]
    public void FoodAgesOnTheGameClockAndASpoiledStackGoesOntoTheCompostWithANotice()
    {
        NewMap();
        // Loading "0" sets compost to zero, so the later Save reads exactly the 10 spoiled
        // berries.
        Compost.Load(new SaveLoad(true, "0", 1));
        Spawn<StorageContainer>("AshFarm_CompostBin", 8, 8);
        var berries = Spawn<Item>("Berries", 2, 2, 10);
        var potato = Spawn<Item>("Potato", 3, 3);
        Game.RunHours(24);
        Assert.True(F(berries).Last >= 23);
        // Berries last 4 days in open air. After Last = 24 hours the value is 1 − 24/96 = 0.75,
        // which the readout shows as about 3 days left. The next 74 hours bring the total past 96
        // and spoil the stack.
        Assert.Equal(1 - F(berries).Last / (4 * 24), F(berries).Value, 1e-9);
        var panel = new BoxContainer();
        berries.MakeInfoReadout(panel);
        Assert.Equal("Fresh: about 3 days left", panel.GetChildren().OfType<Label>().Single(l => l.Name == "Freshness").Text);

        var log = GameFixture.LogOf(() => Game.RunHours(74));
        Assert.Contains("spoilage: Spoiled: 10 berries (onto the compost)", log);
        Assert.True(berries.IsDestroyed);
        Assert.Contains(GameUI.Instance.GetChildren().OfType<Label>(), l => l.Text == "Spoiled: 10 berries (onto the compost)");
        Assert.Equal("10", Compost.Save());

        double before = F(potato).Value;
        Assert.Contains("spoilage: aged 1 stacks by a day", GameFixture.LogOf(() => Menu.Developer.Click("Age all food by a day")));
        // The sweep also ages the time since the last one, at most an hour.
        Assert.Equal(before - 1.0 / 20, F(potato).Value, 1.0 / (20 * 24));
    }

    [Fact]
    public void MergingSplittingAndPocketingBlendFreshnessAndASaveAndLoadKeepIt()
    {
        var map = NewMap(1f);
        var box = Spawn<StorageContainer>("AshFarm_ChestFreezer", 5, 5);
        var ann = Colonist("Ann");
        var a = Spawn<Item>("Berries", 2, 2, 10);
        var b = Spawn<Item>("Berries", 3, 3, 5);
        F(a).Value = 0.8;
        F(b).Value = 0.2;
        box.TryStore(a);
        box.TryStore(b);
        Assert.Equal(15, a.StackCount);
        // Blending is weighted by count: (10 × 0.8 + 5 × 0.2) / 15 = 0.6. Splitting 5 off keeps
        // 0.6, and adding 5 fresh berries gives (5 × 0.6 + 5 × 1.0) / 10 = 0.8. The 5 berries left
        // on the ground stay at 1.0.
        Assert.Equal(0.6, F(a).Value, 6);

        var part = box.Collect(a, 5);
        Assert.Equal(0.6, F(part).Value, 6);
        ann.Inventory.TryAddToInventory(part);
        var c = Spawn<Item>("Berries", 4, 4, 10);
        ann.Inventory.TryAddToInventory(c, 5);
        Assert.Equal(10, part.StackCount);
        Assert.Equal(0.8, F(part).Value, 6);

        SaveAndLoad();
        map = World.Active.ActiveMap;
        var stored = map.GetSpawnedEntities<StorageContainer>().Single().GetContents().Single();
        var pocket = map.GetSpawnedEntities<Human>().Single().Inventory.StoredItems.Single();
        Assert.Equal(0.6, F(stored).Value, 6);
        Assert.Equal(0.8, F(pocket).Value, 6);
        Assert.Equal(1.0, F(map.GetSpawnedEntities<Item>().Single()).Value, 6);
    }

    [Fact]
    public void TheRateIsTheAirsBandThePoweredFreezersTenthAndThePoweredPantrysNothing()
    {
        var map = NewMap();
        var ground = Spawn<Item>("Potato", 2, 2);
        var freezer = Spawn<StorageContainer>("AshFarm_ChestFreezer", 5, 5);
        var pantry = Spawn<StorageContainer>("AshFarm_StasisPantry", 7, 7);
        var cold = Spawn<Item>("Potato", 3, 3);
        var kept = Spawn<Item>("Potato", 4, 4);
        freezer.TryStore(cold);
        pantry.TryStore(kept);
        Game.RunHours(48);
        // Potatoes last 20 days, or 480 hours, at rate 1 in the air. The freezer scales that by
        // 0.1, and the stasis pantry keeps the value at 1.
        Assert.Equal(1 - F(ground).Last / (20 * 24), F(ground).Value, 1e-9);
        Assert.Equal(1 - 0.1 * F(cold).Last / (20 * 24), F(cold).Value, 1e-9);
        Assert.Equal(1.0, F(kept).Value);
        Assert.Equal((0.1, "freezer"), Spoilage.Rate(cold));
        Assert.Equal((0.0, "stasis"), Spoilage.Rate(kept));

        map.ElectricGrid.Supply = false;
        Game.RunFrames(1);
        Assert.Equal((1.0, "freezer, no power"), Spoilage.Rate(cold));
        Assert.Equal((1.0, "stasis pantry, no power"), Spoilage.Rate(kept));

        double air = 0;
        double? here = null;
        // The weather feed publishes AirC for the general air and TempAtC for a spot temperature.
        // The spot temperature answers only at x = 5, the freezer's column, and is null elsewhere.
        Shared.Publish("renrimex.world", "weather", 1, () => new Dictionary<string, object>
        {
            ["AirC"] = air,
            ["TempAtC"] = (Func<double, double, double, double?>)((x, y, z) => x == 5 ? here : null),
        });
        try
        {
            // Air bands: below 0 °C gives 0.25, 0 to under 10 gives 0.5, 10 to under 25 gives 1,
            // 25 to under 35 gives 1.5, and 35 or more gives 2.
            foreach (var (c, rate) in new[] { (-0.1, 0.25), (0, 0.5), (9.9, 0.5), (10, 1), (24.9, 1), (25, 1.5), (34.9, 1.5), (35, 2) })
            {
                air = c;
                Assert.Equal(rate, Spoilage.Rate(ground).Rate);
            }
            // At −5 °C, the unpowered freezer's spot temperature falls into the coldest band,
            // 0.25. The label still says no power.
            here = -5;
            Assert.Equal((0.25, "freezer, no power"), Spoilage.Rate(cold));
            map.ElectricGrid.Supply = true;
            Game.RunFrames(1);
            Assert.Equal((0.1, "freezer"), Spoilage.Rate(cold));
        }
        finally { Shared.Publish("renrimex.world", "weather", 1, () => null); }
    }

    [Fact]
    public void ACraftedMealFoldsIntoANearbyStackItsFactionHasNotReservedBlendingFreshnessAndOnlyTheRestSpawns()
    {
        var map = NewMap();
        var ann = Colonist("Ann");
        var fire = Spawn<CraftingStation>("Campfire", 5, 5);
        Spawn<Item>("Berries", 2, 2, 20);
        var near = Spawn<Item>("SimpleMeal", 5, 8, 9);
        var mine = Spawn<Item>("SimpleMeal", 6, 7, 1);
        var far = Spawn<Item>("SimpleMeal", 11, 11, 1);
        F(near).Value = F(far).Value = 0.5;
        ReservationManager.Reserve(mine, ann);
        var meal = Dec.Database<ItemDec>.Get("SimpleMeal");
        fire.Bills.Add(new CraftingBill(fire, meal));
        fire.Bills.Add(new CraftingBill(fire, meal));
        Game.RunHours(2);
        Assert.Empty(fire.Bills);
        Assert.Equal((10, 1, 1), (near.StackCount, mine.StackCount, far.StackCount));
        // Of the two meals, one joins the 9-meal stack at 0.5: (9 × 0.5 + 1 × 1.0) / 10 = 0.55.
        // The far stack also ages, so the gap to it lands near 0.05. The reserved single and the
        // far single stay at 1, and the other meal spawns as its own stack.
        Assert.InRange(F(near).Value - F(far).Value, 0.048, 0.055);
        var rest = map.GetSpawnedEntities<Item>().Where(i => i.Dec == meal).Except(new[] { near, mine, far }).Single();
        Assert.Equal(1, rest.StackCount);
    }
}
