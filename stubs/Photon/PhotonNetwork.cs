// Stand-in for PUN's PhotonNetwork (not the real library): one local player (actor 1) who is the
// master client of an offline room from the start, as in a single-player game. A scenario that
// needs a multiplayer game switches OfflineMode off and creates an online room. Nothing is sent
// over a network.
using System;
using System.Linq;
using Photon.Realtime;

namespace Photon.Pun
{
    public static class PhotonNetwork
    {
        public static Player LocalPlayer { get; } = new Player(1, true);
        public static Room CurrentRoom { get; private set; }
        public static LoadBalancingClient NetworkingClient { get; } = new LoadBalancingClient();

        public static bool InRoom => CurrentRoom != null;
        // Switching it leaves the current room; the next room created is offline or online by it.
        public static bool OfflineMode
        {
            get => _offline;
            set { if (value != _offline) LeaveRoom(); _offline = value; }
        }
        private static bool _offline = true;
        public static Player MasterClient => CurrentRoom?.MasterClient;
        public static bool IsMasterClient => InRoom && MasterClient == LocalPlayer;
        public static Player[] PlayerList => CurrentRoom?.PlayerList ?? Array.Empty<Player>();

        static PhotonNetwork() => CreateRoom("offline room");

        // Leaves any current room and enters a new one as its only player and master client.
        public static bool CreateRoom(string roomName)
        {
            CurrentRoom = new Room(roomName);
            return CurrentRoom.AddPlayer(LocalPlayer);
        }

        public static bool LeaveRoom()
        {
            if (!InRoom) return false;
            CurrentRoom = null;
            return true;
        }

        // Applies at once; unlike a real room, any player may call it (tests hand the role back).
        public static bool SetMasterClient(Player masterClientPlayer)
        {
            if (!InRoom || !CurrentRoom.PlayerList.Contains(masterClientPlayer)) return false;
            CurrentRoom.MasterClientId = masterClientPlayer.ActorNumber;
            return true;
        }
    }
}
