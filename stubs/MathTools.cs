/*
 * Stand-in for the game's API: value types and helpers from Vintagestory.API.MathTools,
 * Vintagestory.API.Util and Vintagestory.API.Config, with only the members the mod calls.
 */
using System;
using System.Text.RegularExpressions;

namespace Vintagestory.API.MathTools
{
    public class BlockPos
    {
        public int X, Y, Z;
        public int dimension;

        public BlockPos(int x, int y, int z, int dim)
        {
            X = x;
            Y = y;
            Z = z;
            dimension = dim;
        }

        public BlockPos Copy() => new BlockPos(X, Y, Z, dimension);
    }

    public class Vec3d
    {
        public double X, Y, Z;

        public Vec3d() { }

        public Vec3d(double x, double y, double z)
        {
            X = x;
            Y = y;
            Z = z;
        }

        public Vec3d Add(double x, double y, double z)
        {
            X += x;
            Y += y;
            Z += z;
            return this;
        }

        public double SquareDistanceTo(Vec3d pos)
        {
            double dx = X - pos.X, dy = Y - pos.Y, dz = Z - pos.Z;
            return dx * dx + dy * dy + dz * dz;
        }

        public double DistanceTo(Vec3d pos) => Math.Sqrt(SquareDistanceTo(pos));

        public double Length() => Math.Sqrt(X * X + Y * Y + Z * Z);
    }

    public class Vec3f
    {
        public float X, Y, Z;

        public Vec3f(float x, float y, float z)
        {
            X = x;
            Y = y;
            Z = z;
        }
    }

    public class Cuboidf
    {
        public float Y2;
    }
}

namespace Vintagestory.API.Util
{
    public static class WildcardUtil
    {
        // '*' matches any run of characters; the pattern must cover the whole text.
        public static bool Match(string pattern, string text)
            => Regex.IsMatch(text, "^" + Regex.Escape(pattern).Replace("\\*", ".*") + "$", RegexOptions.Singleline);
    }

    public static class StringUtil
    {
        public static bool StartsWithOrdinal(this string text, string prefix) => text.StartsWith(prefix, StringComparison.Ordinal);
    }
}

namespace Vintagestory.API.Config
{
    public static class GamePaths
    {
        // The folder mod settings are read from and written to; the stand-in client sets it.
        public static string ModConfig { get; set; }
    }
}
