// Drives SoundsOfNatureMod through the stand-in client the way the start does: the shipped world,
// ShouldLoad, StartClientSide, typed chat lines and game time.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json.Linq;
using SoundsOfNature;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Xunit;

// The settings folder is a process-wide path, so tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace SoundsOfNature.Tests
{
    internal sealed class Game
    {
        /// <summary>
        /// The build output folder, which holds the shipped world.json, the assets tree and the
        /// sound clips that every game and ModWith start from.
        /// </summary>
        public static readonly string ModFolder = AppContext.BaseDirectory;
        public readonly string Data = Directory.CreateTempSubdirectory("son-data").FullName;
        public readonly StandInClient Client;
        public readonly SoundsOfNatureMod Mod = new();

        public Game(Action<WorldState> world = null, string settings = null, string modFolder = null)
        {
            // Client output is discarded; the lines a test checks are read from Client.Lines
            // instead.
            Client = new StandInClient(modFolder ?? ModFolder, Data) { Out = TextWriter.Null };
            // The shipped world is loaded first so the optional world callback below only has to
            // change what a test needs.
            Client.State = WorldState.Load(Path.Combine(ModFolder, "world.json"));
            world?.Invoke(Client.State);
            // A settings file is written before StartClientSide so the mod reads it on start,
            // which is how hand-edited and unreadable files are tested.
            if (settings != null)
            {
                Directory.CreateDirectory(Path.GetDirectoryName(SettingsPath));
                File.WriteAllText(SettingsPath, settings);
            }
            // The start only joins a mod that agrees to load on the client, so the harness checks
            // this too.
            Assert.True(Mod.ShouldLoad(EnumAppSide.Client));
            Mod.StartClientSide(Client);
        }

        public WorldState World => Client.State;
        public string SettingsPath => Path.Combine(Data, "ModConfig", "soundsofnature.json");
        public JObject Settings => JObject.Parse(File.ReadAllText(SettingsPath));

        public TextCommandResult Type(string line) => Client.Type(line);

        // The lines a chat command printed.
        public string Chat(string line)
        {
            // Counting the lines first lets the result hold only what this command printed, not
            // earlier log lines.
            int before = Client.Lines.Count;
            Type(line);
            return string.Join("\n", Client.Lines.Skip(before));
        }

        /// <summary>
        /// Mutes every group and then unmutes one, so later waits and plays can only start that
        /// group. Both commands also save to the settings file.
        /// </summary>
        public Game Only(string id)
        {
            // The second command depends on the first: reversing them would leave everything
            // muted.
            Type(".son mute all");
            Type(".son unmute " + id);
            return this;
        }

        // The sounds started while game time passes or by a forced play.
        public List<StandInSound> Wait(double seconds) => SoundsStartedBy(() => Client.Advance((long)(seconds * 1000)));

        public List<StandInSound> Play(string id) => SoundsStartedBy(() => Type(".son play " + id));

        private List<StandInSound> SoundsStartedBy(Action action)
        {
            // Only sounds added after this count are returned. This relies on the client appending
            // new sounds and never removing old ones, including disposed ones.
            int before = Client.Sounds.Count;
            action();
            return Client.Sounds.Skip(before).ToList();
        }

        // A mod folder with the shipped clips and the given soundgroups.json (none when null).
        public static string ModWith(string soundGroups)
        {
            // Clips are copied with their path relative to ModFolder, so the copy has the same
            // assets/soundsofnature/sounds layout the mod looks in.
            string folder = Directory.CreateTempSubdirectory("son-mod").FullName;
            string sounds = Path.Combine(ModFolder, "assets", "soundsofnature", "sounds");
            foreach (string file in Directory.GetFiles(sounds, "*.ogg", SearchOption.AllDirectories))
            {
                string copy = Path.Combine(folder, Path.GetRelativePath(ModFolder, file));
                Directory.CreateDirectory(Path.GetDirectoryName(copy));
                File.Copy(file, copy);
            }
            string config = Path.Combine(folder, "assets", "soundsofnature", "config");
            // The config folder always exists, so a null argument tests a missing file rather than
            // a missing folder.
            Directory.CreateDirectory(config);
            if (soundGroups != null) File.WriteAllText(Path.Combine(config, "soundgroups.json"), soundGroups);
            return folder;
        }

        public static BlockCuboid Water(int x1, int y1, int z1, int x2, int y2, int z2, string code = "game:water-still-7", int level = 7)
            => new() { Code = code, X1 = x1, Y1 = y1, Z1 = z1, X2 = x2, Y2 = y2, Z2 = z2, LiquidLevel = level };

        // Water over the head of the player standing at (1000.5, 111, 1000.5).
        public static BlockCuboid OverHead(int level = 7) => Water(995, 111, 995, 1005, 113, 1005, level: level);

        /// <summary>
        /// Distance in the X/Z plane only, so a sound's height does not affect the distance-band
        /// checks.
        /// </summary>
        public static double Horizontal(StandInSound sound, double x, double z)
            => Math.Sqrt((sound.Position.X - x) * (sound.Position.X - x) + (sound.Position.Z - z) * (sound.Position.Z - z));

        /// <summary>
        /// Every coordinate must match within 0.001, which pins a sound to an exact particle or
        /// entity position.
        /// </summary>
        public static bool At(StandInSound sound, double x, double y, double z)
            => Math.Abs(sound.Position.X - x) < 1e-3 && Math.Abs(sound.Position.Y - y) < 1e-3 && Math.Abs(sound.Position.Z - z) < 1e-3;
    }
}
