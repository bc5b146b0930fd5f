// Stand-in for the game (Ascent): map tiles and terrain.
using System;
using System.Collections.Generic;
using System.Linq;
using Ascent.Entities;
using Godot;

namespace Ascent.Maps;

public partial class TerrainDec : Dec.Dec
{
    public string Label;
    public float Fertility;
    /// <summary>A floor one can build on (stone, rockcrete).</summary>
    public bool IsBuildable;
}

public partial class TileData
{
    private TerrainDec originalTerrain;

    public TileData(Vector3I coordinates, TerrainDec terrain = null)
    {
        Coordinates = coordinates;
        CurrentTerrain = originalTerrain = terrain;
    }

    public Vector3I Coordinates { get; }
    /// <summary>The ground here; null for air.</summary>
    public TerrainDec CurrentTerrain;
    public readonly List<Entity> EntitiesOnTile = new();
    public readonly List<Zone> Zones = new();

    public bool IsOriginalTerrain => CurrentTerrain == originalTerrain;
    public bool IsEmpty => CurrentTerrain == null && EntitiesOnTile.Count == 0;

    public Entity GetEntityOnTile(Func<Entity, bool> predicate) => EntitiesOnTile.FirstOrDefault(predicate);

    /// <summary>The ground the map was made with: current and original at once.</summary>
    public void SetTerrain(TerrainDec terrain) => CurrentTerrain = originalTerrain = terrain;

    public TerrainDec OriginalTerrain => originalTerrain;

    /// <summary>A loaded tile: its current and original ground as saved.</summary>
    public void Restore(TerrainDec current, TerrainDec original) => (CurrentTerrain, originalTerrain) = (current, original);
}
