using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text.Json;
using Ascent.AI;
using Ascent.Engine;
using Ascent.Entities;
using Ascent.Maps;
using Ascent.UI;
using Ascent.Worlds;
using Dec;
using Godot;
using RenriMex.NativeKit;

namespace AshFarming;

internal static class OvenFuel
{
    internal const string OvenName = "AshFarm_ClayOven";
    // what a fuel is worth, as (dec name, burn points). wood is the log; straw runs at a third of
    // one. one log's worth of points is PerLog, so the gauge and the logs all read in the same unit.
    internal static readonly (string Item, int Points)[] Fuels = { ("Wood", PerLog), ("AshFarm_Straw", 1) };
    /// <summary>
    /// Wood's points in Fuels, so the gauge and the fetch counts agree on what one log is.
    /// </summary>
    internal const int PerLog = 3;
    internal const string TaskName = "AshFarm_RefuelOven";
    /// <summary>
    /// a multiple of PerLog, so a full oven reads as a whole 20 logs.
    /// </summary>
    internal const int Capacity = 60; // fuel points
    internal const int RefuelAt = 30; // queue a refuel at or below this
    internal const int PerBake = 3; // fuel points burned per bake

    internal const string RefuelAnimName = "AshFarm_ClayOven_Refuel";
    internal const string LogToolName = "AshFarm_ToolLog";
    internal const float RefuelSeconds = 7.567f; // RefuelAnimName's length
    internal const float LogFrom = 0.40969163f;
    internal const float LogUntil = 0.59911895f;
    internal const float AtSpot = 0.3f;

    private static TaskDec _task;
    private static WorkCategoryDec _category;

    // per-oven fuel, attached to the oven the first time it is read. a ConditionalWeakTable holds
    // its value exactly as long as its key lives, so a dismantled oven frees its fuel with no table
    // to drain.
    private static ConditionalWeakTable<CraftingStation, Box> _fuel = new();
    private static Dictionary<string, int> _staged = new(); // loaded rows awaiting their oven's first read
    private static readonly HashSet<CraftingStation> Refilling = new(); // ovens queued for refuelling
    private static readonly object Gate = new();

    private sealed class Box { public int Fuel; }

    /// fuel points of an item dec, keyed by its DecName; zero for anything that is no fuel.
    private static int PointsOf(ItemDec dec) =>
        Fuels.FirstOrDefault(f => f.Item == dec?.DecName).Points;

    /// the fuel decs, resolved each time rather than once: a dec the game has not finished
    /// loading is simply absent until the database has it.
    private static List<(ItemDec Dec, int Points)> FuelDecs() =>
        Fuels.Select(f => (Dec: Database<ItemDec>.Get(f.Item), f.Points))
             .Where(f => f.Dec != null).ToList();

    /// <summary>
    /// 10 points read as "3.3" and 60 as "20", with a dot whatever the locale.
    /// </summary>
    internal static string Logs(int points) => (points / (double)PerLog).ToString("0.#", CultureInfo.InvariantCulture);

    /// <summary>
    /// only the refuel queue is dropped; the fuel table is replaced by Load.
    /// </summary>
    internal static void ReleaseWorld() { lock (Gate) Refilling.Clear(); }

    internal static bool IsOven(Entity e) => e is CraftingStation c && c.Dec?.DecName == OvenName;

    // ---- per-world stock -------------------------------------------------------------
    private static string Key(Entity e)
    {
        var p = e.PositionWorld.ToMapSpace();
        var local = $"{p.X},{p.Y},{p.Z}"; // integer grid, locale-free and unambiguous
        // ovens off the home map get an "x:" prefix so they cannot share a key with a home oven on
        // the same cell; an oven with no map is keyed as home.
        return e.Map == null || e.Map == World.Active?.HomeMap ? local : $"x:{local}";
    }

    private static IEnumerable<Map> Maps()
    {
        var w = World.Active;
        if (w?.HomeMap != null) yield return w.HomeMap;
        if (w?.ActiveMap != null && w.ActiveMap != w.HomeMap) yield return w.ActiveMap;
    }

