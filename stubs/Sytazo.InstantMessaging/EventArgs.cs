// Stand-in of the IM SDK's event arguments (not the real SDK).
using Sytazo.InstantMessaging.DataModel;

namespace Sytazo.InstantMessaging;

public class IMMessageEventArgs : EventArgs
{
    public MessageTargetType MessageTargetType { get; init; }
    public string? Extras { get; init; }
    public string FromId { get; init; } = string.Empty;
    public string FromName { get; init; } = string.Empty;
    public string Message { get; init; } = string.Empty;
}

public class IMRoomCommandEventArgs : EventArgs
{
    public string Data { get; init; } = string.Empty;

    /// <summary>
    /// Server time of the command, in milliseconds since the Unix epoch.
    /// </summary>
    public long Time { get; init; }
}

public class IMSingleCommandEventArgs : EventArgs
{
    public string Data { get; init; } = string.Empty;
    public byte[] OriginData { get; init; } = [];
    public MessageSources Sources { get; init; } = new();
}

/// <summary>
/// A server notice; Data is the member's user id, or the reason of a kick.
/// </summary>
public class IMNotifyEventArgs : EventArgs
{
    public NotifyType Type { get; init; }
    public string Data { get; init; } = string.Empty;
}
