using System.Linq;
using Ascent;
using Ascent.Entities;
using Ascent.Maps;
using Godot;

namespace AshFarming.Tests;

/// <summary>A test's own world: a new map of regular soil, entities made from their decs, a colonist.</summary>
internal static class Colony
{
    internal static Map NewMap(int size = 12)
    {
        Game.NewWorld();
        return Game.NewMap(new Vector3I(size, 3, size), Dec.Database<TerrainDec>.Get("RegularSoil"));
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

    internal static Human Colonist(Map map, int x, int z)
    {
        var h = (Human)Dec.Database<EntityDec>.Get("Human").MakeEntity();
        h.Faction = FactionDecOf.Player;
        h.Spawn(map, new Vector3(x, 0, z));
        return h;
    }
}
