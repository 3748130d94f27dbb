/*
 * Decides which name color a player may show and paints that color onto TextMeshPro text. Unlocks
 * come from two sources. Cleared ascents are read from the game's achievement data. Awards are
 * kept as seals in a separate file, where each seal is an HMAC-SHA256 of the award's purpose and
 * one player identity, so Done checks a stored line by recomputing the seals for this player's
 * identities. Load reads the seal file and then the name color file, the Mark methods confirm an
 * award and rewrite the file through Save, and Resolve turns the chosen style plus the unlock
 * flags into the style to show. Paint and PaintLive first swap in a textured material copy where a
 * style needs one (Dress), then write per-character vertex colors; PaintLive keeps a per-component
 * table so a static look is not repainted every frame.
 */
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using HarmonyLib;
using Photon.Pun;
using Steamworks;
using TMPro;
using UnityEngine;
using UnityEngine.SceneManagement;
using System.IO;
using System.Reflection;
using System.Text;
using System;
using System.Security.Cryptography;
using Zorro.Core;

namespace TrueFinalAscent
{
	// The cleared-Final-Ascent seal and the other unlock seals, the chosen
	// name color and the animated name looks.
	internal static class AscentTitle
	{
		private const string Tag = "[FinalAscent]";

		// The account seal is its own file, not part of the name color file -
		// otherwise resetting the name color (which deletes that file to hand
		// the choice back to Auto) would take the seals with it.
		private const string FileName = "TrueFinalAscent.Namensfarbe.txt";

		// own file (see above): the seals of the cleared titles,
		// kept when the name color is reset.
		private const string SealFileName = "TrueFinalAscent.Siegel.txt";

		private const string OldFileName = "TellaVelPatches.Namensfarbe.txt";

		/// <summary>
		/// Target location of the seal file. Save writes here, and Load compares where the lines
		/// were actually read from against this path to tell whether they must be written back.
		/// </summary>
		private static string SealPath { get { return FinalAscentStore.State(SealFileName); } }

		private static string ReadPath
		{
			// The old file name is handed to the store as an alternative to read from; after Load
			// moves a choice out of it, both names are dropped.
			get { return FinalAscentStore.ReadPath(FileName, new[] { OldFileName }); }
		}

		private static string SealReadPath
		{
			get { return FinalAscentStore.ReadPath(SealFileName); }
		}

		// Only 8 ascents exist.
		internal const int TotalAscents = 8;

		// Witnesses: a title must not be obtainable by hand editing. Each seal
		// line carries a proof for this account: HMAC-SHA256 over
		// purpose|identity with a fixed secret of this mod.
		private sealed class Award
		{
			internal readonly string Purpose;    // constant part of the proof
			internal readonly string LineKey;    // section in the file
			internal readonly string What;       // "the Final Ascent", "the Apocalypse win"
			internal readonly string Reward;     // "the Rainbow", "the Apocalypse color"
			internal string Text;                // section content, seals comma separated
			/// <summary>
			/// Set once a stored seal matched or a Mark method ran. From then on Done returns true
			/// at once, and SealLine adds this player's own seals only while it is set.
			/// </summary>
			internal bool Confirmed;
			internal bool Warned;                // warned once in the log for a seal not matching this account
			/// <summary>
			/// -99 means never tried, so the first check in Done() is not throttled.
			/// </summary>
			internal float LastTry = -99f;

			internal Award(string purpose, string lineKey, string what, string reward)
			{
				Purpose = purpose;
				LineKey = lineKey;
				What = what;
				Reward = reward;
			}
		}

		/// <summary>
		/// Paint state of one text component, used by PaintLive: the style last painted and whether
		/// the current mesh still carries those colors. Regenerated clears Painted when the mesh is
		/// rebuilt.
		/// </summary>
		private sealed class Look
		{
			internal NameStyle Style;
			internal bool Painted;
		}

		/// <summary>
		/// The purpose "final" goes into the proof; "siegel" is the key of its line in the seal
		/// file.
		/// </summary>
		private static readonly Award Final = new Award("final", "siegel", "the Final Ascent", "the Rainbow");

		// The color "Apocalypse" is unlocked by winning an Apocalypse run -
		// section "apokalypse" in TrueFinalAscent.Siegel.txt, sealed like the Rainbow.
		private static readonly Award Apocalypse = new Award("apocalypse", "apokalypse", "the Apocalypse win", "the Apocalypse color");

		// The color "Scoutmaster" - section "scoutmaster" in TrueFinalAscent.Siegel.txt.
		private static readonly Award Scoutmaster = new Award("scoutmaster", "scoutmaster", "the Scoutmaster win", "the Scoutmaster color");

		// The color "Thunderstorm" is unlocked by winning an unmodified Apocalypse
		// on Nightmare - section "gewitter" in TrueFinalAscent.Siegel.txt.
		private static readonly Award Thunderstorm = new Award("thunderstorm", "gewitter", "the Nightmare win", "the Thunderstorm color");

		// The color "Cherry Blossom" is unlocked by collecting all badges of the
		// TFA's badge collection - section "kirschbluete" in the seal file.
		private static readonly Award Cherry = new Award("cherryblossom", "kirschbluete", "the full badge collection", "the Cherry Blossom");

		// The color "Snowflake" is unlocked by winning a TFA Builder run with a 500 % Alpine.
		private static readonly Award Snow = new Award("snowflake", "schneeflocke", "the Builder win with a 500 % Alpine", "the Snowflake color");

		/// <summary>
		/// Each of these properties runs Done, so reading one can start a throttled seal check and,
		/// once, a warning in the log.
		/// </summary>
		internal static bool FinalDone { get { return Done(Final); } }

		internal static bool ApocalypseDone { get { return Done(Apocalypse); } }

		internal static bool ScoutmasterDone { get { return Done(Scoutmaster); } }

		internal static bool ThunderstormDone { get { return Done(Thunderstorm); } }

		internal static bool CherryDone { get { return Done(Cherry); } }

		internal static bool SnowDone { get { return Done(Snow); } }

		/// <summary>
		/// True once a Steam id was found and the identity list is fixed; see Who.
		/// </summary>
		internal static bool Frozen { get { return _frozen; } }

		/// <summary>
		/// Set by Choose, RestoreChoice or a "farbe" line in Read; Resolve decides what is actually
		/// shown.
		/// </summary>
		internal static NameStyle Chosen { get; private set; } = NameStyle.Auto;   // Auto until the player chooses

		/// <summary>
		/// Set by Who when the Steam id becomes known. After that, a seal that fails its check is
		/// warned about once and stays open for the rest of the session.
		/// </summary>
		private static bool _frozen;

		/// <summary>
		/// Cached only once a Steam id exists; before that Who builds a fresh list on every call.
		/// </summary>
		private static string[] _who;

		/// <summary>
		/// Null means not found yet, so SteamId asks again on the next call.
		/// </summary>
		private static string _steamId;

		/// <summary>
		/// Added to the heat in FireAt. With average noise (0.5), the bottom of a letter starts at
		/// heat 0.16 instead of at the darkest red.
		/// </summary>
		private const float FireHeatLift = 0.16f;

		/// <summary>
		/// Prefix of the TextMeshPro link ids written by NameLink and parsed back by PaintNames.
		/// </summary>
		private const string NameLinkHead = "name:";

		/// <summary>
		/// Guards the one-time subscription to sceneLoaded in LookOf.
		/// </summary>
		private static bool _looksHooked;

		/// <summary>
		/// Speed at which StormAt moves the cloud pattern, in text heights per second.
		/// </summary>
		internal const float StormDrift = 0.35f;

		/// <summary>
		/// The blossom picture repeats every 1.2 text heights, because Blossomy divides the
		/// normalized position by this value.
		/// </summary>
		private const float BlossomTile = 1.2f;

		/// <summary>
		/// UV units per second that the blossom picture scrolls sideways; the vertical drift is
		/// 0.35 of this.
		/// </summary>
		private const float BlossomDrift = 0.03f;

		/// <summary>
		/// Lower bound for _FaceDilate on the snow material copies; Copy raises the value to it and
		/// never lowers it.
		/// </summary>
		private const float SnowDilate = 0.1f;

		/// <summary>
		/// Null when the picture is missing or unreadable; Dress then falls back to the plain
		/// source material.
		/// </summary>
		private static Texture2D _blossomTex;

		/// <summary>
		/// Set before the first load attempt, so a failed load is not retried and not logged again.
		/// </summary>
		private static bool _blossomTried;

