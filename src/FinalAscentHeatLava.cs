using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.SceneManagement;

namespace TrueFinalAscent
{
    /// <summary>
    /// Scorch: still water surfaces are veiled in the game's own lava (look and
    /// shader borrowed from a lava material of the scene, bounds and top read from
    /// the pond itself) and their water zones go still. Lagoon windows of the flood
    /// get lava tides that follow its level. The own figure in the lava takes heat,
    /// is pushed up and hurt. Tinted native water stands in when no lava material
    /// is loaded. Perma niche 'sun'.
    /// </summary>
    internal static class FinalAscentHeatLava
    {
        private const string Tag = "[FinalAscent] Heatstroke:";
        private const string Key = "sun";
        private const string Tally = "x.sun";

        // Bounds larger than this are a stretch of sea - never a pond.
        private const float SeaExtent = 150f;
        // Plane volumes taller than this are walls or pillars, not water faces.
        private const float FlatMax = 1f;
        // Ponds too shallow to carry a depth get this much above their plane.
        private const float LooseDepth = 3f;
        private const float VeilLift = 0.03f;
        private const float UvTile = 12f;

        private const float HeatHeight = 2f;
        private const float HeatEvery = 0.5f;
        private const float Heat = 0.03f;
        private const float HitInjury = 0.25f;
        private const float HitHot = 0.25f;
        private const float HitPause = 1f;
        private const float HitCeiling = 1.9f;
        private const float PushUp = 80f;
        private const float PushDrag = 0.8f;
        private const float Grace = 5f;
        private const float TideDeep = 40f;
        private const float TideCover = 1f;
        private const int PerFrame = 1024;
        private const float ApplyEvery = 2f;

        private static readonly List<Pond> Ponds = new List<Pond>();
        private static readonly List<Tide> Tides = new List<Tide>();
        private static readonly HashSet<Renderer> Taken = new HashSet<Renderer>();
        private static readonly Dictionary<int, bool> WaterVerdict = new Dictionary<int, bool>();
        private static readonly Dictionary<Material, Material> Tinted = new Dictionary<Material, Material>();
        private static readonly List<Character> Dry = new List<Character>();

        private static Material _lava;
        private static bool _lavaSought;
        private static int _lavaScene;
        private static bool _on;

        private static Renderer[] _scan;
        private static int _scanAt;
        private static int _scanGen = -1;
        private static int _scanBuild = -1;
        private static int _scanScene;
        private static float _nextApply;

        private static float _graceUntil;
        private static float _heatAt;
        private static float _hitFree;
        private static bool _toldPush;

        private static readonly Color Molten = new Color(1.00f, 0.32f, 0.06f, 1f);
        // Tinted water shows its scales and joins through the lava: each flow is
        // scaled down toward a drift and reddened.
        private const float MoltenShare = 0.85f;
        private const float MoltenSlow = 0.25f;

        internal static bool On => _on;

        private sealed class Pond
        {
            internal WaterZone Zone;
            internal Renderer Plane;
            internal bool Done;
            internal bool Skip;
            internal bool ZoneWas;
            internal bool Hidden;
            internal GameObject Veil;
            internal float MinX, MaxX, MinZ, MaxZ, Surface, Depth;
        }

        // One lagoon window of the flood: a veil in the game's own lava over the
        // window's box, following the flood's level there.
        private sealed class Tide
        {
            internal int Place;
            internal float Floor;
            internal float MinX, MaxX, MinZ, MaxZ;
            internal GameObject Veil;

            // The middle of the box at the tide's last known level.
            internal Vector3 Middle
                => new Vector3((MinX + MaxX) * 0.5f, Level, (MinZ + MaxZ) * 0.5f);
            internal float Level = float.NaN;
        }

        internal static void Begin()
        {
            _on = true;
            // No heat or hit lands for Grace seconds after Begin.
            _graceUntil = Time.time + Grace;
            _heatAt = 0f;
            _hitFree = 0f;
            _toldPush = false;
            // These markers force a fresh gather. With _scanGen at -1 the "nothing changed" test
            // in Gather cannot pass.
            _nextApply = 0f;
            _scanGen = -1;
            _scanBuild = -1;
            _scan = null;
        }

