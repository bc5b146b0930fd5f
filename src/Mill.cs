using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Ascent.AI;
using Ascent.Engine;
using Ascent.Entities;
using Ascent.Worlds;
using RenriMex.NativeKit;
using Godot;

namespace AshFarming;

/// <summary>
///  Changes to crafting stations that are loaded by hand:
///   - the deposit toil plays the station's own "<station>_Load" animation,
///     takes that animation's time, and the hauled item leaves the hands
///     partway through (Release),
///   - stations that stand still while they work play no craft animation,
///   - the mill grinds faster, and powered stations refuse bills without power,
///   - the work rates of the mill and the hand quern are tallied for the
///     developer menu.
/// </summary>
internal static class Mill
{
    internal const string MillName = "AshFarm_ElectricMill";
    internal const float Speed = 3f;

    internal const string LoadSuffix = "_Load";

    internal sealed class Load
    {
        public float Seconds;
        public float Release;
        public bool Stands;
    }
    /// <summary>
    /// Release is the fraction of the load animation's progress, from 0 to 1, at which the hauled
    /// item leaves the hands. Stands marks stations where the worker stands still while crafting.
    /// </summary>
    internal static readonly Dictionary<string, Load> Loads = new()
    {
        [MillName] = new() { Seconds = 2.967f, Release = 0.4494382f, Stands = true },
        ["AshFarm_NutrientSynthesizer"] = new() { Seconds = 2.967f, Release = 0.4494382f, Stands = true },
        ["AshFarm_ClayOven"] = new() { Seconds = 2.967f, Release = 0.47191012f },
        ["AshFarm_HandQuern"] = new() { Seconds = 2.967f, Release = 0.60674155f },
    };
    /// <summary>
    /// Stations listed here refuse bills while without power.
    /// </summary>
    internal static readonly HashSet<string> Powered = [MillName, "AshFarm_NutrientSynthesizer"];

    internal static bool IsMill(Entity e) => e?.Dec?.DecName == MillName;

    /// <summary>
    /// Null for a station with no entry, which turns off every load and stand change for it.
    /// </summary>
    internal static Load LoadOf(Entity e) => e?.Dec != null && Loads.TryGetValue(e.Dec.DecName, out var l) ? l : null;

    private static bool HasPower(Entity e) => e.TryGetComponent(out PoweredComp p) && p.HasPower;

    // Work done and work expected, per station kind (0 = mill, 1 = hand quern).
    private static readonly double[] _done = new double[2], _base = new double[2];
    // Not public on Toil, so it is read by reflection.
    private static readonly PropertyInfo WorkSpeedMult =
        typeof(Toil).GetProperty("WorkSpeedMult", BindingFlags.Instance | BindingFlags.NonPublic);

    /// <summary>For the developer menu. It shows the work done against the
    /// work expected per station kind since reload, and each mill's state.</summary>
    internal static IEnumerable<string> Describe()
    {
        // Shows "-" until a kind has tallied work, so there is no division by zero.
        var spd = (int kind) => _base[kind] > 0 ? (_done[kind] / _base[kind]).ToString("0.00") : "-";
        yield return $"speed reached (work / (time x the worker's stat)): mill {spd(0)}, hand quern {spd(1)}";
        var map = World.Active?.ActiveMap; if (map == null) yield break;
        foreach (var st in map.GetSpawnedEntities<CraftingStation>().Where(IsMill))
            yield return $"mill at {st.PositionWorld.ToMapSpace()}: {(HasPower(st) ? "powered" : "NO POWER")}, {st.Bills?.Count ?? 0} bills";
    }

    [GamePatch(typeof(ToilDepositCraftingMaterial), null, [typeof(Agent), typeof(CraftingStation), typeof(CraftingBill)], GamePatchKind.Constructor)]
    internal static class Patch_LoadTheTop
    {
        /// Loading a station with a Load entry plays that station's "_Load"
        /// animation, if the data defines one.
        internal static void Postfix(ToilDepositCraftingMaterial __instance, CraftingStation station)
        {
            if (LoadOf(station) == null) return;
            // Without such an animation the toil keeps its own.
            var a = Dec.Database<ActionAnimType>.Get(station.Dec.DecName + LoadSuffix);
            if (a != null) __instance.AnimType = a;
        }
    }

