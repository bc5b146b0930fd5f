// Stand-in for the game (Ascent): entity components and the props (dec data) that make them.
using System.Collections.Generic;
using Godot;

namespace Ascent.Entities;

/// <summary>Dec data for one component; MakeComponent may return null for data-only props.</summary>
public interface IComponentProps
{
    Component MakeComponent(Entity entity);
}

public partial class Component
{
    public Entity Entity;
    public IComponentProps Props;

    public Component(IComponentProps props, Entity entity)
    {
        Props = props;
        Entity = entity;
    }

    public virtual void Update(double deltaTime) { }

    public virtual void MakeInfoReadout(Control parent) { }
}

public partial class EdibleProps : IComponentProps
{
    public float Nutrition;

    public Component MakeComponent(Entity entity) => new EdibleComponent(this, entity);
}

public partial class EdibleComponent : Component
{
    public EdibleComponent(IComponentProps props, Entity entity) : base(props, entity) { }

    public EdibleProps EdibleProps => Props as EdibleProps;
}

/// <summary>What building it costs and where it sits in the build menu; no runtime component.</summary>
public partial class BuildableProps : IComponentProps
{
    public Dictionary<ItemDec, int> BuildCosts = new();
    public ArchitectCategoryDec Category;

    public Component MakeComponent(Entity entity) => null;
}