        internal static void End()
        {
            // A second End does nothing. Ponds, tides and taken planes are cleared only after they
            // have been restored.
            if (!_on) return;
            _on = false;
            int veils = 0;
            int zones = 0;
            foreach (Pond one in Ponds)
            {
                if (one.Veil != null) { Unveil(one.Veil); veils++; }
                if (one.Hidden && one.Plane != null) one.Plane.forceRenderingOff = false;
                // The zone is switched on again only if this code switched it off and it is still
                // off.
                if (one.ZoneWas && one.Zone != null && !one.Zone.enabled)
                {
                    one.Zone.enabled = true;
                    zones++;
                }
            }
            foreach (Tide one in Tides)
                if (one.Veil != null) { Unveil(one.Veil); veils++; }
            Plugin.Log.LogInfo(Tag + " lava turns back to water (" + veils + " veils gone, " + zones + " zones on again).");
            Ponds.Clear();
            Tides.Clear();
            Taken.Clear();
            _scan = null;
        }

        // Veils are disposable: their mesh goes with them.
        private static void Unveil(GameObject veil)
        {
            MeshFilter filter = veil.GetComponent<MeshFilter>();
            // A mesh made with new Mesh is not freed with its GameObject, so it is destroyed
            // explicitly.
            if (filter != null && filter.sharedMesh != null) UnityEngine.Object.Destroy(filter.sharedMesh);
            UnityEngine.Object.Destroy(veil);
        }

        // Game teardown is not a revert of ours: every veil is a dead link then.
        internal static void Drop()
        {
            // Veils and zone states are not restored here. Only the tinted copies are destroyed.
            _on = false;
            Ponds.Clear();
            Tides.Clear();
            Taken.Clear();
            WaterVerdict.Clear();
            _scan = null;
            foreach (Material one in Tinted.Values)
                if (one != null) UnityEngine.Object.Destroy(one);
            Tinted.Clear();
        }

        internal static void Tick()
        {
            if (!_on) return;
            Gather();
            if (Time.time >= _nextApply)
            {
                // The timer is re-armed before Apply, so Gather can still bring it forward to 0.
                _nextApply = Time.time + ApplyEvery;
                Apply();
            }
            FollowTides();
            HeatOwn();
        }

        // Water planes are gathered from the scene: first every water zone's
        // plane, then, a slice per frame, every other renderer with a water shader.
        private static void Gather()
        {
            // During the run the built floor has to be ready first.
            if (FinalAscent.Active && !FinalAscentBuilder.Ready) return;

            int scene = (int)SceneManager.GetActiveScene().handle;
            if (_scan == null)
            {
                // A new pass starts only when the scene-scan generation, the build generation or
                // the scene has changed since the last pass.
                if (_scanGen == FinalAscentSceneScan.Generation && _scanBuild == FinalAscentSegments.BuildGeneration && _scanScene == scene) return;
                if (!FinalAscentSceneScan.RenderersReady) return;
                _scanGen = FinalAscentSceneScan.Generation;
                _scanBuild = FinalAscentSegments.BuildGeneration;
                _scanScene = scene;

                // Every water zone's plane.
                foreach (WaterZone zone in UnityEngine.Object.FindObjectsByType<WaterZone>(FindObjectsInactive.Exclude, FindObjectsSortMode.None))
                {
                    if (zone == null || zone.waterPlane == null) continue;
                    if (Flooded(zone.transform)) continue;
                    // HashSet.Add returns false for a plane already held, so a plane shared by two
                    // zones becomes one pond. A plane is marked taken before the material check,
                    // so a skipped plane is also never picked up again by the renderer scan.
                    if (!Taken.Add(zone.waterPlane)) continue;
                    if (Skipped(zone.waterPlane.sharedMaterial)) continue;
                    Ponds.Add(new Pond { Zone = zone, Plane = zone.waterPlane });
                }

                _scan = FinalAscentSceneScan.Renderers();
                _scanAt = 0;
                // Forcing the next Apply lets Tick turn the zone ponds in this same frame, while
                // the loose scan runs on.
                _nextApply = 0f;
                return;
            }

            // At most PerFrame renderers are read per frame. For example, 5000 renderers take five
            // frames.
            int end = Mathf.Min(_scan.Length, _scanAt + PerFrame);
            while (_scanAt < end)
            {
                // The flood's own planes and our veils are never ponds.
                if (_scan[_scanAt] is MeshRenderer plane && plane != null && !Taken.Contains(plane))
                {
                    Material look = plane.sharedMaterial;
                    if (look != null && IsWater(look) && !Skipped(look) && !Flooded(plane.transform) && !Ours(plane.transform))
                    {
                        Taken.Add(plane);
                        Ponds.Add(new Pond { Plane = plane });
                    }
                }
                _scanAt++;
            }
            if (_scanAt >= _scan.Length)
            {
                _scan = null;
                // A finished pass is applied at once.
                _nextApply = 0f;
            }
        }

