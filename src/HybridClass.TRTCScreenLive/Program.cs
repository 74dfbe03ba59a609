/*
 * Runs as its own process and reads the TrtcParams JSON from the file named by args[0]. It enters
 * the live room and captures the screen area of the capture rect. All notice handlers are wired to
 * the shared TRTC cloud instance before the room is entered, so a notice that arrives early is
 * still applied. DeviceTestCallback sends test levels back over the same channel. Publishing ends
 * when StopScreenPublish arrives or the receive task ends. Cleanup then runs in one place, and the
 * exit code is 1 only when the receive task faulted.
 */
using HybridClass.Core.Live;
using HybridClass.Models;
using HybridClass.Models.Params;
using ManageLiteAV;
using Newtonsoft.Json;
using Trtc.Models;
using CaptureRect = Trtc.Models.CaptureRect;

namespace HybridClass.TRTCScreenLive;

/// <summary>
/// The screen-live helper: started by TrtcSubProcessManager with the path of its start file (the
/// TrtcParams JSON), it enters the live room as the recorder, publishes the screen area of the
/// capture rect and acts on the teacher's notices until it is told to stop or the teacher's side
/// of the channel closes.
/// </summary>
internal static class Program
{
    private static async Task<int> Main(string[] args)
    {
        // With no args[0] this throws IndexOutOfRangeException before anything is set up; the
        // trailing ! only silences the null warning, so a file holding null fails at the first
        // property access.
        var trtcParams = JsonConvert.DeserializeObject<TrtcParams>(File.ReadAllText(args[0]))!;
        var trtcCloud = ITRTCCloud.getTRTCShareInstance();
        var ipcProvider = new TrtcLiveIpcProvider(helperSide: true);
        var callback = new DeviceTestCallback(ipcProvider);
        trtcCloud.addCallback(callback);
        // RunContinuationsAsynchronously keeps TrySetResult, called from the pipe's read loop,
        // from running the rest of Main inline on that loop's thread.
        var stopped = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        ipcProvider.ChangeExcludedShareWindows += (_, e) =>
        {
            // Remove-all runs before the adds, so a notice with IsRemoveAllItems and AddItems
            // replaces the whole list; null lists are skipped, and each window value is cast to an
            // IntPtr handle.
            if (e.IsRemoveAllItems) trtcCloud.removeAllExcludedShareWindow();
            e.AddItems?.ForEach(window => trtcCloud.addExcludedShareWindow((IntPtr)window));
            e.RemoveItems?.ForEach(window => trtcCloud.removeExcludedShareWindow((IntPtr)window));
            Log.Message($"[ScreenLive] Excluded windows: {string.Join(",", trtcCloud.ExcludedShareWindows)}");
        };
        ipcProvider.ChangeAudioDevice += (_, e) =>
        {
            // Each handler takes the device manager only for its one call; using disposes it when
            // the handler returns.
            using var deviceManager = trtcCloud.getDeviceManager();
            var result = deviceManager.setCurrentDevice(GetAudioDeviceType(e.DeviceType), e.Pid);
            Log.Message($"[ScreenLive] Audio device {e.DeviceType} set to {e.Pid}: {result}");
        };
        ipcProvider.MuteLocalAudio += (_, e) =>
        {
            trtcCloud.muteLocalAudio(e.Mute);
            Log.Message($"[ScreenLive] Local audio muted: {e.Mute}");
        };
        ipcProvider.StartAudioDeviceTest += (_, e) =>
        {
            using var deviceManager = trtcCloud.getDeviceManager();
            // Only DeviceType 0 starts the mic test; any other value starts the speaker test, with
            // a missing file passed as an empty string.
            if (e.DeviceType == 0) deviceManager.startMicDeviceTest(200);
            else deviceManager.startSpeakerDeviceTest(e.SpeakerTestFile ?? string.Empty);
            Log.Message($"[ScreenLive] Audio device test {e.DeviceType} started");
        };
        ipcProvider.StopAudioDeviceTest += (_, e) =>
        {
            using var deviceManager = trtcCloud.getDeviceManager();
            if (e.DeviceType == 0) deviceManager.stopMicDeviceTest();
            else deviceManager.stopSpeakerDeviceTest();
            Log.Message($"[ScreenLive] Audio device test {e.DeviceType} stopped");
        };
        ipcProvider.PlayMusic += (_, e) =>
        {
            var result = trtcCloud.startPlayMusic(e.AudioFile ?? string.Empty, e.IsLocal);
            Log.Message($"[ScreenLive] Play music {e.AudioFile}: {result}");
        };
        // Routed through SelectCaptureRect, so an update with a null rect changes nothing.
        ipcProvider.UpdateScreenCaptureRect += (_, e) => SelectCaptureRect(trtcCloud, e.CaptureRect);
        ipcProvider.MuteScreenCapture += (_, e) =>
        {
            // The screen goes out as the sub stream, so muting that stream type mutes only the
            // screen capture.
            trtcCloud.muteLocalVideo(TRTCVideoStreamType.TRTCVideoStreamTypeSub, e.Mute);
            Log.Message($"[ScreenLive] Screen capture muted: {e.Mute}");
        };
        // Only completes the task; the cleanup after the WhenAny below does the actual stopping.
        ipcProvider.StopScreenPublish += (_, _) => stopped.TrySetResult();

        // The helper is the recorder in the teacher's room, publishing with the stream id.
        trtcParams.UserId = trtcParams.RecorderId;
        var enterRoomParams = TrtcParamsFactory.GetEnterRoomParams(trtcParams, true);
        trtcCloud.enterRoom(ref enterRoomParams, TrtcParamsFactory.GetAppScene(LiveType.Live));
        Log.Message($"[ScreenLive] Entered room {enterRoomParams.strRoomId} as {enterRoomParams.userId}, stream {enterRoomParams.streamId}");
        // The target is selected before capture starts; a null rect skips selection.
        SelectCaptureRect(trtcCloud, trtcParams.CaptureRect);
        trtcCloud.startScreenCapture();

        var exitCode = 0;
        // ReceiveFromTeacherAsync faults if the connect does not finish within 5000 ms or a line
        // is not valid JSON; an IOException or a normal close ends it without a fault. When
        // stopped wins, the finished task never faults, so the exit code stays 0.
        var finished = await Task.WhenAny(ipcProvider.ReceiveFromTeacherAsync(), stopped.Task);
        if (finished.IsFaulted)
        {
            Log.Error("[ScreenLive] The channel to the teacher failed", finished.Exception!);
            exitCode = 1;
        }

        // Capture stops before the room is left, and the callback is removed before the share
        // instance is destroyed.
        trtcCloud.stopScreenCapture();
        trtcCloud.exitRoom();
        trtcCloud.removeCallback(callback);
        ITRTCCloud.destroyTRTCShareInstance();
        Log.Message($"[ScreenLive] Screen publishing stopped, exit {exitCode}");
        return exitCode;
    }

