// Stand-in for the game (Ascent): the map, its tiles array, spawned entities, rooms and pathfinding.
using System;
using System.Collections.Generic;
using System.Linq;
using Ascent.Engine;
using Ascent.Entities;
using Godot;

namespace Ascent.Maps;

public partial class MapData
{
    /// <summary>Size in tiles (X, Y up, Z).</summary>
    public Vector3I Bounds;
}

public partial class Map
{
    public readonly MapData Data;
    private readonly TileData[,,] tiles;
    private readonly List<Entity> spawnedEntities = new();
    /// <summary>Per-tile layers derived from the tiles; null until the game builds it.</summary>
    public MapDataCache MapDataCache;
    public readonly ElectricGrid ElectricGrid = new();
    public readonly Lighting Lighting;
    public readonly RoomManager RoomManager = new();
    public readonly List<Zone> Zones = new();

    public Map(Vector3I bounds)
    {
        Data = new MapData { Bounds = bounds };
        tiles = new TileData[bounds.X, bounds.Y, bounds.Z];
        for (int x = 0; x < bounds.X; x++)
            for (int y = 0; y < bounds.Y; y++)
                for (int z = 0; z < bounds.Z; z++)
                    tiles[x, y, z] = new TileData(new Vector3I(x, y, z));
        Lighting = new Lighting(this);
    }

    public bool PositionInBounds(Vector3I p) =>
        p.X >= 0 && p.Y >= 0 && p.Z >= 0 && p.X < Data.Bounds.X && p.Y < Data.Bounds.Y && p.Z < Data.Bounds.Z;

    public Vector3I PositionClampToBounds(Vector3I p) => new(
        Math.Clamp(p.X, 0, Data.Bounds.X - 1), Math.Clamp(p.Y, 0, Data.Bounds.Y - 1), Math.Clamp(p.Z, 0, Data.Bounds.Z - 1));

    public TileData GetTileAt(Vector3I pos) => PositionInBounds(pos) ? tiles[pos.X, pos.Y, pos.Z] : null;

    public TileData GetTileAt(Vector3 pos) => GetTileAt(pos.ToMapSpace());

    public IEnumerable<TileData> AllTiles() => tiles.Cast<TileData>();

    /// <summary>A snapshot of the spawned entities of a type.</summary>
    public IEnumerable<T> GetSpawnedEntities<T>() where T : Entity => spawnedEntities.OfType<T>().ToList();

    /// <summary>A tile changed (terrain, roof): the sky light over its column is rebuilt (caches and meshes: later work).</summary>
    public void InvalidateTile(Vector3I pos) => Lighting.UpdateSky(pos.X, pos.Z);

    /// <summary>Adds a spawned entity; all but agents (which move) are listed on their tiles.</summary>
    internal void Register(Entity e)
    {
        spawnedEntities.Add(e);
        foreach (var p in e.Components.OfType<PoweredComp>()) ElectricGrid.RegisterConsumer(p);
        if (e.HasComponent<LightEmitterComponent>()) Lighting.InvalidateLightEmitter(e);
        if (e is Agent) return;
        foreach (var t in e.GetOccupiedTiles()) GetTileAt(t)?.EntitiesOnTile.Add(e);
    }

    internal void Deregister(Entity e)
    {
        spawnedEntities.Remove(e);
        foreach (var p in e.Components.OfType<PoweredComp>()) ElectricGrid.UnregisterConsumer(p);
        Lighting.Forget(e);
        foreach (var t in e.GetOccupiedTiles()) GetTileAt(t)?.EntitiesOnTile.Remove(e);
    }
}

/// <summary>Per-tile data layers kept for fast reads.</summary>
public partial class MapDataCache
{
    private readonly Layer<byte> floorOpacity;

    public MapDataCache(Vector3I bounds) { floorOpacity = new Layer<byte>(bounds); }

    /// <summary>Non-zero where a floor blocks light from above.</summary>
    public Layer<byte> GetFloorOpacityLayer() => floorOpacity;

    public partial struct Layer<T> where T : struct, IConvertible
    {
        private readonly T[] data;
        private readonly Vector3I size;

        public Layer(Vector3I size)
        {
            this.size = size;
            data = new T[size.X * size.Y * size.Z];
        }

        private int Index(Vector3I p) =>
            data == null || p.X < 0 || p.Y < 0 || p.Z < 0 || p.X >= size.X || p.Y >= size.Y || p.Z >= size.Z
                ? -1 : (p.Y * size.Z + p.Z) * size.X + p.X;

        public void Set(Vector3I p, T value) { if (Index(p) is var i && i >= 0) data[i] = value; }

        /// <summary>The value as a float; <paramref name="outside"/> off the layer.</summary>
        public float GetAsFloat(Vector3I p, float outside) => Index(p) is var i && i >= 0 ? data[i].ToSingle(null) : outside;
    }
}

public partial class Room
{
    public bool IsOutdoors = true;
}

public partial class RoomData
{
    public Room parentRoom;
}

public partial class RoomManager
{
    private readonly Dictionary<Vector3I, RoomData> rooms = new();

    public bool TryGetRoomData(Vector3I pos, out RoomData room) => rooms.TryGetValue(pos, out room);
}

public partial class Pathfinder
{
    public enum PathEndBehavior { Exact, Adjacent, ReachAdjacent, ReachRange, NavToNeighbour }

    public readonly Agent Agent;

    public Pathfinder(Agent agent) { Agent = agent; }

    /// <summary>Whether the agent can get there; for now anywhere on its map (walls are later work).</summary>
    public bool IsPathReachable(Vector3 target, PathEndBehavior end) =>
        Agent?.Map != null && Agent.Map.PositionInBounds(target.ToMapSpace());
}
