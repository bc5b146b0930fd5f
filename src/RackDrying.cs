using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text.Json;
using Ascent.AI;
using Ascent.Engine;
using Ascent.Entities;
using Ascent.Maps;
using Ascent.UI;
using Ascent.Worlds;
using RenriMex.NativeKit;
using Dec;
using Godot;

namespace AshFarming;

// Curing the harvest.
//
// Healroot, tobacco and fibre go on a rack fresh and come off, after a
// while, as cured goods.
//
// THE RACK
//   `AshFarm_DryingRack` is a wooden frame in the open air. Under a roof or
//   in an enclosed room nothing dries on it, and rain slows it.
//
//   `AshFarm_Dehydrator` is a powered frame: four slots, power needed, and
//   twice the pace, wherever it stands.
//
// LOADING
//   A hauler fetches fresh goods and carries them to a rack with empty
//   slots on the same map. One bundle of a kind takes one slot.
//
// DRYING
//   A slot is done after its kind's hours, divided by the frame's speed.
//   Time lost to rain or shelter is added back onto the slot's clock.
//
// PICKING IT UP
//   A finished slot drops as many dried items as it held at the rack's
//   interaction spot.
//
// THE WORK
//   One of our own Hauling tasks, worked by our own TaskWorker.

internal static class RackDrying
{
    internal const string TaskName = "AshFarm_LoadDryingRack";
    internal const string SaveKey = "drying-racks";
    // 2 added a kind on every slot: a slot saved without its third element
    // reads back as healroot.
    internal const int SaveVersion = 2;

    // One loadable plant item in, one dried item out, after `Hours` at full
    // pace. A bundle of `PerBundle` fresh items takes a slot.
    internal sealed class Dryable
    {
        public string Fresh;
        public string Dried;
        public string Piece;       // suffix of the bundle mesh beside the rack's own
        public string Label;       // for the readout
        public int PerBundle;      // of `Fresh`, one item apiece
        public double Hours;
        public Color DriedTint;

        // A bundle's tint eases from this to `DriedTint` as it dries.
        public Color FreshTint = Colors.White;
    }

    // Index = the slot's Kind.
    internal static readonly Dryable[] Dryables =
    {
        new Dryable { Fresh = "AshFarm_Healroot", Dried = "AshFarm_DriedHealroot",
            Piece = "_Bundle", Label = "healroot", PerBundle = 4, Hours = 24.0,
            DriedTint = new Color(0.72f, 0.55f, 0.45f) },
        new Dryable { Fresh = "AshFarm_TobaccoLeaf", Dried = "AshFarm_CuredTobacco",
            Piece = "_Tobacco", Label = "tobacco", PerBundle = 5, Hours = 48.0,
            DriedTint = new Color(1f, 0.62f, 0.48f) },
        new Dryable { Fresh = "AshFarm_HempFibre", Dried = "AshFarm_HempCloth",
            Piece = "_Hemp", Label = "hemp", PerBundle = 4, Hours = 24.0,
            DriedTint = new Color(0.9f, 0.84f, 0.74f) },
        new Dryable { Fresh = "AshFarm_AshFibre", Dried = "AshFarm_AshCloth",
            Piece = "_Hemp", Label = "ash fibre", PerBundle = 4, Hours = 24.0,
            FreshTint = new Color(0.78f, 0.80f, 0.86f),
            DriedTint = new Color(0.66f, 0.68f, 0.74f) },
    };

    // A frame that dries. A frame with no `SlotPos` dries without showing
    // its bundles.
    internal sealed class Dryer
    {
        public string DecName;
        public string Label;
        public int Slots;
        public bool Powered;
        public bool OpenAir;        // shelter stops it and rain slows it
        // How many times faster than a dryable's hours it dries.
        public double Speed = 1.0;

        // The hand-load animation a hauler plays at the frame, its length,
        // and where in it the load goes on.
        public string Clip;
        public float ClipSeconds;
        public float ClipAt;
        public Vector3[] SlotPos;

        internal ActionAnimType Anim => Clip != null ? Database<ActionAnimType>.Get(Clip) : null;
    }

    internal static readonly Dryer[] Dryers =
    {
        new Dryer
        {
            DecName = "AshFarm_DryingRack", Label = "drying rack",
            Slots = 6, OpenAir = true,
            Clip = "AshFarm_DryingRack_Hang", ClipSeconds = 4.9f, ClipAt = 0.5986394f,

            // Where each bundle hangs on the frame, lifted by BundleDrop.
            SlotPos = new[]
            {
                new Vector3(-0.25f, 1.63f, 0.0f),
                new Vector3( 0.45f, 1.63f, 0.0f),
                new Vector3(-0.55f, 0.965f, 0.154f),
                new Vector3( 0.15f, 0.965f, 0.154f),
                new Vector3(-0.25f, 0.585f, 0.257f),
                new Vector3( 0.45f, 0.585f, 0.257f),
            },
        },
        new Dryer
        {
            DecName = "AshFarm_Dehydrator", Label = "dehydrator",
            Slots = 4, Powered = true, Speed = 2.0,
            Clip = "AshFarm_Dehydrator_Load", ClipSeconds = 3.967f, ClipAt = 0.5294118f
        },
    };

