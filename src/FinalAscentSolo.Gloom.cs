/*
 * Handles the solo run's Gloom place and its Kiln and Citadel neighbours. Stage hooks show hulls
 * and backdrops as the player moves along the chain, and footing hooks decide which places own
 * their ground. A set of falloff and path functions describes the Gloom lip's terrain, and a
 * self-test checks the talus tail against the plain slope. Scene edits lower the temple camp, give
 * the temple fire a normal campfire's look, shorten the swamp water, fences and side rocks, and
 * scatter talus rocks below a following cone. Most edits return a short summary string and log a
 * warning when the scene does not match.
 */
using System;
using System.Collections.Generic;
using Photon.Pun;
using UnityEngine;

namespace TrueFinalAscent
{
    internal static partial class FinalAscentSolo
    {
        /// <summary>
        /// On each stage entry, walks every Kiln place and shows its hull, then sets its backdrop.
        /// The backdrop is shown while its stage lies ahead and hidden once it has passed. For a
        /// non-down place entered on its own stage, hiding is deferred when the view is not inside.
        /// </summary>
        private static void OnEnterStageKiln(FinalAscentStage stage)
        {
            // A negative ordinal returns before the entry counter moves, so only real stage
            // entries are numbered.
            if (stage.Ordinal < 0)
            {
                return;
            }

            // Each stage entry gets a fresh, larger number, which is handed to any deferred hide
            // started in this pass.
            int entry = ++_kilnEntries;
            foreach (ChainInstance previous in Places())
            {
                if (previous.Kind != ChainKind.Kiln)
                {
                    continue;
                }

                // Runs for every Kiln place, including those without a backdrop.
                ShowHullAhead(previous, stage);
                GameObject backdrop = KilnBackdrop(previous);
                if (backdrop == null)
                {
                    continue;
                }

                // A stage still ahead forces the backdrop on, whether or not it is active now.
                if (stage.Ordinal < previous.Index)
                {
                    KilnShowBackdrop(previous, backdrop, true, "its stage lies ahead");
                }
                else if (backdrop.activeSelf)
                {
                    // Only an active backdrop can be hidden. A down place keeps it on its own
                    // stage and hides it only once the player is past.
                    if (previous.Down)
                    {
                        if (stage.Ordinal > previous.Index)
                        {
                            KilnShowBackdrop(previous, backdrop, false, "its stage passed");
                        }
                    }
                    else if (stage.Ordinal == previous.Index && !KilnViewInside(previous))
                    {
                        // Non-down place on its own stage with the view outside the cone: the hide
                        // goes through a coroutine when the plugin instance exists, and happens at
                        // once otherwise.
                        if (Plugin.Instance != null)
                        {
                            Plugin.Instance.StartCoroutine(KilnBackdropLater(previous, backdrop, entry));
                        }
                        else
                        {
                            KilnShowBackdrop(previous, backdrop, false, "view inside the cone");
                        }
                    }
                    else
                    {
                        // Covers a non-down place whose stage has passed, or whose own stage is
                        // entered with the view inside. The reason text is picked from which of
                        // the two it is.
                        KilnShowBackdrop(
                            previous,
                            backdrop,
                            false,
                            stage.Ordinal == previous.Index ? "view inside the cone" : "its stage passed");
                    }
                }
            }
        }

        /// <summary>
        /// For Citadel places the only work is showing the hull ahead. Negative ordinals are
        /// ignored, as for Kiln.
        /// </summary>
        private static void OnEnterStageCitadel(FinalAscentStage stage)
        {
            if (stage.Ordinal < 0)
            {
                return;
            }

            foreach (ChainInstance c in Places())
            {
                if (c.Kind == ChainKind.Citadel)
                {
                    ShowHullAhead(c, stage);
                }
            }
        }

        /// <summary>
        /// Resets both global shader values to zero whatever stage is left, so fog and softening do
        /// not carry over.
        /// </summary>
        private static void OnLeaveStageGloom(FinalAscentStage stage)
        {
            Shader.SetGlobalFloat("HeightFogAmount", 0f);
            Shader.SetGlobalFloat("GloomSoften", 0f);
        }

        /// <summary>
        /// A Kiln place owns its footing when the bridge wants it or a kiln sits on the Gloom at
        /// that index. The ground index is left unchanged.
        /// </summary>
        private static void FootingKiln(int i, ref bool own, ref int ground)
        {
            own = FinalAscentKilnBridge.Wanted(FinalAscentChain.Run, i)
                || KilnOnGloom(FinalAscentChain.Run, i);
        }

