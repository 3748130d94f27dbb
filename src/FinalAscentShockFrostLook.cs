/*
 * Runs the freeze's visuals for a single camera. When the frost phase leaves Off, it loads the
 * frost shaders from an asset bundle and creates one persistent host with screen and rim
 * components. Each LateUpdate it pushes the frost globals and keeps a sheet quad just past the
 * main camera's near plane. About every half second it gathers renderers of nearby characters,
 * their held items, tracked creatures and qualifying items. When that camera begins rendering, a
 * command buffer draws them with mask materials into a single-channel texture that the shaders
 * read as a global. Before the freeze, PreloadStep loads the bundle step by step and RehearseStep
 * draws each material and new mesh vertex layout once at near-zero size; Stop undoes the camera
 * changes and zeroes the globals.
 */
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using Photon.Pun;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.Universal;

namespace TrueFinalAscent;

// The Flash Freeze look. A frost sheet sits in front of the eye. Beside it is a
// mask of the living figures, creatures and items near the eye, which the sheet
// reads. The frost shaders are loaded and rehearsed from their bundle.
internal sealed class FinalAscentShockFrostLook : MonoBehaviour
{
    // --- the one eyepiece's freeze ----------------------------------------------
    private const string Tag = "[FinalAscent] Flash Freeze:";
    /// <summary>
    /// Looked up beside the plugin assembly by BundlePath, not in the game's data folders.
    /// </summary>
    private const string BundleFile = "truefinalascent.frost.bundle";
    /// <summary>
    /// These names are compared exactly with each shader's name in Load; a shader that matches none
    /// is ignored, and a name that nothing matches is logged as MISSING.
    /// </summary>
    private const string WorldShaderName = "TrueFinalAscent/Frost";
    private const string SheetShaderName = "TrueFinalAscent/FrostSheet";
    private const string MaskShaderName = "TrueFinalAscent/FrostMask";
    private const string ShellShaderName = "TrueFinalAscent/FrostShell";
    private const string ColdShaderName = "TrueFinalAscent/FrostCold";
    private const string FallShaderName = "TrueFinalAscent/FrostFall";
    private const string CometShaderName = "TrueFinalAscent/FrostComet";

    // The ghost radii: ordinary figures and giants.
    private const float GhostRadius = 1f;
    /// <summary>
    /// Written into the body and giant mask materials as _GhostRadius and _GhostFade. The giant
    /// pair is chosen when a figure renderer's shader is named GiantBodyShader.
    /// </summary>
    private const float GhostFade = 0.2f;
    private const float GiantGhostRadius = 3f;
    private const float GiantGhostFade = 0.6f;
    /// <summary>
    /// Compared with the shader name of a figure renderer's sharedMaterial in Add to pick the giant
    /// mask material.
    /// </summary>
    private const string GiantBodyShader = "W/Character_Giant";

    // The thaw reach (world units) and the everywhere override.
    private const float FrontReach = 600f;
    /// <summary>
    /// Sent as the front value once Front01 reaches 1. Below that the front is FrontReach times
    /// Front01 squared, so 0.5 gives 600 × 0.25 = 150.
    /// </summary>
    private const float Everywhere = 1e6f;

    // The mask pass's budget in draw calls; each submesh is its own call.
    private const int MaskBudget = 150;

    // --- the mask ----------------------------------------------------------------
    // How far out the cast is gathered.
    private const float MaskReach = 90f;

    // How often the cast is gathered again, in seconds.
    private const float MaskRefresh = 0.5f;

    // The most submeshes drawn per renderer.
    private const int MaskSubs = 4;

    /// <summary>
    /// Guards Listen so the phase and prepare events are subscribed only once per process.
    /// </summary>
    private static bool _listening;
    /// <summary>
    /// Set at the very start of Load, before any failure can occur, so a missing or unreadable
    /// bundle is tried only once and never retried.
    /// </summary>
    private static bool _loaded;
    /// <summary>
    /// Static, so the loaded shaders and materials outlive any single host instance. The plain mask
    /// material serves creatures and items; the body and giant copies differ only in their ghost
    /// settings.
    /// </summary>
    private static Shader _worldShader;
    private static Shader _maskShader;
    private static Material _worldMat;
    private static Material _maskMat;
    private static Material _maskBody;
    private static Material _maskGiant;

    /// <summary>
    /// The one host, created lazily in OnPhase and kept across scene loads; later phase changes
    /// reuse it rather than make another.
    /// </summary>
    private static FinalAscentShockFrostLook _instance;

    // ----------------------------- the overlay ---------------------------------
    private FinalAscentShockFrostScreen _screen;
    private FinalAscentShockFrostRim _rim;

    // ---------------------------------- state ----------------------------------
    private Camera _eye;
    /// <summary>
    /// The tracked camera's URP data and the depth and color options it had before being forced On;
    /// ReleaseCamera puts them back.
    /// </summary>
    private UniversalAdditionalCameraData _eyeData;
    private CameraOverrideOption _depthWas;
    private CameraOverrideOption _colorWas;
    /// <summary>
    /// Sheet quad parented to the tracked camera; it is hidden, not destroyed, when the freeze
    /// stops.
    /// </summary>
    private GameObject _quad;
    /// <summary>
    /// True while OnBegin and OnEnd are attached to the render pipeline events; it keeps them from
    /// being added twice or removed when absent.
    /// </summary>
    private bool _hooked;
    /// <summary>
    /// One-shot log flags, cleared in Begin so each freeze logs its sheet line and state line once.
    /// </summary>
    private bool _toldSheet;
    private bool _toldState;

    // --------------------------------- the thaw --------------------------------
    private RenderTexture _mask;
    /// <summary>
    /// Reused on every camera begin and cleared after each execution.
    /// </summary>
    private CommandBuffer _cmd;
    /// <summary>
    /// Number of leading _held entries filled by the current gather; entries past it are pooled for
    /// reuse.
    /// </summary>
    private int _heldCount;
    /// <summary>
    /// Draw calls issued by the last mask pass, kept only for the state report.
    /// </summary>
    private int _drawn;
    /// <summary>
    /// Time of the next Gather. Begin sets it to 0, so the first frame of a freeze gathers at once.
    /// </summary>
    private float _nextMask;

    // --------------------------------- the look --------------------------------
    private static MaterialPropertyBlock _dressBlock;

