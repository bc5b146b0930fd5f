using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using Ascent.AI;
using Ascent.Engine;
using Ascent.Entities;
using Ascent.Maps;
using Ascent.UI;
using Ascent.Worlds;
using RenriMex.NativeKit;
using Godot;

namespace AshFarming
{
    /// <summary>
    /// What the day, the roof, and the soil do to a living crop's pace, told rather than hidden.
    ///
    /// Mushrooms grow only under a roof; sorghum counts half its soil's quality; ashgrass grows
    /// on any soil at its own pace, and quicker under ash. Other crops keep their own pace. Light
    /// acts on every crop: in the open it grows by daylight and stalls at night; under a roof it
    /// stalls unless a powered grow lamp lights it; in a hydroponics bay it grows day and night.
    /// </summary>
    internal static class GrowthRules
    {
        /// <summary>
        /// The plant names this mod rules over. Governs checks only these three, but the light
        /// rules in Work apply to every plant.
        /// </summary>
        internal const string Mushroom = "AshFarm_MushroomPlant";
        internal const string Sorghum = "AshFarm_SorghumPlant";
        internal const string Ashgrass = "AshFarm_AshgrassPlant";
        /// <summary>Sorghum counts only half its soil's quality; 1.0 would read as vanilla.</summary>
        internal const float SorghumSensitivity = 0.5f;
        /// <summary>Ashgrass: growth gained per 100% of ash cover (2.0 means +200% at full cover).</summary>
        internal const float AshgrassAshBonus = 1f;
        /// <summary>
        /// Of reuses a plant's entry for up to 2000 ms of engine time, so roof, lamp, power and
        /// soil changes show within two seconds.
        /// </summary>
        private const ulong RecheckMs = 2000;

        /// <summary>
        /// Published like the heat table. Readers match on owner, name and version, as this mod's
        /// own weather reads do.
        /// </summary>
        internal const string HardinessOwner = "renrimex.farming", HardinessName = "crop-hardiness";
        internal const int HardinessVersion = 1;
        /// <summary>
        /// Daylight is nonzero only strictly between these hours, so 06:00 and 18:00 themselves
        /// read 0.
        /// </summary>
        internal const double SunriseHour = 6;
        internal const double SunsetHour = 18;
        /// <summary>Crop hardiness by plant: ashgrass stands frost and ash.</summary>
        internal static readonly Dictionary<string, object> Hardiness = new Dictionary<string, object>
        {
            { Ashgrass, "frost ash" },
        };

        // The sun, read at most every quarter second from the game clock, and the sky
        // overhead: the cloud sheet's light and its label, from "renrimex.world"/weather,
        // when that mod is running.
        private static double _sun;
        /// <summary>
        /// Starts at 1 so light is the bare curve until a weather reading says otherwise.
        /// </summary>
        private static double _sky = 1;
        private static string _skyLabel;
        private static ulong _sunAt;

        // The plant whose Update is running right now, set by the patch below on entry and
        // cleared on the first growth write it makes.
        private static Plant _ticking;

        internal enum Light
        {
            Sun = 0,
            Roofed = 1,
            Lamp = 2,
            Dark = 3,
            Bay = 4,
        }

        internal struct Entry
        {
            public float Factor;
            public Light Light;
            public string Note;
            public ulong At;
            /// <summary>The grow lamp or the hydroponics bay here has no power.</summary>
            public bool DarkLamp;
        }

        /// <summary>
        /// A reference box, so Of can overwrite a stale entry in place instead of re-adding the
        /// key.
        /// </summary>
        private sealed class Cached { public Entry E; }

        /// <summary>
        /// Plants are held weakly: a plant that leaves the world takes its entry with it.
        /// </summary>
        private static readonly ConditionalWeakTable<Plant, Cached> _cache =
            new ConditionalWeakTable<Plant, Cached>();

