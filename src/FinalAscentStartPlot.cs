/*
 * Abstract base for one start-camp plot: subclasses supply the terrain (height, mesh height with
 * normal, lowest point under a disc, laid area, front line and fill), and this class builds
 * placement logic on top of those answers. ZoneAt classifies a ground point into a StartZone from
 * the Anchor, the bounds Z0/Zf/Left/Right and the subclass front line, while HullGap, InFanSector
 * and the Spots checks decide whether a spot may be used. Roll derives repeatable random values
 * from Seed, and Put copies a source object under Group, posing and recording it, after
 * FinalAscentStartBudget allows its kind.
 */
namespace TrueFinalAscent;

internal abstract class FinalAscentStartPlot
{
	/// <summary>
	/// Every Roll mixes this seed with a salt and an index, so the same three inputs always give
	/// the same value.
	/// </summary>
	internal uint Seed;
	internal UnityEngine.Transform Holder;
	internal UnityEngine.Transform Group;
	/// <summary>
	/// MaterialNamed searches under this instance's Root; when it is null the lookup gets a null
	/// root.
	/// </summary>
	internal ChainInstance Place;
	internal FinalAscentStartStyle Style;
	internal UnityEngine.Vector3 Anchor;
	internal float Floor;
	internal float Zf;
	/// <summary>
	/// ZoneAt uses Z0 as the back edge (the Back band is the first 36 units past it) and Zf as the
	/// far limit of the path edge and the Front band.
	/// </summary>
	internal float Z0;
	/// <summary>
	/// ZoneAt puts the Berm band within 42 units inside Left and inside Right.
	/// </summary>
	internal float Left;
	internal float Right;
	/// <summary>A foot camp: the plot has no back band (the skyline rows behind the camp are left out).</summary>
	internal bool NoBack;
	/// <summary>The plot is a foot camp at the bottom of a descent.</summary>
	internal bool AtFoot;
	/// <summary>Nothing is laid or placed short of this z (a foot camp's dive line); no limit by default.</summary>
	internal float DiveZ = float.NegativeInfinity;
	/// <summary>
	/// When null, IsFree and IsClearOfBig report every spot open and Reserve records nothing.
	/// </summary>
	internal FinalAscentStartSpots Spots;
	/// <summary>
	/// When set, Put records every piece it places, so placements can be compared between runs.
	/// </summary>
	internal FinalAscentStartCamp.StartPrint Print;
	internal const float BedReach = 30f;
	internal const float RingReach = 45f;
	internal const float PathFrom = 20f;
	internal const float PathEdge = 18f;
	internal const float BackDepth = 36f;
	internal const float BermWidth = 42f;
	internal const float FrontDepth = 30f;
	internal UnityEngine.Vector2 HullMin;
	internal UnityEngine.Vector2 HullMax;
	/// <summary>
	/// HullGap reads each entry as a rectangle: x and y are its minimum x and z, z and w its
	/// maximum x and z.
	/// </summary>
	internal UnityEngine.Vector4[] HullParts;

	internal abstract float Height(float x, float z);

	internal abstract float MeshHeight(float x, float z, out UnityEngine.Vector3 normal);

	internal abstract float Lowest(float x, float z, float r);

	internal abstract bool Laid(float x, float z);

	internal abstract float FrontAt(float x);

	internal abstract float FillHeight(float x, float z);

	/// <summary>
	/// These four defaults describe a plot with no fill: fill starts at infinity, mesh and lowest
	/// answers are NaN and no fill spot is free.
	/// </summary>
	internal virtual float FillStart(float x)
	{
		return System.Single.PositiveInfinity;
	}

	internal virtual float FillMesh(float x, float z, out UnityEngine.Vector3 normal)
	{
		normal = UnityEngine.Vector3.up;
		return System.Single.NaN;
	}

	internal virtual float FillLowest(float x, float z, float r)
	{
		return System.Single.NaN;
	}

	internal virtual bool FillFree(float x, float z, float r)
	{
		return false;
	}

	/// <summary>
	/// By default the path runs straight along the Anchor's x.
	/// </summary>
	internal virtual float PathX(float z)
	{
		return Anchor.x;
	}

