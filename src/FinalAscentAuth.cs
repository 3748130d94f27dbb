/*
 * Keeps a server session token, obtained by exchanging a Steam Web API ticket at the scoreboard
 * server, and exposes it only while it is unexpired. Frame is polled: it cancels queued ticket
 * handles, resets when online features turn off, times out stalled phases and drops expired
 * sessions. Once _next (and, with a live session, _renew) is reached, it calls Begin. Begin
 * requests a ticket and enters Ticket; the Steam callback OnTicket hex-encodes it, enters Exchange
 * and posts it; Exchanged stores the session or calls Failed, which schedules a retry. Gate guards
 * all shared state, and bumping _generation makes the reply of an in-flight exchange be ignored.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text;
using HarmonyLib;
using Steamworks;

namespace TrueFinalAscent;

internal static class FinalAscentAuth
{
	/// <summary>
	/// Request body: the hex ticket and the Steam ID that ticket was requested for.
	/// </summary>
	[Serializable]
	internal sealed class Ask
	{
		public string ticket = "";

		public string steamId = "";

		public string modVersion = "";
	}

	/// <summary>
	/// Server answer. session counts only if it is 64 hex digits and steamId equals the claimed ID;
	/// expiresIn is in seconds, with zero or less meaning one day; reason "unavailable" makes the
	/// retry wait 300 s.
	/// </summary>
	[Serializable]
	internal sealed class Reply
	{
		public string session = "";

		public string steamId = "";

		public double expiresIn;

		public string reason;
	}

	/// <summary>
	/// Idle means nothing is in flight, Ticket waits for Steam's callback and Exchange waits for
	/// the server; comparisons with 0 test for Idle.
	/// </summary>
	private enum Phase
	{
		Idle,
		Ticket,
		Exchange
	}

	private const string Tag = "[FinalAscent]";

	internal const string Route = "/v1/auth";

	internal const string Header = "X-TFA-Session";

	internal const string StateHeader = "X-TFA-Session-State";

	private const string SteamIdentity = "tfa.scoreboard.example";

	private const double DefaultLife = 86400.0;

	private const double TicketWait = 30.0;

	private const double ExchangeWait = 60.0;

	private const double StartGrace = 30.0;

	private static DateTime _expires;

	/// <summary>
	/// Time at which Frame starts a renewal while the session is still live.
	/// </summary>
	private static DateTime _renew;

	/// <summary>
	/// Confirmation time; Invalidate uses it to hold a refetch until at least 60 s after it.
	/// </summary>
	private static DateTime _gotAt;

	/// <summary>
	/// Earliest time at which Frame may call Begin.
	/// </summary>
	private static DateTime _next;

	/// <summary>
	/// Until this time Busy reports true even with nothing in flight; it opens for 30 s when online
	/// features turn on and is cleared by any success, any failure or a settled problem.
	/// </summary>
	private static DateTime _grace;

	/// <summary>
	/// Start of the current phase, used for the 30 s and 60 s timeouts in Frame.
	/// </summary>
	private static DateTime _since;

	private static Phase _phase;

	private static uint _ticket;

	/// <summary>
	/// OnTicket captures this value; bumping it makes Exchanged drop the reply of the exchange then
	/// in flight.
	/// </summary>
	private static int _generation;

	/// <summary>
	/// Consecutive failures; the first waits 60 s and later ones 300 s, and a confirmed session
	/// resets the count.
	/// </summary>
	private static int _failures;

	/// <summary>
	/// Last Problem message, so that a repeating problem is logged only once.
	/// </summary>
	private static string _problem;

	private static bool _steamUp;

	private static IDisposable _callback;

	/// <summary>
	/// Last seen value of FinalAscentScoreboard.Allowed, so that Frame acts only on its
	/// transitions.
	/// </summary>
	private static bool _wasAllowed;

	private static bool _lookedUp;

	private static PropertyInfo _steamStarted;

	private static readonly object Gate = new object();

	private static string _session = "";

	private static string _account = "";

	// The Steam ID the pending ticket was requested for.
	private static string _claim = "";

	/// <summary>
	/// Ticket handles waiting to be cancelled; they are collected under Gate and cancelled outside
	/// it by FlushRelease on the next Frame.
	/// </summary>
	private static readonly List<uint> Release = new List<uint>();

	internal static string Session
	{
		get
		{
			lock (Gate)
			{
				return Live ? _session : "";
			}
		}
	}

	internal static string Account
	{
		get
		{
			lock (Gate)
			{
				return Live ? _account : "";
			}
		}
	}

	internal static bool Ready
	{
		get
		{
			lock (Gate)
			{
				return Live;
			}
		}
	}

	internal static bool Busy
	{
		get
		{
			lock (Gate)
			{
				// True while there is no live session and either a request is in flight or the
				// start grace has not yet ended.
				return !Live && (_phase != 0 || DateTime.UtcNow < _grace);
			}
		}
	}

	internal static bool SteamUp
	{
		get
		{
			lock (Gate)
			{
				return _steamUp;
			}
		}
	}

	private static bool Live
	{
		get
		{
			// Callers must hold Gate. A session past _expires reads as absent even before Frame
			// clears it.
			if (_session.Length > 0)
			{
				return DateTime.UtcNow < _expires;
			}
			return false;
		}
	}

	// Empty whenever the session does not belong to the given account.
	internal static string SessionFor(string account)
	{
		lock (Gate)
		{
			if (!Live)
			{
				return "";
			}
			// A null account accepts whichever account the session belongs to.
			if (account != null && account != _account)
			{
				return "";
			}
			return _session;
		}
	}

	internal static void Invalidate()
	{
		Invalidate(null, "");
	}

	// `sent` is the session that was refused. It counts only while it is still
	// the current one: if a fresh session was confirmed in the meantime, a late
	// refusal of the old one says nothing about it.
	internal static void Invalidate(string sent, string where)
	{
		if (where == null)
		{
			where = "";
		}
		double age;
		lock (Gate)
		{
			if (_session.Length == 0 || (sent != null && sent != _session))
			{
				return;
			}
			// Example: a session confirmed at t and refused at t+10 s may be refetched from t+60
			// s; one refused at t+300 s may be refetched at once. The phase is left untouched, so
			// a renewal already in flight carries on.
			DateTime utcNow = DateTime.UtcNow;
			age = (utcNow - _gotAt).TotalSeconds;
			_session = "";
			_account = "";
			DateTime earliest = _gotAt.AddSeconds(60.0);
			_next = ((earliest > utcNow) ? earliest : utcNow);
		}
		Plugin.Log.LogInfo((object)("[FinalAscent] Steam session: discarded" + ((where.Length > 0) ? (" (server rejected it at " + where + ")") : "") + " after " + age.ToString("0", CultureInfo.InvariantCulture) + " s - fetching a new one."));
	}

	/// <summary>
	/// Must be polled regularly. Queued cancellations are flushed first, so they still happen while
	/// online features are off.
	/// </summary>
	internal static void Frame()
	{
		FlushRelease();
		if (!FinalAscentScoreboard.Allowed)
		{
			if (_wasAllowed)
			{
				_wasAllowed = false;
				Reset("online features off");
			}
			return;
		}
		DateTime utcNow = DateTime.UtcNow;
		lock (Gate)
		{
			// On the switch to allowed, fetching may start at once and the 30 s grace opens.
			if (!_wasAllowed)
			{
				_wasAllowed = true;
				_next = utcNow;
				_grace = utcNow.AddSeconds(30.0);
			}
			if (_phase == Phase.Ticket && (utcNow - _since).TotalSeconds > 30.0)
			{
				// The unanswered ticket is queued for cancellation, and the failure uses the
				// normal 60/300 s backoff.
				Release.Add(_ticket);
				_phase = Phase.Idle;
				Failed($"Steam delivered no ticket within {30.0:0} s", false);
			}
			if (_phase == Phase.Exchange && (utcNow - _since).TotalSeconds > 60.0)
			{
				// Bumping the generation makes a late server reply be ignored; Exchanged still
				// queues that reply's handle for cancellation.
				_generation++;
				_phase = Phase.Idle;
				Failed($"server did not answer within {60.0:0} s");
			}
			if (_session.Length > 0 && utcNow >= _expires)
			{
				_session = "";
				_account = "";
				Plugin.Log.LogInfo((object)"[FinalAscent] Steam session: expired.");
			}
			// Does nothing while a request is in flight, before _next, or while a live session is
			// not yet due for renewal. Begin runs outside the lock.
			if (_phase != 0 || utcNow < _next || (Live && utcNow < _renew))
			{
				return;
			}
		}
		Begin(utcNow);
	}

	/// <summary>
	/// Checks run in order, and each one schedules its own retry through Problem without counting a
	/// failure: a disallowed address waits 300 s, Steam not started 10 s, a throwing Steam call 300
	/// s and not logged on 60 s. Only the not-started case keeps the grace, so Busy stays true
	/// while Steam starts.
	/// </summary>
	private static void Begin(DateTime now)
	{
		if (!FinalAscentScoreboard.SafeBase)
		{
			Problem("server address not allowed", 300.0, settle: true);
			return;
		}
		bool? started = SteamStarted();
		if (started == false)
		{
			Problem("Steam not started yet", 10.0);
			return;
		}
		uint handle;
		string steamId;
		try
		{
			steamId = Request(out handle);
		}
		catch (Exception ex)
		{
			Problem("Steam unavailable (" + ex.GetType().Name + ")", 300.0, settle: true);
			return;
		}
		if (steamId == null)
		{
			Problem("Steam offline or not logged in", 60.0, settle: true);
			return;
		}
		bool renewal;
		lock (Gate)
		{
			_steamUp = true;
			// A zero handle means Steam issued no ticket; it counts as a failure with backoff.
			if (handle == 0)
			{
				Failed("Steam issued no ticket");
				return;
			}
			// Used only to word the log line.
			renewal = Live;
			_phase = Phase.Ticket;
			_since = now;
			_ticket = handle;
			_claim = steamId;
		}
		Plugin.Log.LogInfo((object)("[FinalAscent] Steam session: Web API ticket requested (" + (renewal ? "renewal" : "new") + ")."));
	}

	/// <summary>
	/// Not inlined, so any exception raised when the Steam calls are loaded or run comes out of
	/// this call and is caught in Begin.
	/// </summary>
	[MethodImpl(MethodImplOptions.NoInlining)]
	private static string Request(out uint handle)
	{
		handle = 0u;
		if (!SteamUser.BLoggedOn())
		{
			return null;
		}
		ulong steamID = SteamUser.GetSteamID().m_SteamID;
		if (steamID == 0L)
		{
			return null;
		}
		// Registered once, before the first ticket request, so the response callback is in place
		// when Steam answers.
		if (_callback == null)
		{
			_callback = Callback<GetTicketForWebApiResponse_t>.Create(OnTicket);
		}
		handle = SteamUser.GetAuthTicketForWebApi(SteamIdentity).m_HAuthTicket;
		return steamID.ToString(CultureInfo.InvariantCulture);
	}

	private static void OnTicket(GetTicketForWebApiResponse_t data)
	{
		uint handle = data.m_hAuthTicket.m_HAuthTicket;
		string claim;
		int generation;
		try
		{
			lock (Gate)
			{
				// Ignores callbacks for a ticket that is no longer pending, such as one that timed
				// out or was reset.
				if (_phase != Phase.Ticket || handle != _ticket)
				{
					return;
				}
				if (data.m_eResult != EResult.k_EResultOK || data.m_cubTicket <= 0 || data.m_rgubTicket == null)
				{
					Release.Add(handle);
					_phase = Phase.Idle;
					Failed($"Steam refused the ticket ({data.m_eResult})");
					return;
				}
				// Claim and generation are captured under the lock; encoding and posting happen
				// outside it.
				_phase = Phase.Exchange;
				_since = DateTime.UtcNow;
				claim = _claim;
				generation = _generation;
			}
			// Bounds the copy by the buffer, in case the reported size exceeds it.
			var length = Math.Min(data.m_cubTicket, data.m_rgubTicket.Length);
			var ticket = Hex(data.m_rgubTicket, length);
			Plugin.Log.LogInfo((object)$"{"[FinalAscent]"} Steam session: ticket received ({length} bytes), exchanging at {"/v1/auth"}.");
			FinalAscentScoreboard.Post("/v1/auth", new Ask
			{
				ticket = ticket,
				steamId = claim,
				modVersion = "3.0.4"
			}, delegate(Reply reply, string error)
			{
				Exchanged(reply, error, handle, generation, claim);
			}, false);
		}
		catch (Exception ex)
		{
			lock (Gate)
			{
				Release.Add(handle);
				if (_phase != 0 && handle == _ticket)
				{
					_generation++;
					_phase = Phase.Idle;
					Failed("ticket not processed (" + ex.GetType().Name + ")");
				}
			}
		}
	}

	/// <summary>
	/// Every reply queues its ticket handle for cancellation and is then ignored if Reset or a
	/// timeout has bumped the generation since OnTicket.
	/// </summary>
	private static void Exchanged(Reply reply, string error, uint handle, int generation, string claim)
	{
		lock (Gate)
		{
			Release.Add(handle);
			if (generation != _generation || _phase != Phase.Exchange)
			{
				return;
			}
			_phase = Phase.Idle;
			var session = reply?.session ?? "";
			var steamId = reply?.steamId ?? "";
			if (Token(session) && steamId.Length > 0 && steamId == claim)
			{
				var utcNow = DateTime.UtcNow;
				// Example: expiresIn 0 gives 86400 s, and 1,000,000 is capped to 604800 s (seven
				// days).
				var life = ((reply.expiresIn > 0.0) ? Math.Min(reply.expiresIn, 604800.0) : 86400.0);
				var took = (utcNow - _since).TotalSeconds;
				_session = session.ToLowerInvariant();
				_account = steamId;
				_gotAt = utcNow;
				_expires = utcNow.AddSeconds(life);
				// Example: a one-day life renews 23 h after confirmation; 3600 s renews after 1800
				// s; 90 s renews after max(60, 45) = 60 s.
				_renew = ((life > 7200.0) ? _expires.AddHours(-1.0) : utcNow.AddSeconds(Math.Max(60.0, life / 2.0)));
				_next = utcNow.AddSeconds(60.0);
				_failures = 0;
				_problem = null;
				_grace = DateTime.MinValue;
				Plugin.Log.LogInfo((object)("[FinalAscent] Steam session: confirmed after " + took.ToString("0.0", CultureInfo.InvariantCulture) + " s, valid " + (life / 3600.0).ToString("0.#", CultureInfo.InvariantCulture) + " h, renewal in " + (_renew - utcNow).TotalMinutes.ToString("0", CultureInfo.InvariantCulture) + " min."));
				return;
			}
			string why;
			if (reply != null)
			{
				// The server's reason wins; otherwise the log names a mismatched account or an
				// incomplete answer.
				why = (!string.IsNullOrEmpty(reply.reason)) ? reply.reason : ((steamId.Length > 0 && steamId != claim) ? "server confirmed a different account" : "incomplete answer");
			}
			else
			{
				why = error ?? "no answer";
			}
			Failed(why, reply?.reason == "unavailable");
		}
	}

	/// <summary>
	/// Callers must hold Gate. Example: the first failure waits 60 s, the second and later ones 300
	/// s, and unavailable always waits 300 s.
	/// </summary>
	private static void Failed(string why, bool unavailable = false)
	{
		_failures++;
		_grace = DateTime.MinValue;
		var wait = ((!unavailable && _failures <= 1) ? 60 : 300);
		_next = DateTime.UtcNow.AddSeconds(wait);
		Plugin.Log.LogInfo((object)(string.Format("{0} Steam session: failed ({1}), attempt {2}, next in {3:0} s", "[FinalAscent]", why, _failures, wait) + (Live ? " - the current session stays valid until it expires." : " - until then, reports go out without Steam verification.")));
	}

	/// <summary>
	/// Schedules a retry after wait seconds and marks Steam down; settle also ends the grace, so
	/// Busy turns false.
	/// </summary>
	private static void Problem(string what, double wait, bool settle = false)
	{
		bool changed;
		lock (Gate)
		{
			_next = DateTime.UtcNow.AddSeconds(wait);
			_steamUp = false;
			if (settle)
			{
				_grace = DateTime.MinValue;
			}
			changed = what != _problem;
			_problem = what;
		}
		if (changed)
		{
			Plugin.Log.LogInfo((object)string.Format("{0} Steam session: none ({1}) - reports go out without Steam verification, retrying every {2:0} s.", "[FinalAscent]", what, wait));
		}
	}

	/// <summary>
	/// Bumps the generation so any in-flight exchange reply is dropped, and queues a pending ticket
	/// for cancellation; it logs only if something was discarded.
	/// </summary>
	private static void Reset(string why)
	{
		bool hadAny;
		lock (Gate)
		{
			hadAny = _session.Length > 0 || _phase != 0;
			if (_phase == Phase.Ticket)
			{
				Release.Add(_ticket);
			}
			_generation++;
			_phase = Phase.Idle;
			_session = "";
			_account = "";
			_failures = 0;
			_problem = null;
			_grace = DateTime.MinValue;
			_steamUp = false;
		}
		if (hadAny)
		{
			Plugin.Log.LogInfo((object)("[FinalAscent] Steam session: discarded (" + why + ")."));
		}
	}

	/// <summary>
	/// Snapshots and clears the list under Gate, then cancels outside it; zero handles are skipped,
	/// and each cancel's exception is swallowed so one failure does not stop the rest.
	/// </summary>
	private static void FlushRelease()
	{
		uint[] handles;
		lock (Gate)
		{
			if (Release.Count == 0)
			{
				return;
			}
			handles = Release.ToArray();
			Release.Clear();
		}
		foreach (var handle in handles)
		{
			if (handle != 0)
			{
				try
				{
					Cancel(handle);
				}
				catch (Exception)
				{
				}
			}
		}
	}

	[MethodImpl(MethodImplOptions.NoInlining)]
	private static void Cancel(uint handle)
	{
		SteamUser.CancelAuthTicket(new HAuthTicket(handle));
	}

	// Whether SteamManager reports itself initialized. Returns null when that
	// cannot be looked up, which the caller lets through rather than treating
	// as "definitely not started".
	private static bool? SteamStarted()
	{
		// The reflective lookup runs once, and its result, found or not, is cached.
		if (!_lookedUp)
		{
			_lookedUp = true;
			try
			{
				var type = AccessTools.TypeByName("SteamManager");
				_steamStarted = ((type != null) ? AccessTools.Property(type, "Initialized") : null);
			}
			catch (Exception)
			{
				_steamStarted = null;
			}
		}
		if (_steamStarted == null)
		{
			return null;
		}
		try
		{
			// A missing or non-bool value reads as not started.
			return _steamStarted.GetValue(null) is bool && (bool)_steamStarted.GetValue(null);
		}
		catch (Exception)
		{
			return false;
		}
	}

	private static bool Token(string text)
	{
		// Exactly 64 hex digits in either case; Exchanged lowercases the accepted value.
		if (text == null || text.Length != 64)
		{
			return false;
		}
		foreach (var c in text)
		{
			if (!Uri.IsHexDigit(c))
			{
				return false;
			}
		}
		return true;
	}

	private static string Hex(byte[] bytes, int length)
	{
		// Writes two lowercase hex digits per byte over the first length bytes, so 3 bytes give 6
		// characters.
		var stringBuilder = new StringBuilder(length * 2);
		for (var i = 0; i < length; i++)
		{
			stringBuilder.Append(bytes[i].ToString("x2", CultureInfo.InvariantCulture));
		}
		return stringBuilder.ToString();
	}
}
