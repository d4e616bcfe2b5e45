/*
 * Moves Photon view IDs for room objects (owner 0) into a range starting at FirstRoomViewId,
 * handing out the next ID that no PhotonView holds.
 */
using System;
using System.Reflection;
using HarmonyLib;
using Photon.Pun;
using UnityEngine;

namespace ConnectFix;

[HarmonyPatch(typeof(PhotonNetwork), "AllocateViewID", typeof(int))]
internal static class AllocateRoomViewIdPatch
{
    private static readonly FieldInfo LastUsed = AccessTools.Field(typeof(PhotonNetwork), "lastUsedViewSubIdStatic");

    [HarmonyPrefix]
    private static bool Prefix(int ownerId, ref int __result)
    {
        if (ownerId != 0)
        {
            return true;
        }
        int vacant = PhotonNetwork.MAX_VIEW_IDS - ConnectFixPlugin.FirstRoomViewId;
        int lastUsed = (int)LastUsed.GetValue(null);
        for (int i = 1; i <= vacant; i++)
        {
            // Cycles through FirstRoomViewId to MAX_VIEW_IDS-1 after lastUsed: lastUsed 10 counts
            // as 499, so i=1 gives 500; lastUsed 500 gives 501.
            int id = ConnectFixPlugin.FirstRoomViewId + (Math.Max(lastUsed, ConnectFixPlugin.FirstRoomViewId - 1) - ConnectFixPlugin.FirstRoomViewId + i) % vacant;
            if (PhotonNetwork.GetPhotonView(id) == null)
            {
                // Saves the pick so the next call resumes after it.
                LastUsed.SetValue(null, id);
                __result = id;
                return false;
            }
        }
        ConnectFixPlugin.Logger.LogWarning(
            $"No free room view ID from {ConnectFixPlugin.FirstRoomViewId}, " +
            "using the default allocation");
        return true;
    }
}