	/// <summary>
	/// Checks run in order and the first match wins, so a point past the front is Fill even inside
	/// the bed circle. Example with Anchor (0,0): (10,10) gives 200 ≤ 900, Bed; (0,40) with Zf 100
	/// and PathX 0 is a PathEdge.
	/// </summary>
	internal StartZone ZoneAt(float x, float z)
	{
		if (z > FrontAt(x))
		{
			return StartZone.Fill;
		}
		float dx = x - Anchor.x;
		float dz = z - Anchor.z;
		float around = dx * dx + dz * dz;
		if (around <= 30f * 30f)
		{
			return StartZone.Bed;
		}
		if (z >= Anchor.z + 20f && z <= Zf && UnityEngine.Mathf.Abs(x - PathX(z)) < 18f)
		{
			return StartZone.PathEdge;
		}
		if (z < Z0 + 36f)
		{
			return StartZone.Back;
		}
		if (x <= Left + 42f || x >= Right - 42f)
		{
			return StartZone.Berm;
		}
		if (z >= Zf - 30f)
		{
			return StartZone.Front;
		}
		return around <= 45f * 45f ? StartZone.Ring : StartZone.Field;
	}

	/// <summary>
	/// Returns the distance to the nearest rectangle, zero inside one. Example: rectangle
	/// (0,0,10,10) and point (13,14) give ox 3, oz 4, so 5. With no parts it returns MaxValue,
	/// which counts as far from everything.
	/// </summary>
	internal float HullGap(float x, float z)
	{
		if (HullParts == null || HullParts.Length == 0)
		{
			return System.Single.MaxValue;
		}
		float least = System.Single.MaxValue;
		foreach (UnityEngine.Vector4 part in HullParts)
		{
			float ox = UnityEngine.Mathf.Max(UnityEngine.Mathf.Max(part.x - x, 0f), x - part.z);
			float oz = UnityEngine.Mathf.Max(UnityEngine.Mathf.Max(part.y - z, 0f), z - part.w);
			least = UnityEngine.Mathf.Min(least, ox * ox + oz * oz);
		}
		return UnityEngine.Mathf.Sqrt(least);
	}

	/// <summary>
	/// Tests whether a disc of radius r reaches a wedge opening toward +z from the Anchor, from 2
	/// units behind it to reach ahead, widening by one unit of x per unit of z.
	/// </summary>
	internal bool InFanSector(float x, float z, float r, float reach)
	{
		float dx = x - Anchor.x;
		float dz = z - Anchor.z;
		// The negated comparisons make a NaN input fail the test.
		if (!(dz + r > -2f) || !(dz - r < reach))
		{
			return false;
		}
		return UnityEngine.Mathf.Abs(dx) - r < dz + 4f;
	}

	/// <summary>
	/// Returns the angle in degrees to tilt about axis so a piece leans toward the ground normal,
	/// scaled by the look's UpToNormal share.
	/// </summary>
	internal float NormalTilt(FinalAscentSummitScree.Look look, UnityEngine.Vector3 normal, out UnityEngine.Vector3 axis)
	{
		axis = UnityEngine.Vector3.right;
		float wanted = FinalAscentStartPool.UpToNormal(look);
		float magnitude = UnityEngine.Mathf.Sqrt(normal.x * normal.x + normal.y * normal.y + normal.z * normal.z);
		float ring = UnityEngine.Mathf.Sqrt(normal.x * normal.x + normal.z * normal.z);
		// A zero normal or one nearly straight up has no usable horizontal part, so no tilt is
		// given and axis stays right.
		if (wanted <= 0f || magnitude < 0.000001f || ring < 0.0001f * magnitude)
		{
			return 0f;
		}
		// A horizontal axis perpendicular to the normal's horizontal part; turning about it leans
		// up toward the normal.
		axis = new UnityEngine.Vector3(normal.z / ring, 0f, -normal.x / ring);
		float c = UnityEngine.Mathf.Clamp01(normal.y / magnitude);
		// A polynomial approximation of the arccosine of c, so fullTilt is the slope angle between
		// the normal and up.
		float asin = 1.5707288f + c * (-0.21211440f + c * (0.07426100f - 0.01872930f * c));
		float fullTilt = UnityEngine.Mathf.Sqrt(1f - c) * asin * (180f / UnityEngine.Mathf.PI);
		// Rounds to quarter degrees: share 0.5 of 30.1 gives 60.2, rounded 60, times 0.25 is 15.
		return UnityEngine.Mathf.RoundToInt(wanted * fullTilt * 4f) * 0.25f;
	}

	internal bool IsFree(float x, float z, float r, bool rock)
	{
		if (Spots != null)
		{
			return !Spots.Crowded(x, z, r, rock);
		}
		return true;
	}

	internal bool IsClearOfBig(float x, float z, float r, float minRadius)
	{
		if (Spots != null)
		{
			return !Spots.Blocked(x, z, r, minRadius);
		}
		return true;
	}