		/// <summary>
		/// Returns whether an award counts. Order matters here: a confirmed award returns at once;
		/// an empty or "-" line fails without hashing; once the identity is frozen and a warning
		/// was given, it fails without any new check. Otherwise it recomputes the seals at most
		/// once per second. A match marks the award confirmed for the session.
		/// </summary>
		private static bool Done(Award award)
		{
			if (award.Confirmed) return true;
			if (string.IsNullOrEmpty(award.Text) || award.Text == "-") return false;

			// Witness frozen: counts only with proof - and at most once per second,
			// so that a false seal cannot cost FPS by rechecking.
			if (_frozen && award.Warned)
			{
				// Once a check against the known Steam identity has failed, the seal stays open
				// for the rest of the session. Only a Mark method can still set Confirmed.
				return false;
			}

			// Real time since startup, so a paused or slowed time scale does not change the
			// throttle.
			float now = Time.realtimeSinceStartup;
			// LastTry starts at -99, so the first call always gets past this check.
			if (now - award.LastTry < 1f)
			{
				return false;
			}
			award.LastTry = now;

			// A success is cached in Confirmed, so the hashing runs only until the first match.
			if (Matches(award, award.Text))
			{
				award.Confirmed = true;
				Plugin.Log.LogInfo(Tag + " Seal confirmed - " + award.What + " counts as done, " + award.Reward + " is selectable.");
				return true;
			}

			// Seal present but from another account / forged: the log says so.
			if (_frozen && !award.Warned)
			{
				award.Warned = true;
				Plugin.Log.LogWarning(Tag + " The seal '" + award.LineKey + "' in " + SealFileName + " matches no identity of this account - " + award.What + " counts as open. This happens when the line was edited by hand or copied from another account. The line stays in place anyway; it is never overwritten.");
			}
			return false;
		}

		// Ascents cleared locally, from the game's achievement data.
		internal static int ClearedLocally()
		{
			// Null before the game has created the manager; everything then counts as 0 cleared.
			AchievementManager manager = AchievementManager.Instance;
			if (manager == null) return 0;
			// The game's max ascent is one above the number cleared. Example: GetMaxAscent 5 gives
			// 4 cleared, which unlocks Gold. Results are clamped to 0..8.
			return Mathf.Clamp(manager.GetMaxAscent() - 1, 0, TotalAscents);
		}

		/// <summary>
		/// Auto and Plain are always open. Silver, Gold and Diamond need 1, 4 and 8 cleared
		/// ascents; each other style needs its own award flag. Any other enum value is locked.
		/// </summary>
		internal static bool Unlocked(NameStyle style, int cleared, bool final, bool apocalypse, bool scoutmaster, bool thunder, bool cherry, bool snow)
		{
			switch (style)
			{
				case NameStyle.Auto:
				case NameStyle.Plain: return true;
				case NameStyle.Silver: return cleared >= 1;
				case NameStyle.Gold: return cleared >= 4;
				case NameStyle.Diamond: return cleared >= 8;
				case NameStyle.Rainbow: return final;
				case NameStyle.Apocalypse: return apocalypse;
				case NameStyle.Scoutmaster: return scoutmaster;
				case NameStyle.Thunderstorm: return thunder;
				case NameStyle.CherryBlossom: return cherry;
				case NameStyle.Snowflake: return snow;
			}
			return false;
		}

		/// <summary>
		/// Returns the wanted style if it is unlocked, otherwise the highest unlocked one in the
		/// fixed order below. Example: wanted Gold with 3 cleared and no award gives Silver; with
		/// the Final award set, the same call gives Rainbow.
		/// </summary>
		internal static NameStyle Resolve(NameStyle wanted, int cleared, bool final, bool apocalypse, bool scoutmaster, bool thunder, bool cherry, bool snow)
		{
			// A chosen color is kept as long as it is unlocked. Otherwise the
			// fallback goes down to the next unlocked one.
			if (wanted != NameStyle.Auto && Unlocked(wanted, cleared, final, apocalypse, scoutmaster, thunder, cherry, snow))
			{
				return wanted;
			}
			// Highest unlocked title wins when no color is fixed.
			if (cherry)
			{
				return NameStyle.CherryBlossom;
			}
			if (thunder)
			{
				return NameStyle.Thunderstorm;
			}
			if (scoutmaster)
			{
				return NameStyle.Scoutmaster;
			}
			if (apocalypse)
			{
				return NameStyle.Apocalypse;
			}
			if (final)
			{
				return NameStyle.Rainbow;
			}
			if (snow)
			{
				return NameStyle.Snowflake;
			}
			if (cleared >= 8)
			{
				return NameStyle.Diamond;
			}
			if (cleared >= 4)
			{
				return NameStyle.Gold;
			}
			// With no ascent cleared and no award, the name stays Plain.
			return cleared < 1 ? NameStyle.Plain : NameStyle.Silver;
		}

		/// <summary>
		/// Resolve without the Snowflake flag, ported from AscentTitle.Styles.cs for callers whose
		/// synced data carries no snow flag (TalesAscents reads an AscentSync). It is the full
		/// Resolve with snow off, so a wanted Snowflake falls back like any other locked style.
		/// </summary>
		internal static NameStyle Resolve(NameStyle wanted, int cleared, bool final, bool apocalypse, bool scoutmaster, bool thunder, bool cherry)
		{
			return Resolve(wanted, cleared, final, apocalypse, scoutmaster, thunder, cherry, false);
		}

		// Title for the color entries.
		internal static string TitleOf(NameStyle style)
		{
			// Auto and any unlisted value both fall through to the "name.auto" text.
			switch (style)
			{
				case NameStyle.Plain: return FinalAscentText.Get("name.plain");
				case NameStyle.Silver: return FinalAscentText.Get("name.silver");
				case NameStyle.Gold: return FinalAscentText.Get("name.gold");
				case NameStyle.Diamond: return FinalAscentText.Get("name.diamond");
				case NameStyle.Rainbow: return FinalAscentText.Get("name.rainbow");
				case NameStyle.Apocalypse: return FinalAscentText.Get("name.apocalypse");
				case NameStyle.Scoutmaster: return FinalAscentText.Get("name.scoutmaster");
				case NameStyle.Thunderstorm: return FinalAscentText.Get("name.thunderstorm");
				case NameStyle.CherryBlossom: return FinalAscentText.Get("name.cherryblossom");
				case NameStyle.Snowflake: return FinalAscentText.Get("name.snowflake");
			}
			return FinalAscentText.Get("name.auto");
		}

		internal static void Choose(NameStyle style)
		{
			// Choosing the current style again does nothing, so there is no save, no broadcast and
			// no log entry.
			if (Chosen == style) return;
			Chosen = style;
			// Saves first, then tells the other players about the new choice.
			FinalAscentSetupMemory.Save();
			AscentSync.BroadcastLocal();
			Plugin.Log.LogInfo(Tag + " Name color chosen: " + TitleOf(style) + ".");
		}

		internal static void MarkFinalDone()
		{
			// Done also returns true for a seal that merely matches, so an award already held is
			// not announced again.
			if (FinalDone) return;
			// Confirmed must be set before Save, because SealLine only appends this player's fresh
			// seals for confirmed awards.
			Final.Confirmed = true;
			Save();
			FinalAscentUnlockPopups.NameColor(NameStyle.Rainbow);
			AscentSync.BroadcastLocal();
			Plugin.Log.LogInfo(Tag + " FINAL ASCENT CLEARED - the Rainbow is selectable from now on, and it stays so across game starts (TrueFinalAscent.Siegel.txt).");
		}

		// An Apocalypse won unlocks the color "Apocalypse", sealed like the Rainbow.
		internal static void MarkApocalypseDone()
		{
			// Same sequence as MarkFinalDone: confirm, write seals, show the popup, broadcast,
			// log.
			if (ApocalypseDone) return;
			Apocalypse.Confirmed = true;
			Save();
			FinalAscentUnlockPopups.NameColor(NameStyle.Apocalypse);
			AscentSync.BroadcastLocal();
			Plugin.Log.LogInfo(Tag + " APOCALYPSE WON - the Apocalypse color is selectable from now on, and it stays so across game starts (TrueFinalAscent.Siegel.txt, line '" + Apocalypse.LineKey + "').");
		}

		// Unlocks the color "Scoutmaster", sealed like the Rainbow and the Apocalypse.
		internal static void MarkScoutmasterDone()
		{
			if (ScoutmasterDone) return;
			Scoutmaster.Confirmed = true;
			Save();
			FinalAscentUnlockPopups.NameColor(NameStyle.Scoutmaster);
			AscentSync.BroadcastLocal();
			Plugin.Log.LogInfo(Tag + " SCOUTMASTER - the Scoutmaster color is selectable from now on, and it stays so across game starts (TrueFinalAscent.Siegel.txt, line '" + Scoutmaster.LineKey + "').");
		}

