/*
 * Provides live streaming over the TRTC SDK, splitting the work between this process and a helper
 * process. This process enters the room, captures microphone and system audio, and manages devices
 * and remote views through the shared SDK instance. Screen capture and publishing run in a child
 * process started by TrtcSubProcessManager and driven by TrtcLiveIpcProvider notifications. Most
 * events pass straight through to TrtcCloudCallback, and most operations wrap their SDK calls in
 * Task.Run. Dispose stops publishing, leaves the room and destroys the shared SDK instance.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using HybridClass.Models;
using HybridClass.Models.EventArgs;
using HybridClass.Models.Utils;
using ManageLiteAV;
using Newtonsoft.Json;
using Trtc.Models;
using AudioDeviceType = HybridClass.Models.AudioDeviceType;
using CaptureRect = HybridClass.Models.CaptureRect;
using EventArgs = System.EventArgs;
using Log = HybridClass.Models.Log;
using MediaDeviceState = HybridClass.Models.MediaDeviceState;
using MediaDeviceType = HybridClass.Models.MediaDeviceType;
using NetworkQuality = HybridClass.Models.NetworkQuality;

namespace HybridClass.Core.Live;

public class TrtcLiveProvider : LiveProviderBase
{
    /// <summary>
    /// This is the process-wide shared SDK instance; Dispose destroys it through
    /// destroyTRTCShareInstance.
    /// </summary>
    private readonly ITRTCCloud _trtcCloud;
    /// <summary>
    /// Receives the SDK callbacks. The forwarding events below add and remove their subscribers
    /// directly on this object.
    /// </summary>
    private readonly TrtcCloudCallback _cloudCallback;
    /// <summary>
    /// Channel to the helper process: every screen, mute, audio-device and test command is sent
    /// through it as a named notification.
    /// </summary>
    private readonly TrtcLiveIpcProvider _ipcProvider;
    /// <summary>
    /// Owns the helper process that publishes the screen; it starts a new one only when none is
    /// running.
    /// </summary>
    private readonly TrtcSubProcessManager _subProcessManager = new TrtcSubProcessManager();

    /// <summary>
    ///     构造函数
    /// </summary>
    public TrtcLiveProvider()
        : base(LiveProviderType.TrtcLive)
    {
        _trtcCloud = ITRTCCloud.getTRTCShareInstance();
        // The callback is given both the SDK instance and the base class Monitor, and is then
        // registered with addCallback.
        _cloudCallback = new TrtcCloudCallback(_trtcCloud, Monitor);

        //注册Trtc回调
        _trtcCloud.addCallback(_cloudCallback);

        Log.Message("[TRTC] SDK version : " + _trtcCloud.getSDKVersion()); 
        _ipcProvider = new TrtcLiveIpcProvider();
        // Test peaks come from the helper process over IPC, not from the SDK callback. That is why
        // AudioDeviceTestPeekChanged is raised by this class instead of being forwarded.
        _ipcProvider.AudioDeviceTestPeekChanged += IpcProviderOnAudioDeviceTestPeekChanged;
    }

    /// <summary>
    /// This class keeps no subscriber list for this event or the forwarding ones below; add and
    /// remove go straight to _cloudCallback.
    /// </summary>
    public override event EventHandler<NetworkQualityChangedEventArgs>? NetworkQualityChanged
    {
        add => _cloudCallback.NetworkQualityChanged += value;
        remove => _cloudCallback.NetworkQualityChanged -= value;
    }

    public override event EventHandler<AudioDeviceVolumeChangedEventArgs>? AudioDeviceVolumeChanged
    {
        add => _cloudCallback.AudioDeviceVolumeChanged += value;
        remove => _cloudCallback.AudioDeviceVolumeChanged -= value;
    }

    public override event EventHandler<AudioDevicePeekChangedEventArgs>? AudioDevicePeekChanged
    {
        add => _cloudCallback.AudioDevicePeekChanged += value;
        remove => _cloudCallback.AudioDevicePeekChanged -= value;
    }

    public override event EventHandler<AudioDevicePeekChangedEventArgs>? AudioDeviceTestPeekChanged;

    public override event EventHandler<DeviceStateChangedEventArgs>? DeviceStateChanged
    {
        add => _cloudCallback.DeviceStateChanged += value;
        remove => _cloudCallback.DeviceStateChanged -= value;
    }

    public override event EventHandler<string>? OnRemoteUserEnterRoom
    {
        add => _cloudCallback.OnRemoteUserEnterRoom += value;
        remove => _cloudCallback.OnRemoteUserEnterRoom -= value;
    }

    public override event EventHandler<UserVideoEventArgs>? OnUserVideoAvailable
    {
        add => _cloudCallback.OnUserVideoAvailable += value;
        remove => _cloudCallback.OnUserVideoAvailable -= value;
    }

    public override Task StartPushAsync(string startArgument, params object[] args)
    {
        return Task.Run(() =>
        {
            // Expects args[0] to be the teacher uid string and args[1] a CaptureRect. On a type
            // mismatch the task logs and returns without entering the room.
            if (args is null || args[0] is not string teacherUid || args[1] is not CaptureRect capture)
            {
                Log.Error($"StartPushAsync Error! Trtc 传入参数不正确 {args}");
                return;
            }

            // 获取 SDK 进房参数
            var trtcParams = TrtcParamsFactory.GetParams(teacherUid, startArgument);
            // startArgument is the TrtcParams JSON. A null result faults the returned Task through
            // this throw.
            if (trtcParams == null)
            {
                throw new NullReferenceException(nameof(trtcParams));
            }

            // The capture rectangle travels inside trtcParams, which is serialized below as the
            // helper process's start argument.
            trtcParams.CaptureRect = new Trtc.Models.CaptureRect(capture.Left, capture.Top, capture.Right, capture.Bottom);
            // The recorder id is stored globally and also becomes Monitor.StreamId at the end of
            // this task.
            GlobalInformation.RecorderId = trtcParams.RecorderId;
            // 获取进房参数
            var enterRoomParams = TrtcParamsFactory.GetEnterRoomParams(trtcParams);
            // The order below matters. First this process enters the room with the default audio
            // setup. Then the helper is started with the full parameters as JSON. Finally Monitor
            // gets the recorder id and the capture rectangle.
            Log.Message($"[TRTC] 获取准备进房参数 : 应用 ID {enterRoomParams.sdkAppId}，用户 ID {enterRoomParams.userId}，房间号 {enterRoomParams.strRoomId}，角色 {enterRoomParams.role}");
            // 进房
            EnterRoom(LiveType.Live, ref enterRoomParams);
            // 开始录屏并推流
            StartPublishingScreenCapture( JsonConvert.SerializeObject(trtcParams));
            // 设置媒体质量参数
            Monitor.StreamId = trtcParams.RecorderId; 

            Monitor.UpdateCaptureRect(capture);
        });
    }

    public override Task StopPushAsync()
    {
        // Publishing is stopped by an IPC notice that is not awaited, and this process then leaves
        // the room straight away.
        return Task.Run(() =>
        {
            //停止屏幕录制推流
            StopPublishingScreenCapture();
            //退出房间
            ExitRoom();
        });
    }

    /// <summary>
    /// Window handles are widened to long for the IPC payload. The notice is not awaited, so this
    /// returns before the helper applies the change.
    /// </summary>
    public override void AddExcludedShareWindows(List<nint> windows)
    {
        _ipcProvider.NotifyAsync(nameof(TrtcLiveIpcProvider.ChangeExcludedShareWindows),
            new ShareWindowChangedEventArgs
            {
                AddItems = windows.Select(x => (long)x).ToList()
            }).ConfigureAwait(false);
    }

    /// <summary>
    /// Uses the same notification as AddExcludedShareWindows, with only RemoveItems set.
    /// </summary>
    public override void RemoveExcludedShareWindows(List<nint> windows)
    {
        _ipcProvider.NotifyAsync(nameof(TrtcLiveIpcProvider.ChangeExcludedShareWindows),
            new ShareWindowChangedEventArgs
            {
                RemoveItems = windows.Select(x => (long)x).ToList()
            }).ConfigureAwait(false);
    }

    /// <summary>
    /// A single message asks the helper to clear its whole exclusion list.
    /// </summary>
    public override void RemoveAllExcludedShareWindows()
    {
        _ipcProvider.NotifyAsync(nameof(TrtcLiveIpcProvider.ChangeExcludedShareWindows),
            new ShareWindowChangedEventArgs
            {
                IsRemoveAllItems = true
            }).ConfigureAwait(false);
    }

    public override Task<MediaDeviceCollection> GetDeviceInfos(MediaDeviceType deviceType)
    {
        return Task.Run(() =>
        {
            var itemList = new List<LiveDeviceItem>();
            var deviceCollection = new MediaDeviceCollection(itemList);
            //注意ManageLiteAV.ITXDeviceManager需要使用完毕后销毁
            using var deviceManager = _trtcCloud.getDeviceManager();
            var curDeviceType = TrtcParamsFactory.GetTXMediaDeviceType(deviceType);
            var collection = deviceManager.getDevicesList(curDeviceType);
            var count = collection.getCount();
            // With no devices, an empty collection with no CurrentDevice set is returned.
            if (count <= 0)
            {
                Log.Message("获取设备信息，未找到的设备.");
                collection.release();
                return deviceCollection;
            }

            // Fetched only after the count check, so it is released only on the path that obtained
            // it.
            var currentDevice = deviceManager.getCurrentDevice(curDeviceType);

            for (uint i = 0; i < count; i++)
            {
                var deviceItem = new LiveDeviceItem
                {
                    Name = collection.getDeviceName(i),
                    Pid = collection.getDevicePID(i)
                };

                itemList.Add(deviceItem);
                // The current device is matched by name, not by PID. If several devices share a
                // name, the last match wins.
                if (currentDevice.getDeviceName().Equals(collection.getDeviceName(i)))
                {
                    deviceCollection.CurrentDevice = deviceItem;
                }
            }

            // The SDK's list object and current-device object need explicit release; using only
            // covers the device manager.
            collection.release();
            currentDevice.release();
            Log.Message("获取设备信息，找到的设备：" + JsonConvert.SerializeObject(deviceCollection) + ".");
            return deviceCollection;
        });
    }

    public override Task<uint> GetCurrentAudioDeviceVolume(AudioDeviceType deviceType)
    {
        return Task.Run(() =>
        {
            using var deviceManager = _trtcCloud.getDeviceManager();
            // Any AudioDeviceType other than Mic is treated as the speaker.
            return deviceManager.getCurrentDeviceVolume(deviceType == AudioDeviceType.Mic
                ? TXMediaDeviceType.TXMediaDeviceTypeMic
                : TXMediaDeviceType.TXMediaDeviceTypeSpeaker);
        });
    }

    public override Task SetCurrentAudioDeviceVolume(AudioDeviceType deviceType, uint volume)
    {
        return Task.Run(() =>
        {
            using var deviceManager = _trtcCloud.getDeviceManager();
            // The same Mic-or-speaker mapping as GetCurrentAudioDeviceVolume; the volume is passed
            // to the SDK unchanged.
            deviceManager.setCurrentDeviceVolume(deviceType == AudioDeviceType.Mic
                ? TXMediaDeviceType.TXMediaDeviceTypeMic
                : TXMediaDeviceType.TXMediaDeviceTypeSpeaker, volume);
        });
    }

    public override Task<bool> SetLiveDeviceAsync(MediaDeviceType deviceType, LiveDeviceItem deviceItem)
    {
        return Task.Run(() =>
        {
            var curDeviceType = TrtcParamsFactory.GetTXMediaDeviceType(deviceType);
            using var deviceManager = _trtcCloud.getDeviceManager();
            // A return code of 0 counts as success. A null deviceItem passes a null PID to the
            // SDK.
            var result = deviceManager.setCurrentDevice(curDeviceType, deviceItem?.Pid) == 0;
            Log.Message($"设置直播使用的设备，设备类型：{deviceType} 设备Id：{deviceItem?.Pid}. 设置结果：{result}.");

            // Audio devices are also sent to the helper process whatever the result, but Monitor
            // is updated only when the SDK accepted the change.
            if (deviceType is MediaDeviceType.MicroPhone or MediaDeviceType.Speaker)
            {
                // DeviceType 0 means microphone and 1 means speaker, the same coding the test
                // arguments and the peek mapping use.
                var audioDeviceInfo = new AudioDeviceInfo
                {
                    DeviceType = deviceType == MediaDeviceType.MicroPhone ? 0 : 1,
                    Name = deviceItem?.Name,
                    Pid = deviceItem?.Pid
                };
                _ipcProvider.NotifyAsync(nameof(TrtcLiveIpcProvider.ChangeAudioDevice), audioDeviceInfo)
                    .ConfigureAwait(false);
                if (result)
                {
                    Monitor.UpdateAudioDeviceInfo(audioDeviceInfo);
                }
            }

            return result;
        });
    }


    public override Task SetDeviceEnableAsync(MediaDeviceType deviceType, bool enable)
    {
        return Task.Run(() =>
        {
            // Only the microphone case acts. Speaker, Camera and any other type change nothing and
            // only reach the log below.
            switch (deviceType)
            {
                case MediaDeviceType.MicroPhone:
                    // Disabling sets this process's capture volume to 0 and tells the helper to
                    // mute, instead of stopping audio capture. Enabling restores the volume to
                    // 100.
                    _trtcCloud.setAudioCaptureVolume(enable ? 100 : 0);
                    _ipcProvider.NotifyAsync(nameof(TrtcLiveIpcProvider.MuteLocalAudio), new MuteLocalAudioInfo
                    {
                        Mute = !enable
                    }).ConfigureAwait(false);
                    break;
                case MediaDeviceType.Speaker:
                    // 没办法统一禁用和启用音频和视频设备，所以这个方法不能完整实现
                    break;
            }
            Log.Message($"设置直播使用的设备可用性，设备类型：{deviceType} 可用性 {enable}.");
        });
    }

    public override Task<bool> StartMicrophoneDeviceTestAsync()
    {
        return Task.Run(() =>
        {
            // DeviceType 0 selects the microphone test in the helper. The true returned below only
            // means the notice was issued; the helper's outcome is not awaited or checked.
            _ipcProvider.NotifyAsync(nameof(TrtcLiveIpcProvider.StartAudioDeviceTest), new AudioDeviceTestArgs
            {
                DeviceType = 0
            });
            return true;
        });
    }

    public override Task<bool> StopMicrophoneDeviceTestAsync()
    {
        return Task.Run(() =>
        {
            _ipcProvider.NotifyAsync(nameof(TrtcLiveIpcProvider.StopAudioDeviceTest), new AudioDeviceTestArgs
            {
                DeviceType = 0
            });
            return true;
        });
    }

    public override Task<bool> StartSpeakerDeviceTestAsync(string filePath)
    {
        return Task.Run(() =>
        {
            // DeviceType 1 selects the speaker test, which plays filePath in the helper process.
            _ipcProvider.NotifyAsync(nameof(TrtcLiveIpcProvider.StartAudioDeviceTest), new AudioDeviceTestArgs
            {
                DeviceType = 1,
                SpeakerTestFile = filePath
            });
            return true;
        });
    }

    public override Task<bool> StopSpeakerDeviceTestAsync()
    {
        return Task.Run(() =>
        {
            _ipcProvider.NotifyAsync(nameof(TrtcLiveIpcProvider.StopAudioDeviceTest), new AudioDeviceTestArgs
            {
                DeviceType = 1
            });
            return true;
        });
    }
    
    /// <summary>
    /// 播放媒体文件
    /// </summary>
    /// <param name="path">音频文件路径</param>
    /// <param name="isLocal">是否是本地音频文件。false 为在线音频文件（url），true 为本地音频文件（path）</param>
    public override void PlayMusic(string path, bool isLocal)
    {
        // Neither the task nor the notification is awaited, so the caller gets no result or error
        // back.
        Task.Run(() =>
        {
            _ipcProvider.NotifyAsync(nameof(TrtcLiveIpcProvider.PlayMusic), new PlayMusicArgs
            {
                AudioFile = path,
                IsLocal = isLocal
            });
        });
    }

    private void IpcProviderOnAudioDeviceTestPeekChanged(object? sender, AudioDevicePeekChangedArgs e)
    {
        // Maps the helper's numeric device type back: 0 is the microphone, and any other value is
        // the speaker.
        AudioDeviceTestPeekChanged?.Invoke(this,
            new HybridClass.Models.EventArgs.AudioDevicePeekChangedEventArgs(
                e.DeviceType == 0 ? AudioDeviceType.Mic : AudioDeviceType.Speaker, e.Peek));
    }

    public override void UpdateScreenCaptureRect(CaptureRect rect)
    {
        // The helper is told to move its capture area, and Monitor is updated right away without
        // waiting for the helper to apply it.
        _ipcProvider.NotifyAsync(nameof(TrtcLiveIpcProvider.UpdateScreenCaptureRect),
            new UpdateScreenCaptureRectInfo
            {
                CaptureRect = new Trtc.Models.CaptureRect(rect.Left, rect.Top, rect.Right, rect.Bottom)
            }).ConfigureAwait(false);
        Monitor.UpdateCaptureRect(rect);
    }

    private void EnterRoom(LiveType liveType, ref TRTCParams @params)
    {
        // EnterRoom is the only caller of SetDefaultMode, so these audio defaults are applied
        // before every enterRoom call.
        SetDefaultMode();
        Log.Message($"[TRTC] 获取准备进房参数 : 直播类型 {liveType}");
        // LiveType.Live maps to the SDK's LIVE scene.
        var appScene = TrtcParamsFactory.GetAppScene(liveType);
        _trtcCloud.enterRoom(ref @params, appScene);
    }

    private void ExitRoom()
    {
        _trtcCloud.exitRoom();
    }

    private void StartPublishingScreenCapture(string startArgument)
    {
        // Does nothing while an earlier helper is still running, so a repeated StartPushAsync
        // keeps the old helper and its old arguments.
        _subProcessManager.StartSubProcess(startArgument);
    }
    public override Task MuteScreenCaptureAsync(bool mute)
    {
        return Task.Run(() =>
        {
            _ipcProvider.NotifyAsync(
                nameof(TrtcLiveIpcProvider.MuteScreenCapture),new MuteScreenCaptureInfo
                {
                    Mute = mute
                })
                .ConfigureAwait(false);
        });
    }

    private void StopPublishingScreenCapture()
    {
        // The notice has no payload, and the helper process is neither waited on nor killed here.
        _ipcProvider.NotifyAsync(
                nameof(TrtcLiveIpcProvider.StopScreenPublish), null)
            .ConfigureAwait(false);
    }

    private void SetDefaultMode()
    {
        // Turns on SDK volume reports at a 200 ms interval.
        _trtcCloud.enableAudioVolumeEvaluation(200);
        // Starts the microphone in this process with speech-quality audio.
        _trtcCloud.startLocalAudio(TRTCAudioQuality.TRTCAudioQualitySpeech);
        
        // Starts system audio capture in this process; a null path selects the system's audio
        // output.
        _trtcCloud.startSystemAudioLoopback(null);
        //设置是否主动接收视频流，默认是主动接收
        _trtcCloud.setDefaultStreamRecvMode(false, false);
        // 取消本地视频预览
        _trtcCloud.stopLocalPreview();
    }

    /// <summary>
    /// The preview uses the device manager's camera test rather than the SDK's local preview, which
    /// SetDefaultMode stops.
    /// </summary>
    public override Task StartLocalPreviewAsync(IntPtr rendView)
    {
        return Task.Run(() =>
        {
            // 调用本地预览设置的参数
            var renderParams = TrtcParamsFactory.GetDefaultRenderParams();

            // Uses the same render settings as remote views: fill, no rotation, no mirror.
            _trtcCloud.setLocalRenderParams(ref renderParams);
            //注意ManageLiteAV.ITXDeviceManager需要使用完毕后销毁
            using var deviceManager = _trtcCloud.getDeviceManager();
            deviceManager.startCameraDeviceTest(rendView);
        });
    }

    public override Task StopLocalPreviewAsync()
    {
        return Task.Run(() =>
        {
            using var deviceManager = _trtcCloud.getDeviceManager();
            deviceManager.stopCameraDeviceTest();
        });
    }

    public override Task StartRemoteStreamAsync(string userId, IntPtr handle)
    {
        return Task.Run(() =>
        {
            var renderParams = TrtcParamsFactory.GetDefaultRenderParams();
            // Render params are set before startRemoteView, and both use the big stream.
            _trtcCloud.setRemoteRenderParams(userId, TRTCVideoStreamType.TRTCVideoStreamTypeBig, ref renderParams);
            _trtcCloud.startRemoteView(userId, TRTCVideoStreamType.TRTCVideoStreamTypeBig, handle);
            // Remote audio is unmuted together with the view and muted again in
            // StopRemoteStreamAsync.
            _trtcCloud.muteRemoteAudio(userId, false);
        });
    }

    public override Task StopRemoteStreamAsync(string userId)
    {
        return Task.Run(() =>
        {
            _trtcCloud.stopRemoteView(userId, TRTCVideoStreamType.TRTCVideoStreamTypeBig);
            _trtcCloud.muteRemoteAudio(userId, true);
        });
    }

    public override void Dispose()
    {
        // The order matters: base cleanup, unhooking the IPC event, telling the helper to stop,
        // leaving the room, removing the callback, and last destroying the shared SDK instance.
        // The provider cannot be used afterwards.
        base.Dispose();
        _ipcProvider.AudioDeviceTestPeekChanged -= IpcProviderOnAudioDeviceTestPeekChanged;
        //销毁SDK时主动调用，会释放SDK内部所使用的资源
        StopPublishingScreenCapture();
        ExitRoom();
        _trtcCloud.removeCallback(_cloudCallback);
        ITRTCCloud.destroyTRTCShareInstance();
    }
}
