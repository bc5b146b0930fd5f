using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Runtime.CompilerServices;
using Ascent.AI;
using Ascent.Entities;
using Ascent.Engine;
using RenriMex.NativeKit;
using Dec;
using Godot;
using HarmonyLib;

namespace AshFarming;

// A station that is being used is not a station standing still.
//
// The dehydrator's fans turn while it runs and the game's clock moves.
//
// The nutrient synthesizer's lamps answer the work.
internal static class StationMotion
{
    private const float RibPitch = 0.07f;
    private static ImageTexture _ribs;
    private static readonly List<Runner> Runners = new();
    internal static readonly Dictionary<string, Hearth> Hearths = new()
    {
        ["AshFarm_ClayOven"] = new()
        {
            Mouth = new Vector3(0f, .68f, .3f), Chimney = new Vector3(0f, 1.82f, -.13f),
            Light = new Vector3(0f, .9f, .85f), Coals = Vector3.Zero,
            FireScale = .45f,
        },
        ["AshFarm_ScrapStill"] = new()
        {
            Mouth = new Vector3(-.448f, .275f, .335f),
            Light = new Vector3(-.448f, .36f, .6f),
            SmallFlame = .16f, CoalGlow = 4, OwnFx = true,
        },
    };
    internal static readonly Dictionary<string, Tool> Tools = new()
    {
        ["AshFarm_ClayOven"] = new()
        {
            Suffix = "_Peel", Loaded = "AshFarm_ToolPeelDough", Empty = "AshFarm_ToolPeel",
            LoadedFor = 2.2, Seconds = 4.667,
        },
    };
    private static readonly List<Stowed> Stowage = new();
    internal static int ForceLit;
    private const string MissingAsset = "RenriMexMissingAsset";
    internal const string CrankSuffix = "_Crank";
    // Where a work animation puts the wheel, by the station it is played on.
    internal static readonly Dictionary<string, (double upTo, float offset)> WorkClips = new()
    {
        ["AshFarm_HandQuern"] = (upTo: 2.0, offset: (float)(System.Math.PI / 2)),
    };
    internal const string WorkSuffix = "_Work";
    // What turns, by station, and how fast, in turns per second.
    internal const string EmbersSuffix = "_Embers";
    internal static readonly Dictionary<string, float> Turning = new()
    {
        ["AshFarm_HandQuern"] = .5f,
    };
    // The fan is a named piece like the crank.
    internal const string FanSuffix = "_Fan";
    internal static readonly Dictionary<string, float> Fans = new() { ["AshFarm_Dehydrator"] = 1.6f };
    private static readonly Dictionary<string, Mesh> Pieces = new();
    /// <summary>
    /// These pivots and the Z axis have to match the Belt entry's A, B and Z, or the belt will not
    /// sit on the wheels. The speed ratio 1.6 / 1.1, about 1.45, follows the radius ratio .095 /
    /// .065, about 1.46, so the smaller pulley turns faster.
    /// </summary>
    internal static readonly Dictionary<string, Wheel[]> Wheels = new()
    {
        ["AshFarm_ElectricMill"] = new[]
        {
            // Spin axis per wheel.
            new Wheel { Suffix = "_PulleyA", Pivot = new(.06f, .38f, .27f), Axis = Vector3.Back, Speed = 1.1f },
            new Wheel { Suffix = "_PulleyB", Pivot = new(.36f, .38f, .27f), Axis = Vector3.Back, Speed = 1.6f },
        },
    };
    internal static readonly Dictionary<string, Glow> Beacons = new()
    {
        ["AshFarm_ElectricMill"] = new() { Suffix = "_Beacon", Colour = new(1f, .18f, .08f), Pulse = true },
        ["AshFarm_NutrientSynthesizer"] = new() { Suffix = "_Lights", Colour = new(.45f, 1f, .35f), Energy = 1.4f },
    };
    internal sealed class Wheel { public string Suffix; public Vector3 Pivot; public Vector3 Axis; public float Speed; }
    internal sealed class Glow { public string Suffix; public Color Colour; public bool Pulse; public float Energy = 2.2f; }
    internal sealed class Belt
    {
        public Vector2 A;      // the driving pulley (the grain motor's)
        public Vector2 B;      // the driven one (the mill's)
        public float RA;       // their radii: the mill's is the smaller
        public float RB;
        public float Z;
        public float Thick;    // across the belt
        public float Width;    // along the pulleys
        public float Speed;    // metres of belt past a point, per second
    }
    internal static readonly Dictionary<string, Belt> Belts = new()
    {
        ["AshFarm_ElectricMill"] = new()
        {
            A = new(.06f, .38f), RA = .095f, B = new(.36f, .38f), RB = .065f,
            Z = .27f, Thick = .012f, Width = .026f, Speed = .7f,
        },
    };
    internal sealed class Hearth
    {
        public Vector3 Mouth;
        public Vector3 Light;
        public Vector3? Chimney;
        public Vector3 Coals;
        public float FireScale;
        public float SmallFlame;
        public bool OwnFx;
        public float CoalGlow = 1.3f;
    }
    internal sealed class Tool
    {
        public string Suffix;
        public string Loaded;
        public string Empty;
        public double LoadedFor;
        /// <summary>
        /// 0 means the loaded and empty tools do not alternate within a stroke.
        /// </summary>
        public double Every;
        public double Seconds;
    }
    private sealed class Stowed { public MeshInstance3D Node; public CraftingStation Station; public Tool Tool; }
    /// <summary>
    /// Speed is in slats per second. Rate is the eased current value.
    /// </summary>
    private sealed class Runner { public MeshInstance3D Node; public CraftingStation Station; public StandardMaterial3D Mat; public float Speed; public double Rate; }
    private sealed class Spinner { public MeshInstance3D Node; public Entity Owner; public float Speed; public Func<double, bool> On; public double Rate; public Vector3 Axis = Vector3.Up; }
    private sealed class Fire
    {
        public MeshInstance3D Node;
        public CraftingStation Station;
        public StandardMaterial3D Coals;
        public OmniLight3D Light;
        public bool OwnLight;              // the still's light is its own node, not the oven's one to light
        public GpuParticles3D[] Flames;
        public GpuParticles3D[] Smoke;     // the chimney's, apart from the flames
        public double Level;
        public float CoalGlow;
        public float Phase;
    }
    private sealed class Beacon { public MeshInstance3D Node; public CraftingStation Station; public StandardMaterial3D Glass; public OmniLight3D Light; public double Level; public Glow Glow; }
    private static readonly ConditionalWeakTable<CraftingStation, Worked> Stamps = new();
    private sealed class Worked
    {
        public float Offset;
        // When it was worked on, by the wall clock.
        public double At = double.NegativeInfinity;
        // The wheel's place in its own work animation (0..1) while that plays, otherwise NaN.
        public double Turn = double.NaN;
    }
    private static readonly List<Spinner> Live = new();
    private static readonly List<Fire> Fires = new();
    private static readonly object Gate = new();
    private static readonly Stopwatch Clock = Stopwatch.StartNew();
    private static bool _ticking;
    private static double _last;
    private static readonly List<Beacon> LitBeacons = new();
    private static double _gameAt = double.NaN;
    private static double _gameMoved = double.NegativeInfinity;
    private static bool _gameMoving;