		// An unmodified Apocalypse won on Nightmare unlocks the color "Thunderstorm".
		internal static void MarkThunderstormDone()
		{
			if (ThunderstormDone) return;
			Thunderstorm.Confirmed = true;
			Save();
			FinalAscentUnlockPopups.NameColor(NameStyle.Thunderstorm);
			AscentSync.BroadcastLocal();
			Plugin.Log.LogInfo(Tag + " THUNDERSTORM - the Thunderstorm color is selectable from now on, and it stays so across game starts (TrueFinalAscent.Siegel.txt, line '" + Thunderstorm.LineKey + "').");
		}

		// The full TFA badge collection unlocks the color "Cherry Blossom".
		internal static void MarkCherryDone()
		{
			if (CherryDone) return;
			Cherry.Confirmed = true;
			Save();
			FinalAscentUnlockPopups.NameColor(NameStyle.CherryBlossom);
			AscentSync.BroadcastLocal();
			Plugin.Log.LogInfo(Tag + " CHERRY BLOSSOM - all TFA badges collected, the color is selectable from now on and stays so across game starts (TrueFinalAscent.Siegel.txt, line '" + Cherry.LineKey + "').");
		}

		internal static void MarkSnowDone()
		{
			// Confirm first so that Save seals the Snowflake line, then popup and broadcast.
			if (SnowDone) return;
			Snow.Confirmed = true;
			Save();
			FinalAscentUnlockPopups.NameColor(NameStyle.Snowflake);
			AscentSync.BroadcastLocal();
			Plugin.Log.LogInfo(Tag + " SNOWFLAKE - Builder won with a 500 % Alpine, the color is selectable from now on and stays so across game starts (TrueFinalAscent.Siegel.txt, line '" + Snow.LineKey + "').");
		}

		// Restores a saved choice without saving; the caller saves.
		internal static void RestoreChoice(string value)
		{
			NameStyle style;
			// Parsing ignores case. A value that does not parse leaves Chosen as it was.
			if (Enum.TryParse(value, true, out style)) Chosen = style;
		}

		internal static void Load()
		{
			// Seal file first, selection file after.
			bool movedSeal = Read(SealReadPath, SealPath);
			// Read is called with an empty target for this file, so any file that exists and
			// parses counts as "moved".
			string namePath = ReadPath;
			// The Exists check keeps a missing name file from counting as moved; Read itself would
			// return false for it anyway.
			bool movedName = File.Exists(namePath) && Read(namePath, "");

			// Building this log line reads every Done property, so the first seal checks of the
			// session happen here.
			Plugin.Log.LogInfo(Tag + " Name color loaded: " + TitleOf(Chosen) + ", Final Ascent " + (FinalDone ? "cleared" : "open") + ", Apocalypse " + (ApocalypseDone ? "won" : "open") + ", Scoutmaster " + (ScoutmasterDone ? "won" : "open") + ", Thunderstorm " + (ThunderstormDone ? "won" : "open") + ", Cherry Blossom " + (CherryDone ? "collected" : "open") + ", Snowflake " + (SnowDone ? "won" : "open") + ".");

			// Lines read from elsewhere are written into the seal file at once.
			if (movedSeal || movedName) Save();

			// An old name color file is moved into the selection file and removed.
			if (movedName)
			{
				// The choice now lives in the setup memory, so saving that first lets the name
				// color files be dropped safely.
				FinalAscentSetupMemory.Save();
				FinalAscentStore.Drop(FileName, OldFileName);
				Plugin.Log.LogInfo(Tag + " Name color moved into the selection file, " + FileName + " removed.");
			}
		}

		private static bool Read(string from, string want)
		{
			// Taken before the try block so the warning can name the file even when reading fails.
			string name = Path.GetFileName(from);
			try
			{
				if (!File.Exists(from)) return false;
				foreach (string line in File.ReadAllLines(from, Encoding.UTF8))
				{
					string trimmed = line.Trim();
					int split = trimmed.IndexOf('=');
					// Skips blank lines, comments, lines without '=' and lines that start with
					// '='.
					if (trimmed.Length == 0 || trimmed[0] == '#' || split <= 0) continue;

					string key = trimmed.Substring(0, split).Trim();
					string value = trimmed.Substring(split + 1).Trim();
					// A "-" or empty value leaves the award's text untouched. A later line with
					// the same key overwrites an earlier one.
					if (key == "siegel")
						{ if (value != "-" && !string.IsNullOrEmpty(value)) Final.Text = value; }
					else if (key == Apocalypse.LineKey)
						{ if (value != "-" && !string.IsNullOrEmpty(value)) Apocalypse.Text = value; }
					else if (key == Scoutmaster.LineKey)
						{ if (value != "-" && !string.IsNullOrEmpty(value)) Scoutmaster.Text = value; }
					else if (key == Thunderstorm.LineKey)
						{ if (value != "-" && !string.IsNullOrEmpty(value)) Thunderstorm.Text = value; }
					else if (key == Cherry.LineKey)
						{ if (value != "-" && !string.IsNullOrEmpty(value)) Cherry.Text = value; }
					else if (key == Snow.LineKey)
						{ if (value != "-" && !string.IsNullOrEmpty(value)) Snow.Text = value; }
					else if (key == "final")
						{ if (value == "1") Final.Confirmed = true; }
					else if (key == "farbe")
					{
						NameStyle style;
						// A "farbe" line carries the chosen style by enum name, matched without
						// regard to case.
						if (Enum.TryParse(value, true, out style)) Chosen = style;
					}
				}
				// True when the file was read from somewhere other than its target.
				return !string.Equals(from, want, StringComparison.OrdinalIgnoreCase);
			}
			catch (Exception e)
			{
				// On any read error the values already taken from earlier lines stay. Returning
				// false keeps Load from writing the file back.
				Plugin.Log.LogWarning(Tag + " " + name + " unreadable (" + e.Message + ") - defaults apply.");
				return false;
			}
		}

		internal static void Save()
		{
			try
			{
				// The file is rebuilt whole on every save: the header is rewritten and every award
				// gets a line, "-" when it has no seal. Any other lines in the old file are not
				// kept.
				StringBuilder text = new StringBuilder();
				text.AppendLine("# The cleared Final Ascent. Written");
				text.AppendLine("# as soon as it ended alive on PEAK or higher.");
				text.AppendLine("#");
				text.AppendLine("# apokalypse: a won Apocalypse run without");
				text.AppendLine("# modifications - all weather on, no special mode,");
				text.AppendLine("# level Normal or higher, PEAK or higher, alive at the goal.");
				text.AppendLine("#");
				text.AppendLine("# scoutmaster: the Final Ascent alive at PEAK, with");
				text.AppendLine("# unmodified Apocalypse on Brutal.");
				text.AppendLine("#");
				text.AppendLine("# gewitter: like apokalypse, the whole run on Nightmare.");
				text.AppendLine("#");
				text.AppendLine("# kirschbluete: all TFA badges of the collection unlocked.");
				text.AppendLine("#");
				text.AppendLine("# schneeflocke: a TFA Builder run won alive with the Alpine at 500 %.");
				text.AppendLine("#");
				text.AppendLine("# The numbers in it are bound to this Steam account");
				text.AppendLine("# and cannot sensibly be set by hand - anyone who");
				text.AppendLine("# tries gets a warning in the log at the next start");
				text.AppendLine("# and an open Final Ascent.");
				text.AppendLine("#");
				text.AppendLine("# Separate file, so that resetting the name color");
				text.AppendLine("# does not take the award with it.");
				text.AppendLine();
				text.AppendLine(Final.LineKey + " = " + SealLine(Final));
				text.AppendLine(Apocalypse.LineKey + " = " + SealLine(Apocalypse));
				text.AppendLine(Scoutmaster.LineKey + " = " + SealLine(Scoutmaster));
				text.AppendLine(Thunderstorm.LineKey + " = " + SealLine(Thunderstorm));
				text.AppendLine(Cherry.LineKey + " = " + SealLine(Cherry));
				text.AppendLine(Snow.LineKey + " = " + SealLine(Snow));
				// Written as UTF-8 with a byte order mark.
				File.WriteAllText(SealPath, text.ToString(), new UTF8Encoding(true));
				FinalAscentStore.Retire(SealFileName);
			}
			catch (Exception e)
			{
				Plugin.Log.LogWarning(Tag + " " + SealFileName + " not writable: " + e.Message);
			}
		}

		// Identities of this player: the Steam account if available, then
		// machine|user. Fixed once the Steam account is known.
		private static string[] Who()
		{
			// Once frozen, the same array is returned every time, so identities cannot change
			// mid-session.
			if (_who != null) return _who;

			string steam = SteamId();
			List<string> list = new List<string>(2);
			if (steam != null) list.Add("steam:" + steam);
			// The machine and user name pair is always the last identity, so seals made without
			// Steam can still match on the same machine.
			list.Add(Environment.MachineName + "|" + Environment.UserName);
			string[] computed = list.ToArray();
			// Without Steam the list is returned but not cached, so a later call can pick up the
			// Steam id.
			if (steam != null) { _who = computed; _frozen = true; }
			return computed;
		}

