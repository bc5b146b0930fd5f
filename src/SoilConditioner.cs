using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using Ascent.Entities;
using Ascent.Maps;
using Ascent.Worlds;
using Ascent.UI;
using RenriMex.NativeKit;
using Godot;

namespace AshFarming;

// The soil conditioner. A powered device that improves the ground around it: every 4 game
// hours it moves the least fertile workable tile within its reach one step up the ladder
// below, and it stops when its power fails, leaving whatever it had made.
internal static class SoilConditioner
{
    internal const string Name = "AshFarm_SoilConditioner";
    internal const int Reach = 4;
    internal const double StepHours = 4;
    const string CoilSuffix = "_Coil";

    // The ladder: each terrain and the one it is improved into.
    internal static readonly Dictionary<string, string> Next = new()
    {
        ["DrySoil"] = "AridSoil",
        ["AridSoil"] = "PoorSoil",
        ["PoorSoil"] = "RegularSoil",
        ["RegularSoil"] = "FertileSoil",
        ["MossySoil"] = "FertileSoil",
    };

    /// <summary>
    /// Null when the field cannot be found, and then Improve never changes a tile.
    /// </summary>
    static readonly FieldInfo Original = typeof(TileData).GetField("originalTerrain",
        BindingFlags.NonPublic | BindingFlags.Instance);
    static bool _ticking;
    /// <summary>
    /// Shared by the pulse and the work step, so only the first failure of either is logged.
    /// </summary>
    static bool _warned;
    static int _frame;

    /// <summary>
    /// Only the coils are dropped here; the clocks are weakly keyed by entity and go with it.
    /// </summary>
    internal static void ReleaseWorld()
    {
        Coils.Clear();
    }

    internal static bool Is(Entity e) =>
        e is StaticEntity && e is not BuildSite && e.Dec?.DecName == Name;

    static bool HasPower(StaticEntity e) => e.TryGetComponent<PoweredComp>(out var p) && p.HasPower;

    // World time in hours, or 0 before the clock exists.
    static double Now()
    {
        return World.Active?.Time?.CurrentTime.TotalHours ?? 0;
    }

    internal static TileData Pick(StaticEntity m) => Pick(m.Map, m.PositionWorld, Reach);

    // The least fertile workable tile around a point, the nearest one on a tie; null when
    // there is none left to improve.
    internal static TileData Pick(Map map, Vector3 at, int reach)
    {
        var center = map?.GetTileAt(at)?.Coordinates;
        if (center is null)
        {
            return null;
        }
        TileData best = null;
        // Ties on fertility go to the smaller squared distance, and a full tie goes to the first
        // tile scanned. With reach 4 the square is 9 by 9 tiles, corners included.
        float bestQ = float.MaxValue;
        var bestD = int.MaxValue;
        for (var dx = -reach; dx <= reach; dx++)
        {
            for (var dz = -reach; dz <= reach; dz++)
            {
                var c = center.Value + new Vector3I(dx, 0, dz);
                if (!map.PositionInBounds(c))
                {
                    continue;
                }
                var t = map.GetTileAt(c);
                if (!Workable(t))
                {
                    continue;
                }
                var q = t.CurrentTerrain.Fertility;
                var d = dx * dx + dz * dz;
                if (q < bestQ || (q == bestQ && d < bestD))
                {
                    best = t;
                    bestQ = q;
                    bestD = d;
                }
            }
        }
        return best;
    }

    // A tile on its original terrain, with a next step on the ladder, and nothing on it but
    // plants.
    static bool Workable(TileData t) =>
        t?.CurrentTerrain is { } c && Next.ContainsKey(c.DecName) && t.IsOriginalTerrain &&
        !t.EntitiesOnTile.Any(x => x is StaticEntity && x is not Plant);

    // Moves a tile one step up the ladder. The new terrain is also written as the tile's
    // original one, so the tile stays workable for the next step.
    internal static bool Improve(Map map, TileData t)
    {
        if (!Next.TryGetValue(t.CurrentTerrain.DecName, out var to))
        {
            return false;
        }
        var dec = Dec.Database<TerrainDec>.Get(to);
        if (dec is null || Original is null)
        {
            return false;
        }
        t.CurrentTerrain = dec;
        // Without this write the tile would no longer be on its original terrain and would drop
        // out after one step. DrySoil reaches FertileSoil in four steps, 16 game hours.
        Original.SetValue(t, dec);
        map.InvalidateTile(t.Coordinates);
        return true;
    }

