/*
 * Tests TrtcLiveProvider against the process-wide ITRTCCloud instance it wraps. Each test checks
 * both the provider's return values and events and the state read back from that cloud instance:
 * views, volumes, callbacks and room parameters. Disposing a provider destroys the shared
 * instance, so each `using` provider starts from fresh device state. The last test checks
 * TrtcParamsFactory's conversions between the app's enums and the TRTC enums.
 */
using HybridClass.Core.Live;
using HybridClass.Models;
using HybridClass.Models.EventArgs;
using HybridClass.Models.Params;
using ManageLiteAV;
using Xunit;

namespace HybridClass.Tests;

public class LiveTests
{
    [Fact]
    public async Task DevicesAreListedAndSwitched()
    {
        using var provider = new TrtcLiveProvider();
        var changes = new List<DeviceStateChangedEventArgs>();
        provider.DeviceStateChanged += (_, e) => changes.Add(e);

        var microphones = await provider.GetDeviceInfos(MediaDeviceType.MicroPhone);
        // Two microphones are listed, and the first is current at the start.
        Assert.Equal(new[] { "mic-builtin", "mic-usb" }, microphones.Items.Select(d => d.Pid));
        Assert.Same(microphones.Items[0], microphones.CurrentDevice);

        // Selecting a listed device succeeds and raises exactly one Active state change. An
        // unknown speaker Pid returns false and raises nothing, which is why Single holds below.
        Assert.True(await provider.SetLiveDeviceAsync(MediaDeviceType.MicroPhone, microphones.Items[1]));
        Assert.False(await provider.SetLiveDeviceAsync(MediaDeviceType.Speaker, new LiveDeviceItem { Pid = "missing" }));

        Assert.Equal("mic-usb", (await provider.GetDeviceInfos(MediaDeviceType.MicroPhone)).CurrentDevice?.Pid);
        Assert.Equal(("mic-usb", MediaDeviceType.MicroPhone, MediaDeviceState.Active), (changes.Single().DeviceId, changes[0].DeviceType, changes[0].State));
        // After the switch, Monitor records the microphone's name and pid. Speaker stays null
        // because setting the speaker failed.
        Assert.Equal(("USB Headset Microphone", "mic-usb"), (provider.Monitor.Microphone?.Name, provider.Monitor.Microphone?.Pid));
        Assert.Null(provider.Monitor.Speaker);
        // The Unknown device type gives an empty list and no current device.
        var none = await provider.GetDeviceInfos(MediaDeviceType.Unknown);
        Assert.Empty(none.Items);
        Assert.Null(none.CurrentDevice);
    }

    [Fact]
    public async Task VolumesAndMicrophoneEnable()
    {
        using var provider = new TrtcLiveProvider();
        var changes = new List<string>();
        provider.AudioDeviceVolumeChanged += (_, e) => changes.Add($"{e.DeviceType} {e.Volume}");

        // Each set raises one AudioDeviceVolumeChanged, in call order.
        await provider.SetCurrentAudioDeviceVolume(AudioDeviceType.Mic, 33);
        await provider.SetCurrentAudioDeviceVolume(AudioDeviceType.Speaker, 44);

        Assert.Equal(33u, await provider.GetCurrentAudioDeviceVolume(AudioDeviceType.Mic));
        Assert.Equal(44u, await provider.GetCurrentAudioDeviceVolume(AudioDeviceType.Speaker));
        Assert.Equal(new[] { "Mic 33", "Speaker 44" }, changes);
        // Disabling the microphone sets the capture volume to 0, and enabling it reads back 100.
        await provider.SetDeviceEnableAsync(MediaDeviceType.MicroPhone, false);
        Assert.Equal(0, ITRTCCloud.getTRTCShareInstance().getAudioCaptureVolume());
        await provider.SetDeviceEnableAsync(MediaDeviceType.MicroPhone, true);
        Assert.Equal(100, ITRTCCloud.getTRTCShareInstance().getAudioCaptureVolume());
    }

    [Fact]
    public async Task LocalPreviewAndRemoteStreams()
    {
        using var provider = new TrtcLiveProvider();
        var cloud = ITRTCCloud.getTRTCShareInstance();

        // The handle 42 becomes the camera view, rendered with the Fill mode.
        await provider.StartLocalPreviewAsync(42);
        Assert.Equal((IntPtr)42, cloud.CameraTestView);
        Assert.Equal(TRTCVideoFillMode.TRTCVideoFillMode_Fill, cloud.LocalRenderParams?.fillMode);
        await provider.StopLocalPreviewAsync();
        Assert.Null(cloud.CameraTestView);

        // Starting a remote stream records view 7 and unmutes its audio. Stopping it removes the
        // view and mutes the audio, but keeps the mute entry.
        await provider.StartRemoteStreamAsync("s1", 7);
        Assert.Equal(((IntPtr)7, false), (cloud.RemoteViews["s1"], cloud.RemoteAudioMuted["s1"]));
        await provider.StopRemoteStreamAsync("s1");
        Assert.Equal((false, true), (cloud.RemoteViews.ContainsKey("s1"), cloud.RemoteAudioMuted["s1"]));
    }