		private static IEnumerable<string> Identities()
		{
			return Who();
		}

		/// <summary>
		/// Exposes the current identity list. Before a Steam id is known, this is a fresh array on
		/// each read.
		/// </summary>
		internal static string[] Owners { get { return Who(); } }

		// Seals of the given purpose for every identity of this player.
		internal static string SealFor(string purpose)
		{
			// One seal per identity, joined by commas. Duplicates and failed "-" seals are
			// skipped.
			List<string> seals = new List<string>();
			foreach (string identity in Who())
			{
				string fresh = Seal(purpose, identity);
				if (fresh != "-" && !seals.Contains(fresh)) seals.Add(fresh);
			}
			return string.Join(",", seals.ToArray());
		}

		// Adds this player's seals to those already stored.
		internal static string SealAdd(string purpose, string stored)
		{
			List<string> seals = new List<string>();
			// Keeps the stored seals in their order, trimmed and without duplicates, then appends
			// any of this player's seals not already present.
			foreach (string seal in (stored ?? "").Split(','))
			{
				string trimmed = seal.Trim();
				if (trimmed.Length > 0 && trimmed != "-" && !seals.Contains(trimmed)) seals.Add(trimmed);
			}
			foreach (string identity in Who())
			{
				string fresh = Seal(purpose, identity);
				if (fresh != "-" && !seals.Contains(fresh)) seals.Add(fresh);
			}
			return string.Join(",", seals.ToArray());
		}

		// Any identity of this player may match any of the stored seals.
		internal static bool SealMatches(string purpose, string stored)
		{
			// Matches when any stored entry, after trimming, equals the seal of any current
			// identity. A "-" seal is never compared.
			if (string.IsNullOrEmpty(stored) || stored == "-") return false;
			foreach (string identity in Identities())
			{
				string fresh = Seal(purpose, identity);
				if (fresh == "-") continue;
				foreach (string seal in stored.Split(','))
				{
					if (seal.Trim() == fresh) return true;
				}
			}
			return false;
		}

		// One lookup per session is enough.
		internal static string SteamId()
		{
			// Only a non-null result is cached, so without a Steam session every call repeats the
			// reflection lookup.
			if (_steamId != null)
			{
				return _steamId;
			}
			_steamId = FindSteamId();
			return _steamId;
		}

		private static string FindSteamId()
		{
			try
			{
				// Steamworks.SteamUser.GetSteamID() via reflection.
				Type user = AccessTools.TypeByName("Steamworks.SteamUser");
				// Resolved by name through reflection. If the type or method is absent, the result
				// is null instead of an exception.
				MethodInfo get = user != null ? AccessTools.Method(user, "GetSteamID") : null;
				object id = get != null ? get.Invoke(null, null) : null;
				if (id == null) return null;

				// The raw numeric field is preferred. If it is not there, the id's ToString is
				// used.
				FieldInfo raw = AccessTools.Field(id.GetType(), "m_SteamID");
				string digits = raw != null ? Convert.ToString(raw.GetValue(id)) : id.ToString();
				// Shorter or empty strings are rejected before the digit check.
				if (string.IsNullOrEmpty(digits) || digits.Length < 6) return null;

				// Digits only.
				foreach (char c in digits) { if (c < '0' || c > '9') return null; }
				// Without a Steam session there is no id - SteamID 0 does not count.
				return digits == "0" ? null : digits;
			}
			catch { return null; }
		}

		private static string Seal(Award award, string identity)
		{
			return Seal(award.Purpose, identity);
		}

		/// <summary>
		/// The proof is an HMAC-SHA256 with a fixed key over "purpose|identity". Example: purpose
		/// "final" and identity "steam:" plus the id digits give the message "final|steam:" plus
		/// those digits.
		/// </summary>
		private static string Seal(string purpose, string identity)
		{
			try
			{
				using (HMACSHA256 hmac = new HMACSHA256(Encoding.UTF8.GetBytes("TellaVelPatches/FinalAscent/Siegel/v1")))
				{
					byte[] mac = hmac.ComputeHash(Encoding.UTF8.GetBytes(purpose + "|" + identity));
					StringBuilder hex = new StringBuilder(mac.Length * 2);
					// 32 hash bytes become 64 lowercase hex characters.
					for (var i = 0; i < mac.Length; i++) hex.Append(mac[i].ToString("x2"));
					return hex.ToString();
				}
			}
			catch (Exception e)
			{
				Plugin.Log.LogWarning(Tag + " Seal could not be computed: " + e.Message);
				// "-" marks a failed computation; every caller skips it instead of storing or
				// comparing it.
				return "-";
			}
		}

		// Writes the proof only when the game has actually confirmed the title -
		// so a forged line stays an unconfirmed line.
		private static string SealLine(Award award)
		{
			// Seals already in the line are kept, including seals of other identities. This
			// player's seals are added only for a confirmed award.
			List<string> seals = new List<string>();
			// Old seals stay in the line together with the own ones.
			if (!string.IsNullOrEmpty(award.Text) && award.Text != "-")
			{
				foreach (string seal in award.Text.Split(','))
				{
					string trimmed = seal.Trim();
					if (trimmed.Length > 0 && !seals.Contains(trimmed)) seals.Add(trimmed);
				}
			}
			if (award.Confirmed) foreach (string who in Who())
			{
				string seal = Seal(award, who);
				if (seal != "-" && !seals.Contains(seal)) seals.Add(seal);
			}

			// With nothing to write, the line gets "-" and award.Text is left as it was.
			if (seals.Count == 0) return "-";
			award.Text = string.Join(",", seals.ToArray());
			return award.Text;
		}

		// True only when the stored seal comes from this very account.
		private static bool Matches(Award award, string stored)
		{
			// Compares against all identities through SealMatches.
			return SealMatches(award.Purpose, stored);
		}

		// -- the name looks ------------------------------------------------

		private static readonly UnityEngine.Color32 SilverColor = new UnityEngine.Color32(202, 214, 230, 255);
		/// <summary>
		/// Base colors of the Silver, Gold and Diamond looks; Shimmer and the Diamond sparkle blend
		/// them toward white.
		/// </summary>
		private static readonly UnityEngine.Color32 GoldColor = new UnityEngine.Color32(255, 178, 0, 255);
		private static readonly UnityEngine.Color32 DiamondColor = new UnityEngine.Color32(150, 232, 255, 255);

		// Colors of the fire look.
		private static readonly UnityEngine.Color FireDeep = new UnityEngine.Color(0.66f, 0.03f, 0.02f, 1f);
		private static readonly UnityEngine.Color FireRed = new UnityEngine.Color(0.95f, 0.12f, 0.03f, 1f);
		private static readonly UnityEngine.Color FireOrange = new UnityEngine.Color(1f, 0.36f, 0.05f, 1f);
		private static readonly UnityEngine.Color FireYellow = new UnityEngine.Color(1f, 0.66f, 0.18f, 1f);
		private static readonly UnityEngine.Color FireCore = new UnityEngine.Color(1f, 0.88f, 0.58f, 1f);

		/// <summary>
		/// Reads TextMeshPro's private layout-dirty flag through Harmony, so PaintLive can tell
		/// when a pending layout change needs a full repaint.
		/// </summary>
		private static readonly AccessTools.FieldRef<TMP_Text, bool> LayoutDirty = AccessTools.FieldRefAccess<TMP_Text, bool>("m_isLayoutDirty");

		/// <summary>
		/// One entry per text component painted live. Entries of destroyed components are removed
		/// by ForgetLooks on scene load.
		/// </summary>
		private static readonly Dictionary<TMP_Text, Look> Looks = new Dictionary<TMP_Text, Look>();

		/// <summary>
		/// Scratch list reused by ForgetLooks, because entries cannot be removed while the
		/// dictionary is being enumerated.
		/// </summary>
		private static readonly List<TMP_Text> GoneLooks = new List<TMP_Text>();

		/// <summary>
		/// A single delegate instance, so every text subscribes the same handler to
		/// OnPreRenderText.
		/// </summary>
		private static readonly Action<TMP_TextInfo> OnRegenerated = Regenerated;

		// Paints the whole text of a component in the given style.
		internal static void Paint(TMP_Text text, NameStyle style)
		{
			// Inactive or missing components are left alone.
			if (text == null || !text.isActiveAndEnabled) return;
			Dress(text, style);
			// The component color is set to white so the rebuilt mesh starts from white vertices.
			// PaintLive treats any other color as a sign that something reset the text.
			text.color = Color.white;
			// Rebuilds textInfo so the vertex and character data read below match the current
			// text.
			text.ForceMeshUpdate(false, false);
			TMP_TextInfo info = text.textInfo;
			// Returns without touching the mesh when there are no characters to paint.
			if (!Colorize(info, style)) return;
			if (Extra(text, info, style))
			{
				text.UpdateVertexData(TMP_VertexDataUpdateFlags.All);
				return;
			}
			// Only the vertex colors changed, so each sub-mesh gets its color array and a geometry
			// update. The loop is bounded by both the material count and the mesh array length.
			for (var i = 0; i < Mathf.Min(info.materialCount, info.meshInfo.Length); i++)
			{
				info.meshInfo[i].mesh.colors32 = info.meshInfo[i].colors32;
				text.UpdateGeometry(info.meshInfo[i].mesh, i);
			}
		}