        /// <summary>
        /// A Citadel always owns its footing. Its ground is the next place when a down dome sits at
        /// i, and the previous place otherwise, clamped to i at the chain ends. Example: i = 0 with
        /// no down dome gives ground 0.
        /// </summary>
        private static void FootingCitadel(int i, ref bool own, ref int ground)
        {
            own = true;

            if (FinalAscentChain.DownDomeAt(i))
            {
                ground = i + 1 < FinalAscentChain.Instances.Count ? i + 1 : i;
                return;
            }

            ground = i > 0 ? i - 1 : i;
        }

        /// <summary>
        /// The Smooth argument is 0 at 9 units either side of the fire column and 1 at 21 units.
        /// Example: 15 units off gives 0.5. The share is one minus that.
        /// </summary>
        private static float GloomCapShare(float x)
        {
            return 1f - FinalAscentExitLip.Smooth((Mathf.Abs(x - GloomFire.x) - 9f) / 12f);
        }

        /// <summary>
        /// Same start at 9 units, but over a width of only 3, so the argument reaches 1 at 12 units
        /// off the fire column.
        /// </summary>
        private static float GloomSeatShare(float x)
        {
            return 1f - FinalAscentExitLip.Smooth((Mathf.Abs(x - GloomFire.x) - 9f) / 3f);
        }

        /// <summary>
        /// Same start at 9 units, with the width set by GloomNoseReach instead of a fixed number.
        /// </summary>
        private static float GloomNoseShare(float x)
        {
            return 1f - FinalAscentExitLip.Smooth((Mathf.Abs(x - GloomFire.x) - 9f) / GloomNoseReach);
        }

        /// <summary>
        /// The argument runs from 0 at GloomShelf to 1 at GloomShelf + 35 along z.
        /// </summary>
        private static float GloomFrontRise(float z)
        {
            return FinalAscentExitLip.Smooth((z - GloomShelf) / 35f);
        }

        /// <summary>
        /// As rise goes from 0 to 1, the path centre moves from x = 2 to the fire column, the core
        /// half-width grows from 6 to 12, and the blend half-width from 10 to 20. Example: at rise
        /// 0.5, the core is 9 and the blend is 15.
        /// </summary>
        private static void GloomPath(float z, out float centre, out float core, out float blend)
        {
            float rise = GloomFrontRise(z);
            centre = Mathf.Lerp(2f, GloomFire.x, rise);
            core = Mathf.Lerp(6f, 12f, rise);
            blend = Mathf.Lerp(10f, 20f, rise);
        }

        private static float GloomPathShare(float x, float z)
        {
            GloomPath(z, out float centre, out float core, out float blend);
            // The Smooth argument is 0 at the core edge and 1 at the blend edge. Mathf.Lerp clamps
            // rise, so blend minus core stays between 4 and 8 and never divides by zero.
            return 1f - FinalAscentExitLip.Smooth((Mathf.Abs(x - centre) - core) / (blend - core));
        }

        private static float GloomFoot(float x, float z)
        {
            // Mathf.Lerp clamps the share, so the foot stays between GloomFootLow and
            // GloomFootPath.
            return Mathf.Lerp(GloomFootLow, GloomFootPath, GloomPathShare(x, z));
        }

        /// <summary>
        /// Gives the talus run and drop at x as base values of 30 and 46. Two seeded Signed terms,
        /// scaled 6 and 8, are added, plus a ridged-noise term scaled 3 and 4. The ridge noise is
        /// seeded with the shape seed XOR GloomTalusTailSalt XOR 3.
        /// </summary>
        private static void GloomTalusTail(GloomShape shape, float x, out float run, out float drop)
        {
            float ridge = FinalAscentExitLip.Smooth(
                (FinalAscentExitLip.Ridged(x / 21f, 1.7f, shape.Seed ^ GloomTalusTailSalt ^ 3u) - 0.6f) / 0.4f);
            run = 30f + 6f * shape.Signed(x / 33f, 0.9f, 31248u) + 3f * ridge;
            drop = 46f + 8f * shape.Signed(x / 41f, 2.2f, 31251u) + 4f * ridge;
        }

        /// <summary>
        /// Tests whether z lies between two points, each interpolated within a band of the column's
        /// bounds. Band indices are clamped to Length - 2 so k + 1 stays valid. Example: with Bound
        /// {0,10,30}, (0, 0.5) gives 5 and (5, 1) clamps to band 1 and gives 30. An empty or
        /// reversed range is false.
        /// </summary>
        private static bool GloomIn(GloomShape shape, float x, float z, int fromK, float fromT, int toK, float toT)
        {
            GloomColumn column = shape.Column(x);
            int last = column.Bound.Length - 2;
            fromK = Mathf.Min(fromK, last);
            toK = Mathf.Min(toK, last);
            float from = column.Bound[fromK] + (column.Bound[fromK + 1] - column.Bound[fromK]) * fromT;
            float to = column.Bound[toK] + (column.Bound[toK + 1] - column.Bound[toK]) * toT;
            return z >= from && z <= to && to > from;
        }