    // Adds the coil to a conditioner's render node, and starts the per-frame tick the first
    // time a conditioner is rendered.
    [GamePatch(typeof(MeshRenderer), nameof(MeshRenderer.GetRenderNode))]
    internal static class Patch_GetRenderNode
    {
        internal static void Postfix(MeshInstance3D __result, Entity ___Owner)
        {
            if (__result is null || ___Owner is not { } owner || owner.Dec?.DecName != Name || owner is BuildSite)
            {
                return;
            }
            AddCoil(__result, owner);
            // The coil mesh is added for any matching render node, but only a static conditioner
            // entity starts the tick, and the handler is subscribed only once.
            if (Is(owner) && !_ticking && Engine.GetMainLoop() is SceneTree tree)
            {
                tree.ProcessFrame += Tick;
                _ticking = true;
            }
        }
    }

    static readonly Color Blue = new(0.3f, 0.7f, 1f);

    sealed class Coil
    {
        public MeshInstance3D Node;
        public StaticEntity Owner;
        public StandardMaterial3D Glow;
        public OmniLight3D Light;
        public float Level;
    }

    static readonly List<Coil> Coils = new();

    // Per conditioner: the world hour the steps are counted from, the steps done, and
    // whether it is working.
    sealed class Clock
    {
        public double Last = double.NaN;
        public int Steps;
        public bool Working;
    }

    static readonly ConditionalWeakTable<StaticEntity, Clock> Clocks = new();

    static void AddCoil(MeshInstance3D node, Entity owner)
    {
        try
        {
            var mesh = StationMotion.PieceFor(owner.Dec, CoilSuffix);
            if (mesh is null)
            {
                return;
            }
            var coil = new MeshInstance3D { Name = "Coil", Mesh = mesh, MaterialOverride = node.MaterialOverride };
            node.AddChild(coil);
            // For an owner that is not a conditioner, or a node without a base material, the coil
            // stays a plain mesh and is not tracked by the pulse.
            if (!(Is(owner) && node.MaterialOverride is BaseMaterial3D baseMaterial))
            {
                return;
            }
            // Toon diffuse, specular off and fully rough, with an emission that the pulse
            // drives from zero.
            var glow = new StandardMaterial3D
            {
                AlbedoTexture = baseMaterial.AlbedoTexture, DiffuseMode = BaseMaterial3D.DiffuseModeEnum.Toon,
                SpecularMode = BaseMaterial3D.SpecularModeEnum.Disabled, Roughness = 1,
                EmissionEnabled = true, Emission = Blue, EmissionEnergyMultiplier = 0,
            };
            coil.MaterialOverride = glow;
            // A small omni light at the coil's center, dark until the pulse lifts it.
            var light = new OmniLight3D
            {
                Name = "CoilLight", Position = mesh.GetAabb().GetCenter(), LightColor = Blue,
                OmniRange = 1.8f, LightEnergy = 0, ShadowEnabled = false,
            };
            node.AddChild(light);
            // The parent node is kept, so the coil is dropped once that node is freed.
            Coils.Add(new Coil { Node = node, Owner = (StaticEntity)owner, Glow = glow, Light = light });
        }
        catch (Exception e)
        {
            FarmingMod.Log("soil conditioner: coil: " + e.Message);
        }
    }

    // Eases every coil's level toward whether its conditioner is working and flickers its
    // glow and light; coils whose node or owner is gone are dropped.
    static void Pulse()
    {
        var t = Time.GetTicksMsec() / 1000f;
        // Runs backwards, so RemoveAt does not skip the next coil.
        for (var i = Coils.Count - 1; i >= 0; i--)
        {
            var c = Coils[i];
            if (!GodotObject.IsInstanceValid(c.Node) || !c.Owner.IsSpawned)
            {
                Coils.RemoveAt(i);
                continue;
            }
            // A conditioner the work step has not yet seen has no clock and stays dark.
            var want = Clocks.TryGetValue(c.Owner, out var clock) && clock.Working;
            // Closes 5% of the gap each frame, so after 45 frames about 10% of it remains.
            c.Level += ((want ? 1f : 0f) - c.Level) * 0.05f;
            // Snaps to exactly dark, which the easing alone never reaches.
            if (c.Level < 0.002f && !want)
            {
                c.Level = 0;
            }
            // Swings between 0.4 and 1.0, one full cycle about every 2.6 seconds.
            var flick = 0.7f + 0.3f * Mathf.Sin(t * 2.4f);
            c.Glow.EmissionEnergyMultiplier = c.Level * 1.8f * flick;
            if (GodotObject.IsInstanceValid(c.Light))
            {
                c.Light.LightEnergy = c.Level * 0.9f * flick;
            }
        }
    }

