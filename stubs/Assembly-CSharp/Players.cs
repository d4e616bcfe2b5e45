// Stand-in for the game's own classes: the players and the list the game keeps of them.
using System.Collections.Generic;
using UnityEngine;

public class Player : MonoBehaviour
{
}

public class PlayerHandler
{
    /// <summary>The game's handler of the current room's players; the game (a test or the example) sets it.</summary>
    public static PlayerHandler instance;

    public List<Player> players = new List<Player>();
}
