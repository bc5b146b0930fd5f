using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using Ascent.Engine;
using Ascent.Entities;
using Ascent.Maps;
using Ascent.UI;
using Ascent.Worlds;
using Godot;
using RenriMex.NativeKit;

namespace AshFarming;

internal static class GrowLamp
{
    internal const string LampName = "AshFarm_GrowLamp";
    internal const string TubesSuffix = "_Tubes";
    /// <summary>
    /// The half side of the square of tiles the lamp lights; LampName's drawing in Reaches uses it,
    /// so the drawn square matches.
    /// </summary>
    internal const int Reach = 2;
    internal const float Strength = 0.8f;
    internal static readonly float DayFactor = 1.6f;
    private static readonly Color Glow = new(1f, 0.42f, 0.86f, 1f);
    private static readonly Vector3[] LightAt =
    [
        new(-0.6f, 1.88f, 0f),
        new( 0.6f, 1.88f, 0f), // above the two tubes
    ];
    private static readonly List<Lamp> Live = [];
    private static readonly List<Overlay> Overlays = [];
    private static readonly object Gate = new();
    private const ulong ListMs = 1000;
    private static bool _ticking;
    private static int _frame;
    private static bool? _asleep;
    private static bool _sleepWarned, _guardWarned;

    // Machines whose reach is drawn on the ground while they are being placed or
    // are selected: the half side of the square they reach, in tiles, and the
    // colour of the drawing.
    internal static readonly Dictionary<string, (int Spacing, Color Tint)> Reaches = new()
    {
        [LampName]                  = (Reach, Glow),
        ["AshFarm_SoilConditioner"] = (SoilConditioner.Reach, new Color(0.35f, 0.95f, 0.85f, 1f)),
        ["AshFarm_Scarecrow"]       = (Scarecrow.Reach, new Color(0.95f, 0.85f, 0.40f, 1f)),
        ["AshFarm_CompostBin"]      = (Compost.Reach, new Color(0.60f, 0.45f, 0.25f, 1f)),
    };
    private static readonly Dictionary<string, ArrayMesh> _reachMeshes = [];
    private static readonly ConditionalWeakTable<Map, LampList> _lamps = [];

    // Forgets the lamps and reach drawings of the world being left.
    internal static void ReleaseWorld()
    {
        lock (Gate)
        {
            Live.Clear();
            Overlays.Clear();
        }
    }

    internal static bool IsLamp(Entity e) => e is StaticEntity && e is not BuildSite
        && e.Dec is Dec.Dec d && d.DecName == LampName;

    internal static bool HasPower(StaticEntity e) =>
        e.TryGetComponent(out PoweredComp power) && power.HasPower;

    internal static bool Night()
    {
        double? h = GrowthRules.Hour();
        // An unknown hour counts as day, so lamps stay on when the clock cannot be read.
        return h != null && (h < GrowthRules.SunriseHour || h >= GrowthRules.SunsetHour);
    }

    /// <summary>
    /// An unknown hour gives Strength (0.8), night gives 0 and day gives DayFactor (1.6).
    /// </summary>
    internal static float FactorNow() =>
        GrowthRules.Hour() is null ? Strength : (Night() ? 0f : DayFactor);

    // The machine whose reach is drawn for this entity, a build site counting as the
    // machine it builds; null when it has no reach drawing.
    private static string ReachOwner(Entity e)
    {
        // A furniture build site counts as the machine it builds, so the reach shows while that
        // machine is being placed.
        string name = e is BuildSite_Furniture furniture ? furniture.BuildSiteDecFurniture?.Building?.DecName
            : e?.Dec is not Dec.Dec d ? null : d.DecName;
        return name is not null && Reaches.ContainsKey(name) ? name : null;
    }

    // Every grow lamp on the map, remembered for a second rather than re-listed
    // each tick and for each tile (that would be every consumer, several times a
    // second), thrown away with the map.
    private static List<(Vector3I Tile, StaticEntity Lamp)> Lamps(Map map)
    {
        ulong now = Time.GetTicksMsec();
        lock (Gate)
        {
            // The subtraction is unsigned and cannot wrap, because At was taken earlier from the
            // same monotonic clock.
            if (_lamps.TryGetValue(map, out LampList cached) && now - cached.At < ListMs)
                return cached.Lamps;

            List<(Vector3I Tile, StaticEntity Lamp)> found = map.GetSpawnedEntities<StaticEntity>()
                .Where(IsLamp)
                .Select(l => (map.GetTileAt(l.PositionWorld)?.Coordinates ?? l.PositionWorld.ToMapSpace(), l))
                .ToList();
            // The table holds the map weakly, so a map that is thrown away takes its list with it.
            _lamps.AddOrUpdate(map, new LampList { At = now, Lamps = found });
            return found;
        }
    }

