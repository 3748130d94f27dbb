/*
 * Reshapes a grown Kiln section of the chained ascent after it is placed. It shortens the Caldera
 * light zone ahead of the Volcano zone and points the lava screen effect at the Kiln's own lava.
 * It moves lava falls to stored vanilla starts, trims falls where they hit keep-out areas, foreign
 * ground or the lake, and hangs linked falls below ends that stop on the Kiln's own slope. The
 * _kilnEntries counter lets a newer backdrop watch cancel older coroutines, and _kilnPaintWarned
 * keeps a paint failure from being logged more than once.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using Steamworks;
using UnityEngine;
using Random = UnityEngine.Random;

namespace TrueFinalAscent
{
	internal static partial class FinalAscentSolo
	{
		// Ends the Caldera light zone ahead of the Volcano zone so the tunnel between
		// them never drops to plain weather.
		internal static void ClipCalderaAtKiln(SpecialDayZone zone)
		{
			// Only the one named, non-global, active Caldera zone is clipped; every other zone
			// passes through unchanged.
			if (zone == null || zone.globalZone || zone.name != "SpecialDay Caldera (1)" || !zone.gameObject.activeInHierarchy)
			{
				return;
			}
			// The level root is the zone's grandparent. Without an active Kiln anchor under it
			// there is no Kiln ahead, so nothing is clipped.
			Transform level = zone.transform.parent != null ? zone.transform.parent.parent : null;
			Transform anchor = level != null ? level.Find(KilnAnchorPath) : null;
			if (anchor == null || !anchor.gameObject.activeInHierarchy)
			{
				return;
			}
			Transform volcanoAt = zone.transform.parent.Find("SpecialDay Volcano");
			SpecialDayZone volcano = volcanoAt != null ? volcanoAt.GetComponent<SpecialDayZone>() : null;
			// The Kiln front is the low-z face of the Volcano zone's box. Without that zone, it is
			// estimated from the stored box front, moved by however far the anchor sits from
			// KilnAnchor.
			float kilnFront = volcano != null ? volcanoAt.position.z - volcano.bounds.size.z * 0.5f : KilnZoneBoxFront + anchor.position.z - KilnAnchor.z;
			float kilnBlend = volcano != null ? volcano.blendSize : KilnZoneBlend;
			float end = CalderaClipEnd(kilnFront, kilnBlend, zone.blendSize);
			Vector3 position = zone.transform.position;
			float front = position.z - zone.bounds.size.z * 0.5f;
			float back = position.z + zone.bounds.size.z * 0.5f;
			// Stops if the Caldera already ends at or before the clip point (0.01 tolerance), or
			// if the clip would leave less than 10 units of zone.
			if (back <= end + 0.01f || end - front < 10f)
			{
				return;
			}
			// The front face stays put while the centre and depth change so the back face lands on
			// end; for example, front 100 and end 180 give centre 140 and depth 80.
			zone.transform.position = new Vector3(position.x, position.y, (front + end) * 0.5f);
			zone.bounds.size = new Vector3(zone.bounds.size.x, zone.bounds.size.y, end - front);
			float lowestAt;
			float least = TunnelLeastWeight(end, zone.blendSize, kilnFront, kilnBlend, out lowestAt);
			Plugin.Log.LogInfo(string.Format("{0} Caldera light zone ends at z {1:F1} (was {2:F1}), faded out at z {3:F1}; ", Tag, end, back, end + zone.blendSize * 0.5f)
				+ string.Format("Kiln zone {0} z {1:F1} (blend {2:F0}): ", volcano != null ? "box front" : "assumed front", kilnFront, kilnBlend)
				+ string.Format("tunnel keeps special weight >= {0:F2} (lowest at z {1:F1}).", least, lowestAt));
		}

		/// <summary>
		/// Ends the Caldera a quarter of the Kiln blend plus an eighth of its own blend before the
		/// Kiln front; for example, front 500, Kiln blend 40 and Caldera blend 20 give 500 - 10 -
		/// 2.5 = 487.5.
		/// </summary>
		internal static float CalderaClipEnd(float kilnFront, float kilnBlend, float calderaBlend)
		{
			return kilnFront - kilnBlend * 0.25f - calderaBlend * 0.5f * 0.25f;
		}

		// The weakest combined zone weight between the caldera's end and the kiln's front.
		internal static float TunnelLeastWeight(float calderaEnd, float calderaBlend, float kilnFront, float kilnBlend, out float at)
		{
			// Samples every 0.5 units between the two edges and keeps the lowest combined weight
			// and where it fell.
			float least = float.MaxValue;
			at = calderaEnd;
			float from = Mathf.Min(calderaEnd, kilnFront);
			float to = Mathf.Max(calderaEnd, kilnFront);
			for (float z = from; z <= to + 0.01f; z += 0.5f)
			{
				// The Caldera weight is 1 at its end and falls linearly to 0 half a blend further
				// on; the Kiln weight mirrors this before its front. With the example above (end
				// 487.5, blends 20 and 40), the weights cross near z 491.7, and the 0.5 samples
				// there report about 0.6.
				float caldera = Mathf.Clamp01(1f - 2f * Mathf.Max(0f, z - calderaEnd) / Mathf.Max(0.01f, calderaBlend));
				float kiln = Mathf.Clamp01(1f - 2f * Mathf.Max(0f, kilnFront - z) / Mathf.Max(0.01f, kilnBlend));
				float weight = Mathf.Max(caldera, kiln);
				if (weight < least)
				{
					least = weight;
					at = z;
				}
			}
			// MaxValue can remain only when no sample was taken, and then full weight is reported.
			return least != float.MaxValue ? least : 1f;
		}

		/// <summary>
		/// Points both lava references of the screen effect at the Kiln's second lava and its
		/// fade-in at the threshold. It moves the start marker to the lip in this frame and folds
		/// that position into print. The returned text is only used for logging.
		/// </summary>
		private static string KilnRetargetPost(GameObject root, Vector3 frame, ref uint print)
		{
			Transform postAt = root.transform.Find("Volcano/LavaPost");
			LavaPost post = postAt != null ? postAt.GetComponent<LavaPost>() : null;
			if (post == null || post.lava2 == null || post.thresholdTransform == null)
			{
				Plugin.Log.LogWarning(Tag + " Solo Kiln: lava screen effect under '" + root.name + "' not found or incomplete - unchanged.");
				return "lava screen effect unchanged";
			}
			post.lava1 = post.lava2;
			post.lavaFadeIn = post.thresholdTransform;
			Transform start = post.lavaStart != null ? post.lavaStart : root.transform.Find(KilnLavaStartPath);
			if (start == null)
			{
				return "lava screen effect on the Kiln lava, no start marker";
			}
			// The marker is placed before hashing, so print reflects the final position.
			start.position = KilnLip + frame;
			print = KilnMix(print, start.position.x);
			print = KilnMix(print, start.position.y);
			print = KilnMix(print, start.position.z);
			return "lava screen effect on the Kiln lava from the shaft, start at the mouth";
		}

		/// <summary>
		/// Mixes the value into the hash one byte at a time: each of the four low bytes is XORed
		/// in, then the hash is multiplied by the FNV prime. Rounding to sixteenths first means
		/// float noise below that step leaves the hash unchanged; for example, 1.5 becomes 24,
		/// giving bytes 24, 0, 0, 0.
		/// </summary>
		private static uint KilnMix(uint hash, float value)
		{
			int rounded = Mathf.RoundToInt(value * 16f);
			for (int i = 0; i < 4; i++)
			{
				hash = (hash ^ (uint)((rounded >> (8 * i)) & 255)) * 16777619u;
			}
			return hash;
		}

		/// <summary>
		/// True only for an unmodified Kiln right after an unmodified Gloom, in a run IsSolo
		/// accepts. The i &gt; 0 test keeps run[i - 1] in range.
		/// </summary>
		internal static bool KilnOnGloom(IList<ChainBlock> run, int i)
		{
			return run != null && i > 0 && i < run.Count
				&& run[i].Kind == ChainKind.Kiln && run[i].Mod == null
				&& run[i - 1].Kind == ChainKind.Gloom && run[i - 1].Mod == null
				&& FinalAscentChain.IsSolo(run, i);
		}

		// Moves the kiln's falls to vanilla's own starts and regenerates them there;
		// a fall that does not run from there goes back to its rolled start.
		private static void KilnVanillaStarts(ChainInstance place, LavaRiver[] rivers, Vector3 shift, List<Collider> off, HashSet<LavaRiver> rerun)
		{
			// GenerateData is reached by reflection; without it, no fall is moved at all.
			MethodInfo generate = AccessTools.Method(typeof(LavaRiver), "GenerateData");
			if (generate == null)
			{
				Plugin.Log.LogWarning(string.Format("{0} Solo Kiln slot {1}: LavaRiver.GenerateData not found - the falls keep ", Tag, place.Index + 1) + "their rolled starts.");
				return;
			}
			// Counts the starts handed out per spawner, so each spawner's stored starts go out in
			// order, one per fall. Falls beyond the stored count keep their rolled positions.
			Dictionary<Transform, int> used = new Dictionary<Transform, int>();
			List<LavaRiver> moved = new List<LavaRiver>();
			List<string> notes = new List<string>();
			List<Pose> originals = new List<Pose>();
			foreach (LavaRiver river in rivers)
			{
				if (river == null || UnderHidden(river.transform))
				{
					continue;
				}
				PropSpawner spawner = river.GetComponentInParent<PropSpawner>(true);
				Pose[] starts;
				// Skips falls nested below another prop, and falls whose spawner name has no
				// stored starts.
				if (spawner == null || KilnPropOf(river.transform, spawner.transform) != river.transform || !KilnFallStarts.TryGetValue(spawner.name, out starts))
				{
					continue;
				}
				int count;
				used.TryGetValue(spawner.transform, out count);
				if (count >= starts.Length)
				{
					continue;
				}
				used[spawner.transform] = count + 1;
				// The fall's own colliders are switched off and recorded in off; this method never
				// turns them back on.
				foreach (Collider collider in KilnFallColliders(river))
				{
					if (collider.enabled)
					{
						collider.enabled = false;
						off.Add(collider);
					}
				}
				// originals is filled in step with moved, so index i in both lists refers to the
				// same fall.
				originals.Add(new Pose(river.transform.position, river.transform.rotation));
				string note;
				Pose start = FinalAscentGrow.KilnFallStart(place, starts[count], shift, out note);
				river.transform.SetPositionAndRotation(start.position, start.rotation);
				if (note != null)
				{
					notes.Add(FinalAscentBuilder.Fmt(start.position) + " (" + note + ")");
				}
				moved.Add(river);
			}
			if (moved.Count == 0)
			{
				return;
			}
			if (notes.Count > 0)
			{
				Plugin.Log.LogInfo(string.Format("{0} Solo Kiln slot {1}: grown Kiln, vanilla fall starts at {2}.", Tag, place.Index + 1, string.Join(", ", notes)));
			}
			// Pushes the new poses and disabled colliders into the physics scene before
			// GenerateData runs against it.
			Physics.SyncTransforms();
			bool restored = false;
			for (int i = 0; i < moved.Count; i++)
			{
				LavaRiver river = moved[i];
				// The previous frames are kept so a failed regeneration can be rolled back along
				// with the pose.
				List<LavaRiver.LavaRiverFrame> before = river.frames;
				bool failed = false;
				try
				{
					generate.Invoke(river, null);
				}
				catch (Exception e)
				{
					failed = true;
					Plugin.Log.LogWarning(string.Format("{0} Solo Kiln slot {1}: a fall did not run from vanilla's start ", Tag, place.Index + 1)
						+ FinalAscentBuilder.Fmt(river.transform.position) + " (" + e.GetBaseException().Message + ").");
				}
				// A regeneration counts only if it returned without throwing and produced at least
				// two frames. Such falls go to rerun; every other fall gets back its frames and
				// rolled pose.
				if (!failed && river.frames != null && river.frames.Count >= 2)
				{
					rerun.Add(river);
				}
				else
				{
					river.frames = before;
					river.transform.SetPositionAndRotation(originals[i].position, originals[i].rotation);
					restored = true;
				}
			}
			if (restored)
			{
				Physics.SyncTransforms();
			}
		}

		/// <summary>
		/// Matches extrude components by type name rather than by type. It also takes every
		/// collider under the end rock, inactive ones included.
		/// </summary>
		private static List<Collider> KilnFallColliders(LavaRiver river)
		{
			List<Collider> colliders = new List<Collider>();
			foreach (Behaviour behaviour in river.GetComponentsInChildren<Behaviour>(true))
			{
				if (behaviour != null && behaviour.GetType().Name == KilnExtrudeType)
				{
					colliders.AddRange(behaviour.GetComponents<Collider>());
				}
			}
			if (river.endRock != null)
			{
				colliders.AddRange(river.endRock.GetComponentsInChildren<Collider>(true));
			}
			return colliders;
		}

		// Cuts a fall where it enters the start keep-out, the apron, a bridge deck,
		// foreign ground or the lake, then drops the tail that hangs in the air.
		// Null: the whole fall stands.
		private static List<LavaRiver.LavaRiverFrame> KilnTrimFall(List<LavaRiver.LavaRiverFrame> frames, Transform own, Transform prop, float lake, bool start, Vector3 low, Vector3 high, bool apron, FinalAscentKilnBridge.Deck bridge, Vector3 shift, out string why)
		{
			// Checks run in a fixed order per frame: start box, apron, bridge, foreign ground,
			// then lake. The first hit sets the cut index and the reason.
			why = null;
			int cut = frames.Count;
			LavaRiver.LavaRiverFrame shore = null;
			for (int i = 0; i < frames.Count; i++)
			{
				LavaRiver.LavaRiverFrame frame = frames[i];
				if (frame == null)
				{
					continue;
				}
				Vector3 at = frame.position;
				// The start box is world-space and its low y is never tested, so it reaches down
				// without limit.
				if (start && at.x >= low.x && at.x <= high.x && at.y <= high.y && at.z >= low.z && at.z <= high.z)
				{
					cut = i;
					why = "start";
					break;
				}
				// Apron and bridge tests use Kiln-local coordinates (world minus shift), so their
				// shapes stay in unshifted terms.
				Vector3 local = at - shift;
				if (apron && local.y < 824.6f && FinalAscentKilnApron.Covers(local.x, local.z))
				{
					cut = i;
					why = "apron";
					break;
				}
				float top = bridge != null ? bridge.TopAt(local.x, local.z) : float.NaN;
				// Cuts any frame less than 8 units above the deck top at that point; NaN means no
				// deck there.
				if (!float.IsNaN(top) && local.y < top + 8f)
				{
					cut = i;
					why = "bridge";
					break;
				}
				bool foreign;
				if (KilnTouch(at, own, prop, out foreign) && foreign)
				{
					// On foreign ground, the cut moves back to just after the last earlier frame
					// at least 8 units above the touch point.
					cut = KilnAbove(frames, i, at.y + 8f);
					why = "ground";
					break;
				}
				// On entering the lake, a shore frame is interpolated at exactly lake height; for
				// example, a frame at y 790 then 770 with lake 779 gives t = 11/20 = 0.55.
				if (at.y < lake)
				{
					cut = i;
					why = "lake";
					LavaRiver.LavaRiverFrame before = i > 0 ? frames[i - 1] : null;
					if (before != null && before.position.y > at.y)
					{
						float t = (before.position.y - lake) / (before.position.y - at.y);
						shore = new LavaRiver.LavaRiverFrame
						{
							position = Vector3.Lerp(before.position, at, t),
							up = before.up,
							forward = before.forward
						};
					}
					break;
				}
			}
			bool ignored;
			// With no cut, the fall stands whole if its last frame is null or rests on terrain;
			// otherwise its tail hangs in the air.
			if (why == null)
			{
				LavaRiver.LavaRiverFrame last = frames[frames.Count - 1];
				if (last == null || KilnTouch(last.position, own, prop, out ignored))
				{
					return null;
				}
				why = "air";
			}
			List<LavaRiver.LavaRiverFrame> kept = new List<LavaRiver.LavaRiverFrame>();
			for (int i = 0; i < cut; i++)
			{
				if (frames[i] != null)
				{
					kept.Add(frames[i]);
				}
			}
			if (shore != null)
			{
				kept.Add(shore);
			}
			// Drops trailing frames that touch no terrain, and marks the reason with +air. The
			// kept list can end up empty.
			int end = kept.Count;
			while (end > 0 && !KilnTouch(kept[end - 1].position, own, prop, out ignored))
			{
				end--;
			}
			if (end < kept.Count)
			{
				kept.RemoveRange(end, kept.Count - end);
				why = why == "air" ? why : why + "+air";
			}
			return kept;
		}

		// Hangs further falls below the ends that stop on the kiln's own slope, up to six per chain.
		internal static string KilnCascade(List<KeyValuePair<LavaRiver, string>> ends, FinalAscentSolo.KilnFallRules rules)
		{
			// Follows each end down through at most six links. The reason returned by one link
			// decides whether the next is wanted.
			MethodInfo generate = AccessTools.Method(typeof(LavaRiver), "GenerateData");
			if (generate == null || ends.Count == 0)
			{
				return generate != null ? "no falls to link" : "no links (LavaRiver.GenerateData not found)";
			}
			int chains = 0;
			int links = 0;
			float lowest = float.MaxValue;
			List<string> stopped = new List<string>();
			foreach (KeyValuePair<LavaRiver, string> pair in ends)
			{
				LavaRiver river = pair.Key;
				string why = pair.Value;
				int count = 0;
				while (count < 6 && river != null && KilnLinkWanted(river, why, rules))
				{
					LavaRiver next = KilnLink(river, rules, generate, out why);
					if (next == null)
					{
						stopped.Add(why);
						break;
					}
					count++;
					river = next;
				}
				if (count > 0)
				{
					chains++;
					links += count;
					// Tracks the lowest final frame reached by any chain that gained at least one
					// link.
					lowest = Mathf.Min(lowest, river.frames[river.frames.Count - 1].position.y);
				}
			}
			if (links == 0)
			{
				return "no fall needed a link";
			}
			return string.Format("{0} links below {1} falls, lowest end y {2:F1}", links, chains, lowest)
				+ (stopped.Count > 0 ? string.Format(", {0} chains stopped ({1})", stopped.Count, string.Join(", ", stopped)) : "");
		}

		/// <summary>
		/// Only ends left whole or trimmed for air qualify, and they need at least three frames.
		/// </summary>
		private static bool KilnLinkWanted(LavaRiver river, string why, FinalAscentSolo.KilnFallRules rules)
		{
			if (river.frames == null || river.frames.Count < 3 || (why != "whole" && why != "air"))
			{
				return false;
			}
			Vector3 end = river.frames[river.frames.Count - 1].position;
			bool foreign = false;
			// The end must sit at least 20 units above the lake and touch only the Kiln's own
			// terrain.
			if (end.y < rules.Lake + 20f || !KilnTouch(end, rules.Own, river.transform, out foreign) || foreign)
			{
				return false;
			}
			// An air-trimmed end always qualifies. A whole fall qualifies only if its
			// straight-line run reached 90% of maxLength; for example, maxLength 100 needs an end
			// 90 units from its origin.
			return why == "air" || Vector3.Distance(river.transform.position, end) >= river.maxLength * 0.9f;
		}

		private static LavaRiver KilnLink(LavaRiver above, FinalAscentSolo.KilnFallRules rules, MethodInfo generate, out string why)
		{
			why = "no prefab";
			PropSpawner spawner = above.GetComponentInParent<PropSpawner>(true);
			Transform prop = spawner != null ? KilnPropOf(above.transform, spawner.transform) : null;
			GameObject prefab = null;
			if (prop != null && spawner.props != null)
			{
				// Strips the seven-character "(Clone)" suffix so the prop can be matched by name
				// to a spawner prefab that contains a LavaRiver.
				string name = prop.name.EndsWith("(Clone)", StringComparison.Ordinal) ? prop.name.Substring(0, prop.name.Length - 7) : prop.name;
				foreach (GameObject candidate in spawner.props)
				{
					if (candidate != null && candidate.name == name && candidate.GetComponentInChildren<LavaRiver>(true) != null)
					{
						prefab = candidate;
						break;
					}
				}
			}
			// Links are made only below falls that are themselves the top prop under the spawner.
			if (prefab == null || prop != above.transform)
			{
				return null;
			}
			LavaRiver.LavaRiverFrame end = above.frames[above.frames.Count - 1];
			// Aims the link down the slope by projecting world down onto the end's surface plane.
			// If the projection is near zero, it uses the end's forward instead.
			Vector3 downhill = Vector3.ProjectOnPlane(Vector3.down, end.up);
			Quaternion rotation = Quaternion.LookRotation(downhill.sqrMagnitude > 0.0001f ? downhill.normalized : end.forward, end.up);
			// The upper end rock is hidden because the link continues from there; it is shown
			// again if the link fails.
			if (above.endRock != null)
			{
				above.endRock.SetActive(false);
			}
			// Parenting under the spawner makes the clone a prop that KilnPropOf and the next link
			// can find.
			GameObject clone = UnityEngine.Object.Instantiate(prefab, end.position, rotation, spawner.transform);
			LavaRiver link = clone.GetComponent<LavaRiver>();
			KilnPaintLink(link, above, spawner, rules);
			List<Collider> off = new List<Collider>();
			// The link's own colliders are off during generation and are re-enabled in the finally
			// block, even if GenerateData throws.
			foreach (Collider collider in KilnFallColliders(link))
			{
				if (collider.enabled)
				{
					collider.enabled = false;
					off.Add(collider);
				}
			}
			Physics.SyncTransforms();
			why = null;
			try
			{
				generate.Invoke(link, null);
			}
			catch (Exception e)
			{
				why = e.GetBaseException().Message;
			}
			finally
			{
				foreach (Collider collider in off)
				{
					collider.enabled = true;
				}
			}
			List<LavaRiver.LavaRiverFrame> kept = null;
			if (why == null && link.frames != null && link.frames.Count > 0)
			{
				// Trims with the full rule set; a null result means the whole fall stands.
				kept = KilnTrimFall(link.frames, rules.Own, clone.transform, rules.Lake, rules.Start, rules.Low, rules.High, rules.Apron, rules.Bridge, rules.Shift, out why) ?? link.frames;
				why = why ?? "whole";
			}
			// Rejects links with fewer than three frames or less than 12 units of drop: the clone
			// is destroyed and the upper end rock restored.
			if (kept == null || kept.Count < 3 || KilnDrop(kept) < 12f)
			{
				why = "short below " + FinalAscentBuilder.Fmt(end.position);
				UnityEngine.Object.DestroyImmediate(clone);
				if (above.endRock != null)
				{
					above.endRock.SetActive(true);
				}
				Physics.SyncTransforms();
				return null;
			}
			KilnRebuildFall(link, kept);
			// The start rock is hidden because the link begins at the upper fall's end.
			Transform startRock = link.transform.Find(KilnStartRock);
			if (startRock != null)
			{
				startRock.gameObject.SetActive(false);
			}
			Physics.SyncTransforms();
			return link;
		}

		// Paints a link with the spawner's material modifiers; without them its end
		// rock takes the upper fall's materials, or the kiln's rock.
		private static void KilnPaintLink(LavaRiver link, LavaRiver above, PropSpawner spawner, FinalAscentSolo.KilnFallRules rules)
		{
			// Applies only unmuted material modifiers. A throwing modifier is logged once, while
			// _kilnPaintWarned is still false.
			bool painted = false;
			foreach (PropSpawnerMod mod in spawner.modifiers ?? new List<PropSpawnerMod>())
			{
				if (mod == null || mod.mute)
				{
					continue;
				}
				if (mod is PSM_SetMaterial || mod is PSM_SetMaterialOnChild || mod is PSM_SetMaterialsOnChild)
				{
					try
					{
						mod.ModifyObject(link.gameObject, null);
						painted = true;
					}
					catch (Exception e)
					{
						if (!_kilnPaintWarned)
						{
							_kilnPaintWarned = true;
							Plugin.Log.LogWarning(Tag + " Kiln link paint " + mod.GetType().Name + ": " + e.GetBaseException().Message);
						}
					}
				}
			}
			if (painted || link.endRock == null)
			{
				return;
			}
			// Without painting, link end-rock renderers copy the upper rock's materials index by
			// index.
			Renderer[] aboveRenderers = above.endRock != null ? above.endRock.GetComponentsInChildren<Renderer>(true) : new Renderer[0];
			Renderer[] linkRenderers = link.endRock.GetComponentsInChildren<Renderer>(true);
			// The Kiln ground material is looked up only when the upper rock has no renderers.
			// Otherwise any extra link renderers keep their own materials.
			Material ground = aboveRenderers.Length == 0 ? MaterialUnder(rules.Own.gameObject, KilnStartGround) : null;
			for (int i = 0; i < linkRenderers.Length; i++)
			{
				if (i < aboveRenderers.Length)
				{
					linkRenderers[i].sharedMaterials = aboveRenderers[i].sharedMaterials;
				}
				else if (ground != null)
				{
					linkRenderers[i].sharedMaterial = ground;
				}
			}
		}

		/// <summary>
		/// Returns the index just after the nearest earlier frame at or above y, or 0 if none. For
		/// example, ys 50, 40, 30, 20 with j 3 and y 38 return 2.
		/// </summary>
		private static int KilnAbove(List<LavaRiver.LavaRiverFrame> frames, int j, float y)
		{
			for (int i = j - 1; i >= 0; i--)
			{
				if (frames[i] != null && frames[i].position.y >= y)
				{
					return i + 1;
				}
			}
			return 0;
		}

		/// <summary>
		/// Vertical span of the frames; for example, a top of 830 and a bottom of 815 give 15,
		/// which passes the 12-unit minimum used by callers.
		/// </summary>
		private static float KilnDrop(List<LavaRiver.LavaRiverFrame> frames)
		{
			float top = float.MinValue;
			float bottom = float.MaxValue;
			foreach (LavaRiver.LavaRiverFrame frame in frames)
			{
				top = Mathf.Max(top, frame.position.y);
				bottom = Mathf.Min(bottom, frame.position.y);
			}
			return top - bottom;
		}

		// Whether the point touches terrain outside the prop; foreign: terrain not under own.
		private static bool KilnTouch(Vector3 p, Transform own, Transform prop, out bool foreign)
		{
			// Probes a 1.5-unit sphere against the terrain mask, ignoring triggers and the prop's
			// own colliders.
			foreign = false;
			bool touches = false;
			foreach (Collider collider in Physics.OverlapSphere(p, 1.5f, HelperFunctions.terrainMapMask, QueryTriggerInteraction.Ignore))
			{
				if (collider == null || collider.transform.IsChildOf(prop))
				{
					continue;
				}
				touches = true;
				if (!collider.transform.IsChildOf(own))
				{
					foreign = true;
				}
			}
			return touches;
		}

		// Trims the grown kiln's outer lava falls, removes those left too short and links the rest.
		internal static void KilnPairFalls(ChainInstance place)
		{
			// Lake height follows the Kiln's vertical shift. Start box, apron and bridge stay
			// unset, so this pass does not test them.
			Transform riversRoot = place.Root != null ? place.Root.transform.Find("Volcano/Caldera_Segment/LavaRivers") : null;
			if (riversRoot == null)
			{
				return;
			}
			FinalAscentSolo.KilnFallRules rules = new FinalAscentSolo.KilnFallRules
			{
				Own = place.Root.transform,
				Lake = 779f + KilnShift(place).y,
				Shift = KilnShift(place)
			};
			List<KeyValuePair<LavaRiver, string>> ends = new List<KeyValuePair<LavaRiver, string>>();
			List<string> cuts = new List<string>();
			int removed = 0;
			// The random state is restored in the finally block, so draws made while trimming or
			// linking do not change the sequence later code sees.
			Random.State state = Random.state;
			string links;
			try
			{
				Physics.SyncTransforms();
				foreach (LavaRiver river in riversRoot.GetComponentsInChildren<LavaRiver>(true))
				{
					if (river == null || river.frames == null || river.frames.Count == 0 || UnderHidden(river.transform))
					{
						continue;
					}
					PropSpawner spawner = river.GetComponentInParent<PropSpawner>(true);
					Transform prop = spawner != null ? KilnPropOf(river.transform, spawner.transform) : null;
					if (prop == null)
					{
						continue;
					}
					string why;
					List<LavaRiver.LavaRiverFrame> kept = KilnTrimFall(river.frames, rules.Own, prop, rules.Lake, false, Vector3.zero, Vector3.zero, false, null, rules.Shift, out why);
					// Null keeps the fall whole. A trim with at least three frames and 12 units of
					// drop is rebuilt. Anything shorter has its prop forgotten by the stubs and
					// destroyed.
					if (kept == null)
					{
						ends.Add(new KeyValuePair<LavaRiver, string>(river, "whole"));
					}
					else if (kept.Count >= 3 && KilnDrop(kept) >= 12f)
					{
						cuts.Add(why);
						KilnRebuildFall(river, kept);
						ends.Add(new KeyValuePair<LavaRiver, string>(river, why));
					}
					else
					{
						removed++;
						FinalAscentWaterfallStubs.Forget(spawner, prop.gameObject);
						UnityEngine.Object.DestroyImmediate(prop.gameObject);
					}
				}
				links = KilnCascade(ends, rules);
			}
			finally
			{
				Random.state = state;
			}
			Plugin.Log.LogInfo(string.Format("{0} Grow Kiln slot {1}: outer lava falls {2} kept ({3} cut: ", Tag, place.Index + 1, ends.Count, cuts.Count)
				+ string.Format("{0}), {1} removed, lake y {2:F1}; {3}.", cuts.Count > 0 ? string.Join(", ", cuts) : "none", removed, rules.Lake, links));
		}

		/// <summary>
		/// Rebuilds the fall from the kept frames and calls the optional helpers by reflection when
		/// they exist. The end rock's rotation from before the rebuild is put back at the end.
		/// </summary>
		private static void KilnRebuildFall(LavaRiver river, List<LavaRiver.LavaRiverFrame> kept)
		{
			Quaternion rockRotation = river.endRock != null ? river.endRock.transform.rotation : Quaternion.identity;
			river.frames = kept;
			river.Apply();
			AccessTools.Method(typeof(LavaRiver), "AddLights")?.Invoke(river, null);
			AccessTools.Method(typeof(LavaRiver), "addAlongSpline")?.Invoke(river, null);
			if (river.spawnAlongSpline != null)
			{
				AccessTools.Method(typeof(LavaRiver), "SpawnItemsAlongSpline")?.Invoke(river, null);
			}
			if (river.endRock != null)
			{
				river.endRock.transform.rotation = rockRotation;
			}
		}

		/// <summary>
		/// Only the first dome with a known Kiln start front gets a box. Its x range covers every
		/// offset plus wall and side margins, and its z range runs from 132 before the start to 40
		/// after.
		/// </summary>
		private static bool KilnStartKeepOut(ChainInstance place, out Vector3 low, out Vector3 high)
		{
			low = high = Vector3.zero;
			Vector3? start = Of(ChainKind.Kiln).StartFront;
			if (!FirstDome(place) || !start.HasValue)
			{
				return false;
			}
			float xLo = 0f, xHi = 0f;
			foreach (Vector3 o in FinalAscentBuilder.AllOffsets())
			{
				// xLo and xHi start at 0, so the x range always includes 0.
				xLo = Mathf.Min(xLo, o.x); xHi = Mathf.Max(xHi, o.x);
			}
			Vector3 s = start.Value + place.Offset;
			low = new Vector3(Mathf.FloorToInt(-KilnKeepOutWall + xLo) - KilnKeepOutSide, float.NegativeInfinity, s.z - 132f);
			high = new Vector3(Mathf.CeilToInt(KilnKeepOutWall + xHi) + KilnKeepOutSide, s.y + 40f, s.z + 40f);
			return true;
		}

		// The kiln prop containing a lava fall, at any depth. Null: not beneath the spawner.
		private static Transform KilnPropOf(Transform at, Transform spawner)
		{
			// Climbs until the parent is the spawner, so the result can be at itself.
			for (Transform up = at; up != null; up = up.parent)
			{
				if (up.parent == spawner)
				{
					return up;
				}
			}
			return null;
		}

		private static void KilnWatchFromStart(ChainInstance place)
		{
			GameObject backdrop = KilnBackdrop(place);
			if (backdrop == null || !backdrop.activeSelf || Plugin.Instance == null)
			{
				return;
			}
			// Incrementing _kilnEntries makes every older watch see a stale entry and stop.
			Plugin.Instance.StartCoroutine(KilnBackdropFromStart(place, backdrop, ++_kilnEntries));
		}

		// Waits for the local character, then hands over to the view watch.
		private static IEnumerator KilnBackdropFromStart(ChainInstance place, GameObject backdrop, int entry)
		{
			// Polls every quarter second in real time, so timescale does not slow it.
			WaitForSecondsRealtime pause = new WaitForSecondsRealtime(0.25f);
			while (entry == _kilnEntries && backdrop != null && FinalAscentBuilder.ChainBuild && Character.localCharacter == null)
			{
				yield return pause;
			}
			if (entry != _kilnEntries || backdrop == null || !FinalAscentBuilder.ChainBuild || Plugin.Instance == null)
			{
				yield break;
			}
			// Runs the view watch as a nested coroutine with the same entry number.
			yield return Plugin.Instance.StartCoroutine(KilnBackdropLater(place, backdrop, entry));
		}

		// Shows the backdrop once the view is inside the cone.
		private static IEnumerator KilnBackdropLater(ChainInstance place, GameObject backdrop, int entry)
		{
			WaitForSecondsRealtime pause = new WaitForSecondsRealtime(0.25f);
			while (entry == _kilnEntries && backdrop != null && FinalAscentBuilder.ChainBuild && !KilnViewInside(place))
			{
				yield return pause;
			}
			if (entry != _kilnEntries || backdrop == null || !FinalAscentBuilder.ChainBuild)
			{
				yield break;
			}
			// Reached only while this entry is current, the backdrop exists and a chain build is
			// active.
			KilnShowBackdrop(place, backdrop, false, "view inside the cone");
		}
	}
}
