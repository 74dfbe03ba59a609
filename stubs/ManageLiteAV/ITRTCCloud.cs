// Stand-in of the real-time audio/video SDK (not the real SDK). There is no renderer, device or
// media cloud behind it: it keeps the state that the calls set, reads the machine's devices from a
// JSON file (MANAGELITEAV_DEVICES, else devices.json beside this assembly) and calls back what the
// SDK itself calls back for those calls.
using Newtonsoft.Json;

namespace ManageLiteAV;

public class ITRTCCloud
{
    private static ITRTCCloud? _shareInstance;
    private readonly Dictionary<TXMediaDeviceType, List<ITXDeviceInfo>> _devices;
    private int _audioCaptureVolume = 100;
    private readonly Dictionary<TXMediaDeviceType, Timer> _deviceTests = new();

    private ITRTCCloud()
    {
        // The device list is read from a JSON file, so when that file is missing File.ReadAllText
        // throws out of getTRTCShareInstance; the SDK needs no such file.
        var path = Environment.GetEnvironmentVariable("MANAGELITEAV_DEVICES") is { Length: > 0 } file
            ? file
            : Path.Combine(AppContext.BaseDirectory, "devices.json");
        _devices = JsonConvert.DeserializeObject<Dictionary<TXMediaDeviceType, List<ITXDeviceInfo>>>(File.ReadAllText(path))
                   ?? new Dictionary<TXMediaDeviceType, List<ITXDeviceInfo>>();
    }

    public List<ITRTCCloudCallback> Callbacks { get; } = new();
    public TRTCParams? RoomParams { get; private set; }
    public TRTCAppScene? AppScene { get; private set; }
    public uint AudioVolumeEvaluationInterval { get; private set; }
    public bool LocalAudioStarted { get; private set; }
    public bool LocalAudioMuted { get; private set; }
    public string? SystemAudioLoopback { get; private set; }
    public bool AutoReceiveAudio { get; private set; } = true;
    public bool AutoReceiveVideo { get; private set; } = true;
    public TRTCRenderParams? LocalRenderParams { get; private set; }
    public IntPtr? CameraTestView { get; internal set; }
    public Dictionary<string, TRTCRenderParams> RemoteRenderParams { get; } = new();
    public Dictionary<string, IntPtr> RemoteViews { get; } = new();
    public Dictionary<string, bool> RemoteAudioMuted { get; } = new();
    public RECT? ScreenCaptureRect { get; private set; }
    public bool ScreenCaptureStarted { get; private set; }
    public bool ScreenCaptureMuted { get; private set; }
    public HashSet<IntPtr> ExcludedShareWindows { get; } = new();
    public string? PlayingMusic { get; private set; }

    public static ITRTCCloud getTRTCShareInstance() => _shareInstance ??= new ITRTCCloud();

    public static void destroyTRTCShareInstance()
    {
        _shareInstance?.exitRoom();
        _shareInstance = null;
    }

    /// <summary>
    /// A fixed string, unlike the SDK, which reports its own version.
    /// </summary>
    public string getSDKVersion() => "stand-in 1.0";

    public void addCallback(ITRTCCloudCallback callback) => Callbacks.Add(callback);

    public void removeCallback(ITRTCCloudCallback callback) => Callbacks.Remove(callback);

    public ITXDeviceManager getDeviceManager() => new(this);

    public void enterRoom(ref TRTCParams @params, TRTCAppScene scene)
    {
        RoomParams = @params;
        AppScene = scene;
    }

    public void exitRoom()
    {
        RoomParams = null;
        AppScene = null;
        LocalAudioStarted = false;
        ScreenCaptureStarted = false;
        RemoteViews.Clear();
    }

    public void setAudioCaptureVolume(int volume) => _audioCaptureVolume = volume;

    public int getAudioCaptureVolume() => _audioCaptureVolume;

    /// <summary>
    /// Only the interval is stored and onUserVoiceVolume is never called back here, unlike the SDK,
    /// which reports user volumes at that interval.
    /// </summary>
    public void enableAudioVolumeEvaluation(uint interval) => AudioVolumeEvaluationInterval = interval;

    public void startLocalAudio(TRTCAudioQuality quality) => LocalAudioStarted = true;

    public void muteLocalAudio(bool mute) => LocalAudioMuted = mute;

    /// <summary>
    /// A null path loops back the whole system's audio.
    /// </summary>
    public void startSystemAudioLoopback(string? path) => SystemAudioLoopback = path ?? "system";

    public void setDefaultStreamRecvMode(bool autoReceiveAudio, bool autoReceiveVideo)
    {
        AutoReceiveAudio = autoReceiveAudio;
        AutoReceiveVideo = autoReceiveVideo;
    }

    public void stopLocalPreview() => CameraTestView = null;

    public void setLocalRenderParams(ref TRTCRenderParams renderParams) => LocalRenderParams = renderParams;

    public void setRemoteRenderParams(string userId, TRTCVideoStreamType type, ref TRTCRenderParams renderParams)
        => RemoteRenderParams[userId] = renderParams;

    /// <summary>
    /// The stream type is ignored, so a user's big and sub streams share one entry, whereas the SDK
    /// keeps their views apart.
    /// </summary>
    public void startRemoteView(string userId, TRTCVideoStreamType type, IntPtr rendView) => RemoteViews[userId] = rendView;

    public void stopRemoteView(string userId, TRTCVideoStreamType type) => RemoteViews.Remove(userId);

    public void muteRemoteAudio(string userId, bool mute) => RemoteAudioMuted[userId] = mute;

    public void selectScreenCaptureTarget(RECT captureRect) => ScreenCaptureRect = captureRect;

    public void startScreenCapture() => ScreenCaptureStarted = true;

    public void stopScreenCapture() => ScreenCaptureStarted = false;

    public void muteLocalVideo(TRTCVideoStreamType type, bool mute) => ScreenCaptureMuted = mute;

    public void addExcludedShareWindow(IntPtr window) => ExcludedShareWindows.Add(window);

    public void removeExcludedShareWindow(IntPtr window) => ExcludedShareWindows.Remove(window);

    public void removeAllExcludedShareWindow() => ExcludedShareWindows.Clear();

    /// <summary>
    /// Answers 0, or -1 for a local file that does not exist.
    /// </summary>
    public int startPlayMusic(string path, bool isLocal)
    {
        if (isLocal && !File.Exists(path)) return -1;
        PlayingMusic = path;
        return 0;
    }

    internal List<ITXDeviceInfo> Devices(TXMediaDeviceType type) =>
        _devices.TryGetValue(type, out var devices) ? devices : new List<ITXDeviceInfo>();

    internal ITXDeviceInfo CurrentDevice(TXMediaDeviceType type) =>
        Devices(type).FirstOrDefault(d => d.Current) ?? new ITXDeviceInfo();

    /// <summary>
    /// A device test calls back the level of the current device, its volume, every interval.
    /// </summary>
    internal void StartDeviceTest(TXMediaDeviceType type, uint interval)
    {
        StopDeviceTest(type);
        _deviceTests[type] = new Timer(_ =>
        {
            var volume = CurrentDevice(type).Volume;
            foreach (var callback in Callbacks.ToList())
            {
                if (type == TXMediaDeviceType.TXMediaDeviceTypeMic) callback.onTestMicVolume(volume);
                else callback.onTestSpeakerVolume(volume);
            }
        }, null, interval, interval);
    }

    internal void StopDeviceTest(TXMediaDeviceType type)
    {
        if (_deviceTests.Remove(type, out var timer)) timer.Dispose();
    }
}
