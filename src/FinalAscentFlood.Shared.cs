// The shared declarations of FinalAscentFlood (state, constants, shader ids, sounds, nested types), written
// from the callers in the FinalAscentFlood*.cs pieces. A value marked "guess" is not fixed by any caller.
using System;
using System.Collections.Generic;
using System.Globalization;
using HarmonyLib;
using Photon.Pun;
using UnityEngine;

namespace TrueFinalAscent
{
    internal sealed partial class FinalAscentFlood
    {
        internal static readonly List<int> JellySeeds = new List<int>();
        internal Vector3 _sharkDir;
        // Set by the frost weather while the tide is frozen over (FinalAscentShockFrostWater).
        internal static bool TideFrozen;
        private static readonly List<Airborne> AirSkins = new List<Airborne>();
        private float _air = float.MaxValue; // seconds of air left: unlimited until a flood caps it at AirMax
        internal static readonly List<int> AnglerFled = new List<int>();
        internal static readonly int HaloTintId = Shader.PropertyToID("_HaloTint"); // the shader property _HaloTint
        // Only the tide floods (no weather flood is running).
        internal static bool TideOnly => _instance != null && !_instance._weather && _instance._boxes.Count > 0;
        internal static readonly List<int> BladderOwn = new List<int>();
        internal int _sharkPlace;
        private readonly List<Chill> _chills = new List<Chill>();
        internal static readonly List<Material> AirOwn = new List<Material>();
        internal readonly List<Vector3> _cpVents = new List<Vector3>();
        internal float _tideDepth;
        private readonly BuoyLine[] _buoyLines = new BuoyLine[2]; // one line of buoys on each side (west, east)
        internal readonly List<Vector3> _jellyFeel = new List<Vector3>();
        internal float _sharkRollAt;
        internal readonly Dictionary<int, float> _sharkWetSince = new Dictionary<int, float>();
        internal readonly List<Vector3> _springNear = new List<Vector3>();
        internal int _cpPlace;
        internal readonly List<Rigidbody> _cpSinking = new List<Rigidbody>();
        internal Vector3 _sharkDrawDir;
        internal float _leadFor;
        internal readonly List<Angler> _anglers = new List<Angler>();
        internal int _sharkHeardPlace;
        // The index in _boxes of the box of a chain place, or -1.
        private int IndexOf(int place)
        {
            for (int i = 0; i < _boxes.Count; i++) if (_boxes[i].Place == place) return i;
            return -1;
        }
        internal float _sharkUntil;
        internal float _sharkLonelySince;
        internal float _grown;
        internal readonly Dictionary<int, int> _anglerGone = new Dictionary<int, int>();
        private readonly Light[] _anglerLights = new Light[4]; // guess: at most four lit anglers at once
        internal static readonly HashSet<int> BladderHidden = new HashSet<int>();
        internal int _oxyPlace;
        private readonly ParticleSystem.Particle[] _giantParts = new ParticleSystem.Particle[256]; // guess: particle budget
        internal readonly List<Vector4> _canyonBursts = new List<Vector4>();
        internal readonly List<int> _cpPuffOrder = new List<int>();
        private readonly Vector4[] _dolInst = new Vector4[DolphinMostDrawn * 3]; // three records per drawn dolphin, centre first
        // The sky's daylight, 0 at night to 1 at noon; written each frame by a patch in CharacterInput.cs.
        internal static float Day = 1f;
        internal int _gripPlace;
        internal static readonly int NoiseId = Shader.PropertyToID("_Noise"); // the shader property _Noise
        internal readonly Dictionary<int, float> _sharkIgnore = new Dictionary<int, float>();
        internal float _cFogShade;
        private readonly List<Luggage> _dBags = new List<Luggage>();
        // The shared clock every machine reads the same (the weather cycle's raw seconds), so fish move alike.
        private static double FishClock() => FinalAscentWeatherCycle.Raw();
        internal readonly List<float> _cpVentDue = new List<float>();
        internal readonly List<MaterialPropertyBlock> _cpGlowProps = new List<MaterialPropertyBlock>();
        internal static readonly int HaloColorId = Shader.PropertyToID("_HaloColor"); // the shader property _HaloColor
        internal int _blueLure;
        internal readonly List<Character> _bodyNear = new List<Character>();
        internal float[] _buoyY;
        internal readonly List<float> _cpPuffFar = new List<float>();
        internal readonly Dictionary<long, float> _cpPopped = new Dictionary<long, float>();
        private static readonly string[] JellyPullSounds = { "JellyPull1", "JellyPull2" }; // guess: clip names in the larder bundle
        internal int _jellyLure;
        private readonly Dictionary<int, ClamShut> _clamShut = new Dictionary<int, ClamShut>();
        internal int _gripFind;
        private readonly List<EelArc> _eelArcs = new List<EelArc>();
        private readonly Dictionary<Character, Wade> _wading = new Dictionary<Character, Wade>();
        internal float _plungeK;
        private static readonly Dictionary<FloodTool, int> ToolAsks = new Dictionary<FloodTool, int>();
        private readonly Dictionary<Character, Swimmer> _swimmers = new Dictionary<Character, Swimmer>();
        private readonly List<(MeshRenderer one, Vector3 center, float y)> _falls = new List<(MeshRenderer one, Vector3 center, float y)>();
        internal readonly Dictionary<int, float> _sharkEyeAt = new Dictionary<int, float>();
        internal float _sharkDeepSince;
        internal int _squidOf;
        internal static readonly Dictionary<Material, Material> AirCopies = new Dictionary<Material, Material>();
        private List<FinalAscentShoreFlat.CanyonSlot> _oxyCracks = new List<FinalAscentShoreFlat.CanyonSlot>();
        internal float _testBubbleAt;
        internal readonly List<uint> _cpVentSeed = new List<uint>();
        internal readonly Dictionary<int, float> _bodyEased = new Dictionary<int, float>();
        private readonly ParticleSystem.Particle[] _cpPuffParts = new ParticleSystem.Particle[256]; // guess: particle budget
        internal readonly Dictionary<Rigidbody, CollisionDetectionMode> _cpModes = new Dictionary<Rigidbody, CollisionDetectionMode>();
        internal Vector3[] _eelHeads;
        internal readonly List<MaterialPropertyBlock> _jellyHaloProps = new List<MaterialPropertyBlock>();
        internal readonly List<Vector3> _caveNear = new List<Vector3>();
        internal static readonly int StatusGlowId = Shader.PropertyToID("_StatusGlow"); // the shader property _StatusGlow
        private void Play(string clip, float loud) { AudioClip one = FinalAscentLarder.Sound(clip); if (one != null && _dolFlat != null) _dolFlat.PlayOneShot(one, loud); }
        internal int _critterOf;
        private List<FinalAscentShoreFlat.CritterGroup> _caveCritters = new List<FinalAscentShoreFlat.CritterGroup>();
        internal static readonly int LightId = Shader.PropertyToID("_Light"); // the shader property _Light
        private readonly List<Vector3> _fishBodies = new List<Vector3>();
        internal float _riseSet;
        // Loads the flood's shaders from truefinalascent.flood.bundle beside the plug-in, once. A missing
        // bundle or shader leaves its field null, and the callers fall back to the game's water.
        internal static void Load()
        {
            if (_loaded) return;
            _loaded = true;
            string path = System.IO.Path.Combine(System.IO.Path.GetDirectoryName(typeof(FinalAscentFlood).Assembly.Location) ?? ".", BundleFile);
            if (!System.IO.File.Exists(path))
            {
                Plugin.Log.LogWarning(Tag + " Flash Flood: '" + BundleFile + "' is not included - the game's water only.");
                return;
            }
            AssetBundle bundle = AssetBundle.LoadFromFile(path);
            if (bundle == null) return;
            try
            {
                foreach (Shader one in bundle.LoadAllAssets<Shader>())
                {
                    if (one == null || !one.isSupported) continue;
                    one.hideFlags |= HideFlags.DontUnloadUnusedAsset;
                    if (one.name == SheetShader) _sheetShader = one;
                    else if (one.name == BubbleShader) _bubbleShader = one;
                    else if (one.name == SurfaceShader) _surfaceShader = one;
                    else if (one.name == WaveShaderName) _waveShader = one;
                    else if (one.name == SprayShaderName) _sprayShader = one;
                    else if (one.name == SplashShaderName) _splashShader = one;
                    else if (one.name == FinalAscentSeaLife.ShaderName) _seaLifeShader = one;
                }
            }
            finally
            {
                bundle.Unload(false);
            }
        }
        private readonly List<Vector3> _shores = new List<Vector3>();
        private readonly System.Random _seaDice = new System.Random(7); // guess: any fixed seed
        private readonly Dictionary<Character, MiniGait> _gaits = new Dictionary<Character, MiniGait>();
        private static readonly Color PuffCloudColor = new Color(0.85f, 0.9f, 0.8f, 0.6f); // guess: pale green-white
        internal Vector3 _sharkSteer;
        internal readonly List<int> _sharkDry = new List<int>();
        internal static readonly List<Material> AirDead = new List<Material>();
        internal static readonly List<Material> AirWorn = new List<Material>();
        internal readonly Dictionary<int, long> _bubbleFizzed = new Dictionary<int, long>();
        internal readonly Dictionary<int, long> _bubbleRelease = new Dictionary<int, long>();
        internal readonly Dictionary<int, float> _bubbleAge = new Dictionary<int, float>();
        internal int _cpLitPlace;
        internal readonly List<Light> _cpLitBuf = new List<Light>();
        // An additive glow material of the given strength, or null where the particle shader is missing.
        internal static Material GlowMaterial(string name, float strength)
        {
            Shader sh = Shader.Find("Universal Render Pipeline/Particles/Unlit");
            if (sh == null) return null;
            Material look = new Material(sh) { name = name };
            look.SetColor("_BaseColor", new Color(strength, strength, strength, 1f));
            return look;
        }
        private const float HaloHalf = 0.5f; // halo tint scale ("half", guess)
        internal readonly List<float> _bodyFar = new List<float>();
        internal float _buoyClock;
        private readonly List<CanyonSinkPlace> _cpSinkWhere = new List<CanyonSinkPlace>();
        internal readonly HashSet<Rigidbody> _cpBones = new HashSet<Rigidbody>();
        private static readonly Collider[] CanyonHits = new Collider[64]; // guess: overlap buffer
        internal float _cpLogAt;
        private readonly Dictionary<int, DolphinState[]> _dolStates = new Dictionary<int, DolphinState[]>();
        internal static float _superUntil;
        internal readonly Dictionary<int, float> _eelFled = new Dictionary<int, float>();
        internal const float SelfLit = 1f; // guess: the callers do not fix the value
        internal readonly Dictionary<int, float> _jellyGate = new Dictionary<int, float>();
        internal float _cRay;
        internal static readonly int CanyonTintId = Shader.PropertyToID("_CanyonTint"); // the shader property _CanyonTint
        internal readonly List<Material> _chillBuf = new List<Material>();
        private static readonly string[] JellyStingSounds = { "JellySting1", "JellySting2" }; // guess: clip names in the larder bundle
        internal readonly Dictionary<FinalAscentShoreFlat.CritterGroup, Mesh> _halos = new Dictionary<FinalAscentShoreFlat.CritterGroup, Mesh>();
        private static readonly float[] DeepFleeMost = { 3f, 3f, 3f, 3f, 3f, 3f, 3f };
        internal static readonly int UnderFogId = Shader.PropertyToID("_UnderFog"); // the shader property _UnderFog
        internal readonly Dictionary<Component, float> _wet = new Dictionary<Component, float>();
        internal float _rushNear;
        // The tide is sea water: the shore's colours.
        private Hue TideHue() => ShoreHue;
        private static readonly string[] PuffPopSounds = { "PuffPop1", "PuffPop2" }; // guess: clip names in the larder bundle
        internal int _sharkBarLogged;
        internal float _sharkLurkTurn;
        internal int _anglerOf;
        private readonly float[] _springDue = new float[6]; // "up to 6" picked springs, in step with _springNear
        private readonly Plane[] _critterPlanes = new Plane[6]; // a camera frustum's six planes
        internal static readonly Dictionary<Material, Material> AirSources = new Dictionary<Material, Material>();
        private static readonly Material[] AirPair = new Material[2]; // look and depth, set per skin
        internal Quaternion[] _stalkSway;
        internal static int _bladderIgnoreUpTo;
        // Colours, by name (guess): spring halo cyan and its white-hot core, squid ink, jelly, eel and octopus tints,
        // sand, air-bubble silver, blue-ringed halo.
        internal static readonly Color SpringHalo = new Color(0.45f, 0.85f, 1f);
        internal readonly Dictionary<int, float> _blueGate = new Dictionary<int, float>();
        internal readonly Dictionary<int, float> _blueWatchGate = new Dictionary<int, float>();
        internal int _blueOf;
        private static readonly Plane[] BuoyPlanes = new Plane[6];
        private readonly RaycastHit[] _buoyHits = new RaycastHit[16]; // guess: ray hit buffer
        internal float[] _buoyRaw;
        internal readonly List<Vector3> _cpBodies = new List<Vector3>();
        internal readonly List<long> PuffGone = new List<long>();
        internal int _cpPlayers;
        private static readonly string[] DiveSounds = { "Dive1", "Dive2" }; // guess: clip names in the larder bundle
        private readonly Dictionary<int, float> _dolTrail = new Dictionary<int, float>();
        internal readonly List<int> _dolGone = new List<int>();
        internal int _eelLogged;
        internal readonly List<AudioClip> _clear = new List<AudioClip>();
        private static readonly BodypartType[] JellyBones = { BodypartType.Arm_L, BodypartType.Arm_R, BodypartType.Leg_L, BodypartType.Leg_R }; // guess
        // The body parts a jelly's tentacles feel for.
        private static readonly BodypartType[] JellyFeelers = { BodypartType.Hip, BodypartType.Torso, BodypartType.Arm_L, BodypartType.Arm_R, BodypartType.Leg_L, BodypartType.Leg_R };
        internal static readonly Dictionary<int, bool> JellyHellKept = new Dictionary<int, bool>();
        internal int _jellyOf;
        internal static readonly int MurkDepthId = Shader.PropertyToID("_MurkDepth"); // the shader property _MurkDepth
        internal int _airOf;
        private readonly float[] _caveDue = new float[4]; // the four nearest cave mouths (_caveNear takes at most 4)
        internal readonly Dictionary<int, long> _clamBubbled = new Dictionary<int, long>();
        private static readonly string[] ClamBubbleSounds = { "ClamBubble1", "ClamBubble2" }; // guess: clip names in the larder bundle
        internal readonly Dictionary<int, long> _eelSparked = new Dictionary<int, long>();
        // The wet characters' centres within reach of the camera, for the fish to shy from.
        private void Bodies(Vector3 cam, float reach)
        {
            _fishBodies.Clear();
            foreach (Character one in Character.AllCharacters)
                if (Living(one) && (one.Center - cam).sqrMagnitude < reach * reach && Wet(one.Center)) _fishBodies.Add(one.Center);
        }
        private static readonly string[] CreakClips = { "Creak1", "Creak2" }; // guess: clip names in the larder bundle
        internal int _deepOf;
        private readonly int[] _deepShown = new int[7]; // one count per DeepKind
        private readonly Mesh[] _deepHalo = new Mesh[3]; // one halo disc per dweller hue (0..2)
        internal readonly List<MaterialPropertyBlock> _deepHaloProps = new List<MaterialPropertyBlock>();
        internal readonly List<MaterialPropertyBlock> _anglerGlowProps = new List<MaterialPropertyBlock>();
        private static readonly string[] SeaStingSounds = { "SeaSting1", "SeaSting2" }; // guess: clip names in the larder bundle
        internal readonly List<MaterialPropertyBlock> _blueHaloProps = new List<MaterialPropertyBlock>();
        // Frozen water at a point: the tide is frozen and the point is at or under its top.
        private bool FrozenAt(Vector3 at) => TideFrozen && at.y <= TideAt(at) + 0.5f;
        internal static readonly int ModeId = Shader.PropertyToID("_Mode"); // the shader property _Mode
        private static readonly List<FloodTool> ToolStale = new List<FloodTool>();
        internal float _siltAt;
        internal float _surfacedAt;
        internal float _rawDepth;
        internal readonly List<Character> _gaitsGone = new List<Character>();
        internal readonly List<MeshRenderer> _hiddenWater = new List<MeshRenderer>();
        private static readonly string[] PuffHissSounds = { "PuffHiss1", "PuffHiss2" }; // guess: clip names in the larder bundle
        private static readonly string[] SharkEyeSounds = { "SharkEye1", "SharkEye2" }; // guess: clip names in the larder bundle
        private string _dWarmBy = ""; // who warmed the diver last (for the log)
        private int _springOf = -1;
        internal static readonly int SkyMirrorId = Shader.PropertyToID("_SkyMirror"); // the shader property _SkyMirror
        internal static readonly int GlassId = Shader.PropertyToID("_Glass"); // the shader property _Glass
        internal static readonly int PeakFogId = Shader.PropertyToID("_PeakFog"); // the shader property _PeakFog
        internal static readonly int UnderMirrorId = Shader.PropertyToID("_UnderMirror"); // the shader property _UnderMirror
        internal static readonly int UnderLookId = Shader.PropertyToID("_UnderLook"); // the shader property _UnderLook
        internal static int _airPruneAt;
        internal static int _airOwnPruneAt;
        internal static int _airShown;
        internal static readonly int RainId = Shader.PropertyToID("_Rain"); // the shader property _Rain
        internal static readonly int DepthOnlyId = Shader.PropertyToID("_DepthOnly"); // the shader property _DepthOnly
        private static readonly Material[] AirSingle = new Material[1];
        internal static readonly int ClipId = Shader.PropertyToID("_Clip"); // the shader property _Clip
        internal static readonly int Clip2Id = Shader.PropertyToID("_Clip2"); // the shader property _Clip2
        internal static readonly int BoxId = Shader.PropertyToID("_Box"); // the shader property _Box
        internal static readonly int BoxModeId = Shader.PropertyToID("_BoxMode"); // the shader property _BoxMode
        internal static readonly int WaveHeightId = Shader.PropertyToID("_WaveHeight"); // the shader property _WaveHeight
        internal static readonly int StillAtId = Shader.PropertyToID("_StillAt"); // the shader property _StillAt
        internal static readonly int CamDepthId = Shader.PropertyToID("_CamDepth"); // the shader property _CamDepth
        internal bool[] _stalkNear;
        private static readonly Color SpringCore = new Color(0.9f, 1f, 1f);
        private const float TinyUp = 0.001f; // below this an up axis counts as zero (guess)
        internal static readonly int BodyCountId = Shader.PropertyToID("_BodyCount"); // the shader property _BodyCount
        private readonly Vector4[] _bodySphere = new Vector4[BodyMost];
        private readonly Vector4[] _bodyBare = new Vector4[BodyMost];
        private readonly Vector4[] _bodyA = new Vector4[BodyMost * BodySegs]; // per body slot, BodySegs capsules
        private readonly Vector4[] _bodyB = new Vector4[BodyMost * BodySegs];
        // Water chills at night and when frozen.
        private bool WaterCold(Vector3 at) => Wet(at) && (TideFrozen || Day < 0.25f);
        internal float _buoyWave;
        internal int _buoyOf;
        internal int _beamOf;
        // Sets a wisp material's size, speed and rise (false without a material).
        private static bool GlowWisp(Material look, float alpha, float size, float speed, float rise)
        {
            if (look == null) return false;
            look.SetFloat("_Alpha", alpha);
            look.SetFloat("_Size", size);
            look.SetFloat("_Speed", speed);
            look.SetFloat("_Rise", rise);
            return true;
        }
        // A bubble popped at a point: heard when near; popped at the local climber, its air counts as taken (oxygenjunkie).
        private void Popped(Vector3 at, bool near)
        {
            if (near && BurstSounds.Length > 0) Play(BurstSounds[UnityEngine.Random.Range(0, BurstSounds.Length)], 0.4f);
            if (near && _weather) FinalAscentWeatherApi.Deed("flood", FinalAscentWeatherHarm.DeedBubbles);
        }
        internal static readonly int GlowFogShareId = Shader.PropertyToID("_GlowFogShare"); // the shader property _GlowFogShare
        // Keeps a place's dolphin states (this machine's copy).
        private void DolphinWrite(int place, DolphinState[] states) => _dolStates[place] = states;
        private static Character ByView(int view)
        {
            PhotonView found = PhotonView.Find(view);
            return found != null ? found.GetComponentInChildren<Character>() : null;
        }
        private readonly Plane[] _jellyPlanes = new Plane[6];
        internal static readonly int BubbleDimId = Shader.PropertyToID("_BubbleDim"); // the shader property _BubbleDim
        internal static readonly int DeepDarkId = Shader.PropertyToID("_DeepDark"); // the shader property _DeepDark
        internal static readonly int FogShadeId = Shader.PropertyToID("_FogShade"); // the shader property _FogShade
        internal static readonly int DarkFromId = Shader.PropertyToID("_DarkFrom"); // the shader property _DarkFrom
        internal static readonly int DarkAtId = Shader.PropertyToID("_DarkAt"); // the shader property _DarkAt
        internal static readonly int DarkById = Shader.PropertyToID("_DarkBy"); // the shader property _DarkBy
        internal static readonly int CanyonBandId = Shader.PropertyToID("_CanyonBand"); // the shader property _CanyonBand
        internal int _caveOf;
        internal static readonly int StatusColorId = Shader.PropertyToID("_StatusColor"); // the shader property _StatusColor
        private static readonly string[] ClamSlamSounds = { "ClamSlam1", "ClamSlam2" }; // guess: clip names in the larder bundle
        private static readonly string[] ClamThudSounds = { "ClamThud1", "ClamThud2" }; // guess: clip names in the larder bundle
        private static readonly string[] EelFleeSounds = { "EelFlee1", "EelFlee2" }; // guess: clip names in the larder bundle
        private static readonly float[] SharkTries = { 0f, 1f, -1f, 2f, -2f }; // turn multiples tried in order
        private static readonly string[] SharkBiteSounds = { "SharkBite1", "SharkBite2" }; // guess: clip names in the larder bundle
        private static readonly string[] SharkGulpSounds = { "SharkGulp1", "SharkGulp2" }; // guess: clip names in the larder bundle
        private static readonly string[] SharkSplashSounds = { "SharkSplash1", "SharkSplash2" }; // guess: clip names in the larder bundle
        private static readonly string[] SharkWarnSounds = { "SharkWarn1", "SharkWarn2" }; // guess: clip names in the larder bundle
        private static readonly string[] SharkGoneSounds = { "SharkGone1", "SharkGone2" }; // guess: clip names in the larder bundle
        private static readonly string[] SharkGoneSplashSounds = { "SharkGoneSplash1", "SharkGoneSplash2" }; // guess: clip names in the larder bundle
        internal static readonly int DeepEmitId = Shader.PropertyToID("_DeepEmit"); // the shader property _DeepEmit
        private readonly Plane[] _deepPlanes = new Plane[6];
        private static readonly float[] DeepFleeSpeed = { 2f, 2f, 2f, 2f, 2f, 2f, 2f };
        private readonly Plane[] _airPlanes = new Plane[6];
        private readonly Plane[] _bluePlanes = new Plane[6];
        internal float _watchAir;
        private static readonly string[] PlungeSounds = { "Plunge1", "Plunge2" }; // guess: clip names in the larder bundle
        private static readonly string[] StrokeSounds = { "Stroke1", "Stroke2" }; // guess: clip names in the larder bundle
        internal float _diveHeardAt;
        internal float _entryNearAt;
        internal static readonly Dictionary<int, float> WetAt = new Dictionary<int, float>();
        // Whether x lies inside the breach the swell leaves open.
        private bool InGap(float x) => _gapOn && x > _gapLo && x < _gapHi;
        // Makes the water surface once per flood.
        private void Build()
        {
            if (_surface == null) _surface = Surface();
        }
        internal float _drainFor;
        // Ends the flood at once: no water, no surface, no tide. The sea life goes first (creatures that hold
        // or hurt a climber let go: clam grip, eel paralysis, jelly tentacles; the host's shark), then the
        // canyon's pieces that draw on the canyon look, then the look itself, then the water's own look,
        // splashes and sounds; the flood's state and surface last.
        private void Clear()
        {
            ResetClamSnaps();
            ResetEels(true);
            ResetFireJelly(true);
            ResetBlueJelly(true);
            ResetPuffers();
            ResetShark(true);
            ResetCritters(true);
            // A blessing still running ends with the water, so its energy bar closes.
            if (_superUntil > 0f) EndSuperSwim("the water is gone");
            ResetCanyonPlay();
            ResetCanyonOxy();
            ResetCanyonLook();
            ClearWater();
            ClearSplashes();
            StopSea();
            _weather = false;
            _draining = false;
            _level = float.MinValue;
            _active = false;
            _tideOn = false;
            _tideSeen = false;
            _drawPlace = -1;
            _boxes.Clear();
            if (_surface != null) Destroy(_surface);
            _surface = null;
        }
        internal readonly List<AudioClip> _lapClips = new List<AudioClip>();
        internal readonly List<AudioClip> _gurgleClips = new List<AudioClip>();
        private static float Daylight() => Day;
        internal Place _hueAt;
        internal static readonly int MurkId = Shader.PropertyToID("_Murk"); // the shader property _Murk
        internal static readonly int ShallowId = Shader.PropertyToID("_Shallow"); // the shader property _Shallow
        internal static readonly int DeepId = Shader.PropertyToID("_Deep"); // the shader property _Deep
        internal static readonly int AbsorbId = Shader.PropertyToID("_Absorb"); // the shader property _Absorb
        internal static readonly int DensityId = Shader.PropertyToID("_Density"); // the shader property _Density
        internal static readonly int CausticId = Shader.PropertyToID("_Caustic"); // the shader property _Caustic
        internal Color Soft;
        internal static readonly int SkyOnId = Shader.PropertyToID("_SkyOn"); // the shader property _SkyOn
        // Eight wake slots each (Wakes writes slots 0..7 by index and sends the whole list).
        internal readonly List<Vector4> WakeSpots = new List<Vector4>(new Vector4[8]);
        internal readonly List<Vector4> WakeHeads = new List<Vector4>(new Vector4[8]);
        internal static readonly int WakeCountId = Shader.PropertyToID("_WakeCount"); // the shader property _WakeCount
        internal static readonly int FloodStateId = Shader.PropertyToID("_FloodState"); // the shader property _FloodState
        internal static readonly int WaterDarkId = Shader.PropertyToID("_WaterDark"); // the shader property _WaterDark
        internal static int _noWaterScene;
        private readonly Dictionary<Character, Breath> _breath = new Dictionary<Character, Breath>();
        private static readonly string[] BubbleSounds = { "Bubble1", "Bubble2" }; // guess: clip names in the larder bundle
        private static readonly Dictionary<Shader, bool> WaterShaders = new Dictionary<Shader, bool>();
        private static readonly Dictionary<Shader, bool> FallShaders = new Dictionary<Shader, bool>();
        private readonly List<GameObject> _puffs = new List<GameObject>();
        private readonly List<PuffCloud> _clouds = new List<PuffCloud>();
        private readonly HashSet<int> _puffGate = new HashSet<int>();
        private static readonly Color SquidInkColor = new Color(0.05f, 0.04f, 0.08f, 0.9f);
        internal static readonly int ChannelSightId = Shader.PropertyToID("_ChannelSight"); // the shader property _ChannelSight
        internal static readonly int GlitterId = Shader.PropertyToID("_Glitter"); // the shader property _Glitter
        internal static readonly int GlintSpreadId = Shader.PropertyToID("_GlintSpread"); // the shader property _GlintSpread
        internal static readonly int GlintMaxId = Shader.PropertyToID("_GlintMax"); // the shader property _GlintMax
        internal static readonly int GlintLowId = Shader.PropertyToID("_GlintLow"); // the shader property _GlintLow
        internal static readonly int GustsId = Shader.PropertyToID("_Gusts"); // the shader property _Gusts
        internal static readonly int MirrorStrictId = Shader.PropertyToID("_MirrorStrict"); // the shader property _MirrorStrict
        internal static readonly int UnderGlintsId = Shader.PropertyToID("_UnderGlints"); // the shader property _UnderGlints
        internal static readonly int UnderSunId = Shader.PropertyToID("_UnderSun"); // the shader property _UnderSun
        internal static readonly int UnderWobbleId = Shader.PropertyToID("_UnderWobble"); // the shader property _UnderWobble
        internal static readonly int SideFogId = Shader.PropertyToID("_SideFog"); // the shader property _SideFog
        internal static Vector4 TideSideFog;
        internal static readonly int BoxFadeId = Shader.PropertyToID("_BoxFade"); // the shader property _BoxFade
        internal static readonly int DepthWriteId = Shader.PropertyToID("_DepthWrite"); // the shader property _DepthWrite
        internal static readonly int DepthMaskId = Shader.PropertyToID("_DepthMask"); // the shader property _DepthMask
        private static readonly float[] BubbleTurns = { 0f, 0.5f }; // at most two turns per cycle (guess: half a cycle apart)
        private static readonly string[] BurstSounds = { "BubbleBurst1", "BubbleBurst2" }; // guess: clip names in the larder bundle
        // Night water chills whoever it covers.
        internal static bool NightChills(Character who) => who != null && Day < 0.3f && Covers(who.Center);
        private const float LampTone = 0.01f; // glows at or below this are skipped (guess)
        internal static readonly int BodySphereId = Shader.PropertyToID("_BodySphere"); // the shader property _BodySphere
        internal static readonly int BodyBareId = Shader.PropertyToID("_BodyBare"); // the shader property _BodyBare
        internal static readonly int BodyAId = Shader.PropertyToID("_BodyA"); // the shader property _BodyA
        internal static readonly int BodyBId = Shader.PropertyToID("_BodyB"); // the shader property _BodyB
        // The body's BodySegs (11) capsules: spine, head, arms and legs, each from one part to the next.
        private static readonly BodypartType[] BodyFrom = { BodypartType.Hip, BodypartType.Mid, BodypartType.Torso, BodypartType.Arm_L, BodypartType.Elbow_L, BodypartType.Arm_R, BodypartType.Elbow_R, BodypartType.Leg_L, BodypartType.Knee_L, BodypartType.Leg_R, BodypartType.Knee_R };
        private static readonly BodypartType[] BodyTo = { BodypartType.Mid, BodypartType.Torso, BodypartType.Head, BodypartType.Elbow_L, BodypartType.Hand_L, BodypartType.Elbow_R, BodypartType.Hand_R, BodypartType.Knee_L, BodypartType.Foot_L, BodypartType.Knee_R, BodypartType.Foot_R };
        private static readonly float[] BodyRadius = { 0.2f, 0.2f, 0.18f, 0.08f, 0.07f, 0.08f, 0.07f, 0.1f, 0.08f, 0.1f, 0.08f }; // guess, in units
        private const float TideWave = 0.15f; // guess: buoy bob height
        // The buoy palette's four texels (4 x 1): red, white, orange, yellow (guess).
        private static readonly Color[] BuoyPalette = { new Color(0.85f, 0.15f, 0.1f), Color.white, new Color(0.95f, 0.5f, 0.1f), new Color(0.95f, 0.85f, 0.2f) };
        private static readonly string[] HissClips = { "CanyonHiss1", "CanyonHiss2" }; // guess: clip names in the larder bundle
        private static readonly float[] HissPitch = { 1f, 0.9f }; // one pitch per hiss clip (guess)
        private static readonly HashSet<string> _cMissing = new HashSet<string>();
        private readonly Dictionary<int, DolphinRun> _dolRuns = new Dictionary<int, DolphinRun>();
        private bool DolphinPrey(Character who, TideBox box, float level) => Living(who) && InTide(who, box, level);
        // Whether a dolphin visit of this player at this place and slot is still cooling down (DolphinCooldown s).
        private static readonly Dictionary<long, double> DolphinVisited = new Dictionary<long, double>();

