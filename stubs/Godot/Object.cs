// Stand-in for the engine's C# API (Godot): objects, callables, the engine clock and the scene tree's frame loop.
using System;
using System.Collections.Generic;
using System.Threading;

namespace Godot;

public partial class GodotObject
{
    private static long _lastId;
    private ulong _id = NextId();
    private bool _freed;

    private static ulong NextId() => (ulong)Interlocked.Increment(ref _lastId);

    public ulong GetInstanceId() => _id;

    // The engine class: the nearest type in the Godot namespace, so a game subclass reports its engine base.
    public string GetClass()
    {
        var t = GetType();
        while (t.Namespace != "Godot") t = t.BaseType;
        return t.Name;
    }

    public static bool IsInstanceValid(GodotObject instance) => instance is not null && !instance._freed;

    public void Free()
    {
        if (_freed) return;
        OnFree();
        _freed = true;
    }

    internal virtual void OnFree() { }

    // A copy made by MemberwiseClone is a new object.
    internal void TakeNewId() => _id = NextId();
}

public readonly partial struct Callable
{
    internal readonly Action Action;

    private Callable(Action action) { Action = action; }

    public static Callable From(Action action) => new(action);
}

public static partial class Engine
{
    private static MainLoop _mainLoop;
    internal static ulong Frames;

    public static MainLoop GetMainLoop() => _mainLoop;
    public static ulong GetProcessFrames() => Frames;

    // Stand-in only: the host installs its SceneTree (the engine does this at boot).
    public static void SetMainLoop(MainLoop mainLoop) => _mainLoop = mainLoop;
}

// Engine time: advanced only by SceneTree.RunFrame, never by the wall clock.
public static partial class Time
{
    internal static double Seconds;

    public static ulong GetTicksUsec() => (ulong)Math.Round(Seconds * 1e6);
    public static ulong GetTicksMsec() => GetTicksUsec() / 1000;
}

public partial class MainLoop : GodotObject { }

public partial class SceneTree : MainLoop
{
    internal static readonly List<Node> FreeQueue = new();

    public event Action ProcessFrame;

    // A plain Node here (the engine's root is a Window).
    public Node Root { get; } = new Node { Name = "root" };

    // Stand-in only: one engine frame of delta seconds. Advances the clock and the frame count, raises
    // ProcessFrame, steps tweens and audio players, then frees the nodes queued with QueueFree.
    public void RunFrame(double delta)
    {
        Engine.Frames++;
        Time.Seconds += delta;
        if (ProcessFrame is { } handlers)
            foreach (Action h in handlers.GetInvocationList()) Guard(h);
        Tween.StepAll(delta);
        AudioStreamPlayer3D.StepAll();
        var queued = FreeQueue.ToArray();
        FreeQueue.Clear();
        foreach (var n in queued) n.Free();
    }

    // Like the engine, a throwing handler is reported and the frame goes on.
    internal static void Guard(Action a)
    {
        try { a(); }
        catch (Exception e) { Console.Error.WriteLine("ERROR: " + e); }
    }
}
