/*
 * Draws floating buoy lines along the sides of the tide box at the drawn chain place, and also
 * holds a blue jelly tool and the per-body data for the water shader. Each frame Buoys waits until
 * BuoysMeasured has probed the ground under every 2-unit spot, a few rays per frame, and
 * classified submerged runs with BuoyRuns. It then sets up culling with BuoyView and poses and
 * draws each visible buoy in DrawBuoys, using the meshes and render setups that BuoyKit builds on
 * first use. The _buoy* fields carry the measurement between frames and reset when the place,
 * layout, floor or origin changes. After the buoys, LiftStatueGlow moves amulet statue particles
 * onto render queues after the water surface.
 */
namespace TrueFinalAscent;
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;
using Zorro.Core;
using Object = UnityEngine.Object;
internal sealed partial class FinalAscentFlood : MonoBehaviour
{
    /// <summary>
    /// Handles two separate tool requests: a sting on the local character, and a lure that picks
    /// the nearest placed blue cluster at the drawn place and sets a lure target ahead of the
    /// camera.
    /// </summary>
    private void BlueJellyTool()
    {
        if (Asked(FloodTool.BlueSting))
        {
            Character one = Character.localCharacter;
            if (!StingCan(one)) Plugin.Log.LogInfo((object)"[FinalAscent] Tool: no blue sting - the own scout cannot be stung now."); else BlueSting(one, -1);
        }
        if (!Asked(FloodTool.BlueLure)) return;
        Camera eye = Eye();
        List<ChainInstance> places = FinalAscentChain.Instances;
        if (_drawPlace < 0 || _drawPlace >= places.Count || eye == null)
        {
            Plugin.Log.LogInfo((object)"[FinalAscent] Tool: no blue jellies - no Flat Shore tide is drawn here.");
            return;
        }
        bool hell = JellyHellAt(_drawPlace);
        List<FinalAscentShoreFlat.BlueCluster> clusters = FinalAscentShoreFlat.BluePlan(_drawPlace, hell);
        FinalAscentShoreFlat.Layout lay = FinalAscentShoreFlat.BlueLayout(_drawPlace);
        // Cluster CX/CZ are place-local, so the camera position has the place offset removed
        // before distances are compared.
        Vector3 me = eye.transform.position - places[_drawPlace].Offset;
        FinalAscentShoreFlat.BlueCluster best = null;
        float bestSq = float.PositiveInfinity;
        foreach (FinalAscentShoreFlat.BlueCluster c in clusters)
        {
            FinalAscentShoreFlat.BlueCluster probe = c;
            // Each cluster is checked against the layout inside WithSolid before its State is read
            // below, so only clusters with State 1 after the check can be chosen.
            if (lay != null) WithSolid(places[_drawPlace].Offset, () => FinalAscentShoreFlat.BlueCheck(lay, probe, hell));
            // Horizontal squared distance only, height ignored; a cluster at (10, 0) with the
            // camera at (4, 8) gives 36 + 64 = 100, which is 10 units.
            float d = (c.CX - me.x) * (c.CX - me.x) + (c.CZ - me.z) * (c.CZ - me.z);
            if (c.State == 1 && d < bestSq) { bestSq = d; best = c; }
        }
        if (best == null)
        {
            Plugin.Log.LogInfo((object)(Tag + " Tool: no blue cluster placed at chain place " + _drawPlace + "."));
            return;
        }
        Vector3 ahead = eye.transform.forward; ahead.y = 0f;
        // Looking straight down leaves an almost zero flat vector, so +Z is used instead of
        // normalizing it.
        ahead = ahead.sqrMagnitude > 0.0001f ? ahead.normalized : Vector3.forward;
        // The lure point lies Area + 4 units ahead in place-local XZ; an Area of 6 puts it 10
        // units in front of the camera.
        float reach = best.Area + 4f;
        _blueLure = best.Slot;
        _blueLureAt = new Vector2(me.x + ahead.x * reach, me.z + ahead.z * reach);
        _blueLureUntil = Time.time + 90f;
        Plugin.Log.LogInfo((object)(Tag + " Tool: blue cluster " + best.Slot + " (" + best.Placed + " jellies, " + Mathf.Sqrt(bestSq).ToString("0")
            + " u away) lured ahead for 90 s (only here)."));
    }
    /// <summary>
    /// Setting _blueOf to int.MinValue makes any later place index count as a change; the batch is
    /// released only when the caller asks.
    /// </summary>
    private void ResetBlueJelly(bool release)
    {
        _blueGate.Clear();
        _blueWatchGate.Clear();
        _blueOf = int.MinValue;
        _blueLure = -1;
        if (release) _blueBatch?.Release();
    }

