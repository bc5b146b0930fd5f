/*
 * Gives listed foods a shelf life and ages each food stack on the home and active maps by elapsed
 * game hours, removing stacks whose freshness reaches zero. Apply writes FreshnessProps onto item
 * definitions and hooks Tick onto the scene tree, which every 60th frame calls Sweep once at least
 * a game hour has passed. Sweep walks Stacks(), charges each stack its gap at the rate Rate finds
 * for where it sits, and reports what spoiled. Save and Load round-trip freshness as JSON keyed by
 * Key; Load only stages the rows, and ApplyStaged lays them onto stacks once an active map exists.
 * Game patches on merge, split and inventory add carry freshness from one stack to another.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using Ascent.Entities;
using Ascent.Maps;
using Ascent.UI;
using Ascent.Worlds;
using RenriMex.NativeKit;
using Dec;
using Godot;

namespace AshFarming;

/// Food freshness: a shelf life per food, a sweep on the game's own clock,
/// and the freezer and stasis pantry, which slow or stop it while powered.
internal static class Spoilage
{
    internal const string SaveKey = "freshness";
    internal const int SaveVersion = 1;
    /// <summary>
    /// Definition names compared with a container's DecName in Rate and looked up in Describe.
    /// </summary>
    internal const string FreezerName = "AshFarm_ChestFreezer";
    internal const string PantryName = "AshFarm_StasisPantry";

    /// Rot rate inside a powered freezer.
    internal const double FreezerRate = 0.1;

    /// <summary>
    /// Keeps Tick from being hooked onto ProcessFrame more than once, however often Apply runs.
    /// </summary>
    private static bool _ticking;
    /// <summary>
    /// Frame counter; Tick does its sweep work only on every 60th frame.
    /// </summary>
    private static int _frame;
    /// <summary>
    /// Item count and text of the most recent spoilage, kept for Describe.
    /// </summary>
    private static int _lastSpoiled;
    private static string _lastNote;
    /// <summary>
    /// Parsed save rows waiting for an active map; Load sets it and ApplyStaged clears it.
    /// </summary>
    private static Dictionary<string, double[]>? _staged;

    /// <summary>
    /// For each ShelfDays entry, adds FreshnessProps to the item definition or overwrites Days on
    /// the one already there, so a rerun updates shelf lives without a second component. Names with
    /// no definition are listed in Missing, which is rebuilt on each call.
    /// </summary>
    internal static void Apply(string when)
    {
        var done = 0;
        Missing.Clear();
        foreach (var (name, days) in ShelfDays)
        {
            var dec = Dec.Database<ItemDec>.Get(name);
            if (dec == null) { Missing.Add(name); continue; }
            // A definition may carry no component list yet.
            dec.Components ??= new List<IComponentProps>();
            var props = dec.Components.OfType<FreshnessProps>().FirstOrDefault();
            if (props == null)
            {
                dec.Components.Add(new FreshnessProps { Days = days });
                // Only newly added props are counted, so a rerun that just updates days logs
                // nothing.
                done++;
            }
            else props.Days = days;
            if (!Applied.Contains(name)) Applied.Add(name);
        }
        if (done > 0)
            FarmingMod.Log($"spoilage ({when}): shelf lives on {done} foods" +
                (Missing.Count > 0 ? "; not found: " + string.Join(", ", Missing) : ""));
        // Hooks Tick only when the main loop is a SceneTree; otherwise _ticking stays false and a
        // later Apply tries again.
        if (!_ticking && Engine.GetMainLoop() is SceneTree tree)
        {
            tree.ProcessFrame += Tick;
            _ticking = true;
        }
    }

    // ---------------------------------------------------------------------
    // The data

    internal static Freshness Of(Item item)
        => item != null && item.TryGetComponent(out Freshness f) ? f : null;

    /// <summary>
    /// NaN means no world or clock; Tick and AgeOneDay both check for it.
    /// </summary>
    private static double Now()
        => World.Active?.Time?.CurrentTime.TotalHours ?? double.NaN;

    /// A stack's home, so a save puts it back.
    internal static string Key(Item item)
    {
        // Example: a Potato in a box at map tile 4,0,7 on the home map keys as
        // "home|box|4,0,7|Potato". Stacks of one definition on one tile share a key.
        var dec = item.Dec?.DecName;
        if (item.InContainer && item.StorageContainer is { } box)
            return $"{MapTag(box.Map)}|box|{Tile(box)}|{dec}";
        if (item.InInventory && item.Inventory?.Owner is { } who)
            return $"{MapTag(who.Map)}|pocket|{who.Name?.FullName}|{Tile(who)}|{dec}";
        return $"{MapTag(item.Map)}|ground|{Tile(item)}|{dec}";
    }

    /// <summary>
    /// Any map that is not the home map is tagged "active", which is enough to tell apart the two
    /// maps Stacks visits.
    /// </summary>
    private static string MapTag(Map map)
        => ReferenceEquals(map, World.Active?.HomeMap) ? "home"
         : "active";

    private static string Tile(Entity e)
    {
        // Map-space coordinates, so the key names a tile rather than a world position.
        var v = Ascent.Engine.VectorExtensions.ToMapSpace(e.PositionWorld);
        return $"{v.X},{v.Y},{v.Z}";
    }

    // ---------------------------------------------------------------------
    // Save and load

    /// One entry per distinct spot, the first stack wins.
    internal static string Save()
    {
        var rows = new Dictionary<string, double[]>();
        try
        {
            // If enumeration throws part way, the rows gathered so far are still serialised.
            foreach (var (item, _) in Stacks())
            {
                var f = Of(item);
                var key = Key(item);
                // The first stack seen for a key wins; each row is [Value, Last].
                if (!rows.ContainsKey(key)) rows[key] = new[] { f.Value, f.Last };
            }
        }
        catch (Exception e) { FarmingMod.Log("spoilage: save failed: " + e.Message); }
        return JsonSerializer.Serialize(rows);
    }

    /// Holds the data until the map is loaded, then puts it onto the stacks.
    internal static void Load(SaveLoad info)
    {
        // Clearing _lastSweep makes the next Tick only set a new baseline, so no hours are charged
        // across the load.
        _staged = null;
        _lastSweep = double.NaN;
        // With no save or empty data nothing is staged and food keeps its default freshness of 1.
        if (info is not { Existed: true } || string.IsNullOrEmpty(info.Data)) return;
        try { _staged = JsonSerializer.Deserialize<Dictionary<string, double[]>>(info.Data); }
        catch (Exception e) { FarmingMod.Log($"spoilage: the saved freshness could not be read, food loads fresh: {e.Message}"); return; }
        // Takes effect now if a map is active; otherwise Tick retries every frame while _staged is
        // set.
        ApplyStaged();
    }

    private static void ApplyStaged()
    {
        if (_staged == null || World.Active?.ActiveMap == null) return;
        var staged = _staged;
        // Cleared before the loop, so a failure part way is logged once instead of retried every
        // frame.
        _staged = null;
        var set = 0;
        var seen = 0;
        try
        {
            foreach (var (item, _) in Stacks())
            {
                seen++;
                // Stacks with no row, or a row shorter than two numbers, keep their current
                // values.
                if (!staged.TryGetValue(Key(item), out var row) || row is not { Length: >= 2 }) continue;
                var f = Of(item);
                // Value is forced into 0..1 with NaN read as fresh; Last is taken as saved.
                f.Value = Clamp(row[0]);
                f.Last = row[1];
                set++;
            }
        }
        catch (Exception e) { FarmingMod.Log("spoilage: applying the saved freshness failed: " + e.Message); }
        FarmingMod.Log($"spoilage: loaded freshness onto {set} of {seen} stacks ({staged.Count} saved)");
    }

    // ---------------------------------------------------------------------
    // The rate, where the food is sitting

    /// `(rate, where)`. Outside a powered freezer or pantry the air
    /// temperature sets the rate.
    internal static (double Rate, string Where) Rate(Item item)
    {
        // A powered pantry returns 0, so Sweep ages nothing; a powered freezer returns 0.1. An
        // unpowered one, or any other container, falls back to the air at the box.
        if (item.InContainer && item.StorageContainer is { } box)
        {
            var tag = box.Dec?.DecName;
            var powered = box.TryGetComponent(out PoweredComp p) && p.HasPower;
            if (tag == PantryName) return powered ? (0, "stasis") : (Air(box.Map, box.PositionWorld), "stasis pantry, no power");
            if (tag == FreezerName) return powered ? (FreezerRate, "freezer") : (Air(box.Map, box.PositionWorld), "freezer, no power");
            return (Air(box.Map, box.PositionWorld), null);
        }
        // Pocketed items use the owner's map and position; loose items use their own.
        var map = !item.InInventory ? item.Map : item.Inventory?.Owner?.Map;
        var at = !item.InInventory ? (Entity)item : item.Inventory?.Owner;
        // Via AirFactor, for example 30 °C gives 1.5, 5 °C gives 0.5, below 0 °C gives 0.25, and
        // no reading at all gives 1.
        return (Air(map, at?.PositionWorld), null);
    }

    internal static double Air(Map map) => Air(map, null);

    /// The rotting rate at `at` on `map`: the local temperature if there is
    /// one, else the general air, else `1`.
    internal static double Air(Map map, Vector3? at)
        => ((at.HasValue ? TempAtC(map, at.Value) : null) ?? AirC(map)) is { } air ? AirFactor(air) : 1;

    /// Degrees C at a spot on the active map, `null` off it or with no reader.
    private static double? TempAtC(Map map, Vector3 at)
    {
        // Temperatures are read only for the active map; anywhere else this returns null and Air
        // falls back.
        if (map == null || map != World.Active?.ActiveMap) return null;
        // Reads the "weather" exports shared under "renrimex.world", version 1; if they are absent
        // the result is null.
        if (!Shared.TryRead<Dictionary<string, object>>("renrimex.world", "weather", 1, out var exports)
            || exports == null) return null;
        try
        {
            // The export must be a delegate taking x, y, z and returning degrees C or null; any
            // other shape, or a throw, gives null.
            return exports.TryGetValue("TempAtC", out var f)
                && f is Func<double, double, double, double?> temp
                ? temp(at.X, at.Y, at.Z)
                : null;
        }
        catch { return null; }
    }

    /// The rot rate for `c` degrees C.
    internal static double AirFactor(double c)
        => c < 0 ? 0.25 :
            c < 10 ? 0.5 :
            c < 25 ? 1 :
            c < 35 ? 1.5 :
            2;

    /// Degrees C of the active map's general air.
    private static double? AirC(Map map)
    {
        if (map == null || map != World.Active?.ActiveMap) return null;
        if (!Shared.TryRead<Dictionary<string, object>>("renrimex.world", "weather", 1, out var exports)
            || exports == null) return null;
        try
        {
            // Any value Convert can turn into a double is accepted; a failed conversion gives
            // null.
            return exports.TryGetValue("AirC", out var f) && f != null ? Convert.ToDouble(f) : null;
        }
        catch { return null; }
    }

    // ---------------------------------------------------------------------
    // Blending, so a merge hands over the freshness

    internal static void Blend(Item into, int before, int added, double addedFresh)
    {
        // Count-weighted average. Example: 10 items at 0.8 plus 5 at 0.2 gives (8 + 1) / 15 = 0.6.
        var f = Of(into);
        // No freshness component, or nothing added: the stack is left as it is.
        if (f == null || added <= 0) return;
        before = Math.Max(0, before);
        f.Value = Clamp((f.Value * before + addedFresh * added) / (before + added));
    }

    /// <summary>
    /// Items without freshness count as fully fresh when they blend in.
    /// </summary>
    internal static double FreshOf(Item item) => Of(item)?.Value ?? 1;
    private static double Clamp(double v) => double.IsNaN(v) ? 1 : Math.Max(0, Math.Min(1, v));

    // ---------------------------------------------------------------------
    // The sweep

    private static void Tick()
    {
        // Runs on every frame until the staged rows have been applied.
        if (_staged != null) ApplyStaged();
        if (++_frame % 60 != 0) return;
        try
        {
            var now = Now();
            // Without a clock the baseline is dropped, so the next valid reading starts over.
            if (double.IsNaN(now)) { _lastSweep = double.NaN; return; }
            // First reading, or the clock went backwards: set the baseline and charge nothing.
            if (double.IsNaN(_lastSweep) || now < _lastSweep) { _lastSweep = now; return; }
            if (now - _lastSweep < 1) return;
            // The cap is the elapsed time plus one hour. Example: last sweep at 100, now 101.5,
            // cap 2.5; a stack whose Last is hours older is still charged at most 2.5 hours.
            Sweep(now, now - _lastSweep + 1);
            _lastSweep = now;
        }
        catch (Exception e) { FarmingMod.Log("spoilage: sweep failed: " + e); }
    }

    /// Every food stack on the home map and the active map, with a way to
    /// remove it.
    private static IEnumerable<(Item Item, Action Remove)> Stacks()
    {
        // Visits the home map once when it is also the active map.
        var maps = new List<Map>();
        foreach (var m in new[] { World.Active?.HomeMap, World.Active?.ActiveMap })
            if (m != null && !maps.Contains(m)) maps.Add(m);
        foreach (var map in maps)
        {
            // Snapshots before yielding, so removals during the sweep do not disturb the walk.
            // Stored items are skipped here and visited through their box or holder.
            foreach (var item in map.GetSpawnedEntities<Item>().ToList())
                if (Of(item) != null && !item.IsStored)
                    yield return (item, () => EntitySpawner.DestroyDeferred(item));
            foreach (var box in map.GetSpawnedEntities<StorageContainer>().ToList())
                foreach (var item in box.GetContents().ToList())
                    if (Of(item) != null)
                        yield return (item, () =>
                        {
                            // Removing from a box takes the whole stack out, then destroys what
                            // came out.
                            var gone = box.Collect(item, item.StackCount);
                            if (gone != null) EntitySpawner.DestroyDeferred(gone);
                        });
            foreach (var who in map.GetSpawnedEntities<Agent>().ToList())
            {
                var inv = who.Inventory;
                if (inv == null) continue;
                foreach (var item in inv.StoredItems.ToList())
                    if (Of(item) != null)
                        yield return (item, () =>
                        {
                            // A pocketed stack is destroyed only if it could be dropped.
                            if (inv.TryDropItem(item, false, false)) EntitySpawner.DestroyDeferred(item);
                        });
            }
        }
    }

    /// Returns how many stacks were seen.
    internal static int Sweep(double now, double cap, double extraHours = 0)
    {
        // Compost gets the same clock and extra hours on every sweep before any food is charged.
        Compost.Hour(now, extraHours);
        var spoiled = new Dictionary<string, int>();
        var seen = 0;
        foreach (var (item, remove) in Stacks())
        {
            var f = Of(item);
            seen++;
            // An unset or future Last charges nothing; otherwise the elapsed hours, at most the
            // cap.
            var gap = f.Last < 0 || now < f.Last ? 0 : Math.Min(now - f.Last, cap);
            // Last moves to now even at rate 0, so hours spent in stasis are never charged later.
            f.Last = now;
            // time being handed in, a test, or a high-speed pass
            gap += extraHours;
            var (rate, _) = Rate(item);
            var days = f.Days;
            // Example: Meat (3 days) held 6 hours at 30 °C loses 6 / 72 × 1.5 = 0.125.
            if (gap > 0 && rate > 0 && days > 0)
            {
                // `Days * 24` is the shelf life in hours at rate 1, so
                // `gap / (days * 24) * rate` is how much of it this was.
                f.Value = Clamp(f.Value - gap / (days * 24) * rate);
            }
            // Stacks already at zero, including ones loaded that way, are removed too.
            if (f.Value <= 0)
            {
                var what = item.ItemDec?.Label ?? item.Dec?.DecName ?? "food";
                // Tallied by label, counting individual items rather than stacks.
                spoiled[what] = spoiled.GetValueOrDefault(what) + item.StackCount;
                try { remove(); }
                catch (Exception e) { FarmingMod.Log($"spoilage: could not remove {what}: {e.Message}"); }
            }
        }
        if (spoiled.Count > 0)
        {
            _lastSpoiled = spoiled.Values.Sum();
            _lastNote = "Spoiled: " + string.Join(", ",
                spoiled.OrderByDescending(kv => kv.Value).Select(kv => $"{kv.Value} {kv.Key}"));
            // Marks the note when Compost.Add accepts the spoiled count.
            if (Compost.Add(_lastSpoiled)) _lastNote += " (onto the compost)";
            FarmingMod.Log("spoilage: " + _lastNote);
            // The log and the toast show the same text.
            Toast.Show(_lastNote);
        }
        return seen;
    }

    /// One whole day in one pass.
    internal static void AgeOneDay()
    {
        // Cap 1 limits real elapsed time to an hour; the 24 extra hours then reach every stack,
        // whatever its Last.
        var now = Now();
        if (double.IsNaN(now)) return;
        var seen = Sweep(now, 1, 24.0);
        FarmingMod.Log($"spoilage: aged {seen} stacks by a day");
    }

    // ---------------------------------------------------------------------
    // Console

    internal static IEnumerable<string> Describe()
    {
        yield return $"shelf lives on {Applied.Count} foods" +
            (Missing.Count > 0 ? ", not found: " + string.Join(", ", Missing) : "");
        yield return "freezer " + (Dec.Database<EntityDec>.Get(FreezerName) != null ? "OK" : "MISSING") +
            ", pantry " + (Dec.Database<EntityDec>.Get(PantryName) != null ? "OK" : "MISSING");
        var shown = 0;
        var total = 0;
        // Take(400) bounds the walk; only the first 12 stacks get a line, but all of them are
        // counted.
        foreach (var (item, _) in Stacks().Take(400))
        {
            var f = Of(item);
            var (r, where) = Rate(item);
            total++;
            if (shown++ < 12)
                yield return $"{item.ItemDec?.DecName,-26} x{item.StackCount,-3} fresh {f.Value:0.00} x{r:0.##} " +
                    $"{(where ?? (item.IsStored ? "stored" : "ground"))} {Readout(f, item)}";
        }
        // Shows "none" before the first baseline or after a load.
        yield return $"{total} stacks seen; last sweep at hour {(double.IsNaN(_lastSweep) ? "none" : _lastSweep.ToString("0.0"))}" +
            (_lastNote != null ? $"; last: {_lastNote} ({_lastSpoiled})" : "");
    }

    /// The line shown in the item's info panel.
    internal static string Readout(Freshness f, Item item)
    {
        // With no item the rate is taken as 1 with no place given.
        var (rate, where) = item == null ? (1.0, (string)null) : Rate(item);
        // A named place wins; otherwise the rate alone marks it cold or heat.
        var note = where != null ? " (" + where + ")" : rate < 1 ? " (cold)" : rate > 1 ? " (heat)" : "";
        // At rate 0 the food does not age, so no days are given.
        if (rate <= 0) return "Freshness: keeps" + note;
        // Days left are the remaining share of the shelf life divided by the rate. Example: Potato
        // (20 days) at 0.5 freshness and rate 0.5 gives 20 days.
        var left = f.Value * f.Days / rate;
        var state = f.Value > 0.5 ? "Fresh" : "Going off";
        if (left < 1) return state + ": under a day left" + note;
        // Floored, so 2.9 days reads as "about 2 days".
        var whole = (int)Math.Floor(left);
        return $"{state}: about {whole} day{(whole == 1 ? "" : "s")} left{note}";
    }

    /// <summary>
    /// Definition names mapped to shelf life in days at rate 1; Apply copies these onto the
    /// definitions.
    /// </summary>
    internal static readonly Dictionary<string, double> ShelfDays = new()
    {
        ["Meat"] = 3,
        ["Berries"] = 4, ["PricklyPearFruit"] = 7, ["Potato"] = 20,
        ["AshFarm_Melon"] = 3, ["AshFarm_Mushrooms"] = 4, ["AshFarm_Tomatoes"] = 5,
        ["AshFarm_Healroot"] = 5, ["AshFarm_TobaccoLeaf"] = 6, ["AshFarm_Corn"] = 8,
        ["AshFarm_Beans"] = 8, ["AshFarm_Bloodroot"] = 12, ["AshFarm_Squash"] = 40,
        // Made dishes.
        ["AshFarm_FruitBowl"] = 2, ["AshFarm_HarvestFeast"] = 2,
        ["SimpleMeal"] = 3, ["AshFarm_MushroomSkewers"] = 3,
        ["AshFarm_HealrootTea"] = 3, ["FineMeal"] = 4, ["AshFarm_VegetableStew"] = 4,
        ["AshFarm_AshPorridge"] = 4, ["AshFarm_MeatPie"] = 4,
        ["AshFarm_RiceAndBeans"] = 5, ["AshFarm_RoastSquash"] = 5,
        ["AshFarm_Cornbread"] = 5, ["AshFarm_BreadLoaf"] = 6,
        ["AshFarm_Flatbread"] = 8,
    };

    /// <summary>
    /// Applied only grows across Apply calls, while Missing is emptied at the start of each one.
    /// </summary>
    private static readonly List<string> Applied = new();
    private static readonly List<string> Missing = new();
    /// <summary>
    /// NaN until Tick has taken its first valid clock reading.
    /// </summary>
    private static double _lastSweep = double.NaN;

    // ---------------------------------------------------------------------
    // Patches, so stacks that merge, split or go into a pocket keep their
    // freshness

    [GamePatch(typeof(Item), "MergeQuantity")]
    internal static class Patch_Merge
    {
        /// <summary>
        /// Records the receiving stack's count and the incoming stack's freshness before the merge
        /// changes them.
        /// </summary>
        private static void Prefix(Item __instance, Item other, out (int Before, double Fresh) __state)
            => __state = (__instance != null ? __instance.StackCount : 0, FreshOf(other));

        private static void Postfix(Item __instance, (int Before, double Fresh) __state)
        {
            // The growth in count is taken as the amount merged in.
            try { Blend(__instance, __state.Before, __instance.StackCount - __state.Before, __state.Fresh); }
            catch (Exception e) { FarmingMod.Log("spoilage: merge: " + e.Message); }
        }
    }

    [GamePatch(typeof(Item), "TakeQuantity")]
    internal static class Patch_Split
    {
        private static void Postfix(Item __instance, Item __result)
        {
            // No new stack, or the same instance back, means there is nothing to copy.
            if (__result == null || __result == __instance) return;
            var from = Of(__instance);
            var to = Of(__result);
            if (from == null || to == null) return;
            // Last is copied too, so the new stack is charged from the same mark as its source.
            to.Value = from.Value;
            to.Last = from.Last;
        }
    }

    [GamePatch(typeof(Inventory), "TryAddToInventory")]
    internal static class Patch_Pocket
    {
        /// <summary>
        /// Before the add, finds a stored stack of the same definition the item may merge into, and
        /// records its count and the incoming freshness.
        /// </summary>
        private static void Prefix(Inventory __instance, Item item, out (Item Stack, int Before, double Fresh) __state)
        {
            __state = default;
            try
            {
                var stack = __instance.StoredItems.FirstOrDefault(x => x.ItemDec == item?.ItemDec);
                // If the item is itself the stored stack, nothing is recorded and nothing is
                // blended.
                if (stack != null && stack != item) __state = (stack, stack.StackCount, FreshOf(item));
            }
            catch { }
        }

        private static void Postfix((Item Stack, int Before, double Fresh) __state)
        {
            // Nothing was recorded, so there is nothing to blend.
            if (__state.Stack == null) return;
            try { Blend(__state.Stack, __state.Before, __state.Stack.StackCount - __state.Before, __state.Fresh); }
            catch (Exception e) { FarmingMod.Log("spoilage: pocket: " + e.Message); }
        }
    }

    // ---------------------------------------------------------------------
    // On-screen notice

    internal static class Toast
    {
        /// <summary>
        /// Set after any failure; from then on notices stay off for the rest of the session.
        /// </summary>
        private static bool _off;

        internal static void Show(string text)
        {
            if (_off || string.IsNullOrEmpty(text)) return;
            try
            {
                Node ui = GameUI.Instance;
                if (ui == null) return;
                var label = new Label
                {
                    Text = text,
                    Name = "AshFarmSpoiledToast",
                    HorizontalAlignment = HorizontalAlignment.Center,
                };
                label.AddThemeFontSizeOverride("font_size", 22);
                label.AddThemeColorOverride("font_outline_color", new Color(0, 0, 0, 1));
                label.AddThemeConstantOverride("outline_size", 6);
                ui.AddChild(label);
                // Centred at the top of the UI, then moved 62 px down.
                label.SetAnchorsAndOffsetsPreset(Control.LayoutPreset.CenterTop, Control.LayoutPresetMode.KeepSize);
                label.Position += new Vector2(0, 62);
                // Stays for 5 seconds, fades out over 1 second, then the label frees itself.
                var tween = label.CreateTween();
                tween.TweenInterval(5);
                tween.TweenProperty(label, "modulate:a", 0f, 1);
                tween.TweenCallback(Callable.From(label.QueueFree));
            }
            catch (Exception e)
            {
                _off = true;
                FarmingMod.Log("spoilage: notices are off (the game carries on): " + e.Message);
            }
        }
    }
}
