using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using Ascent.Entities;
using Ascent.Engine;
using Ascent.Maps;
using Ascent.Worlds;
using Ascent.UI;
using Godot;

namespace AshFarming;

// The scarecrow. A plant within three tiles of one grows a little faster.
internal static class Scarecrow
{
    internal const string Name = "AshFarm_Scarecrow";
    internal const int Reach = 3;
    internal const float Bonus = 1.05f;

    /// <summary>
    /// Keyed weakly by map, so a cached list goes away with its map and never needs clearing.
    /// </summary>
    static readonly ConditionalWeakTable<Map, Spots> _spots = new();
    const ulong ListMs = 2000;

    internal static bool Is(Entity e) =>
        e is StaticEntity && e is not BuildSite && e.Dec?.DecName == Name;

    // Whether a plant at this tile is in reach of a scarecrow. The scarecrows of a map are
    // listed again at most every two seconds.
    internal static bool Near(Map map, Vector3I tile)
    {
        if (map is null)
        {
            return false;
        }
        var now = Time.GetTicksMsec();
        if (!_spots.TryGetValue(map, out var spots) || now - spots.At >= ListMs)
        {
            var list = map.GetSpawnedEntities<StaticEntity>().Where(Is).Select(x =>
                map.GetTileAt(x.PositionWorld)?.Coordinates ?? x.PositionWorld.ToMapSpace()).ToList();
            spots = new Spots { At = now, Tiles = list };
            _spots.AddOrUpdate(map, spots);
        }
        foreach (var p in spots.Tiles)
        {
            // Same level only, and the reach is a square, not a circle: a plant three tiles over
            // and three along still counts, so each scarecrow covers 7 by 7 tiles.
            if (p.Y == tile.Y && Math.Abs(p.X - tile.X) <= Reach && Math.Abs(p.Z - tile.Z) <= Reach)
            {
                return true;
            }
        }
        return false;
    }

    sealed class Spots
    {
        public ulong At;
        public List<Vector3I> Tiles;
    }

    // Developer: one scarecrow, spawned on the tile next to the plant nearest the player.
    internal static void DevStand()
    {
        var map = World.Active?.ActiveMap;
        if (map is null)
        {
            return;
        }
        var who = map.GetSpawnedEntities<Human>().FirstOrDefault(h => h.Faction == FactionDecOf.Player);
        var plant = map.GetSpawnedEntities<Plant>().Where(x => x.PlantDec is not null)
            .OrderBy(x => who is null ? 0 : x.PositionWorld.DistanceTo(who.PositionWorld)).FirstOrDefault();
        var dec = Dec.Database<StaticEntityDec>.Get(Name);
        if (plant is null || dec is null)
        {
            FarmingMod.Log("scarecrow: no plant or no dec");
            return;
        }
        var tile = map.GetTileAt(plant.PositionWorld).Coordinates;
        FarmingMod.Log($"scarecrow: {plant.PlantDec.DecName} at {tile}: factor {GrowthRules.Of(plant).Factor:0.000} before");
        dec.MakeEntity().Spawn(map, (tile + new Vector3I(1, 0, 0)).ToWorldSpace(), false);
    }

    // Developer: the plants in reach of a scarecrow, the first six of them in detail, and one
    // plant out of reach for comparison.
    internal static void DevReport()
    {
        var map = World.Active?.ActiveMap;
        if (map is null)
        {
            return;
        }
        var n = 0;
        Plant open = null;
        foreach (var p in map.GetSpawnedEntities<Plant>().Where(x => x.PlantDec != null))
        {
            var at = map.GetTileAt(p.PositionWorld)?.Coordinates;
            if (at is null)
            {
                continue;
            }
            if (!Near(map, at.Value))
            {
                // Only the first plant out of reach is kept for the comparison.
                open ??= p;
                continue;
            }
            var r = GrowthRules.Of(p);
            // Every plant in reach is counted, but only the first six are logged.
            if (n++ < 6)
            {
                FarmingMod.Log($"  scarecrow  in reach: {p.PlantDec.DecName} at {at}: factor {r.Factor:0.000}, light {r.Light}, note '{r.Note}'");
            }
        }
        FarmingMod.Log($"  scarecrow  {n} plant(s) in reach" +
            (open != null ? $"; out of reach: {open.PlantDec.DecName} factor {GrowthRules.Of(open).Factor:0.000}" : ""));
    }
}
