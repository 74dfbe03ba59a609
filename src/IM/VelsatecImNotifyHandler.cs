using Sytazo.InstantMessaging;
using Sytazo.InstantMessaging.DataModel;

namespace HybridClass.Core.IM;

/// <summary>
/// Raises the IM service's notices: members entering and leaving the room, and a kick.
/// </summary>
public class VelsatecImNotifyHandler
{
    public event EventHandler<string>? NotifyEnterRoom;
    public event EventHandler<string>? NotifyLeaveRoom;
    public event EventHandler<string>? NotifyAccountKick;

    /// <summary>
    /// Leaves exactly one subscription, however often it runs.
    /// </summary>
    public void Register(IImService imService)
    {
        imService.NotifyReceived -= ImServiceOnNotifyReceived;
        imService.NotifyReceived += ImServiceOnNotifyReceived;
    }

    public void UnRegister(IImService imService) => imService.NotifyReceived -= ImServiceOnNotifyReceived;

    private void ImServiceOnNotifyReceived(object? sender, IMNotifyEventArgs e)
    {
        var handler = e.Type switch
        {
            NotifyType.EnterRoom => NotifyEnterRoom,
            NotifyType.LeaveRoom => NotifyLeaveRoom,
            _ => NotifyAccountKick
        };
        handler?.Invoke(this, e.Data);
    }
}
