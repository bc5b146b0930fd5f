using System;
using System.Linq;
using System.Runtime.CompilerServices;
using Ascent;
using Ascent.Entities;
using Ascent.Maps;
using Ascent.UI;
using Ascent.Worlds;
using RenriMex.NativeKit;
using Godot;
using HarmonyLib;

namespace AshFarming
{
    /// <summary>
    /// A compost bin: a crate you load with food that has gone off and with straw.
    /// Once a day it turns a load of that into better soil on the nearest tile in
    /// reach that can still be bettered.
    /// </summary>
    internal static class Compost
    {
        internal const string Name = "AshFarm_CompostBin";
        internal const string Straw = "AshFarm_Straw";
        internal const int Reach = 3;
        internal const int ScrapsPerLoad = 10;
        internal const int StrawPerLoad = 5;
        internal const int StrawHeld = 20;
        internal const int ScrapsHeld = 40;
        internal const double RestHours = 24;
        internal const string SaveKey = "compost";
        internal const int SaveVersion = 1;

        /// <summary>
        /// Scraps are one pool shared by every bin, not kept per bin, and this count is the only
        /// compost state written to the save.
        /// </summary>
        private static int _scraps;

        private sealed class Clock
        {
            /// <summary>When the last load was spread. NaN until the bin has one to be against.</summary>
            public double Last = double.NaN;
            public int Loads;
        }

        /// <summary>A storage container, not a build site, with the bin's dec name.</summary>
        internal static bool Is(Entity e)
            => e is StorageContainer && e is not BuildSite && e.Dec?.DecName == Name;

        /// <summary>
        /// Bins on the home map and the active map, with a map counted once when both are the same.
        /// The result is a list, so callers can count it and walk it without querying again.
        /// </summary>
        private static System.Collections.Generic.IEnumerable<StorageContainer> Bins()
        {
            var maps = new System.Collections.Generic.List<Map>();
            foreach (Map m in new[] { World.Active?.HomeMap, World.Active?.ActiveMap })
            {
                if (m != null && !maps.Contains(m)) maps.Add(m);
            }
            return maps.SelectMany(m => m.GetSpawnedEntities<StorageContainer>())
                       .Where(Is).ToList();
        }

        /// <summary>How much straw a bin holds.</summary>
        private static int StrawIn(StorageContainer bin)
            => bin.GetContents().Where(i => i != null && i.Dec?.DecName == Straw).Sum(i => i.StackCount);

        /// <summary>Scraps into the bins, up to what they hold - for spoilage to hand its mess to.</summary>
        internal static bool Add(int spoiled)
        {
            try
            {
                // Capacity grows with the number of bins. With two bins and 75 scraps held, room
                // is 5, so 12 spoiled adds 5 and the rest is dropped. With no bins, room is never
                // positive and nothing is added.
                int room = ScrapsHeld * Bins().Count() - _scraps;
                if (spoiled <= 0 || room <= 0) return false;
                _scraps += Math.Min(room, spoiled);
                return true;
            }
            catch (Exception e)
            {
                FarmingMod.Log("compost: scraps not added: " + e.Message);
                return false;
            }
        }

        /// <summary>
        /// Clocks hang off the container objects and are not saved, so a loaded or rebuilt bin
        /// starts with a fresh clock.
        /// </summary>
        private static ConditionalWeakTable<StorageContainer, Clock> _clocks = new();

        internal static void Hour(double now, double extraHours = 0)
        {
            try
            {
                foreach (var bin in Bins())
                {
                    var clock = _clocks.GetOrCreateValue(bin);
                    // a bin that has never worked should work one normal day from now,
                    // or the first load it gets never comes
                    if (double.IsNaN(clock.Last) || now < clock.Last) { clock.Last = now; if (extraHours <= 0) continue; }
                    // With Last = 10, the bin fires at now = 34 but not at 33. DevDay's 24 extra
                    // hours always pass this check, even on a clock that was just set.
                    if (now + extraHours - clock.Last < RestHours) continue;
                    // The first qualifying bin in list order draws from the shared pool, which can
                    // leave too few scraps for the bins after it.
                    if (_scraps < ScrapsPerLoad || StrawIn(bin) < StrawPerLoad) continue;
                    // The tile is picked before any straw is taken, so a bin with nowhere to
                    // spread keeps its whole load.
                    var target = SoilConditioner.Pick(bin.Map, bin.PositionWorld, Reach);
                    if (target == null) continue; // nothing near to improve - keep the load
                    int left = StrawPerLoad;
                    // Straw can be split over several stacks. The contents are copied first
                    // because Collect changes them.
                    foreach (var item in bin.GetContents().Where(i => i != null && i.Dec?.DecName == Straw).ToList())
                    {
                        int n = Math.Min(left, item.StackCount);
                        var taken = bin.Collect(item, n);
                        if (taken != null) EntitySpawner.DestroyDeferred(taken);
                        if ((left -= n) <= 0) break;
                    }
                    // The load is spent and the clock restarted whatever Improve returns. Its
                    // result only decides whether the line is logged.
                    _scraps -= ScrapsPerLoad;
                    clock.Last = now;
                    clock.Loads++;
                    if (SoilConditioner.Improve(bin.Map, target))
                        FarmingMod.Log($"compost: a load spread, {target.Coordinates} now {target.CurrentTerrain.DecName} ({_scraps} scraps left)");
                }
            }
            catch (Exception e) { Once("compost: hour failed: " + e.Message); }
        }

