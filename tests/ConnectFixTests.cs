/*
 * Checks ConnectFix's view ID allocation. IDs for room objects (owner 0) start at 500, skip IDs a
 * live view holds and wrap back to 500, and IDs for a player stay in that player's thousand. When
 * the upper range is full, allocation falls back to the default with a warning. SetLastUsed writes
 * the private counter by reflection so each step starts from a known value.
 */
using System.IO;
using HarmonyLib;
using Photon.Pun;
using UnityEngine;
using UnityEngine.SceneManagement;
using Xunit;

namespace Tests;

public class ConnectFixTests : GameTest
{
    private static void SetLastUsed(int id) => AccessTools.Field(typeof(PhotonNetwork), "lastUsedViewSubIdStatic").SetValue(null, id);

    private static PhotonView Hold(int id)
    {
        var view = new GameObject("View " + id).AddComponent<PhotonView>();
        view.ViewID = id;
        return view;
    }

    [Fact]
    public void RoomObjectsTakeViewIdsFrom500()
    {
        Assert.Contains("ConnectFix 1.0.0 has loaded! Room objects get view IDs from 500", File.ReadAllText(Game.LogPath));
        // Loading a scene destroys views left by earlier tests, so none of them holds an ID in the
        // range.
        SceneManager.LoadScene("Level");
        SetLastUsed(0);
        Assert.Equal(500, PhotonNetwork.AllocateViewID(0));
        Assert.Equal(501, PhotonNetwork.AllocateViewID(0));
        var held = Hold(502);
        Assert.Equal(503, PhotonNetwork.AllocateViewID(0));
        Object.Destroy(held.gameObject);
        SetLastUsed(998);
        Assert.Equal(999, PhotonNetwork.AllocateViewID(0));
        Assert.Equal(500, PhotonNetwork.AllocateViewID(0));
        Assert.Equal(3001, PhotonNetwork.AllocateViewID(3));
        Assert.Equal(3002, PhotonNetwork.AllocateViewID(3));
    }

    [Fact]
    public void FullUpperRangeFallsBackToTheServiceAllocation()
    {
        var views = new GameObject("Views");
        for (int id = 500; id < PhotonNetwork.MAX_VIEW_IDS; id++) Hold(id).transform.SetParent(views.transform);
        SetLastUsed(10);
        long mark = Game.Mark();
        Assert.Equal(11, PhotonNetwork.AllocateViewID(0));
        Assert.Contains("[Warning: ConnectFix] No free room view ID from 500, using the default allocation", Game.LogSince(mark));
        Object.Destroy(views);
    }
}