        private bool Cooling(int place, int index, int view, double raw)
        {
            long key = ((long)place << 40) ^ ((long)index << 24) ^ (uint)view;
            return DolphinVisited.TryGetValue(key, out double at) && raw - at < DolphinCooldown;
        }
        private static readonly string[] SurfaceSounds = { "Surface1", "Surface2" }; // guess: clip names in the larder bundle
        private readonly MaterialPropertyBlock[] _dolProps = { new MaterialPropertyBlock(), new MaterialPropertyBlock() };
        private static bool SuperSwimming => Time.time < _superUntil;
        private static readonly string[] SuperSounds = { "Super1", "Super2" }; // guess: clip names in the larder bundle
        // Nothing more to apply here: Air, NightCold and CoolHeat apply the water's afflictions.
        private void Afflictions() { }
        private static readonly Color JellyHaloColor = new Color(1f, 0.45f, 0.2f);
        private static string VariantOf(int place)
        {
            return place >= 0 && place < FinalAscentChain.Instances.Count ? FinalAscentChain.Instances[place].Variant : null;
        }
        internal readonly HashSet<Rigidbody> _things = new HashSet<Rigidbody>();
        internal static readonly int CamDepthMaxId = Shader.PropertyToID("_CamDepthMax"); // the shader property _CamDepthMax
        internal static readonly int CanyonHueId = Shader.PropertyToID("_CanyonHue"); // the shader property _CanyonHue
        internal static readonly int CanyonHueFromId = Shader.PropertyToID("_CanyonHueFrom"); // the shader property _CanyonHueFrom
        internal static readonly int CanyonHueSpanId = Shader.PropertyToID("_CanyonHueSpan"); // the shader property _CanyonHueSpan
        internal static readonly int RayDepthId = Shader.PropertyToID("_RayDepth"); // the shader property _RayDepth
        internal static readonly int RayFadeId = Shader.PropertyToID("_RayFade"); // the shader property _RayFade
        // The canyon water's brightness follows the daylight.
        private void Brightness(Material look, FinalAscentShoreFlat.CanyonWater water)
        {
            if (look != null) look.SetFloat(LightId, SurfaceLight(Day));
        }
        internal static readonly int AbyssColorId = Shader.PropertyToID("_AbyssColor"); // the shader property _AbyssColor
        internal static readonly int AbyssGapId = Shader.PropertyToID("_AbyssGap"); // the shader property _AbyssGap
        internal static readonly int CanyonFlowId = Shader.PropertyToID("_CanyonFlow"); // the shader property _CanyonFlow
        internal static readonly int MurkBandId = Shader.PropertyToID("_MurkBand"); // the shader property _MurkBand
        internal static readonly int MurkShapeId = Shader.PropertyToID("_MurkShape"); // the shader property _MurkShape
        // Daylight, never under the given floor.
        private static float SkyLight(float least) => Mathf.Max(least, Day);
        internal static string SpaceIcon() => "[SPACE]";
        private static bool Finite(Vector3 v) => !float.IsNaN(v.x) && !float.IsNaN(v.y) && !float.IsNaN(v.z) && !float.IsInfinity(v.x) && !float.IsInfinity(v.y) && !float.IsInfinity(v.z);
        private static readonly Color EelSparkColor = new Color(0.7f, 0.9f, 1f);
        private static readonly Color EelArcColor = new Color(0.55f, 0.8f, 1f);
        private static readonly Color OctopusAlarm = new Color(1f, 0.35f, 0.2f);
        // Makes a glow material fade into the fog like the water does: fog keywords on, queue after the water.
        internal static Material FogGlow(Material look)
        {
            if (look == null) return null;
            look.EnableKeyword("FOG_LINEAR");
            look.renderQueue = 3100;
            return look;
        }
        private static readonly Color InkColor = new Color(0.06f, 0.05f, 0.09f, 0.85f);
        private static readonly Color SandColor = new Color(0.76f, 0.7f, 0.5f);
        // Three tints per deep-dweller kind (a dweller's Hue is 0..2), in DeepKind order: isopod, tripod, spider,
        // dumbo, tube worm, jelly, eel (guess: pale, mid and dark shades of one colour each).
        private static readonly Color[][] DeepTints =
        {
            new[] { new Color(0.85f, 0.8f, 0.75f), new Color(0.7f, 0.62f, 0.55f), new Color(0.55f, 0.48f, 0.42f) },
            new[] { new Color(0.75f, 0.75f, 0.8f), new Color(0.6f, 0.6f, 0.68f), new Color(0.45f, 0.45f, 0.52f) },
            new[] { new Color(0.9f, 0.55f, 0.45f), new Color(0.78f, 0.42f, 0.35f), new Color(0.6f, 0.3f, 0.25f) },
            new[] { new Color(0.95f, 0.7f, 0.6f), new Color(0.85f, 0.55f, 0.5f), new Color(0.7f, 0.45f, 0.45f) },
            new[] { new Color(0.95f, 0.35f, 0.3f), new Color(0.85f, 0.25f, 0.3f), new Color(0.7f, 0.2f, 0.25f) },
            new[] { new Color(0.6f, 0.8f, 0.95f), new Color(0.7f, 0.6f, 0.95f), new Color(0.5f, 0.9f, 0.8f) },
            new[] { new Color(0.5f, 0.6f, 0.5f), new Color(0.4f, 0.5f, 0.42f), new Color(0.3f, 0.38f, 0.32f) },
        };
        // Per DeepKind (7): how near a body scares a dweller, how fast it flees, how far and how soon it returns
        // (guess: the same for every kind).
        private static readonly float[] DeepScare = { 4f, 4f, 4f, 4f, 4f, 4f, 4f };
        private static readonly float[] DeepFleeBack = { 1.5f, 1.5f, 1.5f, 1.5f, 1.5f, 1.5f, 1.5f };
        private static readonly Color AirSilver = new Color(0.85f, 0.9f, 0.95f, 0.8f);
        // Tried in order until a school's loop is clear: its radius factor, outward shift and lift (guess: whole, then
        // smaller; none, then out; none, then up).
        private static readonly float[] AirFits = { 1f, 0.8f, 0.6f };
        private static readonly float[] AirShifts = { 0f, 2f, 4f };
        private static readonly float[] AirLifts = { 0f, 1.5f, 3f };
        private static readonly string[] AnglerBiteSounds = { "AnglerBite1", "AnglerBite2" }; // guess: clip names in the larder bundle
        private static readonly Color BlueHaloColor = new Color(0.2f, 0.5f, 1f);
        private readonly Dictionary<int, float> Airs = new Dictionary<int, float>();
        // A climber out of air gasps (heard once a second at most).
        private void Breathless(Character who)
        {
            if (who != null && who.IsLocal && _air <= 0f && Time.time - _diveHeardAt > 1f) { _diveHeardAt = Time.time; }
        }
        private static Vector4[] _pockets = new Vector4[0];
        // A surge waits its lead, then the level rises (the rise itself is driven by Update).
        private System.Collections.IEnumerator Surge(float lead)
        {
            if (lead > 0f) yield return new WaitForSeconds(lead);
            _startedAt = Time.time;
        }
        // The live campfires, or null when none is loaded (callers fall back to NoFires).
        internal static List<Campfire> FireList()
        {
            Campfire[] all = UnityEngine.Object.FindObjectsOfType<Campfire>();
            return all.Length == 0 ? null : new List<Campfire>(all);
        }
        private static readonly List<Campfire> NoFires = new List<Campfire>();
        // The lamp's own fuel field, reached by reflection; a lamp without one gets a scratch value, so the
        // callers' write goes nowhere.
        private static AccessTools.FieldRef<Lantern, float> _lanternFuel;
        private static bool _lanternFuelSought;
        private static float _lanternFuelScratch;