    // ------------------------------ the rehearsal ------------------------------
    private static AssetBundleCreateRequest _bundleAsk;
    private static AssetBundleRequest _shaderAsk;
    private static float _askedAt;
    /// <summary>
    /// Cap on distinct vertex layouts rehearsed for each of the shell and mask sets. The second
    /// constant is the number of items scanned per rehearsal step.
    /// </summary>
    private const int MostLayouts = 16;
    private const int ItemsPerStep = 24;
    /// <summary>
    /// Rehearsal step: cues 0 to 3 stage the fixed materials one per call, and any later value
    /// moves on to mesh layouts.
    /// </summary>
    private static int _cue;
    /// <summary>
    /// Wraps over Item.ALL_ITEMS. _quietItems counts items scanned since a new layout was staged;
    /// once it reaches the item count, the layout search is treated as done.
    /// </summary>
    private static int _itemCursor;
    private static int _rehearsedDraws;
    private static bool _toldRehearsal;
    /// <summary>
    /// Rehearsal resources: the built-in quad mesh, a zero-thickness shell copy, and a 4×4 target
    /// with its own command buffer for mask staging.
    /// </summary>
    private static Mesh _builtinQuad;
    private static Material _shellCopy;
    private static RenderTexture _stageTarget;
    private static CommandBuffer _stageCmd;
    private static int _quietItems;

    /// <summary>
    /// Property IDs cached once. Each name must match the property the shaders declare, or the set
    /// calls have no effect.
    /// </summary>
    private static readonly int StrengthId = Shader.PropertyToID("_TfaFrostStrength");
    private static readonly int ShatterId = Shader.PropertyToID("_TfaFrostShatter");
    private static readonly int FrontId = Shader.PropertyToID("_TfaFrostFront");
    private static readonly int CrackId = Shader.PropertyToID("_TfaFrostCrack");
    private static readonly int NowId = Shader.PropertyToID("_TfaFrostNow");
    private static readonly int MaskId = Shader.PropertyToID("_TfaFrostMask");
    private static readonly int MaskOnId = Shader.PropertyToID("_TfaFrostMaskOn");
    private static readonly int MaskTexelId = Shader.PropertyToID("_TfaFrostMaskTexel");
    private static readonly int ViewId = Shader.PropertyToID("_TfaFrostView");
    private static readonly int CamToWorldId = Shader.PropertyToID("_TfaFrostCamToWorld");
    private static readonly int WorldToCamId = Shader.PropertyToID("_TfaFrostWorldToCam");
    private static readonly int EyeId = Shader.PropertyToID("_TfaFrostEye");
    private static readonly int GhostId = Shader.PropertyToID("_GhostRadius");
    private static readonly int GhostFadeId = Shader.PropertyToID("_GhostFade");
    private static readonly int LavaId = Shader.PropertyToID("_Lava");

    /// <summary>
    /// Layout hashes already rehearsed for the shell and mask sets. MeshesSeen stops a mesh from
    /// being retried for the shell, and StageFound is scratch for the staging searches.
    /// </summary>
    private static readonly HashSet<int> ShellLayouts = new();
    private static readonly HashSet<int> MaskLayouts = new();
    private static readonly HashSet<Mesh> MeshesSeen = new();
    private static readonly List<Renderer> StageFound = new();

    // The looks each figure is holding, drawn whether or not they are in view.
    private sealed class Hold
    {
        /// <summary>
        /// Figure and Item are compared with the figure's current item on every camera begin; a
        /// mismatch rebuilds Looks.
        /// </summary>
        public Character Figure;
        public Item Item;
        /// <summary>
        /// Readonly and cleared in place, so pooled holds keep their list capacity.
        /// </summary>
        public readonly List<Drawn> Looks = new();
    }

    /// <summary>
    /// One mask entry: a renderer, how many of its submeshes to draw (1 to MaskSubs), and which
    /// mask material to use.
    /// </summary>
    private struct Drawn
    {
        public Renderer Renderer;
        public int Subs;
        public Material Look;
    }

    /// <summary>
    /// Gathered figures, creatures and loose items; Draw skips any that the camera is not currently
    /// rendering.
    /// </summary>
    private readonly List<Drawn> _living = new();
    /// <summary>
    /// Pool of holds. Only the first _heldCount entries are valid; the rest hold cleared data.
    /// </summary>
    private readonly List<Hold> _held = new();
    /// <summary>
    /// Items already in a figure's hands. Gather skips them in the loose-item pass so they are not
    /// added twice.
    /// </summary>
    private readonly HashSet<Item> _heldItems = new();
    /// <summary>
    /// Renderers already added this gather through calls with once true. This stops a renderer
    /// reached from two roots from being drawn twice.
    /// </summary>
    private readonly HashSet<Renderer> _seen = new();
    /// <summary>
    /// Scratch list for GetComponentsInChildren, cleared after each Add.
    /// </summary>
    private readonly List<Renderer> _found = new();

    /// <summary>
    /// Null until World or RehearseStep first creates it from the world shader.
    /// </summary>
    internal static Material WorldMaterial => _worldMat;

    internal static bool Loaded => _loaded;

    /// <summary>
    /// Wires the frost state's events to this class. It must be called before any phase change for
    /// the look to appear.
    /// </summary>
    internal static void Listen()
    {
        if (_listening)
        {
            return;
        }
        _listening = true;
        FinalAscentShockFrost.PhaseChanged += OnPhase;
        FinalAscentShockFrost.Preparing += OnPreparing;
    }

    /// <summary>
    /// Sets _Lava to 1 or 0 in the renderer's property block and keeps the block's other values,
    /// because it reads the block before writing. It does nothing when the sheet material was not
    /// loaded.
    /// </summary>
    internal static void Dress(Renderer look, bool lava)
    {
        if (look == null || FinalAscentShockFrost.SheetMaterial == null)
        {
            return;
        }
        MaterialPropertyBlock block = _dressBlock ??= new MaterialPropertyBlock();
        look.GetPropertyBlock(block);
        block.SetFloat(LavaId, lava ? 1f : 0f);
        look.SetPropertyBlock(block);
    }

    /// <summary>
    /// Only the start of preparation triggers the async preload; an end signal is ignored.
    /// </summary>
    private static void OnPreparing(bool on)
    {
        if (on)
        {
            Preload();
        }
    }