        private static bool IsWater(Material look)
        {
            // Verdicts are cached by instance id and cleared only by Drop.
            int id = look.GetInstanceID();
            if (WaterVerdict.TryGetValue(id, out bool known)) return known;
            string shader = look.shader != null ? look.shader.name : "";
            bool water = shader.IndexOf("Water", StringComparison.OrdinalIgnoreCase) >= 0
                         && shader.IndexOf("Waterfall", StringComparison.OrdinalIgnoreCase) < 0;
            WaterVerdict[id] = water;
            return water;
        }

        private static bool Skipped(Material look)
        {
            if (look == null) return true;
            string shader = look.shader != null ? look.shader.name : "";
            if (shader.IndexOf("Waterfall", StringComparison.OrdinalIgnoreCase) >= 0) return true;
            if (look.name.StartsWith("M_Rock_ice", StringComparison.OrdinalIgnoreCase)) return true; // everything frozen keeps its ice
            return look.name.IndexOf("Void", StringComparison.OrdinalIgnoreCase) >= 0;          // quicksand is not water
        }

        private static bool Flooded(Transform t)
        {
            for (Transform walk = t; walk != null; walk = walk.parent)
                if (walk.name.StartsWith("FA_Flood", StringComparison.Ordinal)) return true;
            return false;
        }

        /// <summary>
        /// Only the object's own name is checked. Flooded walks the parents.
        /// </summary>
        private static bool Ours(Transform t) => t.name.StartsWith("FA_", StringComparison.Ordinal);

        private static void Apply()
        {
            int made = 0;
            foreach (Pond one in Ponds)
            {
                if (one.Done)
                {
                    if (one.Veil != null)
                    {
                        // A veil shows only while its water plane is active: a
                        // lava lake suspended where the water was would read as a
                        // goal.
                        bool wet = one.Plane != null && one.Plane.gameObject.activeInHierarchy;
                        if (one.Veil.activeSelf != wet) one.Veil.SetActive(wet);
                    }
                    continue;
                }
                if (one.Skip || !Awake(one)) continue;

                // Skip is permanent for this run. A plane that is merely inactive (Awake false) is
                // not skipped and is tried again on the next Apply.
                if (!Measure(one) || UnderTide(one) || (LagoonSpared && InLagoon(one))) { one.Skip = true; continue; }
                Material look = Look(one.Plane.sharedMaterial);
                if (look == null) { one.Skip = true; continue; }

                one.Done = true;
                // ZoneWas is true only when Still really switched an enabled zone off. End
                // re-enables only those zones.
                if (one.Zone != null) one.ZoneWas = Still(one.Zone);

                one.Veil = Veil("FA_HeatLava " + one.Plane.name, one.MinX, one.MaxX, one.MinZ, one.MaxZ, one.Surface + VeilLift, look, one.Plane.gameObject.layer);
                // Hidden is set only when this code turned rendering off, so End never shows a
                // plane that was already forced off by something else.
                if (!one.Plane.forceRenderingOff)
                {
                    one.Plane.forceRenderingOff = true;
                    one.Hidden = true;
                }
                made++;
            }

            // The lagoon windows become lava tides: veil boxes in the game's lava
            // at the flood's level under each one, followed after.
            int tides = TurnTides();

            if (made > 0 || tides > 0)
            {
                Plugin.Log.LogInfo(Tag + " " + made + " pond(s) and " + tides + " lagoon tide(s) turned to lava "
                                   + "(look '" + (_lava != null ? _lava.name : "tinted water") + "', " + Ponds.Count + " surfaces gathered).");
            }
        }

