// Stand-in for the game's own classes: the players, the list the game keeps of them and the lobby's state.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Photon.Pun;
using UnityEngine;

public class Player : MonoBehaviour
{
    public bool ai;
    public PlayerData data = new PlayerData();
    public PlayerRefs refs = new PlayerRefs();

    public class PlayerData
    {
        public bool dead;
        public float health = 100f;
    }

    public class PlayerRefs
    {
        public PhotonView view;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RPCA_PlayerDie() => data.dead = true;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RPCA_PlayerRevive()
    {
        data.dead = false;
        data.health = 100f;
    }

    /// <summary>The stand-in's rule: damage takes health, and a player with none left dies.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void TakeDamage(float damage)
    {
        if (data.dead) return;
        data.health -= damage;
        if (data.health <= 0f) RPCA_PlayerDie();
    }
}

public class PlayerHandler
{
    /// <summary>The game's handler of the current room's players; the game (a test or the example) sets it.</summary>
    public static PlayerHandler instance;

    public List<Player> players = new List<Player>();
}

public static class PhotonGameLobbyHandler
{
    /// <summary>True while the players are on the surface rather than in the old world; the game sets it.</summary>
    public static bool IsSurface;
}

public static class GameAPI
{
    public static int CurrentDay = 1;
}