        /// <summary>
        /// Shared by both growth patches, so only the first failure of either is logged.
        /// </summary>
        private static bool _warned;

        internal static bool Governs(PlantDec dec)
        {
            string n = dec == null ? null : dec.DecName;
            return n == Mushroom || n == Sorghum || n == Ashgrass;
        }

        /// <summary>Terrain marked buildable (stone floor) is floored: nothing grows there.</summary>
        internal static bool Floored(TileData tile)
        {
            return tile != null && tile.CurrentTerrain?.IsBuildable == true;
        }

        /// <summary>The hour of the day, 0..24; null where there is no game clock.</summary>
        internal static double? Hour()
        {
            var time = World.Active?.Time;
            return time == null ? (double?)null
                : time.CurrentHour + time.CurrentMinute / 60.0;
        }

        /// <summary>The sun over the horizon at an hour: 0 at night, π times the sine arc by day,
        /// so a whole day averages 1.</summary>
        internal static double Daylight(double hour)
        {
            // Example: at 09:00, π·sin(π·3/12) ≈ 2.22. The daylight half averages 2 and the night
            // half 0.
            if (hour <= SunriseHour
                || hour >= SunsetHour)
            {
                return 0;
            }
            return Math.PI * Math.Sin(Math.PI * (hour - SunriseHour)
                / (SunsetHour - SunriseHour));
        }

        private static void Refresh()
        {
            ulong now = Time.GetTicksMsec();
            // One read per 250 ms at most. A _sunAt of 0 means never read, so the first call
            // always goes through.
            if (now - _sunAt < 250 && _sunAt != 0)
            {
                return;
            }
            _sunAt = now;
            double? hour = Hour();
            // no game clock: full light
            _sun = hour.HasValue ? Daylight(hour.Value) : 1;
            // Reset on every read, so if the weather stops publishing, the sky is clear and
            // unlabelled.
            _sky = 1;
            _skyLabel = null;
            if (RenriMex.NativeKit.Shared.TryRead<Dictionary<string, object>>(
                "renrimex.world", "weather", 1, out var weather) && weather != null)
            {
                try
                {
                    if (weather.TryGetValue("Light", out var lv) && lv != null)
                    {
                        double s = Convert.ToDouble(lv);
                        // NaN defeats Math.Max, and a plant's growth setter is no place for it
                        if (!double.IsNaN(s))
                        {
                            _sky = Math.Max(0, Math.Min(1, s));
                        }
                    }
                }
                catch { }
                if (weather.TryGetValue("StateLabel", out var st)) { _skyLabel = st as string; }
                // a severe weather label replaces the plain one
                if (weather.TryGetValue("SevereLabel", out var sev) && sev is string name
                    && name.Length > 0)
                {
                    _skyLabel = name;
                }
            }
        }

        /// <summary>The full light now: the curve's value, then what the sky lets reach.</summary>
        internal static double SunNow(Map map)
        {
            Refresh();
            // Only the map on screen gets the weather's sky; any other map gets the bare curve.
            return World.Active?.ActiveMap != (object)map ? _sun : _sun * _sky;
        }

        /// <summary>The light factor this crop gets right now.</summary>
        internal static float LightNow(Entry e, Map map)
        {
            switch (e.Light)
            {
                case Light.Sun:
                    return (float)SunNow(map);
                case Light.Dark:
                    // Dark crops take no light penalty, because their roof rule is already in the
                    // factor.
                    return 1;
                case Light.Roofed:
                    // Roofed with no lit lamp: the crop stalls entirely.
                    return 0;
                case Light.Lamp:
                    return GrowLamp.FactorNow();
                case Light.Bay:
                    // an unpowered bay's bulbs are dark: the crop stalls, as its light line says
                    return e.DarkLamp ? 0 : 1;
                default:
                    return 1;
            }
        }

