// The caller's part, against the stand-ins of the IM and audio/video SDKs: join a class room, let a
// student apply for the mic and chat, then list and pick a microphone, push the screen through the
// helper process and run a mic test.
using HybridClass.Core.IM;
using HybridClass.Core.Live;
using HybridClass.Models;
using Sytazo.InstantMessaging;
using Sytazo.InstantMessaging.DataModel;

const string imHost = "im://classroom.hybridclass.local";
const ulong roomId = 1001;

// The teacher's token goes into the global options before the IM instance is created.
GlobalInformation.CommandOptions.UserToken = "teacher-token";
var im = ImServiceFactory.GetIMShareInstance(new ImInfo { Type = 0 });
im.OnRoomNotify += (_, e) => Console.WriteLine($"Room notice: {e.Type} {e.UserId}");
im.OnMicroApply += (_, studentId) => Console.WriteLine($"Mic application from {studentId}");
im.OnReceiveRoomMessage += (_, e) => Console.WriteLine($"Chat from {e.Message.UserName}: {e.Message.Message} (id {e.Message.MessageId})");
// The doubled braces produce literal braces, so the argument is room JSON with SdkUrl, AppId and
// RoomId; RoomId is sent as the string "1001".
var joined = await im.JoinRoomAsync("teacher-1", $"{{\"SdkUrl\":\"{imHost}\",\"AppId\":\"demo\",\"RoomId\":\"{roomId}\"}}");
Console.WriteLine($"Teacher joined room {roomId}: {joined.Success} {joined.Message}");

// A student's connection to the same stand-in server and room.
var student = new ImService();
// JoinRoom must wait for Connected; TrySetResult also lets a second Connected pass without
// throwing.
var studentConnected = new TaskCompletionSource();
student.Connected += (_, _) => studentConnected.TrySetResult();
student.RoomCommandReceived += (_, e) => Console.WriteLine($"Student received room command: {e.Data}");
student.StartConnect(new ConnectInfo { ImHost = imHost, AppId = "demo", UserId = "student-1", Token = "student-token" });
await studentConnected.Task;
student.JoinRoom(roomId);
// The JSON follows the action/content envelope with the student as fromId, and it is addressed to
// user teacher-1 on the CTL platform.
student.SendSingleCommand("{\"action\":\"microApply\",\"content\":{\"fromId\":\"student-1\"}}",
    new List<PlatformType> { PlatformType.CTL }, new List<string> { "teacher-1" });
// The third argument is the extras JSON carrying the message id.
student.SendRoomMessage(roomId, "Good morning!", "{\"messageId\":\"msg-1\"}");
var sent = await im.SendRoomCommandAsync("{\"action\":\"startClass\"}");
Console.WriteLine($"Room command sent: {sent.Success}");

var live = new TrtcLiveProvider();
live.AudioDeviceTestPeekChanged += (_, e) => Console.WriteLine($"Test peek of {e.DeviceType}: {e.Peek}");
var microphones = await live.GetDeviceInfos(MediaDeviceType.MicroPhone);
foreach (var microphone in microphones.Items)
{
    // == compares references, since LiveDeviceItem does not override equality, so ", current"
    // appears only when CurrentDevice is the same instance found in Items.
    Console.WriteLine($"Microphone: {microphone.Name} ({microphone.Pid}){(microphone == microphones.CurrentDevice ? ", current" : "")}");
}

// ^1 is the last item; an empty device list throws ArgumentOutOfRangeException here.
var chosen = microphones.Items[^1];
Console.WriteLine($"Use {chosen.Name}: {await live.SetLiveDeviceAsync(MediaDeviceType.MicroPhone, chosen)}");
// The first argument is the push's TrtcParams JSON. CaptureRect takes Left, Top, Right and Bottom,
// so (0, 0, 1280, 720) is a 1280×720 area at the top-left corner.
await live.StartPushAsync("{\"SdkAppId\":1400000001,\"RoomId\":\"1001\",\"UserSig\":\"sig\",\"Role\":0,\"StreamId\":\"stream-1001\",\"RecorderId\":\"recorder-1\"}",
    "teacher-1", new CaptureRect(0, 0, 1280, 720));
Console.WriteLine("Push started, the helper publishes the screen");
await live.StartMicrophoneDeviceTestAsync();
// Test levels reach AudioDeviceTestPeekChanged during this 1.5 s window.
await Task.Delay(1500);
await live.StopMicrophoneDeviceTestAsync();
await live.StopPushAsync();
Console.WriteLine("Mic test and push stopped");

// Teardown runs in this order: leave the room, close the student's connection, destroy the shared
// IM instance, then dispose the provider.
im.ExitRoom();
student.Dispose();
ImServiceFactory.DestroyIMShareInstance();
live.Dispose();
Console.WriteLine("Room left, IM instance destroyed, provider disposed");
