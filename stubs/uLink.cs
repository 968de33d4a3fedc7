// Plain stand-in for the game's uLink networking assembly, there so the plug-in runs here.
// It holds only what the plug-in, the example and the tests call.
namespace uLink
{
    public enum NetworkPeerType { Disconnected, Server, Client }

    public enum NetworkStatus { Disconnected, Connecting, Connected }

    public struct NetworkPlayer
    {
        public int id;
        public bool isUnassigned => id <= 0;

        public NetworkPlayer(int id) { this.id = id; }
    }

    public static class Network
    {
        public static NetworkPeerType peerType;
        public static NetworkStatus status;
        public static NetworkPlayer player;
    }
}