    /// <summary>
    /// Off stops the running host, if one exists. Any other phase loads synchronously (a no-op once
    /// loaded), creates the host on first use, and calls Begin only when coming from Off or when
    /// the host is disabled. Moving between active phases therefore does not restart the screen.
    /// The opening flash plays only when entering Intro and not as a late joiner.
    /// </summary>
    private static void OnPhase(FrostPhase from, FrostPhase to)
    {
        if (to == FrostPhase.Off)
        {
            if (_instance != null)
            {
                _instance.Stop();
            }
            return;
        }
        Load();
        if (_instance == null)
        {
            GameObject host = new GameObject("FA_ShockFrostLook");
            DontDestroyOnLoad(host);
            _instance = host.AddComponent<FinalAscentShockFrostLook>();
            _instance._screen = host.AddComponent<FinalAscentShockFrostScreen>();
            _instance._rim = host.AddComponent<FinalAscentShockFrostRim>();
        }
        if (from == FrostPhase.Off || !_instance.enabled)
        {
            _instance.Begin(to == FrostPhase.Intro && !FinalAscentShockFrost.LateJoin);
        }
    }

    /// <summary>
    /// Re-enabling the component is what lets LateUpdate run again after Stop disabled it.
    /// </summary>
    private void Begin(bool flash)
    {
        enabled = true;
        _screen.Begin(flash);
        _rim.Begin();
        FinalAscentShockFrostCold.Begin();
        _nextMask = 0f;
        _toldSheet = false;
        _toldState = false;
    }

    /// <summary>
    /// The camera is released before the render hooks are removed and the globals zeroed. Zeroing
    /// MaskOn and the strengths makes shaders that still read them see no frost, and the mask
    /// texture is freed because Begin does not reuse it.
    /// </summary>
    private void Stop()
    {
        FinalAscentShockFrostCold.Release();
        ReleaseCamera();
        if (_quad != null)
        {
            _quad.SetActive(false);
        }
        Unhook();
        Shader.SetGlobalFloat(StrengthId, 0f);
        Shader.SetGlobalFloat(ShatterId, 0f);
        Shader.SetGlobalFloat(CrackId, 0f);
        Shader.SetGlobalFloat(FrontId, 0f);
        Shader.SetGlobalFloat(MaskOnId, 0f);
        if (_mask != null)
        {
            _mask.Release();
            Destroy(_mask);
            _mask = null;
        }
        _living.Clear();
        ClearHeld();
        _heldItems.Clear();
        _drawn = 0;
        FinalAscentShockFrostLiving.Prune();
        _screen.Stop();
        _rim.Stop();
        enabled = false;
    }

    /// <summary>
    /// Detaches from global events and restores the camera if the host is destroyed while still
    /// hooked.
    /// </summary>
    private void OnDestroy()
    {
        FinalAscentShockFrostCold.Release();
        Unhook();
        ReleaseCamera();
    }

    private void Unhook()
    {
        if (_hooked)
        {
            RenderPipelineManager.beginCameraRendering -= OnBegin;
            RenderPipelineManager.endCameraRendering -= OnEnd;
            _hooked = false;
        }
    }

    /// <summary>
    /// Does nothing while the freeze is off. Otherwise the frame's cost is timed under probe slot
    /// 1, the same slot as the camera-begin work.
    /// </summary>
    private void LateUpdate()
    {
        if (!FinalAscentShockFrost.On)
        {
            return;
        }
        long started = FinalAscentShockFrostProbe.Now;
        Frame();
        FinalAscentShockFrostProbe.Add(1, started);
    }

    /// <summary>
    /// Pushes the per-frame globals, then updates the sheet, cold pass and report only if the world
    /// shader loaded; the rim runs either way.
    /// </summary>
    private void Frame()
    {
        float strength = FinalAscentShockFrost.Strength01;
        float front = FinalAscentShockFrost.Front01;
        float shatter = FinalAscentShockFrost.Shatter01;
        // While shattering, the strength global holds ThawFrom instead of the live strength, so
        // the frost breaks from a fixed level.
        Shader.SetGlobalFloat(StrengthId, shatter > 0f ? FinalAscentShockFrost.ThawFrom : strength);
        Shader.SetGlobalFloat(ShatterId, shatter);
        Shader.SetGlobalFloat(FrontId, front >= 1f ? Everywhere : FrontReach * front * front);
        Shader.SetGlobalFloat(CrackId, FinalAscentShockFrost.Crack01);
        Shader.SetGlobalFloat(NowId, Time.time);
        FinalAscentShockFrostCold.Tick();
        Camera eye = Eye();
        // Without the world shader, the sheet, the cold frame and the report are all skipped; only
        // the rim still draws.
        if (_worldShader != null)
        {
            World(eye, strength);
            FinalAscentShockFrostCold.Frame(eye, _quad != null ? _quad.transform : null);
            Report(eye);
        }
        _rim.Frame(eye);
    }

    /// <summary>
    /// Builds the sheet quad once, re-targets it when the camera changes, and sizes it each frame.
    /// It also triggers the throttled Gather.
    /// </summary>
    private void World(Camera eye, float strength)
    {
        if (eye == null)
        {
            return;
        }
        if (_quad == null)
        {
            // The primitive's collider is destroyed so the sheet cannot block physics in front of
            // the camera.
            _quad = GameObject.CreatePrimitive(PrimitiveType.Quad);
            _quad.name = "FA_ShockFrostSheet";
            Destroy(_quad.GetComponent<Collider>());
            if (_worldMat == null)
            {
                _worldMat = new Material(_worldShader) { name = "FA_ShockFrostWorld", hideFlags = HideFlags.DontUnloadUnusedAsset };
            }
            Renderer sheet = _quad.GetComponent<MeshRenderer>();
            sheet.sharedMaterial = _worldMat;
            sheet.shadowCastingMode = ShadowCastingMode.Off;
            sheet.receiveShadows = false;
            sheet.lightProbeUsage = LightProbeUsage.Off;
            sheet.reflectionProbeUsage = ReflectionProbeUsage.Off;
            // Clearing _eye forces the camera set-up below to run for the new quad.
            _eye = null;
        }
        if (_eye != eye)
        {
            // The previous camera's options are restored before the new one is taken. Depth and
            // color textures are then forced on, since Report reads _CameraDepthTexture and
            // _CameraOpaqueTexture.
            ReleaseCamera();
            _eye = eye;
            _eyeData = eye.GetUniversalAdditionalCameraData();
            if (_eyeData != null)
            {
                _depthWas = _eyeData.requiresDepthOption;
                _colorWas = _eyeData.requiresColorOption;
                _eyeData.requiresDepthOption = CameraOverrideOption.On;
                _eyeData.requiresColorOption = CameraOverrideOption.On;
            }
            _quad.transform.SetParent(eye.transform, false);
            // Puts the quad on a layer the camera renders (see Visible), or the sheet would be
            // culled.
            _quad.layer = Visible(eye);
        }
        if (!_hooked)
        {
            RenderPipelineManager.beginCameraRendering += OnBegin;
            RenderPipelineManager.endCameraRendering += OnEnd;
            _hooked = true;
        }
        // The sheet hides when the strength is negligible or when FinalAscentFlood.Under is 0.5 or
        // more.
        bool show = strength > 0.001f && FinalAscentFlood.Under < 0.5f;
        if (_quad.activeSelf != show)
        {
            _quad.SetActive(show);
        }
        if (!show)
        {
            return;
        }
        if (!_toldSheet)
        {
            _toldSheet = true;
            Plugin.Log.LogInfo(string.Format("{0} frost sheet on '{1}' (mask {2}, late join {3}).", Tag, eye.name, _maskMat != null ? "on" : "off", FinalAscentShockFrost.LateJoin));
        }
        // The quad sits 0.02 past the near plane. 2.4 × d × tan(fov/2) is 1.2 times the frustum
        // height at that depth. For example, near 0.3 and fov 60 give d 0.32, a frustum height of
        // 0.37 and a size of 0.44.
        float distance = eye.nearClipPlane + 0.02f;
        float size = 2.4f * distance * Mathf.Tan(eye.fieldOfView * 0.5f * Mathf.Deg2Rad);
        _quad.transform.localPosition = new Vector3(0f, 0f, distance);
        _quad.transform.localRotation = Quaternion.identity;
        _quad.transform.localScale = new Vector3(size * eye.aspect, size, 1f);
        // Gather runs at most every MaskRefresh seconds, while the mask itself is redrawn every
        // frame from the gathered lists.
        if (Time.time >= _nextMask)
        {
            _nextMask = Time.time + MaskRefresh;
            Gather(eye.transform.position);
        }
    }

