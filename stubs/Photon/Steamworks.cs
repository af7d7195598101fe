// Stand-in for the Steam API wrapper's SteamId and Steamworks.Data.Lobby (not the real library):
// a lobby is valid when its id is not zero.
namespace Steamworks
{
    public struct SteamId
    {
        public ulong Value;
        public bool IsValid => Value != 0;
    }
}

namespace Steamworks.Data
{
    public struct Lobby
    {
        public Lobby(SteamId id) { Id = id; }
        public SteamId Id { get; }
    }
}
