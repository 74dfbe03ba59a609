using Newtonsoft.Json;

namespace HybridClass.Core.IM.General;

/// <summary>
/// The envelope of a single command: its action and its content.
/// </summary>
[JsonObject]
public class ImMessageFormat
{
    [JsonProperty("action")]
    public string? Action { get; set; }

    [JsonProperty("content")]
    public object? Content { get; set; }
}

/// <summary>
/// The extras of a room chat message.
/// </summary>
[JsonObject]
public class ImExtras
{
    [JsonProperty("messageId")]
    public string? MessageId { get; set; }
}