    // Drops the map's own pieces without running their tick.
    internal static void ReleaseWorld()
    {
        // The mesh cache and the frame handler are kept. _ticking stays set, so later pieces are
        // not subscribed a second time.
        lock (Gate) { Runners.Clear(); Live.Clear(); Fires.Clear(); LitBeacons.Clear(); Stowage.Clear(); }
    }

    // The rules jobs run under.
    private const double Linger = .4, Ease = .35, FireEase = .8, MaxStep = .05;

    private static bool Animated(string decName) =>
        Turning.ContainsKey(decName) || Hearths.ContainsKey(decName) || Wheels.ContainsKey(decName)
        || Beacons.ContainsKey(decName) || Belts.ContainsKey(decName) || Tools.ContainsKey(decName)
        || decName == StationSounds.Bench;

    private static bool Has(Entity e, EntityDec dec) => e?.Dec == dec;

    // The piece a scene carries under a suffix, read once and kept: every spawn of the dec uses this copy, so what
    // turns is its own node, and a station that no longer carries the piece has nothing built under the name.
    internal static Mesh PieceFor(EntityDec dec, string suffix)
    {
        // Non-mesh renderers return before anything is cached, and they are asked again on every
        // call.
        if (dec?.Renderer is not MeshRendererProps props) return null;
        var path = props.MeshPath + suffix + ".glb";
        var key = dec.DecName + suffix;
        lock (Gate)
        {
            // Null is cached too. A missing piece is therefore searched for and logged only once
            // per dec and suffix.
            if (Pieces.TryGetValue(key, out var cached)) return cached;
            Mesh mesh = null;
            try
            {
                if (ResourceLoader.Load<PackedScene>(path) is { } packed) mesh = SceneUtility.GetMeshInstanceFrom(packed);
            }
            catch (Exception e) { FarmingMod.Log($"{dec.DecName}: {suffix} piece did not load: {e.Message}"); }
            if (mesh is null) FarmingMod.Log($"{dec.DecName}: no piece at {path}; the station renders without it");
            Pieces[key] = mesh;
            return mesh;
        }
    }

    private static void AddCrank(MeshInstance3D node, Entity owner, CraftingStationDec dec, float speed)
    {
        var mesh = PieceFor(dec, CrankSuffix);
        if (mesh is null) return;
        var crank = new MeshInstance3D { Name = "Crank", Mesh = mesh, MaterialOverride = node.MaterialOverride };
        node.AddChild(crank);
        // It moves while somebody works at it and rests otherwise: a hand
        // cranking air with nothing under it is the same defect as a quern
        // turning over empty hoppers.
        if (owner is CraftingStation station)
            lock (Gate) { Live.Add(new Spinner { Node = crank, Owner = station, Speed = speed, On = now => WorkedNow(station, now) }); StartTicking(); }
    }

    private static void AddWheel(MeshInstance3D node, Entity owner, CraftingStationDec dec, Wheel w)
    {
        var mesh = PieceFor(dec, w.Suffix);
        if (mesh is null) return;
        var wheel = new MeshInstance3D
        {
            Name = w.Suffix.TrimStart('_'), Mesh = mesh,
            MaterialOverride = node.MaterialOverride, Position = w.Pivot,
        };
        node.AddChild(wheel);
        // Like the crank: a wheel that moves while the mill waits for an order is the same untruth as a hand cranking
        // air with nothing under it.
        if (owner is CraftingStation station)
            lock (Gate) { Live.Add(new Spinner { Node = wheel, Owner = station, Speed = w.Speed, Axis = w.Axis, On = now => WorkedNow(station, now) }); StartTicking(); }
    }