		// The whole text.
		private static bool Colorize(TMP_TextInfo info, NameStyle style)
		{
			return Colorize(info, style, 0, info.characterCount);
		}

		// The vertex colors of a text run, `count` characters from `first`.
		private static bool Colorize(TMP_TextInfo info, NameStyle style, int first, int count)
		{
			// The run is clipped to the characters that exist. Example: with 10 characters, first
			// 8 and count 5 paint only 2.
			count = Mathf.Min(count, info.characterCount - first);
			if (first < 0 || count <= 0) return false;

			if (style == NameStyle.Apocalypse)
			{
				Blaze(info, first, count);
				return true;
			}
			if (style == NameStyle.Scoutmaster)
			{
				Starry(info, first, count);
				return true;
			}
			if (style == NameStyle.Thunderstorm)
			{
				Stormy(info, first, count);
				return true;
			}
			if (style == NameStyle.CherryBlossom)
			{
				Blossomy(info, first, count);
				return true;
			}
			if (style == NameStyle.Snowflake)
			{
				Frosty(info, first, count);
				return true;
			}

			for (var i = 0; i < count; i++)
			{
				TMP_CharacterInfo character = info.characterInfo[first + i];
				if (!character.isVisible) continue;

				// The index passed is relative to the run, so a name inside a longer text animates
				// like the same name standing alone.
				Color32 color = ColorFor(style, i, count);
				Color32[] colors = info.meshInfo[character.materialReferenceIndex].colors32;
				// Each visible character owns four consecutive vertices from vertexIndex, all set
				// to the same color.
				var ci = character.vertexIndex;
				colors[ci] = color; colors[ci + 1] = color; colors[ci + 2] = color; colors[ci + 3] = color;
			}
			return true;
		}

		// Link id that marks a name run with its style inside a longer text.
		internal static string NameLink(NameStyle style)
		{
			// The style is stored as its enum number. Example: a style whose value is 5 gives the
			// id "name:5".
			return NameLinkHead + ((int)style).ToString();
		}

		// Paints every name link of a text in its style.
		internal static bool PaintNames(TMP_TextInfo info)
		{
			if (info == null) return false;
			bool painted = false;
			for (var i = 0; i < info.linkCount; i++)
			{
				TMP_LinkInfo link = info.linkInfo[i];
				string id = link.GetLinkID();
				int style;
				// Links with other ids, or with a non-numeric tail, are ignored.
				if (id != null && id.StartsWith(NameLinkHead, StringComparison.Ordinal) && int.TryParse(id.Substring(NameLinkHead.Length), out style))
				{
					// The result is true if at least one link run was painted.
					painted |= Colorize(info, (NameStyle)style, link.linkTextfirstCharacterIndex, link.linkTextLength);
				}
			}
			return painted;
		}

		// Paints a text every frame; a full rebuild only when the text changed.
		internal static void PaintLive(TMP_Text text, NameStyle style)
		{
			// Paint state for this component is created on first use and subscribed to mesh
			// rebuilds.
			if (text == null || !text.isActiveAndEnabled) return;
			Dress(text, style);
			Look look = LookOf(text);
			TMP_TextInfo info = text.textInfo;
			// A full Paint is needed when the mesh may be stale: changed properties, a pending
			// layout, a color reset by someone else, or missing text info or text info that
			// belongs to another component.
			if (text.havePropertiesChanged || LayoutDirty(text) || text.color != Color.white || info == null || info.textComponent != text)
			{
				Paint(text, style);
			}
			else
			{
				// A static look (Auto, Plain or any unlisted value) already painted on an
				// unchanged mesh needs no work.
				if (look.Painted && look.Style == style && !Moving(style)) return;
				if (Colorize(info, style))
				{
					// A color-only upload is enough unless Extra changed more than the colors.
					text.UpdateVertexData(Extra(text, info, style) ? TMP_VertexDataUpdateFlags.All : TMP_VertexDataUpdateFlags.Colors32);
				}
			}
			look.Style = style;
			look.Painted = true;
		}

		private static bool Moving(NameStyle style)
		{
			// True for every look that changes over time; only these are repainted each frame by
			// PaintLive.
			return style == NameStyle.Silver || style == NameStyle.Gold || style == NameStyle.Diamond || style == NameStyle.Rainbow || style == NameStyle.Apocalypse || style == NameStyle.Scoutmaster || style == NameStyle.Thunderstorm || style == NameStyle.CherryBlossom || style == NameStyle.Snowflake;
		}

		// Effects beyond the vertex colors; true when more than colors changed.
		private static bool Extra(TMP_Text text, TMP_TextInfo info, NameStyle style)
		{
			// Scoutmaster and Thunderstorm return what their helpers report. Snowflake always adds
			// icicles but reports true only on the snow material copy. Cherry Blossom drops petals
			// only on the blossom copy.
			switch (style)
			{
				case NameStyle.Scoutmaster:
					return AscentStarDust.Sprinkle(text, info);
				case NameStyle.Thunderstorm:
					return AscentBolt.Strike(text, info);
				case NameStyle.Snowflake:
					AscentSnow.Icicles(text, info);
					return Snowy(text.fontSharedMaterial);
				case NameStyle.CherryBlossom:
					if (!Blooming(text.fontSharedMaterial)) return false;
					// Petals start from the palest spot that Palest found in the blossom picture.
					AscentPetal.Drop(text, info, _petalUv);
					return true;
			}
			return false;
		}

		private static Look LookOf(TMP_Text text)
		{
			// Subscribed once for the whole session; every scene load then prunes the table.
			if (!_looksHooked)
			{
				_looksHooked = true;
				SceneManager.sceneLoaded += (scene, mode) => ForgetLooks();
			}
			Look look;
			if (!Looks.TryGetValue(text, out look))
			{
				look = new Look();
				Looks[text] = look;
				// Subscribed only when the entry is created, so a component gets the handler once.
				text.OnPreRenderText += OnRegenerated;
			}
			return look;
		}

		// The text rebuilt its mesh - the colors have to be painted again.
		private static void Regenerated(TMP_TextInfo info)
		{
			Look look;
			// Marking the look unpainted makes the next PaintLive repaint even a static look.
			if (info != null && info.textComponent != null && Looks.TryGetValue(info.textComponent, out look))
			{
				look.Painted = false;
			}
		}

		// Drops the looks of destroyed texts.
		private static void ForgetLooks()
		{
			GoneLooks.Clear();
			foreach (TMP_Text text in Looks.Keys)
			{
				// Destroyed Unity objects compare equal to null while still being valid dictionary
				// keys.
				if (text == null) GoneLooks.Add(text);
			}
			for (var i = 0; i < GoneLooks.Count; i++)
			{
				Looks.Remove(GoneLooks[i]);
			}
			GoneLooks.Clear();
		}

		// Fire look: flames rising through the letters.
		private static void Blaze(TMP_TextInfo info, int first, int count)
		{
			// First pass finds the run's left edge and vertical extent over visible characters.
			// Vertex 0 is a glyph's bottom-left corner, 1 and 2 are its top corners, 3 is its
			// bottom-right corner.
			float left = float.MaxValue;
			float bottom = float.MaxValue;
			float top = float.MinValue;
			for (var i = first; i < first + count; i++)
			{
				TMP_CharacterInfo character = info.characterInfo[i];
				if (!character.isVisible) continue;
				Vector3[] vertices = info.meshInfo[character.materialReferenceIndex].vertices;
				var vi = character.vertexIndex;
				left = Mathf.Min(left, vertices[vi].x);
				bottom = Mathf.Min(bottom, Mathf.Min(vertices[vi].y, vertices[vi + 3].y));
				top = Mathf.Max(top, Mathf.Max(vertices[vi + 1].y, vertices[vi + 2].y));
			}
			// With no visible character the extent stays at its start values, so height is
			// negative and nothing is painted.
			float height = top - bottom;
			if (height <= 0f) return;

			float now = Time.unscaledTime;
			// A slow flicker that scales the whole fire between 0.92 and 1.
			float glow = 0.92f + 0.08f * Mathf.PerlinNoise(now * 5.3f, 7.7f);
			for (var i = first; i < first + count; i++)
			{
				TMP_CharacterInfo character = info.characterInfo[i];
				if (!character.isVisible) continue;
				TMP_MeshInfo mesh = info.meshInfo[character.materialReferenceIndex];
				var vi = character.vertexIndex;
				for (var corner = 0; corner < 4; corner++)
				{
					Vector3 vertex = mesh.vertices[vi + corner];
					// x is measured in text heights, so the flame pattern keeps its size across
					// name lengths; y is clamped to 0..1 from bottom to top.
					float x = (vertex.x - left) / height;
					float y = Mathf.Clamp01((vertex.y - bottom) / height);
					mesh.colors32[vi + corner] = FireAt(x, y, now, glow);
				}
			}
		}