        /// <summary>The light line for the plant's readout; null where the status does not speak.</summary>
        internal static string LightLine(Entry e, Map map)
        {
            // a factor of 0 already says its own reason (the feed line, the floor)
            if (e.Factor == 0)
            {
                return null;
            }
            switch (e.Light)
            {
                case Light.Roofed:
                    return e.DarkLamp ? "Under a roof: the grow lamp has no power, not growing"
                        : "Under a roof: no sunlight, not growing (needs a grow lamp)";
                case Light.Lamp:
                    return GrowLamp.Night()
                        ? "Under a roof: the grow lamp is off for the night, growing again from dawn"
                        : $"Under a roof, lit by a grow lamp: {0.8f:P0} of a clear day's growth, by day";
                case Light.Dark:
                    return null;
                case Light.Bay:
                    return (e.DarkLamp ? "In a hydroponics bay: it has no power, not growing"
                        : $"In a hydroponics bay: its own light and feed, day and night "
                            + $"(fertility {HydroponicsBay.Fertility:P0})");
            }
            // Only Sun reaches here; every other light kind returned above.
            Refresh();
            // Without a game clock SunNow reports full light, and there is no time of day to tell.
            if (Hour() == null)
            {
                return null;
            }
            if (_sun <= 0)
            {
                return "Night: no sunlight, growing again from dawn";
            }
            bool active = World.Active?.ActiveMap == (object)map;
            string under = active && _skyLabel != null ? " (" + _skyLabel.ToLowerInvariant() + ")" : "";
            // Shown as a share of a clear noon, since the curve peaks at π. For example, 09:00
            // clear reads 71%, and a sky of 0.5 makes it 35%.
            return $"Sunlight {(_sun / Math.PI) * (active ? _sky : 1):P0}{under}";
        }

        /// <summary>True when any open map cell above this one refuses light (a roof).</summary>
        internal static bool Roofed(Map map, Vector3I tile)
        {
            if (map == null)
            {
                return false;
            }
            // The scan runs from the cell above the plant to the top of the map.
            int height = map.Data.Bounds.Y;
            bool cached = map.MapDataCache != null;
            // The opacity layer is used when the map has a cache. Otherwise any non-empty tile
            // above counts as a roof.
            MapDataCache.Layer<byte> layer = cached ? map.MapDataCache.GetFloorOpacityLayer() : default;
            for (int y = tile.Y + 1; y < height; y++)
            {
                var above = new Vector3I(tile.X, y, tile.Z);
                if (cached)
                {
                    if (layer.GetAsFloat(above, 0) != 0)
                    {
                        return true;
                    }
                }
                else
                {
                    TileData t = map.GetTileAt(above);
                    if (t != null && !t.IsEmpty)
                    {
                        return true;
                    }
                }
            }
            return false;
        }

        /// <summary>The block cover [0,1] ash smothers this world into; null when no weather mod runs.</summary>
        internal static double? AshCover()
        {
            object v;
            if (!RenriMex.NativeKit.Shared.TryRead<Dictionary<string, object>>(
                    "renrimex.world", "weather", 1, out var weather)
                || weather == null || !weather.TryGetValue("AshCover", out v) || v == null)
            {
                return null;
            }
            // Clamped to [0,1]. A value Convert cannot read counts as no weather.
            try { return Math.Max(0, Math.Min(1, Convert.ToDouble(v))); }
            catch { return null; }
        }