    private static void AddBeacon(MeshInstance3D node, Entity owner, CraftingStationDec dec, Glow g)
    {
        var mesh = PieceFor(dec, g.Suffix);
        if (mesh is null) return;
        var lamp = new MeshInstance3D { Name = "Beacon", Mesh = mesh, MaterialOverride = node.MaterialOverride };
        node.AddChild(lamp);
        if (owner is not CraftingStation station) return;
        // The default material tints its albedo and emission both, so the red comes with the ceramic's colour on it;
        // a copy that drops the tint holds only the red.
        if (node.MaterialOverride is not BaseMaterial3D baked) return;
        var mat = new StandardMaterial3D
        {
            AlbedoTexture = baked.AlbedoTexture, DiffuseMode = BaseMaterial3D.DiffuseModeEnum.Toon,
            SpecularMode = BaseMaterial3D.SpecularModeEnum.Disabled, Roughness = 1f,
            EmissionEnabled = true, Emission = g.Colour, EmissionEnergyMultiplier = 0f,
        };
        lamp.MaterialOverride = mat;
        // A real light above the lamp, dark until the work asks.
        var light = new OmniLight3D
        {
            Name = "BeaconLight", Position = lamp.Mesh.GetAabb().GetCenter() + new Vector3(0f, .05f, 0f),
            LightColor = g.Colour, LightEnergy = 0f, OmniRange = 1.6f, ShadowEnabled = false,
        };
        node.AddChild(light);
        lock (Gate) { LitBeacons.Add(new Beacon { Node = node, Station = station, Glass = mat, Light = light, Glow = g }); StartTicking(); }
    }

    private static ArrayMesh BeltMesh(Belt b)
    {
        // Each radius is pushed out by .004 of clearance plus half the belt's thickness, so the
        // belt's centre line clears the pulley rim. Example: RA .095 + .004 + .006 = .105, RB .065
        // + .004 + .006 = .075, giving f = .03 / .3 = .1 and end = acos(.1), about 1.47 rad.
        float ra = b.RA + .004f + b.Thick / 2, rb = b.RB + .004f + b.Thick / 2;
        // The belt is laid out in the XY plane with both pulleys on one height (A.Y and B.Y are
        // both .38), so the centre distance is just the X difference: .36 - .06 = .3. The straight
        // runs are tangent to both pulleys only if |ra - rb| < l; otherwise f leaves [-1, 1],
        // the square root goes negative and the path is NaN.
        float l = b.B.X - b.A.X;
        // The angle between the straight side and the pulley at these
        // radii: acos((RA-RB)/L).
        float f = (ra - rb) / l, end = Mathf.Atan2(Mathf.Sqrt(1 - f * f), f);
        var path = new List<Vector2>();
        for (int i = 0; i <= 24; i++)
        {
            // The arc round A runs counterclockwise from end to Tau - end, which is the side
            // facing away from B, about 3.34 rad with the numbers above. Its last point and B's
            // first point are both at angle -end, so the segment between them is the lower
            // straight run.
            float th = end + (Mathf.Tau - 2 * end) * i / 24;
            path.Add(b.A + ra * new Vector2(Mathf.Cos(th), Mathf.Sin(th)));
        }
        for (int i = 0; i <= 24; i++)
        {
            // B's arc covers the side facing away from A, from -end to +end. The wrap from its
            // last point back to path[0] is the upper straight run, so the 50 points close into
            // one loop.
            float th = -end + 2 * end * i / 24;
            path.Add(b.B + rb * new Vector2(Mathf.Cos(th), Mathf.Sin(th)));
        }
        int n = path.Count;
        // Cumulative, in slats, from point 0: its own seam, which nothing
        // has to look like.
        var dist = new float[n + 1];
        // U is measured in slats rather than metres. One texture repeat is therefore one RibPitch
        // (.07 m) of belt. dist has n + 1 entries so that the last quad ends at the full loop
        // length instead of jumping back to 0.
        for (int i = 1; i <= n; i++)
            dist[i] = dist[i - 1] + path[i - 1].DistanceTo(path[i % n]) / RibPitch;
        var corners = new[] { (-1f, -1f), (1f, -1f), (1f, 1f), (-1f, 1f) };
        var st = new SurfaceTool();
        st.Begin(Mesh.PrimitiveType.Triangles);
        // Each path point gets a four-corner cross-section, with a across the belt and bb along
        // the pulley axis. Face c joins corner c to corner c + 1 and uses a quarter of the
        // texture's V range. P and N wrap i + 1 through i % n, which closes the last ring onto the
        // first.
        for (int i = 0; i < n; i++) for (int c = 0; c < 4; c++)
        {
            int c2 = (c + 1) % 4;
            Vector3 u = P(i, c), v = P(i, c2), w = P(i + 1, c), x = P(i + 1, c2);
            var norm0 = N(i, c);
            var norm1 = N(i + 1, c);
            var uv00 = new Vector2(dist[i], c * .25f);
            var uv01 = new Vector2(dist[i], c * .25f + .25f);
            var uv10 = new Vector2(dist[i + 1], c * .25f);
            var uv11 = new Vector2(dist[i + 1], c * .25f + .25f);
            foreach (var (pos, uv, norm) in new[]
            {
                (u, uv00, norm0), (w, uv10, norm1), (x, uv11, norm1),
                (u, uv00, norm0), (x, uv11, norm1), (v, uv01, norm0),
            })
            { st.SetNormal(norm); st.SetUV(uv); st.AddVertex(pos); }
        }
        return st.Commit();
        // This is a central difference, wrapped at both ends, so the normal where an arc meets a
        // straight sits between the two directions.
        Vector2 Along(int i) => (path[(i + 1) % n] - path[(i - 1 + n) % n]).Normalized();
        // The path runs counterclockwise, so turning the tangent by -90 degrees points it out of
        // the loop: on a circle the tangent (-sin, cos) becomes (cos, sin).
        Vector2 Normal(int i) { var a = Along(i); return new Vector2(a.Y, -a.X); }
        Vector3 P(int i, int c)
        {
            var (a, bb) = corners[c];
            var p = path[i % n] + Normal(i % n) * (a * b.Thick / 2);
            return new Vector3(p.X, p.Y, b.Z + bb * b.Width / 2);
        }
        // These follow the corner order. Face 0 is bb = -1 (-Z, Forward), face 1 is a = +1
        // (outward), face 2 is bb = +1 (+Z, Back) and face 3 is a = -1 (inward).
        Vector3 N(int i, int face) => face switch
        {
            0 => Vector3.Forward,
            1 => new Vector3(Normal(i % n).X, Normal(i % n).Y, 0),
            2 => Vector3.Back,
            _ => new Vector3(-Normal(i % n).X, -Normal(i % n).Y, 0),
        };
    }

