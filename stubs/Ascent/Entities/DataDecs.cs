// Stand-in for the game (Ascent): the small decs (factions, stats, needs, moods, animations...) and their static holders.
using System.Collections.Generic;

namespace Ascent.Entities;

public partial class FactionDec : Dec.Dec { public string Label; }

public partial class ResearchDec : Dec.Dec { public string Label; }

public partial class ArchitectCategoryDec : Dec.Dec { public string Label; }

/// <summary>A tool shown in an agent's hand.</summary>
public partial class DisplayToolDec : Dec.Dec { public string MeshPath; }

/// <summary>An action animation; ScaleFactor is clip cycles per second of work.</summary>
public partial class ActionAnimType : Dec.Dec
{
    public float ScaleFactor = 1f;
    public bool IsLoop;
}

public partial class PostureType : Dec.Dec { }

public partial class AnimTreeDec : Dec.Dec
{
    /// <summary>The actions the tree can play, with their clip names.</summary>
    public Dictionary<ActionAnimType, string> Actions = new();
}

public partial class SkillDec : Dec.Dec { public string Label; }

public partial class StatCategoryDec : Dec.Dec { public string Label; }

public partial class StatDec : Dec.Dec
{
    public string Label;
    public float DefaultValue = 1f;
    public StatCategoryDec Category;

    public virtual float GetBaseValueFor(Entity entity) => DefaultValue;
}

public partial class NeedDec : Dec.Dec { public string Label; }

public partial class MoodEffectDec : Dec.Dec
{
    public string Label;
    /// <summary>Added to the base mood while the effect runs.</summary>
    public float MoodOffset;
    public float DurationHours = 6f;
}

public partial class TraitDec : Dec.Dec
{
    public string Label;
    /// <summary>Multipliers on need decay.</summary>
    public Dictionary<NeedDec, float> NeedMods = new();
}

public partial class DamageTypeDec : Dec.Dec
{
    /// <summary>Pain per point of injury.</summary>
    public float PainPerSeverity = 0.01f;
}

public partial class BodyDec : Dec.Dec
{
    public Dictionary<string, BodyPartData> AllParts = new();
}

// The game's well-known decs, filled from the database once the decs are loaded.
public static partial class FactionDecOf { public static FactionDec Player; }

public static partial class NeedDecOf { public static NeedDec Food, Sleep; }

public static partial class StatDecOf { public static StatDec PainSensitivity; }

public static partial class SkillDecOf { public static SkillDec Plants; }

public static partial class StatCategoryDecOf { public static StatCategoryDec Plant; }

public static partial class ActionAnimTypeOf { public static ActionAnimType Eat; }

public static partial class PostureTypeOf { public static PostureType Standing; }