    /// <summary>
    /// Logs a single state line per freeze, and only once the Frozen phase is reached with a camera
    /// present.
    /// </summary>
    private void Report(Camera eye)
    {
        if (_toldState || eye == null || FinalAscentShockFrost.Phase != FrostPhase.Frozen)
        {
            return;
        }
        _toldState = true;
        Texture depth = Shader.GetGlobalTexture("_CameraDepthTexture");
        Texture color = Shader.GetGlobalTexture("_CameraOpaqueTexture");
        // Counts only holds whose figure currently has an item in hand.
        int heldItems = 0;
        for (int i = 0; i < _heldCount; i++)
        {
            if (_held[i].Item != null)
            {
                heldItems++;
            }
        }
        string target = _mask != null ? string.Format("{0}x{1}", _mask.width, _mask.height) : "none";
        Plugin.Log.LogInfo(
            string.Format("{0} sheet state: camera at {1:F0}, MAXFOG {2:F0}, ", Tag, eye.transform.position, Shader.GetGlobalFloat("MAXFOG"))
            + string.Format("USEFOG {0:F1}, depth '{1}', color '{2}', ", Shader.GetGlobalFloat("USEFOG"), depth != null ? depth.name : "none", color != null ? color.name : "none")
            + string.Format("strength {0:F2}, mask {1} renderers + {2} held items, {3} draws, ", FinalAscentShockFrost.Strength01, _living.Count, heldItems, _drawn)
            + string.Format("mask target {0} (view {1}x{2}), cold {3:F2}, ", target, eye.pixelWidth, eye.pixelHeight, Shader.GetGlobalFloat("_TfaFrostCold"))
            + string.Format("thaw zones {0:F0}.", Shader.GetGlobalFloat("_TfaThawCount")));
    }

    /// <summary>
    /// Each option is restored only if it is still On, so a value changed elsewhere in the meantime
    /// is kept.
    /// </summary>
    private void ReleaseCamera()
    {
        if (_eyeData != null)
        {
            if (_eyeData.requiresDepthOption == CameraOverrideOption.On)
            {
                _eyeData.requiresDepthOption = _depthWas;
            }
            if (_eyeData.requiresColorOption == CameraOverrideOption.On)
            {
                _eyeData.requiresColorOption = _colorWas;
            }
        }
        _eyeData = null;
        _eye = null;
    }

    /// <summary>
    /// The pipeline event fires for every camera; only the tracked camera does work, timed under
    /// probe slot 1.
    /// </summary>
    private void OnBegin(ScriptableRenderContext context, Camera cam)
    {
        if (cam == null || cam != _eye)
        {
            return;
        }
        long started = FinalAscentShockFrostProbe.Now;
        CameraBegins(context, cam);
        FinalAscentShockFrostProbe.Add(1, started);
    }

