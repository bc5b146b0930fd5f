/*
 * Connects a mod's handlers to the game. Handlers go onto the engine's process frames, the
 * developer and command menus, and the save manager's mod-data events, and each one runs through
 * Guard, so an exception is logged instead of escaping. The event bus and capability registry live
 * in AppDomain data through Shared, so every copy of the kit in the process shares them. Settings
 * only hold their defaults. Capability.Reader wraps a provider with frame-based caching and a
 * fallback.
 */
using System;
using System.Collections.Generic;
using Ascent.UI;
using Ascent.Worlds;
using Godot;

namespace RenriMex.NativeKit
{
    /// <summary>
    /// The host of a mod started by the game's own mod loading: ticks on the engine's frames,
    /// buttons on the game's menus, entries in the game's save, and the process-wide event bus
    /// and capabilities.
    /// </summary>
    internal sealed class NativeHost : IModHost2
    {
        private const string BusKey = "renrimex.nativekit.bus";
        /// <summary>
        /// Marks that some host has already relayed World.Closed, so each world close is emitted
        /// once rather than once per mod.
        /// </summary>
        private const string ClosedKey = "renrimex.nativekit.worldclosed";
        private static readonly object Gate = new();
        private readonly Action<string> _log;
        private readonly string _name;

        public string ModId { get; }
        public string Route { get; }

        public NativeHost(string modId, string route, Action<string> log, string name)
        {
            ModId = modId;
            Route = route;
            _log = log;
            _name = name;
            // GamePatches.Log is static, so patch failures go to the log of the most recently
            // constructed host.
            GamePatches.Log = log;
            // The first host in the process relays the game closing its world onto the bus.
            lock (Gate)
            {
                // Later hosts return here before subscribing. The single relay still reaches every
                // mod, because the bus is shared.
                if (AppDomain.CurrentDomain.GetData(ClosedKey) != null) return;
                AppDomain.CurrentDomain.SetData(ClosedKey, modId);
            }
            World.Closed += () => Emit("WorldClosed");
        }

        private static SceneTree Tree => Engine.GetMainLoop() as SceneTree;

        /// <summary>
        /// The toggle is stored as 1 or 0, which Setting.Bool reads back as true for any nonzero
        /// value.
        /// </summary>
        public ISetting AddToggle(string key, string label, bool defaultValue, string tooltip = null, Action onChanged = null)
            => new Setting(defaultValue ? 1 : 0);

        public ISetting AddSlider(string key, string label, double min, double max, double defaultValue,
            bool integral = false, string tooltip = null, Action onChanged = null)
            => new Setting(defaultValue);

        public ISetting AddChoice(string key, string label, string[] options, int defaultIndex, string tooltip = null, Action onChanged = null)
            => new Setting(defaultIndex);

        public void OnGameTick(Action handler) => Tree.ProcessFrame += () => Guard("tick", handler);

        public void ScheduleEvery(int intervalTicks, Action work)
        {
            int frame = 0;
            // The frame counter is captured per call. With intervalTicks 3, work runs on the 3rd,
            // 6th, 9th… frame after subscribing. An interval of 0 or less is clamped to 1, so it
            // runs every frame.
            Tree.ProcessFrame += () => { if (++frame % Math.Max(1, intervalTicks) == 0) Guard("scheduled work", work); };
        }

        public void AddDevCommand(string category, string label, Action action) =>
            Menu.Developer.AddButton(category, label, () => Guard(label, action));

        public void AddPlayerCommand(string category, string label, Action action) =>
            Menu.Commands.AddButton(category, label, () => Guard(label, action));

