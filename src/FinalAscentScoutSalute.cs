using System.Collections;
using System.Collections.Generic;
using Photon.Pun;
using UnityEngine;
using UnityEngine.Animations;
using UnityEngine.Playables;

namespace TrueFinalAscent
{
    /// The salute. The real Scoutmaster is left alone: his renderers are hidden and a copy of his
    /// rendered hierarchy, rest-posed from the prefab, is driven by a manual playable graph on the
    /// salute clip, held at his feet and turned towards the living climbers.
    internal static class FinalAscentScoutSalute
    {
        const string Tag = "[FinalAscent]";
        const string Clip = "A_FinalEnd_14";
        const string Model = "Scout_WakeUp/ScoutMaster";
        const float ArmDown = 1.45f;
        const float Settled = 2.6f;

        /// Eased blend from his live pose into the clip's pose over the first frames.
        const float BlendFor = 0.4f;

        /// Over the last stretch the clip runs back from the settled pose to the arm-down frame.
        const float LowerFor = 0.6f;

        const float Spare = 2f;

        /// <summary>
        /// Cached by Find on first success and kept across salutes; every other field is reset by
        /// Dismiss or refilled by Build and Begin.
        /// </summary>
        static AnimationClip _clip;
        static MonoBehaviour _host;
        static Coroutine _run;
        static Character _body;
        static float _length;
        static GameObject _double;
        static PlayableGraph _graph;
        static AnimationClipPlayable _play;
        static Transform _hip;
        static Transform _head;
        static Transform _footL;
        static Transform _footR;
        /// <summary>
        /// His pelvis world pose when the double was built; Blend eases the double's hip out of it
        /// over the first BlendFor seconds.
        /// </summary>
        static Vector3 _hipFrom;
        static Quaternion _hipTurnFrom;
        /// <summary>
        /// Ground point between his feet and flat direction to face, both fixed at build time so
        /// the double never drifts while he moves.
        /// </summary>
        static Vector3 _feetAt;
        static Vector3 _facing;

        /// <summary>
        /// Starts a salute lasting length seconds on body, with the coroutine hosted by host. Any
        /// running salute is torn down first, so two never overlap.
        /// </summary>
        internal static void Begin(MonoBehaviour host, Character body, float length)
        {
            // Clears a previous double, graph and coroutine; Hidden is restored too, so his
            // renderers are never left off by an older salute.
            Dismiss(false);

            try
            {
                // A failed Build can leave a half-made double or graph behind, and Dismiss
                // destroys them. _body is still null here, so nothing is hidden yet.
                if (host == null || body == null || !Build(body))
                {
                    Dismiss(false);
                    return;
                }

                _host = host;
                _body = body;
                _length = length;
                // Poses the first frame at once, so the double never shows its bare rest pose for
                // a frame.
                Pose(0f);
            }
            catch (System.Exception e)
            {
                // Any exception from building or the first pose cancels the salute and leaves him
                // visible.
                Plugin.Log.LogWarning("[FinalAscent] Watch: salute double failed (" + e.GetType().Name + ": " +
                                      e.Message + ").");
                Dismiss(false);
                return;
            }

            // Only once the double stands: a failed build must not leave him invisible.
            foreach (Renderer r in body.GetComponentsInChildren<Renderer>())
            {
                // Only renderers that were on are recorded, so Show later switches back on exactly
                // these and leaves already disabled ones off.
                if (r.enabled)
                {
                    r.enabled = false;
                    Hidden.Add(r);
                }
            }

            _run = host.StartCoroutine(Run());
        }

        /// The marker hit near his feet: the double goes at once.
        internal static void Poofed(Vector3 at)
        {
            // A poof 10 units or more from where his feet were is ignored; a closer one dismisses
            // with poofed set, which delays showing him again.
            if (_double == null || Vector3.Distance(at, _feetAt) >= 10f) { return; }

            Dismiss(true);
        }

        /// <summary>
        /// Drives the salute for _length plus two seconds. Past _length the clip is already back on
        /// the arm-down frame, so the last two seconds hold that pose.
        /// </summary>
        static IEnumerator Run()
        {
            float elapsed = 0f;

            while (elapsed < _length + 2f)
            {
                yield return null;

                // Stops early if the double or his character was destroyed elsewhere.
                if (_double == null || _body == null) { break; }

                elapsed += Time.deltaTime;
                Pose(elapsed);
            }

            // Cleared first, so Dismiss doesn't stop the coroutine that is calling it.
            _run = null;
            Dismiss(false);
        }

