using System;
using System.Collections.Generic;
using System.Linq;
using Godot;
using HarmonyLib;
using Ascent.AI;
using Ascent.Entities;
using Ascent.Maps;
using Ascent.UI;
using Ascent.Worlds;
using RenriMex.NativeKit;
using Ascent;
using Dec;
using TileData = Ascent.Maps.TileData;

namespace AshFarming;

// Groups soil requirements:
//  - wheat/corn/beans/tomato/healroot need moderately fertile soil (>= 0.6)
//  - rice needs very fertile soil (>= 1.2)
//  - sorghum only half as soil-dependent
//  - ashgrass takes any soil, even sand
//  - bloodroot needs poor soil or sand (<= 0.3)
//  - mushrooms need soil of at least 0.3, and only on a roofed tile.
// Everything else: any fertility, as in the base game.
//
// A crop in a zone is sown only on its own kind of soil; other tiles of the
// zone stay empty.
internal static class CropRules
{
    /// <summary>
    /// A crop's sowing conditions. The fertility range is inclusive at both ends; float.MaxValue
    /// means no upper bound, and a MinSkill of 0 lets anyone sow.
    /// </summary>
    internal readonly struct Rule
    {
        public readonly float MinFertility;
        public readonly float MaxFertility;
        public readonly int MinSkill;
        public readonly bool Roofed;

        public Rule(float min, float max, int skill, bool roofed = false)
        {
            MinFertility = min;
            MaxFertility = max;
            MinSkill = skill;
            Roofed = roofed;
        }

        /// <summary>
        /// A NaN fertility fails both comparisons and is never taken.
        /// </summary>
        public bool Takes(float fertility) =>
            fertility >= MinFertility && fertility <= MaxFertility;
    }

    // Sorghum is only half as soil-dependent, so its soil rule halves as well.
    internal static readonly Dictionary<string, Rule> Table = new()
    {
        ["AshFarm_WheatPlant"]    = new Rule(0.6f, float.MaxValue, 0),
        ["AshFarm_CornPlant"]     = new Rule(0.6f, float.MaxValue, 0),
        ["AshFarm_RicePlant"]     = new Rule(1.2f, float.MaxValue, 0),
        ["AshFarm_BeansPlant"]    = new Rule(0.6f, float.MaxValue, 3),
        ["AshFarm_AshgrassPlant"] = new Rule(0.010f, float.MaxValue, 0),
        ["AshFarm_TomatoPlant"]   = new Rule(0.6f, float.MaxValue, 3),
        ["AshFarm_SquashPlant"]   = new Rule(1.0f, float.MaxValue, 3), // pumpkin
        ["AshFarm_MelonPlant"]    = new Rule(1.0f, float.MaxValue, 4), // melon
        ["AshFarm_SorghumPlant"]  = new Rule(0.3f, float.MaxValue, 0),
        ["AshFarm_HempPlant"]     = new Rule(0.3f, float.MaxValue, 2),
        ["AshFarm_TobaccoPlant"]  = new Rule(1.0f, float.MaxValue, 5),
        ["AshFarm_HealrootPlant"] = new Rule(0.6f, float.MaxValue, 6),
        ["AshFarm_BloodrootPlant"]  = new Rule(0.010f, 0.3f, 6),
        ["AshFarm_MushroomPlant"]   = new Rule(0.3f, float.MaxValue, 4, roofed: true),
    };

    // The effective soil: a hydroponics bay supplies richer soil than its own
    // terrain; otherwise what's actually on the ground.
    internal static float Fertility(TileData tile)
    {
        // A bay is checked before the terrain, so its 1.4 overrides even a floored or missing
        // tile. 1.4 meets every minimum in the table, rice's 1.2 included, but exceeds bloodroot's
        // 0.3 ceiling, so bloodroot is never sown on a bay.
        if (HydroponicsBay.On(tile) != null) return HydroponicsBay.Fertility;
        // A missing tile or terrain reads as 0, which fails every rule, since each minimum is at
        // least 0.010.
        return tile?.CurrentTerrain?.Fertility ?? 0f;
    }

    internal static float Fertility(Map map, Vector3I pos) => Fertility(map.GetTileAt(pos));

