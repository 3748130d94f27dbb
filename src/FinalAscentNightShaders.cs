using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using UnityEngine;
using UnityEngine.Rendering;

namespace TrueFinalAscent
{
    /// <summary>
    /// Swaps the world materials to night versions of their shaders, loaded from a bundle beside
    /// the plugin: wrap 2.0, exponents 0.45/0.60.
    ///
    /// Materials are switched a slice per frame while the lift is at or above SwapAt, and walked
    /// back to their original shaders, keywords and render queue when it drops below.
    /// </summary>
    internal static class FinalAscentNightShaders
    {
        private const string Tag = "[FinalAscent]";

        // the bundle beside the plugin's assembly
        private const string FileName = "truefinalascent.nightshaders.bundle";
        private const string Formula = "Wrap 2.0 (grazing ground 74 % instead of 0), exponents " +
                                       "0.45/0.60 (halved every 10 m, like real light), all 20 " +
                                       "shaders in full";

        /// <summary>Below this lift the original shaders are kept, so daylight stays untouched.</summary>
        private const float SwapAt = 0.02f;

        /// <summary>
        /// Seconds between scans, so materials that appear later are caught by a later scan, up to
        /// Looks scans.
        /// </summary>
        private const float Sweep = 8f;

        /// <summary>
        /// At most this many scans per switch-on. The count resets each time _on goes from false to
        /// true.
        /// </summary>
        private const int Looks = 4;

        private static int _looked;
        private static bool _preloaded;
        private static bool _paired;
        private static bool _broken;
        private static bool _on;
        private static float _nextSweep;

        // The night shaders whose variants are warmed, one per WarmNext call.
        private static int _warmed;
        private static List<Shader> _warmList;

        // Milliseconds a frame may spend switching materials.
        private const double Budget = 3.0;

        internal static void Preload()
        {
            // The flag is set before any work, so a failed load is never retried; _broken stays
            // set.
            if (_preloaded) return;
            _preloaded = true;
            try
            {
                GraphicsDeviceType api = SystemInfo.graphicsDeviceType;
                // DXBC runs on both Direct3D 11 and 12, so both pass; every other API keeps the
                // originals.
                switch (api)  // the bundle carries only D3D11 bytecode
                {
                    case GraphicsDeviceType.Direct3D11:
                    case GraphicsDeviceType.Direct3D12:
                        break;
                    default:
                        _broken = true;
                        Plugin.Log.LogInfo(Tag + " Night shader: " + api + " does not speak DXBC - the bundle carries "
                                           + "only D3D11 bytecode, so PEAK's original stays.");
                        return;
                }
                // Falls back to the working directory when no directory can be taken from the
                // assembly location.
                string dir = Path.GetDirectoryName(typeof(FinalAscentNightShaders).Assembly.Location) ?? ".";
                string path = Path.Combine(dir, FileName);
                if (!File.Exists(path))
                {
                    _broken = true;
                    Plugin.Log.LogInfo(Tag + " Night shader: '" + FileName + "' is missing - light stays PEAK's toon model.");
                    return;
                }
                AssetBundle b = AssetBundle.LoadFromFile(path);
                if (b == null)
                {
                    _broken = true;  // a bundle from another Unity version cannot be opened here
                    Plugin.Log.LogWarning(Tag + " Night shader: '" + FileName + "' cannot be opened - probably built with a Unity version other "
                                          + "than 6000.3.15f1.");
                    return;
                }
                try
                {
                    foreach (Shader s in b.LoadAllAssets<Shader>())
                    {
                        if (s == null) continue;
                        // the shaders must survive the bundle's unload
                        s.hideFlags |= HideFlags.DontUnloadUnusedAsset;
                        _inBundle[s.name] = s;
                    }
                }
                finally
                {
                    // Unload(false) releases the bundle but keeps the loaded shaders. The hide
                    // flag keeps unused-asset unloading from dropping them later.
                    b.Unload(false);
                }
            }
            catch (Exception ex)
            {
                _broken = true;
                Plugin.Log.LogWarning(Tag + " Night shader not loadable: " + ex.Message);
            }
        }

