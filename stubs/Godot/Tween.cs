// Stand-in for the engine's C# API (Godot): Tween, stepped over engine time by SceneTree.RunFrame.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;

namespace Godot;

// Steps run one after another; time left over from a finished step goes on to the next. The tween
// stops when its node is freed, and leaves the running list once its last step is done.
public partial class Tween : GodotObject
{
    private sealed class Step
    {
        public double Duration, Elapsed;
        public bool Started;
        public Action Begin;
        public Action<float> Apply;
        public Action End;
    }

    private static readonly List<Tween> Running = new();
    private readonly Node _bound;
    private readonly List<Step> _steps = new();
    private int _at;

    internal Tween(Node bound) { _bound = bound; Running.Add(this); }

    public void TweenInterval(double time) => _steps.Add(new Step { Duration = time });

    public void TweenCallback(Callable callback) => _steps.Add(new Step { End = callback.Action });

    // property is the engine's name ("modulate", "position"), optionally with a component ("modulate:a").
    // The value moves from where it is when the step begins to finalVal, linearly.
    public void TweenProperty(GodotObject @object, string property, object finalVal, double duration)
    {
        var (get, set) = Access(@object, property);
        var to = finalVal;
        object from = null;
        _steps.Add(new Step
        {
            Duration = duration,
            Begin = () => { from = get(); to = Convert(finalVal, from); },
            Apply = t => { if (IsInstanceValid(@object)) set(Lerp(from, to, t)); },
        });
    }

    internal static void StepAll(double delta)
    {
        foreach (var t in Running.ToArray())
            if (!t.Advance(delta)) Running.Remove(t);
    }

    private bool Advance(double delta)
    {
        if (!IsInstanceValid(this) || (_bound != null && !IsInstanceValid(_bound))) return false;
        while (_at < _steps.Count)
        {
            var s = _steps[_at];
            if (!s.Started) { s.Started = true; if (s.Begin != null) SceneTree.Guard(s.Begin); }
            double left = s.Duration - s.Elapsed;
            if (delta < left)
            {
                s.Elapsed += delta;
                s.Apply?.Invoke((float)(s.Elapsed / s.Duration));
                return true;
            }
            delta -= left;
            s.Elapsed = s.Duration;
            s.Apply?.Invoke(1f);
            if (s.End != null) SceneTree.Guard(s.End);
            _at++;
        }
        return false;
    }

    private static (Func<object> Get, Action<object> Set) Access(GodotObject target, string path)
    {
        var parts = path.Split(':');
        var name = string.Concat(Array.ConvertAll(parts[0].Split('_'), w => w.Length == 0 ? w : char.ToUpperInvariant(w[0]) + w[1..]));
        var prop = target.GetType().GetProperty(name, BindingFlags.Public | BindingFlags.Instance)
            ?? throw new ArgumentException($"{target.GetClass()} has no property '{parts[0]}'", nameof(path));
        if (parts.Length == 1) return (() => prop.GetValue(target), v => prop.SetValue(target, v));
        var field = prop.PropertyType.GetField(parts[1].ToUpperInvariant(), BindingFlags.Public | BindingFlags.Instance)
            ?? throw new ArgumentException($"'{parts[0]}' has no component '{parts[1]}'", nameof(path));
        return (() => field.GetValue(prop.GetValue(target)),
            v => { var boxed = prop.GetValue(target); field.SetValue(boxed, v); prop.SetValue(target, boxed); });
    }

    private static object Convert(object value, object like) =>
        like is null || value is null || value.GetType() == like.GetType() || value is not IConvertible
            ? value : System.Convert.ChangeType(value, like.GetType(), CultureInfo.InvariantCulture);

    /// <summary>
    /// Only float, double, Color, Vector2 and Vector3 values are blended here; any other type, int
    /// included, keeps its start value and jumps to the final value when the step ends, unlike
    /// Godot, which also interpolates ints and other variant types such as Quaternion.
    /// </summary>
    private static object Lerp(object from, object to, float t) => (from, to) switch
    {
        (float a, float b) => a + (b - a) * t,
        (double a, double b) => a + (b - a) * t,
        (Color a, Color b) => a.Lerp(b, t),
        (Vector2 a, Vector2 b) => a + (b - a) * t,
        (Vector3 a, Vector3 b) => a.Lerp(b, t),
        _ => t >= 1 ? to : from,
    };
}
