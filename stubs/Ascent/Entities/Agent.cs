// Stand-in for the game (Ascent): agents and humans, with their trackers.
using System.Collections.Generic;
using Ascent.AI;
using Ascent.Maps;

namespace Ascent.Entities;

public partial class AgentName
{
    public string FullName;
    public string ShortName;
}

public partial class Agent : Entity
{
    public FactionDec Faction;
    public AgentName Name = new();
    public readonly StatRecord Stats;
    public readonly Pathfinder PathFinder;
    public readonly TaskQueue Tasks;
    public readonly Inventory Inventory;
    public readonly NeedsTracker Needs;
    public HealthTracker Health;
    public readonly CombatTracker Combat = new();
    public readonly MentalTracker Mental = new();
    public readonly HaulTracker Haul = new();
    public readonly AttackTracker Attack = new();
    public readonly PostureTracker Posture = new();

    public Agent()
    {
        Stats = new StatRecord(this);
        PathFinder = new Pathfinder(this);
        Tasks = new TaskQueue(this);
        Inventory = new Inventory(this);
        Needs = new NeedsTracker(this);
        Health = new ComplexHealthTracker(this);
    }

    public AgentDec AgentDec => Dec as AgentDec;
    public Task ActiveTask => Tasks.Current;
    public override string ShortNameOrLabel =>
        string.IsNullOrEmpty(Name?.ShortName) ? Name?.FullName ?? base.ShortNameOrLabel : Name.ShortName;
}

public partial class Human : Agent
{
    public readonly SkillsTracker Skills = new();
    public readonly TraitsTracker Traits = new();
    public readonly MoodTracker Mood;
    public Loadout Loadout = new();

    public Human() { Mood = new MoodTracker(this); }
}

public partial class CombatTracker { public bool IsDrafted; }

public partial class MentalTracker { public bool InMentalState; }

public partial class HaulTracker { public Item HauledItem; }

public partial class AttackTracker { public bool IsAttacking; }

public partial class PostureTracker
{
    public PostureType Current;
    public bool IsAiming;
}

public partial class SkillsTracker
{
    public readonly Dictionary<SkillDec, int> Levels = new();

    public int GetLevel(SkillDec skill) => skill != null && Levels.TryGetValue(skill, out var l) ? l : 0;
}

public partial class TraitsTracker
{
    public readonly List<TraitDec> Traits = new();

    public IEnumerable<TraitDec> GetAllTraits() => Traits;
}
