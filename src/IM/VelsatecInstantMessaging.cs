/*
 * Adapts the IM SDK to IInstantMessaging. JoinRoomAsync parses and checks the room JSON, stores
 * the room id, connects through the provider, then waits for the room join, which is done in the
 * provider's Connected callback and reported through _waitJoinRoomSource. Incoming messages, room
 * commands, member and kick notices and microphone commands are re-raised as this class's own
 * events. _roomId is shared by joining, sending and leaving, so SendRoomCommandAsync throws unless
 * a join has set it. ExitRoom leaves and closes the connection, and Dispose also disposes the
 * handler and provider.
 */
using Sytazo.InstantMessaging;
using Sytazo.InstantMessaging.DataModel;
using HybridClass.Core.IM.General;
using HybridClass.Models;
using HybridClass.Models.EventArgs;
using HybridClass.Models.Interfaces;
using HybridClass.Models.Utils;
using Newtonsoft.Json;
using System.Collections.Generic;
using System.Text;

namespace HybridClass.Core.IM;

/// <summary>
/// 即时通讯模块
/// </summary>
internal class VelsatecInstantMessaging : IInstantMessaging
{
    /// <summary>
    /// One provider serves this object for its whole life and is disposed only in Dispose.
    /// </summary>
    private readonly VelsatecImProvider _velsatecImProvider;

    /// <summary>
    /// Built in the constructor rather than inline because it needs the provider's Service.
    /// </summary>
    private readonly VelsatecImCommandHandler _imCommandHandler;
    private readonly VelsatecImNotifyHandler _imNotifyHandler = new();

    private readonly MicroApplyCommandHandler _microApplyCommandHandler = new();
    private readonly MicroResultCommandHandler _microResultCommandHandler = new();

    /// <summary>
    /// Made anew by each JoinRoomAsync. The Connected handler completes it with the join result and
    /// the Disconnected handler completes it with false.
    /// </summary>
    private TaskCompletionSource<bool>? _waitJoinRoomSource;

    /// <summary>
    /// 构造函数
    /// </summary>
    public VelsatecInstantMessaging()
    {
        _velsatecImProvider = new VelsatecImProvider();
        _imCommandHandler = new VelsatecImCommandHandler(_velsatecImProvider.Service);

        // The notify handler's three events become OnRoomNotify, tagged EnterRoom or LeaveRoom,
        // and OnAccountKick. It is attached to the service only after a room join succeeds.
        _imNotifyHandler.NotifyEnterRoom += (sender, uid) =>
        {
            OnRoomNotify?.Invoke(sender, new RoomNotifyEventArgs(RoomNotifyType.EnterRoom, uid));
        };
        _imNotifyHandler.NotifyLeaveRoom += (sender, uid) =>
        {
            OnRoomNotify?.Invoke(sender, new RoomNotifyEventArgs(RoomNotifyType.LeaveRoom, uid));
        };
        _imNotifyHandler.NotifyAccountKick += (sender, reason) =>
        {
            OnAccountKick?.Invoke(sender, reason);
        };

        // Every subscription made here is undone in UnRegisterEvent.
        _velsatecImProvider.Connected += VelsatecImProviderOnConnected;
        _velsatecImProvider.Disconnected += VelsatecImProviderOnDisconnected;

        _velsatecImProvider.Service.MessageReceived += ServiceOnMessageReceived;
        _velsatecImProvider.Service.RoomCommandReceived += ServiceOnRoomCommandReceived;
        // 上麦申请命令监听
        _microApplyCommandHandler.OnMicroApply += MicroApplyCommandHandlerOnOnMicroApply;
        // Each command handler is registered with the IM command handler, and its event is
        // forwarded as OnMicroApply or OnMicroResult.
        _imCommandHandler.RegisterCommandCallback(_microApplyCommandHandler);
        // 上麦结果命令监听
        _microResultCommandHandler.OnMicroResult += MicroResultCommandHandlerOnOnMicroResult;
        _imCommandHandler.RegisterCommandCallback(_microResultCommandHandler);
    }

    private void VelsatecImProviderOnConnected(object? sender, EventArgs e)
    {
        // Runs on every provider Connected, including the one raised when the service was already
        // connected. It uses the _roomId stored by the latest JoinRoomAsync.
        var joinRoomSuccess = _velsatecImProvider.Service.JoinRoom(_roomId);
        if (joinRoomSuccess)
        {
            _imNotifyHandler.Register(_velsatecImProvider.Service);
        }

        // TrySetResult makes later connects do nothing to an already finished wait. The null check
        // covers a connect before any JoinRoomAsync.
        _waitJoinRoomSource?.TrySetResult(joinRoomSuccess);
        Log.Message($"[VelsatecInstantMessaging] IM 加入房间：{joinRoomSuccess}");
    }

    private void VelsatecImProviderOnDisconnected(object? sender, EventArgs e)
    {
        // Ends a pending join wait with false so JoinRoomAsync returns instead of waiting forever.
        // If the wait is already done, this does nothing.
        _waitJoinRoomSource?.TrySetResult(false);
        Disconnected?.Invoke(this, e);
    }

