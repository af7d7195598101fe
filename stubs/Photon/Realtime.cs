// Stand-in for Photon Realtime (not the real library): players and rooms held in memory, and the
// client/peer connection figures as plain settable values. Nothing is sent over a network.
using System.Collections.Generic;
using System.Linq;
using ExitGames.Client.Photon;

namespace Photon.Realtime
{
    public class Player
    {
        // Stand-in only: a test makes a remote player with `new Player(actorNumber)` and adds it
        // with PhotonNetwork.CurrentRoom.AddPlayer(player).
        public Player(int actorNumber) : this(actorNumber, false) { }
        internal Player(int actorNumber, bool isLocal) { ActorNumber = actorNumber; IsLocal = isLocal; }

        public int ActorNumber { get; }
        public bool IsLocal { get; }
        public Hashtable CustomProperties { get; } = new Hashtable();

        // Applies at once, for the local and remote players alike; a null value removes its key.
        public bool SetCustomProperties(Hashtable propertiesToSet)
        {
            if (propertiesToSet == null || propertiesToSet.Count == 0) return false;
            foreach (var pair in propertiesToSet)
            {
                if (pair.Value == null) CustomProperties.Remove(pair.Key);
                else CustomProperties[pair.Key] = pair.Value;
            }
            return true;
        }
    }

    public class Room
    {
        private readonly Dictionary<int, Player> _players = new Dictionary<int, Player>();

        public Room(string name) { Name = name; }

        public string Name { get; }
        public int MasterClientId { get; internal set; }
        public Player MasterClient => _players.TryGetValue(MasterClientId, out var master) ? master : null;
        internal Player[] PlayerList => _players.Values.OrderBy(p => p.ActorNumber).ToArray();

        // Stand-in only: adds a player (false if its actor number is taken). The first player
        // added becomes the master client.
        public bool AddPlayer(Player player)
        {
            if (player == null || _players.ContainsKey(player.ActorNumber)) return false;
            _players.Add(player.ActorNumber, player);
            if (MasterClient == null) MasterClientId = player.ActorNumber;
            return true;
        }

        // Stand-in only: removes a player; if it was the master, the lowest remaining actor takes over.
        public bool RemovePlayer(Player player)
        {
            if (player == null || !_players.Remove(player.ActorNumber)) return false;
            if (MasterClientId == player.ActorNumber) MasterClientId = _players.Count == 0 ? 0 : _players.Keys.Min();
            return true;
        }
    }

    public enum DisconnectCause { None, ClientTimeout, ServerTimeout }

    public class LoadBalancingClient
    {
        public DisconnectCause DisconnectedCause { get; set; }
        public LoadBalancingPeer LoadBalancingPeer { get; } = new LoadBalancingPeer();
    }

    // The connection figures a real peer would measure; here tests set them.
    public class LoadBalancingPeer
    {
        public int SentCountAllowance { get; set; }
        public int DisconnectTimeout { get; set; }
        public int ConnectionTime { get; set; }
        public int TimestampOfLastSocketReceive { get; set; }
        public int QueuedOutgoingCommands { get; set; }
        public int QueuedIncomingCommands { get; set; }
        public int ResentReliableCommands { get; set; }
        public int RoundTripTime { get; set; }
    }
}
