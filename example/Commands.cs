// The player's actions as typed commands: each is a method of Commands named after it (any case).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using Ascent;
using Ascent.AI;
using Ascent.Engine;
using Ascent.Entities;
using Ascent.Maps;
using Ascent.UI;
using Ascent.Worlds;
using Godot;

namespace Example;

public static partial class Commands
{
    public static void Run(string line)
    {
        var words = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        var command = typeof(Commands).GetMethod(words[0], BindingFlags.Static | BindingFlags.NonPublic | BindingFlags.IgnoreCase, null, new[] { typeof(string[]) }, null)
            ?? throw new ArgumentException("no command " + words[0]);
        command.Invoke(null, BindingFlags.DoNotWrapExceptions, null, new object[] { words.Skip(1).ToArray() }, null);
    }

    private static Map Here => World.Active?.ActiveMap ?? throw new InvalidOperationException("no map: make one first");
    private static int I(string s) => int.Parse(s, CultureInfo.InvariantCulture);
    private static double D(string s) => double.Parse(s, CultureInfo.InvariantCulture);
    private static T DecOf<T>(string name) where T : Dec.Dec => Dec.Database<T>.Get(name) ?? throw new ArgumentException($"no {typeof(T).Name} {name}");
    private static string Rest(string[] a, int from) => string.Join(' ', a.Skip(from));

    /// <summary>The ground tiles of a rectangle given as x z [x2 z2].</summary>
    private static IEnumerable<Vector3I> Area(string[] a, int at)
    {
        int x = I(a[at]), z = I(a[at + 1]), x2 = a.Length > at + 3 ? I(a[at + 2]) : x, z2 = a.Length > at + 3 ? I(a[at + 3]) : z;
        for (int i = Math.Min(x, x2); i <= Math.Max(x, x2); i++)
            for (int k = Math.Min(z, z2); k <= Math.Max(z, z2); k++) yield return new Vector3I(i, 0, k);
    }

    /// <summary>A type of the mod as the game loaded it from build/Mods (the example does not reference it).</summary>
    private static Type ModType(string name) => AppDomain.CurrentDomain.GetAssemblies().First(x => x.GetName().Name == "AshFarming").GetType(name, true);

    private static Human Colonist(string name) => Here.GetSpawnedEntities<Human>()
        .FirstOrDefault(h => h.Name.FullName == name || h.Name.ShortName == name) ?? throw new ArgumentException("no colonist " + name);

    /// <summary>The entity on a ground tile, of the named dec when given.</summary>
    private static Entity EntityAt(string x, string z, string dec = null) =>
        Here.GetSpawnedEntities<Entity>().Where(e => e.PositionWorld.ToMapSpace() == new Vector3I(I(x), 0, I(z)) && (dec == null || e.Dec?.DecName == dec))
            .OrderBy(e => e is Item ? 0 : 1).FirstOrDefault() ?? throw new ArgumentException($"nothing at {x} {z}");

    /// <summary>map X Y Z [terrain]: a new world with a map of that size (Y up), its ground of one terrain.</summary>
    private static void Map(string[] a)
    {
        Game.NewWorld();
        Game.NewMap(new Vector3I(I(a[0]), I(a[1]), I(a[2])), DecOf<TerrainDec>(a.Length > 3 ? a[3] : "RegularSoil"));
        Console.WriteLine($"  a {a[0]} x {a[1]} x {a[2]} map");
    }

    /// <summary>terrain DEC X Z [X2 Z2]: the ground of a tile or a rectangle.</summary>
    private static void Terrain(string[] a)
    {
        var t = DecOf<TerrainDec>(a[0]);
        foreach (var p in Area(a, 1)) Here.GetTileAt(p).SetTerrain(t);
    }

    /// <summary>roof X Z [X2 Z2]: a roof over ground tiles (a floor on the level above).</summary>
    private static void Roof(string[] a)
    {
        var floor = Dec.Database<TerrainDec>.List.First(t => t.IsBuildable);
        foreach (var p in Area(a, 0)) { Here.GetTileAt(p + new Vector3I(0, 1, 0)).SetTerrain(floor); Here.InvalidateTile(p + new Vector3I(0, 1, 0)); }
    }

    /// <summary>spawn DEC X Z [COUNT]: any dec's entity on a ground tile (a stack of COUNT).</summary>
    private static void Spawn(string[] a)
    {
        var e = DecOf<EntityDec>(a[0]).MakeEntity();
        if (e is Item item && a.Length > 3) item.StackCount = I(a[3]);
        e.Spawn(Here, new Vector3(I(a[1]), 0, I(a[2])));
    }

    /// <summary>colonist NAME X Z: one of the player's colonists.</summary>
    private static void Colonist(string[] a)
    {
        var h = (Human)DecOf<EntityDec>("Human").MakeEntity();
        h.Faction = FactionDecOf.Player;
        h.Name = new AgentName { FullName = a[0], ShortName = a[0] };
        h.Spawn(Here, new Vector3(I(a[1]), 0, I(a[2])));
    }