    private static ImageTexture Ribs()
    {
        if (_ribs is { }) return _ribs;
        // Dark slats between brighter gaps, repeating along U: the motion
        // underneath them is their offset moving, so they only need to be
        // the same one several times round.
        var img = Image.CreateEmpty(16, 4, false, Image.Format.Rgb8);
        for (int x = 0; x < 16; x++) for (int y = 0; y < 4; y++)
            img.SetPixel(x, y, x < 3 ? new(.24f, .23f, .22f) : new(.1f, .095f, .09f));
        return _ribs = ImageTexture.CreateFromImage(img);
    }

    private static void AddBelt(MeshInstance3D node, Entity owner, Belt b)
    {
        var mat = new StandardMaterial3D
        {
            AlbedoTexture = Ribs(), DiffuseMode = BaseMaterial3D.DiffuseModeEnum.Toon,
            SpecularMode = BaseMaterial3D.SpecularModeEnum.Disabled, Roughness = 1f,
        };
        var belt = new MeshInstance3D { Name = "Belt", Mesh = BeltMesh(b), MaterialOverride = mat };
        node.AddChild(belt);
        if (owner is not CraftingStation station) return;
        // The rate is kept in slats per second: .7 / .07 = 10. Adding it to the texture offset,
        // taken modulo 1, moves the ribs by one slat per unit without the offset growing without
        // bound.
        lock (Gate) { Runners.Add(new Runner { Node = belt, Station = station, Mat = mat, Speed = b.Speed / RibPitch }); StartTicking(); }
    }

    private static void AddFan(MeshInstance3D node, Entity owner, float speed)
    {
        var mesh = PieceFor(owner.Dec, FanSuffix);
        if (mesh is null) return;
        var fan = new MeshInstance3D { Name = "Fan", Mesh = mesh, MaterialOverride = node.MaterialOverride };
        node.AddChild(fan);
        // Only dryers have their fan driven. On any other entity the fan is added but stays still.
        if (RackDrying.IsDryer(owner))
            lock (Gate) { Live.Add(new Spinner { Node = fan, Owner = owner, Speed = speed,
                // It turns while the game's clock moves and the dryer runs.
                On = _ => _gameMoving && RackDrying.Running((StaticEntity)owner) }); StartTicking(); }
    }

    // The tool that is always left in a station, shown only while work does
    // not have it away.
    private static void AddStowed(MeshInstance3D node, Entity owner, CraftingStationDec dec, Tool t)
    {
        if (t.Suffix is null) return;
        var mesh = PieceFor(dec, t.Suffix);
        if (mesh is null) return;
        var peel = new MeshInstance3D { Name = t.Suffix.TrimStart('_'), Mesh = mesh, MaterialOverride = node.MaterialOverride };
        node.AddChild(peel);
        if (owner is not CraftingStation station) return;
        lock (Gate) { Stowage.Add(new Stowed { Node = peel, Station = station, Tool = t }); StartTicking(); }
    }

    // Work enqueued but not begun is not yet using the oven.
    private static bool InHand(CraftingStation station, Tool t)
    {
        try
        {
            var bills = station.Bills;
            for (int i = 0; i < bills.Count; i++)
            {
                var held = bills[i]?.Worker?.ActiveTask?.HeldTool?.DecName;
                if (held is not null && (held == t.Loaded || held == t.Empty)) return true;
            }
        }
        catch (Exception) { }
        return false;
    }

