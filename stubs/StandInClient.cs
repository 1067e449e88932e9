/*
 * Stand-in for the game's client: one class implementing ICoreClientAPI and every interface it hands
 * out, answering from a plain world-state object (WorldState, public fields, so a JSON file can fill
 * it). It keeps the clock, runs tick listeners and callbacks as the host advances time, dispatches
 * typed chat commands, reads assets under the mod's folder and settings under <data>/ModConfig, and
 * prints chat, log and sound lines. The game itself is not rebuilt here.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Config;
using Vintagestory.API.MathTools;
using Vintagestory.GameContent;

namespace Vintagestory.API.Client
{
    public class WorldState
    {
        public PlayerState Player = new();
        public int SkyLight;
        public float Precipitation;
        public Vec3d Wind = new();
        public bool TemporalStorm;
        public float Temperature;
        public float WorldgenRainfall;
        // Size x Size values 0..255, the same for every region; empty means not loaded.
        public int[] ForestMap = Array.Empty<int>();
        public float HourOfDay;
        public EnumSeason Season;
        public int SeaLevel;
        // Later cuboids cover earlier ones; a cuboid with a LiquidLevel is fluid, else solid-layer.
        public List<BlockCuboid> Blocks = new();
        public List<EntityState> Entities = new();
        public List<ParticleState> Particles = new();

        public static WorldState Load(string file) => JsonConvert.DeserializeObject<WorldState>(File.ReadAllText(file));
    }

    public class PlayerState { public double X, Y, Z, EyeHeight; }

    public class BlockCuboid
    {
        public string Code;
        // Inclusive corners.
        public int X1, Y1, Z1, X2, Y2, Z2;
        public bool Solid;
        public int LiquidLevel;

        public bool Contains(BlockPos p) => p.X >= X1 && p.X <= X2 && p.Y >= Y1 && p.Y <= Y2 && p.Z >= Z1 && p.Z <= Z2;
    }

    public class EntityState
    {
        public string Code;
        public double X, Y, Z;
        public bool Alive = true;
        public float Height = 1f;
    }

    public class ParticleState
    {
        // The particle class name in Vintagestory.GameContent, e.g. EntityParticleGrasshopper.
        public string Type;
        public double X, Y, Z;
        public bool Alive = true;
    }

    public class StandInClient : ICoreClientAPI, IClientEventAPI, IClientWorldAccessor, IClientPlayer, IBlockAccessor,
        IMapRegion, IGameCalendar, IAssetManager, IModLoader, IChatCommandApi, ILogger
    {
        public WorldState State = new();
        public readonly string ModFolder;
        public readonly List<StandInSound> Sounds = new();
        // Every printed line: chat, log (with level) and sound lines.
        public readonly List<string> Lines = new();
        public TextWriter Out = Console.Out;

        private long elapsed;
        private long lastTimerId;
        private readonly Dictionary<long, Timer> timers = new();
        private readonly List<ChatCommand> commands = new();
        private readonly EntityPlayer player = new() { Code = new AssetLocation("game", "player") };
        private readonly ModSystem[] systems = { new WeatherSystemClient(), new SystemTemporalStability(), new EntityParticleSystem() };

        private class Timer
        {
            public Action<float> Handler;
            public long Due;
            public int Interval;
            public bool Repeat;
        }

        public StandInClient(string modFolder, string dataFolder)
        {
            ModFolder = modFolder;
            GamePaths.ModConfig = Path.Combine(dataFolder, "ModConfig");
        }

        public void Print(string line)
        {
            Lines.Add(line);
            Out.WriteLine(line);
        }

        // ---- Host side: time and typed commands ----

        // Runs every tick listener and callback that falls due, in time order.
        public void Advance(long milliseconds)
        {
            long end = elapsed + milliseconds;
            while (true)
            {
                var next = timers.Where(t => t.Value.Due <= end).OrderBy(t => t.Value.Due).ThenBy(t => t.Key).FirstOrDefault();
                Timer timer = next.Value;
                if (timer == null) break;
                elapsed = timer.Due;
                if (timer.Repeat) timer.Due += timer.Interval;
                else timers.Remove(next.Key);
                SyncSystems();
                timer.Handler(timer.Interval / 1000f);
            }
            elapsed = end;
        }

        public TextCommandResult Type(string line)
        {
            var words = new Queue<string>(line.TrimStart('.').Split(' ', StringSplitOptions.RemoveEmptyEntries));
            string name = words.Count > 0 ? words.Dequeue() : "";
            ChatCommand command = commands.FirstOrDefault(c => c.Name == name);
            SyncSystems();
            TextCommandResult result = command?.Execute(words) ?? TextCommandResult.Error($"No such command: {name}");
            if (!string.IsNullOrEmpty(result.StatusMessage)) Print(result.StatusMessage);
            return result;
        }

        private void SyncSystems()
        {
            ((WeatherSystemClient)systems[0]).clientClimateCond = GetClimateAt(null, EnumGetClimateMode.NowValues, 0);
            ((SystemTemporalStability)systems[1]).StormData = new TemporalStormRunTimeData { nowStormActive = State.TemporalStorm };
            ParticleBase first = null;
            for (int i = State.Particles.Count - 1; i >= 0; i--)
            {
                ParticleState p = State.Particles[i];
                var particle = (EntityParticle)Activator.CreateInstance(typeof(EntityParticle).Assembly.GetType("Vintagestory.GameContent." + p.Type, true));
                particle.Alive = p.Alive;
                particle.Position = new Vec3d(p.X, p.Y, p.Z);
                particle.Next = first;
                first = particle;
            }
            ((EntityParticleSystem)systems[2]).FirstAlive = first;
        }

        private static AssetLocation ParseCode(string code)
        {
            int colon = code.IndexOf(':');
            return colon < 0 ? new AssetLocation("game", code) : new AssetLocation(code[..colon], code[(colon + 1)..]);
        }

        private string AssetPath(AssetLocation location) => Path.Combine(ModFolder, "assets", location.Domain, location.Path);

        // ---- ICoreClientAPI ----

        public ILogger Logger => this;
        public IAssetManager Assets => this;
        public long ElapsedMilliseconds => elapsed;
        public IClientEventAPI Event => this;
        public IClientWorldAccessor World => this;
        public IModLoader ModLoader => this;
        public IChatCommandApi ChatCommands => this;

        public void ShowChatMessage(string message) => Print(message);

        public T LoadModConfig<T>(string filename)
        {
            string path = Path.Combine(GamePaths.ModConfig, filename);
            return File.Exists(path) ? JsonConvert.DeserializeObject<T>(File.ReadAllText(path)) : default;
        }

        public void StoreModConfig<T>(T data, string filename)
        {
            Directory.CreateDirectory(GamePaths.ModConfig);
            File.WriteAllText(Path.Combine(GamePaths.ModConfig, filename), JsonConvert.SerializeObject(data, Formatting.Indented));
        }

        // ---- IClientEventAPI ----

        public long RegisterGameTickListener(Action<float> onGameTick, int millisecondInterval)
            => AddTimer(onGameTick, millisecondInterval, repeat: true);

        public void UnregisterGameTickListener(long listenerId) => timers.Remove(listenerId);

        public long RegisterCallback(Action<float> onDelayedCallback, int millisecondDelay)
            => AddTimer(onDelayedCallback, millisecondDelay, repeat: false);

        private long AddTimer(Action<float> handler, int milliseconds, bool repeat)
        {
            timers[++lastTimerId] = new Timer { Handler = handler, Due = elapsed + milliseconds, Interval = milliseconds, Repeat = repeat };
            return lastTimerId;
        }

        // ---- IClientWorldAccessor and IClientPlayer ----

        public IClientPlayer Player => this;
        public IBlockAccessor BlockAccessor => this;
        public IGameCalendar Calendar => this;
        public int SeaLevel => State.SeaLevel;

        public EntityPlayer Entity
        {
            get
            {
                player.Pos.X = State.Player.X;
                player.Pos.Y = State.Player.Y;
                player.Pos.Z = State.Player.Z;
                player.LocalEyePos = new Vec3d(0, State.Player.EyeHeight, 0);
                return player;
            }
        }

        public ILoadedSound LoadSound(SoundParams param)
        {
            string path = AssetPath(param.Location);
            if (!Path.HasExtension(path)) path += ".ogg";
            if (!File.Exists(path)) return null;
            var sound = new StandInSound(this, param, path);
            Sounds.Add(sound);
            return sound;
        }

        public Entity[] GetEntitiesAround(Vec3d position, float horRange, float vertRange, Func<Entity, bool> matches = null)
        {
            IEnumerable<Entity> all = State.Entities.Select(e => new Entity
            {
                Alive = e.Alive,
                Code = ParseCode(e.Code),
                Pos = new EntityPos { X = e.X, Y = e.Y, Z = e.Z },
                SelectionBox = new Cuboidf { Y2 = e.Height },
            }).Prepend(Entity);
            return all.Where(e =>
            {
                double dx = e.Pos.X - position.X, dz = e.Pos.Z - position.Z;
                return dx * dx + dz * dz <= horRange * horRange && Math.Abs(e.Pos.Y - position.Y) <= vertRange
                    && (matches == null || matches(e));
            }).ToArray();
        }

        // ---- IBlockAccessor, IMapRegion and IGameCalendar ----

        public int RegionSize => 512;

        /// <summary>
        /// Every region coordinate gives back this same client and so the same forest map, where
        /// the game holds separate map data for each region.
        /// </summary>
        public IMapRegion GetMapRegion(int regionX, int regionZ) => this;

        public IntDataMap2D ForestMap => new() { Data = State.ForestMap, Size = (int)Math.Sqrt(State.ForestMap.Length) };

        public Block GetBlock(BlockPos pos) => GetBlock(pos, 0);

        public Block GetBlock(BlockPos pos, int layer)
        {
            BlockCuboid cuboid = State.Blocks.LastOrDefault(b => (b.LiquidLevel > 0) == (layer == BlockLayersAccess.Fluid) && b.Contains(pos));
            if (cuboid == null) return new Block { Code = new AssetLocation("game", "air") };
            return new Block { Code = ParseCode(cuboid.Code), SideSolid = { All = cuboid.Solid }, LiquidLevel = cuboid.LiquidLevel };
        }

        /// <summary>
        /// Position and light type are ignored, so every block reads State.SkyLight, while the
        /// game's light level differs from block to block.
        /// </summary>
        public int GetLightLevel(BlockPos pos, EnumLightLevelType type) => State.SkyLight;

        /// <summary>
        /// Wind is the same at every position here; in the game it varies with place.
        /// </summary>
        public Vec3d GetWindSpeedAt(BlockPos pos) => new Vec3d(State.Wind.X, State.Wind.Y, State.Wind.Z);

        /// <summary>
        /// Position, mode and day are ignored, so one fixed climate covers the whole world, while
        /// the game's climate changes with place and time.
        /// </summary>
        public ClimateCondition GetClimateAt(BlockPos pos, EnumGetClimateMode mode, double totalDays)
            => new() { Temperature = State.Temperature, WorldgenRainfall = State.WorldgenRainfall, Rainfall = State.Precipitation };

        /// <summary>
        /// The hour stays at the world state's value while Advance moves the clock on, unlike the
        /// game's calendar, which runs with time.
        /// </summary>
        public float HourOfDay => State.HourOfDay;

        /// <summary>
        /// The season is the same everywhere here; the game can give different seasons at different
        /// positions.
        /// </summary>
        public EnumSeason GetSeason(BlockPos pos) => State.Season;

        // ---- IAssetManager, IModLoader and IChatCommandApi ----

        public IAsset TryGet(AssetLocation location)
        {
            string path = AssetPath(location);
            return File.Exists(path) ? new TextAsset { Text = File.ReadAllText(path) } : null;
        }

        private class TextAsset : IAsset
        {
            public string Text;
            public string ToText() => Text;
        }

        // Advance and Type fill the systems from the world state before the mod runs.
        public T GetModSystem<T>(bool withInheritance = true) where T : ModSystem => systems.OfType<T>().FirstOrDefault();

        public CommandArgumentParsers Parsers { get; } = new();

        public ChatCommand Create(string name)
        {
            var command = new ChatCommand { Name = name };
            commands.Add(command);
            return command;
        }

        // ---- ILogger ----

        public void Notification(string format, params object[] args) => Print("[Notification] " + string.Format(format, args));
        public void Warning(string format, params object[] args) => Print("[Warning] " + string.Format(format, args));
        public void Error(string format, params object[] args) => Print("[Error] " + string.Format(format, args));
        public void Debug(string format, params object[] args) => Print("[Debug] " + string.Format(format, args));
    }

    // A loaded clip: its length is read from the .ogg; start, fades and disposal are printed.
    public class StandInSound : ILoadedSound
    {
        private readonly StandInClient client;
        public readonly string Clip;
        public readonly Vec3f Position;
        public readonly float Pitch;
        public float Volume;
        public bool Started;

        public float SoundLengthSeconds { get; }
        public bool IsDisposed { get; private set; }

        public StandInSound(StandInClient client, SoundParams param, string path)
        {
            this.client = client;
            Clip = param.Location.ToString();
            Position = param.Position;
            Pitch = param.Pitch;
            Volume = param.Volume;
            using var reader = new NVorbis.VorbisReader(path);
            SoundLengthSeconds = (float)reader.TotalTime.TotalSeconds;
        }

        public void Start()
        {
            Started = true;
            Print("start");
        }

        public void SetVolume(float volume) => Volume = volume;

        // The volume is taken at once; onFaded runs when the fade's time has passed.
        public void FadeTo(double newVolume, float duration, Action<ILoadedSound> onFaded)
        {
            // The game's sound ramps its volume across the fade's duration; this stub holds only
            // the end value.
            Volume = (float)newVolume;
            Print($"fade over {duration:0.##}s");
            if (onFaded != null) client.RegisterCallback(_ => onFaded(this), (int)(duration * 1000));
        }

        public void Dispose()
        {
            IsDisposed = true;
            Print("dispose");
        }

        private void Print(string what)
            => client.Print($"[Sound] {what} {Clip} at ({Position.X:0.#}, {Position.Y:0.#}, {Position.Z:0.#}) vol {Volume:0.###} pitch {Pitch:0.##}");
    }
}
