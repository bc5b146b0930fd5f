using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using Ascent.AI;
using Ascent.Entities;
using Ascent.Worlds;
using RenriMex.NativeKit;
using Godot;

namespace AshFarming
{
    /// <summary>
    /// Stackable yield is tagged with the worker's faction; when a tagged item spawns it
    /// folds into nearby stacks of the same item that the faction has not reserved, and
    /// only the remainder is placed.
    /// </summary>
    internal static class HarvestStacking
    {
        internal const float Radius = 4f;

        /// <summary>
        /// Items are held weakly: an item that never spawns drops its tag with it.
        /// </summary>
        private static readonly ConditionalWeakTable<Item, FactionDec> Tagged = new();

        /// <summary>Tag a stackable item so it merges into nearby stacks when it spawns.</summary>
        internal static void Tag(Item item, FactionDec faction)
        {
            // The first faction to tag an item keeps it; a later tag is ignored.
            if (item != null && item.ItemDec.CanStack && !Tagged.TryGetValue(item, out _))
            {
                Tagged.Add(item, faction);
            }
        }

        // Tag the stackable items already queued to spawn at this position.
        internal static void TagQueued(Vector3 pos, FactionDec faction)
        {
            if (!(QueueField?.GetValue(null) is IEnumerable queue))
            {
                return;
            }
            foreach (object req in queue)
            {
                // The request type's fields are looked up once, from the first queued request, and
                // reused.
                if (ReqEntity == null)
                {
                    ReqEntity = req.GetType().GetField("Entity");
                    ReqPosition = req.GetType().GetField("Position");
                    if (ReqEntity == null || ReqPosition == null)
                    {
                        return; // vanilla moved the fields
                    }
                }
                // Positions must match exactly. A request spawning anywhere else stays untagged.
                if (ReqEntity.GetValue(req) is Item item && item.ItemDec.CanStack
                    && (Vector3)ReqPosition.GetValue(req) == pos
                    && !Tagged.TryGetValue(item, out _))
                {
                    Tagged.Add(item, faction);
                }
            }
        }

        // EntitySpawner's private queue of pending spawn requests.
        private static readonly FieldInfo QueueField = typeof(EntitySpawner).GetField("SpawnQueue",
            BindingFlags.Static | BindingFlags.NonPublic);
        private static FieldInfo ReqEntity;
        private static FieldInfo ReqPosition;

        // A finished craft tags its stackable output with the worker's faction.
        [GamePatch(typeof(ToilCraft), "DoWork")]
        internal static class Patch_ToilCraft
        {
            private static void Postfix(bool __result, ToilCraft __instance, Agent ___Agent)
            {
                if (!__result || __instance.Output == null)
                {
                    return;
                }
                foreach (Entity e in __instance.Output)
                {
                    if (e is Item yield && yield.ItemDec.CanStack
                        && !Tagged.TryGetValue(yield, out _))
                    {
                        // A craft with no agent tags a null faction, and a null faction merges
                        // ignoring reservations.
                        Tagged.Add(yield, ___Agent?.Faction);
                    }
                }
            }
        }

        /// <summary>Merge on spawn: fold into stacks within Radius that the faction has not
        /// reserved, nearest first, up to their cap, blending freshness; only a remainder
        /// spawns.</summary>
        [GamePatch(typeof(Item), "Spawn", new System.Type[] { typeof(Ascent.Maps.Map), typeof(Vector3), typeof(Vector3), typeof(bool) })]
        internal static class Patch_ItemSpawn
        {
            private static bool Prefix(Item __instance, Ascent.Maps.Map map, Vector3 pos)
            {
                if (map == null || !Tagged.TryGetValue(__instance, out FactionDec faction))
                {
                    return true;
                }
                // Untagged before merging, so a remainder that spawns, or a later Spawn of this
                // item, does not merge again.
                Tagged.Remove(__instance);
                int max = __instance.ItemDec.MaxStackCount;
                // ToList takes the candidates before any stack count changes.
                foreach (Item stack in map.GetSpawnedEntities<Item>().Where(s
                    => s != __instance
                        && s.CanStackWith(__instance)
                        && s.StackCount < max
                        && s.PositionWorld.DistanceTo(pos) <= Radius
                        && (faction == null || !ReservationManager.IsReservedBy(s, faction)))
                    .OrderBy(s => s.PositionWorld.DistanceTo(pos)).ToList())
                {
                    // Example: cap 75, a stack of 70 and 10 incoming give room 5. The stack fills
                    // to 75 and the other 5 go on to the next stack.
                    int room = Mathf.Min(max - stack.StackCount, __instance.StackCount);
                    // Blend runs before the counts change, so freshness is weighted by the old
                    // count and the added amount.
                    Spoilage.Blend(stack, stack.StackCount, room, Spoilage.FreshOf(__instance));
                    stack.StackCount += room;
                    __instance.StackCount -= room;
                    if (__instance.StackCount <= 0)
                    {
                        // Everything merged, so the original Spawn is skipped and this item never
                        // enters the map.
                        return false;
                    }
                }
                return true;
            }
        }
    }
}