		// Snowflake look: a cold blue gradient, or the snow picture on the snow copy.
		private static void Frosty(TMP_TextInfo info, int first, int count)
		{
			float left = float.MaxValue;
			float bottom = float.MaxValue;
			float top = float.MinValue;
			for (var i = first; i < first + count; i++)
			{
				TMP_CharacterInfo character = info.characterInfo[i];
				if (!character.isVisible) continue;
				Vector3[] vertices = info.meshInfo[character.materialReferenceIndex].vertices;
				var vi = character.vertexIndex;
				left = Mathf.Min(left, vertices[vi].x);
				bottom = Mathf.Min(bottom, Mathf.Min(vertices[vi].y, vertices[vi + 3].y));
				top = Mathf.Max(top, Mathf.Max(vertices[vi + 1].y, vertices[vi + 2].y));
			}
			float height = top - bottom;
			if (height <= 0f) return;

			float now = Time.unscaledTime;
			// The snow picture is used only when Dress put the snow copy on this component.
			bool snowy = info.textComponent != null && Snowy(info.textComponent.fontSharedMaterial);
			if (snowy) AscentSnow.Animate();
			for (var i = first; i < first + count; i++)
			{
				TMP_CharacterInfo character = info.characterInfo[i];
				if (!character.isVisible) continue;
				TMP_MeshInfo mesh = info.meshInfo[character.materialReferenceIndex];
				// Only glyphs on the first material get texture coordinates; glyphs on other
				// sub-meshes keep plain gradient colors.
				bool textured = snowy && character.materialReferenceIndex == 0;
				// A hash of the character's position in the run gives each glyph its own fixed
				// picture offset in 0..0.999 on both axes.
				uint mix = AscentStarDust.Mix((uint)(i - first), 7u, 3u);
				float offsetX = (mix % 1000u) / 1000f;
				float offsetY = ((mix >> 10) % 1000u) / 1000f;
				var vi = character.vertexIndex;
				float charLeft = mesh.vertices[vi].x;
				for (var corner = 0; corner < 4; corner++)
				{
					Vector3 vertex = mesh.vertices[vi + corner];
					float x = (vertex.x - left) / height;
					float y = Mathf.Clamp01((vertex.y - bottom) / height);
					if (textured)
					{
						// Each glyph maps the picture from its own left edge at half a text height
						// per tile, then shifts it by its offset.
						mesh.uvs2[vi + corner] = new Vector2((vertex.x - charLeft) / height / 2f + offsetX, (vertex.y - bottom) / height / 2f + offsetY);
						mesh.colors32[vi + corner] = FrostShade(x, y, now);
					}
					else
					{
						mesh.colors32[vi + corner] = FrostAt(x, y, now);
					}
				}
			}
		}

		private static Color32 FrostShade(float x, float y, float now)
		{
			// A grey from 0.74 at the bottom to 0.92 at the top, plus up to 0.08 from a moving
			// wave, tints the snow picture without changing its hue.
			float wave = 0.5f + 0.5f * Mathf.Sin(x * 0.85f - now * 0.8f);
			float light = Mathf.Lerp(0.74f, 0.92f, y) + 0.08f * wave;
			return new Color(light, light, light, 1f);
		}

		private static Color32 FrostAt(float x, float y, float now)
		{
			float wave = 0.5f + 0.5f * Mathf.Sin(x * 0.85f - now * 0.8f);
			// A blue gradient from bottom to top, pulled 15 to 45 percent toward pale blue by the
			// wave; the top rows take more of it.
			return Color.Lerp(Color.Lerp(FrostDeep, FrostSky, y), FrostPale, 0.15f + 0.3f * wave * (0.4f + 0.6f * y));
		}

		// Scoutmaster look: a drifting night sky.
		private static void Starry(TMP_TextInfo info, int first, int count)
		{
			float left = float.MaxValue;
			float bottom = float.MaxValue;
			float top = float.MinValue;
			for (var i = first; i < first + count; i++)
			{
				TMP_CharacterInfo character = info.characterInfo[i];
				if (!character.isVisible) continue;
				Vector3[] vertices = info.meshInfo[character.materialReferenceIndex].vertices;
				var vi = character.vertexIndex;
				left = Mathf.Min(left, vertices[vi].x);
				bottom = Mathf.Min(bottom, Mathf.Min(vertices[vi].y, vertices[vi + 3].y));
				top = Mathf.Max(top, Mathf.Max(vertices[vi + 1].y, vertices[vi + 2].y));
			}
			float height = top - bottom;
			if (height <= 0f) return;

			float now = Time.unscaledTime;
			for (var i = first; i < first + count; i++)
			{
				TMP_CharacterInfo character = info.characterInfo[i];
				if (!character.isVisible) continue;
				TMP_MeshInfo mesh = info.meshInfo[character.materialReferenceIndex];
				var vi = character.vertexIndex;
				for (var corner = 0; corner < 4; corner++)
				{
					Vector3 vertex = mesh.vertices[vi + corner];
					float x = (vertex.x - left) / height;
					float y = Mathf.Clamp01((vertex.y - bottom) / height);
					mesh.colors32[vi + corner] = NightAt(x, y, now);
				}
			}
		}

		/// <summary>
		/// The flat blue of the night look, exposed for other callers.
		/// </summary>
		internal static Color NightInk { get { return NightBlue; } }

		/// <summary>
		/// The night color at a fixed point of the name, moving with time.
		/// </summary>
		internal static Color NightNow()
		{
			return NightAt(0.5f, 0.6f, Time.unscaledTime);
		}

		internal static Color32 NightAt(float x, float y, float now)
		{
			// Multiplying the phase by 6.2832 gives one sine cycle per phase unit: about every 3.6
			// text heights along the name, and about every 16.7 seconds in time.
			float phase = x * 0.28f - now * 0.06f;
			float wave = 0.5f + 0.5f * Mathf.Sin(phase * 6.2832f);
			float blue = 0.5f + 0.5f * Mathf.Sin(phase * 6.2832f + 2.1f);
			Color color = Color.Lerp(Color.Lerp(NightNavy, NightIndigo, wave), NightBlue, 0.55f * blue);
			float light = Mathf.Lerp(0.85f, 1.1f, y);
			return new Color(color.r * light, color.g * light, color.b * light, 1f);
		}

		// Thunderstorm look: drifting clouds with lightning flashes.
		private static void Stormy(TMP_TextInfo info, int first, int count)
		{
			float left = float.MaxValue;
			float bottom = float.MaxValue;
			float top = float.MinValue;
			for (var i = first; i < first + count; i++)
			{
				TMP_CharacterInfo character = info.characterInfo[i];
				if (!character.isVisible) continue;
				Vector3[] vertices = info.meshInfo[character.materialReferenceIndex].vertices;
				var vi = character.vertexIndex;
				left = Mathf.Min(left, vertices[vi].x);
				bottom = Mathf.Min(bottom, Mathf.Min(vertices[vi].y, vertices[vi + 3].y));
				top = Mathf.Max(top, Mathf.Max(vertices[vi + 1].y, vertices[vi + 2].y));
			}
			float height = top - bottom;
			if (height <= 0f) return;

			float now = Time.unscaledTime;
			uint bolt;
			float boltAge;
			// One flash value is computed for the whole run, keyed by the run, so all its letters
			// light up together.
			float flash = AscentBolt.Flash(AscentBolt.KeyOf(info, first, count), now, out bolt, out boltAge);
			for (var i = first; i < first + count; i++)
			{
				TMP_CharacterInfo character = info.characterInfo[i];
				if (!character.isVisible) continue;
				TMP_MeshInfo mesh = info.meshInfo[character.materialReferenceIndex];
				var vi = character.vertexIndex;
				for (var corner = 0; corner < 4; corner++)
				{
					Vector3 vertex = mesh.vertices[vi + corner];
					float x = (vertex.x - left) / height;
					float y = Mathf.Clamp01((vertex.y - bottom) / height);
					mesh.colors32[vi + corner] = StormAt(x, y, now, flash);
				}
			}
		}