    /// <summary>Fuel an oven holds, in points. One log is PerLog of them.</summary>
    internal static int Fuel(CraftingStation oven)
    {
        lock (Gate)
        {
            if (!_fuel.TryGetValue(oven, out var box))
            {
                box = new Box();
                var k = Key(oven);
                // a staged row is used once, by the first read of an oven at that key, then
                // removed; an upgraded v1 row of 25 logs is 75 points and comes in as 60.
                if (_staged.TryGetValue(k, out var v)) { box.Fuel = Mathf.Clamp(v, 0, Capacity); _staged.Remove(k); }
                _fuel.Add(oven, box);
            }
            return box.Fuel;
        }
    }

    private static void Set(CraftingStation oven, int fuel)
    {
        // Fuel creates the box and pulls in any staged value first, so a write never overwrites a
        // loaded stock that has not been read yet.
        _ = Fuel(oven); // make sure there is a box to write into
        lock (Gate) if (_fuel.TryGetValue(oven, out var box)) box.Fuel = Mathf.Clamp(fuel, 0, Capacity);
    }

    // ---- save and load ----------------------------------------------------------------

    internal const string SaveKey = "oven-fuel";
    internal const int SaveVersion = 2; // v1 stores banked LOGS; the load upgrades it (x3)

    internal static string Save()
    {
        var o = new Dictionary<string, int>();
        try
        {
            // only ovens on the home and active maps are written; a failure midway still saves the
            // rows gathered so far.
            foreach (var c in Maps().SelectMany(m => m.GetSpawnedEntities<CraftingStation>()).Where(IsOven))
                o[Key(c)] = Fuel(c);
        }
        catch (Exception ex) { FarmingMod.Log("oven fuel: save failed: " + ex.Message); }
        return JsonSerializer.Serialize(o);
    }

    // v1 rows hold logs; they are turned into points here
    internal static void Load(SaveLoad info)
    {
        lock (Gate)
        {
            // the table is replaced, so every oven of the previous world loses its box, and the
            // staging is emptied before parsing so an unreadable save leaves nothing behind.
            _fuel = new(); Refilling.Clear(); _staged = new();
            if (info == null || !info.Existed || string.IsNullOrEmpty(info.Data)) return; // fresh save: ovens start empty
            try
            {
                _staged = JsonSerializer.Deserialize<Dictionary<string, int>>(info.Data) ?? new();
                // v1 rows hold logs, so 12 logs become 36 points.
                if (info.Version < 2) foreach (var k in _staged.Keys.ToList()) _staged[k] *= PerLog;
            }
            catch (Exception ex) { FarmingMod.Log("oven fuel: the saved stock could not be read, ovens start empty: " + ex.Message); }
        }
    }

    // ---- the hauler as a colony task --------------------------------------------------
    /// adds the refuel task to the Hauling category once the decs are up, and again if the
    /// category is rebuilt. Idempotent.
    internal static void Ensure()
    {
        try
        {
            var wc = Database<WorkCategoryDec>.Get("Hauling");
            if (wc == null) return; // decs not loaded yet
            // fast path: the same task is still in the database and still in the same Hauling
            // category.
            if (_task != null && _category == wc && Database<TaskDec>.Get(TaskName) == _task
                && wc.Tasks != null && wc.Tasks.Contains(_task)) return;

            var task = Database<TaskDec>.Get(TaskName) ?? Database.Create<TaskDec>(TaskName);
            if (task == null) { FarmingMod.Log("oven fuel: could not create the refuel task"); return; }
            // a worker of another type is replaced, and the worker is pointed back at this dec in
            // either case.
            if (task.TaskWorker is not RefuelWorker) task.TaskWorker = new RefuelWorker();
            task.TaskWorker.TaskDec = task;
            task.Category = wc;
            task.PriorityOrder = 50;
            task.AllowDrafted = false;

            wc.Tasks ??= new List<TaskDec>();
            // inserted at the front, and only once, so repeated calls do not duplicate it.
            if (!wc.Tasks.Contains(task)) wc.Tasks.Insert(0, task); // first in the category

            _task = task; _category = wc;
            FarmingMod.Log("oven fuel: refuel task in the Hauling work");
        }
        catch (Exception ex) { FarmingMod.Log("oven fuel: Ensure failed: " + ex.Message); }
    }

