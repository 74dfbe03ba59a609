// Stand-in of the IM SDK (not the real SDK): a connection to the in-process stand-in server of
// ImServer.cs, with the members the project calls and one more for acting as another member.
using System.Text;
using Sytazo.InstantMessaging.DataModel;

namespace Sytazo.InstantMessaging;

public interface IImService : IDisposable
{
    bool IsConnected { get; }
    event EventHandler? Connected;
    event EventHandler? Disconnected;
    event EventHandler<IMMessageEventArgs>? MessageReceived;
    event EventHandler<IMRoomCommandEventArgs>? RoomCommandReceived;
    event EventHandler<IMSingleCommandEventArgs>? SingleCommandReceived;
    event EventHandler<IMNotifyEventArgs>? NotifyReceived;
    bool StartConnect(ConnectInfo connectInfo);
    bool JoinRoom(ulong roomId);
    void LeaveRoom(ulong roomId);
    void CloseConnect();
    SendResponse SendRoomCommand(ulong roomId, byte[] data, int priority);
    SendResponse SendSingleCommand(string message, List<PlatformType> platforms, List<string> targetIds);
    SendResponse SendRoomMessage(ulong roomId, string message, string? extras);
}

public class ImService : IImService
{
    private ImServer? _server;

    public bool IsConnected { get; private set; }
    public string UserId { get; private set; } = string.Empty;

    public event EventHandler? Connected;
    public event EventHandler? Disconnected;
    public event EventHandler<IMMessageEventArgs>? MessageReceived;
    public event EventHandler<IMRoomCommandEventArgs>? RoomCommandReceived;
    public event EventHandler<IMSingleCommandEventArgs>? SingleCommandReceived;
    public event EventHandler<IMNotifyEventArgs>? NotifyReceived;

    /// <summary>
    /// Answers false for a host that is not an absolute URI; otherwise connects in the background
    /// and raises Connected from another thread, after a network's delay.
    /// </summary>
    public bool StartConnect(ConnectInfo connectInfo)
    {
        if (!Uri.TryCreate(connectInfo.ImHost, UriKind.Absolute, out _)) return false;
        UserId = connectInfo.UserId ?? string.Empty;
        var server = ImServer.Get(connectInfo.ImHost!);
        Task.Run(async () =>
        {
            await Task.Delay(50);
            _server = server;
            IsConnected = true;
            server.Connect(this);
            Connected?.Invoke(this, EventArgs.Empty);
        });
        return true;
    }

    public bool JoinRoom(ulong roomId) => _server?.Join(this, roomId) ?? false;

    public void LeaveRoom(ulong roomId) => _server?.Leave(this, roomId);

    public void CloseConnect()
    {
        IsConnected = false;
        _server?.Disconnect(this);
        _server = null;
    }

    public SendResponse SendRoomCommand(ulong roomId, byte[] data, int priority)
    {
        var args = new IMRoomCommandEventArgs
        {
            Data = Encoding.UTF8.GetString(data),
            Time = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()
        };
        return SendToRoom(roomId, member => member.RoomCommandReceived?.Invoke(member, args));
    }

    public SendResponse SendRoomMessage(ulong roomId, string message, string? extras)
    {
        var args = new IMMessageEventArgs
        {
            MessageTargetType = MessageTargetType.RoomMessage,
            Extras = extras,
            FromId = UserId,
            FromName = UserId,
            Message = message
        };
        return SendToRoom(roomId, member => member.MessageReceived?.Invoke(member, args));
    }

    /// <summary>
    /// Reaches every connection of the target users; the platforms are not told apart here.
    /// </summary>
    public SendResponse SendSingleCommand(string message, List<PlatformType> platforms, List<string> targetIds)
    {
        if (_server == null) return new SendResponse(1, "not connected");
        var args = new IMSingleCommandEventArgs
        {
            Data = message,
            OriginData = Encoding.UTF8.GetBytes(message),
            Sources = new MessageSources { FromId = UserId }
        };
        foreach (var target in _server.UsersConnections(targetIds))
        {
            target.SingleCommandReceived?.Invoke(target, args);
        }

        return new SendResponse(0, "ok");
    }

    private SendResponse SendToRoom(ulong roomId, Action<ImService> deliver)
    {
        if (_server == null) return new SendResponse(1, "not connected");
        var others = _server.OtherMembers(this, roomId);
        if (others == null) return new SendResponse(2, $"not in room {roomId}");
        others.ForEach(deliver);
        return new SendResponse(0, "ok");
    }

    /// <summary>
    /// Called by the server for its notices to this connection.
    /// </summary>
    internal void Notify(NotifyType type, string data)
    {
        NotifyReceived?.Invoke(this, new IMNotifyEventArgs { Type = type, Data = data });
    }

    /// <summary>
    /// Called by the server when it drops this connection.
    /// </summary>
    internal void Drop()
    {
        IsConnected = false;
        _server = null;
        Disconnected?.Invoke(this, EventArgs.Empty);
    }

    public void Dispose() => CloseConnect();
}
