// Starvation: an expedition setting out and coming home, a wound, and a colonist's body.
using System;
using System.Linq;
using Ascent.Entities;
using Ascent.Worlds;

namespace Example;

public static partial class Commands
{
    /// <summary>expedition NAME...: the colonists set out on an expedition, off the map; expedition end: they come home.</summary>
    private static void Expedition(string[] a)
    {
        if (a[0] == "end") { World.Active.ExpeditionManager.End(); return; }
        World.Active.ExpeditionManager.Start(a.Select(Colonist).ToList());
        Console.WriteLine($"  {string.Join(", ", a)} set out");
    }

    /// <summary>wound NAME PART POINTS: a blunt wound on a body part.</summary>
    private static void Wound(string[] a)
    {
        var ht = (ComplexHealthTracker)Colonist(a[0]).Health;
        var part = ht.Props.Body.AllParts[a[1]];
        var injury = new Injury(new DamageData { Amount = (float)D(a[2]), Type = DecOf<DamageTypeDec>("Blunt"), HitPart = a[1], ReportLabel = "wound" }, part);
        if (!ht.Injuries.TryGetValue(a[1], out var list)) ht.Injuries[a[1]] = list = new();
        list.Add(injury);
    }

    /// <summary>body NAME: food, pain, downed or dead, and each part's injuries.</summary>
    private static void Body(string[] a)
    {
        var h = Colonist(a[0]);
        var ht = (ComplexHealthTracker)h.Health;
        var parts = string.Join(", ", ht.Injuries.Where(kv => kv.Value.Count > 0).Select(kv => $"{kv.Key} " + string.Join("+", kv.Value.Select(i => FormattableString.Invariant($"{i.Amount:0.##} {i.ReportLabel}")))));
        Console.WriteLine(FormattableString.Invariant($"  {a[0]}: food {h.Needs.GetNormalizedValue(NeedDecOf.Food):0.000}, pain {ht.Pain:0.00}{(ht.IsDowned ? ", downed" : "")}{(ht.IsDead ? ", dead" : "")}; {parts}"));
    }
}