        /// <summary>
        /// Returns one "ok" or "FAIL" line per check. For three fixed seeds, it builds slope and
        /// talus shapes with zero rise and reach, and compares them at every lip x.
        /// </summary>
        internal static List<string> GloomTailSelfTest()
        {
            List<string> lines = new List<string>();
            void Check(string what, bool ok)
            {
                lines.Add((ok ? "ok   " : "FAIL ") + what);
            }

            bool sameLip = true;
            bool edgeStart = true;
            bool keepsEdge = true;
            float terrace = 0f;
            float minDrop = float.MaxValue;
            float maxDrop = float.MinValue;
            foreach (uint seed in new uint[] { 1u, 48879u, 31319u })
            {
                GloomShape slope = new GloomShape(seed, GloomVariant.Slope, 0f, default(Vector3));
                GloomShape talus = new GloomShape(seed, GloomVariant.Talus, 0f, default(Vector3));
                foreach (float x in GloomLipXs())
                {
                    GloomColumn plain = slope.Column(x);
                    GloomColumn tail = talus.Column(x);
                    // Bands 0 to 3 must match exactly, in both bounds and sampled heights. Float
                    // equality is used on purpose, since the talus may only change the band after
                    // the lip.
                    for (int k = 0; k < 4; k++)
                    {
                        sameLip &= plain.Bound[k] == tail.Bound[k] && plain.Bound[k + 1] == tail.Bound[k + 1];
                        for (float t = 0f; t <= 1f; t += 0.25f)
                        {
                            sameLip &= plain.Y(k, t) == tail.Y(k, t);
                        }
                    }

                    // The tail must start where band 3 ends, within 0.001 in height, and band 4
                    // must be about 24 units deep or more.
                    float edge = tail.Y(3, 1f);
                    float previous = tail.Y(4, 0f);
                    edgeStart &= Mathf.Abs(previous - edge) < 0.001f && tail.Bound[5] - tail.Bound[4] >= 23.99f;
                    // Steps through band 4 by CalderaLedgeFall and keeps the largest upward step
                    // between samples. The 1.001 bound absorbs float drift, and the Min clamps the
                    // last sample to t = 1.
                    for (float share = CalderaLedgeFall; share <= 1.001f; share += CalderaLedgeFall)
                    {
                        float y = tail.Y(4, Mathf.Min(share, 1f));
                        terrace = Mathf.Max(terrace, y - previous);
                        previous = y;
                    }

                    // Drop is the height from the edge to the end of band 4, tracked as min and
                    // max over every seed and x.
                    float drop = edge - tail.Y(4, 1f);
                    minDrop = Mathf.Min(minDrop, drop);
                    maxDrop = Mathf.Max(maxDrop, drop);
                }

                // The index formula treats the lip xs as starting at GloomLipX0 in steps of 2, and
                // picks the sample nearest the fire column. There, the tail's band-4 start must
                // stay within 0.6 of the shape's Back.
                GloomColumn hand = talus.Column(GloomLipXs()[Mathf.RoundToInt((GloomFire.x - GloomLipX0) / 2f)]);
                keepsEdge &= Mathf.Abs(hand.Bound[4] - talus.Back) < 0.6f;
            }

            Check("Gloom talus tail: lip at trim identical to the slope variant", sameLip);
            // Passes only if every drop lies within about 38 to 58 and no terrace step exceeds
            // 0.75.
            Check(
                string.Format(
                    "Gloom talus tail starts at the edge, drops {0:F1}..{1:F1}, terrace lips at most {2:F2} high",
                    minDrop,
                    maxDrop,
                    terrace),
                edgeStart && minDrop >= 37.99f && maxDrop <= 58.01f && terrace <= 0.75f);
            Check("Gloom talus tail keeps the lane's hand-over edge", keepsEdge);
            return lines;
        }

        /// <summary>
        /// The order of checks decides the variant. The last place, or a down Nadir next, gives
        /// Last. A next Caldera without a mod id gives Bank. A kiln on the next place gives Cone,
        /// even when the next place is a Nadir. An upward Nadir next gives Nadir. Otherwise
        /// GloomTalusBefore chooses Talus or Slope.
        /// </summary>
        private static GloomVariant GloomVariantOf(ChainInstance place)
        {
            List<ChainInstance> instances = FinalAscentChain.Instances;
            if (place.Index >= instances.Count - 1)
            {
                return GloomVariant.Last;
            }

            ChainInstance next = instances[place.Index + 1];
            if (next.Kind == ChainKind.Caldera && next.ModId == null)
            {
                return GloomVariant.Bank;
            }

            if (KilnOnGloom(FinalAscentChain.Run, next.Index))
            {
                return GloomVariant.Cone;
            }

            if (next.Kind == ChainKind.Nadir && !next.Down)
            {
                return GloomVariant.Nadir;
            }

            if (next.Kind == ChainKind.Nadir)
            {
                return GloomVariant.Last;
            }

            if (!GloomTalusBefore(next))
            {
                return GloomVariant.Slope;
            }

            return GloomVariant.Talus;
        }

