using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using HarmonyLib;
using UnityEngine;
using UnityEngine.Rendering;

namespace TrueFinalAscent;

/// <summary>
/// Swaps PEAK's lit shaders for bundled night copies while the light is low and restores the
/// originals when it rises again. The copies come from an asset bundle beside the plugin, built
/// for Direct3D 11, and an original is paired with its copy only when their properties and
/// keywords match. A shader that is not paired leaves its materials as they are.
/// </summary>
internal static class FinalAscentNightShaders {
    private const string Tag = "[FinalAscent]";

    private const string FileName = "truefinalascent.nightshaders.bundle";

    /// <summary>What the night shaders do, for the log.</summary>
    private const string Formula = "Wrap 2.0 (grazing ground 74 % instead of 0), exponents 0.45/0.60 " +
                                   "(halved every 10 m, like real light), all 20 shaders in full";

    /// <summary>Below this lift the night copies come off.</summary>
    private const float SwapAt = 0.02f;

    /// <summary>Seconds between the start of one sweep and the next.</summary>
    private const float Sweep = 8f;

    /// <summary>How many sweeps over the scene's materials one night gets.</summary>
    private const int Looks = 4;

    /// <summary>
    /// The first name is looked up in the game with Shader.Find. The second is the key into the
    /// bundle.
    /// </summary>
    private static readonly (string bundled, string peak)[] Pairs = {
        ("W/Peak_Rock",                    "W/Peak_Rock_Night"),
        ("W/Peak_GroundTransition",        "W/Peak_GroundTransition_Night"),
        ("W/Peak_Petrified_Rock",          "W/Peak_Petrified_Rock_Night"),
        ("Peak/Grass",                     "Peak/Grass_Night"),
        ("W/Peak_Ice",                     "W/Peak_Ice_Night"),
        ("W/Peak_Standard",                "W/Peak_Standard_Night"),
        ("W/Vine",                         "W/Vine_Night"),
        ("W/Peak_Rope",                    "W/Peak_Rope_Night"),
        ("GD/FoliageGD",                   "GD/FoliageGD_Night"),
        ("GD/FoliageGD-Opaque",            "GD/FoliageGD-Opaque_Night"),
        ("GD/GDGrass",                     "GD/GDGrass_Night"),
        ("W/Peak_Mirage",                  "W/Peak_Mirage_Night"),
        ("W/Peak_Clip",                    "W/Peak_Clip_Night"),
        ("W/Peak_Glass",                   "W/Peak_Glass_Night"),
        ("W/Peak_Transparent",             "W/Peak_Transparent_Night"),
        ("W/Peak_Dither",                  "W/Peak_Dither_Night"),
        ("W/Peak_Honey",                   "W/Peak_Honey_Night"),
        ("WavingFabric",                   "WavingFabric_Night"),
        ("GD/Water-GD",                       "GD/Water-GD_Night"),
        ("W/Character",                    "W/Character_Night"),
    };

    private static int _looked;
    private static bool _broken;     // could not be loaded in this game - behaves as 'nothing night'
    private static bool _paired;     // the paired night copies were found and checked (lazy, see Ready)
    private static bool _on;
    private static float _nextSweep;

    /// <summary>The bundled shaders by name, and the pairings between PEAK's originals and their
    /// night copies, both ways.</summary>
    private static readonly Dictionary<string, Shader> _inBundle = new();
    private static readonly Dictionary<string, Shader> _nightByName = new();
    private static readonly Dictionary<Shader, Shader> _night = new();
    private static readonly Dictionary<Shader, Shader> _dayOf = new();
    private static readonly Dictionary<Shader, string> _dayName = new();

    /// <summary>Night copies warmed so far.</summary>
    private static int _warmed;
    private static List<Shader> _warmList;