        private static bool Ready
        {
            get
            {
                if (_broken) return false;
                if (_paired) return true;
                Preload();
                if (_broken) return false;
                // Set before pairing, so pairing runs only once. A throw or zero usable versions
                // marks the feature broken instead.
                _paired = true;

                // Each night shader is paired with its day shader by name, and used only when it
                // runs on this card and its properties and keywords still match the day shader's.
                // A mismatch leaves its materials alone.
                GraphicsDeviceType api = SystemInfo.graphicsDeviceType;
                try
                {
                    int unknown = 0;
                    foreach (var map in Pairs)
                    {
                        string from = map.Item1, to = map.Item2;
                        // Pairs map a day name to a night name, and the bundle is looked up by the
                        // night name.
                        _inBundle.TryGetValue(to, out Shader clone);
                        if (clone == null)
                        {
                            Plugin.Log.LogWarning(Tag + " Night shader: '" + from + "' -> '" + to + "': version not in the bundle.");
                            continue;
                        }
                        if (!clone.isSupported)
                        {
                            Plugin.Log.LogWarning(Tag + " Night shader: '" + to + "' does not run on this card " +
                                                  "(" + api + ") - '" + from + "' stays.");
                            continue;
                        }
                        Shader day = Shader.Find(from);
                        // A day shader not loaded yet is still registered by name. NightOf checks
                        // it with Same once a material on it shows up.
                        if (day != null)
                        {
                            string differ = Same(day, clone);
                            if (differ != null)
                            {
                                Plugin.Log.LogWarning(Tag + " Night shader: '" + to + "' no longer matches '" + from + "' (" + differ
                                                      + ") - PEAK changed the shader; rebuild tools/NightShaderBundle. Until then this shader stays the original.");
                                continue;
                            }
                            _night[day] = clone;
                            _dayOf[clone] = day;
                        }
                        else
                        {
                            unknown++;
                        }
                        // The _dayName key set is how Gather and DayOf recognise a material that
                        // is already on a night shader.
                        _nightByName[from] = clone;
                        _dayName[clone] = from;
                    }
                    Plugin.Log.LogInfo(Tag + " Night shaders loaded: " + _nightByName.Count + " of " + Pairs.Length + " versions "
                                       + "match and run, " + unknown + " original(s) not loaded yet (PEAK " + Application.version
                                       + ", Unity " + Application.unityVersion + ", " + api + "). Contents: " + Formula + ".");
                    // With no usable version the whole swap stays off for the session.
                    if (_nightByName.Count == 0)
                    {
                        _broken = true;
                        return false;
                    }
                    return true;
                }
                catch (Exception ex)
                {
                    _broken = true;
                    Plugin.Log.LogWarning(Tag + " Night shader not loadable: " + ex.Message);
                    return false;
                }
            }
        }

        /// <summary>
        /// Whether a pair of shaders differ in their properties - names, count, order, types - or
        /// their keyword space. Null when they match, otherwise what differs.
        /// </summary>
        internal static string Same(Shader a, Shader b)
        {
            // Property order counts, so a reorder or rename is a mismatch. Keywords are compared
            // as sets, so their order is ignored and only counts are reported.
            int n = a.GetPropertyCount();
            int m = b.GetPropertyCount();
            if (n != m) return n + " vs " + m + " properties";
            for (int i = 0; i < n; i++)
                if (a.GetPropertyName(i) != b.GetPropertyName(i) || a.GetPropertyType(i) != b.GetPropertyType(i))
                    return "Property " + i + ": '" + a.GetPropertyName(i) + "' vs '" + b.GetPropertyName(i) + "'";
            var ka = new HashSet<string>(a.keywordSpace.keywordNames);
            var kb = new HashSet<string>(b.keywordSpace.keywordNames);
            return ka.SetEquals(kb) ? null : ka.Count + " vs " + kb.Count + " keywords";
        }

