/*
 * Lists enabled, non-trigger colliders among active objects whose "name/parent" text contains fog
 * or wall in any case, measured from each collider's bounds centre to the given spot. When none
 * qualifies it logs one fallback line.
 */
using System;
using HarmonyLib;
using UnityEngine;
using static TrueFinalAscent.FinalAscentBuilder;

namespace TrueFinalAscent;

// Logs up to twelve solid colliders within 400 m of a spot whose name or
// parent's name mentions fog or wall.
static class FinalAscentWallProbe
{
	internal static void Dump(string when, Vector3 near)
	{
		int shown = 0;
		foreach (var col in UnityEngine.Object.FindObjectsByType<Collider>(FindObjectsInactive.Exclude, FindObjectsSortMode.None))
		{
			if (col == null || !col.enabled || col.isTrigger) continue;
			var parent = col.transform.parent != null ? col.transform.parent.name : "-";
			var named = col.name + "/" + parent;
			if (named.IndexOf("fog", StringComparison.OrdinalIgnoreCase) < 0 && named.IndexOf("wall", StringComparison.OrdinalIgnoreCase) < 0) continue;
			float d = Vector3.Distance(col.bounds.center, near);
			// Once twelve are shown, the loop still walks every collider but logs nothing more,
			// and which twelve appear depends on the unsorted find order.
			if (d > 400f || shown >= 12) continue;
			shown++;
			Plugin.Log.LogInfo("[FinalAscent]   Wall " + when + ": '" + col.name + "' under '" + parent +
				"' at " + FinalAscentBuilder.Fmt(col.bounds.center) + ", " + d.ToString("F0") + " away.");
		}
		if (shown == 0) Plugin.Log.LogInfo("[FinalAscent]   Wall " + when + ": no solid fog wall in range.");
	}
}