    // Does a grow lamp light this tile? Null when no lamp of ours is within reach of
    // it, so that every other growth input passes through untouched. A lamp within
    // reach that has no power gives false, not null.
    internal static bool? Lit(Map map, Vector3I tile)
    {
        if (map is null) return null;
        bool? seen = null;
        foreach ((Vector3I at, StaticEntity lamp) in Lamps(map))
        {
            // Only lamps on the same level count. Reach is a square, not a circle: with Reach 2 a
            // lamp covers the 5 by 5 tiles around its own.
            if (at.Y != tile.Y) continue;
            if (Math.Abs(at.X - tile.X) > Reach || Math.Abs(at.Z - tile.Z) > Reach) continue;
            // The list can be up to a second old, so lamps removed since then are skipped here.
            if (!lamp.IsSpawned) continue;
            // One powered lamp in reach is enough, so the search stops there. An unpowered one
            // only turns the answer from null to false.
            if (HasPower(lamp)) return true;
            seen = false;
        }
        return seen;
    }

    // A ground drawing under the machine: the square of tiles it reaches, grid lines
    // between the tiles and a border. A child of the render node, so it moves with
    // the machine; shown only while the machine is placed or selected.
    private static void AddReach(MeshInstance3D node, Entity owner, string decName)
    {
        MeshInstance3D area = new()
        {
            Name = "AshFarmReach",
            Mesh = ReachMesh(decName),
            Visible = false,
            CastShadow = GeometryInstance3D.ShadowCastingSetting.Off,
            MaterialOverride = new StandardMaterial3D
            {
                ShadingMode = BaseMaterial3D.ShadingModeEnum.Unshaded,
                Transparency = BaseMaterial3D.TransparencyEnum.Alpha,
                VertexColorUseAsAlbedo = true,
                CullMode = BaseMaterial3D.CullModeEnum.Disabled,
                RenderPriority = 1,
            },
        };
        node.AddChild(area);
        lock (Gate)
        {
            Overlays.Add(new Overlay { Owner = owner, Node = area });
            // The frame handler is hooked once and never unhooked. ReleaseWorld only empties the
            // lists it walks. Without a SceneTree the next AddReach tries again.
            if (_ticking) return;
            if (Engine.GetMainLoop() is SceneTree tree)
            {
                tree.ProcessFrame += Tick;
                _ticking = true;
            }
        }
    }

    private static ArrayMesh ReachMesh(string decName)
    {
        lock (Gate)
            if (_reachMeshes.TryGetValue(decName, out ArrayMesh cached))
                return cached;

        (int spacing, Color color) = Reaches[decName];
        // The square's edges fall on tile edges around the machine's centre tile. For example,
        // spacing 2 gives r = 2.5, a square 5 tiles across.
        float r = spacing + 0.5f;
        Color fill = new(color, 0.13f), line = new(color, 0.30f), corner = new(color, 0.85f);
        float thin = 0.0125f;
        List<Vector3> verts = [];
        List<Color> colors = [];
        // A flat rectangle in the ground plane, slightly above Ascent's own preview floor
        // so the two quads never fight over the same depth where they meet.
        void Quad(float x0, float z0, float x1, float z1, Color col) {
            // The drawing is lifted 0.07 so it sits above the preview floor.
            const float y = 0.07f;
            verts.AddRange([new(x0, y, z0), new(x1, y, z0), new(x1, y, z1),
                new(x0, y, z0), new(x1, y, z1), new(x0, y, z1)]);
            for (int i = 0; i < 6; i++) colors.Add(col);
        }
        Quad(-r, -r, r, r, fill);
        // The lines between neighbouring tiles, dividing the square into a grid.
        for (int c = 1; c < 2 * spacing + 1; c++) {
            float a = -r + c;
            Quad(a - thin, -r, a + thin, r, line);
            Quad(-r, a - thin, r, a + thin, line);
        }
        float t = 0.06f;
        Quad(-r, -r, r, -r + t, corner);
        Quad(-r, r - t, r, r, corner);
        // The side strips stop short of the top and bottom strips, so the corners are not drawn
        // twice and their alpha does not double up.
        Quad(-r, -r + t, -r + t, r - t, corner);
        Quad(r - t, -r + t, r, r - t, corner);

        Godot.Collections.Array surface = [];
        // AddSurfaceFromArrays expects an array with one slot per ArrayType. Slots left null are
        // unused.
        surface.Resize((int)Mesh.ArrayType.Max);
        surface[(int)Mesh.ArrayType.Vertex] = verts.ToArray();
        surface[(int)Mesh.ArrayType.Color] = colors.ToArray();
        ArrayMesh mesh = new();
        mesh.AddSurfaceFromArrays(Mesh.PrimitiveType.Triangles, surface);
        lock (Gate)
            _reachMeshes[decName] = mesh;
        return mesh;
    }