        /// <summary>
        /// Sets the double's pose for s seconds into the salute. The clip time rises from ArmDown
        /// to Settled, holds there, and runs back over the final LowerFor seconds. With _length 5,
        /// handAt is 4.4: s = 0.5 gives 1.95, s = 2 gives min(3.45, 2.6) = 2.6, and s = 4.7 gives a
        /// lerp halfway back, 2.025. Lerp clamps, so from s = 5 on it stays at 1.45.
        /// </summary>
        static void Pose(float s)
        {
            float handAt = _length - LowerFor;
            float tClip = s < handAt
                ? Mathf.Min(ArmDown + s, Settled)
                : Mathf.Lerp(Settled, ArmDown, (s - handAt) / LowerFor);
            float mix;
            int i;

            // Every bone is reset to its rest values before the graph writes, so Blend's edits
            // from the last frame don't carry into this one.
            for (i = 0; i < Bones.Count; i++)
            {
                Bones[i].localPosition = RestAt[i];
                Bones[i].localRotation = RestTurn[i];
            }

            // The clip playable has speed zero and the graph is in manual mode, so Evaluate(0)
            // applies exactly the frame at tClip without advancing time.
            _play.SetTime(tClip);
            _graph.Evaluate(0f);
            // Placement runs on the freshly evaluated pose, before Blend, because the clip moves
            // the feet and head each frame.
            Place();

            // Eased weight from 0 at s = 0 to 1 at s = BlendFor; at s = 0.2 it is 0.5. From then
            // on Blend is skipped and the clip pose shows unchanged.
            mix = Mathf.SmoothStep(0f, 1f, s / BlendFor);

            if (mix < 1f) { Blend(mix); }
        }

        /// Turns the double about its feet so its head faces the stored direction, then slides
        /// its feet onto his.
        static void Place()
        {
            Transform root = _double.transform;
            Vector3 feet = Feet(_footL.position, _footR.position);
            Vector3 f = Face(_head);

            // Turning is skipped when the face axis points almost straight up or down, since its
            // flat part then gives no usable angle.
            if (f.sqrMagnitude > 0.0001f)
            {
                root.RotateAround(feet, Vector3.up, Vector3.SignedAngle(f, _facing, Vector3.up));
            }

            // Moves after turning, so the turn about the feet never shifts them off _feetAt.
            root.position += _feetAt - feet;
        }

        /// <summary>
        /// Mixes the live pose captured at build (From, _hipFrom, _hipTurnFrom) with the clip pose
        /// just evaluated, at weight w. At w = 0 the double matches him exactly. The hip is set in
        /// world space, overriding Place for that bone only.
        /// </summary>
        static void Blend(float w)
        {
            Vector3 live = _hip.position;
            Quaternion liveTurn = _hip.rotation;
            int i;

            for (i = 0; i < Bones.Count; i++)
            {
                Bones[i].localRotation = Quaternion.Slerp(From[i], Bones[i].localRotation, w);
            }

            _hip.SetPositionAndRotation(Vector3.Lerp(_hipFrom, live, w), Quaternion.Slerp(_hipTurnFrom, liveTurn, w));
        }