    /// <summary>zone CROP X Z X2 Z2: a grow zone of a crop.</summary>
    private static void Zone(string[] a)
    {
        var zone = new GrowZone { Crop = DecOf<PlantDec>(a[0]) };
        int n = Area(a, 1).Count(p => zone.TryAddTile(Here.GetTileAt(p)));
        Here.Zones.Add(zone);
        Console.WriteLine($"  a {a[0]} zone of {n} tiles");
    }

    /// <summary>power on|off: the map's supply besides its solar panels feeds the grid or not.</summary>
    private static void Power(string[] a) => Here.ElectricGrid.Supply = a[0] == "on";

    /// <summary>frames N; hours H (game hours); seconds S (real seconds, at the engine's pace).</summary>
    private static void Frames(string[] a) => Game.RunFrames(I(a[0]));
    private static void Hours(string[] a) => Game.RunHours(D(a[0]));
    private static void Seconds(string[] a) => Game.RunRealSeconds(D(a[0]));

    /// <summary>dev LABEL / cmd LABEL: clicks a button of the developer menu / the player's command menu.</summary>
    private static void Dev(string[] a) { if (!Menu.Developer.Click(Rest(a, 0))) throw new ArgumentException("no developer button " + Rest(a, 0)); }
    private static void Cmd(string[] a) { if (!Menu.Commands.Click(Rest(a, 0))) throw new ArgumentException("no command button " + Rest(a, 0)); }

    /// <summary>act COLONIST X Z LABEL: clicks a context action of the item on a tile, for a colonist.</summary>
    private static void Act(string[] a)
    {
        var who = Colonist(a[0]);
        var target = EntityAt(a[1], a[2]);
        var buttons = Dec.Database<TaskDec>.List.Where(d => d.TaskWorker != null)
            .SelectMany(d => d.TaskWorker.GetContextActionsFor(who, target) ?? Enumerable.Empty<ButtonData>()).ToList();
        var b = buttons.FirstOrDefault(x => x.Label == Rest(a, 3))
            ?? throw new ArgumentException($"no action {Rest(a, 3)}; there are: {string.Join(", ", buttons.Select(x => x.Label))}");
        b.OnClick();
    }

    /// <summary>info X Z [DEC]: prints an entity's info readout.</summary>
    private static void Info(string[] a)
    {
        var e = EntityAt(a[0], a[1], a.Length > 2 ? a[2] : null);
        var panel = new BoxContainer();
        e.MakeInfoReadout(panel);
        Console.WriteLine($"  {e.Dec?.DecName}:");
        foreach (var label in panel.GetChildren().OfType<Label>()) Console.WriteLine("    " + label.Text);
        panel.Free();
    }

    /// <summary>loader ROUTE: another loader starts the mod, handing itself over as a dictionary to FarmingMod.StartFromLoader.</summary>
    private static void Loader(string[] a) => ModType("AshFarming.FarmingMod").GetMethod("StartFromLoader")
        .Invoke(null, new object[] { new Dictionary<string, object> { ["ModId"] = "renrimex.farming", ["Route"] = Rest(a, 0) } });

    /// <summary>capability OWNER NAME VERSION: another mod reads a published capability through the kit's Shared.TryRead and prints its entries.</summary>
    private static void Capability(string[] a)
    {
        var args = new object[] { a[0], a[1], I(a[2]), null };
        if (!(bool)ModType("RenriMex.NativeKit.Shared").GetMethod("TryRead").MakeGenericMethod(typeof(Dictionary<string, object>)).Invoke(null, args))
        {
            Console.WriteLine("  not found");
            return;
        }
        var entries = (Dictionary<string, object>)args[3];
        string Show(object v) => v is System.Collections.IEnumerable e and not string ? string.Join(", ", e.Cast<object>().Select(Show))
            : v is Func<double> f ? Show(f()) : Convert.ToString(v, CultureInfo.InvariantCulture);
        foreach (var (key, value) in entries)
            if (value is Func<object, string, double[]> doses)
                foreach (var h in Here.GetSpawnedEntities<Human>())
                    foreach (var kind in (string[])entries["Kinds"]) Console.WriteLine($"    {key} {h.ShortNameOrLabel} {kind} = {doses(h, kind).Length}");
            else Console.WriteLine($"    {key} = {Show(value)}");
    }

    /// <summary>save FILE / load FILE / close: the world to a file, back from it, and back to the menu.</summary>
    private static void Save(string[] a) => SaveManager.Save(a[0]);
    private static void Load(string[] a) => SaveManager.Load(a[0]);
    private static void Close(string[] a) => Game.CloseWorld();
}
