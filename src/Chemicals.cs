/*
 * Lets colonists take three consumables: drink, smoke and an injected drug. Each use walks the
 * colonist to a stack, holds them still while an action clip plays for the kind's length, then
 * spends one item and calls Dose to record it and apply moods and timed states. Arm hooks Tick to
 * every rendered frame. Tick advances a private clock scaled by game speed, steps every pending
 * use and rebuilds the map the animation prefixes read. Every 120 frames it advances the drunk and
 * rootfire phases and lets idle, low-mood colonists start a use on their own. Patches add the
 * order button, override animation parameters and multiply stats, and Save and Load carry doses
 * and timed states as JSON.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using System.Text.Json;
using RenriMex.NativeKit;
using Ascent.AI;
using Ascent.Engine;
using Ascent.Entities;
using Ascent.Maps;
using Ascent.UI;
using Ascent.Worlds;
using Dec;
using Godot;
using HarmonyLib;

namespace AshFarming
{
    // Chemicals: Ashshine (spirit), cigarettes (smoke) and bloodroot (rootfire).
    internal static class Chemicals
    {
        /// <summary>
        /// Kind keys. They index Kinds, are stored in every dose record and in the save data, and
        /// are passed to the sound and shared dependence functions, so renaming one leaves saved
        /// doses under the old key.
        /// </summary>
        internal const string Spirit = "spirit";
        internal const string Smoke = "smoke";
        internal const string Rootfire = "rootfire";

        /// <summary>
        /// Per kind: Item is the dec name KindOf matches, Mood the timed mood Dose applies, Seconds
        /// the use length in private-clock seconds, Unasked whether Unasked_Tick may start it, and
        /// RestHours the game hours an unasked dose must wait after the last one. A ToolUntil of 0
        /// keeps the tool shown for the whole use.
        /// </summary>
        internal static readonly Dictionary<string, Kind> Kinds = new Dictionary<string, Kind>
        {
            [Spirit] = new Kind
            {
                Item = "AshFarm_SorghumSpirit", Mood = "AshFarm_DrankSpirit",
                Verb = "Drink Ashshine", Doing = "drinks",
                Seconds = 4.0, Unasked = true, RestHours = 10.0,
                Clip = "AshFarm_Use_Drink", Tool = "AshFarm_ToolBottle"
            },
            [Smoke] = new Kind
            {
                Item = "AshFarm_Cigarettes", Mood = "AshFarm_Smoked",
                Verb = "Smoke a cigarette", Doing = "smokes",
                Seconds = 30.0, Unasked = true, RestHours = 6.0,
                Clip = "AshFarm_Use_Smoke", Tool = "AshFarm_ToolCigarette"
            },
            [Rootfire] = new Kind
            {
                Item = "AshFarm_BloodrootInjector", Mood = "AshFarm_RootfireHigh",
                Verb = "Inject rootfire", Doing = "injects",
                Seconds = 4.2, Unasked = false,                     // someone has to want this: order only
                Clip = "AshFarm_Use_Inject", Tool = "AshFarm_ToolInjector",
                // The injector shows only for the first 3.38 s.
                ToolUntil = 3.38
            }
        };

        /// <summary>
        /// Pending uses, from the walk to the dose. Start keeps at most one per colonist, but
        /// several colonists may head for one stack.
        /// </summary>
        private static readonly List<Use> _uses = new List<Use>();

        /// <summary>
        /// Real time since load; Tick turns its per-frame delta into private-clock seconds.
        /// </summary>
        private static readonly Stopwatch _wall = Stopwatch.StartNew();
        /// <summary>
        /// One colonist's use. Move is the task the colonist must keep active: a TaskMove while
        /// walking, then a TaskIdle while using. Step compares it with the colonist's active task
        /// to notice interruptions.
        /// </summary>
        private sealed class Use
        {
            public Human Who;
            public Item Stack;
            public string Kind;
            public double Began = -1;        // -1 while walking
            /// <summary>
            /// Replaced when the walk is reissued and again when the use begins, so it always names
            /// the task currently expected.
            /// </summary>
            public Task Move;
            /// <summary>
            /// True only for an ordered use that was asked for. Drafting ends an unasked use but
            /// leaves an asked one running.
            /// </summary>
            public bool Asked;
            /// <summary>
            /// Makes sure the use's sound plays once, on the first step after it begins.
            /// </summary>
            public bool Sounded;
            /// <summary>
            /// Counts walk interruptions. The fifth one ends the use.
            /// </summary>
            public int Reissues;
            // The smoke: one wisp in the hand, one puff from the mouth, both on
            // the pawn until the dose ends.
            public bool FxTried;
            public Godot.Node3D Wisp;
            public Godot.Node3D Exhale;
            /// <summary>
            /// Bone indices from FindBone. They stay -1 until found, and -1 also means the bone is
            /// absent.
            /// </summary>
            public int HandBone = -1;
            public int HeadBone = -1;
        }

        /// <summary>
        /// Offsets in the bone's own space. SmokeFx multiplies them after the bone pose, so the
        /// effects follow the hand and head as the clip moves them.
        /// </summary>
        private static readonly Godot.Vector3 EmberAt = new Godot.Vector3(-0.064f, 0.005f, 0.061f);   // HandAttachment.R
        private static readonly Godot.Vector3 MouthAt = new Godot.Vector3(0.000f, 0.005f, 0.135f);   // DEF-Head

        /// <summary>
        /// Reflection into Task's currentToil. If the field is not found, this is null and Step
        /// never sets a held tool.
        /// </summary>
        private static readonly FieldInfo CurrentToilF =
            AccessTools.Field(typeof(Task), "currentToil");

        /// <summary>
        /// Functions shared with other code. NowHours returns NaN without a world, and DosesOf
        /// returns one kind's dose hours for a pawn in ascending order. DosesOf reads the _doses
        /// field at call time, so it sees the dictionary Load puts in place.
        /// </summary>
        internal static readonly Dictionary<string, object> Surface = new Dictionary<string, object>
        {
            ["Kinds"] = new[] { Spirit, Smoke, Rootfire },
            ["NowHours"] = (Func<double>)Now,
            ["DosesOf"] = (Func<object, string, double[]>)((pawn, kind) =>
            {
                // Dose records are keyed by full name, the same key _booze and _burns use. A
                // non-Human or a nameless pawn gets an empty array.
                string n = (pawn as Human)?.Name?.FullName;
                List<(string Kind, double At)> d;
                return n != null && _doses.TryGetValue(n, out d)
                    ? d.Where(x => x.Kind == kind).Select(x => x.At).OrderBy(h => h).ToArray()
                    : Array.Empty<double>();
            })};

        // The doses so far, colonist name to (kind, when).
        private static Dictionary<string, List<(string Kind, double At)>> _doses =
            new Dictionary<string, List<(string Kind, double At)>>();

        /// <summary>
        /// Reflection into RigRenderer's RenderNode, the RigNode holding the AnimTree and Skeleton.
        /// Tick, SmokeFx and Rootfire_Tick use it to find a colonist's tree and bones.
        /// </summary>
        private static readonly System.Reflection.FieldInfo RenderNodeF =
            AccessTools.Field(typeof(RigRenderer), "RenderNode");

        // The held pose this mod is on this frame, keyed by the AnimationTree's
        // own instance id.
        private static readonly Dictionary<ulong, Use> _trees =
            new Dictionary<ulong, Use>();

        /// <summary>
        /// Cache of clip lookups by name. A missing clip is cached as null, so it is searched for
        /// once.
        /// </summary>
        private static readonly Dictionary<string, ActionAnimType> _clips =
            new Dictionary<string, ActionAnimType>();

        /// <summary>
        /// AnimationTree instance id to the name of the standing pose for drunk, hungover or
        /// crashing colonists. Rootfire_Tick rebuilds it every 120 frames, so a pose lags a phase
        /// change by up to that many frames.
        /// </summary>
        private static readonly Dictionary<ulong, string> _stateTrees =
            new Dictionary<ulong, string>();

        // One cycle of the drunk walk clip, in seconds.
        internal static double WalkSeconds = 5.5;

        // One storyless look per colonist per quarter hour, so a colonist with
        // nothing to do and nothing to want costs one check, not one per second.
        private static readonly Dictionary<string, double> _lastLook =
            new Dictionary<string, double>();

        /// <summary>
        /// Runs before the animation tree reads its parameters. While a colonist's use has begun,
        /// it forces the kind's action clip and holds the colonist in place.
        /// </summary>
        [GamePatch(typeof(AgentAnimationTree), "UpdateParams")]
        internal static class Patch_Motion
        {
            private static void Prefix(AgentAnimationTree __instance, ref AnimStateData state)
            {
                // Cheap exits first: nothing in use, or this tree belongs to a colonist who is
                // walking or not using.
                if (_trees.Count == 0 || __instance == null
                    || !_trees.TryGetValue(__instance.GetInstanceId(), out var u) || u.Began < 0)
                    return;
                var k = Kinds[u.Kind];
                var clip = Chemicals.Clip(k.Clip);
                // If the kind's clip is not in the humanoid tree, the eat action stands in, and
                // its time then loops each second instead of running once.
                state.ActionType = clip ?? ActionAnimTypeOf.Eat;
                if (state.ActionType == null) return;
                // Progress through the use. With Seconds 4.0 and 2 s on the private clock since
                // Began, f is 0.5. The 0.5 s floor keeps a tiny Seconds from dividing by almost
                // nothing.
                double f = (_own - u.Began) / Math.Max(0.5, k.Seconds);
                // Capped at 0.995 so a finished clip holds its last pose instead of wrapping back
                // to the start before Step ends the use.
                state.ActionTime = (float)(clip != null ? Math.Min(0.995, f) : (_own - u.Began) % 1.0);
                // Zero motion keeps the tree from blending a walk under the action.
                state.MoveDirection = Godot.Vector2.Zero;
                state.MoveSpeedFactor = 0f;
            }
        }

        /// <summary>
        /// Also runs before UpdateParams. It swaps the plain stand for the drunk sway or the
        /// hungover stand, and a drunk walk for the normal one, for colonists listed in
        /// _stateTrees.
        /// </summary>
        [GamePatch(typeof(AgentAnimationTree), "UpdateParams")]
        internal static class Patch_Standing
        {
            private static void Prefix(AgentAnimationTree __instance, ref AnimStateData state)
            {
                if (_stateTrees.Count == 0 || __instance == null
                    || !_stateTrees.TryGetValue(__instance.GetInstanceId(), out var clip)) return;
                // Leaves the state alone whenever something else is showing. This includes an
                // action already set by Patch_Motion, or any other, and a downed, dead, aiming or
                // hauling colonist.
                if (state.ActionType != null || state.IsDowned || state.IsDead || state.AimTime > 0
                    || state.IsHauling) return;
                // Standing and strolling only - sit, lie and turn are left to
                // whatever else asked.
                if (state.Posture != PostureTypeOf.Standing) return;
                bool walking = state.MoveDirection != Godot.Vector2.Zero;
                // Only a drunk colonist gets a different walk; a hungover or crashing one walks
                // normally and only stands differently.
                if (walking && clip != "AshFarm_Drunk_Sway") return;
                var want = Chemicals.Clip(walking ? "AshFarm_Drunk_Walk" : clip);
                if (want == null) return;
                state.ActionType = want;
                // Loops on the private clock. At _own 12.5 walking with WalkSeconds 5.5, 12.5/5.5
                // = 2.27 gives 0.27; standing with SwaySeconds 5.0, it gives 0.5.
                state.ActionTime = (float)(_own / (walking ? WalkSeconds : SwaySeconds) % 1.0);
            }
        }

        /// <summary>
        /// Adds the kind's verb to the context actions the eat worker offers for a stack. Clicking
        /// it starts an ordered use that was asked for.
        /// </summary>
        [GamePatch(typeof(TaskWorker_Eat), "GetContextActionsFor")]
        internal static class Patch_Order
        {
            private static void Postfix(Agent agent, Entity target, ref IEnumerable<ButtonData> __result)
            {
                try
                {
                    if (!(agent is Human who) || !(target is Item stack)) return;
                    string kind = Chemicals.KindOf(stack);
                    if (kind == null) return;
                    var button = new ButtonData
                    {
                        Label = Kinds[kind].Verb,
                        OnClick = () => Chemicals.Start(who, stack, true)
                    };
                    // The button goes after the existing actions. A null result is treated as
                    // empty.
                    __result = (__result ?? Enumerable.Empty<ButtonData>()).Concat(new[] { button });
                }
                catch (Exception e)
                {
                    // The result is assigned last, so after an error the menu keeps its own
                    // actions. The error is logged once.
                    Once("chem-order", "chemicals: no order on the item this session: " + e.Message);
                }
            }
        }

        /// <summary>
        /// A clip counts only if it exists in the database and is an action of the humanoid tree.
        /// Anything else, a lookup error included, caches null so the patches fall back or do
        /// nothing.
        /// </summary>
        private static ActionAnimType Clip(string name)
        {
            if (name == null) return null;
            if (_clips.TryGetValue(name, out var a)) return a;
            ActionAnimType clip = null;
            try
            {
                clip = Database<ActionAnimType>.Get(name);
                var tree = Database<AnimTreeDec>.Get("Humanoid");
                if (clip == null || tree?.Actions == null || !tree.Actions.ContainsKey(clip))
                    clip = null;
            }
            catch { clip = null; }
            return _clips[name] = clip;
        }
        /// <summary>
        /// Runs every 120 frames. Each free, player-faction colonist is looked at no more than once
        /// per quarter game hour, and gets at most one unasked use started, for the first kind in
        /// Kinds order that it wants and that has a reachable stack.
        /// </summary>
        private static void Unasked_Tick()
        {
            Map map = World.Active?.ActiveMap;
            if (map == null) return;
            double now = Chemicals.Now();
            if (double.IsNaN(now)) return;
            foreach (var who in map.GetSpawnedEntities<Human>())
            {
                try
                {
                if (who == null || who.IsDestroyed) continue;
                // Only the player's faction gets unasked uses.
                if (who.Faction != FactionDecOf.Player) continue;       // prisoners and visitors are not this mod's to tend
                if ((who.Combat?.IsDrafted ?? false) || Busy(who)) continue;
                if ((who.Health?.IsDowned ?? false) || (who.Mental?.InMentalState ?? false)
                    || who.Haul?.HauledItem != null) continue;
                var queued = who.ActiveTask;
                // A colonist asleep, eating, being tended or on a task whose type name contains
                // Patient is left alone.
                if (queued is TaskSleep || queued is TaskEat || queued is TaskTendInjuries
                    || (queued != null && queued.GetType().Name.Contains("Patient"))) continue;
                var name = who.Name?.FullName;
                if (string.IsNullOrEmpty(name)) continue;
                if (_lastLook.TryGetValue(name, out var seen) && now - seen < 0.25) continue;
                // Stamped before the kinds are checked, so a colonist who wants nothing is not
                // looked at again for 0.25 game hours.
                _lastLook[name] = now;
                foreach (var kind in Kinds)
                {
                    if (!kind.Value.Unasked || !Wants(who, name, kind.Key, now)) continue;
                    string item = kind.Value.Item;
                    // The nearest spawned or stored stack of the kind that nobody else has
                    // reserved and the colonist can path beside.
                    var stack = EntitySelector.GetSpawnedOrStoredItems(i =>
                            i.Dec?.DecName == item && !ReservationManager.IsReservedBySomeoneElse(i, who)
                            && who.PathFinder.IsPathReachable(i.PositionWorld, Pathfinder.PathEndBehavior.NavToNeighbour))
                        .OrderBy(i => i.PositionWorld.DistanceSquaredTo(who.PositionWorld)).FirstOrDefault();
                    // Skips a stack already claimed by as many uses as it has items. With a stack
                    // of 2 and one use on it, 2 <= 1 is false, so a second colonist may take it;
                    // with two uses it is skipped.
                    if (stack != null && !_uses.Exists(u =>
                            u.Stack == stack && u.Stack.StackCount <= _uses.Count(x => x.Stack == stack)))
                    {
                        // Queued like an order, but Asked ends up false, so drafting cancels it.
                        Start(who, stack, order: true, asked: false);
                        break;                       // one thing at a time
                    }
                }
                }
                catch (Exception e)
                {
                    Once("chem-unasked", "chemicals: nobody helps themselves this session: " + e.Message);
                    // An error ends the whole pass; colonists not yet reached wait for the next
                    // one.
                    return;                          // stop for this pass
                }
            }
        }

        /// <summary>
        /// A dose within RestHours rules the kind out. For spirit (10 h) last taken at 100, at 108
        /// it is still refused. A craving then wins outright. Otherwise the kind's mood must not
        /// already be running and mood must be under 0.36. A colonist with no mood reads as 1 and
        /// never wants.
        /// </summary>
        private static bool Wants(Human who, string name, string kind, double now)
        {
            var last = LastDose(name, kind);
            if (!double.IsNaN(last) && now - last < Kinds[kind].RestHours) return false;
            if (Craving(who, kind)) return true;
            float mood = who.Mood?.CurrentMood ?? 1f;
            if (Dec.Database<MoodEffectDec>.Get(Kinds[kind].Mood) is { } held
                && who.Mood != null && who.Mood.TimedEffects.ContainsKey(held)) return false;
            return mood < LowMood;
        }

        /// <summary>
        /// Asks a shared dependence surface, version 1, for a Craves function. A missing surface,
        /// missing function or any error counts as no craving.
        /// </summary>
        private static bool Craving(Human who, string kind)
        {
            try
            {
                if (!Shared.TryRead<Dictionary<string, object>>("renrimex.mind", "dependence", 1, out var mind) || mind == null)
                    return false;
                return mind.TryGetValue("Craves", out var f) && f is Func<object, string, bool> craves && craves(who, kind);
            }
            catch { return false; }
        }

        /// <summary>
        /// The latest hour this colonist took the kind, or NaN when they never did or have no
        /// record.
        /// </summary>
        private static double LastDose(string name, string kind)
        {
            if (!_doses.TryGetValue(name, out var list)) return double.NaN;
            double last = double.NaN;
            foreach (var d in list)
                if (d.Kind == kind && (double.IsNaN(last) || d.At > last))
                    last = d.At;
            return last;
        }

        internal const string SaveKey = "chemicals";
        internal const int SaveVersion = 1;
        internal const string DosesOwner = "renrimex.farming";
        internal const string DosesName = "doses";
        internal const int DosesVersion = 1;
        internal const string DrunkMood = "AshFarm_Drunk";
        internal const string HungoverMood = "AshFarm_Hungover";
        /// <summary>
        /// A second spirit within 6 h makes the colonist drunk for 4 h, then hungover for 8.
        /// Drinking at 98 and again at 100 gives drunk until 104 and hungover until 112.
        /// </summary>
        private const double DrunkWindowHours = 6.0, DrunkHours = 4.0, HangoverHours = 8.0;
        /// <summary>
        /// Mood below this starts an unasked dose of a kind the colonist is not craving.
        /// </summary>
        private const float LowMood = 0.36f;
        /// <summary>
        /// Sleep need taken per game hour of the rootfire crash.
        /// </summary>
        private const double SleepPerHour = 0.0625;

        /// <summary>
        /// Each 10 s of private clock in a smoke, the puff emits from 4.4 s to 6.0 s. A 30 s smoke
        /// therefore shows three breaths.
        /// </summary>
        private const double PuffSeconds = 10.0, BreathFrom = 4.4, BreathTo = 6.0;
        private const double SwaySeconds = 5.0;

        /// <summary>
        /// Private clock in seconds: real frame time times the game's time scale. Uses, clip times
        /// and puffs run on it, so they slow, speed up or stop with the game speed.
        /// </summary>
        private static double _own;
        private static double _lastWall;
        /// <summary>
        /// Guards Arm against hooking Tick twice.
        /// </summary>
        private static bool _ticking;

        /// <summary>
        /// Frame counter for the every-120-frames work.
        /// </summary>
        private static int _slow;

        internal const string HighMood = "AshFarm_RootfireHigh";
        internal const string CrashMood = "AshFarm_RootfireCrash";
        /// <summary>
        /// A high lasts 8 h, then a 12 h crash. Injecting while a previous burn is still high or
        /// crashing gives an 18 h crash. Fresh at 50: high until 58, crash until 70. Again at 60:
        /// high until 68, crash until 86, Stacked 1.
        /// </summary>
        private const double HighHours = 8.0, CrashHours = 12.0, StackedCrashHours = 18.0;
        /// <summary>
        /// Dose records older than 9 days (216 h) are pruned when a new dose is added, and left out
        /// when saving.
        /// </summary>
        private const double KeepDays = 9.0;

        /// <summary>
        /// When set, the camera jumps to a colonist as their use begins.
        /// </summary>
        internal static bool DevFilm;
        /// <summary>
        /// DevWalk's colonist. Tick logs their speed once they are 7.5 m from _walkFrom, then
        /// clears this.
        /// </summary>
        private static Human _walkWho;
        private static Godot.Vector3 _walkFrom;
        private static double _walkBegan;

        /// <summary>
        /// Logs a line the first time its key is seen. _said is never cleared, so later calls with
        /// that key are silent for as long as the process runs.
        /// </summary>
        private static void Once(string key, string line)
        {
            if (_said.Add(key)) FarmingMod.Log(line);
        }
        private static readonly HashSet<string> _said = new HashSet<string>();

        /// <summary>
        /// The kind whose Item matches the stack's dec name, or null for any other item or a null
        /// item.
        /// </summary>
        internal static string KindOf(Item item)
        {
            string dec = item?.Dec?.DecName;
            if (dec == null) return null;
            foreach (var k in Kinds)
                if (k.Value.Item == dec) return k.Key;
            return null;
        }

        /// <summary>
        /// Game time in hours, or NaN with no world or clock. Every caller that records or compares
        /// time checks for NaN first.
        /// </summary>
        internal static double Now()
        {
            return World.Active?.Time?.CurrentTime.TotalHours ?? double.NaN;
        }

        /// <summary>
        /// True while the colonist has a use pending, walking or using; Unasked_Tick skips them.
        /// </summary>
        internal static bool Busy(Agent a)
        {
            return _uses.Exists(u => u.Who == a);
        }

        /// <summary>
        /// With order false, the move is only returned for the caller to queue. Until it becomes
        /// the active task, Step counts each frame as a reissue and queues a fresh move of its own.
        /// Returns null for a null colonist, an item of no kind or a destroyed stack.
        /// </summary>
        internal static Task Start(Human who, Item stack, bool order, bool asked = true)
        {
            string kind = KindOf(stack);
            if (who == null || kind == null || stack.IsDestroyed) return null;
            // Starting a use replaces any use this colonist already had, with no dose and no item
            // spent; its smoke effects are freed with it.
            _uses.FindAll(u => u.Who == who).ForEach(SmokeOff);
            _uses.RemoveAll(u => u.Who == who);          // one use at a time, the newest order wins
            var use = new Use { Who = who, Stack = stack, Kind = kind, Asked = order && asked };
            use.Move = new TaskMove(who, stack.PositionWorld);
            if (order) who.Tasks.Enqueue(use.Move, true);
            _uses.Add(use);
            // Records whether the use was ordered or the colonist's own idea.
            FarmingMod.Log($"chemicals: {who.ShortNameOrLabel} goes to take {stack.ShortNameOrLabel} ({(use.Asked ? "ordered" : "their own idea")})");
            return use.Move;
        }

        /// <summary>
        /// Subscribes Tick to the scene tree's per-frame signal. Without a SceneTree nothing
        /// happens, and a later call can try again.
        /// </summary>
        internal static void Arm()
        {
            if (_ticking) return;
            if (Godot.Engine.GetMainLoop() is SceneTree loop)
            {
                loop.ProcessFrame += Tick;
                _ticking = true;
            }
        }

        /// <summary>
        /// Per frame: advance the private clock, step the uses, rebuild the tree map for
        /// Patch_Motion, and every 120 frames run the slower phase and unasked checks.
        /// </summary>
        internal static void Tick()
        {
            // Without a map nothing advances, and _lastWall is not updated either; the 0.25 s cap
            // below keeps the gap from landing in the clock.
            if (World.Active?.ActiveMap == null) { return; }
            double wall = _wall.Elapsed.TotalSeconds;
            // A frame hitch adds at most 0.25 s. A 0.016 s frame at time scale 3 adds 0.048 s to
            // _own.
            double dt = Math.Max(0, Math.Min(0.25, wall - _lastWall));
            _lastWall = wall;
            try { _own += dt * (World.Active?.Time?.TimeScale ?? 0f); } catch { }
            if (_walkWho != null)
            {
                try
                {
                    float d = (_walkWho.PositionWorld - _walkFrom).Length();
                    if (d >= 7.5f)
                    {
                        FarmingMod.Log($"chemicals: {_walkWho.ShortNameOrLabel} walked {d:0.0} m in {_own - _walkBegan:0.0} s ({d / (_own - _walkBegan):0.00} m/s)");
                        _walkWho = null;
                    }
                }
                catch { _walkWho = null; }
            }

            // Walks backwards so RemoveAt does not skip the next use. A use that fails or throws
            // loses its smoke effects and is dropped.
            for (int i = _uses.Count - 1; i >= 0; i--)
            {
                var u = _uses[i];
                try
                {
                    if (!Step(u)) { SmokeOff(u); _uses.RemoveAt(i); }
                }
                catch (Exception e)
                {
                    FarmingMod.Log("chemicals: a use ended on an error: " + e.Message);
                    SmokeOff(u);
                    _uses.RemoveAt(i);
                }
            }
            // Rebuilt each frame from the uses that survived stepping, so Patch_Motion only ever
            // sees live uses that have begun.
            _trees.Clear();
            foreach (var u in _uses)
            {
                if (u.Began < 0) continue;                     // still walking the stack over, still plain
                if (u.Who.Renderer is RigRenderer rr
                    && RenderNodeF?.GetValue(rr) is RigNode node && node.AnimTree != null)
                    _trees[node.AnimTree.GetInstanceId()] = u;
            }

            // Rootfire_Tick runs before Unasked_Tick, and its errors are caught separately, so a
            // failure there still lets colonists help themselves.
            if ((_slow = _slow + 1) >= 120)
            {
                _slow = 0;
                try { Rootfire_Tick(); }
                catch (Exception e) { Once("rootfire-tick", "chemicals: rootfire tick: " + e.Message); }
                Unasked_Tick();
            }
        }

        /// <summary>
        /// Returns false to drop the use. The checks run in order: a gone, destroyed, unmapped or
        /// downed colonist (or one with no health) ends it silently; a gone stack or drafting of an
        /// unasked use releases the colonist.
        /// </summary>
        private static bool Step(Use u)
        {
            Human who = u.Who;
            if (who == null || who.IsDestroyed || who.Map == null || (who.Health?.IsDowned ?? true)) return false;
            if (u.Stack == null || u.Stack.IsDestroyed || u.Stack.StackCount <= 0) return Release(u, "the stack is gone");
            if ((who.Combat?.IsDrafted ?? false) && !u.Asked) return Release(u, "drafted");
            if (u.Began < 0)
            {
                // Within 1.6 m on the ground plane the use begins. A 600 s idle keeps the colonist
                // standing, and the use ends well before that runs out.
                if (Flat(who.PositionWorld, u.Stack.PositionWorld) <= 1.6f)
                {
                    u.Began = _own;
                    if (DevFilm) DevCamera(who);
                    u.Move = new TaskIdle(who, who.PositionWorld.ToMapSpace()) { WaitTime = new FloatRange(600, 600) };
                    who.Tasks.Enqueue(u.Move, true);
                    return true;
                }
                // The colonist is doing something other than this walk. Up to four times a new
                // walk is queued; the fifth interruption, or being drafted, ends the use.
                if (who.ActiveTask != u.Move)
                {
                    if ((who.Combat?.IsDrafted ?? false) || ++u.Reissues > 4) return false;
                    u.Move = new TaskMove(who, u.Stack.PositionWorld);
                    who.Tasks.Enqueue(u.Move, true);
                }
                return true;
            }
            // Once using, any other active task ends the use with no dose and no item spent.
            if (who.ActiveTask != u.Move) return false;
            try
            {
                string tool = Kinds[u.Kind].Tool;
                if (tool != null && CurrentToilF?.GetValue(u.Move) is Toil toil)
                {
                    // Rootfire hides its injector at 3.38 s: at 3.0 s it shows, at 3.5 s it is
                    // gone. A ToolUntil of 0 keeps the tool shown throughout.
                    bool show = Kinds[u.Kind].ToolUntil <= 0 || _own - u.Began < Kinds[u.Kind].ToolUntil;
                    if (show && toil.HeldTool == null) toil.HeldTool = Dec.Database<DisplayToolDec>.Get(tool);
                    else if (!show && toil.HeldTool != null) toil.HeldTool = null;
                }
            }
            catch (Exception e) { FarmingMod.Log("chemicals: held tool: " + e.Message); }
            if (u.Kind == Smoke) SmokeFx(u);
            if (!u.Sounded)
            {
                u.Sounded = true;
                StationSounds.Chemical(who.PositionWorld, u.Kind);
            }
            // The item is spent only after the full Seconds have passed on the private clock.
            if (_own - u.Began < Kinds[u.Kind].Seconds) return true;
            u.Stack.StackCount--;
            // The last item's stack is destroyed deferred, so uses still pointing at it end on the
            // next step.
            if (u.Stack.StackCount <= 0) EntitySpawner.DestroyDeferred(u.Stack);
            Dose(who, u.Kind);
            return Release(u, null);
        }

        /// <summary>
        /// On the first call, adds the wisp and exhale scenes under the colonist's rig and finds
        /// the hand and head bones, logging once per use if any is missing. Every call then places
        /// each effect at its bone and turns the puff on only inside the breath window.
        /// </summary>
        private static void SmokeFx(Use u)
        {
            try
            {
                if (!(u.Who.Renderer is RigRenderer rr) || !(RenderNodeF?.GetValue(rr) is RigNode node)
                    || node.Skeleton == null) return;
                if (!u.FxTried)
                {
                    u.FxTried = true;
                    u.Wisp = Effect(node, "renrimex.farming/Items/CigaretteWisp.tscn");
                    u.Exhale = Effect(node, "renrimex.farming/Items/CigaretteExhale.tscn");
                    u.HandBone = node.Skeleton.FindBone("HandAttachment.R");
                    u.HeadBone = node.Skeleton.FindBone("DEF-Head");
                    if (u.Wisp == null || u.Exhale == null || u.HandBone < 0 || u.HeadBone < 0)
                        FarmingMod.Log($"chemicals: smoke effects: wisp {u.Wisp != null}, breath {u.Exhale != null}, bones {u.HandBone}/{u.HeadBone}");
                }
                Transform3D skeleton = node.Skeleton.GlobalTransform;
                if (u.Wisp != null && GodotObject.IsInstanceValid(u.Wisp) && u.HandBone >= 0)
                    u.Wisp.GlobalTransform = skeleton * node.Skeleton.GetBoneGlobalPose(u.HandBone) * new Transform3D(Basis.Identity, EmberAt);
                if (u.Exhale != null && GodotObject.IsInstanceValid(u.Exhale) && u.HeadBone >= 0)
                {
                    u.Exhale.GlobalTransform = skeleton * node.Skeleton.GetBoneGlobalPose(u.HeadBone) * new Transform3D(Basis.Identity, MouthAt);
                    // Time within the current 10 s puff cycle. At 13 s in, t is 3 and the puff is
                    // off; at 15 s, t is 5 and it is on.
                    double t = (_own - u.Began) % PuffSeconds;
                    bool breathing = t >= BreathFrom && t < BreathTo;
                    if (u.Exhale.FindChild("Puff", true, false) is GpuParticles3D puff && puff.Emitting != breathing)
                        puff.Emitting = breathing;
                }
            }
            catch (Exception e)
            {
                Once("smoke-fx", "chemicals: smoke effects: " + e.Message);
            }
        }

        /// <summary>
        /// Returns null if the scene is absent or its root is not a Node3D. The loaded scene is
        /// shared through the cache, and each instance lives under the rig node.
        /// </summary>
        private static Godot.Node3D Effect(RigNode node, string path)
        {
            if (!ResourceLoader.Exists(path)) return null;
            var fx = ResourceLoader.Load<PackedScene>(path, null, ResourceLoader.CacheMode.Reuse)?.Instantiate() as Godot.Node3D;
            if (fx == null) return null;
            node.AddChild(fx);
            return fx;
        }

        /// <summary>
        /// Frees both effects and clears the references. A use that never made effects passes
        /// through untouched.
        /// </summary>
        private static void SmokeOff(Use u)
        {
            foreach (var fx in new[] { u.Wisp, u.Exhale })
            {
                try
                {
                    if (fx != null && GodotObject.IsInstanceValid(fx)) fx.QueueFree();
                }
                catch { }
            }
            u.Wisp = u.Exhale = null;
        }

        /// <summary>
        /// If the colonist is still on this use's task, a move to where they stand replaces it,
        /// ending the idle or walk. Always returns false so Step can return it directly. A null
        /// reason means a normal finish and is not logged.
        /// </summary>
        private static bool Release(Use u, string why)
        {
            try
            {
                if (u.Who?.ActiveTask == u.Move)
                    u.Who.Tasks.Enqueue(new TaskMove(u.Who, u.Who.PositionWorld), true);
            }
            catch { }
            if (why != null) FarmingMod.Log("chemicals: " + u.Who?.ShortNameOrLabel + " does not take it: " + why);
            return false;
        }

        /// <summary>
        /// Distance on the ground plane, ignoring height. From (0,0,0) to (1.2,3,1.6) it is 2.0.
        /// </summary>
        private static float Flat(Godot.Vector3 a, Godot.Vector3 b)
        {
            return new Godot.Vector2(a.X - b.X, a.Z - b.Z).Length();
        }

        /// <summary>
        /// Drunk and hangover end times by full name. Rootfire_Tick removes an entry once its
        /// hangover ends.
        /// </summary>
        private static Dictionary<string, Booze> _booze = new Dictionary<string, Booze>();

        /// <summary>
        /// Multipliers applied by the Stats patch while drunk. A MoveSpeed of 4.0 becomes 1.2.
        /// </summary>
        private static readonly Dictionary<string, double> DrunkStats = new Dictionary<string, double>
        {
            ["ShootingAccuracy"] = 0.8, ["MeleeHitChance"] = 0.85, ["MoveSpeed"] = 0.3,
            ["GlobalWorkSpeed"] = 0.85, ["PainSensitivity"] = 0.8
        };

        /// <summary>
        /// Milder multipliers for the hangover that follows.
        /// </summary>
        private static readonly Dictionary<string, double> HungoverStats = new Dictionary<string, double>
        {
            ["GlobalWorkSpeed"] = 0.9, ["MoveSpeed"] = 0.95
        };

        /// <summary>
        /// Rootfire phase state by full name, removed once the crash ends.
        /// </summary>
        private static Dictionary<string, Burn> _burns = new Dictionary<string, Burn>();

        /// <summary>
        /// Source of the berserk rolls.
        /// </summary>
        private static readonly Random _rng = new Random();

        /// <summary>
        /// Multipliers while high; an AimTime of 0.85 shortens aiming.
        /// </summary>
        private static readonly Dictionary<string, double> HighStats = new Dictionary<string, double>
        {
            ["ShootingAccuracy"] = 1.15, ["AimTime"] = 0.85, ["MeleeHitChance"] = 1.15,
            ["MeleeDamageBonus"] = 1.2, ["MoveSpeed"] = 1.2, ["PainSensitivity"] = 0.4
        };

        /// <summary>
        /// Multipliers during the crash.
        /// </summary>
        private static readonly Dictionary<string, double> CrashStats = new Dictionary<string, double>
        {
            ["ShootingAccuracy"] = 0.9, ["MoveSpeed"] = 0.85, ["GlobalWorkSpeed"] = 0.85
        };

        /// <summary>
        /// Applies the kind's mood, or the rootfire high through Inject. A second spirit inside the
        /// window makes the colonist drunk, then the dose is recorded and old records pruned, and a
        /// ChemicalTaken event is emitted. Without a name or a game time, moods still apply but
        /// nothing is recorded.
        /// </summary>
        internal static void Dose(Human who, string kind)
        {
            double now = Now();
            string name = who.Name?.FullName;
            var k = Kinds[kind];
            if (kind == Rootfire)
                Inject(who, name, now);
            else
            {
                var mood = Dec.Database<MoodEffectDec>.Get(k.Mood);
                if (mood != null) who.Mood?.AddTimedMoodEffect(mood, mood.DurationHours);
            }
            if (kind == Spirit && !string.IsNullOrEmpty(name) && !double.IsNaN(now))
            {
                // Counts this drink plus earlier spirit within 6 h, before this one is recorded.
                // Drinks at 100 and 104 give 2, so drunk until 108 and hungover until 112.
                int drinks = 1 + (_doses.TryGetValue(name, out var past)
                    ? past.Count(d => d.Kind == Spirit && now - d.At < DrunkWindowHours) : 0);
                if (drinks >= 2)
                {
                    _booze[name] = new Booze { DrunkUntil = now + DrunkHours, HangoverUntil = now + DrunkHours + HangoverHours };
                    // Old drunk and hangover moods are removed first, so a fresh drunk mood
                    // replaces them instead of stacking.
                    RemoveMood(who, HungoverMood);
                    RemoveMood(who, DrunkMood);
                    var drunk = Dec.Database<MoodEffectDec>.Get(DrunkMood);
                    if (drunk != null) who.Mood?.AddTimedMoodEffect(drunk, (float)DrunkHours);
                    Recalculate(who);
                    FarmingMod.Log($"chemicals: {who.ShortNameOrLabel} is drunk ({drinks} drinks in {DrunkWindowHours:0} h)");
                }
            }
            if (!string.IsNullOrEmpty(name) && !double.IsNaN(now))
            {
                if (!_doses.TryGetValue(name, out var list))
                    _doses[name] = list = new List<(string Kind, double At)>();
                list.Add((kind, now));
                // Pruned relative to this dose's hour, so records older than 216 h go only when
                // the colonist takes something again.
                list.RemoveAll(d => now - d.At > KeepDays * 24);
            }
            FarmingMod.Log($"chemicals: {who.ShortNameOrLabel} {k.Doing} ({kind})");
            try
            {
                // Emit errors are swallowed; the dose has already been applied and recorded.
                FarmingMod.Host?.Emit("ChemicalTaken", new Dictionary<string, object> { ["Pawn"] = who, ["Kind"] = kind, ["Hour"] = now });
            }
            catch { }
        }

        /// <summary>
        /// Drunk until DrunkUntil. A NaN time fails every comparison, so it reads as sober.
        /// </summary>
        internal static bool Drunk(string name, double now)
        {
            return name != null && _booze.TryGetValue(name, out var b) && now < b.DrunkUntil;
        }

        /// <summary>
        /// Hungover from DrunkUntil up to HangoverUntil.
        /// </summary>
        internal static bool Hungover(string name, double now)
        {
            return name != null && _booze.TryGetValue(name, out var b) && now >= b.DrunkUntil && now < b.HangoverUntil;
        }

        /// <summary>
        /// Restarts the high mood for 8 h. Timed state is kept only with a name and a game time. A
        /// dose during a previous high or crash counts as stacking: Stacked grows, the crash
        /// lengthens to 18 h and the old crash mood is dropped. Every new burn may berserk again
        /// and will show its crash anew.
        /// </summary>
        private static void Inject(Human who, string name, double now)
        {
            var high = Dec.Database<MoodEffectDec>.Get(HighMood);
            RemoveMood(who, HighMood);
            if (high != null) who.Mood?.AddTimedMoodEffect(high, (float)HighHours);
            if (string.IsNullOrEmpty(name) || double.IsNaN(now)) return;
            _burns.TryGetValue(name, out var old);
            bool stacking = old != null && now < old.CrashUntil;
            var burn = new Burn { Stacked = stacking ? old.Stacked + 1 : 0, HighUntil = now + HighHours, LastRoll = now };
            burn.CrashUntil = burn.HighUntil + (stacking ? StackedCrashHours : CrashHours);
            _burns[name] = burn;
            if (stacking) RemoveMood(who, CrashMood);
            Recalculate(who);
        }

        /// <summary>
        /// Removes one timed mood and resets current mood only if the mood was actually present.
        /// Errors are ignored.
        /// </summary>
        private static void RemoveMood(Human who, string decName)
        {
            try
            {
                var mood = Dec.Database<MoodEffectDec>.Get(decName);
                if (mood != null && who.Mood != null && who.Mood.TimedEffects.Remove(mood))
                    who.Mood.ResetCurrentMood();
            }
            catch { }
        }

        /// <summary>
        /// Recalculating runs the Stats patch, which is how a phase change reaches the multipliers.
        /// </summary>
        private static void Recalculate(Human who)
        {
            try { who.Stats.Recalculate(); }
            catch (Exception e) { Once("chem-stats", "chemicals: stats not recalculated: " + e.Message); }
        }

        /// <summary>
        /// High until HighUntil, then Crashing until CrashUntil.
        /// </summary>
        internal static bool High(string name, double now)
        {
            return name != null && _burns.TryGetValue(name, out var b) && now < b.HighUntil;
        }

        internal static bool Crashing(string name, double now)
        {
            return name != null && _burns.TryGetValue(name, out var b) && now >= b.HighUntil && now < b.CrashUntil;
        }

        /// <summary>
        /// Every 120 frames, for every named spawned human: ends finished hangovers and crashes,
        /// swaps drunk for hungover and high for crash once, drains sleep during a crash, and rolls
        /// berserk at most once per game hour while high and fighting. It also refills _stateTrees
        /// with each colonist's standing pose.
        /// </summary>
        private static void Rootfire_Tick()
        {
            // Cleared before the early return, so poses vanish once nobody is drunk, hungover or
            // crashing.
            _stateTrees.Clear();
            if (_burns.Count == 0 && _booze.Count == 0) return;
            double now = Now();
            if (double.IsNaN(now)) return;
            Map map = World.Active?.ActiveMap;
            if (map == null) return;
            foreach (var who in map.GetSpawnedEntities<Human>())
            {
                string name = who?.Name?.FullName;
                if (name == null) continue;
                if (_booze.TryGetValue(name, out var booze))
                {
                    if (now >= booze.HangoverUntil)
                    {
                        _booze.Remove(name);
                        Recalculate(who);
                    }
                    else if (now >= booze.DrunkUntil && !booze.HangShown)
                    {
                        booze.HangShown = true;
                        RemoveMood(who, DrunkMood);
                        var hung = Dec.Database<MoodEffectDec>.Get(HungoverMood);
                        if (hung != null && who.Mood != null && !who.Mood.TimedEffects.ContainsKey(hung))
                            who.Mood.AddTimedMoodEffect(hung, (float)(booze.HangoverUntil - now));
                        Recalculate(who);
                        FarmingMod.Log($"chemicals: {who.ShortNameOrLabel} is hungover, {booze.HangoverUntil - now:0.#} h");
                    }
                }
                // Drunk takes the sway; hungover and crashing share the heavy stand.
                string pose = Drunk(name, now) ? "AshFarm_Drunk_Sway"
                    : Hungover(name, now) || Crashing(name, now) ? "AshFarm_Hungover_Stand" : null;
                if (pose != null && who.Renderer is RigRenderer rr
                    && RenderNodeF?.GetValue(rr) is RigNode node && node.AnimTree != null)
                    _stateTrees[node.AnimTree.GetInstanceId()] = pose;
                if (!_burns.TryGetValue(name, out var burn)) continue;
                // Recalculating after removal lets the Stats patch stop multiplying.
                if (now >= burn.CrashUntil)
                {
                    _burns.Remove(name);
                    Recalculate(who);
                }
                else if (now >= burn.HighUntil)
                {
                    // CrashShown keeps the mood swap to a one-time event, and the crash mood lasts
                    // only for the crash hours left.
                    if (!burn.CrashShown)
                    {
                        burn.CrashShown = true;
                        RemoveMood(who, HighMood);
                        var crash = Dec.Database<MoodEffectDec>.Get(CrashMood);
                        if (crash != null && who.Mood != null && !who.Mood.TimedEffects.ContainsKey(crash))
                            who.Mood.AddTimedMoodEffect(crash, (float)(burn.CrashUntil - now));
                        Recalculate(who);
                        FarmingMod.Log($"chemicals: {who.ShortNameOrLabel}'s rootfire burns out: the crash, {burn.CrashUntil - now:0.#} h");
                    }
                    try
                    {
                        // Drains sleep at SleepPerHour per game hour since the later of the last roll
                        // and the end of the high. From 110 to 111 with the high ending at 108,
                        // that is −0.0625.
                        who.Needs.AddValue(NeedDecOf.Sleep, -(float)(SleepPerHour * (now - Math.Max(burn.LastRoll, burn.HighUntil))));
                    }
                    catch { }
                    // The next drain counts from here, so each pass takes only the hours since the
                    // last.
                    burn.LastRoll = now;
                }
                else if (!burn.Berserked && !(now - burn.LastRoll < 1.0))
                {
                    // Stamped even when not fighting, so a colonist is rolled for at most once per
                    // game hour.
                    burn.LastRoll = now;
                    bool fighting = (who.Combat?.IsDrafted ?? false)
                        && ((who.Attack?.IsAttacking ?? false) || (who.Posture?.IsAiming ?? false));
                    if (!fighting) continue;
                    // 5% base, plus 5% per stacked dose, 5% for pain over 0.5, and 5% per
                    // dependence step. With Stacked 1, pain 0.6 and two steps that is 25%.
                    double chance = 0.05 + 0.05 * burn.Stacked
                        + (((who.Health as ComplexHealthTracker)?.Pain ?? 0f) > 0.5 ? 0.05 : 0.0)
                        + 0.05 * DependenceSteps(who);
                    if (_rng.NextDouble() < chance)
                    {
                        // A berserk taken stays recorded for the rest of this burn; only a new
                        // injection clears it.
                        burn.Berserked = TryBerserk(who);
                        FarmingMod.Log($"chemicals: {who.ShortNameOrLabel}'s rootfire burns too hot ({chance:P0}): berserk {(burn.Berserked ? "taken" : "not taken (no Mental States, or it refused)")}");
                    }
                }
            }
        }

        /// <summary>
        /// Dependence steps for rootfire from the shared dependence surface, or 0 when the surface
        /// or function is missing or throws.
        /// </summary>
        private static int DependenceSteps(Human who)
        {
            try
            {
                if (Shared.TryRead<Dictionary<string, object>>("renrimex.mind", "dependence", 1, out var mind) && mind != null
                    && mind.TryGetValue("StepsOf", out var f) && f is Func<object, string, int> steps)
                    return steps(who, Rootfire);
            }
            catch { }
            return 0;
        }

        /// <summary>
        /// Asks a shared mental-state surface to enter Berserk with a reason. False when it is
        /// missing, refuses or throws.
        /// </summary>
        private static bool TryBerserk(Human who)
        {
            try
            {
                if (Shared.TryRead<Dictionary<string, object>>("renrimex.mind", "mental-state", 1, out var mind) && mind != null
                    && mind.TryGetValue("TryEnter", out var f) && f is Func<object, string, string, object, bool> enter)
                    return enter(who, "Berserk", "rootfire burned too hot", null);
            }
            catch (Exception e)
            {
                Once("chem-berserk", "chemicals: berserk not asked: " + e.Message);
            }
            return false;
        }

        /// <summary>
        /// Writes doses within the keep window, or all of them without a game time. Booze is
        /// written as [DrunkUntil, HangoverUntil, HangShown] and burns as [HighUntil, CrashUntil,
        /// Stacked, Berserked, CrashShown], with flags as 1 or 0. Load reads these positions. After
        /// an error, what was gathered is still written.
        /// </summary>
        internal static string Save()
        {
            var blob = new Blob { Doses = new Dictionary<string, List<object[]>>(), Burns = new Dictionary<string, double[]>(), Booze = new Dictionary<string, double[]>() };
            try
            {
                double now = Now();
                foreach (var kv in _doses)
                {
                    // Each dose becomes a two-element array of kind then hour, which Load reads
                    // back by index.
                    var kept = kv.Value.Where(d => double.IsNaN(now) || now - d.At <= KeepDays * 24).Select(d => new object[] { d.Kind, d.At }).ToList();
                    if (kept.Count > 0) blob.Doses[kv.Key] = kept;
                }
                foreach (var kv in _booze)
                    blob.Booze[kv.Key] = new[] { kv.Value.DrunkUntil, kv.Value.HangoverUntil, kv.Value.HangShown ? 1.0 : 0 };
                foreach (var kv in _burns)
                    blob.Burns[kv.Key] = new[] { kv.Value.HighUntil, kv.Value.CrashUntil, kv.Value.Stacked, kv.Value.Berserked ? 1.0 : 0, kv.Value.CrashShown ? 1.0 : 0 };
            }
            catch (Exception e) { FarmingMod.Log("chemicals: save failed: " + e.Message); }
            return JsonSerializer.Serialize(blob);
        }

        /// <summary>
        /// Empties every record and pending use first, so a missing or unreadable save leaves
        /// everyone with no doses. The private clock and the once-only log keys are kept.
        /// </summary>
        internal static void Load(SaveLoad info)
        {
            _doses = new Dictionary<string, List<(string, double)>>();
            _burns = new Dictionary<string, Burn>();
            _booze = new Dictionary<string, Booze>();
            _uses.Clear(); _lastLook.Clear(); _stateTrees.Clear();
            if (info is not { Existed: true } || string.IsNullOrEmpty(info.Data)) return;
            try
            {
                using var doc = JsonDocument.Parse(info.Data);
                if (doc.RootElement.TryGetProperty("Doses", out var d))
                    foreach (var p in d.EnumerateObject())
                    {
                        var list = new List<(string, double)>();
                        foreach (var x in p.Value.EnumerateArray())
                            if (x.GetArrayLength() >= 2) list.Add((x[0].GetString(), x[1].GetDouble()));
                        if (list.Count > 0) _doses[p.Name] = list;
                    }
                if (doc.RootElement.TryGetProperty("Burns", out var b))
                    foreach (var p in b.EnumerateObject())
                    {
                        var a = p.Value.EnumerateArray().Select(x => x.GetDouble()).ToArray();
                        if (a.Length >= 5)
                            _burns[p.Name] = new Burn { HighUntil = a[0], CrashUntil = a[1], Stacked = (int)a[2], Berserked = a[3] != 0, CrashShown = a[4] != 0, LastRoll = Now() };
                    }
                if (doc.RootElement.TryGetProperty("Booze", out var z))
                    foreach (var p in z.EnumerateObject())
                    {
                        var a = p.Value.EnumerateArray().Select(x => x.GetDouble()).ToArray();
                        if (a.Length >= 3)
                            _booze[p.Name] = new Booze { DrunkUntil = a[0], HangoverUntil = a[1], HangShown = a[2] != 0 };
                    }
                FarmingMod.Log($"chemicals: loaded the doses of {_doses.Count} colonists, {_burns.Count} with rootfire in the blood");
            }
            catch (Exception e)
            {
                FarmingMod.Log("chemicals: the saved doses could not be read, everyone starts clean: " + e.Message);
            }
        }

        /// <summary>
        /// Drops what belongs to the map being left: pending uses, tree maps and look times. Doses
        /// and timed states stay.
        /// </summary>
        internal static void ReleaseWorld()
        {
            _uses.Clear();
            _trees.Clear();
            _lastLook.Clear();
            _stateTrees.Clear();
        }

        /// <summary>
        /// One line per colonist with dose records: each kind with its count and hours since the
        /// last, then any high, crash, drunk or hangover flag. The time is taken once, when
        /// enumeration starts.
        /// </summary>
        internal static IEnumerable<string> Describe()
        {
            double now = Now();
            if (_doses.Count == 0) yield return "no doses noted";
            foreach (var kv in _doses)
                yield return kv.Key + ": "
                    + string.Join(", ", kv.Value.GroupBy(d => d.Kind).Select(g => $"{g.Key} x{g.Count()} (last {now - g.Max(d => d.At):0.#} h ago)"))
                    + (High(kv.Key, now) ? "; HIGH" : Crashing(kv.Key, now) ? "; crashing" : "")
                    + (Drunk(kv.Key, now) ? "; DRUNK" : Hungover(kv.Key, now) ? "; hungover" : "");
        }

        /// <summary>
        /// Lays a stack of five of each kind beside the first player colonist, one cell further
        /// along X for each kind found.
        /// </summary>
        internal static void DevSpawn()
        {
            Map map = World.Active?.ActiveMap;
            Human me = map?.GetSpawnedEntities<Human>().FirstOrDefault(h => h.Faction == FactionDecOf.Player);
            if (me == null) { FarmingMod.Log("chemicals: no colonist"); return; }
            int n = 0;
            foreach (var k in Kinds.Values)
            {
                var dec = Database<ItemDec>.Get(k.Item);
                if (dec == null) { FarmingMod.Log("chemicals: no dec " + k.Item); continue; }
                var it = (Item)dec.MakeEntity();
                it.StackCount = 5;
                var spot = me.PositionWorld.ToMapSpace() + new Vector3I(2 + n++, 0, 1);
                it.Spawn(map, spot.ToWorldSpace());
            }
            FarmingMod.Log($"chemicals: five of each laid beside {me.ShortNameOrLabel}");
        }

        /// <summary>One pawn, one kind of dose, walked to the item.</summary>
        internal static void DevUse(string kind)
        {
            // The first player colonist and the nearest spawned stack of the kind; stored items
            // are not searched.
            Map map = World.Active?.ActiveMap;
            Human who = map?.GetSpawnedEntities<Human>().FirstOrDefault(h => h.Faction == FactionDecOf.Player);
            Item stack = who == null ? null : map.GetSpawnedEntities<Item>().Where(i => i.Dec?.DecName == Kinds[kind].Item)
                .OrderBy(i => i.PositionWorld.DistanceSquaredTo(who.PositionWorld)).FirstOrDefault();
            if (who == null || stack == null) { FarmingMod.Log($"chemicals: nobody, or no {kind} on the map"); return; }
            Start(who, stack, order: true);
        }

        /// <summary>
        /// Same as DevCamera with no colonist given, so the first colonist is used.
        /// </summary>
        internal static void DevCamera() => DevCamera(null);

        /// <summary>The camera on a colonist: the first colonist when none is given.</summary>
        internal static void DevCamera(Human me)
        {
            // The camera goes 1 m above the colonist, turned 25 degrees past their facing.
            me ??= World.Active?.ActiveMap?.GetSpawnedEntities<Human>().FirstOrDefault(h => h.Faction == FactionDecOf.Player);
            if (me == null) return;
            float face = Mathf.RadToDeg(me.Rotation.Y) + 25f;
            CameraManager.OverridePositionAndRotation(me.PositionWorld + new Vector3(0, 1.0f, 0), new Vector3(0, face, 0), 0.1f, true);
            FarmingMod.Log("chemicals: camera on " + me.ShortNameOrLabel);
        }

        /// <summary>
        /// Holds the first colonist still for 600 s so clips can be watched in place.
        /// </summary>
        internal static void DevStand()
        {
            Human me = World.Active?.ActiveMap?.GetSpawnedEntities<Human>().FirstOrDefault(h => h.Faction == FactionDecOf.Player);
            if (me == null) return;
            me.Tasks.Enqueue(new TaskIdle(me, me.PositionWorld.ToMapSpace()) { WaitTime = new FloatRange(600, 600) }, true);
            FarmingMod.Log("chemicals: " + me.ShortNameOrLabel + " stands still");
        }

        // The colonist there and back once, camera held.
        internal static void DevWalk()
        {
            // Walks 8 m along X and back. Tick logs the speed once 7.5 m is reached, timed on the
            // private clock, so the figure includes the game speed.
            Human me = World.Active?.ActiveMap?.GetSpawnedEntities<Human>().FirstOrDefault(h => h.Faction == FactionDecOf.Player);
            if (me == null) return;
            var start = me.PositionWorld;
            var far = start + new Vector3(8f, 0, 0);
            me.Tasks.Enqueue(new TaskMove(me, far), true);
            me.Tasks.Enqueue(new TaskMove(me, start), false);
            CameraManager.OverridePositionAndRotation((start + far) / 2 + new Vector3(0, 1.0f, 0), new Vector3(0, 0, 0), 0.105f, true);
            _walkWho = me; _walkFrom = start; _walkBegan = _own;
            // Stay -1 in the log if the MoveSpeed stat cannot be read.
            float speed = -1f, baseSpeed = -1f;
            try
            {
                var stat = Database<StatDec>.Get("MoveSpeed");
                speed = me.Stats.GetValue(stat);
                baseSpeed = stat.GetBaseValueFor(me);
            }
            catch { }
            FarmingMod.Log($"chemicals: {me.ShortNameOrLabel} walks there and back (move speed {speed:0.00} of {baseSpeed:0.00}; drunk {Drunk(me.Name?.FullName, Now())})");
        }

        /// <summary>
        /// Logs Describe, then the first colonist's mood, timed moods and the stats the tables
        /// change.
        /// </summary>
        internal static void DevReport()
        {
            foreach (var line in Describe())
                FarmingMod.Log("  chemicals  " + line);
            Human who = World.Active?.ActiveMap?.GetSpawnedEntities<Human>().FirstOrDefault(h => h.Faction == FactionDecOf.Player);
            if (who == null) return;
            IEnumerable<string> moods = who.Mood?.TimedEffects.Keys.Select(k => k.DecName) ?? new string[0];
            string stats = string.Join(", ", new[] { "ShootingAccuracy", "AimTime", "MeleeHitChance", "MeleeDamageBonus", "MoveSpeed", "PainSensitivity", "GlobalWorkSpeed" }
                .Select(s =>
                {
                    var stat = Dec.Database<StatDec>.Get(s);
                    return stat != null ? $"{s} {who.Stats.GetValue(stat):0.###}" : s + " ?";
                }));
            FarmingMod.Log($"  chemicals  {who.ShortNameOrLabel}: mood {who.Mood?.CurrentMood:0.00}, timed moods {string.Join(", ", moods)}; " + stats);
        }

        /// <summary>
        /// Moves every dose and every phase end 48 h earlier, as if two days had passed.
        /// </summary>
        internal static void DevAgeTwoDays()
        {
            foreach (var l in _doses.Values)
                for (int i = 0; i < l.Count; i++) l[i] = (l[i].Kind, l[i].At - 48);
            foreach (var b in _burns.Values) { b.HighUntil -= 48; b.CrashUntil -= 48; }
            foreach (var b in _booze.Values) { b.DrunkUntil -= 48; b.HangoverUntil -= 48; }
            FarmingMod.Log("chemicals: every dose is now two days older");
        }

        /// <summary>
        /// Adds back hours to every dose and phase end. A negative value ages them; a positive one
        /// moves them later.
        /// </summary>
        internal static void DevAge(double back)
        {
            foreach (var l in _doses.Values)
                for (int i = 0; i < l.Count; i++) l[i] = (l[i].Kind, l[i].At + back);
            foreach (var b in _burns.Values) { b.HighUntil += back; b.CrashUntil += back; }
            foreach (var b in _booze.Values) { b.DrunkUntil += back; b.HangoverUntil += back; }
        }

        /// <summary>
        /// Four 6 h crash moods on every colonist, then a mood reset, to push mood under the
        /// unasked threshold.
        /// </summary>
        internal static void DevLowMood()
        {
            var colonists = World.Active?.ActiveMap?.GetSpawnedEntities<Human>().Where(h => h.Faction == FactionDecOf.Player);
            foreach (var c in colonists ?? Enumerable.Empty<Human>())
            {
                var low = Dec.Database<MoodEffectDec>.Get(CrashMood);
                if (low != null) for (int i = 0; i < 4; i++) c.Mood.AddTimedMoodEffect(low, 6f);
                c.Mood.ResetCurrentMood();
            }
            FarmingMod.Log("chemicals: everyone's mood pushed low (four crash moods for 6 h)");
        }

        /// <summary>
        /// One row of Kinds; see the Kinds entries for what each field drives.
        /// </summary>
        internal sealed class Kind
        {
            public string Item;
            public string Mood;
            public string Verb;
            public string Doing;
            public string Clip;
            public string Tool;
            /// <summary>
            /// Seconds after the use begins that the tool stays shown. 0 or less means the whole
            /// use.
            /// </summary>
            public double ToolUntil;
            /// <summary>
            /// Length of the use in private-clock seconds.
            /// </summary>
            public double Seconds;
            public bool Unasked;
            /// <summary>
            /// Game hours an unasked dose of this kind must wait after the last one.
            /// </summary>
            public double RestHours;
        }

        /// <summary>
        /// Drunk and hangover end hours, in game hours. HangShown marks that the hungover mood has
        /// been put on.
        /// </summary>
        private sealed class Booze
        {
            public double DrunkUntil;
            public double HangoverUntil;
            public bool HangShown;
        }

        /// <summary>
        /// One rootfire burn, in game hours. Stacked counts injections made during a previous burn,
        /// and LastRoll is the hour of the last berserk roll or sleep drain.
        /// </summary>
        private sealed class Burn
        {
            public double HighUntil;
            public double CrashUntil;
            public int Stacked;
            public bool Berserked;
            public bool CrashShown;
            public double LastRoll;
        }

        /// <summary>
        /// After a stat record recalculates, multiplies its values by the tables for the owner's
        /// current phases. A colonist both high and drunk gets both, so a MoveSpeed of 1 becomes
        /// 1.2 × 0.3 = 0.36.
        /// </summary>
        [GamePatch(typeof(StatRecord), "Recalculate")]
        internal static class Stats
        {
            private static void Postfix(Dictionary<StatDec, float> ___values, Entity ___owner)
            {
                // The cheap exit when nobody has any timed state.
                if (_burns.Count == 0 && _booze.Count == 0) return;
                try
                {
                    if (!(___owner is Human who) || ___values == null) return;
                    string name = who.Name?.FullName;
                    if (name == null) return;
                    double now = Now();
                    if (double.IsNaN(now)) return;
                    // Chooses the table by the hour at recalculation. Phase changes take effect
                    // when Rootfire_Tick or Dose calls Recalculate.
                    if (_burns.TryGetValue(name, out var burn) && now < burn.CrashUntil)
                        Apply(___values, now < burn.HighUntil ? HighStats : CrashStats);
                    if (_booze.TryGetValue(name, out var booze) && now < booze.HangoverUntil)
                        Apply(___values, now < booze.DrunkUntil ? DrunkStats : HungoverStats);
                }
                catch { }
            }

            /// <summary>
            /// Only stats the record already holds are changed; names missing from the database are
            /// skipped.
            /// </summary>
            private static void Apply(Dictionary<StatDec, float> values, Dictionary<string, double> table)
            {
                foreach (var row in table)
                {
                    var stat = Dec.Database<StatDec>.Get(row.Key);
                    if (stat != null && values.TryGetValue(stat, out var value))
                        values[stat] = (float)(value * row.Value);
                }
            }
        }

        /// <summary>
        /// Shape of the save JSON; its property names are the keys Load looks up.
        /// </summary>
        private sealed class Blob
        {
            public Dictionary<string, List<object[]>> Doses { get; set; }
            public Dictionary<string, double[]> Burns { get; set; }
            public Dictionary<string, double[]> Booze { get; set; }
        }
    }
}
