// Stand-in for the game (Ascent): the map's light (sky and emitters) and its electric grid.
using System.Collections.Generic;
using System.Linq;
using Ascent.Entities;
using Godot;

namespace Ascent.Maps;

/// <summary>The sun and moon over the map.</summary>
public partial class LightingCelestial
{
    public float Intensity = 1f;

    public float GetCurrentIntensity() => Intensity;
}

public partial class Lighting
{
    private readonly Map map;
    /// <summary>Sky light reaching each tile, 0..1, indexed [Y, X, Z].</summary>
    private readonly float[,,] celestialMap;
    private readonly LightingCelestial celestial = new();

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

    /// <summary>The light on a tile now, 0..1.</summary>
    public float GetLightDataAt(Vector3I pos)
    {
        var p = map.PositionClampToBounds(pos);
        return celestialMap[p.Y, p.X, p.Z] * celestial.GetCurrentIntensity();
    }

    /// <summary>Re-merges an entity's light emitter into the map's light.</summary>
    public void InvalidateLightEmitter(Entity entity)
    {
        if (entity != null && entity.TryGetComponent(out LightEmitterComponent emitter)) emitter.MergeWith(this);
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

    /// <summary>Whether the map's generators feed the grid (the player's power switch).</summary>
    public bool Supply = true;

    /// <summary>Each frame: a consumer on the grid has power while the grid is fed; one off it has none.</summary>
    public void Balance(IEnumerable<PoweredComp> onMap)
    {
        foreach (var p in onMap) p.HasPower = Supply && consumers.Contains(p);
    }
}