    // ---- the refuel worker ------------------------------------------------------------
    // private fields of the pick-up task, read by reflection; a missing one reads as zero
    private static readonly FieldInfo? PickUpItem = typeof(TaskPickUp).GetField("item", BindingFlags.Instance | BindingFlags.NonPublic);
    private static readonly FieldInfo? PickUpCount = typeof(TaskPickUp).GetField("count", BindingFlags.Instance | BindingFlags.NonPublic);

    // how much of a fuel an agent is on its way to pick up
    private static int PickingUp(Agent a, ItemDec fuelDec)
    {
        // if either private field is missing, nothing being picked up is counted.
        if (a.ActiveTask is not TaskPickUp pu || PickUpItem == null || PickUpCount == null) return 0;
        if (PickUpItem.GetValue(pu) is not Ascent.Entities.Item item || item.ItemDec != fuelDec) return 0;
        return (int)PickUpCount.GetValue(pu)!;
    }

    /// an oven is queued for refuelling at RefuelAt or below and stays queued until it is full.
    private static bool NeedsWood(CraftingStation oven)
    {
        var f = Fuel(oven);
        lock (Gate)
        {
            // the queue has hysteresis: an oven joins at 30 or below and leaves only at 60, so
            // between 31 and 59 it keeps its state. An oven baked down to 27 and refilled to 45 is
            // still queued; at 60 it drops out.
            if (f <= RefuelAt) Refilling.Add(oven);
            else if (f >= Capacity) Refilling.Remove(oven);
            return Refilling.Contains(oven);
        }
    }

    internal static ActionAnimType? RefuelAnim() => Database<ActionAnimType>.Get(RefuelAnimName);

    private static CraftingStation? OvenAt(Agent agent)
    {
        var map = (agent as Human)?.Map;
        if (map == null) return null;
        foreach (var oven in map.GetSpawnedEntities<CraftingStation>())
            if (IsOven(oven) && Fuel(oven) < Capacity && Spot(oven, out var p)
                && Flat(agent.PositionWorld).DistanceTo(Flat(p)) < AtSpot) return oven;
        return null;
    }

    /// the hand job for loading a fuel item into the oven the agent stands at; none if the item
    /// is no fuel or there is no such oven.
    internal static HandLoad.Job? HandJob(Agent agent, Item item)
    {
        if (PointsOf(item.ItemDec!) <= 0) return null;
        var anim = RefuelAnim();
        var oven = anim == null ? null : OvenAt(agent);
        if (oven == null) return null;
        return new HandLoad.Job { Station = oven, Anim = anim, Seconds = RefuelSeconds,
            Tool = Database<DisplayToolDec>.Get(LogToolName), ToolFrom = LogFrom, ToolUntil = LogUntil,
            Done = h => RefuelWorker.Load(h, oven) };
    }

    /// <summary>
    /// height is dropped so a spot above or below the agent still counts as reached.
    /// </summary>
    private static Vector3 Flat(Vector3 v) => new(v.X, 0, v.Z);

    /// the oven's interaction spot, where the hauler loads from.
    private static bool Spot(CraftingStation oven, out Vector3 spot)
        => oven.TryGetInteractionSpot(out spot);

