// Stand-in for the Photon network service client: PhotonNetwork and PhotonView.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

namespace Photon.Pun
{
    public static class PhotonNetwork
    {
        public const int MAX_VIEW_IDS = 1000;
        private static int lastUsedViewSubIdStatic;
        private static readonly Dictionary<int, int> lastUsedViewSubId = new Dictionary<int, int>();

        /// <summary>
        /// A room object (owner 0) gets the next free ID after the last one used, from 1 to MAX_VIEW_IDS - 1,
        /// wrapping; a player's object gets ownerId * MAX_VIEW_IDS plus that player's next free number.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static int AllocateViewID(int ownerId)
        {
            int last = ownerId == 0 ? lastUsedViewSubIdStatic : lastUsedViewSubId.TryGetValue(ownerId, out int l) ? l : 0;
            for (int i = 1; i < MAX_VIEW_IDS; i++)
            {
                int sub = (last + i) % MAX_VIEW_IDS;
                if (sub == 0) continue;
                int id = ownerId * MAX_VIEW_IDS + sub;
                if (GetPhotonView(id) != null) continue;
                if (ownerId == 0) lastUsedViewSubIdStatic = sub;
                else lastUsedViewSubId[ownerId] = sub;
                return id;
            }
            throw new Exception($"AllocateViewID() failed: no free view ID for owner {ownerId}");
        }

        public static PhotonView GetPhotonView(int viewID) =>
            Resources.FindObjectsOfTypeAll<PhotonView>().FirstOrDefault(v => v.ViewID == viewID);
    }

    public class PhotonView : MonoBehaviour
    {
        public int ViewID { get; set; }
        public Photon.Realtime.Player Owner { get; set; }
    }
}

namespace Photon.Realtime
{
    public class Player
    {
        public int ActorNumber { get; internal set; }
        public string NickName { get; set; }
    }
}