    [Fact]
    public void SdkCallbacksRaiseTheProviderEvents()
    {
        using var provider = new TrtcLiveProvider();
        var events = new List<string>();
        provider.NetworkQualityChanged += (_, e) => events.Add($"quality {e.Quality}");
        provider.AudioDevicePeekChanged += (_, e) => events.Add($"peek {e.DeviceType} {e.Peek}");
        provider.OnRemoteUserEnterRoom += (_, id) => events.Add("enter " + id);
        provider.OnUserVideoAvailable += (_, e) => events.Add($"video {e.UserId} {e.Available}");

        // Calls every callback registered on the shared cloud instance, as the SDK would.
        foreach (var callback in ITRTCCloud.getTRTCShareInstance().Callbacks)
        {
            callback.onNetworkQuality(new TRTCQualityInfo { quality = TRTCQuality.TRTCQuality_Poor }, [], 0);
            // The expected events show a Mic peak of 30 taken from the entry with no user id, and
            // a Speaker peak of 9.
            callback.onUserVoiceVolume([new TRTCVolumeInfo { userId = "s1", volume = 9 }, new TRTCVolumeInfo { volume = 30 }], 2, 9);
            callback.onRemoteUserEnterRoom("s1");
            callback.onUserVideoAvailable("s1", true);
        }

        Assert.Equal(new[] { "quality Poor", "peek Mic 30", "peek Speaker 9", "enter s1", "video s1 True" }, events);
        // Monitor keeps the most recent network quality.
        Assert.Equal(NetworkQuality.Poor, provider.Monitor.NetworkQuality);
    }

    [Fact]
    public async Task DisposeLeavesAndDestroysTheSharedInstance()
    {
        var provider = new TrtcLiveProvider();
        var cloud = ITRTCCloud.getTRTCShareInstance();
        var enterRoomParams = new TRTCParams();
        // Entering a room first gives Dispose room state to clear.
        cloud.enterRoom(ref enterRoomParams, TRTCAppScene.TRTCAppSceneLIVE);

        provider.Dispose();

        Assert.Equal((0, (TRTCParams?)null), (cloud.Callbacks.Count, cloud.RoomParams));
        using var next = new TrtcLiveProvider();
        // A new provider gets a new share instance, whose device lists start fresh with two
        // speakers.
        Assert.NotSame(cloud, ITRTCCloud.getTRTCShareInstance());
        Assert.Equal(2, (await next.GetDeviceInfos(MediaDeviceType.Speaker)).Items.Count);
    }

    [Fact]
    public void ParamsFactoryMappings()
    {
        // The user id comes from the first argument, so "t1" replaces the "x" in the JSON.
        var trtcParams = TrtcParamsFactory.GetParams("t1", "{\"UserId\":\"x\",\"Role\":1,\"StreamId\":\"st\",\"RoomId\":\"r\"}")!;
        Assert.Equal("t1", trtcParams.UserId);
        Assert.Null(TrtcParamsFactory.GetParams("t1", "null"));
        var enterRoomParams = TrtcParamsFactory.GetEnterRoomParams(trtcParams);
        // Role 1 maps to Audience. StreamId is copied only when the second argument is true, and
        // the room id string is always copied. Role 0 and the out-of-range 9 both map to Anchor.
        Assert.Equal((TRTCRoleType.TRTCRoleAudience, null, "r"), (enterRoomParams.role, enterRoomParams.streamId, enterRoomParams.strRoomId));
        Assert.Equal("st", TrtcParamsFactory.GetEnterRoomParams(trtcParams, true).streamId);
        Assert.Equal(TRTCRoleType.TRTCRoleAnchor, TrtcParamsFactory.GetEnterRoomParams(new TrtcParams { Role = 0 }).role);
        Assert.Equal(TRTCRoleType.TRTCRoleAnchor, TrtcParamsFactory.GetEnterRoomParams(new TrtcParams { Role = 9 }).role);

        // Live maps to the LIVE scene and Class to VoiceChatRoom; any other value throws.
        Assert.Equal(TRTCAppScene.TRTCAppSceneLIVE, TrtcParamsFactory.GetAppScene(LiveType.Live));
        Assert.Equal(TRTCAppScene.TRTCAppSceneVoiceChatRoom, TrtcParamsFactory.GetAppScene(LiveType.Class));
        Assert.Throws<ArgumentOutOfRangeException>(() => TrtcParamsFactory.GetAppScene((LiveType)9));

        // Converting every MediaDeviceType to the TX type and back must give the original value.
        foreach (var type in Enum.GetValues<MediaDeviceType>())
        {
            Assert.Equal(type, TrtcParamsFactory.GetMediaDeviceType(TrtcParamsFactory.GetTXMediaDeviceType(type)));
        }

        // Converting the TRTC values in declared order must give the app's values in the same
        // order. An undeclared device state throws.
        Assert.Equal(Enum.GetValues<NetworkQuality>(), Enum.GetValues<TRTCQuality>().Select(TrtcParamsFactory.GetNetworkQuality));
        Assert.Equal(Enum.GetValues<MediaDeviceState>(), Enum.GetValues<TRTCDeviceState>().Select(TrtcParamsFactory.GetMediaDeviceState));
        Assert.Throws<ArgumentOutOfRangeException>(() => TrtcParamsFactory.GetMediaDeviceState((TRTCDeviceState)9));
    }
}