    /// <summary>
    /// Decides whether an agent may sow this crop on this tile.
    /// </summary>
    [GamePatch(typeof(TaskWorker_Plant), nameof(TaskWorker_Plant.TryGetTaskForTile))]
    internal static class Patch_TryGetTaskForTile
    {
        // Returns true to keep the base method.
        private static bool Prefix(Agent agent, Vector3I pos, PlantDec crop, ref Task task, ref bool __result)
        {
            if (crop == null) return true;
            var map = agent.Map;
            var tile = map.GetTileAt(pos);

            Entity existing = tile.GetEntityOnTile(e => e.Dec == crop);
            // An existing plant of this crop skips every rule below, so it is still tended after
            // its soil, roof or sower no longer fit.
            if (existing != null) return true; // tending what's already grown

            bool bay = HydroponicsBay.On(tile) != null;
            // This runs before the table lookup, so a floored tile refuses every crop, even one
            // with no rule.
            if (!bay && GrowthRules.Floored(tile)) // rockcrete: nothing grows
            {
                task = null;
                __result = false;
                return false;
            }

            if (!Table.TryGetValue(crop.DecName, out Rule rule)) return true; // no planting rule here: base behaviour
            // On a bay the soil is the bay's own.
            bool soil = rule.Takes(Fertility(tile));
            // Sowing skill is read off the agent itself; agents that aren't
            // human carry no skills and never sow a skilled crop.
            bool skilled = rule.MinSkill <= 0
                || (agent is Human h && h.Skills.GetLevel(SkillDecOf.Plants) >= rule.MinSkill);
            // On a bay a roof-bound crop is never sown; elsewhere a roof-bound
            // crop needs a roofed tile.
            bool roof = bay ? !rule.Roofed
                : !rule.Roofed || GrowthRules.Roofed(agent.Map, pos);
            // The base method still runs and may refuse on its own grounds.
            if (soil && skilled && roof) return true;

            task = null;
            __result = false;
            return false;
        }
    }

    [GamePatch(typeof(PlantDec), nameof(PlantDec.GetInfoReadout))]
    internal static class Patch_InfoReadout
    {
        private static void Postfix(PlantDec __instance, ref IEnumerable<InfoDialog.InfoRow> __result) =>
            __result = With(__instance, __result);

        // An iterator, so the extra rows are built only when the readout is
        // enumerated.
        private static IEnumerable<InfoDialog.InfoRow> With(PlantDec dec, IEnumerable<InfoDialog.InfoRow> rows)
        {
            // The base rows come first, so the added rows always follow them.
            foreach (var row in rows) yield return row;
            if (Table.TryGetValue(dec.DecName, out Rule rule))
            {
                yield return new() {
                    Label = "Soil",
                    Value = SoilText(rule),
                    Description = "Colonists only sow this crop on soil in this range. Tiles of a grow zone outside it stay empty.",
                    Category = StatCategoryDecOf.Plant };
                if (rule.Roofed) yield return new() {
                    Label = "Needs a roof",
                    Value = "Yes",
                    Description = "Sown and grown only on a roofed tile. Take the roof off and it stops growing.",
                    Category = StatCategoryDecOf.Plant };
                if (dec.DecName == "AshFarm_SorghumPlant")
                    yield return new() {
                        Label = "Soil sensitivity",
                        Value = "Half",
                        Description = "Rich or poor soil changes its growth only half as much as for other crops.",
                        Category = StatCategoryDecOf.Plant };
                if (dec.DecName == "AshFarm_AshgrassPlant")
                    yield return new() {
                        Label = "Hardy",
                        Value = "Any soil, frost, ash",
                        Description = "Grows at its own pace on any ground, sand included."
                            + " With RenriMex Weather it grows up to twice as fast under ash cover,"
                            + " and frost and ash storms don't set it back.",
                        Category = StatCategoryDecOf.Plant };
                if (rule.MinSkill > 0) yield return new() {
                    Label = "Sowing skill",
                    Value = $"Plants {rule.MinSkill}",
                    Description = "Only a colonist with at least this Plants skill sows this crop. Anyone can tend and harvest it.",
                    Category = StatCategoryDecOf.Plant };
            }
            // This row depends only on the byproduct table, so a crop with no soil rule can still
            // show it. An unknown item name skips the row.
            if (Byproducts.Table.TryGetValue(dec.DecName, out var spare)
                && Database<ItemDec>.Get(spare.Item1) is { } item)
                yield return new() {
                    Label = "Also yields",
                    Value = $"{Ascent.Engine.StringExtensions.CapitalizeFirst(item.Label)} x{spare.Item2}",
                    Description = "A second harvest item, given alongside the main yield when this plant is cut at full growth.",
                    Category = StatCategoryDecOf.Plant };
        }
    }

