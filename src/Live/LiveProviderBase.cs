/*
 * Defines the surface every live provider implements, fixing the provider type at construction and
 * creating one MediaQualityMonitor per instance. Room entry, screen push, excluded windows,
 * devices, device tests, music, preview and remote streams are all abstract, and so are the events
 * that report quality, levels and device changes. The base Dispose only writes a log line naming
 * the provider type.
 */
using HybridClass.Models;
using HybridClass.Models.EventArgs;

namespace HybridClass.Core.Live;

/// <summary>
/// A live provider: the room, its devices and the screen push, behind one surface.
/// </summary>
public abstract class LiveProviderBase : IDisposable
{
    protected LiveProviderBase(LiveProviderType providerType) => ProviderType = providerType;

    public LiveProviderType ProviderType { get; }

    /// <summary>
    /// Get-only, so one monitor object lasts as long as the provider.
    /// </summary>
    public MediaQualityMonitor Monitor { get; } = new();

    public abstract event EventHandler<NetworkQualityChangedEventArgs>? NetworkQualityChanged;
    public abstract event EventHandler<AudioDeviceVolumeChangedEventArgs>? AudioDeviceVolumeChanged;
    public abstract event EventHandler<AudioDevicePeekChangedEventArgs>? AudioDevicePeekChanged;
    /// <summary>
    /// Shares its args type with AudioDevicePeekChanged but is a separate event, so device test
    /// levels and in-room levels reach different handlers.
    /// </summary>
    public abstract event EventHandler<AudioDevicePeekChangedEventArgs>? AudioDeviceTestPeekChanged;
    public abstract event EventHandler<DeviceStateChangedEventArgs>? DeviceStateChanged;
    public abstract event EventHandler<string>? OnRemoteUserEnterRoom;
    public abstract event EventHandler<UserVideoEventArgs>? OnUserVideoAvailable;

    /// <summary>
    /// Enters the room and starts publishing the screen.
    /// </summary>
    public abstract Task StartPushAsync(string startArgument, params object[] args);
    public abstract Task StopPushAsync();
    /// <summary>
    /// Windows are passed as native handle values.
    /// </summary>
    public abstract void AddExcludedShareWindows(List<nint> windows);
    public abstract void RemoveExcludedShareWindows(List<nint> windows);
    public abstract void RemoveAllExcludedShareWindows();
    /// <summary>
    /// Returns the devices of the type together with the one currently in use, which may be null.
    /// </summary>
    public abstract Task<MediaDeviceCollection> GetDeviceInfos(MediaDeviceType deviceType);
    public abstract Task<uint> GetCurrentAudioDeviceVolume(AudioDeviceType deviceType);
    public abstract Task SetCurrentAudioDeviceVolume(AudioDeviceType deviceType, uint volume);
    /// <summary>
    /// The bool reports whether the device was switched.
    /// </summary>
    public abstract Task<bool> SetLiveDeviceAsync(MediaDeviceType deviceType, LiveDeviceItem deviceItem);
    public abstract Task SetDeviceEnableAsync(MediaDeviceType deviceType, bool enable);
    /// <summary>
    /// Each device test call reports success as a bool.
    /// </summary>
    public abstract Task<bool> StartMicrophoneDeviceTestAsync();
    public abstract Task<bool> StopMicrophoneDeviceTestAsync();
    public abstract Task<bool> StartSpeakerDeviceTestAsync(string filePath);
    public abstract Task<bool> StopSpeakerDeviceTestAsync();
    public abstract void PlayMusic(string path, bool isLocal);
    /// <summary>
    /// The rect is Left, Top, Right, Bottom in HybridClass.Models' CaptureRect.
    /// </summary>
    public abstract void UpdateScreenCaptureRect(CaptureRect rect);
    public abstract Task MuteScreenCaptureAsync(bool mute);
    public abstract Task StartLocalPreviewAsync(IntPtr rendView);
    public abstract Task StopLocalPreviewAsync();
    public abstract Task StartRemoteStreamAsync(string userId, IntPtr handle);
    public abstract Task StopRemoteStreamAsync(string userId);

    /// <summary>
    /// Virtual, so a derived provider can release its own resources; this base version only logs.
    /// </summary>
    public virtual void Dispose() => Log.Message($"[Live] {ProviderType} disposed.");
}
