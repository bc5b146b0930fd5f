// Stand-in for the game (Ascent): the world's maps and its closing.
using System.Collections.Generic;
using System.Linq;
using Ascent.Maps;

namespace Ascent.Worlds;

public partial class World
{
    /// <summary>The maps that run: home and, when it is another, the active one.</summary>
    public IEnumerable<Map> Maps => new[] { HomeMap, ActiveMap }.Where(m => m != null).Distinct().ToList();

    internal static void RaiseClosed() => Closed?.Invoke();
}