    internal sealed class RefuelWorker : TaskWorker
    {
        public override bool TryGetTaskFor(Agent agent, out Task? task)
        {
            task = null;
            try
            {
                if (agent is not Human human || human.Map == null) return false;
                var fuels = FuelDecs();
                if (fuels.Count == 0) return false; // no fuel decs loaded
                var ovens = human.Map.GetSpawnedEntities<CraftingStation>().Where(IsOven).ToList();
                if (fuels.Sum(f => human.Inventory.GetStoredQuantity(f.Dec)) > 0)
                {
                    // carrying fuel: take it to the nearest reachable oven with room, or drop it if there is none
                    var oven = ovens
                        .Where(o => Fuel(o) < Capacity && !ReservationManager.IsReservedBySomeoneElse(o, agent) && Reachable(agent, o))
                        .OrderBy(o => o.PositionWorld.DistanceSquaredTo(agent.PositionWorld)).FirstOrDefault();
                    if (oven == null)
                    {
                        // fuel with nowhere to go is dropped so the hauler is not stuck carrying
                        // it.
                        foreach (var w in human.Inventory.StoredItems.Where(i => PointsOf(i.ItemDec!) > 0).ToList())
                            human.Inventory.TryDropItem(w, w.StackCount, out _);
                        return false;
                    }
                    Spot(oven, out var spot);
                    if (HandLoad.Busy(human, spot)) return false;
                    // within 0.75 but outside AtSpot, or with no refuel animation, the fuel goes
                    // straight in here and no task is returned.
                    if (Flat(agent.PositionWorld).DistanceTo(Flat(spot)) < 0.75f)
                    {
                        var log = human.Inventory.StoredItems.FirstOrDefault(i => PointsOf(i.ItemDec!) > 0);
                        if (log != null && RefuelAnim() != null)
                        {
                            if (Flat(agent.PositionWorld).DistanceTo(Flat(spot)) < AtSpot)
                            {
                                // the whole stack is dropped; Load takes only what fits.
                                task = new TaskDropInventoryItem(agent, log, log.StackCount, true);
                                return true;
                            }
                        }
                        Load(human, oven);
                        return false;
                    }
                    // farther than 0.75: walk to the interaction spot first.
                    task = new TaskMove(agent, spot);
                    return true;
                }

                // fuel already on its way counts once, or two haulers each fetch the same load.
                var incoming = human.Map.GetSpawnedEntities<Human>()
                    .Where(h => h.Faction == human.Faction && h != human)
                    .Sum(h => fuels.Sum(f => ((h.Inventory?.GetStoredQuantity(f.Dec) ?? 0) + PickingUp(h, f.Dec)) * f.Points));
                foreach (var o in ovens.Where(o => NeedsWood(o) && !ReservationManager.IsReservedBySomeoneElse(o, agent) && Reachable(agent, o))
                                       .OrderBy(Fuel))
                {
                    var ask = Capacity - Fuel(o) - incoming;
                    incoming = Math.Max(0, -ask); // what this oven does not take is left for the next
                    if (ask <= 0) continue; // fuel on the way already covers what this oven needs
                    // the closest reachable fuel of any kind
                    var item = EntitySelector.Closest(EntitySelector.GetSpawnedOrStoredItems(i =>
                        PointsOf(i.ItemDec!) > 0 && !ReservationManager.IsReservedBySomeoneElse(i, agent)),
                        agent.PositionWorld, float.MaxValue, i => agent.PathFinder.IsPathReachable(i.PositionWorld, Pathfinder.PathEndBehavior.ReachRange));
                    // the search does not depend on the oven, so if nothing is found here no later
                    // oven would find anything either.
                    if (item == null) return false; // no stock anywhere and nothing carried
                    var pointsEach = PointsOf(item.ItemDec!);
                    // only as much as her inventory can hold
                    var room = human.Inventory.GetStorableQuantity(item.ItemDec);
                    // whole units only, no more than the oven asks for
                    var take = Math.Min(ask / pointsEach, Math.Min(room, item.StackCount));
                    if (take <= 0) continue;
                    task = new TaskPickUp(agent, item, take);
                    FarmingMod.Log($"oven fuel: {human?.ShortNameOrLabel} fetches {take} {item.ItemDec!.DecName} for the oven at {Key(o)} ({Logs(Fuel(o))}/{Logs(Capacity)} logs)");
                    return true;
                }
            }
            catch (Exception ex) { FarmingMod.Log("oven fuel: refuel worker failed: " + ex.Message); }
            task = null;
            return false;
        }

        /// the oven's spot is reachable for the agent.
        private static bool Reachable(Agent agent, CraftingStation oven)
            => Spot(oven, out var spot) && agent.PathFinder.IsPathReachable(spot, Pathfinder.PathEndBehavior.ReachAdjacent);

