using System;

namespace RenriMex.NativeKit
{
    /// <summary>
    /// Marks a class as a patch of one game member: its Prefix and Postfix are applied to the
    /// member by GamePatches.Apply. A null member name with GamePatchKind.Constructor targets a
    /// constructor.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = false)]
    internal sealed class GamePatchAttribute : Attribute
    {
        public Type Type { get; }
        public string Member { get; }
        /// <summary>Null when the member is found by name alone.</summary>
        public Type[] Parameters { get; }
        public GamePatchKind Kind { get; }

        public GamePatchAttribute(Type type, string member, Type[] parameters = null, GamePatchKind kind = GamePatchKind.Method)
        {
            Type = type;
            Member = member;
            Parameters = parameters;
            Kind = kind;
        }

        public GamePatchAttribute(Type type, string member, Type parameter) : this(type, member, new[] { parameter }) { }

        public GamePatchAttribute(Type type, string member, GamePatchKind kind) : this(type, member, null, kind) { }
    }
}