    private const float BundleDrop = 0.6f;

    // The pace of an open-air rack in full rain.
    internal const double RainRate = 0.4;

    // Slot: `Count` items of kind `Kind`, drying since `Start`.
    //
    // The rate belongs to the rack and changes under it: a roof put on or
    // taken off, rain starting, the power going. So the time a slot loses to
    // a slower pace is added onto its `Start`, and the remainder is worked
    // off at the pace it actually dries at.
    //
    // Slots are written and read under RackDrying.Gate.
    internal sealed class Slot
    {
        public int Count;
        public int Kind;        // index into Dryables
        public double Start;    // in game hours
    }

    // One per rack: the frame and what is in each slot. Kept beside the
    // world in a weak table rather than in the entity.
    private sealed class Rack
    {
        public Dryer Dryer;
        public Slot[] Slots;
    }

    // Guarded by RackDrying.Gate: read at save, replaced at load.
    private static ConditionalWeakTable<StaticEntity, Rack> _racks =
        new ConditionalWeakTable<StaticEntity, Rack>();

    // Slots read back from a save whose rack has not been met yet: they are
    // handed to the rack the first time it is looked up.
    private static Dictionary<string, List<double[]>> _staged = new Dictionary<string, List<double[]>>();

    // The bundles one rack shows, each with its own copy of the rack's
    // material, so a tint moves on that bundle only.
    private sealed class Visual
    {
        public StaticEntity Rack;
        public MeshInstance3D[] Bundles;
        public StandardMaterial3D[] Mats;
        public Node3D Node;      // the rack's render node
    }

    private static readonly List<Visual> Live = new List<Visual>();
    private static readonly object Gate = new object();

    // One mesh per dryable, loaded beside the rack's own mesh.
    private static readonly Dictionary<int, Mesh> Pieces = new Dictionary<int, Mesh>();

    private static TaskDec _task;             // checked again on every Ensure
    private static WorkCategoryDec _category;
    private static bool _ticking;
    private static int _frame;
    private static double _lastTick = double.NaN;

    // When the world is released its render nodes go with it: forget them.
    internal static void ReleaseWorld()
    {
        lock (Gate) Live.Clear();
    }

    // Which frame an entity is. It identifies by the placeable it was built
    // from, so the patches that dress the rack and present its readout need
    // no second marker.
    private static Dryer DryerOf(Entity e)
    {
        // A build site of a rack is not a frame yet.
        if (!(e is StaticEntity) || e is BuildSite) return null;
        string name = e.Dec?.DecName;
        return Dryers.FirstOrDefault(d => d.DecName == name);
    }

    internal static bool IsDryer(Entity e) => DryerOf(e) != null;

    // A frame that needs no power always has it.
    internal static bool HasPower(StaticEntity e) =>
        !(DryerOf(e)?.Powered == true) || (e.TryGetComponent(out PoweredComp p) && p.HasPower);

    // Whether the rack is spawned, powered and holding anything.
    internal static bool Running(StaticEntity e) =>
        e.IsSpawned && HasPower(e) && Of(e).Slots.Any(s => s.Count > 0);

    // Why an open-air rack gets no wind, or null when it does.
    internal static string Shelter(StaticEntity e)
    {
        Map map = e.Map;
        // No map or no tile under the rack counts as open air.
        Vector3I? cell = map?.GetTileAt(e.PositionWorld)?.Coordinates;
        if (!cell.HasValue) return null;

        if (GrowthRules.Roofed(map, cell.Value)) return "under a roof";

        if (map.RoomManager != null && map.RoomManager.TryGetRoomData(cell.Value, out RoomData room)
            && room?.parentRoom != null && !room.parentRoom.IsOutdoors)
            return "in an enclosed room";

        return null;
    }

    // How hard it rains on a map, 0 to 1. Only the active map has weather.
    private static double Precip(Map map)
    {
        // Racks on any other map get no rain slowdown, whatever the weather there.
        if (map != World.Active?.ActiveMap) return 0.0;

        if (!Shared.TryRead("renrimex.world", "weather", 1, out Dictionary<string, object> weather) || weather == null)
            return 0.0;

        try
        {
            return weather.TryGetValue("Precip", out object precip) && precip != null
                ? Math.Max(0.0, Math.Min(1.0, Convert.ToDouble(precip)))
                : 0.0;
        }
        catch { return 0.0; }
    }

