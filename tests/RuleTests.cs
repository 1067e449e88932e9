// The rules the jobs rest on: gates, cover, time slots, concurrency and bursts, underwater, ocean
// detection, proximity anchoring, group defaults and command argument errors.
using System;
using System.Linq;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Xunit;

namespace SoundsOfNature.Tests
{
    public class RuleTests
    {
        /// <summary>
        /// Applies one named world change before the mod starts. An empty name matches no case and
        /// leaves the shipped world as it is.
        /// </summary>
        private static void Change(WorldState w, string change)
        {
            switch (change)
            {
                case "rain": w.Precipitation = 0.5f; break;
                case "wind": w.Wind.X = 1; break;
                case "storm": w.TemporalStorm = true; break;
                // Water over the player's head counts as being underwater.
                case "underwater": w.Blocks.Add(Game.OverHead()); break;
                // Sky light 2 counts as underground, like sky 1 in the status test.
                case "underground": w.SkyLight = 2; break;
                case "cold": w.Temperature = 1; break;
                // An empty forest map leaves the player with no forest around.
                case "bare": w.ForestMap = new int[0]; break;
                case "night": w.HourOfDay = 22; break;
                case "winter": w.Season = EnumSeason.Winter; break;
            }
        }

        /// <summary>
        /// Each row names a change, a group that change silences and a group that still plays under
        /// it. Null means no group is expected to play, as with rain and diving. Rows with no
        /// change show that storm whispers and cave drips are gated off in the shipped world.
        /// </summary>
        [Theory]
        [InlineData("", "stormwhispers", "birds")]
        [InlineData("", "cavedrips", "birds")]
        [InlineData("rain", "birds", null)]
        [InlineData("wind", "birds", "creakingtrees")]
        [InlineData("storm", "birds", "stormwhispers")]
        [InlineData("underwater", "birds", null)]
        [InlineData("underground", "birds", "cavedrips")]
        [InlineData("cold", "birds", "creakingtrees")]
        [InlineData("bare", "birds", "chickens")]
        [InlineData("night", "birds", "crickets")]
        [InlineData("winter", "birds", "creakingtrees")]
        public void A_gate_silences_one_group_and_lets_another_play(string change, string silenced, string playing)
        {
            Assert.Empty(new Game(w => Change(w, change)).Only(silenced).Wait(60));
            // A fresh game is built for the second check, so each group is tested against a world
            // with the same change.
            if (playing != null) Assert.NotEmpty(new Game(w => Change(w, change)).Only(playing).Wait(60));
        }

        [Fact]
        public void Under_cover_wildlife_is_muffled_to_40_percent_but_storms_are_not()
        {
            // Sky light 5 counts as under cover.
            var birds = new Game(w => w.SkyLight = 5).Only("birds").Wait(60);
            Assert.NotEmpty(birds);
            // Songbirds keep their base range of 0.3 to 0.6 scaled by 0.4, giving 0.12 to 0.24.
            Assert.All(birds, c => Assert.InRange(c.Volume, 0.3f * 0.4f, 0.6f * 0.4f));
            var storm = new Game(w => { w.SkyLight = 5; w.TemporalStorm = true; }).Only("stormwhispers").Wait(60);
            Assert.NotEmpty(storm);
            // Storm whispers keep their own unscaled range even under cover.
            Assert.All(storm, c => Assert.InRange(c.Volume, 0.4f, 0.7f));
        }

        /// <summary>
        /// Each slot starts at the hour given and runs to the next slot. For example 4.7 h is still
        /// night, while 6 h is already dawn.
        /// </summary>
        [Theory]
        [InlineData(0, "night")]
        [InlineData(4.7f, "night")]
        [InlineData(6, "dawn")]
        [InlineData(9, "morning")]
        [InlineData(12, "midday")]
        [InlineData(16, "afternoon")]
        [InlineData(18, "dusk")]
        public void Hours_fall_into_time_slots_that_include_their_start(float hour, string slot)
        {
            Assert.Contains($"Time: {slot} (", new Game(w => w.HourOfDay = hour).Chat(".son status"));
        }