    /// <summary>
    /// Fills the shader's body arrays with up to four nearest characters; the count is written
    /// every call, even as zero, so the shader drops old bodies, while the arrays are uploaded only
    /// when at least one body was written.
    /// </summary>
    private void BodyTint(Material sheet, Camera eye)
    {
        if (!sheet.HasProperty(BodyCountId)) return;
        int n = 0;
        // Only the four nearest bodies within 25 m draw.
        if (_tideDepth > FoamFrozen)
        {
            Vector3 eyeAt = eye.transform.position;
            _bodyNear.Clear(); _bodyFar.Clear();
            foreach (Character c in Character.AllCharacters)
            {
                if (c == null || c.data == null || c.refs == null || c.refs.ragdoll == null || c.refs.ragdoll.partDict == null) continue;
                // Squared distance, compared against 625 = 25 m squared.
                float d = (c.Center - eyeAt).sqrMagnitude;
                if (d > 625f) continue;
                // Insertion into the lists kept sorted by distance: with kept distances 4, 9, 30,
                // 100 and a new 20, the walk stops at slot 2 and the 100 entry is dropped after
                // insertion.
                int slot = _bodyNear.Count;
                while (slot > 0 && _bodyFar[slot - 1] > d) --slot;
                // Slot 4 means the character is farther than all four kept ones.
                if (slot >= 4) continue;
                _bodyNear.Insert(slot, c); _bodyFar.Insert(slot, d);
                if (_bodyNear.Count > 4) { _bodyNear.RemoveAt(4); _bodyFar.RemoveAt(4); }
            }
            // n only advances when BodyInto succeeds, so a character missing a part leaves no gap
            // and the next one reuses its slot.
            foreach (Character c in _bodyNear) if (BodyInto(c, n)) ++n;
        }
        else if (_bodyEased.Count > 0) _bodyEased.Clear();
        sheet.SetFloat(BodyCountId, n);
        if (n <= 0) return;
        sheet.SetVectorArray(BodySphereId, _bodySphere);
        sheet.SetVectorArray(BodyBareId, _bodyBare);
        sheet.SetVectorArray(BodyAId, _bodyA);
        sheet.SetVectorArray(BodyBId, _bodyB);
    }

    /// <summary>
    /// Writes BodySegs capsule segments for one slot: A holds the start point with its radius
    /// scaled by the body's girth, B the end point. Returns false as soon as a part pair is
    /// missing; whatever was written to the slot is then overwritten by the next character.
    /// </summary>
    private bool BodyInto(Character one, int slot)
    {
        Dictionary<BodypartType, Bodypart> map = one.refs.ragdoll.partDict;
        float girth = FinalAscentSizeBody.Any ? FinalAscentSizeBody.FactorOf(one) : 1f;
        float low = float.MaxValue;
        for (int i = 0; i < BodySegs; i++)
        {
            if (!map.TryGetValue(BodyFrom[i], out Bodypart fromPart) || !map.TryGetValue(BodyTo[i], out Bodypart toPart) || fromPart == null || toPart == null) return false;
            Vector3 a = fromPart.transform.position;
            Vector3 b = toPart.transform.position;
            low = Mathf.Min(low, Mathf.Min(a.y, b.y));
            _bodyA[slot * BodySegs + i] = new Vector4(a.x, a.y, a.z, BodyRadius[i] * girth);
            _bodyB[slot * BodySegs + i] = b;
        }
        Vector3 c = one.Center;
        // Bounding sphere radius is 1.8 times girth with girth floored at 0.3, so it never drops
        // below 0.54.
        _bodySphere[slot] = new Vector4(c.x, c.y, c.z, 1.8f * Mathf.Max(girth, 0.3f));
        int id = one.GetInstanceID();
        float to = ColdAt(one) ? 0f : 1f;
        // Bareness moves toward 0 when cold and 1 otherwise, taking 1.5 s for a full change; at a
        // 0.015 s frame it steps 0.01. A character seen for the first time snaps straight to the
        // target.
        _bodyEased[id] = _bodyEased.TryGetValue(id, out float e) ? Mathf.MoveTowards(e, to, Time.deltaTime / 1.5f) : to;
        // X scales eased bareness by tide depth; Y is the lowest joint height lowered by
        // LapLoudHigh times girth.
        _bodyBare[slot] = new Vector4(_bodyEased[id] * _tideDepth, low - LapLoudHigh * girth, 0f, 0f);
        return true;
    }

