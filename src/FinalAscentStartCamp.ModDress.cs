/*
 * Places a content mod's start-camp dressing on the plateau and keeps host and clients agreeing on
 * it. On the host, MeasureMod runs the biome's measure hook and stores its text Base64-encoded in
 * the tail, and NewModRun later decodes that text for a dressing run. ModFeatures drives ModAll,
 * which swaps the ground material, places the landmark with an optional glow and sound, and runs
 * the biome's dress hook inside its own group. It then strips, hides and caps what the hook built
 * and folds every remaining part into the print's 'm' section. ModDress compares that section with
 * the host's received print and, on a mismatch, switches the mod group's colliders off. Unity's
 * global Random state is saved and restored around each hook, so a hook's draws leave the stream
 * where it was.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Text;
using Photon.Pun;
using TrueFinalAscent.Api;
using UnityEngine;
using UnityEngine.Audio;

namespace TrueFinalAscent
{
    internal static partial class FinalAscentStartCamp
    {
        // The host runs the biome's measure once and carries its text in the tail, Base64 under "mod.<id>".
        private static void MeasureMod(StartProbe probe, SortedDictionary<string, string> tail)
        {
            // Any missing link, from probe to biome hook to plot, leaves the tail unchanged. The
            // check on probe.F only runs once a biome was found, and that needs probe to be
            // non-null.
            ChainInstance place = probe != null ? probe.Place : null;
            TfaBiome biome = place != null && place.Mod != null ? place.Mod.Biome : null;
            if (biome == null || biome.MeasureStart == null || tail == null || probe.F == null || probe.F.Plot == null) return;
            // measuring is true, so the run carries no Measured text: this hook is the one
            // producing it.
            ModRun run = NewModRun(probe.F.Plot, biome, true);
            string measured = null;
            // Saved here and restored in finally, so the hook's use of Random is undone even when
            // it throws.
            UnityEngine.Random.State state = UnityEngine.Random.state;
            try
            {
                measured = biome.MeasureStart.Invoke(new TfaStartSlot(run));
            }
            catch (Exception e)
            {
                // A throwing measure is logged and then handled like one that returned null, so
                // nothing enters the tail.
                Plugin.Log.LogError(Tag + " Start measure '" + biome.Id + "' threw: " + e.Message + " - no measurement.");
            }
            finally
            {
                UnityEngine.Random.state = state;
            }
            if (measured == null) return;
            // The stored value uses only Base64 characters, whatever the hook returns. For
            // example, a 3-character ASCII result becomes 3 UTF-8 bytes and 4 Base64 characters.
            string encoded = Convert.ToBase64String(Encoding.UTF8.GetBytes(measured));
            // A later measure for the same id overwrites the earlier entry.
            tail[ModKey + biome.Id] = encoded;
            Plugin.Log.LogInfo(string.Format("{0} Start measure '{1}': {2} characters, {3} as Base64.", Tag, biome.Id, measured.Length, encoded.Length));
        }

        /// <summary>
        /// Reverses MeasureMod's encoding for one biome id. It returns null when the tail has no
        /// entry, and also when the entry is not valid Base64, which it reports through
        /// TailUnreadable.
        /// </summary>
        private static string ModMeasured(Field f, string id)
        {
            string key = ModKey + id;
            string value = TailValue(f.Tail, key);
            if (value == null) return null;
            try
            {
                return Encoding.UTF8.GetString(Convert.FromBase64String(value));
            }
            catch (FormatException)
            {
                TailUnreadable(key);
                return null;
            }
        }

        /// <summary>
        /// Builds the context handed to a biome's hooks. The seed comes from the plot seed, two
        /// salt constants and the hash of the biome id: the high Mix result is shifted left by
        /// Chunk and OR-ed with the low one.
        /// </summary>
        private static ModRun NewModRun(PlateauPlot plot, TfaBiome biome, bool measuring)
        {
            uint idHash = (uint)FinalAscentGeneration.StableHash(biome.Id);
            uint low = FinalAscentSummitScree.Mix(plot.Seed, ModSaltSeed, idHash);
            uint high = FinalAscentSummitScree.Mix(plot.Seed, ModSaltSeedHigh, idHash);
            // Bounds span the plot's width, from 60 below the floor to 160 above the anchor, and
            // in depth from Z0 to 72 past Zf. For example, Left -20 and Right 20 give a center x
            // of 0 and a width of 40.
            Vector3 min = new Vector3(plot.Left, plot.Floor - 60f, plot.Z0);
            Vector3 max = new Vector3(plot.Right, plot.Anchor.y + 160f, plot.Zf + 72f);
            // A dressing run (measuring false) picks up the host's measure from the tail, while a
            // measuring run leaves Measured null.
            return new ModRun
            {
                Id = biome.Id,
                Biome = biome,
                Plot = plot,
                Measuring = measuring,
                Seed = (ulong)high << Chunk | low,
                Measured = measuring ? null : ModMeasured(plot.F, biome.Id),
                Bounds = new Bounds((min + max) * 0.5f, max - min)
            };
        }

        /// <summary>
        /// Entry point for placing a mod on a plateau. It resets the note that ModAll fills, so a
        /// skipped or failed run leaves _modNote null. p must be a PlateauPlot with a mod group
        /// under its holder, a print and a spot list; otherwise only a warning is logged.
        /// </summary>
        internal static void ModFeatures(FinalAscentStartPlot p, FinalAscentStartModStyle style)
        {
            PlateauPlot plot = p as PlateauPlot;
            _modNotePlace = plot != null ? plot.Place : null;
            _modNote = null;
            Transform group = plot != null && plot.Holder != null ? plot.Holder.Find(ModGroupName) : null;
            if (group == null || plot.Print == null || plot.Spots == null)
            {
                Plugin.Log.LogWarning(Tag + " Start mod '" + style.Id + "': no " + ModGroupName + " on the plateau - nothing of the mod placed.");
                return;
            }
            // An exception anywhere in ModAll is logged without undoing anything, so objects
            // already parented under the group remain.
            try
            {
                ModAll(plot, style, group);
            }
            catch (Exception e)
            {
                Plugin.Log.LogError(Tag + " Start mod '" + style.Id + "' failed (" + e.Message + ") - its pieces placed so far stay.");
            }
        }

        /// <summary>
        /// Runs each placement step in a fixed order: fold, ground swap, mod id hash, landmark,
        /// dress, layers, grove, ambience. Each step adds its own entries to the print as it goes.
        /// </summary>
        private static void ModAll(PlateauPlot plot, FinalAscentStartModStyle style, Transform group)
        {
            style.Fold(plot.Print);
            string ground = ModGround(plot, style);
            // Two subgroups: the dress hook builds only under the dress group (run.DressGroup),
            // while the landmark, layers, grove and ambience go under the own group.
            Transform dress = NewGroup(group, ModDressName);
            Transform own = NewGroup(group, ModOwnName);
            ModRun run = NewModRun(plot, style.Mod, false);
            run.DressGroup = dress;
            plot.Print.Add('m', FinalAscentGeneration.StableHash("mod|" + style.Id));
            string mark = ModMarkPlace(run, style, own);
            string dressed = ModDressRun(run, style);
            int copies = ModPlaceLayers(run, style, own);
            int grove = ModGrove(run, style, own);
            string ambience = ModAmbience(run, style, own);
            CultureInfo inv = CultureInfo.InvariantCulture;
            // copies is formatted with N0 in the invariant culture, so 1234 shows as 1,234 on
            // every machine.
            string layers = style.OwnLayers
                ? string.Format("style {0} layer{1} ({2} copies)", style.ModLayers.Count, style.ModLayers.Count == 1 ? "" : "s", copies.ToString("N0", inv))
                : "style automatic layers";
            // Only the layers, landmark and dress results enter _modNote. The grove, ambience,
            // ground and measure length appear in the log alone.
            _modNote = layers + ", " + mark + ", " + dressed;
            Plugin.Log.LogInfo(Tag + " Start mod '" + style.Id + "': " + _modNote
                + (grove > 0 ? string.Format(", side grove {0}", grove) : "")
                + (ambience != null ? ", " + ambience : "")
                + (ground != null ? ", " + ground : "")
                + (run.Measured != null ? string.Format(", host measure {0} characters", run.Measured.Length) : "")
                + string.Format("; {0}: {1} rigidbodies, ", ModGroupName, group.GetComponentsInChildren<Rigidbody>(true).Length)
                + string.Format("{0} joints, {1} PhotonViews.", group.GetComponentsInChildren<Joint>(true).Length, group.GetComponentsInChildren<PhotonView>(true).Length));
        }

        // A client whose mod print differs from the host's switches the mod's colliders off.
        internal static void ModDress(FinalAscentStartPlot p, FinalAscentStartModStyle style)
        {
            // Runs on a client after its own placement. _received is the host's print text, and
            // its last '|'-separated piece carries the sections.
            PlateauPlot plot = p as PlateauPlot;
            if (plot == null || plot.Print == null || plot.Holder == null || _received == null) return;
            // A '|' at index 0, or none at all, is treated like the "-" placeholder. ModSection
            // maps that to null, so nothing is switched off.
            int cut = _received.LastIndexOf('|');
            string host = ModSection(cut > 0 ? _received.Substring(cut + 1) : "-", 'm');
            string mine = ModSection(plot.Print.Text(), 'm');
            Transform group = plot.Holder.Find(ModGroupName);
            // Returns when either side lacks an 'm' section, the two match exactly, or there is no
            // mod group. A difference of a single character counts as a mismatch.
            if (host == null || mine == null || host == mine || group == null) return;
            int off = 0;
            // Inactive objects are searched too. Only colliders still enabled are switched off and
            // counted, so a repeated call counts none.
            foreach (Collider collider in group.GetComponentsInChildren<Collider>(true))
            {
                if (collider.enabled)
                {
                    collider.enabled = false;
                    off++;
                }
            }
            Plugin.Log.LogWarning(string.Format("{0} Start dress '{1}' differs from the host - {2} colliders under {3} off.", Tag, style.Id, off, ModGroupName));
        }

        /// <summary>
        /// Pulls one section from a print shaped like "y=3;m=5,9": for 'm' it returns "5,9". The
        /// first matching part wins. Null or "-" input, or no such part, gives null.
        /// </summary>
        private static string ModSection(string print, char section)
        {
            if (string.IsNullOrEmpty(print) || print == "-") return null;
            string key = section + "=";
            foreach (string part in print.Split(';'))
            {
                if (part.StartsWith(key, StringComparison.Ordinal)) return part.Substring(key.Length);
            }
            return null;
        }

        /// <summary>
        /// Swaps the style's ground material in for the start ground's current one. The material to
        /// replace is looked up on the place's terrain first and then on its ground object, for
        /// both layers. A stone field prefers the map layer and other fields the terrain layer,
        /// with _sand as the last fallback.
        /// </summary>
        private static string ModGround(PlateauPlot plot, FinalAscentStartModStyle style)
        {
            if (style.Ground == null) return null;
            ChainInstance place = plot.Place;
            GameObject placeGround = GroundOf(place);
            Material terrain = FinalAscentGapFill.GroundMaterial(place.Terrain, TerrainLayer) ?? FinalAscentGapFill.GroundMaterial(placeGround, TerrainLayer);
            Material map = FinalAscentGapFill.GroundMaterial(place.Terrain, MapLayer) ?? FinalAscentGapFill.GroundMaterial(placeGround, MapLayer);
            Material replaced = (plot.F.Stone ? (map ?? terrain) : (terrain ?? map)) ?? _sand;
            Transform startGround = plot.Holder.Find("FA_StartGround");
            int swapped = 0;
            if (replaced != null && startGround != null)
            {
                foreach (Renderer renderer in startGround.GetComponentsInChildren<Renderer>(true))
                {
                    // sharedMaterials hands back an array, so edits only take effect once it is
                    // assigned back. That happens only for renderers with at least one match.
                    Material[] materials = renderer.sharedMaterials;
                    bool changed = false;
                    for (int i = 0; i < materials.Length; i++)
                    {
                        if (materials[i] == replaced)
                        {
                            materials[i] = style.Ground;
                            changed = true;
                        }
                    }
                    if (changed)
                    {
                        renderer.sharedMaterials = materials;
                        swapped++;
                    }
                }
            }
            // Adds a 'y' entry even when nothing matched (0), but only when the style has a
            // ground; without one, no 'y' entry is made.
            plot.Print.Add('y', swapped);
            return string.Format("ground {0} on {1} renderers", style.Ground.name, swapped);
        }

        /// <summary>
        /// Places the style's landmark at the first planned mark slot. Each way of not placing it
        /// adds a single 0 to 'm', so the print still records the outcome. A placed landmark adds
        /// entries here only through the glow and sound blocks.
        /// </summary>
        private static string ModMarkPlace(ModRun run, FinalAscentStartModStyle style, Transform own)
        {
            FinalAscentStartModStyle.ModMark mark = style.Mark;
            PlateauPlot plot = run.Plot;
            MarkSlot slot = mark != null ? MarkFirst(false) : null;
            if (mark == null)
            {
                plot.Print.Add('m', 0);
                return "no landmark";
            }
            if (slot == null)
            {
                plot.Print.Add('m', 0);
                return "landmark not planned";
            }
            float ground = MarkGround(plot, slot);
            // A roll of 0.75 gives (0.75 - 0.5) * 60 = 15 degrees of turn about the vertical.
            float turn = (plot.Roll(32561u, 300, 0) - 0.5f) * 60f;
            // The model's scaled low point is lifted to the ground and then sunk by Sink. With
            // ground 100, Sink 0.5, Look.Low -2 and Scale 1.5, y is 100 - 0.5 + 3 = 102.5.
            Vector3 at = new Vector3(slot.X, ground - mark.Sink - mark.Look.Low * mark.Scale, slot.Z);
            if (ModPut(run, mark.Source, mark.Turn, mark.Size, "FA_StartModLandmark", at, turn, 0f, Vector3.up, mark.Scale, null, true, true, "landmarks", own) == null)
            {
                plot.Print.Add('m', 0);
                return "landmark refused by the budget";
            }
            // Landmark keeps the ground height, not the sunk one, and the glow and sound below are
            // placed from it.
            run.Landmark = new Vector3(slot.X, ground, slot.Z);
            float tall = mark.Look.Tall * mark.Scale;
            if (mark.Glow.a > 0f && FinalAscentStartBudget.TakeGlow())
            {
                GameObject glow = new GameObject("FA_StartModGlow");
                glow.transform.SetParent(own, false);
                // The glow sits at 30% of the scaled height, capped at 4: tall 10 gives 3, tall 20
                // gives 4.
                glow.transform.position = run.Landmark + Vector3.up * Mathf.Min(4f, 0.3f * tall);
                BakedVolumeLight light = glow.AddComponent<BakedVolumeLight>();
                light.color = new Color(mark.Glow.r, mark.Glow.g, mark.Glow.b, 1f);
                // Alpha sets the strength: alpha 0.5 gives intensity 1.5, and any alpha above 1 is
                // clamped to 3. Radius never drops below 12.
                light.intensity = 3f * Mathf.Clamp01(mark.Glow.a);
                light.radius = Mathf.Max(12f, 1.5f * mark.Radius);
                Vector3 lit = glow.transform.position;
                // The light's position, its color in 0-255 steps, and its intensity and radius in
                // sixteenths all go into 'm'. A client whose glow differs in any of them therefore
                // gets a different section.
                plot.Print.At('m', lit.x);
                plot.Print.At('m', lit.y);
                plot.Print.At('m', lit.z);
                plot.Print.Add('m', Mathf.RoundToInt(light.color.r * 255f));
                plot.Print.Add('m', Mathf.RoundToInt(light.color.g * 255f));
                plot.Print.Add('m', Mathf.RoundToInt(light.color.b * 255f));
                plot.Print.Add('m', Mathf.RoundToInt(light.intensity * 16f));
                plot.Print.Add('m', Mathf.RoundToInt(light.radius * 16f));
            }
            if (mark.Sound != null && FinalAscentStartBudget.TakeSound())
            {
                AudioSource voice = ModVoice(plot, own, "FA_StartModSound", run.Landmark + Vector3.up * 1.6f, mark.Sound, 0.6f, 4f, 60f);
                // voice.clip is the mark's sound as set by ModVoice, and its name hash goes into
                // the print.
                plot.Print.Add('m', FinalAscentGeneration.StableHash(voice.clip.name));
            }
            // A negative _markSide reports left; anything else reports right.
            return "landmark at " + (_markSide < 0 ? "left" : "right");
        }

        /// <summary>
        /// Builds a looping, fully 3D source under own that plays when its object is active. Linear
        /// rolloff keeps it at full volume within near and silent beyond far, and Doppler is off.
        /// </summary>
        private static AudioSource ModVoice(PlateauPlot plot, Transform own, string name, Vector3 at, AudioClip clip, float volume, float near, float far)
        {
            GameObject holder = new GameObject(name);
            holder.transform.SetParent(own, false);
            holder.transform.position = at;
            AudioSource source = holder.AddComponent<AudioSource>();
            source.clip = clip;
            source.loop = true;
            source.playOnAwake = true;
            source.volume = volume;
            source.spatialBlend = 1f;
            source.rolloffMode = AudioRolloffMode.Linear;
            source.minDistance = near;
            source.maxDistance = far;
            source.dopplerLevel = 0f;
            source.outputAudioMixerGroup = ModMixer(plot);
            return source;
        }

        // The place's ambience mixer group, else the wreck's first source's group.
        private static AudioMixerGroup ModMixer(PlateauPlot plot)
        {
            // The first source under the place root whose name contains "Ambience", in any case,
            // and that has a mixer group wins.
            GameObject root = plot.Place != null ? plot.Place.Root : null;
            if (root != null)
            {
                foreach (AudioSource source in root.GetComponentsInChildren<AudioSource>(true))
                {
                    if (source.outputAudioMixerGroup != null && source.name.IndexOf("Ambience", StringComparison.OrdinalIgnoreCase) >= 0)
                        return source.outputAudioMixerGroup;
                }
            }
            // Falls back to the holder's second child, the same one ModTamper reads as the wreck,
            // and the first AudioSource under it, inactive ones included. A null result leaves the
            // new source on the default output.
            Transform wreck = plot.Holder != null && plot.Holder.childCount > 1 ? plot.Holder.GetChild(1) : null;
            AudioSource wreckSource = wreck != null ? wreck.GetComponentInChildren<AudioSource>(true) : null;
            return wreckSource != null ? wreckSource.outputAudioMixerGroup : null;
        }

        /// <summary>
        /// Adds the style's ambience 1.6 above the anchor, at full volume within 80 and silent
        /// beyond 220. It takes one slot of the shared sound budget and is recorded in MarkPlaced
        /// as a main entry with scale 0.3. Its clip name hash and its volume in thousandths (0.35
        /// gives 350) go into 'm'.
        /// </summary>
        private static string ModAmbience(ModRun run, FinalAscentStartModStyle style, Transform own)
        {
            if (style.Ambience == null) return null;
            if (!FinalAscentStartBudget.TakeSound()) return "ambience over the sound cap";
            PlateauPlot plot = run.Plot;
            AudioSource source = ModVoice(plot, own, "FA_StartModAmbience", plot.Anchor + Vector3.up * 1.6f, style.Ambience, style.AmbienceVolume, 80f, 220f);
            MarkPlaced.Add(new MarkMade { Root = source.gameObject, Scale = 0.3f, Main = true });
            plot.Print.Add('m', FinalAscentGeneration.StableHash(style.Ambience.name));
            plot.Print.Add('m', Mathf.RoundToInt(style.AmbienceVolume * 1000f));
            return "own ambience " + style.Ambience.name;
        }

        /// <summary>
        /// Runs the biome's dress hook, then enforces the limits on what it built. Random is seeded
        /// from run.Seed for the call, with the int cast keeping the seed's low bits, so the hook's
        /// draws follow the run's seed. The state is restored afterwards, and run.Open is true only
        /// during the call.
        /// </summary>
        private static string ModDressRun(ModRun run, FinalAscentStartModStyle style)
        {
            PlateauPlot plot = run.Plot;
            TfaBiome biome = style.Mod;
            if (biome.DressStart == null)
            {
                plot.Print.Add('m', 0);
                return "no dress";
            }
            // Snapshot of the holder before the hook; it is compared with one taken after to catch
            // changes outside the dress group.
            string before = ModTamper(plot);
            Stopwatch watch = Stopwatch.StartNew();
            UnityEngine.Random.State state = UnityEngine.Random.state;
            UnityEngine.Random.InitState((int)run.Seed);
            Exception failure = null;
            run.Open = true;
            try
            {
                biome.DressStart.Invoke(new TfaStartSlot(run));
            }
            catch (Exception e)
            {
                failure = e;
            }
            finally
            {
                run.Open = false;
                UnityEngine.Random.state = state;
            }
            watch.Stop();
            double ms = watch.Elapsed.TotalMilliseconds;
            string after = ModTamper(plot);
            // A mismatch is only logged; nothing is restored.
            if (after != before)
                Plugin.Log.LogError(Tag + " Start dress '" + style.Id + "' changed TFA's plateau outside its holder (" + before + " -> " + after + ") - left as it is.");
            CultureInfo inv = CultureInfo.InvariantCulture;
            if (failure != null)
            {
                Plugin.Log.LogError(Tag + " Start dress '" + style.Id + "' threw: " + failure.Message + " - removed, the plateau stays.");
                Plugin.Log.LogWarning(string.Format("{0} Start dress '{1}' stack: {2}", Tag, style.Id, failure));
                // On a throw, everything the hook made is destroyed. Each child of the dress group
                // goes first, back to front since each destroy shifts the indices, then every
                // component on the group itself except its Transform.
                Transform group = run.DressGroup;
                for (int i = group.childCount - 1; i >= 0; i--)
                    UnityEngine.Object.DestroyImmediate(group.GetChild(i).gameObject);
                // Two passes: a component another one requires only goes once that one is gone.
                for (int pass = 0; pass < 2; pass++)
                {
                    foreach (Component component in group.GetComponents<Component>())
                    {
                        if (component != null && !(component is Transform))
                            UnityEngine.Object.DestroyImmediate(component);
                    }
                }
                // Reservations the hook queued are dropped, and -1 in the print marks the removed
                // dress.
                run.Pending.Clear();
                plot.Print.Add('m', -1);
                return "dress removed (threw)";
            }
            // The hook's queued spots join the plot's spots only after ModEnforce has run its
            // footprint guard over the dress.
            int objects = ModEnforce(run, style);
            foreach (Spot spot in run.Pending)
                plot.Spots.Add(spot);
            // The fold comes after enforcement, so the print reflects what stays, with hidden
            // parts folded along with their inactive flag.
            ModFoldDress(plot.Print, run.DressGroup);
            if (ms > ModSlowMs)
                Plugin.Log.LogWarning(Tag + " Start dress '" + style.Id + "' took " + ms.ToString("F0", inv) + " ms (over " + ModSlowMs.ToString("F0", inv) + " ms).");
            return "dress " + objects.ToString("N0", inv) + " objects in " + ms.ToString("F0", inv) + " ms";
        }

        // The holder's children, the wreck's position and the spot count, to catch a dress that reaches outside.
        private static string ModTamper(PlateauPlot plot)
        {
            // Positions are in sixteenths, so moving the wreck by 0.0625 on any axis changes the
            // text. A rename, a new child, or a changed child count directly under the holder does
            // too.
            Transform holder = plot.Holder;
            StringBuilder text = new StringBuilder();
            text.Append(holder.childCount);
            for (int i = 0; i < holder.childCount; i++)
            {
                Transform child = holder.GetChild(i);
                text.Append(';').Append(child.name).Append(':').Append(child.childCount);
            }
            if (holder.childCount > 1)
            {
                Vector3 wreck = holder.GetChild(1).position;
                text.Append(";wreck ").Append(Mathf.RoundToInt(wreck.x * 16f)).Append(',').Append(Mathf.RoundToInt(wreck.y * 16f)).Append(',').Append(Mathf.RoundToInt(wreck.z * 16f));
            }
            text.Append(";spots ").Append(plot.Spots.Count);
            return text.ToString();
        }

        /// <summary>
        /// Cuts the dress down in stages and returns how many renderers remain visible. Networked
        /// and item objects are destroyed, ModStrip removes further parts, and parts whose
        /// footprints ModGuard rejects are hidden. Renderers past ModDressMost and top-level
        /// children the shared "mod" budget refuses are hidden too. Lights and sounds past two each
        /// are switched off, and the remaining footprints become hard spots.
        /// </summary>
        private static int ModEnforce(ModRun run, FinalAscentStartModStyle style)
        {
            PlateauPlot plot = run.Plot;
            ModTally tally = run.Tally;
            Transform group = run.DressGroup;

            // Networked objects and items never stay in a dress.
            foreach (Transform part in group.GetComponentsInChildren<Transform>(true))
            {
                if (part == null || part == group) continue;
                if (part.GetComponent<PhotonView>() != null || part.GetComponent<Item>() != null)
                {
                    tally.Views += part.GetComponentsInChildren<PhotonView>(true).Length;
                    tally.Items += part.GetComponentsInChildren<Item>(true).Length;
                    UnityEngine.Object.DestroyImmediate(part.gameObject);
                }
            }
            ModStrip(group.gameObject, null, false, tally);

            // hidden collects the parts switched off here. ModHidden also treats inactive parts
            // and children of hidden parts as hidden, relying on each parent being visited before
            // its children.
            HashSet<Transform> hidden = new HashSet<Transform>();
            foreach (Transform part in group.GetComponentsInChildren<Transform>(true))
            {
                float x, z, r;
                if (part == group || ModHidden(part, hidden) || !ModFootprint(part, out x, out z, out r)) continue;
                // The tally reads ModGuard's codes as 1 spawn fan, 2 wreck, 3 path and 4 existing
                // spots; 0 leaves the part alone.
                int guard = ModGuard(plot, x, z, r);
                if (guard != 0)
                {
                    part.gameObject.SetActive(false);
                    hidden.Add(part);
                    tally.Fan += guard == 1 ? 1 : 0;
                    tally.Wreck += guard == 2 ? 1 : 0;
                    tally.Path += guard == 3 ? 1 : 0;
                    tally.Spots += guard == 4 ? 1 : 0;
                }
            }

            int shown = 0;
            foreach (Transform part in group.GetComponentsInChildren<Transform>(true))
            {
                if (part == group || ModHidden(part, hidden) || part.GetComponent<Renderer>() == null) continue;
                // The first ModDressMost visible renderers in hierarchy order stay; each later one
                // is hidden along with its children.
                if (shown < ModDressMost)
                {
                    shown++;
                }
                else
                {
                    part.gameObject.SetActive(false);
                    hidden.Add(part);
                    tally.Budget++;
                }
            }

            // Only direct children of the dress group are charged to the shared "mod" budget, and
            // a child already inactive costs nothing.
            for (int i = 0; i < group.childCount; i++)
            {
                GameObject child = group.GetChild(i).gameObject;
                if (!child.activeSelf) continue;
                if (FinalAscentStartBudget.Allow("mod"))
                {
                    FinalAscentStartBudget.Count("mod", child, null);
                }
                else
                {
                    child.SetActive(false);
                    hidden.Add(child.transform);
                    tally.Budget++;
                }
            }

            // Recounts after the budget pass, since that pass may have hidden subtrees holding
            // renderers counted before.
            shown = 0;
            foreach (Transform part in group.GetComponentsInChildren<Transform>(true))
            {
                if (part != group && !ModHidden(part, hidden) && part.GetComponent<Renderer>() != null) shown++;
            }

            int lights = 0;
            foreach (Light light in group.GetComponentsInChildren<Light>(true))
            {
                // The counter rises only for enabled, visible lights, so the first two stay on and
                // the third and later are switched off. Sounds below follow the same rule.
                if (light.enabled && !ModHidden(light.transform, hidden) && ++lights > 2)
                {
                    light.enabled = false;
                    tally.Lights++;
                }
            }

            int sounds = 0;
            foreach (AudioSource source in group.GetComponentsInChildren<AudioSource>(true))
            {
                if (source.enabled && !ModHidden(source.transform, hidden) && ++sounds > 2)
                {
                    source.enabled = false;
                    tally.Sounds++;
                }
            }

            // Every visible part with a footprint is reserved as a hard spot, so later placement
            // keeps off it.
            int reserved = 0;
            foreach (Transform part in group.GetComponentsInChildren<Transform>(true))
            {
                float x, z, r;
                if (part != group && !ModHidden(part, hidden) && ModFootprint(part, out x, out z, out r))
                {
                    plot.Spots.Add(new Spot { X = x, Z = z, R = r, Rock = false, Hard = true });
                    reserved++;
                }
            }
            Plugin.Log.LogInfo(string.Format("{0} Start dress '{1}': {2}, {3} footprints reserved, ", Tag, style.Id, ModTallyText(tally), reserved)
                + string.Format("{0} reservations by the mod.", run.Pending.Count));
            return shown;
        }

        /// <summary>
        /// Joins the non-zero counts in a fixed order. For example, Views 1 and Lights 3 give "1
        /// PhotonView removed, 3 lights off", and all zero gives "nothing removed". Budget uses its
        /// own wording with no singular form.
        /// </summary>
        private static string ModTallyText(ModTally t)
        {
            List<string> parts = new List<string>();
            ModPart(parts, t.Views, "PhotonView", "PhotonViews", "removed");
            ModPart(parts, t.Items, "item", "items", "removed");
            ModPart(parts, t.Bodies, "rigidbody", "rigidbodies", "removed");
            ModPart(parts, t.Joints, "joint", "joints", "removed");
            ModPart(parts, t.Particles, "particle system", "particle systems", "removed");
            ModPart(parts, t.Animators, "animator", "animators", "removed");
            ModPart(parts, t.Scripts, "PEAK script", "PEAK scripts", "removed");
            ModPart(parts, t.Holders, "script that required a removed part", "scripts that required removed parts", "removed");
            ModPart(parts, t.Stuck, "part that would not go", "parts that would not go", "switched off");
            ModPart(parts, t.Rejected, "copy", "copies", "refused (network or item root)");
            ModPart(parts, t.Fan, "object in the spawn fan", "objects in the spawn fan", "hidden");
            ModPart(parts, t.Wreck, "object at the wreck", "objects at the wreck", "hidden");
            ModPart(parts, t.Path, "object on the path", "objects on the path", "hidden");
            ModPart(parts, t.Spots, "object on TFA's spots", "objects on TFA's spots", "hidden");
            if (t.Budget > 0) parts.Add(t.Budget + " over the budget hidden");
            ModPart(parts, t.Lights, "light", "lights", "off");
            ModPart(parts, t.Sounds, "sound", "sounds", "off");
            return parts.Count > 0 ? string.Join(", ", parts) : "nothing removed";
        }

        /// <summary>
        /// Adds nothing for zero; a count of 1 takes the singular, any other the plural.
        /// </summary>
        private static void ModPart(List<string> parts, int count, string one, string many, string what)
        {
            if (count > 0) parts.Add(count + " " + (count == 1 ? one : many) + " " + what);
        }

        // Inactive parts and children of hidden parts count as hidden and join the set.
        private static bool ModHidden(Transform part, HashSet<Transform> hidden)
        {
            // The set grows as a side effect, so a grandchild later finds its parent already in
            // it.
            if (!part.gameObject.activeSelf || (part.parent != null && hidden.Contains(part.parent)))
            {
                hidden.Add(part);
                return true;
            }
            return hidden.Contains(part);
        }

        /// <summary>
        /// Folds each dress part into 'm' so that ModDress on another machine sees any difference.
        /// The fold covers name hash, child count, active flag, local position, scale in SkirtStone
        /// units, rotation, mesh, materials and solid collider count.
        /// </summary>
        private static void ModFoldDress(StartPrint print, Transform group)
        {
            foreach (Transform part in group.GetComponentsInChildren<Transform>(true))
            {
                if (part == group) continue;
                print.Add('m', FinalAscentGeneration.StableHash(FinalAscentNames.Plain(part.name) ?? "-"));
                print.Add('m', part.childCount);
                print.Add('m', part.gameObject.activeSelf ? 1 : 0);
                Vector3 position = part.localPosition;
                print.At('m', position.x);
                print.At('m', position.y);
                print.At('m', position.z);
                Vector3 scale = part.localScale;
                print.Add('m', Mathf.RoundToInt(scale.x * SkirtStone));
                print.Add('m', Mathf.RoundToInt(scale.y * SkirtStone));
                print.Add('m', Mathf.RoundToInt(scale.z * SkirtStone));
                Quaternion rotation = part.localRotation;
                // q and -q are the same rotation, so flipping to w >= 0 makes both fold to the
                // same numbers. Components go in 1024ths, so 0.7071 becomes 724.
                float sign = rotation.w < 0f ? -1f : 1f;
                print.Add('m', Mathf.RoundToInt(rotation.x * sign * 1024f));
                print.Add('m', Mathf.RoundToInt(rotation.y * sign * 1024f));
                print.Add('m', Mathf.RoundToInt(rotation.z * sign * 1024f));
                print.Add('m', Mathf.RoundToInt(rotation.w * sign * 1024f));
                MeshFilter filter = part.GetComponent<MeshFilter>();
                print.Add('m', FinalAscentGeneration.StableHash(filter != null && filter.sharedMesh != null ? filter.sharedMesh.name : "-"));
                Renderer renderer = part.GetComponent<Renderer>();
                StringBuilder materials = new StringBuilder();
                if (renderer != null)
                {
                    foreach (Material material in renderer.sharedMaterials)
                        materials.Append(material != null ? material.name : "-").Append(',');
                }
                print.Add('m', FinalAscentGeneration.StableHash(materials.ToString()));
                int solid = 0;
                foreach (Collider collider in part.GetComponents<Collider>())
                {
                    // Only enabled, non-trigger colliders on the part itself are counted.
                    if (collider.enabled && !collider.isTrigger) solid++;
                }
                print.Add('m', solid);
            }
        }
    }
}