	/// <summary>
	/// The why text is not stored; the spot is always marked Hard.
	/// </summary>
	internal void Reserve(float x, float z, float r, bool rock, string why)
	{
		if (Spots != null)
		{
			Spots.Add(new FinalAscentStartCamp.Spot
			{
				X = x,
				Z = z,
				R = r,
				Rock = rock,
				Hard = true
			});
		}
	}

	internal float Roll(uint salt, int t, int k)
	{
		return FinalAscentSummitScree.Roll(FinalAscentSummitScree.Mix(Seed, salt, (uint)t), k);
	}

	internal UnityEngine.GameObject Put(UnityEngine.GameObject source, string name, UnityEngine.Vector3 at, float yaw, float tilt, UnityEngine.Vector3 tiltAxis, float scale, StartKeep keep, bool solid, bool shadow, string material, string kind, char section)
	{
		return Put(source, name, at, yaw, tilt, tiltAxis, UnityEngine.Quaternion.identity, scale, keep, solid, shadow, material, kind, section);
	}

	/// <summary>
	/// Returns null when the source or Group is missing, the budget refuses the kind or the copy
	/// fails; nothing is counted in those cases.
	/// </summary>
	internal UnityEngine.GameObject Put(UnityEngine.GameObject source, string name, UnityEngine.Vector3 at, float yaw, float tilt, UnityEngine.Vector3 tiltAxis, UnityEngine.Quaternion face, float scale, StartKeep keep, bool solid, bool shadow, string material, string kind, char section)
	{
		if (source == null || Group == null || !FinalAscentStartBudget.Allow(kind))
		{
			return null;
		}
		UnityEngine.GameObject piece = FinalAscentStartCopy.Make(source, Group, name, keep, solid, shadow);
		if (piece == null)
		{
			return null;
		}
		// Yaw turns about world up first, the tilt then leans that result about a world axis, face
		// turns in the piece's own frame and the source's own turn is applied last.
		UnityEngine.Quaternion aim = UnityEngine.Quaternion.Euler(0f, yaw, 0f);
		if (tilt != 0f && tiltAxis.sqrMagnitude > 0f)
		{
			aim = UnityEngine.Quaternion.AngleAxis(tilt, tiltAxis) * aim;
		}
		// An identity face has zero x, y and z, so it neither steers the piece nor adds values to
		// the print.
		bool steer = face.x != 0f || face.y != 0f || face.z != 0f;
		if (steer)
		{
			aim = aim * face;
		}
		aim = aim * FinalAscentStartPool.TurnOf(source);
		piece.transform.SetPositionAndRotation(at, aim);
		piece.transform.localScale = UnityEngine.Vector3.one * scale;
		// One material replaces every slot of every renderer, inactive children included.
		UnityEngine.Material use = material != null ? MaterialNamed(material) : null;
		if (use != null)
		{
			UnityEngine.Renderer[] renderers = piece.GetComponentsInChildren<UnityEngine.Renderer>(true);
			foreach (UnityEngine.Renderer renderer in renderers)
			{
				UnityEngine.Material[] many = renderer.sharedMaterials;
				for (int index = 0; index < many.Length; index++)
				{
					many[index] = use;
				}
				renderer.sharedMaterials = many;
			}
		}
		FinalAscentStartBudget.Count(kind, piece, source);
		FinalAscentStartPool.NoteScale(source, scale);
		if (Print != null)
		{
			Print.Piece(section, FinalAscentStartCamp.StartPrint.HashOf(source), at, yaw, scale, piece);
			// The tilt is printed in quarter degrees and face parts in sixteenths, so small float
			// noise does not change the record.
			Print.Add(section, UnityEngine.Mathf.RoundToInt(tilt * 4f));
			if (steer)
			{
				Print.Add(section, UnityEngine.Mathf.RoundToInt(face.x * 16f));
				Print.Add(section, UnityEngine.Mathf.RoundToInt(face.y * 16f));
				Print.Add(section, UnityEngine.Mathf.RoundToInt(face.z * 16f));
				Print.Add(section, UnityEngine.Mathf.RoundToInt(face.w * 16f));
			}
		}
		return piece;
	}

	/// <summary>
	/// Results are cached by name, a null result included, so a missing material is looked up only
	/// once per plot.
	/// </summary>
	internal UnityEngine.Material MaterialNamed(string name)
	{
		if (_materials.TryGetValue(name, out UnityEngine.Material found))
		{
			return found;
		}
		UnityEngine.GameObject under = Place != null ? Place.Root : null;
		UnityEngine.Material made = FinalAscentSolo.MaterialUnder(under, name);
		_materials[name] = made;
		return made;
	}

	private readonly System.Collections.Generic.Dictionary<string, UnityEngine.Material> _materials = new System.Collections.Generic.Dictionary<string, UnityEngine.Material>();
}