    // The pace a rack dries at, and why it is below full.
    internal static (double factor, string why) Rate(StaticEntity e)
    {
        var dryer = DryerOf(e);
        if (dryer == null) return (1.0, null);
        // Power is checked first, so an unpowered frame reports that rather than its shelter or
        // weather.
        if (!HasPower(e)) return (0.0, "no power");
        // A closed frame is never slowed by shelter or rain.
        if (!dryer.OpenAir) return (1.0, null);

        string shelter = Shelter(e);
        if (shelter != null) return (0.0, shelter);

        double precip = Precip(e.Map);
        // Written as a negation so a NaN reading counts as dry weather, along with drizzle under
        // 0.01.
        if (!(precip > 0.01)) return (1.0, null);
        // Full rain, precip 1, gives 0.4, the RainRate; half rain gives 0.7. Rain alone never
        // brings the pace to 0.
        return (1.0 - 0.6 * precip, "rain");
    }

    // Where a hauler stands to load a rack, and the point it faces: one stop
    // per tile on the face nearest the interaction spot, stepped out toward
    // the spot.
    internal static List<(Vector3 point, Vector3 faceAt)> Stands(StaticEntity rack)
    {
        Vector3 spot = default;
        var stands = new List<(Vector3, Vector3)>();
        if (!rack.TryGetInteractionSpot(ref spot)) return stands;

        Vector3I[] cells = null;
        // A rack whose tiles cannot be read is treated as having none.
        try { cells = rack.GetOccupiedTiles(); } catch { }
        var points = (cells ?? new Vector3I[0])
            .Select(t => new Vector3(t.X, spot.Y, t.Z))
            .OrderBy(t => Flat(t).DistanceSquaredTo(Flat(spot)))
            .ToList();

        if (points.Count == 0)
        {
            // No tiles at all: face the rack from its interaction spot.
            stands.Add((spot, rack.PositionWorld));
            return stands;
        }

        // The step from the nearest tile out to the spot.
        Vector3 toward = spot - points[0];

        foreach (Vector3 tile in points)
        {
            // The 0.01 margin keeps tiles level with the nearest one despite float rounding.
            if (Math.Abs(Flat(tile - points[0]).Dot(Flat(toward))) < 0.01f)
                stands.Add((tile + toward, tile));
        }

        return stands;
    }

    // The loading task, created once under Hauling and checked again on
    // every call.
    internal static void Ensure()
    {
        try
        {
            var category = Database<WorkCategoryDec>.Get("Hauling");
            if (category == null) return;

            // Validated every time, not only on re-resolve: a reload that
            // regenerates the database leaves a cached TaskDec stale.
            if (_task != null && _category == category &&
                Database<TaskDec>.Get(TaskName) == _task &&
                category.Tasks != null && category.Tasks.Contains(_task))
                return;

            var task = Database<TaskDec>.Get(TaskName) ?? Database.Create<TaskDec>(TaskName);
            if (task == null)
            {
                FarmingMod.Log("drying rack: could not create the loading task");
                return;
            }

            // An existing LoadWorker is kept; its TaskDec is set either way so it points at the
            // live task.
            if (!(task.TaskWorker is LoadWorker)) task.TaskWorker = new LoadWorker();
            task.TaskWorker.TaskDec = task;

            task.Category = category;
            task.PriorityOrder = 60;
            task.AllowDrafted = false;

            if (category.Tasks == null) category.Tasks = new List<TaskDec>();
            if (!category.Tasks.Contains(task)) category.Tasks.Insert(0, task);

            _task = task;
            _category = category;
            FarmingMod.Log("drying rack: loading task in the Hauling work");
        }
        catch (Exception e) { FarmingMod.Log("drying rack: Ensure failed: " + e.Message); }
    }

    // How many a crewmate is already on its way to pick up: a second
    // crewmate must not be pointed at the same items the first is fetching.
    private static readonly FieldInfo PickUpItem = typeof(TaskPickUp).GetField("item", BindingFlags.Instance | BindingFlags.NonPublic);
    private static readonly FieldInfo PickUpCount = typeof(TaskPickUp).GetField("count", BindingFlags.Instance | BindingFlags.NonPublic);

    private static int PickingUp(Agent a, ItemDec dec)
    {
        // If either field is not found by reflection, no pickup is counted.
        if (!(a.ActiveTask is TaskPickUp p) || PickUpItem == null || PickUpCount == null) return 0;
        return PickUpItem.GetValue(p) is Item it && it.ItemDec == dec ? (int)PickUpCount.GetValue(p) : 0;
    }

    // Distances on the ground only: a hauler beside a rack often stands at
    // another height than its stops.
    private static Vector3 Flat(Vector3 v) => new(v.X, 0, v.Z);

    // An open-air rack under shelter dries nothing, so nobody carries to it.
    private static bool Loadable(StaticEntity e) =>
        !(DryerOf(e)?.OpenAir ?? false) || Shelter(e) == null;

    // How fast a rack dries now, for ordering the racks a hauler picks from.
    private static double Pace(StaticEntity e) =>
        Rate(e).factor * (DryerOf(e)?.Speed ?? 1.0);