    // The preview entity of the furniture being placed, read through reflection;
    // null when nothing is being placed.
    private static Entity Placing()
    {
        if (Mouse.ActiveMode is not MouseModePlaceFurniture mode
            || PlacingSpawner is null || PlacingPreview is null)
            return null;
        // This is null when either private field could not be found when this class was set up.
        return PlacingPreview.GetValue(PlacingSpawner.GetValue(mode)) as Entity;
    }

    private static void Tick()
    {
        if (++_frame % 5 != 0) return; // every fifth frame
        try
        {
            Sleep();
            Entity placing = Placing();
            lock (Gate)
            {
                // The loop walks backwards so that RemoveAt does not skip the next entry.
                for (int i = Live.Count - 1; i >= 0; i--)
                {
                    Lamp l = Live[i];
                    if (!GodotObject.IsInstanceValid(l.Node) || !l.Entity.IsSpawned)
                    {
                        Live.RemoveAt(i);
                        continue;
                    }
                    bool on = HasPower(l.Entity) && !Night();
                    float emission = on ? 1.6f : 0f;
                    float brightness = on ? Strength : 0f;
                    // Values are written only when they change, so an unchanged lamp's material
                    // and lights are not touched every tick.
                    if (l.Tubes.EmissionEnergyMultiplier != emission) l.Tubes.EmissionEnergyMultiplier = emission;
                    foreach (OmniLight3D track in l.Lights)
                        if (GodotObject.IsInstanceValid(track) && track.LightEnergy != brightness)
                            track.LightEnergy = brightness;
                }
                for (int i = Overlays.Count - 1; i >= 0; i--)
                {
                    Overlay overlay = Overlays[i];
                    if (!GodotObject.IsInstanceValid(overlay.Node)) { Overlays.RemoveAt(i); continue; }
                    // Owner is never null (ReachOwner gives null for a null entity), so a null
                    // placing entity matches no drawing.
                    bool show = ReferenceEquals(overlay.Owner, placing) || Selection.IsSelected(overlay.Owner);
                    if (overlay.Node.Visible != show) overlay.Node.Visible = show;
                }
            }
        }
        catch (Exception e) { FarmingMod.Log("grow lamp: tick failed: " + e.Message); }
    }

    // At night the lamps leave the electric grid and draw no power; at sunrise
    // they join it again.
    private static void Sleep()
    {
        Map map = World.Active?.ActiveMap;
        if (map?.ElectricGrid is null) return;
        bool night = Night();
        try
        {
            // If the grid's private consumer list cannot be read, the lamps stay as they are.
            if (Consumers?.GetValue(map.ElectricGrid) is not List<PoweredComp> grid) return;
            foreach ((Vector3I _, StaticEntity lamp) in Lamps(map))
            {
                if (!lamp.TryGetComponent(out PoweredComp power)) continue;
                bool drawing = grid.Contains(power);
                // Nothing to do when the lamp is already where it belongs: off the grid at night,
                // on it by day. Registering or unregistering only on a change keeps a lamp's
                // consumer from being added to the grid twice.
                if (night == !drawing) continue;
                if (night) map.ElectricGrid.UnregisterConsumer(power);
                else map.ElectricGrid.RegisterConsumer(power);
                // The emitter is re-merged so that Patch_LampLight sees the new hour and drops or
                // restores the lamp's light on the map.
                if (lamp.HasComponent<LightEmitterComponent>())
                    map.Lighting.InvalidateLightEmitter(lamp);
            }
            // _asleep starts null, so the first tick always logs. After that, only a change
            // between night and day is logged.
            if (_asleep != night) { _asleep = night; FarmingMod.Log("grow lamp: " + (night ? "sunset, the lamps are off for the night" : "sunrise, the lamps are on")); }
        }
        catch (Exception e)
        {
            // Only the first failure is logged, so a lasting failure does not flood the log every
            // fifth frame.
            if (_sleepWarned) return; _sleepWarned = true;
            FarmingMod.Log("grow lamp: night switch failed: " + e.Message);
        }
    }