    /// <summary>
    /// IM 类型
    /// </summary>
    public int Type => 0;

    /// <summary>
    /// 通过 IM 建立连接加入房间
    /// </summary>
    /// <param name="teacherUid">教师ID</param>
    /// <param name="roomInfoArgument">PPT传入IM信息的 JsonObject</param>
    /// <returns></returns>
    public async Task<CommonResult> JoinRoomAsync(string teacherUid, string roomInfoArgument)
    {
        // 反序列化 json 字符串
        var roomInfo = JsonConvert.DeserializeObject<VelsatecImRoomInfo>(roomInfoArgument);
        // Null here means the JSON was the literal null. Malformed JSON throws from
        // DeserializeObject instead.
        if (roomInfo == null)
        {
            return new CommonResult(false, $"传入参数的实例必须为 {typeof(VelsatecImRoomInfo)}");
        }

        // Any UserId or UserToken in the JSON is overwritten by the caller's uid and the global
        // token.
        roomInfo.UserId = teacherUid;
        roomInfo.UserToken = GlobalInformation.CommandOptions.UserToken;

        // 检查房间参数
        if (!CheckRoomArgs(roomInfo, out var error))
        {
            return new CommonResult(false, "参数错误 " + error);
        }

        // Conversion errors in RoomId throw here, because CheckRoomArgs does not look at RoomId.
        _roomId = Convert.ToUInt64(roomInfo.RoomId);

        // 加入房间: the wait is made before connecting, as the Connected handler may run first.
        _waitJoinRoomSource = new TaskCompletionSource<bool>();

        // 建立连接
        if (!await _velsatecImProvider.InitializeConnectAsync(roomInfo))
        {
            // Covers both a rejected StartConnect and the provider's five-second timeout.
            return new CommonResult(false, "IM 连接失败！");
        }

        // The wait may already be complete by now, because the Connected handler can run inside
        // InitializeConnectAsync.
        if (!await _waitJoinRoomSource.Task)
        {
            return new CommonResult(false, "加入 IM 房间 " + roomInfo.RoomId + " 失败!");
        }

        return new CommonResult(true, null);
    }

    /// <summary>
    /// 发送房间信令
    /// </summary>
    /// <param name="message">信令内容</param>
    /// <returns>发送是否成功</returns>
    public async Task<CommonResult> SendRoomCommandAsync(string message)
    {
        // Zero means no room has been joined yet, or ExitRoom has already run.
        if (_roomId == 0)
        {
            throw new InvalidOperationException("房间Id为0，无法发送房间信令，请先加入房间！");
        }

        // The blocking SDK call runs on the thread pool. A response code of 0 counts as success,
        // and the SDK message is returned either way.
        return await Task.Run(() =>
        {
            var data = Encoding.UTF8.GetBytes(message);
            var rsp = _velsatecImProvider.Service.SendRoomCommand(_roomId, data, 0);
            var success = rsp.code == 0;
            return new CommonResult(success, rsp.message);
        });
    }

    /// <summary>
    /// 发送单点信令
    /// </summary>
    /// <param name="message">信令内容</param>
    /// <param name="targetId">目标送达Id</param>
    /// <returns>发送是否成功</returns>
    public async Task<CommonResult> SendSingleCommandAsync(string message, string targetId)
    {
        return await Task.Run(() =>
        {
            // Targets only the CTL platform for the single id given. There is no room check, so
            // this works whether or not a room has been joined.
            var rsp = _velsatecImProvider.Service.SendSingleCommand(message, new List<PlatformType> { PlatformType.CTL },
                new List<string> { targetId });
            var success = rsp.code == 0;
            return new CommonResult(success, rsp.message);
        });
    }

    /// <summary>
    /// 与服务器的连接断开
    /// </summary>
    public event EventHandler? Disconnected;

    /// <summary>
    /// 账号在别处登录，被 IM 服务踢出
    /// </summary>
    public event EventHandler<string>? OnAccountKick;

    /// <summary>
    /// 当房间内其他成员加入或退出时触发
    /// </summary>
    public event EventHandler<RoomNotifyEventArgs>? OnRoomNotify;

    /// <summary>
    /// 收到房间信令
    /// </summary>
    public event EventHandler<RoomCommandEventArgs>? OnReceiveRoomCommand;

    /// <summary>
    /// 收到房间消息
    /// </summary>
    public event EventHandler<RoomMessageEventArgs>? OnReceiveRoomMessage;

    /// <summary>
    /// 上麦申请
    /// </summary>
    public event EventHandler<string>? OnMicroApply;

    /// <summary>
    /// 连麦结果
    /// </summary>
    public event EventHandler<MicroResult>? OnMicroResult;

    /// <summary>
    /// 退出房间，释放资源
    /// </summary>
    public void ExitRoom()
    {
        // Handlers are removed before leaving and closing, so any callbacks raised by those calls
        // no longer reach this object. The provider is kept and not disposed.
        UnRegisterEvent();
        _velsatecImProvider.Service.LeaveRoom(_roomId);
        _roomId = 0;
        _velsatecImProvider.Service.CloseConnect();
    }

