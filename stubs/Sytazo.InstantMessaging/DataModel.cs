// Stand-in of the IM SDK's data model (not the real SDK): only the members the project calls.
namespace Sytazo.InstantMessaging.DataModel;

/// <summary>
/// What a connection presents to the IM server.
/// </summary>
public class ConnectInfo
{
    public string? AppCode { get; set; }
    public string? AppId { get; set; }
    public string? DeviceMac { get; set; }
    public string? ImHost { get; set; }
    public string? Token { get; set; }
    public string? UserId { get; set; }
}

/// <summary>
/// Where a single command came from.
/// </summary>
public class MessageSources
{
    public string FromId { get; init; } = string.Empty;
}

public enum PlatformType
{
    CTL
}

public enum MessageTargetType
{
    RoomMessage
}

/// <summary>
/// The server's notices: a member entered or left a room, or this connection was kicked.
/// </summary>
public enum NotifyType
{
    EnterRoom,
    LeaveRoom,
    Kick
}

/// <summary>
/// The server's answer to a send; code 0 is success.
/// </summary>
public class SendResponse
{
    public int code;
    public string? message;

    public SendResponse(int code, string? message)
    {
        this.code = code;
        this.message = message;
    }
}