        /// <summary>
        /// A down next place gets a talus only when it lacks its own footing. An upward one gets
        /// none if it is a Shore or owns its footing, nor if it is an Alpine without a mod id.
        /// </summary>
        private static bool GloomTalusBefore(ChainInstance next)
        {
            if (next.Down)
            {
                return !OwnFooting(next.Index);
            }

            if (next.Kind == ChainKind.Shore || OwnFooting(next.Index))
            {
                return false;
            }

            return next.Kind != ChainKind.Alpine || next.ModId != null;
        }

        /// <summary>
        /// A Copy of zero or less keeps the base name. Higher copies go through CloneName.
        /// </summary>
        internal static string GloomLipName(ChainInstance place)
        {
            if (place.Copy <= 0)
            {
                return "FA_GloomLip";
            }

            return FinalAscentChain.CloneName("FA_GloomLip", place.Copy);
        }

        /// <summary>
        /// Moves the camp and respawn chest by GloomExitShift, but only while each sits above its
        /// reference height less 6. After a shift larger than that, a repeated call leaves them in
        /// place. found counts parts located, whether moved or not.
        /// </summary>
        private static string GloomLowerCamp(ChainInstance place)
        {
            int found = 0;
            float rootY = place.Root.transform.position.y;
            foreach (string path in new[] { GloomCampPath, "Gloom Temple/RespawnChest" })
            {
                Transform part = place.Root.transform.Find(path);
                if (part == null)
                {
                    Plugin.Log.LogWarning($"{Tag} Solo Gloom slot {place.Index + 1}: '{path}' not found - it keeps the vanilla height.");
                    continue;
                }

                float height = path == GloomCampPath ? GloomFire.y : GloomStatuePivot;
                if (part.position.y - rootY > height - 6f)
                {
                    part.position += GloomExitShift;
                }

                found++;
            }

            return $"camp and statue 12 lower ({found}/2)";
        }

        /// <summary>
        /// The next GloomPlainFire rescans the scene for a template.
        /// </summary>
        private static void GloomForgetTemplate()
        {
            _gloomFireTemplate = null;
            _gloomFireScanned = false;
        }