        private static bool Awake(Pond one)
        {
            if (one.Plane == null || !one.Plane.gameObject.activeInHierarchy || !one.Plane.enabled) return false;
            return one.Zone == null || one.Zone.gameObject.activeInHierarchy;
        }

        // What one pond measures: its bounds and its free water level.
        private static bool Measure(Pond one)
        {
            Bounds plane = one.Plane.bounds;
            bool flat = plane.size.y <= FlatMax;
            if (one.Zone != null)
            {
                Bounds zone = one.Zone.zoneBounds;
                one.MinX = Mathf.Max(zone.min.x, plane.min.x);
                one.MaxX = Mathf.Min(zone.max.x, plane.max.x);
                one.MinZ = Mathf.Max(zone.min.z, plane.min.z);
                one.MaxZ = Mathf.Min(zone.max.z, plane.max.z);
                // The pond is the overlap of zone and plane bounds. When the overlap is thinner
                // than 0.5 on either axis, the whole plane is used instead. For example, zone x
                // 0..10 and plane x 9.8..20 overlap by 0.2, so the plane's 9.8..20 is used.
                if (one.MaxX - one.MinX < 0.5f || one.MaxZ - one.MinZ < 0.5f)
                {
                    one.MinX = plane.min.x; one.MaxX = plane.max.x;
                    one.MinZ = plane.min.z; one.MaxZ = plane.max.z;
                }
                one.Surface = flat ? plane.max.y : zone.max.y;
                // Depth never drops below LooseDepth. For example, surface 10 with zone bottom 8.5
                // gives max(3, 1.5) = 3.
                one.Depth = Mathf.Max(LooseDepth, one.Surface - zone.min.y);
            }
            else
            {
                if (!flat) return false;
                // Zone ponds are listed before loose planes, so by the time a loose plane is
                // measured, any zone pond that was veiled can already claim it.
                if (ZoneHas(plane.center)) return false;
                one.MinX = plane.min.x; one.MaxX = plane.max.x;
                one.MinZ = plane.min.z; one.MaxZ = plane.max.z;
                one.Surface = plane.max.y;
                one.Depth = LooseDepth;
            }

            float size = Mathf.Max(one.MaxX - one.MinX, one.MaxZ - one.MinZ);
            // Both sides must be at least 0.5 and the longer side at most SeaExtent. A 0.4 x 20
            // strip or a 160 x 10 stretch is skipped for good.
            return one.MaxX - one.MinX >= 0.5f && one.MaxZ - one.MinZ >= 0.5f && size <= SeaExtent;
        }

        // A loose plane at the surface of a zone pond already veiled is that
        // pond's own water.
        private static bool ZoneHas(Vector3 at)
        {
            foreach (Pond one in Ponds)
            {
                if (one.Zone == null || !one.Done) continue;
                if (at.x < one.MinX || at.x > one.MaxX || at.z < one.MinZ || at.z > one.MaxZ) continue;
                // A loose plane within 2 units of a veiled zone pond's surface, inside its box,
                // counts as that pond's water.
                if (Mathf.Abs(at.y - one.Surface) < 2f) return true;
            }
            return false;
        }

        // A pond inside a lagoon window whose water stands no higher than a little
        // above the window's floor lies under the tide and keeps its water.
        private static bool UnderTide(Pond one)
        {
            IReadOnlyList<int> places = FinalAscentShoreFlat.Places;
            float middleX = (one.MinX + one.MaxX) * 0.5f;
            float middleZ = (one.MinZ + one.MaxZ) * 0.5f;
            for (int i = 0; i < places.Count; i++)
            {
                if (!FinalAscentShoreFlat.Floor(places[i], out float floor, out Vector2 xs, out Vector2 zs)) continue;
                if (middleX < Mathf.Min(xs.x, xs.y) || middleX > Mathf.Max(xs.x, xs.y)) continue;
                if (middleZ < Mathf.Min(zs.x, zs.y) || middleZ > Mathf.Max(zs.x, zs.y)) continue;
                // For example, a window floor at 100 keeps every pond whose surface is at or below
                // 113.5 as water.
                if (one.Surface <= floor + 12.5f + 1f) return true;
            }
            return false;
        }

