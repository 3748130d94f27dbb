/*
 * Adjusts the camera and the local body each frame to size changes. LateUpdate reads how shrunk
 * and how grown the viewed character is. In order, it widens or narrows the field of view, scales
 * the near clip plane and fades in a depth-of-field blur while shrunk. For the local character it
 * hides head-area renderers while grown and every collected renderer in ball form, switching the
 * giant skin shader with the grown state. Camera values are applied as offsets from a base that is
 * re-read whenever other code changes them.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.Universal;

namespace TrueFinalAscent
{
    /// <summary>
    /// Order 900 makes this LateUpdate run after scripts with a lower execution order in the same
    /// frame.
    /// </summary>
    [DefaultExecutionOrder(900)]
    internal sealed class FinalAscentSizeLook : MonoBehaviour
    {
        private const float Wide = 12f;
        private const float Narrow = 8f;
        private const float Sharp = 8f;
        private const float Blurry = 29f;
        private const float Softest = 1.1f;
        private static FinalAscentSizeLook _instance;
        private Camera _cam;
        /// <summary>
        /// Field of view and near plane the camera has without this script's adjustment.
        /// </summary>
        private float _base;
        private float _baseNear;
        private Volume _volume;
        private DepthOfField _blur;
        private Character _who;
        private Renderer[] _skin;
        private bool[] _isHead;
        private bool _apart;
        private bool _balled;
        private Material _bones;
        /// <summary>
        /// Values written last frame; -1 means nothing written yet, so the current camera value
        /// becomes the base.
        /// </summary>
        private float _wrote = -1f;
        private float _wroteNear = -1f;

        internal static void Install()
        {
            if (_instance != null)
            {
                return;
            }
            GameObject holder = new GameObject("FA_SizeLook");
            DontDestroyOnLoad(holder);
            _instance = holder.AddComponent<FinalAscentSizeLook>();
            FinalAscentGiantSkin.Preload();
            FinalAscentNightShaders.Preload();
        }

        private void LateUpdate()
        {
            Character me = Character.localCharacter;
            Character viewer = FinalAscentViewer.Viewer;
            // With no viewer both amounts are 0, so the camera and blur return to their base
            // state.
            float small = viewer != null ? FinalAscentSizeBody.Shrunk(viewer) : 0f;
            float big = viewer != null ? FinalAscentSizeBody.Grown(viewer) : 0f;
            Angle(small, big);
            Clip(viewer);
            Blur(small);
            Body(me, me != null ? FinalAscentSizeBody.Grown(me) : 0f);
        }

        private void Angle(float small, float big)
        {
            if (_cam == null)
            {
                _cam = MainCamera.instance != null ? MainCamera.instance.GetComponent<Camera>() : null;
                _wrote = -1f;
                _wroteNear = -1f;
            }
            if (_cam == null)
            {
                return;
            }
            float now = _cam.fieldOfView;
            // A camera value different from last frame's write means other code set it, so it
            // becomes the new base; otherwise the base is kept and the offset is not stacked
            // twice.
            if (_wrote < 0f || Mathf.Abs(now - _wrote) > 0.01f)
            {
                _base = now;
            }
            // Example: base 70 with small 0.5 gives 76; base 70 with big 1 gives 62.
            float want = _base + Wide * small - Narrow * big;
            if (now != want)
            {
                _cam.fieldOfView = want;
            }
            _wrote = want;
        }

        private void Clip(Character me)
        {
            if (_cam == null)
            {
                return;
            }
            float now = _cam.nearClipPlane;
            if (_wroteNear < 0f || Mathf.Abs(now - _wroteNear) > 0.0001f)
            {
                _baseNear = now;
            }
            // The size factor scales the near plane, clamped to 0.1–6 times its base; base 0.3
            // with factor 0.25 gives 0.075.
            float factor = me != null && FinalAscentSizeBody.Any ? FinalAscentSizeBody.FactorOf(me) : 1f;
            float want = _baseNear * Mathf.Clamp(factor, 0.1f, 6f);
            if (now != want)
            {
                _cam.nearClipPlane = want;
            }
            _wroteNear = want;
        }

        private void Blur(float small)
        {
            if (small <= 0.001f)
            {
                // The volume is kept at zero weight rather than removed, so it can be reused.
                if (_volume != null && _volume.weight > 0f)
                {
                    _volume.weight = 0f;
                }
                return;
            }
            if (_volume == null)
            {
                VolumeProfile profile = ScriptableObject.CreateInstance<VolumeProfile>();
                _blur = profile.Add<DepthOfField>(true);
                _blur.mode.overrideState = true;
                _blur.mode.value = DepthOfFieldMode.Gaussian;
                _blur.gaussianStart.overrideState = true;
                _blur.gaussianStart.value = Sharp;
                _blur.gaussianEnd.overrideState = true;
                _blur.gaussianEnd.value = Blurry;
                _blur.gaussianMaxRadius.overrideState = true;
                _blur.gaussianMaxRadius.value = Softest;
                _blur.highQualitySampling.overrideState = true;
                _blur.highQualitySampling.value = false;
                GameObject holder = new GameObject("FA_SizeBlur");
                holder.transform.SetParent(transform, false);
                // Without the game's post-processing volume the holder is discarded and creation
                // is retried on a later frame.
                PostHandler post = FindFirstObjectByType<PostHandler>();
                if (post == null || post.volume == null)
                {
                    Destroy(holder);
                    return;
                }
                // Shares the layer of the game's post volume and takes priority 900 over it.
                holder.layer = post.volume.gameObject.layer;
                _volume = holder.AddComponent<Volume>();
                _volume.isGlobal = true;
                _volume.priority = 900f;
                _volume.sharedProfile = profile;
            }
            if (_blur != null)
            {
                // The blur band moves closer as the character shrinks: small 0 gives 24–87, small
                // 0.5 gives 16–58 and small 1 gives 8–29.
                _blur.gaussianStart.value = Mathf.Lerp(24f, Sharp, small);
                _blur.gaussianEnd.value = Mathf.Lerp(87f, Blurry, small);
            }
            // Weight equals the shrink amount, so the effect fades in with it.
            _volume.weight = small;
        }

        private void Body(Character me, float big)
        {
            // The grown view needs more than a quarter of full growth and a character that is
            // neither fully passed out nor dead.
            bool apart = big > 0.25f && me != null && me.refs != null && me.refs.hideTheBody != null && !me.data.fullyPassedOut && !me.data.dead;
            // Nothing to do if the head is neither hidden now nor was hidden last frame, and no ball
            // hid the body last frame.
            if (!apart && !_apart && !_balled)
            {
                return;
            }
            if (me == null || me.refs == null || me.refs.hideTheBody == null)
            {
                return;
            }
            Renderer skeleton = Skeleton(me);
            Material bones = skeleton != null ? skeleton.sharedMaterial : null;
            // When the character or skeleton material changes, any worn giant skin is taken off
            // and _apart cleared, so Wear reapplies to the new list this same frame if still
            // grown.
            if (_skin == null || _who != me || bones != _bones)
            {
                if (_apart)
                {
                    FinalAscentGiantSkin.Undress();
                    _apart = false;
                }
                _who = me;
                _bones = bones;
                _skin = Skin(me.refs.hideTheBody, skeleton, out _isHead);
            }
            bool ball = FinalAscentBallBody.IsBall(me);
            for (int i = 0; i < _skin.Length; i++)
            {
                if (_skin[i] != null)
                {
                    // Ball form hides every collected renderer; otherwise only head-flagged ones
                    // are hidden while grown, and all others are switched back on.
                    _skin[i].forceRenderingOff = ball || apart && _isHead != null && _isHead[i];
                }
            }
            // The shader is changed only when the grown state flips.
            if (apart != _apart)
            {
                FinalAscentGiantSkin.Wear(_skin, apart);
            }
            _apart = apart;
            // Remembering the ball state forces one more pass after the ball ends, which shows the
            // hidden renderers again.
            _balled = ball;
            _bones = skeleton != null ? skeleton.sharedMaterial : null;
        }

        /// <summary>
        /// Builds the renderers to manage plus a parallel head flag: body, skeleton and costumes
        /// are not head, while head, sash, medal, every face child (inactive included) and hats
        /// are.
        /// </summary>
        private static Renderer[] Skin(HideTheBody hide, Renderer skeleton, out bool[] head)
        {
            List<Renderer> all = new List<Renderer>();
            List<bool> up = new List<bool>();
            Add(all, up, hide.body, false);
            Add(all, up, skeleton, false);
            Add(all, up, hide.headRend, true);
            Add(all, up, hide.sash, true);
            Add(all, up, hide.medal, true);
            if (hide.costumes != null)
            {
                for (int i = 0; i < hide.costumes.Length; i++)
                {
                    Add(all, up, hide.costumes[i], false);
                }
            }
            if (hide.face != null)
            {
                foreach (Renderer one in hide.face.GetComponentsInChildren<Renderer>(true))
                {
                    Add(all, up, one, true);
                }
            }
            if (hide.refs != null && hide.refs.playerHats != null)
            {
                for (int i = 0; i < hide.refs.playerHats.Length; i++)
                {
                    Add(all, up, hide.refs.playerHats[i], true);
                }
            }
            head = up.ToArray();
            return all.ToArray();
        }

        private static Renderer Skeleton(Character me)
        {
            // A skeleton renderer counts only when the character is a skeleton and the renderer is
            // active in the hierarchy; otherwise null.
            if (me.data == null || !me.data.isSkeleton || me.refs.customization == null || me.refs.customization.refs == null)
            {
                return null;
            }
            Renderer skeleton = me.refs.customization.refs.skeletonRenderer;
            if (skeleton == null || !skeleton.gameObject.activeInHierarchy)
            {
                return null;
            }
            return skeleton;
        }

        private static void Add(List<Renderer> all, List<bool> up, Renderer one, bool head)
        {
            // Duplicates are skipped, so a renderer reached twice keeps the head flag of its first
            // addition.
            if (one != null && !all.Contains(one))
            {
                all.Add(one);
                up.Add(head);
            }
        }
    }
}
