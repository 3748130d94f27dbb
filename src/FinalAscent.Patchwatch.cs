/*
 * Polls the set of patch entries returned by FinalAscentTrace.ForeignPatches at most every Every
 * seconds of unscaled time. It writes a "patch" or "unpatch" trace line for each entry added or
 * removed since the previous poll. A new ticket resets the baseline and line count, so the first
 * poll under it only records the set. PartLine forces a poll and reports the current set size.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using UnityEngine;

namespace TrueFinalAscent
{
// The host's own Harmony patch set, noted into the trace whenever it
// changes.
internal static class FinalAscentPatchWatch
{
	private const float Every = 5f;
	private const int MostLines = 300;

	private static HashSet<string> _active;
	private static float _at;
	private static int _lines;
	private static string _ticket = "";

	internal static void Tick(string ticket)
	{
		if (Time.unscaledTime < _at)
		{
			return;
		}
		Poll(ticket);
	}

	internal static void Poll(string ticket)
	{
		// Also pushes back the next Tick poll when called through PartLine.
		_at = Time.unscaledTime + Every;
		if (ticket != _ticket)
		{
			_ticket = ticket;
			_active = null;
			_lines = 0;
		}
		HashSet<string> current = new HashSet<string>(FinalAscentTrace.ForeignPatches());
		if (_active == null)
		{
			_active = current;
			return;
		}
		foreach (string entry in current)
		{
			if (!_active.Contains(entry))
			{
				Line("patch", entry);
			}
		}
		foreach (string entry in _active)
		{
			if (!current.Contains(entry))
			{
				Line("unpatch", entry);
			}
		}
		_active = current;
	}

	internal static string PartLine(string ticket)
	{
		Poll(ticket);
		return string.Format(
		  CultureInfo.InvariantCulture,
		  "{0:0.0}|patchset|harmony||{1}",
		  FinalAscentTrace.RunTime,
		  _active != null ? _active.Count : 0);
	}

	private static void Line(string kind, string entry)
	{
		if (_lines >= MostLines)
		{
			return;
		}
		_lines++;
		int bar = entry.IndexOf('|');
		// Splits at the first bar: "a|b|c" gives head "a" and rest "b|c", which Field writes as
		// "b_c"; with no bar, or a bar at index 0, the whole entry is the head.
		string head = bar > 0 ? entry.Substring(0, bar) : entry;
		string rest = bar > 0 ? entry.Substring(bar + 1) : "";
		FinalAscentTrace.NoteKept(string.Format(
		  CultureInfo.InvariantCulture,
		  "{0:0.0}|{1}|{2}|{3}|",
		  FinalAscentTrace.RunTime, kind, Field(head, 80), Field(rest, 200)));
	}

	private static string Field(string text, int most)
	{
		StringBuilder kept = new StringBuilder(Math.Min(text.Length, most));
		foreach (char ch in text)
		{
			if (kept.Length >= most)
			{
				break;
			}
			// Bars, angle brackets and control characters become underscores so a value cannot
			// break the bar-separated trace line.
			kept.Append(ch == '|' || ch == '<' || ch == '>' || char.IsControl(ch) ? '_' : ch);
		}
		// An empty field is written as "?" so the line keeps its shape.
		return kept.Length <= 0 ? "?" : kept.ToString();
	}
}
}
