/*
 * Stand-in for the game's API, namespace Vintagestory.API.Common: the types the mod names, with only
 * the members it calls. The stand-in client (StandInClient.cs) implements the interfaces.
 */
using System;
using Vintagestory.API.Client;
using Vintagestory.API.MathTools;

namespace Vintagestory.API.Common
{
    public enum EnumAppSide { Server = 1, Client = 2, Universal = 3 }

    public abstract class ModSystem
    {
        public virtual bool ShouldLoad(EnumAppSide side) => true;
        public virtual void StartClientSide(ICoreClientAPI api) { }
        public virtual void Dispose() { }
    }

    public class AssetLocation
    {
        public string Domain;
        public string Path;

        public AssetLocation(string domain, string path)
        {
            Domain = domain;
            Path = path;
        }

        public override string ToString() => Domain + ":" + Path;
    }

    public interface IAsset
    {
        string ToText();
    }

    public interface IAssetManager
    {
        IAsset TryGet(AssetLocation location);
    }

    public struct SmallBoolArray
    {
        public bool All;
    }

    public class Block
    {
        public AssetLocation Code;
        public SmallBoolArray SideSolid;
        // 1..7 for a fluid, 0 for anything else.
        public int LiquidLevel;

        public bool IsLiquid() => LiquidLevel > 0;
    }

    public static class BlockLayersAccess
    {
        public const int Fluid = 2;
    }

    public enum EnumLightLevelType { MaxTimeOfDayLight }

    public enum EnumGetClimateMode { NowValues }

    public class ClimateCondition
    {
        public float Temperature;
        public float WorldgenRainfall;
        public float Rainfall;
    }

    public interface IBlockAccessor
    {
        int RegionSize { get; }
        IMapRegion GetMapRegion(int regionX, int regionZ);
        Block GetBlock(BlockPos pos);
        Block GetBlock(BlockPos pos, int layer);
        int GetLightLevel(BlockPos pos, EnumLightLevelType type);
        Vec3d GetWindSpeedAt(BlockPos pos);
        ClimateCondition GetClimateAt(BlockPos pos, EnumGetClimateMode mode, double totalDays);
    }

    public interface IMapRegion
    {
        IntDataMap2D ForestMap { get; }
    }

    // A square map of Size x Size values, read with bilinear interpolation.
    public class IntDataMap2D
    {
        public int[] Data;
        public int Size;

        /// <summary>
        /// The game's map keeps padding cells around an inner area that the unpadded read skips;
        /// this stub has no padding and spreads x and z over all indices 0..Size-1.
        /// </summary>
        public int GetUnpaddedColorLerpedForNormalizedPos(float x, float z)
        {
            float fx = x * (Size - 1), fz = z * (Size - 1);
            int x0 = (int)fx, z0 = (int)fz;
            int x1 = Math.Min(x0 + 1, Size - 1), z1 = Math.Min(z0 + 1, Size - 1);
            float tx = fx - x0, tz = fz - z0;
            float top = Data[z0 * Size + x0] * (1 - tx) + Data[z0 * Size + x1] * tx;
            float bottom = Data[z1 * Size + x0] * (1 - tx) + Data[z1 * Size + x1] * tx;
            return (int)Math.Round(top * (1 - tz) + bottom * tz);
        }
    }

    public enum EnumSeason { Spring, Summer, Fall, Winter }

    public interface IGameCalendar
    {
        float HourOfDay { get; }
        EnumSeason GetSeason(BlockPos pos);
    }

    public enum EnumSoundType { Sound }

    public class SoundParams
    {
        public AssetLocation Location;
        public Vec3f Position;
        public bool ShouldLoop;
        public bool DisposeOnFinish;
        public float Pitch = 1f;
        public float Volume = 1f;
        public float Range = 32f;
        public EnumSoundType SoundType;
    }

    public interface ILoadedSound
    {
        float SoundLengthSeconds { get; }
        bool IsDisposed { get; }
        void Start();
        void SetVolume(float volume);
        void FadeTo(double newVolume, float duration, Action<ILoadedSound> onFaded);
        void Dispose();
    }

    public interface ILogger
    {
        void Notification(string format, params object[] args);
        void Warning(string format, params object[] args);
        void Error(string format, params object[] args);
        void Debug(string format, params object[] args);
    }

    public interface IModLoader
    {
        T GetModSystem<T>(bool withInheritance = true) where T : ModSystem;
    }
}

namespace Vintagestory.API.Common.Entities
{
    public class Entity
    {
        public bool Alive = true;
        public AssetLocation Code;
        public EntityPos Pos = new();
        public Cuboidf SelectionBox = new();
        public Vec3d LocalEyePos = new();
    }

    public class EntityPlayer : Entity { }

    public class EntityPos
    {
        public double X, Y, Z;
        public int Dimension;

        public Vec3d XYZ => new Vec3d(X, Y, Z);
        public BlockPos AsBlockPos => new BlockPos((int)Math.Floor(X), (int)Math.Floor(Y), (int)Math.Floor(Z), Dimension);
    }
}
