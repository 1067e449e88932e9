// One short test a job of ../shared/JOBS.md, through the mod as the start joins it.
using System;
using System.IO;
using System.Linq;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;
using Xunit;

namespace SoundsOfNature.Tests
{
    public class JobTests
    {
        [Fact]
        public void Loads_on_the_client_only_and_disposing_stops_both_listeners()
        {
            // The mod must refuse the server side, while the Game constructor asserts that it
            // accepts the client.
            Assert.False(new SoundsOfNatureMod().ShouldLoad(EnumAppSide.Server));
            var game = new Game();
            // The shipped soundgroups.json defines nine groups, and a fresh settings file mutes
            // none of them.
            Assert.Contains("[Notification] [SoundsOfNature] Loaded 9 sound groups (0 muted by player config).", game.Client.Lines);
            Assert.True(File.Exists(game.SettingsPath));
            Assert.Equal(EnumCommandStatus.Success, game.Type(".son status").Status);
            // A minute of game time in the shipped world is enough for at least one group to
            // start.
            Assert.NotEmpty(game.Wait(60));

            // The clip is started before Dispose so that a clip already playing can show whether
            // the underwater listener still reacts.
            StandInSound clip = game.Play("cicadas").Single();
            game.Mod.Dispose();
            // Diving would normally silence cicadas. A volume that stays nonzero after the fade
            // time shows that the underwater listener stopped.
            game.World.Blocks.Add(Game.OverHead());
            game.Wait(0.5);
            Assert.NotEqual(0f, clip.Volume);
            // The water is removed before the long wait, so silence there comes from the stopped
            // scheduler and not from being underwater.
            game.World.Blocks.RemoveAt(game.World.Blocks.Count - 1);
            Assert.Empty(game.Wait(600));
        }

        [Fact]
        public void Missing_or_broken_soundgroups_json_is_logged()
        {
            // ModWith(null) gives a mod folder with clips but no soundgroups.json, which must be
            // logged as a warning.
            var missing = new Game(modFolder: Game.ModWith(null));
            Assert.Contains("[Warning] [SoundsOfNature] Could not find soundgroups.json config.", missing.Client.Lines);
            // A truncated JSON document must be logged as an error and not be thrown out of
            // StartClientSide.
            var broken = new Game(modFolder: Game.ModWith("{ soundGroups: [ {"));
            Assert.Contains(broken.Client.Lines, l => l.StartsWith("[Error] [SoundsOfNature] Error loading soundgroups.json"));
        }

        [Fact]
        public void A_due_group_is_rescheduled_by_interval_and_spacing_even_when_a_gate_stops_it()
        {
            // Cicadas alone at normal spacing wait about 32 to 72 s between plays (see the gspace
            // test), so 600 s gives roughly 600/72≈8 to 600/32≈19 starts.
            var free = new Game().Only("cicadas");
            Assert.InRange(free.Wait(600).Count, 8, 19);

            // Rain gates cicadas off from the start, so the group comes due while it is blocked.
            var rained = new Game(w => w.Precipitation = 1).Only("cicadas");
            // At global spacing 20 the next gap is at least 32×20=640 s. That is more than the
            // 60+500=560 s waited here, so nothing plays even after the rain stops. This holds
            // only if the blocked turn was still rescheduled and not retried as soon as the gate
            // opened.
            rained.Type(".son space 20");
            Assert.Empty(rained.Wait(60));
            rained.World.Precipitation = 0;
            Assert.Empty(rained.Wait(500));
        }

