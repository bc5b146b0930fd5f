// Stand-in for the game (Ascent): mouse modes (placing furniture) and the selection.
using System.Collections.Generic;
using Ascent.Entities;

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
}

/// <summary>Shows the furniture being placed as a preview entity.</summary>
public partial class BuildSiteFurnitureSpawner
{
    private Entity previewEntity;

    public BuildSiteFurnitureSpawner(Entity preview) { previewEntity = preview; }
}

public static partial class Selection
{
    private static readonly List<Entity> selected = new();

    public static bool IsSelected(Entity entity) => entity != null && selected.Contains(entity);
}