    /// <summary>Every swapped material, its original shader, and its keywords from before the swap.</summary>
    private static readonly Dictionary<Material, Shader> _swapped = new();
    private static readonly Dictionary<Material, string[]> _words = new();
    /// <summary>
    /// Applies per call to Gather and to Restore. The clock is only read every 16th material.
    /// </summary>
    private const double Budget = 3.0;   // ms of swapping per frame
    private static readonly Stopwatch Clock = new();
    private static Material[] _sweep;
    private static int _at;
    private static int _checked;         // keyword diagnostics written, capped
    private static int _sweepTook;       // swapped during the sweep in progress, for its summary line
    private static float _sweepMs;
    private static bool _restoring;
    private static int _backAt;
    private static int _backCount;
    private static readonly List<Material> _back = new();
    private static Material[] _late;
    private static int _lateAt;
    private const float LateAge = 1.5f;

    internal static void Preload() {
        if (_preloaded) return;
        _preloaded = true;

        try {
            GraphicsDeviceType api = SystemInfo.graphicsDeviceType;
            // Any other graphics API marks the feature broken, and every later call treats it as
            // having no night shaders.
            if (api is not GraphicsDeviceType.Direct3D11 and not GraphicsDeviceType.Direct3D12) {
                _broken = true;
                Plugin.Log.LogInfo($"{Tag} Night shader: {api} does not speak DXBC - the bundle carries " +
                                   "only D3D11 bytecode, so PEAK's original stays.");
                return;
            }

            string path = Path.Combine(Path.GetDirectoryName(typeof(FinalAscentNightShaders).Assembly.Location) ?? ".", FileName);
            if (!File.Exists(path)) {
                _broken = true;
                Plugin.Log.LogInfo($"{Tag} Night shader: '{FileName}' is missing - light stays PEAK's toon model.");
                return;
            }

            AssetBundle set = AssetBundle.LoadFromFile(path);
            if (set == null) {
                _broken = true;
                Plugin.Log.LogWarning($"{Tag} Night shader: '{FileName}' cannot be opened - probably built with a Unity version " +
                                      "other than 6000.3.15f1.");
                return;
            }

            try {
                foreach (Shader s in set.LoadAllAssets<Shader>()) {
                    if (s == null) continue;
                    // The shaders must survive the bundle unload below and later unused-asset
                    // sweeps. Unload(false) keeps loaded assets alive.
                    s.hideFlags |= HideFlags.DontUnloadUnusedAsset;
                    _inBundle[s.name] = s;
                }
            } finally {
                set.Unload(false);
            }
        } catch (Exception e) {
            _broken = true;
            Plugin.Log.LogWarning($"{Tag} Night shader not loadable: {e.Message}");
        }
    }

    private static bool _preloaded;

    /// <summary>Pairs each original with its bundled night copy, once, checking that both match.</summary>
    private static bool Ready {
        get {
            if (_broken) return false;
            if (_paired) return true;
            Preload();
            if (_broken) return false;
            // Set before pairing, so a failure partway through is not retried on the next access.
            // _broken decides from then on.
            _paired = true;
            GraphicsDeviceType api = SystemInfo.graphicsDeviceType;
            try {
                int missing = 0;
                foreach ((string night, string day) in Pairs) {
                    _inBundle.TryGetValue(day, out Shader s);
                    if (s == null) {
                        Plugin.Log.LogWarning($"{Tag} Night shader: '{night}' -> '{day}': version not in the bundle.");
                        continue;        // a name PEAK has and this version does not (it differs per Unity version)
                    }
                    if (!s.isSupported) {
                        // A card that rejects the copy keeps the original shader.
                        Plugin.Log.LogWarning($"{Tag} Night shader: '{day}' does not run on this card " +
                                              $"({api}) - '{night}' stays.");
                        continue;
                    }
                    // An original that is not loaded yet is still registered by name. NightOf
                    // checks it against its copy once a material using it turns up.
                    Shader peak = Shader.Find(night);
                    if (peak != null) {
                        string why = Same(peak, s);
                        if (why != null) {
                            Plugin.Log.LogWarning($"{Tag} Night shader: '{day}' no longer matches '{night}' ({why}) - " +
                                                  "PEAK changed the shader; rebuild tools/NightShaderBundle. Until then " +
                                                  "this shader stays the original.");
                            continue;
                        }
                        _night[peak] = s;
                        _dayOf[s] = peak;
                    } else {
                        missing++;      // original not loaded yet; paired by name later in NightOf
                    }
                    _nightByName[night] = s;
                    _dayName[s] = night;
                }
                Plugin.Log.LogInfo($"{Tag} Night shaders loaded: {_nightByName.Count} of {Pairs.Length} versions " +
                                   $"match and run, {missing} original(s) not loaded yet (PEAK {UnityEngine.Application.version}, Unity " +
                                   $"{UnityEngine.Application.unityVersion}, {api}). Contents: {Formula}.");
                // With no usable pair at all, the feature stays off for good.
                if (_nightByName.Count == 0) { _broken = true; return false; }
                return true;
            } catch (Exception e) {
                _broken = true;
                Plugin.Log.LogWarning($"{Tag} Night shader not loadable: {e.Message}");
                return false;
            }
        }
    }

