/*
 * Holds the argument classes of the IM and live events. Each one copies its primary constructor
 * parameters into get-only properties, so the values cannot be changed after the event is raised.
 * The base is written as System.EventArgs because inside this namespace the bare name EventArgs
 * means the namespace itself.
 */
namespace HybridClass.Models.EventArgs;

public class RoomNotifyEventArgs(RoomNotifyType type, string userId) : System.EventArgs
{
    public RoomNotifyType Type { get; } = type;
    public string UserId { get; } = userId;
}

/// <summary>
/// A room command; Time is the server's, in milliseconds.
/// </summary>
public class RoomCommandEventArgs(string data, long time) : System.EventArgs
{
    public string Data { get; } = data;
    public long Time { get; } = time;
}

/// <summary>
/// The message itself is a ChatMessage whose UserName is settable, so only the reference held here
/// is fixed.
/// </summary>
public class RoomMessageEventArgs(ChatMessage message) : System.EventArgs
{
    public ChatMessage Message { get; } = message;
}

public class NetworkQualityChangedEventArgs(NetworkQuality quality) : System.EventArgs
{
    public NetworkQuality Quality { get; } = quality;
}

/// <summary>
/// Volume and Muted are the device's own level and mute state, not a speaking level.
/// </summary>
public class AudioDeviceVolumeChangedEventArgs(AudioDeviceType deviceType, uint volume, bool muted) : System.EventArgs
{
    public AudioDeviceType DeviceType { get; } = deviceType;
    public uint Volume { get; } = volume;
    public bool Muted { get; } = muted;
}

/// <summary>
/// Carries a momentary level; TrtcCloudCallback raises it with the local user's volume for the mic
/// and the summed volume for the speaker.
/// </summary>
public class AudioDevicePeekChangedEventArgs(AudioDeviceType deviceType, uint peek) : System.EventArgs
{
    public AudioDeviceType DeviceType { get; } = deviceType;
    public uint Peek { get; } = peek;
}

/// <summary>
/// DeviceId is the id string the SDK reports for the device.
/// </summary>
public class DeviceStateChangedEventArgs(string deviceId, MediaDeviceType deviceType, MediaDeviceState state) : System.EventArgs
{
    public string DeviceId { get; } = deviceId;
    public MediaDeviceType DeviceType { get; } = deviceType;
    public MediaDeviceState State { get; } = state;
}

public class UserVideoEventArgs(string userId, bool available) : System.EventArgs
{
    public string UserId { get; } = userId;
    public bool Available { get; } = available;
}
