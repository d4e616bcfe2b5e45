// Stand-in for the game's own classes: the players, the list the game keeps of them, the lobby's state and
// what a dead player sees.
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using Photon.Pun;
using TMPro;
using UnityEngine;

public class Player : MonoBehaviour
{
    /// <summary>This client's own player, and the one its camera follows; the game sets them.</summary>
    public static Player localPlayer;
    public static Player observedPlayer;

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

    public Vector3 Center() => transform.position + Vector3.up;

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

    /// <summary>The stand-in's own rule: a living player sees every point within 15 m of its centre.</summary>
    public bool CanAnAlivePlayerSeePoint(Vector3 point, out Player seenBy)
    {
        seenBy = players.FirstOrDefault(p => p != null && !p.data.dead && Vector3.Distance(p.Center(), point) <= 15f);
        return seenBy != null;
    }
}

public static class Spectate
{
    /// <summary>True while this dead client watches another player; the game sets it.</summary>
    public static bool spectating;
}

public class EscapeMenu : Zorro.Core.Singleton<EscapeMenu>
{
    public bool Open;
}

public class HelmetText : MonoBehaviour
{
    public static HelmetText Instance => FindObjectOfType<HelmetText>();

    public TextMeshProUGUI m_TextObject;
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
