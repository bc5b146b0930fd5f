/*
 * Turns a loader that hands over a plain dictionary into the IModHost2 the mod codes against. Each
 * interface member passes its arguments, in declared order, to Call. Call finds the delegate
 * stored under that member's name and invokes it dynamically, so the loader's delegate must take
 * those parameters in that order. Generic members are bridged by wrapping typed callbacks as
 * object-taking ones. When the result is missing or of the wrong type, the member falls back
 * locally.
 */
using System;
using System.Collections.Generic;

namespace RenriMex.NativeKit
{
    /// <summary>
    /// The host of a loader that hands itself over as a dictionary: one delegate per IModHost2
    /// member under the member's name (generic members take and give object), and ModId and Route
    /// as strings. A member whose delegate is missing is logged once and does nothing.
    /// </summary>
    internal sealed class DelegateHost : IModHost2
    {
        private readonly Dictionary<string, object> _spec;
        private readonly Action<string> _log;
        /// <summary>
        /// Names already reported as absent. HashSet.Add returns false for a repeat, so each name
        /// is logged only once.
        /// </summary>
        private readonly HashSet<string> _missing = new();

        public DelegateHost(Dictionary<string, object> spec, Action<string> log)
        {
            // A null spec acts as one where every member is missing: each call logs once and falls
            // back.
            _spec = spec ?? new Dictionary<string, object>();
            _log = log;
            // This sets a static, so building another host redirects GamePatches.Log to that
            // host's sink.
            GamePatches.Log = log;
        }

        /// <summary>
        /// A ModId value that is not a string reads as null, just like an absent key.
        /// </summary>
        public string ModId => _spec.TryGetValue("ModId", out var v) ? v as string : null;
        public string Route => _spec.TryGetValue("Route", out var v) ? v as string : null;

        private object Call(string member, params object[] args)
        {
            // An entry that is present but is not a Delegate counts as missing. DynamicInvoke
            // throws if the argument count or types don't fit. Exceptions from the loader's
            // delegate arrive wrapped in TargetInvocationException.
            if (_spec.TryGetValue(member, out var d) && d is Delegate del) return del.DynamicInvoke(args);
            if (_missing.Add(member)) _log?.Invoke($"the loader's host has no {member}; it does nothing");
            return null;
        }

        /// <summary>
        /// If there is no delegate, or it returns something other than an ISetting, a local Setting
        /// is used instead, holding 1 for a true default and 0 for false.
        /// </summary>
        public ISetting AddToggle(string key, string label, bool defaultValue, string tooltip = null, Action onChanged = null)
            => Call(nameof(AddToggle), key, label, defaultValue, tooltip, onChanged) as ISetting ?? new Setting(defaultValue ? 1 : 0);

        public ISetting AddSlider(string key, string label, double min, double max, double defaultValue,
            bool integral = false, string tooltip = null, Action onChanged = null)
            => Call(nameof(AddSlider), key, label, min, max, defaultValue, integral, tooltip, onChanged) as ISetting ?? new Setting(defaultValue);

        public ISetting AddChoice(string key, string label, string[] options, int defaultIndex, string tooltip = null, Action onChanged = null)
            => Call(nameof(AddChoice), key, label, options, defaultIndex, tooltip, onChanged) as ISetting ?? new Setting(defaultIndex);

        public void OnGameTick(Action handler) => Call(nameof(OnGameTick), handler);
        public void ScheduleEvery(int intervalTicks, Action work) => Call(nameof(ScheduleEvery), intervalTicks, work);
        public void AddDevCommand(string category, string label, Action action) => Call(nameof(AddDevCommand), category, label, action);
        public void AddPlayerCommand(string category, string label, Action action) => Call(nameof(AddPlayerCommand), category, label, action);

        /// <summary>
        /// Validate rejects any value that is not a T, and scalar maps such a value to NaN. So
        /// nothing the loader passes reaches the typed callbacks with the wrong type.
        /// </summary>
        public void PublishCapability<T>(string owner, string name, int version, Func<T> provide, T fallback,
            Func<T, bool> validate = null, string unit = null,
            Func<T, double> scalar = null, double scalarMin = double.NaN, double scalarMax = double.NaN,
            int refreshEveryTicks = 0)
            => Call(nameof(PublishCapability), owner, name, version, (Func<object>)(() => provide()), fallback,
                validate == null ? null : (Func<object, bool>)(v => v is T t && validate(t)), unit,
                scalar == null ? null : (Func<object, double>)(v => v is T t ? scalar(t) : double.NaN),
                scalarMin, scalarMax, refreshEveryTicks);

        public bool TryQuery<T>(string owner, string name, int version, out T value)
        {
            value = default;
            // A missing delegate (null) and a result of another type both give false, with value
            // left at default.
            if (Call(nameof(TryQuery), owner, name, version) is not T t) return false;
            value = t;
            return true;
        }

        public void RegisterSaveData(string key, int currentVersion, Func<string> save, Action<SaveLoad> load)
            => Call(nameof(RegisterSaveData), key, currentVersion, save, load);

        public void Subscribe(string eventName, Action<object> handler) => Call(nameof(Subscribe), eventName, handler);
        public void Emit(string eventName, object data = null) => Call(nameof(Emit), eventName, data);
    }
}