        private static Shader NightOf(Shader day)
        {
            // A hit may hold null. A day shader that failed the check is remembered, so Same is
            // not run again for it.
            if (_night.TryGetValue(day, out Shader s)) return s;
            s = null;
            if (_nightByName.TryGetValue(day.name, out Shader version))
            {
                string differ = Same(day, version);
                if (differ == null)
                {
                    s = version;
                    // the first day shader this clone resolved from is the one its materials return to
                    if (!(_dayOf.TryGetValue(version, out Shader known) && known != null)) _dayOf[version] = day;
                }
                else
                {
                    Plugin.Log.LogWarning(Tag + " Night shader: a copy of '" + day.name + "' differs (" + differ + ") - its materials stay original.");
                }
            }
            // Cached even when null, including for day shaders with no pair at all.
            _night[day] = s;
            return s;
        }

        private static Shader DayOf(Shader night)
        {
            if (night == null || !_dayName.TryGetValue(night, out string day)) return null;
            // Falls back to Shader.Find by the day name. A miss is not cached, so it is retried on
            // the next call.
            if (!(_dayOf.TryGetValue(night, out Shader d) && d != null))
            {
                d = Shader.Find(day);
                if (d != null) _dayOf[night] = d;
            }
            return d;
        }

        // -----------------------------------------------------------------

        /// <summary>
        /// True once the night shaders are loaded and paired.
        /// </summary>
        internal static bool Prepare()
        {
            return Ready;
        }

        /// <summary>
        /// Warm the variants of one night shader. Returns true while there are more to warm,
        /// false when there is nothing (more) to do.
        ///
        /// Two passes are requested: the scriptable render pipeline pass and the shadow caster.
        /// A variant that does not exist is skipped by the request itself.
        /// </summary>
        internal static bool WarmNext()
        {
            if (!Ready) return false;
            // The list is taken once. Versions paired later are not warmed.
            if (_warmList == null) _warmList = new List<Shader>(_nightByName.Values);
            if (_warmed >= _warmList.Count) return false;
            Shader s = _warmList[_warmed++];
            // A null entry still uses up its slot.
            if (s == null) return _warmed < _warmList.Count;
            var c = new ShaderVariantCollection();
            try { c.Add(new ShaderVariantCollection.ShaderVariant(s, PassType.ScriptableRenderPipeline)); }
            catch (Exception) { /* pass not present - skip, never an error */ }
            try { c.Add(new ShaderVariantCollection.ShaderVariant(s, PassType.ShadowCaster)); }
            catch (Exception) { }
            try { if (c.variantCount > 0) c.WarmUp(); }
            catch (Exception) { }  // a refused list must never turn into an error in the mod
            // The collection is destroyed at the end of the frame, after its warm-up.
            UnityEngine.Object.Destroy(c);
            return _warmed < _warmList.Count;
        }