        internal static Entry Work(Plant p)
        {
            Map map = p.Map;
            TileData tile = map?.GetTileAt(p.PositionWorld);
            // A hydroponics bay is hydroponics whatever the floor is: its grow-light block
            // supplies the sun. Bare rock that is not a bay still grows nothing.
            bool bay = HydroponicsBay.On(tile) != null;
            // The bay test comes before the floor test, so a bay on buildable stone still grows.
            if (!bay && Floored(tile))
            {
                return new Entry { Factor = 0 };
            }

            Entry e = Rules(p, map, tile);
            // Overrides whatever Rules said. Light stays at its default Sun, but with Factor 0 the
            // product is 0 and LightLine says nothing.
            if (bay && p.PlantDec.DecName == Mushroom)
            {
                return new Entry
                {
                    Factor = 0,
                    Note = // mushrooms are dark crops: a bay's bulbs hold them at nothing
                        "Hearth & Harvest: in a hydroponics bay's light, not growing (mushrooms grow in the dark)"
                };
            }
            if (bay)
            {
                e.Light = Light.Bay;
                e.DarkLamp = !HydroponicsBay.Powered(tile); // the bay runs dark without power
            }
            else if (p.PlantDec.DecName == Mushroom)
            {
                e.Light = Light.Dark;
            }
            else if (tile == null || !Roofed(map, tile.Coordinates))
            {
                e.Light = Light.Sun;
            }
            else
            {
                // Lit answers true for a lit lamp, false for a lamp without power, and null for no
                // lamp. Both non-true answers stall as Roofed, and only false gets the no-power
                // line.
                bool? lit = GrowLamp.Lit(map, tile.Coordinates);
                e.Light = lit == true ? Light.Lamp : Light.Roofed;
                e.DarkLamp = lit == false; // a grow lamp is there, no power to run it
            }
            // A scarecrow nearby speeds a crop in the open.
            if (e.Light == Light.Sun && e.Factor > 0 && tile != null
                && Scarecrow.Near(map, tile.Coordinates))
            {
                e.Factor *= Scarecrow.Bonus;
                e.Note = (string.IsNullOrEmpty(e.Note) ? "Hearth & Harvest: " : e.Note + "; ")
                    + $"a scarecrow nearby, growth ×{Scarecrow.Bonus:0.00}";
            }
            return e;
        }

        private static Entry Rules(Plant p, Map map, TileData tile)
        {
            // a hydroponics bay's own fertility, else the terrain's
            float soil;
            if (HydroponicsBay.On(tile) != null)
            {
                // The same fertility the bay's light line shows.
                soil = HydroponicsBay.Fertility;
            }
            else
            {
                soil = tile?.CurrentTerrain?.Fertility ?? 0;
            }

            string n = p.PlantDec.DecName;
            if (n == Mushroom)
            {
                if (tile == null || !Roofed(map, tile.Coordinates))
                {
                    return new Entry { Factor = 0,
                        Note = // dark crop: it needs a roof over it
                            "Hearth & Harvest: no roof over it, not growing (mushrooms grow in the dark)" };
                }
                return new Entry { Factor = 1,
                    Note = "Hearth & Harvest: under a roof, growing" };
            }
            if (n == Sorghum)
            {
                // With no fertility the crop stays at ×1 instead of dividing by zero.
                if (soil <= 0)
                {
                    return new Entry { Factor = 1 };
                }
                float vanilla = Math.Max(0, 1 + (soil - 1) * SorghumSensitivity); // 0.5..1.25 -> 0.75..1.125 at half sensitivity
                // Dividing by soil cancels the ×soil most crops get, leaving the half-sensitivity
                // pace. Soil 1.4 gives vanilla 1.2 and a factor of about 0.857.
                return new Entry { Factor = vanilla / soil,
                    Note = $"Hearth & Harvest: soil counts half, growth ×{vanilla:0.00} (×{soil:0.00} for most crops)" };
            }
            if (n != Ashgrass)
            {
                return new Entry { Factor = 1 };
            }
            // Example: soil 0.5 gives a basis of 2, so the net pace is ×1 on poor soil as on rich.
            float basis = soil <= 0 ? 1f : 1 / soil; // vanilla farmland (×1) stays ×1
            // Ash counts only on the map on screen; other maps grow at the basis.
            double? cover = World.Active?.ActiveMap == map ? AshCover() : null;
            if (cover != null && cover.Value > 0)
            {
                // Example: a basis of 1 with cover 0.6 gives ×1.6.
                return new Entry { Factor = basis * (float)(1 + AshgrassAshBonus * cover.Value),
                    Note = $"Hearth & Harvest: any soil; ash cover {cover.Value:P0}, "
                        + $"growth ×{1 + AshgrassAshBonus * cover.Value:0.00}" };
            }
            return new Entry { Factor = basis,
                Note = "Hearth & Harvest: grows on any soil at its own pace" };
        }

