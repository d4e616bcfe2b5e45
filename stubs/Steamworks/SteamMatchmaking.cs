// Stand-in for Steam's matchmaking: lobbies, joining one, and the results that reach their CallResult
// when Steam's callbacks run. Which lobbies exist and whether this user may enter one is the stand-in's
// state, set by the example or a test acting as the host's machine.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Steamworks
{
    public struct CSteamID : IEquatable<CSteamID>
    {
        public static readonly CSteamID Nil = new CSteamID(0);
        public ulong m_SteamID;

        public CSteamID(ulong id) => m_SteamID = id;

        public bool Equals(CSteamID other) => m_SteamID == other.m_SteamID;
        public override bool Equals(object obj) => obj is CSteamID other && Equals(other);
        public override int GetHashCode() => m_SteamID.GetHashCode();
        public static bool operator ==(CSteamID x, CSteamID y) => x.Equals(y);
        public static bool operator !=(CSteamID x, CSteamID y) => !x.Equals(y);
    }

    public struct SteamAPICall_t
    {
        public ulong m_SteamAPICall;
    }

    public enum EChatRoomEnterResponse
    {
        k_EChatRoomEnterResponseSuccess = 1,
        k_EChatRoomEnterResponseDoesntExist = 2,
        k_EChatRoomEnterResponseNotAllowed = 3,
    }

    public struct LobbyEnter_t
    {
        public ulong m_ulSteamIDLobby;
        public uint m_EChatRoomEnterResponse;
    }

    public sealed class CallResult<T> where T : struct
    {
        public delegate void APIDispatchDelegate(T param, bool bIOFailure);

        private readonly APIDispatchDelegate func;

        private CallResult(APIDispatchDelegate func) => this.func = func;

        public static CallResult<T> Create(APIDispatchDelegate func) => new CallResult<T>(func);

        /// <summary>The call's result reaches this when Steam's callbacks next run.</summary>
        public void Set(SteamAPICall_t hAPICall) => SteamAPI.Waiting[hAPICall.m_SteamAPICall] = r => func((T)r, false);
    }

    public static class SteamAPI
    {
        internal static readonly Dictionary<ulong, object> Results = new Dictionary<ulong, object>();
        internal static readonly Dictionary<ulong, Action<object>> Waiting = new Dictionary<ulong, Action<object>>();
        internal static ulong lastCall;

        /// <summary>Delivers the finished calls' results to their CallResults; the game calls it every frame.</summary>
        public static void RunCallbacks()
        {
            foreach (ulong call in Waiting.Keys.Where(Results.ContainsKey).ToList())
            {
                Action<object> deliver = Waiting[call];
                object result = Results[call];
                Waiting.Remove(call);
                Results.Remove(call);
                deliver(result);
            }
        }
    }

    public static class SteamMatchmaking
    {
        /// <summary>The lobbies that exist, with the answer this user gets when entering each one.</summary>
        public static readonly Dictionary<ulong, EChatRoomEnterResponse> Lobbies = new Dictionary<ulong, EChatRoomEnterResponse>();

        /// <summary>The lobby this user is in, Nil for none.</summary>
        public static CSteamID CurrentLobby { get; private set; }

        public static SteamAPICall_t JoinLobby(CSteamID steamIDLobby)
        {
            EChatRoomEnterResponse response = Lobbies.TryGetValue(steamIDLobby.m_SteamID, out EChatRoomEnterResponse r)
                ? r : EChatRoomEnterResponse.k_EChatRoomEnterResponseDoesntExist;
            if (response == EChatRoomEnterResponse.k_EChatRoomEnterResponseSuccess) CurrentLobby = steamIDLobby;
            var call = new SteamAPICall_t { m_SteamAPICall = ++SteamAPI.lastCall };
            SteamAPI.Results[call.m_SteamAPICall] = new LobbyEnter_t
            {
                m_ulSteamIDLobby = steamIDLobby.m_SteamID,
                m_EChatRoomEnterResponse = (uint)response,
            };
            return call;
        }

        public static void LeaveLobby(CSteamID steamIDLobby)
        {
            if (CurrentLobby == steamIDLobby) CurrentLobby = CSteamID.Nil;
        }
    }
}