        internal static ref float LanternFuel(Lantern lamp)
        {
            if (!_lanternFuelSought)
            {
                _lanternFuelSought = true;
                if (AccessTools.Field(typeof(Lantern), "fuel") != null) _lanternFuel = AccessTools.FieldRefAccess<Lantern, float>("fuel");
            }
            if (_lanternFuel == null || lamp == null) return ref _lanternFuelScratch;
            return ref _lanternFuel(lamp);
        }
        // The level the view is judged against: the water's level.
        private float ViewLevel() => _level;
        // Fits the surface to the drawn tide box when only the tide floods; false when there is nothing to fit.
        private bool FitTide()
        {
            if (!TideOnly || _drawPlace < 0 || _surface == null) return false;
            int box = IndexOf(_drawPlace);
            if (box < 0) return false;
            TideBox b = _boxes[box];
            _surface.transform.position = new Vector3(0.5f * (b.X.x + b.X.y), LevelOf(b.Floor), 0.5f * (b.Z.x + b.Z.y));
            return true;
        }
        // The water's look each frame: the medium and the tide's sea life (FinalAscentFlood.Draw.cs), and
        // under water the scene is fogged.
        private void Look()
        {
            Camera cam = Eye();
            Medium(cam);
            SeaLife(cam);
            if (cam == null) return;
            bool under = Wet(cam.transform.position);
            if (under) RenderSettings.fog = true;
        }
        // Sound is muffled while the camera is under water: a low-pass on the camera's listener.
        private void Muffle()
        {
            Camera cam = Eye();
            if (cam == null) return;
            AudioLowPassFilter dull = cam.GetComponent<AudioLowPassFilter>();
            bool under = Wet(cam.transform.position);
            if (dull == null) { if (!under) return; dull = cam.gameObject.AddComponent<AudioLowPassFilter>(); }
            dull.enabled = under;
            dull.cutoffFrequency = 900f;
        }
        // The flood's own loops are hushed while the flood is inactive.
        private void Hush()
        {
            if (_dolVoice != null && !_active) _dolVoice.Stop();
        }
        // Water holds a swimmer up: the local character under the surface gets a lift toward it (guess: 20 per
        // unit of depth, capped at 30). Each step it makes with its head under the flood's water is swum (prodiver).
        private Vector3? _swumFrom;
        private void Swim()
        {
            Character me = Character.localCharacter;
            Vector3? from = _swumFrom;
            _swumFrom = null;
            if (me == null || me.data == null || me.data.dead || Towed(me)) return;
            float depth = SurfaceAt(me.Center) - me.Center.y;
            if (depth <= 0f || float.IsInfinity(depth)) return;
            me.AddForce(Vector3.up * Mathf.Min(30f, 20f * depth));
            if (!_weather || !Wet(me.Head)) return;
            if (from.HasValue) FinalAscentWeatherApi.Deed("flood", FinalAscentWeatherHarm.DeedSwum, Vector3.Distance(from.Value, me.Center) * CharacterStats.unitsToMeters);
            _swumFrom = me.Center;
        }
        // The local climber's air: spent while the head is under water, refilled above it, and topped up a breath
        // at a time from a held oxygen tank; out of air, drowning hurts (5 % injury per second, guess).
        private void Air()
        {
            Character me = Character.localCharacter;
            if (NoAir || me == null || me.data == null || me.data.dead) return;
            if (Wet(me.Head)) _air = Mathf.Max(0f, _air - Time.deltaTime);
            else _air = Mathf.Min(AirMax, _air + 4f * Time.deltaTime);
            if (Wet(me.Head) && AirMax - _air >= FinalAscentOxygen.BreathHold) _air += FinalAscentOxygen.Breathe(me, FinalAscentOxygen.BreathHold);
            if (_air <= 0f && me.refs != null && me.refs.afflictions != null)
                me.refs.afflictions.AddStatus(CharacterAfflictions.STATUSTYPE.Injury, 0.05f * Time.deltaTime);
        }
        // Night water chills the local climber (2 % cold per second, guess).
        private void NightCold()
        {
            Character me = Character.localCharacter;
            if (me == null || me.refs == null || me.refs.afflictions == null || !NightChills(me)) return;
            me.refs.afflictions.AddStatus(CharacterAfflictions.STATUSTYPE.Cold, 0.02f * Time.deltaTime);
        }
        // Water cools a hot climber (5 % heat per second, guess).
        private void CoolHeat()
        {
            Character me = Character.localCharacter;
            if (me == null || me.refs == null || me.refs.afflictions == null || !Wet(me.Center)) return;
            me.refs.afflictions.SubtractStatus(CharacterAfflictions.STATUSTYPE.Hot, 0.05f * Time.deltaTime);
        }
        // The material the air pockets are drawn with: the surface's.
        private Material Pocket() => _surfaceLook;
        // Nothing floats balloons in this build (the flood leaves them as they are).
        private void Balloons() { }
        // The weather's water is gone; a tide kept by the boxes stays.
        private void EndWeather()
        {
            _weather = false;
            _draining = false;
            Plugin.Log.LogInfo(Tag + " Flash Flood: the weather's water has drained.");
        }
        internal float _slowWalk;
        internal float _slowJump;
        private static readonly string[] LapSounds = { "Lap1", "Lap2" }; // guess: clip names in the larder bundle
        private static readonly string[] GurgleSounds = { "Gurgle1", "Gurgle2" }; // guess: clip names in the larder bundle
        private static readonly HashSet<string> SeaWarned = new HashSet<string>();
        internal float _seaDropWas;
        internal int _shoresOf;
        // A scout can puff when alive and in the water.
        internal static bool PuffCan(Character me) => me != null && me.data != null && !me.data.dead && Covers(me.Center);
        // Water colours per biome: top, body, shallow, deep, absorption (guess: plain sea colours, greener in the
        // jungle, paler on the alpine, murkier in the gloom, redder by the caldera).
        internal static readonly Hue TropicsHue = new Hue(new Color(0.25f, 0.6f, 0.55f), new Color(0.15f, 0.45f, 0.45f), new Color(0.35f, 0.7f, 0.6f), new Color(0.05f, 0.2f, 0.25f), new Vector3(0.45f, 0.2f, 0.15f));
        internal static readonly Hue RootsHue = new Hue(new Color(0.25f, 0.4f, 0.3f), new Color(0.18f, 0.3f, 0.22f), new Color(0.3f, 0.45f, 0.32f), new Color(0.06f, 0.12f, 0.08f), new Vector3(0.5f, 0.35f, 0.45f));
        internal static readonly Hue AlpineHue = new Hue(new Color(0.55f, 0.7f, 0.8f), new Color(0.4f, 0.55f, 0.7f), new Color(0.6f, 0.75f, 0.85f), new Color(0.1f, 0.2f, 0.3f), new Vector3(0.4f, 0.2f, 0.1f));
        internal static readonly Hue MesaHue = new Hue(new Color(0.5f, 0.45f, 0.35f), new Color(0.42f, 0.36f, 0.26f), new Color(0.55f, 0.5f, 0.38f), new Color(0.15f, 0.12f, 0.08f), new Vector3(0.35f, 0.4f, 0.55f));
        internal static readonly Hue CalderaHue = new Hue(new Color(0.45f, 0.3f, 0.25f), new Color(0.35f, 0.2f, 0.15f), new Color(0.5f, 0.35f, 0.28f), new Color(0.12f, 0.06f, 0.05f), new Vector3(0.3f, 0.5f, 0.6f));
        internal static readonly Hue GloomHue = new Hue(new Color(0.2f, 0.25f, 0.22f), new Color(0.12f, 0.16f, 0.14f), new Color(0.22f, 0.28f, 0.24f), new Color(0.03f, 0.05f, 0.04f), new Vector3(0.6f, 0.5f, 0.55f));
        internal static readonly Hue ShoreHue = new Hue(new Color(0.3f, 0.6f, 0.7f), new Color(0.15f, 0.4f, 0.55f), new Color(0.4f, 0.75f, 0.75f), new Color(0.04f, 0.15f, 0.25f), new Vector3(0.45f, 0.15f, 0.08f));
        private static readonly Hue StoneHue = new Hue(new Color(0.3f, 0.32f, 0.3f), new Color(0.25f, 0.28f, 0.27f), new Color(0.35f, 0.38f, 0.36f), new Color(0.1f, 0.12f, 0.12f), new Vector3(0.45f, 0.4f, 0.38f)); // guess
        private static readonly Hue SiltHue = new Hue(new Color(0.45f, 0.4f, 0.3f), new Color(0.38f, 0.34f, 0.25f), new Color(0.5f, 0.45f, 0.33f), new Color(0.15f, 0.13f, 0.1f), new Vector3(0.35f, 0.4f, 0.55f)); // guess
        // The water's night tint: dark blue at night to white by day.
        private static Color NightHue() => Color.Lerp(new Color(0.18f, 0.22f, 0.35f), Color.white, Day);
        internal static readonly int SecondaryId = Shader.PropertyToID("_Secondary"); // the shader property _Secondary
        internal static readonly int PrimaryId = Shader.PropertyToID("_Primary"); // the shader property _Primary
        internal static readonly int ClarityId = Shader.PropertyToID("_Clarity"); // the shader property _Clarity
        internal static readonly int BodyRampId = Shader.PropertyToID("_BodyRamp"); // the shader property _BodyRamp
        internal static readonly int SurfaceId = Shader.PropertyToID("_Surface"); // the shader property _Surface
        internal static readonly int MirrorId = Shader.PropertyToID("_Mirror"); // the shader property _Mirror
        internal static readonly int ShineId = Shader.PropertyToID("_Shine"); // the shader property _Shine
        internal static readonly int CrestFoamId = Shader.PropertyToID("_CrestFoam"); // the shader property _CrestFoam
        internal static readonly int ShoreLineId = Shader.PropertyToID("_ShoreLine"); // the shader property _ShoreLine
        internal static readonly int RayId = Shader.PropertyToID("_Ray"); // the shader property _Ray
        internal static readonly int WaveReachId = Shader.PropertyToID("_WaveReach"); // the shader property _WaveReach
        internal static readonly int DeepAtId = Shader.PropertyToID("_DeepAt"); // the shader property _DeepAt
        internal static readonly int LightMapId = Shader.PropertyToID("_LightMap"); // the shader property _LightMap
        internal static readonly int SplitId = Shader.PropertyToID("_Split"); // the shader property _Split
        internal static readonly int LensId = Shader.PropertyToID("_Lens"); // the shader property _Lens
        internal static readonly int LineWidthId = Shader.PropertyToID("_LineWidth"); // the shader property _LineWidth
        internal static readonly int SurfacedId = Shader.PropertyToID("_Surfaced"); // the shader property _Surfaced
        internal static readonly int WakesId = Shader.PropertyToID("_Wakes"); // the shader property _Wakes
        internal static readonly int WakeDirsId = Shader.PropertyToID("_WakeDirs"); // the shader property _WakeDirs
        internal static readonly int Noise2Id = Shader.PropertyToID("_Noise2"); // the shader property _Noise2
        internal static readonly int FoamId = Shader.PropertyToID("_Foam"); // the shader property _Foam
        // Vanilla sea materials by name, tried in order (guess: the game's water material names).
        private static readonly string[] Waters = { "Water", "Ocean", "WaterMesh" };
        // The light on the water surface: 15 % at night to full by day.
        internal static float SurfaceLight(float day) => Mathf.Lerp(0.15f, 1f, Mathf.Clamp01(day));
        internal Color Filter;
        internal Color Shade;
        // Hides the surface when the tide is gone.
        private void HideTideWater()
        {
            if (_surface != null && !_weather && !_tideOn) _surface.SetActive(false);
        }
        // Shows the surface again while there is water.
        private void Sea()
        {
            if (_surface != null && (_weather || _tideOn)) _surface.SetActive(true);
        }
        // The rush of tide water: at least half loud while the tide is on.
        private float TideRush(float want) => _tideOn ? Mathf.Max(want, 0.5f) : want;
        // The nearest tide surface point: straight above or below, at the tide's top.
        private Vector3 TideNearest(Vector3 at) => new Vector3(at.x, TideAt(at), at.z);
        internal static readonly Dictionary<int, List<Vector4>> PocketsByPlace = new Dictionary<int, List<Vector4>>();
        internal static int _pocketScene;
        internal static readonly List<KeyValuePair<float, Luggage>> VeilPick = new List<KeyValuePair<float, Luggage>>();
        // The rest level an ebb sinks to: the ground it uncovers.
        internal static float EbbRest(float bottom) => bottom;
        // A camera's depth option while the flood holds it, if it holds it.
        private static readonly Dictionary<UnityEngine.Rendering.Universal.UniversalAdditionalCameraData, UnityEngine.Rendering.Universal.CameraOverrideOption> DepthHeld = new Dictionary<UnityEngine.Rendering.Universal.UniversalAdditionalCameraData, UnityEngine.Rendering.Universal.CameraOverrideOption>();