    /// <summary>
    /// Tobacco, 48 h, on a frame of speed 2 is done after 24 h.
    /// </summary>
    private static double HoursFor(Rack r, Dryable d) => d.Hours / r.Dryer.Speed;

    // A rack's save key: its cell, marked when it is not on the home map.
    private static string Key(Entity e)
    {
        Vector3I cell = e.PositionWorld.ToMapSpace();
        string key = $"{cell.X},{cell.Y},{cell.Z}";
        // Racks on the home map, or on none, keep the bare cell; elsewhere the "x:" prefix keeps
        // two racks on the same cell of different maps apart.
        if (e.Map == null || e.Map == World.Active?.HomeMap) return key;
        return "x:" + key;
    }

    // The maps racks can be on: home and, when it is another, the active one.
    private static IEnumerable<Map> Maps()
    {
        World world = World.Active;
        if (world?.HomeMap != null) yield return world.HomeMap;
        if (world?.ActiveMap != null && world.ActiveMap != world.HomeMap) yield return world.ActiveMap;
    }

    // The game clock in hours; 0 outside a session.
    internal static double Now() => World.Active?.Time?.CurrentTime.TotalHours ?? 0.0;

    private static Rack Of(StaticEntity e)
    {
        lock (Gate)
        {
            if (_racks.TryGetValue(e, out var r)) return r;

            // An entity that is not a known frame falls back to the first frame, so every caller
            // gets slots.
            var dryer = DryerOf(e) ?? Dryers[0];
            r = new Rack { Dryer = dryer, Slots = Enumerable.Range(0, dryer.Slots).Select(_ => new Slot()).ToArray() };

            if (_staged.TryGetValue(Key(e), out var back))
            {
                // A saved rack with more slots than its frame loses the extras; one with fewer
                // leaves the rest empty.
                for (int i = 0; i < dryer.Slots && i < back.Count; i++)
                {
                    var v = back[i];
                    // Entries too short to hold count and start are skipped, as are kinds outside
                    // Dryables, leaving those slots empty.
                    if (v == null || v.Length < 2) continue;
                    int kind = v.Length >= 3 ? (int)v[2] : 0;
                    if (kind < 0 || kind >= Dryables.Length) continue;
                    r.Slots[i].Kind = kind;
                    // The cast truncates; a negative count reads as an empty slot.
                    r.Slots[i].Count = Math.Max(0, (int)v[0]);
                    r.Slots[i].Start = v[1];
                }
                // A staged entry is used once: a later entity on the same cell starts empty.
                _staged.Remove(Key(e));
            }

            // The weak table drops the entry with the entity. The lookup above, under the same
            // lock, means Add never meets an existing key.
            _racks.Add(e, r);
            return r;
        }
    }

    private static int EmptySlots(StaticEntity e) =>
        Of(e).Slots.Count(s => s.Count == 0);

    // Every spawned rack's slots as [count, start, kind], keyed by Key().
    internal static string Save()
    {
        var staged = new Dictionary<string, List<double[]>>();
        try
        {
            // Only spawned racks on the home and active maps are written.
            foreach (StaticEntity e in Maps().SelectMany(m => m.GetSpawnedEntities<StaticEntity>()).Where(IsDryer))
                // Kind rides the save: a rack saved mid-fibre would
                // otherwise come back as healroot.
                staged[Key(e)] = Of(e).Slots.Select(s => new[] { (double)s.Count, s.Start, s.Kind }).ToList();
        }
        catch (Exception ex) { FarmingMod.Log("drying rack: save failed: " + ex.Message); }

        // After a failure the racks gathered before it are still written.
        return JsonSerializer.Serialize(staged);
    }

    // The saved slots are staged and handed to each rack when it is first
    // looked up; a slot saved without a kind reads back as healroot.
    internal static void Load(SaveLoad info)
    {
        lock (Gate)
        {
                // Replacing the table drops every slot held before, so nothing from the previous
                // session survives a load.
                _racks = new ConditionalWeakTable<StaticEntity, Rack>();
                _staged = new Dictionary<string, List<double[]>>();
                _lastTick = double.NaN;   // racks advanced themselves while the game was off

                if (info != null && info.Existed && !string.IsNullOrEmpty(info.Data))
                {
                    try { _staged = JsonSerializer.Deserialize<Dictionary<string, List<double[]>>>(info.Data) ?? _staged; }
                    catch (Exception e)
                    {
                        FarmingMod.Log("drying rack: the saved racks could not be read, they start empty: " + e.Message);
                    }
                }
        }
    }

