/*
 * A def that starts the farming mod from its post-load hook, reporting any failure to the mod's
 * log file.
 */
using System;
using System.Runtime.CompilerServices;
using RenriMex.NativeKit;

namespace AshFarming.Native
{
    // Loaded as a def. Once it has been loaded, it starts the mod.
    public class Bootstrap : Dec.Dec
    {
        public override void PostLoad(Action<string> reporter)
        {
            try
            {
                // Start runs only when Ensure returns true, and an exception from either call is
                // reported instead of escaping PostLoad.
                if (HarmonyHome.Ensure("Hearth & Harvest", "ashfarming.log"))
                    Start();
            }
            catch (Exception e)
            {
                HarmonyHome.Report("Hearth & Harvest", "ashfarming.log", "could not start: " + e);
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        static void Start() => FarmingMod.ApplyAll("game mod loader");
    }
}
