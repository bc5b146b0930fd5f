// Commands for chemicals: drafting, fighting, the game speed, a colonist's mood and pose, and a stand-in mind mod.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Ascent.Entities;
using Ascent.Worlds;

namespace Example;

public static partial class Commands
{
    /// <summary>draft NAME [off]: drafts a colonist (or releases them).</summary>
    private static void Draft(string[] a) => Colonist(a[0]).Combat.IsDrafted = a.Length < 2 || a[1] != "off";

    /// <summary>fight NAME [off]: a drafted colonist attacks (or stops).</summary>
    private static void Fight(string[] a)
    {
        var h = Colonist(a[0]);
        h.Combat.IsDrafted = h.Attack.IsAttacking = a.Length < 2 || a[1] != "off";
    }

    /// <summary>speed X: the game speed (World.Time.TimeScale).</summary>
    private static void Speed(string[] a) => World.Active.Time.TimeScale = (float)D(a[0]);

    /// <summary>mood NAME: a colonist's mood, timed moods (hours left), sleep and what the animation tree was told.</summary>
    private static void Mood(string[] a)
    {
        var h = Colonist(a[0]);
        var s = ((h.Renderer as RigRenderer)?.Node)?.AnimTree?.CurrentState ?? default;
        var effects = string.Join(", ", h.Mood.TimedEffects.Select(e => $"{e.Key.DecName} {string.Join(" + ", e.Value.Select(left => left.ToString("0.#", CultureInfo.InvariantCulture)))} h"));
        Console.WriteLine(FormattableString.Invariant($"  {h.ShortNameOrLabel}: mood {h.Mood.CurrentMood:0.00} ({effects}); sleep {h.Needs.GetNormalizedValue(NeedDecOf.Sleep):0.000}; pose {s.ActionType?.DecName ?? "-"} {s.ActionTime:0.00}; task {h.ActiveTask?.GetType().Name ?? "-"}; tool {h.ActiveTask?.HeldTool?.DecName ?? "-"}"));
    }

    /// <summary>mind KIND STEPS: another mod's "renrimex.mind" stand-in: everyone craves KIND (none: no one), STEPS of dependence, a berserk always taken.</summary>
    private static void Mind(string[] a)
    {
        var registry = (Dictionary<string, Func<object>>)AppDomain.CurrentDomain.GetData("renrimex.nativekit.shared");
        int steps = I(a[1]);
        var dependence = new Dictionary<string, object>
        {
            ["Craves"] = (Func<object, string, bool>)((_, kind) => kind == a[0]),
            ["StepsOf"] = (Func<object, string, int>)((_, _) => steps),
        };
        var mental = new Dictionary<string, object>
        {
            ["TryEnter"] = (Func<object, string, string, object, bool>)((who, state, why, _) =>
            {
                Console.WriteLine($"  mind: {(who as Human)?.ShortNameOrLabel} enters {state} ({why})");
                return ((Human)who).Mental.InMentalState = true;
            }),
        };
        lock (registry)
        {
            registry["renrimex.mind/dependence/1"] = () => dependence;
            registry["renrimex.mind/mental-state/1"] = () => mental;
        }
    }
}
