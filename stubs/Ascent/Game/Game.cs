// Stand-in for the game (Ascent): boot (its data, the mods and their decs), the frame loop and the world's life.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using Ascent.Engine;
using Ascent.Entities;
using Ascent.Maps;
using Ascent.UI;
using Ascent.Worlds;
using Godot;

namespace Ascent;

public static partial class Game
{
    /// <summary>One frame of engine time.</summary>
    public const double FrameSeconds = 1.0 / 60;

    public static SceneTree Tree { get; private set; }

    /// <summary>Where the game writes what it has to say (the dec loader's reports among it).</summary>
    public static Action<string> Log = m => Console.Error.WriteLine("game: " + m);

    /// <summary>The game's own decs, beside its assembly.</summary>
    public static string DataDir => Path.Combine(Path.GetDirectoryName(typeof(Game).Assembly.Location)!, "Data");

    /// <summary>
    /// Starts the engine's scene tree, then the mod loading: each folder of modsDir is mounted under its
    /// name, its Assemblies/*.dll loaded, and its Decs/*.xml read with the game's own; then every dec's
    /// PostLoad runs and the architect's decs are initialised. Once per process.
    /// </summary>
    public static void Boot(string modsDir = null)
    {
        if (Tree != null) return;
        modsDir ??= DefaultModsDir();
        Tree = new SceneTree();
        Godot.Engine.SetMainLoop(Tree);
        GameRoot.MainNode = Tree.Root;
        GameUI.Instance = new GameUI { Name = "GameUI" };
        Tree.Root.AddChild(GameUI.Instance);
        var files = Directory.Exists(DataDir) ? Directory.GetFiles(DataDir, "*.xml").OrderBy(f => f).ToList() : new List<string>();
        foreach (var mod in Directory.Exists(modsDir) ? Directory.GetDirectories(modsDir).OrderBy(d => d) : Enumerable.Empty<string>())
        {
            ResourceLoader.Mount(Path.GetFileName(mod), mod);
            var asm = Path.Combine(mod, "Assemblies");
            if (Directory.Exists(asm))
                foreach (var dll in Directory.GetFiles(asm, "*.dll").OrderBy(f => f)) Assembly.LoadFrom(dll);
            var decs = Path.Combine(mod, "Decs");
            if (Directory.Exists(decs)) files.AddRange(Directory.GetFiles(decs, "*.xml", SearchOption.AllDirectories).OrderBy(f => f));
        }
        var loaded = Dec.Loader.Read(files, Log);
        FillHolders();
        Dec.Loader.PostLoad(loaded, Log);
        ArchitectUtility.InitializeDecs();
    }

    /// <summary>The nearest build/Mods folder above the program: where the mods are built.</summary>
    private static string DefaultModsDir()
    {
        for (var dir = new DirectoryInfo(AppContext.BaseDirectory); dir != null; dir = dir.Parent)
            if (Directory.Exists(Path.Combine(dir.FullName, "build", "Mods"))) return Path.Combine(dir.FullName, "build", "Mods");
        return "Mods";
    }

    /// <summary>The game's well-known decs: each static field of the *Of holders is the dec of its name.</summary>
    private static void FillHolders()
    {
        foreach (var holder in typeof(Game).Assembly.GetTypes().Where(t => t.IsAbstract && t.IsSealed && t.Name.EndsWith("Of")))
            foreach (var f in holder.GetFields(BindingFlags.Public | BindingFlags.Static))
                if (Dec.Database.Get(f.Name) is { } d && f.FieldType.IsInstanceOfType(d)) f.SetValue(null, d);
                else Log($"{holder.Name}.{f.Name}: no such dec");
    }

    /// <summary>A new world, closing the one before. Not loaded from a save, so each mod reads no entries.</summary>
    public static World NewWorld()
    {
        var w = OpenWorld();
        SaveManager.ReadNoEntries();
        return w;
    }

    /// <summary>An empty world in place of the one before: a new one's, or a save's before it is rebuilt.</summary>
    internal static World OpenWorld()
    {
        CloseWorld();
        return World.Active = new World();
    }

    /// <summary>A map of the given size, its ground (y = 0) of one terrain; the world's home map if it has none.</summary>
    public static Map NewMap(Vector3I size, TerrainDec ground)
    {
        var world = World.Active ?? NewWorld();
        var map = new Map(size);
        for (int x = 0; x < size.X; x++)
            for (int z = 0; z < size.Z; z++)
                map.GetTileAt(new Vector3I(x, 0, z)).SetTerrain(ground);
        world.HomeMap ??= map;
        world.ActiveMap = map;
        return map;
    }

    /// <summary>Back to the menu: the world's entities leave the scene and World.Closed is raised.</summary>
    public static void CloseWorld()
    {
        var w = World.Active;
        if (w == null) return;
        foreach (var map in w.Maps)
            foreach (var e in map.GetSpawnedEntities<Entity>()) e.Renderer?.Clear();
        World.Active = null;
        World.RaiseClosed();
    }

    /// <summary>
    /// One frame: the clock moves, queued spawns and destroys land, each map's grid balances, every spawned entity
    /// updates (with engine seconds times the game speed), then the engine runs its frame (ProcessFrame, tweens, frees).
    /// </summary>
    public static void Frame(double delta = FrameSeconds)
    {
        var w = World.Active;
        if (w != null)
        {
            w.Time.Advance(delta);
            EntitySpawner.ProcessQueues();
            double dt = delta * w.Time.TimeScale;
            foreach (var map in w.Maps)
            {
                map.ElectricGrid.Balance(map);
                foreach (var e in map.GetSpawnedEntities<Entity>())
                    if (e.IsSpawned) e.Update(dt);
            }
        }
        Tree.RunFrame(delta);
    }

    public static void RunFrames(int frames)
    {
        for (int i = 0; i < frames; i++) Frame();
    }

    /// <summary>Runs frames until this many game hours have passed.</summary>
    public static void RunHours(double hours)
    {
        var time = World.Active?.Time;
        if (time == null || time.TimeScale <= 0) return;
        var until = time.CurrentTime.TotalHours + hours;
        while (time.CurrentTime.TotalHours < until - 1e-9 && World.Active?.Time == time) Frame();
    }

    /// <summary>Runs frames at the engine's pace for this many seconds of real time (what the mod times on the wall clock).</summary>
    public static void RunRealSeconds(double seconds)
    {
        var clock = System.Diagnostics.Stopwatch.StartNew();
        while (clock.Elapsed.TotalSeconds < seconds)
        {
            Frame();
            System.Threading.Thread.Sleep(15);
        }
    }
}
