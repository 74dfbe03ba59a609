using System.IO.Pipes;
using System.Text;
using HybridClass.Models;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Trtc.Models;

namespace HybridClass.Core.Live;

/// <summary>
/// The channel between the teacher's process and the screen-live helper: a named pipe that carries
/// one JSON line a notice, with its name and its args. The receiving side raises the event of that
/// name. The teacher's side listens on a pipe of its own, named in an environment variable that
/// the helper inherits; notices sent while no helper is connected are delivered when one connects,
/// and a later helper connects again.
/// </summary>
public class TrtcLiveIpcProvider
{
    private const string PipeVariable = "HYBRIDCLASS_TRTC_IPC";
    private readonly List<string> _pending = new();
    private Stream? _stream;

    /// <param name="helperSide">true in the helper, which then calls ReceiveFromTeacherAsync.</param>
    public TrtcLiveIpcProvider(bool helperSide = false)
    {
        if (helperSide) return;
        var pipeName = $"HybridClass.TRTC.{Environment.ProcessId}.{Guid.NewGuid():N}";
        Environment.SetEnvironmentVariable(PipeVariable, pipeName);
        _ = AcceptHelpersAsync(pipeName);
    }

    public event EventHandler<ShareWindowChangedEventArgs>? ChangeExcludedShareWindows;
    public event EventHandler<AudioDeviceInfo>? ChangeAudioDevice;
    public event EventHandler<MuteLocalAudioInfo>? MuteLocalAudio;
    public event EventHandler<AudioDeviceTestArgs>? StartAudioDeviceTest;
    public event EventHandler<AudioDeviceTestArgs>? StopAudioDeviceTest;
    public event EventHandler<PlayMusicArgs>? PlayMusic;
    public event EventHandler<UpdateScreenCaptureRectInfo>? UpdateScreenCaptureRect;
    public event EventHandler<MuteScreenCaptureInfo>? MuteScreenCapture;
    public event EventHandler? StopScreenPublish;

    /// <summary>
    /// Raised in the teacher's process with the helper's device test levels.
    /// </summary>
    public event EventHandler<AudioDevicePeekChangedArgs>? AudioDeviceTestPeekChanged;

    /// <summary>
    /// Sends the notice now, or keeps it until the other side connects.
    /// </summary>
    public Task NotifyAsync(string name, object? args)
    {
        var line = JsonConvert.SerializeObject(new { name, args });
        lock (_pending)
        {
            if (_stream == null) _pending.Add(line);
            else Write(_stream, line);
        }

        return Task.CompletedTask;
    }

    /// <summary>
    /// The helper's side: connects to the teacher's and raises its notices until it closes.
    /// </summary>
    public async Task ReceiveFromTeacherAsync()
    {
        var client = new NamedPipeClientStream(".", Environment.GetEnvironmentVariable(PipeVariable) ?? "",
            PipeDirection.InOut, PipeOptions.Asynchronous);
        await client.ConnectAsync(5000);
        await ReceiveAsync(client);
    }

    private async Task AcceptHelpersAsync(string pipeName)
    {
        try
        {
            while (true)
            {
                var server = new NamedPipeServerStream(pipeName, PipeDirection.InOut, 1, PipeTransmissionMode.Byte,
                    PipeOptions.Asynchronous);
                await server.WaitForConnectionAsync();
                await ReceiveAsync(server);
            }
        }
        catch (Exception exception)
        {
            Log.Error("[IPC] The channel stopped listening", exception);
        }
    }

    private async Task ReceiveAsync(Stream stream)
    {
        lock (_pending)
        {
            _stream = stream;
            _pending.ForEach(line => Write(stream, line));
            _pending.Clear();
        }

        using var reader = new StreamReader(stream);
        try
        {
            while (await reader.ReadLineAsync() is { } line)
            {
                var notice = JObject.Parse(line);
                Raise((string)notice["name"]!, notice["args"]);
            }
        }
        catch (IOException)
        {
            // The other side went away; that ends the connection like a close does.
        }
        finally
        {
            lock (_pending) _stream = null;
        }
    }

    private void Raise(string name, JToken? args)
    {
        try
        {
            switch (name)
            {
                case nameof(ChangeExcludedShareWindows): Raise(ChangeExcludedShareWindows, args); break;
                case nameof(ChangeAudioDevice): Raise(ChangeAudioDevice, args); break;
                case nameof(MuteLocalAudio): Raise(MuteLocalAudio, args); break;
                case nameof(StartAudioDeviceTest): Raise(StartAudioDeviceTest, args); break;
                case nameof(StopAudioDeviceTest): Raise(StopAudioDeviceTest, args); break;
                case nameof(PlayMusic): Raise(PlayMusic, args); break;
                case nameof(UpdateScreenCaptureRect): Raise(UpdateScreenCaptureRect, args); break;
                case nameof(MuteScreenCapture): Raise(MuteScreenCapture, args); break;
                case nameof(AudioDeviceTestPeekChanged): Raise(AudioDeviceTestPeekChanged, args); break;
                case nameof(StopScreenPublish): StopScreenPublish?.Invoke(this, EventArgs.Empty); break;
                default: Log.Error($"[IPC] Unknown notice {name}"); break;
            }
        }
        catch (Exception exception)
        {
            Log.Error($"[IPC] Notice {name} failed", exception);
        }
    }

    private void Raise<T>(EventHandler<T>? handler, JToken? args) => handler?.Invoke(this, args!.ToObject<T>()!);

    private static void Write(Stream stream, string line)
    {
        try
        {
            stream.Write(Encoding.UTF8.GetBytes(line + "\n"));
            stream.Flush();
        }
        catch (IOException exception)
        {
            Log.Error("[IPC] Notice not sent: " + line, exception);
        }
    }
}