    [GamePatch(typeof(GrowZone), nameof(GrowZone.IsTileValid))]
    internal static class Patch_ZoneTileValid
    {
        // A bay's tile takes only this grow zone: another grow zone or a
        // storage zone over it is refused. Elsewhere a floored tile is never
        // valid.
        private static void Postfix(GrowZone __instance, TileData tile, ref bool __result)
        {
            if (HydroponicsBay.On(tile) != null)
            {
                // && binds tighter than ||, so this refuses a grow zone other than this one, or
                // any storage zone. It replaces the base result, so a bay tile can be valid even
                // where the base check refused it.
                __result = !tile.Zones.Any(z =>
                    z is GrowZone g && g != __instance || z is StorageZone);
                return;
            }
            // This can only turn a valid tile invalid, never the reverse.
            if (__result && GrowthRules.Floored(tile)) // rockcrete: nothing sows over it
            {
                __result = false;
            }
        }
    }

    [GamePatch(typeof(GrowZone), nameof(GrowZone.MakeInfoReadout))]
    internal static class Patch_ZoneReadout
    {
        private static void Postfix(GrowZone __instance, BoxContainer parent)
        {
            var crop = __instance.Crop;
            // With no active world or map, the readout shows no extra lines.
            var map = World.Active?.ActiveMap;
            if (crop == null || map == null) return;
            var tiles = __instance.Positions.ToList();

            // With no rule, this leaves the default: Roofed false and a 0 to 0 range. The dark
            // count below still runs for such crops, and the return further down stops that range
            // from being used.
            Table.TryGetValue(crop.DecName, out Rule rule);
            // A roofed tile gets no sunlight: count those for crops that don't
            // need a roof.
            if (!rule.Roofed && crop.DecName != "AshFarm_MushroomPlant")
            {
                // Floored and bay tiles are left out of the dark count.
                int dark = tiles.Count(p => !GrowthRules.Floored(map.GetTileAt(p))
                    && HydroponicsBay.On(map.GetTileAt(p)) == null
                    && GrowthRules.Roofed(map, p));
                if (dark > 0)
                    WidgetMaker.MakeText("AshFarmDark",
                        $"{dark} of {tiles.Count} tiles: under a roof, no sunlight (needs a grow lamp)", parent);
            }

            if (!Table.ContainsKey(crop.DecName)) return;

            int wrong = tiles.Count(p => !rule.Takes(Fertility(map, p)));
            if (wrong > 0) WidgetMaker.MakeText("AshFarmSoil",
                $"{wrong} of {tiles.Count} tiles: soil {(rule.MaxFertility == float.MaxValue ? "too poor" : rule.MinFertility <= 0f ? "too rich" : "wrong")} for {crop.Label} (needs {SoilText(rule)})",
                parent);

            if (rule.Roofed)
            {
                int open = tiles.Count(p => !GrowthRules.Roofed(map, p));
                if (open > 0) WidgetMaker.MakeText("AshFarmRoof",
                    $"{open} of {tiles.Count} tiles: no roof, {crop.Label} won't grow there", parent);
            }
            if (rule.MinSkill > 0) WidgetMaker.MakeText("AshFarmSkill",
                $"Sown by colonists with Plants {rule.MinSkill}+", parent);
        }
    }

    internal static string SoilText(Rule r)
    {
        // P0 scales by 100, so 0.6 shows as 60% and rice's 1.2 as 120%. Bloodroot, with 0.010 to
        // 0.3, shows as 1% to 30%.
        if (r.MaxFertility == float.MaxValue) return $"fertility {r.MinFertility:P0} or better";
        // This branch needs a minimum of 0 or below, which no table entry has.
        return r.MinFertility <= 0f
            ? $"fertility {r.MaxFertility:P0} or poorer"
            : $"fertility {r.MinFertility:P0} to {r.MaxFertility:P0}";
    }
}
