using System;
using System.Collections.Generic;
using System.Linq;
using Ascent.Entities;
using Ascent.Engine;
using Ascent.Maps;
using Ascent.Worlds;
using RenriMex.NativeKit;
using Godot;

namespace AshFarming;

/// <summary>
///  The hydroponics bay. It is a powered building with three jobs:
///   - plants standing on its tiles report a fixed soil fertility, or none
///     when the bay has no power,
///   - each plant's render is raised into one of its pots, and
///   - a violet lamp fades in and out with the power.
/// </summary>
internal static class HydroponicsBay
{
    internal const string Name = "AshFarm_HydroponicsBay";

    /// The fertility a plant on a powered bay's tile reports.
    internal const float Fertility = 1.4f;

    /// How far a plant's render is raised to stand in its pot.
    internal const float Lift = 0.729f;

    /// The pot layout in the bay's own space. PotX is the sideways scale. The
    /// two rows sit PotRow to either side of a line PotBack behind the middle.
    private const float PotX = 0.8331f;
    private const float PotRow = 0.3072f;
    private const float PotBack = 0.0717f;

    private const string LightSuffix = "_Light";

    private static bool _ticking;
    private static bool _warned;
    private static int _frame;

    private static readonly Color Violet = new(0.78f, 0.42f, 1f, 1f);

    private sealed class Lamp
    {
        public MeshInstance3D Node;
        public StaticEntity Owner;
        public StandardMaterial3D Glow;
        public OmniLight3D Light;
        public float Level;
    }
    private static readonly List<Lamp> Lamps = [];
    /// The plants whose render is currently raised into a pot.
    private static readonly HashSet<Plant> Lifted = [];

    /// A new world brings stale refs. Nothing needs freeing: each lamp is a
    /// child of its bay's render node, so the bay's own unload takes it down.
    internal static void ReleaseWorld()
    {
        Lamps.Clear();
        Lifted.Clear();
    }

    /// <summary>
    /// A bay still under construction is a BuildSite, so it gives no fertility, no pots and no
    /// lamp.
    /// </summary>
    internal static bool Is(Entity e) =>
        e is StaticEntity and not BuildSite && e.Dec?.DecName == Name;

    private static bool HasPower(StaticEntity e) => e.TryGetComponent(out PoweredComp p) && p.HasPower;

    /// The bay standing on a tile, if any.
    internal static StaticEntity On(TileData tile) =>
        tile?.EntitiesOnTile.FirstOrDefault(Is) as StaticEntity;

    /// The fertility for a tile, as [Patch_SoilFertility] hands it to the plant.
    /// It is null where no bay stands and 0 on an unpowered bay.
    internal static float? FertilityAt(TileData tile)
    {
        var bay = On(tile);
        // Null leaves the soil's own fertility in place. 0 overrides it, so a plant on an
        // unpowered bay gets no fertility rather than the ground's.
        return bay == null ? null : HasPower(bay) ? Fertility : 0f;
    }

    /// Whether a bay stands on the tile and has power.
    internal static bool Powered(TileData tile)
    {
        var bay = On(tile);
        return bay != null && HasPower(bay);
    }

    /// The offset that moves a plant's render from its world position into its
    /// pot, raised by Lift.
    private static Vector3 InPot(StaticEntity bay, Vector3 at)
    {
        var rot = Quaternion.FromEuler(bay.Rotation);
        // v is the plant's position in the bay's own frame, measured from the middle of the mesh
        // (the bay's position plus its rotated MeshOffset).
        var v = rot.Inverse() * (at - (bay.PositionWorld + rot * bay.Dec.MeshOffset));
        // The side of the bay's middle the plant stands on picks its row.
        var edge = -v.Z;
        // The sideways spread is scaled and the height kept. For example, v = (1, 0, -0.5) gives
        // edge 0.5 and target (0.8331, 0, -0.3789). Math.Sign(0) is 0, so a plant exactly on the
        // middle line lands at -PotBack, between the rows.
        var target = new Vector3(v.X * PotX, v.Y, -(PotBack + Math.Sign(edge) * PotRow));
        // The result is an offset, turned back into world axes, that Patch_OnMove adds to the
        // node's position. For the example it is rot * (-0.1669, 0, 0.1211) plus 0.729 up.
        return rot * (target - v) + new Vector3(0f, Lift, 0f);
    }