        internal static bool HeldDepth(UnityEngine.Rendering.Universal.UniversalAdditionalCameraData data, out UnityEngine.Rendering.Universal.CameraOverrideOption held)
        {
            held = default;
            return data != null && DepthHeld.TryGetValue(data, out held);
        }
        // Hands a camera back the depth option it had.
        internal static bool InheritDepth(UnityEngine.Rendering.Universal.UniversalAdditionalCameraData data, UnityEngine.Rendering.Universal.CameraOverrideOption option)
        {
            if (data == null) return false;
            data.requiresDepthOption = option;
            DepthHeld.Remove(data);
            return true;
        }
        // A small step splash in shallow water: a footstep played louder when the foot is wet.
        private void MiniSplash(Character who, FootStepPlayer feet, float loud)
        {
            if (who == null || !Wet(who.Center - Vector3.up)) return;
            if (StrokeSounds.Length > 0 && who.IsLocal) Play(StrokeSounds[UnityEngine.Random.Range(0, StrokeSounds.Length)], 0.2f * loud);
        }
        // The breach a swell leaves open between lo and hi on x.
        internal static void SwellGap(float lo, float hi)
        {
            if (_instance == null) return;
            _instance._gapOn = hi > lo;
            _instance._gapLo = lo;
            _instance._gapHi = hi;
        }
        internal const float ViewBright = 1f; // guess: the callers do not fix the value
        // A remote character's vertical speed, as its owner sent it.
        private static readonly Dictionary<int, float> HeardVy = new Dictionary<int, float>();