        /// <summary>
        /// Builds the double from his animator's hierarchy and wires the graph. Returns false,
        /// leaving the partial build to the caller's Dismiss, when the clip, rig, key bones or
        /// their copies are missing.
        /// </summary>
        static bool Build(Character body)
        {
            Animator rig = body.refs != null ? body.refs.animator : null;

            if (rig == null || !Find()) { return false; }

            Transform pelvis = Named(rig.transform, "Hip");
            Transform head = Named(rig.transform, "Head");
            Transform footL = Named(rig.transform, "Foot_L");
            Transform footR = Named(rig.transform, "Foot_R");

            if (pelvis == null || head == null || footL == null || footR == null)
            {
                Plugin.Log.LogWarning("[FinalAscent] Watch: skeleton without hip/head/feet - he will not " +
                                      "salute visibly.");
                return false;
            }

            _double = new GameObject("FA_SaluteDouble");
            Transform dest = _double.transform;

            // Creates one nested object per part of Model; dest ends at the last one. Animator
            // curves bind by path from the Animator's object, so the copied bones sit under this
            // chain.
            foreach (string part in Model.Split('/'))
            {
                Transform t = new GameObject(part).transform;

                t.SetParent(dest, false);
                dest = t;
            }

            // Gives the chain his world scale, so the copy matches his size on screen even though
            // it has no scaled parents.
            dest.localScale = rig.transform.lossyScale;

            // Local poses come from the prefab's matching children where there are any, so the
            // graph starts from the rest pose rather than whatever pose he holds now.
            Transform prefab = RestOf(rig);
            Dictionary<Transform, Transform> map = new Dictionary<Transform, Transform>();

            // Only top-level children with a renderer somewhere beneath them are copied. The hip,
            // head or foot can therefore go uncopied, and the lookup below then fails.
            for (int i = 0; i < rig.transform.childCount; i++)
            {
                Transform child = rig.transform.GetChild(i);

                if (child.GetComponentInChildren<Renderer>() != null)
                {
                    Copy(child, Rest(prefab, child, i), dest, map);
                }
            }

            // Dressing runs only after all copies exist, because a skinned mesh in one branch can
            // use bones from another branch.
            foreach (KeyValuePair<Transform, Transform> pair in map)
            {
                Dress(pair.Key, pair.Value, map);
            }

            if (!map.TryGetValue(pelvis, out _hip) || !map.TryGetValue(head, out _head) ||
                !map.TryGetValue(footL, out _footL) || !map.TryGetValue(footR, out _footR))
            {
                return false;
            }

            _hipFrom = pelvis.position;
            _hipTurnFrom = pelvis.rotation;

            // _feetAt must be set before Facing, which measures the climbers from it.
            _feetAt = Feet(footL.position, footR.position);
            _facing = Facing(head);

            Animator driver = _double.AddComponent<Animator>();

            // Keeps the pose evaluated even when the double is off-screen.
            driver.cullingMode = AnimatorCullingMode.AlwaysAnimate;

            // Off: the double is placed by hand every frame.
            driver.applyRootMotion = false;

            _graph = PlayableGraph.Create("FA_SaluteDouble");
            _graph.SetTimeUpdateMode(DirectorUpdateMode.Manual);

            AnimationPlayableOutput output = AnimationPlayableOutput.Create(_graph, "Salute", driver);

            _play = AnimationClipPlayable.Create(_graph, _clip);
            _play.SetSpeed(0d);
            output.SetSourcePlayable(_play);
            _graph.Play();

            return true;
        }

        /// Towards the middle of the climbers still alive and conscious; falls back to the
        /// head's own aim.
        static Vector3 Facing(Transform head)
        {
            Vector3 sum = Vector3.zero;
            int live = 0;
            foreach (Character c in PlayerHandler.GetAllPlayerCharacters())
            {
                if (c != null && c.data != null && !c.data.dead && !c.data.fullyPassedOut)
                {
                    sum += c.Center;
                    live++;
                }
            }

            Vector3 towards = live > 0 ? sum / live - _feetAt : Vector3.zero;

            towards.y = 0f;

            if (towards.sqrMagnitude > 0.25f)
            {
                return towards.normalized;
            }

            Vector3 f = Face(head);

            return f.sqrMagnitude > 0.0001f ? f.normalized : Vector3.forward;
        }

        /// <summary>
        /// Takes the midpoint on x and z and the lower foot's height: feet at (0, 1, 0) and (2,
        /// 0.8, 4) give (1, 0.8, 2).
        /// </summary>
        static Vector3 Feet(Vector3 a, Vector3 b)
        {
            return new Vector3((a.x + b.x) * 0.5f, Mathf.Min(a.y, b.y), (a.z + b.z) * 0.5f);
        }

        /// The head-local axis that points where his face points.
        static readonly Vector3 FaceAxis = new Vector3(0f, 0.88f, 0.47f);

        /// <summary>
        /// Returns the head's face direction flattened to the horizontal plane and not normalised;
        /// callers test its length before using it.
        /// </summary>
        static Vector3 Face(Transform head)
        {
            Vector3 f = head.rotation * FaceAxis;

            f.y = 0f;
            return f;
        }