    /// Adds the bay's light piece under its render node. A finished bay also
    /// gets a glowing copy of its material and an omni light, which Tick fades
    /// with the power.
    private static void AddLight(MeshInstance3D node, Entity owner)
    {
        try
        {
            var mesh = StationMotion.PieceFor(owner.Dec, LightSuffix);
            if (mesh == null) return;
            var l = new MeshInstance3D { Name = "Light", Mesh = mesh };
            // The lamp and the bay read as one model: both use the bay's material.
            l.MaterialOverride = node.MaterialOverride;
            node.AddChild(l);
            // Only a finished bay whose material is a BaseMaterial3D gets the glow and a Lamp
            // entry. Otherwise the light piece keeps the plain material.
            if (!Is(owner) || node.MaterialOverride is not BaseMaterial3D baseMaterial) return;
            // A lit copy of the material, dark until the bay has power.
            var glow = new StandardMaterial3D
            {
                AlbedoTexture = baseMaterial.AlbedoTexture, DiffuseMode = BaseMaterial3D.DiffuseModeEnum.Toon,
                SpecularMode = BaseMaterial3D.SpecularModeEnum.Disabled, Roughness = 1f,
                EmissionEnabled = true, Emission = Violet, EmissionEnergyMultiplier = 0f,
            };
            l.MaterialOverride = glow;
            // One light above the bay, also dark until powered.
            var lightNode = new OmniLight3D
            {
                Name = "BayLight", Position = new Vector3(0f, 1.4f, 0f),
                LightColor = Violet, LightEnergy = 0f, OmniRange = 3.2f, ShadowEnabled = false,
            };
            node.AddChild(lightNode);
            // The cast holds because Is(owner) passed above.
            Lamps.Add(new Lamp { Node = node, Owner = (StaticEntity)owner, Glow = glow, Light = lightNode });
        }
        catch (Exception e) { Warn($"light: {e.Message}"); }
    }

    private static void Tick()
    {
        try
        {
            // The loop runs backwards so that RemoveAt does not skip the next lamp.
            for (var i = Lamps.Count - 1; i >= 0; i--)
            {
                var l = Lamps[i];
                // A lamp whose node was freed or whose bay despawned is dropped here.
                if (!GodotObject.IsInstanceValid(l.Node) || !l.Owner.IsSpawned) { Lamps.RemoveAt(i); continue; }
                // Every frame the lamp eases toward its power state.
                l.Level += ((HasPower(l.Owner) ? 1f : 0f) - l.Level) * 0.06f;
                // Without this snap the level would only ever approach zero.
                if (l.Level < 0.002f) l.Level = 0f; // and it comes to rest at zero
                // At full level the emission reaches 1.6 and the light 0.7.
                l.Glow.EmissionEnergyMultiplier = l.Level * 1.6f;
                if (GodotObject.IsInstanceValid(l.Light)) l.Light.LightEnergy = l.Level * 0.7f;
            }

            // Once a second, plants on a bay that are not lifted yet are
            // re-placed into their pots.
            if (++_frame % 60 != 0) return;
            var map = World.Active?.ActiveMap; if (map == null) return;
            // Lifted plants are skipped, since each OnMove adds the pot offset to the node's
            // position through Patch_OnMove.
            foreach (var bay in map.GetSpawnedEntities<StaticEntity>().Where(Is).ToList())
                foreach (var t in bay.GetOccupiedTiles())
                    foreach (var c in map.GetTileAt(t).EntitiesOnTile.OfType<Plant>().ToList())
                        if (!Lifted.Contains(c)) c.Renderer?.OnMove();
            // A plant whose bay is gone comes back down to the ground.
            foreach (var p in Lifted.ToList())
            {
                // Lifted is walked over a copy because this loop and Patch_OnMove both remove from
                // it. A despawned plant is dropped before its Map is read.
                if (!p.IsSpawned) { Lifted.Remove(p); continue; }
                if (On(p.Map.GetTileAt(p.PositionWorld)) == null) p.Renderer?.OnMove();
            }
        }
        catch (Exception e) { Warn($"tick: {e.Message}"); }
    }

    /// <summary>
    /// Only the first failure is logged, since ReleaseWorld does not reset _warned. A fault that
    /// repeats every frame cannot flood the log.
    /// </summary>
    private static void Warn(string m) { if (!_warned) { _warned = true; FarmingMod.Log($"hydroponics bay: {m}"); } }

