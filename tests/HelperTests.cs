/*
 * Drives TrtcLiveProvider end to end against the helper process and checks the results by polling
 * log files and the in-process shared ITRTCCloud. Each test object notes where the helper's and
 * this program's day logs ended when it was built, and only text written after that point is
 * searched. A cursor into the helper's text moves forward on each match, so every expected line
 * must come after the one before it. StartAsync and StopAsync bracket each test: starting waits
 * for the helper's room entry, and stopping waits for the exit in both logs.
 */
using HybridClass.Core.Live;
using HybridClass.Models;
using HybridClass.Models.EventArgs;
using HybridClass.Models.Utils;
using ManageLiteAV;
using Xunit;

namespace HybridClass.Tests;

/// <summary>
/// Jobs that cross to the real helper process; what it does is read from its log.
/// </summary>
public class HelperTests
{
    private const string StartJson =
        "{\"SdkAppId\":1,\"RoomId\":\"r1\",\"Role\":0,\"StreamId\":\"stream-1\",\"RecorderId\":\"rec-1\"}";

    private static readonly string TeacherLog = Path.Combine(HybridClassPath.GetCurrentProcessLogFolder(), $"{DateTime.Now:yyyyMMdd}.log");
    /// <summary>
    /// The helper logs to a sibling folder under the same Logs root, using a file with the same
    /// yyyyMMdd name.
    /// </summary>
    private static readonly string HelperLog = Path.Combine(Path.GetDirectoryName(TeacherLog)!, "..", "HybridClass.TRTCScreenLive", Path.GetFileName(TeacherLog));
    /// <summary>
    /// xUnit builds a new instance for each test, so these offsets are taken afresh and a test
    /// cannot match lines that an earlier test logged.
    /// </summary>
    private readonly long _helperLogStart = Length(HelperLog);
    private long _teacherLogStart = Length(TeacherLog);

    /// <summary>
    /// Where the last text that the helper was seen to log ends.
    /// </summary>
    private int _seen;

    private static long Length(string path) => File.Exists(path) ? new FileInfo(path).Length : 0;

    private static async Task<int> FindAsync(string path, long start, string text, int from)
    {
        // 100 tries spaced 100 ms apart give the helper about ten seconds before the test fails.
        for (var tries = 0; tries < 100; tries++)
        {
            // The helper's log folder is made by its first run.
            if (File.Exists(path))
            {
                // FileShare.ReadWrite lets the log be read while another process is still writing
                // to it.
                await using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
                stream.Seek(start, SeekOrigin.Begin);
                // The text is decoded from the fixed byte offset start, so the returned value is a
                // character index into that decoded text; it stays comparable across calls only as
                // long as start does not change.
                var at = (await new StreamReader(stream).ReadToEndAsync()).IndexOf(text, from, StringComparison.Ordinal);
                if (at >= 0) return at + text.Length;
            }

            await Task.Delay(100);
        }

        // Assert.Fail throws, so the return below is never reached.
        Assert.Fail($"Not logged: \"{text}\"");
        return 0;
    }

    /// <summary>
    /// Waits until the helper logs the text, after what it was last seen to log.
    /// </summary>
    private async Task SeeAsync(string text) => _seen = await FindAsync(HelperLog, _helperLogStart, text, _seen);

    private async Task StartAsync(TrtcLiveProvider provider)
    {
        await provider.StartPushAsync(StartJson, "t1", new CaptureRect(1, 2, 300, 400));
        await SeeAsync("Entered room r1 as rec-1, stream stream-1");
    }

    private async Task StopAsync(TrtcLiveProvider provider)
    {
        await provider.StopPushAsync();
        await SeeAsync("Screen publishing stopped, exit 0");
        // This program's log is searched from 0 because its start offset is moved forward after
        // every stop.
        await FindAsync(TeacherLog, _teacherLogStart, "屏幕推流辅助进程已退出! 0", 0);
        // Moving the start past this exit line keeps a later StopAsync from matching it again.
        _teacherLogStart = Length(TeacherLog);
    }