        [Fact]
        public void Fall_reads_as_autumn()
        {
            // The Fall season is shown as "autumn" in the status line.
            Assert.Contains("Season: autumn", new Game(w => w.Season = EnumSeason.Fall).Chat(".son status"));
        }

        /// <summary>
        /// With one-second intervals, at most two clips at a time and bursts of five, every burst
        /// is cut to the two free slots.
        /// </summary>
        private const string Crowd =
            "{ soundGroups: [ { id: 'crowd', sounds: ['sounds/cicadas/cicada1'], intervalSeconds: { min: 1, max: 1 }, maxConcurrent: 2, burst: { min: 5, max: 5 } } ] }";

        [Fact]
        public void Bursts_are_cut_to_the_free_slots_and_the_cap_holds_until_clips_are_released()
        {
            var game = new Game(modFolder: Game.ModWith(Crowd));
            // A forced burst of five starts only two clips.
            Assert.Equal(2, game.Play("crowd").Count);
            int plays = 0;
            for (int i = 0; i < 10; i++)
            {
                int started = game.Wait(2).Count;
                // Each 2 s step either starts a full pair or nothing, since a group at its cap
                // starts no clips until its clips are released.
                Assert.True(started == 0 || started == 2);
                plays += started / 2;
                // Released clips stay in the client's list, so only clips that are not disposed
                // count toward the cap of two.
                Assert.InRange(game.Client.Sounds.Count(s => !s.IsDisposed), 0, 2);
            }
            // Over ten steps the pair started between three and seven times.
            Assert.InRange(plays, 3, 7);
        }

        [Fact]
        public void A_group_without_conditions_plays_in_any_climate()
        {
            // A different temperature, forest cover and rainfall from the shipped world must not
            // stop a group that sets no conditions.
            var game = new Game(w => { w.Temperature = 17; w.ForestMap = new[] { 90 }; w.WorldgenRainfall = 0.3f; },
                modFolder: Game.ModWith("{ soundGroups: [ { id: 'plain', sounds: ['sounds/birds/songbird1'] } ] }"));
            Assert.NotEmpty(game.Wait(60));
        }

        [Fact]
        public void The_head_counts_as_underwater_only_below_the_liquid_surface()
        {
            // Water at level 4 stays below the head.
            var game = new Game(w => w.Blocks.Add(Game.OverHead(level: 4)));
            Assert.DoesNotContain("UNDERWATER", game.Chat(".son status"));
            // Raising the same cuboid to level 5 puts the head under the surface without moving
            // the player.
            game.World.Blocks[^1].LiquidLevel = 5;
            Assert.Contains("UNDERWATER", game.Chat(".son status"));
            // After the 0.25 s fade, a new wildlife clip starts at volume 0.
            game.Wait(0.25);
            Assert.Equal(0f, game.Play("cicadas").Single().Volume);
        }

        [Fact]
        public void Wildlife_silenced_underwater_stays_at_zero_after_the_fade()
        {
            var game = new Game();
            StandInSound clip = game.Play("cicadas").Single();
            game.World.Blocks.Add(Game.OverHead());
            game.Wait(0.25);
            // A volume set during the dive is brought back to 0 by the underwater handling within
            // the next 0.5 s.
            clip.SetVolume(0.2f);
            game.Wait(0.5);
            Assert.Equal(0f, clip.Volume);
        }

