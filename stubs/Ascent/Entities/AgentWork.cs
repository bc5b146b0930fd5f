// Stand-in for the game (Ascent): an agent's frame: its running task, work found when idle, a human's body and mood.
using System.Linq;
using Ascent.AI;

namespace Ascent.Entities;

public partial class Agent
{
    public override void Update(double deltaTime)
    {
        base.Update(deltaTime);
        if (Health?.IsDead == true || Health?.IsDowned == true) return;
        if (ActiveTask == null && Faction == FactionDecOf.Player) FindWork();
        Tasks.Step(deltaTime);
    }

    /// <summary>Asks each work category's tasks, in order, for something to do.</summary>
    protected virtual void FindWork()
    {
        foreach (var category in global::Dec.Database<WorkCategoryDec>.List)
            foreach (var dec in category.Tasks.ToList())
            {
                if (Combat.IsDrafted && !dec.AllowDrafted) continue;
                if (dec.TaskWorker != null && dec.TaskWorker.TryGetTaskFor(this, out var task) && task != null)
                {
                    Tasks.Enqueue(task, false);
                    return;
                }
            }
    }
}

public partial class Human
{
    /// <summary>A human's frame: the agent's, then its body and its mood over the game hours passed.</summary>
    public override void Update(double deltaTime)
    {
        base.Update(deltaTime);
        UpdateBody(deltaTime / 60.0);
        Mood.Update(deltaTime / 60.0);
    }
}
