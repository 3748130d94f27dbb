using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

namespace TrueFinalAscent;

/// <summary>
/// The indicator, and only that: small, sharp arcs at the edge of the screen, each gone in a
/// fraction of a second.
/// </summary>
internal static class FinalAscentThunderSparks
{
	private static readonly Color Blue = new(0.72f, 0.88f, 1f, 1f);
	private static readonly Color Gold = new(1f, 0.88f, 0.42f, 1f);
	private const float Margin = 100f;
	private static Canvas _canvas;
	private static RectTransform _root;
	private static Sprite _glow;
	private static readonly List<Piece> Live = new();
	private static readonly Stack<Image> Spare = new();
	private static float _next;

	/// <summary>Every frame the warning's on: maybe an arc, maybe none. Nothing new once it's not.</summary>
	internal static void Tick(float remaining, bool mega, bool gentle)
	{
		// Fading runs even once the warning is off, so arcs already on screen still finish and
		// return to the pool.
		Fade();
		if (remaining <= 0f || Time.time < _next) return;
		// Gaps and jitter: if it flickered in step it would just be strobing.
		_next = Time.time + (gentle ? UnityEngine.Random.Range(0.22f, 0.4f) : UnityEngine.Random.Range(0.04f, 0.1f));
		if (!Ensure()) return;
		// Strength follows the last second of warning: 0.5 s left gives half alpha, halved again
		// in gentle mode.
		var strength = Mathf.Clamp01(remaining) * (gentle ? 0.5f : 1f);
		Arc(mega ? Gold : Blue, strength);
	}

	/// <summary>One arc: a glow at the edge, then a few jagged segments wandering off from it.</summary>
	private static void Arc(Color ink, float strength)
	{
		var d = _root.rect.size;
		var from = UnityEngine.Random.Range(0, 4);
		var at = UnityEngine.Random.Range(0f, Margin);
		Vector2 point;
		float heading;
		switch (from)
		{
			// Edges in order bottom, top, left, right; the start point sits within Margin of that
			// edge, with heading pointing inward.
			case 0: point = new Vector2(UnityEngine.Random.Range(0f, d.x), at); heading = 0f; break;
			case 1: point = new Vector2(UnityEngine.Random.Range(0f, d.x), d.y - at); heading = 180f; break;
			case 2: point = new Vector2(at, UnityEngine.Random.Range(0f, d.y)); heading = 90f; break;
			default: point = new Vector2(d.x - at, UnityEngine.Random.Range(0f, d.y)); heading = 270f; break;
		}
		// Half the arcs are flipped 180°, so they run along and off the screen edge instead of
		// inward.
		heading += UnityEngine.Random.Range(-35f, 35f) + (UnityEngine.Random.value < 0.5f ? 0f : 180f);
		var life = UnityEngine.Random.Range(0.12f, 0.26f);
		var flash = UnityEngine.Random.Range(45f, 95f);
		// The glow lasts 1.5× the arc's life and at 45% of its strength, so it lingers dimmer
		// behind the segments.
		Place(point, flash, flash, 0f, ink, strength * 0.45f, life * 1.5f, true);
		var length = UnityEngine.Random.Range(4, 8);
		for (var i = 0; i < length; i++)
		{
			var seg = UnityEngine.Random.Range(24f, 60f);
			Place(point, seg, UnityEngine.Random.Range(3f, 5.5f), heading, ink, strength, life, false);
			point += new Vector2(Mathf.Cos(heading * Mathf.Deg2Rad), Mathf.Sin(heading * Mathf.Deg2Rad)) * seg;
			heading += UnityEngine.Random.Range(-55f, 55f);
		}
	}

