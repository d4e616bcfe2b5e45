/*
 * Client-side overlay shown while the local player is dead and spectating a living player.
 * SetStatus stores each host reply. Update shows or hides the panel, turns W, S and Space into
 * selection moves and release requests, and redraws at most every 0.25 s unless something forces
 * it. Render extrapolates points and wait time from the age of the last status, so the numbers
 * move between host updates. The UI is built once, on first use, and kept across scenes.
 */
using System.Collections.Generic;
using System.Text;
using Photon.Pun;
using TMPro;
using Zorro.Core;
using UnityEngine;
using UnityEngine.UI;

namespace DirectorMode;

// Drawn on screen and driven from the keyboard while a dead player is spectating a living one
internal class DirectorPanel : MonoBehaviour
{
    internal static DirectorPanel Instance;
    /// <summary>
    /// Rows shown at once; Render scrolls the list so the selection stays near the middle.
    /// </summary>
    private const int VisibleRows = 7;

    private GameObject root;
    private TextMeshProUGUI text;
    /// <summary>
    /// Replaced only by statuses that carry a non-empty list, and cleared once the local player is
    /// no longer dead in a level.
    /// </summary>
    private List<(string Name, int Cost)> monsters = new();
    private int selected;
    private DirectorStatus status;
    private float statusTime;
    private string message = "";
    private float messageUntil;
    private float nextRefresh;
    /// <summary>
    /// Throttles Space so at most one release request is sent every 0.75 s.
    /// </summary>
    private float nextRequest;

    private void Awake()
    {
        Instance = this;
    }

    internal void SetStatus(DirectorStatus newStatus)
    {
        status = newStatus;
        statusTime = Time.time;
        // An empty list, as sent outside the Old World, keeps the previous monsters.
        if (!string.IsNullOrEmpty(newStatus.Monsters))
        {
            monsters = MonsterList.Parse(newStatus.Monsters);
        }
        if (!string.IsNullOrEmpty(newStatus.Message))
        {
            message = newStatus.Message;
            messageUntil = Time.time + 4f;
        }
        // Setting 0 forces a redraw on the next Update.
        nextRefresh = 0f;
    }

    /// <summary>
    /// Mirrors what Release requires: the local player dead, and spectating another player who is
    /// alive.
    /// </summary>
    private static bool Directing =>
        PhotonNetwork.InRoom && !PhotonGameLobbyHandler.IsSurface && Player.localPlayer != null &&
        Player.localPlayer.data.dead && Spectate.spectating && Player.observedPlayer != null &&
        Player.observedPlayer != Player.localPlayer && !Player.observedPlayer.data.dead;

    // Keys are ignored while the escape menu or a modal dialog is open
    private static bool MenuOpen()
    {
        var menu = Singleton<EscapeMenu>.Instance;
        if (menu != null && menu.Open)
        {
            return true;
        }
        var modal = Object.FindObjectOfType<Modal>();
        return modal != null && modal.Open;
    }

    private void Update()
    {
        if (!Directing)
        {
            if (root != null && root.activeSelf)
            {
                root.SetActive(false);
            }
            // Hiding alone keeps the status, for example while watching a dead player; it is
            // discarded only after leaving the room, reaching the surface or being alive again.
            if (!PhotonNetwork.InRoom || PhotonGameLobbyHandler.IsSurface || Player.localPlayer == null || !Player.localPlayer.data.dead)
            {
                status = null;
                monsters.Clear();
            }
            return;
        }

        EnsureUi();
        root.SetActive(true);

        if (monsters.Count > 0)
        {
            // Clamped because a new list from SetStatus may be shorter than the old one.
            selected = Mathf.Clamp(selected, 0, monsters.Count - 1);
            var keyboard = UnityEngine.InputSystem.Keyboard.current;
            bool up = keyboard != null && keyboard.wKey.wasPressedThisFrame;
            bool down = keyboard != null && keyboard.sKey.wasPressedThisFrame;
            bool release = keyboard != null && keyboard.spaceKey.wasPressedThisFrame;
            if ((up || down || release) && !MenuOpen())
            {
                if (up)
                {
                    // Wraps around; with 5 monsters, up from 0 gives (0 - 1 + 5) % 5 = 4.
                    selected = (selected - 1 + monsters.Count) % monsters.Count;
                }
                if (down)
                {
                    selected = (selected + 1) % monsters.Count;
                }
                // Selection still moves while the throttle holds; the host alone decides whether
                // the release succeeds.
                if (release && Time.time >= nextRequest)
                {
                    nextRequest = Time.time + 0.75f;
                    // Sends the observed player's ViewID, which the host's Release matches against
                    // living players.
                    DirectorPlugin.SendRequest(monsters[selected].Name, Player.observedPlayer.refs.view.ViewID);
                }
                // A key press redraws at once instead of waiting for the 0.25 s refresh.
                nextRefresh = 0f;
            }
        }

        if (Time.time >= nextRefresh)
        {
            nextRefresh = Time.time + 0.25f;
            text.text = Render();
        }
    }

