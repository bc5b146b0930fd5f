using System.Collections.Generic;

namespace AshFarming
{
    /// <summary>
    /// The heat this mod's blocks give off, published for other mods: per block a radius,
    /// the heat at full radius, and a work bonus.
    /// </summary>
    internal static class HeatLinks
    {
        /// <summary>
        /// Readers match on owner, name and version, as with the crop-hardiness table. Each entry
        /// holds three numbers in a fixed order, and version 1 is what that layout is published
        /// under.
        /// </summary>
        internal const string Owner = "renrimex.farming", Name = "heat-sources";
        internal const int Version = 1;

        /// <summary>block → [radius, maxHeat, workBonus].</summary>
        internal static readonly Dictionary<string, object> Sources =
            new Dictionary<string, object>
            {
                { "AshFarm_ClayOven", new double[] { 250, 35, 1 } },
                { "AshFarm_ScrapStill", new double[] { 375, 35, 1 } },
                { "AshFarm_Dehydrator", new double[] { 125, 32, 2 } },
                { "AshFarm_GrowLamp", new double[] { 125, 30, 2 } },
                { "AshFarm_NutrientSynthesizer", new double[] { 125, 30, 2 } },
                { "AshFarm_ElectricMill", new double[] { 83, 30, 1 } },
                { "AshFarm_HydroponicsBay", new double[] { 83, 30, 2 } },
                { "AshFarm_SoilConditioner", new double[] { 83, 30, 2 } },
                { "AshFarm_ChestFreezer", new double[] { 42, 26, 2 } },
                { "AshFarm_StasisPantry", new double[] { 42, 26, 2 } },
                { "AshFarm_CompostBin", new double[] { 63, 25, 0 } }
            };
    }
}
