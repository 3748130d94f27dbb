/*
 * Decides the run badges for the local player from how a run ends. The kiosk island-load patch
 * clears the shared static state, the RPCEndGame finalizer records the outcome through Ended, and
 * the EndScreen.Start patch calls Award to earn the badges. Frame runs steadily: it shares the
 * club flag with the room, awards 180 s after a win if no end screen came, and earns challenger
 * once per daily start after the ranked result is sent and listed.
 */
using System;
using ExitGames.Client.Photon;
using HarmonyLib;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;

namespace TrueFinalAscent;
using Player = Photon.Realtime.Player;

/// <summary>Badges decided by how a run ends: the win, its time, its deaths, and the Challenge.</summary>
internal static class FinalAscentBadgeRun
{
	/// <summary>
	/// 5400 s is 90 minutes; a win at or under it earns finalsprinter.
	/// </summary>
	internal const double SprintSeconds = 5400d;
	private const string DevSteamId = "76561190000000001";
	internal const string ClubKey = "FAclub";
	/// <summary>How long after a win to wait for the end screen before awarding without it.</summary>
	private const float AwardLate = 180f;

	private static int _deaths;
	private static bool _wonAlive;
	private static float _wonAt;
	private static double? _endedRun;
	private static double? _challengedRun;
	private static bool _ballRun;
	private static bool _builder;
	/// <summary>
	/// Award sets this back to true after it reads it, so one run's value does not carry into the
	/// next.
	/// </summary>
	private static bool _finish = true;
	/// <summary>
	/// Starting at -100 lets the first Frame pass the 2 s and 5 s throttles at once.
	/// </summary>
	private static float _clubCheckedAt = -100f;
	private static float _cherryCheckedAt = -100f;
	private static int _votedRound = -1;
	private static int _helpedRound = -1;

	internal static void Reset()
	{
		_deaths = 0;
		_wonAlive = false;
		_wonAt = 0f;
		_endedRun = null;
		_ballRun = false;
		_challengedRun = null;
		_votedRound = -1;
		_helpedRound = -1;
		FinalAscentBadgeWeather.Reset();
	}

	internal static void Died()
	{
		_deaths++;
	}

	/// <summary>
	/// Ended can run more than once per run. The flags are OR-ed, so a later call cannot undo a
	/// win, and _wonAt keeps the time of the first win.
	/// </summary>
	internal static void Ended(bool wonAlive, bool ballRun)
	{
		_endedRun = FinalAscentDailyRun.Start;
		_wonAlive |= wonAlive;
		_ballRun |= ballRun;
		_builder = FinalAscentChain.Active;
		_finish = FinalAscentChain.FinishCounts;
		if (wonAlive && _wonAt <= 0f)
		{
			_wonAt = Time.unscaledTime;
		}
	}

	/// <summary>
	/// The win, ball and death values are read and then cleared before any check. A second call,
	/// such as the end screen after the 180 s fallback, finds won false and returns without earning
	/// twice.
	/// </summary>
	internal static void Award()
	{
		bool won = _wonAlive;
		bool ballRun = _ballRun;
		int deaths = _deaths;
		_wonAlive = false;
		_ballRun = false;
		_deaths = 0;
		_wonAt = 0f;
		if (!won || RunSettings.IsCustomRun)
		{
			return;
		}
		MapHandler map = Zorro.Core.Singleton<MapHandler>.Instance;
		bool builder = _builder;
		bool finish = _finish;
		_builder = false;
		_finish = true;
		Plugin.Log.LogInfo("[FinalAscent] Run badges: win" + (map != null && map.inNadir ? " in Nadir" : "") + ", "
			+ string.Format("FA {0}, Ascent {1}, deaths {2}, Cactus Ball {3}, ", FinalAscent.Active, Ascents.currentAscent, deaths, ballRun)
			+ "Builder " + (builder ? FinalAscentChain.Token + " (" + FinalAscentChain.Run.Count.ToString() + " blocks)" : "no") + ".");
		if (finish && ClubAround())
		{
			FinalAscentBadges.Earn("pichuclub");
		}
		if (finish && ballRun)
		{
			FinalAscentBadges.Earn("rollinglegend");
		}
		// Only the first two badges can come from a builder run or without Final Ascent; the rest
		// need both conditions met.
		if (!FinalAscent.Active || builder)
		{
			return;
		}
		FinalAscentBadges.Earn("finalascent");
		// With no RunManager the time is MaxValue, so finalsprinter is not earned.
		double seconds = RunManager.Instance != null ? RunManager.Instance.TimeSinceRunStarted : double.MaxValue;
		if (FinalAscentDailyRun.Ranked)
		{
			double? ranked = FinalAscentDailyRun.Seconds;
			if (ranked.HasValue)
			{
				seconds = ranked.Value;
			}
		}
		if (seconds <= SprintSeconds)
		{
			FinalAscentBadges.Earn("finalsprinter");
		}
		if (deaths == 0 && !FinalAscentRoom.JoinedLate)
		{
			FinalAscentBadges.Earn("summitmaster");
		}
	}

	private static bool InClub()
	{
		FinalAscentBadge badge = FinalAscentBadges.Of("pichuclub");
		// && binds tighter than ||, so this is (badge found and owned) or the local Steam id
		// equals DevSteamId.
		return badge != null && FinalAscentBadges.Owned(badge) || AscentTitle.SteamId() == DevSteamId;
	}