    /// <summary>
    /// True in cold water, or, when a canyon layout is known, at a point that is deep, inside the
    /// canyon with a 2-unit margin and not warm, tested in coordinates relative to _cpOrigin.
    /// </summary>
    private bool ColdAt(Character one)
    {
        if (WaterCold(one.Center)) return true;
        if (!_cpHas || _cpLay == null) return false;
        Vector3 at = one.Center - _cpOrigin;
        return FinalAscentShoreFlat.CanyonDeep(at.y) && FinalAscentShoreFlat.InCanyon(_cpLay, at.x, at.z, 2f) && !FinalAscentShoreFlat.CanyonWarm(_cpLay, at);
    }

    private void Buoys()
    {
        int box = _drawPlace >= 0 ? IndexOf(_drawPlace) : -1;
        // Nothing draws until the ground under the lines has been fully measured and the meshes
        // and material exist.
        if (box < 0 || !BuoysMeasured(_boxes[box]) || !BuoyKit()) return;
        Camera eye = Eye();
        if (eye == null) return;
        // A negative clock means unset; it is seeded once from the weather cycle value kept under
        // 600 s.
        if (_buoyClock < 0f) _buoyClock = (float)(FinalAscentWeatherCycle.Raw() % 600d);
        // While the tide is frozen the clock and wave amplitude are held, so every buoy keeps its
        // pose.
        if (!TideFrozen)
        {
            _buoyClock += Time.deltaTime;
            _buoyWave = TideWave;
        }
        Vector3 cam = eye.transform.position;
        long started = FinalAscentLagoonFrames.Begin();
        BuoyView(eye);
        for (int i = 0; i < _buoyLines.Length; i++)
            if (_buoyLines[i] != null) DrawBuoys(_buoyLines[i], cam);
        FinalAscentLagoonFrames.End(FinalAscentLagoonFrames.Part.Buoys, started);
        LiftStatueGlow(_boxes[box]);
    }

    /// <summary>
    /// Caches the frustum planes and sun and moon direction vectors 200 units long; BuoySeen
    /// offsets positions by these to judge whether a shadow could reach the view.
    /// </summary>
    private static void BuoyView(Camera eye)
    {
        GeometryUtility.CalculateFrustumPlanes(eye, BuoyPlanes);
        DayNightManager day = DayNightManager.instance;
        _buoySun = day != null && day.sun != null ? day.sun.transform.forward * 200f : Vector3.zero;
        _buoyMoon = day != null && day.moon != null ? day.moon.transform.forward * 200f : Vector3.zero;
    }

    // Near buoys stay drawn while their shadow toward the sun or moon can still reach the view.
    private static bool BuoySeen(Vector3 at, float distance)
    {
        // The allowed overshoot grows with distance: at 40 units it is 4 + 10 = 14.
        float margin = 4f + 0.25f * distance;
        bool near = distance <= 50f;
        // Only the first four planes, the side planes in the order CalculateFrustumPlanes returns
        // them, are tested; near and far are not.
        for (int i = 0; i < 4; i++)
        {
            Vector3 normal = BuoyPlanes[i].normal;
            float side = Vector3.Dot(normal, at) + BuoyPlanes[i].distance;
            // A buoy is culled when it lies beyond a side plane by more than the margin; within 50
            // units it must also stay beyond after shifting by the sun and by the moon vector, so
            // a shadow falling into view keeps it drawn.
            if (side < -margin && (!near || side + Vector3.Dot(normal, _buoySun) < -margin && side + Vector3.Dot(normal, _buoyMoon) < -margin)) return false;
        }
        return true;
    }