        [Fact]
        public void Play_starts_a_burst_at_open_spots_in_the_distance_band_and_releases_it()
        {
            // Raising the player half a block moves the listening point and so the distance band
            // is measured from there.
            var game = new Game(w => w.Player.Y = 111.5);
            // Master 0.5 times group 2 gives a factor of 1, so clips keep the group's base range
            // of 0.3 to 0.6 asserted below.
            game.Type(".son vol 0.5");
            game.Type(".son gvol birds 2");
            for (int i = 0; i < 10; i++)
            {
                var clips = game.Play("birds");
                // One forced play is a burst of one to three clips.
                Assert.InRange(clips.Count, 1, 3);
                foreach (StandInSound clip in clips)
                {
                    Assert.True(clip.Started);
                    Assert.InRange(clip.Volume, 0.3f, 0.6f);
                    Assert.InRange(clip.Pitch, 0.95f, 1.05f);
                    // Spots are picked 15 to 50 blocks away horizontally from the player, with a
                    // small tolerance for rounding.
                    Assert.InRange(Game.Horizontal(clip, 1000.5, 1000.5), 15 - 1e-3, 50 + 1e-3);
                    var block = new BlockPos((int)Math.Floor(clip.Position.X), (int)Math.Floor(clip.Position.Y), (int)Math.Floor(clip.Position.Z), 0);
                    // The block holding the sound must not be solid on every side, so clips are
                    // not placed inside terrain.
                    Assert.False(game.Client.GetBlock(block).SideSolid.All);
                    // The fade length is 15% of the clip length, held between 0.02 and 0.35 s: a 1
                    // s clip fades over 0.15 s, and a 4 s clip is capped at 0.35 s.
                    float fade = Math.Clamp(clip.SoundLengthSeconds * 0.15f, 0.02f, 0.35f);
                    Assert.Contains(game.Client.Lines, l => l.StartsWith($"[Sound] fade over {fade:0.##}s {clip.Clip}"));
                }
                // After 2.1 s of game time every clip of the burst has been released, so the next
                // loop starts from an empty set.
                game.Wait(2.1);
                Assert.All(clips, c => Assert.True(c.IsDisposed));
            }
        }

        [Fact]
        public void Proximity_groups_sound_at_their_particle_or_entity()
        {
            // Grasshoppers sound at the shipped world's grasshopper particle, at (1003, 111.2,
            // 998).
            var insects = new Game().Only("grasshoppers").Wait(60);
            Assert.NotEmpty(insects);
            Assert.All(insects, c => Assert.True(Game.At(c, 1003, 111.2, 998)));

            var chickens = new Game().Only("chickens").Wait(60);
            Assert.NotEmpty(chickens);
            // Chickens may sound at either of the two chicken entities in the shipped world, but
            // never elsewhere.
            Assert.All(chickens, c => Assert.True(Game.At(c, 1006, 111.3, 1003) || Game.At(c, 1008, 111.4, 1001)));
        }

        [Fact]
        public void Coast_group_plays_near_saltwater_at_sea_level()
        {
            // The shipped world has no saltwater, so seagulls stay silent.
            Assert.Empty(new Game().Only("seagulls").Wait(60));
            // A saltwater sheet at height 109 east of the player marks sea level and makes the
            // player count as coastal.
            var coast = new Game(w => w.Blocks.Add(Game.Water(1040, 109, 960, 1060, 109, 1040, "game:saltwater-still-7")));
            Assert.NotEmpty(coast.Only("seagulls").Wait(60));
        }

        [Fact]
        public void Diving_fades_wildlife_to_silence_and_storm_to_35_percent_and_back()
        {
            var game = new Game();
            // Both volumes are recorded before diving so the restore afterwards can be compared
            // exactly.
            StandInSound bird = game.Play("cicadas").Single(), storm = game.Play("stormwhispers").Single();
            float birdVolume = bird.Volume, stormVolume = storm.Volume;
            game.World.Blocks.Add(Game.OverHead());
            game.Wait(0.5);
            Assert.Equal(0f, bird.Volume);
            // Storm sounds keep 35% of their volume underwater, compared to 5 decimal places.
            Assert.Equal(stormVolume * 0.35f, storm.Volume, 5);
            game.World.Blocks.RemoveAt(game.World.Blocks.Count - 1);
            // 0.25 s after surfacing both clips are back at their original volumes.
            game.Wait(0.25);
            Assert.Equal(birdVolume, bird.Volume, 5);
            Assert.Equal(stormVolume, storm.Volume, 5);
        }

        [Fact]
        public void On_and_off_switch_ambient_sounds_and_are_saved()
        {
            var game = new Game();
            game.Type(".son off");
            // The switch is saved at once, not only on exit.
            Assert.False((bool)game.Settings["enabled"]);
            Assert.Empty(game.Wait(60));
            game.Type(".son on");
            Assert.True((bool)game.Settings["enabled"]);
            Assert.NotEmpty(game.Wait(60));
        }

