/*
 * Plays ambient nature clips around the player on the client. Sound groups are parsed from the
 * mod's soundgroups.json asset, and the player's saved settings are merged onto them by group id.
 * A 2-second tick samples light, weather, temporal storm, climate, forest density, time slot and
 * season at the player. It then tests each group whose NextPlayTime has passed: the group is
 * rescheduled first and plays only if every gate passes. PlayRandomSound and PlayOneSound place
 * and start clips and track them in activeCounts and liveSounds until a timed callback releases
 * them. A 250 ms tick fades live sounds when the head enters or leaves liquid, and the .son chat
 * commands edit and save the settings.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json.Linq;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Config;
using Vintagestory.API.MathTools;
using Vintagestory.API.Util;
using Vintagestory.GameContent;

namespace SoundsOfNature
{
    /// <summary>
    /// Holds all state for one client session; every method runs from the two tick listeners, a
    /// delayed clip callback or a chat command handler registered in StartClientSide.
    /// </summary>
    public class SoundsOfNatureMod : ModSystem
    {
        /// <summary>
        /// Set once in StartClientSide; every other method uses it without a null check, and only
        /// Dispose checks it before unregistering listeners.
        /// </summary>
        private ICoreClientAPI capi;
        /// <summary>
        /// Rebuilt wholesale by LoadSoundGroups, which the reload command also calls, so SoundGroup
        /// objects captured earlier by pending callbacks are no longer in this list afterwards.
        /// </summary>
        private List<SoundGroup> soundGroups = new();
        /// <summary>
        /// Clips currently sounding per group id: raised by PlayOneSound before loading, lowered by
        /// its end-of-clip callback or on failure, and always floored at zero on the way down.
        /// </summary>
        private Dictionary<string, int> activeCounts = new();
        /// <summary>
        /// One shared generator for first-play staggering, scheduling, burst sizes, clip choice,
        /// volume, pitch, positions and reservoir picks.
        /// </summary>
        private Random rng = new();
        /// <summary>
        /// Both listener ids are kept only so Dispose can unregister them.
        /// </summary>
        private long tickListenerId;
        private long submergeListenerId;
        /// <summary>
        /// True while the player's head is below a liquid surface; written only by OnSubmergeTick
        /// and read by the tick gates and UnderwaterMult.
        /// </summary>
        private bool submerged;
        /// <summary>
        /// Every clip started and not yet released, so a submerge transition can re-target its
        /// volume; each entry removes itself in its own end-of-clip callback.
        /// </summary>
        private readonly List<LiveSound> liveSounds = new();

        // User config — everything the player can change, in one file.
        private SoundsOfNatureConfig config = new();
        /// <summary>
        /// Resolved under the game's ModConfig folder, as ShowConfig prints.
        /// </summary>
        private const string ConfigFile = SoundsOfNatureConfig.FileName;

        // .son log: set true by the log command to print every play attempt.
        private bool logPlays;

        // Set while the settings file could not be read, so no save overwrites it.
        private bool configUnreadable;

        /// <summary>
        /// Compared with the length of the wind vector at the player's block, and only when the
        /// player is above ground and it is not raining.
        /// </summary>
        private const float HighWindThreshold = 0.5f; // wind speed above which only wind-tolerant groups play

        // Fade-in is 15% of each clip's length, kept between MinFadeSeconds and FadeInSeconds.
        private const float FadeInSeconds = 0.35f;
        /// <summary>
        /// Example: a 1 s clip gets 0.15 s of fade; a 4 s clip would get 0.6 s but is held to 0.35
        /// s.
        /// </summary>
        private const float FadeInFraction = 0.15f;
        /// <summary>
        /// Example: a 0.1 s clip would get 0.015 s of fade and is raised to this 0.02 s floor.
        /// </summary>
        private const float MinFadeSeconds = 0.02f;

        // Stretches every group's declared interval so the overall rate stays calm.
        private const float IntervalMultiplier = 1.6f;

        // A location counts as outdoors at skylight >= this; below it the player is under cover.
        private const int OutdoorSkylightMin = 10;

        // Skylight below this means genuinely under a solid layer (cave/basement).
        private const int UndergroundSkylightMax = 3;

        // Volume multiplier applied when under cover: walls and roof muffle sound.
        // Not 0: wildlife still carries faintly through walls.
        private const float EnclosedVolumeMult = 0.4f;

        // ---- Underwater (full immersion) ----
        // Head is in/at the liquid surface (sea level counts as "in the ocean").
        private const float UnderwaterStormMult = 0.35f; // temporal storm: wind isn't muted underwater
        /// <summary>
        /// Length of the fade applied to every live sound when the player goes under or comes up.
        /// </summary>
        private const float UnderwaterFadeSeconds = 0.3f;

        // ---- Near-ocean detection (for requiresOcean groups) ----
        // Position and time of the last scan, so the scan is skipped while the player stays near it.
        private BlockPos oceanCheckedPos;
        /// <summary>
        /// Only meaningful once oceanCheckedPos is set; while that is null, IsOceanNearby always
        /// runs a full scan.
        /// </summary>
        private long oceanCheckedMs = long.MinValue;
        /// <summary>
        /// Cached result, returned while the player stays under OceanRescanDist blocks from
        /// oceanCheckedPos and under OceanRescanMs since the last scan.
        /// </summary>
        private bool oceanNearby;
        private const int OceanRescanMs = 10000;
        /// <summary>
        /// Compared as a squared horizontal distance, so the threshold is 256 in squared blocks.
        /// </summary>
        private const int OceanRescanDist = 16;
        /// <summary>
        /// The grid runs from -48 to +48 on both X and Z.
        /// </summary>
        private const int OceanScanRadius = 48;
        /// <summary>
        /// 96 / 8 + 1 gives 13 samples per axis, hence 169 in total.
        /// </summary>
        private const int OceanScanStep = 8;  // a 13x13 grid = 169 lookups every 10s, ~17/s
        private const int OceanMinSamples = 3; // need a few, so one river stretch can't call it the coast

        // ---- Temporal storm detection ----
        // Looked up once and cached, since it is needed every tick.
        private SystemTemporalStability stabilityCache;
        /// <summary>
        /// Set after the first lookup so a missing stability system is not searched for again; the
        /// cache then stays null and storms always read as inactive.
        /// </summary>
        private bool stabilityLookedUp;

        // ---- Particle-based proximity sound groups ----
        // Looked up once and cached, since it is needed every tick.
        private EntityParticleSystem epsCache;

        // Hard cap on the particle-list walk so a heavy particle load can't cause a hitch.
        private const int ParticleWalkLimit = 5000;

        // Sound positions are rejection-sampled: a candidate inside a fully solid block is discarded, so
        // sound doesn't come out of solid rock. This bounds how many tries are made before falling back
        // to the first candidate.
        private const int PositionAttempts = 6;

        /// <summary>
        /// Keeps this system off the server entirely; every method here assumes a client API.
        /// </summary>
        public override bool ShouldLoad(EnumAppSide side) => side == EnumAppSide.Client;

        /// <summary>
        /// Order matters: groups must exist before LoadUserConfig syncs and applies settings by id,
        /// and the commands and listeners come last so they start with a configured group list.
        /// </summary>
        public override void StartClientSide(ICoreClientAPI api)
        {
            this.capi = api;
            LoadSoundGroups();
            LoadUserConfig();
            RegisterCommands();
            // A group is only tested on a tick after its own NextPlayTime, so a play can start up
            // to about two seconds after it becomes due.
            tickListenerId = capi.Event.RegisterGameTickListener(OnGameTick, 2000);
            // The quarter-second listener notices a dive or surfacing quickly; OnGameTick also
            // calls the same handler directly.
            submergeListenerId = capi.Event.RegisterGameTickListener(OnSubmergeTick, 250);
            // Counted after LoadUserConfig has applied UserEnabled, so the number reflects the
            // saved mutes.
            int muted = soundGroups.Count(sg => !sg.UserEnabled);
            capi.Logger.Notification("[SoundsOfNature] Loaded {0} sound groups ({1} muted by player config).",
                soundGroups.Count, muted);
        }

        /// <summary>
        /// Releases both tick listeners; clips already playing are left to their own callbacks.
        /// </summary>
        public override void Dispose()
        {
            if (capi != null)
            {
                // Only the two tick listeners are unregistered here.
                capi.Event.UnregisterGameTickListener(tickListenerId);
                capi.Event.UnregisterGameTickListener(submergeListenerId);
            }
            // Runs last, after both listeners are gone.
            base.Dispose();
        }

        /// <summary>
        /// Parses every entry of the soundGroups array into a SoundGroup, giving each absent key a
        /// default. A missing asset, a missing array or a parse error leaves the list empty or
        /// partial, and the scheduler then has fewer or no groups to play.
        /// </summary>
        private void LoadSoundGroups()
        {
            // Cleared first so a reload replaces rather than appends; with counts back at zero,
            // clips still playing from before no longer count toward MaxConcurrent.
            soundGroups.Clear();
            activeCounts.Clear();

            try
            {
                // Looked up in the soundsofnature domain; absence only logs a warning and leaves
                // no groups.
                IAsset asset = capi.Assets.TryGet(new AssetLocation("soundsofnature", "config/soundgroups.json"));
                if (asset == null)
                {
                    capi.Logger.Warning("[SoundsOfNature] Could not find soundgroups.json config.");
                    return;
                }

                string json = asset.ToText();
                JObject root = JObject.Parse(json);
                // A root without a soundGroups array returns silently with no groups.
                JArray groups = root["soundGroups"] as JArray;
                if (groups == null) return;

                foreach (JToken group in groups)
                {
                    // The cast throws on a non-object entry; the catch then keeps every group
                    // added before it and drops the rest.
                    JObject sg = (JObject)group;
                    // Absent keys fall back to: interval 10–30 s, volume 0.2–0.4, pitch variance
                    // 0.05, one concurrent clip, burst 1, weight 5, proximity range 12 and
                    // distance 15–50 blocks. Burst bounds below 1 are raised to 1.
                    SoundGroup sound = new SoundGroup
                    {
                        Id = sg["id"]?.ToString() ?? "unknown",
                        Label = sg["label"]?.ToString() ?? "",
                        Sounds = sg["sounds"]?.ToObject<List<string>>() ?? new List<string>(),
                        IntervalMin = sg["intervalSeconds"]?["min"]?.Value<float>() ?? 10f,
                        IntervalMax = sg["intervalSeconds"]?["max"]?.Value<float>() ?? 30f,
                        VolumeMin = sg["volume"]?["min"]?.Value<float>() ?? 0.2f,
                        VolumeMax = sg["volume"]?["max"]?.Value<float>() ?? 0.4f,
                        // Base pitch varies ±PitchVariance per play so the same clip never repeats at
                        // exactly the same pitch. 0 disables.
                        PitchVariance = sg["pitchVariance"]?.Value<float>() ?? 0.05f,
                        MaxConcurrent = sg["maxConcurrent"]?.Value<int>() ?? 1,
                        // A burst plays 1–N layered copies at once, so one group looks natural AND busy.
                        BurstMin = Math.Max(1, sg["burst"]?["min"]?.Value<int>() ?? 1),
                        BurstMax = Math.Max(1, sg["burst"]?["max"]?.Value<int>() ?? 1),
                        // Weight ~5 = baseline spacing; higher fires more often, lower rarer.
                        Weight = sg["weight"]?.Value<int>() ?? 5,
                        PlayUnderground = sg["playUnderground"]?.Value<bool>() ?? false,
                        RequiresOcean = sg["requiresOcean"]?.Value<bool>() ?? false,
                        PlayInHighWind = sg["playInHighWind"]?.Value<bool>() ?? false,
                        DuringTemporalStorm = sg["duringTemporalStorm"]?.Value<bool>() ?? false,
                        ProximityEntities = sg["proximityEntities"]?.ToObject<List<string>>() ?? new List<string>(),
                        ProximityParticleTypes = sg["proximityParticleTypes"]?.ToObject<List<string>>() ?? new List<string>(),
                        ProximityRange = sg["proximityRange"]?.Value<float>() ?? 12f,
                        DistanceMin = sg["distance"]?["min"]?.Value<float>() ?? SoundGroup.DefaultDistanceMin,
                        DistanceMax = sg["distance"]?["max"]?.Value<float>() ?? SoundGroup.DefaultDistanceMax
                    };

                    // Climate conditions
                    JObject conditions = sg["conditions"] as JObject ?? new JObject();
                    // A missing conditions object reads as an empty one. Each absent bound is
                    // permissive: temperature -50 to 60, and rainfall and forest density 0 to 1.
                    sound.TempMin = conditions["temperature"]?["min"]?.Value<float>() ?? -50f;
                    sound.TempMax = conditions["temperature"]?["max"]?.Value<float>() ?? 60f;
                    sound.RainMin = conditions["rainfall"]?["min"]?.Value<float>() ?? 0f;
                    sound.RainMax = conditions["rainfall"]?["max"]?.Value<float>() ?? 1f;
                    sound.ForestMin = conditions["forestDensity"]?["min"]?.Value<float>() ?? 0f;
                    sound.ForestMax = conditions["forestDensity"]?["max"]?.Value<float>() ?? 1f;
                    // An empty time or season list means any slot or season passes, as the
                    // tick gates test Count > 0 first.
                    sound.AllowedTimes = conditions["timeOfDay"]?.ToObject<List<string>>() ?? new List<string>();
                    sound.AllowedSeasons = conditions["seasons"]?.ToObject<List<string>>() ?? new List<string>();

                    // Stagger FIRST plays: otherwise every group becomes eligible at once on spawn and
                    // they all cluster in the first minute. The first play can come anywhere between 0
                    // and the group's maximum interval after join.
                    sound.NextPlayTime = capi.ElapsedMilliseconds + (long)(rng.NextDouble() * sound.IntervalMax * 1000);

                    // Ids are not checked for duplicates: a repeated id shares one activeCounts
                    // entry, and that entry is reset to zero again here.
                    soundGroups.Add(sound);
                    activeCounts[sound.Id] = 0;
                }
            }
            catch (Exception ex)
            {
                // Only the message is logged; groups parsed before the failure stay loaded.
                capi.Logger.Error("[SoundsOfNature] Error loading soundgroups.json: {0}", ex.Message);
            }
        }

        // ===================================================================
        // User config (ModConfig/soundsofnature.json)
        // ===================================================================

        private void LoadUserConfig()
        {
            // A null result is replaced with a fresh default config.
            try
            {
                config = capi.LoadModConfig<SoundsOfNatureConfig>(ConfigFile) ?? new();
                configUnreadable = false;
            }
            catch (Exception ex)
            {
                // Never overwrite a file we could not read — the next save would destroy it.
                capi.Logger.Warning("[SoundsOfNature] Could not read {0} ({1}); using defaults. The file was left untouched.", ConfigFile, ex.Message);
                config = new();
                configUnreadable = true;
                // Still applied, so every group gets its enabled, 1x volume and 1x spacing
                // fallbacks from the empty config.
                ApplyUserConfig();
                return;
            }
            // SyncWith receives every loaded group's id and label and reports whether it altered
            // the config; the file is rewritten only in that case.
            bool changed = config.SyncWith(soundGroups.Select(sg => (sg.Id, sg.Label)));
            ApplyUserConfig();
            // Saved after ApplyUserConfig, whose Clamp has already run, so a rewrite stores
            // clamped values.
            if (changed) SaveUserConfig();
        }

        // A failed or skipped save is a warning, not a crash — the change still applies this session.
        private void SaveUserConfig()
        {
            // Until a reload reads the file, changes stay in this session only.
            if (configUnreadable) { capi.Logger.Warning("[SoundsOfNature] Not saved: {0} could not be read and is left untouched.", ConfigFile); return; }
            // StoreModConfig writes the whole config object to the same file name LoadModConfig
            // reads.
            try { capi.StoreModConfig(config, ConfigFile); }
            catch (Exception ex) { capi.Logger.Warning("[SoundsOfNature] Could not save {0}: {1}", ConfigFile, ex.Message); }
        }

        // Copies the user's per-group settings onto the live soundGroups. Master volume, spacing, and
        // the on/off switch are read live from config every use, so they need no copying.
        private void ApplyUserConfig()
        {
            // Clamp runs before the copy, so the values copied below are the clamped ones.
            config.Clamp();
            foreach (SoundGroup sg in soundGroups)
            {
                // A null entry for this id falls back to enabled, 1x volume and 1x spacing.
                GroupSettings gs = config.ForGroup(sg.Id);
                // UserEnabled is checked in the tick before every other gate, so a muted group
                // never plays there.
                sg.UserEnabled = gs?.Enabled ?? true;
                sg.UserVolume = gs?.Volume ?? 1f;
                sg.UserSpacing = gs?.Spacing ?? 1f;
            }
        }

        // ===================================================================
        // Tick loop
        // ===================================================================

        private void OnGameTick(float dt)
        {
            // The master switch only stops new plays; clips already started run to their end.
            if (!config.Enabled) return;

            EntityPlayer player = capi.World.Player?.Entity;
            if (player == null) return;

            // Block position of the player's feet; every environment reading below is taken here.
            BlockPos pos = player.Pos.AsBlockPos;
            // Three bands follow: sky light 0–2 counts as underground, 3–9 as under cover (volume
            // × 0.4), and 10 or more as outdoors at full volume.
            int skyLight = capi.World.BlockAccessor.GetLightLevel(pos, EnumLightLevelType.MaxTimeOfDayLight);
            bool isUnderground = skyLight < UndergroundSkylightMax;
            // Under cover but not underground: walls and roof muffle the sound.
            float enclosureMult = !isUnderground && skyLight < OutdoorSkylightMin ? EnclosedVolumeMult : 1f;

            // Weather: rain at the player mutes everything but storm groups; high wind mutes all but
            // wind-tolerant groups.
            bool isRaining = false;
            bool isHighWind = false;
            // Underground, the weather is never read, so rain and wind never mute cave groups.
            if (!isUnderground)
            {
                WeatherSystemClient ws = capi.ModLoader.GetModSystem<WeatherSystemClient>(true);
                // This is current precipitation from the client weather system, distinct from the
                // worldgen rainfall used for the rainfall condition below. Above 0.04 counts as
                // raining, and then wind is not checked at all.
                if (ws?.clientClimateCond?.Rainfall > 0.04f) isRaining = true;
                else
                {
                    var wind = capi.World.BlockAccessor.GetWindSpeedAt(pos);
                    // wind may be null — guard to avoid NRE.
                    if (wind != null && wind.Length() > HighWindThreshold) isHighWind = true;
                }
            }

            // Temporal storm config
            bool isTemporalStorm = IsTemporalStormActive();

            // Full immersion: check each tick (cheap block lookup, needed for prompt fade-out).
            OnSubmergeTick(0f);

            // Get climate at player position (current values)
            ClimateCondition climate = capi.World.BlockAccessor.GetClimateAt(pos, EnumGetClimateMode.NowValues, 0);
            // Returning here happens before any group is rescheduled, so groups already due are
            // simply tested again on the next tick.
            if (climate == null) return;

            float temp = climate.Temperature;
            // Rainfall conditions compare the world-generation value at this spot, not today's
            // weather.
            float rain = climate.WorldgenRainfall;

            // Forest density at player position
            float forestDensity = GetForestDensity(pos);

            // Time of day
            double normalizedHour = capi.World.Calendar.HourOfDay / 24.0;
            // HourOfDay / 24 gives the day fraction; 7.2 h becomes 0.3, which falls in the dawn
            // slot.
            string timeSlot = GetTimeOfDaySlot(normalizedHour);

            // Season
            string season = GetSeason(pos);

            // One timestamp for the whole pass, so every due group is compared and rescheduled
            // against the same instant.
            long nowTick = capi.ElapsedMilliseconds;

            foreach (SoundGroup sg in soundGroups)
            {
                // Groups not yet due cost only this comparison.
                if (nowTick < sg.NextPlayTime) continue;

                // Schedule the next play IMMEDIATELY, whatever happens below, so a group that fails a
                // condition waits a full interval instead of being re-tested on every tick until its
                // condition happens to come true.
                ScheduleNext(sg, nowTick);

                // Player muted this group? Checked before any condition, so a mute is absolute.
                if (!sg.UserEnabled)
                    continue;

                // Temporal storm config — mutually exclusive with normal sounds.
                if (isTemporalStorm != sg.DuringTemporalStorm)
                    continue;

                // Temporal storm overrides normal weather restrictions; all other groups are muted by
                // rain, high wind (unless wind-tolerant) and being underwater.
                if (!sg.DuringTemporalStorm)
                {
                    if (isRaining) continue;
                    if (isHighWind && !sg.PlayInHighWind) continue;
                    if (submerged) continue;
                }

                // Hard cap on simultaneous sounds for this group.
                int currentActive = activeCounts.GetValueOrDefault(sg.Id, 0);
                // A group with MaxConcurrent of 0 or less never plays from the tick, since the
                // count is never negative.
                if (currentActive >= sg.MaxConcurrent)
                    continue;

                // Particle proximity groups anchor to nearby particles rather than the player, from
                // anywhere on the surface. Entity-proximity groups target specific entities.
                bool hasProximity = sg.ProximityEntities.Count > 0 || sg.ProximityParticleTypes.Count > 0;

                // Cave vs surface gating — temporal storms and proximity groups bypass this.
                if (!hasProximity && !sg.DuringTemporalStorm)
                {
                    // Plain groups play on one side of the line only: PlayUnderground true means
                    // underground only, false means above ground only.
                    if (isUnderground && !sg.PlayUnderground) continue;
                    if (!isUnderground && sg.PlayUnderground) continue;
                }

                // Climate checks
                if (temp < sg.TempMin || temp > sg.TempMax) continue;
                // Bounds are inclusive, so a value equal to a min or max passes.
                if (rain < sg.RainMin || rain > sg.RainMax) continue;
                if (forestDensity < sg.ForestMin || forestDensity > sg.ForestMax) continue;

                // Time of day / seasons
                if (sg.AllowedTimes.Count > 0 && !sg.AllowedTimes.Contains(timeSlot)) continue;
                // List.Contains is an exact, case-sensitive match against the lowercase names from
                // GetTimeOfDaySlot and GetSeason.
                if (sg.AllowedSeasons.Count > 0 && !sg.AllowedSeasons.Contains(season)) continue;

                // Checked after all cheaper gates, since it may run the 169-lookup scan; its
                // result is cached for later groups in the same tick.
                if (sg.RequiresOcean && !IsOceanNearby(pos, nowTick)) continue;

                // Proximity groups play at a random matching particle in range.
                Vec3d anchorPos = null;
                if (hasProximity)
                {
                    // Particle anchors are tried before entities.
                    if (sg.ProximityParticleTypes.Count > 0)
                    {
                        anchorPos = FindNearbyParticlePos(player.Pos.XYZ, sg);
                    }

                    // No particle in range — fall back to a nearby entity's position (e.g. birds
                    // as the source of bird-song).
                    if (anchorPos == null && sg.ProximityEntities.Count > 0)
                    {
                        // Only reached when no matching particle was found or the group lists no
                        // particle types.
                        Entity entity = FindNearbyEntity(player.Pos.XYZ, sg);
                        // The anchor is raised by half the selection box height above the entity's
                        // feet, placing the sound near its middle.
                        if (entity != null) anchorPos = entity.Pos.XYZ.Add(0, entity.SelectionBox.Y2 * 0.5, 0);
                    }

                    // No particle in range, and no listed entity nearby.
                    if (anchorPos == null) continue;
                }

                // Play the sound. Temporal storm sounds play at full volume; everything else is
                // muffled when the listener is under cover.
                PlayRandomSound(sg, sg.DuringTemporalStorm ? 1f : enclosureMult, anchorPos);
            }
        }

        // ---------------------------------------------------------------
        // Helpers
        // ---------------------------------------------------------------

        // Samples the map region: region coords use RegionSize, and the position within the region
        // is a normalized 0–1 fraction.
        private float GetForestDensity(BlockPos pos)
        {
            // Reads the forest map of the region containing the block and returns its value as
            // 0–1.
            IBlockAccessor ba = capi.World.BlockAccessor;
            int regionSize = ba.RegionSize;
            // Integer division picks the region; with a RegionSize of 512, X 1300 lies in region
            // 2.
            IMapRegion mapRegion = ba.GetMapRegion(pos.X / regionSize, pos.Z / regionSize);
            // An unloaded region or empty map reads as 0, so groups with a forestDensity minimum
            // above 0 cannot pass.
            if (mapRegion?.ForestMap == null || mapRegion.ForestMap.Size == 0) return 0;

            // With RegionSize 512, X 1300 gives 1300 / 512 = 2.539, and % 1 leaves 0.539 as the
            // position inside the region.
            float xFrac = (float)(pos.X / (double)regionSize % 1);
            float zFrac = (float)(pos.Z / (double)regionSize % 1);
            int raw = mapRegion.ForestMap.GetUnpaddedColorLerpedForNormalizedPos(xFrac, zFrac);
            // Dividing by 255 puts the byte-range map value on the same 0–1 scale as the
            // forestDensity bounds.
            return raw / 255f;
        }

        /// <summary>
        /// Reports whether at least OceanMinSamples saltwater fluid blocks lie at one height on a
        /// coarse grid around the player. ShowStatus calls it too, sharing and refreshing the same
        /// cache.
        /// </summary>
        private bool IsOceanNearby(BlockPos playerPos, long now)
        {
            // Re-sample only every OceanRescanMs or after moving OceanRescanDist — the grid scan is
            // 169 lookups, so per-tick sampling would be pointless load.
            if (oceanCheckedPos != null && now - oceanCheckedMs < OceanRescanMs)
            {
                // Only horizontal movement matters: moving 10 on X and 12 on Z gives 244, under
                // 256, so the cached answer stands.
                int movedX = playerPos.X - oceanCheckedPos.X;
                int movedZ = playerPos.Z - oceanCheckedPos.Z;
                if (movedX * movedX + movedZ * movedZ < OceanRescanDist * OceanRescanDist)
                    return oceanNearby;
            }

            oceanCheckedMs = now;
            // The copy fixes the reference point regardless of what later happens to playerPos.
            oceanCheckedPos = playerPos.Copy();
            // Cleared before scanning, so a scan that finds too few samples caches false.
            oceanNearby = false;

            IBlockAccessor ba = capi.World.BlockAccessor;
            BlockPos check = playerPos.Copy();
            // Only this single height, SeaLevel - 1, is sampled; fluid above or below it is not
            // seen.
            check.Y = capi.World.SeaLevel - 1;

            // Require several saltwater samples across the grid rather than one, so a single stray
            // patch doesn't count as the coast.
            int found = 0;
            // Both loops include their end value, so dx and dz take -48, -40, … , +48.
            for (int dx = -OceanScanRadius; dx <= OceanScanRadius; dx += OceanScanStep)
            {
                for (int dz = -OceanScanRadius; dz <= OceanScanRadius; dz += OceanScanStep)
                {
                    check.X = playerPos.X + dx;
                    check.Z = playerPos.Z + dz;
                    // Sea blocks are the fluids whose code path starts with "saltwater".
                    Block block = ba.GetBlock(check, BlockLayersAccess.Fluid);
                    // ++found only runs for saltwater blocks, so the scan returns as soon as the
                    // third match is seen instead of finishing the grid.
                    if (block?.Code != null && block.Code.Path.StartsWithOrdinal("saltwater") && ++found >= OceanMinSamples)
                    {
                        oceanNearby = true;
                        return true;
                    }
                }
            }
            return false;
        }

        private bool IsTemporalStormActive()
        {
            // First call only: the lookup result, even null, is cached for every later call.
            if (!stabilityLookedUp)
            {
                stabilityCache = capi.ModLoader.GetModSystem<SystemTemporalStability>(true);
                stabilityLookedUp = true;
            }
            // A missing system or missing StormData both read as no storm.
            return stabilityCache?.StormData?.nowStormActive == true;
        }

        /// <summary>
        /// Walks the shared particle list for live EntityParticles whose class name equals or ends
        /// with a wanted name and that lie within ProximityRange. Each match is equally likely to
        /// be returned, as a new Vec3d copy; null means no match.
        /// </summary>
        private Vec3d FindNearbyParticlePos(Vec3d playerPos, SoundGroup sg)
        {
            // Unlike the storm lookup, a null result is retried on every call until the system is
            // found.
            if (epsCache == null)
                epsCache = capi.ModLoader.GetModSystem<EntityParticleSystem>(true);
            if (epsCache == null) return null;

            double rangeSq = sg.ProximityRange * sg.ProximityRange;
            int seen = 0;
            Vec3d chosen = null;

            try
            {
                ParticleBase particle = epsCache.FirstAlive;
                // steps++ < limit tests before incrementing, so at most ParticleWalkLimit
                // particles are visited along the Next links.
                for (int steps = 0; particle != null && steps++ < ParticleWalkLimit; particle = particle.Next)
                {
                    if (particle is not EntityParticle ep || !ep.Alive) continue;

                    // Matching is on the runtime class name, so a wanted name Foo matches both a
                    // class Foo and a class BarFoo.
                    string typeName = ep.GetType().Name;
                    bool match = false;
                    foreach (string wanted in sg.ProximityParticleTypes)
                    {
                        if (typeName == wanted || typeName.EndsWith(wanted, StringComparison.Ordinal))
                        {
                            match = true;
                            break;
                        }
                    }
                    if (!match || ep.Position == null) continue;
                    // Squared distances are compared, avoiding a square root for every particle.
                    if (ep.Position.SquareDistanceTo(playerPos) > rangeSq) continue;

                    // Reservoir-sample one match rather than collecting a list: arbitrary order.
                    seen++;
                    // The k-th match replaces the choice with probability 1/k; with three matches
                    // each ends up chosen with chance 1/3.
                    if (rng.Next(seen) == 0)
                        chosen = new Vec3d(ep.Position.X, ep.Position.Y, ep.Position.Z);
                }
            }
            catch (Exception ex)
            {
                // Read-only walk of another system's list: a mid-frame mutation must cost us this
                // tick's pick, never the whole mod system.
                capi.Logger.Debug("[SoundsOfNature] Particle scan aborted: {0}", ex.Message);
            }

            // If the walk threw partway through, a match chosen before the exception is still
            // returned.
            return chosen;
        }

        /// <summary>
        /// Returns a random live entity within ProximityRange, both horizontally and vertically,
        /// whose code matches any wildcard pattern in ProximityEntities, or null when none does.
        /// </summary>
        private Entity FindNearbyEntity(Vec3d playerPos, SoundGroup sg)
        {
            Entity[] entities = capi.World.GetEntitiesAround(
                playerPos, sg.ProximityRange, sg.ProximityRange,
                (Entity e) =>
                {
                    if (e == null || !e.Alive) return false;
                    // The code's string form is what the patterns are matched against; an entity
                    // without a code never matches.
                    string code = e.Code?.ToString();
                    if (string.IsNullOrEmpty(code)) return false;
                    foreach (string pattern in sg.ProximityEntities)
                    {
                        if (WildcardUtil.Match(pattern, code)) return true;
                    }
                    return false;
                });

            if (entities.Length == 0) return null;
            // Each matching entity is equally likely.
            return entities[rng.Next(entities.Length)];
        }

        // Reschedules this group's next eligibility window. Weight ~5 is the baseline; below 5 the gap
        // lengthens (rare), above it shortens (frequent).
        private void ScheduleNext(SoundGroup sg, long now)
        {
            // Weight 5 gives factor 1, 10 gives 0.5 and 1 gives 5. Weights above 25 stop at 0.2;
            // weight 0 divides to infinity and is clamped to 5; a negative weight gives a negative
            // factor, clamped up to 0.2.
            float weightFactor = Math.Clamp(5f / sg.Weight, 0.2f, 5f);
            // Example: interval 10–30 s drawing 20, weight 5, and user and global spacing 1 give
            // 20 × 1 × 1.6 = 32 s until the group is due again.
            float interval = (sg.IntervalMin + (float)(rng.NextDouble() * (sg.IntervalMax - sg.IntervalMin)))
                             * weightFactor * IntervalMultiplier * sg.UserSpacing * config.GlobalSpacing;
            // Milliseconds since client start, the same clock as capi.ElapsedMilliseconds compared
            // in OnGameTick.
            sg.NextPlayTime = now + (long)(interval * 1000);
        }

        /// <summary>
        /// Plays a burst of clips for one group, sized from BurstMin..BurstMax and cut to the free
        /// concurrency slots. With ignoreConcurrency, used by the play command, headroom is
        /// MaxConcurrent (at least 1) and active clips are not counted.
        /// </summary>
        private void PlayRandomSound(SoundGroup sg, float enclosureMult, Vec3d overridePos = null, bool ignoreConcurrency = false)
        {
            if (sg.Sounds.Count == 0) return;

            // A burst layers several copies of the group's sound at once — bugs and chirps come in
            // clusters, and one isolated clip repeating reads as a sampler. Capped by the group's
            // concurrency headroom, because MaxConcurrent stays the hard limit on what can sound at once.
            int headroom = ignoreConcurrency
                ? Math.Max(1, sg.MaxConcurrent)
                : sg.MaxConcurrent - activeCounts.GetValueOrDefault(sg.Id, 0);
            if (headroom <= 0) return;

            // Reversed bounds are tolerated by sorting them here.
            int burstLow = Math.Min(sg.BurstMin, sg.BurstMax);
            int burstHigh = Math.Max(sg.BurstMin, sg.BurstMax);
            // Random.Next excludes its upper bound, hence + 1: a burst of 2–4 draws 2, 3 or 4.
            int burst = burstHigh > 1 ? rng.Next(burstLow, burstHigh + 1) : 1;
            // MaxConcurrent 3 with 2 active leaves headroom 1, so a drawn burst of 4 becomes a
            // single clip.
            burst = Math.Clamp(burst, 1, headroom);

            // Each copy draws its own clip, volume, pitch and, when not anchored, position;
            // anchored copies all sound at overridePos.
            for (int i = 0; i < burst; i++)
                PlayOneSound(sg, enclosureMult, overridePos);
        }

        // Rejection-samples a position within the group's distance band that is not inside a fully
        // solid block. Each retry shrinks the reach, pulling later attempts closer to the player; if
        // none qualifies, the first candidate is used.
        private Vec3d PickOpenPositionNear(Vec3d playerPos, SoundGroup sg)
        {
            IBlockAccessor ba = capi.World.BlockAccessor;
            Vec3d fallback = null;
            // Bounds are sorted and the near edge is at least 1 block; a file giving distance
            // 50..15 still yields 15..50.
            double minDistance = Math.Max(1d, Math.Min(sg.DistanceMin, sg.DistanceMax));
            double maxDistance = Math.Max(minDistance, Math.Max(sg.DistanceMin, sg.DistanceMax));
            // Vertical spread is a fifth of the far edge, held to 2–10 blocks: a far edge of 50
            // gives 10 and one of 5 gives 2.
            double verticalSpan = Math.Clamp(maxDistance * 0.2, 2d, 10d);

            for (int i = 0; i < PositionAttempts; i++)
            {
                double yaw = rng.NextDouble() * Math.PI * 2;
                // Attempts 0, 1, 2, … give shrink 1, 0.5, 0.25, …, scaling only the part beyond
                // minDistance, so a candidate is never nearer than minDistance horizontally.
                double shrink = Math.Pow(0.5, i);
                double horizontal = minDistance + (maxDistance - minDistance) * rng.NextDouble() * shrink;

                // The vertical offset spans -0.2 to +0.8 of verticalSpan times shrink; with span
                // 10 the first try lands between 2 blocks below and 8 above the player.
                Vec3d candidate = new Vec3d(
                    playerPos.X + Math.Cos(yaw) * horizontal,
                    // A little vertical variation so the sound isn't always at the player's feet level.
                    playerPos.Y + (rng.NextDouble() * verticalSpan - verticalSpan * 0.2) * shrink,
                    playerPos.Z + Math.Sin(yaw) * horizontal
                );
                // Only the first candidate is kept as the fallback, even if it lies inside solid
                // rock.
                if (fallback == null) fallback = candidate;

                BlockPos candidateBlock = new BlockPos(
                    (int)Math.Floor(candidate.X), (int)Math.Floor(candidate.Y), (int)Math.Floor(candidate.Z), 0);
                Block block = ba.GetBlock(candidateBlock);
                // A null block, or one not solid on all its sides, accepts the candidate at once.
                if (block == null || !block.SideSolid.All) return candidate;
            }

            return fallback;
        }

        // ===================================================================
        // Playback
        // ===================================================================

        private void PlayOneSound(SoundGroup sg, float enclosureMult, Vec3d overridePos = null)
        {
            if (sg.Sounds.Count == 0) return;

            // Clip paths from the group are resolved in the soundsofnature asset domain.
            string soundPath = sg.Sounds[rng.Next(sg.Sounds.Count)];
            AssetLocation loc = new AssetLocation("soundsofnature", soundPath);

            // Randomise volume WITHIN the group's configured min–max, then apply the player's and the
            // enclosure multipliers.
            float fullVolume = (sg.VolumeMin + (float)rng.NextDouble() * (sg.VolumeMax - sg.VolumeMin))
                               * sg.UserVolume * config.MasterVolume * enclosureMult;
            // fullVolume excludes the underwater factor so OnSubmergeTick can rescale from it
            // later. Example: range 0.2–0.4 drawing 0.3, user 1, master 1.5 and enclosure 0.4 give
            // 0.18; a non-storm group then gets 0 while submerged. Pitch below varies by up to
            // ±PitchVariance and is held to 0.25–4.
            float volume = fullVolume * UnderwaterMult(sg.DuringTemporalStorm);
            // Scale pitch around the authored (clip-matched) value: 1 + u*(-p..+p).
            float pitch = Math.Clamp(1f + (float)(rng.NextDouble() * 2 - 1) * sg.PitchVariance, 0.25f, 4f);

            // An anchored proximity clip sounds exactly at its anchor; every other clip gets a
            // sampled open spot around the player.
            Vec3d pos;
            if (overridePos != null)
            {
                pos = overridePos;
            }
            else
            {
                // Uses the player entity without a null check; the tick path has already confirmed
                // it exists before reaching here.
                pos = PickOpenPositionNear(capi.World.Player.Entity.Pos.XYZ, sg);
            }

            // Claim the slot BEFORE loading, so overlapping plays can't each see a stale count and
            // exceed the cap.
            activeCounts[sg.Id] = activeCounts.GetValueOrDefault(sg.Id, 0) + 1;

            try
            {
                // DisposeOnFinish is false because the timed callback below both disposes the clip
                // and releases its slot; Range 64 is the audible range handed to the engine.
                SoundParams sp = new SoundParams
                {
                    Location = loc,
                    Position = new Vec3f((float)pos.X, (float)pos.Y, (float)pos.Z),
                    ShouldLoop = false,
                    DisposeOnFinish = false,
                    Pitch = pitch,
                    Volume = volume,
                    Range = 64f,
                    SoundType = EnumSoundType.Sound
                };

                ILoadedSound sound = capi.World.LoadSound(sp);
                // A null load returns before any callback is registered, so the slot must be
                // refunded here.
                if (sound == null)
                {
                    // Nothing loaded: refund the slot.
                    activeCounts[sg.Id] = Math.Max(0, activeCounts.GetValueOrDefault(sg.Id, 0) - 1);
                    return;
                }

                // A soft fade-in masks any click at the start of the clip. Scaled to the clip length so
                // short files aren't all fade and no sustain.
                float fadeIn = Math.Clamp(sound.SoundLengthSeconds * FadeInFraction, MinFadeSeconds, FadeInSeconds);

                // Silent before Start() so there is never a frame at full volume — then ramp up.
                sound.SetVolume(0.0001f);
                // The clip starts at the near-silent volume set just before, so the fade below
                // begins from silence.
                sound.Start();
                // A target of 0, the case for non-storm clips while submerged, keeps the clip
                // silent for its whole run.
                sound.FadeTo(volume, fadeIn, null);

                // The volume before underwater scaling and the storm flag are the two inputs
                // OnSubmergeTick needs to re-target this clip.
                LiveSound live = new LiveSound { Sound = sound, BaseVolume = fullVolume, IsStorm = sg.DuringTemporalStorm };
                liveSounds.Add(live);

                if (logPlays)
                {
                    // A distance of -1 in the log line means the player entity was absent.
                    double dist = capi.World.Player?.Entity != null
                        ? pos.DistanceTo(capi.World.Player.Entity.Pos.XYZ) : -1;
                    capi.Logger.Notification(
                        "[SoundsOfNature] play {0} clip={1} vol={2:0.###} pitch={3:0.##} dist={4:0.#} len={5:0.##}s",
                        sg.Id, soundPath, volume, pitch, dist, sound.SoundLengthSeconds);
                }

                // Decrement (and unregister from the submerge list) when the clip ends, so MaxConcurrent
                // limits simultaneous sounds and entries don't accumulate.
                float len = sound.SoundLengthSeconds;
                // The callback fires 500 ms after the clip's reported end, e.g. 2.4 s gives 2900
                // ms; a length of 0 or less falls back to 6000 ms.
                int delayMs = len > 0 ? (int)(len * 1000) + 500 : 6000;
                // The closure releases by sg.Id and floors at zero, so counts reset by a reload
                // are not driven negative.
                capi.Event.RegisterCallback((_) =>
                {
                    activeCounts[sg.Id] = Math.Max(0, activeCounts.GetValueOrDefault(sg.Id, 0) - 1);
                    liveSounds.Remove(live);
                    // The IsDisposed check keeps the callback from disposing a clip twice.
                    if (!sound.IsDisposed) sound.Dispose();
                }, delayMs);
            }
            catch (Exception ex)
            {
                capi.Logger.Debug("[SoundsOfNature] Could not play sound {0}: {1}", soundPath, ex.Message);
                // Any exception after the slot was claimed, including one from Start or FadeTo,
                // returns the slot here.
                activeCounts[sg.Id] = Math.Max(0, activeCounts.GetValueOrDefault(sg.Id, 0) - 1); // refund the slot
            }
        }

        // ===================================================================
        // Submerge detection (full immersion)
        // ===================================================================

        // The liquid level (1–7) gives the filled fraction of the block; submerged = head below that
        // surface.
        private bool IsHeadSubmerged(Entity player)
        {
            // The feet Y plus the eye offset gives the head height tested against the liquid
            // surface.
            double headY = player.Pos.Y + player.LocalEyePos.Y;
            BlockPos pos = new BlockPos((int)Math.Floor(player.Pos.X), (int)Math.Floor(headY),
                                        (int)Math.Floor(player.Pos.Z), player.Pos.Dimension);
            Block block = capi.World.BlockAccessor.GetBlock(pos, BlockLayersAccess.Fluid);
            // Only the fluid layer is read, so a solid block at head height never counts as
            // submerged.
            if (block == null || !block.IsLiquid()) return false;
            // Level 7 fills the block; level 4 puts the surface at 0.571, so a head 0.5 into the
            // block is submerged and one at 0.6 is not. Levels below 1 are treated as 1.
            double surfaceY = Math.Max(1, block.LiquidLevel) / 7.0;
            return headY - pos.Y < surfaceY;
        }

        private float UnderwaterMult(bool isStorm)
        {
            // Out of liquid, every group plays at its unscaled volume.
            if (!submerged) return 1f;
            // Submerged, storm clips keep 35% and all others drop to silence.
            return isStorm ? UnderwaterStormMult : 0f;
        }

        // Frequent tick (4/sec): keeps the is-submerged state and fades live sounds on a transition.
        private void OnSubmergeTick(float dt)
        {
            EntityPlayer player = capi.World.Player?.Entity;
            if (player == null) return;

            // Nothing else runs unless the state changed, so most calls cost one block lookup.
            bool headSubmerged = IsHeadSubmerged(player);
            if (headSubmerged == submerged) return;
            // The flag is updated before the loop so UnderwaterMult below reads the new state.
            submerged = headSubmerged;

            // Re-target every live sound: storms keep 35%, wildlife fades to silence (then stops).
            foreach (LiveSound live in liveSounds)
            {
                // Clips whose sound has already been disposed are skipped.
                if (live.Sound.IsDisposed) continue;
                float vol = live.BaseVolume * UnderwaterMult(live.IsStorm);
                // For a zero target, the completion callback pins the volume at exactly 0, but
                // only if the player is still submerged when the fade ends, so surfacing mid-fade
                // is not overridden.
                live.Sound.FadeTo(vol, UnderwaterFadeSeconds, vol > 0
                    ? null
                    : s => { if (submerged && !s.IsDisposed) s.SetVolume(0); });
            }
        }

        // ===================================================================
        // Time & Season
        // ===================================================================

        // Fraction of day: Dawn 0.20→0.35, Morning 0.35→0.50, Midday 0.50→0.65, Afternoon 0.65→0.75,
        // Dusk 0.75→0.85, Night = the rest (0.85→0.20, wrapping midnight).
        private string GetTimeOfDaySlot(double normalizedHour)
        {
            // Wrap into [0, 1) before comparing.
            if (normalizedHour < 0) normalizedHour += 1;
            // The two wraps only bring a value one step outside 0–1 back into range.
            if (normalizedHour >= 1) normalizedHour -= 1;

            // Each slot includes its lower bound and excludes its upper, so exactly 0.35 is
            // morning and exactly 0.85 is night.
            if (normalizedHour >= 0.20 && normalizedHour < 0.35) return "dawn";
            if (normalizedHour >= 0.35 && normalizedHour < 0.50) return "morning";
            if (normalizedHour >= 0.50 && normalizedHour < 0.65) return "midday";
            if (normalizedHour >= 0.65 && normalizedHour < 0.75) return "afternoon";
            // Any fraction from 0.85 through midnight up to just below 0.20 falls through to
            // night.
            if (normalizedHour >= 0.75 && normalizedHour < 0.85) return "dusk";
            return "night";
        }

        private string GetSeason(BlockPos pos)
        {
            IGameCalendar cal = capi.World.Calendar;
            EnumSeason season = cal.GetSeason(pos);
            // Fall maps to "autumn", so season lists in the groups file must use that word; any
            // other enum value reads as spring.
            return season switch
            {
                EnumSeason.Spring => "spring",
                EnumSeason.Summer => "summer",
                EnumSeason.Fall => "autumn",
                EnumSeason.Winter => "winter",
                _ => "spring"
            };
        }

        // ===================================================================
        // Commands: .son <subcommand>
        // ===================================================================

        private void RegisterCommands()
        {
            // Parsers build the typed arguments that handlers read back by index from args.
            var parsers = capi.ChatCommands.Parsers;
            // Registers .son with all its subcommands; every handler that changes a setting saves
            // the file immediately through SaveUserConfig.
            capi.ChatCommands.Create("son")
                .WithDescription("Sounds of Nature controls")
                .BeginSubCommand("on")
                    .WithDescription("Enable ambient sounds")
                    .HandleWith(_ => { config.Enabled = true; SaveUserConfig(); return TextCommandResult.Success("[SoundsOfNature] Enabled."); })
                .EndSubCommand()
                .BeginSubCommand("off")
                    .WithDescription("Disable ambient sounds")
                    .HandleWith(_ => { config.Enabled = false; SaveUserConfig(); return TextCommandResult.Success("[SoundsOfNature] Disabled."); })
                .EndSubCommand()
                .BeginSubCommand("vol").WithAlias("volume")
                    .WithDescription("Set master volume (0.0 - 2.0)")
                    .WithArgs(parsers.Float("level"))
                    .HandleWith(args => OnCmdVolume(args))
                .EndSubCommand()
                .BeginSubCommand("reload")
                    .WithDescription("Reload soundgroups.json and your ModConfig settings")
                    .HandleWith(_ =>
                    {
                        // Same order as at startup, so the config syncs against the new ids;
                        // reloading also re-staggers every group's first play.
                        LoadSoundGroups();
                        LoadUserConfig();
                        return TextCommandResult.Success($"[SoundsOfNature] Reloaded {soundGroups.Count} sound groups and {ConfigFile}.");
                    })
                .EndSubCommand()
                .BeginSubCommand("status")
                    .WithDescription("Show current ambient state")
                    .HandleWith(_ => { ShowStatus(); return TextCommandResult.Success(""); })
                .EndSubCommand()
                .BeginSubCommand("nearby")
                    .WithDescription("List nearby entities")
                    .WithArgs(parsers.OptionalFloat("radius", 30f))
                    .HandleWith(args => { ShowNearbyEntities((float)args[0]); return TextCommandResult.Success(""); })
                .EndSubCommand()
                .BeginSubCommand("play")
                    .WithDescription("Force-play a sound group now, ignoring all conditions (testing). No arg = list group ids")
                    .WithArgs(parsers.OptionalWord("groupId"))
                    .HandleWith(args => OnCmdPlay(args[0] as string))
                .EndSubCommand()
                .BeginSubCommand("log")
                    .WithDescription("Toggle a log line for every sound that plays (for diagnosing silence)")
                    .HandleWith(_ => { logPlays = !logPlays; return TextCommandResult.Success("[SoundsOfNature] Play logging " + (logPlays ? "ON — see client-main.log" : "OFF") + "."); })
                .EndSubCommand()
                .BeginSubCommand("groups").WithAlias("list")
                    .WithDescription("List every sound group id, its label, and your current settings for it")
                    .HandleWith(_ => { ShowGroups(); return TextCommandResult.Success(""); })
                .EndSubCommand()
                .BeginSubCommand("mute")
                    .WithDescription("Silence one sound group, e.g. .son mute cicadas (or 'all')")
                    .WithArgs(parsers.Word("groupId"))
                    .HandleWith(args => OnCmdMute(args, unmute: false))
                .EndSubCommand()
                .BeginSubCommand("unmute")
                    .WithDescription("Un-silence one sound group, e.g. .son unmute cicadas (or 'all')")
                    .WithArgs(parsers.Word("groupId"))
                    .HandleWith(args => OnCmdMute(args, unmute: true))
                .EndSubCommand()
                .BeginSubCommand("gvol").WithAlias("groupvol")
                    .WithDescription("Volume multiplier for one group, 0.0-2.0. e.g. .son gvol cicadas 0.3")
                    .WithArgs(parsers.Word("groupId"), parsers.Float("multiplier"))
                    .HandleWith(args => OnCmdGroupVolume(args))
                .EndSubCommand()
                .BeginSubCommand("gspace").WithAlias("groupspacing")
                    .WithDescription("How much rarer one group should be, 0.1-20. 3 = a third as often. e.g. .son gspace cicadas 3")
                    .WithArgs(parsers.Word("groupId"), parsers.Float("multiplier"))
                    .HandleWith(args => OnCmdGroupSpacing(args))
                .EndSubCommand()
                .BeginSubCommand("space").WithAlias("spacing")
                    .WithDescription("How much rarer ALL sounds should be, 0.1-20. 2 = everything half as often")
                    .WithArgs(parsers.Float("multiplier"))
                    .HandleWith(args => OnCmdGlobalSpacing(args))
                .EndSubCommand()
                .BeginSubCommand("reset")
                    .WithDescription("Restore default settings for one group, or 'all' for everything")
                    .WithArgs(parsers.OptionalWord("groupId"))
                    .HandleWith(args => OnCmdReset(args))
                .EndSubCommand()
                .BeginSubCommand("config")
                    .WithDescription("Show where your settings file lives and what's currently overridden")
                    .HandleWith(_ => { ShowConfig(); return TextCommandResult.Success(""); })
                .EndSubCommand();
        }

        private TextCommandResult OnCmdVolume(TextCommandCallingArgs args)
        {
            // The float parser supplies the value, and the handler checks the 0–2 range itself.
            float vol = (float)args[0];
            // Both ends are inclusive, so 0 and 2 are accepted.
            if (vol < SoundsOfNatureConfig.MinVolume || vol > SoundsOfNatureConfig.MaxVolume) return TextCommandResult.Error("[SoundsOfNature] Usage: .son vol <0.0 to 2.0>");
            config.MasterVolume = vol;
            SaveUserConfig();
            return TextCommandResult.Success($"[SoundsOfNature] Master volume set to {config.MasterVolume:F1}x (saved to {ConfigFile})");
        }

        // Force-plays a group regardless of weather/time/season/distance. Needs no time advance,
        // ocean, storm, or wind.
        private TextCommandResult OnCmdPlay(string id)
        {
            // With no argument, only the sorted list of ids is returned.
            if (string.IsNullOrEmpty(id))
            {
                string all = string.Join(", ", soundGroups.OrderBy(sg => sg.Id).Select(sg => sg.Id));
                return TextCommandResult.Success("[SoundsOfNature] Usage: .son play <groupId>\nGroups: " + all);
            }

            // Id lookup ignores case, so "Cicadas" and "cicadas" find the same group.
            SoundGroup sg = soundGroups.FirstOrDefault(sg => sg.Id.Equals(id, StringComparison.OrdinalIgnoreCase));
            if (sg == null)
                return TextCommandResult.Error("[SoundsOfNature] Unknown group '" + id + "'. Run .son play with no argument to list groups.");

            // Skips every gate and the active count and leaves NextPlayTime untouched, but burst
            // sizing still applies and PlayOneSound still applies underwater muting; the
            // under-cover factor is fixed at 1.
            PlayRandomSound(sg, enclosureMult: 1f, ignoreConcurrency: true);
            return TextCommandResult.Success($"[SoundsOfNature] Playing '{sg.Id}' — {sg.Label} ({sg.Sounds.Count} clips, random pick).");
        }

        /// <summary>
        /// Exact id match first, ignoring case; on failure builds an error that suggests up to six
        /// ids whose id or label contains the typed text.
        /// </summary>
        private bool TryResolveGroup(string id, out SoundGroup group, out TextCommandResult error)
        {
            group = soundGroups.FirstOrDefault(sg => sg.Id.Equals(id, StringComparison.OrdinalIgnoreCase));
            // On success the out error is null and must not be used.
            if (group != null) { error = null; return true; }

            // Suggest near-misses: a mistyped id and a wrong guess look identical otherwise.
            List<string> similar = soundGroups
                .Where(sg => sg.Id.Contains(id, StringComparison.OrdinalIgnoreCase)
                             || sg.Label.Contains(id, StringComparison.OrdinalIgnoreCase))
                .Select(sg => sg.Id)
                .Take(6)
                .ToList();
            // Without any near-miss, the hint points to the groups listing.
            string hint = similar.Count > 0 ? "Did you mean: " + string.Join(", ", similar) + "?" : "Run .son groups to see every id.";
            error = TextCommandResult.Error("[SoundsOfNature] No sound group called '" + id + "'. " + hint);
            return false;
        }

        private TextCommandResult OnCmdMute(TextCommandCallingArgs args, bool unmute)
        {
            string id = (string)args[0];
            string verb = unmute ? "Unmuted" : "Muted";

            // "all" is reserved: a group whose id is "all" cannot be muted or unmuted singly by
            // this command.
            if (id.Equals("all", StringComparison.OrdinalIgnoreCase))
            {
                foreach (SoundGroup sg in soundGroups)
                    config.GetOrAdd(sg.Id, sg.Label).Enabled = unmute;
                // Copies the change onto the live groups at once; the scheduler reads UserEnabled
                // from them, not from config.
                ApplyUserConfig();
                SaveUserConfig();
                return TextCommandResult.Success($"[SoundsOfNature] {verb} all {soundGroups.Count} sound groups.");
            }

            if (!TryResolveGroup(id, out SoundGroup group, out TextCommandResult error)) return error;

            config.GetOrAdd(group.Id, group.Label).Enabled = unmute;
            ApplyUserConfig();
            SaveUserConfig();
            return TextCommandResult.Success($"[SoundsOfNature] {verb} '{group.Id}' ({group.Label}). Saved.");
        }

        private TextCommandResult OnCmdGroupVolume(TextCommandCallingArgs args)
        {
            string id = (string)args[0];
            float multiplier = (float)args[1];

            // Checked before the id is resolved, so a bad number is reported even for an unknown
            // group.
            if (multiplier < SoundsOfNatureConfig.MinVolume || multiplier > SoundsOfNatureConfig.MaxVolume)
                return TextCommandResult.Error($"[SoundsOfNature] Volume multiplier must be between {SoundsOfNatureConfig.MinVolume:0.##} and {SoundsOfNatureConfig.MaxVolume:0.##}. Usage: .son gvol <groupId> 0.3");

            if (!TryResolveGroup(id, out SoundGroup group, out TextCommandResult error)) return error;

            // Multiplies the group's own authored volume range rather than replacing it, so a quiet
            // group stays quieter than a loud one at the same multiplier.
            GroupSettings settings = config.GetOrAdd(group.Id, group.Label);
            settings.Volume = multiplier;
            ApplyUserConfig();
            SaveUserConfig();

            // Exactly 0 is accepted and merely adds a hint about muting.
            string note = multiplier == 0f ? " (silent — .son mute is the tidier way to do that)" : "";
            return TextCommandResult.Success($"[SoundsOfNature] '{group.Id}' ({group.Label}) volume set to {multiplier:0.##}x{note}. Saved.");
        }

        private TextCommandResult OnCmdGroupSpacing(TextCommandCallingArgs args)
        {
            string id = (string)args[0];
            float multiplier = (float)args[1];

            if (multiplier < SoundsOfNatureConfig.MinSpacing || multiplier > SoundsOfNatureConfig.MaxSpacing)
                return TextCommandResult.Error($"[SoundsOfNature] Spacing multiplier must be between {SoundsOfNatureConfig.MinSpacing:0.##} and {SoundsOfNatureConfig.MaxSpacing:0.##}. Usage: .son gspace <groupId> 3");

            if (!TryResolveGroup(id, out SoundGroup group, out TextCommandResult error)) return error;

            // 3 = rarer, 0.3 = more often.
            GroupSettings settings = config.GetOrAdd(group.Id, group.Label);
            settings.Spacing = multiplier;
            // The group's already scheduled NextPlayTime is left as it is; the new spacing applies
            // from its next reschedule.
            ApplyUserConfig();
            SaveUserConfig();

            // Mirrors ScheduleNext without the random draw: interval 10–30, weight 5, spacing 3
            // and global 1 give roughly 48–144 s.
            float baseEvery = Math.Clamp(5f / group.Weight, 0.2f, 5f) * IntervalMultiplier;
            float gapMin = group.IntervalMin * baseEvery * multiplier * config.GlobalSpacing;
            float gapMax = group.IntervalMax * baseEvery * multiplier * config.GlobalSpacing;
            return TextCommandResult.Success($"[SoundsOfNature] '{group.Id}' ({group.Label}) spacing set to {multiplier:0.##}x — roughly every {gapMin:F0}-{gapMax:F0}s. Saved.");
        }

        private TextCommandResult OnCmdGlobalSpacing(TextCommandCallingArgs args)
        {
            float multiplier = (float)args[0];
            if (multiplier < SoundsOfNatureConfig.MinSpacing || multiplier > SoundsOfNatureConfig.MaxSpacing)
                return TextCommandResult.Error($"[SoundsOfNature] Spacing multiplier must be between {SoundsOfNatureConfig.MinSpacing:0.##} and {SoundsOfNatureConfig.MaxSpacing:0.##}. Usage: .son space 2");

            config.GlobalSpacing = multiplier;
            ApplyUserConfig();
            SaveUserConfig();
            return TextCommandResult.Success($"[SoundsOfNature] All sounds now spaced {multiplier:0.##}x further apart. Saved.");
        }

        private TextCommandResult OnCmdReset(TextCommandCallingArgs args)
        {
            // The optional argument may be missing, hence the as-cast and the empty check.
            string id = args[0] as string;
            if (string.IsNullOrEmpty(id))
                return TextCommandResult.Error("[SoundsOfNature] Usage: .son reset <groupId>, or .son reset all to clear every override.");

            if (id.Equals("all", StringComparison.OrdinalIgnoreCase))
            {
                // Reset all restores master volume and global spacing but leaves the on/off switch
                // as it is.
                config.MasterVolume = 1f;
                config.GlobalSpacing = 1f;
                foreach (SoundGroup sg in soundGroups)
                    config.GetOrAdd(sg.Id, sg.Label).Reset();
                ApplyUserConfig();
                SaveUserConfig();
                return TextCommandResult.Success("[SoundsOfNature] All settings restored to the mod defaults.");
            }

            if (!TryResolveGroup(id, out SoundGroup group, out TextCommandResult error)) return error;

            config.GetOrAdd(group.Id, group.Label).Reset();
            ApplyUserConfig();
            SaveUserConfig();
            return TextCommandResult.Success($"[SoundsOfNature] '{group.Id}' ({group.Label}) restored to defaults. Saved.");
        }

        /// <summary>
        /// Lists every group sorted by id with its current settings, marking with * those whose
        /// settings differ from default.
        /// </summary>
        private void ShowGroups()
        {
            capi.ShowChatMessage($"[SoundsOfNature] {soundGroups.Count} sound groups — id, label, your settings:");
            foreach (SoundGroup sg in soundGroups.OrderBy(g => g.Id))
            {
                GroupSettings gs = config.ForGroup(sg.Id);
                string describe = gs?.Describe() ?? "default";
                // A group with no settings entry shows "default" and no mark.
                string mark = gs != null && !gs.IsDefault ? "*" : " ";
                capi.ShowChatMessage($" {mark} {sg.Id} — {sg.Label} [{describe}]");
            }
            capi.ShowChatMessage("  Tame one: .son gvol <id> 0.3 (quieter) · .son gspace <id> 3 (rarer) · .son mute <id> (off)");
        }

        private void ShowConfig()
        {
            // GamePaths.ModConfig is the folder the mod config API reads from and writes to.
            string path = Path.Combine(GamePaths.ModConfig, ConfigFile);
            capi.ShowChatMessage($"[SoundsOfNature] Settings file: {path}");
            capi.ShowChatMessage($"  enabled: {config.Enabled} · masterVolume: {config.MasterVolume:0.##}x · globalSpacing: {config.GlobalSpacing:0.##}x");

            // Pairs each loaded group with its settings and keeps only non-default ones; entries
            // for ids no longer loaded are not shown.
            var overridden = soundGroups
                .Select(sg => (sg, gs: config.ForGroup(sg.Id)))
                .Where(t => t.gs != null && !t.gs.IsDefault)
                .ToList();

            if (overridden.Count == 0)
            {
                capi.ShowChatMessage("  No per-group overrides. Run .son groups to see the ids you can tune.");
                return;
            }

            capi.ShowChatMessage($"  {overridden.Count} per-group override(s):");
            foreach (var (sg, gs) in overridden)
                capi.ShowChatMessage("    " + sg.Id + " — " + gs.Describe());
        }

        /// <summary>
        /// Recomputes the tick's environment readings for chat and lists groups that pass the
        /// enabled, storm, climate, forest, time, season, ocean, underwater and cover gates right
        /// now.
        /// </summary>
        private void ShowStatus()
        {
            EntityPlayer player = capi.World.Player?.Entity;
            if (player == null) return;

            BlockPos pos = player.Pos.AsBlockPos;
            ClimateCondition climate = capi.World.BlockAccessor.GetClimateAt(pos, EnumGetClimateMode.NowValues, 0);
            string timeSlot = GetTimeOfDaySlot(capi.World.Calendar.HourOfDay / 24.0);
            string season = GetSeason(pos);
            int skyLight = capi.World.BlockAccessor.GetLightLevel(pos, EnumLightLevelType.MaxTimeOfDayLight);
            // Same sky-light bands as the tick: below 3 underground, below 10 under cover.
            bool isUnderground = skyLight < UndergroundSkylightMax;
            bool enclosed = !isUnderground && skyLight < OutdoorSkylightMin;
            string locationStr = isUnderground ? "underground" : enclosed
                ? $"enclosed (×{EnclosedVolumeMult:F1})" : "outdoors";
            // Reads the block directly rather than the submerged field, so it is current even
            // between submerge ticks.
            bool underwater = IsHeadSubmerged(player);
            if (underwater) locationStr += ", UNDERWATER (wildlife muted)";

            WeatherSystemClient weather = capi.ModLoader.GetModSystem<WeatherSystemClient>(true);
            float precip = weather?.clientClimateCond?.Rainfall ?? 0;
            Vec3d wind = capi.World.BlockAccessor.GetWindSpeedAt(pos);
            float windSpeed = (float)(wind?.Length() ?? 0);
            bool raining = !isUnderground && precip > 0.04f;
            // As in the tick, wind only counts when dry and above ground.
            bool highWind = !isUnderground && !raining && windSpeed > HighWindThreshold;
            string mutedStr = raining ? " (MUTED: rain)" : highWind ? " (MUTED: wind, except wind-tolerant groups)" : "";

            float forestDensity = GetForestDensity(pos);

            int mutedGroupCount = soundGroups.Count(sg => !sg.UserEnabled);
            string globalSpaceStr = config.GlobalSpacing == 1f ? "" : $" | Spacing: {config.GlobalSpacing:0.##}x";
            string mutedGroupsStr = mutedGroupCount == 0 ? "" : $" | {mutedGroupCount} group(s) muted — see .son groups";
            capi.ShowChatMessage($"[SoundsOfNature] {(config.Enabled ? "ON" : "OFF")} | Vol: {config.MasterVolume:F1}x{globalSpaceStr}{mutedGroupsStr}");
            if (climate != null)
                capi.ShowChatMessage($"  Temp: {climate.Temperature:F1}°C  Rain: {climate.WorldgenRainfall:F2}  Forest: {forestDensity:F2}  Precip: {precip:F2}  Wind: {windSpeed:F2}{mutedStr}");

            // Shares the tick's ocean cache, so running status may reuse the cached answer or
            // start a fresh scan.
            bool nearOcean = IsOceanNearby(pos, capi.ElapsedMilliseconds);
            bool stormActive = IsTemporalStormActive();
            capi.ShowChatMessage($"  Time: {timeSlot} ({capi.World.Calendar.HourOfDay:F1}h)  Season: {season}  Location: {locationStr} (sky {skyLight})  Ocean: {(nearOcean ? "yes" : "no")}  Temporal storm: {(stormActive ? "ACTIVE" : "no")}");

            // Which groups pass every gate right now — explains silence in one line instead of source-diving.
            if (climate != null)
            {
                // Storm and proximity groups skip the cover test, matching the tick; the underwater
                // term passes storm groups only.
                IEnumerable<string> eligible = soundGroups
                    .Where(sg => sg.UserEnabled
                        && sg.DuringTemporalStorm == stormActive
                        && climate.Temperature >= sg.TempMin && climate.Temperature <= sg.TempMax
                        && climate.WorldgenRainfall >= sg.RainMin && climate.WorldgenRainfall <= sg.RainMax
                        && forestDensity >= sg.ForestMin && forestDensity <= sg.ForestMax
                        && (sg.AllowedTimes.Count == 0 || sg.AllowedTimes.Contains(timeSlot))
                        && (sg.AllowedSeasons.Count == 0 || sg.AllowedSeasons.Contains(season))
                        && (!sg.RequiresOcean || nearOcean)
                        && (!underwater || sg.DuringTemporalStorm)
                        && (sg.DuringTemporalStorm || sg.ProximityEntities.Count > 0 || sg.ProximityParticleTypes.Count > 0
                            || ((!isUnderground || sg.PlayUnderground)
                                && (isUnderground || !sg.PlayUnderground))))
                    .Select(sg => sg.Label);
                capi.ShowChatMessage("  Eligible: " + string.Join(", ", eligible));
            }
        }

        /// <summary>
        /// Lists all entities except the player within radius, grouped by code and ordered by
        /// nearest distance; the codes shown are the strings proximityEntities patterns are matched
        /// against.
        /// </summary>
        private void ShowNearbyEntities(float radius)
        {
            EntityPlayer player = capi.World.Player?.Entity;
            if (player == null) return;
            Vec3d pos = player.Pos.XYZ;

            // The same radius is passed as both the horizontal and the vertical range.
            Entity[] entities = capi.World.GetEntitiesAround(pos, radius, radius, (Entity e) => e != null && e != player);

            if (entities.Length == 0)
            {
                capi.ShowChatMessage($"[SoundsOfNature] No entities within {radius:F0} blocks.");
                return;
            }

            // Group by entity code, keeping the count and the nearest distance of each.
            Dictionary<string, (int Count, double NearestDistance)> byCode = new();
            foreach (Entity e in entities)
            {
                string code = e.Code?.ToString() ?? "unknown";
                double distance = e.Pos.XYZ.DistanceTo(pos);
                // A repeat code raises the count and keeps the smaller of the two distances.
                if (byCode.TryGetValue(code, out var existing))
                    byCode[code] = (existing.Count + 1, Math.Min(existing.NearestDistance, distance));
                else
                    byCode[code] = (1, distance);
            }

            capi.ShowChatMessage($"[SoundsOfNature] Entities within {radius:F0} blocks:");
            // The nearest code comes first.
            foreach (var kv in byCode.OrderBy(k => k.Value.NearestDistance))
            {
                capi.ShowChatMessage($"  {kv.Key} ×{kv.Value.Count} (nearest {kv.Value.NearestDistance:F1}m)");
            }
        }

        /// <summary>
        /// A started clip together with its volume before underwater scaling and whether it belongs
        /// to a storm group.
        /// </summary>
        private class LiveSound
        {
            public ILoadedSound Sound;
            public float BaseVolume;
            public bool IsStorm;
        }
    }
}
