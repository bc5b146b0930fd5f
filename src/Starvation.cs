using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using RenriMex.NativeKit;
using Ascent.Entities;
using Ascent.Maps;
using Ascent.Worlds;
using Dec;
using Godot;
using HarmonyLib;

namespace AshFarming {

// Starving actually hurts. A colonist whose food bar is empty builds malnutrition severity at a
// per-colonist 0.8-1.2 factor; once fed again it drains back at the same rate and the colonist's
// appetite is raised in proportion. Severity sets a pain level by stage, applied as Blunt injuries
// spread over the body parts. When it reaches 1.0 the colonist dies. Starving colonists do not heal.
internal static class Starvation {

    internal const string SaveKey = "starvation";
    internal const int SaveVersion = 1;
    // The report label that, with a null source, marks our own injuries.
    internal const string Label = "malnutrition";

    internal const float EmptyBelow = 0.001f;
    internal const double PerDay = 0.453;
    internal const double FactorMin = 0.8, FactorMax = 1.2;
    internal const double AppetitePerSeverity = 0.5;
    /// <summary>
    /// This stays below the Lethal threshold, so a member who is away can reach extreme but never
    /// dies from this.
    /// </summary>
    internal const double AwayCap = 0.995;
    //Half of every part's headroom, so a limb bottoms out rather than falling off.
    internal const double PartShareCap = 0.5;

    //Severity threshold, pain and label of each stage.
    internal static readonly (double At, double Pain, string Label)[] Stages = {
        (1e-5, 0.05, "trivial"), (0.2, 0.10, "minor"), (0.4, 0.20, "moderate"), (0.6, 0.35, "severe"), (0.8, 0.75, "extreme"),
    };

    // name -> severity, only entries above zero are kept.
    static Dictionary<string, double> _severity = new(StringComparer.Ordinal);

    // The game hour of the last charged sample. NaN or a clock going back restarts the charging.
    static double _last = double.NaN;
    const int Sample = 30;
    static int _frame;
    static bool _ticking;
    static bool _awayFaultLogged;

    // Vanilla's blunt damage type, looked up once.
    static DamageTypeDec _blunt;
    static DamageTypeDec Blunt => _blunt ??= Dec.Database<DamageTypeDec>.Get("Blunt");

    static bool _awayLogged;
    static double _awayHour = double.NaN;

    // RecalculateCapacitiesFor is not public, so it is reached by reflection.
    static readonly System.Reflection.MethodInfo Recalc =
        AccessTools.Method(typeof(ComplexHealthTracker), "RecalculateCapacitiesFor");

    #region The pieces of the step

    // Severity at the end of dt: rises while starving, falls otherwise, at PerDay scaled by the factor.
    internal static double Step(double severity, bool starving, double factor, double dtHours) {
        if (dtHours <= 0) return severity;
        // At factor 1 the rate is 0.453 / 24 ≈ 0.0189 per hour, so going from empty to lethal
        // takes about 2.2 days. At 1.2 it takes 1.84 days, at 0.8 it takes 2.76.
        double rate = (PerDay / 24.0) * factor * dtHours;
        return starving ? Math.Min(1.0, severity + rate) : Math.Max(0.0, severity - rate);
    }

    internal static double Pain(double severity) {
        double pain = 0;
        // Stages must be in ascending order: the last threshold reached sets the pain. Below 1e-5
        // the pain is 0.
        foreach (var s in Stages) if (severity >= s.At) pain = s.Pain;
        return pain;
    }
    internal static int StageOf(double severity) {
        int stage = -1;
        for (int i = 0; i < Stages.Length; i++) if (severity >= Stages[i].At) stage = i;
        return stage;
    }
    internal static string StageLabel(double severity) { int s = StageOf(severity); return s < 0 ? null : Stages[s].Label; }
    /// <summary>
    /// Just under 1.0, so a severity clamped to 1.0 by Step or by Load always counts as lethal.
    /// </summary>
    internal static bool Lethal(double severity) => severity >= 0.999999999;