		private static Color32 StormAt(float x, float y, float now, float flash)
		{
			// Two layers of Perlin noise, moving with StormDrift, form the clouds.
			float drift = x - now * StormDrift;
			float cloud = 0.65f * Mathf.PerlinNoise(drift * 0.32f, y * 0.55f + 3.1f) + 0.35f * Mathf.PerlinNoise(drift * 0.7f, y * 1.1f + 5.7f);
			// A contrast stretch around 0.5. Example: a noise value of 0.6 becomes 0.76; values
			// past about 0.31 and 0.69 clamp to 0 and 1.
			cloud = Mathf.Clamp01((cloud - 0.5f) * 2.6f + 0.5f);
			Color color = Color.Lerp(Color.Lerp(StormDeep, StormGrey, cloud), StormViolet, 0.35f * (1f - cloud));
			float shade = Mathf.Lerp(0.8f, 1.05f, y);
			color = new Color(color.r * shade, color.g * shade, color.b * shade, 1f);
			// Bright cloud tops fade in between cloud values 0.55 and 0.85, stronger toward the
			// top of the letters.
			float bright = Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(0.55f, 0.85f, cloud));
			float light = 0.75f + 0.35f * y;
			color = Color.Lerp(color, new Color(StormLight.r * light, StormLight.g * light, StormLight.b * light, 1f), bright * (0.45f + 0.55f * y));
			// A lightning flash pulls toward cold white-blue, with 70 percent at the bottom and
			// full strength at the top.
			return Color.Lerp(color, StormFlash, flash * (0.7f + 0.3f * y));
		}

		private static readonly UnityEngine.Color FrostDeep = new UnityEngine.Color(0.2f, 0.37f, 0.7f, 1f);
		private static readonly UnityEngine.Color FrostSky = new UnityEngine.Color(0.29f, 0.5f, 0.88f, 1f);
		private static readonly UnityEngine.Color FrostPale = new UnityEngine.Color(0.5f, 0.68f, 0.96f, 1f);
		private static readonly UnityEngine.Color NightNavy = new UnityEngine.Color(0.13f, 0.17f, 0.48f, 1f);
		private static readonly UnityEngine.Color NightIndigo = new UnityEngine.Color(0.34f, 0.2f, 0.66f, 1f);
		private static readonly UnityEngine.Color NightBlue = new UnityEngine.Color(0.16f, 0.34f, 0.8f, 1f);

		// Colors of the storm look: grey clouds with violet in them.
		private static readonly UnityEngine.Color StormDeep = new UnityEngine.Color(0.26f, 0.29f, 0.38f, 1f);
		private static readonly UnityEngine.Color StormGrey = new UnityEngine.Color(0.42f, 0.47f, 0.56f, 1f);
		private static readonly UnityEngine.Color StormLight = new UnityEngine.Color(0.76f, 0.81f, 0.9f, 1f);
		private static readonly UnityEngine.Color StormViolet = new UnityEngine.Color(0.37f, 0.32f, 0.52f, 1f);
		// Cold white-blue is the lightning.
		private static readonly UnityEngine.Color StormFlash = new UnityEngine.Color(0.93f, 0.96f, 1f, 1f);

		private static readonly UnityEngine.Color BlossomDeep = new UnityEngine.Color(0.85f, 0.36f, 0.55f, 1f);
		private static readonly UnityEngine.Color BlossomPink = new UnityEngine.Color(1f, 0.6f, 0.74f, 1f);
		private static readonly UnityEngine.Color BlossomPale = new UnityEngine.Color(1f, 0.88f, 0.93f, 1f);

		// Cherry Blossom: material copies per source material with the blossom picture as face texture.
		private static readonly Dictionary<Material, Material> BlossomOf = new Dictionary<Material, Material>();

		// Every copy keeps its source material.
		private static readonly Dictionary<Material, Material> SourceOf = new Dictionary<Material, Material>();

		// Snowflake: own copies with the snow picture (see SnowDilate).
		private static readonly Dictionary<Material, Material> SnowOf = new Dictionary<Material, Material>();

		// Palest spot of the blossom picture, where the petals start.
		private static Vector2 _petalUv = new Vector2(0.5f, 0.5f);

		/// <summary>
		/// True only when the material is the blossom copy made by Copy.
		/// </summary>
		private static bool Blooming(Material material)
		{
			return Wears(material, BlossomOf);
		}

		private static bool Snowy(Material material)
		{
			return Wears(material, SnowOf);
		}

		// True when the material is the copy of its source in the given table.
		private static bool Wears(Material material, Dictionary<Material, Material> copies)
		{
			Material source, copy;
			// The material must be a registered copy whose source maps back to this very material
			// in the given table.
			return material != null && SourceOf.TryGetValue(material, out source) && source != null && copies.TryGetValue(source, out copy) && copy == material;
		}

		// Puts the material the style needs on the text, or its source back.
		private static void Dress(TMP_Text text, NameStyle style)
		{
			// A text without a shared material is left unchanged.
			Material current = text.fontSharedMaterial;
			if (current == null) return;

			Material source;
			// If the current material is one of the copies, its source is looked up, so switching
			// styles always works from the original.
			if (!SourceOf.TryGetValue(current, out source) || source == null) source = current;
			// Every other style gets the source back, which undoes an earlier blossom or snow
			// copy.
			Material wanted = source;
			if (style == NameStyle.CherryBlossom)
			{
				wanted = Copy(source, BlossomOf, BlossomTexture(), " (FA Kirschbluete)", 0f) ?? source;
			}
			else if (style == NameStyle.Snowflake)
			{
				wanted = Copy(source, SnowOf, AscentSnow.Tile(), " (FA Schneeflocke)", SnowDilate) ?? source;
			}
			// Assigns only on change, so a text already wearing the wanted material is not
			// reassigned every frame.
			if (wanted != current) text.fontSharedMaterial = wanted;
		}

		private static Material Copy(Material source, Dictionary<Material, Material> copies, Texture2D tile, string suffix, float dilate)
		{
			Material copy;
			// One copy per source material and table, shared by all texts that use that source.
			if (copies.TryGetValue(source, out copy) && copy != null) return copy;
			// Without the picture, or on a shader with no face texture, there is no copy and Dress
			// keeps the source.
			if (tile == null || !source.HasProperty("_FaceTex")) return null;

			// The copy starts from the source's settings and is marked not to be saved with the
			// scene.
			copy = new Material(source) { name = source.name + suffix, hideFlags = HideFlags.DontSave };
			copy.SetTexture("_FaceTex", tile);
			copy.SetTextureScale("_FaceTex", Vector2.one);
			copy.SetTextureOffset("_FaceTex", Vector2.zero);
			if (dilate > 0f && copy.HasProperty("_FaceDilate"))
			{
				// Raises the face dilation to at least the given value and never lowers a larger
				// one.
				copy.SetFloat("_FaceDilate", Mathf.Max(copy.GetFloat("_FaceDilate"), dilate));
			}
			copies[source] = copy;
			// Registering the source makes Wears and Dress recognize the copy later.
			SourceOf[copy] = source;
			return copy;
		}

		// The blossom picture next to the mod, loaded once.
		private static Texture2D BlossomTexture()
		{
			if (_blossomTried) return _blossomTex;
			_blossomTried = true;
			try
			{
				// Expects Names/cherryblossom.png in the folder of this assembly.
				string path = Path.Combine(Path.GetDirectoryName(typeof(AscentTitle).Assembly.Location) ?? ".", "Names", "cherryblossom.png");
				if (!File.Exists(path))
				{
					Plugin.Log.LogWarning(Tag + " Cherry Blossom: Names/cherryblossom.png missing - pink color field instead of blossoms.");
					return null;
				}
				// Marked so that unloading unused assets does not remove the picture while copies
				// still use it.
				Texture2D texture = new Texture2D(2, 2, TextureFormat.RGBA32, true) { name = "FA_CherryBlossom", hideFlags = HideFlags.DontUnloadUnusedAsset };
				if (!ImageConversion.LoadImage(texture, File.ReadAllBytes(path), false))
				{
					Plugin.Log.LogWarning(Tag + " Cherry Blossom: image unreadable - pink color field instead of blossoms.");
					return null;
				}
				// The petal origin is taken from the loaded pixels before the picture is handed to
				// the copies.
				_petalUv = Palest(texture);
				// Repeat wrapping lets the scrolling UVs in Blossomy pass 1 without clamping the
				// picture.
				texture.wrapMode = TextureWrapMode.Repeat;
				texture.filterMode = FilterMode.Trilinear;
				texture.anisoLevel = 2;
				_blossomTex = texture;
			}
			catch (Exception e)
			{
				Plugin.Log.LogWarning(Tag + " Cherry Blossom: " + e.Message + " - pink color field instead of blossoms.");
			}
			return _blossomTex;
		}

