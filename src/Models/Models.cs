using Newtonsoft.Json;

namespace HybridClass.Models;

/// <summary>
/// Which IM implementation a caller asks the factory for.
/// </summary>
public class ImInfo
{
    public int Type { get; set; }
}

public class CommonResult
{
    public CommonResult(bool success, string? message)
    {
        Success = success;
        Message = message;
    }

    public bool Success { get; }
    public string? Message { get; }
}

/// <summary>
/// The options the client was started with.
/// </summary>
public class CommandOptions
{
    public string? UserToken { get; set; }
}

public static class GlobalInformation
{
    public static CommandOptions CommandOptions { get; set; } = new();

    /// <summary>
    /// The recorder of the current push: the helper process's user in the live room.
    /// </summary>
    public static string? RecorderId { get; set; }
}

/// <summary>
/// A chat message of the room; Time is in milliseconds.
/// </summary>
public class ChatMessage
{
    public ChatMessage(string fromId, string messageId, string message, ulong time)
    {
        FromId = fromId;
        MessageId = messageId;
        Message = message;
        Time = time;
    }

    public string FromId { get; }
    public string MessageId { get; }
    public string Message { get; }
    public ulong Time { get; }
    public string? UserName { get; set; }
}

/// <summary>
/// The content of a studentPublish command: the student and whether the mic was taken.
/// </summary>
[JsonObject]
public class MicroResult
{
    [JsonProperty("fromId")]
    public string? FromId { get; set; }

    [JsonProperty("result")]
    public bool Result { get; set; }
}

public enum RoomNotifyType
{
    EnterRoom,
    LeaveRoom
}

public enum LiveProviderType
{
    TrtcLive
}

public enum LiveType
{
    Live,
    Class
}

public enum AudioDeviceType
{
    Mic,
    Speaker
}

public enum MediaDeviceState
{
    Add,
    Remove,
    Active
}

public enum MediaDeviceType
{
    Unknown,
    MicroPhone,
    Speaker,
    Camera
}

public enum NetworkQuality
{
    Unknown,
    Excellent,
    Good,
    Poor,
    Bad,
    VBad,
    Down
}

public record CaptureRect(int Left, int Top, int Right, int Bottom);

public class LiveDeviceItem
{
    public string? Name { get; set; }
    public string? Pid { get; set; }
}

public class MediaDeviceCollection
{
    public MediaDeviceCollection(List<LiveDeviceItem> items) => Items = items;

    public List<LiveDeviceItem> Items { get; }
    public LiveDeviceItem? CurrentDevice { get; set; }
}
