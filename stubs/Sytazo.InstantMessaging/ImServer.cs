// Stand-in of the IM server (not the real service): one per ImHost, in this process. It routes
// between the connections of ImService: connections by user id, room membership, room traffic to
// the room's other members, single commands to the target users, enter and leave notices, and a
// kick for an older connection of the same user id.
using Sytazo.InstantMessaging.DataModel;

namespace Sytazo.InstantMessaging;

internal class ImServer
{
    private static readonly Dictionary<string, ImServer> Servers = new();
    private readonly List<ImService> _connections = new();
    private readonly Dictionary<ulong, List<ImService>> _rooms = new();

    public static ImServer Get(string host)
    {
        lock (Servers)
        {
            if (!Servers.TryGetValue(host, out var server))
            {
                Servers[host] = server = new ImServer();
            }

            return server;
        }
    }

    public void Connect(ImService connection)
    {
        List<ImService> older;
        lock (this)
        {
            older = _connections.Where(c => c.UserId == connection.UserId).ToList();
            _connections.Add(connection);
        }

        foreach (var old in older)
        {
            old.Notify(NotifyType.Kick, $"user {connection.UserId} connected elsewhere");
            Disconnect(old);
            old.Drop();
        }
    }

    public void Disconnect(ImService connection)
    {
        List<ulong> rooms;
        lock (this)
        {
            _connections.Remove(connection);
            rooms = _rooms.Where(r => r.Value.Contains(connection)).Select(r => r.Key).ToList();
        }

        rooms.ForEach(room => Leave(connection, room));
    }

    public bool Join(ImService connection, ulong roomId)
    {
        List<ImService> others;
        lock (this)
        {
            if (!_connections.Contains(connection)) return false;
            if (!_rooms.TryGetValue(roomId, out var members)) _rooms[roomId] = members = new List<ImService>();
            if (members.Contains(connection)) return true;
            others = members.ToList();
            members.Add(connection);
        }

        others.ForEach(member => member.Notify(NotifyType.EnterRoom, connection.UserId));
        return true;
    }

    public void Leave(ImService connection, ulong roomId)
    {
        List<ImService>? others;
        lock (this)
        {
            if (!_rooms.TryGetValue(roomId, out var members) || !members.Remove(connection)) return;
            others = members.ToList();
        }

        others.ForEach(member => member.Notify(NotifyType.LeaveRoom, connection.UserId));
    }

    /// <summary>
    /// The room's members other than the sender, or null when the sender is not in the room.
    /// </summary>
    public List<ImService>? OtherMembers(ImService sender, ulong roomId)
    {
        lock (this)
        {
            if (!_rooms.TryGetValue(roomId, out var members) || !members.Contains(sender)) return null;
            return members.Where(m => m != sender).ToList();
        }
    }

    public List<ImService> UsersConnections(List<string> userIds)
    {
        lock (this)
        {
            return _connections.Where(c => userIds.Contains(c.UserId)).ToList();
        }
    }
}
