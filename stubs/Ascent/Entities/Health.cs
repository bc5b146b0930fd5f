// Stand-in for the game (Ascent): health trackers, body parts, injuries and damage.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Ascent.Entities;

public partial class HealthTracker
{
    public Entity Owner;
    private bool dead;

    public HealthTracker(Entity owner) { Owner = owner; }

    public virtual bool IsDead => dead;
    public bool IsDowned { get; set; }

    public virtual void Kill() => dead = true;
}

/// <summary>Dec data for a body: its scale and parts.</summary>
public partial class ComplexHealthProps
{
    public float HealthScale = 1f;
    public BodyDec Body;
}

public partial class BodyPartData
{
    public string Name;
    public float MaxHealth = 10f;
}

/// <summary>Health by body part: injuries per part name.</summary>
public partial class ComplexHealthTracker : HealthTracker
{
    private static readonly ComplexHealthProps NoProps = new();

    public readonly Dictionary<string, List<Injury>> Injuries = new();

    public ComplexHealthTracker(Entity owner) : base(owner) { }

    public ComplexHealthProps Props => (Owner?.Dec as AgentDec)?.Health ?? NoProps;
    public IEnumerable<Injury> AllInjuries => Injuries.Values.SelectMany(l => l);

    /// <summary>Pain: each injury's amount times its damage type's pain, over the health scale.</summary>
    public float Pain
    {
        get
        {
            var stat = StatDecOf.PainSensitivity;
            float sensitivity = stat != null && Owner is Agent a ? a.Stats.GetValue(stat) : 1f;
            float raw = AllInjuries.Sum(i => i.Amount * (i.Type?.PainPerSeverity ?? 0f));
            return Math.Clamp(raw * sensitivity / Math.Max(0.01f, Props.HealthScale), 0f, 1f);
        }
    }

    public float GetScaledMaxHealthFor(string part) =>
        Props.Body != null && Props.Body.AllParts.TryGetValue(part, out var d) ? d.MaxHealth * Props.HealthScale : 0f;

    /// <summary>Heals the injuries on one part by <paramref name="value"/> points.</summary>
    public void Restore(string part, float value)
    {
        if (value <= 0 || part == null || !Injuries.TryGetValue(part, out var list)) return;
        foreach (var injury in list)
        {
            float healed = Math.Min(value, injury.Amount);
            injury.Amount -= healed;
            value -= healed;
            if (value <= 0) break;
        }
        list.RemoveAll(i => i.Amount <= 0);
        if (Props.Body != null && Props.Body.AllParts.TryGetValue(part, out var data)) RecalculateCapacitiesFor(data);
    }

    /// <summary>At this pain or more the body gives way: the agent is downed.</summary>
    public const float DownedAtPain = 0.7f;

    /// <summary>Refreshes what one part's injuries take from the body's capacities: only whether it is downed.</summary>
    private void RecalculateCapacitiesFor(BodyPartData part) => IsDowned = !IsDead && Pain >= DownedAtPain;
}

public partial class Injury
{
    public Entity Source;
    public string ReportLabel;
    public DamageTypeDec Type;
    public string Part;
    public float Amount;
    public bool IsTreated;
    public float TreatmentQuality;

    public Injury(DamageData data, BodyPartData part)
    {
        Source = data.Source;
        ReportLabel = data.ReportLabel;
        Type = data.Type;
        Part = data.HitPart ?? part?.Name;
        Amount = data.Amount;
    }

    public void SetAmount(float amount, BodyPartData part) => Amount = Math.Max(0f, amount);

    public void Treat(float quality)
    {
        IsTreated = true;
        TreatmentQuality = quality;
    }
}

public partial struct DamageData
{
    public float Amount;
    public DamageTypeDec Type;
    public string HitPart;
    public string ReportLabel;
    public Entity Source;
}
