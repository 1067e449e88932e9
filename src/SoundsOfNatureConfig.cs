/*
 * Holds the player's sound settings, which Newtonsoft.Json reads from and writes to a JSON file,
 * plus the rules for keeping them consistent. SyncWith takes the mod's list of (id, label) groups
 * and does four things: it restores the readme, makes sure the group map exists and ignores case,
 * adds any missing groups, and refreshes labels. It then clamps every value and reports whether
 * the caller should save. ForGroup only reads a group's entry and never creates one, while
 * GetOrAdd creates the entry on demand for commands. GroupSettings carries one group's switch,
 * volume and spacing and can summarise them as short text.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;

namespace SoundsOfNature
{
    // Player-editable settings, stored as soundsofnature.json. A readme
    // section is kept in sync with the mod, and known groups are reconciled
    // on sync so a mod change never strips player edits.
    //
    // This file holds player preferences only. Which groups exist is the mod's
    // business and is supplied to SyncWith.
    public class SoundsOfNatureConfig
    {
        public const string FileName = "soundsofnature.json";

        // Player-facing clamps. 0 is a legitimate volume (mute).
        public const float MinVolume = 0f;
        /// <summary>
        /// Clamp uses these bounds for both master volume and each group's volume, and the spacing
        /// pair below for both global and per-group spacing.
        /// </summary>
        public const float MaxVolume = 2f;
        public const float MinSpacing = 0.1f;
        public const float MaxSpacing = 20f;

        // FIRST so it serialises first - the player's first thing in the file.
        [JsonProperty("readme", Order = -1)]
        public string[] Readme = DefaultReadme;

        [JsonProperty("enabled", Order = 0)]
        public bool Enabled = true;

        [JsonProperty("masterVolume", Order = 1)]
        public float MasterVolume = 1f;

        // Multiplies the pacing of every sound at once.
        [JsonProperty("globalSpacing", Order = 2)]
        public float GlobalSpacing = 1f;

        // Per-group tuning, keyed by a stable machine id (never the display
        // label). Known groups are ADDED to this on sync; entries the player
        // has written for groups that are not known are KEPT.
        [JsonProperty("groups", Order = 3)]
        public Dictionary<string, GroupSettings> Groups = NewGroupMap();

        /// <summary>
        /// Field initialisers supply the defaults: enabled, volume 1, spacing 1, the default readme
        /// and an empty case-insensitive map.
        /// </summary>
        public SoundsOfNatureConfig() { }

        // Case-insensitive so `.son gvol Birds` and a hand-edited "birds" are
        // the same group - config files are typed by humans.
        public static Dictionary<string, GroupSettings> NewGroupMap()
            => new Dictionary<string, GroupSettings>(StringComparer.OrdinalIgnoreCase);

        public static readonly string[] DefaultReadme = new[]
        {
            "Sounds of Nature - player settings. Safe to edit; survives mod updates.",
            "Use '.son reload' in game to apply changes without restarting, or edit it live with",
            "the .son commands (.son groups, .son mute <id>, .son gvol <id> <n>, .son gspace <id> <n>).",
            "",
            "masterVolume   : scales every sound. 1.0 = default, 0.5 = half as loud, 0 = silent.",
            "globalSpacing  : scales the gap between ALL sounds. 2.0 = everything plays half as often.",
            "groups.<id>.enabled : false silences that group completely.",
            "groups.<id>.volume  : volume multiplier for that group only. 0.3 = much quieter.",
            "groups.<id>.spacing : gap multiplier for that group only. 3.0 = plays a third as often.",
            "",
            "'label' is informational only - the key above it is the id the .son commands take.",
        };

        // Reconciles the live config against the known groups.
        //
        // The readme is force-synced too: it is the one section fully owned by
        // the mod, and a hand-edited copy would otherwise go stale.
        //
        // Returns true when the caller should persist.
        public bool SyncWith(IEnumerable<(string id, string label)> knownGroups)
        {
            bool changed = false;

            // The null test comes first because ReadmeMatchesDefault reads Readme.Length and would
            // fail on a null array.
            if (Readme is null || !ReadmeMatchesDefault())
            {
                Readme = DefaultReadme;
                changed = true;
            }

            // A hand-written config can omit "groups", leaving this null. The
            // property initialiser never runs over an existing file, so a null
            // here would break every lookup downstream. The map is also
            // rebuilt if it came back case-sensitive.
            if (Groups is null)
            {
                Groups = NewGroupMap();
                changed = true;
            }
            else if (!ReferenceEquals(Groups.Comparer, StringComparer.OrdinalIgnoreCase))
            {
                // The copy turns null values into default GroupSettings. Keys that differ only in
                // case become one entry, and the one enumerated last wins.
                var rebuilt = NewGroupMap();
                foreach (var kv in Groups) rebuilt[kv.Key] = kv.Value ?? new GroupSettings();
                Groups = rebuilt;
            }

            // Example: known ("birds", "Birds") against a file holding "Birds" with label "Bird"
            // finds the entry case-insensitively, sets the label to "Birds" and marks the config
            // changed, keeping its volume and spacing.
            foreach (var (id, label) in knownGroups)
            {
                // A key present with a null value counts as missing and gets a fresh default
                // entry.
                if (!Groups.TryGetValue(id, out var existing) || existing is null)
                {
                    Groups[id] = new GroupSettings { Label = label };
                    changed = true;
                    continue;
                }

                // Only ever refresh the label. Never touch enabled/volume/
                // spacing - those are the player's words, not ours.
                if (existing.Label != label)
                {
                    existing.Label = label;
                    changed = true;
                }
            }

            // Clamping runs last so both new and existing entries end up in range, for example
            // volume 5 becomes 2 and spacing 0 becomes 0.1.
            Clamp();
            return changed;
        }

        // Exact, line-by-line comparison with the default readme.
        private bool ReadmeMatchesDefault()
        {
            // Comparing lengths first keeps the index loop inside both arrays, and any added or
            // removed line counts as a mismatch.
            if (Readme.Length != DefaultReadme.Length) return false;

            for (int i = 0; i < Readme.Length; i++)
            {
                if (Readme[i] != DefaultReadme[i]) return false;
            }

            return true;
        }

        // Keeps hand-edited or fat-fingered values inside sane bounds.
        public void Clamp()
        {
            MasterVolume = Math.Clamp(MasterVolume, MinVolume, MaxVolume);
            GlobalSpacing = Math.Clamp(GlobalSpacing, MinSpacing, MaxSpacing);

            // Clamp can be called directly, before SyncWith has created the map, so a missing map
            // only skips the per-group step.
            if (Groups is null) return;

            foreach (var g in Groups.Values)
            {
                if (g is null) continue;
                g.Volume = Math.Clamp(g.Volume, MinVolume, MaxVolume);
                g.Spacing = Math.Clamp(g.Spacing, MinSpacing, MaxSpacing);
            }
        }

        // Settings for a group, or null if the player has never set it (so the
        // caller uses the defaults and nothing is written yet).
        public GroupSettings ForGroup(string id)
        {
            // This returns null in three cases: there is no map, the id is absent, or the stored
            // value is null.
            if (Groups is not null && Groups.TryGetValue(id, out var g) && g is not null) return g;
            return null;
        }

        // Writer counterpart of ForGroup. Creates the map if it is missing so
        // a command never fails on a config that has not been synced yet.
        public GroupSettings GetOrAdd(string id, string label)
        {
            // An existing entry comes back unchanged, so the label passed here only applies to a
            // newly created entry.
            var existing = ForGroup(id);
            if (existing is not null) return existing;

            if (Groups is null) Groups = NewGroupMap();

            var added = new GroupSettings { Label = label };
            // The map matches ids regardless of case only when it came from NewGroupMap; a map
            // rebuilt by SyncWith or created just above always does.
            Groups[id] = added;
            return added;
        }
    }

    public class GroupSettings
    {
        [JsonProperty("label", Order = 0)]
        public string Label;

        // True when the group is enabled with default volume and spacing.
        [JsonIgnore]
        public bool IsDefault => Enabled && Volume == 1f && Spacing == 1f;

        // Back to defaults: enabled, volume 1, spacing 1.
        public void Reset()
        {
            // Reset leaves Label as it is and restores only the three tuning values.
            Enabled = true;
            Volume = 1f;
            Spacing = 1f;
        }

        // Human-readable tuning summary for status/chat surfaces.
        public string Describe()
        {
            // A muted group reads "muted" whatever its volume and spacing are.
            if (!Enabled) return "muted";
            if (IsDefault) return "default";

            // Only values that differ from 1 are listed. For example, volume 0.5 and spacing 3
            // give "vol 0.5x, spacing 3x", and 0.333 prints as "0.33".
            var parts = new List<string>(2);
            if (Volume != 1f) parts.Add($"vol {Volume:0.##}x");
            if (Spacing != 1f) parts.Add($"spacing {Spacing:0.##}x");
            return string.Join(", ", parts);
        }

        /// <summary>
        /// When this is false, Describe reports the group as muted and IsDefault is false.
        /// </summary>
        [JsonProperty("enabled", Order = 1)]
        public bool Enabled = true;

        [JsonProperty("volume", Order = 2)]
        public float Volume = 1f;

        // Multiplier on the gap between this group's sounds.
        [JsonProperty("spacing", Order = 3)]
        public float Spacing = 1f;
    }
}