        /// <summary>
        /// Gives the temple campfire the look of a normal campfire. Chosen children of a template
        /// are copied under a new look object and their scripts stripped. The Campfire's part
        /// references are then pointed at the copies, and the pyre parts are hidden. It returns a
        /// summary, and any failure leaves either the pyre or a partial swap, as noted in the text.
        /// </summary>
        private static string GloomPlainFire(ChainInstance place)
        {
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

                // An existing look child means the swap already ran, so repeat calls change
                // nothing.
                if (camp.Find(GloomFireLookName) != null)
                {
                    return "normal fire kept";
                }

                if (!GloomCampfireFields.Ready())
                {
                    return "pyre kept (fields)";
                }

                // The scan runs once and its result is cached even when null. A missing template
                // is not searched again until GloomForgetTemplate.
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

                // The look is built inactive, so copied components do not wake before GloomStrip
                // removes them. It is set active only after all references are wired.
                look = new GameObject(GloomFireLookName);
                look.SetActive(false);
                look.transform.SetParent(camp, false);
                look.transform.localPosition = new Vector3(0f, 0.25f, 0f);
                // First sibling puts the look's renderers ahead of the pyre's in the
                // hierarchy-order renderer search near the end.
                look.transform.SetAsFirstSibling();
                // Scale is matched before children are copied, so copies placed with local values
                // keep the template's size.
                string scaled = GloomMatchScale(look.transform, template.transform);

                int parts = 0;
                // Only children named in GloomFireLooks are copied, and they keep their names so
                // GloomTwin's relative paths resolve in the copy.
                for (int i = 0; i < template.transform.childCount; i++)
                {
                    Transform child = template.transform.GetChild(i);
                    if (Array.IndexOf(GloomFireLooks, child.name) >= 0)
                    {
                        UnityEngine.Object.Instantiate(child.gameObject, look.transform, false).name = child.name;
                        parts++;
                    }
                }

                AudioSource loop = GloomLoop(template, look.transform, out string loopNote);
                int stripped = GloomStrip(look);
                // Each template reference is mapped to its copy by relative path. It is null when
                // the part was not copied or is not under the template.
                Transform logs = GloomTwin(template.logRoot, template.transform, look.transform);
                GameObject enableWhenLit = GloomTwin(template.enableWhenLit, template.transform, look.transform);
                GameObject disableWhenLit = GloomTwin(template.disableWhenLit, template.transform, look.transform);
                ParticleSystem flames = GloomTwin<ParticleSystem>(template.fireParticles, template.transform, look.transform);
                ParticleSystem smokeOff = GloomTwin<ParticleSystem>(template.smokeParticlesOff, template.transform, look.transform);
                ParticleSystem smokeLit = GloomTwin<ParticleSystem>(template.smokeParticlesLit, template.transform, look.transform);
                // Without flames from either the copy or the existing fire, the look is destroyed
                // before the pyre is touched.
                if ((flames != null ? flames : fire.fireParticles) == null)
                {
                    UnityEngine.Object.DestroyImmediate(look);
                    return "pyre kept (no flames)";
                }

                // From here the pyre is changed, so the catch keeps the look instead of destroying
                // it.
                swapped = true;
                foreach (string path in GloomPyreParts)
                {
                    Transform pyrePart = camp.Find(path);
                    if (pyrePart != null)
                    {
                        pyrePart.gameObject.SetActive(false);
                        MarkHidden(pyrePart.gameObject);
                    }
                }

                // Most references fall back to the fire's old part when no copy exists.
                // enableWhenLit and disableWhenLit take the copy even when it is null.
                fire.logRoot = logs != null ? logs : fire.logRoot;
                fire.enableWhenLit = enableWhenLit;
                fire.disableWhenLit = disableWhenLit;
                fire.fireParticles = flames != null ? flames : fire.fireParticles;
                fire.smokeParticlesOff = smokeOff != null ? smokeOff : fire.smokeParticlesOff;
                fire.smokeParticlesLit = smokeLit != null ? smokeLit : fire.smokeParticlesLit;
                // The old loop is stopped and disabled so it does not play beside the new one.
                if (loop != null)
                {
                    if (fire.loop != null && fire.loop != loop)
                    {
                        fire.loop.Stop();
                        fire.loop.enabled = false;
                    }

                    fire.loop = loop;
                }

                // Brings the lit and unlit objects in line with the fire's current Lit state.
                if (fire.enableWhenLit != null)
                {
                    fire.enableWhenLit.SetActive(fire.Lit);
                }

                if (fire.disableWhenLit != null)
                {
                    fire.disableWhenLit.SetActive(!fire.Lit);
                }

                // Rate and size are read after activation from the flames now in use, and written
                // through the field accessors.
                look.SetActive(true);
                GloomCampfireFields.StartRate(fire) = fire.fireParticles.emission.rateOverTime.constant;
                GloomCampfireFields.StartSize(fire) = new Vector2(
                    fire.fireParticles.main.startSize.constantMin,
                    fire.fireParticles.main.startSize.constantMax);
                // The first renderer whose chain up to the camp is all active becomes the main
                // renderer. Hidden pyre parts fail that test.
                foreach (Renderer renderer in camp.GetComponentsInChildren<Renderer>(true))
                {
                    if (GloomActiveUnder(renderer.transform, camp))
                    {
                        GloomCampfireFields.MainRenderer(fire) = renderer;
                        break;
                    }
                }

                string source = template.transform.parent != null
                    ? template.transform.parent.name + "/" + template.name
                    : template.name;
                return string.Format(
                        "normal fire from '{0}' ({1} parts, {2} scripts stripped, flames {3}, ",
                        source,
                        parts,
                        stripped,
                        flames != null ? "copied" : "kept")
                    + "loop " + loopNote + scaled + ")";
            }
            catch (Exception e)
            {
                // Before the swap starts the look is removed. After it starts the look stays, and
                // the result reports an incomplete swap.
                if (!swapped && look != null)
                {
                    UnityEngine.Object.DestroyImmediate(look);
                }

                Plugin.Log.LogWarning($"{Tag} Solo Gloom slot {place.Index + 1}: normal fire failed ({e.Message}).");
                return swapped ? "fire swap incomplete (error)" : "pyre kept (error)";
            }
        }

        /// <summary>
        /// Sets the local scale so the look's world scale equals the template's. Example: the
        /// look's lossy scale is 0.5 and the template's is 2, so the local scale becomes 4. No
        /// change is made when the two are already close or any axis is near zero, which would make
        /// the division blow up.
        /// </summary>
        private static string GloomMatchScale(Transform look, Transform template)
        {
            Vector3 wanted = template.lossyScale;
            Vector3 current = look.lossyScale;
            if ((wanted - current).sqrMagnitude < 1e-06f
                || Mathf.Abs(current.x) < 0.0001f
                || Mathf.Abs(current.y) < 0.0001f
                || Mathf.Abs(current.z) < 0.0001f)
            {
                return "";
            }

            look.localScale = new Vector3(wanted.x / current.x, wanted.y / current.y, wanted.z / current.z);
            return string.Format(", scaled x{0:F2}", look.localScale.x);
        }