	private static bool Flagged(Player player)
	{
		// Only a boolean true counts; a missing key or a value of another type reads as not
		// flagged.
		return player != null && player.CustomProperties != null
			&& player.CustomProperties.TryGetValue(ClubKey, out object value)
			&& value is bool flag && flag;
	}

	private static bool ClubAround()
	{
		if (InClub())
		{
			return true;
		}
		foreach (Player player in PhotonNetwork.PlayerList)
		{
			if (Flagged(player))
			{
				return true;
			}
		}
		return false;
	}

	/// <summary>Lets the others in the room see that a club member is here.</summary>
	private static void ShowClub()
	{
		if (Time.unscaledTime - _clubCheckedAt < 2f)
		{
			return;
		}
		_clubCheckedAt = Time.unscaledTime;
		Player me = PhotonNetwork.LocalPlayer;
		// The property is sent once. After that Flagged(me) is true and the check is skipped.
		if (me != null && !Flagged(me) && InClub())
		{
			Hashtable props = new Hashtable();
			props.Add(ClubKey, true);
			me.SetCustomProperties(props, null, null);
		}
	}

	private static void Collected()
	{
		if (Time.unscaledTime - _cherryCheckedAt < 5f)
		{
			return;
		}
		_cherryCheckedAt = Time.unscaledTime;
		if (AscentTitle.Frozen && !AscentTitle.CherryDone && FinalAscentBadges.Complete())
		{
			AscentTitle.MarkCherryDone();
		}
	}

	internal static void Frame()
	{
		ShowClub();
		Collected();
		FinalAscentBadgeReport.Frame();
		if (_wonAt > 0f && Time.unscaledTime - _wonAt > AwardLate)
		{
			Plugin.Log.LogWarning(string.Format("[FinalAscent] Run badges: no end screen {0:0} s after the win - awarding without it.", AwardLate));
			Award();
		}
		double? start = FinalAscentDailyRun.Start;
		// _endedRun == start means this daily run reached its end. _challengedRun == start means
		// challenger was already tried for it.
		if (!start.HasValue || _endedRun != start || _challengedRun == start || !FinalAscentDaily.Running)
		{
			return;
		}
		if (FinalAscentDailyRun.Verdict == "sent" && FinalAscentDailyRun.Seconds.HasValue
			&& FinalAscentScoreboard.Listed && FinalAscentDailyRun.RankedRun())
		{
			_challengedRun = start;
			FinalAscentBadges.Earn("challenger");
		}
	}

	internal static void Voted(FinalAscentGhostVote.Round round, bool weatherRow, int option)
	{
		if (round == null)
		{
			return;
		}
		// weatherfairy advances once per round, however many rows are voted.
		if (_votedRound != round.Id)
		{
			_votedRound = round.Id;
			FinalAscentBadges.Advance("weatherfairy", 1f);
		}
		// The weather row and out-of-range options never count, and teamafterlife counts at most
		// once per round.
		if (weatherRow || round.Mods == null || option < 0 || option >= round.Mods.Length || _helpedRound == round.Id)
		{
			return;
		}
		GhostMod mod = FinalAscentGhostVote.ModOf(round.Mods[option]);
		if (mod != null && (mod.Tone == GhostTone.Green || mod.Key == "blessing"))
		{
			_helpedRound = round.Id;
			FinalAscentBadges.Advance("teamafterlife", 1f);
		}
	}
}

[HarmonyPatch(typeof(AirportCheckInKiosk), "BeginIslandLoadRPC")]
internal static class FinalAscentBadgeRunStart
{
	private static void Prefix() => FinalAscentBadgeRun.Reset();
}

[HarmonyPatch(typeof(Character), "RPCEndGame")]
internal static class FinalAscentBadgeRunEnd
{
	private static readonly System.Reflection.FieldInfo ForceWin = AccessTools.Field(typeof(Character), "forceWin");

	/// <summary>
	/// As a finalizer this runs even when RPCEndGame throws. Returning __exception rethrows it
	/// after the outcome is recorded.
	/// </summary>
	private static Exception Finalizer(Exception __exception)
	{
		if (__exception != null)
		{
			Plugin.Log.LogError(string.Format("[FinalAscent] PEAK's game end threw: {0}", __exception));
		}
		Evaluate();
		return __exception;
	}

	private static void Evaluate()
	{
		try
		{
			// When forceWin is set, the stats flag alone does not count as a win;
			// FinalAscentDailyRun.ReallyWon must confirm it.
			bool forced = ForceWin != null && ForceWin.GetValue(null) is bool force && force;
			Character me = Character.localCharacter;
			FinalAscentBadgeRun.Ended(
				me != null && me.refs != null && me.refs.stats != null && me.refs.stats.won
				&& me.data != null && !me.data.dead && (!forced || FinalAscentDailyRun.ReallyWon(me)),
				FinalAscentBallMode.Whole);
		}
		catch (Exception e)
		{
			Plugin.Log.LogWarning("[FinalAscent] Badges: game end not evaluated (" + e.Message + ").");
		}
	}
}

[HarmonyPatch(typeof(EndScreen), "Start")]
internal static class FinalAscentBadgeRunAward
{
	private static void Prefix() => FinalAscentBadgeRun.Award();
}
