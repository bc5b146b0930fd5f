using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using Ascent.AI;
using Ascent.Engine;
using Ascent.Entities;
using RenriMex.NativeKit;
using HarmonyLib;

namespace AshFarming
{
    // Sounds for the farm stations. A station whose model is built gets a looping
    // AudioStreamPlayer3D on its node. The loop fades in while the station is on and
    // fades out when it is not. Depending on the station, "on" means being worked or
    // having power. The herbal bench has no loop. Instead it gets a mortar stroke every
    // so often while it is worked. The clips are .ogg files in the mod's Assets/Sounds
    // folder.
    internal static class StationSounds
    {
        private enum When { Worked, Powered }

        // dec name of the herbal bench, which gets strokes instead of a loop.
        internal const string Bench = "AshFarm_HerbalBench";

        /// <summary>
        /// State of one station's sound. Player is null only for the herbal bench, which gets strokes
        /// instead of a loop.
        /// </summary>
        private sealed class Live
        {
            public Entity Owner;
            public Godot.Node3D Node;
            public Godot.AudioStreamPlayer3D Player;
            public When When;
            /// <summary>
            /// Linear level the loop fades toward while the station is on, taken from Loops.
            /// </summary>
            public float Volume;
            /// <summary>
            /// Linear level the loop plays at now. Each tick eases it toward Volume or toward 0.
            /// </summary>
            public double Level;
            /// <summary>
            /// Clock seconds before which the bench plays no further stroke.
            /// </summary>
            public double NextStroke;
        }

        // The looping clip of each station, what makes it run and how loud, keyed by
        // the station's dec name.
        private static readonly Dictionary<string, (string Clip, When When, float Volume)> Loops
            = new Dictionary<string, (string, When, float)>
        {
            ["AshFarm_HandQuern"]            = ("quern_grind",    When.Worked,  1.0f),
            ["AshFarm_ElectricMill"]         = ("mill_motor",     When.Worked,  1.0f),
            ["AshFarm_ClayOven"]             = ("oven_fire",      When.Worked,  1.0f),
            ["AshFarm_ScrapStill"]           = ("still_bubble",   When.Worked,  1.0f),
            ["AshFarm_NutrientSynthesizer"]  = ("machine_hum",    When.Worked,  1.0f),
            ["AshFarm_Dehydrator"]           = ("machine_hum",    When.Powered, 0.8f),
            ["AshFarm_SoilConditioner"]      = ("machine_hum",    When.Powered, 0.7f),
            ["AshFarm_ChestFreezer"]         = ("machine_hum",    When.Powered, 0.5f),
            ["AshFarm_StasisPantry"]         = ("machine_hum",    When.Powered, 0.5f),
            ["AshFarm_HydroponicsBay"]       = ("hydro_water",    When.Powered, 0.8f),
        };

        private static readonly List<Live> Running = new List<Live>();
        private static readonly Dictionary<string, Godot.AudioStream> Cache
            = new Dictionary<string, Godot.AudioStream>(StringComparer.Ordinal);
        private static readonly Random Rng = new Random();
        private static readonly Stopwatch Clock = Stopwatch.StartNew();
        /// <summary>
        /// Base gap between mortar strokes, in seconds. Each gap is jittered to between 0.68 and
        /// 0.92 s.
        /// </summary>
        private const double StrokeEvery = 0.8;
        /// <summary>
        /// Keeps Tick from being added to ProcessFrame more than once.
        /// </summary>
        private static bool _ticking;
        private static double _last;

        // Each sound id is noted once per session in a log file in the temp folder. That
        // makes it easy to tell which sounds actually played.
        private static readonly HashSet<string> Heard = new HashSet<string>(StringComparer.Ordinal);

