/*
 * Defines a class room connection on the IM service that can join a room, send commands to the
 * whole room or to one target, and exit. Join and both sends report through CommonResult. Arrivals
 * such as room notices, commands, chat messages, mic applications and results come as events.
 */
using HybridClass.Models.EventArgs;

namespace HybridClass.Models.Interfaces;

/// <summary>
/// The class room on the IM service: join, send commands, and what arrives.
/// </summary>
public interface IInstantMessaging : IDisposable
{
    int Type { get; }
    bool IsDisposed { get; }
    /// <summary>
    /// roomInfoArgument is room JSON with SdkUrl, AppId and RoomId.
    /// </summary>
    Task<CommonResult> JoinRoomAsync(string teacherUid, string roomInfoArgument);
    Task<CommonResult> SendRoomCommandAsync(string message);
    /// <summary>
    /// Sends to the single user targetId rather than the room.
    /// </summary>
    Task<CommonResult> SendSingleCommandAsync(string message, string targetId);
    void ExitRoom();
    event EventHandler? Disconnected;
    event EventHandler<string>? OnAccountKick;
    event EventHandler<RoomNotifyEventArgs>? OnRoomNotify;
    event EventHandler<RoomCommandEventArgs>? OnReceiveRoomCommand;
    event EventHandler<RoomMessageEventArgs>? OnReceiveRoomMessage;
    event EventHandler<string>? OnMicroApply;
    event EventHandler<MicroResult>? OnMicroResult;
}
