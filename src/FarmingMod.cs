/*
 * Starts a farming mod for the game, which uses Harmony and Godot, adds a debug report, and shows
 * fruit meshes on mature modded plants. Either entry point builds a host and hands it to Start.
 * Start lets only one start per AppDomain go ahead; it then applies the game patches, registers
 * each system's save data and published capabilities, and hooks world-close cleanup and the dev
 * menu. Report and the fruit patches read game content databases and renderer fields, and Log
 * writes every message to a file.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.Json;
using Ascent;
using Ascent.Entities;
using Ascent.Maps;
using RenriMex.NativeKit;
using Godot;
using HarmonyLib;

namespace AshFarming;

public static class FarmingMod
{
    public const string ModId = "renrimex.farming";
    static readonly object Gate = new();
    const string AppliedKey = "renrimex.farming.applied";
    internal static IModHost2 Host;

    /// <summary>
    /// Runs the loader check first and does not start if it fails; otherwise the host is named
    /// after the route string it is given.
    /// </summary>
    public static void ApplyAll(string route)
    {
        if (!LoaderRequired.Check("Hearth & Harvest", Log)) return;
        Start(new NativeHost(ModId, route, Log, "Hearth & Harvest"));
    }

    public static void StartFromLoader(Dictionary<string, object> spec)
    {
        Start(new DelegateHost(spec, Log));
    }

    /// <summary>
    /// The first call wins; any later call, through the same route or another, returns without
    /// doing anything.
    /// </summary>
    public static void Start(IModHost2 host)
    {
        lock (Gate)
        {
            // The marker is stored on the AppDomain rather than in a static, so any copy of this
            // assembly loaded into the same domain sees it. The stored value is the route that
            // started first.
            if (AppDomain.CurrentDomain.GetData(AppliedKey) is string done)
            {
                if (done != host.Route)
                    Log($"already started through the {done}; the copy loaded through the {host.Route} stands down.");
                return;
            }
            // The marker is set before any work is done, so a start that fails in the try below is
            // not retried by a later call.
            AppDomain.CurrentDomain.SetData(AppliedKey, host.Route);
        }
        try
        {
            Host = host;
            // The Harmony instance is keyed by ModId. The count it returns is only used in the
            // final log line.
            var n = GamePatches.Apply(new Harmony(ModId), Assembly.GetExecutingAssembly());
            // Each save block is registered under its own key with a version and a save and load
            // pair. The key and version stay with the saved data.
            host.RegisterSaveData("oven-fuel", OvenFuel.SaveVersion, OvenFuel.Save, OvenFuel.Load);
            host.RegisterSaveData("drying-racks", RackDrying.SaveVersion, RackDrying.Save, RackDrying.Load);
            host.RegisterSaveData("freshness", Spoilage.SaveVersion, Spoilage.Save, Spoilage.Load);
            host.RegisterSaveData("compost", Compost.SaveVersion, Compost.Save, Compost.Load);
            host.RegisterSaveData("variety", Variety.SaveVersion, Variety.Save, Variety.Load);
            host.RegisterSaveData("starvation", Starvation.SaveVersion, Starvation.Save, Starvation.Load);
            host.RegisterSaveData("chemicals", Chemicals.SaveVersion, Chemicals.Save, Chemicals.Load);
            host.PublishCapability(ModId, "crop-hardiness", GrowthRules.HardinessVersion, () => GrowthRules.Hardiness, GrowthRules.Hardiness);
            host.PublishCapability(ModId, "values", TradeLinks.Version, () => TradeLinks.Values, TradeLinks.Values);
            host.PublishCapability(ModId, "trade-stock", TradeLinks.Version, () => TradeLinks.Stock, TradeLinks.Stock);
            host.PublishCapability(ModId, "heat-sources", HeatLinks.Version, () => HeatLinks.Sources, HeatLinks.Sources);
            host.PublishCapability(ModId, "doses", Chemicals.DosesVersion, () => Chemicals.Surface, Chemicals.Surface);
            // Clears per-world state when the player leaves a world. The try keeps a thrown
            // exception inside this handler; it is logged instead of reaching the host.
            host.Subscribe("WorldClosed", _ =>
            {
                try
                {
                    StationSounds.ReleaseWorld();
                    GrowthRules.ReleaseWorld();
                    GrowLamp.ReleaseWorld();
                    HydroponicsBay.ReleaseWorld();
                    RackDrying.ReleaseWorld();
                    SoilConditioner.ReleaseWorld();
                    Compost.ReleaseWorld();
                    OvenFuel.ReleaseWorld();
                    StationMotion.ReleaseWorld();
                    Chemicals.ReleaseWorld();
                }
                catch (Exception ex) { Log("release at the menu: " + ex.Message); }
            });
            host.AddDevCommand("Hearth & Harvest", "Report", Report);
            host.AddDevCommand("Hearth & Harvest", "Chemicals: lay five of each beside the first colonist", Chemicals.DevSpawn);
            host.AddDevCommand("Hearth & Harvest", "Chemicals: first colonist drinks Ashshine", () => Chemicals.DevUse("spirit"));
            host.AddDevCommand("Hearth & Harvest", "Chemicals: first colonist smokes", () => Chemicals.DevUse("smoke"));
            host.AddDevCommand("Hearth & Harvest", "Chemicals: first colonist injects rootfire", () => Chemicals.DevUse("rootfire"));
            host.AddDevCommand("Hearth & Harvest", "Chemicals: report", Chemicals.DevReport);
            host.AddDevCommand("Hearth & Harvest", "Chemicals: camera on the first colonist", Chemicals.DevCamera);
            host.AddDevCommand("Hearth & Harvest", "Chemicals: camera goes to each use (toggle)",
                () => { Chemicals.DevFilm = !Chemicals.DevFilm; Log("chemicals: camera goes to each use: " + Chemicals.DevFilm); });
            host.AddDevCommand("Hearth & Harvest", "Chemicals: first colonist stands still", Chemicals.DevStand);
            host.AddDevCommand("Hearth & Harvest", "Chemicals: first colonist walks there and back", Chemicals.DevWalk);
            host.AddDevCommand("Hearth & Harvest", "Chemicals: age every dose by two days", Chemicals.DevAgeTwoDays);
            host.AddDevCommand("Hearth & Harvest", "Chemicals: age every dose by eight hours", () => { Chemicals.DevAgeTwoDays(); Chemicals.DevAge(40.0); });
            host.AddDevCommand("Hearth & Harvest", "Chemicals: push everyone's mood low", Chemicals.DevLowMood);
            host.AddDevCommand("Hearth & Harvest", "Age all food by a day", Spoilage.AgeOneDay);
            host.AddDevCommand("Hearth & Harvest", "Compost: twenty scraps onto the compost", Compost.DevScraps);
            host.AddDevCommand("Hearth & Harvest", "Compost: a day passes for every bin", Compost.DevDay);
            host.AddDevCommand("Hearth & Harvest", "Stores: what each farm store holds", Compost.DevStores);
            host.AddDevCommand("Hearth & Harvest", "Scarecrow: stand one by the nearest plant", Scarecrow.DevStand);
            host.AddDevCommand("Hearth & Harvest", "Scarecrow: report", Scarecrow.DevReport);
            host.AddDevCommand("Hearth & Harvest", "Starvation: report", Starvation.DevReport);
            host.AddDevCommand("Hearth & Harvest", "Starvation: empty every belly", Starvation.DevEmptyBellies);
            host.AddDevCommand("Hearth & Harvest", "Starvation: feed everyone", Starvation.DevFeedAll);
            host.AddDevCommand("Hearth & Harvest", "Starvation: first colonist to 0.79", () => Starvation.DevSet(0.79));
            host.AddDevCommand("Hearth & Harvest", "Starvation: first colonist to 0.99", () => Starvation.DevSet(0.99));
            Log($"Hearth & Harvest started through the {host.Route}: {n} patches.");
        }
        catch (Exception ex) { Log("could not start: " + ex); }
    }

    /// <summary>
    /// Logs a diagnostic snapshot of what the mod added to the game databases. Each line is tagged
    /// with its area, and a name padded to 28 characters keeps the columns aligned. Any exception
    /// ends the report with a single logged line.
    /// </summary>
    static void Report()
    {
        try
        {
            Log("── report ──");
            foreach (var n in Content.PlantNames)
            {
                var p = Dec.Database<PlantDec>.Get(n);
                Log($"  PlantDec {n,-28}: {(p != null ? $"OK, {p.DaysToGrow} d, {p.Harvest?.DecName ?? "no harvest"} x{p.HarvestAmount}, research {p.Research?.DecName ?? "none"}" : "MISSING")}");
            }
            foreach (var n in Content.ItemNames)
                Log($"  ItemDec  {n,-28}: {(Dec.Database<ItemDec>.Get(n) != null ? "OK" : "MISSING")}");
            foreach (var n in Content.PlantNames)
            {
                var m = (Dec.Database<PlantDec>.Get(n)?.Renderer as PlantRendererProps)?.Material;
                // A ShaderMaterial counts as the plant shader. Any other material class is
                // reported by name, and a null means no material.
                Log($"  material {n,-28}: {(m == null ? "none" : m is ShaderMaterial ? "plant shader (sways, leaves cut out)" : m.GetClass() + " — the loader predates plant materials, or the game's crop material is gone")}");
            }
            Log("  ruin loot              : " + (Content.LootNote ?? "not applied yet"));
            foreach (var n in Content.StationNames)
            {
                var st = Dec.Database<CraftingStationDec>.Get(n);
                Log($"  station  {n,-28}: {(st != null ? "OK, makes " + string.Join(", ", st.Craftables?.Select(c => c.DecName) ?? Array.Empty<string>()) : "MISSING")}");
            }
            foreach (var n in Content.PropNames)
            {
                var p = Dec.Database<EntityDec>.Get(n)?.Components?.OfType<BuildableProps>().FirstOrDefault();
                Log($"  prop     {n,-28}: {(p == null ? "MISSING" : "OK, " + string.Join(" + ", p.BuildCosts.Select(kv => $"{kv.Value} {kv.Key.DecName}")) + ", " + p.Category?.DecName)}");
            }
            foreach (var s in StationMotion.Describe()) Log("  moving   " + s);
            foreach (var s in OvenFuel.Describe()) Log("  fuel     " + s);
            foreach (var s in RackDrying.Describe()) Log("  drying   " + s);
            foreach (var s in GrowLamp.Describe()) Log("  lamp     " + s);
            foreach (var s in Mill.Describe()) Log("  mill     " + s);
            foreach (var s in SoilConditioner.Describe()) Log("  soil     " + s);
            foreach (var s in HydroponicsBay.Describe()) Log("  bay      " + s);
            foreach (var s in Spoilage.Describe()) Log("  spoil    " + s);
            foreach (var s in Compost.Describe()) Log("  compost  " + s);
            foreach (var s in Variety.Describe()) Log("  variety  " + s);
            foreach (var s in Starvation.Describe()) Log("  starve   " + s);
            var grain = Dec.Database<ItemCategoryDec>.Get("AshFarm_Grain");
            var wheat = Dec.Database<ItemDec>.Get("AshFarm_WheatGrain");
            Log("  grain category        : " + (grain != null ? $"under {grain.ParentCategory?.DecName ?? "nothing"}, {grain.Items?.Length ?? 0} items" : "MISSING"));
            foreach (var r in new[] { "SimpleMeal", "FineMeal" })
            {
                var rec = Dec.Database<ItemDec>.Get(r)?.Recipe;
                // Wheat counts as accepted if any ingredient category of the recipe, by nutrition
                // or by category, holds the wheat item anywhere in its subtree. Both the recipe
                // and the wheat item must exist.
                bool takes = rec != null && wheat != null &&
                    rec.IngredientsByNutrition.Keys.Concat(rec.IngredientsByCategory.Keys).Any(c => c.GetAllItemsRecursive().Contains(wheat));
                Log($"  {r,-10} takes wheat grain: {(rec == null ? "no recipe found" : takes ? "yes" : "no")}");
            }
            // Reads a non-public static field through reflection. If the field is not found or
            // does not hold a PlantDec array, the result is null and the list is reported as
            // unreadable.
            var crops = typeof(GrowZone).GetField("AllCrops", BindingFlags.Static | BindingFlags.NonPublic)?.GetValue(null) as PlantDec[];
            Log(crops == null ? "  grow zone crop list   : unreadable (a game update?)" : "  grow zone crop list   : " + string.Join(", ", crops.Select(c => c.DecName)));
        }
        catch (Exception ex) { Log("report failed: " + ex); }
    }

    internal static void Log(string m)
    {
        // Writes to the file named by the ASHFARMING_LOG environment variable, or to
        // ashfarming.log in the temp folder. Each line gets a local timestamp, and any I/O failure
        // is ignored so logging never throws.
        try { File.AppendAllText(Environment.GetEnvironmentVariable("ASHFARMING_LOG") ?? Path.Combine(Path.GetTempPath(), "ashfarming.log"), DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + "  " + m + Environment.NewLine); }
        catch { }
    }
}

/// <summary>
/// The fruit: a child mesh of the plant's render node, shown while the plant is mature
/// and freed once it is not.
/// </summary>
internal static class Fruit
{
    /// <summary>
    /// The child node name is how a later call finds the fruit it created earlier on the same
    /// render node.
    /// </summary>
    const string VisualName = "FruitVisual";
    /// <summary>
    /// Built lazily on first use from the mod's plant names.
    /// </summary>
    static HashSet<string> _ours;

    static bool IsOurs(Entity owner) =>
        owner?.Dec != null && (_ours ??= new(Content.PlantNames)).Contains(owner.Dec.DecName);

    /// <summary>
    /// Remembers, for each renderer, whether fruit was last shown. The box lets the value change in
    /// place, and an entry goes away once its renderer is collected.
    /// </summary>
    static readonly System.Runtime.CompilerServices.ConditionalWeakTable<PlantRenderer, System.Runtime.CompilerServices.StrongBox<bool>>
        Shown = new();

    /// <summary>
    /// Does nothing unless the props are PlantRendererProps with a FruitMesh, a render node exists,
    /// the owner is one of this mod's plants, and it has no FruitCarrierComp.
    /// </summary>
    static void Sync(PlantRenderer r, Entity owner, IRendererProps props, MeshInstance3D node, List<VisualInstance3D> culling, bool rebuilt)
    {
        if (props is not PlantRendererProps pr || pr.FruitMesh == null || node == null) return;
        if (owner is not Plant plant || !IsOurs(owner) || owner.TryGetComponent<Ascent.Entities.FruitCarrierComp>(out _)) return;
        var ripe = plant.GetGrowthStage() == GrowthStage.Mature;
        var remembered = Shown.GetOrCreateValue(r);
        // A per-frame call only acts when ripeness has changed; a rebuild always acts. A new box
        // starts false. So a young plant's first OnUpdate returns here, and its first Mature frame
        // creates the fruit once.
        if (!rebuilt && remembered.Value == ripe) return;
        remembered.Value = ripe;
        var existing = node.GetNodeOrNull<MeshInstance3D>(VisualName);
        // The fruit leaves the culling items before it is freed, so culling never touches it.
        if (!ripe) { if (existing != null) { culling.Remove(existing); existing.Free(); } return; }
        if (existing == null)
        {
            existing = new MeshInstance3D { Name = VisualName };
            // The fruit uses the plant's own material so it renders the same way as the plant.
            existing.MaterialOverride = pr.Material;
            node.AddChild(existing);
            // Registering the fruit with the culling list and mask makes it hide together with the
            // plant.
            culling.Add(existing);
            r.UpdateCullingMask(existing);
        }
        // The mesh is assigned on every pass, so a rebuild also refreshes an existing fruit node.
        existing.Mesh = pr.FruitMesh;
    }

    [GamePatch(typeof(PlantRenderer), "UpdateFruitVisual")]
    internal static class Patch_UpdateFruitVisual
    {
        /// <summary>
        /// The triple-underscore parameters are filled by Harmony from the renderer's private
        /// fields. A rebuild of the fruit visual forces a full resync.
        /// </summary>
        static void Postfix(PlantRenderer __instance, Entity ___Owner, IRendererProps ___Props, MeshInstance3D ___RenderNode, List<VisualInstance3D> ___CullingItems)
            => Sync(__instance, ___Owner, ___Props, ___RenderNode, ___CullingItems, true);
    }

    [GamePatch(typeof(PlantRenderer), "OnUpdate")]
    internal static class Patch_OnUpdate
    {
        /// <summary>
        /// Runs after each renderer update but does work only when ripeness flips, because it
        /// passes rebuilt as false.
        /// </summary>
        static void Postfix(PlantRenderer __instance, Entity ___Owner, IRendererProps ___Props, MeshInstance3D ___RenderNode, List<VisualInstance3D> ___CullingItems)
            => Sync(__instance, ___Owner, ___Props, ___RenderNode, ___CullingItems, false);
    }
}