        [Fact]
        public void The_coast_needs_three_saltwater_samples_and_the_answer_is_cached_for_ten_seconds()
        {
            // Saltwater from z 1000 to 1008 is not enough to count as coast.
            var two = new Game(w => w.Blocks.Add(Game.Water(1048, 109, 1000, 1048, 109, 1008, "game:saltwater-still-7")));
            Assert.Contains("Ocean: no", two.Chat(".son status"));

            // Extending the same line to z 1016 is enough to count as coast.
            var game = new Game(w => w.Blocks.Add(Game.Water(1048, 109, 1000, 1048, 109, 1016, "game:saltwater-still-7")));
            Assert.Contains("Ocean: yes", game.Chat(".son status"));
            game.World.Blocks.RemoveAt(game.World.Blocks.Count - 1);
            // Moving 10 blocks keeps the cached answer even though the water is gone. A total move
            // of 16 blocks brings a fresh check that answers no.
            game.World.Player.X += 10;
            Assert.Contains("Ocean: yes", game.Chat(".son status"));
            game.World.Player.X += 6;
            Assert.Contains("Ocean: no", game.Chat(".son status"));

            game.World.Blocks.Add(Game.Water(1040, 109, 1000, 1070, 110, 1016, "game:saltwater-still-7"));
            // New water is not seen 9 s later, because the answer is still cached. It is seen once
            // 10 s have passed.
            game.Client.Advance(9000);
            Assert.Contains("Ocean: no", game.Chat(".son status"));
            game.Client.Advance(1000);
            Assert.Contains("Ocean: yes", game.Chat(".son status"));
        }

        /// <summary>
        /// Proximity sources are grasshopper particles and hen entities found by a wildcard code,
        /// within 10 blocks.
        /// </summary>
        private const string Bugs =
            "{ soundGroups: [ { id: 'bugs', sounds: ['sounds/grasshoppers/chirp1'], intervalSeconds: { min: 1, max: 1 }, " +
            "proximityParticleTypes: ['Grasshopper'], proximityEntities: ['game:chicken-h*'], proximityRange: 10 } ] }";

        [Fact]
        public void Proximity_prefers_a_live_particle_then_a_matching_entity_and_otherwise_stays_silent()
        {
            var game = new Game(modFolder: Game.ModWith(Bugs));
            var clips = game.Wait(10);
            Assert.NotEmpty(clips);
            // While the grasshopper particle is alive, every clip sounds at its position rather
            // than at the hen.
            Assert.All(clips, c => Assert.True(Game.At(c, 1003, 111.2, 998)));

            // Once the particle is dead, the hen at (1006, 111.3, 1003) becomes the anchor.
            game.World.Particles[0].Alive = false;
            clips = game.Wait(10);
            Assert.NotEmpty(clips);
            Assert.All(clips, c => Assert.True(Game.At(c, 1006, 111.3, 1003)));

            // Moving the hen to x 1020 takes it out of the 10-block range, so with no anchor the
            // group stays silent instead of playing elsewhere.
            game.World.Entities[0].X = 1020;
            Assert.Empty(game.Wait(10));
        }

        [Fact]
        public void Commands_reject_bad_arguments_before_changing_anything()
        {
            var game = new Game();
            // A snapshot of the settings file taken first proves that no rejected command changed
            // it.
            string before = System.IO.File.ReadAllText(game.SettingsPath);
            // The cases cover: a non-number, a negative volume, a missing value, an unknown group,
            // spacing below the minimum, spacing above 20, mute without an id and reset without an
            // argument.
            foreach (string line in new[] { ".son vol loud", ".son vol -0.1", ".son gvol birds", ".son gvol owls 3",
                         ".son gspace birds 0.05", ".son space 21", ".son mute", ".son reset", ".son gvol owls 1" })
                Assert.Equal(EnumCommandStatus.Error, game.Type(line).Status);
            // The range error is reported even when the group id is also unknown.
            Assert.Contains("must be between 0 and 2", game.Chat(".son gvol owls 3"));
            // An unknown id points the player to the command that lists every id.
            Assert.Contains("Run .son groups to see every id.", game.Chat(".son mute owls"));
            Assert.Equal(before, System.IO.File.ReadAllText(game.SettingsPath));
        }
    }
}