        /// <summary>
        /// Only the first Hour failure is logged. The flag is never cleared, not even by Load.
        /// </summary>
        private static bool _warned;
        private static void Once(string line)
        {
            if (_warned) return;
            _warned = true;
            FarmingMod.Log(line);
        }

        /// <summary>
        /// Only the clocks are dropped; the scrap pool carries over.
        /// </summary>
        internal static void ReleaseWorld() { _clocks = new ConditionalWeakTable<StorageContainer, Clock>(); }

        /// <summary>
        /// Invariant culture, so the number reads back the same whatever the locale.
        /// </summary>
        internal static string Save() => _scraps.ToString(System.Globalization.CultureInfo.InvariantCulture);

        /// <summary>
        /// Missing or unreadable data leaves 0 scraps, and a negative value is clamped to 0.
        /// Nothing here caps it to the bins' capacity.
        /// </summary>
        internal static void Load(SaveLoad info)
        {
            _clocks = new ConditionalWeakTable<StorageContainer, Clock>();
            _scraps = 0;
            if (info != null && info.Existed
                && int.TryParse(info.Data, System.Globalization.NumberStyles.Integer,
                    System.Globalization.CultureInfo.InvariantCulture, out var s))
                _scraps = Math.Max(0, s);
        }

        /// <summary>
        /// An iterator, so nothing is gathered until it is walked. The bin list is fetched once for
        /// both the count and the per-bin lines.
        /// </summary>
        internal static System.Collections.Generic.IEnumerable<string> Describe()
        {
            var bins = Bins();
            yield return $"{bins.Count()} bin(s), {_scraps} scraps waiting";
            foreach (var bin in bins)
            {
                // A bin that Hour has not reached yet has no clock, so its loads show as 0.
                _clocks.TryGetValue(bin, out var c);
                var next = SoilConditioner.Pick(bin.Map, bin.PositionWorld, Reach);
                yield return $"bin at {bin.Map?.GetTileAt(bin.PositionWorld)?.Coordinates}: "
                           + $"straw {StrawIn(bin)}, loads spread {c?.Loads ?? 0}, "
                           + (next == null ? "no soil left to better" : $"next tile {next.Coordinates} {next.CurrentTerrain.DecName}");
            }
        }

        /// <summary>Show anything the mod has put in a STORAGE container, in either map.</summary>
        internal static void DevStores()
        {
            // Distinct stops a map being listed twice when home and active are the same.
            foreach (var m in new[] { World.Active?.HomeMap, World.Active?.ActiveMap }.Distinct().Where(x => x != null))
                foreach (var e in m.GetSpawnedEntities<StorageContainer>().Where(b => b.Dec?.DecName?.StartsWith("AshFarm_") == true))
                    FarmingMod.Log($"  store    {e.Dec.DecName} at {m.GetTileAt(e.PositionWorld)?.Coordinates}: "
                                 + (e.GetContents().Any() ? string.Join(", ", e.GetContents().Select(i => $"{i.StackCount} {i.Dec?.DecName}")) : "empty"));
        }

        /// <summary>Enough scraps to fire a load, whatever the spoilage hook managed.</summary>
        internal static void DevScraps() { Add(StrawHeld); FarmingMod.Log($"compost: {_scraps} scraps waiting"); }

        /// <summary>A day passes, whatever the clock: force the bins to work and say what came of it.</summary>
        internal static void DevDay()
        {
            // Passing RestHours as extra time makes any stocked bin with a target fire now. With
            // no world time, now is 0.
            Hour(World.Active?.Time?.CurrentTime.TotalHours ?? 0, RestHours);
            foreach (var line in Describe()) FarmingMod.Log("  compost  " + line);
        }

        /// <summary>Name the bin's readout what it is.</summary>
        [GamePatch(typeof(Entity), nameof(Entity.MakeInfoReadout), typeof(Control))]
        internal static class Patch_Readout
        {
            private static void Postfix(Entity __instance, Control parent)
            {
                if (!Is(__instance)) return;
                var bin = (StorageContainer)__instance;
                WidgetMaker.MakeText("Compost Readout", () =>
                {
                    int straw = StrawIn(bin);
                    // Max(1, ...) keeps the capacity at one bin's worth or more when this bin's
                    // map is not one that Bins() looks at.
                    string s = $"Compost: {_scraps} of {ScrapsHeld * Math.Max(1, Bins().Count())} scraps "
                             + $"(a load takes {ScrapsPerLoad}), {straw} of {StrawHeld} straw (a load takes {StrawPerLoad}).";
                    // The first unmet condition is reported, in this order: soil, then scraps,
                    // then straw, then time.
                    if (SoilConditioner.Pick(bin.Map, bin.PositionWorld, Reach) == null) return s + " The soil in reach is as good as it gets.";
                    if (_scraps < ScrapsPerLoad) return s + " Waiting for food to spoil.";
                    if (straw < StrawPerLoad) return s + " Waiting for straw.";
                    double now = World.Active?.Time?.CurrentTime.TotalHours ?? 0;
                    // A bin without a clock shows the full rest. Last = 10 and now = 30 gives 4 h,
                    // and 3.2 h left rounds up to 4.
                    double wait = _clocks.TryGetValue(bin, out var c) && !double.IsNaN(c.Last)
                        ? Math.Max(0, RestHours - (now - c.Last)) : RestHours;
                    return s + $" Next load onto the soil in {Math.Ceiling(wait):0} h.";
                }, parent);
            }
        }
    }
}
