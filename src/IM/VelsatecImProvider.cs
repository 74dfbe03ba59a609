using Sytazo.InstantMessaging;
using Sytazo.InstantMessaging.DataModel;
using HybridClass.Models;
using HybridClass.Models.Utils;

namespace HybridClass.Core.IM;

/// <summary>
/// IM 服务
/// </summary>
/// <remarks>
/// Wraps one ImService for its whole lifetime. Each connect attempt gets a new completion source,
/// and the service's Connected and Disconnected are re-raised to the owner.
/// </remarks>
internal class VelsatecImProvider : IDisposable
{
    private readonly IImService _imService = new ImService();

    /// <summary>
    /// 建立连接后的任务信号
    /// </summary>
    private TaskCompletionSource<bool>? _waitConnectSource;

    /// <summary>
    /// 建立连接后触发
    /// </summary>
    public event EventHandler? Connected;

    /// <summary>
    /// 断连时触发
    /// </summary>
    public event EventHandler? Disconnected;

    /// <summary>
    /// IM 服务提供者 获取 IM Service 对象
    /// </summary>
    public IImService Service => _imService;

    /// <summary>
    /// 初始化建立 IM 连接
    /// </summary>
    /// <param name="roomInfo">连接信息</param>
    /// <returns>连接是否成功</returns>
    public async Task<bool> InitializeConnectAsync(VelsatecImRoomInfo roomInfo)
    {
        Log.Message(
            $"[ImProvider] 初始化 ImService. {roomInfo.SdkUrl}; AppId:{roomInfo.AppId}; RoomId:{roomInfo.RoomId};");

        // 获取异步任务
        _waitConnectSource = new TaskCompletionSource<bool>();

        // 先取消事件绑定
        _imService.Connected -= ImServiceOnConnected;
        // Removing before adding keeps exactly one subscription of each handler when this method
        // is called more than once.
        _imService.Disconnected -= ImServiceOnAbnormalDisconnect;
        // 绑定事件
        _imService.Connected += ImServiceOnConnected;
        _imService.Disconnected += ImServiceOnAbnormalDisconnect;

        if (!_imService.IsConnected)
        {
            var imServiceConnectResult = _imService.StartConnect(new ConnectInfo
            {
                AppCode = "EasiNote5", // 业务线标识
                AppId = roomInfo.AppId, // 申请应用提供
                DeviceMac = MachineInfoUtil.GetMacFromSystem() ?? "CantGetMac", // 上层业务传入的 mac 地址
                ImHost = roomInfo.SdkUrl, // sdk 接口文档中提供
                Token = roomInfo.UserToken, // 令牌(建立自己的业务线系统时需要在中台申请)
                UserId = roomInfo.UserId // 教师的Uid
            });
            if (imServiceConnectResult)
            {
                // Not awaited. After 5 seconds it resolves this attempt's wait with false unless
                // the Connected callback has already set true; TrySetResult makes whichever comes
                // second do nothing.
                var waitConnectSource = _waitConnectSource;
                Task.Run(async () =>
                {
                    var timeoutThreshold = TimeSpan.FromSeconds(5);
                    await Task.Delay(timeoutThreshold);
                    // if timeout, set connect task false to stop waiting
                    if (waitConnectSource.TrySetResult(false))
                    {
                        Log.Message($"[ImProvider] 建立链接超时; 阈值：{timeoutThreshold.TotalSeconds} 秒");
                    }
                });
            }
            else
            {
                Log.Message("[ImProvider] 建立链接失败");
                _waitConnectSource.TrySetResult(false);
            }
        }
        else
        {
            // Already connected: the wait completes at once with true, and Connected is raised
            // again so the owner joins its room.
            _waitConnectSource.TrySetResult(true);
            Connected?.Invoke(this, EventArgs.Empty);
        }

        return await _waitConnectSource.Task;
    }

    /// <summary>
    /// IM 服务提供者在 IM 异常断开连接后触发事件布告
    /// </summary>
    private async void ImServiceOnAbnormalDisconnect(object? sender, EventArgs e)
    {
        Log.Message("[ImProvider] IM 回调：断开连接");
        var reconnectDelay = 5000;
        // A drop is reported only if the service is still not connected after 5000 ms; a reconnect
        // within that time is never raised as Disconnected.
        await Task.Delay(reconnectDelay);
        if (_imService.IsConnected)
        {
            return;
        }

        Disconnected?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// 成功建立连接后触发 通知其他对象可以使用
    /// </summary>
    private void ImServiceOnConnected(object? sender, EventArgs e)
    {
        Log.Message("[ImProvider] IM 回调：成功连接");
        // try set connect task result to true.
        _waitConnectSource?.TrySetResult(true);
        Connected?.Invoke(this, e);
    }

    public void Dispose() => _imService.Dispose();
}
