// Stand-in for the game (Ascent): zones (grow and storage) over map tiles.
using System.Collections.Generic;
using System.Linq;
using Ascent.Entities;
using Dec;
using Godot;

namespace Ascent.Maps;

public partial class Zone
{
    public readonly HashSet<Vector3I> Positions = new();

    public virtual bool IsTileValid(TileData tile) => tile != null && tile.CurrentTerrain != null;

    /// <summary>Adds a tile when it is valid for the zone.</summary>
    public bool TryAddTile(TileData tile)
    {
        if (!IsTileValid(tile) || !Positions.Add(tile.Coordinates)) return false;
        tile.Zones.Add(this);
        return true;
    }

    public virtual void MakeInfoReadout(BoxContainer parent) { }
}

public partial class GrowZone : Zone
{
    /// <summary>Every crop a grow zone can be set to.</summary>
    private static PlantDec[] AllCrops;

    public PlantDec Crop;

    internal static void InitializeCrops() => AllCrops = Database<PlantDec>.List.Where(p => p.IsCrop).ToArray();

    public override bool IsTileValid(TileData tile) => base.IsTileValid(tile) && tile.CurrentTerrain.Fertility > 0f;

    public override void MakeInfoReadout(BoxContainer parent) => base.MakeInfoReadout(parent);
}

public partial class StorageZone : Zone { }