    /// <summary>
    /// Returns true only after every spot on every line has been probed; rebuilds the lines and
    /// restarts probing whenever the place, layout, floor or origin differs from the stored one.
    /// </summary>
    private bool BuoysMeasured(TideBox box)
    {
        List<ChainInstance> places = FinalAscentChain.Instances;
        if (box.Place < 0 || box.Place >= places.Count) return false;
        ChainInstance place = places[box.Place];
        FinalAscentShoreFlat.Layout lay = FinalAscentShoreFlat.LayoutFor(place);
        if (lay == null) return false;
        if (_buoyOf != box.Place || (object)_buoyLay != (object)lay || _buoyFloor != box.Floor || _buoyOrigin != place.Offset)
        {
            _buoyOf = box.Place;
            _buoyLay = lay;
            _buoyFloor = box.Floor;
            _buoyOrigin = place.Offset;
            _buoyProbed = 0;
            _buoyRays = 0;
            _buoyReady = false;
            // One spot every 2 units along Z, ends included: Z from 10 to 50 gives 21 spots; a
            // reversed span goes negative and is clamped to 0.
            int spots = Mathf.Max(0, Mathf.FloorToInt((box.Z.y - box.Z.x) / 2f) + 1);
            float edge = 128.25f;
            float west = Mathf.Max(box.X.x + 7f, -edge);
            float east = Mathf.Min(box.X.y - 7f, edge);
            for (int i = 0; i < _buoyLines.Length; i++)
                _buoyLines[i] = new BuoyLine { X = i == 0 ? west : east, Z0 = box.Z.x, Seed = i * 0.61f, Ground = new float[spots], Kind = new byte[spots] };
        }
        if (_buoyReady) return true;
        int perLine = _buoyLines[0].Ground.Length;
        int total = perLine * _buoyLines.Length;
        int mask = HelperFunctions.GetMask(HelperFunctions.LayerType.TerrainMap);
        // Rays start 3 units above the higher of the planned height and 12.5 above the floor, and
        // reach 12 below the floor.
        float top = box.Floor + 12.5f;
        // The ground under every spot is probed a few rays per frame.
        int budget = BuoyProbesPerFrame;
        while (budget > 0 && _buoyProbed < total)
        {
            BuoyLine line = _buoyLines[_buoyProbed / perLine];
            int k = _buoyProbed % perLine;
            float x = line.X - _buoyOrigin.x;
            float z = line.Z0 + k * 2f - _buoyOrigin.z;
            // Planned ground is the higher of layout height and floor decor top, in place-local
            // XZ, lifted back by the origin height.
            float plan = _buoyOrigin.y + Mathf.Max(FinalAscentShoreFlat.Height(lay, x, z), FinalAscentShoreFlat.FloorDecorTop(lay, x, z));
            line.Ground[k] = RealGround(new Vector3(line.X, Mathf.Max(plan, top) + 3f, line.Z0 + k * 2f), box.Floor - 12f, mask, plan);
            budget--;
            _buoyProbed++;
        }
        if (_buoyProbed < total) return false;
        int floats = 0, marks = 0, runs = 0;
        // Spots count as submerged against this level, HeardDeep above the floor.
        float low = box.Floor + HeardDeep;
        foreach (BuoyLine line in _buoyLines) BuoyRuns(line, low, ref floats, ref marks, ref runs);
        _buoyReady = true;
        Plugin.Log.LogInfo((object)(Tag + " Tide: buoy lines at chain place " + box.Place + ": " + floats + " floats and " + marks + " markers in " + runs + " run(s), "
            + string.Format("x {0:0.#}/{1:0.#} (box x {2:0.#}..{3:0.#}), {4} spots per side, ", _buoyLines[0].X, _buoyLines[1].X, box.X.x, box.X.y, perLine)
            + _buoyRays + " of " + total + " on probed ground."));
        return true;
    }

    // Highest hit that is not one of our own objects; the planned height where nothing is hit.
    private float RealGround(Vector3 from, float bottom, int mask, float plan)
    {
        // All hits along the ray are gathered; the distance is kept at least 0.1 so a start at or
        // below the bottom still casts.
        int hits = Physics.RaycastNonAlloc(from, Vector3.down, _buoyHits, Mathf.Max(from.y - bottom, 0.1f), mask, QueryTriggerInteraction.Ignore);
        float top = float.NegativeInfinity;
        for (int i = 0; i < hits; i++)
        {
            Collider hit = _buoyHits[i].collider;
            // Objects whose names start with FA_ are ignored; the highest remaining hit wins.
            if (hit != null && !hit.gameObject.name.StartsWith("FA_", StringComparison.Ordinal)) top = Mathf.Max(top, _buoyHits[i].point.y);
        }
        if (float.IsNegativeInfinity(top)) return plan;
        // Counts spots that found real ground instead of the plan; the total is only logged.
        _buoyRays++;
        return top;
    }