    private string Render()
    {
        var text = new StringBuilder();
        text.AppendLine("<color=#FFD600><b>" + DirectorPlugin.T("DIRECTOR", "РЕЖИССЁР") + "</b></color>");
        if (status == null)
        {
            text.AppendLine(DirectorPlugin.T("Waiting for the host…", "Ждём хоста…"));
            text.AppendLine(DirectorPlugin.T("(the host needs DirectorMode too)", "(у хоста тоже должен быть DirectorMode)"));
            return text.ToString();
        }

        float extra = Time.time - statusTime;
        // E.g. Points 10, 30 s since the status and 6 per minute give 10 + 30 × 6 / 60 = 13,
        // capped at MaxPoints.
        float points = Mathf.Min(status.MaxPoints, status.Points + extra * status.PointsPerMinute / 60f);
        float wait = Mathf.Max(0f, status.Wait - extra);

        text.AppendLine(DirectorPlugin.T($"Points: {Mathf.Floor(points):0} / {status.MaxPoints:0}", $"Очки: {Mathf.Floor(points):0} / {status.MaxPoints:0}"));
        text.AppendLine(wait > 0
            ? DirectorPlugin.T($"Next monster in {Mathf.CeilToInt(wait)} s", $"Следующий монстр через {Mathf.CeilToInt(wait)} с")
            : DirectorPlugin.T($"Released: {status.Recent}/{status.MaxRecent}", $"Выпущено: {status.Recent}/{status.MaxRecent}"));

        string observed = Player.observedPlayer.refs.view.Owner?.NickName ?? Player.observedPlayer.name;
        text.AppendLine(DirectorPlugin.T("Watching: " + observed + " (A/D)", "Смотришь: " + observed + " (A/D)"));
        text.AppendLine();

        if (monsters.Count == 0)
        {
            text.AppendLine(DirectorPlugin.T("No monsters on this level", "На этом уровне нет монстров"));
        }
        // E.g. 20 monsters with selection 10 give first 7 and rows 7 to 13; selection 1 gives
        // first 0, and selection 19 gives first 13.
        int first = Mathf.Clamp(selected - VisibleRows / 2, 0, Mathf.Max(0, monsters.Count - VisibleRows));
        for (int i = first; i < Mathf.Min(monsters.Count, first + VisibleRows); i++)
        {
            var (name, cost) = monsters[i];
            // The small epsilon keeps float rounding from greying out a monster that is exactly
            // affordable.
            bool affordable = points + 0.0001f >= cost;
            string line = $"{(i == selected ? "> " : "   ")}{name}  {cost}";
            text.AppendLine(affordable
                ? (i == selected ? "<b>" + line + "</b>" : line)
                : "<color=#777777>" + line + "</color>");
        }

        text.AppendLine();
        text.AppendLine(DirectorPlugin.T("W/S choose, Space release", "W/S выбрать, Пробел выпустить"));
        if (Time.time < messageUntil)
        {
            text.AppendLine("<color=#FFD600>" + message + "</color>");
        }
        return text.ToString();
    }

    private void EnsureUi()
    {
        if (root != null)
        {
            return;
        }
        root = new GameObject("DirectorPanel");
        // Kept across scene loads; the null check above means it is built only once.
        DontDestroyOnLoad(root);

        var canvas = root.AddComponent<Canvas>();
        canvas.renderMode = RenderMode.ScreenSpaceOverlay;
        // Drawn above overlay canvases with a lower sorting order.
        canvas.sortingOrder = 500;
        var scaler = root.AddComponent<CanvasScaler>();
        scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
        scaler.referenceResolution = new Vector2(1920, 1080);
        // Scales from a 1920×1080 reference, weighting width and height equally.
        scaler.matchWidthOrHeight = 0.5f;

        var background = new GameObject("Background");
        background.transform.SetParent(root.transform, false);
        var image = background.AddComponent<Image>();
        image.color = new Color(0f, 0f, 0f, 0.55f);
        image.raycastTarget = false;
        var rect = image.rectTransform;
        // Anchored to the right-middle of the screen, 30 units in from the edge, 430 by 470 in
        // size.
        rect.anchorMin = new Vector2(1f, 0.5f);
        rect.anchorMax = new Vector2(1f, 0.5f);
        rect.pivot = new Vector2(1f, 0.5f);
        rect.anchoredPosition = new Vector2(-30f, 0f);
        rect.sizeDelta = new Vector2(430f, 470f);

        var textObject = new GameObject("Text");
        textObject.transform.SetParent(background.transform, false);
        text = textObject.AddComponent<TextMeshProUGUI>();
        // Borrows the font of the game's helmet text when it exists; otherwise TextMeshPro's
        // default font stays.
        var font = HelmetText.Instance != null && HelmetText.Instance.m_TextObject != null
            ? HelmetText.Instance.m_TextObject.font
            : null;
        if (font != null)
        {
            text.font = font;
        }
        text.fontSize = 24;
        text.richText = true;
        text.raycastTarget = false;
        text.alignment = TextAlignmentOptions.TopLeft;
        text.color = Color.white;
        var textRect = text.rectTransform;
        textRect.anchorMin = Vector2.zero;
        textRect.anchorMax = Vector2.one;
        // Insets the text 18 units horizontally and 14 vertically inside the background.
        textRect.offsetMin = new Vector2(18f, 14f);
        textRect.offsetMax = new Vector2(-18f, -14f);
    }
}