        [Fact]
        public void Vol_sets_the_saved_master_volume_within_0_to_2()
        {
            var game = new Game();
            // The valid range for master volume is 0 to 2.
            Assert.Equal(EnumCommandStatus.Success, game.Type(".son vol 0.5").Status);
            Assert.Equal(0.5f, (float)game.Settings["masterVolume"]);
            // Master 0.5 halves the base range of 0.3 to 0.6 for birds, giving 0.15 to 0.3.
            Assert.All(game.Play("birds"), c => Assert.InRange(c.Volume, 0.15f, 0.3f));
            // 2.5 is above the maximum, so the command fails and the saved value stays 0.5.
            Assert.Equal(EnumCommandStatus.Error, game.Type(".son vol 2.5").Status);
            Assert.Equal(0.5f, (float)game.Settings["masterVolume"]);
        }

        [Fact]
        public void Reload_rereads_the_groups_and_the_settings_file()
        {
            // The shipped groups are copied into a temporary mod folder, so the rewrite below
            // changes only the copy.
            string mod = Game.ModWith(File.ReadAllText(Path.Combine(Game.ModFolder, "assets/soundsofnature/config/soundgroups.json")));
            var game = new Game(modFolder: mod);
            File.WriteAllText(Path.Combine(mod, "assets/soundsofnature/config/soundgroups.json"),
                "{ soundGroups: [ { id: 'owls', label: 'Owls', sounds: ['sounds/birds/songbird1'] } ] }");
            File.WriteAllText(game.SettingsPath, "{ masterVolume: 0.5 }");
            // Reload reads the rewritten file and reports the single group it now holds.
            Assert.Contains("Reloaded 1 sound groups", game.Chat(".son reload"));
            // The settings file was edited by hand without a command, so the new volume can only
            // come from the reload.
            Assert.Contains("Vol: 0.5x", game.Chat(".son status"));
            Assert.Contains("owls", game.Chat(".son groups"));
        }

        [Fact]
        public void Status_reports_the_readings_and_eligible_groups_of_the_world()
        {
            var game = new Game();
            string status = game.Chat(".son status");
            // These readings come from the shipped world.json at its default time and place.
            Assert.Contains("Temp: 27.0°C  Rain: 0.55  Forest: 0.66  Precip: 0.00  Wind: 0.11", status);
            Assert.Contains("Time: midday (13.0h)  Season: summer  Location: outdoors (sky 15)  Ocean: no  Temporal storm: no", status);
            Assert.Contains("Eligible: Songbirds, Cicadas, Creaking trees, Grasshoppers, Chickens", status);
            // At 22 h with sky light 6 the player counts as enclosed, which scales volume by 0.4
            // and changes which groups are eligible.
            game.World.HourOfDay = 22;
            game.World.SkyLight = 6;
            status = game.Chat(".son status");
            Assert.Contains("Time: night (22.0h)", status);
            Assert.Contains("Location: enclosed (×0.4) (sky 6)", status);
            // A newline is appended so the match must end the list there and cannot be the start
            // of a longer list.
            Assert.Contains("Eligible: Night crickets, Creaking trees, Grasshoppers\n", status + "\n");
            game.World.HourOfDay = 13;
            game.World.SkyLight = 1;
            // Sky light 1 counts as underground, which opens cave drips and closes the daytime
            // songbirds and cicadas.
            Assert.Contains("Eligible: Cave drips, Grasshoppers, Chickens\n", game.Chat(".son status") + "\n");
        }

        [Fact]
        public void Nearby_lists_entity_codes_with_counts_and_nearest_distance()
        {
            // The shipped world already has a hen 6 m away, so adding one 10 m away gives a count
            // of two while the nearest stays 6.0 m.
            var game = new Game(w => w.Entities.Add(new EntityState { Code = "game:chicken-hen", X = 1010.5, Y = 111, Z = 1000.5 }));
            string nearby = game.Chat(".son nearby");
            Assert.Contains("game:chicken-hen ×2 (nearest 6.0m)\n  game:chicken-rooster ×1 (nearest 7.5m)\n  game:hare-male-ash ×1", nearby);
            // The player's own entity is left out of the listing.
            Assert.DoesNotContain("player", nearby);
            // With a 10-block radius the hare drops out of the listing.
            Assert.DoesNotContain("hare", game.Chat(".son nearby 10"));
            Assert.Contains("No entities within 1 blocks.", game.Chat(".son nearby 1"));
        }

