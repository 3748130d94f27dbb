using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

namespace TrueFinalAscent
{
    /// <summary>
    /// Visual pass: while High Noon is on, the Mesa stage takes on a hot desert look.
    /// The originals stay untouched: instead of changing their shared colours, each affected
    /// material is copied and the copy repainted, and renderers get the copies in return.
    /// Rock, sand and scrub each take their own destination colour, kept in each material's own light.
    /// </summary>
    internal static class FinalAscentHighNoonPaint
    {
        private const string Tag = "[FinalAscent] High Noon:";

        private static readonly Color Rock = new Color(0.82f, 0.46f, 0.28f, 1f);
        private static readonly Color Sand = new Color(0.90f, 0.72f, 0.47f, 1f);
        private static readonly Color Dry = new Color(0.68f, 0.62f, 0.36f, 1f);

        private static readonly string[] RockNames = { "Rock", "Stone", "Cliff", "Boulder", "Basalt", "Pillar" };

        // Material names that mark scrub and plants.
        private static readonly string[] PlantNames = { "Leaf", "Leaves", "Bush", "Fern", "Shrub", "Flower", "Ivy", "Vine", "Foliage", "Grass" };

        /// <summary>
        /// Shader name markers for surfaces that keep their look: water, particles, sky, glass,
        /// characters and the like.  An unknown shader counts as exposed surface.
        /// </summary>
        private static readonly string[] NotPainted =
            { "Particle", "Water", "Fog", "Sprite", "Text", "UI", "Lava", "Sky", "Cloud", "Glass", "Character", "Hidden", "Ice" };

        private const float FadeSeconds = 0.9f;

        /// <summary>
        /// ByLook is keyed by the copies. The search uses it to skip a material that is already a
        /// copy, so no copy is ever copied again, and Restore uses it to find the original behind
        /// each copy.
        /// </summary>
        private static readonly Dictionary<Material, Copy> Copies = new Dictionary<Material, Copy>();
        private static readonly Dictionary<Material, Copy> ByLook = new Dictionary<Material, Copy>();
        private static readonly Dictionary<Material, Kind> Kinds = new Dictionary<Material, Kind>();
        private static readonly List<Renderer> Swapped = new List<Renderer>();
        private static readonly List<KeyValuePair<GrassRenderer, Material>> Grass = new List<KeyValuePair<GrassRenderer, Material>>();

        /// <summary>
        /// int.MinValue means no stage is painted. A stage passed as int.MinValue is therefore
        /// never begun.
        /// </summary>
        private static int _applied = int.MinValue;

        private static float _level;
        /// <summary>
        /// The level starts at 0, so a shown value of -1 forces the first Paint after each reset.
        /// </summary>
        private static float _shown = -1f;

        // The world is enormous, so the search that finds what to paint is spread over frames.
        private const int PerFrame = 2000;
        private static Renderer[] _work;
        private static int _workAt;
        private static int _workSwaps;

        // The most the destination colour takes of a surface at full changeover.
        private const float Share = 0.8f;

        /// <summary>
        /// Follows the stage being painted and whether High Noon is on, fading the paint in and out.
        /// </summary>
        internal static void Tick(int stage, bool on)
        {
            if (stage != _applied)
            {
                // Restore clears the swap lists and the state that Begin then sets afresh. The
                // copies themselves stay in Copies, so the next stage reuses a copy for any shared
                // original, and only Drop destroys them.
                if (_applied != int.MinValue) Restore();
                if (stage != int.MinValue) Begin(stage);
            }

            if (_applied == int.MinValue) return;

            Work();

            // The step is frame-rate independent and a full fade takes 0.9 s. At 60 fps each frame
            // moves the level by about 0.0185.
            _level = Mathf.MoveTowards(_level, on ? 1f : 0f, Time.deltaTime / FadeSeconds);
            // Once the level rests at 0 or 1, no colours are rewritten every frame.
            if (!Mathf.Approximately(_level, _shown))
            {
                _shown = _level;
                Paint(_level);
            }
        }

        /// <summary>
        /// The copies belong to the scene being left: let them go with it, no putting-back - the
        /// originals were never changed.
        /// </summary>
        internal static void Drop()
        {
            Swapped.Clear();
            Grass.Clear();
            foreach (Copy one in Copies.Values)
                if (one.Look != null) UnityEngine.Object.Destroy(one.Look);
            Copies.Clear();
            ByLook.Clear();
            Kinds.Clear();
            _applied = int.MinValue;
            _work = null;
            _level = 0f;
            _shown = -1f;
        }

