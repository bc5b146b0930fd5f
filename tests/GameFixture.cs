using System;
using System.IO;
using Ascent;
using Xunit;

namespace AshFarming.Tests;

/// <summary>
/// The game, booted once for every test as the game starts it: its data, the built mod from build/Mods
/// and the mod's decs. The mod starts once per process, so tests share it and each makes its own world.
/// </summary>
public sealed class GameFixture
{
    public static readonly string LogPath = Path.Combine(Path.GetTempPath(), $"ashfarming-tests-{Environment.ProcessId}.log");

    public GameFixture()
    {
        Environment.SetEnvironmentVariable("ASHFARMING_LOG", LogPath);
        Game.Log = _ => { };
        Game.Boot();
    }

    public static string Log => File.Exists(LogPath) ? File.ReadAllText(LogPath) : "";

    /// <summary>What the mod logs while <paramref name="act"/> runs.</summary>
    public static string LogOf(Action act)
    {
        int before = Log.Length;
        act();
        return Log.Substring(before);
    }
}

[CollectionDefinition("game")]
public class GameCollection : ICollectionFixture<GameFixture> { }
