// Stand-in for Steamworks.Data.Lobby (Steam is not here): a lobby id, nothing more.
namespace Steamworks.Data
{
    public struct Lobby
    {
        public SteamId Id { get; internal set; }

        public Lobby(SteamId id)
        {
            Id = id;
        }
    }
}
