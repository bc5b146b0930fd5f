// Stand-in for the game (Ascent): an entity's stat values.
using System.Collections.Generic;
using Dec;

namespace Ascent.Entities;

public partial class StatRecord
{
    private readonly Dictionary<StatDec, float> values = new();
    private readonly Entity owner;

    public StatRecord(Entity owner) { this.owner = owner; }

    /// <summary>A stat's current value; the record is filled on first use.</summary>
    public float GetValue(StatDec stat)
    {
        if (stat == null) return 0f;
        if (values.Count == 0) Recalculate();
        return values.TryGetValue(stat, out var v) ? v : stat.GetBaseValueFor(owner);
    }

    /// <summary>Recomputes every stat from its base value (modifiers are later work).</summary>
    public void Recalculate()
    {
        values.Clear();
        foreach (var stat in Database<StatDec>.List) values[stat] = stat.GetBaseValueFor(owner);
    }
}