        /// The prefab's animator transform with the same name as his.
        static Transform RestOf(Animator rig)
        {
            // Returns null when the asset or a same-named animator is missing; Rest then yields
            // null and Copy falls back to his live local poses.
            GameObject asset = Resources.Load<GameObject>("Character_Scoutmaster");

            if (asset == null) { return null; }

            foreach (Animator a in asset.GetComponentsInChildren<Animator>(true))
            {
                if (a != null && a.name == rig.name) { return a.transform; }
            }

            return null;
        }

        /// <summary>
        /// Bones, RestAt, RestTurn and From are parallel lists with one entry per copied transform,
        /// filled by Copy in depth-first order and cleared by Dismiss. Hidden holds the renderers
        /// Begin switched off.
        /// </summary>
        static readonly List<Transform> Bones = new List<Transform>();
        static readonly List<Vector3> RestAt = new List<Vector3>();
        static readonly List<Quaternion> RestTurn = new List<Quaternion>();
        static readonly List<Quaternion> From = new List<Quaternion>();
        static readonly List<Renderer> Hidden = new List<Renderer>();

        /// Copies a transform and its children under the double, posed from the matching rest
        /// transform where there is one and from the live one otherwise.
        static void Copy(Transform real, Transform rest, Transform parent, Dictionary<Transform, Transform> map)
        {
            // Recurses depth first, registering each copy in map and in the parallel lists at the
            // same index.
            Transform copy = new GameObject(real.name).transform;

            copy.SetParent(parent, false);

            Transform pose = rest != null ? rest : real;

            copy.localPosition = pose.localPosition;
            copy.localRotation = pose.localRotation;
            copy.localScale = pose.localScale;
            copy.gameObject.layer = real.gameObject.layer;
            map[real] = copy;
            Bones.Add(copy);
            RestAt.Add(copy.localPosition);
            RestTurn.Add(copy.localRotation);
            // From keeps his live local rotation, not the rest one, because Blend eases from what
            // he currently shows.
            From.Add(real.localRotation);

            for (int i = 0; i < real.childCount; i++)
            {
                Transform child = real.GetChild(i);

                Copy(child, Rest(rest, child, i), copy, map);
            }
        }

        /// The rest transform's child by index when the name matches, else by name.
        static Transform Rest(Transform rest, Transform child, int index)
        {
            if (rest == null) { return null; }

            // Matching by index first picks the right child among same-named siblings; when it
            // fails, Find returns a direct child by name, or null.
            if (index < rest.childCount && rest.GetChild(index).name == child.name)
            {
                return rest.GetChild(index);
            }

            return rest.Find(child.name);
        }

        /// Gives the copy the real transform's renderers; skinned meshes are rebound onto the
        /// bone copies so they do not skin against his live rig.
        static void Dress(Transform real, Transform copy, Dictionary<Transform, Transform> map)
        {
            // Inactive parts get a bare transform with no renderer, so hidden pieces of him stay
            // unseen on the double.
            if (!real.gameObject.activeInHierarchy) { return; }

            SkinnedMeshRenderer smr = real.GetComponent<SkinnedMeshRenderer>();

            if (smr != null && smr.enabled && smr.sharedMesh != null)
            {
                SkinnedMeshRenderer s = copy.gameObject.AddComponent<SkinnedMeshRenderer>();
                Transform[] bones = smr.bones;

                for (int i = 0; i < bones.Length; i++)
                {
                    // Each bone is remapped to its copy; bones outside the copied set become null.
                    bones[i] = bones[i] != null && map.TryGetValue(bones[i], out Transform t) ? t : null;
                }

                s.sharedMesh = smr.sharedMesh;
                s.bones = bones;
                s.rootBone = smr.rootBone != null && map.TryGetValue(smr.rootBone, out Transform root) ? root : null;
                s.localBounds = smr.localBounds;
                // The copy's bones move under the graph rather than with his rig, so its bounds
                // are recomputed every frame instead of trusting the stored ones.
                s.updateWhenOffscreen = true;
                s.quality = smr.quality;

                // Blend shape weights are copied once at build and are not kept in sync
                // afterwards.
                for (int i = 0; i < smr.sharedMesh.blendShapeCount; i++)
                {
                    s.SetBlendShapeWeight(i, smr.GetBlendShapeWeight(i));
                }

                Look(smr, s);
            }

            MeshFilter filter = real.GetComponent<MeshFilter>();
            MeshRenderer mr = real.GetComponent<MeshRenderer>();

            if (filter != null && mr != null && mr.enabled)
            {
                copy.gameObject.AddComponent<MeshFilter>().sharedMesh = filter.sharedMesh;
                Look(mr, copy.gameObject.AddComponent<MeshRenderer>());
            }
        }