    //A fixed per-colonist factor between FactorMin and FactorMax from the name. FNV-1a, so a
    //colonist keeps it across saves (string.GetHashCode is seeded per run).
    internal static double FactorOf(string name) {
        uint h = 2166136261u;
        string s = name ?? "";
        foreach (char c in s) h = (h ^ c) * 16777619u;
        // h % 10007 is 0..10006, and dividing by 10006 maps it onto 0..1 inclusive, so both
        // FactorMin and FactorMax can come out.
        return FactorMin + (FactorMax - FactorMin) * ((h % 10007u) / 10006.0);
    }

    //The points spread over the parts in proportion to their scaled health, each part capped at
    //half of its health net of its other injuries, in tenths. What a capped part could not take
    //is given to the parts that still have room.
    internal static Dictionary<string, double> Spread(double points, IReadOnlyList<(string Part, double Scaled, double OtherInjuries)> parts) {
        var result = new Dictionary<string, double>(StringComparer.Ordinal);
        if (parts == null || parts.Count == 0) return result;
        var cap = new double[parts.Count];
        for (int i = 0; i < parts.Count; i++) {
            // The cap is half the part's health, and never within one point of its full health.
            // Example: health 10, other injuries 2 gives min(5, 9) - 2 = 3.0. Health 1.5 gives
            // min(0.75, 0.5) = 0.5.
            double ceiling = Math.Min(parts[i].Scaled * PartShareCap, parts[i].Scaled - 1.0);
            // The 1e-6 stops a value like 2.9999999 from flooring to 2.9.
            cap[i] = Math.Max(0, Math.Floor((ceiling - parts[i].OtherInjuries) * 10 + 1e-6) / 10);
            result[parts[i].Part] = 0;
        }
        // Every part is in the result, even with nothing to give.
        if (points <= 0) return result;
        // Points are handled in tenths, the same as the caps.
        points = Math.Round(points * 10) / 10;
        double total = 0;
        for (int i = 0; i < parts.Count; i++) total += Math.Max(0, parts[i].Scaled);
        double left = points;
        for (int i = 0; i < parts.Count; i++) {
            if (total <= 0) break;
            double want = Math.Round((points * parts[i].Scaled / total) * 10) / 10;
            double give = Math.Min(cap[i], want);
            result[parts[i].Part] = give;
            left -= give;
        }
        // Example: 3 points over a torso of 20 and an arm of 4 that already has 1.8. The arm wants
        // 0.5 but is capped at 0.2. The remaining 0.3 goes onto the torso, which ends at 2.8.
        for (int i = 0; i < parts.Count && left > 0.05; i++) {   // a capped limb's share, back onto the rest
            double extra = Math.Min(cap[i] - result[parts[i].Part], Math.Round(left * 10) / 10);
            if (extra <= 0) continue;
            result[parts[i].Part] += extra;
            left -= extra;
        }
        return result;
    }

    // The current game time in hours, NaN without a world.
    static double Now() => World.Active?.Time?.CurrentTime.TotalHours ?? double.NaN;

    // Hooks the step onto the scene tree's process frame, once.
    internal static void Arm() {
        // The _ticking guard keeps a second call from subscribing Tick twice, which would count
        // frames double. With no SceneTree, a later call can still arm it.
        if (!_ticking && Engine.GetMainLoop() is SceneTree tree) {
            tree.ProcessFrame += Tick;
            _ticking = true;
        }
    }

    static void Tick() {
        // The step runs once every Sample frames, not on every frame.
        if (++_frame % Sample != 0) return;
        try {
            double now = Now();
            // Without a world the clock is cleared, so the next world starts charging afresh.
            if (double.IsNaN(now)) { _last = double.NaN; return; }
            // The first sample after a reset or a backwards clock only records the time, so a load
            // never charges the time between the old and new clocks.
            if (double.IsNaN(_last) || now < _last) { _last = now; return; }
            // A long gap, such as a time skip, is charged as one game hour at most, so severity
            // never jumps by more than a day's rate over 24.
            double dtHours = Math.Min(1.0, now - _last);   // at most one game hour per sample
            // Below 0.02 h the sample is skipped without moving _last, so short gaps add up until
            // they are worth charging.
            if (dtHours < 0.02) return;
            _last = now;
            foreach (var human in Colonists()) StepColonist(human, dtHours);
            // This has its own catch so a failing expedition does not stop the map colonists from
            // stepping. It is logged once so a fault that repeats every sample does not flood the
            // log.
            try { ExpeditionTick(dtHours); }
            catch (Exception e) { if (!_awayFaultLogged) { _awayFaultLogged = true; FarmingMod.Log("starvation: expedition rations failed (logged once): " + e); } }
        } catch (Exception e) { FarmingMod.Log("starvation: step failed: " + e); }
    }

