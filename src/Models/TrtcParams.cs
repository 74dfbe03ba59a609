namespace HybridClass.Models.Params;

/// <summary>
/// The push's start argument: the live room, the teacher, and the recorder that the helper process
/// publishes the screen as. It is also the helper's start file.
/// </summary>
public class TrtcParams
{
    public uint SdkAppId { get; set; }
    public uint RoomNumberId { get; set; }
    public string? RoomId { get; set; }
    public string? UserId { get; set; }
    public string? UserSig { get; set; }

    /// <summary>
    /// 0 is anchor, 1 audience.
    /// </summary>
    public int Role { get; set; }

    public string? StreamId { get; set; }
    public string? RecorderId { get; set; }
    public Trtc.Models.CaptureRect? CaptureRect { get; set; }
}
