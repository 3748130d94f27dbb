/*
 * Reworks parts of a built Gloom or Kiln chain slot and returns short notes for the log. The fire
 * swap copies the look children of a scene campfire into a new container under the temple camp. It
 * strips live scripts and network views from the copy, maps the template's references onto it by
 * relative path, then hides the pyre and rewires the existing Campfire. Other helpers shorten
 * water, fences and side-rock bands only where they still match the expected level4 values.
 * GloomShape-based closures act as filters for rock scatter, and the Kiln helpers measure where
 * the Kiln root stands against its expected anchor.
 */
using System;
using System.Collections.Generic;
using Photon.Pun;
using UnityEngine;
using Object = UnityEngine.Object;

namespace TrueFinalAscent
{
    internal static partial class FinalAscentSolo
    {
        /// <summary>
        /// Works through checks in order and returns a note at the first one that stops it. The
        /// camp must hold a Campfire and no existing look container, the campfire field accessors
        /// must be ready, and a template must exist. Only then does it clone, strip, map, hide and
        /// rewire, in that order. Nothing on the camp changes until the clone is known to give, or
        /// already has, flame particles.
        /// </summary>
        private static string GloomPlainFire(ChainInstance place)
        {
            // These are declared outside the try so the catch can tell a half-built clone, which
            // it may destroy, from a finished swap, which it must leave in place.
            GameObject look = null;
            bool swapped = false;
            try
            {
                Transform camp = place.Root.transform.Find(GloomCampPath);
                Campfire fire = camp != null ? camp.GetComponent<Campfire>() : null;
                if (fire == null)
                {
                    return "no temple fire";
                }
                // A container with this name means an earlier call already swapped this camp, so a
                // repeat call changes nothing.
                if (camp.Find(GloomFireLookName) != null)
                {
                    return "normal fire kept";
                }
                // The end of the swap writes StartRate, StartSize and MainRenderer through these
                // accessors, so the swap does not start without them.
                if (!GloomCampfireFields.Ready())
                {
                    return "pyre kept (fields)";
                }
                // The scene-wide search runs once. The flag is set even when no template was
                // found, so later slots reuse the null result and do not search again.
                if (!_gloomFireScanned)
                {
                    _gloomFireTemplate = GloomFireTemplate();
                    _gloomFireScanned = true;
                }
                Campfire template = _gloomFireTemplate;
                if (template == null)
                {
                    Plugin.Log.LogWarning($"{Tag} Solo Gloom slot {place.Index + 1}: no normal campfire to copy - the pyre stays.");
                    return "pyre kept";
                }

                // The container starts inactive, so the clones made under it do not wake before
                // GloomStrip removes their scripts.
                look = new GameObject(GloomFireLookName);
                look.SetActive(false);
                look.transform.SetParent(camp, false);
                look.transform.localPosition = new Vector3(0f, 0.25f, 0f);
                look.transform.SetAsFirstSibling();
                Transform source = template.transform;
                // The new container's local scale is still one, so GloomMatchScale can set it to
                // the ratio of world scales and the copied children keep the template's world
                // size.
                string scaleNote = GloomMatchScale(look.transform, source);

                int parts = 0;
                // Only direct children whose names are listed in GloomFireLooks are copied. Each
                // name is reset after Instantiate because the copy would otherwise carry a
                // "(Clone)" suffix, and the GloomTwin path lookups would then fail.
                for (int i = 0; i < source.childCount; i++)
                {
                    Transform child = source.GetChild(i);
                    if (Array.IndexOf(GloomFireLooks, child.name) >= 0)
                    {
                        Object.Instantiate(child.gameObject, look.transform, false).name = child.name;
                        parts++;
                    }
                }

                // The loop is found or rebuilt before stripping. AudioSource is not a
                // MonoBehaviour, so GloomStrip leaves it alone. Each GloomTwin call maps a
                // template reference to the same relative path under the container. It gives null
                // when the referenced part was not among the copied children.
                AudioSource loop = GloomLoop(template, look.transform, out string loopNote);
                int stripped = GloomStrip(look);
                Transform logs = GloomTwin(template.logRoot, source, look.transform);
                GameObject enableWhenLit = GloomTwin(template.enableWhenLit, source, look.transform);
                GameObject disableWhenLit = GloomTwin(template.disableWhenLit, source, look.transform);
                ParticleSystem flames = GloomTwin<ParticleSystem>(template.fireParticles, source, look.transform);
                ParticleSystem smokeOff = GloomTwin<ParticleSystem>(template.smokeParticlesOff, source, look.transform);
                ParticleSystem smokeLit = GloomTwin<ParticleSystem>(template.smokeParticlesLit, source, look.transform);
                if ((flames != null ? flames : fire.fireParticles) == null)
                {
                    Object.DestroyImmediate(look);
                    return "pyre kept (no flames)";
                }

                // From here on the camp itself is changed, so an error must not destroy the clone
                // that the Campfire may already point at.
                swapped = true;
                foreach (string partPath in GloomPyreParts)
                {
                    Transform part = camp.Find(partPath);
                    if (part != null)
                    {
                        part.gameObject.SetActive(false);
                        MarkHidden(part.gameObject);
                    }
                }

                // Each reference keeps the fire's current value when the clone has no counterpart.
                // The exceptions are enableWhenLit and disableWhenLit, which take the clone's
                // value even when it is null.
                fire.logRoot = logs != null ? logs : fire.logRoot;
                fire.enableWhenLit = enableWhenLit;
                fire.disableWhenLit = disableWhenLit;
                fire.fireParticles = flames != null ? flames : fire.fireParticles;
                fire.smokeParticlesOff = smokeOff != null ? smokeOff : fire.smokeParticlesOff;
                fire.smokeParticlesLit = smokeLit != null ? smokeLit : fire.smokeParticlesLit;
                if (loop != null)
                {
                    // The old loop is stopped and disabled so it does not keep playing beside the
                    // new one.
                    if (fire.loop != null && fire.loop != loop)
                    {
                        fire.loop.Stop();
                        fire.loop.enabled = false;
                    }
                    fire.loop = loop;
                }
                // The mapped objects are copied in whatever state the template had, so they are
                // set to match this fire's current lit state.
                if (fire.enableWhenLit != null)
                {
                    fire.enableWhenLit.SetActive(fire.Lit);
                }
                if (fire.disableWhenLit != null)
                {
                    fire.disableWhenLit.SetActive(!fire.Lit);
                }
                // The container is activated only after stripping and rewiring, so the copies wake
                // without Campfire, spawner, Item or network scripts.
                look.SetActive(true);

                // The stored start rate and start size are taken from the flames now assigned,
                // using their constant values rather than curves.
                GloomCampfireFields.StartRate(fire) = fire.fireParticles.emission.rateOverTime.constant;
                GloomCampfireFields.StartSize(fire) = new Vector2(fire.fireParticles.main.startSize.constantMin, fire.fireParticles.main.startSize.constantMax);
                // This includes inactive renderers, then picks the first one whose chain up to the
                // camp is active. The pyre parts hidden above fail this test.
                foreach (Renderer renderer in camp.GetComponentsInChildren<Renderer>(true))
                {
                    if (GloomActiveUnder(renderer.transform, camp))
                    {
                        GloomCampfireFields.MainRenderer(fire) = renderer;
                        break;
                    }
                }

                string from = source.parent != null ? source.parent.name + "/" + template.name : template.name;
                return $"normal fire from '{from}' ({parts} parts, {stripped} scripts stripped, flames {(flames != null ? "copied" : "kept")}, "
                    + "loop " + loopNote + scaleNote + ")";
            }
            catch (Exception ex)
            {
                // No pyre part has been hidden yet, so the clone is removed and the camp is left
                // as it was.
                if (!swapped && look != null)
                {
                    Object.DestroyImmediate(look);
                }
                Plugin.Log.LogWarning($"{Tag} Solo Gloom slot {place.Index + 1}: normal fire failed ({ex.Message}).");
                return swapped ? "fire swap incomplete (error)" : "pyre kept (error)";
            }
        }

