/*
 * The kinds of member a game patch can target.
 */
using HarmonyLib;
using Ascent.Entities;

namespace RenriMex.NativeKit
{
    internal enum GamePatchKind
    {
        Method,
        Getter,
        Setter,
        Constructor,
    }
}