    // Runs of at least four submerged spots get buoys: markers at both ends and every eighth spot, floats between, an end marker last.
    private static void BuoyRuns(BuoyLine line, float low, ref int floats, ref int marks, ref int runs)
    {
        int n = line.Ground.Length;
        int k = 0;
        while (k < n)
        {
            if (line.Ground[k] + BuoyDepth + 0.25f > low)
            {
                line.Kind[k++] = 0;
                continue;
            }
            int first = k;
            while (k < n && line.Ground[k] + BuoyDepth + 0.25f <= low) k++;
            int last = k - 1;
            if (last - first + 1 < 4)
            {
                for (int i = first; i <= last; i++) line.Kind[i] = 0;
                continue;
            }
            runs++;
            for (int i = first; i <= last; i++)
            {
                // Inner markers fall on spot indices divisible by 8 more than 2 spots from both
                // ends: a run 5..20 gets markers at 5, 8 and 16 and the end kind at 20, giving 4
                // markers and 12 floats.
                bool mark = i == first || i == last || i % 8 == 0 && last - i > 2 && i - first > 2;
                line.Kind[i] = i == last ? (byte)4 : mark ? (byte)3 : (i & 1) == 0 ? (byte)1 : (byte)2;
                if (mark) marks++; else floats++;
            }
        }
    }

    private void DrawBuoys(BuoyLine line, Vector3 cam)
    {
        int n = line.Kind.Length;
        float dx = line.X - cam.x;
        // Only spots within 320 units horizontally are considered; half is the half chord of that
        // circle at this X offset, turned into a spot index range.
        if (n == 0 || Mathf.Abs(dx) > 320f) return;
        float half = Mathf.Sqrt(102400f - dx * dx);
        int first = Mathf.Max(0, Mathf.CeilToInt((cam.z - half - line.Z0) / 2f));
        int last = Mathf.Min(n - 1, Mathf.FloorToInt((cam.z + half - line.Z0) / 2f));
        if (last < first) return;
        // One spot past the last drawn is included so the last buoy's pitch can look at its
        // neighbour.
        int reach = Mathf.Min(last + 1, n - 1);
        // Height buffers only grow, to the next power of two, and are reused across lines and
        // frames.
        if (_buoyY.Length < reach - first + 1)
        {
            _buoyY = new float[Mathf.NextPowerOfTwo(reach - first + 1)];
            _buoyRaw = new float[_buoyY.Length];
        }
        float t = _buoyClock;
        float wave = _buoyWave;
        // Sway scales roll and yaw relative to a wave of 0.22.
        float sway = wave / 0.22f;
        for (int k = first; k <= reach; k++)
        {
            float raw = line.Kind[k] == 0 ? 0f : BuoyHeight(line, k, t, wave);
            _buoyRaw[k - first] = raw;
            // Drawn height never sinks below ground + BuoyDepth, so buoys rest on the ground when
            // the water drops; the raw height is kept to measure how far aground each one is.
            _buoyY[k - first] = line.Kind[k] == 0 ? 0f : Mathf.Max(raw, line.Ground[k] + BuoyDepth);
        }
        for (int k = first; k <= last; k++)
        {
            byte kind = line.Kind[k];
            if (kind == 0) continue;
            float z = line.Z0 + k * 2f;
            float dz = z - cam.z;
            float sq = dx * dx + dz * dz;
            // Markers draw out to 320 units, floats only to 160.
            if (sq > (kind >= 3 ? 102400f : 25600f)) continue;
            float y = _buoyY[k - first];
            Vector3 at = new Vector3(line.X, y, z);
            float distance = Mathf.Sqrt(sq);
            if (!BuoySeen(at, distance)) continue;
            float pitch = 0f;
            if (kind != 4 && k + 1 <= reach && line.Kind[k + 1] != 0)
                pitch = Mathf.Clamp(-Mathf.Atan2(_buoyY[k + 1 - first] - y, 2f) * Mathf.Rad2Deg, -12f, 12f);
            float phase = k * 1.37f + line.Seed;
            // 0 while the water is at least 0.25 above the resting height, 1 when it is at or
            // below it; roll and yaw fade out as it rises.
            float aground = Mathf.Clamp01((line.Ground[k] + BuoyDepth + 0.25f - _buoyRaw[k - first]) / 0.25f);
            float roll = Mathf.Sin(t * 0.9f + phase * 1.7f) * 5f * sway * (1f - aground);
            float yaw = Mathf.Sin(t * 0.6f + phase) * 3f * sway * (1f - aground);
            Matrix4x4 pose;
            if (kind >= 3)
            {
                // A marker on dry ground tips over around its base.
                float side = Mathf.Sin(phase * 12.9898f) >= 0f ? 1f : -1f;
                // Tip side comes from the sign of a sine of the phase and tip angle lies between
                // 70° and MarkTipMax, both fixed per spot so a marker always falls the same way.
                float tip = Mathf.Lerp(70f, MarkTipMax, Mathf.Repeat(phase * 0.6180339f, 1f));
                Vector3 pivot = new Vector3(0f, 0.10749999f, 0f);
                // Translating by the pivot, rotating, then translating back turns the marker about
                // its base instead of its mesh origin.
                pose = Matrix4x4.TRS(at + pivot, Quaternion.Euler(pitch, yaw, roll + side * tip * aground), Vector3.one) * Matrix4x4.Translate(-pivot);
            }
            else
            {
                // A float resting aground keeps a fixed per-spot yaw offset of up to 4°.
                float twist = Mathf.Sin(phase * DarkFrom) * 4f * aground;
                pose = Matrix4x4.TRS(at, Quaternion.Euler(pitch, yaw + twist, roll), Vector3.one);
            }
            // Kinds 1 to 4 index the meshes in BuoyKit's order: two float variants, a marker with
            // rope and an end marker without.
            Mesh mesh = _buoyMeshes[kind - 1];
            // Within 50 units the shadow-casting setup is used; farther buoys draw without
            // shadows.
            if (distance <= 50f) Graphics.RenderMesh(in _buoyDraw, mesh, 0, pose);
            else Graphics.RenderMesh(in _buoyDrawFar, mesh, 0, pose);
        }
    }

