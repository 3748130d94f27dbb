using System;
using System.Collections.Generic;
using Photon.Pun;
using UnityEngine;

namespace TrueFinalAscent;

/// <summary>
/// The strike itself: a bright bolt from the sky onto a point, the forks it throws off, a flash
/// of light, a ring of sparks. Drawn with LineRenderers.
/// </summary>
internal static class FinalAscentThunderBolt
{
	/// <summary>How far up the bolt starts.</summary>
	private const float SkyMeters = 190f;

	/// <summary>
	/// Widths are multiplied by MegaWidth for a mega strike, so a mega core is 0.32 × 2.4 ≈ 0.77.
	/// </summary>
	private const float CoreWidth = 0.32f;
	private const float HaloWidth = 1.5f;
	/// <summary>
	/// Seconds from Born; Tick destroys the bolt at this age, so Flicker's tail past 0.85 s is
	/// never shown.
	/// </summary>
	private const float Lifetime = 0.85f;
	private const float MegaWidth = 2.4f;
	private static Material _glow;
	private static bool _looked;
	private static readonly Color Core = new(1f, 1f, 1f, 1f);
	private static readonly Color Halo = new(0.68f, 0.8f, 1f, 0.32f);
	private static readonly Color Arc = new(0.62f, 0.82f, 1f, 0.5f);
	private static readonly Color MegaCore = new(1f, 0.98f, 0.82f, 1f);
	private static readonly Color MegaHalo = new(1f, 0.82f, 0.25f, 0.42f);
	private static readonly Color MegaArc = new(1f, 0.85f, 0.2f, 0.6f);

	private static readonly List<Bolt> Bolts = new();
	private static readonly List<Crackle> Crackles = new();

	/// <summary>
	/// Sizes below are written in meters and converted to game units here.
	/// </summary>
	private static float Units(float meters) => meters / CharacterStats.unitsToMeters;

	/// <summary>The bolt itself, where it lands.</summary>
	internal static void Strike(Vector3 point, int seed, bool mega)
	{
		var glow = Glow();
		if (glow == null) return;
		// Every random draw in Strike comes from this one generator in a fixed order; reordering
		// or adding draws breaks agreement between clients that share the seed.
		var dice = new System.Random(seed);
		var bolt = new Bolt { Point = point, Born = Time.time, Mega = mega };
		bolt.Root = new GameObject("FA_ThunderBolt");

		var core = mega ? MegaCore : Core;
		var halo = mega ? MegaHalo : Halo;
		var thick = mega ? MegaWidth : 1f;

		// The trunk, with its glow line behind a shade wider.
		var top = point + new Vector3(Signed(dice) * Units(25f), Units(SkyMeters), Signed(dice) * Units(25f));
		// Depth 6 doubles segments six times: 2 points grow to 65.
		var trunk = Jag(dice, top, point, 0.32f, 6);
		var fallen = Vector3.Distance(top, point);
		Line(bolt, trunk, HaloWidth * thick, halo);
		Line(bolt, trunk, CoreWidth * thick, core);

		// The branch forks thinner and shorter than the one it leaves off.
		var forks = mega ? 4 + dice.Next(3) : 2 + dice.Next(3);
		for (var i = 0; i < forks; i++)
		{
			// Forks leave from between 10% and 65% down the trunk, never from its very top or tip.
			var from = trunk[(int)(trunk.Count * (0.1f + 0.55f * (float)dice.NextDouble()))];
			// IndexOf finds the first matching point; the Min keeps the last point from indexing
			// past the end.
			var fwd = (trunk[Mathf.Min(trunk.Count - 1, trunk.IndexOf(from) + 1)] - from).normalized;
			var spread = Vector3.Cross(fwd, Vector3.up).normalized * Signed(dice);
			// A fork runs 10% to 30% as long as the whole bolt fell, angled between the trunk's
			// direction and sideways.
			var to = from + (fwd * 0.6f + spread * 0.8f).normalized * fallen * (0.1f + 0.2f * (float)dice.NextDouble());
			var fork = Jag(dice, from, to, 0.4f, 4);
			Line(bolt, fork, HaloWidth * 0.45f * thick, halo);
			Line(bolt, fork, CoreWidth * 0.45f * thick, core);
		}

		// The spray the bolt ignites where it lands, each bit its own little line.
		var sparks = mega ? 24 : 10;
		for (var i = 0; i < sparks; i++)
		{
			var dir = new Vector3(Signed(dice), 0.3f + (float)dice.NextDouble(), Signed(dice)).normalized;
			// Sparks get their two positions each frame in Tick; only their count is set here.
			var part = Make(bolt.Root, "Spark", glow, mega ? 0.1f : 0.06f, core);
			part.positionCount = 2;
			bolt.Sparks.Add(part);
			bolt.SparkDirs.Add(dir);
		}

		// It lights up the sky for a moment, too.
		var farm = new GameObject("Lamp");
		farm.transform.SetParent(bolt.Root.transform, false);
		farm.transform.position = point + Vector3.up * Units(2.5f);
		bolt.Lamp = farm.AddComponent<Light>();
		bolt.Lamp.type = LightType.Point;
		bolt.Lamp.range = Units(mega ? 110f : 70f);
		bolt.Lamp.color = mega ? new Color(1f, 0.9f, 0.6f) : new Color(0.8f, 0.88f, 1f);
		bolt.Lamp.shadows = LightShadows.None;
		// Starts dark; Tick drives the intensity from Flicker on the first frame.
		bolt.Lamp.intensity = 0f;

		Bolts.Add(bolt);
	}

