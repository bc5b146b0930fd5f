// Stand-in for the game (Ascent): an agent's rig node (skeleton, animation tree) and its frame.
using Godot;

namespace Ascent.Entities;

public partial class RigRenderer
{
    /// <summary>The rig's bones and where each sits on the body (flat, in the rig's space).</summary>
    private static readonly (string Name, Vector3 At)[] Bones =
        { ("Hips", new(0, 0.95f, 0)), ("DEF-Head", new(0, 1.6f, 0)), ("HandAttachment.R", new(-0.3f, 1.0f, -0.1f)) };

    /// <summary>The rig node, for the game's own screens.</summary>
    public RigNode Node => RenderNode;

    public override void Build()
    {
        var skeleton = new Skeleton3D { Name = "Skeleton3D" };
        foreach (var (name, at) in Bones) skeleton.SetBoneGlobalPose(skeleton.AddBone(name), new Transform3D(Basis.Identity, at));
        RenderNode = new RigNode { Name = Owner?.Dec?.DecName ?? "Agent", TrackedAgent = Owner as Agent, Skeleton = skeleton, AnimTree = new AgentAnimationTree { Name = "AnimationTree" } };
        RenderNode.AddChild(skeleton);
        RenderNode.AddChild(RenderNode.AnimTree);
        (Godot.Engine.GetMainLoop() as SceneTree)?.Root.AddChild(RenderNode);
        OnMove();
    }

    public override void Clear()
    {
        Free(RenderNode);
        RenderNode = null;
    }

    public override void OnMove() => Place(RenderNode);

    /// <summary>Each frame the node asks what the hands hold, and the tree is told what the agent does: its toil's action, its walk, its posture.</summary>
    public override void OnUpdate()
    {
        if (RenderNode?.AnimTree == null || Owner is not Agent a) return;
        var step = a.PositionWorld - RenderNode.Position;
        OnMove();
        var task = a.ActiveTask;
        RenderNode.Attachments = RenderNode.GetCurrentAttachments();
        var state = new AnimStateData
        {
            ActionType = task?.CurrentAnimation,
            ActionTime = task?.CurrentAnimationProgress ?? 0f,
            MoveDirection = new Vector2(step.X, step.Z).Normalized(),
            MoveSpeedFactor = step.LengthSquared() > 0 ? 1f : 0f,
            Posture = a.Posture.Current ?? PostureTypeOf.Standing,
            AimTime = a.Posture.IsAiming ? 1f : 0f,
            IsDowned = a.Health?.IsDowned == true,
            IsDead = a.Health?.IsDead == true,
            IsHauling = RenderNode.Attachments.HauledItem != null,
        };
        RenderNode.AnimTree.UpdateParams(ref state);
    }
}