    /// <summary>
    /// Water level is sampled at the spot in weather, with the plain tide level as fallback; the
    /// two sines add a bob of at most 0.9 times the wave.
    /// </summary>
    private float BuoyHeight(BuoyLine line, int k, float t, float wave)
    {
        float z = line.Z0 + k * 2f;
        float level = _tideLevel;
        if (_weather)
        {
            float surface = SurfaceAt(new Vector3(line.X, _tideLevel, z));
            level = surface > float.MinValue ? surface : _tideLevel;
        }
        float phase = k * 1.37f + line.Seed;
        float bob = (Mathf.Sin(t * 0.8f + phase) * 0.6f + Mathf.Sin(t * 1.3f + phase * 2.1f) * 0.3f) * wave;
        return level + bob;
    }

    // The amulet statues' particles are moved to a render queue after the water surface, searched every 5 s up to six times.
    private void LiftStatueGlow(TideBox box)
    {
        // A new place restarts the search count and timer.
        if (_beamOf != box.Place)
        {
            _beamOf = box.Place;
            _beamTried = 0;
            _beamDone = false;
            _beamNext = 0f;
        }
        if (_beamDone || Time.time < _beamNext) return;
        _beamNext = Time.time + 5f;
        _beamTried++;
        HashSet<Transform> statues = new HashSet<Transform>();
        foreach (ParticleSystemRenderer part in Object.FindObjectsByType<ParticleSystemRenderer>(FindObjectsInactive.Include, FindObjectsSortMode.None))
        {
            // Only particle parts with the beam name inside the box, within 2 units, count; each
            // is traced up to its statue root by name prefix, or stands alone when none is found.
            if (part == null || part.gameObject.name != BeamPart || !box.Holds(part.transform.position, 2f)) continue;
            Transform root = part.transform;
            for (Transform up = part.transform; up != null; up = up.parent)
            {
                if (up.name.StartsWith(StatueRoot, StringComparison.Ordinal))
                {
                    root = up;
                    break;
                }
            }
            statues.Add(root);
        }
        int lifted = 0;
        // Copies are shared across every statue in one search, so each source material is copied
        // once.
        Dictionary<Material, Material> copies = new Dictionary<Material, Material>();
        foreach (Transform statue in statues)
            foreach (ParticleSystemRenderer part in statue.GetComponentsInChildren<ParticleSystemRenderer>(true))
                if (LiftParticles(part, copies)) lifted++;
        // The search stops once anything was lifted or after six tries.
        if (lifted > 0 || _beamTried >= 6)
        {
            _beamDone = true;
            Plugin.Log.LogInfo((object)(Tag + " Tide: " + lifted + " particle part(s) of " + statues.Count + " amulet statue(s) at chain place " + box.Place + " drawn "
                + "after the water surface (queue " + BeamQueue + "+, " + _beamTried + " search(es))."));
        }
    }