        /// <summary>Pours every whole unit of fuel the hauler carries that still fits into the oven.</summary>
        internal static void Load(Human human, CraftingStation oven)
        {
            var room = Capacity - Fuel(oven);
            var loaded = 0;
            var touched = new HashSet<ItemDec>();
            foreach (var log in human.Inventory.StoredItems.Where(i => PointsOf(i.ItemDec!) > 0).ToList())
            {
                var pointsEach = PointsOf(log.ItemDec!);
                // with 10 points of room and 5 wood, 3 wood go in (9 points); the last point is
                // left for straw.
                var take = Math.Min((room - loaded) / pointsEach, log.StackCount); // her whole stack of it when it fits
                if (take <= 0) continue;        // not enough room left for one whole unit's worth at all
                touched.Add(log.ItemDec!);
                // the whole stack fits, so the item is destroyed rather than set to zero.
                if (take >= log.StackCount) log.Destroy();
                else { log.StackCount -= take; human.Inventory.RecalculateValues(); }
                loaded += take * pointsEach;
            }
            // the loadout count is refreshed only for the fuel kinds that changed.
            foreach (var itemDec in touched)
                human.Loadout?.UpdateItemCount(itemDec, human.Inventory.GetStoredQuantity(itemDec));
            // nothing fitted: the oven and the queue stay as they are.
            if (loaded <= 0) return;
            Set(oven, Fuel(oven) + loaded);
            // Fuel takes Gate again here, which a lock allows on the same thread.
            lock (Gate) if (Fuel(oven) >= Capacity) Refilling.Remove(oven);
            FarmingMod.Log($"oven fuel: {human?.ShortNameOrLabel} loaded {Logs(loaded)} logs' worth into the oven at {Key(oven)}, now {Logs(Fuel(oven))}/{Logs(Capacity)}");
        }
    }

    // ---- the burn and the no-fuel bake --------------------------------------------------
    /// a successful work step at an oven burns a bake's fuel.
    [GamePatch(typeof(ToilCraft), nameof(ToilCraft.DoWork))]
    internal static class Patch_Burn
    {
        private static void Postfix(bool __result, CraftingBill ___bill)
        {
            if (!__result || !IsOven(___bill?.Station)) return;
            // Set clamps at zero, so a burn from an oven below PerBake never goes negative.
            Set(___bill!.Station, Fuel(___bill.Station) - PerBake);
        }
    }

    /// an oven holding less than one bake's fuel cannot be worked. Only adds a refusal.
    [GamePatch(typeof(CraftingBill), nameof(CraftingBill.CanBeCraftedBy), typeof(Human))]
    internal static class Patch_NoFuelNoBake
    {
        private static void Postfix(CraftingBill __instance, ref bool __result)
        {
            // this can only turn a yes into a no; a refusal from the game stays.
            if (!__result || !IsOven(__instance?.Station) || Fuel(__instance.Station) >= PerBake) return;
            __result = false;
        }
    }

    /// the fuel gauge in the oven's info readout.
    [GamePatch(typeof(Entity), "MakeInfoReadout", typeof(Control))]
    internal static class Patch_Readout
    {
        private static void Postfix(Entity __instance, Control parent)
        {
            if (!IsOven(__instance)) return;
            var oven = (CraftingStation)__instance;
            // called on every readout; Ensure returns early once the task is in place.
            Ensure();                                  // the hauler side
            WidgetMaker.MakeText("Fuel Readout", () =>
            {
                var f = Fuel(oven);
                // "out" means less than one bake's worth, which is when Patch_NoFuelNoBake refuses
                // work.
                return $"Fuel: {Logs(f)}/{Logs(Capacity)} logs' worth (wood, or {PerLog} straw a log)" + (f < PerBake ? " (out: a hauler will bring fuel)" : NeedsWood(oven) ? " (being refuelled)" : "");
            }, parent);
        }
    }

    /// a line per oven with the fuel it holds, in logs.
    internal static IEnumerable<string> Describe()
    {
        foreach (var oven in Maps().SelectMany(m => m.GetSpawnedEntities<CraftingStation>()))
            if (IsOven(oven)) yield return $"an oven ({Key(oven)}) holds {OvenFuel.Logs(OvenFuel.Fuel(oven))}/{OvenFuel.Logs(OvenFuel.Capacity)} logs' worth of fuel, wood or straw ({(OvenFuel.NeedsWood(oven) ? "and is being refuelled" : "and is set")})";
    }
}