    /// <summary>
    /// Publishes the camera's matrices and position, then draws the gathered cast into the mask.
    /// The mask stays off when there is no mask material or nothing was gathered.
    /// </summary>
    private void CameraBegins(ScriptableRenderContext context, Camera cam)
    {
        Matrix4x4 projection = cam.projectionMatrix;
        // For a symmetric perspective, m11 is 1/tan(fov/2), so this vector holds tan(fov/2) times
        // the aspect and tan(fov/2).
        Shader.SetGlobalVector(ViewId, new Vector4(1f / projection.m00, 1f / projection.m11, 0f, 0f));
        Shader.SetGlobalMatrix(CamToWorldId, cam.cameraToWorldMatrix);
        Shader.SetGlobalMatrix(WorldToCamId, cam.worldToCameraMatrix);
        Shader.SetGlobalVector(EyeId, cam.transform.position);
        FinalAscentShockFrostCold.BeginCamera();
        if (_maskMat == null || (_living.Count == 0 && _heldCount == 0))
        {
            Shader.SetGlobalFloat(MaskOnId, 0f);
            _drawn = 0;
            return;
        }
        // The mask follows URP's render scale, so a 1920×1080 view at 0.75 gives a 1440×810 mask,
        // and never less than 1×1.
        UniversalRenderPipelineAsset pipeline = UniversalRenderPipeline.asset;
        float scale = pipeline != null ? pipeline.renderScale : 1f;
        int width = Mathf.Max(1, (int)(cam.pixelWidth * scale));
        int height = Mathf.Max(1, (int)(cam.pixelHeight * scale));
        // The texture is rebuilt only when its size changes. The texture and texel globals are set
        // only then, because they keep pointing at the same object otherwise.
        if (_mask == null || _mask.width != width || _mask.height != height)
        {
            if (_mask != null)
            {
                _mask.Release();
                Destroy(_mask);
            }
            // A single-channel half-float target, with float as the fallback, plus a 16-bit depth
            // buffer so the cast is depth-tested among itself.
            RenderTextureFormat format = SystemInfo.SupportsRenderTextureFormat(RenderTextureFormat.RHalf) ? RenderTextureFormat.RHalf : RenderTextureFormat.RFloat;
            _mask = new RenderTexture(width, height, 16, format)
            {
                name = "FA_ShockFrostMask",
                filterMode = FilterMode.Point,
                wrapMode = TextureWrapMode.Clamp
            };
            _mask.Create();
            Shader.SetGlobalTexture(MaskId, _mask);
            Shader.SetGlobalVector(MaskTexelId, new Vector4(1f / width, 1f / height, width, height));
        }
        _cmd ??= new CommandBuffer { name = "FA_ShockFrostMask" };
        _cmd.Clear();
        _cmd.SetRenderTarget(_mask);
        _cmd.ClearRenderTarget(true, true, Color.clear);
        // The true flag asks for the projection used when rendering into a texture, matching the
        // target set above.
        _cmd.SetViewProjectionMatrices(cam.worldToCameraMatrix, GL.GetGPUProjectionMatrix(projection, true));
        int calls = 0;
        // Holds are drawn first, so when the MaskBudget of draw calls runs out it is the living
        // list that is cut short.
        for (int i = 0; i < _heldCount && calls < MaskBudget; i++)
        {
            Hold hold = _held[i];
            Character figure = hold.Figure;
            // The item is re-read every render, so a switched item shows without waiting for
            // Gather. A dead or missing figure counts as holding nothing. The rebuild passes once
            // false, so _seen cannot block it.
            Item item = figure != null && figure.data != null && !figure.data.dead ? figure.data.currentItem : null;
            if (item != hold.Item)
            {
                hold.Item = item;
                hold.Looks.Clear();
                if (item != null)
                {
                    Add(item.gameObject, false, hold.Looks, false);
                }
            }
            calls = Draw(hold.Looks, calls, false);
        }
        // The living list goes after the holds and is drawn only for renderers the camera
        // currently sees.
        calls = Draw(_living, calls, true);
        _drawn = calls;
        // Executed right away on this camera's context so the mask is ready before the frame's own
        // passes, then cleared for the next camera begin.
        context.ExecuteCommandBuffer(_cmd);
        _cmd.Clear();
        Shader.SetGlobalFloat(MaskOnId, 1f);
    }

    /// <summary>
    /// Returns the running call count. Each submesh costs one call, and a renderer can be cut off
    /// mid-way: at 148 calls, a four-submesh renderer draws submeshes 0 and 1 and then stops at
    /// 150.
    /// </summary>
    private int Draw(List<Drawn> looks, int calls, bool visibleOnly)
    {
        for (int i = 0; i < looks.Count && calls < MaskBudget; i++)
        {
            Drawn drawn = looks[i];
            Renderer renderer = drawn.Renderer;
            if (renderer == null || !renderer.enabled)
            {
                continue;
            }
            if (visibleOnly && !renderer.isVisible)
            {
                continue;
            }
            if (!renderer.gameObject.activeInHierarchy)
            {
                continue;
            }
            for (int sub = 0; sub < drawn.Subs && calls < MaskBudget; calls++, sub++)
            {
                _cmd.DrawRenderer(renderer, drawn.Look, sub, 0);
            }
        }
        return calls;
    }

    /// <summary>
    /// Pairs with BeginCamera in CameraBegins for the tracked camera only.
    /// </summary>
    private void OnEnd(ScriptableRenderContext context, Camera cam)
    {
        if (cam != null && cam == _eye)
        {
            FinalAscentShockFrostCold.EndCamera();
        }
    }

    /// <summary>
    /// Rebuilds every list from scratch around the given point. With no mask material the lists
    /// stay empty, and CameraBegins then turns the mask off.
    /// </summary>
    private void Gather(Vector3 at)
    {
        _living.Clear();
        _seen.Clear();
        _heldItems.Clear();
        ClearHeld();
        if (_maskMat == null)
        {
            return;
        }
        // Distances are compared squared, so 90 units becomes 8100.
        float reach = MaskReach * MaskReach;
        // The watched figure is the observed character or, failing that, the local one. It is
        // included at any distance as long as it is alive.
        Character watched = Character.observedCharacter != null ? Character.observedCharacter : Character.localCharacter;
        if (watched != null && watched.data != null && !watched.data.dead)
        {
            Figure(watched);
        }
        foreach (Character other in Character.AllCharacters)
        {
            // Other figures count only when alive, within reach and not held by a creature.
            if (other != null && other != watched && other.data != null && !other.data.dead && !FinalAscentShockFrostCreatures.HoldingFigure(other))
            {
                if ((other.Center - at).sqrMagnitude <= reach)
                {
                    Figure(other);
                }
            }
        }
        // Tracked creatures of every kind that are active, not holding something and within reach.
        for (int kind = 0; kind < FinalAscentShockFrostLiving.KindCount; kind++)
        {
            List<Component> creatures = FinalAscentShockFrostLiving.Of(kind);
            for (int i = 0; i < creatures.Count; i++)
            {
                Component creature = creatures[i];
                if (creature != null && creature.gameObject.activeInHierarchy && !FinalAscentShockFrostCreatures.Holding(creature))
                {
                    if ((creature.transform.position - at).sqrMagnitude <= reach)
                    {
                        Add(creature.gameObject, false, _living, true);
                    }
                }
            }
        }
        // Items not lying on the ground are always added. Ground items are added only after the
        // Intro, and then only when not a backpack, not frozen by view ID (an item with no view
        // counts as not frozen) and not held by a creature.
        bool pastIntro = FinalAscentShockFrost.Phase != FrostPhase.Intro;
        foreach (Item item in Item.ALL_ITEMS)
        {
            if (item == null || _heldItems.Contains(item) || !item.gameObject.activeInHierarchy)
            {
                continue;
            }
            if ((item.transform.position - at).sqrMagnitude > reach)
            {
                continue;
            }
            if (item.itemState != ItemState.Ground
                || (pastIntro
                    && !(item is Backpack)
                    && (item.photonView == null || !FinalAscentShockFrost.IsFrozen(item.photonView.ViewID))
                    && !FinalAscentShockFrostCreatures.HoldingItem(item)))
            {
                Add(item.gameObject, false, _living, true);
            }
        }
    }

