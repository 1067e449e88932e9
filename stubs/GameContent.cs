/*
 * Stand-in for the game's API: the game-content systems the mod looks up (Vintagestory.GameContent).
 * The stand-in client fills their fields from its world state before the mod runs.
 */
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;

namespace Vintagestory.GameContent
{
    public class WeatherSystemClient : ModSystem
    {
        public ClimateCondition clientClimateCond;
    }

    public class SystemTemporalStability : ModSystem
    {
        public TemporalStormRunTimeData StormData;
    }

    public class TemporalStormRunTimeData
    {
        public bool nowStormActive;
    }

    public class EntityParticleSystem : ModSystem
    {
        public ParticleBase FirstAlive;
    }

    public abstract class ParticleBase
    {
        public ParticleBase Next;
    }

    public abstract class EntityParticle : ParticleBase
    {
        public bool Alive = true;
        public Vec3d Position;
    }

    // One empty class per particle type that soundgroups.json names; the mod matches the class name.
    public class EntityParticleGrasshopper : EntityParticle { }
}
