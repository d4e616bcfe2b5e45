// Stand-in for the game's own classes: its Steam manager, which runs Steam's callbacks every frame, and the
// main menu's Steam lobby handler.
using Steamworks;
using UnityEngine;

public class SteamManager : MonoBehaviour
{
    /// <summary>True once Steam has started; the game (a test or the example) sets it.</summary>
    public static bool Initialized { get; set; }

    private void Update()
    {
        if (Initialized) SteamAPI.RunCallbacks();
    }
}

public static class MainMenuHandler
{
    public static SteamLobbyHandler SteamLobbyHandler { get; } = new SteamLobbyHandler();
}

public class SteamLobbyHandler
{
    /// <summary>The Steam lobby the game itself joined (through an invite), Nil for none.</summary>
    public CSteamID m_CurrentLobby = CSteamID.Nil;
}