    // Alive, spawned player colonists on the active map.
    static IEnumerable<Human> Colonists() {
        var map = World.Active?.ActiveMap;
        if (map == null) yield break;
        // The list is copied before yielding, because callers kill colonists and edit their health
        // between yields.
        foreach (var h in map.GetSpawnedEntities<Human>().ToList())
            if (h?.Faction == FactionDecOf.Player && h.Needs != null && h.Health is ComplexHealthTracker ht && !ht.IsDead)
                yield return h;
    }

    // The food bar is at or below EmptyBelow.
    internal static bool IsStarving(Human h) => h != null && h.Needs != null
        && h.Needs.GetNormalizedValue(NeedDecOf.Food) <= EmptyBelow;

    // The food need's decay rate per hour, with each trait's food multiplier applied.
    internal static float FoodDrainPerHour(Human h) {
        if (h?.AgentDec?.Needs == null || !h.AgentDec.Needs.TryGetValue(NeedDecOf.Food, out var need)) return 0;
        float drain = need.DecayRatePerHour;
        foreach (var t in h.Traits?.GetAllTraits() ?? Enumerable.Empty<TraitDec>())
            if (t.NeedMods != null && t.NeedMods.TryGetValue(NeedDecOf.Food, out float mod)) drain *= mod;
        return drain;
    }

    #endregion

    #region Colonists on the map

    static void StepColonist(Human h, double dtHours) {
        string name = h.Name?.FullName;
        if (string.IsNullOrEmpty(name)) return;
        _severity.TryGetValue(name, out double was);
        bool starving = IsStarving(h);
        // A nonzero severity is still stepped while fed, so it drains back to zero.
        if (!starving && was <= 0) return;   // fed and never malnourished: vanilla's business
        if (!starving && was > 0)
            // Recovering: extra appetite in proportion to the remaining severity
            h.Needs.AddValue(NeedDecOf.Food, (float)(-FoodDrainPerHour(h) * AppetitePerSeverity * was * dtHours));
        double now = Step(was, starving, FactorOf(name), dtHours);
        // Zero is removed so the ledger holds only positive entries.
        if (now <= 0) _severity.Remove(name); else _severity[name] = now;
        // Death is checked before Sync, so a colonist who has just been killed gets no injuries
        // synced.
        if (Worse(h, was, now)) return;
        Sync(h, (ComplexHealthTracker)h.Health, now);
    }

    // True only if the colonist died this step.
    static bool Worse(Human h, double was, double now) {
        string who = string.IsNullOrEmpty(h.Name?.ShortName) ? h.Name?.FullName : h.Name.ShortName;
        if (Lethal(now)) {
            FarmingMod.Log("starvation: " + h.Name?.FullName + " died");
            // The entry is removed so a dead colonist leaves nothing in the ledger.
            _severity.Remove(h.Name?.FullName ?? "");
            h.Health.Kill();
            Spoilage.Toast.Show(who + " starved to death.");
            return true;
        }
        int a = StageOf(was), b = StageOf(now);
        if (a == b) return false;
        // A drop into no stage at all is logged as "fed".
        FarmingMod.Log($"starvation: {h.Name?.FullName} {StageLabel(now) ?? "fed"} ({now:0.000})");
        if (b > a) {
            // Toasts only on the crossing into a worse stage.
            string stage = StageLabel(now);
            // Only the new stage is checked, so the toasts fire on entering moderate or extreme.
            if (stage == "moderate") Spoilage.Toast.Show(who + " is starving.");
            else if (stage == "extreme") Spoilage.Toast.Show(who + " is wasting away from hunger.");
        }
        return false;
    }

