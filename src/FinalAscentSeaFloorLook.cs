using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;
using Object = UnityEngine.Object;

namespace TrueFinalAscent;

// The clock and the camera of the far look, and the sight that triggers the near one.
internal sealed class FinalAscentSeaFloorLook : MonoBehaviour
{
	// The far and the near look cut at different lines. Past it, a rock or a bush
	// became a single flat shape, and what lived there, the fishes, the weed and
	// the things that stir, didn't exist at all.
	internal const float View = 400f, ViewBand = 32f, SmallView = 200f, SwayNear = 45f;
	// A blade's scale is only written again past this much of a difference.
	private const float KelpWrite = 0.001f;
	private static readonly int MurkId = Shader.PropertyToID("_TfaMurk");
	internal const float SlowStep = 0.5f, CellStep = 0.4f, CoralFar = 100f, CoralBand = 16f,
		KelpUnder = 0.5f, KelpShort = 0.3f, KelpLong = 11f, ShadeBand = 4f, ShadeStep = 0.25f,
		KelpShadeNear = 40f;
	// How often the caster counts are reported, in seconds.
	private const float ShadeReport = 120f;
	// Where the cell grid starts, and where the water level is sampled.
	internal Vector3 Origin, Probe;
	private const int StripsPerFrame = 2;
	private readonly Dictionary<long, Cell> _cells = new();
	private readonly List<Cell> _all = new();
	private readonly List<Pond> _ponds = new();
	private readonly HashSet<Renderer> _pondLooks = new();
	private readonly List<Mesh> _strip = new();
	// Each glowing material and the tint it pulses from.
	private readonly List<KeyValuePair<Material, Color>> _glows = new();
	// `_shaded` keeps track of each renderer, so it is registered as a caster once.
	private readonly HashSet<Renderer> _shaded = new();
	private readonly HashSet<Renderer> _hidden = new();
	// Every blade, so the cell walk leaves kelp out of a cell's top.
	private readonly HashSet<Transform> _kelpBlades = new();
	/// <summary>
	/// `_level` stays NaN until the probe first reads a level.
	/// </summary>
	private float _shadeAt, _level = float.NaN, _cellCarry, _slowAt;
	// The walk's turn among the cells, so each frame takes a share of them.
	private int _shades, _proxies, _kelpShades, _cellCursor = -1;
	private int _shadeOn, _shadeMost, _kelpOn, _kelpMost;
	private int _deepCells, _cellChecks;
	private float _shadeReportAt;
	internal static float SightPathNow => _sightFull ? 0f : _sightPath;
	private static int _sightFrame = -1;
	private static float _sightPath, _underUntil = float.NegativeInfinity;
	private static Vector3 _sightEye;
	private static bool _sightEyeSet, _sightFull = true;
	// The last `SightWidened` that the walk's rush was honoured for.
	private int _rushSeen = -1, _rushLeft = 4;
	// How many frames the whole walk is spread over after the sight widens.
	private const int RushFrames = 4;
	// Whenever the sight does widen, the whole walk runs for a few frames, which is
	// all it takes for every cell to have its look back before anyone walks up to one.
	internal static int SightWidened { get; private set; } = -1;
	internal const float SightShallow = 2f;
	private const float SightChannel = .8f, SightMargin = 1.15f, SightUnderHold = 15f;
	private const float SightBob = 2.5f;
	// A jump of the eye this far in one frame widens the sight.
	private const float SightJump = 60f;
	// The tint a glowing material takes at a given strength.
	internal static void GlowTint(Material look, Color tint, float k) {
		if (look == null) return;
		Color full = new(tint.r * k, tint.g * k, tint.b * k, tint.a);
		if (look.HasProperty("_TintColor")) look.SetColor("_TintColor", full);
		else if (look.HasProperty("_Color")) look.SetColor("_Color", full);
	}
	// Once a frame: how far a ray through the murk can be seen, or full sight.
	internal static void SightTick(Camera cam) {
		int frame = Time.frameCount;
		// SunkView and Tick both call this. The frame check keeps the jump test and the widening
		// to one run a frame.
		if (frame == _sightFrame) return;
		_sightFrame = frame;
		float now = Time.time;
		bool inside = false;
		if (cam != null) {
			Vector3 pos = cam.transform.position;
			// The eye counts as inside when a tide box covers it and it is less than 2.5 above
			// that box's level.
			inside = FinalAscentFlood.TideBoxAt(pos, out float level) && pos.y - level < SightBob;
			// A far jump, into a room or through a door, in one breath: the world
			// near the eye is not where it was, and a ray that crossed below the
			// pool before is not about this one, whatever its number says.
			if (_sightEyeSet && (pos - _sightEye).sqrMagnitude > SightJump * SightJump) {
				SightWidened = frame;
			}
			_sightEye = pos; _sightEyeSet = true;
		}
		// Being under, or any flood depth, keeps full sight for 15 s after it ends.
		if (inside || FinalAscentFlood.Under > 0f || FinalAscentFlood.Depth > 0f) _underUntil = now + SightUnderHold;
		// The cap on the global's w puts a floor under the sight path.
		float murk = Mathf.Min(Shader.GetGlobalVector(MurkId).w, 0.07857143f);
		// Full sight while anything is under, the sim's wave owns the water, or
		// the place is clear.
		bool full = cam == null || now < _underUntil || FinalAscentFlood.WaterStirred || !(murk > 1e-4f);
		if (!full) {
			float tan = Mathf.Tan(0.5f * Mathf.Clamp(cam.fieldOfView, 1f, 170f) * Mathf.Deg2Rad);
			float step = Mathf.Sqrt(1f + tan * tan * (1f + cam.aspect * cam.aspect));
			// This is the distance at which exp(-murk·0.8·d) falls to 1/255, stretched from
			// straight ahead to a frustum corner and then by 15%. Murk 0.05, a 60° field and 16:9
			// give about 138.5 × 1.545 × 1.15 ≈ 246 units.
			_sightPath = Mathf.Log(255f) / (murk * SightChannel) * step * SightMargin;
		} else if (!_sightFull) SightWidened = frame;
		_sightFull = full;
	}
	// How far out anything more can be drawn, over this charted level.
	internal static float SunkView(Camera cam, float level, float top, Vector3 at) {
		SightTick(cam);
		if (_sightFull || cam == null || float.IsNaN(level) || float.IsInfinity(top)
			|| !FinalAscentFlood.TideDrawnOver(at)) {
			return View;
		}
		float depth = level - top;
		float height = cam.transform.position.y - level;
		// The negated test also sends NaN to the full view. Shallow cells, or an eye close to the
		// surface, are never cut short.
		if (!(depth >= SightShallow && height >= SightBob)) return View;
		// Only the underwater share depth/(height+depth) of a ray counts against the sight path,
		// so the reach is the path over that share. Path 246, height 2.5 and depth 10 give 307.5,
		// and the clamp keeps the result within 200..400.
		return Mathf.Clamp(_sightPath * (height + depth) / depth, SmallView, View);
	}
	// The height a face's mesh occupies at its own spot. Infinity for what can't
	// be told: no mesh, or a shape the box is no good for.
	private static float TopOf(Renderer face) {
		MeshFilter mf = face is MeshRenderer ? face.GetComponent<MeshFilter>() : null;
		if (mf == null || mf.sharedMesh == null) return float.PositiveInfinity;
		Bounds b = mf.sharedMesh.bounds;
		Matrix4x4 local = face.transform.localToWorldMatrix;
		Vector3 w = local.MultiplyPoint3x4(b.center);
		Vector3 e = b.extents;
		// The world top of the mesh box is the centre y plus the turned box's half-height, the
		// same sum as the footprint in AddShade.
		return w.y + Mathf.Abs(local.m10) * e.x
			+ Mathf.Abs(local.m11) * e.y + Mathf.Abs(local.m12) * e.z;
	}
	// Whether a face is seen through water: transparent or glowing. A pond's own
	// water is not counted.
	private bool SeenThroughWater(Renderer face) {
		if (face == null || _pondLooks.Contains(face)) return false;
		foreach (Material look in face.sharedMaterials) {
			if (look != null && (look.renderQueue >= 2500 || IsGlow(look))) return true;
		}
		return false;
	}
	private bool IsGlow(Material look) {
		foreach (KeyValuePair<Material, Color> pair in _glows) {
			if (pair.Key == look) return true;
		}
		return false;
	}
	private void Raise(Cell cell, Renderer face) {
		// A transparent or glowing face makes the top infinite, and SunkView then always gives
		// that cell the whole view.
		cell.Top = Mathf.Max(cell.Top,
			SeenThroughWater(face) ? float.PositiveInfinity : TopOf(face));
	}
	private Cell CellAt(Vector3 world) {
		// Cells are 64 units square from Origin. FloorToInt puts a point 10 units below Origin.x
		// in cell -1, centred at -32, not in cell 0.
		int cx = Mathf.FloorToInt((world.x - Origin.x) / 64f);
		int cz = Mathf.FloorToInt((world.z - Origin.z) / 64f);
		// Cell x goes into the high 32 bits and z, as uint, into the low 32, so a negative z can't
		// spill sign bits into x. Cell (0,-1) is 0x00000000FFFFFFFF and (-1,-1) is all ones.
		long key = ((long)cx << 32) ^ (uint)cz;
		if (_cells.TryGetValue(key, out Cell cell)) return cell;
		cell = new Cell {
			Centre = Origin + new Vector3((cx + .5f) * 64f, 0f, (cz + .5f) * 64f),
		};
		_cells[key] = cell;
		_all.Add(cell);
		return cell;
	}
	internal void AddCell(Transform holder) {
		if (holder == null || holder.childCount == 0) return;
		// Only the first child's position picks the cell. Blades must be added with AddKelp before
		// their holder, or they have already raised Top here.
		Cell cell = CellAt(holder.GetChild(0).position);
		cell.Holder = holder.gameObject;
		// Blade renderers belong to the kelp, which grows with the level:
		// listing them here would judge a seaweed the same as a stone.
		foreach (Renderer face in holder.GetComponentsInChildren<Renderer>(true))
			if (face != null && !_kelpBlades.Contains(face.transform)) Raise(cell, face);
	}
	// The small holders, shown only near the camera.
	internal void AddSmall(Transform holder) {
		if (holder == null || holder.childCount == 0) return;
		CellAt(holder.GetChild(0).position).Small = holder.gameObject;
	}
	// The renderers a solid mesh keeps: these don't sit under a holder, so the
	// cell takes over their enabled bit.
	internal void AddSolid(Renderer face) {
		if (face != null) {
			Cell cell = CellAt(face.bounds.center);
			cell.Solid.Add(face);
			Raise(cell, face);
			AddShade(face);
		}
	}
	// One caster's walk entry, kept in the cell where it sits, cast only within
	// `near` of the camera.
	internal void AddShade(Renderer face) { AddShade(face, 50f); }
	internal void AddShade(Renderer face, float near) {
		if (face == null || _shaded.Contains(face)) return;
		bool proxy = face.shadowCastingMode == ShadowCastingMode.ShadowsOnly;
		// Only renderers that cast nothing, or only a shadow, are taken. Ones already casting are
		// left as they are.
		if (!proxy && face.shadowCastingMode != ShadowCastingMode.Off) return;
		MeshFilter mf = face.GetComponent<MeshFilter>();
		if (mf == null || mf.sharedMesh == null || FinalAscentGrow.FlatBedMeshes.Contains(mf.sharedMesh)) return;
		foreach (Material look in face.sharedMaterials)
			if (look == null || look.renderQueue > 2500) return;
		Bounds b = mf.sharedMesh.bounds;
		Matrix4x4 m = face.transform.localToWorldMatrix;
		Vector3 w = m.MultiplyPoint3x4(b.center);
		Vector3 e = b.extents;
		// The world box of the local box, axis-aligned and so a little wider than
		// the mesh for a turned piece: fine for a test that asks whether a bush
		// is anywhere near the camera.
		float ex = Mathf.Abs(m.m00) * e.x + Mathf.Abs(m.m01) * e.y + Mathf.Abs(m.m02) * e.z;
		float ez = Mathf.Abs(m.m20) * e.x + Mathf.Abs(m.m21) * e.y + Mathf.Abs(m.m22) * e.z;
		Cell cell = CellAt(w);
		Shade add = new() { R = face, X0 = w.x - ex, X1 = w.x + ex, Z0 = w.z - ez, Z1 = w.z + ez,
			Near = near, Proxy = proxy };
		_shaded.Add(face);
		// Casters with a nearness under 50, the kelp, are counted separately.
		if (near < 50f) _kelpShades++;
		cell.Shades.Add(add);
		// This is the distance from the cell centre to the farthest corner of the caster's box, so
		// Shadows can skip the cell by its centre alone. A box 10..20 units east and -5..5 north
		// of the centre gives about 20.6.
		float reachX = Mathf.Max(Mathf.Abs(add.X0 - cell.Centre.x), Mathf.Abs(add.X1 - cell.Centre.x));
		float reachZ = Mathf.Max(Mathf.Abs(add.Z0 - cell.Centre.z), Mathf.Abs(add.Z1 - cell.Centre.z));
		cell.ShadeReach = Mathf.Max(cell.ShadeReach, Mathf.Sqrt(reachX * reachX + reachZ * reachZ));
		// A shadows-only proxy stays unrendered until the walk finds it near.
		if (proxy) { face.forceRenderingOff = true; _proxies++; }
		_shades++;
	}
	// A proxy caster that stays hidden even when its shadow is cast.
	internal void Hide(Renderer face) {
		if (face != null) _hidden.Add(face);
	}
	// A coral clump two ways: `near` is the clump as the scene has it, `far` the
	// simpler mesh shown at distance. A clump that is also solid is shown and
	// hidden with its cell.
	internal void AddCoral(MeshFilter filter, Mesh near, Mesh far, bool solid) {
		if (filter == null || near == null || far == null) return;
		Cell cell = CellAt(filter.transform.position);
		Renderer face = filter.GetComponent<Renderer>();
		Material[] nearLooks = face != null ? face.sharedMaterials : null;
		Material[] farLooks = nearLooks;
		// The far mesh may have fewer sub-meshes than the near one has materials:
		// it takes only as many as it has.
		if (nearLooks != null && far.subMeshCount < nearLooks.Length) {
			// The far mesh takes the leading materials, and at least one even with no sub-meshes.
			// A distinct array is what makes Judge swap materials.
			farLooks = new Material[Mathf.Max(1, far.subMeshCount)];
			System.Array.Copy(nearLooks, farLooks, farLooks.Length);
		}
		cell.Swaps.Add(new Swap { F = filter, Near = near, Far = far, Face = face, NearLooks = nearLooks, FarLooks = farLooks });
		if (solid && face != null) { cell.Solid.Add(face); Raise(cell, face); }
		if (!solid) AddShade(face);
	}
	// A piece that sways near the camera.
	internal void AddSway(Transform t, float degrees, float phase) {
		if (t != null) {
			Vector3 o = t.position;
			CellAt(o).Sways.Add(new Sway { T = t, X = o.x, Z = o.z, Degrees = degrees, Phase = phase, Rest = t.localRotation });
		}
	}
	// A lid that opens and closes on its own period near the camera.
	internal void AddHinge(Transform lid, float degrees, float period, float phase) {
		if (lid != null) {
			Vector3 o = lid.position;
			CellAt(o).Hinges.Add(new Hinge { T = lid, X = o.x, Z = o.z, Degrees = degrees,
				Period = Mathf.Max(1f, period), Phase = phase, Rest = lid.localRotation });
		}
	}
	internal void AddGlow(Material look, Color tint) {
		if (look != null) { _glows.Add(new KeyValuePair<Material, Color>(look, tint)); }
	}
	internal void AddKelp(Transform blade, float baseY, float share, float width, float phase) {
		Vector3 o = blade.position;
		MeshFilter mf = blade.GetComponent<MeshFilter>();
		// The mesh's top in local units, floored at 0. A blade without a mesh counts as one unit.
		float crown = mf != null && mf.sharedMesh != null ? Mathf.Max(mf.sharedMesh.bounds.max.y, 0f) : 1f;
		CellAt(o).Kelp.Add(new Blade { T = blade, X = o.x, Z = o.z, Base = baseY, Share = share, Width = width,
			Phase = phase, Rest = blade.localRotation, Crown = crown });
		_kelpBlades.Add(blade);
		AddShade(blade != null ? blade.GetComponent<Renderer>() : null, KelpShadeNear);
	}
	internal void AddPool(Renderer water, float rim) {
		if (water != null) {
			Cell cell = CellAt(water.transform.position);
			// The rim raises the cell's top, so depth is measured from it.
			cell.Top = Mathf.Max(cell.Top, rim);
			_ponds.Add(new Pond { Look = water, Rim = rim, Cell = cell });
			_pondLooks.Add(water);
		}
	}
	internal void StripLater(Mesh mesh) {
		if (mesh != null && mesh.isReadable) _strip.Add(mesh);
	}
	private void Strip() {
		// Meshes are uploaded only after building and baking, two a frame, last added first.
		// UploadMeshData(true) drops the CPU copy, so a stripped mesh is no longer readable.
		if (!FinalAscentBuilder.Ready || FinalAscentBuilder.Building || FinalAscentLight.Baking) return;
		for (int i = 0; i < StripsPerFrame && _strip.Count > 0; i++) {
			Mesh mesh = _strip[_strip.Count - 1];
			_strip.RemoveAt(_strip.Count - 1);
			if (mesh != null && mesh.isReadable) mesh.UploadMeshData(true);
		}
	}
	private void Start() {
		Plugin.Log.LogInfo($"[FinalAscent] Sea floor shadows: {_shades} decor renderers ({_proxies} coral cell proxies, {_kelpShades} kelp) cast shadows " +
			$"within {50f:0.##} u of the camera (kelp {KelpShadeNear:0.##} u, off {ShadeBand:0.##} u further out).");
		_shadeReportAt = Time.time + ShadeReport;
	}
	// The casters' peak since the last report.
	private void ShadePeak(float now) {
		_shadeMost = Mathf.Max(_shadeMost, _shadeOn);
		_kelpMost = Mathf.Max(_kelpMost, _kelpOn);
		if (now < _shadeReportAt) return;
		_shadeReportAt = now + ShadeReport;
		if (_deepCells > 0) {
			Plugin.Log.LogInfo($"[FinalAscent] Sea floor sight: {_deepCells} of {_cellChecks} " +
				$"cell checks drew nearer than {View:0} u (camera above the water, cell deep enough) " +
				$"in the last {ShadeReport:0} s.");
		}
		_deepCells = 0; _cellChecks = 0;
		if (_shadeMost > 0) {
			Plugin.Log.LogInfo($"[FinalAscent] Sea floor shadows: up to {_shadeMost} decor casters at once " +
				$"({_kelpMost} kelp) in the last 120 s.");
		}
		// Each report window's peak starts from what is on now.
		_shadeMost = _shadeOn; _kelpMost = _kelpOn;
	}
	// Turns each caster's shadow on near the camera and off past it.
	private void Shadows(Vector3 eye) {
		float limit = 50f + ShadeBand;
		foreach (Cell cell in _all) {
			if (cell.Shades.Count == 0) continue;
			// A cell whose casters can't reach the camera, and had none on, is skipped.
			float cdx = cell.Centre.x - eye.x, cdz = cell.Centre.z - eye.z;
			float reach = limit + cell.ShadeReach;
			// A hidden cell never wakes. ShadeLive lets one more walk switch off the casters it
			// left on.
			bool wake = cell.On && cdx * cdx + cdz * cdz < reach * reach;
			if (!wake && !cell.ShadeLive) continue;
			bool live = false;
			foreach (Shade shade in cell.Shades) {
				if (shade.R == null) continue;
				bool near = false;
				if (wake) {
					// This is the distance from the eye to the nearest point of the caster's
					// footprint, zero when the eye stands inside it.
					float ex = Mathf.Max(0f, Mathf.Max(shade.X0 - eye.x, eye.x - shade.X1));
					float ez = Mathf.Max(0f, Mathf.Max(shade.Z0 - eye.z, eye.z - shade.Z1));
					float from = ex * ex + ez * ez;
					// A caster turns on within Near and stays on until Near + 4. With 50, it is on
					// under 50 and off past 54.
					float line = shade.On ? shade.Near + ShadeBand : shade.Near;
					near = from < line * line;
				}
				if (near != shade.On) {
					shade.On = near;
					FinalAscentLagoonFrames.Note(FinalAscentLagoonFrames.What.Shades, 1);
					int step = near ? 1 : -1;
					_shadeOn += step;
					if (shade.Near < 50f) _kelpOn += step;
					if (shade.Proxy) {
						// A proxy passed to Hide keeps rendering off even while near.
						shade.R.forceRenderingOff = !near || _hidden.Contains(shade.R);
					} else {
						shade.R.shadowCastingMode = near
							? ShadowCastingMode.TwoSided : ShadowCastingMode.Off;
					}
				}
				live |= near;
			}
			cell.ShadeLive = live;
		}
	}
	private void Update() {
		long frame = FinalAscentLagoonFrames.Begin();
		Tick();
		FinalAscentLagoonFrames.End(FinalAscentLagoonFrames.Part.SeaFloor, frame);
	}
	private void Tick() {
		if (_strip.Count > 0) Strip();
		Camera cam = Camera.main;
		if (cam == null) return;
		Vector3 eye = cam.transform.position;
		float now = Time.time;
		if (now >= _shadeAt) {
			_shadeAt = now + ShadeStep;
			Shadows(eye);
			ShadePeak(now);
		}
		// A failed or NaN reading keeps the last level for kelp and ponds. This frame's judging is
		// then told the level is unknown, which gives the full view.
		bool fresh = FinalAscentFlood.TideBoxAt(Probe, out float spoken) && !float.IsNaN(spoken);
		if (fresh) _level = spoken;
		SightTick(cam);
		int total = _all.Count;
		if (total > 0) {
			// A widening of the sight always judges the whole world once, and then
			// works through it at its own pace again.
			if (_rushSeen != SightWidened) { _rushSeen = SightWidened; _rushLeft = RushFrames; }
			int slow;
			if (_rushLeft > 0) {
				_rushLeft--;
				// Rounded up so four frames cover every cell: 10 cells take 3 a frame.
				slow = (total + RushFrames - 1) / RushFrames;
			} else {
				// Cells per second are total/0.4, so the whole list is judged every 0.4 s, with
				// the fraction carried over. 500 cells at 60 fps make 20.8: 20 now and 0.83 kept.
				// The cap stops a long frame from running more than one full pass.
				_cellCarry = Mathf.Min(_cellCarry + total * Time.deltaTime / CellStep, total);
				slow = (int)_cellCarry;
				_cellCarry -= slow;
			}
			float close = SmallView + 48f, closeKeep = close + ViewBand;
			for (int i = 0; i < slow; i++) {
				_cellCursor = (_cellCursor + 1) % total;
				Judge(_all[_cellCursor], cam, eye,
					fresh ? _level : float.NaN, close, closeKeep);
			}
		}
		const float MotionNear = 138f;
		foreach (Cell live in _all) {
			if (!live.On || live.Sways.Count + live.Hinges.Count == 0) continue;
			float dx = live.Centre.x - eye.x, dz = live.Centre.z - eye.z;
			// Motion is looked at only for cells within 138 units. Sways then move within 45 and
			// lids within 90.
			if (dx * dx + dz * dz >= MotionNear * MotionNear) continue;
			Animate(live, eye, now);
		}
		foreach (KeyValuePair<Material, Color> glow in _glows)
			GlowTint(glow.Key, glow.Value, SightChannel + .2f * Mathf.Sin(.45f * now));
		// Kelp and ponds wait until a level has been read at least once.
		if (float.IsNaN(_level)) return;
		bool due = now >= _slowAt;
		if (due) _slowAt = now + SlowStep;
		// Kelp near the camera sways every frame; the whole lot settles to the
		// level on the half-second walk.
		foreach (Cell near in _all) {
			if (!near.On || near.Kelp.Count == 0) continue;
			float dx = near.Centre.x - eye.x, dz = near.Centre.z - eye.z;
			bool close = dx * dx + dz * dz < MotionNear * MotionNear;
			if (!(close || due)) continue;
			Sprout(near, eye, now, close, due);
		}
		if (due) {
			// A pond's own water shows only while the level is below its rim.
			foreach (Pond pond in _ponds) {
				if (pond.Look != null) {
					// Ponds on hidden cells are off too. The 0.02 margin keeps the water hidden
					// when the level sits right at the rim.
					pond.Look.enabled = pond.Cell.On && _level < pond.Rim - .02f;
				}
			}
		}
	}
	// One cell's appearance decision: drawn, small holder shown, and coral near
	// or far, each with a band so it doesn't flicker at the line.
	private void Judge(Cell cell, Camera cam, Vector3 eye, float level, float close, float closeKeep) {
		float dx = cell.Centre.x - eye.x, dz = cell.Centre.z - eye.z;
		float seeing = dx * dx + dz * dz;
		float top = cell.Top;
		if (cell.Kelp.Count > 0 && !float.IsNaN(level)) top = Mathf.Max(top, KelpTop(cell, level));
		float band = SunkView(cam, level, top, cell.Centre);
		_cellChecks++;
		if (band < View) _deepCells++;
		// With the full 400 view, a cell is shown within 448 units and kept until 480. The small
		// holder uses 248 and 280.
		float far = band + 48f, far0 = far + ViewBand;
		bool drawn = cell.On ? seeing < far0 * far0 : seeing < far * far;
		bool small = cell.SmallOn ? seeing < closeKeep * closeKeep : seeing < close * close;
		if (small != cell.SmallOn) {
			cell.SmallOn = small;
			if (cell.Small != null) {
				FinalAscentLagoonFrames.Note(FinalAscentLagoonFrames.What.Cells, 1);
				cell.Small.SetActive(small);
			}
		}
		if (drawn != cell.On) {
			cell.On = drawn;
			FinalAscentLagoonFrames.Note(FinalAscentLagoonFrames.What.Cells, 1);
			if (cell.Holder != null) cell.Holder.SetActive(drawn);
			foreach (Renderer face in cell.Solid)
				if (face != null) face.enabled = drawn;
		}
		// A hidden cell keeps whichever coral mesh it had, and is settled once it is drawn again.
		if (!cell.On || cell.Swaps.Count == 0) return;
		float wide = CoralFar - CoralBand;
		// Coral goes far past 100 units and comes back near under 84.
		bool rough = cell.Far ? seeing > wide * wide : seeing > CoralFar * CoralFar;
		if (rough == cell.Far) return;
		cell.Far = rough;
		FinalAscentLagoonFrames.Note(FinalAscentLagoonFrames.What.Swaps, cell.Swaps.Count);
		foreach (Swap swap in cell.Swaps) {
			if (swap.F != null) {
				swap.F.sharedMesh = rough ? swap.Far : swap.Near;
				if (swap.Face != null && swap.NearLooks != null && swap.FarLooks != swap.NearLooks)
					swap.Face.sharedMaterials = rough ? swap.FarLooks : swap.NearLooks;
			}
		}
	}
	// The highest a cell's kelp reaches at this level.
	private static float KelpTop(Cell cell, float level) {
		float top = float.NegativeInfinity;
		foreach (Blade blade in cell.Kelp) {
			// Level 10, base 2 and share 0.5 give (10 - 0.5 - 2) × 0.5 = 3.75, inside 0.3..11. The
			// top is the base plus length times crown.
			float underwater = (level - KelpUnder - blade.Base) * blade.Share;
			float length = Mathf.Clamp(underwater, KelpShort, KelpLong);
			top = Mathf.Max(top, blade.Base + length * blade.Crown);
		}
		return top;
	}
	private static void Animate(Cell cell, Vector3 eye, float now) {
		foreach (Sway sway in cell.Sways) {
			float dx = sway.X - eye.x, dz = sway.Z - eye.z;
			if (dx * dx + dz * dz >= SwayNear * SwayNear || sway.T == null) continue;
			sway.T.localRotation = sway.Rest * Quaternion.Euler(
				sway.Degrees * Mathf.Sin(.6f * now + sway.Phase), 0f,
				SightChannel * sway.Degrees * Mathf.Cos(.47f * now + sway.Phase));
		}
		foreach (Hinge hinge in cell.Hinges) {
			float dx = hinge.X - eye.x, dz = hinge.Z - eye.z;
			if (dx * dx + dz * dz >= 90f * 90f || hinge.T == null) continue;
			float phase = Mathf.Repeat(now / hinge.Period + hinge.Phase, 1f);
			// Over each period the lid opens from 0.1 to 0.4, stays open until 0.65 and is shut by
			// 0.95, with eased ramps 0.3 long.
			float open = Mathf.SmoothStep(0f, 1f, Mathf.Clamp01((phase - .1f) / KelpShort))
				* (1f - Mathf.SmoothStep(0f, 1f, Mathf.Clamp01((phase - .65f) / KelpShort)));
			hinge.T.localRotation = hinge.Rest * Quaternion.Euler(-hinge.Degrees * open, 0f, 0f);
		}
	}
	private void Sprout(Cell cell, Vector3 eye, float now, bool close, bool slow) {
		foreach (Blade blade in cell.Kelp) {
			float dx = blade.X - eye.x, dz = blade.Z - eye.z;
			bool near = close && dx * dx + dz * dz < SwayNear * SwayNear;
			// This reads as (!near && !slow) || null, so blades outside the sway range only grow
			// on the half-second walk.
			if (!near && !slow || blade.T == null) continue;
			float underwater = (_level - KelpUnder - blade.Base) * blade.Share;
			float length = Mathf.Clamp(underwater, KelpShort, KelpLong);
			// The negated test also writes while Length is NaN, so each blade is scaled on its
			// first pass.
			if (!(Mathf.Abs(length - blade.Length) < KelpWrite)) {
				blade.Length = length;
				blade.T.localScale = new Vector3(blade.Width, length, blade.Width);
			}
			if (!near) continue;
			blade.T.localRotation = blade.Rest * Quaternion.Euler(
				6f * Mathf.Sin(.7f * now + blade.Phase), 0f, 5f * Mathf.Cos(.53f * now + blade.Phase));
		}
	}
	private sealed class Cell {
		internal Vector3 Centre;
		internal GameObject Holder, Small;
		internal bool On = true, SmallOn = true, Far;
		// How far out this walk may make a caster live: the farthest corner of any of
		// its shades' boxes from this cell's centre.
		internal float ShadeReach;
		// Whether any of this cell's casters was on at the last walk.
		internal bool ShadeLive;
		// The highest thing that can stand on this cell; infinity where it can't be told.
		internal float Top = float.NegativeInfinity;
		internal readonly List<Renderer> Solid = new();
		internal readonly List<Swap> Swaps = new();
		internal readonly List<Shade> Shades = new();
		internal readonly List<Sway> Sways = new();
		internal readonly List<Hinge> Hinges = new();
		internal readonly List<Blade> Kelp = new();
	}
	// One caster the walk may hold: `R` and the footprint that decides nearness,
	// and `On` the flag last written to the renderer.
	private sealed class Shade {
		internal Renderer R;
		internal float X0, X1, Z0, Z1;
		internal float Near;
		internal bool Proxy, On;
	}
	// A coral mesh's far generation, and where it has to go back to.
	private sealed class Swap {
		internal MeshFilter F;
		internal Mesh Near, Far;
		internal Renderer Face;
		internal Material[] NearLooks, FarLooks;
	}
	// Motion on a cell's own list, near the camera only.
	private sealed class Sway {
		internal Transform T;
		internal float X, Z;
		internal float Degrees, Phase;
		internal Quaternion Rest;
	}
	// Lid animation with the cell.
	private sealed class Hinge {
		internal Transform T;
		internal float X, Z, Degrees, Period, Phase;
		internal Quaternion Rest;
	}
	// One kelp blade, its base, and how it grows with the level.
	private sealed class Blade {
		internal Transform T;
		internal float X, Z, Base, Share, Width, Phase;
		internal Quaternion Rest;
		// The length this blade was last written to.
		internal float Length = float.NaN;
		// How far up the blade's mesh reaches, per unit of scale.
		internal float Crown = 1f;
	}
	// One pool, the level it rests at, and the cell it lives on.
	private sealed class Pond {
		internal Renderer Look;
		internal float Rim;
		internal Cell Cell;
	}
}
