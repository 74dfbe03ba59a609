/*
 * Exercises the IM layer end to end: the shared IInstantMessaging from ImServiceFactory acts as
 * teacher "t1", and separate ImService clients connect to the same host as other users such as
 * student "s1". JoinAsync resets the shared instance, sets the user token and joins room 7.
 * ConnectAsync starts a client, waits for its Connected event and joins the same room. Each test
 * then asserts on the events raised on each side, so the teacher must join before a student
 * connects if it is to see that student enter.
 */
using HybridClass.Core.IM;
using HybridClass.Models;
using HybridClass.Models.EventArgs;
using HybridClass.Models.Interfaces;
using Sytazo.InstantMessaging;
using Sytazo.InstantMessaging.DataModel;
using Xunit;

// The IM factory and the AV SDK instance are one per process.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace HybridClass.Tests;

public class ImTests
{
    /// <summary>
    /// Used as the string "7" in the join payload and as a number in ImService calls, so both sides
    /// end up in the same room.
    /// </summary>
    private const ulong RoomId = 7;
    /// <summary>
    /// xUnit builds a new class instance per test, so each test gets its own host; "N" formats the
    /// Guid as 32 hex digits without hyphens.
    /// </summary>
    private readonly string _host = $"im://{Guid.NewGuid():N}.test";

    /// <summary>
    /// The token must be set first, because a null UserToken makes JoinRoomAsync fail. The instance
    /// is destroyed first because the factory otherwise hands back the previous test's object for
    /// the same ImInfo type.
    /// </summary>
    private async Task<IInstantMessaging> JoinAsync()
    {
        GlobalInformation.CommandOptions.UserToken = "token";
        ImServiceFactory.DestroyIMShareInstance();
        var im = ImServiceFactory.GetIMShareInstance(new ImInfo());
        await JoinRoomAsync(im);
        return im;
    }

    /// <summary>
    /// On the test's synchronization context, as a window's caller runs it.
    /// </summary>
    private async Task JoinRoomAsync(IInstantMessaging im)
    {
        // Doubled braces yield literal JSON braces in the interpolated string. WaitAsync throws a
        // TimeoutException if the join takes longer than 10 seconds.
        var result = await im.JoinRoomAsync("t1", $"{{\"SdkUrl\":\"{_host}\",\"AppId\":\"a\",\"RoomId\":\"{RoomId}\"}}")
            .WaitAsync(TimeSpan.FromSeconds(10));
        Assert.True(result.Success, result.Message);
    }

    /// <summary>
    /// The Connected handler is attached before StartConnect so an early event is not missed, and
    /// TrySetResult ignores repeats. Passing join: false leaves the client connected but outside
    /// any room.
    /// </summary>
    private async Task<ImService> ConnectAsync(string userId, bool join = true)
    {
        var service = new ImService();
        var connected = new TaskCompletionSource();
        service.Connected += (_, _) => connected.TrySetResult();
        Assert.True(service.StartConnect(new ConnectInfo { ImHost = _host, UserId = userId }));
        await connected.Task.WaitAsync(TimeSpan.FromSeconds(5));
        if (join) Assert.True(service.JoinRoom(RoomId));
        return service;
    }

    /// <summary>
    /// Targets user "t1" on the CTL platform, that is, the teacher.
    /// </summary>
    private static void SendSingle(ImService from, string message) =>
        from.SendSingleCommand(message, new List<PlatformType> { PlatformType.CTL }, new List<string> { "t1" });

    /// <summary>
    /// Asking again with the same ImInfo type returns the same object. A different Type disposes
    /// the old one and returns a new one. DestroyIMShareInstance forces a new object even for an
    /// unchanged type.
    /// </summary>
    [Fact]
    public void FactoryReusesInstanceUntilTypeChangesOrItIsDestroyed()
    {
        var first = ImServiceFactory.GetIMShareInstance(new ImInfo());
        Assert.Same(first, ImServiceFactory.GetIMShareInstance(new ImInfo()));
        var second = ImServiceFactory.GetIMShareInstance(new ImInfo { Type = 1 });
        Assert.NotSame(first, second);
        Assert.True(first.IsDisposed);
        ImServiceFactory.DestroyIMShareInstance();
        Assert.NotSame(second, ImServiceFactory.GetIMShareInstance(new ImInfo { Type = 1 }));
    }

    [Fact]
    public async Task JoinRoomChecksArgumentsInOrderThenTheHost()
    {
        var im = ImServiceFactory.GetIMShareInstance(new ImInfo());
        GlobalInformation.CommandOptions.UserToken = "token";
        // Checks run in a fixed order: room info, SdkUrl, AppId, UserId, then UserToken. Each
        // payload supplies only the fields checked before the one being tested. The payload "null"
        // deserializes to no room info, so the message names that type.
        Assert.Contains(nameof(VelsatecImRoomInfo), (await im.JoinRoomAsync("t1", "null")).Message);
        Assert.Contains("SdkUrl", (await im.JoinRoomAsync("t1", "{}")).Message);
        Assert.Contains("AppId", (await im.JoinRoomAsync("t1", "{\"SdkUrl\":\"im://h\"}")).Message);
        Assert.Contains("UserId", (await im.JoinRoomAsync("", "{\"SdkUrl\":\"im://h\",\"AppId\":\"a\"}")).Message);
        GlobalInformation.CommandOptions.UserToken = null;
        Assert.Contains("UserToken", (await im.JoinRoomAsync("t1", "{\"SdkUrl\":\"im://h\",\"AppId\":\"a\"}")).Message);
        GlobalInformation.CommandOptions.UserToken = "token";
        // Every argument check passes here, so the failure comes from the connection itself; the
        // message is compared as a literal.
        var noHost = await im.JoinRoomAsync("t1", "{\"SdkUrl\":\"not a uri\",\"AppId\":\"a\",\"RoomId\":\"7\"}");
        Assert.Equal((false, "IM 连接失败！"), (noHost.Success, noHost.Message));
    }