        // A still water zone goes still: vanilla players are stepped out, and from
        // here the zone stands cold.
        private static bool Still(WaterZone zone)
        {
            // A zone that is already disabled is left alone and reports false, so End keeps it
            // off.
            if (!zone.enabled) return false;

            Dry.Clear();
            if (zone.trackedCharacters != null)
                foreach (var entry in zone.trackedCharacters)
                    if (entry.Key != null && entry.Value != WaterZone.InWaterState.none) Dry.Add(entry.Key);

            foreach (Character one in Dry)
            {
                zone.trackedCharacters[one] = WaterZone.InWaterState.none;
                // The figure's water movement modifiers are set back to 1 before the zone goes
                // off.
                if (one.refs != null && one.refs.movement != null) one.refs.movement.SetWaterMovementModifier(1f, 1f, false);
            }
            Dry.Clear();

            // The zone goes off only after every tracked figure has been stepped out.
            zone.enabled = false;
            return true;
        }

        // --- Lagoon ---------------------------------------------------------

        // A perma run of the niche under extreme weather spares the lagoon windows.
        private static bool LagoonSpared => FinalAscentPerma.Is(Key) && FinalAscentWeather.RunsExtreme(Key);

        // A pond whose middle lies inside a lagoon window's box.
        private static bool InLagoon(Pond one)
        {
            IReadOnlyList<int> places = FinalAscentShoreFlat.Places;
            float middleX = (one.MinX + one.MaxX) * 0.5f;
            float middleZ = (one.MinZ + one.MaxZ) * 0.5f;
            for (int i = 0; i < places.Count; i++)
            {
                if (!FinalAscentShoreFlat.Floor(places[i], out _, out Vector2 xs, out Vector2 zs)) continue;
                if (middleX < Mathf.Min(xs.x, xs.y) || middleX > Mathf.Max(xs.x, xs.y)) continue;
                if (middleZ < Mathf.Min(zs.x, zs.y) || middleZ > Mathf.Max(zs.x, zs.y)) continue;
                return true;
            }
            return false;
        }

        // Every lagoon window is turned once: a veil in the game's own lava over
        // the window's box, at the flood's level there. Nothing is turned without
        // a chain build and an active flood, or when the lagoon is spared.
        private static int TurnTides()
        {
            IReadOnlyList<int> places = FinalAscentShoreFlat.Places;
            if (places.Count == 0 || !FinalAscentBuilder.ChainBuild || !FinalAscentFlood.Active || LagoonSpared) return 0;
            int made = 0;
            for (int i = 0; i < places.Count; i++)
            {
                // Each place gets one tide. A place that has no floor, no tide box or no look is
                // not stored, so it is tried again on every Apply.
                if (TideOf(places[i]) != null) continue;
                if (!FinalAscentShoreFlat.Floor(places[i], out float floor, out Vector2 xs, out Vector2 zs)) continue;
                Tide one = new Tide { Place = places[i], Floor = floor,
                    MinX = Mathf.Min(xs.x, xs.y), MaxX = Mathf.Max(xs.x, xs.y),
                    MinZ = Mathf.Min(zs.x, zs.y), MaxZ = Mathf.Max(zs.x, zs.y) };
                // A square the flood has no tide box over gets no veil.
                if (!FinalAscentFlood.TideBoxAt(new Vector3((one.MinX + one.MaxX) * 0.5f, floor, (one.MinZ + one.MaxZ) * 0.5f), out float above)) continue;

                // With no water to tint, this returns any tinted copy already made, or null when
                // none exists yet.
                Material look = Look(null);
                if (look == null)
                {
                    Plugin.Log.LogInfo(Tag + " lagoon " + one.Place + ": no lava look loaded - the tide stays water.");
                    continue;
                }
                one.Level = above;
                one.Veil = Veil("FA_HeatLavaTide " + one.Place, one.MinX, one.MaxX, one.MinZ, one.MaxZ, above + VeilLift, look, TideLayer());
                Tides.Add(one);
                made++;
            }
            return made;
        }