    /// <summary>
    /// Adds the figure's own renderers with body or giant materials and takes the next pooled hold.
    /// The held item's renderers go into that hold with once true, which also marks them in _seen.
    /// </summary>
    private void Figure(Character one)
    {
        Add(one.gameObject, true, _living, true);
        Hold hold;
        // Reuses a pooled hold when one is free; otherwise the pool grows by one.
        if (_heldCount < _held.Count)
        {
            hold = _held[_heldCount];
        }
        else
        {
            hold = new Hold();
            _held.Add(hold);
        }
        _heldCount++;
        hold.Figure = one;
        Item item = one.data.currentItem;
        hold.Item = item;
        if (item != null)
        {
            _heldItems.Add(item);
            Add(item.gameObject, false, hold.Looks, true);
        }
    }

    /// <summary>
    /// Clears every pooled hold, not just the active ones, so no stale figure or renderer reference
    /// is kept.
    /// </summary>
    private void ClearHeld()
    {
        for (int i = 0; i < _held.Count; i++)
        {
            _held[i].Figure = null;
            _held[i].Item = null;
            _held[i].Looks.Clear();
        }
        _heldCount = 0;
    }

    /// <summary>
    /// Collects the active child renderers of root. It skips shadow-only, forced-off and meshless
    /// renderers. The submesh count is clamped to 1 to MaskSubs, so 6 becomes 4 and 0 becomes 1.
    /// </summary>
    private void Add(GameObject root, bool figure, List<Drawn> into, bool once)
    {
        root.GetComponentsInChildren(false, _found);
        for (int i = 0; i < _found.Count; i++)
        {
            Renderer renderer = _found[i];
            if (renderer.shadowCastingMode == ShadowCastingMode.ShadowsOnly || renderer.forceRenderingOff)
            {
                continue;
            }
            Mesh mesh = null;
            if (renderer is SkinnedMeshRenderer skinned)
            {
                mesh = skinned.sharedMesh;
            }
            else if (renderer is MeshRenderer)
            {
                MeshFilter filter = renderer.GetComponent<MeshFilter>();
                mesh = filter != null ? filter.sharedMesh : null;
            }
            if (mesh == null)
            {
                continue;
            }
            if (once && !_seen.Add(renderer))
            {
                continue;
            }
            Material look = _maskMat;
            // On a figure, renderers not under an Item get the body or giant material, so the
            // figure's held gear keeps the plain mask.
            if (figure && renderer.GetComponentInParent<Item>(true) == null)
            {
                Shader shader = renderer.sharedMaterial != null ? renderer.sharedMaterial.shader : null;
                look = shader != null && shader.name == GiantBodyShader ? _maskGiant : _maskBody;
            }
            into.Add(new Drawn { Renderer = renderer, Subs = Mathf.Clamp(mesh.subMeshCount, 1, MaskSubs), Look = look });
        }
        _found.Clear();
    }

    /// <summary>
    /// Prefers the game's MainCamera component and falls back to Camera.main; it returns null when
    /// neither exists.
    /// </summary>
    private static Camera Eye()
    {
        Camera eye = MainCamera.instance != null ? MainCamera.instance.GetComponent<Camera>() : null;
        return eye != null ? eye : Camera.main;
    }

    /// <summary>
    /// Returns layer 0 when the camera renders it, otherwise the lowest rendered layer. A mask of
    /// 0b1100 gives 2, and an empty mask gives 0.
    /// </summary>
    private static int Visible(Camera eye)
    {
        if ((eye.cullingMask & 1) != 0)
        {
            return 0;
        }
        for (int layer = 0; layer < 32; layer++)
        {
            if ((eye.cullingMask & (1 << layer)) != 0)
            {
                return layer;
            }
        }
        return 0;
    }

    private static string BundlePath()
    {
        // Falls back to the working directory when the assembly location has no directory part.
        return Path.Combine(Path.GetDirectoryName(typeof(FinalAscentShockFrostLook).Assembly.Location) ?? ".", BundleFile);
    }

    /// <summary>
    /// Starts the async bundle read. It does nothing once loaded or while a request is pending. A
    /// missing file goes straight to Load, which logs the warning.
    /// </summary>
    internal static void Preload()
    {
        if (_loaded || _bundleAsk != null)
        {
            return;
        }
        if (!File.Exists(BundlePath()))
        {
            Load();
            return;
        }
        _askedAt = Time.realtimeSinceStartup;
        _bundleAsk = AssetBundle.LoadFromFileAsync(BundlePath());
    }

    /// <summary>
    /// Advances the async load one stage per call and returns true while work remains. The stages
    /// are: request the bundle, wait for it, request all shaders, wait, then finish in Load.
    /// </summary>
    internal static bool PreloadStep()
    {
        if (_loaded)
        {
            return false;
        }
        if (_bundleAsk == null)
        {
            Preload();
            return !_loaded;
        }
        if (!_bundleAsk.isDone)
        {
            return true;
        }
        if (_shaderAsk == null)
        {
            AssetBundle bundle = _bundleAsk.assetBundle;
            if (bundle == null)
            {
                // A bundle that failed to open still goes through Load, which logs the failure and
                // leaves _loaded set.
                Load();
                return false;
            }
            _shaderAsk = bundle.LoadAllAssetsAsync<Shader>();
            return true;
        }
        if (!_shaderAsk.isDone)
        {
            return true;
        }
        Load();
        return false;
    }

