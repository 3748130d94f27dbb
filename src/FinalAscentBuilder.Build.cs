/*
 * Places the stacked biome blocks and builds the mountain on load. Fixed vectors and the Offsets
 * table give each biome block's translation and the Kiln summit point. ProbeSeam measures with
 * raycasts how high one block really sits over another, switching each block on in turn. Build is
 * a coroutine: it waits for the room join and for the scene's collider and view counts to stop
 * changing. It then pauses the message queue, script-steps physics and blanks cameras, runs
 * BuildInner's steps, and restores all of these in its finally block. HeightFog keeps the shader's
 * global fog height at the game's own value plus a lift.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using ExitGames.Client.Photon;
using HarmonyLib;
using Photon.Pun;
using UnityEngine;
using UnityEngine.SceneManagement;
using Peak.LevelGeneration;

namespace TrueFinalAscent;


internal static partial class FinalAscentBuilder
{
    /// <summary>Where a chain's camp lies: the Citadel camp, or the Kiln summit entry with the campfire shift,
    /// moved by the chain's offset and growth.</summary>
    internal static UnityEngine.Vector3 DomeCampPoint(ChainKind kind, UnityEngine.Vector3 offset, UnityEngine.Vector3 grow)
    {
        // A Citadel chain anchors on its camp directly, while a Kiln chain anchors on the summit
        // entry plus the campfire shift; with zero offset and zero growth, a Kiln chain yields
        // KilnSummitEntry + (-1.8, 0, -28.8).
        var anchor = kind == ChainKind.Citadel
            ? FinalAscentChain.CitadelCamp + offset
            : FinalAscentChain.KilnSummitEntry + offset + FinalAscentBuilder.KilnCampfireShift;
        return grow != UnityEngine.Vector3.zero ? anchor + grow : anchor;
    }

    internal static UnityEngine.GameObject PeakCap => _peakCap;

    /// <summary>
    /// Picks the first source that applies: the chain instance at index k during a chain run, then
    /// the Volcano offset during a chain run, then the classic point.
    /// </summary>
    static UnityEngine.Vector3 KilnSummitPoint(int k)
    {
        if (_chainRun != null && k >= 0 && k < FinalAscentChain.Instances.Count)
        {
            var t = FinalAscentChain.Instances[k];
            return DomeCampPoint(t.Kind, t.Offset, t.Grow);
        }
        // Only reached during a chain run when k is out of range, for example negative or past the
        // instance count.
        if (_chainRun != null && Offsets.TryGetValue(Biome.BiomeType.Volcano, out var box))
            return FinalAscentChain.KilnSummitEntry + box + KilnCampfireShift;
        // The classic lift is added only outside a chain run; during a chain run with no Volcano
        // entry in Offsets, the classic point is returned unlifted.
        var lift = _chainRun == null ? FinalAscentModBiomes.ClassicLift : 0;
        return lift == 0 ? ClassicKilnSummitPoint() : ClassicKilnSummitPoint() + new UnityEngine.Vector3(0f, lift, 0f);
    }

    /// <summary>
    /// Worked out: (0, 1187.7, 2134.5) + (9.8, 601.7, 1116.8) + (-1.8, 0, -28.8) = (8.0, 1789.4,
    /// 3222.5).
    /// </summary>
    static UnityEngine.Vector3 ClassicKilnSummitPoint()
        => new UnityEngine.Vector3(0f, 1187.7f, 2134.5f) + CalderaOffset + KilnCampfireShift;

    static readonly System.Collections.Generic.HashSet<PSC_Height> SeenHeights = new System.Collections.Generic.HashSet<PSC_Height>();

    static readonly System.Reflection.MethodInfo DetectBiomesMethod = AccessTools.Method(typeof(MapHandler), "DetectBiomes");

    static readonly UnityEngine.Vector3 CalderaOffset = new UnityEngine.Vector3(9.8f, 601.7f, 1116.8f);
    internal static readonly UnityEngine.Vector3 KilnCampfireShift = new UnityEngine.Vector3(-1.8f, 0f, -28.8f);
    static readonly UnityEngine.Vector3 GloomVanillaFoot = new UnityEngine.Vector3(2.8f, 836.7f, 1216.9f);
    /// <summary>
    /// This initializer calls ClassicKilnSummitPoint, which reads CalderaOffset and
    /// KilnCampfireShift, so both must stay declared above it in this file or they would still be
    /// zero here. Value: (8.0, 1789.4, 3222.5) - (2.8, 836.7, 1216.9) + (0, -5, -40) = (5.2, 947.7,
    /// 1965.6).
    /// </summary>
    static readonly UnityEngine.Vector3 GloomOffset = ClassicKilnSummitPoint() - GloomVanillaFoot + new UnityEngine.Vector3(0f, -5f, -40f);

    /// <summary>
    /// Translation for each biome's block: Shore and Tropics stay in place, Roots and Alpine share
    /// one shift, Volcano uses the caldera shift, and Peak and the cast values 8 and 9 all share
    /// GloomOffset.
    /// </summary>
    internal static readonly System.Collections.Generic.Dictionary<Biome.BiomeType, UnityEngine.Vector3> Offsets
        = new System.Collections.Generic.Dictionary<Biome.BiomeType, UnityEngine.Vector3>
    {
        { Biome.BiomeType.Shore, UnityEngine.Vector3.zero },
        { Biome.BiomeType.Tropics, UnityEngine.Vector3.zero },
        { Biome.BiomeType.Roots, new UnityEngine.Vector3(-0.7f, 279.7f, 423f) },
        { Biome.BiomeType.Alpine, new UnityEngine.Vector3(-0.7f, 279.7f, 423f) },
        { Biome.BiomeType.Mesa, new UnityEngine.Vector3(12.6f, 596.5f, 1107.7f) },
        { Biome.BiomeType.Volcano, CalderaOffset },
        { (Biome.BiomeType)8, GloomOffset },
        { Biome.BiomeType.Peak, GloomOffset },
        { (Biome.BiomeType)9, GloomOffset },
    };

    internal static readonly System.Collections.Generic.List<System.Collections.Generic.KeyValuePair<string, UnityEngine.Vector3>> StageMarkers
        = new System.Collections.Generic.List<System.Collections.Generic.KeyValuePair<string, UnityEngine.Vector3>>();

    /// <summary>
    /// Stays -1 until Build records the active scene's handle.
    /// </summary>
    static int _buildScene = -1;

    /// <summary>Build step names and the load text key each one shows.</summary>
    static readonly System.Collections.Generic.Dictionary<string, string> StepKeys = new System.Collections.Generic.Dictionary<string, string>
    {
        { "Baukasten-Kette planen", "load.prepare" },
        { "Absturzstelle loesen", "load.prepare" },
        { "Startgrat abtragen", "load.prepare" },
        { "Save start templates", "load.prepare" },
        { "Startplatz bauen", "load.prepare" },
        { "Solo exits", "load.prepare" },
        { "Solo footings", "load.prepare" },
        { "Grow after generation", "load.prepare" },
        { "Gipfel aufsetzen", "load.prepare" },
        { "Baukasten-Wurzeln bereitstellen", "load.prepare" },
        { "Strip mid-chain Citadel roofs", "load.prepare" },
        { "Luecken am Biom-Anfang schliessen", "load.prepare" },
        { "Build Nadir fronts", "load.prepare" },
        { "Build Nadir landings", "load.prepare" },
        { "Dress Nadir lips", "load.prepare" },
        { "Gipfel-Umland bauen", "load.prepare" },
        { "Gipfel auf die Zitadelle legen", "load.prepare" },
        { "Biome aktivieren und versetzen", "load.prepare" },
        { "Innenraum der Zitadelle aufschliessen", "load.prepare" },
        { "Unbeantwortbare Bedingungen stummschalten", "load.prepare" },
        { "Physik abgleichen", "load.prepare" },
        { "Hoehenschranken der Spawner nachziehen", "load.prepare" },
        { "Wuerfel auf den Seed setzen", "load.prepare" },
        { "Generierung", "load.gen" },
        { "Das Nichts bauen", "load.gen" },
        { "Nadir-Bausteine bauen", "load.gen" },
        { "Nahtstellen vermessen", "load.measure" },
        { "Kuppe des Kiln vermessen", "load.measure" },
        { "Nebel-Ursprünge und -Aussparungen nachziehen", "load.measure" },
        { "Nebelwaende nachziehen", "load.measure" },
        { "Weltkanten nachziehen", "load.measure" },
        { "Wetterzonen neu einmessen", "load.measure" },
        { "Lichtdaten neu backen", "load.light" },
        { "Segmente verdrahten", "load.wire" },
        { "Rufnummern rechnen", "load.wire" },
        { "Start-Rufe nachreichen", "load.wire" },
        { "Aufsteigende Gefahren nachziehen", "load.wire" },
        { "Condor-Aufsicht", "load.wire" },
        { "Pfeilfallen neu ausrichten", "load.wire" },
        { "Zitadelle nachzaehlen", "load.wire" },
        { "Lavafluesse im Kiln abraeumen", "load.props" },
        { "Wasserfall-Stummel abraeumen", "load.props" },
        { "Clear Shore plants off other blocks", "load.props" },
        { "Solo clean-up before packing", "load.props" },
        { "Clear Nadir podiums", "load.props" },
        { "Gipfelhoehe fuer den Endscreen messen", "load.wire" },
        { "Statuen zaehlen", "load.wire" },
        { "Etappenstand festhalten", "load.wire" },
        { "Beobachter abschalten", "load.wire" },
        { "Lagerfeuer zaehlen", "load.wire" },
        { "Ausgangslage festhalten", "load.prepare" },
        { "Fassungen abgleichen", "load.prepare" },
        { "Welt vollstaendig anschalten", "load.prepare" },
    };

    /// <summary>Height of the upper block over the lower one, measured by physics around the lower block's
    /// campfire; NaN if it cannot be measured.</summary>
    static float ProbeSeam(LevelGeneration levelGen, Biome.BiomeType lower, Biome.BiomeType upper)
    {
        // Either root missing makes the seam unmeasurable, so NaN is returned before anything is
        // switched on or off.
        var loRoot = FindBiomeRoot(levelGen, lower);
        var upRoot = FindBiomeRoot(levelGen, upper);
        if (loRoot == null || upRoot == null) return float.NaN;
        // The true argument includes inactive children, because a block root may currently be
        // switched off.
        var fire = loRoot.GetComponentInChildren<Campfire>(true);
        if (fire == null)
        {
            Plugin.Log.LogWarning(Tag + " No campfire in " + lower + " - seam not measurable.");
            return float.NaN;
        }
        var anchor = fire.transform.position;
        Plugin.Log.LogInfo(Tag + " Seam " + lower + " -> " + upper + ", anchor " + Fmt(anchor) + ":");

        // Probes over the outpost area (~35 u around the campfire), not one tile: only samples where both
        // blocks hit count - half-occupied samples are voted out as whiffs.
        float[] offsets = { -35f, -15f, 0f, 15f, 35f };
        var probes = new System.Collections.Generic.List<UnityEngine.Vector3>();
        // Five offsets on each axis give a 5 x 5 grid of 25 probes, reaching 35 units out from the
        // campfire in x and z.
        foreach (var dx in offsets) foreach (var dz in offsets)
            probes.Add(anchor + new UnityEngine.Vector3(dx, 0f, dz));
        // MeasureAll changes both blocks' active state, so the original states are saved here and
        // put back after both passes.
        bool loWasOn = loRoot.activeSelf, upWasOn = upRoot.activeSelf;
        var loH = MeasureAll(loRoot, upRoot, probes);
        var upH = MeasureAll(upRoot, loRoot, probes);
        loRoot.SetActive(loWasOn);
        upRoot.SetActive(upWasOn);
        // Syncs the physics scene with the restored active states, so later queries in this frame
        // see the blocks as they were.
        UnityEngine.Physics.SyncTransforms();
        var diffs = new System.Collections.Generic.List<float>();
        for (int i = 0; i < probes.Count; i++)
            if (!float.IsNaN(loH[i]) && !float.IsNaN(upH[i])) diffs.Add(upH[i] - loH[i]);
        // With fewer than three pairs the median is not trusted; for example, 2 of 25 usable
        // probes gives NaN.
        if (diffs.Count < 3)
        {
            Plugin.Log.LogWarning(Tag + "   Only " + diffs.Count + " usable probes of " + probes.Count + ".");
            return float.NaN;
        }
        diffs.Sort();
        // For an even count this takes the upper middle value: sorted diffs [-2, 1, 3, 10] give
        // index 2, which is 3.
        var delta = diffs[diffs.Count / 2];
        Plugin.Detail($"{Tag}   {diffs.Count} of {probes.Count} probes usable, median {delta:F1} " +
            $"({upper} sits this much higher than {lower}; negative means too low).");
        return delta;
    }

    /// <summary>Floor heights under every probe with only the wanted block switched on.</summary>
    static float[] MeasureAll(UnityEngine.GameObject wanted, UnityEngine.GameObject other, System.Collections.Generic.List<UnityEngine.Vector3> probes)
    {
        // Only the wanted block is active while its heights are taken; the caller restores both
        // states afterwards.
        wanted.SetActive(true);
        other.SetActive(false);
        // Without this sync, colliders toggled in this frame might not yet be in the physics scene
        // when the rays run.
        UnityEngine.Physics.SyncTransforms();
        var heights = new float[probes.Count];
        for (int i = 0; i < probes.Count; i++)
            heights[i] = GroundHeight(wanted, probes[i]);
        return heights;
    }

    /// <summary>Highest hit of the wanted block straight below the probe; NaN if it has none there.</summary>
    static float GroundHeight(UnityEngine.GameObject wanted, UnityEngine.Vector3 probe)
    {
        // The ray starts 600 units above the probe and runs 1800 units, so it covers floors from
        // 600 above to 1200 below the probe, on all layers, ignoring triggers.
        var hits = UnityEngine.Physics.RaycastAll(probe + UnityEngine.Vector3.up * 600f, UnityEngine.Vector3.down, 1800f, -1,
            UnityEngine.QueryTriggerInteraction.Ignore);
        float best = float.NaN;
        for (int i = 0; i < hits.Length; i++)
        {
            var t = hits[i].collider != null ? hits[i].collider.transform : null;
            // Hits on colliders outside the wanted block's hierarchy are skipped, so the result
            // never comes from another object.
            if (t == null || !t.IsChildOf(wanted.transform)) continue;
            if (float.IsNaN(best) || hits[i].point.y > best)
                best = hits[i].point.y;
        }
        return best;
    }

    /// <summary>Runs the build: waits for the room and for the scene to settle, then builds with the message
    /// queue paused, physics on script and cameras drawing nothing - all restored at the end.</summary>
    internal static IEnumerator Build()
    {
        // Building is set at once, so a second Build started during the waits below returns
        // immediately instead of running twice.
        if (Building) yield break;
        Building = true;
        _buildScene = SceneManager.GetActiveScene().handle;
        FinalAscentStartRpcs.Reset();
        FinalAscentMapCache.Forget();
        FinalAscentDespawn.Forget();
        FinalAscentSupplyDrop.Forget();
        FinalAscentVoidGuard.Reset();
        FinalAscentJumpGate.Reset();
        FinalAscentRoster.Latch();
        FinalAscentBaked.Announce();
        // Done and Ready are cleared before any waiting; the finally block sets Done again however
        // the build ends.
        Done = false;
        Ready = false;

        // The caller's simulation mode is saved here so the finally block can restore it after
        // script stepping.
        var simulation = Physics.simulationMode;
        var cameraMasks = new System.Collections.Generic.List<System.Collections.Generic.KeyValuePair<Camera, int>>();
        try
        {
            // Waits up to 45 seconds of game time, and only while connected but not yet in a room;
            // offline or disconnected runs skip the loop, and the keep-alive is ticked each waited
            // frame.
            float waitLeft = 45f;
            bool waited = false;
            while (waitLeft > 0f && PhotonNetwork.IsConnected && !PhotonNetwork.InRoom)
            {
                waited = true;
                waitLeft -= Time.deltaTime;
                FinalAscentKeepAlive.Tick();
                yield return null;
            }
            if (waited)
                Plugin.Log.LogInfo(Tag + " Waited for the room join - state now " +
                    $"{PhotonNetwork.NetworkClientState}, in room={PhotonNetwork.InRoom}.");
            if (PhotonNetwork.IsConnected && !PhotonNetwork.InRoom)
                Plugin.Log.LogWarning(Tag + " Still not in the room after 45s " +
                    $"({PhotonNetwork.NetworkClientState}) - the build continues anyway, " + "but the message queue keeps running.");

            // Only a non-master client in an online room with the mod active takes the client
            // path; hosts, offline play and inactive runs generate locally.
            FinalAscentDelivery.ClientMode = FinalAscent.Active && PhotonNetwork.InRoom && !PhotonNetwork.OfflineMode
                && !PhotonNetwork.IsMasterClient;
            FinalAscentDelivery.Listen();
            if (FinalAscentDelivery.ClientMode)
                Plugin.Log.LogInfo(Tag + " Delivery path: this machine does not generate, it waits for the host's island package.");

            // The scene counts as settled once the collider count and the view count stay
            // unchanged for 20 frames and at least 0.5 real seconds have passed. Any change resets
            // the quiet counter and takes new reference counts, and 900 frames is the hard cap.
            int lastColliders = -1, lastViews = -1, quietFrames = 0, frames = 0;
            float settleStart = Time.realtimeSinceStartup;
            while (frames < 900)
            {
                int colliders = UnityEngine.Object.FindObjectsByType<Collider>(FindObjectsSortMode.None).Length;
                int views = 0;
                foreach (var view in PhotonNetwork.PhotonViewCollection) views++;
                if (colliders == lastColliders && views == lastViews)
                    quietFrames++;
                else
                {
                    quietFrames = 0;
                    lastColliders = colliders;
                    lastViews = views;
                }
                // Example: if the counts stop changing at frame 5, quietFrames reaches 20 around
                // frame 25, and the loop exits there if half a second of real time has also
                // passed.
                if (quietFrames >= 20 && Time.realtimeSinceStartup - settleStart >= 0.5f) break;
                frames++;
                FinalAscentKeepAlive.Tick();
                yield return null;
            }
            if (frames >= 900)
                Plugin.Log.LogWarning($"{Tag} The scene did not settle within {900} frames " +
                    $"(last {lastColliders} colliders, {lastViews} view IDs) - " +
                    "the build starts anyway. If the mountain deviates, this is the first lead.");
            else
                Plugin.Log.LogInfo($"{Tag} Scene arrived after {frames} frames: " +
                    $"{lastColliders} active colliders, {lastViews} view IDs, " +
                    "twenty frames without stragglers. Only now does the message queue pause.");

            // The queue is paused only on a machine that generates while in a room; in client mode
            // it keeps running.
            if (PhotonNetwork.IsConnected && PhotonNetwork.InRoom && !FinalAscentDelivery.ClientMode)
                PhotonNetwork.IsMessageQueueRunning = false;

            // In script mode physics no longer steps by itself while the build runs.
            Physics.simulationMode = SimulationMode.Script;
            // Inactive cameras are not found and cameras already at mask 0 are skipped; only the
            // recorded ones are blanked and later restored.
            foreach (var cam in UnityEngine.Object.FindObjectsByType<Camera>(FindObjectsInactive.Exclude, FindObjectsSortMode.None))
            {
                if (cam == null || cam.cullingMask == 0) continue;
                cameraMasks.Add(new System.Collections.Generic.KeyValuePair<Camera, int>(cam, cam.cullingMask));
                cam.cullingMask = 0;
            }
            Plugin.Log.LogInfo($"{Tag} {cameraMasks.Count} cameras draw nothing during the build.");
            FinalAscentKeepAlive.Begin();
            FinalAscentLoadHud.Show();
            FinalAscentFrames.Mark();
            // Every step of BuildInner is passed through FinalAscentFrames and handed out by this
            // coroutine.
            foreach (var step in FinalAscentFrames.Through(BuildInner()))
                yield return step;
        }
        finally
        {
            // Runs when the iterator finishes, throws or is disposed, so cameras, physics mode and
            // the message queue are restored even if a step fails.
            FinalAscentKeepAlive.End();
            foreach (var pair in cameraMasks)
                if (pair.Key != null) pair.Key.cullingMask = pair.Value;
            // Warns only when a local character exists and the saved simulation mode was not
            // already Script.
            if (Character.localCharacter != null && simulation != SimulationMode.Script)
                Plugin.Log.LogWarning(Tag + " The local character was already standing during the build - in paused physics. It got past FinalAscentSpawnGate.");
            Physics.simulationMode = simulation;
            // The queue is set running whenever the client is connected, whether or not this build
            // paused it.
            if (PhotonNetwork.IsConnected)
            {
                Plugin.Log.LogInfo($"{Tag} Message queue resumes with {PhotonNetwork.NetworkingClient?.LoadBalancingPeer?.QueuedIncomingCommands} " +
                    "queued incoming commands.");
                PhotonNetwork.IsMessageQueueRunning = true;
            }
            // BuildGeneration goes up once per finished Build, failed ones included.
            Building = false;
            Done = true;
            FinalAscentSegments.BuildGeneration++;
        }
    }

    /// <summary>
    /// A top and a bottom wall object, stored per integer key in StageWalls.
    /// </summary>
    class StageWallPair { internal UnityEngine.GameObject Top, Bottom; }
    static readonly System.Collections.Generic.Dictionary<int, StageWallPair> StageWalls = new System.Collections.Generic.Dictionary<int, StageWallPair>();
    static readonly System.Collections.Generic.Dictionary<UnityEngine.GameObject, UnityEngine.GameObject> CopyBands
        = new System.Collections.Generic.Dictionary<UnityEngine.GameObject, UnityEngine.GameObject>();
    static readonly System.Collections.Generic.HashSet<UnityEngine.GameObject> CopyBandsDropped
        = new System.Collections.Generic.HashSet<UnityEngine.GameObject>();

    /// <summary>Fog child names and the biome each belongs to.</summary>
    static readonly System.Collections.Generic.Dictionary<string, Biome.BiomeType> FogChildNames = new System.Collections.Generic.Dictionary<string, Biome.BiomeType>
    {
        { "Beach", Biome.BiomeType.Shore },
        { "Tropics", Biome.BiomeType.Tropics },
        { "Roots", Biome.BiomeType.Roots },
        { "Alpine", Biome.BiomeType.Alpine },
        { "Mesa", Biome.BiomeType.Mesa },
        { "Caldera", Biome.BiomeType.Volcano },
        { "Volcano", Biome.BiomeType.Volcano },
        { "Tundra", Biome.BiomeType.Alpine },
        { "Glacier", Biome.BiomeType.Alpine },
        { "Peak", Biome.BiomeType.Peak },
    };

    internal static readonly UnityEngine.Vector3 BridgeFoot = new UnityEngine.Vector3(9f, 1188f, 2105f);
    static readonly System.Collections.Generic.Dictionary<int, UnityEngine.Vector3> MeasuredSummits = new System.Collections.Generic.Dictionary<int, UnityEngine.Vector3>();
    static readonly System.Collections.Generic.Dictionary<WindHeightEffect, UnityEngine.Vector2> WindHeightOriginals
        = new System.Collections.Generic.Dictionary<WindHeightEffect, UnityEngine.Vector2>();
    static readonly System.Reflection.FieldInfo PropSpawnData = AccessTools.Field(typeof(PropSpawner), "_propSpawnData");

    /// <summary>
    /// A wall with its starting position, the biome it aligns to, a label, an optional biome it is
    /// cloned for and its segment index.
    /// </summary>
    struct WallAnchor
    {
        public UnityEngine.GameObject wall;
        public UnityEngine.Vector3 originalPosition;
        public Biome.BiomeType alignTo;
        public string label;
        public Biome.BiomeType? cloneFor;
        public int segmentIndex;
    }

    /// <summary>Height fog over the lifts: holds the shader's fog height at the game's base plus the current
    /// lift, since the game rewrites that height from its fog profiles.</summary>
    internal static class HeightFog
    {
        /// <summary>
        /// The property ID is computed once and reused for every global read and write of the fog
        /// height.
        /// </summary>
        static readonly int HeightFogHeight = Shader.PropertyToID("HeightFogHeight");

        /// <summary>The fog height this mod wrote last; NaN before the first write. Anything that reads
        /// a different value is the game's profile - the old base moves along with the profile.</summary>
        static float _lastWritten = float.NaN;
        /// <summary>The last fog height the fog marker wrote; NaN before the first.</summary>
        static float _marker = float.NaN;
        /// <summary>
        /// Frame number of the marker's last write, so LateTick can tell whether the marker wrote
        /// during the current frame.
        /// </summary>
        static int _markerFrame = -1;
        /// <summary>
        /// _lift is the height added on top of the game's fog height; _base is the game's last fog
        /// height seen by Lifted.
        /// </summary>
        static float _lift, _base;
        /// <summary>
        /// Limits the late-pass log line to once per SetLift or Reset.
        /// </summary>
        static bool _lateTold;

        /// <summary>The fog marker wrote the shader for this frame.</summary>
        internal static void MarkerWrote(float height)
        {
            _marker = height;
            _markerFrame = Time.frameCount;
        }

        /// <summary>Puts the lift height under the next fog writes.</summary>
        internal static void SetLift(float lift, string why)
        {
            // Setting the same lift again is a no-op, so its log line is not repeated.
            if (Mathf.Approximately(_lift, lift)) return;
            // Only release where the fog has not moved on since the last write.
            if (FinalAscentBuilder.ChainBuild && !float.IsNaN(_lastWritten))
            {
                // Dropping to zero lift puts the base back only if the shader still holds this
                // mod's last write. Otherwise the game has already moved the fog on, and that
                // value is left alone.
                if (lift == 0f)
                {
                    if (Mathf.Abs(Shader.GetGlobalFloat(HeightFogHeight) - _lastWritten) <= 0.01f)
                        Shader.SetGlobalFloat(HeightFogHeight, _base);
                    _lastWritten = float.NaN;
                }
            }
            else _lastWritten = float.NaN;

            _lift = lift;
            _lateTold = false;
            Plugin.Detail($"{Tag}   Height fog follows {why} up by {lift:F0}.");
        }

        internal static void Reset()
        {
            _lift = 0f;
            _lastWritten = float.NaN;
            _marker = float.NaN;
            _markerFrame = -1;
            _lateTold = false;
        }

        /// <summary>Late pass: on a frame the marker wrote, hold the marker's height; otherwise hold the lifted
        /// base.</summary>
        internal static void LateTick()
        {
            // With no lift active, the game's fog height is left untouched.
            if (_lift == 0f) return;
            var cur = Shader.GetGlobalFloat(HeightFogHeight);
            float writeH;
            string who;
            // In a frame where the marker wrote, its height wins, and nothing is written if the
            // shader already holds it.
            if (_markerFrame == Time.frameCount && !float.IsNaN(_marker))
            {
                if (Mathf.Abs(cur - _marker) < 0.01f) return;
                writeH = _marker; who = "marker";
            }
            else
            {
                // If the shader still holds this mod's last write or the marker's height, nothing
                // has changed, and writing again would only repeat the value.
                if (!float.IsNaN(_lastWritten) && Mathf.Abs(cur - _lastWritten) <= 0.01f) return;
                if (!float.IsNaN(_marker) && Mathf.Abs(cur - _marker) < 0.01f) return;
                // Any other value is a fresh profile height from the game, so it becomes the new
                // base.
                writeH = Lifted(cur, _lastWritten, ref _base, _lift);
                _lastWritten = writeH;
                who = "lifted base";
            }
            Shader.SetGlobalFloat(HeightFogHeight, writeH);
            if (!_lateTold)
            {
                _lateTold = true;
                Plugin.Log.LogInfo($"{Tag} Height fog: late pass holds {who} {writeH:F1} over the game's {cur:F1} " +
                    $"(profile blend; lift {_lift:F0}).");
            }
        }

        internal static void Tick()
        {
            if (_lift == 0f) return;
            var cur = Shader.GetGlobalFloat(HeightFogHeight);
            // If the shader already holds the marker's height, the marker has set this frame's
            // fog, and nothing is written.
            if (!float.IsNaN(_marker) && Mathf.Abs(cur - _marker) < 0.01f) return;   // untouched
            _lastWritten = Lifted(cur, _lastWritten, ref _base, _lift);
            Shader.SetGlobalFloat(HeightFogHeight, _lastWritten);
        }

        /// <summary>A value other than the last write is a fresh base from the game; returns base plus lift.</summary>
        internal static float Lifted(float current, float lastWritten, ref float baseHeight, float lift)
        {
            // A NaN last write always adopts the current value as base. Example with lift 50:
            // current 150 equal to the last write 150 keeps base 100 and returns 150, while
            // current 120 sets base 120 and returns 170.
            if (float.IsNaN(lastWritten) || System.Math.Abs(current - lastWritten) > 0.01f)
                baseHeight = current;
            return baseHeight + lift;
        }
    }
}
