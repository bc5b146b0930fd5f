// Stand-in for the game (Ascent): the save file: the world (clock, maps, tiles, zones, entities) and each mod's entries.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using Ascent.Engine;
using Ascent.Entities;
using Ascent.Maps;
using Godot;

namespace Ascent.Worlds;

public static partial class SaveManager
{
    public sealed class ModEntry
    {
        public int Version { get; set; }
        public string Data { get; set; }
    }

    /// <summary>Raised while a save is written: each handler adds its entries by key.</summary>
    public static event Action<IDictionary<string, ModEntry>> WritingModData;

    /// <summary>Raised once a save has been read and its world rebuilt.</summary>
    public static event Action<IReadOnlyDictionary<string, ModEntry>> ReadModData;

    public sealed class EntityRow
    {
        public string Dec { get; set; }
        public float[] At { get; set; }
        public float Turn { get; set; }
        /// <summary>What the entity's class keeps: a stack's count, a plant's growth, a colonist's needs.</summary>
        public Dictionary<string, string> State { get; set; } = new();
        /// <summary>What it holds: a container's contents, an agent's inventory.</summary>
        public List<EntityRow> Held { get; set; } = new();
    }

    private sealed class MapRow
    {
        public int[] Size { get; set; }
        public Dictionary<string, string[]> Tiles { get; set; } = new();
        public List<string[]> Zones { get; set; } = new();
        public bool Supply { get; set; }
        public List<EntityRow> Entities { get; set; } = new();
    }

    private sealed class File_
    {
        public double Minutes { get; set; }
        public float TimeScale { get; set; }
        public List<MapRow> Maps { get; set; } = new();
        public int Active { get; set; }
        public Dictionary<string, ModEntry> Mods { get; set; } = new();
    }

    public static void Save(string path)
    {
        var w = World.Active ?? throw new InvalidOperationException("no world to save");
        var maps = w.Maps.ToList();
        var file = new File_ { Minutes = w.Time.CurrentTime.TotalMinutes, TimeScale = w.Time.TimeScale, Active = maps.IndexOf(w.ActiveMap) };
        foreach (var map in maps)
        {
            var row = new MapRow { Size = new[] { map.Data.Bounds.X, map.Data.Bounds.Y, map.Data.Bounds.Z }, Supply = map.ElectricGrid.Supply };
            foreach (var t in map.AllTiles().Where(t => t.CurrentTerrain != null || t.OriginalTerrain != null))
                row.Tiles[$"{t.Coordinates.X},{t.Coordinates.Y},{t.Coordinates.Z}"] = new[] { t.CurrentTerrain?.DecName, t.OriginalTerrain?.DecName };
            foreach (var z in map.Zones.OfType<GrowZone>())
                row.Zones.Add(new[] { z.Crop?.DecName }.Concat(z.Positions.Select(p => $"{p.X},{p.Y},{p.Z}")).ToArray());
            row.Entities = map.GetSpawnedEntities<Entity>().Select(Row).ToList();
            file.Maps.Add(row);
        }
        WritingModData?.Invoke(file.Mods);
        File.WriteAllText(path, JsonSerializer.Serialize(file));
    }

    private static EntityRow Row(Entity e)
    {
        var row = new EntityRow { Dec = e.Dec?.DecName, At = new[] { e.PositionWorld.X, e.PositionWorld.Y, e.PositionWorld.Z }, Turn = e.Rotation.Y };
        e.SaveState(row.State);
        row.Held = e.HeldEntities().Select(Row).ToList();
        return row;
    }

    /// <summary>Closes the world, rebuilds the saved one, then hands each mod its entries.</summary>
    public static void Load(string path)
    {
        var file = JsonSerializer.Deserialize<File_>(File.ReadAllText(path)) ?? new File_();
        var w = Game.OpenWorld();
        w.Time.CurrentTime = TimeSpan.FromMinutes(file.Minutes);
        w.Time.TimeScale = file.TimeScale;
        var maps = new List<Map>();
        foreach (var row in file.Maps)
        {
            var map = new Map(new Vector3I(row.Size[0], row.Size[1], row.Size[2]));
            map.ElectricGrid.Supply = row.Supply;
            foreach (var (at, t) in row.Tiles)
                map.GetTileAt(Cell(at)).Restore(global::Dec.Database<TerrainDec>.Get(t[0]), global::Dec.Database<TerrainDec>.Get(t[1]));
            // Each column's sky once, over the restored ground and roofs.
            foreach (var t in map.AllTiles().Where(t => t.Coordinates.Y == 0)) map.InvalidateTile(t.Coordinates);
            foreach (var z in row.Zones)
            {
                var zone = new GrowZone { Crop = global::Dec.Database<PlantDec>.Get(z[0]) };
                foreach (var p in z.Skip(1)) zone.TryAddTile(map.GetTileAt(Cell(p)));
                map.Zones.Add(zone);
            }
            foreach (var e in row.Entities) Make(e)?.Spawn(map, new Vector3(e.At[0], e.At[1], e.At[2]));
            maps.Add(map);
        }
        w.HomeMap = maps.FirstOrDefault();
        w.ActiveMap = file.Active >= 0 && file.Active < maps.Count ? maps[file.Active] : w.HomeMap;
        ReadModData?.Invoke(file.Mods);
    }

    /// <summary>A world that no save holds: each mod reads its entries as missing.</summary>
    internal static void ReadNoEntries() => ReadModData?.Invoke(new Dictionary<string, ModEntry>());

    private static Entity Make(EntityRow row)
    {
        var e = global::Dec.Database<EntityDec>.Get(row.Dec)?.MakeEntity();
        if (e == null) return null;
        e.Rotation = new Vector3(0, row.Turn, 0);
        e.LoadState(row.State);
        foreach (var held in row.Held) if (Make(held) is { } h) e.Hold(h);
        return e;
    }

    private static Vector3I Cell(string s)
    {
        var p = s.Split(',').Select(int.Parse).ToArray();
        return new Vector3I(p[0], p[1], p[2]);
    }
}