        /// <summary>
        /// Uses the copied loop when the template's source lies under the copied parts. Otherwise
        /// it builds a FireLoop child at the same offset and copies the listed settings. The custom
        /// rolloff curve is copied only in Custom mode. note reports which case applied.
        /// </summary>
        private static AudioSource GloomLoop(Campfire template, Transform look, out string note)
        {
            AudioSource source = template.loop;
            if (source == null)
            {
                note = "none";
                return null;
            }

            AudioSource twin = GloomTwin<AudioSource>(source, template.transform, look);
            if (twin != null)
            {
                note = "copied";
                return twin;
            }

            GameObject holder = new GameObject("FireLoop");
            holder.transform.SetParent(look, false);
            holder.transform.localPosition = template.transform.InverseTransformPoint(source.transform.position);
            AudioSource copy = holder.AddComponent<AudioSource>();
            copy.clip = source.clip;
            copy.outputAudioMixerGroup = source.outputAudioMixerGroup;
            copy.loop = source.loop;
            copy.playOnAwake = source.playOnAwake;
            copy.volume = source.volume;
            copy.pitch = source.pitch;
            copy.priority = source.priority;
            copy.spatialBlend = source.spatialBlend;
            copy.dopplerLevel = source.dopplerLevel;
            copy.spread = source.spread;
            copy.reverbZoneMix = source.reverbZoneMix;
            copy.rolloffMode = source.rolloffMode;
            copy.minDistance = source.minDistance;
            copy.maxDistance = source.maxDistance;
            if (source.rolloffMode == AudioRolloffMode.Custom)
            {
                copy.SetCustomCurve(
                    AudioSourceCurveType.CustomRolloff,
                    source.GetCustomCurve(AudioSourceCurveType.CustomRolloff));
            }

            note = "rebuilt";
            return copy;
        }

        /// <summary>
        /// Destroys Campfire, spawner, networked and item scripts and every PhotonView in the look.
        /// They are removed immediately so none is still present when the look is activated. Null
        /// entries, such as missing scripts, are skipped.
        /// </summary>
        private static int GloomStrip(GameObject look)
        {
            int stripped = 0;
            foreach (MonoBehaviour item in look.GetComponentsInChildren<MonoBehaviour>(true))
            {
                if (item == null)
                {
                    continue;
                }

                if (item is Campfire || item is ISpawner || item is MonoBehaviourPun || item is Item)
                {
                    UnityEngine.Object.DestroyImmediate(item);
                    stripped++;
                }
            }

            foreach (PhotonView view in look.GetComponentsInChildren<PhotonView>(true))
            {
                UnityEngine.Object.DestroyImmediate(view);
                stripped++;
            }

            return stripped;
        }

        /// <summary>
        /// Considers every campfire, inactive ones included, that has a Logs child, lit objects,
        /// flames and lit smoke, with the flames under itself. Paths containing "FA_" are skipped.
        /// Of the rest, the ordinally smallest path key wins, so the pick does not depend on the
        /// unsorted search order.
        /// </summary>
        private static Campfire GloomFireTemplate()
        {
            Campfire best = null;
            string bestKey = null;
            foreach (Campfire campfire in UnityEngine.Object.FindObjectsByType<Campfire>(
                         FindObjectsInactive.Include,
                         FindObjectsSortMode.None))
            {
                if (campfire == null
                    || campfire.transform.Find("Logs") == null
                    || campfire.enableWhenLit == null
                    || campfire.fireParticles == null
                    || campfire.smokeParticlesLit == null
                    || !campfire.fireParticles.transform.IsChildOf(campfire.transform))
                {
                    continue;
                }

                string key = FinalAscentViewIDs.PathKey(campfire.transform);
                if (key.Contains("FA_"))
                {
                    continue;
                }

                if (best == null || string.CompareOrdinal(key, bestKey) < 0)
                {
                    best = campfire;
                    bestKey = key;
                }
            }

            return best;
        }

        private static T GloomTwin<T>(T part, Transform template, Transform copy) where T : Component
        {
            // Component form of the path lookup. It is null when the part or its twin is missing,
            // or when the twin lacks a T.
            Transform twin = part != null ? GloomTwin(part.transform, template, copy) : null;
            if (twin == null)
            {
                return default(T);
            }

            return twin.GetComponent<T>();
        }

        private static GameObject GloomTwin(GameObject part, Transform template, Transform copy)
        {
            Transform twin = part != null ? GloomTwin(part.transform, template, copy) : null;
            if (twin == null)
            {
                return null;
            }

            return twin.gameObject;
        }