    // Ours is a null-source injury whose ReportLabel is ours.
    static bool IsOurs(Injury i) => i != null && i.Source == null && i.ReportLabel == Label;
    static List<Injury> OursOn(ComplexHealthTracker ht, string part) =>
        ht.Injuries.TryGetValue(part, out var list) ? list.Where(IsOurs).ToList() : new List<Injury>();

    // Keep one malnutrition injury per part, sized to the pain we owe, and let the engine own
    // capacities and the rest.
    static void Sync(Human h, ComplexHealthTracker ht, double severity) {
        if (Blunt == null) return;
        // HealthScale is floored at 0.01 so a zero scale cannot divide by zero.
        double painPerPoint = Blunt.PainPerSeverity * h.Stats.GetValue(StatDecOf.PainSensitivity) / Math.Max(0.01f, ht.Props.HealthScale);
        // Injury points needed for the stage's pain. Example: with 0.05 pain per point, severe
        // (0.35) needs 7 points.
        double want = painPerPoint > 0 ? Pain(severity) / painPerPoint : 0;   // injury points for the pain, 0 = none
        // Nothing to add and nothing of ours to remove, so the body is left untouched.
        if (want <= 0 && !ht.AllInjuries.Any(IsOurs)) return;
        //Every part with its other injuries, net of our own share so the split measures the
        //other injuries; the torso first
        var parts = new List<(string Part, double Scaled, double OtherInjuries)>();
        // The torso comes first because Spread hands a capped part's leftover to parts in list
        // order, so the torso takes it first.
        foreach (var kv in ht.Props.Body.AllParts.OrderBy(kv => kv.Key == "Torso" ? 0 : 1))
            parts.Add((kv.Key, ht.GetScaledMaxHealthFor(kv.Key),
                (ht.Injuries.TryGetValue(kv.Key, out var onPart) ? onPart.Sum(i => i.Amount) : 0)
                - OursOn(ht, kv.Key).Sum(i => i.Amount)));
        var ours = Spread(want, parts);
        foreach (var kv in ours) {
            var mine = OursOn(ht, kv.Key);
            // A change under half a tenth is skipped, so injuries are not rewritten on every
            // sample.
            if (Math.Abs(mine.Sum(i => i.Amount) - kv.Value) < 0.05) continue;
            var data = ht.Props.Body.AllParts[kv.Key];
            ht.Injuries.TryGetValue(kv.Key, out var list);
            // A target under one tenth removes all of ours on that part.
            if (kv.Value < 0.1) {
                list?.RemoveAll(mine.Contains);
            }
            else if (mine.Count > 0) { mine[0].SetAmount((float)kv.Value, data); for (int i = 1; i < mine.Count; i++) list.Remove(mine[i]); }
            else {
                var dd = new DamageData { Amount = (float)kv.Value, Type = Blunt, HitPart = kv.Key, ReportLabel = Label };
                var inj = new Injury(dd, data);
                inj.SetAmount((float)kv.Value, data);
                inj.Treat(0f);
                if (list == null) ht.Injuries[kv.Key] = list = new List<Injury>();
                list.Add(inj);
            }
            // Recalc is null if the method was not found. A failure here is only logged, and the
            // injury stays in place.
            try { Recalc?.Invoke(ht, new object[] { data }); }
            catch (Exception e) { FarmingMod.Log("starvation: could not refresh capacities: " + e.Message); }
        }
    }

    #endregion

    #region The away party

