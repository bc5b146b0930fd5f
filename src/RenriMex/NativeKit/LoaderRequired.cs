using System;
using System.Linq;
using Godot;

namespace RenriMex.NativeKit
{
    /// <summary>
    /// The native route runs only inside the game's mod loading: the pieces NativeHost joins must
    /// be there.
    /// </summary>
    internal static class LoaderRequired
    {
        /// <summary>The game's own types NativeHost joins, by full name.</summary>
        private static readonly string[] Pieces = { "Ascent.UI.Menu", "Ascent.Worlds.SaveManager", "Ascent.Worlds.World" };

        internal static bool Check(string mod, Action<string> log)
        {
            var missing = Pieces.Where(p => Type.GetType(p + ", Ascent") == null).ToList();
            if (Engine.GetMainLoop() is not SceneTree) missing.Insert(0, "the engine's scene tree");
            if (missing.Count == 0) return true;
            log?.Invoke($"{mod}: not started, the game's mod loading is not running (missing: {string.Join(", ", missing)})");
            return false;
        }
    }
}