        /// <summary>
        /// Rebuilds the part's path below the template and finds the same path under the copy.
        /// Example: a part at Logs/Log1 gives "Logs/Log1". The template itself, or a part outside
        /// it, gives null.
        /// </summary>
        private static Transform GloomTwin(Transform part, Transform template, Transform copy)
        {
            if (part == null || part == template || !part.IsChildOf(template))
            {
                return null;
            }

            string path = part.name;
            for (Transform parent = part.parent; parent != null && parent != template; parent = parent.parent)
            {
                path = parent.name + "/" + path;
            }

            return copy.Find(path);
        }

        /// <summary>
        /// Checks activeSelf from the part up to, but not including, top, so top's own state is
        /// ignored.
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
        /// Uses the floor mesh's shared material, then the terrain's layer material, and returns
        /// null when the place has neither.
        /// </summary>
        private static Material GloomGroundMaterial(ChainInstance place)
        {
            Transform floor = place.Root.transform.Find(GloomFloorPath);
            MeshRenderer renderer = floor != null ? floor.GetComponent<MeshRenderer>() : null;
            if (renderer != null && renderer.sharedMaterial != null)
            {
                return renderer.sharedMaterial;
            }

            if (place.Terrain == null)
            {
                return null;
            }

            return FinalAscentGapFill.GroundMaterial(place.Terrain, FinalAscentGapFill.TerrainLayer);
        }

        /// <summary>
        /// Acts only when the swamp water still has its expected local z and z scale, so a second
        /// call leaves it alone. The start is the water's world z relative to the root, minus 400.
        /// The z scale becomes the span to GloomWaterEnd over 10, and the centre moves to half the
        /// span from GloomWaterZ, minus 400. Each water zone's z size scales by the same ratio
        /// against the old scale.
        /// </summary>
        private static string GloomShortenWater(ChainInstance place)
        {
            Transform water = place.Root.transform.Find("Swamp_Segment/Misc/WaterHazard_Swamp");
            if (water == null
                || Mathf.Abs(water.localPosition.z - GloomWaterZ) > 0.01f
                || Mathf.Abs(water.localScale.z - GloomWaterScale) > 0.01f)
            {
                Plugin.Log.LogWarning($"{Tag} Solo Gloom slot {place.Index + 1}: swamp water not where level4 has it - stays as it is.");
                return "water as it is";
            }

            float start = water.position.z - place.Root.transform.position.z - 400f;
            float scale = (GloomWaterEnd - start) / 10f;
            water.localPosition = new Vector3(
                water.localPosition.x,
                water.localPosition.y,
                GloomWaterZ + (GloomWaterEnd - start) * 0.5f - 400f);
            water.localScale = new Vector3(water.localScale.x, water.localScale.y, scale);
            foreach (WaterZone zone in water.GetComponentsInChildren<WaterZone>(true))
            {
                Bounds bounds = zone.zoneBounds;
                bounds.size = new Vector3(bounds.size.x, bounds.size.y, bounds.size.z * scale / GloomWaterScale);
                zone.zoneBounds = bounds;
            }

            return string.Format("water z {0:F0}-{1:F0}", start, GloomWaterEnd);
        }

        /// <summary>
        /// Only fences still at x scale 1 are cut. A repeated call cuts none and logs a warning for
        /// every piece.
        /// </summary>
        private static string GloomShortenFences(ChainInstance place)
        {
            int cut = 0;
            foreach (string path in GloomFences)
            {
                Transform fence = place.Root.transform.Find(path);
                if (fence == null || Mathf.Abs(fence.localScale.x - 1f) > 0.001f)
                {
                    continue;
                }

                fence.localScale = new Vector3(GloomFenceScale, fence.localScale.y, fence.localScale.z);
                cut++;
            }

            if (cut < GloomFences.Length)
            {
                Plugin.Log.LogWarning($"{Tag} Solo Gloom slot {place.Index + 1}: {GloomFences.Length - cut} back fence piece(s) not found as level4 has them.");
            }

            return $"{cut} back fences cut to z 1990";
        }

        /// <summary>
        /// A band is cut only if its spawner still has the expected z position and area length. The
        /// area is shortened to GloomSideRocksCut and the band moved to local z 451.5.
        /// </summary>
        private static string GloomShortenSideRocks(ChainInstance place)
        {
            int cut = 0;
            foreach (string path in GloomSideRocks)
            {
                Transform band = place.Root.transform.Find(path);
                PropSpawner spawner = band != null ? band.GetComponent<PropSpawner>() : null;
                if (spawner == null
                    || Mathf.Abs(band.localPosition.z - GloomSideRocksZ) > 0.01f
                    || Mathf.Abs(spawner.area.y - GloomSideRocksLength) > 0.01f)
                {
                    continue;
                }

                spawner.area = new Vector2(spawner.area.x, GloomSideRocksCut);
                band.localPosition = new Vector3(band.localPosition.x, band.localPosition.y, 451.5f);
                cut++;
            }

            if (cut < GloomSideRocks.Length)
            {
                Plugin.Log.LogWarning($"{Tag} Solo Gloom slot {place.Index + 1}: {GloomSideRocks.Length - cut} side rock band(s) not as level4 has them.");
            }

            return $"{cut} side rock bands cut to z 2026";
        }

