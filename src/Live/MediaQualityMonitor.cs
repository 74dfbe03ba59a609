using HybridClass.Models;
using Newtonsoft.Json;
using Trtc.Models;
using CaptureRect = HybridClass.Models.CaptureRect;

namespace HybridClass.Core.Live;

/// <summary>
/// Keeps what the live room's media quality depends on: the stream, the capture area, the audio
/// devices and the network quality; each change is logged.
/// </summary>
public class MediaQualityMonitor
{
    private string? _streamId;
    private NetworkQuality _networkQuality;

    public string? StreamId
    {
        get => _streamId;
        set
        {
            _streamId = value;
            Log.Message($"[Monitor] Stream id: {value}");
        }
    }

    public NetworkQuality NetworkQuality
    {
        get => _networkQuality;
        set
        {
            _networkQuality = value;
            Log.Message($"[Monitor] Network quality: {value}");
        }
    }

    public CaptureRect? CaptureRect { get; private set; }
    public AudioDeviceInfo? Microphone { get; private set; }
    public AudioDeviceInfo? Speaker { get; private set; }

    public void UpdateCaptureRect(CaptureRect rect)
    {
        CaptureRect = rect;
        Log.Message($"[Monitor] Capture rect: {rect}");
    }

    /// <summary>
    /// DeviceType 0 is the microphone, 1 the speaker.
    /// </summary>
    public void UpdateAudioDeviceInfo(AudioDeviceInfo deviceInfo)
    {
        if (deviceInfo.DeviceType == 0) Microphone = deviceInfo;
        else Speaker = deviceInfo;
        Log.Message($"[Monitor] Audio device: {JsonConvert.SerializeObject(deviceInfo)}");
    }
}