        /// <summary>Cached per plant; the wheel queries many times a game-minute.</summary>
        internal static Entry Of(Plant p)
        {
            ulong now = Time.GetTicksMsec();
            // An entry younger than RecheckMs is returned as is, even if the plant's surroundings
            // changed since.
            if (_cache.TryGetValue(p, out var c) && now - c.E.At < RecheckMs)
            {
                return c.E;
            }
            Entry e = Work(p);
            e.At = now;
            // A stale entry is overwritten in its existing box; only a plant's first lookup adds a
            // key.
            if (c != null) { c.E = e; }
            else { _cache.AddOrUpdate(p, new Cached { E = e }); }
            return e;
        }

        /// <summary>World drop: forget the plant being ticked.</summary>
        internal static void ReleaseWorld()
        {
            _ticking = null;
        }

        /// <summary>
        /// Marks the plant whose Update is running, so the growth setters below act only on
        /// its own tick; any other entity clears the mark.
        /// </summary>
        [GamePatch(typeof(Entity), "Update")]
        internal static class Patch_Tick
        {
            private static void Prefix(Entity __instance)
            {
                // Every entity's Update overwrites the mark. A non-plant clears it, so a write
                // outside a plant's own Update finds no match.
                _ticking = __instance as Plant;
            }
        }

        /// <summary>A fruiting plant's fruit growth, scaled by the crop's factor and its light.</summary>
        [GamePatch(typeof(FruitCarrierComp), "FruitGrowth", GamePatchKind.Setter)]
        internal static class Patch_FruitGrowth
        {
            private static void Prefix(FruitCarrierComp __instance, Entity ___Entity,
                float ___fruitGrowth, ref float value)
            {
                // Fruit writes leave the mark in place; only the Growth setter clears it.
                if (!(___Entity is Plant p) || p != _ticking || p.PlantDec == null)
                {
                    return;
                }
                // Only gains are scaled. A reset or a fall passes through untouched.
                float delta = value - ___fruitGrowth;
                if (delta <= 0)
                {
                    return;
                }
                try
                {
                    Entry e = Of(p);
                    float factor = e.Factor * LightNow(e, p.Map);
                    // A broken factor leaves the game's own value unscaled.
                    if (float.IsNaN(factor) || float.IsInfinity(factor) || factor < 0)
                    {
                        return;
                    }
                    // A factor of 1 leaves the value exactly as written.
                    if (factor != 1)
                    {
                        // Example: fruit growth 0.40, the game writes 0.41, factor 0.5 gives
                        // 0.405.
                        value = ___fruitGrowth + delta * factor;
                    }
                }
                catch (Exception ex)
                {
                    if (!_warned)
                    {
                        _warned = true;
                        FarmingMod.Log("growth rules (fruit): " + ex);
                    }
                }
            }
        }

        /// <summary>A plant's growth per tick, scaled by the crop's factor and its light.</summary>
        [GamePatch(typeof(Plant), "Growth", GamePatchKind.Setter)]
        internal static class Patch_Growth
        {
            private static void Prefix(Plant __instance, float ___growth, ref float value)
            {
                if (__instance != _ticking)
                {
                    return;
                }
                // clear first: a throwing rule must not let the next write inherit the ticket
                _ticking = null;
                // After this line, any further growth write in the same Update passes unscaled.
                float delta = value - ___growth;
                if (delta <= 0 || __instance.PlantDec == null)
                {
                    return;
                }
                try
                {
                    Entry e = Of(__instance);
                    float factor = e.Factor * LightNow(e, __instance.Map);
                    if (float.IsNaN(factor) || float.IsInfinity(factor) || factor < 0)
                    {
                        return;
                    }
                    if (factor != 1)
                    {
                        value = ___growth + delta * factor;
                    }
                }
                catch (Exception ex)
                {
                    if (!_warned)
                    {
                        _warned = true;
                        FarmingMod.Log("growth rules: " + ex);
                    }
                }
            }
        }

