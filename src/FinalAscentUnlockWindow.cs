/*
 * Harmony postfix that wraps the end screen's cosmetic unlock coroutine whenever a look is found
 * for the unlocked cosmetic. On its first step the wrapper does a one-time setup: it retitles the
 * panel, optionally swaps the icon for a painted player-name label, tints the icon and recolours
 * the panel through Dark. On every step it reapplies those colours and the live name paint. When
 * the wrapper finishes or is disposed, it restores the saved colours and title width, destroys the
 * label and resets the icon.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Photon.Pun;
using UnityEngine;
using UnityEngine.UI;
using Application = UnityEngine.Application;
using HarmonyLib;
using TMPro;
using UnityEngine.Playables;
using UnityEngine.Rendering;
using System.Security.Cryptography;
using Zorro.Core;

namespace TrueFinalAscent
{
	[HarmonyPatch(typeof(EndScreen), "CosmeticUnlockRoutine")]
	internal static class FinalAscentUnlockWindow
	{
		/// <summary>
		/// The original has already built its iterator; replacing __result makes the caller run
		/// Dressed instead, and a null look leaves the routine untouched.
		/// </summary>
		private static void Postfix(EndScreen __instance, CustomizationOption cosmetic, ref IEnumerator __result)
		{
			FinalAscentUnlockPopups.Look look = FinalAscentUnlockPopups.LookOf(cosmetic);
			if (look != null) __result = Dressed(__result, __instance, look);
		}

		private sealed class Dark
		{
			/// <summary>
			/// Zeroes the title's character width adjustment and saves the old value. It saves the
			/// original colour of each child Graphic except the icon, the name label, "BG",
			/// "Shadow" and anything under the next button. With light set, only the width change
			/// happens and _saved stays empty.
			/// </summary>
			internal Dark(EndScreen screen, TMP_Text name, bool light)
			{
				this._title = screen.cosmeticUnlockTitle;
				if (this._title != null)
				{
					this._squeeze = this._title.characterWidthAdjustment;
					this._title.characterWidthAdjustment = 0f;
				}
				if (screen.cosmeticUnlockObject == null || light)
					return;
				Transform keep = screen.cosmeticNextButton != null ? screen.cosmeticNextButton.transform : null;
				foreach (Graphic g in screen.cosmeticUnlockObject.GetComponentsInChildren<Graphic>(true))
				{
					if (g == null || g == screen.cosmeticUnlockIcon || g == name || g.name == "BG" || g.name == "Shadow")
						continue;
					if (keep != null && g.transform.IsChildOf(keep)) continue;
					this._saved.Add(new KeyValuePair<Graphic, Color>(g, g.color));
				}
				this.Keep();
			}

			/// <summary>
			/// Reapplied on every step so the colours hold even if other code resets them; the
			/// current alpha is kept so fades still work, e.g. a Border at alpha 0.5 becomes Line
			/// at 0.5.
			/// </summary>
			internal void Keep()
			{
				foreach (KeyValuePair<Graphic, Color> item in this._saved)
				{
					if (item.Key == null) continue;
					Color want = item.Key is TMP_Text ? Chalk : item.Key.name == "Border" ? Line : Card;
					want.a = item.Key.color.a;
					// Skipping equal colours avoids reassigning, and so re-dirtying, every graphic
					// on each frame.
					if (item.Key.color != want) item.Key.color = want;
				}
			}

			internal void Off()
			{
				foreach (KeyValuePair<Graphic, Color> item in this._saved)
				{
					if (item.Key != null) item.Key.color = item.Value;
				}
				if (this._title != null) this._title.characterWidthAdjustment = this._squeeze;
			}

			private static readonly Color Card = new Color(0.114f, 0.137f, 0.216f, 1f);
			private static readonly Color Line = new Color(0.360f, 0.410f, 0.550f, 1f);
			private static readonly Color Chalk = new Color(0.933f, 0.941f, 0.965f, 1f);
			private readonly TMP_Text _title;
			private readonly float _squeeze;
			private readonly List<KeyValuePair<Graphic, Color>> _saved = new List<KeyValuePair<Graphic, Color>>();
		}

		/// <summary>
		/// Setup waits until the first MoveNext returns true; if inner yields nothing, no setup
		/// happens and finally only resets the icon.
		/// </summary>
		private static IEnumerator Dressed(IEnumerator inner, EndScreen screen, FinalAscentUnlockPopups.Look look)
		{
			Dark dark = null;
			TextMeshProUGUI name = null;
			try
			{
				while (inner.MoveNext())
				{
					// dark doubles as the once-only flag, and a null screen means setup never
					// runs.
					if (dark == null && screen != null)
					{
						FinalAscentBadgeSash.Dump(screen.cosmeticUnlockObject != null ? screen.cosmeticUnlockObject.transform : null, "Freischalt-Fenster");
						if (screen.cosmeticUnlockTitle != null) screen.cosmeticUnlockTitle.text = FinalAscentText.Get(look.Title);
						if (look.Name) name = NameLabel(screen, look.Style);
						if (look.Tint.HasValue && screen.cosmeticUnlockIcon != null) screen.cosmeticUnlockIcon.color = look.Tint.Value;
						dark = new Dark(screen, name, look.Light);
					}
					if (dark != null) dark.Keep();
					if (name != null) AscentTitle.PaintLive(name, look.Style);
					yield return inner.Current;
				}
			}
			finally
			{
				// The finally block runs when the loop ends or the enumerator is disposed; the
				// icon is re-enabled and set to white even when no tint was applied.
				if (dark != null) dark.Off();
				if (name != null) UnityEngine.Object.Destroy(name.gameObject);
				if (screen != null && screen.cosmeticUnlockIcon != null)
				{
					screen.cosmeticUnlockIcon.enabled = true;
					screen.cosmeticUnlockIcon.color = Color.white;
				}
			}
		}

		private static TextMeshProUGUI NameLabel(EndScreen screen, NameStyle style)
		{
			RawImage icon = screen.cosmeticUnlockIcon;
			TMP_Text title = screen.cosmeticUnlockTitle;
			// Returns null without hiding the icon, so Dressed then skips painting and destroying
			// a label.
			if (icon == null || title == null) return null;
			GameObject go = new GameObject("FA_UnlockName", new Type[] { typeof(RectTransform) });
			// Placed under the icon's parent with the icon's anchors, pivot and position, and
			// ignoring layout, so it sits exactly where the icon was.
			go.transform.SetParent(icon.transform.parent, false);
			go.AddComponent<LayoutElement>().ignoreLayout = true;
			RectTransform rt = (RectTransform)go.transform;
			RectTransform ir = icon.rectTransform;
			rt.anchorMin = ir.anchorMin; rt.anchorMax = ir.anchorMax;
			rt.pivot = ir.pivot; rt.anchoredPosition = ir.anchoredPosition;
			RectTransform parent = icon.transform.parent as RectTransform;
			// E.g. a parent 500 wide gives a label 400 wide; a parent of 120 or narrower gives a
			// fixed 200.
			float width = parent != null && parent.rect.width > 120f ? parent.rect.width * 0.80f : 200f;
			rt.sizeDelta = new Vector2(width, ir.rect.height * 0.70f);

			TextMeshProUGUI tmp = go.AddComponent<TextMeshProUGUI>();
			tmp.font = title.font;
			// Capped at the title's size, or its autosize maximum, the label shrinks down to 10 to
			// fit on one line.
			float size = title.enableAutoSizing ? title.fontSizeMax : title.fontSize;
			tmp.fontSize = size; tmp.enableAutoSizing = true;
			tmp.fontSizeMin = 10f; tmp.fontSizeMax = size;
			tmp.alignment = TextAlignmentOptions.Center;
			tmp.textWrappingMode = TextWrappingModes.NoWrap;
			tmp.raycastTarget = false;
			tmp.color = Color.white;
			Character c = Character.localCharacter;
			// Uses the local character's name, falling back to the Photon nickname when it is
			// missing or empty.
			tmp.text = c != null && !string.IsNullOrEmpty(c.characterName) ? c.characterName : PhotonNetwork.NickName;
			// The icon is hidden so the label replaces it; Dressed's finally block turns it back
			// on.
			icon.enabled = false;
			AscentTitle.Paint(tmp, style);
			return tmp;
		}
	}

}
