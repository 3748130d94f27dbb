/*
 * Keeps a per-player tally for the current daily run: time present, time carried, deaths, petrify
 * points and height climbed under the player's own power. Seats are keyed by the owner's key, and
 * the whole book resets whenever the run's start time changes. Tick samples every non-bot
 * character at most once per second of run time, and the two Harmony patches feed in deaths and
 * petrify gains between samples. Entries turns the seats into scoreboard rows at the finish. Seats
 * are capped at Most, and newcomers beyond the cap are not recorded.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using Photon.Pun;
using UnityEngine;

namespace TrueFinalAscent
{
/// The book behind the Daily Run scoreboard's lobby report. Every climber
/// gets a seat from the moment it is first seen until the finish.
internal static class FinalAscentLobbyBook
{
	private const string Tag = "[FinalAscent] Lobby book:";
	private const double Step = 1d;
	/// <summary>
	/// Height gain allowed per second between samples; a larger jump, such as 70 after one second,
	/// is not counted as climbed.
	/// </summary>
	private const float MostRise = 60f;
	/// <summary>
	/// Seconds without a sample after which a player counts as absent: Tick treats the next height
	/// as a fresh start, and Entries reports a leave time.
	/// </summary>
	private const double Gone = 3d;
	private const int Most = 24;

	private static readonly Dictionary<string, Seat> Seats =
	  new Dictionary<string, Seat>();
	/// <summary>
	/// NaN until a run clock is first seen, which Entries reads as "no run yet".
	/// </summary>
	private static double _for = double.NaN;
	private static double _next;
	/// <summary>
	/// Time of the previous sample; 0 means there was none, so the first sample adds no elapsed
	/// time.
	/// </summary>
	private static double _last;

	private sealed class Seat
	{
		internal bool Ticked;
		internal double Joined;
		internal double Last;
		internal int Deaths;
		internal int Petrify;
		internal float Own;
		internal double Carried;
		internal double Present;
		internal float LastY;
		internal bool HasY;
		internal string Name = "";
		internal string SteamId = "";
	}

	// The run clock; a new day's start empties the book.
	private static double? Now()
	{
		double? start = FinalAscentDailyRun.Start;
		double? now = FinalAscentDailyRun.RunNow;
		if (!start.HasValue || !now.HasValue)
		{
			return null;
		}
		// A changed start time means a new run, so seats and sampling timers start over and
		// nothing carries across days.
		if (start.Value != _for)
		{
			_for = start.Value;
			Seats.Clear();
			_next = 0d;
			_last = 0d;
		}
		return now;
	}

	private static Seat SeatOf(Character one, double now)
	{
		Photon.Realtime.Player owner =
		  one != null && !one.isBot && one.photonView != null
		  ? one.photonView.Owner : null;
		if (owner == null)
		{
			return null;
		}
		// Returns null for bots, characters without a view or owner, and newcomers past the cap;
		// name, Steam id and consent are refreshed on every call, but an empty lobby id keeps the
		// last one seen.
		string key = FinalAscentApoClimb.KeyOf(owner);
		if (!Seats.TryGetValue(key, out Seat seat))
		{
			if (Seats.Count >= Most)
			{
				return null;
			}
			seat = new Seat { Joined = now, Last = now };
			Seats[key] = seat;
		}
		seat.Name = FinalAscentMapTransfer.PlayerName(owner.NickName);
		string lobbyId = FinalAscentDailyRun.LobbyIdOf(owner);
		if (lobbyId.Length > 0)
		{
			seat.SteamId = lobbyId;
		}
		seat.Ticked = FinalAscentDailyRun.Consents(owner);
		return seat;
	}

	internal static void Tick()
	{
		double? clock = Now();
		if (!clock.HasValue || clock.Value < _next)
		{
			return;
		}
		double now = clock.Value;
		// Capped at 5 seconds, so a 12-second stall adds only 5 to present and carried time.
		double elapsed = _last > 0d ? Math.Min(now - _last, 5d) : 0d;
		_last = now;
		_next = now + Step;
		foreach (Character one in Character.AllCharacters)
		{
			Seat seat = SeatOf(one, now);
			if (seat == null || one.data == null)
			{
				continue;
			}
			// Read before Last is overwritten, so a gap longer than Gone blocks counting the
			// height change across it.
			bool wasGone = now - seat.Last > Gone;
			seat.Last = now;
			seat.Present += elapsed;
			CharacterData data = one.data;
			if (data.isCarried)
			{
				seat.Carried += elapsed;
			}
			bool helpless = data.dead || data.passedOut
			  || data.fullyPassedOut || data.isCarried;
			float height = one.Center.y;
			if (seat.HasY && !wasGone && !helpless)
			{
				float rise = height - seat.LastY;
				// Limit scales with elapsed but never drops below one second: elapsed 0.5 allows
				// 60, elapsed 3 allows 180.
				if (rise > 0f && rise <= MostRise * (float)Math.Max(elapsed, 1d))
				{
					seat.Own += rise;
				}
			}
			seat.LastY = height;
			// No baseline is kept while helpless, so height gained while carried is never credited
			// once the player is upright again.
			seat.HasY = !helpless;
		}
	}

	internal static void Died(Character one)
	{
		double? now = Now();
		if (!now.HasValue)
		{
			return;
		}
		Seat seat = SeatOf(one, now.Value);
		if (seat != null)
		{
			seat.Deaths++;
		}
	}

	internal static void Petrified(Character one, int points)
	{
		double? now = Now();
		if (!now.HasValue || points <= 0)
		{
			return;
		}
		Seat seat = SeatOf(one, now.Value);
		if (seat != null)
		{
			seat.Petrify += points;
		}
	}

	internal static List<FinalAscentScoreboard.LobbyEntry> Entries(double finish)
	{
		List<FinalAscentScoreboard.LobbyEntry> entries =
		  new List<FinalAscentScoreboard.LobbyEntry>();
		if (double.IsNaN(_for))
		{
			return entries;
		}
		foreach (Seat seat in Seats.Values)
		{
			// Times are rounded to one decimal and names cut to 64 characters; left stays -1 when
			// last seen within Gone of the finish, e.g. last 100.0 and finish 102.5 gives -1,
			// finish 110 gives 100.0.
			entries.Add(new FinalAscentScoreboard.LobbyEntry
			{
				steamId = seat.SteamId,
				name = seat.Name.Length > 64 ? seat.Name.Substring(0, 64) : seat.Name,
				ticked = seat.Ticked,
				joined = Math.Round(seat.Joined, 1),
				left = finish - seat.Last > Gone ? Math.Round(seat.Last, 1) : -1d,
				deaths = seat.Deaths,
				petrify = seat.Petrify,
				own = Math.Round((double)seat.Own, 1),
				carried = Math.Round(seat.Carried, 1),
				present = Math.Round(seat.Present, 1)
			});
		}
		Plugin.Detail($"{Tag} {entries.Count} player(s) in the report.");
		return entries;
	}
}

[HarmonyPatch(typeof(Character), "RPCA_Die")]
internal static class FinalAscentLobbyBookDie
{
	private static void Postfix(Character __instance)
	{
		try
		{
			FinalAscentLobbyBook.Died(__instance);
		}
		catch (Exception)
		{
		}
	}
}

[HarmonyPatch(typeof(CharacterData), "SetPetrify")]
internal static class FinalAscentLobbyBookPetrify
{
	/// <summary>
	/// The amount before the call is kept in __state, so Postfix credits only increases and a
	/// lowered petrify records nothing.
	/// </summary>
	private static void Prefix(CharacterData __instance, out int __state)
	{
		__state = __instance.petrifyAmount;
	}

	private static void Postfix(
	  CharacterData __instance,
	  int __state,
	  Character ___character)
	{
		try
		{
			int gained = __instance.petrifyAmount - __state;
			if (gained > 0)
			{
				FinalAscentLobbyBook.Petrified(___character, gained);
			}
		}
		catch (Exception)
		{
		}
	}
}
}