    [GamePatch(typeof(ToilDepositCraftingMaterial), "DoWork")]
    internal static class Patch_LoadTakesItsTime
    {
        /// Slows the deposit so that it lasts as long as the load animation.
        private static void Prefix(CraftingStation ___station, ref double deltaTime)
        {
            var l = LoadOf(___station);
            // The factor assumes an unpatched deposit of 1.5 s. At 2.967 s it is about 0.506,
            // which stretches the deposit to 2.967 s.
            if (l != null) deltaTime *= 1.5 / l.Seconds;
        }
    }

    [GamePatch(typeof(RigNode), "GetCurrentAttachments")]
    internal static class Patch_SackLeavesTheHands
    {
        /// Once a load animation passes its Release point, the hands hold
        /// nothing more.
        private static void Postfix(RigNode __instance, ref AttachmentData __result)
        {
            if (__result.HauledItem == null) return;
            var task = __instance.TrackedAgent?.ActiveTask;
            var anim = task?.CurrentAnimation?.DecName;
            // Only load animations count. The station name comes from stripping the suffix, so
            // "AshFarm_ClayOven_Load" finds the clay oven's Release of about 0.47.
            if (anim == null || !anim.EndsWith(LoadSuffix)) return;
            if (Loads.TryGetValue(anim.Substring(0, anim.Length - LoadSuffix.Length), out var l)
                && task.CurrentAnimationProgress >= l.Release) __result.HauledItem = null;
        }
    }

    [GamePatch(typeof(ToilCraft), null, [typeof(Agent), typeof(CraftingBill)], GamePatchKind.Constructor)]
    internal static class Patch_StandWhileItGrinds
    {
        /// At a station that works on its own, the worker stands while it crafts.
        internal static void Postfix(ToilCraft __instance, CraftingBill bill)
        {
            // A null bill or station, or one without an entry, keeps its animation.
            if (LoadOf(bill?.Station)?.Stands ?? false) __instance.AnimType = null;
        }
    }

    [GamePatch(typeof(ToilCraft), "DoWork")]
    internal static class Patch_Faster
    {
        /// The mill crafts Speed times faster. Mill and quern work is tallied
        /// against what the frame should have advanced.
        private static void Prefix(ToilCraft __instance, CraftingBill ___bill, Agent ___Agent,
            ref double deltaTime, out (int kind, float before, double advancedBy) __state)
        {
            // A kind of -1 tells Postfix not to tally this frame.
            __state = (-1, 0f, 0d);
            var station = ___bill?.Station;
            var kind = IsMill(station) ? 0 : station?.Dec?.DecName == "AshFarm_HandQuern" ? 1 : -1;
            if (kind >= 0)
            {
                // What the craft should advance by this frame: the worker's
                // crafting stat times the toil's own speed multiplier.
                var stat = ___bill.OutputItem?.Recipe?.CraftingStat;
                var speed = (stat == null ? 1d : ___Agent.Stats.GetValue(stat))
                            * (WorkSpeedMult?.GetValue(__instance) is float f ? f : 1f);
                // advancedBy is taken before the Speed multiply, so the mill's ratio should read
                // about 3 and the quern's about 1.
                __state = (kind, __instance.Progress, deltaTime * speed);
            }
            if (kind == 0) deltaTime *= Speed;
        }

        private static void Postfix(ToilCraft __instance,
            (int kind, float before, double advancedBy) __state)
        {
            // A frame in which progress went down is not tallied, so it never adds negative work.
            if (__state.kind < 0 || __instance.Progress < __state.before) return;
            _done[__state.kind] += __instance.Progress - __state.before;
            _base[__state.kind] += __state.advancedBy;
        }
    }

    [GamePatch(typeof(CraftingBill), "CanBeCraftedBy", [typeof(Human)])]
    internal static class Patch_NoPowerNoGrinding
    {
        /// A powered station without power cannot have its bills crafted.
        private static void Postfix(CraftingBill __instance, ref bool __result)
        {
            var station = __instance?.Station;
            // This only turns a true result false and never lets a bill through.
            if (__result && station?.Dec != null && Powered.Contains(station.Dec.DecName)
                && !HasPower(station)) __result = false;
        }
    }
}
