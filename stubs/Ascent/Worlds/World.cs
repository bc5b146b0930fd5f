// Stand-in for the game (Ascent): the world, its clock and expeditions.
using System;
using System.Collections.Generic;
using Ascent.Entities;
using Ascent.Maps;

namespace Ascent.Worlds;

public partial class World
{
    /// <summary>The world being played; null at the menu.</summary>
    public static World Active;

    /// <summary>Raised when the world is closed (back to the menu); the game raises it.</summary>
    public static event Action Closed;

    public Map HomeMap;
    public Map ActiveMap;
    public readonly GameTime Time = new();
    public readonly ExpeditionManager ExpeditionManager = new();
}

/// <summary>The game clock: 1 engine second at TimeScale 1 is 1 game minute.</summary>
public partial class GameTime
{
    /// <summary>Game time since the world began.</summary>
    public TimeSpan CurrentTime;
    public float TimeScale = 1f;

    public int CurrentHour => CurrentTime.Hours;
    public int CurrentMinute => CurrentTime.Minutes;

    public void Advance(double engineSeconds) => CurrentTime += TimeSpan.FromMinutes(engineSeconds * TimeScale);
}

public partial class Expedition
{
    public enum ExpeditionState { Planning, Gathering, Active, Reassembling, Returned }

    public enum MemberState { Travelling, Gathering, Returning }

    public ExpeditionState State;
    /// <summary>The party, each with where they are.</summary>
    public readonly Dictionary<Human, MemberState> MemberStates = new();
}

public partial class ExpeditionManager
{
    /// <summary>The expedition under way, if any.</summary>
    public Expedition Current;
}