        private static void Begin(int key)
        {
            _applied = key;
            _level = 0f;
            _shown = -1f;
            _workSwaps = 0;

            GameObject world = FinalAscentHighNoon.RootOf(key);
            if (world == null)
            {
                _work = null;
                Plugin.Log.LogInfo($"{Tag} stage {key}: no stage root - nothing to paint.");
                return;
            }
            // The true argument includes inactive renderers, so objects enabled later are painted
            // too.
            _work = world.GetComponentsInChildren<Renderer>(true);
            _workAt = 0;

            // Grass is drawn with the grass renderer's own material: hand it a tinted copy
            // instead, and put the original back on restore.
            foreach (GrassRenderer grass in world.GetComponentsInChildren<GrassRenderer>(true))
            {
                Material original = grass != null ? grass.m_grassRenderMaterial : null;
                // A grass renderer already holding a copy is skipped, so no copy of a copy is
                // made.
                if (original == null || ByLook.ContainsKey(original)) continue;
                Grass.Add(new KeyValuePair<GrassRenderer, Material>(grass, original));

                grass.m_grassRenderMaterial = CopyOf(original, Kind.Plant).Look;
            }
            Plugin.Log.LogInfo($"{Tag} Mesa paint ready for stage {key} " +
                $"('{world.name}', {_work.Length} renderers, {Grass.Count} grass renderers).");
        }

        private static void Work()
        {
            if (_work == null) return;
            // With 2000 per frame, a stage of 10,000 renderers is searched in 5 frames.
            int end = Mathf.Min(_work.Length, _workAt + PerFrame);
            while (_workAt < end)
            {
                Renderer target = _work[_workAt]; _workAt++;
                // Particle, line and other renderer types are never painted.
                if (target == null || !(target is MeshRenderer || target is SkinnedMeshRenderer)) continue;

                // Only renderers that carry at least one paintable material.
                Material[] looks = target.sharedMaterials;
                // This cheap pass over the materials runs before the parent lookups, which cost
                // more.
                bool painted = false;
                for (int i = 0; i < looks.Length; i++)
                    if (looks[i] != null && !ByLook.ContainsKey(looks[i]) && KindOf(looks[i]) != Kind.None)
                    {
                        painted = true;
                        break;
                    }
                if (!painted) continue;

                // Held items, carried luggage and characters: those are the player's own, the
                // pass leaves them as they are.
                if (target.GetComponentInParent<Item>(true) != null ||
                    target.GetComponentInParent<Character>(true) != null ||
                    target.GetComponentInParent<Luggage>(true) != null) continue;

                for (int i = 0; i < looks.Length; i++)
                {
                    // The filter is repeated per slot: copies and unpainted materials keep their
                    // slot, and only paintable originals are replaced.
                    Kind kind = looks[i] != null && !ByLook.ContainsKey(looks[i]) ? KindOf(looks[i]) : Kind.None;
                    if (kind == Kind.None) continue;
                    looks[i] = CopyOf(looks[i], kind).Look;
                }
                // sharedMaterials hands back an array, and the edits reach the renderer only when
                // the array is assigned back.
                target.sharedMaterials = looks;
                Swapped.Add(target);
                _workSwaps++;
            }
            // Announced once the search has got through every renderer.
            if (_workAt >= _work.Length)
            {
                Plugin.Log.LogInfo($"{Tag} stage {_applied}: {_workSwaps} renderers wear the Mesa paint " +
                    $"({Copies.Count} material copies).");
                // The search is finished here, but Tick keeps fading the copies already made.
                _work = null;
            }
        }

        /// <summary>What a material's shader and name say about what it is - decided once per material.</summary>
        private static Kind KindOf(Material look)
        {
            // Every verdict is cached, None included, so each material's names are scanned only
            // once.
            if (Kinds.TryGetValue(look, out Kind known)) return known;

            Shader shader = FinalAscentNightShaders.OriginalOf(look);
            string sh = shader != null ? shader.name : "";
            // Anything not excluded and not recognised as plant or rock is painted as sand. A
            // missing shader gives an empty name, so it is sand too.
            Kind kind = Kind.Sand;
            // Any matching marker wins over the name checks below. Plant is tested before rock, so
            // a material whose name matches both becomes Plant.
            foreach (string marker in NotPainted)
                if (sh.IndexOf(marker, StringComparison.OrdinalIgnoreCase) >= 0) kind = Kind.None;

            // Scrub carries its own colours - it must not wear rock's - and a foliage or grass
            // shader is recognised even where the material's name says nothing about it.
            if (kind != Kind.None &&
                (sh.IndexOf("Foliage", StringComparison.OrdinalIgnoreCase) >= 0 ||
                 Named(look.name, PlantNames) ||
                 sh.IndexOf("Grass", StringComparison.OrdinalIgnoreCase) >= 0)) kind = Kind.Plant;
            else if (kind != Kind.None &&
                     (Named(look.name, RockNames) ||
                      sh.IndexOf("Rock", StringComparison.OrdinalIgnoreCase) >= 0)) kind = Kind.Rock;

            Kinds[look] = kind;
            return kind;
        }

        /// <summary>Whether a name holds any of the hints.</summary>
        private static bool Named(string name, string[] hints)
        {
            foreach (string h in hints)
                if (name.IndexOf(h, StringComparison.OrdinalIgnoreCase) >= 0) return true;
            return false;
        }

