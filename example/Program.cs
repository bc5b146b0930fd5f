// The game's part: boots the game stand-in, loads the built mod from build/Mods as the game would, then
// takes the player's actions as typed commands, one a line, from a file or standard input, printing the
// mod's log as it goes.
using System;
using System.IO;
using Ascent;

namespace Example;

public static class Program
{
    public static int Main(string[] args)
    {
        var log = Environment.GetEnvironmentVariable("ASHFARMING_LOG");
        if (log == null)
        {
            log = Path.Combine(Path.GetTempPath(), $"ashfarming-example-{Environment.ProcessId}.log");
            Environment.SetEnvironmentVariable("ASHFARMING_LOG", log);
        }
        long seen = File.Exists(log) ? new FileInfo(log).Length : 0;
        void Tail()
        {
            if (!File.Exists(log)) return;
            using var f = new FileStream(log, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
            f.Seek(seen, SeekOrigin.Begin);
            var text = new StreamReader(f).ReadToEnd();
            seen += System.Text.Encoding.UTF8.GetByteCount(text);
            foreach (var line in text.Split('\n', StringSplitOptions.RemoveEmptyEntries)) Console.WriteLine("  | " + line.TrimEnd('\r'));
        }
        Game.Log = m => Console.WriteLine("  game: " + m);
        Game.Boot();
        Tail();
        using var input = args.Length > 0 ? File.OpenText(args[0]) : Console.In;
        for (string line; (line = input.ReadLine()) != null;)
        {
            line = line.Trim();
            if (line.Length == 0 || line.StartsWith('#')) continue;
            Console.WriteLine("> " + line);
            try { Commands.Run(line); }
            catch (Exception e) { Console.WriteLine("  error: " + e.Message); }
            Tail();
        }
        return 0;
    }
}
