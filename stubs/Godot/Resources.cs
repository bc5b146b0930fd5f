// Stand-in for the engine's C# API (Godot): resources, PackedScene and ResourceLoader over a mount table.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;

namespace Godot;

public partial class Resource : GodotObject
{
    // A memberwise copy of the same class; with subresources, resources it holds in fields are copied too.
    public Resource Duplicate(bool subresources = false)
    {
        var copy = (Resource)MemberwiseClone();
        copy.TakeNewId();
        copy.CopyOwnState();
        if (subresources)
            for (var t = GetType(); t != typeof(GodotObject); t = t.BaseType)
                foreach (var f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    if (f.GetValue(copy) is Resource r) f.SetValue(copy, r.Duplicate(true));
        return copy;
    }

    // A class holding lists gives its copy lists of its own.
    internal virtual void CopyOwnState() { }
}

public partial class PackedScene : Resource
{
    internal Func<Node> Build;

    public Node Instantiate() => Build?.Invoke();
}

// Paths resolve through the mount table: with Mount("renrimex.farming", dir), "renrimex.farming/Models/Oven.glb"
// is dir/Models/Oven.glb. A missing file loads as null. An existing .glb (a placeholder) is a scene of a Node3D
// holding one MeshInstance3D with an empty ArrayMesh; an existing .tscn/.scn is a scene of an empty Node3D;
// an .ogg is an AudioStreamOggVorbis. Nothing is parsed.
public static partial class ResourceLoader
{
    public enum CacheMode { Ignore, Reuse, Replace, IgnoreDeep, ReplaceDeep }

    private static readonly object Gate = new();
    private static readonly Dictionary<string, string> Mounts = new(StringComparer.Ordinal);
    private static readonly Dictionary<string, Resource> Cache = new(StringComparer.Ordinal);

    // Stand-in only: serve paths under prefix (e.g. "res://" or "renrimex.farming") from directory.
    public static void Mount(string prefix, string directory)
    {
        lock (Gate) Mounts[prefix.TrimEnd('/')] = directory;
    }

    public static bool Exists(string path, string typeHint = "") => FileFor(path) is { } f && File.Exists(f);

    public static T Load<T>(string path, string typeHint = null, CacheMode cacheMode = CacheMode.Reuse) where T : class
    {
        lock (Gate)
        {
            bool reuse = cacheMode == CacheMode.Reuse;
            if (reuse && Cache.TryGetValue(path, out var cached)) return cached as T;
            var file = FileFor(path);
            if (file == null || !File.Exists(file)) return null;
            var res = Make(file);
            if (res != null && cacheMode is CacheMode.Reuse or CacheMode.Replace or CacheMode.ReplaceDeep) Cache[path] = res;
            return res as T;
        }
    }

    private static string FileFor(string path)
    {
        if (string.IsNullOrEmpty(path)) return null;
        lock (Gate)
            foreach (var (prefix, dir) in Mounts.OrderByDescending(m => m.Key.Length))
                if (path.StartsWith(prefix, StringComparison.Ordinal) && (path.Length == prefix.Length || path[prefix.Length] == '/'))
                    return Path.Combine(dir, path[prefix.Length..].TrimStart('/'));
        return null;
    }

    private static Resource Make(string file)
    {
        var stem = Path.GetFileNameWithoutExtension(file);
        switch (Path.GetExtension(file).ToLowerInvariant())
        {
            case ".glb" or ".gltf":
                var mesh = new ArrayMesh();
                return new PackedScene
                {
                    Build = () =>
                    {
                        var root = new Node3D { Name = stem };
                        root.AddChild(new MeshInstance3D { Name = stem, Mesh = mesh });
                        return root;
                    },
                };
            case ".tscn" or ".scn":
                return new PackedScene { Build = () => new Node3D { Name = stem } };
            case ".ogg":
                return new AudioStreamOggVorbis();
            default:
                return null;
        }
    }
}