        /// <summary>
        /// The repainted copy for one original - made on first need, kept after that so every
        /// renderer that wears the original wears the same copy.
        /// </summary>
        private static Copy CopyOf(Material source, Kind kind)
        {
            // A copy that has since been destroyed is made again.
            if (Copies.TryGetValue(source, out Copy made) && made.Look != null) return made;

            // A copy of the original's own settings, under its name: only colour properties are
            // touched, so keyword state and render queue ride along.
            Material look = new Material(source) { name = source.name };

            // From keeps the original colours, so every Tint starts from them and repeated tints
            // never compound.
            var ids = new List<int>();
            var from = new List<Color>();
            Shader shader = look.shader;
            // With no shader, no colours are collected and the copy keeps its look.
            for (int i = 0; shader != null && i < shader.GetPropertyCount(); i++)
            {
                if (shader.GetPropertyType(i) != ShaderPropertyType.Color) continue;
                string pn = shader.GetPropertyName(i);
                // Emission colours are left as they are; the rest is the surface.
                if (pn.IndexOf("Emiss", StringComparison.OrdinalIgnoreCase) >= 0) continue;
                int id = shader.GetPropertyNameId(i);
                ids.Add(id);
                from.Add(look.GetColor(id));
            }

            Copy one = new Copy
            {
                Source = source,
                Look = look,
                Hue = kind == Kind.Rock ? Rock : (kind == Kind.Plant ? Dry : Sand),
                Ids = ids.ToArray(),
                From = from.ToArray()
            };
            Copies[source] = one;
            ByLook[look] = one;

            // A copy made mid-fade is tinted at the current level, so it matches the copies made
            // before it.
            Tint(one, _level);
            return one;
        }

        /// <summary>The changeover level applied to every copy made so far - copies made later are tinted on the way in.</summary>
        private static void Paint(float share)
        {
            foreach (Copy one in Copies.Values) Tint(one, share);
        }

        /// <summary>
        /// The material goes THROUGH the colour, not to it: its own lightness and alpha are kept
        /// and only the hue is taken from here, so a dark rock comes out a darker burnt rock.
        /// The hue is an overlay, not a replacement: at full changeover the destination makes up
        /// Share of the result and the surface's own colouring keeps the rest.
        /// </summary>
        private static void Tint(Copy one, float share)
        {
            if (one.Look == null) return;
            // At full changeover a is 0.8: 80% destination, 20% the surface's own colour.
            float a = share * Share;
            // The hue's lightness is never zero: Rock ≈ 0.547, Sand ≈ 0.745, Dry ≈ 0.608.
            float priT = Light(one.Hue);
            for (int i = 0; i < one.Ids.Length; i++)
            {
                Color orig = one.From[i];
                // For example, grey 0.3 against Rock gives a target of (0.45, 0.25, 0.15), which
                // at full changeover comes out as (0.42, 0.26, 0.18).
                Color target = one.Hue * (Light(orig) / priT);   // same lightness, colour different
                Color c = Color.Lerp(orig, target, a);
                // The alpha is kept so transparency never changes with the tint.
                c.a = orig.a;
                one.Look.SetColor(one.Ids[i], c);
            }
        }

        /// <summary>
        /// Perceived lightness: the weights sum to 1, so white comes out as 1.
        /// </summary>
        private static float Light(Color c) => 0.299f * c.r + 0.587f * c.g + 0.114f * c.b;

        /// <summary>Hand every original material back to the renderers that wore a copy - the stage was left.</summary>
        private static void Restore()
        {
            int hands = 0;
            foreach (Renderer target in Swapped)
            {
                if (target == null) continue;
                Material[] looks = target.sharedMaterials;
                bool any = false;
                for (int i = 0; i < looks.Length; i++)
                {
                    // Only slots holding one of the copies are handed back; other materials stay
                    // as they are.
                    if (looks[i] != null && ByLook.TryGetValue(looks[i], out Copy one))
                    {
                        looks[i] = one.Source;
                        any = true;
                    }
                }
                if (any)
                {
                    target.sharedMaterials = looks;
                    hands++;
                }
            }
            // A grass material is put back only while the grass still holds a copy, so a material
            // set on it since is left alone.
            foreach (KeyValuePair<GrassRenderer, Material> row in Grass)
                if (row.Key != null && row.Key.m_grassRenderMaterial != null &&
                    ByLook.ContainsKey(row.Key.m_grassRenderMaterial))
                    row.Key.m_grassRenderMaterial = row.Value;

            // The kept copies return to their original colours before they wait for reuse.
            Paint(0f);
            Plugin.Log.LogInfo(
                $"{Tag} stage {_applied} left - {hands} renderers lose the Mesa paint.");
            Swapped.Clear();
            Grass.Clear();
            _work = null;
            _applied = int.MinValue;
            _level = 0f;
            _shown = -1f;
        }

        /// <summary>One original material, its repainted copy, the hue it goes through and its own colours.</summary>
        private sealed class Copy
        {
            internal Material Source;
            internal Material Look;
            internal Color Hue;
            internal int[] Ids;
            internal Color[] From;
        }

        private enum Kind
        {
            None,
            Rock,
            Sand,
            Plant,
        }
    }
}
