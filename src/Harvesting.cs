using Ascent.Entities;
using RenriMex.NativeKit;

namespace AshFarming
{
    /// <summary>
    /// The cut: a plant harvested at full growth gives its byproduct beside its main yield, and
    /// what is queued to spawn at its spot is tagged with the harvester's faction, so it folds
    /// into nearby stacks when it lands.
    /// </summary>
    internal static class Harvesting
    {
        [GamePatch(typeof(Plant), nameof(Plant.Harvest))]
        internal static class Patch_Harvest
        {
            private static void Postfix(Plant __instance, Agent harvester)
            {
                var map = __instance.Map;
                if (map == null || __instance.PlantDec == null)
                {
                    return;
                }
                // Queued at the same spot as the yield, so both are tagged below. An unknown item
                // name gives nothing.
                if (__instance.Growth >= 1f
                    && Byproducts.Table.TryGetValue(__instance.PlantDec.DecName, out var spare)
                    && spare.Item2 > 0
                    && Dec.Database<ItemDec>.Get(spare.Item1) is { } dec)
                {
                    var item = (Item)dec.MakeEntity();
                    item.StackCount = spare.Item2;
                    item.Spawn(map, __instance.PositionWorld, true);
                }
                HarvestStacking.TagQueued(__instance.PositionWorld, harvester?.Faction);
            }
        }
    }
}
