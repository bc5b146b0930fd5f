// Stand-in for the engine's C# API (Godot): audio streams and AudioStreamPlayer3D (nothing is decoded or heard).
using System;
using System.Collections.Generic;
using System.IO;

namespace Godot;

public partial class AudioStream : Resource { }

public partial class AudioStreamOggVorbis : AudioStream
{
    public bool Loop { get; set; }

    // Any existing file is a stream; a missing one gives null.
    public static AudioStreamOggVorbis LoadFromFile(string path) => File.Exists(path) ? new AudioStreamOggVorbis() : null;
}

// A looping stream plays until stopped; any other stream ends on the frame after Play: Playing goes
// false and Finished is raised (from SceneTree.RunFrame).
public partial class AudioStreamPlayer3D : Node3D
{
    private static readonly List<AudioStreamPlayer3D> Live = new();
    private ulong _startedOnFrame;

    public AudioStream Stream { get; set; }
    public string Bus { get; set; } = "Master";
    public float UnitSize { get; set; } = 10;
    public float MaxDistance { get; set; }
    public float VolumeDb { get; set; }
    public bool Playing { get; private set; }

    public event Action Finished;

    public void Play(float fromPosition = 0)
    {
        if (Stream == null || !IsInstanceValid(this)) return;
        Playing = true;
        _startedOnFrame = Engine.GetProcessFrames();
        if (!Live.Contains(this)) Live.Add(this);
    }

    public void Stop()
    {
        Playing = false;
        Live.Remove(this);
    }

    internal static void StepAll()
    {
        foreach (var p in Live.ToArray())
        {
            if (!IsInstanceValid(p) || !p.Playing) { Live.Remove(p); continue; }
            if (p.Stream is AudioStreamOggVorbis { Loop: true } || Engine.GetProcessFrames() <= p._startedOnFrame) continue;
            p.Stop();
            if (p.Finished is { } handlers)
                foreach (Action h in handlers.GetInvocationList()) SceneTree.Guard(h);
        }
    }
}