        /// <summary>
        /// Copies how a renderer draws: its materials, shadow, probe and layer settings.
        /// </summary>
        static void Look(Renderer from, Renderer to)
        {
            to.sharedMaterials = from.sharedMaterials;
            to.shadowCastingMode = from.shadowCastingMode;
            to.receiveShadows = from.receiveShadows;
            to.lightProbeUsage = from.lightProbeUsage;
            to.reflectionProbeUsage = from.reflectionProbeUsage;
            to.renderingLayerMask = from.renderingLayerMask;

            // Per-renderer material properties are carried over too.
            if (from.HasPropertyBlock())
            {
                MaterialPropertyBlock block = new MaterialPropertyBlock();

                from.GetPropertyBlock(block);
                to.SetPropertyBlock(block);
            }
        }

        /// <summary>
        /// Depth-first search that checks the node itself first and returns the first name match in
        /// pre-order, or null.
        /// </summary>
        static Transform Named(Transform at, string name)
        {
            if (at.name == name) { return at; }

            for (int i = 0; i < at.childCount; i++)
            {
                Transform t = Named(at.GetChild(i), name);

                if (t != null) { return t; }
            }

            return null;
        }

        static bool Find()
        {
            // Uses the cached clip; otherwise it searches every loaded AnimationClip, including
            // ones not in the scene, and returns false when the clip isn't loaded.
            if (_clip != null) { return true; }

            foreach (AnimationClip c in Resources.FindObjectsOfTypeAll<AnimationClip>())
            {
                if (c != null && c.name == Clip)
                {
                    _clip = c;
                    return true;
                }
            }

            Plugin.Log.LogWarning("[FinalAscent] Watch: '" + Clip +
                                  "' not loaded - he will not salute visibly.");
            return false;
        }

        /// <summary>
        /// Ends the salute. The graph is destroyed before the double its output animates. Hidden is
        /// copied and cleared, so a new Begin can fill it while Reveal still holds the old
        /// renderers.
        /// </summary>
        static void Dismiss(bool poofed)
        {
            if (_run != null && _host != null) { _host.StopCoroutine(_run); }

            _run = null;

            if (_graph.IsValid()) { _graph.Destroy(); }

            if (_double != null) { Object.Destroy(_double); }

            _double = null;
            Bones.Clear();
            RestAt.Clear();
            RestTurn.Clear();
            From.Clear();

            if (Hidden.Count > 0)
            {
                List<Renderer> hidden = new List<Renderer>(Hidden);

                Hidden.Clear();

                // A poof keeps him hidden for a while; without a host or body to run that on, he
                // is shown at once.
                if (poofed && _host != null && _body != null)
                {
                    _host.StartCoroutine(Reveal(hidden, _body, _feetAt));
                }
                else
                {
                    Show(hidden);
                }
            }

            // Cleared last, because Reveal above takes the body as an argument.
            _body = null;
        }

        /// After a poof he stays hidden until he moves away from the spot or two seconds pass.
        static IEnumerator Reveal(List<Renderer> hidden, Character body, Vector3 spot)
        {
            // Shows him as soon as two seconds pass, he is 20 units or more from the spot, or his
            // character is destroyed.
            float until = Time.time + 2f;

            while (Time.time < until && body != null && Vector3.Distance(body.Center, spot) < 20f)
            {
                yield return null;
            }

            Show(hidden);
        }

        static void Show(List<Renderer> hidden)
        {
            for (int i = 0; i < hidden.Count; i++)
            {
                // Renderers destroyed meanwhile are skipped.
                if (hidden[i] != null) { hidden[i].enabled = true; }
            }
        }
    }
}
