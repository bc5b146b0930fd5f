using System.Collections.Generic;

namespace AshFarming
{
    /// <summary>
    /// The second harvest item a plant gives when it is cut at full growth, beside its main yield.
    /// </summary>
    internal static class Byproducts
    {
        /// <summary>Plant dec name → (item dec name, count).</summary>
        internal static readonly Dictionary<string, (string, int)> Table = new()
        {
            ["AshFarm_WheatPlant"] = ("AshFarm_Straw", 4),
            ["AshFarm_HempPlant"] = ("AshFarm_HempSeeds", 2),
            ["AshFarm_AshgrassPlant"] = ("AshFarm_AshFibre", 3),
        };
    }
}