    // The thing that is doing the burning underneath what is being made.
    private static void AddFire(MeshInstance3D node, Entity owner, CraftingStationDec dec, Hearth h)
    {
        var flames = new List<GpuParticles3D>();
        var smoke = new List<GpuParticles3D>();
        // A station with its own fire uses its particles as they come; the
        // others' are moved to the mouth and the chimney. All start dark.
        foreach (var g in Particles(node))
        {
            if (h.OwnFx) flames.Add(g);
            else if (g.Name == "Smoke") { if (h.Chimney is { } cap) { g.Position = cap; g.Scale = Vector3.One * .6f; smoke.Add(g); } }
            else
            {
                g.Position = h.Mouth + (g.Name == "Sparks" ? new Vector3(0, .08f, 0) : Vector3.Zero);
                g.Scale *= h.FireScale;
                flames.Add(g);
            }
            g.Emitting = false;
            g.Visible = false;
        }
        // An own-effects station that brought no particles has its placeholder node hidden, found
        // by name anywhere below the station.
        if (h.OwnFx && flames.Count == 0) { if (node.FindChild(MissingAsset, true, false) is Node3D miss) miss.Visible = false; }
        if (h.SmallFlame > 0) // a little flame, a pilot light rather than a fire
        {
            // The small flame is added unless an own-effects station already brought its own
            // particles.
            if (!h.OwnFx || flames.Count == 0) flames.Add(SmallFlame(node, h));
        }
        if (flames.Count == 0)
            FarmingMod.Log($"{dec.DecName}: the campfire VFX has no Fire/Sparks particles on this game build; the oven bakes without flames");
        var cm = PieceFor(dec, EmbersSuffix);
        StandardMaterial3D coals = null;
        if (cm is not null)
        {
            var c = new MeshInstance3D { Name = "Embers", Mesh = cm, MaterialOverride = node.MaterialOverride, Position = h.Coals };
            // The coals' own material: a copy of the station's that glows
            // through its own map.
            if (owner is CraftingStation && node.MaterialOverride is BaseMaterial3D baked)
            {
                coals = new StandardMaterial3D
                {
                    AlbedoTexture = baked.AlbedoTexture, DiffuseMode = BaseMaterial3D.DiffuseModeEnum.Toon,
                    SpecularMode = BaseMaterial3D.SpecularModeEnum.Disabled, Roughness = 1f,
                    // The coals' own map is the piece's colours; they start
                    // dark until the fire lights them.
                    EmissionEnabled = true, Emission = Colors.White, EmissionTexture = baked.AlbedoTexture,
                    EmissionOperator = BaseMaterial3D.EmissionOperatorEnum.Multiply, EmissionEnergyMultiplier = 0,
                };
                c.MaterialOverride = coals;
            }
            node.AddChild(c);
        }
        if (owner is not CraftingStation station) return;
        // The still's light is its VFX's, not a second one added here; it is
        // made dark until the fire asks.
        var light = h.OwnFx ? Lights(node).FirstOrDefault() : null;
        bool own = light is not null;
        if (own)
        {
            // The borrowed light starts hidden. Its energy is left as the effect set it, and Tick
            // only switches its visibility.
            light.Visible = false;
        }
        else
            light = new OmniLight3D
            {
                Name = "OvenLight", Position = h.Light, LightColor = new(1f, .6f, .3f),
                LightEnergy = 0f, OmniRange = 3f, ShadowEnabled = false,
            };
        if (!own) node.AddChild(light);
        lock (Gate)
        {
            // Each fire flickers on its own phase.
            Fires.Add(new Fire
            {
                Node = node, Station = station, Coals = coals, Light = light, OwnLight = own,
                Flames = flames.ToArray(), Smoke = smoke.ToArray(), CoalGlow = h.CoalGlow,
                Phase = (station.GetHashCode() % 100) * .37f,
            });
            StartTicking();
        }
    }

    // What burns instead of a fire: a small cone of flame above a warming pad.
    private static GpuParticles3D SmallFlame(MeshInstance3D node, Hearth h)
    {
        float s = h.SmallFlame;
        var grad = new Gradient();
        grad.SetColor(0, new(1f, .85f, .45f, .9f));
        grad.SetOffset(0, 0f);
        grad.SetColor(1, new(.6f, .08f, .02f, 0f));
        grad.SetOffset(1, 1f);
        grad.AddPoint(.45f, new(1f, .45f, .1f, .75f));
        var curve = new Curve();
        curve.AddPoint(new(0f, 1f), 0f, 0f);
        curve.AddPoint(new(1f, .25f), 0f, 0f);
        var pm = new ParticleProcessMaterial
        {
            EmissionShape = ParticleProcessMaterial.EmissionShapeEnum.Box,
            EmissionBoxExtents = new(s * .3f, .005f, s * .3f),
            Direction = Vector3.Up, Spread = 8f,
            InitialVelocityMin = s * .5f, InitialVelocityMax = s * .9f,
            Gravity = new(0, s * .4f, 0),
            ScaleMin = .8f, ScaleMax = 1.2f,
            ScaleCurve = new CurveTexture { Curve = curve },
            ColorRamp = new GradientTexture1D { Gradient = grad },
        };
        // A soft dab: a flat quad with no texture is a square.
        var fgrad = new Gradient();
        fgrad.SetColor(0, Colors.White);
        fgrad.SetColor(1, new Color(1, 1, 1, 0));
        var fmat = new StandardMaterial3D
        {
            ShadingMode = BaseMaterial3D.ShadingModeEnum.Unshaded,
            Transparency = BaseMaterial3D.TransparencyEnum.Alpha, BlendMode = BaseMaterial3D.BlendModeEnum.Add,
            BillboardMode = BaseMaterial3D.BillboardModeEnum.Particles, VertexColorUseAsAlbedo = true,
            AlbedoTexture = new GradientTexture2D { Gradient = fgrad, Fill = GradientTexture2D.FillEnum.Radial,
                FillFrom = new(.5f, .5f), FillTo = new(.5f, 0f) },
        };
        var nd = new GpuParticles3D
        {
            Name = "Fire", Position = h.Mouth, Amount = 24, Lifetime = .5,
            LocalCoords = true, ProcessMaterial = pm,
            DrawPass1 = new QuadMesh { Size = new(s * .45f, s * .55f), Material = fmat },
            CastShadow = GeometryInstance3D.ShadowCastingSetting.Off, Emitting = false, Visible = false,
        };
        node.AddChild(nd);
        return nd;
    }

