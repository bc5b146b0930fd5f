// Stand-in for the game (Ascent): entity renderers, their props, and the animated rig of agents.
using System.Collections.Generic;
using Godot;

namespace Ascent.Entities;

/// <summary>Dec data for how an entity is drawn.</summary>
public interface IRendererProps
{
    EntityRenderer MakeRenderer(Entity owner);
}

public partial class EntityRenderer
{
    protected Entity Owner;
    protected IRendererProps Props;

    public EntityRenderer(Entity owner, IRendererProps props)
    {
        Owner = owner;
        Props = props;
    }

    /// <summary>The entity moved: the render node follows it.</summary>
    public virtual void OnMove() { }

    /// <summary>Called every frame.</summary>
    public virtual void OnUpdate() { }

    /// <summary>The entity was spawned: its node joins the scene.</summary>
    public virtual void Build() { }

    /// <summary>The entity left the map: its node goes.</summary>
    public virtual void Clear() { }

    protected static void Free(Node node)
    {
        if (GodotObject.IsInstanceValid(node)) node.QueueFree();
    }

    /// <summary>Puts a render node where its entity stands.</summary>
    protected void Place(Node3D node)
    {
        if (node == null || Owner == null) return;
        node.Position = Owner.PositionWorld;
        node.Rotation = Owner.Rotation;
    }
}

public partial class MeshRendererProps : IRendererProps
{
    /// <summary>The model path without ".glb"; pieces add a suffix to it.</summary>
    public string MeshPath;
    public Material Material;
    /// <summary>An effect scene spawned with the mesh (fire, sparks...).</summary>
    public PackedScene AttachedVfx;

    public virtual EntityRenderer MakeRenderer(Entity owner) => new MeshRenderer(owner, this);
}

public partial class MeshRenderer : EntityRenderer
{
    protected MeshInstance3D RenderNode;

    /// <summary>The render node, for the game's own screens.</summary>
    public MeshInstance3D Node => RenderNode;

    public MeshRenderer(Entity owner, IRendererProps props) : base(owner, props) { }

    /// <summary>Builds a fresh render node for the entity (call once per node wanted).</summary>
    public virtual MeshInstance3D GetRenderNode()
    {
        RenderNode = new MeshInstance3D
        {
            Name = Owner?.Dec?.DecName ?? "Entity",
            MaterialOverride = (Props as MeshRendererProps)?.Material,
        };
        if ((Props as MeshRendererProps)?.AttachedVfx?.Instantiate() is { } vfx) RenderNode.AddChild(vfx);
        OnMove();
        return RenderNode;
    }

    public override void Build() => (Godot.Engine.GetMainLoop() as SceneTree)?.Root.AddChild(GetRenderNode());

    public override void Clear()
    {
        Free(RenderNode);
        RenderNode = null;
    }

    public override void OnMove() => Place(RenderNode);
}

public partial class PlantRendererProps : MeshRendererProps
{
    /// <summary>Shown on the plant while it is mature.</summary>
    public Mesh FruitMesh;

    public override EntityRenderer MakeRenderer(Entity owner) => new PlantRenderer(owner, this);
}

public partial class PlantRenderer : MeshRenderer
{
    /// <summary>The nodes culled together with the plant.</summary>
    protected List<VisualInstance3D> CullingItems = new();

    public PlantRenderer(Entity owner, IRendererProps props) : base(owner, props) { }

    public override MeshInstance3D GetRenderNode()
    {
        var node = base.GetRenderNode();
        CullingItems.Clear();
        CullingItems.Add(node);
        UpdateFruitVisual();
        return node;
    }

    /// <summary>Shows or hides the fruit on a (new) render node.</summary>
    public void UpdateFruitVisual() { }

    public override void OnUpdate() => base.OnUpdate();

    /// <summary>Gives a culled node the plant's culling layer (later work).</summary>
    public void UpdateCullingMask(VisualInstance3D item) { }
}

public partial class RigRendererProps : IRendererProps
{
    public string ScenePath;

    public EntityRenderer MakeRenderer(Entity owner) => new RigRenderer(owner, this);
}

public partial class RigRenderer : EntityRenderer
{
    protected RigNode RenderNode;

    public RigRenderer(Entity owner, IRendererProps props) : base(owner, props) { }
}

/// <summary>What an agent holds where.</summary>
public partial struct AttachmentData
{
    public Item HauledItem;
}

/// <summary>An agent's skinned model: skeleton, animation tree and attachments.</summary>
public partial class RigNode : Node3D
{
    public Skeleton3D Skeleton;
    public AgentAnimationTree AnimTree;
    public Agent TrackedAgent;
    /// <summary>What the hands hold, as the last frame took it from GetCurrentAttachments.</summary>
    public AttachmentData Attachments;

    public AttachmentData GetCurrentAttachments() => new() { HauledItem = TrackedAgent?.Haul.HauledItem };
}

/// <summary>What the animation tree is told each frame.</summary>
public partial struct AnimStateData
{
    public ActionAnimType ActionType;
    public float ActionTime;
    public Vector2 MoveDirection;
    public float MoveSpeedFactor;
    public PostureType Posture;
    public float AimTime;
    public bool IsDowned, IsDead, IsHauling;
}

public partial class AgentAnimationTree : Node
{
    /// <summary>The state last applied.</summary>
    public AnimStateData CurrentState;

    public void UpdateParams(ref AnimStateData state) => CurrentState = state;
}