    /// <summary>
    /// Materials with queues from 2501 up to below BeamQueue are swapped for copies at BeamQueue
    /// plus their offset above 3000, clamped to BeamQueueSpan, keeping their order: 3010 maps to
    /// BeamQueue + 10 when the span allows, 2600 to BeamQueue. Materials already at BeamQueue or
    /// above are skipped, so a repeated call copies nothing.
    /// </summary>
    private static bool LiftParticles(ParticleSystemRenderer one, Dictionary<Material, Material> copies)
    {
        if (one == null) return false;
        Material[] sheets = one.sharedMaterials;
        bool lifted = false;
        for (int i = 0; i < sheets.Length; i++)
        {
            Material sheet = sheets[i];
            if (sheet == null || sheet.renderQueue >= BeamQueue || sheet.renderQueue < 2501) continue;
            if (!copies.TryGetValue(sheet, out Material copy))
            {
                int queue = BeamQueue + Mathf.Clamp(sheet.renderQueue - 3000, 0, BeamQueueSpan);
                copy = new Material(sheet) { name = sheet.name + " (over tide)", renderQueue = queue };
                copies[sheet] = copy;
            }
            sheets[i] = copy;
            lifted = true;
        }
        // The material array is written back only when a slot changed.
        if (lifted) one.sharedMaterials = sheets;
        return lifted;
    }

    /// <summary>
    /// Builds the meshes and material once; after a failure it tries again no sooner than 5 s of
    /// unscaled time later.
    /// </summary>
    private static bool BuoyKit()
    {
        if (_buoyMeshes != null && _buoyLook != null) return true;
        if (Time.unscaledTime < _buoyKitRetry) return false;
        _buoyKitRetry = Time.unscaledTime + 5f;
        Texture2D palette = new Texture2D(4, 1, TextureFormat.RGBA32, false) { name = "FA_BuoyPalette" };
        // A 4-pixel point-filtered palette lets mesh UVs pick flat colours without blending.
        palette.filterMode = FilterMode.Point;
        palette.wrapMode = TextureWrapMode.Clamp;
        palette.hideFlags = HideFlags.DontUnloadUnusedAsset;
        palette.SetPixels(BuoyPalette);
        palette.Apply(false, true);
        Material look = BuoyMaterial(palette, out string from);
        if (look == null)
        {
            Plugin.Log.LogWarning((object)"[FinalAscent] Tide: no lit material for the buoys - none drawn.");
            return false;
        }
        _buoyLook = look;
        _buoyMeshes = new Mesh[] { SmallFloat(0, 1), SmallFloat(1, 0), Marker(true), Marker(false) };
        _buoyDraw = new RenderParams(look) { layer = 0, shadowCastingMode = ShadowCastingMode.On, receiveShadows = true };
        // RenderParams is a struct, so the far setup is a copy whose shadow change leaves the near
        // one untouched.
        _buoyDrawFar = _buoyDraw;
        _buoyDrawFar.shadowCastingMode = ShadowCastingMode.Off;
        Plugin.Log.LogInfo((object)("[FinalAscent] Tide: buoy look from '" + from + "' (" + look.shader.name + ")."));
        return true;
    }