        /// <summary>
        /// Only Bank, Cone and Nadir read the next place. None of these is returned for the last
        /// place, so index + 1 exists there. Bank gets the height difference as rise. Cone and
        /// Nadir get the snapped offset to the next place, less this place's Back, as reach.
        /// </summary>
        private static GloomShape GloomShapeOf(ChainInstance place)
        {
            GloomVariant variant = GloomVariantOf(place);
            ChainInstance next = variant == GloomVariant.Bank
                || variant == GloomVariant.Cone
                || variant == GloomVariant.Nadir
                    ? FinalAscentChain.Instances[place.Index + 1]
                    : null;
            float rise = variant == GloomVariant.Bank ? next.Offset.y - place.Offset.y : 0f;
            Vector3 reach = variant == GloomVariant.Cone || variant == GloomVariant.Nadir
                ? FinalAscentExitLip.Snap(next.Offset - place.Offset - FinalAscentGrow.Back(place))
                : Vector3.zero;
            return new GloomShape(GloomSeed(place), variant, rise, reach);
        }

        /// <summary>
        /// Mixes the run seed with a stable hash of the place index, so a given run seed and index
        /// always give the same lip.
        /// </summary>
        private static uint GloomSeed(ChainInstance place)
        {
            return (uint)(FinalAscent.Seed
                ^ FinalAscentGeneration.StableHash("lip|" + place.Index.ToString() + "|Gloom"));
        }

        /// <summary>
        /// Scatters talus rocks below the following cone in 8 bands, each 35 wide, starting at
        /// GloomFreeLeft, asking for 3 per band. The cone's own rock looks are used when it has
        /// any, and the given looks otherwise. It returns the total placed.
        /// </summary>
        private static string GloomConeTalus(
            ChainInstance place,
            GloomShape shape,
            Func<float, float, float> height,
            Func<float, float, Transform> holder,
            Vector3 shift,
            List<FinalAscentSummitScree.Look> own,
            List<FinalAscentExitLip.Spot> taken,
            ref uint print)
        {
            ChainInstance cone = FinalAscentChain.Instances[place.Index + 1];
            List<FinalAscentSummitScree.Look> looks = cone.Root != null ? FinalAscentSummitScree.ConeRocks(cone) : null;
            if (looks == null || looks.Count == 0)
            {
                looks = own;
            }

            Func<float, float, float, bool> free = GloomFree(shape);
            int placed = 0;
            float width = 35f;
            for (int band = 0; band < 8; band++)
            {
                float left = GloomFreeLeft + band * width;
                float near = float.MaxValue;
                float far = float.MinValue;
                // The float step samples the cone edge every 1 unit, both ends included, giving
                // the band's nearest and farthest z.
                for (float step = left; step <= left + width; step++)
                {
                    near = Mathf.Min(near, shape.ConeTable(GloomConeBase, step));
                    far = Mathf.Max(far, shape.ConeTable(GloomConeBase, step));
                }

                placed += FinalAscentExitLip.Place(
                    height,
                    holder,
                    shift,
                    looks,
                    new FinalAscentExitLip.Scatter
                    {
                        Name = "FA_LipTalus",
                        Salt = (uint)(31262 + band),
                        Want = 3,
                        XMin = left,
                        XMax = left + width,
                        ZMin = near - 4f - 1f,
                        ZMax = far,
                        Allow = (x, z, r) =>
                        {
                            // A rock must be free, lie between the foot and r + 1 below it, stay
                            // within r + 1.5 of the cone edge, and keep off the approach.
                            float foot = GloomFootUnder(shape, GloomConeBase, x, r);
                            return free(x, z, r)
                                && z <= foot
                                && z >= foot - r - 1f
                                && z >= shape.ConeTable(GloomConeBase, x) - r - 1.5f
                                && !GloomOnApproach(shape, x, r);
                        },
                        Rock = true,
                        RMin = 1.5f,
                        RMax = 4f,
                        SinkMin = GloomGrain,
                        SinkMax = 0.5f,
                    },
                    shape.Seed,
                    taken,
                    ref print);
            }

            // The summary reports the total placed and names the looks used.
            return string.Format("{0} talus at the cone from {1}", placed, FinalAscentExitLip.Names(looks));
        }
    }
}