    /// <summary>
    /// Returns null when the two shaders match. Otherwise it returns a short reason for the log.
    /// Properties must agree in order and type. Keywords must agree as a set, with order ignored.
    /// </summary>
    internal static string Same(Shader a, Shader b) {
        int props = a.GetPropertyCount();
        if (props != b.GetPropertyCount()) return $"{props} vs {b.GetPropertyCount()} properties";
        for (int p = 0; p < props; p++)
            if (a.GetPropertyName(p) != b.GetPropertyName(p) || a.GetPropertyType(p) != b.GetPropertyType(p))
                return $"Property {p}: '{a.GetPropertyName(p)}' vs '{b.GetPropertyName(p)}'";
        var hasKeywords = new HashSet<string>(a.keywordSpace.keywordNames);
        var theirKeywords = new HashSet<string>(b.keywordSpace.keywordNames);
        if (!hasKeywords.SetEquals(theirKeywords)) return $"{hasKeywords.Count} vs {theirKeywords.Count} keywords";
        return null;
    }

    /// <summary>The night copy of a day shader, or null if it has none.</summary>
    private static Shader NightOf(Shader day) {
        if (_night.TryGetValue(day, out Shader found)) return found;
        found = null;
        if (_nightByName.TryGetValue(day.name, out Shader byName)) {
            // A copy that no longer matches must not be swapped into this material.
            string why = Same(day, byName);
            // Records the original for DayOf, but only the first one seen for that copy.
            if (why == null) { found = byName; if (!_dayOf.TryGetValue(byName, out Shader d) || d == null) _dayOf[byName] = day; }
            else Plugin.Log.LogWarning($"{Tag} Night shader: a copy of '{day.name}' differs ({why}) - " +
                                       "its materials stay original.");
        }
        // A miss is cached as null, so a mismatch is logged once. The cache is cleared when a
        // restore finishes.
        _night[day] = found;         // null as well, so it is looked up only once
        return found;
    }

    /// <summary>The original of a bundled night copy, found by name when not yet known; null for
    /// any other shader.</summary>
    private static Shader DayOf(Shader night) {
        if (night == null || !_dayName.TryGetValue(night, out string name)) return null;
        if (!_dayOf.TryGetValue(night, out Shader day) || day == null) {
            day = Shader.Find(name);
            if (day != null) _dayOf[night] = day;
        }
        return day;
    }
    /// <summary>Whether the night shaders are loaded and paired.</summary>
    internal static bool Prepare() => Ready;

