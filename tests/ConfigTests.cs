// SoundsOfNatureConfig's own rules: SyncWith, Clamp, ForGroup vs GetOrAdd, Describe and Reset.
using System.Collections.Generic;
using Xunit;

namespace SoundsOfNature.Tests
{
    public class ConfigTests
    {
        /// <summary>
        /// Pairs of group code and label, the shape SyncWith takes; the labels are what SyncWith
        /// writes over stale ones.
        /// </summary>
        private static readonly (string, string)[] Known = { ("birds", "Songbirds"), ("cicadas", "Cicadas") };

        [Fact]
        public void SyncWith_restores_the_readme_and_rebuilds_a_missing_or_case_sensitive_map()
        {
            // A config with both fields null must come back changed, with the shared DefaultReadme
            // instance and a map that ForGroup reads in any case.
            var config = new SoundsOfNatureConfig { Readme = null, Groups = null };
            Assert.True(config.SyncWith(Known));
            Assert.Same(SoundsOfNatureConfig.DefaultReadme, config.Readme);
            Assert.NotNull(config.ForGroup("BIRDS"));
            // A second sync with nothing left to repair returns false.
            Assert.False(config.SyncWith(Known));

            config.Readme = new[] { "edited" };
            // A map keyed by "Birds" with a null entry counts as needing repair: the 0.5 volume
            // survives under "birds", the null entry is refilled with its label, and no duplicate
            // key is left, so the count is 2.
            config.Groups = new Dictionary<string, GroupSettings> { ["Birds"] = new() { Label = "Songbirds", Volume = 0.5f }, ["cicadas"] = null };
            Assert.True(config.SyncWith(Known));
            Assert.Same(SoundsOfNatureConfig.DefaultReadme, config.Readme);
            Assert.Equal(0.5f, config.ForGroup("birds").Volume);
            Assert.Equal("Cicadas", config.ForGroup("cicadas").Label);
            Assert.Equal(2, config.Groups.Count);
        }

        [Fact]
        public void SyncWith_refreshes_labels_keeps_player_values_and_unknown_groups_and_clamps()
        {
            // Out-of-range values are clamped in the same sync: master -1 becomes 0, spacing 50
            // becomes 20, group volume 5 becomes 2 and group spacing 0 becomes 0.1, while Enabled
            // false is kept.
            var config = new SoundsOfNatureConfig { MasterVolume = -1, GlobalSpacing = 50 };
            config.Groups["birds"] = new GroupSettings { Label = "Bird", Enabled = false, Volume = 5, Spacing = 0 };
            // frogs is not in Known, yet it is kept with its volume.
            config.Groups["frogs"] = new GroupSettings { Label = "Frogs", Volume = 0.3f };
            Assert.True(config.SyncWith(Known));
            GroupSettings birds = config.ForGroup("birds");
            Assert.Equal(("Songbirds", false, 2f, 0.1f), (birds.Label, birds.Enabled, birds.Volume, birds.Spacing));
            Assert.Equal(0.3f, config.ForGroup("frogs").Volume);
            Assert.Equal((0f, 20f), (config.MasterVolume, config.GlobalSpacing));
        }

        [Fact]
        public void ForGroup_only_reads_while_GetOrAdd_creates_once()
        {
            // ForGroup on a null map gives null; after Clamp, GetOrAdd adds "birds" once, and a
            // second call in another case returns the same entry with its first label.
            var config = new SoundsOfNatureConfig { Groups = null };
            Assert.Null(config.ForGroup("birds"));
            config.Clamp();
            GroupSettings added = config.GetOrAdd("birds", "Songbirds");
            Assert.Same(added, config.GetOrAdd("BIRDS", "Other"));
            Assert.Equal("Songbirds", added.Label);
            // ForGroup never adds: looking up cicadas leaves a single entry.
            Assert.Null(config.ForGroup("cicadas"));
            Assert.Single(config.Groups);
        }

        [Fact]
        public void Describe_and_Reset()
        {
            // Spacing 1/3 shows as 0.33x, rounded to two places; a muted group hides its numbers,
            // and Reset brings the values back to default while keeping the label.
            var settings = new GroupSettings { Label = "Songbirds", Volume = 0.5f, Spacing = 1f / 3 };
            Assert.Equal("vol 0.5x, spacing 0.33x", settings.Describe());
            settings.Enabled = false;
            Assert.Equal("muted", settings.Describe());
            settings.Reset();
            Assert.Equal(("default", "Songbirds"), (settings.Describe(), settings.Label));
            Assert.True(settings.IsDefault);
        }
    }
}