        [Fact]
        public void Play_lists_ids_without_an_argument_and_rejects_unknown_ids()
        {
            var game = new Game();
            // Ids are listed in alphabetical order.
            Assert.Contains("Groups: birds, cavedrips, chickens, cicadas, creakingtrees, crickets, grasshoppers, seagulls, stormwhispers", game.Chat(".son play"));
            Assert.Equal(EnumCommandStatus.Error, game.Type(".son play owls").Status);
            // Ids are matched without regard to case.
            Assert.NotEmpty(game.Play("CaveDrips"));
        }

        [Fact]
        public void Log_toggles_a_line_per_play()
        {
            var game = new Game();
            Assert.Contains("Play logging ON", game.Chat(".son log"));
            // With logging on, every play prints the group id and the chosen clip.
            Assert.Contains("[Notification] [SoundsOfNature] play cicadas clip=sounds/cicadas/cicada1", game.Chat(".son play cicadas"));
            game.Type(".son log");
            Assert.DoesNotContain("clip=", game.Chat(".son play cicadas"));
        }

        [Fact]
        public void Groups_lists_every_group_and_marks_overridden_ones()
        {
            var game = new Game();
            game.Type(".son gvol birds 0.5");
            // The list marks groups with overrides with an asterisk and shows their volume; the
            // others show as default.
            string groups = game.Chat(".son list");
            Assert.Contains("9 sound groups", groups);
            Assert.Contains(" * birds — Songbirds [vol 0.5x]", groups);
            Assert.Contains("   cicadas — Cicadas [default]", groups);
        }

        [Fact]
        public void Mute_and_unmute_are_saved_and_unknown_ids_suggest_near_matches()
        {
            var game = new Game();
            // Mute all followed by unmute birds is saved as an enabled flag for each group.
            game.Type(".son mute all");
            game.Type(".son unmute birds");
            Assert.False((bool)game.Settings["groups"]["cicadas"]["enabled"]);
            Assert.True((bool)game.Settings["groups"]["birds"]["enabled"]);
            game.Type(".son mute birds");
            Assert.Empty(game.Wait(60));
            // An unknown id gets a suggestion of a near match, here only one letter off.
            Assert.Contains("Did you mean: crickets?", game.Chat(".son unmute cricket"));
        }

        [Fact]
        public void Gvol_sets_a_saved_per_group_volume()
        {
            var game = new Game();
            game.Type(".son gvol birds 0.5");
            Assert.Equal(0.5f, (float)game.Settings["groups"]["birds"]["volume"]);
            // A group volume of 0.5 halves the base range of 0.3 to 0.6, giving 0.15 to 0.3.
            Assert.All(game.Play("birds"), c => Assert.InRange(c.Volume, 0.15f, 0.3f));
        }

        [Fact]
        public void Gspace_sets_a_saved_per_group_spacing_and_tells_the_gap()
        {
            var game = new Game();
            // Cicadas wait 32 to 72 s at spacing 1, so 3x gives 96 to 216 s.
            Assert.Contains("spacing set to 3x — roughly every 96-216s", game.Chat(".son gspace cicadas 3"));
            Assert.Equal(3f, (float)game.Settings["groups"]["cicadas"]["spacing"]);
        }

        [Fact]
        public void Space_sets_the_saved_global_spacing()
        {
            var game = new Game();
            game.Type(".son space 2");
            Assert.Equal(2f, (float)game.Settings["globalSpacing"]);
            // The global and group spacing multiply: 32×2×3=192 and 72×2×3=432.
            Assert.Contains("roughly every 192-432s", game.Chat(".son gspace cicadas 3"));
        }