    /// <summary>
    /// Finishes an async load, or opens the bundle synchronously if none is pending. It then
    /// assigns the shaders by name and builds the materials.
    /// </summary>
    internal static void Load()
    {
        if (_loaded)
        {
            return;
        }
        _loaded = true;
        bool background = _bundleAsk != null;
        float waited = background ? Time.realtimeSinceStartup - _askedAt : 0f;
        Stopwatch watch = Stopwatch.StartNew();
        AssetBundle bundle;
        Object[] assets = null;
        if (background)
        {
            bundle = _bundleAsk.assetBundle;
            if (bundle != null)
            {
                // If the async shader request was never started, the shaders are read
                // synchronously from the already-open bundle.
                assets = _shaderAsk == null ? bundle.LoadAllAssets<Shader>() : _shaderAsk.allAssets;
            }
            // The requests are cleared so a later Preload cannot reuse a finished request.
            _bundleAsk = null;
            _shaderAsk = null;
        }
        else
        {
            if (!File.Exists(BundlePath()))
            {
                Plugin.Log.LogWarning($"{Tag} '{BundleFile}' is missing - no world frost, ice sheets use M_Rock_ice.");
                return;
            }
            bundle = AssetBundle.LoadFromFile(BundlePath());
            if (bundle != null)
            {
                assets = bundle.LoadAllAssets<Shader>();
            }
        }
        if (bundle == null)
        {
            Plugin.Log.LogWarning($"{Tag} '{BundleFile}' cannot be opened.");
            return;
        }
        Shader sheetShader = null;
        Shader fallShader = null;
        try
        {
            // Unsupported shaders are skipped. The kept ones are flagged so that unloading the
            // bundle with false, which keeps loaded objects, and unused-asset sweeps do not free
            // them.
            foreach (Object asset in assets ?? System.Array.Empty<Object>())
            {
                Shader shader = asset as Shader;
                if (shader == null || !shader.isSupported)
                {
                    continue;
                }
                shader.hideFlags |= HideFlags.DontUnloadUnusedAsset;
                if (shader.name == WorldShaderName)
                {
                    _worldShader = shader;
                }
                else if (shader.name == SheetShaderName)
                {
                    sheetShader = shader;
                }
                else if (shader.name == MaskShaderName)
                {
                    _maskShader = shader;
                }
                else if (shader.name == ShellShaderName)
                {
                    FinalAscentShockFrost.ShellMaterial = new Material(shader) { name = "FA_FrostShell", hideFlags = HideFlags.DontUnloadUnusedAsset };
                }
                else if (shader.name == ColdShaderName)
                {
                    FinalAscentShockFrostCold.QuadShader = shader;
                }
                else if (shader.name == FallShaderName)
                {
                    fallShader = shader;
                }
                else if (shader.name == CometShaderName)
                {
                    FinalAscentShockFrostGalaxy.CometShader = shader;
                }
            }
        }
        finally
        {
            // The bundle is unloaded even if assigning a shader throws, so it is never left open.
            bundle.Unload(false);
        }
        // Three mask materials share one shader: plain for items and creatures, and body and giant
        // with their own ghost radius and fade.
        if (_maskShader != null)
        {
            _maskMat = new Material(_maskShader) { name = "FA_ShockFrostMask", hideFlags = HideFlags.DontUnloadUnusedAsset };
            _maskBody = new Material(_maskShader) { name = "FA_ShockFrostMaskBody", hideFlags = HideFlags.DontUnloadUnusedAsset };
            _maskBody.SetFloat(GhostId, GhostRadius);
            _maskBody.SetFloat(GhostFadeId, GhostFade);
            _maskGiant = new Material(_maskShader) { name = "FA_ShockFrostMaskGiant", hideFlags = HideFlags.DontUnloadUnusedAsset };
            _maskGiant.SetFloat(GhostId, GiantGhostRadius);
            _maskGiant.SetFloat(GhostFadeId, GiantGhostFade);
        }
        if (sheetShader != null)
        {
            FinalAscentShockFrost.SheetMaterial = new Material(sheetShader) { name = "FA_FrostSheet", hideFlags = HideFlags.DontUnloadUnusedAsset };
        }
        if (fallShader != null)
        {
            FinalAscentShockFrost.FallMaterial = new Material(fallShader) { name = "FA_FrostFall", hideFlags = HideFlags.DontUnloadUnusedAsset };
        }
        watch.Stop();
        Plugin.Log.LogInfo(Tag + " frost bundle loaded "
            + (background ? string.Format("in the background ({0:0.0} s)", waited) : "at once") + ", "
            + string.Format("{0:0.0} ms in this frame (world {1}, ", watch.Elapsed.TotalMilliseconds, _worldShader != null ? "ok" : "MISSING")
            + "sheet " + (sheetShader != null ? "ok" : "MISSING")
            + ", fall " + (fallShader != null ? "ok" : "MISSING")
            + ", mask " + (_maskShader != null ? "ok" : "MISSING")
            + ", shell " + (FinalAscentShockFrost.ShellMaterial != null ? "ok" : "MISSING")
            + ", cold " + (FinalAscentShockFrostCold.QuadShader != null ? "ok" : "MISSING")
            + ", comet " + (FinalAscentShockFrostGalaxy.CometShader != null ? "ok" : "MISSING") + ").");
    }

    // Draws each frost material once, invisibly, before the freeze, one cue per call.
    internal static void RehearseStep()
    {
        // Skips the step when nothing is loaded, the world shader is missing, the freeze is
        // already on, or the last frame took over 40 ms (below 25 fps).
        if (!_loaded || _worldShader == null || FinalAscentShockFrost.On || Time.unscaledDeltaTime > 0.04f)
        {
            return;
        }
        Camera eye = Eye();
        if (eye == null || !eye.isActiveAndEnabled)
        {
            return;
        }
        if (_builtinQuad == null)
        {
            _builtinQuad = Resources.GetBuiltinResource<Mesh>("Quad.fbx");
        }
        // Each call stages one fixed material. After cue 3, every later call scans mesh layouts
        // instead.
        switch (_cue)
        {
            case 0:
                if (_worldMat == null)
                {
                    _worldMat = new Material(_worldShader) { name = "FA_ShockFrostWorld", hideFlags = HideFlags.DontUnloadUnusedAsset };
                }
                Stage(eye, _worldMat, _builtinQuad);
                break;
            case 1:
                Stage(eye, FinalAscentShockFrostCold.QuadMaterial(), _builtinQuad);
                break;
            case 2:
                Stage(eye, FinalAscentShockFrost.SheetMaterial, FinalAscentFrostSheet.QuadMesh());
                break;
            case 3:
                Stage(eye, FinalAscentShockFrost.FallMaterial, _builtinQuad);
                break;
            default:
                Layouts(eye);
                return;
        }
        // The cue advances even when Stage skipped a missing material or mesh, so a missing shader
        // cannot stall the rehearsal.
        _cue++;
    }

    /// <summary>
    /// Draws the mesh for this camera only, half a unit past the near plane at 1e-5 scale, on a
    /// layer the camera renders.
    /// </summary>
    private static void Stage(Camera eye, Material look, Mesh mesh)
    {
        if (look == null || mesh == null)
        {
            return;
        }
        Transform view = eye.transform;
        Matrix4x4 place = Matrix4x4.TRS(view.position + view.forward * (eye.nearClipPlane + 0.5f), view.rotation, Vector3.one * 1e-05f);
        RenderParams parameters = new RenderParams(look)
        {
            camera = eye,
            layer = Visible(eye),
            shadowCastingMode = ShadowCastingMode.Off,
            receiveShadows = false,
            lightProbeUsage = LightProbeUsage.Off,
            reflectionProbeUsage = ReflectionProbeUsage.Off
        };
        Graphics.RenderMesh(in parameters, mesh, 0, place);
        _rehearsedDraws++;
    }

