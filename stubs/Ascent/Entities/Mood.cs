// Stand-in for the game (Ascent): mood, timed mood effects and mood condition workers.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Ascent.Entities;

public partial class MoodTracker
{
    public const float BaseMood = 0.5f;
    public readonly Human Owner;
    /// <summary>Running timed effects: the game hours left of each running instance of a mood.</summary>
    public readonly Dictionary<MoodEffectDec, List<float>> TimedEffects = new();

    public MoodTracker(Human owner) { Owner = owner; }

    /// <summary>0 miserable to 1 content.</summary>
    public float CurrentMood { get; private set; } = BaseMood;

    /// <summary>One more running instance of the mood, with its own hours.</summary>
    public void AddTimedMoodEffect(MoodEffectDec effect, float hours)
    {
        if (effect == null) return;
        if (!TimedEffects.TryGetValue(effect, out var running)) TimedEffects[effect] = running = new List<float>();
        running.Add(hours);
        ResetCurrentMood();
    }

    /// <summary>The base mood plus every running instance's offset.</summary>
    public void ResetCurrentMood() =>
        CurrentMood = Math.Clamp(BaseMood + TimedEffects.Sum(e => e.Key.MoodOffset * e.Value.Count), 0f, 1f);

    private double sinceConditions = 1;
    private readonly Dictionary<MoodConditionDec, MoodEffectDec> fromConditions = new();

    /// <summary>The human's frame: each timed instance counts down on its own; about once a game hour each condition's worker is asked.</summary>
    public void Update(double hours)
    {
        foreach (var (e, running) in TimedEffects.ToList())
        {
            for (int i = 0; i < running.Count; i++) running[i] -= (float)hours;
            running.RemoveAll(h => h <= 0);
            if (running.Count == 0) TimedEffects.Remove(e);
        }
        if ((sinceConditions += hours) >= 1)
        {
            sinceConditions = 0;
            foreach (var c in Dec.Database<MoodConditionDec>.List)
            {
                MoodEffectDec effect = null;
                if (c.Worker == null || !c.Worker.ShouldApplyTo(Owner, out effect)) effect = null;
                if (fromConditions.TryGetValue(c, out var old) && old != null && old != effect) TimedEffects.Remove(old);
                if (effect != null) TimedEffects[effect] = new List<float> { effect.DurationHours };
                fromConditions[c] = effect;
            }
        }
        ResetCurrentMood();
    }
}

/// <summary>A standing mood condition: its worker decides, about hourly, which effect applies.</summary>
public partial class MoodConditionDec : Dec.Dec
{
    public Type WorkerClass;
    public MoodConditionWorker Worker;

    public override void PostLoad(Action<string> reporter)
    {
        if (Worker == null && WorkerClass != null) Worker = (MoodConditionWorker)Activator.CreateInstance(WorkerClass);
    }
}

public partial class Human
{
    /// <summary>The timed moods go into the save with each instance's hours left.</summary>
    public override void SaveState(IDictionary<string, string> state)
    {
        base.SaveState(state);
        foreach (var (effect, running) in Mood.TimedEffects) state["mood:" + effect.DecName] = string.Join(" ", running.Select(h => Num(h)));
    }

    public override void LoadState(IDictionary<string, string> state)
    {
        base.LoadState(state);
        foreach (var (k, v) in state.Where(kv => kv.Key.StartsWith("mood:")))
            foreach (var hours in v.Split(' '))
                Mood.AddTimedMoodEffect(global::Dec.Database<MoodEffectDec>.Get(k.Substring(5)), (float)Num(hours));
    }
}

/// <summary>Decides whether a condition's mood effect applies to a survivor.</summary>
public partial class MoodConditionWorker
{
    public virtual bool ShouldApplyTo(Human survivor, out MoodEffectDec moodEffect)
    {
        moodEffect = null;
        return survivor != null && !survivor.IsDestroyed;
    }
}