        /// <summary>
        /// Makes the container's world scale equal the template's. This relies on the container's
        /// local scale still being one. For example, a template world scale of (2,2,2) over a
        /// container world scale of (1,1,1) gives a local scale of (2,2,2) and the note ", scaled
        /// x2.00". It does nothing when the scales already match within a squared distance of 1e-6,
        /// or when any axis of the container's scale is near zero, because that axis would be
        /// divided by it.
        /// </summary>
        private static string GloomMatchScale(Transform look, Transform template)
        {
            Vector3 want = template.lossyScale;
            Vector3 have = look.lossyScale;
            if ((want - have).sqrMagnitude < 1e-06f || Mathf.Abs(have.x) < 0.0001f || Mathf.Abs(have.y) < 0.0001f || Mathf.Abs(have.z) < 0.0001f)
            {
                return "";
            }
            look.localScale = new Vector3(want.x / have.x, want.y / have.y, want.z / have.z);
            return $", scaled x{look.localScale.x:F2}";
        }

        /// <summary>
        /// Uses the cloned AudioSource when the template's loop lies inside a copied child.
        /// Otherwise it builds a new source under the container at the same offset from the
        /// template and copies the listed playback and 3D settings. The note tells which of the
        /// three cases happened.
        /// </summary>
        private static AudioSource GloomLoop(Campfire template, Transform look, out string note)
        {
            AudioSource original = template.loop;
            if (original == null)
            {
                note = "none";
                return null;
            }
            AudioSource twin = GloomTwin<AudioSource>(original, template.transform, look);
            if (twin != null)
            {
                note = "copied";
                return twin;
            }

            GameObject holder = new GameObject("FireLoop");
            holder.transform.SetParent(look, false);
            // InverseTransformPoint gives the loop's point in the template's local space. Used as
            // a local position under the scale-matched container, it lands at the same relative
            // spot.
            holder.transform.localPosition = template.transform.InverseTransformPoint(original.transform.position);
            AudioSource rebuilt = holder.AddComponent<AudioSource>();
            rebuilt.clip = original.clip;
            rebuilt.outputAudioMixerGroup = original.outputAudioMixerGroup;
            rebuilt.loop = original.loop;
            rebuilt.playOnAwake = original.playOnAwake;
            rebuilt.volume = original.volume;
            rebuilt.pitch = original.pitch;
            rebuilt.priority = original.priority;
            rebuilt.spatialBlend = original.spatialBlend;
            rebuilt.dopplerLevel = original.dopplerLevel;
            rebuilt.spread = original.spread;
            rebuilt.reverbZoneMix = original.reverbZoneMix;
            rebuilt.rolloffMode = original.rolloffMode;
            rebuilt.minDistance = original.minDistance;
            rebuilt.maxDistance = original.maxDistance;
            // The custom rolloff curve is copied only in Custom mode, because the other modes do
            // not use it.
            if (original.rolloffMode == AudioRolloffMode.Custom)
            {
                rebuilt.SetCustomCurve(AudioSourceCurveType.CustomRolloff, original.GetCustomCurve(AudioSourceCurveType.CustomRolloff));
            }
            note = "rebuilt";
            return rebuilt;
        }