    // The sunlight that reaches the panel: the sky light on each tile it stands on
    // times the sun's current intensity, averaged over its tiles. Null when Ascent's
    // own light model cannot be read, so the game's light decides.
    internal static float? SunOnPanel(SolarPowerGenerator panel)
    {
        Lighting lighting = panel?.Map?.Lighting;
        if (lighting is null || CelestialMap is null || Celestial is null) return null;
        if (CelestialMap.GetValue(lighting) is not float[,,] table ||
            Celestial.GetValue(lighting) is not LightingCelestial celestial) return null;
        Vector3I[] tiles = panel.GetOccupiedTiles();
        // A panel with no tiles falls back to the game's light instead of dividing by zero.
        if (tiles is null || tiles.Length == 0) return null;
        float sun = celestial.GetCurrentIntensity();
        float total = 0f;
        foreach (Vector3I t in tiles)
        {
            Vector3I p = panel.Map.PositionClampToBounds(t);
            // The table is indexed [Y, X, Z]. Clamping the tile keeps edge tiles inside it. Each
            // tile's share is capped at 1.
            total += Mathf.Clamp(table[p.Y, p.X, p.Z] * sun, 0f, 1f);
        }
        // For example, two tiles with sky light 1.0 and 0.5 under a sun of 0.8 give (0.8 + 0.4) /
        // 2 = 0.6.
        return total / tiles.Length;
    }

    private static void Warn(Exception e)
    {
        // This is shared by both solar patches, so only the first failure of either one is logged.
        if (_guardWarned) return; _guardWarned = true;
        FarmingMod.Log("solar guard: could not read the sunlight, the game's own light is used: " + e.Message);
    }

    // Diagnostic lines: the lamp's parts, the reach drawings, every lamp and every
    // solar panel on the active map.
    internal static IEnumerable<string> Describe()
    {
        EntityDec lampDec = Dec.Database<EntityDec>.Get(LampName);
        yield return $"{LampName}: {(lampDec is null ? "lamp MISSING" : StationMotion.PieceFor(lampDec, TubesSuffix) is null ? "tubes MISSING" : "tubes OK")}, " +
            $"{Live.Count} lit nodes, {Overlays.Count(o => GodotObject.IsInstanceValid(o.Node) && o.Node.Visible)} reach drawings shown";
        List<Overlay> drawn;
        // The list is copied under the lock because the lines are yielded outside it.
        lock (Gate) drawn = [.. Overlays];
        foreach (Overlay o in drawn.Where(o => GodotObject.IsInstanceValid(o.Node)))
            yield return $"reach drawing on {o.Owner} ({o.Owner.GetType().Name}): placing {ReferenceEquals(o.Owner, Placing())}, " +
                $"selected {Selection.IsSelected(o.Owner)}, shown {o.Node.Visible}";
        Map map = World.Active?.ActiveMap;
        if (map is null) yield break;
        foreach ((Vector3I at, StaticEntity lamp) in Lamps(map))
        {
            bool drawing = lamp.TryGetComponent(out PoweredComp power)
                && Consumers?.GetValue(map.ElectricGrid) is List<PoweredComp> grid && grid.Contains(power);
            yield return $"lamp at {at.X},{at.Y},{at.Z}: {(Night() ? "off for the night" : HasPower(lamp) ? "on, powered" : "on, NO POWER")}, " +
                $"on the grid {drawing}, grid draw {map.ElectricGrid.Consumption} W";
        }
        foreach (SolarPowerGenerator panel in map.GetSpawnedEntities<SolarPowerGenerator>())
        {
            float lit = panel.GetOccupiedTiles().Average(x => map.Lighting.GetLightDataAt(x));
            yield return $"panel at {panel.PositionWorld.ToMapSpace()}: sun {SunOnPanel(panel):0.00}, game light {lit:0.00}, output {panel.GetOutput()} W";
        }
    }

    private sealed class Lamp
    {
        public StaticEntity Entity;
        public StandardMaterial3D Tubes;
        public OmniLight3D[] Lights;
        public MeshInstance3D Node;
    }
    private sealed class Overlay
    {
        public Entity Owner;
        public MeshInstance3D Node;
    }
    private sealed class LampList
    {
        public ulong At;
        public List<(Vector3I Tile, StaticEntity Lamp)> Lamps;
    }

    private static readonly FieldInfo PlacingSpawner =
        typeof(MouseModePlaceFurniture).GetField("buildSiteFurnitureSpawner", BindingFlags.Instance | BindingFlags.NonPublic);
    private static readonly FieldInfo PlacingPreview =
        typeof(BuildSiteFurnitureSpawner).GetField("previewEntity", BindingFlags.Instance | BindingFlags.NonPublic);
    private static readonly FieldInfo Consumers =
        typeof(ElectricGrid).GetField("consumers", BindingFlags.Instance | BindingFlags.NonPublic);
    private static readonly FieldInfo CelestialMap =
        typeof(Lighting).GetField("celestialMap", BindingFlags.Instance | BindingFlags.NonPublic);
    private static readonly FieldInfo Celestial =
        typeof(Lighting).GetField("celestial", BindingFlags.Instance | BindingFlags.NonPublic);

