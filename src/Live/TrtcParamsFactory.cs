/*
 * Translates between the app's models and TRTC SDK types. GetParams turns the JSON start argument
 * into TrtcParams carrying the teacher uid. GetEnterRoomParams then builds the SDK's TRTCParams
 * from that object. The remaining methods map scene, device type, network quality and device state
 * enums, and supply the render settings used for previews and remote views.
 */
using System;
using HybridClass.Models;
using HybridClass.Models.EventArgs;
using HybridClass.Models.Params;
using ManageLiteAV;
using Newtonsoft.Json;
using Trtc.Models;
using MediaDeviceState = HybridClass.Models.MediaDeviceState;
using MediaDeviceType = HybridClass.Models.MediaDeviceType;
using NetworkQuality = HybridClass.Models.NetworkQuality;

namespace HybridClass.Core.Live;

/// <summary>
///     Trtc 参数工厂类
/// </summary>
internal static class TrtcParamsFactory
{
    public static TRTCAppScene GetAppScene(LiveType liveType)
    {
        // Class maps to the voice chat room scene. Any LiveType other than Live or Class throws.
        return liveType switch
        {
            LiveType.Live => TRTCAppScene.TRTCAppSceneLIVE,
            LiveType.Class => TRTCAppScene.TRTCAppSceneVoiceChatRoom,
            _ => throw new ArgumentOutOfRangeException(nameof(liveType), liveType, null)
        };
    }

    public static TrtcParams? GetParams(string teacherUid, string trtcParams)
    {
        // Malformed JSON throws here; a null return is passed on to the caller.
        var obj = JsonConvert.DeserializeObject<TrtcParams>(trtcParams);
        if (obj == null)
        {
            return null;
        }

        // Any UserId in the JSON is overwritten by the caller's teacher uid.
        obj.UserId = teacherUid;

        return obj;
    }

    public static TRTCParams GetEnterRoomParams(TrtcParams trtcParams, bool isUseStreamId = false)
    {
        // Role 0 is anchor and 1 is audience; any other number also falls back to anchor, so 5
        // gives TRTCRoleAnchor.
        var role = trtcParams.Role switch
        {
            0 => TRTCRoleType.TRTCRoleAnchor,
            1 => TRTCRoleType.TRTCRoleAudience,
            _ => TRTCRoleType.TRTCRoleAnchor
        };

        // streamId is sent only when isUseStreamId is true. TrtcLiveProvider uses the default
        // false, so there it is null. Both the numeric roomId and the string strRoomId are filled.
        return new TRTCParams
        {
            sdkAppId = trtcParams.SdkAppId,
            streamId = isUseStreamId ? trtcParams.StreamId : null,
            userId = trtcParams.UserId,
            userSig = trtcParams.UserSig,
            roomId = trtcParams.RoomNumberId,
            strRoomId = trtcParams.RoomId,
            role = role
        };
    }

    public static TXMediaDeviceType GetTXMediaDeviceType(HybridClass.Models.MediaDeviceType deviceType)
    {
        // Unmapped types become TXMediaDeviceTypeUnknown instead of throwing.
        return deviceType switch
        {
            HybridClass.Models.MediaDeviceType.MicroPhone => TXMediaDeviceType.TXMediaDeviceTypeMic,
            HybridClass.Models.MediaDeviceType.Speaker => TXMediaDeviceType.TXMediaDeviceTypeSpeaker,
            HybridClass.Models.MediaDeviceType.Camera => TXMediaDeviceType.TXMediaDeviceTypeCamera,
            _ => TXMediaDeviceType.TXMediaDeviceTypeUnknown
        };
    }
    public static MediaDeviceType GetMediaDeviceType(TXMediaDeviceType deviceType)
    {
        // The inverse of GetTXMediaDeviceType; anything unmapped becomes Unknown.
        return deviceType switch
        {
            TXMediaDeviceType.TXMediaDeviceTypeMic => MediaDeviceType.MicroPhone,
            TXMediaDeviceType.TXMediaDeviceTypeSpeaker =>MediaDeviceType.Speaker,
            TXMediaDeviceType.TXMediaDeviceTypeCamera => MediaDeviceType.Camera,
            _ => MediaDeviceType.Unknown
        };
    }
    public static NetworkQuality GetNetworkQuality(TRTCQuality quality)
    {
        // Unmapped SDK qualities become NetworkQuality.Unknown.
        return quality switch
        {
            TRTCQuality.TRTCQuality_Excellent => NetworkQuality.Excellent,
            TRTCQuality.TRTCQuality_Good => NetworkQuality.Good,
            TRTCQuality.TRTCQuality_Poor => NetworkQuality.Poor,
            TRTCQuality.TRTCQuality_Bad => NetworkQuality.Bad,
            TRTCQuality.TRTCQuality_Vbad => NetworkQuality.VBad,
            TRTCQuality.TRTCQuality_Down => NetworkQuality.Down,
            _ => NetworkQuality.Unknown
        };
    }

    public static MediaDeviceState GetMediaDeviceState(TRTCDeviceState deviceState)
    {
        // Unlike the other device mappings, an unmapped state throws ArgumentOutOfRangeException.
        return deviceState switch
        {
            TRTCDeviceState.TRTCDeviceStateAdd => MediaDeviceState.Add,
            TRTCDeviceState.TRTCDeviceStateRemove => MediaDeviceState.Remove,
            TRTCDeviceState.TRTCDeviceStateActive => MediaDeviceState.Active,
            _ => throw new ArgumentOutOfRangeException(nameof(deviceState), deviceState, null)
        };
    }

    public static TRTCRenderParams GetDefaultRenderParams()
    {
        // Fill mode, no rotation and no mirroring. TrtcLiveProvider uses this for both the local
        // preview and remote views.
        return new TRTCRenderParams
        {
            fillMode = TRTCVideoFillMode.TRTCVideoFillMode_Fill,
            rotation = TRTCVideoRotation.TRTCVideoRotation0,
            mirrorType = TRTCVideoMirrorType.TRTCVideoMirrorType_Disable
        };
    }
}
