using System;
using System.Linq;
using Ascent;
using Ascent.Entities;
using Ascent.Maps;
using Ascent.Worlds;
using Godot;

namespace AshFarming.Tests;

/// <summary>A test's own world: a new map of regular soil, entities made from their decs, a colonist.</summary>
internal static class Colony
{
    internal static Map NewMap(int size = 12, float speed = 1f, double hour = 0, string ground = "RegularSoil")
    {
        Game.NewWorld();
        var map = Game.NewMap(new Vector3I(size, 3, size), Dec.Database<TerrainDec>.Get(ground));
        World.Active.Time.TimeScale = speed;
        World.Active.Time.CurrentTime = TimeSpan.FromHours(hour);
        return map;
    }

    internal static T Spawn<T>(Map map, string dec, int x, int z, int count = 1) where T : Entity
    {
        var e = (T)Dec.Database<EntityDec>.Get(dec).MakeEntity();
        if (e is Item i) i.StackCount = count;
        e.Spawn(map, new Vector3(x, 0, z));
        return e;
    }

    /// <summary>How many of an item lie on the map.</summary>
    internal static int Lying(Map map, string dec) => map.GetSpawnedEntities<Item>().Where(i => i.Dec.DecName == dec).Sum(i => i.StackCount);

    /// <summary>The lines a readout writes into a panel.</summary>
    internal static string[] Lines(Action<BoxContainer> fill)
    {
        var panel = new BoxContainer();
        fill(panel);
        return panel.GetChildren().OfType<Label>().Select(l => l.Text).ToArray();
    }

    internal static Human Colonist(Map map, int x, int z, string name = null)
    {
        var h = (Human)Dec.Database<EntityDec>.Get("Human").MakeEntity();
        h.Faction = FactionDecOf.Player;
        if (name != null) h.Name = new AgentName { FullName = name, ShortName = name };
        h.Spawn(map, new Vector3(x, 0, z));
        return h;
    }
}