    // A hand load: a hauler standing at a stop of a rack that has a loading
    // animation hangs what it carries when the animation is done.
    internal static HandLoad.Job HandJob(Agent agent, Item item)
    {
        // Only a human holding a fresh dryable can start a hand load.
        if (!(agent is Human human) || human.Map == null || !Dryables.Any(d => d.Fresh == item.ItemDec?.DecName))
            return null;

        bool AtStand((Vector3 point, Vector3 faceAt) stand) =>
            Flat(agent.PositionWorld).DistanceTo(Flat(stand.point)) < HandLoad.AtSpot;

        StaticEntity rack = human.Map.GetSpawnedEntities<StaticEntity>()
            .FirstOrDefault(r => DryerOf(r)?.Anim != null && EmptySlots(r) > 0 && Stands(r).Any(AtStand));
        if (rack == null) return null;

        var dryer = DryerOf(rack);
        Vector3 faceAt = Stands(rack).First(AtStand).faceAt;

        return new HandLoad.Job
        {
            Station = rack,
            Toward = faceAt,
            Anim = dryer.Anim,
            Seconds = dryer.ClipSeconds,
            At = dryer.ClipAt,
            Done = h =>
            {
                // Done hangs every fresh kind the hauler carries, not only the dropped item.
                for (int kind = 0; kind < Dryables.Length; kind++)
                {
                    var fresh = Database<ItemDec>.Get(Dryables[kind].Fresh);
                    if (fresh != null && h.Inventory.GetStoredQuantity(fresh) > 0)
                        LoadWorker.Hang(h, rack, kind, fresh);
                }
            },
        };
    }

    // The bundle mesh of a dryable, loaded once beside the rack's own mesh.
    private static Mesh PieceFor(int kind, MeshRendererProps props)
    {
        lock (Gate)
        {
            if (Pieces.TryGetValue(kind, out var mesh)) return mesh;

            mesh = null;
            try
            {
                var scene = ResourceLoader.Load<PackedScene>(props.MeshPath + Dryables[kind].Piece + ".glb", null, ResourceLoader.CacheMode.Reuse);
                if (scene != null) mesh = SceneUtility.GetMeshInstanceFrom(scene);
            }
            catch (Exception e)
            {
                FarmingMod.Log("drying rack: " + Dryables[kind].Label + " bundle piece did not load: " + e.Message);
            }

            if (mesh == null)
                FarmingMod.Log("drying rack: no " + Dryables[kind].Label + " bundle piece; it dries without showing");

            // A failed load is cached as null too, so it is not retried or logged again on every
            // render.
            Pieces[kind] = mesh;
            return mesh;
        }
    }

    // Every twentieth frame: moves the slot clocks on by the pace each rack
    // had, drops what is done, and shows and tints the bundles.
    private static void Tick()
    {
        // Elapsed time comes from the game clock, not a frame count, so skipping nineteen frames
        // in twenty loses no drying.
        if (++_frame % 20 != 0) return;

        try
        {
            double now = Now();
            // No time passes on the first tick after a load or when the clock runs backwards, so a
            // slot never ages across a gap the tick did not see.
            double elapsed = double.IsNaN(_lastTick) || now < _lastTick ? 0.0 : now - _lastTick;
            _lastTick = now;

            lock (Gate)
            {
                // A rack drawn twice still dries once.
                var seen = new HashSet<StaticEntity>();
                // Walked backwards so RemoveAt does not skip the visual after a removed one.
                for (int v = Live.Count - 1; v >= 0; v--)
                {
                    var visual = Live[v];
                    if (!GodotObject.IsInstanceValid(visual.Node) || visual.Rack == null || !visual.Rack.IsSpawned)
                    {
                        Live.RemoveAt(v);
                        continue;
                    }

                    // Of takes Gate again; the lock is re-entrant, so this holds on the thread
                    // already inside it.
                    var rack = Of(visual.Rack);
                    bool first = seen.Add(visual.Rack);

                    if (first && elapsed > 0.0)
                    {
                        double rate = Rate(visual.Rack).factor;
                        if (rate < 1.0)
                        {
                            foreach (var slot in rack.Slots)
                                if (slot.Count > 0) slot.Start += elapsed * (1.0 - rate);
                        }
                    }

                    for (int i = 0; i < rack.Slots.Length; i++)
                    {
                        var slot = rack.Slots[i];
                        var dryable = Dryables[slot.Kind];

                        // Only the first visual of a rack drops its goods, so they come off once;
                        // later visuals of the same rack only paint.
                        if (first && slot.Count > 0 && now - slot.Start >= HoursFor(rack, dryable))
                        {
                            Drop(visual.Rack, dryable, slot.Count);
                            slot.Count = 0;
                        }

                        if (i >= visual.Bundles.Length) continue;
                        var bundle = visual.Bundles[i];
                        if (bundle == null) continue;

                        // An empty slot, or a kind whose piece failed or has not loaded, gets no
                        // mesh and is hidden.
                        Mesh mesh = slot.Count > 0 && Pieces.TryGetValue(slot.Kind, out var piece) ? piece : null;
                        if (bundle.Mesh != mesh) bundle.Mesh = mesh;

                        bool shown = mesh != null;
                        if (bundle.Visible != shown) bundle.Visible = shown;

                        // A bundle without its own material copy shares the rack's override and is
                        // not tinted.
                        if (shown && visual.Mats[i] != null)
                            visual.Mats[i].AlbedoColor = dryable.FreshTint.Lerp(dryable.DriedTint,
                                (float)Math.Clamp((now - slot.Start) / HoursFor(rack, dryable), 0.0, 1.0));
                    }
                }
            }
        }
        catch (Exception e) { FarmingMod.Log("drying rack: tick failed: " + e.Message); }
    }