        /// <summary>
        /// Removes, from the container and all its inactive children, every Campfire, ISpawner,
        /// MonoBehaviourPun and Item script, and then every PhotonView. It returns how many
        /// components were destroyed. PhotonViews are removed in a second pass, after the scripts
        /// in the first pass.
        /// </summary>
        private static int GloomStrip(GameObject look)
        {
            int stripped = 0;
            foreach (MonoBehaviour script in look.GetComponentsInChildren<MonoBehaviour>(true))
            {
                if (script != null && (script is Campfire || script is ISpawner || script is MonoBehaviourPun || script is Item))
                {
                    Object.DestroyImmediate(script);
                    stripped++;
                }
            }
            foreach (PhotonView view in look.GetComponentsInChildren<PhotonView>(true))
            {
                Object.DestroyImmediate(view);
                stripped++;
            }
            return stripped;
        }

        /// <summary>
        /// Keeps only campfires that have a "Logs" child, enableWhenLit, fire particles and lit
        /// smoke, with the fire particles lying under the campfire itself. Paths containing "FA_"
        /// are skipped. Among the rest it picks the smallest path key by ordinal compare, so the
        /// choice does not depend on the unsorted find order. For example, "A/Camp" wins over
        /// "B/Camp".
        /// </summary>
        private static Campfire GloomFireTemplate()
        {
            Campfire best = null;
            string bestKey = null;
            foreach (Campfire candidate in Object.FindObjectsByType<Campfire>(FindObjectsInactive.Include, FindObjectsSortMode.None))
            {
                if (candidate == null || candidate.transform.Find("Logs") == null || candidate.enableWhenLit == null
                    || candidate.fireParticles == null || candidate.smokeParticlesLit == null
                    || !candidate.fireParticles.transform.IsChildOf(candidate.transform))
                {
                    continue;
                }
                string key = FinalAscentViewIDs.PathKey(candidate.transform);
                if (key.Contains("FA_"))
                {
                    continue;
                }
                if (best == null || string.CompareOrdinal(key, bestKey) < 0)
                {
                    best = candidate;
                    bestKey = key;
                }
            }
            return best;
        }

