// Stand-in of the SDK's device manager and device lists (not the real SDK); see ITRTCCloud.cs.
namespace ManageLiteAV;

public class ITXDeviceManager : IDisposable
{
    private readonly ITRTCCloud _cloud;

    internal ITXDeviceManager(ITRTCCloud cloud) => _cloud = cloud;

    public ITXDeviceCollection getDevicesList(TXMediaDeviceType type) => new(_cloud.Devices(type).ToList());

    public ITXDeviceInfo getCurrentDevice(TXMediaDeviceType type) => _cloud.CurrentDevice(type);

    public uint getCurrentDeviceVolume(TXMediaDeviceType type) => _cloud.CurrentDevice(type).Volume;

    public void setCurrentDeviceVolume(TXMediaDeviceType type, uint volume)
    {
        _cloud.CurrentDevice(type).Volume = volume;
        foreach (var callback in _cloud.Callbacks.ToList())
        {
            if (type == TXMediaDeviceType.TXMediaDeviceTypeMic) callback.onAudioDeviceCaptureVolumeChanged(volume, false);
            else if (type == TXMediaDeviceType.TXMediaDeviceTypeSpeaker) callback.onAudioDevicePlayoutVolumeChanged(volume, false);
        }
    }

    /// <summary>
    /// Answers 0 and calls back the device as Active, or -1 when no device has that PID.
    /// </summary>
    public int setCurrentDevice(TXMediaDeviceType type, string? deviceId)
    {
        var devices = _cloud.Devices(type);
        var device = devices.FirstOrDefault(d => d.Pid == deviceId);
        if (device == null) return -1;
        devices.ForEach(d => d.Current = d == device);
        foreach (var callback in _cloud.Callbacks.ToList())
        {
            callback.onDeviceChange(device.Pid, type, TRTCDeviceState.TRTCDeviceStateActive);
        }

        return 0;
    }

    public void startCameraDeviceTest(IntPtr rendView) => _cloud.CameraTestView = rendView;

    public void stopCameraDeviceTest() => _cloud.CameraTestView = null;

    public void startMicDeviceTest(uint interval) => _cloud.StartDeviceTest(TXMediaDeviceType.TXMediaDeviceTypeMic, interval);

    public void stopMicDeviceTest() => _cloud.StopDeviceTest(TXMediaDeviceType.TXMediaDeviceTypeMic);

    /// <summary>
    /// Plays the test file on the current speaker; its level is called back every 300 ms.
    /// </summary>
    public void startSpeakerDeviceTest(string testAudioFilePath) =>
        _cloud.StartDeviceTest(TXMediaDeviceType.TXMediaDeviceTypeSpeaker, 300);

    public void stopSpeakerDeviceTest() => _cloud.StopDeviceTest(TXMediaDeviceType.TXMediaDeviceTypeSpeaker);

    /// <summary>
    /// Nothing native is held by the stand-in, so there is nothing to release.
    /// </summary>
    public void Dispose()
    {
    }
}

public class ITXDeviceCollection
{
    private readonly List<ITXDeviceInfo> _devices;

    internal ITXDeviceCollection(List<ITXDeviceInfo> devices) => _devices = devices;

    public uint getCount() => (uint)_devices.Count;

    public string getDeviceName(uint index) => _devices[(int)index].Name;

    public string getDevicePID(uint index) => _devices[(int)index].Pid;

    public void release() => _devices.Clear();
}

/// <summary>
/// One device of the devices file.
/// </summary>
public class ITXDeviceInfo
{
    public string Name { get; set; } = string.Empty;
    public string Pid { get; set; } = string.Empty;
    public bool Current { get; set; }
    public uint Volume { get; set; }

    public string getDeviceName() => Name;

    public string getDevicePID() => Pid;

    /// <summary>
    /// Nothing native is held by the stand-in, so there is nothing to release.
    /// </summary>
    public void release()
    {
    }
}