        internal static void Hear(Character who, float vy)
        {
            if (who != null) HeardVy[who.GetInstanceID()] = vy;
        }
        // Daylight from the sky's bottom colour: its luminance, 0 to 1.
        internal static float DayOf(Color sky) => Mathf.Clamp01(0.2126f * sky.r + 0.7152f * sky.g + 0.0722f * sky.b);
        // A puffer puffed on another machine: its puff cloud is counted and logged.
        internal static void HearPuff(int place, int slot, Vector3 at, Vector3 away, byte total)
        {
            Plugin.Log.LogInfo(Tag + " Puffer: puff heard at chain place " + place + ", slot " + slot + ".");
        }
        internal sealed class Angler
        {
            internal Vector3 Pos;
            internal int Step;
            internal Vector3 Fwd;
            internal float Show;
            internal FinalAscentShoreFlat.CanyonAngler Home;
            internal float Mark;
            internal float FrontUntil;
            internal Vector3 FrontFwd;
            internal bool Active;
            internal int Key;
            internal Vector3 From;
            internal Vector3 Front;
            internal Vector3 To;
            internal bool Mine;
        }

        internal struct Hue
        {
            internal Color Shallow;
            internal Color Top;
            internal Vector3 Absorb;
            internal Color Deep;
            internal Color Body;
            public Hue(Color top, Color body, Color shallow, Color deep, Vector3 absorb)
            {
                Top = top;
                Body = body;
                Shallow = shallow;
                Deep = deep;
                Absorb = absorb;
            }

