// Stand-in for the game (Ascent): the architect (build menu) set-up that runs once the decs are loaded.
using Ascent.Maps;

namespace Ascent;

public static partial class ArchitectUtility
{
    /// <summary>Called by the game after every dec is loaded (the mod patches it to add its content).</summary>
    public static void InitializeDecs() => GrowZone.InitializeCrops();
}
