/*
 * Receives the SDK's callbacks and turns each one into an event with the app's own types. Enums
 * are translated through TrtcParamsFactory. Network quality and newly active audio devices are
 * also written into the MediaQualityMonitor given at construction. When a device becomes active,
 * the callback queries the cloud instance it holds for that device's name.
 */
using HybridClass.Models;
using HybridClass.Models.EventArgs;
using ManageLiteAV;
using Trtc.Models;

namespace HybridClass.Core.Live;

/// <summary>
/// The SDK's callback: raises the provider's events, mapped through TrtcParamsFactory, and hands
/// the monitor the network quality and the audio device that became active.
/// </summary>
internal class TrtcCloudCallback : ITRTCCloudCallback
{
    private readonly ITRTCCloud _trtcCloud;
    private readonly MediaQualityMonitor _monitor;

    /// <summary>
    /// The cloud is kept only to open its device manager when a device becomes active.
    /// </summary>
    public TrtcCloudCallback(ITRTCCloud trtcCloud, MediaQualityMonitor monitor)
    {
        _trtcCloud = trtcCloud;
        _monitor = monitor;
    }

    public event EventHandler<NetworkQualityChangedEventArgs>? NetworkQualityChanged;
    public event EventHandler<AudioDeviceVolumeChangedEventArgs>? AudioDeviceVolumeChanged;
    public event EventHandler<AudioDevicePeekChangedEventArgs>? AudioDevicePeekChanged;
    public event EventHandler<DeviceStateChangedEventArgs>? DeviceStateChanged;
    public event EventHandler<string>? OnRemoteUserEnterRoom;
    public event EventHandler<UserVideoEventArgs>? OnUserVideoAvailable;

    public void onNetworkQuality(TRTCQualityInfo localQuality, TRTCQualityInfo[] remoteQuality, uint remoteQualityCount)
    {
        // Only the local quality is used; the remote quality array is ignored.
        var quality = TrtcParamsFactory.GetNetworkQuality(localQuality.quality);
        _monitor.NetworkQuality = quality;
        NetworkQualityChanged?.Invoke(this, new NetworkQualityChangedEventArgs(quality));
    }

    /// <summary>
    /// The local user, with an empty id, is the microphone's peek; the total of the remote users is
    /// the speaker's.
    /// </summary>
    public void onUserVoiceVolume(TRTCVolumeInfo[] userVolumes, uint userVolumesCount, uint totalVolume)
    {
        // Take(userVolumesCount) limits the walk to the valid entries even if the array is longer.
        // Entries with an empty userId are local, so two such entries raise two mic events.
        foreach (var local in userVolumes.Take((int)userVolumesCount).Where(v => string.IsNullOrEmpty(v.userId)))
        {
            AudioDevicePeekChanged?.Invoke(this, new AudioDevicePeekChangedEventArgs(AudioDeviceType.Mic, local.volume));
        }

        // Raised on every call, even when no local entry was found, so each callback yields one
        // speaker event after its mic events.
        AudioDevicePeekChanged?.Invoke(this, new AudioDevicePeekChangedEventArgs(AudioDeviceType.Speaker, totalVolume));
    }

    public void onAudioDeviceCaptureVolumeChanged(uint volume, bool muted) =>
        AudioDeviceVolumeChanged?.Invoke(this, new AudioDeviceVolumeChangedEventArgs(AudioDeviceType.Mic, volume, muted));

    public void onAudioDevicePlayoutVolumeChanged(uint volume, bool muted) =>
        AudioDeviceVolumeChanged?.Invoke(this, new AudioDeviceVolumeChangedEventArgs(AudioDeviceType.Speaker, volume, muted));

    public void onDeviceChange(string deviceId, TXMediaDeviceType type, TRTCDeviceState state)
    {
        var deviceType = TrtcParamsFactory.GetMediaDeviceType(type);
        var deviceState = TrtcParamsFactory.GetMediaDeviceState(state);
        // Only an Active microphone or speaker updates the monitor; Add, Remove and camera changes
        // just raise the event below.
        if (deviceState == MediaDeviceState.Active && deviceType is MediaDeviceType.MicroPhone or MediaDeviceType.Speaker)
        {
            using var deviceManager = _trtcCloud.getDeviceManager();
            // The id comes from the callback, but the name is read from the manager's current
            // device of that type; the using disposes the manager after the read.
            _monitor.UpdateAudioDeviceInfo(new AudioDeviceInfo
            {
                DeviceType = deviceType == MediaDeviceType.MicroPhone ? 0 : 1,
                Name = deviceManager.getCurrentDevice(type).getDeviceName(),
                Pid = deviceId
            });
        }

        // Raised for every device change, after any monitor update.
        DeviceStateChanged?.Invoke(this, new DeviceStateChangedEventArgs(deviceId, deviceType, deviceState));
    }

    public void onRemoteUserEnterRoom(string userId) => OnRemoteUserEnterRoom?.Invoke(this, userId);

    public void onUserVideoAvailable(string userId, bool available) =>
        OnUserVideoAvailable?.Invoke(this, new UserVideoEventArgs(userId, available));
}
