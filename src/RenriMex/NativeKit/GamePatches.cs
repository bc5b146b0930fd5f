using System;
using System.Linq;
using System.Reflection;
using HarmonyLib;

namespace RenriMex.NativeKit
{
    /// <summary>
    /// Applies every [GamePatch] class of an assembly through Harmony.
    /// </summary>
    internal static class GamePatches
    {
        /// <summary>Where a failed patch is reported; the host sets it.</summary>
        internal static Action<string> Log;

        /// <summary>
        /// Each class is patched on its own, so one that fails is logged and the rest still apply.
        /// Returns how many applied.
        /// </summary>
        internal static int Apply(Harmony harmony, Assembly assembly)
        {
            int applied = 0;
            foreach (var type in AccessTools.GetTypesFromAssembly(assembly))
            {
                var patch = type.GetCustomAttribute<GamePatchAttribute>();
                if (patch == null) continue;
                try
                {
                    var target = Target(patch) ?? throw new MissingMemberException(patch.Type?.FullName, patch.Member ?? ".ctor");
                    var prefix = AccessTools.Method(type, "Prefix");
                    var postfix = AccessTools.Method(type, "Postfix");
                    if (prefix == null && postfix == null) throw new MissingMethodException(type.FullName, "Prefix or Postfix");
                    harmony.Patch(target,
                        prefix: prefix == null ? null : new HarmonyMethod(prefix),
                        postfix: postfix == null ? null : new HarmonyMethod(postfix));
                    applied++;
                }
                catch (Exception e)
                {
                    Log?.Invoke($"patch {type.FullName} not applied: {e.Message}");
                }
            }
            return applied;
        }

        private static MethodBase Target(GamePatchAttribute p) => p.Kind switch
        {
            GamePatchKind.Getter => AccessTools.PropertyGetter(p.Type, p.Member),
            GamePatchKind.Setter => AccessTools.PropertySetter(p.Type, p.Member),
            GamePatchKind.Constructor => AccessTools.Constructor(p.Type, p.Parameters ?? Type.EmptyTypes),
            _ => AccessTools.Method(p.Type, p.Member, p.Parameters),
        };
    }
}