    // Members of an active expedition who are off the map: their food drains, they eat from the
    // party's packs when empty, and the ledger runs for them capped below lethal.
    static void ExpeditionTick(double dtHours) {
        var exp = World.Active?.ExpeditionManager?.Current;
        if (exp?.MemberStates == null) return;
        // Only these three expedition states run the rations.
        if (exp.State != Expedition.ExpeditionState.Active && exp.State != Expedition.ExpeditionState.Gathering
            && exp.State != Expedition.ExpeditionState.Reassembling) return;
        var party = exp.MemberStates.Keys.Where(h => h != null && !h.IsSpawned && h.Needs != null
            && h.Health is ComplexHealthTracker ht && !ht.IsDead).ToList();
        if (party.Count == 0) return;
        if (!_awayLogged) { _awayLogged = true; FarmingMod.Log($"starvation: expedition rations: {party.Count} away, {Rations(party):0.##} nutrition packed"); }
        double hour = Math.Floor(Now());
        // _awayHour starts as NaN, which never equals a number, so the first away step always
        // logs.
        if (hour != _awayHour) {
            _awayHour = hour;
            FarmingMod.Log($"starvation: on the road ({exp.State}): "
                + string.Join(", ", party.Select(m => $"{m.Name?.ShortName ?? m.Name?.FullName} food {m.Needs.GetNormalizedValue(NeedDecOf.Food):0.00}"
                    + (_severity.TryGetValue(m.Name?.FullName ?? "", out double mv) && mv > 0 ? $" malnutrition {mv:0.000}" : "")))
                + $"; rations {Rations(party):0.##}");
        }
        foreach (var h in party) {
            // Food is drained before eating, so a member whose bar empties this step eats in the
            // same step.
            h.Needs.AddValue(NeedDecOf.Food, -(float)(FoodDrainPerHour(h) * dtHours));
            if (IsStarving(h)) EatFromPack(h, party);
            string name = h.Name?.FullName;
            if (string.IsNullOrEmpty(name)) continue;
            _severity.TryGetValue(name, out double was);
            // Starving is checked again after eating, so a member who ate from the packs counts as
            // fed.
            bool starving = IsStarving(h);
            if (!starving && was <= 0) continue;
            double now = Math.Min(AwayCap, Step(was, starving, FactorOf(name), dtHours));
            if (now <= 0) _severity.Remove(name); else _severity[name] = now;
            int a = StageOf(was), b = StageOf(now);
            if (b > a) {
                FarmingMod.Log($"starvation: {name} {StageLabel(now)} on the road ({now:0.000})");
                string who = string.IsNullOrEmpty(h.Name?.ShortName) ? name : h.Name.ShortName;
                var stage = StageLabel(now);
                if (stage == "moderate") Spoilage.Toast.Show(who + " is starving on the expedition.");
                else if (stage == "extreme") Spoilage.Toast.Show(who + " is wasting away on the expedition.");
            }
        }
    }

    // The eater's own pack first, then the others'; the most nutritious item first, one at a time,
    // dropped from the inventory and destroyed, up to ten per step.
    internal static float Rations(IEnumerable<Human> party) => party.Sum(m => m.Inventory == null ? 0 : m.Inventory.StoredItems.Sum(i => NutritionOf(i) * i.StackCount));
    static float NutritionOf(Item i) => i == null || !i.TryGetComponent<EdibleComponent>(out var ec) || ec?.EdibleProps == null ? 0 : ec.EdibleProps.Nutrition;
    static void EatFromPack(Human h, List<Human> party) {
        for (int meals = 0; meals < 10 && IsStarving(h); meals++) {
            Human giver = null;
            Item stack = null;
            // OrderBy is stable, so after the eater's own pack the others are tried in party
            // order.
            foreach (var m in party.OrderBy(m => m == h ? 0 : 1)) {
                var inv = m.Inventory;
                if (inv == null) continue;
                stack = inv.StoredItems.Where(i => NutritionOf(i) > 0).OrderByDescending(NutritionOf).FirstOrDefault();
                if (stack != null) { giver = m; break; }
            }
            if (stack == null) return;
            float each = NutritionOf(stack);
            Item eaten = null;
            // If the drop fails, the loop stops so the same stack is not tried ten times.
            if (!giver.Inventory.TryDropItem(stack, 1, ref eaten)) return;
            try { eaten?.Destroy(); } catch { /* the drop is what matters */ }
            h.Needs.AddValue(NeedDecOf.Food, each);
        }
    }

    #endregion

    #region The mod's own hooks

    // A starving player colonist does not heal: any positive restore is cut to zero.
    [GamePatch(typeof(ComplexHealthTracker), "Restore")]
    internal static class NoHealingWhileStarving {
        static void Prefix(Entity ___Owner, ref float value) {
            try {
                // Only positive restores are zeroed. If the check throws, the value passes through
                // unchanged.
                if (value > 0f && ___Owner is Human h && h.Faction == FactionDecOf.Player && IsStarving(h)) value = 0f;
            } catch { /* healing is left alone if the check fails */ }
        }
    }