    /// <summary>
    /// Only 0 maps to the microphone; every other value maps to the speaker.
    /// </summary>
    private static TXMediaDeviceType GetAudioDeviceType(int deviceType) =>
        deviceType == 0 ? TXMediaDeviceType.TXMediaDeviceTypeMic : TXMediaDeviceType.TXMediaDeviceTypeSpeaker;

    private static void SelectCaptureRect(ITRTCCloud trtcCloud, CaptureRect? rect)
    {
        if (rect == null) return;
        // Left, Top, Right and Bottom are copied field for field into the SDK's RECT.
        trtcCloud.selectScreenCaptureTarget(new RECT { left = rect.Left, top = rect.Top, right = rect.Right, bottom = rect.Bottom });
        Log.Message($"[ScreenLive] Capture rect: {rect}");
    }

    /// <summary>
    /// Sends the device test levels back to the teacher; DeviceType 0 is the microphone, 1 the speaker.
    /// </summary>
    private class DeviceTestCallback(TrtcLiveIpcProvider ipcProvider) : ITRTCCloudCallback
    {
        public void onTestMicVolume(uint volume) => SendPeek(0, volume);

        public void onTestSpeakerVolume(uint volume) => SendPeek(1, volume);

        /// <summary>
        /// The notice carries the name AudioDeviceTestPeekChanged, so the teacher's side raises
        /// that event; NotifyAsync queues the line while no pipe is connected, and the returned
        /// task is already complete.
        /// </summary>
        private void SendPeek(int deviceType, uint volume) =>
            ipcProvider.NotifyAsync(nameof(TrtcLiveIpcProvider.AudioDeviceTestPeekChanged),
                new AudioDevicePeekChangedArgs { DeviceType = deviceType, Peek = volume });
    }
}
