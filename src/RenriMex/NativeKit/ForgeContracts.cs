/*
 * Contracts between a native mod and its host. The host passes an IModHost2 to INativeMod.Start,
 * and through it the mod adds settings, hooks ticks and commands, publishes or queries typed
 * capabilities, registers save data and exchanges named events.
 */
using System;

namespace RenriMex.NativeKit
{
    public interface IModHost
    {
        /// <summary>The mod's owner ID.</summary>
        string ModId { get; }

        /// <summary>The route owned by this mod.</summary>
        string Route { get; }

        ISetting AddToggle(string key, string label, bool defaultValue,
            string tooltip = null, Action onChanged = null);

        ISetting AddSlider(string key, string label, double min, double max, double defaultValue,
            bool integral = false, string tooltip = null, Action onChanged = null);

        ISetting AddChoice(string key, string label, string[] options, int defaultIndex,
            string tooltip = null, Action onChanged = null);

        void OnGameTick(Action handler);
        void ScheduleEvery(int intervalTicks, Action work);
        void AddDevCommand(string category, string label, Action action);
        void AddPlayerCommand(string category, string label, Action action);

        /// <summary>Publish a typed capability under an owner.</summary>
        void PublishCapability<T>(string owner, string name, int version, Func<T> provide, T fallback,
            Func<T, bool> validate = null, string unit = null,
            Func<T, double> scalar = null, double scalarMin = double.NaN, double scalarMax = double.NaN,
            int refreshEveryTicks = 0);

        /// <summary>Query a typed capability published under an owner.</summary>
        bool TryQuery<T>(string owner, string name, int version, out T value);
    }

    /// <summary>
    /// Because IModHost2 extends IModHost, a mod started with it can use every IModHost member as
    /// well as save data and events.
    /// </summary>
    public interface IModHost2 : IModHost
    {
        void RegisterSaveData(string key, int currentVersion, Func<string> save, Action<SaveLoad> load);
        void Subscribe(string eventName, Action<object> handler);
        void Emit(string eventName, object data = null);
    }

    /// <summary>
    /// One setting seen through four typed getters; the one to read matches the Add method that
    /// made it.
    /// </summary>
    public interface ISetting
    {
        bool Bool { get; }
        double Number { get; }
        int Int { get; }
        int Index { get; }
    }

    /// <summary>
    /// What a native mod implements; its single Start method receives the host typed as IModHost2.
    /// </summary>
    public interface INativeMod
    {
        void Start(IModHost2 host);
    }
}