    // A finished slot comes off as dried goods at the rack's interaction spot.
    private static void Drop(StaticEntity rack, Dryable d, int count)
    {
        var dried = Database<ItemDec>.Get(d.Dried);
        if (dried == null || rack.Map == null) return;

        Vector3 spot = default;
        // Without an interaction spot the goods drop at the rack's own position.
        if (!rack.TryGetInteractionSpot(ref spot)) spot = rack.PositionWorld;

        var item = (Item)dried.MakeEntity();
        item.StackCount = count;
        HarvestStacking.Tag(item, FactionDecOf.Player);
        item.Spawn(rack.Map, spot, false);
        FarmingMod.Log($"drying rack: {count} {dried.DecName} ready at {Key(rack)}");
    }

    // The bundle pieces and every spawned rack's slots, a line each.
    internal static IEnumerable<string> Describe()
    {
        yield return string.Join(", ", Dryables.Select((d, i) =>
            d.Label + " piece " + (Pieces.TryGetValue(i, out Mesh piece) ? (piece != null ? "OK" : "MISSING") : "not loaded yet")));

        double now = Now();
        foreach (StaticEntity e in Maps().SelectMany(m => m.GetSpawnedEntities<StaticEntity>()).Where(IsDryer))
            yield return $"{Of(e).Dryer.Label} at {Key(e)}: " + string.Join(" ", Of(e).Slots.Select(s =>
                s.Count == 0 ? "-" : $"{s.Count} {Dryables[s.Kind].Label}@{now - s.Start:0.0}h"));
    }