        /// <summary>
        /// Typed wrapper over the Transform overload. A missing part, or a clone without a T
        /// component, gives null.
        /// </summary>
        private static T GloomTwin<T>(T part, Transform template, Transform copy) where T : Component
        {
            Transform twin = part != null ? GloomTwin(part.transform, template, copy) : null;
            return twin != null ? twin.GetComponent<T>() : null;
        }

        private static GameObject GloomTwin(GameObject part, Transform template, Transform copy)
        {
            Transform twin = part != null ? GloomTwin(part.transform, template, copy) : null;
            return twin != null ? twin.gameObject : null;
        }

        /// <summary>
        /// Builds the path from the template down to the part, leaving out the template's own name,
        /// and looks it up under the copy. For example, a part at template/Fire/Flames becomes
        /// "Fire/Flames". It gives null for the template itself and for anything outside it.
        /// </summary>
        private static Transform GloomTwin(Transform part, Transform template, Transform copy)
        {
            if (part == null || part == template || !part.IsChildOf(template))
            {
                return null;
            }
            string path = part.name;
            for (Transform up = part.parent; up != null && up != template; up = up.parent)
            {
                path = up.name + "/" + path;
            }
            return copy.Find(path);
        }

        /// <summary>
        /// Checks activeSelf on each transform from the part up to, but not including, the top. The
        /// top's own state is ignored, and part == top returns true.
        /// </summary>
        private static bool GloomActiveUnder(Transform part, Transform top)
        {
            for (Transform current = part; current != null && current != top; current = current.parent)
            {
                if (!current.gameObject.activeSelf)
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Prefers the floor mesh's shared material and falls back to the slot terrain's ground
        /// layer. It returns null when neither exists.
        /// </summary>
        private static Material GloomGroundMaterial(ChainInstance place)
        {
            Transform floor = place.Root.transform.Find(GloomFloorPath);
            MeshRenderer renderer = floor != null ? floor.GetComponent<MeshRenderer>() : null;
            if (renderer != null && renderer.sharedMaterial != null)
            {
                return renderer.sharedMaterial;
            }
            return place.Terrain != null ? FinalAscentGapFill.GroundMaterial(place.Terrain, FinalAscentGapFill.TerrainLayer) : null;
        }

        /// <summary>
        /// Changes the water only when its local z and z scale are within 0.01 of the expected
        /// values, so the scale ratio used below for the zones is exact. The start is the water's
        /// world z relative to the root, minus 400. The z scale becomes (GloomWaterEnd - start) /
        /// 10, and the object moves to GloomWaterZ plus half that span, minus 400. For example, if
        /// start were 100 and GloomWaterEnd 600, the scale would be 50 and the local z would be
        /// GloomWaterZ - 150.
        /// </summary>
        private static string GloomShortenWater(ChainInstance place)
        {
            Transform water = place.Root.transform.Find("Swamp_Segment/Misc/WaterHazard_Swamp");
            if (water == null || Mathf.Abs(water.localPosition.z - GloomWaterZ) > 0.01f || Mathf.Abs(water.localScale.z - GloomWaterScale) > 0.01f)
            {
                Plugin.Log.LogWarning($"{Tag} Solo Gloom slot {place.Index + 1}: swamp water not where level4 has it - stays as it is.");
                return "water as it is";
            }
            float start = water.position.z - place.Root.transform.position.z - 400f;
            float scale = (GloomWaterEnd - start) / 10f;
            water.localPosition = new Vector3(water.localPosition.x, water.localPosition.y, GloomWaterZ + (GloomWaterEnd - start) * 0.5f - 400f);
            water.localScale = new Vector3(water.localScale.x, water.localScale.y, scale);
            foreach (WaterZone zone in water.GetComponentsInChildren<WaterZone>(true))
            {
                Bounds bounds = zone.zoneBounds;
                // Each zone's z size scales by the same ratio as the object's z scale, new scale
                // over the checked old one.
                bounds.size = new Vector3(bounds.size.x, bounds.size.y, bounds.size.z * scale / GloomWaterScale);
                zone.zoneBounds = bounds;
            }
            return $"water z {start:F0}-{GloomWaterEnd:F0}";
        }

        /// <summary>
        /// Only fence pieces whose x scale is still 1 within 0.001 are changed. A repeat call
        /// therefore finds none to cut and logs them all as not found.
        /// </summary>
        private static string GloomShortenFences(ChainInstance place)
        {
            int cut = 0;
            foreach (string path in GloomFences)
            {
                Transform fence = place.Root.transform.Find(path);
                if (fence != null && Mathf.Abs(fence.localScale.x - 1f) <= 0.001f)
                {
                    fence.localScale = new Vector3(GloomFenceScale, fence.localScale.y, fence.localScale.z);
                    cut++;
                }
            }
            if (cut < GloomFences.Length)
            {
                Plugin.Log.LogWarning($"{Tag} Solo Gloom slot {place.Index + 1}: {GloomFences.Length - cut} back fence piece(s) not found as level4 has them.");
            }
            return $"{cut} back fences cut to z 1990";
        }

        /// <summary>
        /// A band is cut only when both its local z and its area length match the expected values.
        /// The area length is then shortened and the band moves to local z 451.5.
        /// </summary>
        private static string GloomShortenSideRocks(ChainInstance place)
        {
            int cut = 0;
            foreach (string path in GloomSideRocks)
            {
                Transform band = place.Root.transform.Find(path);
                PropSpawner spawner = band != null ? band.GetComponent<PropSpawner>() : null;
                if (spawner != null && Mathf.Abs(band.localPosition.z - GloomSideRocksZ) <= 0.01f && Mathf.Abs(spawner.area.y - GloomSideRocksLength) <= 0.01f)
                {
                    spawner.area = new Vector2(spawner.area.x, GloomSideRocksCut);
                    band.localPosition = new Vector3(band.localPosition.x, band.localPosition.y, 451.5f);
                    cut++;
                }
            }
            if (cut < GloomSideRocks.Length)
            {
                Plugin.Log.LogWarning($"{Tag} Solo Gloom slot {place.Index + 1}: {GloomSideRocks.Length - cut} side rock band(s) not as level4 has them.");
            }
            return $"{cut} side rock bands cut to z 2026";
        }

        /// <summary>
        /// Only the Bank, Cone and Nadir variants read the following slot, so those variants need a
        /// next entry in FinalAscentChain.Instances. Bank gets the height drop to the next slot.
        /// Cone and Nadir get the snapped offset from this slot's grown back to the next slot.
        /// </summary>
        private static GloomShape GloomShapeOf(ChainInstance place)
        {
            GloomVariant variant = GloomVariantOf(place);
            ChainInstance next = variant == GloomVariant.Bank || variant == GloomVariant.Cone || variant == GloomVariant.Nadir
                ? FinalAscentChain.Instances[place.Index + 1]
                : null;
            float drop = variant == GloomVariant.Bank ? next.Offset.y - place.Offset.y : 0f;
            Vector3 toKiln = variant == GloomVariant.Cone || variant == GloomVariant.Nadir
                ? FinalAscentExitLip.Snap(next.Offset - place.Offset - FinalAscentGrow.Back(place))
                : Vector3.zero;
            return new GloomShape(GloomSeed(place), variant, drop, toKiln);
        }

        /// <summary>
        /// Mixes the global seed with a stable hash of the slot index. The same seed and slot give
        /// the same value, and each slot gets its own.
        /// </summary>
        private static uint GloomSeed(ChainInstance place)
        {
            return (uint)(FinalAscent.Seed ^ FinalAscentGeneration.StableHash("lip|" + place.Index.ToString() + "|Gloom"));
        }

        /// <summary>
        /// Scatters talus along the cone in 8 bands, each 35 wide, starting at GloomFreeLeft. It
        /// borrows the next slot's cone rocks and falls back to this slot's own list when the next
        /// slot has no root or no rocks. Each band asks for 3 rocks with its own salt and returns
        /// the total placed.
        /// </summary>
        private static string GloomConeTalus(ChainInstance place, GloomShape shape, Func<float, float, float> height, Func<float, float, Transform> holder,
            Vector3 shift, List<FinalAscentSummitScree.Look> own, List<FinalAscentExitLip.Spot> taken, ref uint print)
        {
            ChainInstance next = FinalAscentChain.Instances[place.Index + 1];
            List<FinalAscentSummitScree.Look> rocks = next.Root != null ? FinalAscentSummitScree.ConeRocks(next) : null;
            if (rocks == null || rocks.Count == 0)
            {
                rocks = own;
            }
            Func<float, float, float, bool> free = GloomFree(shape);
            int placed = 0;
            float width = 35f;
            for (int band = 0; band < 8; band++)
            {
                float left = GloomFreeLeft + band * width;
                float nearest = float.MaxValue;
                float farthest = float.MinValue;
                // Samples the cone table at whole-unit columns across the band, ends included, so
                // the band's z range runs from 5 before the nearest foot to the farthest one.
                for (float column = left; column <= left + width; column++)
                {
                    nearest = Mathf.Min(nearest, shape.ConeTable(GloomConeBase, column));
                    farthest = Mathf.Max(farthest, shape.ConeTable(GloomConeBase, column));
                }
                placed += FinalAscentExitLip.Place(height, holder, shift, rocks, new FinalAscentExitLip.Scatter
                {
                    Name = "FA_LipTalus",
                    Salt = (uint)(31262 + band),
                    Want = 3,
                    XMin = left,
                    XMax = left + width,
                    ZMin = nearest - 4f - 1f,
                    ZMax = farthest,
                    Allow = (x, z, r) =>
                    {
                        // A rock fits only if its disk is free, it sits between the lowest foot
                        // under its span and r + 1 before it, it is no more than r + 1.5 before
                        // the foot at its own x, and it is off the approach lane.
                        float foot = GloomFootUnder(shape, GloomConeBase, x, r);
                        return free(x, z, r) && z <= foot && z >= foot - r - 1f
                            && z >= shape.ConeTable(GloomConeBase, x) - r - 1.5f && !GloomOnApproach(shape, x, r);
                    },
                    Rock = true,
                    RMin = 1.5f,
                    RMax = 4f,
                    SinkMin = GloomGrain,
                    SinkMax = 0.5f
                }, shape.Seed, taken, ref print);
            }
            return $"{placed} talus at the cone from {FinalAscentExitLip.Names(rocks)}";
        }

        /// <summary>
        /// Lays the bank or talus tail ribbon, from r.First(4) to the last row, with the lip
        /// ground's material. The material falls back to GloomGroundMaterial, and the method logs
        /// and returns when there is none. It then measures the last row's z and y range for the
        /// log line.
        /// </summary>
        private static void GloomLayBank(ChainInstance place, GloomShape shape, Transform lip, FinalAscentExitLip.Ribbon r)
        {
            Transform ground = lip.Find(GloomGroundName);
            MeshRenderer groundRenderer = ground != null ? ground.GetComponentInChildren<MeshRenderer>(true) : null;
            Material material = groundRenderer != null && groundRenderer.sharedMaterial != null ? groundRenderer.sharedMaterial : GloomGroundMaterial(place);
            if (material == null)
            {
                Plugin.Log.LogWarning($"{Tag} Solo Gloom slot {place.Index + 1}: no lip material - no {(shape.Variant == GloomVariant.Talus ? "talus tail" : "bank into the Caldera")}.");
                return;
            }

            FinalAscentExitLip.Lay(r, lip, GloomBankName, FinalAscentGrow.Frame(place), material, r.First(4), r.Count - 1,
                new FinalAscentExitLip.Hems { First = 0f, Last = 6f, Sides = 30f }, out int quads, out int triangles);

            float footMinZ = float.MaxValue;
            float footMaxZ = float.MinValue;
            float footMinY = float.MaxValue;
            float footMaxY = float.MinValue;
            for (int k = 0; k < r.Xs.Length; k++)
            {
                // The last row of the ribbon is its foot, so its extremes give the logged foot
                // range.
                Vector3 foot = r.Point[k, r.Count - 1];
                footMinZ = Mathf.Min(footMinZ, foot.z);
                footMaxZ = Mathf.Max(footMaxZ, foot.z);
                footMinY = Mathf.Min(footMinY, foot.y);
                footMaxY = Mathf.Max(footMaxY, foot.y);
            }

            if (shape.Variant == GloomVariant.Talus)
            {
                ChainInstance next = FinalAscentChain.Instances[place.Index + 1];
                Plugin.Log.LogInfo($"{Tag} Solo Gloom slot {place.Index + 1}: talus tail down to slot {place.Index + 2} ({next.Kind}), {quads} quads, "
                    + $"{triangles} triangles, foot y {footMinY:F1}..{footMaxY:F1} at z {footMinZ:F1}..{footMaxZ:F1} (edge {GloomFire.y - 12f - 18f:F1}), "
                    + $"print {FinalAscentExitLip.Print(r):X8}{GloomBackNote(place)}.");
                return;
            }
            Plugin.Log.LogInfo($"{Tag} Solo Gloom slot {place.Index + 1}: bank into the Caldera's lake, {quads} quads, {triangles} triangles, "
                + $"foot {shape.BankFoot:F1} at z {footMinZ:F1}..{footMaxZ:F1} (lake {shape.Lake:F1}), print {FinalAscentExitLip.Print(r):X8}{GloomBackNote(place)}.");
        }

        /// <summary>
        /// Probes the pivot and the four corners of the box, taken back by the shift. The skip rule
        /// drops the pivot-corner mixes and leaves 5 probes. Each probe x picks a lip column;
        /// columns are 2 apart from xs[0], so the index is round((x - xs[0]) / 2). A probe counts
        /// when its z lies in (Bound[4], Bound[5]] and the lip there stands more than 0.5 above the
        /// pivot.
        /// </summary>
        private static bool GloomUnderTalus(GloomShape shape, Vector3 pivot, Bounds box, Vector3 shift, float[] xs)
        {
            float[] probeXs = { pivot.x, box.min.x - shift.x, box.max.x - shift.x };
            float[] probeZs = { pivot.z, box.min.z - shift.z, box.max.z - shift.z };
            for (int i = 0; i < probeXs.Length; i++)
            {
                for (int j = 0; j < probeZs.Length; j++)
                {
                    if ((i == 0) != (j == 0))
                    {
                        continue;
                    }
                    int column = Mathf.RoundToInt((probeXs[i] - xs[0]) / 2f);
                    if (column < 0 || column >= xs.Length)
                    {
                        continue;
                    }
                    GloomColumn lipColumn = shape.Column(xs[column]);
                    float z = probeZs[j];
                    if (z > lipColumn.Bound[4] && z <= lipColumn.Bound[5] && lipColumn.At(z) - pivot.y > 0.5f)
                    {
                        return true;
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Cone slots measure from the cone lane plus the kiln offset, relative to the fire. Last
        /// and Nadir slots use GloomLastEdge, and every other variant uses GloomEdgeAhead.
        /// </summary>
        internal static float GloomTailAhead(ChainInstance place)
        {
            GloomVariant variant = GloomVariantOf(place);
            if (variant == GloomVariant.Cone)
            {
                return GloomConeLane + GloomShapeOf(place).ToKiln.z - GloomFire.z;
            }
            if (variant != GloomVariant.Last && variant != GloomVariant.Nadir)
            {
                return GloomEdgeAhead;
            }
            return GloomLastEdge;
        }

        private static string GloomBackNote(ChainInstance place)
        {
            Vector3 back = FinalAscentGrow.Back(place);
            return back != Vector3.zero ? " back " + FinalAscentBuilder.Fmt(back) : "";
        }

        /// <summary>
        /// Gives GloomColumns x values, 2 apart, starting at GloomLipX0. For example, a start of
        /// -10 gives -10, -8, -6 and so on.
        /// </summary>
        private static float[] GloomLipXs()
        {
            float[] xs = new float[GloomColumns];
            for (int i = 0; i < xs.Length; i++)
            {
                xs[i] = GloomLipX0 + i * 2f;
            }
            return xs;
        }

        /// <summary>
        /// For Cone slots, adds to the given filter that a disk ends at least 1 before the foot
        /// under its span. Disks ending within 16 of that foot must also be off the approach lane.
        /// Other variants get the filter back unchanged.
        /// </summary>
        private static Func<float, float, float, bool> GloomUnderCone(GloomShape shape, Func<float, float, float, bool> free)
        {
            if (shape.Variant != GloomVariant.Cone)
            {
                return free;
            }
            return (x, z, r) =>
            {
                if (!free(x, z, r))
                {
                    return false;
                }
                float foot = GloomFootUnder(shape, GloomConeFoot, x, r);
                return z + r <= foot - 1f && (z + r <= foot - 16f || !GloomOnApproach(shape, x, r));
            };
        }

        /// <summary>
        /// Takes the minimum of the table over the span x - r to x + r. It samples every 2 from the
        /// left edge, plus the right edge. For example, x = 10 and r = 3 probe 7, 9, 11 and 13.
        /// </summary>
        private static float GloomFootUnder(GloomShape shape, short[] table, float x, float r)
        {
            float foot = shape.ConeTable(table, x + r);
            for (float probe = x - r; probe < x + r; probe += 2f)
            {
                foot = Mathf.Min(foot, shape.ConeTable(table, probe));
            }
            return foot;
        }

        /// <summary>
        /// True when a disk of radius r reaches within 36 of the lane centred at ToKiln.x + 2. For
        /// example, with ToKiln.x = 0, x = 30 and r = 5, |28| - 5 = 23, which is below 36, so the
        /// disk is on the approach.
        /// </summary>
        private static bool GloomOnApproach(GloomShape shape, float x, float r)
        {
            return Mathf.Abs(x - shape.ToKiln.x - 2f) - r < 36f;
        }

        /// <summary>
        /// The filter needs the disk to keep 2 beyond the path's half width at its z and 18 from
        /// the fire in the xz plane. It must also lie inside the free x range and between
        /// GloomFront and DressBack. For Last slots it must also end 3 before the lowest brink at x
        /// - r, x and x + r.
        /// </summary>
        private static Func<float, float, float, bool> GloomFree(GloomShape shape)
        {
            float back = shape.DressBack;
            bool last = shape.Variant == GloomVariant.Last;
            return (x, z, r) =>
            {
                GloomPath(z, out float pathX, out float pathHalf, out float spare);
                if (Mathf.Abs(x - pathX) - r >= pathHalf + 2f
                    && new Vector2(x - GloomFire.x, z - GloomFire.z).magnitude - r >= 18f
                    && x - r >= GloomFreeLeft && x + r <= GloomFreeRight
                    && z - r >= GloomFront && z + r <= back)
                {
                    return !last || z + r + 3f <= Mathf.Min(shape.LastBrink(x, out spare),
                        Mathf.Min(shape.LastBrink(x - r, out spare), shape.LastBrink(x + r, out spare)));
                }
                return false;
            };
        }

        /// <summary>
        /// Returns how far the Kiln anchor stands from its expected place, so trim constants can
        /// follow it. A missing anchor, or one less than 1 unit off, gives zero.
        /// </summary>
        private static Vector3 KilnFrame(GameObject root)
        {
            Transform anchor = root.transform.Find(KilnAnchorPath);
            if (anchor == null)
            {
                return Vector3.zero;
            }
            Vector3 offset = anchor.position - KilnAnchor;
            if (offset.magnitude < 1f)
            {
                return Vector3.zero;
            }
            Plugin.Log.LogWarning($"{Tag} Solo Kiln: '{root.name}' stands {FinalAscentBuilder.Fmt(offset)} off its level4 place during the trim - the trim constants follow it.");
            return offset;
        }

        /// <summary>
        /// Unlike KilnFrame, this uses no threshold and returns any anchor offset. It falls back to
        /// the plan offset when the slot has no root or no anchor.
        /// </summary>
        internal static Vector3 KilnShift(ChainInstance place)
        {
            Transform anchor = place.Root != null ? place.Root.transform.Find(KilnAnchorPath) : null;
            if (anchor == null)
            {
                Plugin.Log.LogWarning($"{Tag} Solo Kiln slot {place.Index + 1}: '{KilnAnchorPath}' not found - placed by the plan offset.");
                return place.Offset;
            }
            return anchor.position - KilnAnchor;
        }

        /// <summary>
        /// Lists active direct backdrop children that are neither under a hidden part nor in
        /// KilnBackdropKeeps. On the first call the ambience child is also left out. It gives an
        /// empty list when there is no backdrop.
        /// </summary>
        private static List<string> KilnUnknownBackdrop(GameObject root, bool first)
        {
            List<string> unknown = new List<string>();
            Transform backdrop = root.transform.Find(KilnBackdropPath);
            if (backdrop == null)
            {
                return unknown;
            }
            for (int i = 0; i < backdrop.childCount; i++)
            {
                Transform child = backdrop.GetChild(i);
                if (child.gameObject.activeSelf && !UnderHidden(child) && Array.IndexOf(KilnBackdropKeeps, child.name) < 0)
                {
                    if (!first || child.name != KilnAmbienceName)
                    {
                        unknown.Add(child.name);
                    }
                }
            }
            return unknown;
        }

        /// <summary>
        /// The print is mixed only when the light zone was actually hidden, so the fingerprint
        /// records whether the zone was turned off.
        /// </summary>
        private static string KilnDropZone(GameObject root, ref uint print)
        {
            if (HidePart(root, "Volcano/SpecialDay Caldera (1)") == null)
            {
                return "no Caldera light zone";
            }
            print = KilnMix(print, 2f);
            return "Caldera light zone off";
        }
    }
}
