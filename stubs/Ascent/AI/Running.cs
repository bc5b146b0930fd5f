// Stand-in for the game (Ascent): agents carry out their tasks toil by toil, and find work when idle.
using System.Collections.Generic;
using System.Linq;
using Ascent.Engine;
using Ascent.Entities;
using Godot;

namespace Ascent.AI;

public partial class Task
{
    private IEnumerator<Toil> toils;

    public bool Ended { get; private set; }

    /// <summary>The task's toils, made one by one as they are reached.</summary>
    protected virtual IEnumerable<Toil> MakeToils() { yield break; }

    /// <summary>One step of the running toil (turning the agent to its facing first); true once the task has ended.</summary>
    public bool Step(double deltaTime)
    {
        if (Ended) return true;
        if (currentToil == null)
        {
            toils ??= MakeToils().GetEnumerator();
            if (!toils.MoveNext()) return Ended = true;
            StartToil(toils.Current);
        }
        var toil = currentToil;
        if (toil.FailConditions.Any(f => f.Evaluate())) return Ended = true;
        Agent.Rotation = new Vector3(Agent.Rotation.X, toil.GetFacingAngle(), Agent.Rotation.Z);
        if (toil.DoWork(deltaTime)) currentToil = null;
        return false;
    }
}

public partial class Toil
{
    /// <summary>Any of these evaluating true ends the task.</summary>
    public readonly List<FailCondition> FailConditions = new();
}

/// <summary>Walks the agent to a point, straight there.</summary>
public partial class ToilGoTo : Toil
{
    /// <summary>Metres per second at a move speed of 1.</summary>
    public const float Speed = 2.5f;
    private readonly Vector3 target;

    public ToilGoTo(Agent agent, Vector3 target) : base(agent) { this.target = target; }

    public override float GetFacingAngle() =>
        Flat(target - Agent.PositionWorld).LengthSquared() < 1e-6f ? base.GetFacingAngle() : MathUtility.CalculateFacingTo(Agent.PositionWorld, target);

    public override bool DoWork(double deltaTime)
    {
        var to = target - Agent.PositionWorld;
        float step = (float)deltaTime * Speed * Agent.Stats.GetValue(Dec.Database<StatDec>.Get("MoveSpeed") ?? new StatDec());
        Agent.PositionWorld = to.Length() <= step ? target : Agent.PositionWorld + to.Normalized() * step;
        return Agent.PositionWorld == target;
    }

    private static Vector3 Flat(Vector3 v) => new(v.X, 0, v.Z);
}

/// <summary>Stands still for a while.</summary>
public partial class ToilWait : Toil
{
    private readonly double seconds;

    public ToilWait(Agent agent, double seconds) : base(agent) { this.seconds = seconds; }

    public override bool DoWork(double deltaTime)
    {
        Progress += (float)(deltaTime / System.Math.Max(1e-6, seconds));
        return Progress >= 1f;
    }
}

public partial class TaskMove
{
    protected override IEnumerable<Toil> MakeToils() { yield return new ToilGoTo(Agent, Target); }
}

public partial class TaskIdle
{
    protected override IEnumerable<Toil> MakeToils()
    {
        yield return new ToilGoTo(Agent, Position.ToWorldSpace());
        yield return new ToilWait(Agent, WaitTime.Max);
    }
}

public partial class TaskQueue
{
    /// <summary>Steps the running task; an ended one leaves the queue.</summary>
    public void Step(double deltaTime)
    {
        var task = Current;
        if (task != null && task.Step(deltaTime)) queue.Remove(task);
    }
}

