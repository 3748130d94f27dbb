// The flat shore's tide (FinalAscentFlood): its boxes, its level over the 60 s cycle and the chain place
// whose sea life is drawn. Written from the callers in FinalAscentFlood*.cs and the other files that read
// TideBoxAt / TideWet / TideDrawnOver / Snapshot.
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace TrueFinalAscent
{
    internal sealed partial class FinalAscentFlood
    {
        // The tide's rise over a box's floor: floor + 6.25 at low water, floor + 12.5 at high water
        // (FinalAscentShockFrostWater logs a frozen level as its share "between floor plus 6.25 and floor
        // plus 12.5"; both are whole PondSteps, 10 and 20).
        private const float TideRiseLow = 10f * PondStep;
        private const float TideRiseHigh = 20f * PondStep;

        // The chain place whose sea life is drawn; -1 = none. The flat shore place whose box holds the eye.
        private int _drawPlace = -1;
        private readonly List<TideBox> _boxes = new List<TideBox>();
        // The tide's current rise over every box's floor (the same for all boxes; each box adds its floor).
        private float _tideRise = TideRiseLow;
        private float _drawPickAt;
        private static readonly List<int> TidePlaces = new List<int>();

        // The tide's height over a box: its floor plus the tide's rise.
        private float LevelOf(float floor) => floor + _tideRise;

        // The tide cycle's phase in seconds (0..TideCycle) on the shared clock, after a shift in seconds:
        // every machine reads the same raw clock, so every machine has the same tide.
        private static float Running(double shift)
        {
            double t = (FinalAscentWeatherCycle.Raw() - shift) % TideCycle;
            if (t < 0d) t += TideCycle;
            return (float)t;
        }

        // The share of high water at a phase: low for TideLowFor s, rising over TideTurn s, high for
        // TideHighFor s, falling over TideTurn s (the order the constants are declared in; the canyon
        // springs' show window, phase 20..30, is then the rise).
        private static float ShareAt(float phase)
        {
            if (phase < TideLowFor) return 0f;
            phase -= TideLowFor;
            if (phase < TideTurn) return Mathf.SmoothStep(0f, 1f, phase / TideTurn);
            phase -= TideTurn;
            if (phase < TideHighFor) return 1f;
            phase -= TideHighFor;
            return 1f - Mathf.SmoothStep(0f, 1f, Mathf.Clamp01(phase / TideTurn));
        }

        // The tide's frame, run every frame, also while the flood is inactive: boxes, level, drawn place,
        // and the flood's tide-only state.
        private void Tide()
        {
            TideBoxes();
            _tideOn = _boxes.Count > 0;

            _tidePhase = Running(_tideShift);
            _tideShare = ShareAt(_tidePhase);
            _tideRise = Mathf.Lerp(TideRiseLow, TideRiseHigh, _tideShare);
            // Nothing among the callers starts a drop (DropTo / RefillFor stay unused): the sea never drains.
            _tideDrop = 0f;

            TideDrawPlace();
            TideWaterState();
        }

        // The boxes are the flat shore places of the chain (FinalAscentShoreFlat.Places), each over the plan's
        // floor and x/z ranges (FinalAscentShoreFlat.Floor) - the same squares the lava and frost tides take.
        // Re-read every TidePick s; boxes of the same places are updated in place, so indices held by the
        // shark and the dolphins stay valid.
        private void TideBoxes()
        {
            if (Time.time < _boxesAt) return;
            _boxesAt = Time.time + TidePick;

            TidePlaces.Clear();
            // Only during a run with the chain built and the level loaded.
            if (FinalAscentPlace.InRun() && !FinalAscentBuilder.Building && FinalAscentBuilder.ChainBuild)
                TidePlaces.AddRange(FinalAscentShoreFlat.Places);

            int n = 0;
            bool same = true;
            for (int i = 0; i < TidePlaces.Count; i++)
            {
                if (!FinalAscentShoreFlat.Floor(TidePlaces[i], out float floor, out Vector2 xs, out Vector2 zs)) continue;
                Vector2 x = new Vector2(Mathf.Min(xs.x, xs.y), Mathf.Max(xs.x, xs.y));
                Vector2 z = new Vector2(Mathf.Min(zs.x, zs.y), Mathf.Max(zs.x, zs.y));
                if (same && n < _boxes.Count && _boxes[n].Place == TidePlaces[i])
                {
                    TideBox box = _boxes[n];
                    box.X = x;
                    box.Z = z;
                    box.Floor = floor;
                }
                else
                {
                    if (same)
                    {
                        // From here on the list differs: the rest is built anew.
                        same = false;
                        _boxes.RemoveRange(n, _boxes.Count - n);
                    }
                    _boxes.Add(new TideBox { Place = TidePlaces[i], X = x, Z = z, Floor = floor });
                }
                n++;
            }
            if (n < _boxes.Count) _boxes.RemoveRange(n, _boxes.Count - n);
        }

        // The drawn place is the one whose box holds the eye. It is kept while the eye stays within
        // TideMargin of its box (so the sea life does not flicker on the edge), and re-picked every TidePick s.
        private void TideDrawPlace()
        {
            int box = _drawPlace >= 0 ? IndexOf(_drawPlace) : -1;
            if (!_tideOn)
            {
                box = -1;
            }
            else if (Time.time >= _drawPickAt || box < 0)
            {
                _drawPickAt = Time.time + TidePick;
                Camera eye = Eye();
                Character me = Character.localCharacter;
                bool has = eye != null || me != null;
                Vector3 at = eye != null ? eye.transform.position : me != null ? me.Center : Vector3.zero;
                if (!has) box = -1;
                else if (box < 0 || !_boxes[box].Holds(at, TideMargin))
                {
                    box = -1;
                    for (int i = 0; i < _boxes.Count; i++)
                        if (_boxes[i].Holds(at, 0f)) { box = i; break; }
                }
            }

            int place = box >= 0 ? _boxes[box].Place : -1;
            if (place != _drawPlace)
            {
                _drawPlace = place;
                _drawSince = Time.time;
                if (place >= 0) Plugin.Log.LogInfo(Tag + " Tide: drawn at chain place " + place + ".");
            }

            if (box >= 0)
            {
                TideBox b = _boxes[box];
                _tideX = b.X;
                _tideZ = b.Z;
                _tideFloor = b.Floor;
            }
            else if (_boxes.Count > 0)
            {
                // No box holds the eye: the level is read over the first box (plainest choice; nothing is drawn).
                _tideFloor = _boxes[0].Floor;
            }
            _tideLevel = LevelOf(_tideFloor);
            _tideSeen = _drawPlace >= 0;
        }

        // A tide alone makes the flood active (the flood's water is then the tide's, see Update); when the
        // boxes are gone and no weather runs, the flood ends. The tide's surface shows only over a drawn box.
        private void TideWaterState()
        {
            if (_tideOn && !_active && !_weather)
            {
                _active = true;
                _scene = (int)SceneManager.GetActiveScene().handle;
                _level = _tideLevel;
                Load();
                Build();
                Plugin.Log.LogInfo(Tag + " Tide: " + _boxes.Count + " flat shore box(es), the tide runs.");
            }
            else if (!_tideOn && _active && !_weather)
            {
                Clear();
                Plugin.Log.LogInfo(Tag + " Tide: no flat shore box - the tide is gone.");
            }
            if (_surface != null && !_weather && _tideOn && _surface.activeSelf != _tideSeen) _surface.SetActive(_tideSeen);
        }

        // The tide's surface over a point: its level in the box that holds the point, else float.MinValue.
        private float TideAt(Vector3 at)
        {
            foreach (TideBox box in _boxes) if (box.Holds(at, 0f)) return LevelOf(box.Floor);
            return float.MinValue;
        }

        // Whether a point is in a tide box; level = the tide's height there (the callers compare it with
        // heights: pond surfaces, lagoon tables, the eye's y).
        internal static bool TideBoxAt(Vector3 at, out float level)
        {
            level = float.NaN;
            if (_instance == null || !_instance._tideOn) return false;
            foreach (TideBox box in _instance._boxes)
                if (box.Holds(at, 0f))
                {
                    level = _instance.LevelOf(box.Floor);
                    return true;
                }
            return false;
        }

        // Whether a point is under the tide's water.
        internal static bool TideWet(Vector3 at) => TideBoxAt(at, out float level) && at.y < level;

        internal static float TideLevelNow => _instance != null ? _instance._tideLevel : 0f;

        // The water a slide soaks in: the weather's plain level, and the tide's rise over its boxes' floors
        // (the callers name it TideRise and send it to other machines, whose own boxes add their floors);
        // NaN where there is none.
        internal static void Snapshot(out float level, out float tide)
        {
            level = _instance != null && _instance._active && _instance._weather ? _instance._level : float.NaN;
            tide = _instance != null && _instance._tideOn ? _instance._tideRise : float.NaN;
        }

        // The water level at x, z from a Snapshot: the higher of the plain level and, inside a tide box,
        // the box's floor plus the tide's rise.
        internal static float SnapshotAt(float x, float z, float level, float tide)
        {
            if (float.IsNaN(tide) || _instance == null) return level;
            Vector3 at = new Vector3(x, 0f, z);
            foreach (TideBox box in _instance._boxes)
                if (box.Holds(at, 0f))
                {
                    float high = box.Floor + tide;
                    return float.IsNaN(level) ? high : Mathf.Max(level, high);
                }
            return level;
        }
    }
}
