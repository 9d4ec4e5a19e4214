/*
 * Models for receiver timers, auto-timer rules and recordings. Each turns its Unix-second fields
 * into local DateTime values on every read, and assignments to those derived properties are
 * discarded. Recording fields bind to lower-case JSON names through attributes. The size text and
 * the keyword label follow the current UI language.
 */
using System;
using System.Text.Json.Serialization;
using EnigmaSuite.Services;

namespace EnigmaSuite.Models;

public class EnigmaTimer
{
    public int EventId { get; set; }
    public string SRef { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public string Description { get; set; } = string.Empty;
    public double Begin { get; set; }
    public double End { get; set; }
    public int State { get; set; }

    /// <summary>
    /// A fresh Guid per instance, separate from EventId; the setter lets a deserializer or caller
    /// replace it.
    /// </summary>
    private Guid _id = Guid.NewGuid();
    public Guid Id { get => _id; set => _id = value; }

    public DateTime StartDate
    {
        get
        {
            return DateTimeOffset.FromUnixTimeSeconds((long)Begin).ToLocalTime().DateTime;
        }
        set { }
    }

    public DateTime EndDate
    {
        get
        {
            return DateTimeOffset.FromUnixTimeSeconds((long)End).ToLocalTime().DateTime;
        }
        set { }
    }
}

public class AutoTimerRule
{
    public string RuleId { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public string Match { get; set; } = string.Empty;
    
    /// <summary>
    /// Joins the localized keyword label with the quoted match text, so a Match of news yields the
    /// label followed by : "news".
    /// </summary>
    public string MatchDisplay => LocalizationService.Instance.GetString("Timers_Keyword", "") + ": \"" + Match + "\"";

    private Guid _id = Guid.NewGuid();
    public Guid Id { get => _id; set => _id = value; }
}

public class EnigmaMovie
{
    public DateTime Date
    {
        get
        {
            return DateTimeOffset.FromUnixTimeSeconds((long)Time).ToLocalTime().DateTime;
        }
        set { }
    }

    /// <summary>
    /// Id is filled from the serviceref JSON field, not generated locally.
    /// </summary>
    [JsonPropertyName("serviceref")]
    public string Id { get; set; } = string.Empty;
    
    [JsonPropertyName("eventname")]
    public string Name { get; set; } = string.Empty;
    
    [JsonPropertyName("recordingtime")]
    public double Time { get; set; }
    
    [JsonPropertyName("filesize")]
    public long Filesize { get; set; }
    
    [JsonPropertyName("description")]
    public string Description { get; set; } = string.Empty;
    
    [JsonPropertyName("filename")]
    public string Filename { get; set; } = string.Empty;
    
    public string SizeString
    {
        get
        {
            // Converts bytes to mebibytes; values strictly above 1024 switch to the larger unit
            // with two decimals, so 2147483648 bytes gives 2.00 GB and 524288000 gives 500.0 MB.
            // The decimal separator follows the current culture.
            double mb = Filesize / (1024.0 * 1024.0);
            if (mb > 1024)
            {
                return $"{(mb / 1024.0):F2} {(LocalizationService.Instance.IsFinnish ? "Gt" : "GB")}";
            }
            return $"{mb:F1} {(LocalizationService.Instance.IsFinnish ? "Mt" : "MB")}";
        }
        set { }
    }
}