        /// <summary>
        /// One step of the switch: restoration below SwapAt, gathering a slice at a time at or
        /// above it, and nothing while held.
        /// </summary>
        internal static void Shade(float lift)
        {
            if (lift < SwapAt)
            {
                _held = false;          // dropping below ends the hold
                // Clear only queues the walk back. Restore below does its first slice in this same
                // call.
                if (_on) Clear();
                if (_restoring) Restore();
                return;
            }
            // While held, any lift at or above SwapAt does nothing until the lift drops or Unhold
            // is called.
            if (_held) return;          // held after Release

            // Materials not yet walked back stay in _swapped. Gather then skips them, so they keep
            // the night shader.
            if (_restoring)             // a new pass interrupts the walk back
            {
                _restoring = false;
                _back.Clear();
                _backAt = 0;
                _late = null;
                _lateAt = 0;
            }

            if (!Ready) return;

            // Each switch-on starts a fresh run of scans; the first may start at once.
            if (!_on)
            {
                _on = true;
                _nextSweep = 0f;
                _looked = 0;
            }

            // A scan in progress continues every frame. A new one needs the interval elapsed,
            // scans left and the scene scan's materials.
            bool start = _sweep == null && _looked < Looks
                         && Time.unscaledTime >= _nextSweep
                         // only once the scene scan has its materials
                         && FinalAscentSceneScan.MaterialsReady;

            if (_sweep != null || start)
            {
                if (_sweep == null)
                {
                    // Timed from the scan's start. Starting at 100 s allows the next scan at 108 s
                    // even if this one ran until 101 s.
                    _nextSweep = Time.unscaledTime + Sweep;
                    _looked++;
                }
                float t0 = Time.realtimeSinceStartup;
                _sweepTook += Gather();
                _sweepMs += (Time.realtimeSinceStartup - t0) * 1000f;
                // _sweep is null after Gather only when the scan finished this frame.
                if (_sweep == null && _sweepTook > 0)
                {
                    Plugin.Log.LogInfo(Tag + " Night shaders (" + _looked + "/" + Looks + "): " + _sweepTook + " material(s) "
                                       + "swapped, " + _swapped.Count + " in total, " + _sweepMs.ToString("0.#") + " ms across several frames.");
                }
                if (_sweep == null) { _sweepTook = 0; _sweepMs = 0f; }
            }
        }

        // Reset when a gather finishes, so each sweep logs its own time rather than a running total.
        private static int _sweepTook;
        private static float _sweepMs;

        // -----------------------------------------------------------------

        private static readonly Stopwatch Clock = new Stopwatch();

        private static bool Spent(int i)
        {
            // The clock is read only every 16th material, at offsets 15, 31 and so on. A slice
            // therefore processes at least 16 materials and may pass the 3 ms budget by up to 15.
            return (i & 15) == 15 && Clock.Elapsed.TotalMilliseconds >= Budget;
        }

        private static bool _restoring;
        private static int _backAt;
        private static int _backCount;
        private static bool _held;
        private static Material[] _late;
        private static int _lateAt;
        private const float LateAge = 1.5f;

        /// <summary>
        /// Switch the materials of the current scan until the frame slice is spent.
        /// </summary>
        private static int Gather()
        {
            if (_sweep == null)
            {
                _sweep = FinalAscentSceneScan.Materials(6.5f);
                _at = 0;
            }
            Clock.Restart();
            int n = _sweep.Length;
            int took = 0;
            int i = _at;
            for (; i < n && !Spent(i - _at); i++)
            {
                Material m = _sweep[i];
                // Recorded materials are skipped, so each swaps once per cycle and its recorded
                // original is never overwritten by a night shader.
                if (m == null || m.shader == null || _swapped.ContainsKey(m)) continue;

                Shader s = m.shader;
                // DayOf may return null here. Release and Restore then resolve the day shader
                // again from the material's shader.
                if (_dayName.ContainsKey(s))
                {
                    // already on a night shader: keep it and remember its day shader
                    _swapped[m] = DayOf(s);
                    _words[m] = m.shaderKeywords;
                    continue;
                }
                Shader night = NightOf(s);
                if (night == null) continue;            // not one of the paired shaders

                // Keywords and queue are read before the shader change and written back after it,
                // so the material keeps them across the switch.
                string[] words = m.shaderKeywords;
                int queue = m.renderQueue;

                _swapped[m] = s;
                _words[m] = words;
                m.shader = night;
                m.shaderKeywords = words;
                m.renderQueue = queue;
                took++;

                // Logs the keyword carry-over for at most four materials per process.
                if (words.Length > 0 && _checked < 4) { _checked++; Plugin.Log.LogInfo(Tag + " Keywords on '" + m.name + "': before ["
                                                       + string.Join(", ", words) + "], after ["
                                                       + string.Join(", ", m.shaderKeywords) + "]."); }
            }
            // The position is kept, so the next frame continues this scan where it stopped.
            _at = i;

            if (_at >= _sweep.Length)
            {
                _sweep = null;
                _at = 0;        // the next scan starts again from the beginning
            }
            return took;
        }