    [Fact]
    public async Task CommandsAndMessagesReachTheOtherSide()
    {
        using var im = await JoinAsync();
        // Joining again while connected.
        await JoinRoomAsync(im);
        using var student = await ConnectAsync("s1");
        var received = new List<string>();
        student.RoomCommandReceived += (_, e) => received.Add(e.Data);
        student.SingleCommandReceived += (_, e) => received.Add(e.Data);
        RoomCommandEventArgs? command = null;
        var messages = new List<ChatMessage>();
        im.OnReceiveRoomCommand += (_, e) => command = e;
        im.OnReceiveRoomMessage += (_, e) => messages.Add(e.Message);

        // The teacher sends the room command before the single one, and the student's handlers
        // record them in that order.
        Assert.True((await im.SendRoomCommandAsync("room")).Success);
        Assert.True((await im.SendSingleCommandAsync("single", "s1")).Success);
        // The u8 literal gives UTF-8 bytes, which the teacher's event exposes as the string in
        // Data.
        student.SendRoomCommand(RoomId, "{\"cmd\":1}"u8.ToArray(), 0);
        student.SendRoomMessage(RoomId, "hi", "{\"messageId\":\"m1\"}");
        // Extras that are null, and extras with no messageId, both leave MessageId as an empty
        // string.
        student.SendRoomMessage(RoomId, "no extras", null);
        student.SendRoomMessage(RoomId, "no id", "{}");

        Assert.Equal(new[] { "room", "single" }, received);
        Assert.Equal("{\"cmd\":1}", command!.Data);
        // Time is in Unix milliseconds and must fall within the last minute.
        Assert.InRange(command.Time, DateTimeOffset.UtcNow.AddMinutes(-1).ToUnixTimeMilliseconds(), DateTimeOffset.UtcNow.ToUnixTimeMilliseconds());
        Assert.Equal(("s1", "s1", "hi", "m1"), (messages[0].FromId, messages[0].UserName, messages[0].Message, messages[0].MessageId));
        Assert.Equal(new[] { "", "" }, messages.Skip(1).Select(m => m.MessageId));
    }

    [Fact]
    public async Task MembersEnteringAndLeavingAndExitRoomRaiseNotices()
    {
        using var im = await JoinAsync();
        var notices = new List<string>();
        // Each notice is recorded as its type followed by the user id.
        im.OnRoomNotify += (_, e) => notices.Add($"{e.Type} {e.UserId}");
        using var student = await ConnectAsync("s1");
        var studentNotices = new List<string>();
        student.NotifyReceived += (_, e) => studentNotices.Add($"{e.Type} {e.Data}");
        // After the EnterRoom from ConnectAsync, leaving and rejoining add LeaveRoom and then
        // EnterRoom on the teacher's side.
        student.LeaveRoom(RoomId);
        student.JoinRoom(RoomId);

        // The student sees the teacher leave, and any later send on the exited instance throws
        // InvalidOperationException.
        im.ExitRoom();

        Assert.Equal(new[] { "EnterRoom s1", "LeaveRoom s1", "EnterRoom s1" }, notices);
        Assert.Equal(new[] { "LeaveRoom t1" }, studentNotices);
        await Assert.ThrowsAsync<InvalidOperationException>(() => im.SendRoomCommandAsync("after exit"));
    }

    [Fact]
    public async Task TeacherConnectingElsewhereIsKickedAndDisconnected()
    {
        using var im = await JoinAsync();
        var kicked = new TaskCompletionSource<string>();
        var disconnected = new TaskCompletionSource();
        im.OnAccountKick += (_, reason) => kicked.TrySetResult(reason);
        im.Disconnected += (_, _) => disconnected.TrySetResult();

        // A second connection under the teacher's own id, without joining a room, is enough for
        // the teacher to be kicked. The kick reason contains "t1", and Disconnected follows.
        using var elsewhere = await ConnectAsync("t1", join: false);

        Assert.Contains("t1", await kicked.Task.WaitAsync(TimeSpan.FromSeconds(5)));
        await disconnected.Task.WaitAsync(TimeSpan.FromSeconds(10));
    }

    [Fact]
    public async Task MicroApplyAndResultCommandsRaiseEventsAndBadCommandsAreDropped()
    {
        using var im = await JoinAsync();
        using var student = await ConnectAsync("s1");
        var events = new List<string>();
        im.OnMicroApply += (_, id) => events.Add("apply " + id);
        im.OnMicroResult += (_, result) => events.Add($"result {result.FromId} {result.Result}");

        // Each payload fails a different check: blank, not JSON, an array, no action, an unknown
        // action, content that is a string, and content without fromId. None of them may raise an
        // event.
        foreach (var dropped in new[]
                 {
                     " ", "not json", "[1]", "{\"content\":{\"fromId\":\"x\"}}", "{\"action\":\"other\",\"content\":{\"fromId\":\"x\"}}",
                     "{\"action\":\"microApply\",\"content\":\"\"}", "{\"action\":\"microApply\",\"content\":{}}"
                 })
        {
            SendSingle(student, dropped);
        }

        SendSingle(student, "{\"action\":\"microApply\",\"content\":{\"fromId\":\"s1\"}}");
        // "studentPublish" is reported through OnMicroResult with its boolean result.
        SendSingle(student, "{\"action\":\"studentPublish\",\"content\":{\"fromId\":\"s1\",\"result\":true}}");

        Assert.Equal(new[] { "apply s1", "result s1 True" }, events);
    }
}