        [Fact]
        public void Reset_restores_defaults_for_a_group_or_all()
        {
            var game = new Game();
            // Reset needs either a group id or "all".
            Assert.Equal(EnumCommandStatus.Error, game.Type(".son reset").Status);
            game.Type(".son gvol birds 0.5");
            game.Type(".son mute cicadas");
            game.Type(".son vol 1.5");
            // Resetting one group restores only its overrides and leaves the other groups' mutes
            // alone.
            game.Type(".son reset birds");
            Assert.Equal(1f, (float)game.Settings["groups"]["birds"]["volume"]);
            Assert.False((bool)game.Settings["groups"]["cicadas"]["enabled"]);
            // Reset all also restores the enabled flags and the master volume.
            game.Type(".son reset all");
            Assert.True((bool)game.Settings["groups"]["cicadas"]["enabled"]);
            Assert.Equal(1f, (float)game.Settings["masterVolume"]);
        }

        [Fact]
        public void Config_shows_the_file_the_globals_and_the_overrides()
        {
            var game = new Game();
            game.Type(".son gspace birds 3");
            string config = game.Chat(".son config");
            Assert.Contains("Settings file: " + game.SettingsPath, config);
            Assert.Contains("enabled: True · masterVolume: 1x · globalSpacing: 1x", config);
            // Only groups that differ from the defaults are listed as overrides.
            Assert.Contains("1 per-group override(s):\n    birds — spacing 3x", config);
        }

        [Fact]
        public void A_hand_edited_settings_file_is_reconciled_and_an_unreadable_one_left_alone()
        {
            // The hand-written file has a custom readme, an out-of-range master volume, an
            // upper-case group key with an old label and an unknown group. It also lacks entries
            // for the shipped groups.
            var game = new Game(settings: "{ readme: ['mine'], masterVolume: 9, groups: { BIRDS: { label: 'old', volume: 0.5 }, frogs: { volume: 0.3 } } }");
            var saved = game.Settings;
            // The readme is replaced with the mod's own text.
            Assert.Equal(SoundsOfNatureConfig.DefaultReadme, saved["readme"].ToObject<string[]>());
            // A master volume of 9 is clamped to the maximum of 2.
            Assert.Equal(2f, (float)saved["masterVolume"]);
            // The upper-case key is kept as written, and its label is rewritten to the group's
            // current name.
            Assert.Equal("Songbirds", (string)saved["groups"]["BIRDS"]["label"]);
            Assert.Equal(0.5f, (float)saved["groups"]["BIRDS"]["volume"]);
            // No second lower-case entry is added next to the upper-case one.
            Assert.Null(saved["groups"]["birds"]);
            // Entries for unknown groups are kept rather than dropped.
            Assert.Equal(0.3f, (float)saved["groups"]["frogs"]["volume"]);
            Assert.Equal("Cicadas", (string)saved["groups"]["cicadas"]["label"]);
            // Master 2 times group 0.5 is a factor of 1, so birds keep their base range of 0.3 to
            // 0.6.
            Assert.All(game.Play("birds"), c => Assert.InRange(c.Volume, 0.3f, 0.6f));

            // On reload, a label edited by hand is rewritten and a spacing of 50 is clamped to the
            // maximum of 20.
            File.WriteAllText(game.SettingsPath, "{ masterVolume: 0.5, groups: { cicadas: { label: 'Bugs', spacing: 50 } } }");
            game.Type(".son reload");
            Assert.Equal("Cicadas", (string)game.Settings["groups"]["cicadas"]["label"]);
            Assert.Equal(20f, (float)game.Settings["groups"]["cicadas"]["spacing"]);

            const string broken = "{ masterVolume: ";
            var unreadable = new Game(settings: broken);
            // An unreadable settings file is reported as a warning when the mod loads.
            Assert.Contains(unreadable.Client.Lines, l => l.StartsWith("[Warning] [SoundsOfNature] Could not read soundsofnature.json"));
            unreadable.Type(".son mute cicadas");
            // A change made while the file is unreadable must not overwrite it, so the player's
            // broken edit stays on disk byte for byte.
            Assert.Equal(broken, File.ReadAllText(unreadable.SettingsPath));
            File.WriteAllText(unreadable.SettingsPath, "{ masterVolume: 0.5 }");
            // Once the file parses again, a reload lets later changes be saved.
            unreadable.Type(".son reload");
            unreadable.Type(".son mute cicadas");
            Assert.False((bool)unreadable.Settings["groups"]["cicadas"]["enabled"]);
        }
    }
}