        public void RegisterSaveData(string key, int currentVersion, Func<string> save, Action<SaveLoad> load)
        {
            // Writes by key, so a second registration under the same key overwrites the first
            // one's entry.
            SaveManager.WritingModData += entries =>
                Guard("save " + key, () => entries[key] = new SaveManager.ModEntry { Version = currentVersion, Data = save() });
            // The load callback runs on every read. A save without the key hands it
            // SaveLoad(false, null, 0).
            SaveManager.ReadModData += entries => Guard("load " + key, () =>
                load(entries.TryGetValue(key, out var e) ? new SaveLoad(true, e.Data, e.Version) : new SaveLoad(false, null, 0)));
        }

        public void Subscribe(string eventName, Action<object> handler)
        {
            var bus = Bus();
            lock (bus)
            {
                if (!bus.TryGetValue(eventName, out var list)) bus[eventName] = list = new List<Action<object>>();
                list.Add(handler);
            }
        }

        public void Emit(string eventName, object data = null)
        {
            Action<object>[] handlers;
            var bus = Bus();
            // Handlers are copied under the lock and called outside it. A handler can then
            // subscribe or emit without blocking on the bus or changing the list being walked.
            // Guard keeps one failing handler from stopping the rest.
            lock (bus) handlers = bus.TryGetValue(eventName, out var list) ? list.ToArray() : Array.Empty<Action<object>>();
            foreach (var h in handlers) Guard(eventName, () => h(data));
        }

        public void PublishCapability<T>(string owner, string name, int version, Func<T> provide, T fallback,
            Func<T, bool> validate = null, string unit = null,
            Func<T, double> scalar = null, double scalarMin = double.NaN, double scalarMax = double.NaN,
            int refreshEveryTicks = 0)
            => Shared.Publish(owner, name, version, Capability.Reader(provide, fallback, validate, refreshEveryTicks));

        public bool TryQuery<T>(string owner, string name, int version, out T value) => Shared.TryRead(owner, name, version, out value);

        /// <summary>The bus shared by every mod in the process, in AppDomain data.</summary>
        private static Dictionary<string, List<Action<object>>> Bus() => Shared.InDomain<Dictionary<string, List<Action<object>>>>(BusKey);

        private void Guard(string what, Action a)
        {
            // Catches everything a mod callback throws and logs it with the mod's name and the
            // action, so game events keep running.
            try { a(); }
            catch (Exception e) { _log?.Invoke($"{_name}: {what} failed: {e}"); }
        }
    }

    /// <summary>A setting that holds its default.</summary>
    internal sealed class Setting : ISetting
    {
        private readonly double _value;
        public Setting(double value) => _value = value;
        public bool Bool => _value != 0;
        public double Number => _value;
        /// <summary>
        /// Int rounds while Index truncates: 2.6 gives Int 3 and Index 2. Math.Round rounds halves
        /// to even, so 2.5 gives Int 2.
        /// </summary>
        public int Int => (int)Math.Round(_value);
        public int Index => (int)_value;
    }

    /// <summary>How a published capability is read.</summary>
    internal static class Capability
    {
        /// <summary>
        /// Calls provide, keeping its answer for refreshEveryTicks frames where that is above 0;
        /// the fallback stands where provide throws or validate refuses.
        /// </summary>
        internal static Func<object> Reader<T>(Func<T> provide, T fallback, Func<T, bool> validate, int refreshEveryTicks)
        {
            // These are captured per reader, so each published capability keeps its own cache.
            object kept = null;
            ulong at = 0;
            bool held = false;
            return () =>
            {
                ulong now = Engine.GetProcessFrames();
                // With refreshEveryTicks 10 and a read at frame 100, reads through frame 109
                // return the kept value, and frame 110 calls provide again. held forces the first
                // call regardless of frame.
                if (held && refreshEveryTicks > 0 && now - at < (ulong)refreshEveryTicks) return kept;
                T value;
                try
                {
                    value = provide();
                    // A refused value is replaced by the fallback, which is then cached like any
                    // other answer until the next refresh.
                    if (validate != null && !validate(value)) value = fallback;
                }
                catch { value = fallback; }
                kept = value;
                at = now;
                held = true;
                return value;
            };
        }
    }
}