    /// <summary>
    /// The local character's mask layouts are staged first, while none are known. After that, up to
    /// ItemsPerStep items are scanned per call, returning after the first item that staged
    /// anything.
    /// </summary>
    private static void Layouts(Camera eye)
    {
        Character local = Character.localCharacter;
        if (local != null && MaskLayouts.Count == 0 && StageMask(eye, local.gameObject))
        {
            return;
        }
        List<Item> items = Item.ALL_ITEMS;
        // The search ends and is logged once there are no items, a full lap has staged nothing
        // new, or both layout sets are full.
        if (items == null || items.Count == 0 || _quietItems >= items.Count || (ShellLayouts.Count >= MostLayouts && MaskLayouts.Count >= MostLayouts))
        {
            Told();
            return;
        }
        for (int i = 0; i < ItemsPerStep && i < items.Count; i++)
        {
            // The cursor advances before reading, so the first item examined is index 1 and index
            // 0 comes last in a lap.
            _itemCursor = (_itemCursor + 1) % items.Count;
            _quietItems++;
            Item item = items[_itemCursor];
            // The single | runs both shell and mask staging on the same item, even when the shell
            // already staged one.
            if (item != null && item.gameObject.activeInHierarchy && (StageShell(eye, item.gameObject) | StageMask(eye, item.gameObject)))
            {
                _quietItems = 0;
                return;
            }
        }
        Told();
    }

    /// <summary>
    /// Stages at most one new mesh per call with a copy of the shell whose _Thick is 0. Each mesh
    /// is tried only once through MeshesSeen, even when its layout was already known.
    /// </summary>
    private static bool StageShell(Camera eye, GameObject root)
    {
        Material shell = FinalAscentShockFrost.ShellMaterial;
        if (shell == null || ShellLayouts.Count >= MostLayouts)
        {
            return false;
        }
        if (_shellCopy == null)
        {
            _shellCopy = new Material(shell) { name = "FA_FrostShellStage", hideFlags = HideFlags.DontUnloadUnusedAsset };
            if (_shellCopy.HasProperty("_Thick"))
            {
                _shellCopy.SetFloat("_Thick", 0f);
            }
        }
        root.GetComponentsInChildren(false, StageFound);
        bool staged = false;
        for (int i = 0; i < StageFound.Count && !staged; i++)
        {
            if (StageFound[i] is MeshRenderer)
            {
                MeshFilter filter = StageFound[i].GetComponent<MeshFilter>();
                Mesh mesh = filter != null ? filter.sharedMesh : null;
                if (mesh != null && MeshesSeen.Add(mesh) && ShellLayouts.Add(LayoutOf(mesh, false)))
                {
                    Stage(eye, _shellCopy, mesh);
                    staged = true;
                }
            }
        }
        StageFound.Clear();
        return staged;
    }

    /// <summary>
    /// Draws every renderer whose layout is new into a tiny 4×4 target through its own command
    /// buffer. The active render texture is saved and restored around the execution.
    /// </summary>
    private static bool StageMask(Camera eye, GameObject root)
    {
        if (_maskMat == null || MaskLayouts.Count >= MostLayouts)
        {
            return false;
        }
        root.GetComponentsInChildren(false, StageFound);
        int staged = 0;
        for (int i = 0; i < StageFound.Count; i++)
        {
            Renderer renderer = StageFound[i];
            Mesh mesh = null;
            bool isSkinned = false;
            if (renderer is SkinnedMeshRenderer skinned)
            {
                mesh = skinned.sharedMesh;
                isSkinned = true;
            }
            else if (renderer is MeshRenderer)
            {
                MeshFilter filter = renderer.GetComponent<MeshFilter>();
                mesh = filter != null ? filter.sharedMesh : null;
            }
            if (mesh == null || renderer.shadowCastingMode == ShadowCastingMode.ShadowsOnly || !MaskLayouts.Add(LayoutOf(mesh, isSkinned)))
            {
                continue;
            }
            if (_stageTarget == null)
            {
                RenderTextureFormat format = SystemInfo.SupportsRenderTextureFormat(RenderTextureFormat.RHalf) ? RenderTextureFormat.RHalf : RenderTextureFormat.RFloat;
                _stageTarget = new RenderTexture(4, 4, 16, format) { name = "FA_ShockFrostStage", filterMode = FilterMode.Point };
                _stageTarget.Create();
                _stageCmd = new CommandBuffer { name = "FA_ShockFrostStage" };
            }
            // The buffer is cleared and pointed at the target only for the first new layout, so
            // several draws share one execution.
            if (staged == 0)
            {
                _stageCmd.Clear();
                _stageCmd.SetRenderTarget(_stageTarget);
                _stageCmd.ClearRenderTarget(true, true, Color.clear);
            }
            _stageCmd.DrawRenderer(renderer, _maskMat, 0, 0);
            staged++;
        }
        StageFound.Clear();
        if (staged > 0)
        {
            RenderTexture active = RenderTexture.active;
            Graphics.ExecuteCommandBuffer(_stageCmd);
            RenderTexture.active = active;
            _stageCmd.Clear();
            _rehearsedDraws += staged;
        }
        return staged > 0;
    }

    /// <summary>
    /// Hashes the mesh's vertex layout starting from 17 for skinned and 3 for static meshes. Each
    /// attribute packs attribute, format, dimension and stream into one int and is folded in as
    /// layout × 31 + value, so the same attributes in another order hash differently.
    /// </summary>
    private static int LayoutOf(Mesh mesh, bool skinned)
    {
        int layout = skinned ? 17 : 3;
        int count = mesh.vertexAttributeCount;
        for (int i = 0; i < count; i++)
        {
            VertexAttributeDescriptor attribute = mesh.GetVertexAttribute(i);
            layout = layout * 31 + (((int)attribute.attribute << 16) | ((int)attribute.format << 8) | (attribute.dimension << 4) | attribute.stream);
        }
        return layout;
    }

    /// <summary>
    /// Logs the rehearsal totals once. Layouts found later are still staged but not reported.
    /// </summary>
    private static void Told()
    {
        if (_toldRehearsal)
        {
            return;
        }
        _toldRehearsal = true;
        Plugin.Log.LogInfo(string.Format("{0} frost materials rehearsed: {1} hidden draws, {2} shell and ", Tag, _rehearsedDraws, ShellLayouts.Count)
            + string.Format("{0} mask mesh layouts (new ones follow as they appear).", MaskLayouts.Count));
    }
}