    // Fetches fresh goods for a rack with room, carries them there and hangs
    // them.
    internal sealed class LoadWorker : TaskWorker
    {
        public override bool TryGetTaskFor(Agent agent, out Ascent.AI.Task task)
        {
            task = null;
            try
            {
                if (!(agent is Human human) || human.Map == null) return false;

                var racks = human.Map.GetSpawnedEntities<StaticEntity>()
                    .Where(IsDryer)
                    .Where(Loadable)
                    .OrderByDescending(Pace)
                    .ToList();
                if (racks.Count == 0) return false;

                var kinds = Dryables
                    .Select((d, i) => (kind: i, dec: Database<ItemDec>.Get(d.Fresh)))
                    .Where(k => k.dec != null)
                    .ToList();
                var carried = kinds.Where(k => human.Inventory.GetStoredQuantity(k.dec) > 0).ToList();

                if (carried.Count > 0)
                {
                    // Carrying: to the fastest reachable rack with room, nearest first.
                    var rack = racks
                        .Where(r => EmptySlots(r) > 0 && !ReservationManager.IsReservedBySomeoneElse(r, agent) && Reachable(agent, r))
                        .OrderByDescending(Pace)
                        .ThenBy(r => r.PositionWorld.DistanceSquaredTo(agent.PositionWorld))
                        .FirstOrDefault();

                    if (rack == null)
                    {
                        // Nowhere to hang it: put it down.
                        Item dropped = null;
                        // Every carried fresh item is dropped, not only one kind.
                        foreach (var k in carried)
                            foreach (Item item in human.Inventory.StoredItems.Where(i => i.ItemDec == k.dec))
                                human.Inventory.TryDropItem(item, item.StackCount, ref dropped, true, true);
                        return false;
                    }

                    bool byHand = DryerOf(rack)?.Anim != null;
                    var stops = Stands(rack)
                        .Select(p => p.point)
                        .Where(p => !byHand || !HandLoad.Busy(human, p, 0.5f))
                        .Where(p => agent.PathFinder.IsPathReachable(p, Ascent.Maps.Pathfinder.PathEndBehavior.Exact))
                        .OrderBy(p => Flat(p).DistanceSquaredTo(Flat(agent.PositionWorld)))
                        .ToList();
                    if (stops.Count == 0) return false;

                    Vector3 stop = stops[0];
                    float distance = Flat(agent.PositionWorld).DistanceTo(Flat(stop));
                    // Within 0.75 on the ground counts as arrived. The 0.3 matches AtStand in
                    // HandJob: nearer than that, the drop becomes the hand load; otherwise the
                    // goods are hung at once.
                    if (distance < 0.75f)
                    {
                        // A hand-loaded rack takes the load through the
                        // drop, which HandJob turns into the animation.
                        Item held = byHand && distance < HandLoad.AtSpot
                            ? human.Inventory.StoredItems.FirstOrDefault(i => carried.Any(k => k.dec == i.ItemDec))
                            : null;
                        if (held != null)
                        {
                            task = new TaskDropInventoryItem(agent, held, held.StackCount, true);
                            return true;
                        }

                        foreach (var k in carried) Hang(human, rack, k.kind, k.dec);
                        // Nothing is left to do after hanging directly, so no task is returned and
                        // the worker is asked again later.
                        return false;
                    }

                    task = new TaskMove(agent, stop, false, false);
                    return true;
                }

                // Empty-handed: fetch for the rack with the most room, less
                // what the rest of the crew is already carrying or fetching.
                var crew = human.Map.GetSpawnedEntities<Human>()
                    .Where(h => h.Faction == human.Faction && h != human)
                    .ToList();

                foreach (StaticEntity rack in racks
                    .Where(r => !ReservationManager.IsReservedBySomeoneElse(r, agent) && Reachable(agent, r))
                    .OrderByDescending(Pace)
                    .ThenByDescending(EmptySlots))
                {
                    foreach (var (kind, dec) in kinds)
                    {
                        var dryable = Dryables[kind];
                        // promised counts slots, not items: what the rest of the crew carries or
                        // is picking up, rounded up to whole bundles. With PerBundle 4 and 5 items
                        // on the way, (5 + 3) / 4 = 2 slots are spoken for.
                        int promised = (crew.Sum(h => (h.Inventory?.GetStoredQuantity(dec) ?? 0) + PickingUp(h, dec))
                                        + dryable.PerBundle - 1) / dryable.PerBundle;
                        // Room is the unclaimed slots, in items. Six empty slots with two promised
                        // leave (6 - 2) * 4 = 16; a room of zero or less skips the kind.
                        int room = (EmptySlots(rack) - promised) * dryable.PerBundle;
                        int storable = human.Inventory.GetStorableQuantity(dec);
                        if (room <= 0 || storable <= 0) continue;

                        Item source = EntitySelector.Closest<Item>(
                            EntitySelector.GetSpawnedOrStoredItems((Item i) => i.Dec == dec && !ReservationManager.IsReservedBySomeoneElse(i, agent)),
                            agent.PositionWorld, float.MaxValue,
                            (Item i) => agent.PathFinder.IsPathReachable(i.PositionWorld, Ascent.Maps.Pathfinder.PathEndBehavior.Adjacent));
                        if (source == null) continue;

                        int count = Math.Min(room, Math.Min(storable, source.StackCount));
                        // A count of at least one bundle is trimmed to whole bundles, so 11
                        // becomes 8 with PerBundle 4. Below one bundle, say 3, the count is kept
                        // and hangs as a short bundle.
                        if (count >= dryable.PerBundle) count -= count % dryable.PerBundle;
                        if (count <= 0) continue;

                        task = new TaskPickUp(agent, source, count, true);
                        FarmingMod.Log($"drying rack: {human?.ShortNameOrLabel} fetches {count} {dryable.Label} for the rack at {Key(rack)} ({EmptySlots(rack)} empty slots)");
                        return true;
                    }
                }
            }
            catch (Exception e) { FarmingMod.Log("drying rack: loading worker failed: " + e.Message); }

            task = null;
            return false;
        }

        private static bool Reachable(Agent agent, StaticEntity rack)
        {
            Vector3 spot = default;
            return rack.TryGetInteractionSpot(ref spot) && agent.PathFinder.IsPathReachable(spot, Ascent.Maps.Pathfinder.PathEndBehavior.Exact);
        }

        // Puts what a hauler carries of one kind into the empty slots, a
        // bundle each; a short bundle only when nothing else went on.
        internal static void Hang(Human human, StaticEntity rack, int kind, ItemDec fresh)
        {
            var dryable = Dryables[kind];
            var r = Of(rack);
            // This counts every stack of the kind, so several stacks fill slots together.
            int have = human.Inventory.GetStoredQuantity(fresh);
            int hung = 0;
            double now = Now();

            lock (Gate)
            {
                foreach (var slot in r.Slots.Where(s => s.Count == 0))
                {
                    int left = have - hung;
                    if (left <= 0) break;
                    int n = Math.Min(dryable.PerBundle, left);
                    // A short bundle goes on only as the first one. Carrying 10 with PerBundle 4
                    // hangs 4 and 4 and keeps the last 2 in hand; carrying 3 hangs a single slot
                    // of 3.
                    if (n < dryable.PerBundle && hung > 0) break;
                    slot.Kind = kind;
                    slot.Count = n;
                    slot.Start = now;
                    hung += n;
                }
            }

            if (hung <= 0) return;

            int toTake = hung;
            foreach (Item item in human.Inventory.StoredItems.Where(i => i.ItemDec == fresh))
            {
                int take = Math.Min(toTake, item.StackCount);
                // A stack wholly used is destroyed; a partial one is cut down and the inventory
                // recounted.
                if (take >= item.StackCount)
                {
                    item.Destroy();
                }
                else
                {
                    item.StackCount -= take;
                    human.Inventory.RecalculateValues();
                }
                toTake -= take;
                if (toTake <= 0) break;
            }

            human.Loadout?.UpdateItemCount(fresh, human.Inventory.GetStoredQuantity(fresh));
            FarmingMod.Log($"drying rack: {human?.ShortNameOrLabel} hung {hung} {dryable.Label} in the {r.Dryer.Label} at {Key(rack)}");
        }
    }

