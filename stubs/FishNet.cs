// Stand-in for the FishNet networking library (FishNet.Managing, FishNet.Connection): whether this machine runs the
// server and which client connections it has; plain data the host fills.
using System.Collections.Generic;

namespace FishNet.Managing
{
    public class NetworkManager : UnityEngine.MonoBehaviour
    {
        public bool IsServerStarted;
        public Server.ServerManager ServerManager = new Server.ServerManager();
    }
}

namespace FishNet.Managing.Server
{
    public class ServerManager
    {
        // Connected clients by client id.
        public Dictionary<int, Connection.NetworkConnection> Clients = new Dictionary<int, Connection.NetworkConnection>();
    }
}

namespace FishNet.Connection
{
    public class NetworkConnection
    {
        public bool IsLocalClient;
    }
}
