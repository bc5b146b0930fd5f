// Stand-in for the game (Ascent): needs decay and natural healing in a human's frame.
using System.Linq;

namespace Ascent.Entities;

public partial class NeedsTracker
{
    /// <summary>Each need of the agent's dec falls by its decay per hour, times its traits' need multipliers.</summary>
    public void Update(double hours)
    {
        if (Owner?.AgentDec == null) return;
        foreach (var (need, settings) in Owner.AgentDec.Needs)
        {
            float rate = settings.DecayRatePerHour;
            if (Owner is Human h)
                foreach (var t in h.Traits.GetAllTraits())
                    if (t.NeedMods != null && t.NeedMods.TryGetValue(need, out float mod)) rate *= mod;
            AddValue(need, -(float)(rate * hours));
        }
    }
}

public partial class ComplexHealthTracker
{
    /// <summary>Injury points each injured part heals per game hour.</summary>
    public const float NaturalHealPerHour = 0.5f;

    /// <summary>Natural healing: every injured part is restored a little.</summary>
    public void Update(double hours)
    {
        if (IsDead) return;
        foreach (var part in Injuries.Where(kv => kv.Value.Count > 0).Select(kv => kv.Key).ToList())
            Restore(part, (float)(NaturalHealPerHour * hours));
    }
}

public partial class Human
{
    /// <summary>The body's part of the frame: needs decay and wounds heal while alive.</summary>
    private void UpdateBody(double hours)
    {
        if (Health?.IsDead == true) return;
        Needs.Update(hours);
        (Health as ComplexHealthTracker)?.Update(hours);
    }
}