    /// <summary>
    /// Fields are checked in order and the first empty one is reported. For example, an empty
    /// SdkUrl returns false before AppId is looked at.
    /// </summary>
    private bool CheckRoomArgs(VelsatecImRoomInfo roomInfo, out string error)
    {
        error = string.Empty;
        if (roomInfo == null)
        {
            error = "传入的 json 无法解析为对应的 RoomInfo 对象";
            return false;
        }

        if (string.IsNullOrEmpty(roomInfo.SdkUrl))
        {
            error = "解析得到的 SdkUrl 为空";
            return false;
        }

        if (string.IsNullOrEmpty(roomInfo.AppId))
        {
            error = "解析得到的 AppId 为空";
            return false;
        }

        if (string.IsNullOrEmpty(roomInfo.UserId))
        {
            error = "解析得到的 UserId 为空";
            return false;
        }

        if (string.IsNullOrEmpty(roomInfo.UserToken))
        {
            error = "解析得到的 UserToken 为空";
            return false;
        }

        return true;
    }

    /// <summary>
    /// 当前端已经建立好连接时 收到消息后触发
    /// </summary>
    private void ServiceOnMessageReceived(object? sender, IMMessageEventArgs e)
    {
        // Only room messages are forwarded, and every other target type is dropped.
        if (e.MessageTargetType == MessageTargetType.RoomMessage)
        {
            string messageId = string.Empty;
            if (!string.IsNullOrEmpty(e.Extras))
            {
                // The message id comes from the Extras JSON. If Extras is missing or has no id,
                // the error is logged and the message is still raised with an empty id.
                messageId = JsonConvert.DeserializeObject<ImExtras>(e.Extras)?.MessageId ?? string.Empty;
                if (string.IsNullOrEmpty(messageId))
                {
                    Log.Error("[IM] extras lack messageId.");
                }
            }
            else
            {
                Log.Error("[IM] RoomMessage miss extras, can't resolve messageId.");
            }

            // The timestamp is the local time of receipt, not a time taken from the SDK event.
            OnReceiveRoomMessage?.Invoke(this,
                new RoomMessageEventArgs(new ChatMessage(e.FromId, messageId, e.Message,
                    (ulong)DateTime.Now.ToTimestamp(false))
                { UserName = e.FromName }));
        }
    }

    private void ServiceOnRoomCommandReceived(object? sender, IMRoomCommandEventArgs e)
    {
        // Command data and time are passed on unchanged.
        OnReceiveRoomCommand?.Invoke(this,
            new RoomCommandEventArgs(e.Data, e.Time));
    }

    /// <summary>
    /// 上麦申请回调
    /// </summary>
    private void MicroApplyCommandHandlerOnOnMicroApply(object? sender, string e)
    {
        OnMicroApply?.Invoke(this, e);
    }

    /// <summary>
    /// 上麦结果回调
    /// </summary>
    private void MicroResultCommandHandlerOnOnMicroResult(object? sender, MicroResult result)
    {
        OnMicroResult?.Invoke(this, result);
    }

    /// <summary>
    /// 取消事件绑定
    /// </summary>
    private void UnRegisterEvent()
    {
        // Reverses the constructor's subscriptions and detaches the notify handler. It runs from
        // both ExitRoom and Dispose, and removing a C# event handler that is no longer attached
        // does nothing.
        _imNotifyHandler.UnRegister(_velsatecImProvider.Service);
        _velsatecImProvider.Connected -= VelsatecImProviderOnConnected;
        _velsatecImProvider.Disconnected -= VelsatecImProviderOnDisconnected;

        _velsatecImProvider.Service.MessageReceived -= ServiceOnMessageReceived;
        _velsatecImProvider.Service.RoomCommandReceived -= ServiceOnRoomCommandReceived;

        // 上麦申请命令监听
        _microApplyCommandHandler.OnMicroApply -= MicroApplyCommandHandlerOnOnMicroApply;
        _imCommandHandler.UnRegisterCommandCallback(_microApplyCommandHandler);

        // 上麦结果命令监听
        _microResultCommandHandler.OnMicroResult -= MicroResultCommandHandlerOnOnMicroResult;
        _imCommandHandler.UnRegisterCommandCallback(_microResultCommandHandler);
    }

    /// <summary>
    /// 是否已经释放资源
    /// </summary>
    public bool IsDisposed { get; private set; }

    /// <summary>
    /// Zero marks the state with no room.
    /// </summary>
    private ulong _roomId;

    /// <summary>
    /// 释放资源，此对象生命周期结束
    /// </summary>
    public void Dispose()
    {
        // The command handler is disposed before the provider, whose Service the handler was
        // created with.
        IsDisposed = true;
        UnRegisterEvent();
        _imCommandHandler.Dispose();
        _velsatecImProvider.Dispose();
    }
}