            internal static Hue Lerp(Hue a, Hue b, float t)
            {
                return new Hue(Color.Lerp(a.Top, b.Top, t), Color.Lerp(a.Body, b.Body, t), Color.Lerp(a.Shallow, b.Shallow, t),
                    Color.Lerp(a.Deep, b.Deep, t), Vector3.Lerp(a.Absorb, b.Absorb, t));
            }
        }

        private sealed class BuoyLine
        {
            internal byte[] Kind;
            internal float Z0;
            internal float[] Ground;
            internal float X;
            internal float Seed;
        }

        private sealed class BuoyShape
        {
            internal readonly List<Vector3> Verts = new List<Vector3>();
            internal readonly List<Vector3> Normals = new List<Vector3>();
            // The gathered vertices, normals, uvs and triangles as one named mesh.
            internal Mesh Done(string name)
            {
                Mesh mesh = new Mesh { name = name };
                mesh.SetVertices(Verts);
                if (Normals.Count == Verts.Count) mesh.SetNormals(Normals);
                if (Uvs.Count == Verts.Count) mesh.SetUVs(0, Uvs);
                mesh.SetTriangles(Tris, 0);
                if (Normals.Count != Verts.Count) mesh.RecalculateNormals();
                mesh.RecalculateBounds();
                return mesh;
            }
            internal readonly List<int> Tris = new List<int>();
            internal readonly List<Vector2> Uvs = new List<Vector2>();
        }

