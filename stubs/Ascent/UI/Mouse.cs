// Stand-in for the game (Ascent): mouse modes (placing furniture) and the selection.
using System.Collections.Generic;
using Ascent.Entities;
using Godot;

namespace Ascent.UI;

public partial class MouseMode { }

public static partial class Mouse
{
    public static MouseMode ActiveMode;
}

public partial class MouseModePlaceFurniture : MouseMode
{
    private readonly BuildSiteFurnitureSpawner buildSiteFurnitureSpawner;

    public MouseModePlaceFurniture(BuildSiteFurnitureSpawner spawner) { buildSiteFurnitureSpawner = spawner; }

    /// <summary>Placing ends (another mode takes over): the preview goes.</summary>
    public void Exit() => buildSiteFurnitureSpawner?.Clear();
}

/// <summary>Shows the furniture being placed as a preview entity.</summary>
public partial class BuildSiteFurnitureSpawner
{
    private readonly Entity previewEntity;

    /// <summary>A build site of the furniture, unspawned, drawn at a spot under the scene root.</summary>
    public BuildSiteFurnitureSpawner(EntityDec furniture, Vector3 at)
    {
        var site = new BuildSiteFurnitureDec { DecName = furniture.DecName + "_BuildSite", Building = furniture, Renderer = furniture.Renderer };
        previewEntity = site.MakeEntity();
        previewEntity.PositionWorld = at;
        previewEntity.Renderer?.Build();
    }

    public void Clear() => previewEntity.Renderer?.Clear();
}

public static partial class Selection
{
    private static readonly List<Entity> selected = new();

    public static bool IsSelected(Entity entity) => entity != null && selected.Contains(entity);

    /// <summary>The player clicks an entity: it alone is selected (null clears the selection).</summary>
    public static void Select(Entity entity)
    {
        selected.Clear();
        if (entity != null) selected.Add(entity);
    }
}