    #endregion

    #region Save, describe, dev
    internal static string Save() {
        try { return JsonSerializer.Serialize(_severity.Where(kv => kv.Value > 0).ToDictionary(kv => kv.Key, kv => kv.Value)); }
        catch (Exception e) { FarmingMod.Log("starvation: save failed: " + e.Message); return "{}"; }
    }

    // Resets the ledger, then reads the saved severities, each clamped to 1.
    internal static void Load(SaveLoad info) {
        _severity = new(StringComparer.Ordinal);
        // The clock is reset so the first step after a load only records the time.
        _last = double.NaN;
        _awayLogged = false;
        // With no saved data, the ledger stays empty and everyone starts fed.
        if (info?.Existed != true || string.IsNullOrEmpty(info.Data)) return;
        try {
            foreach (var kv in JsonSerializer.Deserialize<Dictionary<string, double>>(info.Data) ?? new())
                if (kv.Value > 0) _severity[kv.Key] = Math.Min(1.0, kv.Value);
            FarmingMod.Log($"starvation: loaded {_severity.Count} malnourished colonists");
        } catch (Exception e) { FarmingMod.Log("starvation: the saved hunger could not be read, everyone starts fed: " + e.Message); }
    }

    internal static IEnumerable<string> Describe() {
        var seen = new HashSet<string>();
        foreach (var h in Colonists()) {
            string name = h.Name?.FullName ?? "?"; seen.Add(name);
            _severity.TryGetValue(name, out double severity);
            var ht = (ComplexHealthTracker)h.Health;
            double ours = ht.AllInjuries.Where(IsOurs).Sum(i => i.Amount);
            double wounds = ht.AllInjuries.Where(i => !IsOurs(i)).Sum(i => i.Amount);
            yield return $"{name}: food {h.Needs.GetNormalizedValue(NeedDecOf.Food):0.000}, malnutrition {severity:0.000} ({StageLabel(severity) ?? "none"}), "
                + $"injuries {ours:0.#}, wounds {wounds:0.00}, pain {ht.Pain:0.00}{(ht.IsDowned ? " DOWNED" : "")}";
        }
        foreach (var kv in _severity.Where(kv => !seen.Contains(kv.Key)))
            yield return $"{kv.Key} (not on this map): malnutrition {kv.Value:0.000}";
        var exp = World.Active?.ExpeditionManager?.Current;
        if (exp?.MemberStates != null) {
            var away = exp.MemberStates.Keys.Where(m => m != null && !m.IsSpawned && m.Needs != null).ToList();
            yield return $"expedition {exp.State}: {away.Count} off the map, rations {Rations(away):0.##} nutrition";
            foreach (var m in away) yield return $"  away {m.Name?.FullName}: food {m.Needs.GetNormalizedValue(NeedDecOf.Food):0.00}, drain {FoodDrainPerHour(m):0.###}/h";
        }
    }

    // Dev buttons only.
    internal static void DevEmptyBellies() {
        foreach (var h in Colonists()) h.Needs.AddValue(NeedDecOf.Food, -h.Needs.GetNormalizedValue(NeedDecOf.Food));
        FarmingMod.Log("starvation: dev: every colonist's belly emptied");
    }
    internal static void DevFeedAll() {
        foreach (var h in Colonists()) h.Needs.AddValue(NeedDecOf.Food, 1f);
        FarmingMod.Log("starvation: dev: every colonist fed");
    }
    internal static void DevSet(double severity) {
        var h = Colonists().FirstOrDefault();
        if (h?.Name?.FullName == null) return;
        // This writes straight to the ledger. The injuries follow on the colonist's next step.
        _severity[h.Name.FullName] = severity;
        FarmingMod.Log($"starvation: dev: {h.Name.FullName} malnutrition {severity:0.00}");
    }

    internal static void DevReport() { foreach (string line in Describe()) FarmingMod.Log("  starve   " + line); }

    #endregion
}
}