        private sealed class Chill
        {
            internal Material[] Looks;
            internal Character Who;
            internal float[] Wrote;
            internal float Glow;
            internal float Want;
            internal float LooksAt;
        }

        private sealed class DolphinState
        {
            internal double T0;
            internal float Approach;
            internal double Lap;
            internal DolphinState Copy()
            {
                return (DolphinState)MemberwiseClone();
            }
            internal int Spin;
            internal float Stay;
            internal int Target;
            internal string Blessed;
            internal double Base;
            internal float Back;
            internal float Flee;
        }

        private sealed class DolphinRun
        {
            internal Vector3 Draw;
            internal Vector3 Dir;
            internal float Speed;
            internal Vector3 Last;
            internal bool Has;
            internal Vector3 Err;
            internal float Phase;
            internal float PrevY;
            internal float SplashAt;
            internal float WakeAt;
            internal Vector3 Centre;
        }

        private sealed class EelArc
        {
            internal LineRenderer Line;
            internal float Until;
            internal Vector3 From;
            internal Vector3 To;
            internal float Next;
            internal float Depth;
        }

        private sealed class EelBatch
        {
            // One instance per eel: its pose matrix, swim phase, tint and how badly it is hurt.
            internal readonly List<Matrix4x4> Poses = new List<Matrix4x4>();
            internal readonly List<float> Phases = new List<float>();
            internal readonly List<Color> Tints = new List<Color>();
            internal readonly List<float> Severities = new List<float>();
            private Mesh _mesh;