        private static Tide TideOf(int place)
        {
            foreach (Tide one in Tides) if (one.Place == place) return one;
            return null;
        }

        /// <summary>
        /// Tides take the layer of the first gathered plane, or layer 0 when there is none.
        /// </summary>
        private static int TideLayer()
        {
            foreach (Pond one in Ponds) if (one.Plane != null) return one.Plane.gameObject.layer;
            return 0;
        }

        // Each tide follows the flood's level at its box's middle and shows only
        // where the flood draws over it.
        private static void FollowTides()
        {
            foreach (Tide one in Tides)
            {
                if (one.Veil == null) continue;
                Vector3 mid = new Vector3((one.MinX + one.MaxX) * 0.5f, one.Floor, (one.MinZ + one.MaxZ) * 0.5f);
                // A tide shows only where the flood has a tide box and is drawn over it.
                bool on = FinalAscentFlood.TideBoxAt(mid, out float above) && FinalAscentFlood.TideDrawnOver(mid);
                if (one.Veil.activeSelf != on) one.Veil.SetActive(on);
                // The transform is moved only when the level really changes. This also skips
                // hidden tides, which catch up once they show again.
                if (!on || Mathf.Approximately(above, one.Level)) continue;

                one.Level = above;
                Vector3 at = one.Veil.transform.position;
                one.Veil.transform.position = new Vector3(at.x, above + VeilLift, at.z);
            }
        }

        // The scene's own lava, sought once per scene (and again once it was
        // destroyed); without it a tinted copy of the water stands in.
        private static Material Look(Material water)
        {
            int scene = (int)SceneManager.GetActiveScene().handle;
            // Unity's overloaded == reports a destroyed material as null while the C# reference is
            // still held, and ReferenceEquals sees only the raw reference. The search is therefore
            // redone for a destroyed lava material, but not for one that was never found in this
            // scene.
            if (_lavaScene != scene || (_lava == null && !ReferenceEquals(_lava, null)))
            {
                _lavaScene = scene;
                _lavaSought = false;
                _lava = null;
            }
            if (!_lavaSought)
            {
                _lavaSought = true;
                foreach (Material one in FinalAscentSceneScan.Materials(6.5f))
                {
                    if (one == null || one.shader == null || one.shader.name != "Lava") continue;
                    // A material whose name starts with M_Lava replaces an earlier pick that has
                    // only the Lava shader. An exact M_Lava ends the search.
                    if (_lava == null || one.name.StartsWith("M_Lava", StringComparison.OrdinalIgnoreCase)) _lava = one;
                    if (one.name.Equals("M_Lava", StringComparison.OrdinalIgnoreCase)) break;
                }
                Plugin.Log.LogInfo(_lava != null
                    ? Tag + " lava look '" + _lava.name + "' (shader " + _lava.shader.name + ")."
                    : Tag + " no vanilla lava material loaded - ponds wear a lava-tinted copy of their water.");
            }
            if (_lava != null) return _lava;
            // With no lava material, a pond gets a tinted copy of its own water.
            return water != null ? TintedWater(water) : FirstTint();
        }

        private static Material FirstTint()
        {
            foreach (Material one in Tinted.Values) if (one != null) return one;
            return null;
        }