        /// <summary>The growth note and the light line join the plant's readout.</summary>
        [GamePatch(typeof(Plant), "MakeInfoReadout")]
        internal static class Patch_PlantReadout
        {
            private static void Postfix(Plant __instance, Control parent)
            {
                if (parent == null || __instance.PlantDec == null)
                {
                    return;
                }
                Plant self = __instance;
                // The rule note shows only for the three governed crops; the light line shows for
                // every plant.
                if (Governs(self.PlantDec))
                {
                    // The text comes from a lambda, so each refresh re-reads Of and follows the
                    // two-second cache.
                    WidgetMaker.MakeText("AshFarmGrowth",
                        () => Of(self).Note ?? "", parent, TextServer.OverrunBehavior.NoTrimming);
                }
                WidgetMaker.MakeText("AshFarmLight",
                    () => LightLine(Of(self), self.Map) ?? "", parent, TextServer.OverrunBehavior.NoTrimming);
            }
        }
    }

    /// <summary>
    /// Hearth & Harvest: loading a station by hand.
    ///
    /// A colonist dropping an item a station takes stands, faces the station and works
    /// through a timed animation; the station gets its share partway through, and the
    /// drop finishes when the animation does.
    /// </summary>
    internal static class HandLoad
    {
        internal const float AtSpot = 0.3f;

        private static Vector3 Flat(Vector3 v) { return new Vector3(v.X, 0, v.Z); }

        /// <summary>Another colonist is dropping an item within reach of this spot.</summary>
        internal static bool Busy(Human me, Vector3 spot, float within = 1f)
        {
            // Distance is measured on the ground plane only; height is ignored.
            return me.Map.GetSpawnedEntities<Human>().Any(h => h != me
                && h.ActiveTask is TaskDropInventoryItem
                && Flat(h.PositionWorld).DistanceTo(Flat(spot)) < within);
        }

        /// <summary>Work that may hand-load: each names its station, the facing, and what it
        /// gets (answers null when the carrier's item is not its fuel).</summary>
        internal sealed class Job
        {
            public Entity Station;
            public Vector3? Toward;          // null: the station itself
            public ActionAnimType Anim;
            public float Seconds;            // game seconds the whole step takes
            public DisplayToolDec Tool;       // held only across the step's window
            public float ToolFrom, ToolUntil;
            public Action<Human> Done;       // the granted part of the carrier's work, on the spot
            internal bool Given;             // once: granted by the request, never refunded
            internal Item Item;
            public float At = 1f;            // progress at which Done runs
        }

        /// <summary>
        /// Asked in this order. The first answer with both an animation and a station wins.
        /// </summary>
        private static readonly Func<Agent, Item, Job>[] Stations =
            { OvenFuel.HandJob, RackDrying.HandJob };
        private static readonly ConditionalWeakTable<ToilDropItem, Job> Jobs = new ConditionalWeakTable<ToilDropItem, Job>();
        private static readonly ConditionalWeakTable<Item, Job> Spent = new ConditionalWeakTable<Item, Job>();