    private static IEnumerable<GpuParticles3D> Particles(Node n)
    {
        foreach (var c in n.GetChildren(false))
        {
            if (c is GpuParticles3D g) yield return g;
            foreach (var x in Particles(c)) yield return x;
        }
    }

    private static IEnumerable<OmniLight3D> Lights(Node n)
    {
        foreach (var c in n.GetChildren(false))
        {
            if (c is OmniLight3D l) yield return l;
            foreach (var x in Lights(c)) yield return x;
        }
    }

    private static void StartTicking()
    {
        // Subscribing happens only once. Without a SceneTree this returns quietly, and the next
        // piece added tries again. _last is reset so the first dt is small.
        if (_ticking || Engine.GetMainLoop() is not SceneTree tree) return;
        tree.ProcessFrame += Tick;
        _ticking = true;
        _last = Clock.Elapsed.TotalSeconds;
    }

    // The station's own clock decides which machines are turning, so the mills, the still and the crank all come to
    // rest together when nobody is at them.
    private static bool WorkedNow(CraftingStation s, double now)
    {
        // ToilCraft.DoWork restamps At on every work call. A station counts as worked for Linger
        // (.4 s) after the last stamp, which bridges the gaps between calls. A station never
        // stamped has no entry and is idle.
        return Stamps.TryGetValue(s, out var st) && now - st.At < Linger;
    }

    internal static bool IsWorked(CraftingStation s) => WorkedNow(s, Clock.Elapsed.TotalSeconds);

    private static void Tick()
    {
        double now = Clock.Elapsed.TotalSeconds;
        // The step is capped at MaxStep, so after a stall the wheels do not jump and the eases do
        // not snap.
        double dt = Math.Min(now - _last, MaxStep);
        _last = now;
        // One read per tick of the game's clock, and whether it is moving
        // now.
        double at = RackDrying.Now();
        // _gameAt starts as NaN and NaN never equals anything, so the first tick always counts as
        // the clock moving. After that, fans keep turning for Linger seconds past the last change,
        // which stops them while the game is paused.
        if (at != _gameAt) { _gameAt = at; _gameMoved = now; }
        _gameMoving = now - _gameMoved < Linger;
        // This is exponential easing independent of frame rate: each tick covers fraction k of the
        // remaining gap. Example: at 60 fps (dt about .0167), k is about .047. At the .05 cap it
        // is about .133. After Ease seconds about 63% of the gap is closed.
        double k = 1 - Math.Exp(-dt / Ease);
        double fk = 1 - Math.Exp(-dt / FireEase);
        lock (Gate)
        {
            for (int i = Live.Count - 1; i >= 0; i--)
            {
                var l = Live[i];
                // Nodes freed with their station are dropped here. Walking the list backwards
                // keeps RemoveAt from skipping entries.
                if (!GodotObject.IsInstanceValid(l.Node)) { Live.RemoveAt(i); continue; }
                bool on = l.On(now);
                // A work animation carries its own place in the cycle.
                if (on && l.Owner is CraftingStation s && Stamps.TryGetValue(s, out var stamp) && !double.IsNaN(stamp.Turn))
                {
                    l.Node.Rotation = new Vector3(0, (float)(stamp.Turn * Mathf.Tau) + stamp.Offset, 0);
                    l.Rate = 0; // the ramp below runs from zero if it is left
                    continue;
                }
                l.Rate += ((on ? l.Speed : 0f) - l.Rate) * k;
                // Below .002 turns/s the ease would only creep, so it stops dead. It stops only
                // when idle, never on the way up.
                if (l.Rate < 0.002 && !on) l.Rate = 0;   // at rest the mesh is left where it lies, exactly
                else
                {
                    // Speed is in turns per second, so .5 gives PI rad/s. The minus sign turns the
                    // wheel clockwise as seen down its axis.
                    float d = -(float)(dt * l.Rate * Mathf.Tau);
                    if (l.Axis == Vector3.Up) l.Node.RotateY(d);
                    else l.Node.RotateObjectLocal(l.Axis, d);
                }
            }
            for (int i = Runners.Count - 1; i >= 0; i--)
            {
                var r = Runners[i];
                if (!GodotObject.IsInstanceValid(r.Node)) { Runners.RemoveAt(i); continue; }
                bool on = WorkedNow(r.Station, now);
                r.Rate += ((on ? r.Speed : 0f) - r.Rate) * k;
                if (r.Rate < 0.002 && !on) r.Rate = 0;
                else { var o = r.Mat.Uv1Offset; o.X = (float)((o.X + dt * r.Rate) % 1); r.Mat.Uv1Offset = o; }
            }
            // Set only when it is wrong, like the particles: a write every tick dirties a whole station even
            // when nobody moved the tool, which is most of them.
            for (int i = Stowage.Count - 1; i >= 0; i--)
            {
                var s = Stowage[i];
                if (!GodotObject.IsInstanceValid(s.Node)) { Stowage.RemoveAt(i); continue; }
                // The tool is away while the station is worked, or while any bill's worker is
                // holding either version of it.
                bool away = WorkedNow(s.Station, now) || InHand(s.Station, s.Tool);
                // Visibility is written only when it disagrees, for the reason given above.
                if (s.Node.Visible == away) s.Node.Visible = !away;
            }
            for (int i = LitBeacons.Count - 1; i >= 0; i--)
            {
                var b = LitBeacons[i];
                if (!GodotObject.IsInstanceValid(b.Node)) { LitBeacons.RemoveAt(i); continue; }
                b.Level += ((WorkedNow(b.Station, now) ? 1.0 : 0.0) - b.Level) * k;
                // The pulse runs between .3 and 1.0 with a period of about 1.05 s. It is driven by
                // the wall clock, so every pulsing beacon beats in step.
                float pulse = b.Glow.Pulse ? .65f + .35f * Mathf.Sin((float)now * 6f) : 1f;
                b.Glass.EmissionEnergyMultiplier = (float)(b.Level * b.Glow.Energy) * pulse;
                if (GodotObject.IsInstanceValid(b.Light)) b.Light.LightEnergy = (float)(b.Level * .9) * pulse;
            }
            for (int i = Fires.Count - 1; i >= 0; i--)
            {
                var f = Fires[i];
                if (!GodotObject.IsInstanceValid(f.Node)) { Fires.RemoveAt(i); continue; }
                // Eased, more slowly than the rest.
                f.Level += ((ForceLit != 0 || WorkedNow(f.Station, now) ? 1 : 0) - f.Level) * fk;
                // Not a sine: two. The first alone was a heartbeat, a number
                // moving on in time rather than a fire.
                float t = (float)now + f.Phase, flicker = 1 + .12f * Mathf.Sin(t * 13) + .08f * Mathf.Sin(t * 7.3f + 1.7f);
                // The coals are an emissive material whose colour comes from
                // their own map: their colour is theirs, and the energy scale
                // is all a coal bed has.
                if (f.Coals is { }) f.Coals.EmissionEnergyMultiplier = (float)(f.Level * f.CoalGlow) * flicker;
                if (GodotObject.IsInstanceValid(f.Light))
                {
                    // The fire's light switches on where the fire does, and
                    // eases the way the fire itself does rather than glowing
                    // between the two.
                    if (f.OwnLight) { bool lit = f.Level > .35; if (f.Light.Visible != lit) f.Light.Visible = lit; }
                    else f.Light.LightEnergy = (float)(f.Level * 1.4) * flicker;
                }
                // The flames light at a level of .35 and the smoke at .2. At FireEase .8, the
                // flames come on about .34 s after work starts and go out about .84 s after it
                // stops. The smoke lingers about 1.3 s.
                foreach (var g in f.Flames) Burn(g, f.Level > .35);
                foreach (var g in f.Smoke) Burn(g, f.Level > .2);
            }
        }
    }