        private static int _at, _checked;

        /// <summary>
        /// The shader a material had before it was swapped, or its current shader when it was not.
        /// </summary>
        internal static Shader OriginalOf(Material one)
        {
            return one == null ? null : (_swapped.TryGetValue(one, out Shader raw) ? raw : one.shader);
        }

        /// <summary>
        /// True while materials are being walked back to their original shader.
        /// </summary>
        internal static bool Busy { get { return _restoring; } }

        /// <summary>
        /// Ends the swap and starts walking the swapped materials back, a slice per frame.
        /// </summary>
        internal static void Clear()
        {
            _on = false;
            _sweep = null;
            _at = 0;
            // With nothing swapped no walk back starts, and Busy stays false.
            if (_swapped.Count == 0)
                return;

            _back.Clear();
            // The walk back follows this snapshot. Materials swapped later are not added to it.
            foreach (KeyValuePair<Material, Shader> kv in _swapped) _back.Add(kv.Key);
            _backAt = 0;
            _backCount = _back.Count;
            _restoring = true;
        }

        /// <summary>
        /// Put the original shaders back now, every material, in one pass, and hold the swap
        /// until Unhold or until the lift drops below SwapAt. Returns how many were restored.
        ///
        /// A material whose shader has no day version keeps its own shader rather than getting a
        /// wrong one.
        /// </summary>
        internal static int Release()
        {
            // Held first, so Shade ignores high lift until the lift drops or Unhold.
            _held = true;

            int took = 0;
            foreach (KeyValuePair<Material, Shader> kv in _swapped)
            {
                Material m = kv.Key;
                if (m == null) continue;
                // Null is what Gather recorded for materials found already on a night shader.
                Shader day = (kv.Value != null) ? kv.Value : DayOf(m.shader);
                if (day == null) continue;                  // a clone with no day counterpart
                if (m.shader == day) continue;              // never switched, or switched exactly back
                int queue = m.renderQueue;
                m.shader = day;
                if (_words.TryGetValue(m, out string[] words) && words != null) m.shaderKeywords = words;
                // The queue read before the shader change is written back, so the material keeps
                // it across the switch.
                m.renderQueue = queue;
                took++;
            }

            _on = false;
            _restoring = false;
            _sweep = null;
            _at = 0;
            _late = null;
            _lateAt = 0;
            _back.Clear();
            _backAt = 0;

            // The pair cache is cleared, so NightOf checks each day shader again on the next swap.
            _night.Clear();
            _swapped.Clear();
            _words.Clear();
            return took;
        }

        /// <summary>
        /// Let the swap run again after Release.
        /// </summary>
        internal static void Unhold()
        {
            _held = false;
        }