        [GamePatch(typeof(ToilDropItem), null, new Type[] { typeof(Agent), typeof(Vector3), typeof(Item), typeof(int), typeof(bool) },
            GamePatchKind.Constructor)]
        internal static class Patch_ByHand
        {
            internal static void Postfix(ToilDropItem __instance, Agent agent, Item item)
            {
                if (item == null || agent == null)
                {
                    return;
                }
                foreach (var ask in Stations)
                {
                    Job job = null;
                    // A station that throws is logged, and the next one is asked.
                    try { job = ask(agent, item); }
                    catch (Exception e) { FarmingMod.Log("hand load: " + e.Message); }
                    if (job?.Anim != null && job.Station != null)
                    {
                        job.Item = item;
                        // The toil keeps this job for its lifetime. The patches below act only on
                        // toils found here.
                        Jobs.Add(__instance, job);
                        __instance.AnimType = job.Anim;
                        __instance.RequiredPosture = PostureTypeOf.Standing;
                        return;
                    }
                }
            }
        }

        /// <summary>Once a job's item has been granted, its absence no longer fails the toil.</summary>
        [GamePatch(typeof(FailOnMissingInventoryItem), "Evaluate")]
        internal static class Patch_TheClipPlaysOut
        {
            private static void Postfix(Item ___item, ref bool __result)
            {
                // An item enters Spent only after its share was granted, so the toil can play out
                // its animation once the item is gone.
                if (__result && ___item != null && Spent.TryGetValue(___item, out _))
                {
                    __result = false; // the grant was made: "item held" no longer blocks the toil
                }
            }
        }

        /// <summary>Face the station square on, along the larger axis of the offset.</summary>
        [GamePatch(typeof(ToilDropItem), "GetFacingAngle")]
        internal static class Patch_FacesTheStation
        {
            private static void Postfix(ToilDropItem __instance, Agent ___Agent,
                ref float __result)
            {
                if (!Jobs.TryGetValue(__instance, out Job job))
                {
                    return;
                }
                Vector3 d = Flat((job.Toward ?? job.Station.PositionWorld) - ___Agent.PositionWorld);
                // Ties go to the X axis, so the facing is always one of four square-on directions.
                if (Math.Abs(d.X) >= Math.Abs(d.Z)) { d.Z = 0; } else { d.X = 0; }
                // A colonist standing on the target keeps vanilla's angle.
                if (d.LengthSquared() > 1e-6f)
                {
                    __result = MathUtility.CalculateFacingTo(___Agent.PositionWorld,
                        ___Agent.PositionWorld + d);
                }
            }
        }

        [GamePatch(typeof(ToilDropItem), "DoWork")]
        internal static class Patch_TakesItsTime
        {
            private static bool Prefix(ToilDropItem __instance, Agent ___Agent,
                double deltaTime, ref bool __result)
            {
                if (!Jobs.TryGetValue(__instance, out Job job))
                {
                    return true;
                }
                // False means not finished. The original DoWork never runs for a toil with a job.
                __result = false;
                if (!__instance.IsFacingAligned)
                {
                    // No progress is made until the colonist has turned toward the station.
                    return false;
                }
                // Example: Seconds 2 and a 0.1 s frame add 0.05. A Seconds of 0 makes progress
                // infinite, so the step grants and ends on its first aligned call.
                __instance.Progress += (float)(deltaTime / job.Seconds);
                float p = __instance.Progress;
                // The tool is held only while ToolFrom ≤ progress < ToolUntil.
                __instance.HeldTool = job.Tool != null && p >= job.ToolFrom && p < job.ToolUntil
                    ? job.Tool : null;
                if (!job.Given && p >= job.At)
                {
                    job.Given = true; // before Done: whatever Done does, never re-granted
                    // Recorded before Done runs, so the missing-item check stops failing the toil
                    // even if Done throws.
                    Spent.AddOrUpdate(job.Item, job);
                    // only a human carrier, and only while the station still stands
                    if (___Agent is Human h && !job.Station.IsDestroyed)
                    {
                        job.Done?.Invoke(h);
                    }
                }
                if (p < 1f)
                {
                    return false; // keep stepping
                }
                __result = true;
                return false; // the call is fully ours
            }
        }
    }
}
