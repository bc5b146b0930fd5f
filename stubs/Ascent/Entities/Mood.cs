// Stand-in for the game (Ascent): mood, timed mood effects and mood condition workers.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Ascent.Entities;

public partial class MoodTracker
{
    public const float BaseMood = 0.5f;
    public readonly Human Owner;
    /// <summary>Running timed effects and their game hours left.</summary>
    public readonly Dictionary<MoodEffectDec, float> TimedEffects = new();

    public MoodTracker(Human owner) { Owner = owner; }

    /// <summary>0 miserable to 1 content.</summary>
    public float CurrentMood { get; private set; } = BaseMood;

    public void AddTimedMoodEffect(MoodEffectDec effect, float hours)
    {
        if (effect == null) return;
        TimedEffects[effect] = hours;
        ResetCurrentMood();
    }

    public void ResetCurrentMood() =>
        CurrentMood = Math.Clamp(BaseMood + TimedEffects.Keys.Sum(e => e.MoodOffset), 0f, 1f);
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
