namespace HybridClass.Core.IM;

/// <summary>
/// The room JSON a caller passes to JoinRoomAsync; UserId and UserToken are filled in by it.
/// </summary>
public class VelsatecImRoomInfo
{
    public string? SdkUrl { get; set; }
    public string? AppId { get; set; }
    public string? RoomId { get; set; }
    public string? UserId { get; set; }
    public string? UserToken { get; set; }
}
