// Stand-in for the game (Ascent): the map's light (sky and emitters) and its electric grid.
using System;
using System.Collections.Generic;
using System.Linq;
using Ascent.Engine;
using Ascent.Entities;
using Ascent.Worlds;
using Godot;

namespace Ascent.Maps;

/// <summary>The sun and moon over the map.</summary>
public partial class LightingCelestial
{
    /// <summary>The sun's strength now: 0 from 18:00 to 06:00, a sine arc by day peaking 1 at noon; 1 without a clock.</summary>
    public float GetCurrentIntensity()
    {
        var time = World.Active?.Time;
        if (time == null) return 1f;
        double h = time.CurrentTime.TotalHours % 24;
        return (float)Math.Max(0, Math.Sin(Math.PI * (h - 6) / 12));
    }
}

public partial class Lighting
{
    private readonly Map map;
    /// <summary>Sky light reaching each tile, 0..1, indexed [Y, X, Z].</summary>
    private readonly float[,,] celestialMap;
    private readonly LightingCelestial celestial = new();
    /// <summary>The emitters merged into the map's light: the tile each stands on and its reach in tiles.</summary>
    private readonly Dictionary<Entity, (Vector3I At, float Radius)> emitted = new();

    public Lighting(Map map)
    {
        this.map = map;
        var b = map.Data.Bounds;
        celestialMap = new float[b.Y, b.X, b.Z];
        for (int y = 0; y < b.Y; y++)
            for (int x = 0; x < b.X; x++)
                for (int z = 0; z < b.Z; z++)
                    celestialMap[y, x, z] = 1f;
    }

    /// <summary>The light on a tile now, 0..1: sky light times the sun, plus every merged emitter in reach (fading with distance).</summary>
    public float GetLightDataAt(Vector3I pos)
    {
        var p = map.PositionClampToBounds(pos);
        float light = celestialMap[p.Y, p.X, p.Z] * celestial.GetCurrentIntensity();
        foreach (var (at, radius) in emitted.Values)
            if (at.Y == p.Y && radius > 0) light += Math.Max(0f, 1f - new Vector3(p.X - at.X, 0, p.Z - at.Z).Length() / radius);
        return Math.Clamp(light, 0f, 1f);
    }

    /// <summary>Rebuilds an entity's share of the map's light: drops it, then lets a spawned emitter merge again.</summary>
    public void InvalidateLightEmitter(Entity entity)
    {
        if (entity == null) return;
        emitted.Remove(entity);
        if (entity.IsSpawned && entity.Map == map && entity.TryGetComponent(out LightEmitterComponent emitter)) emitter.MergeWith(this);
    }

    /// <summary>An emitter's light joins the map's (LightEmitterComponent.MergeWith).</summary>
    internal void Merge(Entity entity, float radius) => emitted[entity] = (entity.PositionWorld.ToMapSpace(), radius);

    /// <summary>An entity left the map: its light goes.</summary>
    internal void Forget(Entity entity) => emitted.Remove(entity);

    /// <summary>The sky over a column: 1 on each tile with no ground above it, 0 under a roof.</summary>
    internal void UpdateSky(int x, int z)
    {
        if (x < 0 || z < 0 || x >= celestialMap.GetLength(1) || z >= celestialMap.GetLength(2)) return;
        float sky = 1f;
        for (int y = celestialMap.GetLength(0) - 1; y >= 0; y--)
        {
            celestialMap[y, x, z] = sky;
            if (map.GetTileAt(new Vector3I(x, y, z))?.CurrentTerrain != null) sky = 0f;
        }
    }
}

public partial class ElectricGrid
{
    private readonly List<PoweredComp> consumers = new();

    /// <summary>Watts drawn by the consumers on the grid.</summary>
    public int Consumption => consumers.Sum(c => c.Consumption);

    public void RegisterConsumer(PoweredComp consumer)
    {
        if (consumer != null && !consumers.Contains(consumer)) consumers.Add(consumer);
    }

    public void UnregisterConsumer(PoweredComp consumer) => consumers.Remove(consumer);

    /// <summary>Whether the map's supply other than its generators feeds the grid (the player's power switch).</summary>
    public bool Supply = true;

    /// <summary>Each frame: the consumers on the grid have power while the switch is on or the map's generators' output covers their draw.</summary>
    internal void Balance(Map map)
    {
        bool fed = Supply || map.GetSpawnedEntities<SolarPowerGenerator>().Sum(g => g.GetOutput()) >= Consumption;
        foreach (var c in consumers) c.HasPower = fed;
    }
}