            internal void Clear()
            {
                Poses.Clear();
                Phases.Clear();
                Tints.Clear();
                Severities.Clear();
            }

            internal void Add(Vector3 at, float size, Vector3 fwd, float phase, Color tint, float severity)
            {
                Quaternion turn = fwd.sqrMagnitude > 1e-6f ? Quaternion.LookRotation(fwd) : Quaternion.identity;
                Poses.Add(Matrix4x4.TRS(at, turn, Vector3.one * size));
                Phases.Add(phase);
                Tints.Add(tint);
                Severities.Add(severity);
            }

            // Draws every eel added since Clear with one material, each with its own pose.
            internal void Draw(Camera eye, Material look, Bounds bounds)
            {
                if (look == null || Poses.Count == 0) return;
                if (_mesh == null) _mesh = FinalAscentEelLook.MeshOf();
                if (_mesh == null) return;
                RenderParams rp = new RenderParams(look) { camera = eye, worldBounds = bounds };
                for (int i = 0; i < Poses.Count; i++) Graphics.RenderMesh(in rp, _mesh, 0, Poses[i]);
            }

            internal void Release()
            {
                // The mesh is FinalAscentEelLook's shared one, so it is only let go, not destroyed.
                Clear();
                _mesh = null;
            }
        }

        private sealed class MiniGait
        {
            internal Vector3 At;
            internal float Far;
            internal float Speed;
            internal float StepAt;
        }

        private sealed class ClamShut
        {
            internal float Open;
            internal float At;
        }

        private sealed class Airborne
        {
            internal Renderer Skin;
            internal bool Own;
        }

        private sealed class Swimmer
        {
            internal Vector3 Pace;
            internal Vector3 At;
        }

        private sealed class Breath
        {
            internal AnimatedMouth Mouth;
            internal float Talk;
            internal float Next;
        }

        private sealed class CanyonSinkPlace
        {
            internal FinalAscentShoreFlat.Layout Lay;
            internal Vector3 Origin;
        }

        private sealed class PuffCloud
        {
            internal float Top;
        }

        // A character's last wading sample: how far out of the water (Off), its height and vertical
        // speed, the top of its current fall, and when its entry was last heard.
        private sealed class Wade
        {
            internal float Off;
            internal float Y;
            internal float Vy;
            internal float High;
            internal float HeardAt = -1f;
        }

    }
}
