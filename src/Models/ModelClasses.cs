/*
 * Plain data classes shared by the services and the interface: receivers, tuners, per-key setting
 * comparisons, backup records, bouquets and channels. Computed properties derive display text,
 * colors and URLs from the stored fields; those marked JsonIgnore stay out of serialized JSON, and
 * the JsonPropertyName attributes map the "servicereference" and "servicename" fields onto Id and
 * Name.
 */
using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace EnigmaSuite.Models
{
    public class EnigmaBox
    {
        /// <summary>
        /// A new Guid per instance unless deserialization supplies one.
        /// </summary>
        public Guid Id { get; set; } = Guid.NewGuid();
        public string Name { get; set; } = string.Empty;
        public string Ip { get; set; } = string.Empty;
        public int Port { get; set; } = 80;
        public bool IsOnline { get; set; } = false;
        public string? Model { get; set; }
        public string? Distro { get; set; }
        public List<TunerInfo> Tuners { get; set; } = new List<TunerInfo>();

        [JsonIgnore]
        public string BaseUrl => Port == 80 ? $"http://{Ip}" : $"http://{Ip}:{Port}";

        /// <summary>
        /// Always uses port 8001 whatever Port holds, with the service reference appended as the
        /// path.
        /// </summary>
        public string StreamUrl(string sRef) => $"http://{Ip}:8001/{sRef}";

        /// <summary>
        /// Shows "Name (Ip)" when a name is set, otherwise only the Ip.
        /// </summary>
        public override string ToString()
        {
            if (!string.IsNullOrWhiteSpace(Name))
            {
                return $"{Name} ({Ip})";
            }
            return Ip;
        }
    }

    public class TunerInfo
    {
        public int Index { get; set; }
        public string Name { get; set; } = string.Empty;
        public string Type { get; set; } = string.Empty;
        public TunerFamily Family { get; set; } = TunerFamily.Unknown;

        [JsonIgnore]
        public string FamilyDisplayName
        {
            get
            {
                // The same display strings that SettingsParser.DeduceTuners stores in Type;
                // Unknown and any unlisted value get a generic label.
                switch (Family)
                {
                    case TunerFamily.Cable: return "DVB-C (Kaapeli)";
                    case TunerFamily.Satellite: return "DVB-S2 (Satelliitti)";
                    case TunerFamily.Terrestrial: return "DVB-T2 (Antenni)";
                    default: return "Tuntematon";
                }
            }
        }

        [JsonIgnore]
        public string ShortLetter => Index < 26 ? ((char)('A' + Index)).ToString() : Index.ToString();
    }

    public class TunerCompatibility
    {
        /// <summary>
        /// Defaults to Compatible, so a new SettingEntry starts with the green badge.
        /// </summary>
        public TunerCompatibilityType Type { get; set; } = TunerCompatibilityType.Compatible;
        public string SourceType { get; set; } = string.Empty;
        public string TargetType { get; set; } = string.Empty;

        public string BadgeText
        {
            get
            {
                switch (Type)
                {
                    case TunerCompatibilityType.Compatible: return "Yhteensopiva";
                    case TunerCompatibilityType.IncompatibleType: return "Eri tyyppi";
                    case TunerCompatibilityType.MissingInTarget: return "Puuttuu kohteesta";
                    case TunerCompatibilityType.Unknown: return "Ei tunnistettu";
                    default: return "";
                }
            }
        }

        /// <summary>
        /// Values outside the four listed types get "Transparent", a named color rather than a hex
        /// code.
        /// </summary>
        public string BadgeColorHex
        {
            get
            {
                switch (Type)
                {
                    case TunerCompatibilityType.Compatible: return "#16A34A";
                    case TunerCompatibilityType.IncompatibleType: return "#F59E0B";
                    case TunerCompatibilityType.MissingInTarget: return "#EF4444";
                    case TunerCompatibilityType.Unknown: return "#6B7280";
                    default: return "Transparent";
                }
            }
        }
    }

    public class SettingEntry
    {
        public string Key { get; set; } = string.Empty;
        public string? SourceValue { get; set; }
        public string? TargetValue { get; set; }
        public SettingsCategory Category { get; set; } = SettingsCategory.Misc;
        public TunerCompatibility TunerCompatibility { get; set; } = new TunerCompatibility();
        public bool IsSelected { get; set; } = false;

        /// <summary>
        /// Plain case-sensitive string comparison; two nulls count as equal, and a key present on
        /// only one side is always different.
        /// </summary>
        public bool IsDifferent => SourceValue != TargetValue;
        public bool IsOnlyInSource => SourceValue != null && TargetValue == null;
        public bool IsOnlyInTarget => SourceValue == null && TargetValue != null;
    }

    public class BackupRecord
    {
        public string BoxName { get; set; } = string.Empty;
        public string BoxIP { get; set; } = string.Empty;
        public DateTime Date { get; set; } = DateTime.Now;
        public string FilePath { get; set; } = string.Empty;
        public int EntryCount { get; set; } = 0;

        /// <summary>
        /// "g" gives short date and time in the current culture; the empty setter lets serializers
        /// or bindings write the property without effect.
        /// </summary>
        public string FormattedDate { get => Date.ToString("g"); set { } }
    }

    public class Bouquet
    {
        [JsonPropertyName("servicereference")]
        public string Id { get; set; } = string.Empty;
        [JsonPropertyName("servicename")]
        public string Name { get; set; } = string.Empty;
        public bool IsRadio { get; set; } = false;
    }

    public class Channel
    {
        [JsonPropertyName("servicereference")]
        public string Id { get; set; } = string.Empty;
        [JsonPropertyName("servicename")]
        public string Name { get; set; } = string.Empty;
        public string CurrentTitle { get; set; } = string.Empty;
        public string CurrentDesc { get; set; } = string.Empty;
        public int Duration { get; set; } = 0;
        public double Progress { get; set; } = 0;
    }
}
