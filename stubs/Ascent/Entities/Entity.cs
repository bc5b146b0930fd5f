// Stand-in for the game (Ascent): entities, static entities, build sites, spawning and selection.
using System;
using System.Collections.Generic;
using System.Linq;
using Ascent.Engine;
using Ascent.Maps;
using Ascent.Worlds;
using Godot;

namespace Ascent.Entities;

public partial class Entity
{
    public EntityDec Dec;
    public readonly List<Component> Components = new();
    public EntityRenderer Renderer;
    public Map Map { get; private set; }
    public Vector3 PositionWorld { get; set; }
    public Vector3 Rotation { get; set; }
    public bool IsSpawned { get; private set; }
    public bool IsDestroyed { get; private set; }

    public virtual string Label => Dec?.Label ?? Dec?.DecName;
    public virtual string ShortNameOrLabel => Label;

    public bool TryGetComponent<T>(out T component) where T : Component
    {
        component = Components.OfType<T>().FirstOrDefault();
        return component != null;
    }

    public bool HasComponent<T>() where T : Component => Components.OfType<T>().Any();

    /// <summary>The tiles the entity stands on: by default the one under its position.</summary>
    public virtual Vector3I[] GetOccupiedTiles() => new[] { PositionWorld.ToMapSpace() };

    public void Spawn(Map map, Vector3 pos, bool deferred = false) => Spawn(map, pos, Rotation, deferred);

    /// <summary>Places the entity on the map; a deferred spawn waits in EntitySpawner's queue.</summary>
    public virtual void Spawn(Map map, Vector3 pos, Vector3 rotation, bool deferred)
    {
        if (map == null || IsDestroyed) return;
        if (deferred) { EntitySpawner.QueueSpawn(this, map, pos, rotation); return; }
        if (IsSpawned) Despawn();
        PositionWorld = pos;
        Rotation = rotation;
        Map = map;
        IsSpawned = true;
        map.Register(this);
        Renderer?.Build();
    }

    public virtual void Despawn()
    {
        if (!IsSpawned) return;
        Renderer?.Clear();
        Map?.Deregister(this);
        Map = null;
        IsSpawned = false;
    }

    /// <summary>Marks the entity destroyed and takes it off its map. Owners (inventories, containers)
    /// drop destroyed entries themselves, so destroying while they are enumerated is safe.</summary>
    public virtual void Destroy()
    {
        if (IsDestroyed) return;
        Despawn();
        IsDestroyed = true;
    }

    /// <summary>One game step; the frame loop calls it for every spawned entity.</summary>
    public virtual void Update(double deltaTime)
    {
        foreach (var c in Components.ToList()) c.Update(deltaTime);
        Renderer?.OnUpdate();
    }

    /// <summary>Fills the inspector panel.</summary>
    public virtual void MakeInfoReadout(Control parent)
    {
        foreach (var c in Components) c.MakeInfoReadout(parent);
    }

    public override string ToString() => $"{Dec?.DecName ?? GetType().Name}@{PositionWorld}";
}

public partial class StaticEntity : Entity
{
    /// <summary>Where an agent stands to use it: the dec's offset, turned with the entity.</summary>
    public bool TryGetInteractionSpot(out Vector3 spot)
    {
        var offset = (Dec as StaticEntityDec)?.InteractionSpot ?? new Vector3I(0, 0, 1);
        spot = PositionWorld + Quaternion.FromEuler(Rotation) * offset.ToWorldSpace();
        return IsSpawned;
    }
}

public static partial class StaticEntityExtensions
{
    /// <summary>The game's ref form of TryGetInteractionSpot (C# cannot overload on ref/out alone).</summary>
    public static bool TryGetInteractionSpot(this StaticEntity e, ref Vector3 spot)
    {
        if (!e.TryGetInteractionSpot(out Vector3 s)) return false;
        spot = s;
        return true;
    }
}

public partial class BuildSite : StaticEntity { }

public partial class BuildSite_Furniture : BuildSite
{
    public BuildSiteFurnitureDec BuildSiteDecFurniture => Dec as BuildSiteFurnitureDec;
}

public static partial class EntitySpawner
{
    public partial class SpawnRequest
    {
        public Entity Entity;
        public Vector3 Position;
        public Vector3 Rotation;
        public Map Map;
    }

    private static readonly List<SpawnRequest> SpawnQueue = new();
    private static readonly List<Entity> DestroyQueue = new();

    public static void QueueSpawn(Entity entity, Map map, Vector3 pos, Vector3 rotation) =>
        SpawnQueue.Add(new SpawnRequest { Entity = entity, Map = map, Position = pos, Rotation = rotation });

    public static void DestroyDeferred(Entity entity)
    {
        if (entity != null && !DestroyQueue.Contains(entity)) DestroyQueue.Add(entity);
    }

    /// <summary>Spawns the queued requests and destroys the queued entities; the frame loop calls it.</summary>
    public static void ProcessQueues()
    {
        var spawns = SpawnQueue.ToList();
        SpawnQueue.Clear();
        foreach (var r in spawns) r.Entity.Spawn(r.Map, r.Position, r.Rotation, false);
        var gone = DestroyQueue.ToList();
        DestroyQueue.Clear();
        foreach (var e in gone) e.Destroy();
    }
}

public static partial class EntitySelector
{
    public static T Closest<T>(IEnumerable<T> candidates, Vector3 from, float maxDistance, Func<T, bool> validator = null)
        where T : Entity =>
        candidates?.Where(c => c != null && c.PositionWorld.DistanceTo(from) <= maxDistance && (validator == null || validator(c)))
            .OrderBy(c => c.PositionWorld.DistanceSquaredTo(from)).FirstOrDefault();

    /// <summary>Items lying on the active map or held in its storage containers.</summary>
    public static IEnumerable<Item> GetSpawnedOrStoredItems(Func<Item, bool> filter)
    {
        var map = World.Active?.ActiveMap;
        if (map == null) return Enumerable.Empty<Item>();
        return map.GetSpawnedEntities<Item>()
            .Concat(map.GetSpawnedEntities<StorageContainer>().SelectMany(c => c.GetContents()))
            .Where(i => !i.IsDestroyed && (filter == null || filter(i))).ToList();
    }
}
