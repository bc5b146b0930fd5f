// Stand-in for the game (Ascent): tasks, an agent's task queue, task decs and reservations.
using System;
using System.Collections.Generic;
using Ascent.Engine;
using Ascent.Entities;
using Godot;

namespace Ascent.AI;

/// <summary>A job an agent carries out, one toil at a time.</summary>
public partial class Task
{
    public readonly Agent Agent;
    private Toil currentToil;

    public Task(Agent agent) { Agent = agent; }

    public ActionAnimType CurrentAnimation => currentToil?.AnimType;
    public float CurrentAnimationProgress => currentToil?.Progress ?? 0f;
    public DisplayToolDec HeldTool => currentToil?.HeldTool;

    protected void StartToil(Toil toil) => currentToil = toil;
}

public partial class TaskMove : Task
{
    public Vector3 Target;
    public bool Run, Exact;

    public TaskMove(Agent agent, Vector3 target, bool run = false, bool exact = false) : base(agent)
    {
        Target = target;
        Run = run;
        Exact = exact;
    }
}

public partial class TaskPickUp : Task
{
    private readonly Item item;
    private readonly int count;
    public bool Haul;

    public TaskPickUp(Agent agent, Item item, int count, bool haul = false) : base(agent)
    {
        this.item = item;
        this.count = count;
        Haul = haul;
    }
}

public partial class TaskDropInventoryItem : Task
{
    private readonly Item item;
    private readonly int count;
    private readonly bool spawn;

    public TaskDropInventoryItem(Agent agent, Item item, int count, bool spawn) : base(agent)
    {
        this.item = item;
        this.count = count;
        this.spawn = spawn;
    }
}

public partial class TaskIdle : Task
{
    public Vector3I Position;
    /// <summary>Seconds to stand, picked in this range.</summary>
    public FloatRange WaitTime = new(2f, 5f);

    public TaskIdle(Agent agent, Vector3I position) : base(agent) { Position = position; }
}

public partial class TaskSleep : Task { public TaskSleep(Agent agent) : base(agent) { } }

public partial class TaskEat : Task { public TaskEat(Agent agent) : base(agent) { } }

public partial class TaskTendInjuries : Task { public TaskTendInjuries(Agent agent) : base(agent) { } }

public partial class TaskQueue
{
    public readonly Agent Owner;
    private readonly List<Task> queue = new();

    public TaskQueue(Agent owner) { Owner = owner; }

    public Task Current => queue.Count > 0 ? queue[0] : null;

    /// <summary>Queues a task; <paramref name="interrupt"/> drops everything queued before it.</summary>
    public void Enqueue(Task task, bool interrupt)
    {
        if (task == null) return;
        if (interrupt) queue.Clear();
        queue.Add(task);
    }
}

public partial class TaskDec : Dec.Dec
{
    /// <summary>The worker class; PostLoad makes TaskWorker from it when none is set.</summary>
    public Type WorkerClass;
    public TaskWorker TaskWorker;
    public WorkCategoryDec Category;
    public int PriorityOrder;
    public bool AllowDrafted;

    public override void PostLoad(Action<string> reporter)
    {
        if (TaskWorker == null && WorkerClass != null) TaskWorker = (TaskWorker)Activator.CreateInstance(WorkerClass);
        if (TaskWorker != null) TaskWorker.TaskDec = this;
    }
}

/// <summary>A column of the work tab: its tasks, in priority order.</summary>
public partial class WorkCategoryDec : Dec.Dec
{
    public string Label;
    public List<TaskDec> Tasks = new();
}

public static partial class ReservationManager
{
    private static readonly Dictionary<Entity, Agent> reservations = new();

    public static bool IsReservedBySomeoneElse(Entity entity, Agent agent) =>
        entity != null && reservations.TryGetValue(entity, out var by) && by != agent;

    public static bool IsReservedBy(Entity entity, FactionDec faction) =>
        entity != null && reservations.TryGetValue(entity, out var by) && by?.Faction == faction;
}
