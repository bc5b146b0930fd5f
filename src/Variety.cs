using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text.Json;
using Ascent.AI;
using Ascent.Entities;
using Ascent.Worlds;
using RenriMex.NativeKit;
using HarmonyLib;

namespace AshFarming
{
    /// <summary>
    /// Mood from a varied diet. This counts the distinct kinds of meal a colonist has
    /// eaten in the last three in-game days. Three kinds earn the lowest tier, four the
    /// next and five or more the best.
    /// </summary>
    internal static class Variety
    {
        /// <summary>
        /// The key and version the diet record is saved under.
        /// </summary>
        internal const string SaveKey = "variety";
        internal const int SaveVersion = 1;

        /// <summary>The window a worker counts, in in-game hours - three game days.</summary>
        internal const double WindowHours = 72.0;

        // Checked from the richest end down, so the highest tier a survivor qualifies
        // for is the one that applies.
        internal static readonly (int Need, string Def)[] Tiers =
        {
            (5, "AshFarm_VariedDietGreat"),
            (4, "AshFarm_VariedDietGood"),
            (3, "AshFarm_VariedDiet"),
        };

        /// <summary>The item category the count is over.</summary>
        internal const string MealsCategory = "Meals";

        /// <summary>One meal a colonist ate, and the in-game hour they ate it.</summary>
        internal sealed class Meal
        {
            public string Dec;
            /// <summary>
            /// A meal counts while now - Hour &lt; WindowHours. A meal at hour 10 counts until just
            /// before hour 82.
            /// </summary>
            public double Hour;   // in-game hours since world start
        }

        /// <summary>
        /// One colonist's cached answer, until when it holds, and the load generation it
        /// was taken in.
        /// </summary>
        internal sealed class Box
        {
            public string Effect;
            public double Until;
            /// <summary>
            /// -1 never equals _generation, which starts at 0 and only grows. An unfilled box is
            /// therefore never taken as current.
            /// </summary>
            public int Generation = -1;
        }

        // One box per colonist, keyed by reference. An entry goes away with its colonist.
        private static readonly ConditionalWeakTable<Human, Box> Cache
            = new ConditionalWeakTable<Human, Box>();

        /// <summary>Colonist full name -> what they have eaten.</summary>
        private static Dictionary<string, List<Meal>> _meals
            = new Dictionary<string, List<Meal>>();

        /// <summary>
        /// Goes up on every Load, so every box filled before that load is refreshed when next read.
        /// </summary>
        private static int _generation;

        // ---------------------------------------------------------------- the clock

        /// <summary>In-game hours since the world began, or NaN when there is no world.</summary>
        internal static double Now()
        {
            return World.Active?.Time?.CurrentTime.TotalHours ?? double.NaN;
        }

        // ------------------------------------------------------------- the count

        /// <summary>
        /// The tier a meal list is worth at an hour, and when the answer next changes
        /// (positive infinity when it never does)
        /// </summary>
        internal static (string Def, double Until) TierAt(IReadOnlyList<Meal> meals, double now)
        {
            if (meals == null || meals.Count == 0 || double.IsNaN(now))
                return (null, double.PositiveInfinity);

            // The comparison is strict, so a meal exactly 72 h old has already dropped out.
            var fresh = meals.Where(m => now - m.Hour < WindowHours).ToList();
            int kinds = fresh.Select(m => m.Dec).Distinct().Count();

            // Tiers run from highest to lowest, so the first match is the best. With no match, the
            // default tuple gives a null Def.
            string def = Tiers.FirstOrDefault(t => kinds >= t.Need).Def;

            // The answer can only change at the hour the OLDEST counted meal leaves
            // the window, so that is the only time worth asking about.
            double until = fresh.Count == 0 ? double.PositiveInfinity : fresh.Min(m => m.Hour) + WindowHours;
            return (def, until);
        }

        /// <summary>Whether a consumed dec counts as a meal.</summary>
        internal static bool Counts(ItemDec dec)
        {
            // Names in NotAMeal are turned away even when their category is Meals.
            return dec != null && !NotAMeal.Contains(dec.DecName) && dec.Category?.DecName == MealsCategory;
        }

        // ------------------------------------------------------------- the record

        /// <summary>A colonist has just eaten.</summary>
        internal static void Ate(Human who, ItemDec dec)
        {
            // Only the player's own colonists are recorded.
            if (who == null || who.Faction != FactionDecOf.Player || !Counts(dec)) return;
            string name = who.Name?.FullName;
            double now = Now();
            // Without a name or a running world clock, the meal is not recorded.
            if (string.IsNullOrEmpty(name) || double.IsNaN(now)) return;

            if (!_meals.TryGetValue(name, out var list)) _meals[name] = list = new List<Meal>();
            // Expired meals are pruned before the new one is added, so a list never holds more
            // than the window.
            list.RemoveAll(m => now - m.Hour >= WindowHours);
            list.Add(new Meal { Dec = dec.DecName, Hour = now });

            Refresh(who, list, now);
        }

        /// <summary>Put the answer for a colonist straight into their box.</summary>
        private static Box Refresh(Human who, List<Meal> list, double now)
        {
            // Creates the colonist's box on first use.
            var box = Cache.GetValue(who, _ => new Box());
            var (def, until) = TierAt(list, now);
            box.Effect = def;
            box.Until = until;
            box.Generation = _generation;
            return box;
        }

