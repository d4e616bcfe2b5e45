// Stand-in for the Mycelium networking add-on (another author's plugin): the Steam lobby it talks through.
namespace MyceliumNetworking
{
    public static class MyceliumNetwork
    {
        /// <summary>The Steam lobby Mycelium talks through, 0 for none; Mycelium sets it when it enters one.</summary>
        public static ulong Lobby { get; set; }

        public static bool InLobby => Lobby != 0;

        private static void OnLobbyLeft() => Lobby = 0;
    }
}
