/*
 * Joins the host's Steam lobby for a non-master client that entered the Photon room without one,
 * and leaves it when the room is left. OnJoinedRoom starts the Bridge coroutine, which waits,
 * checks again, reads the lobby id from the room's "C" property and hands the asynchronous
 * JoinLobby to a Steamworks CallResult. OnEntered then either records the lobby in bridged or
 * warns the player, and OnLeftRoom acts only when bridged is set.
 */
using System;
using System.Collections;
using System.Reflection;
using Photon.Pun;
using Photon.Realtime;
using Steamworks;
using UnityEngine;

namespace ModSync
{
    /// <summary>
    /// Mods that talk through Mycelium (Mirage, Spookbox, ...) only reach players who are in the
    /// host's Steam lobby, and a player who joins with the room code is not in it.
    ///
    /// So when a room-code join produces no Steam lobby, this joins the host's Steam lobby.
    /// </summary>
    internal class LobbyBridge : MonoBehaviourPunCallbacks
    {
        /// <summary>
        /// Resolved by assembly-qualified name, so this is null when that assembly isn't loaded;
        /// each use below goes through ?. and then does nothing.
        /// </summary>
        static readonly Type Mycelium = Type.GetType("MyceliumNetworking.MyceliumNetwork, MyceliumNetworkingForCW");

        /// <summary>
        /// Kept in a field so the CallResult stays referenced until Steam delivers the
        /// LobbyEnter_t; bridged is 0 whenever this component holds no lobby.
        /// </summary>
        CallResult<LobbyEnter_t> enterResult;
        ulong bridged;

        static bool MyceliumInLobby
        {
            get
            {
                // Any missing type, missing property or non-bool value reads as false.
                object v = Mycelium?.GetProperty("InLobby", BindingFlags.Public | BindingFlags.Static)?.GetValue(null);
                return v is bool b && b;
            }
        }

        public override void OnJoinedRoom()
        {
            if (!ModSyncPlugin.JoinSteamLobby.Value || PhotonNetwork.IsMasterClient)
                return;
            StartCoroutine(Bridge());
        }

        IEnumerator Bridge()
        {
            yield return new WaitForSecondsRealtime(4f);
            // Checked again after the wait, since the player may have left the room or become
            // master in the meantime.
            if (!PhotonNetwork.InRoom || PhotonNetwork.IsMasterClient || !SteamManager.Initialized)
                yield break;
            // A lobby already known to Mycelium or to the game's handler means the join came
            // through Steam, so nothing is needed.
            if (MyceliumInLobby || (MainMenuHandler.SteamLobbyHandler != null &&
                                    MainMenuHandler.SteamLobbyHandler.m_CurrentLobby != CSteamID.Nil))
                yield break;

            string lobby = PhotonNetwork.CurrentRoom.CustomProperties["C"] as string;
            // A missing or non-string property, non-numeric text and id 0 all stop here; "12345"
            // would be joined, "0" or "abc" would not.
            if (lobby == null || !ulong.TryParse(lobby, out ulong id) || id == 0)
            {
                ModSyncPlugin.Logger.LogInfo("The room has no Steam lobby to join");
                yield break;
            }
            ModSyncPlugin.Logger.LogInfo($"Joined with the room code; joining the host's Steam lobby {id} so Mycelium mods work");
            enterResult = CallResult<LobbyEnter_t>.Create(OnEntered);
            enterResult.Set(SteamMatchmaking.JoinLobby(new CSteamID(id)));
        }

        void OnEntered(LobbyEnter_t result, bool ioFailure)
        {
            EChatRoomEnterResponse response = (EChatRoomEnterResponse)result.m_EChatRoomEnterResponse;
            if (ioFailure || response != EChatRoomEnterResponse.k_EChatRoomEnterResponseSuccess)
            {
                string why = ioFailure ? "network error" : response.ToString();
                ModSyncPlugin.Logger.LogWarning($"Couldn't join the host's Steam lobby: {why}. " +
                    "Mods that use Mycelium (Mirage, Spookbox, ...) won't reach this player; join through a Steam invite instead.");
                SyncBehaviour.Instance.Show(
                    ModSyncPlugin.Russian ? "Ты зашёл по коду" : "You joined with the room code",
                    ModSyncPlugin.Russian
                        ? "Не удалось войти в Steam-лобби хоста (вы не друзья в Steam?). Голоса мимиков Mirage, Spookbox и другие моды через Mycelium у тебя работать не будут. Лучше заходить по приглашению Steam."
                        : "Couldn't join the host's Steam lobby (not Steam friends?). Mirage mimic voices, Spookbox and other Mycelium mods won't work for you. Join through a Steam invite instead.");
                return;
            }
            // Only a successful join sets bridged, so OnLeftRoom does nothing after a failed join.
            bridged = result.m_ulSteamIDLobby;
            ModSyncPlugin.Logger.LogInfo($"Joined the host's Steam lobby {bridged}");
        }

        public override void OnLeftRoom()
        {
            if (bridged == 0)
                return;
            SteamMatchmaking.LeaveLobby(new CSteamID(bridged));
            // Cleared before the Mycelium call, so this lobby is left once even if that call
            // throws.
            bridged = 0;
            try
            {
                // Invoked without arguments; any failure is caught and logged so leaving the room
                // goes on.
                Mycelium?.GetMethod("OnLobbyLeft", BindingFlags.NonPublic | BindingFlags.Static)?.Invoke(null, null);
            }
            catch (Exception e)
            {
                ModSyncPlugin.Logger.LogWarning("Couldn't tell Mycelium the lobby was left: " + e.Message);
            }
        }
    }
}