    [Fact]
    public async Task PushStartsTheHelperAndStopEndsItAndALaterPushStartsAnother()
    {
        using var provider = new TrtcLiveProvider();
        var cloud = ITRTCCloud.getTRTCShareInstance();
        // A user id that is not a string, and then a rect that is not a CaptureRect, must start
        // nothing, so the shared cloud still has no room afterwards.
        await provider.StartPushAsync(StartJson, 5, new CaptureRect(1, 2, 3, 4));
        await provider.StartPushAsync(StartJson, "t1", "no rect");
        Assert.Null(cloud.RoomParams);

        await StartAsync(provider);
        await SeeAsync("Capture rect: CaptureRect { Left = 1, Top = 2, Right = 300, Bottom = 400 }");
        Assert.Equal(("t1", TRTCRoleType.TRTCRoleAnchor, (TRTCAppScene?)TRTCAppScene.TRTCAppSceneLIVE),
            (cloud.RoomParams?.userId, cloud.RoomParams?.role, cloud.AppScene));
        // The RecorderId from StartJson ends up both as the global recorder id and as the
        // monitor's stream id.
        Assert.Equal(("rec-1", "rec-1"), (GlobalInformation.RecorderId, provider.Monitor.StreamId));
        await StopAsync(provider);
        Assert.Null(cloud.RoomParams);

        // A second start and stop cycle shows that a later push launches a fresh helper.
        await StartAsync(provider);
        await StopAsync(provider);
    }

    [Fact]
    public async Task ExcludedWindowsChangeAlsoBeforeTheHelperStarts()
    {
        using var provider = new TrtcLiveProvider();
        // These windows are added while no helper is running, yet they must reach it once it
        // starts.
        provider.AddExcludedShareWindows([11, 12]);
        await StartAsync(provider);
        await SeeAsync("Excluded windows: 11,12");

        provider.RemoveExcludedShareWindows([11]);
        await SeeAsync("Excluded windows: 12");
        provider.RemoveAllExcludedShareWindows();
        // An empty exclusion list logs nothing after the colon, so the line ends right there.
        await SeeAsync("Excluded windows: " + Environment.NewLine);
        await StopAsync(provider);
    }

    [Fact]
    public async Task MicrophoneMuteAndAudioDeviceReachTheHelper()
    {
        using var provider = new TrtcLiveProvider();
        await StartAsync(provider);

        await provider.SetDeviceEnableAsync(MediaDeviceType.MicroPhone, false);
        await SeeAsync("Local audio muted: True");
        await provider.SetLiveDeviceAsync(MediaDeviceType.Speaker, new LiveDeviceItem { Pid = "speaker-usb" });
        // DeviceType 1 is the speaker.
        await SeeAsync("Audio device 1 set to speaker-usb: 0");
        await StopAsync(provider);
    }

    [Fact]
    public async Task DeviceTestLevelsComeBackUntilTheTestStops()
    {
        using var provider = new TrtcLiveProvider();
        var peeks = new List<AudioDevicePeekChangedEventArgs>();
        provider.AudioDeviceTestPeekChanged += (_, e) => { lock (peeks) peeks.Add(e); };
        await StartAsync(provider);

        await provider.StartMicrophoneDeviceTestAsync();
        await provider.StartSpeakerDeviceTestAsync("test.wav");
        // Levels are collected for one second while both tests run.
        await Task.Delay(1000);
        await provider.StopMicrophoneDeviceTestAsync();
        await provider.StopSpeakerDeviceTestAsync();
        await SeeAsync("Audio device test 1 stopped");
        // The first wait lets in-flight callbacks finish before the count is taken; the count must
        // then hold for another 700 ms, which is longer than the speaker test's 300 ms interval,
        // so a test still running would add more levels.
        await Task.Delay(500);
        int count;
        lock (peeks) count = peeks.Count;
        await Task.Delay(700);

        lock (peeks)
        {
            Assert.Equal(count, peeks.Count);
            Assert.Contains(peeks, p => p is { DeviceType: AudioDeviceType.Mic, Peek: 80 });
            Assert.Contains(peeks, p => p is { DeviceType: AudioDeviceType.Speaker, Peek: 70 });
        }

        await StopAsync(provider);
    }

    [Fact]
    public async Task MusicCaptureRectAndScreenMuteReachTheHelper()
    {
        using var provider = new TrtcLiveProvider();
        await StartAsync(provider);

        // A non-local path skips the file existence check, so the result is 0 even for a URL.
        provider.PlayMusic("https://music.test/a.mp3", false);
        await SeeAsync("Play music https://music.test/a.mp3: 0");
        provider.UpdateScreenCaptureRect(new CaptureRect(0, 0, 800, 600));
        await SeeAsync("Capture rect: CaptureRect { Left = 0, Top = 0, Right = 800, Bottom = 600 }");
        // CaptureRect is a record, so this assertion compares the four sides rather than
        // references.
        Assert.Equal(new CaptureRect(0, 0, 800, 600), provider.Monitor.CaptureRect);
        await provider.MuteScreenCaptureAsync(true);
        await SeeAsync("Screen capture muted: True");
        await StopAsync(provider);
    }
}
