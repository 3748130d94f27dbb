/*
 * Turns a local pass-out from cold into a networked ice statue that then shatters and kills the
 * figure. PassedOut checks the local figure and sends a freeze event. Froze, run on every client
 * through the driver, clones each visible mesh with an ice material and stores a Statue keyed by
 * view id. Tick drops statues whose figure died or woke up, or whose BreakAt plus CoatSpare has
 * passed, and sends one break event for a local statue once BreakAt arrives. Broke strips the
 * coats, plays shatter sounds and, on the owning client, kills the figure through reflection.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;
using UnityEngine.Rendering;

namespace TrueFinalAscent
{
    // Passing out from cold while Deep Freeze is on and in effect: the local figure is
    // coated in ice for everyone, and a moment later it shatters and the figure dies.
    internal static class FinalAscentDeepFreezeStatue
    {
        private const string Tag = "[FinalAscent] Deep Freeze:";
        private const float BreakAfter = 2.5f;     // shatters on its own this long after
        private const float CoatSpare = 4f;        // a statue not shattered by then is dropped
        private const float StatueCover = 0.98f;   // a complete block, whatever the mountain's own cover says
        private const float StatueThick = 0.03f;
        private const int MostCoats = 48;          // a packed statue is tens of renderers; more renderers make more coats, not a bigger block

        /// <summary>
        /// Looked up by name through AccessTools; when it is not found, Die is null and Broke skips
        /// the kill.
        /// </summary>
        private static readonly MethodInfo Die = AccessTools.Method(typeof(Character), "DieInstantly");
        /// <summary>
        /// Every status kind, read once for the comparisons in FromCold.
        /// </summary>
        private static readonly CharacterAfflictions.STATUSTYPE[] Types = (CharacterAfflictions.STATUSTYPE[])Enum.GetValues(typeof(CharacterAfflictions.STATUSTYPE));
        /// <summary>
        /// Keyed by PhotonView id, so a repeated freeze for the same figure is ignored.
        /// </summary>
        private static readonly Dictionary<int, Statue> Statues = new Dictionary<int, Statue>();
        /// <summary>
        /// Ids are gathered here because Statues cannot be changed while it is enumerated.
        /// </summary>
        private static readonly List<int> Done = new List<int>();
        private static readonly List<Renderer> Looks = new List<Renderer>();
        /// <summary>
        /// _coatFrom remembers which shell material the cached coat was copied from.
        /// </summary>
        private static Material _coat, _coatFrom;

        internal static void PassedOut(Character me)
        {
            if (me == null || !me.IsLocal || me.data == null || me.data.dead || me.data.isSkeleton || me.photonView == null) return;
            if (!FinalAscentShockFrost.Deep || !FinalAscentShockFrost.Effective) return;
            // A figure that the weather API spares for shockfrost, or whose top status is not
            // cold, passes out normally.
            if (me.refs?.afflictions == null || FinalAscentWeatherApi.Spares(me, "shockfrost") || !FromCold(me.refs.afflictions)) return;
            Plugin.Log.LogInfo(Tag + " own figure passed out from cold - it freezes and shatters.");
            // No data is sent; Froze needs only the view id.
            FinalAscentDeepFreezeDriver.Send(FinalAscentDeepFreezeDriver.KindFreeze, null, me.photonView.ViewID);
        }

        // Cold is above zero and no other status stands higher.
        private static bool FromCold(CharacterAfflictions who)
        {
            float cold = who.GetCurrentStatus(CharacterAfflictions.STATUSTYPE.Cold);
            if (cold <= 0f) return false;
            foreach (CharacterAfflictions.STATUSTYPE kind in Types)
            {
                // A tie still counts as cold: cold 0.4 beside hunger 0.4 returns true, while
                // hunger 0.5 returns false.
                if (kind != CharacterAfflictions.STATUSTYPE.Cold && who.GetCurrentStatus(kind) > cold) return false;
            }
            return true;
        }

        internal static void Froze(Character who, int id)
        {
            // passedOut is not checked here; Tick drops a statue whose figure is not passed out on
            // its next run.
            if (Statues.ContainsKey(id) || who.data == null || who.data.dead) return;
            // Each client times the break on its own clock, but only the owner's Tick sends it.
            Statue one = new Statue { Who = who, BreakAt = Time.time + BreakAfter };
            Coat(who, one.Coats);
            Statues[id] = one;
            FinalAscentShockFrostAudio.Knock(who.Center, 1f);
            Plugin.Log.LogInfo($"{Tag} '{who.characterName}' freezes into ice ({one.Coats.Count} coats).");
        }

        /// <summary>
        /// A break with no recorded statue still plays the sounds and kills the local figure.
        /// </summary>
        internal static void Broke(Character who, int id, Vector3 at)
        {
            if (Statues.TryGetValue(id, out Statue one)) { Strip(one); Statues.Remove(id); }
            FinalAscentShockFrostAudio.Shatter(at);
            FinalAscentShockFrostAudio.Shatter(who.Head);
            Plugin.Log.LogInfo(Tag + " '" + who.characterName + "' shattered.");
            // Only the owning client invokes the death; other clients just lose the coats and hear
            // the shatter.
            if (who.IsLocal && who.data != null && !who.data.dead && Die != null) Die.Invoke(who, null);
        }

        internal static void Tick()
        {
            if (Statues.Count == 0) return;
            float now = Time.time;
            // At most one break is sent per Tick; -1 means none is due.
            int shatterId = -1;
            Vector3 shatterAt = Vector3.zero;
            foreach (var entry in Statues)
            {
                Statue one = entry.Value;
                Character who = one.Who;
                // For example, a statue with BreakAt 10 is dropped once time passes 14, even if no
                // break arrived.
                if (who == null || who.data == null || who.data.dead || !who.data.passedOut || now > one.BreakAt + CoatSpare) { Done.Add(entry.Key); continue; }
                // Sent keeps the break from being sent again on later frames while the event is in
                // flight.
                if (!one.Sent && who.IsLocal && now >= one.BreakAt && shatterId < 0)
                {
                    one.Sent = true; shatterId = entry.Key; shatterAt = who.Center;
                }
            }
            foreach (int id in Done) { if (Statues.TryGetValue(id, out Statue one)) { Strip(one); Statues.Remove(id); } }
            Done.Clear();
            // Sent after the loop because Send runs Broke at once, which removes the entry from
            // Statues and would break the enumeration.
            if (shatterId >= 0) FinalAscentDeepFreezeDriver.Send(FinalAscentDeepFreezeDriver.KindBreak, new[] { shatterAt.x, shatterAt.y, shatterAt.z }, shatterId);
        }

        // One translucent CLONE of each visible mesh, parented to it, sharing its bind
        // pose so it holds the pose and the rig drives it. Named FA_* and shadowless, so
        // it is never coated again and casts no second shadow.
        private static void Coat(Character who, List<GameObject> coats)
        {
            // Without a shell material no coats are made, but the statue is still recorded and
            // still breaks.
            Material coat = CoatMaterial();
            if (coat == null) return;
            who.GetComponentsInChildren(false, Looks);
            foreach (Renderer look in Looks)
            {
                if (coats.Count >= MostCoats) break;
                // Disabled and shadow-only renderers are skipped, as are earlier FA_ coats, so
                // coats are never coated.
                if (look == null || !look.enabled || look.shadowCastingMode == ShadowCastingMode.ShadowsOnly || look.name.StartsWith("FA_", StringComparison.Ordinal)) continue;
                // Static meshes with a MeshFilter are coated by FinalAscentShockFrostShell.Coat;
                // any other non-skinned renderer gets nothing.
                if (!(look is SkinnedMeshRenderer baked) || baked.sharedMesh == null)
                {
                    if (look is MeshRenderer && look.GetComponent<MeshFilter>() is MeshFilter still && still != null && still.sharedMesh != null)
                        coats.Add(FinalAscentShockFrostShell.Coat(look.transform, still.sharedMesh, coat, look.gameObject.layer));
                    continue;
                }
                GameObject copy = new GameObject("FA_DeepFreezeCoat") { layer = look.gameObject.layer };
                // Parented without keeping world position, so the copy sits on the original and
                // goes when it is destroyed.
                copy.transform.SetParent(look.transform, false);
                SkinnedMeshRenderer drape = copy.AddComponent<SkinnedMeshRenderer>();
                drape.sharedMesh = baked.sharedMesh;
                // Sharing the original bones lets the animated skeleton deform the copy exactly
                // like the body.
                drape.bones = baked.bones;
                drape.rootBone = baked.rootBone;
                drape.localBounds = baked.localBounds;
                // Keeps the copy skinned and visible even when its bounds are off camera.
                drape.updateWhenOffscreen = true;
                drape.shadowCastingMode = ShadowCastingMode.Off;
                drape.receiveShadows = false;
                // Every submesh gets the coat, so the whole mesh is drawn in ice.
                drape.sharedMaterials = Slots(coat, baked.sharedMesh.subMeshCount);
                coats.Add(copy);
            }
            Looks.Clear();
        }

        private static Material[] Slots(Material coat, int count)
        {
            // At least one slot is made even if the mesh reports no submeshes.
            Material[] copies = new Material[Mathf.Max(1, count)];
            for (int i = 0; i < copies.Length; i++) copies[i] = coat;
            return copies;
        }

        // The mountain's shell material, copied once per shell with the statue's own
        // cover and thickness.
        private static Material CoatMaterial()
        {
            Material thick = FinalAscentShockFrost.ShellMaterial;
            if (thick == null) return null;
            // The copy is rebuilt only when it has been destroyed or the shell material has
            // changed.
            if (_coat == null || _coatFrom != thick)
            {
                // DontUnloadUnusedAsset stops unused-asset cleanup from unloading the copy between
                // scenes.
                _coat = new Material(thick) { name = "FA_DeepFreezeStatue", hideFlags = HideFlags.DontUnloadUnusedAsset };
                // Both properties are checked first, so a shader lacking either still yields a
                // usable coat.
                if (_coat.HasProperty("_Cover"))
                {
                    _coat.SetFloat("_Cover", StatueCover);
                }
                if (_coat.HasProperty("_Thick"))
                {
                    _coat.SetFloat("_Thick", StatueThick);
                }
                _coatFrom = thick;
            }
            return _coat;
        }

        private static void Strip(Statue one)
        {
            foreach (GameObject side in one.Coats)
            {
                if (side != null)
                {
                    // Destroy takes effect at the end of the frame, not immediately.
                    UnityEngine.Object.Destroy(side);
                }
            }
            one.Coats.Clear();
        }

        internal static void Forget()
        {
            // Entries are dropped without stripping; the coats are children of the old scene's
            // characters.
            Statues.Clear();
            Done.Clear();
        }

        /// <summary>
        /// Who is the frozen figure, BreakAt the local time the owner sends the break, Sent whether
        /// it was sent, and Coats the clones to destroy.
        /// </summary>
        private sealed class Statue
        {
            internal Character Who;
            internal float BreakAt;
            internal bool Sent;
            internal readonly List<GameObject> Coats = new List<GameObject>();
        }
    }
}