        internal static void Played(string mod, string id)
        {
            try
            {
                lock (Heard)
                {
                    // Only the set is locked. The file write happens outside the lock, and any
                    // failure is swallowed so that logging never stops a sound.
                    if (!Heard.Add(id)) return;
                }
                File.AppendAllText(Path.Combine(Path.GetTempPath(), "renrimex_sounds.log"),
                    DateTime.Now.ToString("HH:mm:ss") + " " + mod + " " + id + Environment.NewLine);
            }
            catch (Exception) { }
        }

        internal static void ReleaseWorld()
        {
            // Only forgets the stations. It does not stop their players, and Tick stays
            // subscribed.
            Running.Clear();
        }

        private static string Dir
        {
            get
            {
                try
                {
                    string dll = Path.GetDirectoryName(typeof(StationSounds).Assembly.Location);
                    // Assets/Sounds beside the folder that holds the dll. This is empty when the
                    // assembly has no location.
                    return string.IsNullOrEmpty(dll) ? "" : Path.GetFullPath(Path.Combine(dll, "..", "Assets", "Sounds"));
                }
                catch (Exception) { return ""; }
            }
        }

        private static Godot.AudioStream Get(string id, bool loop)
        {
            // Looping and one-off streams of the same clip are cached apart, because Loop is set
            // on the stream itself.
            string key = id + (loop ? "@loop" : "");
            if (Cache.TryGetValue(key, out Godot.AudioStream s)) return s;
            try
            {
                string p = Path.Combine(Dir, id + ".ogg");
                var ogg = File.Exists(p) ? Godot.AudioStreamOggVorbis.LoadFromFile(p) : null;
                if (ogg != null) ogg.Loop = loop;
                s = ogg;
            }
            catch (Exception e) { FarmingMod.Log("sound " + id + ": " + e.Message); s = null; }
            // A failed or missing clip is cached as null too, so it is not loaded or logged again
            // on every call.
            Cache[key] = s;
            return s;
        }

        // A one-off sound: one of the takes, played at a point by a player under the
        // main node that frees itself once it has finished.
        internal static void Shot(Godot.Vector3 at, float volume, params string[] takes)
        {
            try
            {
                if (takes.Length == 0) return;
                var root = GameRoot.MainNode;
                if (root == null) return;

                string n = takes[Rng.Next(takes.Length)];
                var s = Get(n, false);
                if (s == null) return;
                Played("H&H", n);

                var p = new Godot.AudioStreamPlayer3D();
                p.Stream = s;
                p.Bus = "SFX";
                p.UnitSize = 3f;
                p.MaxDistance = 30f;
                // The floor of 0.01 (-40 dB) keeps a volume of zero or less from becoming negative
                // infinity in dB.
                p.VolumeDb = Godot.Mathf.LinearToDb(Math.Max(0.01f, volume));
                root.AddChild(p);
                p.GlobalPosition = at;
                // The player frees itself when playback ends. This works because the stream was
                // loaded without Loop, so Finished can fire.
                p.Finished += p.QueueFree;
                p.Play(0f);
            }
            catch (Exception e) { FarmingMod.Log("sound shot: " + e.Message); }
        }

        private static void Start()
        {
            if (_ticking) return;
            var tree = Godot.Engine.GetMainLoop() as Godot.SceneTree;
            if (tree == null) return;
            // ProcessFrame fires every frame, and Tick throttles itself.
            tree.ProcessFrame += Tick;
            _ticking = true;
        }

        private static bool On(Live l)
        {
            try
            {
                if (l.When == When.Powered)
                    return l.Owner.TryGetComponent(out Ascent.Entities.PoweredComp pc) && pc.HasPower;
                return l.Owner is CraftingStation cs && StationMotion.IsWorked(cs);
            }
            catch (Exception) { return false; }
        }