    // Dresses a rack's render node with a hidden bundle per slot, registers
    // it for the tick, and starts the tick once.
    [GamePatch(typeof(MeshRenderer), "GetRenderNode")]
    internal static class Patch_GetRenderNode
    {
        internal static void Postfix(MeshInstance3D __result, Entity ___Owner)
        {
            try
            {
                var dryer = DryerOf(___Owner);
                if (__result == null || dryer == null || !(___Owner.Dec.Renderer is MeshRendererProps props)) return;

                // Frames with no SlotPos get no bundles and load no pieces.
                int slots = dryer.SlotPos?.Length ?? 0;
                if (slots > 0)
                {
                    for (int kind = 0; kind < Dryables.Length; kind++) PieceFor(kind, props);
                }

                var visual = new Visual
                {
                    Rack = (StaticEntity)___Owner,
                    Node = __result,
                    Bundles = new MeshInstance3D[slots],
                    Mats = new StandardMaterial3D[slots],
                };

                for (int i = 0; i < slots; i++)
                {
                    // Each bundle gets its own copy of the material; without a StandardMaterial3D
                    // override the copy is null.
                    var mat = (__result.MaterialOverride as StandardMaterial3D)?.Duplicate(false) as StandardMaterial3D;
                    visual.Mats[i] = mat;
                    visual.Bundles[i] = new MeshInstance3D
                    {
                        Name = "Bundle" + i,
                        MaterialOverride = mat ?? __result.MaterialOverride,
                        Position = dryer.SlotPos[i] + new Vector3(0f, BundleDrop, 0f),
                        Visible = false,
                    };
                    __result.AddChild(visual.Bundles[i]);
                }

                lock (Gate) Live.Add(visual);

                Ensure();
                // _ticking keeps Tick subscribed once, however many racks are dressed.
                if (!_ticking && Godot.Engine.GetMainLoop() is SceneTree tree)
                {
                    tree.ProcessFrame += Tick;
                    _ticking = true;
                }
            }
            catch (Exception e) { FarmingMod.Log("drying rack: bundles: " + e.Message); }
        }
    }

    // The rack's line in the info readout: what is on it, and when the next
    // slot is done or why nothing dries.
    [GamePatch(typeof(Entity), "MakeInfoReadout", new[] { typeof(Control) })]
    internal static class Patch_Readout
    {
        private static void Postfix(Entity __instance, Control parent)
        {
            if (!IsDryer(__instance)) return;

            var rack = (StaticEntity)__instance;
            WidgetMaker.MakeText("Drying Readout", () =>
            {
                var r = Of(rack);
                var full = r.Slots.Where(s => s.Count > 0).ToList();
                string what = r.Dryer.SlotPos == null ? "trays" : "bundles";

                if (r.Dryer.OpenAir)
                {
                    // Shelter is reported before anything else, even on an empty rack.
                    string shelter = Shelter(rack);
                    if (shelter != null)
                        return "Drying: " + shelter + ", no wind reaches it: nothing dries here. Move it into the open.";
                }

                if (full.Count == 0)
                    return "Drying: empty. Haulers bring fresh healroot, tobacco leaf and fibre here.";

                string load = string.Join(", ", full
                    .GroupBy(s => s.Kind)
                    .Select(g => $"{g.Sum(s => s.Count)} {Dryables[g.Key].Label}"));

                var (pace, why) = Rate(rack);
                if (pace <= 0.0)
                {
                    // Pace is zero only with a reason attached, so why is not null here.
                    string reason = why == "no power" ? "No power" : char.ToUpper(why[0]) + why.Substring(1);
                    return $"Drying: {full.Count} of {r.Slots.Length} {what} ({load}). {reason}: drying has stopped.";
                }

                // Hours left at full pace for the nearest slot; the frame's speed is already in it
                // through HoursFor.
                double next = full.Min(s => HoursFor(r, Dryables[s.Kind]) - (Now() - s.Start));
                string rain = why == "rain" ? $" Rain is slowing it ({pace:P0} pace)." : "";
                // Dividing by the pace gives game hours: 6 h left at 0.4 pace reads as 15 h. Max
                // keeps a slot that is overdue, but not yet dropped by the tick, at 0.
                return $"Drying: {full.Count} of {r.Slots.Length} {what} ({load}). Next dry in {Math.Max(0.0, Math.Ceiling(next / pace)):0} h.{rain}";
            }, parent, TextServer.OverrunBehavior.NoTrimming);
        }
    }
}