    static void Tick()
    {
        try
        {
            Pulse();
        }
        catch (Exception e)
        {
            if (!_warned)
            {
                _warned = true;
                FarmingMod.Log("soil conditioner: pulse failed: " + e.Message);
            }
        }
        // The work steps are checked once every 30 frames.
        if ((_frame = (_frame + 1) % 30) != 0)
        {
            return;
        }
        try
        {
            var map = World.Active?.ActiveMap;
            if (map is null)
            {
                return;
            }
            var now = Now();
        foreach (var m in map.GetSpawnedEntities<StaticEntity>().Where(Is).ToList())
        {
            var clock = Clocks.GetOrCreateValue(m);
            // Working needs both power and a tile left to improve, and the coil's glow follows it.
            clock.Working = HasPower(m) && Pick(m) is not null;
            // The baseline is reset with no step made, so the time before it never counts.
            if (double.IsNaN(clock.Last) || now < clock.Last)
            {
                // A fresh spawn, or a clock that went back:
                clock.Last = now;
                continue;
            }
            if (!HasPower(m))
            {
                // Hours without power are never counted, and a cut also throws away the part of a
                // step already run.
                clock.Last = now;
                continue;
            }
            // At most 24 steps per conditioner per pass.
            var safety = 0;
            // 24 steps are 96 game hours. Any backlog beyond that is worked off in later passes,
            // because Last only moves one step at a time.
            while (now - clock.Last >= StepHours && safety++ < 24)
            {
                // Advanced by one step, not to the current hour, so the remainder carries over.
                // Last 10 and now 19 give two steps and leave Last at 18.
                clock.Last += StepHours;
                var t = Pick(m);
                if (t is null)
                {
                    // When nothing is left to improve, the baseline moves to now, so a tile that
                    // frees up later waits a full step.
                    clock.Last = now;
                    break;
                }
                // A failed Improve still uses up the step.
                if (Improve(map, t))
                {
                    clock.Steps++;
                    FarmingMod.Log($"soil conditioner: {t.Coordinates} now {t.CurrentTerrain.DecName}");
                }
            }
        }
        }
        catch (Exception e)
        {
            if (!_warned)
            {
                _warned = true;
                FarmingMod.Log("soil conditioner: tick failed: " + e.Message);
            }
        }
    }

    // Developer: steps done, whether the power is on right now, and the next tile per
    // conditioner.
    internal static IEnumerable<string> Describe()
    {
        var map = World.Active?.ActiveMap;
        if (map is null)
        {
            yield break;
        }
        foreach (var m in map.GetSpawnedEntities<StaticEntity>().Where(Is))
        {
            var t = Pick(m);
            var steps = Clocks.TryGetValue(m, out var rec) ? rec.Steps : 0;
            yield return
                $"conditioner at {map.GetTileAt(m.PositionWorld)?.Coordinates}: {(HasPower(m) ? "powered" : "NO POWER")}, {steps} steps done, next {(t is null ? "none (done)" : $"{t.Coordinates} {t.CurrentTerrain.DecName}")}";
        }
    }

    // The inspector's "Conditioning: next, <from> to <to> in <n> h", where <n> is the whole
    // hours until the next step.
    [GamePatch(typeof(Entity), nameof(Entity.MakeInfoReadout), new[] { typeof(Control) })]
    internal static class Patch_Readout
    {
        static void Postfix(Entity __instance, Control parent)
        {
            if (!Is(__instance))
            {
                return;
            }
            var self = (StaticEntity)__instance;
            WidgetMaker.MakeText("Conditioner Readout", () =>
            {
                var t = Pick(self);
                // The finished case is checked before power, so a finished conditioner reads as
                // done even without power.
                if (t is null)
                {
                    return "Conditioning: every tile in reach is as good as it gets.";
                }
                if (!HasPower(self))
                {
                    return "Conditioning: no power, stopped.";
                }
                // Hours left, never below 0. Last 10 and now 11.5 leave 2.5, shown as 3 h. With no
                // clock yet, the full 4 is shown.
                var rest = Clocks.TryGetValue(self, out var rec) && !double.IsNaN(rec.Last)
                    ? Math.Max(0, StepHours - (Now() - rec.Last))
                    : StepHours;
                // Pick only returns tiles whose terrain is a key of Next, so this lookup finds it.
                var to = Dec.Database<TerrainDec>.Get(Next[t.CurrentTerrain.DecName]);
                return $"Conditioning: next, {t.CurrentTerrain.Label} to {to?.Label} in {Math.Ceiling(rest):0} h.";
            }, parent);
        }
    }
}
