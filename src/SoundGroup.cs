/*
 * Holds one ambient sound group's settings as public mutable fields with no logic of its own:
 * matching ranges, timing, volume, pitch, distance and burst values, plus player settings.
 */
using System.Collections.Generic;

namespace SoundsOfNature
{
    internal class SoundGroup
    {
        public string Id;
        public string Label;
        public List<string> Sounds = new();

        public float TempMin, TempMax;
        public float RainMin, RainMax;
        public float ForestMin, ForestMax;
        public List<string> AllowedTimes = new();
        public List<string> AllowedSeasons = new();
        public bool PlayUnderground = false;

        public float IntervalMin, IntervalMax;
        public float VolumeMin, VolumeMax;
        public const float DefaultDistanceMin = 15f;
        public const float DefaultDistanceMax = 50f;
        public float PitchVariance;
        public int MaxConcurrent;
        public bool RequiresOcean = false;
        public bool PlayInHighWind = false;
        public bool DuringTemporalStorm = false;
        /// <summary>
        /// Both burst bounds start at 1, so a group with no burst values set keeps a count of one.
        /// </summary>
        public int BurstMin = 1, BurstMax = 1;
        public List<string> ProximityEntities = new();
        public List<string> ProximityParticleTypes = new();
        public float ProximityRange = 12f;
        public int Weight;

        /// <summary>
        /// Distance bounds start from the constants, 15 and 50, until other values are assigned.
        /// </summary>
        public float DistanceMin = DefaultDistanceMin;
        public float DistanceMax = DefaultDistanceMax;

        // Runtime state
        public long NextPlayTime = 0;
        /// <summary>
        /// Player settings start as enabled, with volume and spacing of 1.
        /// </summary>
        public bool UserEnabled = true;
        public float UserVolume = 1f;
        public float UserSpacing = 1f;
    }
}
