using System;
using System.IO;
using System.Reflection;
using System.Runtime.CompilerServices;

namespace RenriMex.NativeKit
{
    /// <summary>
    /// Makes sure HarmonyLib can load before a mod starts: 0Harmony is resolved from the mod's own
    /// assembly folder where the game has none.
    /// </summary>
    internal static class HarmonyHome
    {
        private static bool _hooked;

        /// <summary>True once HarmonyLib has loaded; otherwise reports why and answers false.</summary>
        internal static bool Ensure(string mod, string logFile)
        {
            try
            {
                if (!_hooked)
                {
                    AppDomain.CurrentDomain.AssemblyResolve += Resolve;
                    _hooked = true;
                }
                Touch();
                return true;
            }
            catch (Exception e)
            {
                Report(mod, logFile, "HarmonyLib could not be loaded, so the mod does not start: " + e.Message);
                return false;
            }
        }

        /// <summary>Loading a HarmonyLib type here makes a missing 0Harmony fail inside Ensure's try.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static void Touch() => _ = typeof(HarmonyLib.Harmony).Assembly;

        private static Assembly Resolve(object sender, ResolveEventArgs args)
        {
            if (new AssemblyName(args.Name).Name != "0Harmony") return null;
            var dir = Path.GetDirectoryName(typeof(HarmonyHome).Assembly.Location);
            var path = string.IsNullOrEmpty(dir) ? null : Path.Combine(dir, "0Harmony.dll");
            return path != null && File.Exists(path) ? Assembly.LoadFrom(path) : null;
        }

        /// <summary>
        /// Writes a line to the mod's log: the file named by the variable NAME_LOG (ashfarming.log
        /// reads ASHFARMING_LOG), else that file in the temp folder. A failure is swallowed.
        /// </summary>
        internal static void Report(string mod, string logFile, string line)
        {
            try
            {
                var variable = Path.GetFileNameWithoutExtension(logFile).ToUpperInvariant() + "_LOG";
                var path = Environment.GetEnvironmentVariable(variable) ?? Path.Combine(Path.GetTempPath(), logFile);
                File.AppendAllText(path, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + "  " + mod + ": " + line + Environment.NewLine);
            }
            catch { }
        }
    }
}
