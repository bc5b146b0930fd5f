/*
 * Holds what the mod publishes for trade: two tables keyed by item dec name, one of trade values
 * and one of stock entries, plus the owner, names and version they go out under. Both tables are
 * typed Dictionary<string, object>, so the float values and the colon-separated stock string fit
 * the same shape.
 */
using System.Collections.Generic;

namespace AshFarming
{
    /// <summary>
    /// The trade values and stocks this mod publishes.
    /// </summary>
    internal static class TradeLinks
    {
        /// <summary>
        /// The same owner string covers both tables; ValuesName and StockName tell them apart.
        /// </summary>
        internal const string Owner = "renrimex.farming";
        internal const string ValuesName = "values";
        internal const string StockName = "trade-stock";
        /// <summary>
        /// One version number, shared by the values and the stock.
        /// </summary>
        internal const int Version = 1;

        /// <summary>Raw produce and the cloth made from it, in trade value.</summary>
        internal static readonly Dictionary<string, object> Values = new Dictionary<string, object>
        {
            // Raw produce
            ["AshFarm_WheatGrain"]      = 1.4f,
            ["AshFarm_Corn"]            = 1.3f,
            ["AshFarm_Rice"]            = 1.5f,
            ["AshFarm_Sorghum"]         = 1.3f,
            ["AshFarm_AshGrain"]        = 1.1f,
            ["AshFarm_Tomatoes"]        = 1.6f,
            ["AshFarm_Beans"]           = 1.5f,
            ["AshFarm_Squash"]          = 1.6f,
            ["AshFarm_Mushrooms"]       = 1.8f,
            ["AshFarm_Melon"]           = 1.8f,
            ["AshFarm_Straw"]           = 0.30f,
            ["AshFarm_HempFibre"]       = 1.0f,
            ["AshFarm_HempSeeds"]       = 0.5f,
            ["AshFarm_AshFibre"]        = 0.8f,
            ["AshFarm_TobaccoLeaf"]     = 3.0f,
            ["AshFarm_Healroot"]        = 5.0f,
            ["AshFarm_Bloodroot"]       = 4.0f,
            ["AshFarm_DriedHealroot"]   = 8.0f,
            ["AshFarm_CuredTobacco"]    = 5.0f,
            ["AshFarm_HempCloth"]       = 2.0f,
            ["AshFarm_AshCloth"]        = 1.6f,

            // Machines
            ["AshFarm_ColonyControlUnit"] = 250f,
        };

        /// <summary>What our factions stock of their own exports.</summary>
        internal static readonly Dictionary<string, object> Stock = new Dictionary<string, object>
        {
            ["AshFarm_ColonyControlUnit"] = "scavenger:0.5:1",
        };
    }
}