    // Every machine with a reach gets its footprint drawing on its render node; the
    // lamp also gets its tubes, a glowing material for them and two lights.
    [GamePatch(typeof(MeshRenderer), nameof(MeshRenderer.GetRenderNode))]
    internal static class Patch_GetRenderNode
    {
        internal static void Postfix(MeshInstance3D __result, Entity ___Owner)
        {
            try
            {
                string reach = __result is null ? null : ReachOwner(___Owner);
                if (reach is null) return;
                AddReach(__result, ___Owner, reach);
                if (___Owner.Dec.DecName != LampName) return;
                Mesh tubes = StationMotion.PieceFor(___Owner.Dec, TubesSuffix);
                if (tubes is null) return;
                MeshInstance3D glow = new() { Name = "Tubes", Mesh = tubes, MaterialOverride = __result.MaterialOverride };
                __result.AddChild(glow);
                // IsLamp rejects build sites, so only a built lamp gets the emissive material and
                // lights and enters Live.
                if (!IsLamp(___Owner) || __result.MaterialOverride is not BaseMaterial3D lampMaterial) return;

                // The tubes get an emissive copy of the lamp's texture, dark until the
                // tick switches the emission on while the lamp is powered by day.
                StandardMaterial3D emissive = new()
                {
                    AlbedoTexture = lampMaterial.AlbedoTexture,
                    DiffuseMode = BaseMaterial3D.DiffuseModeEnum.Toon,
                    SpecularMode = BaseMaterial3D.SpecularModeEnum.Disabled,
                    Roughness = 1f,
                    EmissionEnabled = true,
                    Emission = Glow,
                    EmissionEnergyMultiplier = 0f,
                };
                glow.MaterialOverride = emissive;

                // The lights above the tubes, dark until the tick switches them on.
                OmniLight3D[] tracks = LightAt.Select((at, i) => new OmniLight3D
                {
                    Name = "GrowLight" + i,
                    Position = at,
                    LightColor = Glow,
                    LightEnergy = 0f,
                    OmniRange = 2.6f,
                    ShadowEnabled = false,
                }).ToArray();
                foreach (OmniLight3D track in tracks) __result.AddChild(track);

                lock (Gate)
                    Live.Add(new Lamp { Entity = (StaticEntity)___Owner, Tubes = emissive, Lights = tracks, Node = __result });
            }
            catch (Exception e) { FarmingMod.Log("grow lamp: render node: " + e.Message); }
        }
    }

    // At night a lamp's light emitter is not merged into the map's light.
    [GamePatch(typeof(LightEmitterComponent), "MergeWith")]
    internal static class Patch_LampLight
    {
        /// <summary>
        /// Returning false skips MergeWith, so at night the lamp adds no light. Other entities, and
        /// every entity by day, merge as usual.
        /// </summary>
        private static bool Prefix(Entity ___Entity) => !IsLamp(___Entity) || !Night();
    }

    // A solar panel's output scales with the sunlight that reaches it; when that
    // cannot be read, the game's own output stands.
    [GamePatch(typeof(SolarPowerGenerator), nameof(SolarPowerGenerator.GetOutput))]
    internal static class Patch_SolarOutput
    {
        private static bool Prefix(SolarPowerGenerator __instance, ref int __result)
        {
            try
            {
                // Returning true leaves GetOutput to the game.
                if (__instance.Dec is not PowerGeneratorDec) return true;
                if (SunOnPanel(__instance) is not { } lit) return true;
                // For example, Output 100 with 0.6 of the sun gives 60.
                __result = Mathf.RoundToInt(((PowerGeneratorDec)__instance.Dec).Output * lit);
                return false;
            }
            catch (Exception e) { Warn(e); return true; }
        }
    }

    // The panel's light level is that same sunlight.
    [GamePatch(typeof(SolarPowerGenerator), nameof(SolarPowerGenerator.LightLevel), GamePatchKind.Getter)]
    internal static class Patch_SolarLight
    {
        private static bool Prefix(SolarPowerGenerator __instance, ref float __result)
        {
            try
            {
                if (SunOnPanel(__instance) is not { } lit) return true;
                __result = lit;
                return false;
            }
            catch (Exception e) { Warn(e); return true; }
        }
    }
}
