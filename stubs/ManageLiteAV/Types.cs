// Stand-in of the real-time audio/video SDK's types (not the real SDK): only the members called.
namespace ManageLiteAV;

public enum TRTCAppScene
{
    TRTCAppSceneLIVE,
    TRTCAppSceneVoiceChatRoom
}

public enum TRTCRoleType
{
    TRTCRoleAnchor,
    TRTCRoleAudience
}

public enum TXMediaDeviceType
{
    TXMediaDeviceTypeUnknown,
    TXMediaDeviceTypeMic,
    TXMediaDeviceTypeSpeaker,
    TXMediaDeviceTypeCamera
}

public enum TRTCQuality
{
    TRTCQuality_Unknown,
    TRTCQuality_Excellent,
    TRTCQuality_Good,
    TRTCQuality_Poor,
    TRTCQuality_Bad,
    TRTCQuality_Vbad,
    TRTCQuality_Down
}

public enum TRTCDeviceState
{
    TRTCDeviceStateAdd,
    TRTCDeviceStateRemove,
    TRTCDeviceStateActive
}

public enum TRTCAudioQuality
{
    TRTCAudioQualitySpeech
}

public enum TRTCVideoStreamType
{
    TRTCVideoStreamTypeBig,
    TRTCVideoStreamTypeSub
}

public enum TRTCVideoFillMode
{
    TRTCVideoFillMode_Fill
}

public enum TRTCVideoRotation
{
    TRTCVideoRotation0
}

public enum TRTCVideoMirrorType
{
    TRTCVideoMirrorType_Disable
}

/// <summary>
/// Room entry parameters; roomId is the numeric room, strRoomId the string one.
/// </summary>
public struct TRTCParams
{
    public uint sdkAppId;
    public string? streamId;
    public string? userId;
    public string? userSig;
    public uint roomId;
    public string? strRoomId;
    public TRTCRoleType role;
}

public struct TRTCRenderParams
{
    public TRTCVideoFillMode fillMode;
    public TRTCVideoRotation rotation;
    public TRTCVideoMirrorType mirrorType;
}

/// <summary>
/// A screen area in pixels.
/// </summary>
public struct RECT
{
    public int left;
    public int top;
    public int right;
    public int bottom;
}

public struct TRTCQualityInfo
{
    public string? userId;
    public TRTCQuality quality;
}

/// <summary>
/// A user's voice volume (0 to 100); an empty userId is the local user.
/// </summary>
public struct TRTCVolumeInfo
{
    public string? userId;
    public uint volume;
}

/// <summary>
/// The SDK's callbacks; an implementer overrides the ones it needs.
/// </summary>
public interface ITRTCCloudCallback
{
    void onNetworkQuality(TRTCQualityInfo localQuality, TRTCQualityInfo[] remoteQuality, uint remoteQualityCount) { }
    void onUserVoiceVolume(TRTCVolumeInfo[] userVolumes, uint userVolumesCount, uint totalVolume) { }
    void onAudioDeviceCaptureVolumeChanged(uint volume, bool muted) { }
    void onAudioDevicePlayoutVolumeChanged(uint volume, bool muted) { }
    void onDeviceChange(string deviceId, TXMediaDeviceType type, TRTCDeviceState state) { }
    void onRemoteUserEnterRoom(string userId) { }
    void onUserVideoAvailable(string userId, bool available) { }
    void onTestMicVolume(uint volume) { }
    void onTestSpeakerVolume(uint volume) { }
}