	private static void Place(Vector2 at, float width, float height, float angle, Color ink, float alpha,
		float life, bool glow)
	{
		var spark = Spare.Count > 0 ? Spare.Pop() : Make();
		var rt = spark.rectTransform;
		// Segments pivot on their left end so each starts where the previous one ended and points
		// along its angle.
		rt.pivot = glow ? new Vector2(0.5f, 0.5f) : new Vector2(0f, 0.5f);
		rt.anchoredPosition = at;
		rt.sizeDelta = new Vector2(width, height);
		rt.localEulerAngles = new Vector3(0f, 0f, angle);
		// A null sprite makes the Image draw a solid rectangle, which is what the segments use.
		spark.sprite = glow ? _glow : null;
		spark.gameObject.SetActive(true);
		var piece = new Piece { Image = spark, Born = Time.time, Life = life, Alpha = alpha, Ink = ink };
		Paint(piece, 0f);
		Live.Add(piece);
	}

	private static void Fade()
	{
		for (var i = Live.Count - 1; i >= 0; i--)
		{
			var piece = Live[i];
			var t = (Time.time - piece.Born) / piece.Life;
			// An image destroyed elsewhere is dropped from Live and not put back into the pool.
			if (piece.Image == null || t >= 1f)
			{
				if (piece.Image != null)
				{
					piece.Image.gameObject.SetActive(false);
					Spare.Push(piece.Image);
				}
				Live.RemoveAt(i);
				continue;
			}
			Paint(piece, t);
		}
	}

	private static void Paint(Piece piece, float t)
	{
		var colored = piece.Ink;
		// The odd arc drops out for a frame: bolts don't burn at a steady light level.
		colored.a = piece.Alpha * (1f - t) * (UnityEngine.Random.value < 0.15f ? 0.4f : 1f);
		piece.Image.color = colored;
	}

	/// <summary>A fresh spark image, anchored at the bottom-left corner; used ones go back to the spare stack.</summary>
	private static Image Make()
	{
		var go = new GameObject("Spark", typeof(RectTransform));
		go.transform.SetParent(_root, false);
		var rt = go.GetComponent<RectTransform>();
		// Bottom-left anchors make anchoredPosition match the root's rect coordinates that Arc
		// picks from.
		rt.anchorMin = rt.anchorMax = Vector2.zero;
		var it = go.AddComponent<Image>();
		it.raycastTarget = false;
		return it;
	}

	private static bool Ensure()
	{
		// A canvas lost on scene change or destroyed fails this check and is rebuilt, and the
		// pools that held its children are cleared.
		if (_canvas != null) return true;
		var go = new GameObject("FA_ThunderSparks");
		UnityEngine.Object.DontDestroyOnLoad(go);
		_canvas = go.AddComponent<Canvas>();
		_canvas.renderMode = RenderMode.ScreenSpaceOverlay;
		// A high sorting order draws the sparks above other overlay canvases with lower orders.
		_canvas.sortingOrder = 30990;
		var scaler = go.AddComponent<CanvasScaler>();
		scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
		scaler.referenceResolution = new Vector2(1920f, 1080f);
		scaler.matchWidthOrHeight = 0.5f;
		_root = go.GetComponent<RectTransform>();
		_glow = Glow();
		Live.Clear();
		Spare.Clear();
		return true;
	}

	/// <summary>The bright middle of the arc: a white dot that fades to nothing at its edge.</summary>
	private static Sprite Glow()
	{
		const int size = 32;
		var texture = new Texture2D(size, size, TextureFormat.RGBA32, false);
		for (var y = 0; y < size; y++)
		for (var x = 0; x < size; x++)
		{
			var dx = (x + 0.5f) / size * 2f - 1f;
			var dy = (y + 0.5f) / size * 2f - 1f;
			// Alpha is the squared falloff from the centre: 1 at the middle, 0 at and beyond the
			// inscribed circle.
			var edge = Mathf.Clamp01(1f - Mathf.Sqrt(dx * dx + dy * dy));
			texture.SetPixel(x, y, new Color(1f, 1f, 1f, edge * edge));
		}
		texture.Apply();
		return Sprite.Create(texture, new Rect(0f, 0f, size, size), new Vector2(0.5f, 0.5f));
	}

	private sealed class Piece
	{
		internal Image Image;
		internal float Born;
		internal float Life;
		internal float Alpha;
		internal Color Ink;
	}
}