    /// <summary>Warms one night copy per call; true while more remain.</summary>
    internal static bool WarmNext() {
        if (!Ready) return false;
        _warmList ??= new List<Shader>(_nightByName.Values);
        if (_warmed >= _warmList.Count) return false;

        Shader night = _warmList[_warmed++];
        // A null entry uses up its turn without warming anything, so a caller looping on the
        // return value still ends.
        if (night == null) return _warmed < _warmList.Count;

        var warm = new ShaderVariantCollection();
        // Each add is guarded on its own, so a rejected pass still lets the other pass warm.
        try { warm.Add(new ShaderVariantCollection.ShaderVariant(night, PassType.ScriptableRenderPipeline, Array.Empty<string>())); }   // the URP pass
        catch (Exception) { }
        try { warm.Add(new ShaderVariantCollection.ShaderVariant(night, PassType.ShadowCaster, Array.Empty<string>())); }           // its shadow pass
        catch (Exception) { }
        try { if (warm.variantCount > 0) warm.WarmUp(); }
        catch (Exception) { }
        // The collection is only needed for WarmUp and is destroyed right after.
        UnityEngine.Object.Destroy(warm);
        return _warmed < _warmList.Count;
    }

    /// <summary>At or above SwapAt, swaps the scene's materials to their night copies, a few
    /// sweeps per night and a budget of milliseconds per frame; below it, restores them the
    /// same way.</summary>
    internal static void Shade(float lift) {
        // Dropping below SwapAt cancels the sweep and then restores step by step on each call.
        // Rising again abandons a restore in progress, and materials still recorded in _swapped
        // are not swapped a second time.
        if (lift < SwapAt) {
            if (_on) Clear();
            if (_restoring) Restore();
            return;
        }
        if (_restoring) { _restoring = false; _back.Clear(); _backAt = 0; _late = null; _lateAt = 0; }
        if (!Ready) return;
        if (!_on) {
            _on = true;
            _nextSweep = 0f;
            _looked = 0;
        }
        // A new sweep starts at most Looks times per night, at least Sweep seconds apart, and only
        // once the scene scan has materials. An unfinished sweep always continues.
        bool sweep = _sweep == null && _looked < Looks && UnityEngine.Time.unscaledTime >= _nextSweep && FinalAscentSceneScan.MaterialsReady;
        if (_sweep != null || sweep) {
            if (_sweep == null) {
                _nextSweep = UnityEngine.Time.unscaledTime + Sweep;
                _looked++;
            }
            float within = UnityEngine.Time.realtimeSinceStartup;
            _sweepTook += Gather();
            _sweepMs += (UnityEngine.Time.realtimeSinceStartup - within) * 1000f;
            // _sweep turns null only when Gather has reached the end, so this summary is written
            // once per finished sweep.
            if (_sweep == null && _sweepTook > 0) Plugin.Log.LogInfo($"{Tag} Night shaders ({_looked}/{Looks}): {_sweepTook} material(s) " +
                                                                     $"swapped, {_swapped.Count} in total, {_sweepMs:0.#} ms across several frames.");
            if (_sweep == null) { _sweepTook = 0; _sweepMs = 0f; }
        }
    }

    /// <summary>
    /// Reads the clock only on every 16th item. Each call therefore handles at least 15 materials
    /// before the budget can stop it.
    /// </summary>
    private static bool Spent(int i) => (i & 0xF) == 0xF && Clock.Elapsed.TotalMilliseconds >= Budget;

    private static int Gather() {
        if (_sweep == null) {
            _sweep = FinalAscentSceneScan.Materials(6.5f);
            _at = 0;
        }
        Clock.Restart();
        int count = _sweep.Length;
        int swapped = 0;
        int until = _at;
        for (; until < count && !Spent(until - _at); until++) {
            Material m = _sweep[until];
            if (m == null || m.shader == null) continue;
            if (_swapped.ContainsKey(m)) continue;
            Shader shader = m.shader;
            // A material that already carries a night copy is recorded as swapped, with its day
            // shader and keywords, so a restore can put the day shader back.
            if (_dayName.ContainsKey(shader)) {           // a night copy already on it: recorded so a restore puts its day back
                _swapped[m] = DayOf(shader);
                _words[m] = m.shaderKeywords;
                continue;
            }
            Shader night = NightOf(shader);
            if (night == null) continue;
            // Setting a shader can change the keyword list, so the old keywords are read first and
            // written back after the change.
            string[] keywords = m.shaderKeywords;          // set aside before the shader changes under it
            int queue = m.renderQueue;
            _swapped[m] = shader;
            _words[m] = keywords;
            // Shader first, then the words, then the queue put back as it was.
            m.shader = night;
            m.shaderKeywords = keywords;
            m.renderQueue = queue;
            swapped++;
            if (keywords.Length > 0 && _checked < 4) {
                _checked++;
                Plugin.Log.LogInfo($"{Tag} Keywords on '{m.name}': before [{string.Join(", ", keywords)}], " +
                                   $"after [{string.Join(", ", m.shaderKeywords)}].");
            }
        }
        _at = until;
        if (_at >= _sweep.Length) {
            _sweep = null;
            _at = 0;
        }
        return swapped;
    }