        /// <summary>
        /// One slice of the walk back, then a pass over the materials of a fresh scan, so ones
        /// that appeared on a night shader later are put back too. Runs on the main thread.
        /// </summary>
        private static void Restore()
        {
            Clock.Restart();
            int n = _back.Count;
            int i = _backAt;
            for (; i < n && !Spent(i - _backAt); i++)
            {
                Material m = _back[i];
                // The object cast tests only the C# reference. Destroyed materials still reach the
                // removal below, so they leave the tables.
                if ((object)m == null || !_swapped.TryGetValue(m, out Shader s)) continue;  // already restored
                // A null record means the material was found already on a night shader; its day
                // shader is resolved by name.
                if (m != null && s == null) s = DayOf(m.shader);
                if (m != null && s != null)
                {
                    int queue = m.renderQueue;
                    m.shader = s;
                    if (_words.TryGetValue(m, out string[] words) && words != null)
                        m.shaderKeywords = words;
                    m.renderQueue = queue;
                }
                _swapped.Remove(m);
                _words.Remove(m);
            }
            _backAt = i;

            // The late pass waits until the whole list is walked back.
            if (_backAt < _back.Count) return;

            // Late materials, after everything else, once the scene scan is fresh enough.
            if (_late == null)
            {
                // Until the scene scan is fresh enough, Restore returns here on every later call.
                if (!FinalAscentSceneScan.MaterialsReadyWithin(LateAge)) return;
                _late = FinalAscentSceneScan.Materials(LateAge);
                _lateAt = 0;
            }
            int c = _lateAt;
            for (; c < _late.Length && !Spent(c - _lateAt); c++)
            {
                Material m = _late[c];
                // Late materials are not in _swapped. Any found on a night shader are put back
                // through DayOf.
                Shader s = m != null ? DayOf(m.shader) : null;
                if (s != null)
                {
                    int queue = m.renderQueue;
                    string[] words = m.shaderKeywords;
                    m.shader = s;
                    m.shaderKeywords = words;
                    m.renderQueue = queue;
                }
            }
            _lateAt = c;

            if (_lateAt < _late.Length) return;

            // The tables are cleared only after both walks are done. An interruption in Shade
            // keeps the unrestored entries.
            _late = null;
            _lateAt = 0;
            _night.Clear();
            _swapped.Clear();
            _words.Clear();
            _back.Clear();
            _backAt = 0;

            _restoring = false;
            // _backCount counts the whole snapshot, including destroyed and skipped materials.
            Plugin.Log.LogInfo(Tag + " Night shaders off: " + _backCount + " material(s) restored to the original.");
        }

        // -----------------------------------------------------------------

        private static readonly (string, string)[] Pairs =
        {
            ("W/Peak_Rock", "W/Peak_Rock_Night"),
            ("W/Peak_GroundTransition", "W/Peak_GroundTransition_Night"),
            ("W/Peak_Petrified_Rock", "W/Peak_Petrified_Rock_Night"),
            ("Peak/Grass", "Peak/Grass_Night"),
            ("W/Peak_Ice", "W/Peak_Ice_Night"),
            ("W/Peak_Standard", "W/Peak_Standard_Night"),
            ("W/Vine", "W/Vine_Night"),
            ("W/Peak_Rope", "W/Peak_Rope_Night"),
            ("GD/FoliageGD", "GD/FoliageGD_Night"),
            ("GD/FoliageGD-Opaque", "GD/FoliageGD-Opaque_Night"),
            ("GD/GDGrass", "GD/GDGrass_Night"),
            ("W/Peak_Mirage", "W/Peak_Mirage_Night"),
            ("W/Peak_Clip", "W/Peak_Clip_Night"),
            ("W/Peak_Glass", "W/Peak_Glass_Night"),
            ("W/Peak_Transparent", "W/Peak_Transparent_Night"),
            ("W/Peak_Dither", "W/Peak_Dither_Night"),
            ("W/Peak_Honey", "W/Peak_Honey_Night"),
            ("WavingFabric", "WavingFabric_Night"),
            ("GD/Water-GD", "GD/Water-GD_Night"),
            ("W/Character", "W/Character_Night"),
        };

        // -----------------------------------------------------------------

        private static readonly Dictionary<string, Shader> _inBundle = new Dictionary<string, Shader>();       // loaded shaders by name
        private static readonly Dictionary<string, Shader> _nightByName = new Dictionary<string, Shader>();    // proved clones by day name
        private static readonly Dictionary<Shader, Shader> _night = new Dictionary<Shader, Shader>();          // day -> clone, per material shader seen
        private static readonly Dictionary<Shader, Shader> _dayOf = new Dictionary<Shader, Shader>();          // clone -> day, for restoration
        private static readonly Dictionary<Shader, string> _dayName = new Dictionary<Shader, string>();        // clone -> day name
        private static readonly Dictionary<Material, Shader> _swapped = new Dictionary<Material, Shader>();       // who is changed, and what the game gave it
        private static readonly Dictionary<Material, string[]> _words = new Dictionary<Material, string[]>();   // exactly what was given back, keyword for keyword
        private static readonly List<Material> _back = new List<Material>();                                   // restoration order
        private static Material[] _sweep;                                                                // a gather in progress
    }
}
