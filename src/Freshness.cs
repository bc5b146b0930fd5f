using Ascent.Entities;
using Ascent.UI;
using Ascent.Worlds;
using Godot;

namespace AshFarming;

/// A food item's freshness, timed on the game's own clock,
/// `World.Time.CurrentTime.TotalHours`.
public sealed class FreshnessProps : IComponentProps
{
    /// Days the food keeps at rate 1.
    public double Days;

    public Component MakeComponent(Entity entity) => new Freshness(this, entity);
}

public sealed class Freshness : Component
{
    /// 1 fresh, 0 gone.
    public double Value = 1.0;

    /// Game-hour mark of the last sweep, `-1` with no clock.
    public double Last = -1;
    /// <summary>
    /// Starting at the current clock means a new item ages only from its creation; -1 makes the
    /// first sweep set the mark without aging.
    /// </summary>
    public Freshness(IComponentProps props, Entity entity) : base(props, entity)
        => Last = World.Active?.Time?.CurrentTime.TotalHours ?? -1;
    /// <summary>
    /// Days is 0 when the props are not FreshnessProps, and the sweep never ages such a stack.
    /// </summary>
    public double Days => (Props as FreshnessProps)?.Days ?? 0;

    public override void MakeInfoReadout(Control parent)
    {
        try { WidgetMaker.MakeText("Freshness", () => Spoilage.Readout(this, Entity as Item), parent); }
        catch (System.Exception e) { FarmingMod.Log("spoilage: readout: " + e.Message); }
    }
}
