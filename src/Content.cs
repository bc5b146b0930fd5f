/*
 * Puts the mod's content into the game once the engine's decs are loaded. A postfix on the dec
 * initialiser calls Apply, which adds a control-unit row to a ruin loot table, appends extra
 * recipes to existing crafting stations, then arms the other farming systems. Each step runs in
 * its own try, so one failure is logged with its stage and the steps after it still run. The name
 * arrays group the mod's dec names by kind, and ExtraCraftables pairs stations with items.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Ascent;
using Ascent.Engine;
using Ascent.Entities;
using Ascent.Maps;
using RenriMex.NativeKit;
using Dec;
using HarmonyLib;

namespace AshFarming
{
    /// <summary>
    /// Get the new things into the game: one ruin loot row for the control unit and
    /// the extra craftables on existing stations, then the other systems armed.
    /// </summary>
    internal static class Content
    {
        internal const string UnitName = "AshFarm_ColonyControlUnit";
        internal const string LootTable = "ConstructionYard";
        /// <summary>
        /// Chance per roll for the loot row; it is logged with at most two decimals, so this shows
        /// as 0.15.
        /// </summary>
        internal const float LootChance = 0.15f;

        /// <summary>
        /// Static and never cleared here, so once the row is in place every later Apply skips the
        /// loot step.
        /// </summary>
        private static bool _lootDone;

        /// <summary>What the ruin loot row added, once it has been added.</summary>
        internal static string LootNote { get; private set; }

        internal static readonly string[] PlantNames = {
            "AshFarm_WheatPlant", "AshFarm_CornPlant", "AshFarm_RicePlant", "AshFarm_BeansPlant",
            "AshFarm_AshgrassPlant", "AshFarm_TomatoPlant", "AshFarm_SquashPlant", "AshFarm_MelonPlant",
            "AshFarm_SorghumPlant",
            "AshFarm_HempPlant",
            "AshFarm_TobaccoPlant",
            "AshFarm_HealrootPlant", "AshFarm_BloodrootPlant",
            "AshFarm_MushroomPlant",
        };

        internal static readonly string[] ItemNames = {
            "AshFarm_WheatGrain", "AshFarm_Corn", "AshFarm_Rice", "AshFarm_Sorghum", "AshFarm_AshGrain",
            "AshFarm_Tomatoes", "AshFarm_Beans", "AshFarm_Squash", "AshFarm_Mushrooms", "AshFarm_Melon",
            "AshFarm_Straw", "AshFarm_HempFibre", "AshFarm_HempSeeds", "AshFarm_TobaccoLeaf", "AshFarm_AshFibre",
            "AshFarm_Rope", "AshFarm_Healroot", "AshFarm_Bloodroot",
            "AshFarm_DriedHealroot", "AshFarm_CuredTobacco",
            "AshFarm_HempCloth", "AshFarm_AshCloth",
            "AshFarm_Flour", "AshFarm_Cornmeal",
            "AshFarm_BreadLoaf",
            "AshFarm_Flatbread",
            "AshFarm_AshPorridge",
            "AshFarm_MushroomSkewers",
            "AshFarm_RiceAndBeans",
            "AshFarm_RoastSquash",
            "AshFarm_Cornbread",
            "AshFarm_VegetableStew",
            "AshFarm_MeatPie",
            "AshFarm_HealrootTea",
            "AshFarm_TrailRation",
            "AshFarm_FruitBowl",
            "AshFarm_HarvestFeast",
            "AshFarm_NutrientBars",
            "AshFarm_ColonyControlUnit",
        };

        internal static readonly string[] StationNames = {
            "AshFarm_HandQuern",
            "AshFarm_ElectricMill",
            "AshFarm_ClayOven",
            "AshFarm_NutrientSynthesizer",
        };

        internal static readonly string[] PropNames = {
            "AshFarm_DryingRack",
            "AshFarm_Dehydrator",
            "AshFarm_GrowLamp",
            "AshFarm_SoilConditioner",
            "AshFarm_HydroponicsBay",
            "AshFarm_HayBale",
            "AshFarm_GrainSacks",
            "AshFarm_CompostBin",
            "AshFarm_Scarecrow",
            "AshFarm_ChestFreezer",
            "AshFarm_StasisPantry",
        };

        /// <summary>Station dec name -> an item it can also craft.</summary>
        internal static readonly System.ValueTuple<string, string>[] ExtraCraftables =
        {
            ("Campfire", "AshFarm_Flatbread"),
            ("CraftingSpot", "AshFarm_Rope"),
            ("CraftingSpot", "AshFarm_Cigarettes"),
            ("Campfire", "AshFarm_AshPorridge"),
            ("Campfire", "AshFarm_MushroomSkewers"),
            ("Campfire", "AshFarm_RiceAndBeans"),
            ("CookingStation", "AshFarm_RiceAndBeans"),
            ("Campfire", "AshFarm_VegetableStew"),
            ("CookingStation", "AshFarm_VegetableStew"),
            ("Campfire", "AshFarm_HealrootTea"),
            ("Campfire", "AshFarm_TrailRation"),
            ("CookingStation", "AshFarm_TrailRation"),
            ("Campfire", "AshFarm_FruitBowl"),
            ("CookingStation", "AshFarm_FruitBowl"),
        };

        /// <summary>
        /// Postfix, so it runs only after the engine has built every dec that the lookups below
        /// read.
        /// </summary>
        [GamePatch(typeof(ArchitectUtility), nameof(ArchitectUtility.InitializeDecs))]
        internal static class Patch_InitializeDecs
        {
            /// <summary>Runs after the engine has loaded its decs.</summary>
            private static void Postfix() => Apply("decs initialised");
        }

        /// <summary>Idempotent, so it can run more than once.</summary>
        internal static void Apply(string when)
        {
            // Loot goes first; if it throws, the craftables and the system arming below still
            // happen.
            try { AddRuinLoot(when); }
            catch (Exception e) { FarmingMod.Log($"ruin loot ({when}): failed: {e}"); }
            try { AddCraftables(when); }
            catch (Exception e) { FarmingMod.Log($"craftables ({when}): failed: {e}"); }
            // The when label is passed on so each log line says which call of Apply it came from.
            try { Spoilage.Apply(when); }
            catch (Exception e) { FarmingMod.Log($"spoilage ({when}): failed: {e}"); }
            try { Starvation.Arm(); }
            catch (Exception e) { FarmingMod.Log($"starvation ({when}): failed: {e}"); }

            try { Chemicals.Arm(); }
            catch (Exception e) { FarmingMod.Log($"chemicals ({when}): failed: {e}"); }

            OvenFuel.Ensure();
            RackDrying.Ensure();
        }

        /// <summary>One roll for the control unit in the ruin loot table, added once.</summary>
        private static void AddRuinLoot(string when)
        {
            if (_lootDone) return;
            // Both lookups go by dec name; if either dec is absent, the method returns without
            // setting _lootDone, so a later Apply tries again.
            var unit = Dec.Database<ItemDec>.Get(UnitName);
            var table = Dec.Database<LootTableDec>.Get(LootTable);
            if (unit == null || table == null) return;
            // A null Loot is treated as empty, so the new row becomes the table's only entry.
            var loot = table.Loot ?? Array.Empty<LootTableDec.LootCollection>();
            // The unit is matched by reference in any row's items, so a row already holding it is
            // not added a second time.
            if (!loot.Any(c => c != null && (c.Items?.Any(i => ReferenceEquals(i?.Item, unit)) ?? false)))
            {
                // A single roll with exactly one unit, given at LootChance.
                var row = new LootTableDec.LootCollection
                {
                    Items = new[] { new LootTableDec.LootItem { Item = unit, MinCount = 1, MaxCount = 1 } },
                    NumRolls = 1,
                    Probability = LootChance,
                };
                // Builds a new array with the row at the end and swaps it in, since the old array
                // cannot grow.
                table.Loot = loot.Append(row).ToArray();
            }
            // Set whether the row was added now or was already present, so both cases count as
            // done.
            _lootDone = true;
            LootNote = $"{UnitName} in {LootTable}, 1 roll at {LootChance:0.##}";
            FarmingMod.Log("ruin loot (" + when + "): " + LootNote);
        }

        /// <summary>Put each extra item on its station's craftable list, once.</summary>
        private static void AddCraftables(string when)
        {
            // A station may appear more than once, e.g. Campfire with several items, and an item
            // may sit on two stations, e.g. RiceAndBeans on both Campfire and CookingStation; each
            // pair is handled alone.
            foreach (var (station, item) in ExtraCraftables)
            {
                var stationDec = Dec.Database<CraftingStationDec>.Get(station);
                var itemDec = Dec.Database<ItemDec>.Get(item);
                // A pair whose station or item dec is not found is skipped silently and the loop
                // goes on.
                if (stationDec == null || itemDec == null) continue;
                // Gives a station with no list an empty one, so the Add below cannot hit null.
                stationDec.Craftables ??= new List<ItemDec>();
                // This check keeps repeated Apply calls from listing the same recipe twice; only
                // pairs actually added are logged.
                if (!stationDec.Craftables.Contains(itemDec))
                {
                    stationDec.Craftables.Add(itemDec);
                    FarmingMod.Log($"craftables ({when}): {item} on the {station}");
                }
            }
        }
    }
}