    // Emission writes dirty the server, so it follows the change rather than the frame.
    private static void Burn(GpuParticles3D p, bool on)
    {
        if (!GodotObject.IsInstanceValid(p)) return;
        if (p.Emitting != on) p.Emitting = on;
        if (on && !p.Visible) { p.Visible = true; return; }
        if (!on && p.Visible && !p.Emitting) p.Visible = false;
    }

    // For the trace: whether each piece is where the setting says it
    // should be, without that test needing a save and a moment standing still.
    internal static IEnumerable<string> Describe()
    {
        foreach (var decName in Turning.Keys)
        {
            var dec = Database<CraftingStationDec>.Get(decName);
            yield return $"{decName}: {(dec is null ? "station MISSING" : PieceFor(dec, CrankSuffix) is null ? "turning piece MISSING" : "turning piece OK")}, {Live.Count(l => Has(l.Owner, dec))} on the map";
        }
        foreach (var decName in Fans.Keys)
        {
            var dec = Database<EntityDec>.Get(decName);
            yield return $"{decName}: {(dec is null ? "machine MISSING" : PieceFor(dec, FanSuffix) is null ? "fan MISSING" : "fan OK")}, {Live.Count(l => Has(l.Owner, dec))} on the map, {Live.Count(l => Has(l.Owner, dec) && l.Rate > 0)} turning";
        }
        foreach (var kv in Wheels)
        {
            var dec = Database<CraftingStationDec>.Get(kv.Key);
            yield return $"{kv.Key}: {string.Join(", ", kv.Value.Select(w => w.Suffix.TrimStart('_') + " " + (dec is null ? "station MISSING" : PieceFor(dec, w.Suffix) is null ? "MISSING" : "OK")))}, {Live.Count(l => Has(l.Owner, dec) && l.Axis != Vector3.Up)} wheels on the map, {Live.Count(l => Has(l.Owner, dec) && l.Axis != Vector3.Up && l.Rate > 0)} turning";
        }
        foreach (var kv in Belts)
        {
            var dec = Database<CraftingStationDec>.Get(kv.Key);
            yield return $"{kv.Key}: belt, {Runners.Count(r => r.Station.Dec == dec)} on the map, {Runners.Count(r => r.Station.Dec == dec && r.Rate > 0)} running";
        }
        foreach (var kv in Beacons)
        {
            var dec = Database<CraftingStationDec>.Get(kv.Key);
            // MaxStep (.05) is reused here as the level above which a beacon counts as lit.
            yield return $"{kv.Key}: {kv.Value.Suffix.TrimStart('_')} {(dec is null ? "station MISSING" : PieceFor(dec, kv.Value.Suffix) is null ? "MISSING" : "OK")}, {LitBeacons.Count(b => b.Station.Dec == dec)} on the map, {LitBeacons.Count(b => b.Station.Dec == dec && b.Level > MaxStep)} lit";
        }
        foreach (var decName in Hearths.Keys)
        {
            var dec = Database<CraftingStationDec>.Get(decName);
            var vfx = (dec?.Renderer as MeshRendererProps)?.AttachedVfx;
            yield return $"{decName}: {(dec is null ? "station MISSING" : PieceFor(dec, EmbersSuffix) is null ? "coals MISSING" : "coals OK")}, fire VFX {(vfx is null ? "MISSING" : "OK")}, {Fires.Count(f => f.Station.Dec == dec)} on the map";
        }
    }

