/*
 * Holds one programme guide event as raw Unix seconds plus a duration. It exposes local-time start
 * and end dates derived from those fields, and assignments to the derived dates are discarded.
 */
using System;
using System.Text.Json.Serialization;

namespace EnigmaSuite.Models;

public class EPGEvent
{
    public int Id { get; set; }
    public double BeginTimestamp { get; set; }
    public int Duration { get; set; }
    public string Title { get; set; } = string.Empty;
    public string Description { get; set; } = string.Empty;
    public string LongDescription { get; set; } = string.Empty;
    public string SRef { get; set; } = string.Empty;

    public DateTime StartDate
    {
        get
        {
            // The cast drops fractional seconds, so 90.7 is read as 90 seconds past the epoch.
            return DateTimeOffset.FromUnixTimeSeconds((long)BeginTimestamp).ToLocalTime().DateTime;
        }
        set { }
    }

    public DateTime EndDate
    {
        get { return StartDate.AddSeconds(Duration); }
        set { }
    }
}
