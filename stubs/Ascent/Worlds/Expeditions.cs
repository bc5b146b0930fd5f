// Stand-in for the game (Ascent): an expedition's party leaving the map and coming back.
using System.Collections.Generic;
using System.Linq;
using Ascent.Entities;
using Ascent.Maps;
using Godot;

namespace Ascent.Worlds;

public partial class Expedition
{
    /// <summary>Where each member left from, to come back to.</summary>
    private readonly Dictionary<Human, (Map Map, Vector3 Position)> leftFrom = new();

    internal void Leave(Human member)
    {
        leftFrom[member] = (member.Map, member.PositionWorld);
        MemberStates[member] = MemberState.Travelling;
        member.Despawn();
    }

    internal void Return()
    {
        foreach (var (member, (map, pos)) in leftFrom) member.Spawn(map, pos);
        State = ExpeditionState.Returned;
    }
}

public partial class ExpeditionManager
{
    /// <summary>An expedition sets out: the party is under way and off the map.</summary>
    public Expedition Start(IEnumerable<Human> party)
    {
        Current = new Expedition { State = Expedition.ExpeditionState.Active };
        foreach (var member in party.Where(m => m.IsSpawned).ToList()) Current.Leave(member);
        return Current;
    }

    /// <summary>The party comes home to where it left; no expedition is under way after.</summary>
    public void End()
    {
        Current?.Return();
        Current = null;
    }
}