		// The brightest 3x3 spot of the picture, as UV.
		private static Vector2 Palest(Texture2D texture)
		{
			// Sums red, green and blue over each 3x3 block around interior pixels and keeps the
			// largest sum; the first maximum wins.
			Color32[] pixels = texture.GetPixels32();
			int width = texture.width;
			int height = texture.height;
			int best = -1;
			int bestIndex = 0;
			// Edge pixels are never centers, so the 3x3 window stays inside the picture.
			for (var y = 1; y < height - 1; y++)
			{
				for (var x = 1; x < width - 1; x++)
				{
					int sum = 0;
					for (var dy = -1; dy <= 1; dy++)
					{
						for (var dx = -1; dx <= 1; dx++)
						{
							Color32 pixel = pixels[(y + dy) * width + x + dx];
							sum += pixel.r + pixel.g + pixel.b;
						}
					}
					if (sum > best)
					{
						best = sum;
						bestIndex = y * width + x;
					}
				}
			}
			// Returns the center of the winning pixel as UV. Example: width 100, height 50, index
			// 250 give pixel (50, 2) and UV (0.505, 0.05). A picture without interior pixels
			// yields the center of pixel 0.
			return new Vector2((bestIndex % width + 0.5f) / width, (bestIndex / width + 0.5f) / height);
		}

		// Cherry Blossom look: the blossom picture on the copy, pink shades otherwise.
		private static void Blossomy(TMP_TextInfo info, int first, int count)
		{
			float left = float.MaxValue;
			float bottom = float.MaxValue;
			float top = float.MinValue;
			for (var i = first; i < first + count; i++)
			{
				TMP_CharacterInfo character = info.characterInfo[i];
				if (!character.isVisible) continue;
				Vector3[] vertices = info.meshInfo[character.materialReferenceIndex].vertices;
				var vi = character.vertexIndex;
				left = Mathf.Min(left, vertices[vi].x);
				bottom = Mathf.Min(bottom, Mathf.Min(vertices[vi].y, vertices[vi + 3].y));
				top = Mathf.Max(top, Mathf.Max(vertices[vi + 1].y, vertices[vi + 2].y));
			}
			float height = top - bottom;
			if (height <= 0f) return;

			float now = Time.unscaledTime;
			// The picture is used only on the blossom copy; otherwise pink shades are computed per
			// vertex.
			bool blooming = info.textComponent != null && Blooming(info.textComponent.fontSharedMaterial);
			float driftX = now * BlossomDrift;
			float driftY = now * BlossomDrift * 0.35f;
			for (var i = first; i < first + count; i++)
			{
				TMP_CharacterInfo character = info.characterInfo[i];
				if (!character.isVisible) continue;
				TMP_MeshInfo mesh = info.meshInfo[character.materialReferenceIndex];
				// As in Frosty, only the first material's glyphs are textured.
				bool textured = blooming && character.materialReferenceIndex == 0;
				var vi = character.vertexIndex;
				for (var corner = 0; corner < 4; corner++)
				{
					Vector3 vertex = mesh.vertices[vi + corner];
					float x = (vertex.x - left) / height;
					// y is left unclamped here so the texture coordinates follow the real vertex
					// positions; only the fallback color clamps it.
					float y = (vertex.y - bottom) / height;
					if (textured)
					{
						// One picture tile covers 1.2 text heights and scrolls with time.
						mesh.uvs2[vi + corner] = new Vector2(x / BlossomTile + driftX, y / BlossomTile + driftY);
						mesh.colors32[vi + corner] = BlossomLight(x, now);
					}
					else
					{
						mesh.colors32[vi + corner] = BlossomAt(x, Mathf.Clamp01(y), now);
					}
				}
			}
		}

		private static Color32 BlossomLight(float x, float now)
		{
			// A brightness between 0.88 and 1 that sweeps along the name over the picture.
			float wave = 0.5f + 0.5f * Mathf.Sin(x * 0.9f - now * 0.7f);
			float light = Mathf.Lerp(0.88f, 1f, wave);
			return new Color(light, light, light, 1f);
		}

		private static Color32 BlossomAt(float x, float y, float now)
		{
			// One pink cycle about every 4.5 text heights, moving slowly; Perlin noise breaks up
			// the regular wave.
			float phase = x * 0.22f - now * 0.05f;
			float wave = 0.5f + 0.5f * Mathf.Sin(phase * 6.2832f);
			float noise = Mathf.PerlinNoise(x * 0.45f - now * 0.12f, y * 0.6f + 4.2f);
			float pale = Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(0.3f, 0.85f, 0.55f * wave + 0.45f * noise));
			Color petal = Color.Lerp(BlossomPink, BlossomPale, pale);
			// The bottom of the letters leans toward deep pink, 55 percent petal color at y 0 and
			// full petal color at the top.
			return Color.Lerp(BlossomDeep, petal, 0.55f + 0.45f * y);
		}

		private static Color32 FireAt(float x, float y, float now, float glow)
		{
			// A slow and a fast noise layer scroll upward, with the fast one weighted 0.35.
			float slow = Mathf.PerlinNoise(x * 0.9f + now * 0.25f, y * 1.2f - now * 1.6f);
			float fast = Mathf.PerlinNoise(x * 2.4f - now * 0.4f, y * 2.8f - now * 3.9f);
			float noise = 0.65f * slow + 0.35f * fast;
			// Heat grows with height. Example: y 1, noise 0.5 and glow 1 give 0.86 (yellow into
			// core); y 0 gives 0.16, which is 53 percent of the way from deep to red.
			float heat = Mathf.Clamp01(y * 0.7f + (noise - 0.5f) * 1.25f + FireHeatLift) * glow;
			Color color;
			if (heat < 0.3f)
			{
				color = Color.Lerp(FireDeep, FireRed, heat / 0.3f);
			}
			else if (heat < 0.6f)
			{
				color = Color.Lerp(FireRed, FireOrange, (heat - 0.3f) / 0.3f);
			}
			else if (heat < 0.85f)
			{
				color = Color.Lerp(FireOrange, FireYellow, (heat - 0.6f) / 0.25f);
			}
			else
			{
				// The last band stops at 60 percent of the way to FireCore, so even full heat
				// stays slightly yellow.
				color = Color.Lerp(FireYellow, FireCore, (heat - 0.85f) / 0.15f * 0.6f);
			}
			return color;
		}

		// Color for one position of the text in the simple styles.
		private static Color32 ColorFor(NameStyle style, int index, int count)
		{
			// Reached from Colorize only for styles without their own look function, with the
			// index relative to the run.
			float now = Time.unscaledTime;
			switch (style)
			{
				case NameStyle.Silver: return Shimmer(SilverColor, index, now, 2f, 0.2f);
				case NameStyle.Gold: return Shimmer(GoldColor, index, now, 2.5f, 0.35f);
				// A faint sparkle that wanders across the name.
				case NameStyle.Diamond:
				{
					float length = Mathf.Max(count, 1);
					// The sparkle's center sweeps from 0.3 name lengths before the start to 1.3
					// past the end, repeating every 1.6/0.9 ≈ 1.78 seconds.
					float star = (now * 0.9f) % 1.6f * length - length * 0.3f;
					float distance = Mathf.Abs(index - star);
					// A Gaussian falloff: one letter away from the center gives brightness about
					// 0.41, two letters away about 0.03.
					float brightness = Mathf.Exp(-distance * distance * 0.9f);

					float hue, saturation, value;
					Color.RGBToHSV(DiamondColor, out hue, out saturation, out value);
					// a waving hue across the name
					hue = Mathf.Repeat(hue + Mathf.Sin(now * 1.3f + index * 0.25f) * 0.045f, 1f);
					// Near the sparkle the saturation drops by up to 75 percent and the color
					// blends up to 85 percent toward white.
					return Color32.Lerp(Color.HSVToRGB(hue, saturation * (1f - 0.75f * brightness), value), Color.white, brightness * 0.85f);
				}
				// The rainbow sweeps across the name.
				case NameStyle.Rainbow: return Color.HSVToRGB(Mathf.Repeat(now * 0.35f + index * 0.085f, 1f), 0.82f, 1f);
				// Flat fallback colors for the animated looks, used only if ColorFor is reached
				// with one of them.
				case NameStyle.Apocalypse: return FireOrange;
				case NameStyle.Scoutmaster: return NightBlue;
				case NameStyle.Thunderstorm: return StormGrey;
				case NameStyle.CherryBlossom: return BlossomPink;
				default: return Color.white;
			}
		}

		private static Color32 Shimmer(Color32 baseColor, int index, float now, float speed, float intensity)
		{
			// Each letter is 0.4 radians behind the one before it, so the shine travels along the
			// name; intensity caps how far it goes toward white.
			float wave = 0.5f + 0.5f * Mathf.Sin(now * speed + index * 0.4f);
			return Color32.Lerp(baseColor, (Color32)Color.white, wave * intensity);
		}
	}
}
