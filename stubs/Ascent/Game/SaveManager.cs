// Stand-in for the game (Ascent): the save file, with the world and each mod's entries.
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;

namespace Ascent.Worlds;

public static partial class SaveManager
{
    public sealed class ModEntry
    {
        public int Version { get; set; }
        public string Data { get; set; }
    }

    /// <summary>Raised while a save is written: each handler adds its entries by key.</summary>
    public static event Action<IDictionary<string, ModEntry>> WritingModData;

    /// <summary>Raised once a save has been read and its world rebuilt.</summary>
    public static event Action<IReadOnlyDictionary<string, ModEntry>> ReadModData;

    private sealed class File_
    {
        public Dictionary<string, ModEntry> Mods { get; set; } = new();
    }

    public static void Save(string path)
    {
        var file = new File_();
        WritingModData?.Invoke(file.Mods);
        File.WriteAllText(path, JsonSerializer.Serialize(file));
    }

    public static void Load(string path)
    {
        var file = JsonSerializer.Deserialize<File_>(File.ReadAllText(path)) ?? new File_();
        ReadModData?.Invoke(file.Mods);
    }
}