        // A lava-coloured copy of a pond's own water: same shader and parameters,
        // colours and flow reddened, alpha held as the veil needs it. Each unique
        // water material is tinted once per scene.
        private static Material TintedWater(Material water)
        {
            if (water.shader == null) return null;
            if (Tinted.TryGetValue(water, out Material hit) && hit != null) return hit;

            Material copy = new Material(water) { name = "FA_HeatLava " + water.name };
            Shader shader = water.shader;
            for (int i = 0; i < shader.GetPropertyCount(); i++)
            {
                string name = shader.GetPropertyName(i);
                ShaderPropertyType type = shader.GetPropertyType(i);
                if ((name.IndexOf("Speed", StringComparison.OrdinalIgnoreCase) >= 0 || name.IndexOf("Flow", StringComparison.OrdinalIgnoreCase) >= 0)
                    && (type == ShaderPropertyType.Float || type == ShaderPropertyType.Range))
                {
                    // Speed and flow floats are scaled by MoltenSlow. For example, a flow of 2
                    // becomes 0.5.
                    copy.SetFloat(name, copy.GetFloat(name) * MoltenSlow);
                    continue;
                }
                if (type != ShaderPropertyType.Color) continue;
                Color c = copy.GetColor(name);
                // Every colour moves 85% of the way to Molten. White (1,1,1,0.4) becomes (1,
                // 0.422, 0.201), and its alpha is then set to max(0.4, 0.9) = 0.9.
                Color mix = Color.Lerp(c, Molten, MoltenShare);
                mix.a = Mathf.Max(c.a, 0.9f);
                copy.SetColor(name, mix);
            }
            // The copy is cached under the source material until Drop destroys it.
            Tinted[water] = copy;
            return copy;
        }

        // --- veil and heat ---------------------------------------------------

        // A horizontal quad over the pond with its own look and no collider:
        // drawing, never a surface anyone stands on.
        private static GameObject Veil(string name, float minX, float maxX, float minZ, float maxZ, float y, Material look, int layer)
        {
            GameObject obj = new GameObject(name) { layer = layer };
            obj.transform.position = new Vector3((minX + maxX) * 0.5f, y, (minZ + maxZ) * 0.5f);
            float hx = (maxX - minX) * 0.5f;
            float hz = (maxZ - minZ) * 0.5f;

            Mesh mesh = new Mesh { name = name };
            // Corners go (-x,-z), (-x,+z), (+x,+z), (+x,-z). Triangles 0-1-2 and 0-2-3 are
            // clockwise seen from above, which is the winding Unity treats as the front face, so
            // the face points up.
            mesh.vertices = new[] { new Vector3(-hx, 0, -hz), new Vector3(-hx, 0, hz), new Vector3(hx, 0, hz), new Vector3(hx, 0, -hz) };
            // UVs come from world coordinates, so neighbouring veils line up and the texture
            // repeats every 12 units. For example, x 24..48 maps to u 2..4.
            mesh.uv = new[] { new Vector2(minX / UvTile, minZ / UvTile), new Vector2(minX / UvTile, maxZ / UvTile), new Vector2(maxX / UvTile, maxZ / UvTile), new Vector2(maxX / UvTile, minZ / UvTile) };
            mesh.normals = new[] { Vector3.up, Vector3.up, Vector3.up, Vector3.up };
            mesh.tangents = new[] { new Vector4(1, 0, 0, 1), new Vector4(1, 0, 0, 1), new Vector4(1, 0, 0, 1), new Vector4(1, 0, 0, 1) };
            mesh.triangles = new[] { 0, 1, 2, 0, 2, 3 };
            // The bounds have to cover the quad, or the renderer would be culled wrongly.
            mesh.RecalculateBounds();

            obj.AddComponent<MeshFilter>().sharedMesh = mesh;
            // No collider is added, so the veil is only drawn.
            Renderer render = obj.AddComponent<MeshRenderer>();
            render.sharedMaterial = look;
            render.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            render.receiveShadows = false;
            return obj;
        }