        /// <summary>
        /// What the colonist's present diet is worth to their mood. Cached per colonist,
        /// and only refreshed when the cached answer can no longer be the truth: it has
        /// gone past the hour a tier changes, or the save was loaded since it was taken.
        /// </summary>
        internal static string EffectFor(Human who)
        {
            if (who == null) return null;

            if (Cache.TryGetValue(who, out var box) && box.Generation == _generation)
            {
                // No tier, and nothing left that could expire. Only a new meal can change this,
                // and Ate refreshes the box itself.
                if (box.Effect == null && double.IsPositiveInfinity(box.Until)) return null;
                double h = Now();
                // With no world clock, the cached answer is kept.
                if (double.IsNaN(h) || h < box.Until) return box.Effect;
            }

            string name = who.Name?.FullName;
            if (string.IsNullOrEmpty(name)) return null;
            double now = Now();
            if (double.IsNaN(now)) return null;

            _meals.TryGetValue(name, out var list);
            list?.RemoveAll(m => now - m.Hour >= WindowHours);

            // A colonist with no record gets an empty list, which means no tier and an Until of
            // infinity.
            return Refresh(who, list ?? new List<Meal>(), now).Effect;
        }

        // --------------------------------------------------------- save/load/debug

        internal static string Save()
        {
            double now = Now();
            var save = new Dictionary<string, List<object[]>>();
            try
            {
                foreach (var kv in _meals)
                {
                    // Everything past the window is dead weight on disk and at the
                    // next load; the count would ignore it anyway.
                    var live = kv.Value.Where(m => double.IsNaN(now) || now - m.Hour < WindowHours).ToList();
                    // Each colonist is stored as a list of [dec, hour] pairs, and empty lists are
                    // left out.
                    if (live.Count > 0) save[kv.Key] = live.Select(m => new object[] { m.Dec, m.Hour }).ToList();
                }
            }
            catch (Exception e) { FarmingMod.Log("variety: save failed: " + e.Message); }
            // Whatever was gathered before a failure is still written.
            return JsonSerializer.Serialize(save);
        }

        internal static void Load(SaveLoad info)
        {
            // However the load goes, every cached answer is a question asked under a
            // different diet, so every one of them has to be asked again.
            _meals = new Dictionary<string, List<Meal>>();
            _generation++;

            // The reset above has already run, so a game with no saved data starts with no meals.
            if (info == null || !info.Existed || string.IsNullOrEmpty(info.Data)) return;
            try
            {
                var all = JsonSerializer.Deserialize<Dictionary<string, List<JsonElement[]>>>(info.Data)
                          ?? new Dictionary<string, List<JsonElement[]>>();
                foreach (var kv in all)
                {
                    // Entries with fewer than two items or an empty dec are skipped, and each list
                    // is sorted by hour.
                    var list = kv.Value?.Where(v => v != null && v.Length >= 2)
                        .Select(v => new Meal { Dec = v[0].GetString(), Hour = v[1].GetDouble() })
                        .Where(m => !string.IsNullOrEmpty(m.Dec)).OrderBy(m => m.Hour).ToList();
                    if (list != null && list.Count > 0) _meals[kv.Key] = list;
                }
                FarmingMod.Log($"variety: loaded the meals of {_meals.Count} colonists");
            }
            catch (Exception e)
            {
                FarmingMod.Log("variety: the saved meals could not be read, everyone starts with none: " + e.Message);
            }
        }

        /// <summary>For the settings page: who has eaten what, and what that is worth.</summary>
        internal static IEnumerable<string> Describe()
        {
            double now = Now();
            // With no world clock, every comparison against NaN fails, so each colonist shows 0
            // kinds and no bonus.
            if (_meals.Count == 0) { yield return "no meals noted yet"; yield break; }
            foreach (var kv in _meals)
            {
                var (def, until) = TierAt(kv.Value, now);
                var kinds = kv.Value.Where(m => now - m.Hour < WindowHours).Select(m => m.Dec).Distinct().ToList();
                yield return $"{kv.Key}: {kinds.Count} kinds in 3 days ({string.Join(", ", kinds)}) -> " +
                             $"{def ?? "no bonus"}" + (double.IsInfinity(until) ? "" : $", changes in {until - now:0.#} h");
            }
        }

        // Foods in the Meals category that do not count as a meal.
        internal static readonly HashSet<string> NotAMeal = new HashSet<string>
        {
            "AshFarm_NutrientBars",
        };

        // ------------------------------------------------------ the hook

        /// <summary>Notes what a colonist ate once the eating toil reports it is done.</summary>
        [GamePatch(typeof(ToilEat), nameof(ToilEat.DoWork))]
        internal static class Patch_Eat
        {
            private static void Postfix(bool __result, Item ___edible, Agent ___Agent)
            {
                // A meal is noted only once DoWork reports the eating done.
                if (!__result) return;
                try { Variety.Ate(___Agent as Human, ___edible?.Dec as ItemDec); }
                catch (Exception e) { FarmingMod.Log("variety: noting a meal failed: " + e.Message); }
            }
        }
    }

    /// <summary>
    /// Applies the varied-diet mood effect that fits what a survivor has been eating.
    /// </summary>
    public class VarietyMoodWorker : MoodConditionWorker
    {
        public override bool ShouldApplyTo(Human survivor, out MoodEffectDec moodEffect)
        {
            moodEffect = null;
            // The base check must pass first. Its own effect is discarded.
            if (!base.ShouldApplyTo(survivor, out _)) return false;
            string def;
            // Any error here means no effect instead of an exception thrown into the mood system.
            try { def = Variety.EffectFor(survivor); } catch { return false; }
            if (def == null) return false;
            // A def name missing from the database yields no effect.
            moodEffect = Dec.Database<MoodEffectDec>.Get(def);
            return moodEffect != null;
        }
    }
}