    [GamePatch(typeof(MeshRenderer), nameof(MeshRenderer.GetRenderNode))]
    internal static class Patch_GetRenderNode
    {
        /// <summary>
        /// Errors are caught so a failing piece cannot break the station's render. Pieces added
        /// before the failure stay attached.
        /// </summary>
        internal static void Postfix(MeshInstance3D __result, Entity ___Owner)
        {
            try
            {
                if (__result is null || ___Owner?.Dec is null) return;
                // Fans are looked up before the crafting-station test, because the dryer's dec
                // need not be a CraftingStationDec.
                if (Fans.TryGetValue(___Owner.Dec.DecName, out float fs)) AddFan(__result, ___Owner, fs);
                if (___Owner.Dec is not CraftingStationDec dec) return;
                if (Turning.TryGetValue(dec.DecName, out float speed)) AddCrank(__result, ___Owner, dec, speed);
                if (Hearths.TryGetValue(dec.DecName, out var hearth)) AddFire(__result, ___Owner, dec, hearth);
                if (Wheels.TryGetValue(dec.DecName, out var wheels)) foreach (var w in wheels) AddWheel(__result, ___Owner, dec, w);
                if (Beacons.TryGetValue(dec.DecName, out var glow)) AddBeacon(__result, ___Owner, dec, glow);
                if (Belts.TryGetValue(dec.DecName, out var belt)) AddBelt(__result, ___Owner, belt);
                if (Tools.TryGetValue(dec.DecName, out var tool)) AddStowed(__result, ___Owner, dec, tool);
            }
            catch (Exception e) { FarmingMod.Log($"station pieces: {e.Message}"); }
        }
    }

    [GamePatch(typeof(ToilCraft), nameof(ToilCraft.DoWork))]
    internal static class Patch_ToilCraft
    {
        internal static void Postfix(ToilCraft __instance, CraftingBill ___bill)
        {
            if (___bill?.Station?.Dec is null) return;
            // Only stations with something to animate, and the bench whose strokes follow the work,
            // get stamped. Fans are not listed here because they follow the game's clock, not work.
            if (!Animated(___bill.Station.Dec.DecName)) return;
            // The table holds each entry only as long as its station lives, so removed stations
            // need no cleanup here.
            var st = Stamps.GetOrCreateValue(___bill.Station);
            st.At = Clock.Elapsed.TotalSeconds;
            // Turn is cleared on every stamp. A work call from any other clip therefore falls back
            // to the eased spin.
            st.Turn = double.NaN;
            // The work clip, when it is this station's, says where the wheel
            // stands and which tool is in the hand.
            var clip = __instance?.AnimType;
            if (clip is not null && WorkClips.TryGetValue(___bill.Station.Dec.DecName, out var c)
                && clip.DecName == ___bill.Station.Dec.DecName + WorkSuffix)
            {
                // How far into its own cycle the animation is on: the wheel is put straight where the hand is.
                double cyc = __instance.Progress * clip.ScaleFactor;
                // Only the fractional part of the product is kept, as the place in the current
                // cycle: 2.3 gives .3.
                st.Turn = cyc - Math.Floor(cyc);
                st.Offset = c.offset;
            }
            if (clip is not null && clip.DecName == ___bill.Station.Dec.DecName + WorkSuffix
                && Tools.TryGetValue(___bill.Station.Dec.DecName, out var tool))
            {
                // Where in the stroke the work is: the loaded tool for its first part, the empty one after.
                double cycle = __instance.Progress * clip.ScaleFactor;
                // A looping clip wraps to its current cycle. A non-looping one is clamped at 1, so
                // past its end it stays on the empty tool.
                cycle = clip.IsLoop ? cycle - Math.Floor(cycle) : Math.Min(cycle, 1);
                // Example for the oven: cycle .4 gives .4 * 4.667, about 1.87 s, which is under
                // LoadedFor 2.2, so the peel shows dough. At .5 it is about 2.33 s and the peel is
                // empty.
                double into = cycle * tool.Seconds;
                // With Every at 0 (the oven's), the stroke never repeats. A positive Every folds
                // into back into [0, Every), so the loaded and empty tools alternate within one
                // cycle.
                if (tool.Every > 0) into -= Math.Floor(into / tool.Every) * tool.Every;
                __instance.HeldTool = Database<DisplayToolDec>.Get(into < tool.LoadedFor ? tool.Loaded : tool.Empty);
            }
        }
    }
}