        private static void Tick()
        {
            double now = Clock.Elapsed.TotalSeconds;
            // Steps at most once per 0.1 s of real time, so the fade speed does not depend on
            // frame rate or game speed.
            if (now - _last < 0.1) return;
            _last = now;

            // Walks backwards so that RemoveAt does not skip the entry that follows.
            for (int i = Running.Count - 1; i >= 0; i--)
            {
                Live l = Running[i];
                if (l.Owner == null || l.Owner.IsDestroyed || !Godot.GodotObject.IsInstanceValid(l.Node))
                {
                    Running.RemoveAt(i);
                    continue;
                }
                bool on = On(l);

                // The bench has no loop. It gets a heavy stroke every so often while
                // someone works at it.
                if (l.Player == null)
                {
                    if (on && now >= l.NextStroke)
                    {
                        // For example, with a random draw of 0.5 the next stroke comes 0.8 × 1.0 =
                        // 0.8 s later.
                        l.NextStroke = now + StrokeEvery * (0.85 + (0.3 * Rng.NextDouble()));
                        Shot(l.Node.GlobalPosition, 0.9f, "mortar_1", "mortar_2");
                    }
                    continue;
                }
                if (!Godot.GodotObject.IsInstanceValid(l.Player)) { Running.RemoveAt(i); continue; }

                double target = on ? l.Volume : 0f;
                // Closes 25% of the gap on each tick. Going from 0 to 1.0 reaches about 0.94 after
                // 10 ticks, which is about one second.
                l.Level += (target - l.Level) * 0.25;
                // Below 0.02 the player is stopped rather than left running almost silent. This is
                // where a fade-out ends.
                if (l.Level < 0.02)
                {
                    if (l.Player.Playing) l.Player.Stop();
                }
                else
                {
                    l.Player.VolumeDb = Godot.Mathf.LinearToDb((float)l.Level);
                    // Played notes each dec name only once, however often the loop restarts.
                    if (!l.Player.Playing) { l.Player.Play(0f); Played("H&H", l.Owner.Dec.DecName); }
                }
            }
        }

        // A sound for a chemical effect of the given kind, played where it happened.
        internal static void Chemical(Godot.Vector3 at, string kind)
        {
            switch (kind)
            {
                case "spirit": Shot(at, 0.9f, "drink_gulp"); break;
                case "smoke":  Shot(at, 0.9f, "light_smoke"); break;
                case "rootfire": Shot(at, 0.9f, "injector_hiss"); break;
            }
        }

        /// <summary>Give a station of ours the sound it has, when its model is built.
        /// Blueprints are left silent.</summary>
        [GamePatch(typeof(MeshRenderer), nameof(MeshRenderer.GetRenderNode))]
        internal static class Patch_GetRenderNode
        {
            internal static void Postfix(Godot.MeshInstance3D __result, Entity ___Owner)
            {
                try
                {
                    if (__result == null || ___Owner?.Dec == null) return;
                    // Only built static entities get sound. Blueprints are BuildSites and are
                    // skipped.
                    if (!(___Owner is StaticEntity) || ___Owner is BuildSite) return;
                    string dec = ___Owner.Dec.DecName;

                    if (dec == Bench)
                    {
                        // The bench is added before the Loops lookup because it has no entry there
                        // and no player.
                        Running.Add(new Live { Owner = ___Owner, Node = __result, When = When.Worked });
                        Start();
                        return;
                    }

                    if (!Loops.TryGetValue(dec, out var hum)) return;
                    var s = Get(hum.Clip, true);
                    if (s == null) return;

                    // The player starts at -80 dB and is not playing. Tick fades it in once the
                    // station is on.
                    var p = new Godot.AudioStreamPlayer3D
                    {
                        Name = "Hum",
                        Stream = s,
                        Bus = "SFX",
                        UnitSize = 3f,
                        MaxDistance = 28f,
                        VolumeDb = -80f,
                    };
                    __result.AddChild(p);
                    Running.Add(new Live { Owner = ___Owner, Node = __result, Player = p, When = hum.When, Volume = hum.Volume });
                    Start();
                }
                catch (Exception e) { FarmingMod.Log("station sounds: " + e.Message); }
            }
        }
    }
}