    /// <summary>For the developer menu. It lists plants over a tile with no
    /// terrain under them, crops on the ground and each bay's state.</summary>
    internal static IEnumerable<string> Describe()
    {
        var map = World.Active?.ActiveMap; if (map == null) yield break;

        var sink = map.GetSpawnedEntities<Plant>().Where(p =>
            p.GetOccupiedTiles().Any(t => map.GetTileAt(t)?.CurrentTerrain is null)).ToList();
        yield return $"plants over a tile with no terrain: {sink.Count} " +
                     string.Join(", ", sink.Take(6).Select(p => $"{p.Dec.DecName} {string.Join(" ", p.GetOccupiedTiles())} pos {p.PositionWorld}"));

        var crops = map.GetSpawnedEntities<Plant>().Where(p => p.PlantDec?.IsCrop == true && On(map.GetTileAt(p.PositionWorld)) == null).ToList();
        // Average throws on an empty sequence, hence the count checks here and for each bay below.
        if (crops.Count > 0)
            yield return $"crops on the ground: {crops.Count}, growth {crops.Average(p => p.Growth):P1}, fert {crops.Average(p => p.SoilFertility):0.00}";

        foreach (var bay in map.GetSpawnedEntities<StaticEntity>().Where(Is))
        {
            var tiles = bay.GetOccupiedTiles().ToList();
            var plants = tiles.SelectMany(t => map.GetTileAt(t).EntitiesOnTile.OfType<Plant>()).ToList();
            if (plants.Count > 0)
                yield return $"  its crops: growth {plants.Average(c => c.Growth):P1}";
            yield return $"bay at {map.GetTileAt(bay.PositionWorld)?.Coordinates} tiles {string.Join(" ", bay.GetOccupiedTiles())}: {(HasPower(bay) ? "powered" : "NO POWER")}, " +
                         $"{tiles.Count} tiles, {plants.Count} crops ({string.Join(", ", plants.Select(c => $"{c.Dec.DecName} {c.Growth:P0} fert {c.SoilFertility:0.00} lifted {Lifted.Contains(c)}"))})";
        }
    }

    [GamePatch(typeof(Plant), "SoilFertility", GamePatchKind.Getter)]
    internal static class Patch_SoilFertility
    {
        /// A plant on a bay reports the bay's fertility instead of the soil's.
        private static bool Prefix(Plant __instance, ref float __result)
        {
            try
            {
                // An unspawned plant is left to the original getter before its Map is read.
                if (!__instance.IsSpawned) return true;
                var fertility = FertilityAt(__instance.Map.GetTileAt(__instance.PositionWorld));
                if (fertility == null) return true;
                __result = fertility.Value;
                // Returning false skips the original getter so the bay's value stands. Returning
                // true, also on failure, lets the soil's value through.
                return false;
            }
            catch (Exception e) { Warn($"fertility: {e.Message}"); return true; }
        }
    }

    [GamePatch(typeof(MeshRenderer), "OnMove")]
    internal static class Patch_OnMove
    {
        /// After the map places a plant's render, a plant on a bay is moved
        /// into its pot.
        private static void Postfix(MeshInstance3D ___RenderNode, Entity ___Owner)
        {
            if (___Owner is not Plant plant || ___RenderNode == null || !plant.IsSpawned) return;
            try
            {
                var bay = On(plant.Map.GetTileAt(plant.PositionWorld));
                if (bay != null)
                {
                    ___RenderNode.Position += InPot(bay, plant.PositionWorld);
                    Lifted.Add(plant);
                }
                else Lifted.Remove(plant);
            }
            catch (Exception e) { Warn($"lift: {e.Message}"); }
        }
    }

    [GamePatch(typeof(MeshRenderer), "GetRenderNode")]
    internal static class Patch_GetRenderNode
    {
        /// A bay's render node gets its light. The first finished bay also
        /// hooks Tick into the frame loop.
        internal static void Postfix(MeshInstance3D __result, Entity ___Owner)
        {
            // A build site gets neither the light piece nor the glow.
            if (__result == null || ___Owner?.Dec?.DecName != Name || ___Owner is BuildSite) return;
            AddLight(__result, ___Owner);
            // _ticking keeps Tick from being hooked twice, which would double the fade and the
            // work. ReleaseWorld does not reset it, so the hook stays for later worlds.
            if (!Is(___Owner) || _ticking || Godot.Engine.GetMainLoop() is not SceneTree tree) return;
            tree.ProcessFrame += Tick;
            _ticking = true;
        }
    }
}