    // Copies an opaque game item material on the game's standard shader, else a fresh one, and paints it with the palette.
    private static Material BuoyMaterial(Texture2D palette, out string from)
    {
        Material found = null;
        from = "W/Peak_Standard (fresh)";
        ItemDatabase items = SingletonAsset<ItemDatabase>.Instance;
        if (items != null && items.itemLookup != null)
        {
            foreach (KeyValuePair<ushort, Item> entry in items.itemLookup)
            {
                if (entry.Value == null) continue;
                foreach (MeshRenderer mesh in entry.Value.GetComponentsInChildren<MeshRenderer>(true))
                {
                    Material sheet = mesh.sharedMaterial;
                    if (sheet != null && sheet.shader != null && sheet.shader.name == "W/Peak_Standard" && sheet.renderQueue < 2450)
                    {
                        found = sheet;
                        from = entry.Value.gameObject.name + " / " + sheet.name;
                        break;
                    }
                }
                if (found != null) break;
            }
        }
        Material made;
        if (found != null) made = new Material(found);
        else
        {
            Shader shader = Shader.Find("W/Peak_Standard");
            if (shader == null)
            {
                shader = Shader.Find("Universal Render Pipeline/Lit");
                from = "URP Lit";
            }
            if (shader == null) return null;
            made = new Material(shader);
        }
        made.name = "FA_Buoy";
        made.hideFlags = HideFlags.DontUnloadUnusedAsset;
        foreach (string key in new[] { "_BaseTexture", "_MainTex", "_BaseMap" })
        {
            if (made.HasProperty(key))
            {
                made.SetTexture(key, palette);
                made.SetTextureScale(key, Vector2.one);
                made.SetTextureOffset(key, Vector2.zero);
            }
        }
        foreach (string key in new[] { "_Tint", "_BaseColor", "_Color", "_Color1", "_Color21", "_Color3" })
            if (made.HasProperty(key)) made.SetColor(key, Color.white);
        foreach (string key in new[] { "_Texture1", "_Texture2", "_Texture3" })
            if (made.HasProperty(key)) made.SetTexture(key, Texture2D.blackTexture);
        if (made.HasProperty("_BaseTexAmount")) made.SetFloat("_BaseTexAmount", 1f);
        if (made.HasProperty("_UseUV2")) made.SetFloat("_UseUV2", 0f);
        return made;
    }

    /// <summary>
    /// Three lathed bands of one spheroid around a horizontal axis, with the end bands taking caps
    /// and the middle band taking middle; the two float meshes swap these values. A rope is added
    /// to each float.
    /// </summary>
    private static Mesh SmallFloat(int caps, int middle)
    {
        BuoyShape shape = new BuoyShape();
        Vector3 axis = new Vector3(0f, BuoyAxis, 0f);
        Lathe(shape, axis, Vector3.forward, Vector3.right, Spheroid(FloatHalfLength, 0.22f, 0f, 0.3f, 4), caps, 12);
        Lathe(shape, axis, Vector3.forward, Vector3.right, Spheroid(FloatHalfLength, 0.22f, 0.3f, 0.7f, 5), middle, 12);
        Lathe(shape, axis, Vector3.forward, Vector3.right, Spheroid(FloatHalfLength, 0.22f, 0.7f, 1f, 4), caps, 12);
        Rope(shape);
        return shape.Done("FA_BuoyFloat");
    }

    /// <summary>
    /// A body of three lathed spheroid bands around the pivot used when tipping, a thin mast from
    /// just above it to MastTop and a small ball at the top; the end marker leaves out the rope.
    /// </summary>
    private static Mesh Marker(bool rope)
    {
        BuoyShape shape = new BuoyShape();
        Vector3 pivot = new Vector3(0f, 0.10749999f, 0f);
        Lathe(shape, pivot, Vector3.up, Vector3.right, Spheroid(MarkRadius, MarkRadius, 0f, 0.62f, 8), 2, DolphinMostDrawn);
        Lathe(shape, pivot, Vector3.up, Vector3.right, Spheroid(MarkRadius, MarkRadius, 0.62f, 0.76f, 2), 0, DolphinMostDrawn);
        Lathe(shape, pivot, Vector3.up, Vector3.right, Spheroid(MarkRadius, MarkRadius, 0.76f, 1f, 4), 2, DolphinMostDrawn);
        float mastFoot = pivot.y + 0.378f;
        Lathe(shape, Vector3.zero, Vector3.up, Vector3.right, new Vector4[] { new Vector4(mastFoot, 0.045f, 0f, 1f), new Vector4(MastTop, 0.045f, 0f, 1f) }, 1, 6);
        Lathe(shape, new Vector3(0f, 1.3180001f, 0f), Vector3.up, Vector3.right, Spheroid(0.14f, 0.14f, 0f, 1f, 6), 0, 10);
        if (rope) Rope(shape);
        return shape.Done(rope ? "FA_BuoyMarker" : "FA_BuoyMarkerEnd");
    }
}
