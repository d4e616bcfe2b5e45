/*
 * Tallies per-player and per-week stats during a multiplayer session and shows them as a recap
 * popup when a week ends. Harmony patches on player death, revive and damage, and on video upload,
 * feed one shared static WeekStats. Update registers every non-AI player in the room every five
 * seconds and resets the stats when the room name changes. At week end a fresh WeekStats is
 * swapped in and the old one is shown after a four-second real-time delay: straight away when the
 * quota was reached, or once the surface scene loads after a failure. Each recap is also logged
 * and appended to a text file.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using BepInEx;
using BepInEx.Logging;
using HarmonyLib;
using Photon.Pun;
using UnityEngine;
using UnityEngine.Localization.Settings;
using UnityEngine.SceneManagement;
namespace WeeklyRecap;

[ContentWarningPlugin("IxreRel.WeeklyRecap", "1.0.1", true)]
[BepInPlugin("IxreRel.WeeklyRecap", "WeeklyRecap", "1.0.1")]
public class WeeklyRecapPlugin : BaseUnityPlugin
{
	internal static ManualLogSource Logger { get; private set; }

	internal static WeeklyRecapPlugin Instance { get; private set; }

	/// <summary>
	/// Current week's tally, shared by all patches. On room change and at week end it is replaced
	/// rather than cleared, so a pending recap keeps the finished week's object.
	/// </summary>
	internal static WeekStats Week = new WeekStats();

	/// <summary>
	/// Last counted death time per player name, in unscaled seconds. It is not reset between weeks
	/// or rooms.
	/// </summary>
	private static readonly Dictionary<string, float> lastDeath = new Dictionary<string, float>();

	private static string roomName;

	/// <summary>
	/// Recap of a failed week, held until the surface scene loads. It is dropped on room change.
	/// </summary>
	private static (int Week, bool Reached, WeekStats Stats)? pendingRecap;

	private float nextPlayerScan;

	internal static bool IsRussian
	{
		get
		{
			try
			{
				// A locale code starting with "ru" selects Russian text. A null locale or code
				// gives English, and an exception thrown while localization isn't ready also falls
				// back to false.
				return LocalizationSettings.SelectedLocale?.Identifier.Code?.StartsWith("ru") ?? false;
			}
			catch
			{
				return false;
			}
		}
	}

	private void Awake()
	{
		Logger = base.Logger;
		Instance = this;
		new Harmony("IxreRel.WeeklyRecap").PatchAll();
		SceneManager.sceneLoaded += OnSceneLoaded;
		Logger.LogInfo("WeeklyRecap 1.0.1 has loaded!");
	}

	private void Update()
	{
		// Runs at most once per five unscaled seconds. nextPlayerScan starts at zero, so the first
		// frame scans.
		if (!(Time.unscaledTime < nextPlayerScan))
		{
			nextPlayerScan = Time.unscaledTime + 5f;
			if (PhotonNetwork.InRoom)
			{
				// A different room name means a new session, so the tally and any pending
				// failed-week recap are discarded.
				if (roomName != PhotonNetwork.CurrentRoom.Name)
				{
					roomName = PhotonNetwork.CurrentRoom.Name;
					Week = new WeekStats();
					pendingRecap = null;
				}
				if (PlayerHandler.instance != null)
				{
					foreach (Player player in PlayerHandler.instance.players)
					{
						if (player != null && !player.ai)
						{
							// Registers players with empty stats so they can appear in the
							// never-died line even if nothing happened to them.
							Week.SeePlayer(NameOf(player));
						}
					}
				}
			}
		}
	}

	private void OnSceneLoaded(Scene scene, LoadSceneMode mode)
	{
		if (scene.name == "SurfaceScene" && pendingRecap.HasValue)
		{
			var (week, reached, stats) = pendingRecap.Value;
			pendingRecap = null;
			StartCoroutine(ShowAfter(4f, week, reached, stats));
		}
	}

	internal static void CountDeath(string name)
	{
		float now = Time.unscaledTime;
		// A death counts only if the same name has no counted death in the last two seconds. For
		// example, deaths at 10.0, 11.5 and 12.5 count the first and third, because lastDeath only
		// moves when a death is counted.
		if (!lastDeath.TryGetValue(name, out var last) || !(now - last < 2f))
		{
			lastDeath[name] = now;
			Week.AddDeath(name);
		}
	}

	internal static string NameOf(Player player)
	{
		// Prefers the network nickname and falls back to the object name when any link is null or
		// the nickname is empty.
		string nickName = player.refs?.view?.Owner?.NickName;
		if (string.IsNullOrEmpty(nickName))
		{
			return player.name;
		}
		return nickName;
	}

	internal static string NameOfActor(int actorNumber)
	{
		string nickName = PhotonNetwork.CurrentRoom?.GetPlayer(actorNumber)?.NickName;
		if (string.IsNullOrEmpty(nickName))
		{
			return IsRussian ? $"Игрок {actorNumber}" : $"Player {actorNumber}";
		}
		return nickName;
	}

	internal static void WeekEnded(int week, bool reached)
	{
		// Swapping before the delay means events that arrive while the recap waits go to the new
		// week.
		WeekStats stats = Week;
		Week = new WeekStats();
		if (reached)
		{
			Instance.StartCoroutine(Instance.ShowAfter(4f, week, reached: true, stats));
		}
		else
		{
			// A failed week waits for the surface scene. A second failure before then replaces it.
			pendingRecap = (week, false, stats);
		}
	}

	private IEnumerator ShowAfter(float seconds, int week, bool reached, WeekStats stats)
	{
		// Real-time wait, so a changed time scale doesn't stretch the delay.
		yield return new WaitForSecondsRealtime(seconds);
		bool russian = IsRussian;
		string title = stats.BuildTitle(week, reached, russian);
		string body = stats.BuildBody(russian, BigNumbers.ViewsToString);
		Logger.LogInfo(title + "\n" + body);
		SaveToHistory(title, body);
		Modal.Show(title, body, new ModalOption[]
		{
			new ModalOption(LocalizationKeys.GetLocalizedString(LocalizationKeys.Keys.OkButton), null)
		}, null);
	}

	private static void SaveToHistory(string title, string body)
	{
		try
		{
			// Appends a timestamped block so past recaps build up in one file. A failed write is
			// only logged, and the popup still shows.
			File.AppendAllText(Path.Combine(Paths.BepInExRootPath, "WeeklyRecaps.txt"), $"{DateTime.Now:yyyy-MM-dd HH:mm} {title}\n{body}\n\n");
		}
		catch (Exception ex)
		{
			Logger.LogWarning("Can't save the recap to WeeklyRecaps.txt: " + ex.Message);
		}
	}
}
[HarmonyPatch(typeof(Player))]
internal static class PlayerPatches
{
	[HarmonyPostfix]
	[HarmonyPatch("RPCA_PlayerDie")]
	private static void Died(Player __instance)
	{
		if (!__instance.ai)
		{
			WeeklyRecapPlugin.CountDeath(WeeklyRecapPlugin.NameOf(__instance));
		}
	}

	[HarmonyPostfix]
	[HarmonyPatch("RPCA_PlayerRevive")]
	private static void Revived(Player __instance)
	{
		// Revives on the surface are not counted.
		if (!__instance.ai && !PhotonGameLobbyHandler.IsSurface)
		{
			WeeklyRecapPlugin.Week.AddRevive(WeeklyRecapPlugin.NameOf(__instance));
		}
	}

	/// <summary>
	/// As a prefix, the dead check sees the state before this hit is applied, so damage to a player
	/// who is already dead isn't counted.
	/// </summary>
	[HarmonyPrefix]
	[HarmonyPatch("TakeDamage")]
	private static void Damaged(Player __instance, float damage)
	{
		if (!__instance.ai && !__instance.data.dead)
		{
			WeeklyRecapPlugin.Week.AddDamage(WeeklyRecapPlugin.NameOf(__instance), damage);
		}
	}
}
[HarmonyPatch]
internal static class WeekPatches
{
	[HarmonyPostfix]
	[HarmonyPatch(typeof(UploadVideoStation), "RPC_OnEvaluationComplete")]
	private static void VideoUploaded(float score, byte[] videoHandleData)
	{
		try
		{
			VideoHandle handle = new VideoHandle(new Guid(videoHandleData));
			int currentDay = GameAPI.CurrentDay;
			int views = BigNumbers.GetScoreToViews(score, currentDay);
			List<(string, float)> clips = new List<(string, float)>();
			// If the recording isn't found, the video still adds its views but no clips or
			// moments.
			if (RecordingsHandler.TryGetRecording(handle, out var recording))
			{
				// When the first four bytes of the handle id read as int.MaxValue, clips are
				// credited to a fixed found-camera label instead of each clip's owner.
				bool foundCamera = BitConverter.ToInt32(handle.id.ToByteArray(), 0) == int.MaxValue;
				foreach (Clip clip in recording.GetAllClips())
				{
					if (!clip.Valid)
					{
						continue;
					}
					ContentBuffer contentBuffer = default(ContentBuffer);
					if (!clip.TryGetContentBuffer(ref contentBuffer))
					{
						continue;
					}
					string operatorName = foundCamera ? (WeeklyRecapPlugin.IsRussian ? "найденная камера" : "found camera") : WeeklyRecapPlugin.NameOfActor(clip.ownerID);
					clips.Add((operatorName, contentBuffer.GetScore()));
					foreach (ContentBuffer.BufferedContent item in contentBuffer.buffer)
					{
						string eventName = item.frame.contentEvent?.GetName();
						if (eventName != null)
						{
							// Each named content event feeds both the most-filmed totals and the
							// best-shot choice, with views computed per moment.
							WeeklyRecapPlugin.Week.AddMoment(operatorName, eventName, item.score, BigNumbers.GetScoreToViews(item.score, currentDay));
						}
					}
				}
			}
			WeeklyRecapPlugin.Week.AddVideo(views, clips);
		}
		catch (Exception ex)
		{
			WeeklyRecapPlugin.Logger.LogError("Failed to count the uploaded video: " + ex);
		}
	}

	[HarmonyPostfix]
	[HarmonyPatch(typeof(SurfaceNetworkHandler), "RPCA_OnNewWeek")]
	private static void NewWeek(int currentRun)
	{
		// The week number is clamped to at least 1.
		WeeklyRecapPlugin.WeekEnded(Mathf.Max(1, currentRun), reached: true);
	}

	[HarmonyPostfix]
	[HarmonyPatch(typeof(SurfaceNetworkHandler), "RPC_QuotaFailed")]
	private static void QuotaFailed()
	{
		// Without room stats, the failed week is reported as week 1.
		WeeklyRecapPlugin.WeekEnded((SurfaceNetworkHandler.RoomStats?.CurrentRun ?? 0) + 1, reached: false);
	}
}
/// <summary>
/// Per-name counters for one week. FilmedScore and FilmedViews credit the name as camera operator.
/// </summary>
internal class PlayerStats
{
	public string Name = "";

	public int Deaths;

	public int Revives;

	public float Damage;

	public float FilmedScore;

	public int FilmedViews;
}
internal class WeekStats
{
	/// <summary>
	/// Keys are display names, so two players with the same name share one entry.
	/// </summary>
	private readonly Dictionary<string, PlayerStats> players = new Dictionary<string, PlayerStats>();

	private readonly Dictionary<string, float> eventScores = new Dictionary<string, float>();

	public int Videos { get; private set; }

	public int TotalViews { get; private set; }

	public string BestShotOperator { get; private set; }

	public string BestShotEvent { get; private set; }

	public int BestShotViews { get; private set; }

	public bool IsEmpty
	{
		get
		{
			if (Videos == 0)
			{
				// Players who were only seen, with no activity, don't make the week non-empty.
				return players.Values.All(p => p.Deaths == 0 && p.Revives == 0 && p.Damage <= 0f);
			}
			return false;
		}
	}

	/// <summary>
	/// Creates an entry on first lookup, so every Add method and SeePlayer make sure the name
	/// exists.
	/// </summary>
	public PlayerStats Player(string name)
	{
		if (!players.TryGetValue(name, out var stats))
		{
			stats = players[name] = new PlayerStats { Name = name };
		}
		return stats;
	}

	public void SeePlayer(string name)
	{
		Player(name);
	}

	public void AddDeath(string name)
	{
		Player(name).Deaths++;
	}

	public void AddRevive(string name)
	{
		Player(name).Revives++;
	}

	public void AddDamage(string name, float damage)
	{
		if (damage > 0f)
		{
			Player(name).Damage += damage;
		}
	}

	public void AddVideo(int views, IList<(string Operator, float Score)> clips)
	{
		Videos++;
		TotalViews += Math.Max(0, views);
		// Views are split by each clip's share of the total clip score. With 1000 views and clips
		// scoring 30 and 10, the operators get 750 and 250. Negative scores count as zero, and if
		// every score is zero no views are credited.
		float totalScore = clips.Sum(c => Math.Max(0f, c.Score));
		foreach (var (op, score) in clips)
		{
			PlayerStats stats = Player(op);
			float clipScore = Math.Max(0f, score);
			stats.FilmedScore += clipScore;
			if (totalScore > 0f)
			{
				// Each share is rounded on its own, so the shares can differ from the video's
				// total by a few views. Several clips by one operator add up.
				stats.FilmedViews += (int)Math.Round(views * (clipScore / totalScore));
			}
		}
	}

	public void AddMoment(string operatorName, string eventName, float score, int views)
	{
		if (!string.IsNullOrEmpty(eventName) && !(score <= 0f))
		{
			// Sums score per event name across the week for the most-filmed line.
			eventScores[eventName] = eventScores.TryGetValue(eventName, out var total) ? total + score : score;
			// The first positive moment becomes the best shot. Later moments replace it only with
			// strictly more views, so ties keep the earlier shot.
			if (BestShotEvent == null || views > BestShotViews)
			{
				BestShotOperator = operatorName;
				BestShotEvent = eventName;
				BestShotViews = views;
			}
		}
	}

	public string BuildTitle(int week, bool quotaReached, bool russian)
	{
		if (!russian)
		{
			if (!quotaReached)
			{
				return $"WEEK {week} RECAP: QUOTA FAILED";
			}
			return $"WEEK {week} RECAP";
		}
		if (!quotaReached)
		{
			return $"ИТОГИ НЕДЕЛИ {week}: КВОТА ПРОВАЛЕНА";
		}
		return $"ИТОГИ НЕДЕЛИ {week}";
	}

	public string BuildBody(bool russian, Func<int, string> formatViews)
	{
		// Picks the English or Russian form of each line.
		string T(string en, string ru)
		{
			if (!russian)
			{
				return en;
			}
			return ru;
		}
		List<string> lines = new List<string>();
		lines.Add(T($"Videos: {Videos}, views: {formatViews(TotalViews)}", $"Видео: {Videos}, просмотров: {formatViews(TotalViews)}"));
		// OrderByDescending is stable, so ties go to the player who comes first in the
		// dictionary's enumeration. The same holds for the other leader lines below.
		PlayerStats bestOperator = players.Values.Where(p => p.FilmedViews > 0).OrderByDescending(p => p.FilmedViews).FirstOrDefault();
		if (bestOperator != null)
		{
			lines.Add(T("Best camera operator: " + bestOperator.Name + " (" + formatViews(bestOperator.FilmedViews) + " views)", "Лучший оператор: " + bestOperator.Name + " (" + formatViews(bestOperator.FilmedViews) + " просмотров)"));
		}
		if (BestShotEvent != null)
		{
			lines.Add(T("Shot of the week: " + BestShotEvent + " by " + BestShotOperator + " (+" + formatViews(BestShotViews) + ")", "Кадр недели: " + BestShotEvent + ", снял " + BestShotOperator + " (+" + formatViews(BestShotViews) + ")"));
		}
		if (eventScores.Count > 0)
		{
			// Most filmed is ranked by summed score, not by how many moments were filmed.
			string mostFilmed = eventScores.OrderByDescending(e => e.Value).First().Key;
			lines.Add(T("Most filmed: " + mostFilmed, "Чаще всего в кадре: " + mostFilmed));
		}
		PlayerStats mostDeaths = players.Values.Where(p => p.Deaths > 0).OrderByDescending(p => p.Deaths).FirstOrDefault();
		if (mostDeaths != null)
		{
			lines.Add(T($"Died the most: {mostDeaths.Name} ({mostDeaths.Deaths})", $"Чаще всех умирал: {mostDeaths.Name} ({mostDeaths.Deaths})"));
		}
		// Damage below 1 is treated as none.
		PlayerStats mostDamage = players.Values.Where(p => p.Damage >= 1f).OrderByDescending(p => p.Damage).FirstOrDefault();
		if (mostDamage != null)
		{
			string damage = Math.Round(mostDamage.Damage).ToString(CultureInfo.InvariantCulture);
			lines.Add(T("Took the most damage: " + mostDamage.Name + " (" + damage + ")", "Больше всех получил урона: " + mostDamage.Name + " (" + damage + ")"));
		}
		PlayerStats mostRevives = players.Values.Where(p => p.Revives > 0).OrderByDescending(p => p.Revives).FirstOrDefault();
		if (mostRevives != null)
		{
			lines.Add(T($"Revived the most: {mostRevives.Name} ({mostRevives.Revives})", $"Чаще всех воскресал: {mostRevives.Name} ({mostRevives.Revives})"));
		}
		// Names are sorted with culture-aware, case-insensitive ordering.
		List<string> neverDied = players.Values.Where(p => p.Deaths == 0).Select(p => p.Name).OrderBy(n => n, StringComparer.CurrentCultureIgnoreCase).ToList();
		// If some but not all players never died, they are listed. If none died, one "nobody died"
		// line replaces the list. If every player died, neither line appears.
		if (neverDied.Count > 0 && neverDied.Count < players.Count)
		{
			lines.Add(T("Never died: " + string.Join(", ", neverDied), "Ни разу не умер: " + string.Join(", ", neverDied)));
		}
		else if (neverDied.Count > 0 && players.Count > 0)
		{
			lines.Add(T("Nobody died this week", "За неделю никто не умер"));
		}
		StringBuilder text = new StringBuilder();
		foreach (string line in lines)
		{
			text.AppendLine(line);
		}
		// TrimEnd drops the newline that AppendLine adds after the last line.
		return text.ToString().TrimEnd();
	}
}
