// Stand-in for the game (Ascent): toils (the steps of a task) and fail conditions.
using System;
using System.Collections.Generic;
using Ascent.Engine;
using Ascent.Entities;
using Godot;

namespace Ascent.AI;

public partial class Toil
{
    public Agent Agent;
    public ActionAnimType AnimType;
    public PostureType RequiredPosture;
    public DisplayToolDec HeldTool;
    public float Progress;

    public Toil(Agent agent) { Agent = agent; }

    /// <summary>Multiplies the work speed; set by the task.</summary>
    protected float WorkSpeedMult { get; set; } = 1f;

    /// <summary>Whether the agent faces the way GetFacingAngle wants.</summary>
    public bool IsFacingAligned =>
        Agent == null || Math.Abs(Math.IEEERemainder(Agent.Rotation.Y - GetFacingAngle(), Math.Tau)) < 0.05;

    public virtual float GetFacingAngle() => Agent?.Rotation.Y ?? 0f;

    /// <summary>One step of work; true once the toil is done.</summary>
    public virtual bool DoWork(double deltaTime) => true;
}

public partial class ToilDropItem : Toil
{
    private readonly Vector3 position;
    private readonly Item item;
    private readonly int count;
    private readonly bool spawn;

    public ToilDropItem(Agent agent, Vector3 position, Item item, int count, bool spawn) : base(agent)
    {
        this.position = position;
        this.item = item;
        this.count = count;
        this.spawn = spawn;
    }

    public override float GetFacingAngle() =>
        Agent == null ? 0f : MathUtility.CalculateFacingTo(Agent.PositionWorld, position);

    public override bool DoWork(double deltaTime)
    {
        Item dropped = null;
        Agent?.Inventory.TryDropItem(item, count, ref dropped, spawn);
        return true;
    }
}

public partial class ToilDepositCraftingMaterial : Toil
{
    public const float DepositSeconds = 1.5f;
    private readonly CraftingStation station;
    private readonly CraftingBill bill;

    public ToilDepositCraftingMaterial(Agent agent, CraftingStation station, CraftingBill bill) : base(agent)
    {
        this.station = station;
        this.bill = bill;
    }

    public override bool DoWork(double deltaTime)
    {
        Progress += (float)(deltaTime / DepositSeconds);
        if (Progress < 1f) return false;
        Deposit();
        return true;
    }
}

public partial class ToilCraft : Toil
{
    private readonly CraftingBill bill;
    /// <summary>What the craft made, once done.</summary>
    public List<Entity> Output;

    /// <summary>Plays the station's own "_Work" clip, else the plain craft.</summary>
    public ToilCraft(Agent agent, CraftingBill bill) : base(agent)
    {
        this.bill = bill;
        AnimType = Dec.Database<ActionAnimType>.Get(bill?.Station?.Dec?.DecName + "_Work") ?? Dec.Database<ActionAnimType>.Get("Craft");
    }

    /// <summary>Progress is in work seconds: time x the crafting stat x WorkSpeedMult.</summary>
    public override bool DoWork(double deltaTime)
    {
        var recipe = bill?.OutputItem?.Recipe;
        float stat = recipe?.CraftingStat == null || Agent == null ? 1f : Agent.Stats.GetValue(recipe.CraftingStat);
        Progress += (float)(deltaTime * stat * WorkSpeedMult);
        if (Progress < (recipe?.WorkAmount ?? 0f)) return false;
        Finish();
        return true;
    }
}

public partial class ToilEat : Toil
{
    public const float EatSeconds = 2f;
    private readonly Item edible;

    public ToilEat(Agent agent, Item edible) : base(agent) { this.edible = edible; }

    public override bool DoWork(double deltaTime)
    {
        Progress += (float)(deltaTime / EatSeconds);
        if (Progress < 1f) return false;
        Consume();
        return true;
    }
}

/// <summary>Ends a toil when it no longer holds (Evaluate true = fail).</summary>
public partial class FailCondition
{
    public virtual bool Evaluate() => false;
}

public partial class FailOnMissingInventoryItem : FailCondition
{
    private readonly Agent agent;
    private readonly Item item;

    public FailOnMissingInventoryItem(Agent agent, Item item)
    {
        this.agent = agent;
        this.item = item;
    }

    public override bool Evaluate() => item == null || item.IsDestroyed || item.Inventory != agent?.Inventory;
}
