// Stand-in for the game (Ascent): an agent's needs (food, sleep...).
using System;
using System.Collections.Generic;

namespace Ascent.Entities;

/// <summary>Dec data for one need of an agent kind.</summary>
public partial class NeedSettings
{
    public float DecayRatePerHour;
}

public partial class NeedsTracker
{
    public readonly Agent Owner;
    /// <summary>Each need's level, 0 empty to 1 full; a need not listed reads as full.</summary>
    public readonly Dictionary<NeedDec, float> Values = new();

    public NeedsTracker(Agent owner) { Owner = owner; }

    public float GetNormalizedValue(NeedDec need) => need != null && Values.TryGetValue(need, out var v) ? v : 1f;

    public void AddValue(NeedDec need, float amount)
    {
        if (need != null) Values[need] = Math.Clamp(GetNormalizedValue(need) + amount, 0f, 1f);
    }
}
