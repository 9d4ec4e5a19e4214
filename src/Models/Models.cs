/*
 * Plain data classes and enums for programme guide rows, services, notices, favourites,
 * subtitles, box locations, stream details and file browser entries. Most string properties
 * default to empty text rather than null, while StreamInfo leaves values a stream may not report
 * as nullable.
 */
using System.Text.Json.Serialization;

namespace EnigmaSuite.Models;

public class EpgEntry
{
    public int Id { get; set; }
    public string Channel { get; set; } = "";
    public string Time { get; set; } = "";
    public string Event { get; set; } = "";
    public string Desc { get; set; } = "";
    public string SRef { get; set; } = "";
}

public class BoxService
{
    public string Name { get; set; } = "";
    /// <summary>
    /// Reads the JSON field s_running into Status, while Name uses the serializer's default naming.
    /// </summary>
    [JsonPropertyName("s_running")]
    public string Status { get; set; } = "";
}

public class AvatarApiResponse
{
    public string Service { get; set; } = "";
    public string ServiceRef { get; set; } = "";
    public string EventName { get; set; } = "";
    public string Txt { get; set; } = "";
    public string ChannelName { get; set; } = "";
    public string ChannelLogo { get; set; } = "";
}

public class NotificationItem
{
    public int Id { get; set; }
    public string Text { get; set; } = "";
    public string Timestamp { get; set; } = "";
    public bool Unread { get; set; } = true;
}

public class FavoriteChannel
{
    public int Id { get; set; }
    public string Name { get; set; } = "";
    public string SRef { get; set; } = "";
    public string Logo { get; set; } = "";
    public double Stability { get; set; } = 100.0; // SNR score
}

public class SubtitleItem
{
    public string Id { get; set; } = ""; // sRef or track id
    public string Name { get; set; } = "";
    public string Language { get; set; } = "";
    public string Type { get; set; } = ""; // DVB, SRT, ASS
}

public class BoxLocation
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public string Name { get; set; } = "";
    public string IpAddress { get; set; } = "192.168.1.50";
    public bool IsOnline { get; set; } = false;
}

public class StreamInfo
{
    public string Container { get; set; } = "unknown";
    public int? Width { get; set; }
    public int? Height { get; set; }
    public string? VideoCodec { get; set; }
    public string? AudioCodec { get; set; }
    public int? BitrateKbps { get; set; }
    public double? FrameRate { get; set; }
    public double? DurationSeconds { get; set; }
    public bool Seekable { get; set; }
}

public class SliderItem
{
    public int Id { get; set; }
    public string URL { get; set; } = "";
    public string Filename { get; set; } = "";
    public long Size { get; set; }
    public double ModifiedDate { get; set; }
    public string Type { get; set; } = "File";
}

public enum ExplorerEntryKind
{
    File,
    Directory,
    Drive
}

public class ExplorerEntry
{
    public string Path { get; set; } = "";
    public string Name { get; set; } = "";
    public ExplorerEntryKind Kind { get; set; }
    public long Size { get; set; }
    public long ModifiedUnix { get; set; }
    public string? Vendor { get; set; }
    public bool HasMetadata { get; set; }

    /// <summary>
    /// A Drive also reports true, so drives and directories both count as containers that can be
    /// opened.
    /// </summary>
    public bool IsDirectory => Kind == ExplorerEntryKind.Directory || Kind == ExplorerEntryKind.Drive;
}