	private static void Line(Bolt bolt, List<Vector3> points, float width, Color ink)
	{
		// Strike has already checked Glow is non-null, and Glow caches, so this returns the same
		// material.
		var line = Make(bolt.Root, "Line", Glow(), width, ink);
		line.positionCount = points.Count;
		line.SetPositions(points.ToArray());
		bolt.Lines.Add(line);
		bolt.Widths.Add(width);
		bolt.Inks.Add(ink);
	}

	/// <summary>One glowing line, billboarded toward the camera.</summary>
	private static LineRenderer Make(GameObject root, string name, Material glow, float width, Color ink)
	{
		var go = new GameObject(name);
		go.transform.SetParent(root.transform, false);
		var line = go.AddComponent<LineRenderer>();
		line.sharedMaterial = glow;
		line.useWorldSpace = true;
		line.widthMultiplier = width;
		line.startColor = line.endColor = ink;
		line.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
		line.receiveShadows = false;
		// View alignment keeps the thin lines facing the camera from any angle.
		line.alignment = LineAlignment.View;
		line.numCapVertices = 2;
		return line;
	}

	/// <summary>A jagged path between two points: every midpoint kicked off by a bit of rng.</summary>
	private static List<Vector3> Jag(System.Random dice, Vector3 from, Vector3 to, float rough, int depth)
	{
		var points = new List<Vector3> { from, to };
		for (var level = 0; level < depth; level++)
		{
			var grown = new List<Vector3>(points.Count * 2);
			for (var i = 0; i < points.Count - 1; i++)
			{
				var a = points[i];
				var b = points[i + 1];
				var span = b - a;
				// Crossing with a random vector gives a random perpendicular; if the two happen to
				// be parallel the result is zero and that midpoint stays straight.
				var side = Vector3.Cross(span, new Vector3(Signed(dice), Signed(dice), Signed(dice))).normalized;
				grown.Add(a);
				grown.Add((a + b) * 0.5f + side * span.magnitude * rough * Signed(dice));
			}
			grown.Add(points[points.Count - 1]);
			points = grown;
		}
		return points;
	}

	/// <summary>
	/// Uniform in [-1, 1).
	/// </summary>
	private static float Signed(System.Random dice) => (float)dice.NextDouble() * 2f - 1f;

	/// <summary>The crackle on whoever's about to be hit: little arcs off the body and a flicker, for as long as the warning lasts.</summary>
	internal static void Warn(Character who, float seconds, bool mega)
	{
		var glow = Glow();
		if (glow == null || who == null) return;
		// Until is set from the current time; a crackle whose character is destroyed is dropped
		// early by Tick.
		var crackle = new Crackle { Who = who, Until = Time.time + seconds };
		crackle.Root = new GameObject("FA_ThunderCrackle");
		for (var i = 0; i < 3; i++)
		{
			var arc = Make(crackle.Root, "Arc", glow, 0.02f, mega ? MegaArc : Arc);
			arc.positionCount = 5;
			crackle.Arcs.Add(arc);
		}
		Crackles.Add(crackle);
	}

