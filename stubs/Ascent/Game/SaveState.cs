// Stand-in for the game (Ascent): what each kind of entity keeps in a save, and what it holds.
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace Ascent.Entities;

public partial class Entity
{
    protected static string Num(double v) => v.ToString("R", CultureInfo.InvariantCulture);
    protected static double Num(string s) => double.Parse(s, CultureInfo.InvariantCulture);

    public virtual void SaveState(IDictionary<string, string> state) { }
    public virtual void LoadState(IDictionary<string, string> state) { }
    public virtual IEnumerable<Entity> HeldEntities() => Enumerable.Empty<Entity>();
    /// <summary>Takes a loaded entity back into what this one holds.</summary>
    public virtual void Hold(Entity held) { }
}

public partial class Item
{
    public override void SaveState(IDictionary<string, string> state) => state["count"] = Num(StackCount);
    public override void LoadState(IDictionary<string, string> state) => StackCount = (int)Num(state["count"]);
}

public partial class StorageContainer
{
    public override IEnumerable<Entity> HeldEntities() => GetContents().ToList();
    public override void Hold(Entity held) => TryStore(held as Item);
}

public partial class Plant
{
    public override void SaveState(IDictionary<string, string> state) => state["growth"] = Num(Growth);
    public override void LoadState(IDictionary<string, string> state) => growth = (float)Num(state["growth"]);
}

public partial class Agent
{
    public override void SaveState(IDictionary<string, string> state)
    {
        state["name"] = Name.FullName;
        state["short"] = Name.ShortName;
        state["faction"] = Faction?.DecName;
        foreach (var (need, v) in Needs.Values) state["need:" + need.DecName] = Num(v);
    }

    public override void LoadState(IDictionary<string, string> state)
    {
        Name = new AgentName { FullName = state["name"], ShortName = state["short"] };
        Faction = global::Dec.Database<FactionDec>.Get(state["faction"]);
        foreach (var (k, v) in state.Where(kv => kv.Key.StartsWith("need:")))
            if (global::Dec.Database<NeedDec>.Get(k.Substring(5)) is { } need) Needs.Values[need] = (float)Num(v);
    }

    public override IEnumerable<Entity> HeldEntities() => Inventory.StoredItems.Where(i => !i.IsDestroyed).ToList();
    public override void Hold(Entity held) => Inventory.TryAddToInventory(held as Item);
}