        // A point inside a shown veil's pond or tide reports the surface it is
        // under.
        private static bool In(Vector3 at, out float surface)
        {
            foreach (Pond one in Ponds)
            {
                if (!one.Done || one.Veil == null || !one.Veil.activeSelf) continue;
                if (at.x < one.MinX) continue;
                if (at.x > one.MaxX) continue;
                if (at.z < one.MinZ) continue;
                if (at.z > one.MaxZ) continue;
                // For example, surface 10 with depth 3 catches heights 6..12.
                if (at.y < one.Surface - one.Depth - 1f) continue;
                if (at.y > one.Surface + 2f) continue;
                // Where the flood's weather already covers the pond's surface, the
                // flood's water rules.
                if (FinalAscentFlood.WeatherOn && FinalAscentFlood.Covers(new Vector3(at.x, one.Surface + 0.3f, at.z))) continue;
                surface = one.Surface;
                return true;
            }
            foreach (Tide one in Tides)
            {
                // A tide's Level is NaN until TurnTides sets it, and such a tide never counts.
                if (one.Veil == null || !one.Veil.activeSelf || float.IsNaN(one.Level)) continue;
                if (at.x < one.MinX || at.x > one.MaxX) continue;
                if (at.z < one.MinZ || at.z > one.MaxZ) continue;
                // A tide reaches TideDeep below its level and 2 above it.
                if (at.y < one.Level - TideDeep || at.y > one.Level + 2f) continue;
                // The wet probe is taken just under the tide's level when the
                // point stands above it.
                if (!FinalAscentFlood.TideWet(at.y < one.Level - 0.1f ? at : new Vector3(at.x, one.Level - 0.1f, at.z))) continue;
                surface = one.Level;
                return true;
            }
            surface = 0f;
            return false;
        }

        private static bool Alive(Character me) => me != null && me.data != null && !me.data.dead && me.refs?.afflictions != null;

        // The controlled figure only - remote players count themselves - graced
        // from the first seconds of the run so a fresh spawn is not cooked.
        private static void HeatOwn()
        {
            Character me = Character.localCharacter;
            if (!Alive(me) || Time.time < _heatAt || Time.time < _graceUntil) return;
            Vector3 at = me.Center;
            if (!In(at, out float surface)) return;

            // The timer is set only once the figure is found in lava, so the first pulse on entry
            // comes at once.
            _heatAt = Time.time + HeatEvery;
            float over = at.y - surface;
            // Heat falls off linearly over HeatHeight above the surface. At 0.5 above, fraction
            // 0.75 gives 0.0225 per pulse. At or below the surface, the full 0.03 applies. From 2
            // above, nothing applies.
            float fraction = 1f - Mathf.Clamp01(over / HeatHeight);
            if (fraction < 0.01f) return;
            FinalAscentWeatherApi.Inflict(Key, Tally, me.refs.afflictions,
                CharacterAfflictions.STATUSTYPE.Hot, fraction * Heat);
        }

        // A figure in the lava is pushed up and drag-slowed, and hurts for a
        // little at most once per pause.
        internal static void Push()
        {
            if (!_on) return;
            Character me = Character.localCharacter;
            if (!Alive(me)) return;
            Vector3 at = me.Center;
            // Pushing starts only within 0.5 above the surface or lower.
            if (!In(at, out float surface) || at.y - 0.5f > surface) return;

            foreach (Bodypart part in me.refs.ragdoll.partList)
                part.AddForce(Vector3.up * (PushUp * UnityEngine.Random.Range(0.5f, 1f)), ForceMode.Acceleration);
            me.data.sinceGrounded = 0f;
            me.refs.movement.ApplyExtraDrag(PushDrag, true);

            if (!_toldPush)
            {
                _toldPush = true;
                Plugin.Log.LogInfo(Tag + " own figure in the lava at " + at.y.ToString("0.0") + " (surface " + surface.ToString("0.0") + ") - pushed out.");
            }

            // Each hit adds 0.25 injury and 0.25 heat, at most once per HitPause. No new hit lands
            // while the status sum is above HitCeiling.
            if (Time.time < _hitFree || Time.time < _graceUntil || me.refs.afflictions.statusSum > HitCeiling) return;

            _hitFree = Time.time + HitPause;
            FinalAscentWeatherApi.Inflict(Key, Tally, me.refs.afflictions, CharacterAfflictions.STATUSTYPE.Injury, HitInjury);
            FinalAscentWeatherApi.Inflict(Key, Tally, me.refs.afflictions, CharacterAfflictions.STATUSTYPE.Hot, HitHot);
            me.data.sinceGrounded = 0f;
        }

        internal static string Count
        {
            get
            {
                int done = 0;
                foreach (Pond one in Ponds) done += one.Done ? 1 : 0;
                return done + " of " + Ponds.Count + " surfaces lava, " + Tides.Count + " lagoon tide(s)";
            }
        }
    }
}
