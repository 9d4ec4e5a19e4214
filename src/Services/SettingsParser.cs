/*
 * Turns Enigma2 settings text into a case-insensitive key/value dictionary, sorts keys into
 * categories by prefix, and derives a tuner list from the config.Nims keys. Parse feeds the other
 * two methods and RootfsPackageService; Categorize and DeduceTuners only read the keys they are
 * given.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using EnigmaSuite.Models;

namespace EnigmaSuite.Services
{
    public class SettingsParser
    {
        public static SettingsParser Shared { get; } = new SettingsParser();

        /// <summary>
        /// Parses standard Enigma2 settings file (key=value) into a dictionary.
        /// </summary>
        public Dictionary<string, string> Parse(string content)
        {
            // With case-insensitive keys, lines differing only in case collapse into one entry and
            // the later line wins, just as for exact duplicates.
            var dict = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            
            using (var reader = new StringReader(content))
            {
                string? line;
                while ((line = reader.ReadLine()) != null)
                {
                    line = line.Trim();
                    // Lines are trimmed first, so indented "#" lines count as comments too; blank
                    // lines are skipped.
                    if (string.IsNullOrEmpty(line) || line.StartsWith("#")) continue;

                    int eq = line.IndexOf('=');
                    // Splits at the first '=', so values may contain '=': "config.a=b=c" gives key
                    // "config.a" and value "b=c". Lines without '=' are dropped.
                    if (eq > 0)
                    {
                        string key = line.Substring(0, eq).Trim();
                        string val = line.Substring(eq + 1).Trim();
                        if (!string.IsNullOrEmpty(key))
                        {
                            dict[key] = val;
                        }
                    }
                }
            }
            return dict;
        }

        /// <summary>
        /// Determines category of a setting key based on prefix rules.
        /// </summary>
        public SettingsCategory Categorize(string key)
        {
            // Language
            if (key == "config.osd.language" ||
                key.StartsWith("config.autolanguage.", StringComparison.OrdinalIgnoreCase) ||
                key.StartsWith("config.subtitles.", StringComparison.OrdinalIgnoreCase))
            {
                // Rules run top to bottom and the first match wins, which is why specific prefixes
                // come before general ones: "config.plugins.epgimport.enabled" is Epg, not
                // Plugins, and "config.usage.on_movie_stop" is Recording, not Usage.
                // "config.osd.language" must match exactly, including case, while the prefix tests
                // ignore case.
                return SettingsCategory.Language;
            }

            // EPG
            if (key.StartsWith("config.misc.graph_mepg_", StringComparison.OrdinalIgnoreCase) ||
                key == "config.usage.epg_default_view" ||
                key.StartsWith("config.usage.autolanguage.epglanguage", StringComparison.OrdinalIgnoreCase) ||
                key.StartsWith("config.plugins.epgrefresh.", StringComparison.OrdinalIgnoreCase) ||
                key.StartsWith("config.plugins.epgimport.", StringComparison.OrdinalIgnoreCase))
            {
                return SettingsCategory.Epg;
            }

            // Recording
            if (key.StartsWith("config.recording.", StringComparison.OrdinalIgnoreCase) ||
                key == "config.usage.rec_button" ||
                key.StartsWith("config.usage.allowed_timeshift_paths", StringComparison.OrdinalIgnoreCase) ||
                key.StartsWith("config.usage.on_movie_", StringComparison.OrdinalIgnoreCase) ||
                key.StartsWith("config.movielist.", StringComparison.OrdinalIgnoreCase))
            {
                return SettingsCategory.Recording;
            }

            // Skin and Display
            if (key.StartsWith("config.skin.", StringComparison.OrdinalIgnoreCase) ||
                key.StartsWith("config.lcd.", StringComparison.OrdinalIgnoreCase) ||
                key.StartsWith("config.vfd.", StringComparison.OrdinalIgnoreCase) ||
                key.Contains("vfdskin", StringComparison.OrdinalIgnoreCase))
            {
                // "vfdskin" matches anywhere in the key, not only as a prefix.
                return SettingsCategory.SkinAndDisplay;
            }

            // Tuners and NIM
            if (key.StartsWith("config.Nims.", StringComparison.OrdinalIgnoreCase))
            {
                return SettingsCategory.Tuners;
            }

            // Timezone
            if (key.StartsWith("config.timezone.", StringComparison.OrdinalIgnoreCase))
            {
                return SettingsCategory.Timezone;
            }

            // Plugins
            if (key.StartsWith("config.plugins.", StringComparison.OrdinalIgnoreCase))
            {
                return SettingsCategory.Plugins;
            }

            // General Usage
            if (key.StartsWith("config.usage.", StringComparison.OrdinalIgnoreCase))
            {
                return SettingsCategory.Usage;
            }

            // Keys that match no rule, including ones outside "config.", end up in Misc.
            return SettingsCategory.Misc;
        }

        /// <summary>
        /// Extracts and groups tuners from settings dictionary.
        /// </summary>
        public List<TunerInfo> DeduceTuners(Dictionary<string, string> settings)
        {
            // Sorted by NIM index so the result lists tuners in slot order, with one entry per
            // index.
            var activeNims = new SortedDictionary<int, (TunerFamily family, string typeName)>();

            foreach (var key in settings.Keys)
            {
                // config.Nims.0.dvbs.configMode
                // config.Nims.1.cable.scan_networkid
                if (key.StartsWith("config.Nims.", StringComparison.OrdinalIgnoreCase))
                {
                    // "config.Nims.1.cable.scan_networkid" splits into config, Nims, 1, cable,
                    // scan_networkid, giving index 1 and segment "cable"; keys with fewer than
                    // four segments or a non-numeric index are skipped.
                    var parts = key.Split('.');
                    if (parts.Length > 3 && int.TryParse(parts[2], out int idx))
                    {
                        string sub = parts[3].ToLowerInvariant();
                        // Later keys for the same index overwrite earlier ones, so a slot with
                        // both cable and satellite keys takes the family of whichever key is
                        // enumerated last. A segment matching none of the words, such as
                        // "configmode", records nothing.
                        if (sub.Contains("cable"))
                        {
                            activeNims[idx] = (TunerFamily.Cable, "DVB-C (Kaapeli)");
                        }
                        else if (sub.Contains("dvbs") || sub.Contains("sat") || sub.Contains("diseqc"))
                        {
                            activeNims[idx] = (TunerFamily.Satellite, "DVB-S2 (Satelliitti)");
                        }
                        else if (sub.Contains("terrestrial"))
                        {
                            activeNims[idx] = (TunerFamily.Terrestrial, "DVB-T2 (Antenni)");
                        }
                    }
                }
            }

            var result = new List<TunerInfo>();
            foreach (var kvp in activeNims)
            {
                // Name letters follow the index: slot 0 is "Viritin A", slot 2 "Viritin C"; slots
                // with no recognized key are absent, so indexes may have gaps.
                result.Add(new TunerInfo
                {
                    Index = kvp.Key,
                    Name = $"Viritin {(char)('A' + kvp.Key)}",
                    Type = kvp.Value.typeName,
                    Family = kvp.Value.family
                });
            }

            return result;
        }
    }
}