    internal static Shader OriginalOf(Material one) {
        if (one == null) return null;
        return _swapped.TryGetValue(one, out Shader original) ? original : one.shader;
    }

    /// <summary>Whether a restore is still running.</summary>
    internal static bool Busy => _restoring;

    internal static void Clear() {
        _on = false;            // a sweep in progress stops here
        _sweep = null;
        _at = 0;
        if (_swapped.Count == 0) return;     // nothing swapped: nothing to restore
        // Restored a few at a time across frames, as they were swapped.
        _back.Clear();
        // The snapshot lets Restore remove entries from _swapped while it walks the list.
        foreach (Material one in _swapped.Keys) _back.Add(one);   // Keys moves to a list, a snapshot
        _backAt = 0;
        _backCount = _back.Count;
        _restoring = true;
    }

    private static void Restore() {
        Clock.Restart();
        int count = _back.Count;
        int until = _backAt;
        for (; until < count && !Spent(until - _backAt); until++) {
            Material one = _back[until];
            // The cast compares the real reference. Destroyed materials still reach the removal
            // below, while their Unity-null state skips the shader write.
            if ((object)one == null || !_swapped.TryGetValue(one, out Shader original)) continue;
            // Gather stores null when the day shader of a night copy was not found yet, so it is
            // looked up again here.
            if (one != null && original == null) original = DayOf(one.shader);
            if (one != null && original != null) {
                // Shader first, the queue last, as in Gather.
                int queue = one.renderQueue;
                one.shader = original;
                if (_words.TryGetValue(one, out string[] keywords) && keywords != null) one.shaderKeywords = keywords;
                one.renderQueue = queue;
            }
            _swapped.Remove(one);
            _words.Remove(one);
        }
        _backAt = until;
        if (_backAt < _back.Count) return;

        // Every swapped material is back. One more look over recent materials puts the day shader
        // back on any that still carry a night copy.
        if (_late == null) {
            // Waits until the scan has materials no older than LateAge. Until then the restore
            // stays busy and this is retried on the next call.
            if (!FinalAscentSceneScan.MaterialsReadyWithin(LateAge)) return;
            _late = FinalAscentSceneScan.Materials(LateAge);
            _lateAt = 0;
        }
        int total = _late.Length;
        int seen = _lateAt;
        for (; seen < total && !Spent(seen - _lateAt); seen++) {
            Material hot = _late[seen];
            // DayOf returns null for any shader that is not a bundled night copy, so only night
            // shaders are touched.
            Shader day = hot != null ? DayOf(hot.shader) : null;
            if (day != null) {
                // Shader first, the queue after - the same order Gather uses.
                string[] keywords = hot.shaderKeywords;
                int queue = hot.renderQueue;
                hot.shader = day;
                hot.shaderKeywords = keywords;
                hot.renderQueue = queue;
            }
        }
        _lateAt = seen;
        if (_lateAt < _late.Length) return;
        _late = null;
        _lateAt = 0;

        // Clearing the pairing cache lets the next night check each original against its copy
        // again, including cached misses.
        _night.Clear();
        _swapped.Clear();
        _words.Clear();
        _back.Clear();
        _backAt = 0;
        _restoring = false;
        Plugin.Log.LogInfo($"{Tag} Night shaders off: {_backCount} material(s) restored to the original.");
    }
}
