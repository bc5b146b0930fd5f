// Stand-in for the game (Ascent): powered components, solar generators and light emitters.
using Ascent.Engine;
using Ascent.Maps;
using Godot;

namespace Ascent.Entities;

public partial class PoweredProps : IComponentProps
{
    /// <summary>Watts drawn.</summary>
    public int Consumption;

    public Component MakeComponent(Entity entity) => new PoweredComp(this, entity);
}

public partial class PoweredComp : Component
{
    public PoweredComp(IComponentProps props, Entity entity) : base(props, entity) { }

    /// <summary>What the grid gave it when it last balanced; kept while it is off the grid.</summary>
    public bool HasPower { get; internal set; }
    public int Consumption => (Props as PoweredProps)?.Consumption ?? 0;
}

public partial class SolarPowerGenerator : StaticEntity
{
    /// <summary>The light on the panel, 0..1.</summary>
    public float LightLevel
    {
        get => Map?.Lighting?.GetLightDataAt(PositionWorld.ToMapSpace()) ?? 0f;
    }

    /// <summary>Watts produced now.</summary>
    public int GetOutput() => Dec is PowerGeneratorDec d ? Mathf.RoundToInt(d.Output * LightLevel) : 0;

    /// <summary>Its components' lines, then its light level and output.</summary>
    public override void MakeInfoReadout(Control parent)
    {
        base.MakeInfoReadout(parent);
        Ascent.UI.WidgetMaker.MakeText("Power", $"Light {LightLevel:P0}, output {GetOutput()} W", parent);
    }
}

public partial class LightEmitterProps : IComponentProps
{
    public Color Color = new(1f, 1f, 1f, 1f);
    public float Radius = 4f;

    public Component MakeComponent(Entity entity) => new LightEmitterComponent(this, entity);
}

public partial class LightEmitterComponent : Component
{
    public LightEmitterComponent(IComponentProps props, Entity entity) : base(props, entity) { }

    /// <summary>Adds this emitter's light to the map's light; the map calls it when it rebuilds its light.</summary>
    public void MergeWith(Lighting lighting) => lighting?.Merge(Entity, (Props as LightEmitterProps)?.Radius ?? 0f);
}
