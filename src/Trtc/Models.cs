/*
 * Mutable property classes, one per request or event passed to or from the helper; only
 * CaptureRect is a record, so two rects with the same four sides compare equal, which the tests
 * rely on when checking the rect the provider holds.
 */
namespace Trtc.Models;

// What crosses to the helper process over IPC. DeviceType is 0 for the microphone, 1 for the speaker.

public record CaptureRect(int Left, int Top, int Right, int Bottom);

public class ShareWindowChangedEventArgs
{
    /// <summary>
    /// AddItems and RemoveItems may be null when a change only adds, only removes, or clears
    /// everything through IsRemoveAllItems.
    /// </summary>
    public List<long>? AddItems { get; set; }
    public List<long>? RemoveItems { get; set; }
    public bool IsRemoveAllItems { get; set; }
}

public class AudioDeviceInfo
{
    public int DeviceType { get; set; }
    public string? Name { get; set; }
    public string? Pid { get; set; }
}

public class MuteLocalAudioInfo
{
    public bool Mute { get; set; }
}

public class AudioDeviceTestArgs
{
    public int DeviceType { get; set; }
    public string? SpeakerTestFile { get; set; }
}

public class PlayMusicArgs
{
    public string? AudioFile { get; set; }
    public bool IsLocal { get; set; }
}

public class UpdateScreenCaptureRectInfo
{
    public CaptureRect? CaptureRect { get; set; }
}

public class MuteScreenCaptureInfo
{
    public bool Mute { get; set; }
}

public class AudioDevicePeekChangedArgs
{
    public int DeviceType { get; set; }
    public uint Peek { get; set; }
}