	/// <summary>Every bolt and crackle: the flash snapping, the sparks flying and fading, the light dying.</summary>
	internal static void Tick()
	{
		// Photosensitive mode dims the flash, slows the crackle and switches Flicker to a single
		// smooth falloff.
		var gentle = FinalAscentThunder.Photosensitive;

		// Backwards, so a bolt that's done gets removed without skipping the ones behind it.
		for (var i = Bolts.Count - 1; i >= 0; i--)
		{
			var bolt = Bolts[i];
			var age = Time.time - bolt.Born;
			if (age >= Lifetime || bolt.Root == null)
			{
				if (bolt.Root != null) UnityEngine.Object.Destroy(bolt.Root);
				Bolts.RemoveAt(i);
				continue;
			}

			// The whole thing flickers, not fades — a bolt that fades isn't lightning.
			var flash = Flicker(age, gentle) * (gentle ? 0.6f : 1f);
			for (var j = 0; j < bolt.Lines.Count; j++)
			{
				var ink = bolt.Inks[j];
				ink.a *= flash;
				bolt.Lines[j].startColor = bolt.Lines[j].endColor = ink;
				// Lines shrink to 60% width at the flash's dim steps rather than disappearing.
				bolt.Lines[j].widthMultiplier = bolt.Widths[j] * (0.6f + 0.4f * flash);
			}

			// The sparks fly out and drop, and run out of gas well before the flash does.
			var t = Mathf.Clamp01(age / 0.3f);
			var scale = bolt.Mega ? 2.5f : 1f;
			for (var j = 0; j < bolt.Sparks.Count; j++)
			{
				var dir = bolt.SparkDirs[j];
				var fly = bolt.Point + dir * Units((0.2f + 3.5f * t) * scale);
				var drag = bolt.Point + dir * Units((0.2f + 2.5f * t) * scale);
				bolt.Sparks[j].SetPosition(0, drag);
				bolt.Sparks[j].SetPosition(1, fly);
				var ink = bolt.Mega ? MegaCore : Core;
				ink.a = 1f - t;
				bolt.Sparks[j].startColor = bolt.Sparks[j].endColor = ink;
			}

			if (bolt.Lamp != null) bolt.Lamp.intensity = (gentle ? 2.5f : 7f) * (bolt.Mega ? 1.8f : 1f) * flash;
		}

		for (var i = Crackles.Count - 1; i >= 0; i--)
		{
			var crackle = Crackles[i];
			if (Time.time >= crackle.Until || crackle.Who == null || crackle.Root == null)
			{
				if (crackle.Root != null) UnityEngine.Object.Destroy(crackle.Root);
				Crackles.RemoveAt(i);
				continue;
			}
			// Arcs are only re-rolled every 0.08 s (0.18 s gentle), not every frame.
			if (Time.time < crackle.Next) continue;
			crackle.Next = Time.time + (gentle ? 0.18f : 0.08f);

			// Re-rolled arcs, twitching between rolls so it crackles instead of sitting still.
			var origin = crackle.Who.Center + Vector3.up * Units(0.7f);
			foreach (var arc in crackle.Arcs)
			{
				var from = origin + UnityEngine.Random.onUnitSphere * Units(0.38f);
				var to = origin + UnityEngine.Random.onUnitSphere * Units(0.46f);
				for (var p = 0; p < 5; p++)
				{
					arc.SetPosition(p, Vector3.Lerp(from, to, p / 4f)
						+ UnityEngine.Random.insideUnitSphere * Units(0.05f));
				}
				// About 40% of arcs are hidden on each roll, which is what makes it flicker.
				arc.enabled = UnityEngine.Random.value < 0.6f;
			}
		}
	}

	/// <summary>The strike flickers — bright, duller, brighter again, then bleeds out. Stepped, not eased: lightning doesn't fade evenly.</summary>
	internal static float Flicker(float age, bool gentle)
	{
		if (age < 0f) return 0f;
		// One long easing, with no step and nothing left dark while it's on.
		if (gentle) return age < 0.2f ? 1f : Mathf.Clamp01(1f - (age - 0.2f) / 0.5f);
		// Normal mode: full 0.07 s, dip to 0.1, full again until 0.22, 0.35, 0.9 until 0.36, then
		// a 0.45 s fall from 0.9 to zero at 0.81 s.
		if (age < 0.07f) return 1f;
		if (age < 0.11f) return 0.1f;
		if (age < 0.22f) return 1f;
		if (age < 0.26f) return 0.35f;
		if (age < 0.36f) return 0.9f;
		return Mathf.Clamp01(1f - (age - 0.36f) / 0.45f) * 0.9f;
	}

	/// <summary>The first of a few stock unlit shaders that exists, looked up only once.</summary>
	private static Material Glow()
	{
		// _looked stops the shader search from repeating every call when none was found; Strike
		// and Warn then do nothing.
		if (_glow != null || _looked) return _glow;
		_looked = true;
		foreach (var path in new[] { "Sprites/Default", "UI/Default", "Universal Render Pipeline/Particles/Unlit",
			"Universal Render Pipeline/Unlit" })
		{
			var found = Shader.Find(path);
			if (found == null) continue;
			_glow = new Material(found) { name = "FA_ThunderGlow" };
			return _glow;
		}
		return null;
	}

	private sealed class Bolt
	{
		internal GameObject Root;
		internal Light Lamp;
		internal Vector3 Point;
		internal float Born;
		internal bool Mega;
		internal readonly List<LineRenderer> Lines = new();
		internal readonly List<float> Widths = new();
		internal readonly List<Color> Inks = new();
		internal readonly List<Vector3> SparkDirs = new();
		internal readonly List<LineRenderer> Sparks = new();
	}

	private sealed class Crackle
	{
		internal Character Who;
		internal float Until;
		internal float Next;
		internal GameObject Root;
		internal readonly List<LineRenderer> Arcs = new();
	}
}
