/*
 * Builds the chain of stages the mountain is split into, tracks which stage each map segment
 * shows, and switches stages when a registered campfire is lit or a saved state is restored. Wire
 * resets the static tables and fills FirstStage, VisibleStage, StageByCampfire and the exit and
 * terminal campfire sets, either from the built chain or from merged vanilla segments. Every later
 * lookup walks those tables through AllStages, in chain order, and through the integer keys from
 * KeyOf. AdvanceRoutine and RestoreToStage use them to hide and show roots, terrain and campfires,
 * re-point segment references, set walls, light and a new fog origin, and run spawners in
 * time-budgeted slices that alternate with destroying the previous stage's loot. Summit camps are
 * copied from a template camp and dressed with a statue and luggage placed on probed ground, and
 * most spawning and loot work runs only on the Photon master client.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Reflection;
using System.Text;
using BepInEx.Logging;
using ExitGames.Client.Photon;
using HarmonyLib;
using Photon.Pun;
using Photon.Realtime;
using Peak;
using UnityEngine;
using Zorro.Core;
using Hashtable = ExitGames.Client.Photon.Hashtable;

namespace TrueFinalAscent;

/// <summary>
///     Wires the mountain's segments into chained stages and switches between them at the
///     campfires: summit camps, fog, walls, light and spawning.
/// </summary>
internal static class FinalAscentSegments
{
    /// <summary>
    /// Prefix for the log lines built by the stage and builder code; many messages spell the same
    /// text out inline instead of using it, so a search for the prefix text finds both kinds.
    /// </summary>
    private const string Tag = "[FinalAscent]";
    /// <summary>
    /// Largest lean, in degrees between the statue's up axis and world up, that
    /// StandFreeAndStraight still rights. A statue tilted further keeps its pose and is only
    /// lowered onto the ground.
    /// </summary>
    private const float MaxStatueTilt = 30f;
    /// <summary>
    /// Serves twice: as the cap in degrees on how far a bag may lean to follow the ground normal,
    /// and as the length in metres of the downward ground rays in RestLikeCrate and LieFlat.
    /// Changing it changes both.
    /// </summary>
    private const float BagTilt = 20f;
    /// <summary>
    /// Time budget in milliseconds per slice of the sliced spawner pass, and of the loot drain
    /// after a group entry; a frame is yielded between slices.
    /// </summary>
    internal const double SpawnSliceMs = 5d;
    /// <summary>
    /// Seconds after a stage switch during which work is sliced. Once this has passed,
    /// AdvanceRoutine wakes, spawns and drains the rest without a budget, and AfterGroupRoutine
    /// stops its sliced loot drain and clears the rest in one go.
    /// </summary>
    internal const float SpawnWindow = 2.5f;
    /// <summary>
    /// Budget in milliseconds of one slice when waking deferred EnablingSubstep parts during a
    /// stage change.
    /// </summary>
    private const double WakeSliceMs = 8d;
    /// <summary>
    /// Seconds between two checks of ExitWatch; one WaitForSeconds object is reused for all polls.
    /// </summary>
    private const float ExitPoll = 0.5f;
    /// <summary>
    /// Wall-behind distance returned by WallBehind for chain slot 2.
    /// </summary>
    private const float ShoreWallBehind = 162f;
    /// <summary>
    /// Biome types outside the named enum members, cast from plain numbers. KindOf, TitleOf and the
    /// stage builders use them as the Gloom and Citadel types.
    /// </summary>
    private const Biome.BiomeType GloomBiome = (Biome.BiomeType) 8;
    private const Biome.BiomeType CitadelBiome = (Biome.BiomeType) 9;
    /// <summary>
    /// Spawn pool given to the luggage of the summit camp built for the vanilla Kiln chain; a
    /// single set bit cast to SpawnPool.
    /// </summary>
    private const SpawnPool KilnSummitLuggage = (SpawnPool) (1 << 28);

    /// <summary>
    /// Reflection handles on private MapSegment and MapHandler members. The segment's terrain,
    /// campfire and light profile are read and rewritten through these whenever stages are wired or
    /// swapped; the small accessors below wrap them and return null for a null segment.
    /// </summary>
    private static readonly FieldInfo SegmentParentField = AccessTools.Field(typeof(MapHandler.MapSegment), "_segmentParent");
    private static readonly FieldInfo SegmentCampfireField = AccessTools.Field(typeof(MapHandler.MapSegment), "_segmentCampfire");
    private static readonly FieldInfo DayNightProfileField = AccessTools.Field(typeof(MapHandler.MapSegment), "_dayNightProfile");
    /// <summary>
    /// SpawnCampfireItems is invoked with a null target, so it is called as a static method.
    /// StockCampfire checks for a missing handle before use and then leaves the camp empty.
    /// </summary>
    private static readonly MethodInfo SpawnCampfireItemsMethod = AccessTools.Method(typeof(MapHandler), "SpawnCampfireItems");
    /// <summary>
    /// Flag read by the start routines to wait until the map's initial spawners have run; when the
    /// member is not found they fall back to a short fixed wait.
    /// </summary>
    private static readonly FieldInfo InitialSpawnedField = AccessTools.Field(typeof(MapHandler), "hasSpawnedInitialSpawners");
    /// <summary>
    /// The handler's array of fog origins; its length marks the end of the fog's route in FogEnded
    /// and EndOfChain.
    /// </summary>
    private static readonly FieldInfo FogOriginsField = AccessTools.Field(typeof(OrbFogHandler), "origins");

    /// <summary>
    ///     The stage currently shown per segment.
    /// </summary>
    private static readonly Dictionary<int, FinalAscentStage> VisibleStage = new Dictionary<int, FinalAscentStage>();

    /// <summary>
    ///     The first stage per segment; its followers hang on Next.
    /// </summary>
    private static readonly Dictionary<int, FinalAscentStage> FirstStage = new Dictionary<int, FinalAscentStage>();

    /// <summary>
    ///     Campfire to stage; lighting it switches to the next stage.
    /// </summary>
    private static readonly Dictionary<Campfire, FinalAscentStage> StageByCampfire = new Dictionary<Campfire, FinalAscentStage>();

    /// <summary>
    ///     Campfires at which the group moves on to the next segment, and the campfires at
    ///     the end of the chain.
    /// </summary>
    private static readonly HashSet<Campfire> GroupExitFires = new HashSet<Campfire>();
    /// <summary>
    /// Fires of the chain's final stage, which has neither a following stage in its segment nor a
    /// following block; IsTerminal reports membership.
    /// </summary>
    private static readonly HashSet<Campfire> TerminalFires = new HashSet<Campfire>();

    /// <summary>
    ///     Stage key already stocked on a continue; a replayed restore must not spawn a second time.
    /// </summary>
    private static int _stockedKey = -1;
    /// <summary>
    /// Backing field of the scene view id, looked up under one of two names. FreshViewIDs zeroes it
    /// beside ViewID when it was found, so a copy does not keep the template's scene id.
    /// </summary>
    private static readonly FieldInfo SceneViewIdField = AccessTools.Field(typeof(PhotonView), "sceneViewId") ?? AccessTools.Field(typeof(PhotonView), "viewIdField");
    /// <summary>
    /// Set once the summit spawners have been triggered, or marked done without spawning on some
    /// restores. Wire clears it, so each wiring stocks the summit at most once.
    /// </summary>
    internal static bool PeakSpawned;
    /// <summary>
    /// Counts completed restores; RestoreToStage raises it at its very end.
    /// </summary>
    internal static int BuildGeneration;

    /// <summary>
    ///     Campfires of earlier stages, switched off once they lie far enough behind.
    /// </summary>
    private static readonly List<GameObject> ReparentedCampfires = new List<GameObject>();

    /// <summary>
    ///     The chain's last camp, stripped of fire, luggage and statue.
    /// </summary>
    internal static GameObject StrippedCamp { get; private set; }

    /// <summary>
    ///     Fog stop past the last camp in chain mode.
    /// </summary>
    internal static float? CampFogZ { get; private set; }
    /// <summary>
    /// Direct reference to the map's private list of views to destroy when switching segments.
    /// Spawner passes add what they spawn to it; the loot code takes the list over, sorts it and
    /// empties it.
    /// </summary>
    private static readonly AccessTools.FieldRef<MapHandler, List<PhotonView>> LeftBehind = AccessTools.FieldRefAccess<MapHandler, List<PhotonView>>("viewsToDestoryIfNotAlreadyWhenSwitchingSegments");
    /// <summary>
    /// Views waiting to be destroyed over several frames by DrainLoot; only SortLoot fills it and
    /// Wire empties it.
    /// </summary>
    private static readonly Queue<PhotonView> LootQueue = new Queue<PhotonView>();
    /// <summary>
    /// Rising fields that StillRising switched off, kept so other code can find them; Wire empties
    /// it.
    /// </summary>
    internal static readonly List<LavaRising> Frozen = new List<LavaRising>();
    /// <summary>
    /// Growth vector per fog origin built for a grown, unshrunk camp; MoveFogToStage drops the
    /// entry of the origin it destroys.
    /// </summary>
    private static readonly Dictionary<FogSphereOrigin, Vector3> GrownFog = new Dictionary<FogSphereOrigin, Vector3>();
    /// <summary>
    /// The fog origin object this class created last; it is destroyed when the next one is made.
    /// </summary>
    private static GameObject _fogOrigin;
    /// <summary>
    /// Running totals for the loot-cleared log line; reset when the queue empties or the host
    /// changes.
    /// </summary>
    private static int _lootGone;
    private static int _lootSlices;
    private static double _lootMs;
    /// <summary>
    /// Generation token of the exit watch: each WatchExit increments it, so any older ExitWatch
    /// loop sees a different value and ends at its next poll.
    /// </summary>
    private static int _exitWatch;
    /// <summary>
    /// First stage for which the start treasure room was already decided, so StockStartRoot acts
    /// once per first stage even if called again.
    /// </summary>
    private static FinalAscentStage _startRootDecided;


    internal static FinalAscentStage FirstOf(int segment)
    {
        // Returns null when the segment has no stage registered.
        return Get(FirstStage, segment);
    }

    /// <summary>
    ///     Exit chest of a slot's own camp, if it has one.
    /// </summary>
    internal static RespawnChest ExitChestOf(int segment)
    {
        // Only a first stage whose following slot brings its own camp keeps the built camp as
        // Dressing; the chest is searched there, inactive children included.
        FinalAscentStage stage = Get(FirstStage, segment);
        if (stage == null || !stage.NextOwnCamp || stage.Dressing == null)
        {
            return null;
        }

        return stage.Dressing.GetComponentInChildren<RespawnChest>(true);
    }

    /// <summary>
    ///     Is this campfire one at which a group moves on to the next segment?
    /// </summary>
    internal static bool IsGroupExit(Campfire fire)
    {
        // A null fire is never a group exit.
        return fire != null && GroupExitFires.Contains(fire);
    }

    internal static bool IsTerminal(Campfire fire)
    {
        return fire != null && TerminalFires.Contains(fire);
    }

    /// <summary>
    ///     Last stage of the chain.
    /// </summary>
    internal static FinalAscentStage LastStage
    {
        get
        {
            // Walks the whole chain and keeps the last element, so every read costs a full walk;
            // null when nothing is wired.
            FinalAscentStage last = null;
            foreach (FinalAscentStage stage in AllStages())
            {
                last = stage;
            }

            return last;
        }
    }

    internal static FinalAscentStage CurrentStage
    {
        get
        {
            // Prefers the stage shown in the current segment and falls back to the segment's first
            // stage; null if the segment has no stage at all.
            int at = (int) MapHandler.CurrentSegmentNumber;
            FinalAscentStage current;
            if (VisibleStage.TryGetValue(at, out current) && current != null)
            {
                return current;
            }

            FirstStage.TryGetValue(at, out current);
            return current;
        }
    }

    /// <summary>
    ///     Every stage in chain order: segments by index, then their following stages.
    /// </summary>
    internal static IEnumerable<FinalAscentStage> AllStages()
    {
        // Segments are visited in ascending index because dictionary order is not guaranteed;
        // within a segment the Next links give the order. Every index into a list built from this
        // enumeration refers to this order.
        List<int> slots = new List<int>(FirstStage.Keys);
        slots.Sort();
        foreach (int slot in slots)
        {
            FinalAscentStage stage = FirstStage[slot];
            while (stage != null)
            {
                yield return stage;
                stage = stage.Next;
            }
        }
    }

    /// <summary>
    ///     Number of state keys per segment.
    /// </summary>
    internal static int Stride
    {
        // Keys are spaced 64 apart for a repeating chain build and 16 apart otherwise, which
        // leaves that many ChainIndex values per segment before keys of two segments could
        // collide.
        get { return FinalAscentBuilder.ChainBuild && FinalAscentChain.Repeating ? 64 : 16; }
    }

    internal static int KeyOf(FinalAscentStage stage)
    {
        // Key = segment × Stride + position in the segment. Example: Stride 16, segment 2,
        // ChainIndex 1 gives 33; with Stride 64 the same stage gives 129. A null stage yields the
        // key of the current segment's first position.
        return stage == null
            ? (int) MapHandler.CurrentSegmentNumber * Stride
            : stage.SegmentIndex * Stride + stage.ChainIndex;
    }

    /// <summary>
    ///     Position of a state key in the stage list, -1 when unknown.
    /// </summary>
    private static int IndexOfKey(List<FinalAscentStage> all, int key)
    {
        // Linear scan; the index returned is only valid for the list the caller built from
        // AllStages.
        for (int i = 0; i < all.Count; i++)
        {
            if (KeyOf(all[i]) == key)
            {
                return i;
            }
        }

        return -1;
    }

    internal static void SetProfile(MapHandler.MapSegment segment, DayNightProfile profile)
    {
        // A null segment is ignored; the profile is written into the private field directly.
        if (segment != null)
        {
            DayNightProfileField.SetValue(segment, profile);
        }
    }

    /// <summary>
    /// These accessors read or write the private segment fields and return null for a null segment
    /// or for a value of another type.
    /// </summary>
    internal static DayNightProfile ProfileOf(MapHandler.MapSegment segment)
    {
        return segment == null ? null : DayNightProfileField.GetValue(segment) as DayNightProfile;
    }

    internal static GameObject TerrainOf(MapHandler.MapSegment segment)
    {
        return segment == null ? null : SegmentParentField.GetValue(segment) as GameObject;
    }

    internal static void SetTerrain(MapHandler.MapSegment segment, GameObject terrain)
    {
        if (segment != null)
        {
            SegmentParentField.SetValue(segment, terrain);
        }
    }

    internal static GameObject CampfireOf(MapHandler.MapSegment segment)
    {
        return segment == null ? null : SegmentCampfireField.GetValue(segment) as GameObject;
    }

    /// <summary>
    ///     Campfire spot of the Caldera segment.
    /// </summary>
    internal static GameObject CalderaCamp()
    {
        // Looks up the segment the chain maps to the Caldera kind and returns its private campfire
        // object; null when that segment is null.
        return CampfireOf(FinalAscentChain.SegmentOf(Singleton<MapHandler>.Instance, ChainKind.Caldera));
    }

    /// <summary>
    ///     The kept Caldera camp when the chain has a Nadir but neither a Caldera nor a Kiln.
    /// </summary>
    internal static GameObject KeptCalderaCamp()
    {
        // Applies only to a chain build that contains a Nadir and neither a Caldera nor a Kiln
        // block; otherwise null.
        if (!FinalAscentBuilder.ChainBuild || !FinalAscentChain.Has(ChainKind.Nadir) ||
            FinalAscentChain.Has(ChainKind.Caldera) || FinalAscentChain.Has(ChainKind.Kiln))
        {
            return null;
        }

        return CalderaCamp();
    }

    /// <summary>
    ///     Template for a Nadir camp: the Caldera camp when it carries a fire, otherwise the
    ///     first prop of its spawners that does.
    /// </summary>
    private static GameObject NadirCampTemplate()
    {
        GameObject camp = CalderaCamp();
        if (camp == null)
        {
            return null;
        }

        // A camp that already contains a Campfire, even an inactive one, is used directly as
        // template.
        if (camp.GetComponentInChildren<Campfire>(true) != null)
        {
            return camp;
        }

        foreach (PropSpawner spawner in camp.GetComponentsInChildren<PropSpawner>(true))
        {
            // Uses the override list when the spawner is set to override and has one, else its own
            // props; a null list is treated as empty.
            GameObject[] list = spawner.overrideProps && spawner.overridePropsList != null
                ? spawner.overridePropsList.gameObjects
                : spawner.props;
            foreach (GameObject prop in list ?? new GameObject[0])
            {
                // The first prop in spawner order that carries a Campfire is returned; it is a
                // prefab, not a placed camp, so the copy has no marshmallows of the placed camp.
                if (prop != null && prop.GetComponentInChildren<Campfire>(true) != null)
                {
                    Plugin.Log.LogWarning("[FinalAscent]   Caldera camp without fire - Nadir camp from prefab '" + prop.name + "' (no marshmallows).");
                    return prop;
                }
            }
        }

        return null;
    }

    internal static Vector3? FireOf(GameObject camp)
    {
        if (camp == null)
        {
            return null;
        }

        // Returns the fire's position when the camp holds a Campfire, else the camp root's
        // position; only a null camp gives null.
        Campfire fire = camp.GetComponentInChildren<Campfire>(true);
        return fire != null ? fire.transform.position : camp.transform.position;
    }

    /// <summary>
    ///     Fire of the camp a group passes when entering this stage - the previous stage's camp.
    /// </summary>
    internal static Campfire EntryFireOfStage(int key)
    {
        // Builds the chain list to find the stage before the key; the first stage (index 0) and an
        // unknown key (index -1) both give null.
        List<FinalAscentStage> all = new List<FinalAscentStage>(AllStages());
        int at = IndexOfKey(all, key);
        return at > 0 && all[at - 1].Campfire != null
            ? all[at - 1].Campfire.GetComponentInChildren<Campfire>(true)
            : null;
    }

    internal static Vector3? CampOfStage(int key)
    {
        // A negative key stands for no stage.
        if (key < 0)
        {
            return null;
        }

        foreach (FinalAscentStage stage in AllStages())
        {
            if (KeyOf(stage) == key)
            {
                return FireOf(stage.Campfire);
            }
        }

        return null;
    }

    /// <summary>
    ///     Fire of the camp of the stage before the given one. null for the first stage.
    /// </summary>
    internal static Vector3? EntryCampOfStage(int key)
    {
        if (key < 0)
        {
            return null;
        }

        List<FinalAscentStage> all = new List<FinalAscentStage>(AllStages());
        int at = IndexOfKey(all, key);
        // at <= 0 covers both the first stage and an unknown key.
        return at <= 0 ? null : FireOf(all[at - 1].Campfire);
    }

    internal static bool TryGetStage(Campfire campfire, out FinalAscentStage stage)
    {
        stage = null;
        // stage is set to null before the lookup, so callers get null whenever false is returned.
        return campfire != null && StageByCampfire.TryGetValue(campfire, out stage);
    }

    /// <summary>
    ///     Builds a summit campfire from a template camp: the copy is placed so that its fire
    ///     stands at the summit position, gets fresh view ids and a statue and luggage around
    ///     it. Returns the copy.
    /// </summary>
    private static GameObject CreateKilnSummitCampfire(MapHandler map, GameObject kilnTerrain, GameObject template, SpawnPool pool, int kiln = -1, string name = "FA_KilnSummitCampfire", Vector3? at = null, CampSeat seat = null)
    {
        // A missing seat gets CampSeat's default offsets for the statue and the two bags.
        seat = seat ?? new CampSeat();
        if (template == null)
        {
            Plugin.Log.LogError("[FinalAscent]   No template campfire in segment 3.");
            return null;
        }

        // Fire position: the given spot, else the Kiln summit of this slot, else the default Kiln
        // summit.
        Vector3 exit = (at ?? (kiln >= 0 ? FinalAscentBuilder.KilnSummit(kiln) : FinalAscentBuilder.KilnSummit())) + Vector3.up * 0f;
        // The copy is instantiated under an inactive parent, so it is born inactive and its
        // components do not wake while it is still moved, renamed and reparented.
        GameObject birth = new GameObject("FA_CampfireBirth");
        birth.SetActive(false);
        GameObject clone = UnityEngine.Object.Instantiate(template, exit, template.transform.rotation, birth.transform);
        clone.name = name;
        clone.SetActive(false);
        FinalAscentNames.Unbrand(clone);
        // The copy gets its own holder beneath the map before the temporary parent is destroyed,
        // so destroying that parent leaves the copy intact.
        GameObject holder = new GameObject(name + "_Halter");
        holder.transform.SetParent(map.transform, false);
        // worldPositionStays is true, so the copy keeps the summit position while changing parent.
        clone.transform.SetParent(holder.transform, true);
        UnityEngine.Object.Destroy(birth);
        Campfire fire = clone.GetComponentInChildren<Campfire>(true);
        Vector3 firePosition = exit;
        if (fire != null)
        {
            // Moves the whole copy by the offset between the wanted spot and where its fire
            // landed, so the fire, not the camp root, stands at the summit. Example: a fire 2 m
            // east of the root ends up on the spot with the root 2 m west of it.
            clone.transform.position += firePosition - fire.transform.position;
            Plugin.Detail("[FinalAscent]   Fire stands at " + FinalAscentBuilder.Fmt(fire.transform.position) + ".");
        }
        else
        {
            Plugin.Log.LogWarning("[FinalAscent]   Copy contains no Campfire component.");
        }

        // Ids are zeroed before statue and luggage are added; those copies zero their own ids as
        // they are placed.
        FreshViewIDs(clone);
        clone.SetActive(false);
        // One list shared by the statue and bag placement, so the spot search for each sees the
        // same list.
        List<Vector3> taken = new List<Vector3>();
        // The statue source prefers the Biome above the Kiln terrain, when there is terrain and a
        // Biome.
        GameObject statue = CloneScoutStatue(map, clone, kilnTerrain, firePosition, taken, seat, kilnTerrain != null ? kilnTerrain.GetComponentInParent<Biome>(true) : null);
        int bags = CloneLuggage(clone, kilnTerrain, firePosition, taken, pool, seat);
        Plugin.Log.LogInfo("[FinalAscent] Summit campfire at " + FinalAscentBuilder.Fmt(firePosition) + ", " + (statue != null ? "statue" : "NO statue") + ", " + bags + " luggage.");
        return clone;
    }

    /// <summary>
    ///     The foot camp of a descending slot: a copy of its top camp whose fire stands at the
    ///     slot's foot, dressed with the top camp's props on the foot plateau.
    /// </summary>
    private static GameObject DescentCamps(MapHandler map, ChainInstance place, GameObject terrain, GameObject top, GameObject next, SpawnPool pool)
    {
        // The top camp is the template and the fire is set at the slot's foot; the name carries
        // the slot number counted from 1.
        GameObject foot = CreateKilnSummitCampfire(map, terrain, top, pool, place.Index, "FA_DescentFootCampfire~" + (place.Index + 1),
            FinalAscentDescent.FootFire(place.Index));
        // DressFoot runs inside the log message and only when the copy exists, so this line both
        // dresses the foot camp and logs it.
        Plugin.Log.LogInfo(Tag + " Builder descending " + place.Kind + " slot " + (place.Index + 1) + ": foot camp "
            + (foot != null ? "'" + foot.name + "', " + FinalAscentDescent.DressFoot(place, top, foot, next) : "MISSING") + ".");
        return foot;
    }

    /// <summary>
    ///     Clones a scout statue into the summit campfire. Source: the own biome's respawn
    ///     chest, else the alphabetically first chest in a Volcano biome, else any respawn
    ///     group at a campfire.
    /// </summary>
    private static GameObject CloneScoutStatue(MapHandler map, GameObject campfireClone, GameObject kilnTerrain, Vector3 campfire, List<Vector3> taken, CampSeat seat, Biome own = null)
    {
        // First choice: the first chest under the own biome; its parent is taken as the statue
        // group when it has one.
        Transform template = null;
        RespawnChest[] inOwn = own != null ? own.GetComponentsInChildren<RespawnChest>(true) : new RespawnChest[0];
        if (inOwn.Length > 0)
        {
            template = inOwn[0].transform.parent != null ? inOwn[0].transform.parent : inOwn[0].transform;
        }

        RespawnChest ownChest = null;
        string ownKey = null;
        // Searched only when the own biome gave nothing: all chests, inactive included, minus rest
        // parts and chests outside a Volcano biome. The ordinally smallest path key wins, so the
        // pick does not depend on the unsorted find order.
        foreach (RespawnChest chest in template != null ? new RespawnChest[0] : UnityEngine.Object.FindObjectsByType<RespawnChest>(FindObjectsInactive.Include, FindObjectsSortMode.None))
        {
            if (chest == null || FinalAscentGrow.IsRestPart(chest.transform))
            {
                continue;
            }

            Biome biome = chest.GetComponentInParent<Biome>(true);
            if (biome == null || biome.biomeType != Biome.BiomeType.Volcano)
            {
                continue;
            }

            string key = FinalAscentViewIDs.PathKey(chest.transform);
            if (ownChest == null || string.CompareOrdinal(key, ownKey) < 0)
            {
                ownChest = chest;
                ownKey = key;
            }
        }

        if (ownChest != null)
        {
            template = ownChest.transform.parent != null ? ownChest.transform.parent : ownChest.transform;
        }

        if (template == null)
        {
            // Last resort: a respawn group under a *_Campfire parent, beach first, then jungle,
            // then any; within each, the first match in scan order wins.
            template = FindCampfireGroup("Respawn_Beach", typeof(RespawnChest)) ?? FindCampfireGroup("Respawn_Jungle", typeof(RespawnChest)) ?? FindCampfireGroup("Respawn_", typeof(RespawnChest));
            Plugin.Log.LogWarning("[FinalAscent]   No statue found in the Caldera - " + (template != null ? "copying the one from the beach." : "no summit statue."));
        }

        if (template == null)
        {
            return null;
        }

        // FindFlatSpot picks the statue's ground spot from the fire, the seat's statue offset, the
        // taken list and the seat's reconcile list.
        Vector3 ground = FinalAscentBuilder.FindFlatSpot(kilnTerrain, campfire, seat.Statue, taken, 4f, seat.After);
        // The template's parent, pose, sibling slot, active state and name are saved first, so it
        // can be rebuilt if copying destroys or hides it.
        Transform source = template.parent;
        Vector3 sourcePosition = template.position;
        Quaternion sourceRotation = template.rotation;
        int sourceSlot = template.GetSiblingIndex();
        bool sourceActive = template.gameObject.activeInHierarchy;
        string sourceName = template.name;
        // The statue group is seated 0.25 m lower than the measured gap of its template.
        GameObject clone = PlaceGroup<RespawnChest>(template, ground, campfireClone, "FA_KilnSummitStatue", 0.25f);

        // The template can get lost while copying; it is then replaced from the copy.
        if (clone != null)
        {
            // A destroyed template, or one that was shown before and is now hidden, is replaced by
            // a copy of the clone at the saved position, rotation and sibling slot, with fresh
            // ids.
            if (template == null || sourceActive && !template.gameObject.activeInHierarchy)
            {
                GameObject replacement = UnityEngine.Object.Instantiate(clone, sourcePosition, sourceRotation, source);
                replacement.name = "FA_CalderaStatue";
                replacement.transform.SetSiblingIndex(sourceSlot);
                FreshViewIDs(replacement);
                replacement.SetActive(true);
                Plugin.Log.LogWarning("[FinalAscent]   The template got lost while copying - replaced from our copy at " + FinalAscentBuilder.Fmt(sourcePosition) + ".");
            }
        }

        StandFreeAndStraight(clone, ground);
        Plugin.Log.LogInfo("[FinalAscent] Statue from '" + sourceName + "' on ground " + FinalAscentBuilder.Fmt(ground) + ".");
        return clone;
    }

    /// <summary>
    ///     Switches off everything of the statue over 5 m high, the fake ground plane and the
    ///     plank cube under the chest, straightens a moderately tilted statue and lowers it so
    ///     that its lowest renderer lands below the ground spot.
    /// </summary>
    private static void StandFreeAndStraight(GameObject statue, Vector3 ground)
    {
        if (statue == null)
        {
            return;
        }

        // Without a RespawnChest nothing changes; the chest is the anchor for straightening and
        // the reference for the plank cube test.
        RespawnChest chest = statue.GetComponentInChildren<RespawnChest>(true);
        if (chest == null)
        {
            return;
        }

        List<string> removed = new List<string>();
        foreach (Renderer renderer in statue.GetComponentsInChildren<Renderer>(true))
        {
            // Already hidden objects and particle renderers are skipped; any other renderer taller
            // than 5 m in world bounds has its object switched off.
            if (!renderer.gameObject.activeSelf || IsParticles(renderer))
            {
                continue;
            }

            float height = renderer.bounds.size.y;
            if (height <= 5f)
            {
                continue;
            }

            renderer.gameObject.SetActive(false);
            removed.Add(renderer.name + " (" + height.ToString("F0") + " high)");
        }

        foreach (Transform element in statue.GetComponentsInChildren<Transform>(true))
        {
            bool planFloor = element.name == "Fake Ground Plane";
            // A "Cube" counts only when it sits beside the chest under the same parent, has a
            // MeshCollider and does not itself hold a chest.
            bool ownCube = element.name == "Cube" && element.parent == chest.transform.parent && element.GetComponent<MeshCollider>() != null && element.GetComponentInChildren<RespawnChest>(true) == null;
            if (!(planFloor || ownCube) || !element.gameObject.activeSelf)
            {
                continue;
            }

            element.gameObject.SetActive(false);
            removed.Add(element.name);
        }

        // The chest's position is kept fixed across the rotation: after turning, the statue is
        // shifted back by how far the chest drifted.
        Vector3 anchor = chest.transform.position;
        float tilt = Vector3.Angle(statue.transform.up, Vector3.up);
        bool straight = tilt <= MaxStatueTilt;
        if (straight)
        {
            // FromToRotation applied before the current rotation turns the statue's up axis onto
            // world up by the smallest turn. Example: a 12 degree lean is removed; a 40 degree
            // lean exceeds MaxStatueTilt and is kept.
            statue.transform.rotation = Quaternion.FromToRotation(statue.transform.up, Vector3.up) * statue.transform.rotation;
            statue.transform.position += anchor - chest.transform.position;
        }

        // Lowest point of the enabled, active, non-particle renderers after the hides above; NaN
        // means none was found and the height stays.
        float low = float.NaN;
        foreach (Renderer renderer in statue.GetComponentsInChildren<Renderer>(true))
        {
            if (!renderer.enabled || !renderer.gameObject.activeSelf || IsParticles(renderer))
            {
                continue;
            }

            float y = renderer.bounds.min.y;
            low = float.IsNaN(low) ? y : Mathf.Min(low, y);
        }

        if (!float.IsNaN(low))
        {
            // Moves the statue so that lowest point sits 0.75 m below the ground spot. Example:
            // ground.y 100 and low 102.3 give a move of -3.05.
            statue.transform.position += Vector3.up * (ground.y - low - 0.75f);
        }

        Plugin.Log.LogInfo("[FinalAscent] Summit statue: " + (removed.Count > 0 ? string.Join(" + ", removed) + " switched off" : "no pedestal found") + ", " +
            "lower edge set to " + ground.y.ToString("F1") + ", " +
            "tilt " + tilt.ToString("F0") + " degrees " + (straight ? "removed" : "kept (frame)") + ", height was fine.");
    }

    /// <summary>
    ///     Lays a bag like a supply crate: upright on its carry frame, tilted along the ground
    ///     normal under it (at most BagTilt degrees) and set down onto the ground spot. true
    ///     when the pose was applied.
    /// </summary>
    private static bool RestLikeCrate(GameObject bag, Vector3 ground, Transform hidden = null)
    {
        if (bag == null || bag.GetComponentInChildren<Luggage>(true) == null)
        {
            return false;
        }

        // Bounds are taken in the first Luggage's local space, first from shown meshes, then from
        // all meshes if none is shown; with no mesh at all the pose is not applied.
        Transform body = bag.GetComponentInChildren<Luggage>(true).transform;
        Bounds local;
        bool showing = CrateBounds(bag.transform, body, true, out local);
        if (!showing && !CrateBounds(bag.transform, body, false, out local))
        {
            return false;
        }

        // The world centre of those bounds is the pivot of both turns, so the bag turns in place
        // instead of swinging away from its spot.
        Vector3 centre = body.TransformPoint(local.center);
        Quaternion frame = body.rotation;
        // First turn: from the current body frame to the frame RestUpright returns for world up;
        // the inverse of the current frame makes it a relative turn.
        Turn(bag.transform, centre, FinalAscentGrow.RestUpright(frame, Vector3.up) * Quaternion.Inverse(frame));

        // Ground normal sampled under the centre and the flanks.
        float reach = 0.4f * Mathf.Min(new float[]
        {
            local.size.x * body.lossyScale.x,
            local.size.z * body.lossyScale.z,
            3f
        });
        // Probe offset: 0.4 times the smaller of the bag's world width and depth, with 3 in the
        // minimum, so at most 1.2 m. Example: a bag 1.5 m wide and 1 m deep probes 0.4 m out. The
        // centre is listed twice, so its normal counts double in the sum.
        Vector3 normal = Vector3.zero;
        foreach (Vector3 offset in new[]
        {
            Vector3.zero,
            Vector3.zero,
            new Vector3(reach, 0f, 0f),
            new Vector3(-reach, 0f, 0f),
            new Vector3(0f, 0f, reach),
            new Vector3(0f, 0f, -reach)
        })
        {
            RaycastHit hit;
            // Each ray starts 3 m above its point and reaches BagTilt metres down; hits under the
            // hidden part are ignored.
            if (GroundHit(centre + offset + Vector3.up * 3f, BagTilt, hidden, out hit))
            {
                normal += hit.normal;
            }
        }

        // With no hit the summed normal is near zero and world up is used.
        Vector3 wanted = normal.sqrMagnitude < 0.01f ? Vector3.up : normal.normalized;
        float angle = Vector3.Angle(Vector3.up, wanted);
        // Slerp between unit vectors scales the angle linearly, so t = BagTilt / angle lands at
        // exactly BagTilt. Example: a 40 degree slope gives t 0.5 and a 20 degree lean.
        if (angle > BagTilt)
        {
            wanted = Vector3.Slerp(Vector3.up, wanted, BagTilt / angle).normalized;
        }

        // Second turn tips the upright bag by the capped ground tilt about the same centre.
        Turn(bag.transform, centre, Quaternion.FromToRotation(Vector3.up, wanted));

        // Lowest point lands just below the ground spot.
        Vector3 lowest = body.TransformPoint(new Vector3(local.center.x, local.min.y, local.center.z));
        // The point below the bounds' centre at their floor, in world space after both turns, is
        // dropped to 5 cm under the ground spot. Example: lowest.y 12.40 and ground.y 12.00 give a
        // fall of -0.45.
        float fall = ground.y - 0.05f - lowest.y;
        bag.transform.position += Vector3.up * fall;
        Plugin.Detail("[FinalAscent]   '" + bag.name + "' lies like the supply crate: lid up, ground " + angle.ToString("F0") + " degrees, set down by " + fall.ToString("F2") + ".");
        return true;
    }

    /// <summary>
    ///     Mesh bounds of the bag in the body's space; with shown, only switched-on meshes count.
    /// </summary>
    private static bool CrateBounds(Transform bag, Transform body, bool shown, out Bounds local)
    {
        local = default(Bounds);
        bool any = false;
        foreach (MeshFilter filter in bag.GetComponentsInChildren<MeshFilter>(true))
        {
            // With shown set, a mesh counts only if its whole chain up to the bag is active.
            if (filter.sharedMesh == null || shown && !IsOn(filter.transform, bag))
            {
                continue;
            }

            Bounds own = filter.sharedMesh.bounds;
            for (int corner = 0; corner < 8; corner++)
            {
                // Bits 0, 1 and 2 of the corner index pick minus or plus extent on x, y and z,
                // covering all eight corners of the mesh bounds.
                Vector3 point = own.center + Vector3.Scale(own.extents, new Vector3((corner & 1) == 0 ? -1f : 1f, (corner & 2) == 0 ? -1f : 1f, (corner & 4) == 0 ? -1f : 1f));
                // Each corner goes from mesh space to world and on to body space, so the bounds
                // follow the body's axes rather than world axes.
                Vector3 mine = body.InverseTransformPoint(filter.transform.TransformPoint(point));
                if (!any)
                {
                    local = new Bounds(mine, Vector3.zero);
                    any = true;
                }
                else
                {
                    local.Encapsulate(mine);
                }
            }
        }

        return any;
    }

    /// <summary>
    ///     Rotation that puts the bag in crate pose on a ground normal, capped like the
    ///     placement does. Identity when the bag has no Luggage.
    /// </summary>
    internal static Quaternion CrateTurn(GameObject bag, Vector3 up)
    {
        if (bag == null || bag.GetComponentInChildren<Luggage>(true) == null)
        {
            return Quaternion.identity;
        }

        // Uses the Luggage's up axis as the frame and returns a rotation without moving anything;
        // the tilt cap is the same as in RestLikeCrate.
        Vector3 frame = bag.GetComponentInChildren<Luggage>(true).transform.up;
        Vector3 wanted = up.sqrMagnitude < 0.01f ? Vector3.up : up.normalized;
        float angle = Vector3.Angle(Vector3.up, wanted);
        if (angle > BagTilt)
        {
            wanted = Vector3.Slerp(Vector3.up, wanted, BagTilt / angle).normalized;
        }

        // The right factor stands the bag upright; the left factor then tilts it toward the capped
        // normal.
        return Quaternion.FromToRotation(Vector3.up, wanted) * Quaternion.FromToRotation(frame, Vector3.up);
    }

    /// <summary>
    ///     Nearest terrain hit straight down, ignoring colliders under the hidden part.
    /// </summary>
    private static bool GroundHit(Vector3 from, float reach, Transform hidden, out RaycastHit ground)
    {
        ground = default(RaycastHit);
        if (hidden == null)
        {
            // Without a hidden part the nearest single hit is enough.
            return Physics.Raycast(from, Vector3.down, out ground, reach, HelperFunctions.terrainMapMask, QueryTriggerInteraction.Ignore);
        }

        bool any = false;
        // RaycastAll returns hits in no guaranteed order, so the nearest is chosen by distance
        // after dropping those under the hidden transform.
        foreach (RaycastHit hit in Physics.RaycastAll(from, Vector3.down, reach, HelperFunctions.terrainMapMask, QueryTriggerInteraction.Ignore))
        {
            if (hit.collider == null || hit.collider.transform.IsChildOf(hidden))
            {
                continue;
            }

            if (any && hit.distance >= ground.distance)
            {
                continue;
            }

            ground = hit;
            any = true;
        }

        return any;
    }

    private static void Turn(Transform what, Vector3 pivot, Quaternion turn)
    {
        // Rotates the position about the pivot and applies the same turn to the orientation.
        what.position = pivot + turn * (what.position - pivot);
        what.rotation = turn * what.rotation;
    }

    /// <summary>
    ///     Sets the bag's lowest shown mesh point onto the ground spot.
    /// </summary>
    private static void LieFlat(GameObject bag, Vector3 ground)
    {
        if (bag == null)
        {
            return;
        }

        Vector3 up = Vector3.up;
        RaycastHit hit;
        // Casts from 5 m above the ground spot on all layers; the normal only feeds the logged
        // angles, since the bag is moved straight up or down and not turned.
        if (Physics.Raycast(ground + Vector3.up * 5f, Vector3.down, out hit, BagTilt, ~0, QueryTriggerInteraction.Ignore))
        {
            up = hit.normal;
        }

        float before = Vector3.Angle(bag.transform.up, up);
        float lowestBefore = float.NaN;
        foreach (MeshFilter filter in bag.GetComponentsInChildren<MeshFilter>(true))
        {
            if (filter.sharedMesh == null || !IsOn(filter.transform, bag.transform))
            {
                continue;
            }

            lowestBefore = Lowest(lowestBefore, filter.sharedMesh.bounds, filter.transform);
        }

        float lift = 0f;
        if (!float.IsNaN(lowestBefore))
        {
            // The lift puts the lowest shown mesh corner exactly at ground height; nothing moves
            // when no mesh is shown.
            lift = ground.y - lowestBefore;
            bag.transform.position += Vector3.up * lift;
        }

        Plugin.Detail("[FinalAscent]   '" + bag.name + "' lies flat: ground tilted by " + Vector3.Angle(Vector3.up, up).ToString("F0") + " degrees, tipped " + before.ToString("F0") + " degrees" +
            (Mathf.Abs(lift) > 0.01f ? ", adjusted by " + lift.ToString("F2") + "." : ", height was fine."));
    }

    /// <summary>
    ///     Particle renderers don't count when measuring the statue.
    /// </summary>
    private static bool IsParticles(Renderer renderer)
    {
        // Compared by type name, not by type.
        return renderer.GetType().Name == "ParticleSystemRenderer";
    }

    /// <summary>
    ///     Is the object chain from leaf up to root switched on?
    /// </summary>
    private static bool IsOn(Transform leaf, Transform root)
    {
        // Fails at the first inactive object on the way up; stops after root, and if root is not
        // an ancestor the walk goes on to the top of the hierarchy.
        for (Transform at = leaf; at != null; at = at.parent)
        {
            if (!at.gameObject.activeSelf)
            {
                return false;
            }

            if (at == root)
            {
                break;
            }
        }

        return true;
    }

    private static float Lowest(float sofar, Bounds local, Transform where)
    {
        // Same eight-corner walk as CrateBounds but in world space, keeping the lowest y; a NaN
        // sofar means no value yet.
        Vector3 c = local.center;
        Vector3 e = local.extents;
        for (int i = 0; i < 8; i++)
        {
            Vector3 corner = new Vector3(c.x + ((i & 1) == 0 ? -e.x : e.x), c.y + ((i & 2) == 0 ? -e.y : e.y), c.z + ((i & 4) == 0 ? -e.z : e.z));
            float y = where.TransformPoint(corner).y;
            if (float.IsNaN(sofar) || y < sofar)
            {
                sofar = y;
            }
        }

        return sofar;
    }

    /// <summary>
    ///     Lets every Luggage in the bag spawn from the given pool.
    /// </summary>
    internal static void FromPool(GameObject bag, SpawnPool pool)
    {
        // Inactive bags are included; each is switched to spawn from the pool.
        foreach (Luggage carrier in bag.GetComponentsInChildren<Luggage>(true))
        {
            carrier.spawnMode = Spawner.SpawnMode.SpawnPool;
            carrier.spawnPool = pool;
        }
    }


    // ---- camp luggage -----------------------------------------------------------------

    /// <summary>
    ///     Luggage for a camp in the style of the main-mountain campfires. Returns the number
    ///     of bags placed.
    /// </summary>
    internal static int AddCampLuggage(GameObject camp, GameObject terrain, Vector3 fire, SpawnPool pool)
    {
        // A null camp places nothing; otherwise a fresh taken list and the default seat are used.
        return camp == null
            ? 0
            : CloneLuggage(camp, terrain, fire, new List<Vector3>(), pool, new CampSeat());
    }

    /// <summary>
    ///     Places the seat's bags around the camp: copies of a camp luggage group, or bags
    ///     rolled from the camp luggage list when no group stands.
    /// </summary>
    private static int CloneLuggage(GameObject campfireClone, GameObject kilnTerrain, Vector3 campfire, List<Vector3> taken, SpawnPool pool, CampSeat seat)
    {
        // A standing luggage group is preferred and copied whole; only when none stands is a
        // spawner list used to roll bags.
        Transform pick = FindCampfireLuggage();
        PropSpawner list = pick == null ? CampLuggageList() : null;
        Transform source = pick != null ? pick : list != null ? list.transform : null;

        // The camp path feeds the roll, so each camp gets its own but repeatable bags; it is only
        // computed when rolling.
        string camp = pick == null ? PlainPath(campfireClone.transform) : null;
        Vector3[] spots = seat.Bags;
        List<string> kept = new List<string>();
        int count = 0;
        for (int i = 0; i < spots.Length; i++)
        {
            // Each bag gets its own ground spot from its seat offset, checked against the spots
            // already taken.
            Vector3 ground = FinalAscentBuilder.FindFlatSpot(kilnTerrain, campfire, spots[i], taken, 3f, seat.After);
            // Copied groups get roll 0, which only appears in the log.
            uint roll = pick != null ? 0u : CampBagRoll(camp, i);
            GameObject bag = pick != null
                ? PlaceGroup<Luggage>(pick, ground, campfireClone, "FA_KilnSummitLuggage" + i.ToString(), 0f)
                : PlaceRolled(list, ground, campfireClone, "FA_KilnSummitLuggage" + i.ToString(), roll);
            if (bag == null)
            {
                continue;
            }

            // A copied group may hold Ancient Luggage; it is swapped, and a bag that cannot be
            // swapped is destroyed at once and not counted.
            if (!Uncurse(bag, source))
            {
                // Ancient Luggage without a curse-free replacement: no bag at all.
                UnityEngine.Object.DestroyImmediate(bag);
                continue;
            }

            // Crate pose first; LieFlat is the fallback when the bag has no Luggage or no mesh
            // bounds.
            if (!RestLikeCrate(bag, ground, seat.Hidden))
            {
                LieFlat(bag, ground);
            }

            // The bag then draws from the pool passed in.
            FromPool(bag, pool);
            Luggage carried = bag.GetComponentInChildren<Luggage>(true);
            kept.Add((carried != null ? FinalAscentNames.Plain(carried.name) : "-") + " (roll " + roll.ToString("X8") + ")");
            count++;
        }

        if (pick != null)
        {
            Luggage own = pick.GetComponentInChildren<Luggage>(true);
            Plugin.Log.LogInfo("[FinalAscent] Summit luggage: " + count + " from '" + pick.parent.name + "/" + pick.name + "' (" + (own != null ? FinalAscentNames.Plain(own.name) : "-") + ").");
        }
        else if (count > 0)
        {
            Plugin.Log.LogInfo("[FinalAscent] Summit luggage: " + count + " rolled from the list of '" + (list != null ? FinalAscentNames.Plain(list.transform.parent.name) + "/" + FinalAscentNames.Plain(list.name) : "Resources") + "' (no camp spawner ran this build) at '" + camp + "': " + string.Join(", ", kept) + ".");
        }
        else
        {
            Plugin.Log.LogWarning("[FinalAscent]   No luggage found at an ordinary campfire.");
        }

        // Detail log of every Luggage under the camp, including bags placed before this call.
        foreach (Luggage luggage in campfireClone.GetComponentsInChildren<Luggage>(true))
        {
            Plugin.Detail("[FinalAscent]   Luggage '" + luggage.name + "' at " + FinalAscentBuilder.Fmt(luggage.transform.position) + ", " +
                "visible=" + luggage.gameObject.activeInHierarchy + ", " +
                "Renderer=" + luggage.GetComponentsInChildren<Renderer>(true).Length);
        }

        return count;
    }

    /// <summary>
    ///     Copies a whole template group into the campfire and seats it on the ground spot,
    ///     keeping the template's measured height above ground (up to 3 m).
    /// </summary>
    internal static GameObject PlaceGroup<T>(Transform group, Vector3 ground, GameObject parent, string name, float sink = 0f) where T : Component
    {
        // Height above ground of the template's component is measured; a value over 3 m is
        // replaced by 0. Example: 1.2 m is kept, 7 m becomes 0.
        T template = group.GetComponentInChildren<T>(true);
        float measured = template != null ? FinalAscentBuilder.HeightAboveGround(template.gameObject) : 0f;
        float gap = measured <= 3f ? measured : 0f;
        if (!Mathf.Approximately(gap, measured))
        {
            Plugin.Detail("[FinalAscent]   '" + name + "': measured gap " + measured.ToString("F1") + " is implausible, " + gap.ToString("F1") + " used.");
        }

        Vector3 anchor = ground + Vector3.up * (gap - sink);

        // The template is copied while switched off and goes right back up.
        bool wasTemplateUp = group.gameObject.activeSelf;
        // The group is copied while switched off, so the clone is born inactive; the template goes
        // back to its previous state right after.
        group.gameObject.SetActive(false);
        GameObject clone = UnityEngine.Object.Instantiate(group.gameObject, anchor, group.rotation);
        FreshViewIDs(clone);
        FinalAscentNames.Unbrand(clone);
        group.gameObject.SetActive(wasTemplateUp);
        clone.name = name;

        // The clone is moved so its component, not its root, stands at the anchor.
        T cloned = clone.GetComponentInChildren<T>(true);
        if (cloned != null)
        {
            Vector3 normalAnchor = anchor - cloned.transform.position;
            clone.transform.position += normalAnchor;
            if (normalAnchor.sqrMagnitude > 1f)
            {
                Plugin.Detail("[FinalAscent]   '" + name + "' adjusted by " + FinalAscentBuilder.Fmt(normalAnchor) + ".");
            }

            // Switch on every inactive level between the component and the clone root.
            int restored = 0;
            // Walks from the component up to the clone root inclusive, since the loop stops at the
            // root's parent, and switches on every level the template had off.
            for (Transform at = cloned.transform; at != null && at != clone.transform.parent; at = at.parent)
            {
                if (!at.gameObject.activeSelf)
                {
                    at.gameObject.SetActive(true);
                    restored++;
                }
            }

            // Inactive objects below the component whose names contain "statue" in any case are
            // switched on as well.
            foreach (Transform element in cloned.transform.GetComponentsInChildren<Transform>(true))
            {
                if (!element.gameObject.activeSelf && element.name.IndexOf("statue", StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    element.gameObject.SetActive(true);
                    restored++;
                    Plugin.Log.LogInfo("[FinalAscent] '" + name + "': '" + element.name + "' was off - shown.");
                }
            }

            if (restored > 0)
            {
                Plugin.Detail("[FinalAscent]   '" + name + "': " + restored + " inactive levels enabled.");
            }
        }

        // Ids are zeroed a second time after the objects above were switched on.
        FreshViewIDs(clone);
        clone.transform.SetParent(parent.transform, true);
        clone.SetActive(true);

        // The template's active flag is compared with its state before copying and restored if it
        // changed.
        bool after = group.gameObject.activeSelf;
        if (after != wasTemplateUp)
        {
            group.gameObject.SetActive(wasTemplateUp);
            Plugin.Log.LogWarning("[FinalAscent]   Template '" + group.name + "' changed during copying - reset.");
        }

        Plugin.Detail("[FinalAscent]   Template '" + group.name + "' still stands at " + FinalAscentBuilder.Fmt(group.position) + ", visible=" + group.gameObject.activeInHierarchy + ".");
        return clone;
    }

    private static bool IsAncient(Luggage bag)
    {
        return bag is LuggageCursed;
    }

    /// <summary>
    ///     The alphabetically first LuggageSpawner with load under an *_Campfire parent in the
    ///     scene, preferring one without Ancient Luggage.
    /// </summary>
    private static Transform FindCampfireLuggage()
    {
        // Two picks run in one pass: plain skips groups holding Ancient Luggage, roll takes any
        // loaded group. Both keep the ordinally smallest path key, so the result does not depend
        // on the unsorted find order.
        Transform plain = null;
        Transform roll = null;
        string plainKey = null;
        string rollKey = null;
        foreach (PropSpawner spawner in UnityEngine.Object.FindObjectsByType<PropSpawner>(FindObjectsInactive.Include, FindObjectsSortMode.None))
        {
            Transform t = spawner != null ? spawner.transform : null;
            if (t == null || t.parent == null)
            {
                continue;
            }

            // The scene check drops prefab assets; names are compared after
            // FinalAscentNames.Plain.
            if (!t.gameObject.scene.IsValid() || !FinalAscentNames.Plain(t.name).StartsWith("LuggageSpawner", StringComparison.Ordinal) || !FinalAscentNames.Plain(t.parent.name).EndsWith("_Campfire", StringComparison.Ordinal))
            {
                continue;
            }

            Luggage[] load = t.GetComponentsInChildren<Luggage>(true);
            if (load.Length == 0)
            {
                continue;
            }

            string key = FinalAscentViewIDs.PathKey(t);
            if (roll == null || string.CompareOrdinal(key, rollKey) < 0)
            {
                roll = t;
                rollKey = key;
            }

            if (!Array.Exists(load, IsAncient) && (plain == null || string.CompareOrdinal(key, plainKey) < 0))
            {
                plain = t;
                plainKey = key;
            }
        }

        // Order of preference: a plain loaded group, any loaded group, then the first
        // LuggageSpawner group found by name scan.
        return plain ?? roll ?? FindCampfireGroup("LuggageSpawner", typeof(Luggage));
    }

    /// <summary>
    ///     The alphabetically first LuggageSpawner under an *_Campfire parent in the scene,
    ///     load or not.
    /// </summary>
    internal static PropSpawner CampLuggageList()
    {
        // Same filter as FindCampfireLuggage without requiring a loaded bag, so an empty spawner
        // can still supply its prop list.
        PropSpawner pick = null;
        string pickKey = null;
        foreach (PropSpawner spawner in UnityEngine.Object.FindObjectsByType<PropSpawner>(FindObjectsInactive.Include, FindObjectsSortMode.None))
        {
            Transform t = spawner != null ? spawner.transform : null;
            if (t == null || t.parent == null)
            {
                continue;
            }

            if (!t.gameObject.scene.IsValid() || !FinalAscentNames.Plain(t.name).StartsWith("LuggageSpawner", StringComparison.Ordinal) || !FinalAscentNames.Plain(t.parent.name).EndsWith("_Campfire", StringComparison.Ordinal))
            {
                continue;
            }

            string key = FinalAscentViewIDs.PathKey(t);
            if (pick == null || string.CompareOrdinal(key, pickKey) < 0)
            {
                pick = spawner;
                pickKey = key;
            }
        }

        return pick;
    }

    /// <summary>
    ///     Deterministic pick from the spawner's list: plain Luggage only (no Ancient, no
    ///     traps, no clowns), sorted by name, chosen by the roll.
    /// </summary>
    private static GameObject RolledLuggage(PropSpawner spawner, uint roll)
    {
        GameObject[] list = spawner == null ? null : spawner.overrideProps && spawner.overridePropsList != null ? spawner.overridePropsList.gameObjects : spawner.props;
        List<GameObject> pool = new List<GameObject>();
        foreach (GameObject element in list ?? new GameObject[0])
        {
            Luggage carrier = element != null ? element.GetComponent<Luggage>() : null;
            // Skips entries without Luggage, Ancient Luggage, objects tagged Trap and names
            // containing Clown in any case.
            if (carrier == null || IsAncient(carrier) || element.CompareTag("Trap") || element.name.IndexOf("Clown", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                continue;
            }

            pool.Add(element);
        }

        // An empty pool falls back to LuggageSmall from Resources.
        if (pool.Count == 0)
        {
            return Resources.Load<GameObject>("0_Items/LuggageSmall");
        }

        // Sorting by plain name makes the index independent of list order; roll modulo count then
        // picks. Example: roll 7 with three entries picks index 1, the second after sorting.
        pool.Sort((a, b) => string.CompareOrdinal(FinalAscentNames.Plain(a.name), FinalAscentNames.Plain(b.name)));
        return pool[(int) (roll % (uint) pool.Count)];
    }

    /// <summary>
    ///     Roll of a camp bag: the run seed mixed with a stable hash of camp path and index.
    /// </summary>
    private static uint CampBagRoll(string camp, int index)
    {
        // Seed xor a stable hash of "campbag|path|index", then an xor-shift, multiply and
        // xor-shift mix that spreads the bits over the whole word.
        int hash = FinalAscent.Seed ^ FinalAscentGeneration.StableHash("campbag|" + camp + "|" + index.ToString());
        unchecked
        {
            // unchecked lets the multiplication wrap modulo 2^32 instead of throwing in a checked
            // build.
            uint h = (uint) hash;
            h = (h ^ (h >> 15)) * 0x85EBCA6B;
            return h ^ (h >> 13);
        }
    }

    /// <summary>
    ///     Root-first '/' path with plain names.
    /// </summary>
    private static string PlainPath(Transform leaf)
    {
        StringBuilder path = new StringBuilder();
        for (Transform at = leaf; at != null; at = at.parent)
        {
            // Each name is prepended with a leading slash, so the result reads "/root/child/leaf".
            path.Insert(0, FinalAscentNames.Plain(at.name)).Insert(0, '/');
        }

        return path.ToString();
    }

    /// <summary>
    ///     Places a rolled bag under a new holder on the ground spot, turned by the roll's yaw.
    /// </summary>
    private static GameObject PlaceRolled(PropSpawner spawner, Vector3 ground, GameObject parent, string name, uint roll)
    {
        GameObject prefab = RolledLuggage(spawner, roll);
        if (prefab == null)
        {
            return null;
        }

        GameObject holder = new GameObject(name);
        // The holder is built inactive and switched on only after ids are zeroed and ground
        // casting is turned off.
        holder.SetActive(false);
        holder.transform.SetParent(parent.transform, false);
        holder.transform.SetPositionAndRotation(ground, Quaternion.identity);

        // Yaw from 16 bits of the roll starting at bit 5. Example: those bits equal to 16384 give
        // 16384 / 65536 × 360 = 90 degrees.
        float yaw = ((roll >> 5) & 0xFFFF) / 65536f * 360f;
        // The yaw is applied on top of the prefab's own rotation.
        GameObject child = UnityEngine.Object.Instantiate(prefab, ground, Quaternion.Euler(0f, yaw, 0f) * prefab.transform.rotation, holder.transform);
        child.name = FinalAscentNames.Plain(prefab.name) + "(Clone)";

        FinalAscentNames.Unbrand(child);
        // Zeroes ids on the whole holder, the new bag included.
        FreshViewIDs(holder);

        // The bag is placed complete; it must not recast itself to the ground on start.
        foreach (CastToGround caster in child.GetComponentsInChildren<CastToGround>(true))
        {
            caster.castOnStart = false;
        }

        holder.SetActive(true);
        return holder;
    }

    /// <summary>
    ///     Swaps every Ancient Luggage in the bag for the plainest prefab of the group's
    ///     spawner. false when no replacement exists; the caller drops the bag then.
    /// </summary>
    private static bool Uncurse(GameObject bag, Transform group)
    {
        if (bag == null)
        {
            return false;
        }

        // Each cursed bag is replaced in place with the same position, rotation, parent and
        // sibling slot.
        foreach (LuggageCursed curse in bag.GetComponentsInChildren<LuggageCursed>(true))
        {
            // PlainLuggagePrefab falls back to Resources when the group has no spawner or no plain
            // entry, so false comes only when that load also gives null.
            GameObject ordinary = PlainLuggagePrefab(group);
            if (ordinary == null)
            {
                Plugin.Log.LogWarning("[FinalAscent]   '" + bag.name + "': Ancient Luggage without a curse-free replacement - luggage dropped.");
                return false;
            }

            Transform spot = curse.transform;
            GameObject replacement = UnityEngine.Object.Instantiate(ordinary, spot.position, spot.rotation, spot.parent);
            replacement.name = FinalAscentNames.Plain(ordinary.name) + "(Clone)";
            replacement.transform.SetSiblingIndex(spot.GetSiblingIndex());
            FinalAscentNames.Unbrand(replacement);
            FreshViewIDs(replacement);
            // DestroyImmediate removes the cursed copy right away, so it is gone before the caller
            // measures and poses the bag.
            UnityEngine.Object.DestroyImmediate(curse.gameObject);
            Plugin.Log.LogInfo("[FinalAscent] '" + bag.name + "': Ancient Luggage swapped for " + replacement.name + ".");
        }

        return true;
    }

    /// <summary>
    ///     The most frequent curse-free Luggage prefab of the group's spawner list, ties by
    ///     name; LuggageSmall from Resources otherwise.
    /// </summary>
    private static GameObject PlainLuggagePrefab(Transform group)
    {
        PropSpawner spawner = group != null ? group.GetComponent<PropSpawner>() : null;
        GameObject[] list = spawner == null ? null : spawner.overrideProps && spawner.overridePropsList != null ? spawner.overridePropsList.gameObjects : spawner.props;
        GameObject best = null;
        int bestCount = 0;
        Dictionary<GameObject, int> counts = new Dictionary<GameObject, int>();
        foreach (GameObject element in list ?? new GameObject[0])
        {
            Luggage carrier = element != null ? element.GetComponent<Luggage>() : null;
            if (carrier == null || IsAncient(carrier))
            {
                continue;
            }

            int count;
            counts.TryGetValue(element, out count);
            counts[element] = ++count;
            // Counts repeats of the same prefab entry; a higher count wins and equal counts go to
            // the ordinally smaller name. Example: [A, B, B] returns B with count 2.
            if (count > bestCount || count == bestCount && string.CompareOrdinal(element.name, best.name) < 0)
            {
                best = element;
                bestCount = count;
            }
        }

        return best != null ? best : Resources.Load<GameObject>("0_Items/LuggageSmall");
    }

    private static Transform FindCampfireGroup(string prefix, Type mustContain)
    {
        // FindObjectsOfTypeAll sees prefab assets, too - those stay behind.
        foreach (Transform t in Resources.FindObjectsOfTypeAll<Transform>())
        {
            // Returns the first transform in scan order whose name starts with the prefix, sits
            // under a *_Campfire parent, belongs to a scene and holds the required component; null
            // when none does.
            if (!t.name.StartsWith(prefix) || t.parent == null || !t.parent.name.EndsWith("_Campfire"))
            {
                continue;
            }

            if (!t.gameObject.scene.IsValid())
            {
                continue;
            }

            if (mustContain != null && t.GetComponentInChildren(mustContain, true) == null)
            {
                continue;
            }

            return t;
        }

        return null;
    }

    internal static void FreshViewIDs(GameObject clone)
    {
        foreach (PhotonView view in clone.GetComponentsInChildren<PhotonView>(true))
        {
            // 0 marks the view as having no id; the scene id field is zeroed too when it was
            // found.
            view.ViewID = 0;
            if (SceneViewIdField != null)
            {
                SceneViewIdField.SetValue(view, 0);
            }
        }
    }

    private static FinalAscentStage Get(Dictionary<int, FinalAscentStage> map, int key)
    {
        // Shared lookup that turns a missing key into null.
        return map.TryGetValue(key, out FinalAscentStage stage) ? stage : null;
    }

    private static void StockCampfire(FinalAscentStage stage)
    {
        // Only the master stocks; a stage without a camp has nothing to stock.
        if (!PhotonNetwork.IsMasterClient || stage.Campfire == null)
        {
            return;
        }

        if (SpawnCampfireItemsMethod == null)
        {
            Plugin.Log.LogWarning("[FinalAscent]   SpawnCampfireItems not found - campfire stays empty.");
            return;
        }

        // Invoked with the camp object and false; the food code then gets the camp's Campfire.
        SpawnCampfireItemsMethod.Invoke(null, new object[] { stage.Campfire, false });
        FinalAscentCampfireFood.AfterStock(stage.Campfire.GetComponentInChildren<Campfire>(true));
        // Counts spawners on active objects only, for the log.
        int spawners = stage.Campfire.GetComponentsInChildren<ISpawner>().Length;
        Plugin.Detail("[FinalAscent]   Campfire '" + stage.Campfire.name + "' stocked (" + spawners + " spawners).");
    }

    private static void ClearLeftBehind()
    {
        MapHandler map = Singleton<MapHandler>.Instance;
        if (!PhotonNetwork.IsMasterClient || map == null)
        {
            return;
        }

        // Takes over the map's list: SortLoot queues or keeps each view, then the list is emptied.
        List<PhotonView> left = LeftBehind(map);
        if (left == null)
        {
            return;
        }

        long start = Stopwatch.GetTimestamp();
        int queued;
        int kept;
        SortLoot(left, out queued, out kept);
        left.Clear();
        // Stopwatch ticks converted to milliseconds.
        double ms = (Stopwatch.GetTimestamp() - start) * 1000.0 / Stopwatch.Frequency;
        Plugin.Log.LogInfo("[FinalAscent]   Old stage's loot sorted: " + queued + " to remove, " + kept + " left with players (" + ms.ToString("0.0") + " ms).");
    }

    private static bool LootPending
    {
        get { return LootQueue.Count > 0; }
    }

    /// <summary>
    ///     Loot left behind by the previous group, held until the new stage stands.
    /// </summary>
    private static readonly List<PhotonView> GroupLoot = new List<PhotonView>();

    private static void HoldGroupLoot()
    {
        MapHandler map = Singleton<MapHandler>.Instance;
        List<PhotonView> left = map != null ? LeftBehind(map) : null;
        if (left == null || left.Count == 0)
        {
            return;
        }

        // Copies the list and empties the map's list at once, so views spawned by the new stage
        // are not sorted with the old group's loot.
        GroupLoot.AddRange(left);
        left.Clear();
    }

    private static void SortGroupLoot()
    {
        if (GroupLoot.Count == 0)
        {
            return;
        }

        long start = Stopwatch.GetTimestamp();
        int queued;
        int kept;
        SortLoot(GroupLoot, out queued, out kept);
        GroupLoot.Clear();
        double ms = (Stopwatch.GetTimestamp() - start) * 1000.0 / Stopwatch.Frequency;
        Plugin.Log.LogInfo("[FinalAscent]   Old group's loot sorted: " + queued + " to remove, " + kept + " left with players (" + ms.ToString("0.0") + " ms).");
    }

    private static void SortLoot(List<PhotonView> views, out int queued, out int kept)
    {
        List<Character> characters = PlayerHandler.GetAllPlayerCharacters();
        queued = 0;
        kept = 0;
        foreach (PhotonView view in views)
        {
            if (view == null)
            {
                continue;
            }

            // Loot at a campfire or near a player stays.
            bool keep = view.GetComponentInChildren<Campfire>(true) != null || view.GetComponentInParent<Campfire>() != null || (view.ViewID == 55 && view.name.Contains("Kiln"));
            // Views with a Campfire below or above them are kept; the player scan only runs while
            // keep is still false, and a view within 60 m of any player's centre stays. Views with
            // ViewID 55 whose name contains Kiln also stay.
            foreach (Character carrier in characters)
            {
                if (keep)
                {
                    break;
                }

                if (carrier != null && Vector3.Distance(view.transform.position, carrier.Center) < 60f)
                {
                    keep = true;
                    break;
                }
            }

            // Loot near the kept summit stays too.
            if (FinalAscentBuilder.ChainBuild && FinalAscentBuilder.SummitKeeper != null && Vector3.Distance(view.transform.position, FinalAscentChain.KilnSummitEntry + FinalAscentChain.PeakOffset) < 220f)
            {
                // In a chain build with a summit keeper, views within 220 m of the summit entry
                // plus the peak offset stay as well.
                keep = true;
            }

            if (keep)
            {
                kept++;
                continue;
            }

            // Only queued here; DrainLoot destroys it in later slices.
            LootQueue.Enqueue(view);
            queued++;
        }
    }

    /// <summary>
    ///     Spends as much time as the budget allows on the queued destroys; the rest stays
    ///     queued for the next call.
    /// </summary>
    private static void DrainLoot(double budgetMs)
    {
        if (LootQueue.Count == 0)
        {
            return;
        }

        // Master only: after a host change the queue is dropped.
        if (!PhotonNetwork.IsMasterClient)
        {
            Plugin.Log.LogInfo("[FinalAscent]   Old stage's loot: host changed, " + LootQueue.Count + " left to the new host.");
            LootQueue.Clear();
            _lootGone = 0;
            _lootSlices = 0;
            _lootMs = 0;
            return;
        }

        // At least one view is destroyed per call because the budget is checked after each one; a
        // failed destroy is logged and skipped, a destroyed view is dropped silently.
        long start = Stopwatch.GetTimestamp();
        while (LootQueue.Count > 0)
        {
            PhotonView view = LootQueue.Dequeue();
            if (view != null)
            {
                try
                {
                    PhotonNetwork.Destroy(view);
                    _lootGone++;
                }
                catch (Exception ex)
                {
                    Plugin.Log.LogWarning("[FinalAscent]   Loot '" + view.name + "' could not be cleared: " + ex.Message);
                }
            }

            if ((Stopwatch.GetTimestamp() - start) * 1000.0 / Stopwatch.Frequency >= budgetMs)
            {
                break;
            }
        }

        _lootMs += (Stopwatch.GetTimestamp() - start) * 1000.0 / Stopwatch.Frequency;
        _lootSlices++;
        // Totals are logged and reset once the queue is empty.
        if (LootQueue.Count == 0)
        {
            Plugin.Log.LogInfo("[FinalAscent]   Old stage's loot cleared: " + _lootGone + " removed in " + _lootSlices + " slices, " + _lootMs.ToString("0.0") + " ms work.");
            _lootGone = 0;
            _lootSlices = 0;
            _lootMs = 0;
        }
    }

    /// <summary>
    ///     Runs a stage's whole spawner pass at once.
    /// </summary>
    private static void SpawnStageItems(FinalAscentStage stage, bool terrainOnly = false)
    {
        // An unlimited step runs every spawner now, and Report(-1) leaves the stage-on time out;
        // on a non-master Begin gives null and nothing runs.
        StageSpawnPass pass = StageSpawnPass.Begin(stage, terrainOnly);
        if (pass != null)
        {
            pass.Step(double.PositiveInfinity);
            pass.Report(-1);
        }
    }

    /// <summary>
    ///     Runs one from index on until the elapsed time reaches the budget; at least one
    ///     item per slice. Returns where the next slice continues.
    /// </summary>
    internal static int RunSlice(int from, int count, double budgetMs, Func<double> elapsedMs, Action<int> one)
    {
        // The budget is checked after each item, so a slice always makes progress even with a zero
        // budget. Example: items cost 1 ms, budget 3.5: after the fourth item 4 ms have passed,
        // the slice ends and returns from + 4.
        int next = from;
        while (next < count)
        {
            one(next);
            next++;
            if (elapsedMs() >= budgetMs)
            {
                break;
            }
        }

        return next;
    }

    /// <summary>
    ///     Spawner walk of a stage as a sliced pass with its own random state.
    /// </summary>
    private sealed class StageSpawnPass
    {
        /// <summary>
        /// Per-pass state: the spawner list collected once, the map's leftover list, the campfire
        /// roots to skip, the next index and the counters and timings for Report.
        /// </summary>
        private FinalAscentStage _stage;
        private ISpawner[] _spawners;
        private List<PhotonView> _left;
        private List<Transform> _fires;
        private int _next;
        private int _ok;
        private int _failed;
        private int _fireside;
        private int _slices;
        private int _firstFrame;
        private int _lastFrame;
        private double _workMs;
        private double _collectMs;
        private double _maxSliceMs;
        private bool _rushed;
        private bool _hostLost;
        /// <summary>
        /// Random state owned by the pass, so spawners in all its slices draw from one sequence
        /// even when other code uses UnityEngine.Random between slices.
        /// </summary>
        private UnityEngine.Random.State _rng;

        internal bool Done
        {
            // A pass without spawners is done from the start.
            get { return _next >= _spawners.Length; }
        }

        internal static StageSpawnPass Begin(FinalAscentStage stage, bool terrainOnly)
        {
            if (!PhotonNetwork.IsMasterClient)
            {
                return null;
            }

            long start = Stopwatch.GetTimestamp();
            // With terrainOnly the walk covers only the terrain's spawners; a missing terrain
            // falls back to the root.
            GameObject root = terrainOnly && stage.Terrain != null ? stage.Terrain : stage.Root;
            // GetComponentsInChildren without includeInactive collects only spawners on objects
            // active at Begin time.
            ISpawner[] spawners = root.GetComponentsInChildren<ISpawner>();
            MapHandler map = Singleton<MapHandler>.Instance;
            List<PhotonView> left = map != null ? LeftBehind(map) : null;
            List<Transform> fires = FinalAscentSegments.CampfireRoots(map);
            // The pass starts from the current global Random state.
            UnityEngine.Random.State rng = UnityEngine.Random.state;

            return new StageSpawnPass
            {
                _stage = stage,
                _spawners = spawners,
                _left = left,
                _fires = fires,
                _firstFrame = Time.frameCount,
                _rng = rng,
                _collectMs = (Stopwatch.GetTimestamp() - start) * 1000.0 / Stopwatch.Frequency
            };
        }

        internal void Step(double budgetMs)
        {
            if (Done)
            {
                return;
            }

            // Only the master spawns; a host change ends the pass.
            if (!PhotonNetwork.IsMasterClient)
            {
                // Marks the pass done without running the rest, so callers' loops end.
                _hostLost = true;
                _next = _spawners.Length;
                return;
            }

            System.Diagnostics.Stopwatch clock = Stopwatch.StartNew();
            // The global state is saved and the pass's state swapped in for the slice.
            UnityEngine.Random.State saved = UnityEngine.Random.state;
            UnityEngine.Random.state = _rng;
            try
            {
                _next = FinalAscentSegments.RunSlice(_next, _spawners.Length, budgetMs, () => clock.Elapsed.TotalMilliseconds, SpawnOne);
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning("[FinalAscent]   Spawner pass for " + _stage.Type + " broke off at " + _next + "/" + _spawners.Length + ": " + ex.Message);
                // An exception escaping a slice ends the whole pass; errors of single spawners are
                // caught in SpawnOne and do not get here.
                _next = _spawners.Length;
            }
            finally
            {
                _rng = UnityEngine.Random.state;
                // The pass keeps its advanced state; while unfinished the caller's state is put
                // back, and when done the pass's state is left in place.
                UnityEngine.Random.state = Done ? _rng : saved;
            }

            double ms = clock.Elapsed.TotalMilliseconds;
            _workMs += ms;
            _maxSliceMs = Math.Max(_maxSliceMs, ms);
            _slices++;
            _lastFrame = Time.frameCount;
            // Rushed means an unlimited step followed earlier sliced ones.
            _rushed |= double.IsPositiveInfinity(budgetMs) && _slices > 1;
        }

        private void SpawnOne(int index)
        {
            ISpawner spawner = _spawners[index];
            // A destroyed Unity object compares equal to null through Unity's overloaded operator
            // and counts as failed.
            if (spawner is UnityEngine.Object unityObject && unityObject == null)
            {
                _failed++;
                return;
            }

            // Spawners under any campfire root are skipped here; campfires are stocked separately
            // by StockCampfire.
            if (spawner is Component component && FinalAscentSegments.UnderAny(component.transform, _fires))
            {
                _fireside++;
                return;
            }

            try
            {
                List<PhotonView> spawned = spawner.TrySpawnItems();
                if (spawned != null && _left != null)
                {
                    // Spawned views join the map's leftover list, so a later loot sort may remove
                    // them when the group moves on.
                    _left.AddRange(spawned);
                }

                _ok++;
            }
            catch (Exception ex)
            {
                _failed++;
                // Only the first three failures of a pass are logged.
                if (_failed <= 3)
                {
                    Plugin.Log.LogWarning("[FinalAscent]   Spawner " + spawner.GetType().Name + " throws: " + ex.Message);
                }
            }
        }

        internal void Report(double stageOnMs)
        {
            // One slice reads as one frame; otherwise slices, frame span (last - first + 1), total
            // work and largest slice.
            string frames = _slices <= 1
                ? "one frame, " + _workMs.ToString("F0") + " ms"
                : _slices + " slices over " + (_lastFrame - _firstFrame + 1) + " frames, " +
                _workMs.ToString("F0") + " ms work (largest slice " + _maxSliceMs.ToString("F1") + " ms" + (_rushed ? ", rest in one go" : "") + ")";
            Plugin.Log.LogInfo("[FinalAscent]   Spawners for " + _stage.Type + ": " + _ok + " ok, " + _failed + " failed, " + _fireside + " skipped at the campfire; " +
                "collecting " + _spawners.Length + " spawners took " + _collectMs.ToString("F1") + " ms; " + frames +
                (stageOnMs >= 0 ? "; stage on in " + stageOnMs.ToString("F0") + " ms" : "") + (_hostLost ? "; host changed, pass ended" : "") + ".");
        }
    }

    /// <summary>
    ///     Seat layout of a summit camp: statue and bag offsets, the part to ignore when
    ///     probing the ground, and parts the spot search reconciles with.
    /// </summary>
    private sealed class CampSeat
    {
        internal Transform Hidden;
        /// <summary>
        /// Offsets from the fire for the statue and the two bags; SeatOf replaces them for Nadir
        /// camps.
        /// </summary>
        internal Vector3 Statue = new Vector3(12f, 0f, -3f);
        internal Vector3[] Bags = { new Vector3(-5f, 0f, -3f), new Vector3(-3f, 0f, 5f) };
        /// <summary>
        /// Transforms passed to FindFlatSpot as its reconcile list; SeatOf adds the summit floor or
        /// the next root.
        /// </summary>
        internal readonly List<Transform> After = new List<Transform>();
    }

    /// <summary>
    ///     Tests: the deterministic slice model (slice counts, order). No game state.
    /// </summary>
    internal static List<string> SpawnSliceSelfTest()
    {
        List<string> lines = new List<string>();
        // Each item advances a fake clock by 1 ms, so a slice holds max(1, ceil(budget)) items.
        // Example: budget 3.5 gives 4 per slice and ceil(37 / 4) = 10 slices; budget 0 gives 37
        // slices; 100 or infinity gives one.
        double[] budgets = { 0, 1, 3.5, 4, 100, double.PositiveInfinity };
        foreach (double budget in budgets)
        {
            List<int> seen = new List<int>();
            double clock = 0;
            int next = 0;
            int slices = 0;
            // The 1000-slice cap stops the loop should RunSlice ever fail to advance.
            while (next < 37 && slices < 1000)
            {
                double start = clock;
                next = RunSlice(next, 37, budget, () => clock - start, i =>
                {
                    seen.Add(i);
                    clock += 1.0;
                });
                slices++;
            }

            bool order = seen.Count == 37;
            for (int i = 0; order && i < seen.Count; i++)
            {
                order = seen[i] == i;
            }

            int expected = double.IsPositiveInfinity(budget) ? 37 : Math.Max(1, (int) Math.Ceiling(budget));
            // Ceiling division of 37 by the items per slice.
            int expectedSlices = (37 + expected - 1) / expected;
            bool here = order && slices == expectedSlices;
            lines.Add((here ? "ok" : "FAIL") + " spawn slices, budget " + budget + " ms: " + seen.Count + "/37 in order " + order + ", " + slices + " slices (want " + expectedSlices + ")");
        }

        return lines;
    }

    /// <summary>
    ///     All campfire spots of the mountain: stage campfires and exits, and the vanilla
    ///     segments' campfires.
    /// </summary>
    private static List<Transform> CampfireRoots(MapHandler map)
    {
        // Collects stage camps, exit dressings and vanilla segment campfires; passes test spawners
        // against these with IsChildOf.
        List<Transform> roots = new List<Transform>();
        foreach (FinalAscentStage stage in AllStages())
        {
            if (stage.Campfire != null)
            {
                roots.Add(stage.Campfire.transform);
            }

            if (stage.Dressing != null)
            {
                roots.Add(stage.Dressing.transform);
            }
        }

        if (map != null && map.segments != null)
        {
            foreach (MapHandler.MapSegment segment in map.segments)
            {
                GameObject fire = segment != null ? SegmentCampfireField.GetValue(segment) as GameObject : null;
                if (fire != null)
                {
                    roots.Add(fire.transform);
                }
            }
        }

        return roots;
    }

    private static bool UnderAny(Transform at, List<Transform> roots)
    {
        for (int i = 0; i < roots.Count; i++)
        {
            // Linear in the number of roots, and called once per spawner.
            if (at.IsChildOf(roots[i]))
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    ///     Triggers the summit's spawners once, master only.
    /// </summary>
    internal static void SpawnPeakItems()
    {
        // Runs once per wiring; PeakSpawned is set before the handler lookup, so a missing
        // PeakHandler also counts as done.
        if (PeakSpawned || !PhotonNetwork.IsMasterClient)
        {
            return;
        }

        PeakSpawned = true;
        PeakHandler peak = Singleton<PeakHandler>.Instance;
        if (peak == null)
        {
            return;
        }

        int spawned = 0;
        // Only spawners on active objects; each failure is logged and the rest continue, and
        // spawned counts triggered spawners, not items.
        foreach (ISpawner spawner in peak.GetComponentsInChildren<ISpawner>())
        {
            try
            {
                spawner.TrySpawnItems();
                spawned++;
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning("[FinalAscent]   Summit spawner " + spawner.GetType().Name + " throws: " + ex.Message);
            }
        }

        Plugin.Log.LogInfo(Tag + " TFA Builder: summit stocked (" + spawned + " spawners).");
    }

    /// <summary>
    ///     Triggers the spawners of a stage root that lie neither at a campfire nor in the
    ///     stage's terrain. Returns the number triggered.
    /// </summary>
    private static int SpawnRootExtras(FinalAscentStage stage)
    {
        if (stage.Root == null)
        {
            return 0;
        }

        MapHandler map = Singleton<MapHandler>.Instance;
        List<PhotonView> left = map != null ? LeftBehind(map) : null;
        List<Transform> fires = CampfireRoots(map);
        int extras = 0;
        // Spawned views are added to the leftover list as in the stage pass.
        foreach (ISpawner spawner in stage.Root.GetComponentsInChildren<ISpawner>())
        {
            // Non-component spawners, campfire spawners and spawners inside the terrain are
            // skipped; what remains is what a terrain-only pass leaves out.
            Component origin = spawner as Component;
            if (origin == null || UnderAny(origin.transform, fires))
            {
                continue;
            }

            if (stage.Terrain != null && origin.transform.IsChildOf(stage.Terrain.transform))
            {
                continue;
            }

            try
            {
                List<PhotonView> spawned = spawner.TrySpawnItems();
                if (spawned != null && left != null)
                {
                    left.AddRange(spawned);
                }

                extras++;
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning("[FinalAscent]   Spawner " + spawner.GetType().Name + " throws: " + ex.Message);
            }
        }

        Plugin.Detail(Tag + "   TFA Builder: " + extras + " spawners of root " + stage.Kind + " outside the terrain triggered.");
        return extras;
    }

    /// <summary>
    ///     Makes sure an object and all its parents are switched on.
    /// </summary>
    private static void WakeUp(GameObject of)
    {
        if (of == null)
        {
            return;
        }

        // Collects the chain up to the top and switches it on from the top down, so no child is
        // activated under a still inactive parent.
        List<GameObject> walk = new List<GameObject>();
        for (Transform at = of.transform; at != null; at = at.parent)
        {
            walk.Add(at.gameObject);
        }

        for (int i = walk.Count - 1; i >= 0; i--)
        {
            if (!walk[i].activeSelf)
            {
                walk[i].SetActive(true);
            }
        }
    }

    internal static void MarkFogRevealed()
    {
        OrbFogHandler fog = Singleton<OrbFogHandler>.Instance;
        if (fog == null)
        {
            return;
        }

        // The private sphere field is looked up by reflection on every call.
        object sphere = AccessTools.Field(typeof(OrbFogHandler), "sphere")?.GetValue(fog);
        if (sphere == null)
        {
            Plugin.Detail("[FinalAscent] No fog sphere - nothing to reveal.");
            return;
        }

        // The curve's value at 1 is written as the reveal amount; without a curve 0 is used.
        float endValue = fog.fogRevealCurve != null ? fog.fogRevealCurve.Evaluate(1f) : 0f;
        FieldInfo revealField = AccessTools.Field(sphere.GetType(), "REVEAL_AMOUNT");
        if (revealField != null)
        {
            revealField.SetValue(sphere, endValue);
            Plugin.Log.LogInfo(Tag + " Fog sphere marked as fully revealed (REVEAL_AMOUNT " + endValue.ToString("F2") + ").");
        }
    }

    /// <summary>
    ///     Switches everything to the group's stage - roots, campfires, terrain
    ///     references, biome, light, walls and fog position.
    /// </summary>
    internal static bool RestoreToStage(int key)
    {
        if (key < 0)
        {
            return false;
        }

        // Everything below indexes this list; target is the key's position in chain order.
        List<FinalAscentStage> all = new List<FinalAscentStage>(AllStages());
        int target = IndexOfKey(all, key);
        if (target < 0)
        {
            Plugin.Log.LogWarning(Tag + " Stage state " + key + " is unknown - the mountain stays as vanilla " + "set it up.");
            return false;
        }

        // Stages before the target are hidden, the target is shown, stages after it are left
        // untouched.
        for (int slot = 0; slot < all.Count; slot++)
        {
            FinalAscentStage stage = all[slot];
            if (slot < target)
            {
                Guard("leave " + stage.Type + " behind", () =>
                {
                    HideStage(stage);

                    // An exit dressing that does not live under the stage root is switched on for
                    // passed stages.
                    if (stage.Dressing != null && (stage.Root == null || !stage.Dressing.transform.IsChildOf(stage.Root.transform)))
                    {
                        ShowDressing(stage);
                    }

                    if (stage.Campfire != null && !stage.Campfire.activeInHierarchy)
                    {
                        bool hardware = false;
                        // Walks the campfire's parents looking for the stage terrain; a campfire
                        // under the terrain is left off, since waking it would bring the terrain
                        // back on.
                        for (Transform t = stage.Campfire.transform.parent; t != null; t = t.parent)
                        {
                            if (stage.Terrain != null && t.gameObject == stage.Terrain)
                            {
                                hardware = true;
                                break;
                            }
                        }

                        if (hardware)
                        {
                            Plugin.Log.LogWarning("[FinalAscent]   Campfire '" + stage.Campfire.name + "' hangs under the terrain - switching it on would restore the whole stage. Stays off.");
                            return;
                        }

                        // Otherwise the campfire and all its parents are switched on.
                        WakeUp(stage.Campfire);
                        Plugin.Log.LogInfo("[FinalAscent]   Campfire '" + stage.Campfire.name + "' was off and has been switched on - the group walked past it.");
                    }
                });
            }
            else if (slot == target)
            {
                Guard("show " + stage.Type, () =>
                {
                    if (stage.Root != null)
                    {
                        stage.Root.SetActive(true);
                    }

                    if (stage.Terrain != null)
                    {
                        stage.Terrain.SetActive(true);
                    }

                    if (stage.Campfire != null)
                    {
                        stage.Campfire.SetActive(true);
                    }

                    // Solo stages also get their root's hidden parts back.
                    ShowSolo(stage);
                });
            }
        }

        FinalAscentStage here = all[target];

        // Campfires of every stage up to the reached one count as lit.
        Guard("record lit campfires", () =>
        {
            // Lit state is rebuilt from scratch: every Campfire under the camps of stages up to
            // and including the target counts as lit.
            FinalAscentCamps.Reset();
            for (int slot = 0; slot <= target; slot++)
            {
                if (all[slot].Campfire == null)
                {
                    continue;
                }

                foreach (Campfire fire in all[slot].Campfire.GetComponentsInChildren<Campfire>(true))
                {
                    FinalAscentCamps.NoteLit(fire);
                }
            }

            Plugin.Log.LogInfo("[FinalAscent]   Camp at entry: '" + (FinalAscentCamps.BaseCamp != null ? FinalAscentCamps.BaseCamp.name : "none") + "'.");
        });

        Guard("switch biome", () => FinalAscentBiomes.RestoreTo(all, target));
        Guard("light and sky", () =>
        {
            ApplyProfile(here);
        });

        // A second check a few seconds later catches profiles applied right after the switch.
        Guard("recheck light", () =>
        {
            RecheckProfile(here);
        });

        // Transforms are synced so the following steps see the toggled and moved colliders.
        Guard("sync physics", Physics.SyncTransforms);

        Guard("update terrain object", () => HandOverAllSegmentParents(all, target));
        Guard("set fog walls", () => RestoreWalls(all, target));
        Guard("set fog origin", () =>
        {
            // The fog origin is set only when a previous stage exists; in a chain build it is
            // skipped once the fog has passed its last origin.
            Campfire entryCamp = target > 0 && all[target - 1].Campfire != null ? all[target - 1].Campfire.GetComponentInChildren<Campfire>(true) : null;
            if (entryCamp != null && (!FinalAscentBuilder.ChainBuild || !FogEnded()))
            {
                // With restore set, the last Prime argument is true only on the master.
                MoveFogToStage(entryCamp, here, true);
            }
        });

        Guard("catch up music", () => RestoreAmbience(all, target));

        // A continue into a later stage stocks that stage once.
        if (FinalAscentContinue.RoomRestored && PhotonNetwork.IsMasterClient && here.ChainIndex > 0 && _stockedKey != key)
        {
            // _stockedKey is set before spawning, so a replayed restore of the same key, or an
            // exception during spawning, does not stock it twice. Stages with ChainIndex 0 are not
            // stocked here.
            _stockedKey = key;
            Guard("trigger spawners", () => SpawnStageItems(here, false));
            Guard("stock campfire", () => StockCampfire(here));
            Plugin.Log.LogInfo(Tag + "   Continue: stage " + here.Type + " stocked (spawners and campfire).");
        }

        if (FinalAscentContinue.RoomRestored && PhotonNetwork.IsMasterClient && FinalAscentBuilder.ChainBuild && target == all.Count - 1 && !PeakSpawned)
        {
            // On a restore into the final stage the summit is only marked as spawned when the
            // stage sits in segment 4 or later; earlier segments stock it now.
            if (here.SegmentIndex >= 4)
            {
                PeakSpawned = true;
            }
            else
            {
                Guard("stock summit", SpawnPeakItems);
            }
        }

        // Every stage up to the target becomes the visible one of its segment; the last write per
        // segment wins, which is the latest stage reached there.
        for (int slot = 0; slot <= target; slot++)
        {
            VisibleStage[all[slot].SegmentIndex] = all[slot];
        }

        FinalAscentCopies.EnterStage(here);

        Guard("park passed stages", () => FinalAscentParking.Apply(here, "restore"));

        // Raised only after a restore that found its key.
        BuildGeneration++;
        Plugin.Log.LogInfo("[FinalAscent] Mountain brought to the group's state: " + here.Title + " " +
            "(stage " + (target + 1) + " of " + all.Count + ").");
        return true;
    }

    private static void RestoreAmbience(List<FinalAscentStage> all, int target)
    {
        // Parallel lists of types and segment indices in chain order.
        List<Biome.BiomeType> types = new List<Biome.BiomeType>(all.Count);
        List<int> slots = new List<int>(all.Count);
        foreach (FinalAscentStage stage in all)
        {
            types.Add(stage.Type);
            slots.Add(stage.SegmentIndex);
        }

        FinalAscentAmbience.ArmForRestore(types, slots, target);
    }

    /// <summary>
    ///     Re-applies the fog walls for the reached stage: stage walls first, then the
    ///     vanilla segment walls.
    /// </summary>
    private static void RestoreWalls(List<FinalAscentStage> all, int target)
    {
        FinalAscentStage here = all[target];
        for (int slot = 0; slot < all.Count; slot++)
        {
            FinalAscentStage stage = all[slot];
            if (stage.WallKey < 0)
            {
                continue;
            }

            // The target's walls enter; passed stages in the same segment advance; passed stages
            // in earlier segments leave. Stages after the target and those with a negative WallKey
            // are skipped.
            if (slot == target)
            {
                FinalAscentBuilder.StageWallsOnSegmentEnter(stage.WallKey);
            }
            else if (slot < target)
            {
                if (stage.SegmentIndex == here.SegmentIndex)
                {
                    FinalAscentBuilder.StageWallsOnStageAdvance(stage.WallKey);
                }
                else
                {
                    FinalAscentBuilder.StageWallsOnSegmentLeave(stage.WallKey);
                }
            }
        }

        // Vanilla slots last: only the reached segment's walls are on.
        MapHandler map = Singleton<MapHandler>.Instance;
        if (map == null || map.segments == null)
        {
            return;
        }

        int on = 0;
        int off = 0;
        for (int slot = 0; slot < map.segments.Length; slot++)
        {
            MapHandler.MapSegment segment = map.segments[slot];
            if (segment == null)
            {
                continue;
            }

            // Only the reached segment's vanilla walls are on; all others go off.
            bool current = slot == here.SegmentIndex;
            Set(segment.wallNext, current, ref on, ref off);
            // The previous wall of segment 0 is up only while the start camp is active.
            Set(segment.wallPrevious, current && (slot > 0 || FinalAscentStartCamp.Active), ref on, ref off);
        }

        FinalAscentBuilder.ReapplyMesaBandDrop();
        Plugin.Log.LogInfo(Tag + "   Fog walls set for segment " + here.SegmentIndex + ": " + on + " on, " + off + " off.");
    }

    private static void Set(GameObject wall, bool want, ref int on, ref int off)
    {
        if (wall == null)
        {
            return;
        }

        wall.SetActive(want);
        if (want)
        {
            on++;
        }
        else
        {
            off++;
        }
    }

    /// <summary>
    ///     Points every segment's terrain reference at the stage it stands on at the
    ///     restored stage.
    /// </summary>
    private static void HandOverAllSegmentParents(List<FinalAscentStage> all, int target)
    {
        // Later stages of a segment overwrite earlier ones, so each segment maps to its latest
        // stage up to the target. Example: a target in segment 4 at ChainIndex 1 leaves segment 4
        // on that stage and earlier segments on their last stages.
        Dictionary<int, FinalAscentStage> current = new Dictionary<int, FinalAscentStage>();
        for (int slot = 0; slot <= target; slot++)
        {
            current[all[slot].SegmentIndex] = all[slot];
        }

        MapHandler map = Singleton<MapHandler>.Instance;
        if (map == null || map.segments == null)
        {
            return;
        }

        foreach (KeyValuePair<int, FinalAscentStage> entry in current)
        {
            // Out-of-range segments and stages without terrain keep their reference.
            if (entry.Key < 0 || entry.Key >= map.segments.Length || entry.Value.Terrain == null)
            {
                continue;
            }

            SegmentParentField.SetValue(map.segments[entry.Key], entry.Value.Terrain);
            Plugin.Detail(Tag + "   Segment " + entry.Key + ": terrain object points to " +
                "'" + entry.Value.Terrain.name + "' (" + entry.Value.Type + ").");
        }
    }

    // -- Patches (segment leave and enter, walls) ------------------------------------

    /// <summary>
    ///     On leaving a segment: the stage walls of all its stages are taken down.
    /// </summary>
    internal static void WallsOnSegmentLeave(int segment)
    {
        // Every stage of the segment, not just the visible one, has its walls taken down.
        for (FinalAscentStage stage = Get(FirstStage, segment); stage != null; stage = stage.Next)
        {
            FinalAscentBuilder.StageWallsOnSegmentLeave(stage.WallKey);
        }
    }

    /// <summary>
    ///     On entering a segment: the walls of its first stage go up.
    /// </summary>
    internal static void WallsOnSegmentEnter(int segment)
    {
        FinalAscentStage stage = Get(FirstStage, segment);
        if (stage != null)
        {
            FinalAscentBuilder.StageWallsOnSegmentEnter(stage.WallKey);
        }
    }

    /// <summary>
    ///     Before a segment is left, its segmentParent points at the visible stage's part to
    ///     switch off.
    /// </summary>
    internal static void HandOverSegmentParent(int leavingSegment)
    {
        MapHandler map = Singleton<MapHandler>.Instance;
        if (map == null || map.segments == null || leavingSegment < 0 || leavingSegment >= map.segments.Length)
        {
            // Out-of-range indices and segments without a visible stage are ignored.
            return;
        }

        if (!VisibleStage.TryGetValue(leavingSegment, out FinalAscentStage stage) || stage == null)
        {
            return;
        }

        GameObject terrain = stage.ToDeactivate;
        if (terrain == null)
        {
            // A stage without a part to deactivate leaves the reference unchanged.
            return;
        }

        if (stage.Stays != null)
        {
            // Standing stages are quietened before the reference changes.
            QuietStanding(stage);
        }

        FinalAscentSolo.OnLeaveStage(stage);

        SegmentParentField.SetValue(map.segments[leavingSegment], terrain);
        Plugin.Detail(Tag + "   Leaving segment " + leavingSegment + ": segmentParent now points to " +
            "'" + terrain.name + "' (visible stage " + stage.Type + ").");
    }

    /// <summary>
    ///     Stage change between stages of a segment, without a segment change.
    /// </summary>
    internal static void AdvanceStage(FinalAscentStage stage, Campfire litCampfire)
    {
        // Nothing to do for a null stage or one without a following stage.
        if (stage?.Next == null)
        {
            return;
        }

        // A replayed call for a stage that already stands does nothing.
        if (VisibleStage.TryGetValue(stage.SegmentIndex, out FinalAscentStage current) && current != null && current.ChainIndex >= stage.Next.ChainIndex)
        {
            Plugin.Log.LogInfo(Tag + " Stage change to " + stage.Next.Type + " skipped - " +
                current.Type + " is already up (replayed call).");
            return;
        }

        // The change runs as a coroutine on the map, so it stops if the map object is destroyed or
        // disabled.
        MapHandler map = Singleton<MapHandler>.Instance;
        if (map == null)
        {
            return;
        }

        map.StartCoroutine(AdvanceRoutine(stage, litCampfire));
    }

    private static IEnumerator AdvanceRoutine(FinalAscentStage stage, Campfire litCampfire)
    {
        // Order: fog closes, the old stage goes, the new one comes up, state is published, then
        // waking, spawning and loot work are spread over frames before the fog opens again.
        FinalAscentStage next = stage.Next;

        OrbFogHandler fog = Singleton<OrbFogHandler>.Instance;
        Plugin.Log.LogInfo(Tag + " Stage change " + stage.Type + " -> " + next.Type + ": fog closing in.");

        // 1) The fog swallows the ending camp.
        if (fog != null)
        {
            Guard("show fog sphere", () => EnsureSphereVisible(fog));
            yield return fog.WaitForFogCatchUp();
            yield return new WaitForSecondsRealtime(1f);
        }

        // 2) The old stage disappears inside the closed fog.
        Guard("old stage off", () => HideStage(stage));
        // One frame passes between hiding the old stage and showing the new one.
        yield return null;

        // Times the switch-on of the new stage for the report.
        Stopwatch driver = Stopwatch.StartNew();

        // Deferred parts of the new stage are put to sleep and woken in slices below.
        List<GameObject> sleepers = null;

        // New stage on.
        Guard("new stage on", () =>
        {
            // Sleepers are switched off while the new stage is still inactive, before its root
            // goes on, so they do not wake with it.
            sleepers = FinalAscentBuilder.ChainBuild ? SleepSubsteps(next) : null;
            next.Root.SetActive(true);
            if (next.Terrain != null)
            {
                next.Terrain.SetActive(true);
            }

            if (next.Campfire != null)
            {
                next.Campfire.SetActive(true);
            }

            ShowSolo(next);

            if (FinalAscentBuilder.ChainBuild)
            {
                // Chain builds retire campfires two or more stages back; merged vanilla segments
                // keep only the newest recorded old campfire.
                RetireBehind(next);
            }
            else
            {
                RetireOlderCampfires(next);
            }

            // Walls of the left stage advance and the new stage's walls enter.
            FinalAscentBuilder.StageWallsOnStageAdvance(stage.WallKey);
            FinalAscentBuilder.StageWallsOnSegmentEnter(next.WallKey);
            Physics.SyncTransforms();
        });
        double stageOnMs = driver.Elapsed.TotalMilliseconds;
        Plugin.Detail(Tag + "   " + next.Type + " active=" + next.Root.activeInHierarchy);

        Guard("note stage", () =>
        {
            VisibleStage[next.SegmentIndex] = next;
            FinalAscentCopies.EnterStage(next);
        });
        // Publishes the new stage's key to the room.
        Guard("store state", () => FinalAscentRoom.PublishStage(KeyOf(next), true));
        Guard("switch biome", () => FinalAscentBiomes.EnterStage(stage.Presence, next.Presence));
        Guard("switch light and sky", () => ApplyProfile(next));
        Guard("switch music", () => FinalAscentAmbience.OnStageAdvanced(stage.Type, next.Type));
        // Old loot is sorted into the drain queue now; destroying happens in the slices below.
        Guard("clear old loot", ClearLeftBehind);

        // Deferred parts wake in slices, alternating with the loot drain; late ones in one go.
        float spawnFrom = Time.realtimeSinceStartup;
        // spawnFrom starts the SpawnWindow clock shared by the wake, spawn and drain phases.
        if (sleepers != null && sleepers.Count > 0)
        {
            int woken = 0;
            int wakeFrames = 0;
            double wakeMs = 0;
            // The first wake slice waits a frame after the stage went on.
            yield return null;
            while (woken < sleepers.Count)
            {
                bool late = Time.realtimeSinceStartup - spawnFrom > SpawnWindow;
                long stepStart = Stopwatch.GetTimestamp();
                bool stepped = false;
                Guard("wake stage parts", () =>
                {
                    // Past the window the remaining parts wake in one go.
                    woken = WakeSlice(sleepers, woken, late ? double.PositiveInfinity : WakeSliceMs);
                    stepped = true;
                });
                // If the guarded step threw before marking progress, the rest is woken without a
                // budget, so the loop cannot repeat the same slice.
                if (!stepped)
                {
                    woken = WakeSlice(sleepers, woken, double.PositiveInfinity);
                }

                wakeFrames++;
                double sliceMs = (Stopwatch.GetTimestamp() - stepStart) * 1000.0 / Stopwatch.Frequency;
                wakeMs += sliceMs;
                if (woken >= sleepers.Count)
                {
                    break;
                }

                // The loot drain gets what is left of a 5 ms frame, at least 1 ms. Example: a 3.2
                // ms wake slice leaves 1.8 ms.
                Guard("clear old loot", () => DrainLoot(Math.Max(1, 5 - sliceMs)));
                yield return null;
            }

            Guard("sync physics", Physics.SyncTransforms);
            Plugin.Log.LogInfo(Tag + "   " + next.Type + ": " + sleepers.Count + " deferred part(s) woken over " + wakeFrames + " frame(s), " +
                wakeMs.ToString("F0") + " ms work.");
        }

        // Spawn pass in slices, alternating with the loot drain.
        StageSpawnPass pass = null;
        yield return null;
        Guard("trigger spawners", () =>
        {
            // Only the terrain's spawners run when the new stage shares its root with the old one
            // or was stocked a block ahead; otherwise the whole root.
            pass = StageSpawnPass.Begin(next, next.Root == stage.Root || StockedAhead(next));
        });
        // Runs while spawning or loot remains; each frame gets one spawn slice and one drain
        // slice.
        while ((pass != null && !pass.Done) || LootPending)
        {
            bool late = Time.realtimeSinceStartup - spawnFrom > SpawnWindow;
            long stepStart = Stopwatch.GetTimestamp();
            bool stepped = false;
            Guard("trigger spawners", () =>
            {
                if (pass != null && !pass.Done)
                {
                    pass.Step(late ? double.PositiveInfinity : SpawnSliceMs);
                }

                stepped = true;
            });
            double sliceMs = (Stopwatch.GetTimestamp() - stepStart) * 1000.0 / Stopwatch.Frequency;

            Guard("clear old loot", () => DrainLoot(late ? double.PositiveInfinity : Math.Max(1, 5 - sliceMs)));
            // Stops if the guarded step failed, or once both jobs are finished.
            if (!stepped || ((pass == null || pass.Done) && !LootPending))
            {
                break;
            }

            yield return null;
        }

        // Whatever is still queued is destroyed now.
        Guard("clear old loot", () => DrainLoot(double.PositiveInfinity));
        Guard("report spawners", () => pass?.Report(stageOnMs));

        yield return FinalAscentParking.ApplyOverFrames(next, "stage change");
        float spawnTook = Time.realtimeSinceStartup - spawnFrom;

        // The campfire is stocked after the pass, which skipped fireside spawners.
        Guard("stock campfire", () => StockCampfire(next));
        Guard("stock the Citadel ahead", () => StockAhead(next));
        // The summit is stocked when the chain's final stage is entered.
        if (FinalAscentBuilder.ChainBuild && next == LastStage)
        {
            Guard("stock summit", SpawnPeakItems);
        }

        Guard("show biome title", () => FinalAscentProgress.ShowStageTitle(next));

        // 3) The fog opens and moves on to the new stage.
        if (fog != null)
        {
            // Keeps at least 0.5 s between the start of spawning and the reveal; if spawning took
            // longer there is no extra wait.
            yield return new WaitForSeconds(Mathf.Max(0f, 0.5f - spawnTook));
            yield return fog.WaitForReveal();
            // The new origin is set after the reveal, relative to the lit campfire.
            Guard("set fog origin", () => MoveFogToStage(litCampfire, next));
        }

        // 4) A short wait, then the light mood catches up if the new profile did not take hold.
        yield return new WaitForSeconds(2f);
        Guard("check light mood", () =>
        {
            DayNightManager manager = DayNightManager.instance;
            // No catch-up while the gloom band is lit, or if the new profile is current or being
            // blended in.
            if (manager == null || next.Profile == null || manager.currentProfile == next.Profile || manager.newProfile == next.Profile || FinalAscentGloomBand.Lit)
            {
                return;
            }

            Plugin.Log.LogWarning("[FinalAscent]   Light mood is at '" + (manager.currentProfile != null ? manager.currentProfile.name : "-") + "' instead of '" + next.Profile.name + "' - catching up.");
            ApplyProfile(next);
        });
        Guard("note Citadel light", () => TellCitadelLight(next));

        Plugin.Log.LogInfo(Tag + " Stage " + next.Type + " is up.");

        // Saved last, once everything is up.
        Guard("save game state", () => FinalAscentContinue.SaveStage(KeyOf(next)));

        if (Plugin.Diagnosing)
        {
            Character who = Character.localCharacter;
            FinalAscentWallProbe.Dump(next.Type.ToString(), who != null ? who.Center : next.Campfire != null ? next.Campfire.transform.position : Vector3.zero);
        }
    }

    /// <summary>
    ///     Takes a left stage down: standing stages are quietened, terrain-only stages switch
    ///     their terrain off, otherwise every root child except the campfire goes off.
    /// </summary>
    private static void HideStage(FinalAscentStage stage)
    {
        // Standing stages are only quietened, so their terrain stays visible.
        if (stage.Stays != null)
        {
            QuietStanding(stage);
        }
        else if (stage.TerrainOnly)
        {
            if (stage.Terrain != null)
            {
                stage.Terrain.SetActive(false);
            }

            Plugin.Detail(Tag + "   " + stage.Type + ": '" + (stage.Terrain != null ? stage.Terrain.name : "-") + "' off, " +
                "root '" + stage.Root.name + "' stays (next stage hangs below it).");
        }
        else
        {
            // Every direct root child except the campfire goes off; the root itself stays active.
            Transform root = stage.Root.transform;
            for (int i = 0; i < root.childCount; i++)
            {
                GameObject child = root.GetChild(i).gameObject;
                if (stage.Campfire == null || child != stage.Campfire)
                {
                    child.SetActive(false);
                }
            }

            Plugin.Detail(Tag + "   " + stage.Type + ": terrain and weather off, " +
                "'" + (stage.Campfire != null ? stage.Campfire.name : "-") + "' stays up.");
        }

        FinalAscentSolo.OnLeaveStage(stage);
    }

    /// <summary>
    ///     Puts the active EnablingSubstep parts of the inactive new stage to sleep (not those
    ///     at its campfire or above its terrain) and returns them in wake order. null for solo
    ///     stages or when nothing is inactive.
    /// </summary>
    private static List<GameObject> SleepSubsteps(FinalAscentStage next)
    {
        if (next.Solo)
        {
            return null;
        }

        // The inactive part to search: the root, or the terrain when the root is already active;
        // nothing is deferred when both are active.
        GameObject part = next.Root != null && !next.Root.activeInHierarchy
            ? next.Root
            : next.Terrain != null && !next.Terrain.activeInHierarchy
                ? next.Terrain
                : null;
        if (part == null)
        {
            return null;
        }

        Transform fire = next.Campfire != null ? next.Campfire.transform : null;
        Transform ground = next.Terrain != null ? next.Terrain.transform : null;
        List<GameObject> keep = new List<GameObject>();
        foreach (EnablingSubstep substep in part.GetComponentsInChildren<EnablingSubstep>(true))
        {
            // Only parts that are set to come on with the stage are deferred.
            if (substep == null || !substep.gameObject.activeSelf)
            {
                continue;
            }
            // Substeps inside the campfire, or containing it, wake with the stage.
            if (fire != null && (substep.transform.IsChildOf(fire) || fire.IsChildOf(substep.transform)))
            {
                continue;
            }

            // Substeps that hold the terrain are kept too, so the ground is there from the start.
            if (ground != null && ground.IsChildOf(substep.transform))
            {
                continue;
            }

            keep.Add(substep.gameObject);
        }

        foreach (GameObject gloom in keep)
        {
            try
            {
                // Switching off under an inactive parent only changes activeSelf; nothing runs
                // yet.
                gloom.SetActive(false);
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning("[FinalAscent]   Deferred part could not be put to sleep: " + ex.Message);
            }
        }

        return keep;
    }

    /// <summary>
    ///     Wakes deferred parts in order until the budget is spent. Returns where the next
    ///     slice continues; failures are logged, not rethrown.
    /// </summary>
    private static int WakeSlice(List<GameObject> parts, int from, double budgetMs)
    {
        // Same budget rule as RunSlice, checked after each part, so at least one part wakes per
        // call; null entries are skipped but still count.
        Stopwatch clock = Stopwatch.StartNew();
        int next = from;
        while (next < parts.Count)
        {
            GameObject part = parts[next];
            ++next;
            try
            {
                if (part != null)
                {
                    part.SetActive(true);
                }
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning("[FinalAscent]   Deferred part could not be woken: " + ex.Message);
            }

            if (clock.Elapsed.TotalMilliseconds >= budgetMs)
            {
                break;
            }
        }

        return next;
    }

    private static void ShowSolo(FinalAscentStage stage)
    {
        if (stage == null || !stage.Solo || stage.Root == null)
        {
            return;
        }

        // The terrain and all its parents come on first.
        WakeUp(stage.Terrain);

        // The root's own parts back on, except those under a hidden part.
        Transform part = stage.Root.transform;
        int woken = 0;
        for (int i = 0; i < part.childCount; i++)
        {
            Transform structure = part.GetChild(i);
            // Root children that the solo logic hides stay off.
            if (!structure.gameObject.activeSelf && !FinalAscentSolo.UnderHidden(structure))
            {
                structure.gameObject.SetActive(true);
                woken++;
            }
        }

        if (woken > 0)
        {
            Plugin.Detail("[FinalAscent]   Solo " + stage.Kind + " slot " + stage.Ordinal + ": " + woken + " part(s) of root '" + part.name + "' back on.");
        }
    }

    /// <summary>
    ///     Light checks 3 and 9 seconds later that re-apply the stage profile if another
    ///     system replaced it.
    /// </summary>
    private static void RecheckProfile(FinalAscentStage stage)
    {
        if (Plugin.Instance != null)
        {
            Plugin.Instance.StartCoroutine(RecheckLater(stage));
        }
    }

    private static IEnumerator RecheckLater(FinalAscentStage stage)
    {
        // Waits are cumulative: first check 3 s after start, second 6 s after that, 9 s in all, in
        // real time.
        foreach (float wait in new[] { 3f, 6f })
        {
            yield return new WaitForSecondsRealtime(wait);
            DayNightManager manager = DayNightManager.instance;
            if (manager == null || stage.Profile == null || manager.currentProfile == stage.Profile || manager.newProfile == stage.Profile || FinalAscentGloomBand.Lit)
            {
                continue;
            }

            Plugin.Log.LogWarning("[FinalAscent] After the restore the light mood was at '" + (manager.currentProfile != null ? manager.currentProfile.name : "-") + "' instead of '" + stage.Profile.name + "' - caught up.");
            ApplyProfile(stage);
        }
    }

    /// <summary>
    ///     Diagnosis only: logs the height fog and special-day blends on entering a Citadel.
    /// </summary>
    private static void TellCitadelLight(FinalAscentStage stage)
    {
        Character viewer = Character.observedCharacter;
        DayNightManager manager = DayNightManager.instance;
        if (stage == null || stage.Kind != ChainKind.Citadel || viewer == null || manager == null)
        {
            return;
        }

        float amount = Shader.GetGlobalFloat("HeightFogAmount");
        float height = Shader.GetGlobalFloat("HeightFogHeight");
        Plugin.Log.LogInfo(Tag + " Citadel light at the entry: height fog " + amount.ToString("F2") + " at y " + height.ToString("F1") + " (viewer y " + viewer.Center.y.ToString("F1") + ", " +
            (viewer.Center.y - height).ToString("F1") + " m above it), sky blend " + manager.specialDaySkyBlend.ToString("F2") + ", sun blend " + manager.specialDaySunBlend.ToString("F2") + ", " +
            "profile '" + (manager.currentProfile != null ? manager.currentProfile.name : "-") + "'.");
    }

    /// <summary>
    ///     Blends in the stage's light profile and lifts the height fog to the stage.
    /// </summary>
    private static void ApplyProfile(FinalAscentStage stage)
    {
        if (DayNightManager.instance == null)
        {
            Plugin.Log.LogWarning("[FinalAscent]   No DayNightManager - light stays as it is.");
            return;
        }

        if (stage.Profile == null)
        {
            Plugin.Log.LogWarning(Tag + "   " + stage.Type + " has no DayNightProfile assigned.");
            return;
        }

        // The height fog lift follows the stage's y offset even while the profile waits.
        FinalAscentBuilder.HeightFog.SetLift(stage.Offset.y, stage.Type.ToString());
        // While the gloom band is lit the profile is not blended.
        if (FinalAscentGloomBand.Lit)
        {
            Plugin.Detail("[FinalAscent]   Light mood '" + stage.Profile.name + "' waits for the end of the Sleeping Fog.");
            return;
        }

        DayNightManager.instance.BlendProfiles(stage.Profile);
        Plugin.Detail(Tag + "   Light mood '" + stage.Profile.name + "' for " + stage.Type + " " +
            "(sun " + stage.Profile.sunIntensity.ToString("F1") + "); previously running: " +
            "'" + (DayNightManager.instance.currentProfile != null ? DayNightManager.instance.currentProfile.name : "-") + "'.");
    }

    /// <summary>
    ///     Chain start: light mood, first stage camp and the start stocks.
    /// </summary>
    internal static void ApplyStartMood()
    {
        if (FinalAscentBuilder.ChainBuild)
        {
            // Each step is guarded on its own, so one failing does not stop the others.
            Guard("start mood", BlendFirstMood);
            Guard("first stage camp", WakeFirstStage);
            Guard("stock start root", StockStartRoot);
            Guard("stock start summit", StockStartSummit);
        }
    }

    /// <summary>
    ///     Switches the chain's first stage on with its campfire, exit and walls.
    /// </summary>
    private static void WakeFirstStage()
    {
        FinalAscentStage first = FirstOf(0);
        // Only when segment 0's first stage is the chain's first block.
        if (first == null || first.Ordinal != 0)
        {
            return;
        }

        List<string> on = new List<string>();

        // The first camp is switched on at start for a gated first dome, a Nadir without its own
        // next camp, a descent without one, or an own camp right before a descent dome.
        bool gated = FinalAscentChain.Instances.Count > 0 && FinalAscentSolo.FirstDome(FinalAscentChain.Instances[0]);
        bool approachCamp = first.Kind == ChainKind.Nadir && !first.NextOwnCamp;
        // The same for a descent first stage without its own next camp, and for a first stage
        // whose own camp lies right before a descent dome.
        bool downCamp = FinalAscentDescent.IsDown(first) && !first.NextOwnCamp;
        bool downDomeAhead = first.NextOwnCamp && FinalAscentChain.DownDomeAt(first.Ordinal + 1);
        if ((gated || approachCamp || downCamp || downDomeAhead) && first.Campfire != null && !first.Campfire.activeSelf)
        {
            first.Campfire.SetActive(true);
            on.Add("camp '" + first.Campfire.name + "' on");
        }

        if (first.Dressing != null && !first.Dressing.activeSelf)
        {
            first.Dressing.SetActive(true);
            on.Add("exit '" + first.Dressing.name + "' on");
        }

        if (first.WallKey >= 0)
        {
            FinalAscentBuilder.StageWallsOnSegmentEnter(first.WallKey);
            on.Add("wall pair " + first.WallKey + " up");
        }

        if (on.Count > 0)
        {
            Plugin.Log.LogInfo(Tag + " Chain start: first stage " + first.Kind + ": " + string.Join(", ", on) + ".");
        }

        // The exit watch is armed even if nothing was switched on.
        WatchExit(first);
    }

    internal static void ShowDressing(FinalAscentStage stage)
    {
        // A wall held off behind a solo hull never flips on here.
        if (stage?.Dressing != null && !stage.Dressing.activeSelf && !FinalAscentSolo.HeldBehind(stage.Dressing))
        {
            // Held-behind dressings and already active ones are left as they are.
            stage.Dressing.SetActive(true);
            Plugin.Detail(Tag + "   Exit '" + stage.Dressing.name + "' of " + stage.Kind + " slot " + (stage.Ordinal + 1) + " on.");
        }
    }

    /// <summary>
    ///     Watches a stage's exit camp until everyone stands there or the room says it is
    ///     quiet, then quietens the passed block.
    /// </summary>
    internal static void WatchExit(FinalAscentStage stage)
    {
        // The token is taken before deciding, so even an unwatched stage ends older watches.
        int token = ++_exitWatch;
        Campfire spot = Watched(stage) ? stage.Dressing.GetComponentInChildren<Campfire>(true) : null;
        if (spot != null && Plugin.Instance != null)
        {
            Plugin.Instance.StartCoroutine(ExitWatch(stage, spot, token));
        }
    }

    private static bool Watched(FinalAscentStage stage)
    {
        // Watched are stages whose exit is a separate camp and that are standing, a Kiln or a
        // Nadir.
        return stage != null && stage.NextOwnCamp && stage.Dressing != null && (stage.Stays != null || stage.Kind == ChainKind.Kiln || stage.Kind == ChainKind.Nadir);
    }

    private static IEnumerator ExitWatch(FinalAscentStage stage, Campfire spot, int token)
    {
        WaitForSeconds poll = new WaitForSeconds(ExitPoll);
        // Ends when a newer watch starts, the spot is destroyed or the stage root is gone.
        while (token == _exitWatch && spot != null && stage.Root != null)
        {
            bool quiet = QuietInRoom(stage);
            // Quiet from the room wins; otherwise someone must be within the morale radius and
            // EveryoneInRange must hold.
            if (quiet || (spot.PlayerCharactersInRadius(spot.moraleBoostRadius).Count > 0 && spot.EveryoneInRange()))
            {
                Quieten(stage, spot, quiet ? "the room says its exit is quiet" : "everyone at its exit");
                // Only a locally seen arrival is published; a quiet already read from the room is
                // not written back.
                if (!quiet)
                {
                    Guard("store the quiet exit", () => PublishQuiet(stage));
                }

                yield break;
            }

            yield return poll;
        }
    }

    private static void Quieten(FinalAscentStage stage, Campfire spot, string why)
    {
        string done = "nothing stopped";
        // done keeps its default if QuietExit throws.
        Guard("quiet the passed block", () => done = QuietExit(stage, spot));
        Plugin.Log.LogInfo(Tag + " Builder: " + stage.Kind + " slot " + (stage.Ordinal + 1) + ", " + why + " - " + done + ".");
    }

    /// <summary>
    ///     Room property holding the key of the stage whose exit went quiet.
    /// </summary>
    internal const string QuietKey = "FAxq";

    private static bool QuietInRoom(FinalAscentStage stage)
    {
        Hashtable properties = PhotonNetwork.InRoom && PhotonNetwork.CurrentRoom != null ? PhotonNetwork.CurrentRoom.CustomProperties : null;
        // Exact key match only: a room value for another stage does not count as quiet for this
        // one.
        return stage != null && properties != null && properties.TryGetValue(QuietKey, out object latest) && latest is int key && key == KeyOf(stage);
    }

    private static void PublishQuiet(FinalAscentStage stage)
    {
        if (!PhotonNetwork.IsMasterClient || !PhotonNetwork.InRoom || PhotonNetwork.CurrentRoom == null)
        {
            return;
        }

        int key = KeyOf(stage);
        Hashtable current = PhotonNetwork.CurrentRoom.CustomProperties;
        // The stored key only grows: a key equal to or below the current one is not written.
        if (current != null && current.TryGetValue(QuietKey, out object latest) && latest is int have && have >= key)
        {
            return;
        }

        PhotonNetwork.CurrentRoom.SetCustomProperties(new Hashtable { { QuietKey, key } });
        Plugin.Log.LogInfo(Tag + " Builder: quiet exit of stage " + key + " stored in the room (" + QuietKey + ").");
    }

    /// <summary>
    ///     Arrival hook: a stage the room already marked quiet is quietened at once.
    /// </summary>
    internal static void QuietFromRoom(GameObject root)
    {
        // Returns after the first stage with this root that is watched and marked quiet in the
        // room.
        foreach (FinalAscentStage stage in AllStages())
        {
            if (stage.Root != root || !Watched(stage) || !QuietInRoom(stage))
            {
                continue;
            }

            Campfire spot = stage.Dressing.GetComponentInChildren<Campfire>(true);
            if (spot != null)
            {
                Quieten(stage, spot, "late release and the room says its exit is quiet");
            }

            return;
        }
    }

    private static string QuietExit(FinalAscentStage stage, Campfire spot)
    {
        if (stage.Stays != null)
        {
            QuietStanding(stage);
            return "its gloom is quiet";
        }

        long start = Stopwatch.GetTimestamp();
        // StillRising and, for a Kiln, the lava view end are timed together for the log.
        string rising = StillRising(stage);

        if (stage.Kind == ChainKind.Kiln)
        {
            rising += "; " + EndLavaViewAt(stage, spot.transform);
        }

        return rising + " (" + ((Stopwatch.GetTimestamp() - start) * 1000.0 / Stopwatch.Frequency).ToString("0.0") + " ms)";
    }

    /// <summary>
    ///     Stops the passed block's running rising fields and notes their height.
    /// </summary>
    private static string StillRising(FinalAscentStage stage)
    {
        // Nadir stages stop Caldera-type fields, all others Kiln-type ones; only enabled fields
        // are touched and each is recorded in Frozen.
        LavaRising.RisingFieldType kind = stage.Kind == ChainKind.Nadir ? LavaRising.RisingFieldType.Caldera : LavaRising.RisingFieldType.Kiln;
        List<string> thresholds = new List<string>();
        foreach (LavaRising rising in stage.Root.GetComponentsInChildren<LavaRising>(true))
        {
            if (rising == null || rising.risingFieldType != kind || !rising.enabled)
            {
                continue;
            }

            rising.enabled = false;
            Frozen.Add(rising);
            // Invariant culture keeps the decimal point the same on every locale.
            thresholds.Add(rising.lava != null ? rising.lava.transform.position.y.ToString("F1", CultureInfo.InvariantCulture) : "?");
        }

        string what = stage.Kind == ChainKind.Nadir ? "ghosts" : "rising lava";
        return thresholds.Count > 0 ? "its " + what + " stop(s) at y " + string.Join("; ", thresholds) : "no running " + what + " to stop";
    }

    /// <summary>
    ///     Ends the passed block's lava screen effects past the exit.
    /// </summary>
    private static string EndLavaViewAt(FinalAscentStage stage, Transform exit)
    {
        int ends = 0;
        // Lava posts under parts hidden by the solo logic are left alone.
        foreach (LavaPost post in stage.Root.GetComponentsInChildren<LavaPost>(true))
        {
            if (FinalAscentSolo.UnderHidden(post.transform))
            {
                continue;
            }

            FinalAscentLavaPost.EndAtExit(post, exit);
            ends++;
        }

        return "lava screen effect (" + ends + ") ends past z " + exit.position.z.ToString("F1", CultureInfo.InvariantCulture);
    }

    /// <summary>
    ///     Light mood at chain start: the first stage's profile is blended in, unless it is
    ///     the Shore or the profile already runs.
    /// </summary>
    private static void BlendFirstMood()
    {
        FinalAscentStage first = null;
        // Takes the first stage in chain order.
        foreach (FinalAscentStage stage in AllStages())
        {
            first = stage;
            break;
        }

        DayNightManager manager = DayNightManager.instance;
        if (first == null || first.Kind == ChainKind.Shore || first.Profile == null || manager == null || manager.currentProfile == first.Profile || manager.newProfile == first.Profile)
        {
            return;
        }

        Plugin.Log.LogInfo(Tag + " Chain start: light mood of " + first.Type + " blended in ('" + first.Profile.name + "').");
        ApplyProfile(first);
        RecheckProfile(first);
    }

    /// <summary>
    ///     Notes the current campfire and switches off every older one but the last.
    /// </summary>
    private static void RetireOlderCampfires(FinalAscentStage current)
    {
        if (current.Campfire != null && !ReparentedCampfires.Contains(current.Campfire))
        {
            ReparentedCampfires.Add(current.Campfire);
        }

        // The last entry stays up.
        int protect = Mathf.Max(0, ReparentedCampfires.Count - 1);
        for (int i = 0; i < ReparentedCampfires.Count; i++)
        {
            GameObject other = ReparentedCampfires[i];
            if (other == null || other == current.Campfire || i >= protect)
            {
                continue;
            }

            other.SetActive(false);
            Plugin.Detail("[FinalAscent]   Old campfire '" + other.name + "' switched off.");
        }
    }

    private static void Guard(string what, Action action)
    {
        // Errors are logged with their stack and swallowed, so one failed step does not abort a
        // stage change or coroutine.
        try
        {
            action();
        }
        catch (Exception ex)
        {
            Plugin.Log.LogError(Tag + " ERROR during stage change (" + what + "): " + ex);
        }
    }


    // ---- fog ---------------------------------------------------------------------

    private static void EnsureSphereVisible(OrbFogHandler fog)
    {
        Component sphere = AccessTools.Field(typeof(OrbFogHandler), "sphere")?.GetValue(fog) as Component;
        if (sphere != null)
        {
            sphere.gameObject.SetActive(true);
        }
    }

    /// <summary>
    ///     Places a new fog origin at the next stage's camp: radius at least the vanilla size
    ///     or large enough for the stage length, rise thresholds between the two camps,
    ///     adjusted when the camp is grown.
    /// </summary>
    internal static void MoveFogToStage(Campfire litCampfire, FinalAscentStage next, bool restore = false)
    {
        OrbFogHandler fog = Singleton<OrbFogHandler>.Instance;
        if (fog == null || litCampfire == null)
        {
            return;
        }

        Vector3 here = litCampfire.transform.position;
        // Target: the next camp's fire in a chain build, its camp root otherwise; without a next
        // camp a point 300 up and 400 forward.
        Vector3 ahead = next?.Campfire != null
            ? FinalAscentBuilder.ChainBuild
                ? FireOf(next.Campfire).Value
                : next.Campfire.transform.position
            : here + new Vector3(0f, 300f, 400f);
        float length = Vector3.Distance(here, ahead);

        // The previous origin object is destroyed and its grown entry dropped before a new one is
        // made.
        if (_fogOrigin != null)
        {
            if (GrownFog.Count > 0)
            {
                GrownFog.Remove(_fogOrigin.GetComponent<FogSphereOrigin>());
            }

            UnityEngine.Object.Destroy(_fogOrigin);
        }

        _fogOrigin = new GameObject("FA_FogOrigin_" + (next != null ? next.Type.ToString() : "?"));
        _fogOrigin.transform.position = ahead;

        FogSphereOrigin origin = _fogOrigin.AddComponent<FogSphereOrigin>();

        // Vanilla size is looked up by the kind's chain slot in a chain build, by segment index
        // otherwise, -1 without a stage.
        float vanilla = VanillaOriginSize(fog, next == null ? -1 : FinalAscentBuilder.ChainBuild ? FinalAscentChain.Slot(next.Kind) : next.SegmentIndex);

        // The radius goes past vanilla only for stages longer than it. Example: vanilla 750 and
        // length 826 give max(750, 826 × 1.2 + 80 = 1071.2); length 507 stays at 750.
        origin.size = Mathf.Max(vanilla, length > vanilla ? RadiusForStage(length) : 0f);
        // Height threshold sits 7 % of the climb below the lit camp, forward threshold 18 % of the
        // way ahead. Example: here (0, 0, 0), ahead (0, 279.25, 423.125) gives y -19.5 and z 76.2.
        origin.moveOnHeight = here.y - 0.07f * (ahead.y - here.y);
        origin.moveOnForward = here.z + 0.18f * (ahead.z - here.z);
        if (FinalAscentStillFog.Holds(next))
        {
            // Still fog sets both thresholds to positive infinity.
            origin.moveOnHeight = float.PositiveInfinity;
            origin.moveOnForward = float.PositiveInfinity;
        }

        // Growth applies only with a next camp and without still fog; the grown rule then replaces
        // size and both thresholds.
        Vector3 growthAway = next?.Campfire != null && !FinalAscentStillFog.Holds(next) ? FinalAscentGrow.GrowthOfStage(next) : Vector3.zero;
        bool shrunk = growthAway != Vector3.zero && FinalAscentGrow.ShrunkStage(next);
        float factor = 1f;
        if (growthAway != Vector3.zero)
        {
            float height;
            float forward;
            origin.size = GrownFogRadius(here, ahead, growthAway, vanilla, shrunk, out height, out forward, out factor);
            origin.moveOnHeight = height;
            origin.moveOnForward = forward;
            NoteGrownFog(origin, growthAway, shrunk);
        }

        // A descent stage's sphere always moves on in height.
        if (FinalAscentDescent.IsDown(next) && !FinalAscentStillFog.Holds(next))
        {
            // Negative infinity as height threshold for a descent.
            origin.moveOnHeight = float.NegativeInfinity;
        }

        float lead = origin.moveOnForward - here.z;

        fog.hasArrived = false;

        // On a stage change the last argument is always true; on a restore only on the master.
        FinalAscentStillFog.Prime(fog, next, restore ? "restore" : "stage change", !restore || PhotonNetwork.IsMasterClient);

        EnsureSphereVisible(fog);
        fog.InitNewSphere(origin);
        Plugin.Detail("[FinalAscent]   Fog origin at " + FinalAscentBuilder.Fmt(ahead) + ", radius " + origin.size.ToString("F0") + " " +
            "(vanilla " + vanilla.ToString("F0") + ") for " + length.ToString("F0") + " units of stage, " +
            "rise threshold y=" + origin.moveOnHeight.ToString("F0") + " z=" + origin.moveOnForward.ToString("F0") + " " +
            "(" + lead.ToString("F0") + " lead).");

        if (growthAway != Vector3.zero)
        {
            Plugin.Log.LogInfo(Tag + " Fog origin for " + next.Kind + " slot " + (next.Ordinal + 1) + " grown " + FinalAscentBuilder.Fmt(growthAway) + " " +
                "factor " + factor.ToString("F3") + ": radius " + origin.size.ToString("F0") + ", thresholds " + (shrunk ? "shrunk" : "at 100 %") + " " +
                "y=" + origin.moveOnHeight.ToString("F0") + " " +
                "z=" + origin.moveOnForward.ToString("F0") + ".");
        }
    }

    /// <summary>
    ///     Keeps the growth of a grown, unshrunk fog origin; plain or shrunk ones are forgotten.
    /// </summary>
    internal static void NoteGrownFog(FogSphereOrigin origin, Vector3 growth, bool shrunk)
    {
        if (origin == null)
        {
            return;
        }

        // Plain or shrunk origins are removed instead of stored.
        if (growth == Vector3.zero || shrunk)
        {
            GrownFog.Remove(origin);
            return;
        }

        GrownFog[origin] = growth;
    }

    internal static void ForgetGrownFog()
    {
        GrownFog.Clear();
    }

    /// <summary>
    ///     The noted growth of a fog origin, if any.
    /// </summary>
    internal static bool GrownFogOf(FogSphereOrigin origin, out Vector3 growth)
    {
        growth = Vector3.zero;
        // The count check avoids a lookup on an empty map.
        return GrownFog.Count > 0 && origin != null && GrownFog.TryGetValue(origin, out growth);
    }

    /// <summary>
    ///     Fog radius for a grown camp: the plain line's radius scaled by grown over plain
    ///     length; thresholds on the plain line, or on the grown one when shrunk.
    /// </summary>
    internal static float GrownFogRadius(Vector3 here, Vector3 ahead, Vector3 growth, float vanilla, bool shrunk, out float height, out float forward, out float factor)
    {
        // away is the ungrown camp; the radius is sized for the plain length and scaled by grown
        // over plain. Example from the self test: plain 507 with vanilla 750 keeps size 750; at
        // 200 % a length of 826 gives factor 1.629 and radius 1222.
        Vector3 away = ahead - growth;
        float length = Vector3.Distance(here, ahead);
        float plain = Vector3.Distance(here, away);
        float size = Mathf.Max(vanilla, plain > vanilla ? RadiusForStage(plain) : 0f);
        // Plain lengths of 1 or less keep factor 1.
        factor = plain > 1f ? length / plain : 1f;
        // Thresholds aim at the plain camp, or at the real one when shrunk.
        Vector3 end = shrunk ? ahead : away;
        height = here.y - 0.07f * (end.y - here.y);
        forward = here.z + 0.18f * (end.z - here.z);
        return size * factor;
    }

    /// <summary>
    ///     Fog radius for a group entry: the vanilla radius scaled by grown over plain length;
    ///     a shrunk camp scales finite thresholds along each axis.
    /// </summary>
    internal static float GroupFogRadius(Vector3 entry, Vector3 exit, Vector3 growth, float vanilla, bool shrunk, ref float height, ref float forward, out float factor)
    {
        // whole is the ungrown exit; the factor stays 1 without growth.
        Vector3 whole = exit - growth;
        float plain = Vector3.Distance(entry, whole);
        factor = growth != Vector3.zero && plain > 1f ? Vector3.Distance(entry, exit) / plain : 1f;
        // Thresholds are only moved for a shrunk camp with growth and a height threshold that is
        // not "never".
        if (shrunk && growth != Vector3.zero && !FinalAscentNever.Fog(height))
        {
            height = ShrinkAxis(entry.y, whole.y, exit.y, height);
            forward = ShrinkAxis(entry.z, whole.z, exit.z, forward);
        }

        // Scales the given vanilla size, not a length-based one. Example: vanilla 650 and factor
        // 0.897 give 583.3.
        return vanilla * factor;
    }

    internal static float ShrinkAxis(float entry, float whole, float exit, float threshold)
    {
        // Scales the threshold's distance from the entry by the real exit's reach along the axis
        // over the plain one's, clamped to 0..2. Example: entry 0, plain 100, real 50, threshold
        // 20 gives 10. A span under 10 keeps the threshold.
        float span = whole - entry;
        if (Mathf.Abs(span) < 10f)
        {
            return threshold;
        }

        return entry + Mathf.Clamp((exit - entry) / span, 0f, 2f) * (threshold - entry);
    }

    /// <summary>
    ///     Tests of the fog geometry. No game state.
    /// </summary>
    internal static List<string> FogSelfTest()
    {
        List<string> lines = new List<string>();
        // Expectations per growth percent, with 1.5 tolerance on length and radius.
        int[] percents = { 50, 100, 200, 300, 400, 500 };
        float[] expectLength = { 436f, 507f, 826f, 1162f, 1509f, 1863f };
        float[] expectRadius = { 644f, 750f, 1222f, 1719f, 2233f, 2756f };
        float[] expectWake = { 11.6f, 13.5f, 22f, 30.9f, 40.2f, 49.6f };
        Vector3 here = Vector3.zero;
        // Reference stage from a camp at the origin to this far camp, about 507 units long.
        Vector3 far = new Vector3(0f, 279.25f, 423.125f);
        for (int i = 0; i < percents.Length; i++)
        {
            Vector3 retreat = FinalAscentGrow.GrowthOf(new ChainBlock(ChainKind.Tropics, 0).WithScale(percents[i]));
            Vector3 away = far + retreat;
            // Below 100 % the camp counts as shrunk.
            bool plain = percents[i] < 100;
            float length = Vector3.Distance(here, away);
            float height;
            float forward;
            float factor;
            float radius = GrownFogRadius(here, away, retreat, 750f, plain, out height, out forward, out factor);
            // Head start: the radius left beyond the stage length, divided by 0.3 and by 60.
            // Example at 100 %: (750 - 507) / 0.3 / 60 = 13.5.
            float wake = (radius - length) / 0.3f / 60f;
            Vector3 end = plain ? away : far;
            float wantHeight = here.y - 0.07f * (end.y - here.y);
            float wantForward = here.z + 0.18f * (end.z - here.z);
            bool fogOk = Mathf.Abs(length - expectLength[i]) < 1.5f
                && Mathf.Abs(radius - expectRadius[i]) < 1.5f
                && Mathf.Abs(wake - expectWake[i]) < 0.15f
                && Mathf.Abs(height - wantHeight) < 0.01f
                && Mathf.Abs(forward - wantForward) < 0.01f;
            if (percents[i] == 100)
            {
                // At 100 % the growth must be zero and the radius equal to the plain stage rule.
                fogOk &= retreat == Vector3.zero && Mathf.Abs(radius - Mathf.Max(750f, length > 750f ? RadiusForStage(length) : 0f)) < 0.01f;
            }

            lines.Add((fogOk ? "ok   " : "FAIL ") + "fog Tropics " + percents[i] + " %: length " + length.ToString("F0") + ", radius " + radius.ToString("F0") + ", " +
                "factor " + factor.ToString("F3") + ", head start " + wake.ToString("F1") + " min, threshold y=" + height.ToString("F0") + " z=" + forward.ToString("F0"));
        }

        FirstShoreFogSelfTest(lines);
        ShrunkGroupFogSelfTest(lines);
        return lines;
    }

    /// <summary>
    ///     First Shore entry: group fog radius and thresholds from the crash site.
    /// </summary>
    private static void FirstShoreFogSelfTest(List<string> lines)
    {
        Vector3 shore = FinalAscentGrow.ShoreCrashSite;
        Vector3 landing = new Vector3(-12.6f, 285.3f, 100.5f);
        Vector3 gloom = new Vector3(-14.7f, 302.8f, 101.3f);
        int[] percents = { 50, 100, 200, 500 };
        float[] expectRadius = { 583.3f, 650f, 932.5f, 1909.6f };
        float[] expectHeight = { 36.11f, 70f, 70f, 70f };
        for (int i = 0; i < percents.Length; i++)
        {
            Vector3 retreat = FinalAscentGrow.GrowthOf(new ChainBlock(ChainKind.Shore, 0).WithScale(percents[i]));
            // Starting thresholds 70 and -200 go in by ref; only a shrunk entry changes them.
            float height = 70f;
            float forward = -200f;
            float factor;
            float radius = GroupFogRadius(shore, landing + retreat, retreat, 650f, percents[i] < 100, ref height, ref forward, out factor);
            float wake = radius - Vector3.Distance(shore, gloom + retreat);
            // Forward must stay -200 at every size and height may only move below 100 %; the
            // margin past the crash site must exceed 50.
            bool ok = Mathf.Abs(radius - expectRadius[i]) < 1f && Mathf.Abs(height - expectHeight[i]) < 0.05f && Mathf.Abs(forward + 200f) < 0.01f && wake > 50f
                && (percents[i] == 100) == (retreat == Vector3.zero);
            lines.Add((ok ? "ok   " : "FAIL ") + "fog first Shore " + percents[i] + " %: centre y=" + (gloom + retreat).y.ToString("F0") + " " +
                "z=" + (gloom + retreat).z.ToString("F0") + ", " +
                "radius " + radius.ToString("F0") + ", factor " + factor.ToString("F3") + ", crash site margin " + wake.ToString("F0") +
                ", threshold y=" + height.ToString("F1") + " z=" + forward.ToString("F0"));
        }
    }

    /// <summary>
    ///     Shrunk entry: group thresholds match the stage rule, infinite thresholds stay.
    /// </summary>
    private static void ShrunkGroupFogSelfTest(List<string> lines)
    {
        Vector3 here = Vector3.zero;
        Vector3 far = new Vector3(0f, 279.25f, 423.125f);

        Vector3 retreat = FinalAscentGrow.GrowthOf(new ChainBlock(ChainKind.Tropics, 0).WithScale(50));
        Vector3 away = far + retreat;
        // Thresholds from the plain stage rule, then shrunk by GroupFogRadius; they must match
        // what GrownFogRadius gives for the shrunk case.
        float height = here.y - 0.07f * (far.y - here.y);
        float forward = here.z + 0.18f * (far.z - here.z);
        float factor;
        float radius = GroupFogRadius(here, away, retreat, 750f, true, ref height, ref forward, out factor);
        float fullHeight;
        float fullForward;
        float fullFactor;
        GrownFogRadius(here, away, retreat, 750f, true, out fullHeight, out fullForward, out fullFactor);
        bool ok = retreat != Vector3.zero && Mathf.Abs(height - fullHeight) < 0.01f && Mathf.Abs(forward - fullForward) < 0.01f
            && Mathf.Abs(factor - fullFactor) < 0.0001f && factor < 1f && Mathf.Abs(radius - (750f * factor)) < 0.01f;
        lines.Add((ok ? "ok   " : "FAIL ") + "fog shrunk group Tropics 50 %: radius " + radius.ToString("F0") + ", factor " + factor.ToString("F3") + ", " +
            "threshold y=" + height.ToString("F1") + " z=" + forward.ToString("F1") + " (stage rule y=" + fullHeight.ToString("F1") + " z=" + fullForward.ToString("F1") + ")");

        Vector3 hugeRetreat = FinalAscentGrow.GrowthOf(new ChainBlock(ChainKind.Caldera, 0).WithScale(75));
        Vector3 hugeFar = new Vector3(0f, 0f, 751.1f) + hugeRetreat;
        // Infinite thresholds mean never; they must come through a shrunk entry unchanged.
        float neverHeight = float.PositiveInfinity;
        float neverForward = float.PositiveInfinity;
        float neverRadius = GroupFogRadius(here, hugeFar, hugeRetreat, 10000f, true, ref neverHeight, ref neverForward, out factor);
        bool neverOk = hugeRetreat != Vector3.zero && FinalAscentNever.Fog(neverHeight) && FinalAscentNever.Fog(neverForward)
            && factor < 1f && Mathf.Abs(neverRadius - (10000f * factor)) < 0.5f;
        lines.Add((neverOk ? "ok   " : "FAIL ") + "fog shrunk still Caldera 75 %: radius " + neverRadius.ToString("F0") + ", " +
            "factor " + factor.ToString("F3") + ", thresholds stay never");
    }

    /// <summary>
    ///     The vanilla fog radius of an origin: from the build state in chain mode, else from
    ///     the handler's origins, 750 as fallback.
    /// </summary>
    private static float VanillaOriginSize(OrbFogHandler fog, int segmentIndex)
    {
        // Chain builds read the size the builder kept; zero or below falls through.
        if (FinalAscentBuilder.ChainBuild && segmentIndex >= 0)
        {
            float size = FinalAscentBuilder.VanillaFogSize(segmentIndex);
            if (size > 0f)
            {
                return size;
            }
        }

        FogSphereOrigin[] origins = AccessTools.Field(typeof(OrbFogHandler), "origins")?.GetValue(fog) as FogSphereOrigin[];
        // 750 for an unknown index or a missing origin.
        return origins != null && segmentIndex >= 0 && segmentIndex < origins.Length && origins[segmentIndex] != null ? origins[segmentIndex].size : 750f;
    }

    internal static float RadiusForStage(float stageLength)
    {
        // The sphere has to cover the whole stage; never below 650.
        return Mathf.Max(650f, stageLength * 1.2f + 80f);
    }

    /// <summary>
    ///     Quietens a standing stage: every root child except its terrain and the temple goes
    ///     off, as do its rising fields, fog shader heights, gloom fields and special-day
    ///     zones; the gloom shader values go to zero.
    /// </summary>
    private static void QuietStanding(FinalAscentStage stage)
    {
        if (stage.Root == null)
        {
            return;
        }

        long start = Stopwatch.GetTimestamp();

        int switched = 0;
        Transform host = stage.Root.transform;
        // Descent dome: all root children stay on; the summit scree is told the dome is left.
        bool downDome = FinalAscentChain.DownDomeAt(stage.Ordinal);
        // A standing descent nadir is seen: its terrain and everything above it come up.
        bool downNadir = FinalAscentChain.DownNadirAt(stage.Ordinal) && stage.Terrain != null;
        if (downDome)
        {
            FinalAscentSummitScree.LeaveDown(stage.Ordinal);
        }

        // On a descent nadir the chain from the terrain up to the root is switched on first.
        if (downNadir)
        {
            // The loop stops after the root itself, because the next step sets above to null.
            for (Transform above = stage.Terrain.transform; above != null; above = above == host ? null : above.parent)
            {
                if (!above.gameObject.activeSelf)
                {
                    above.gameObject.SetActive(true);
                }
            }
        }

        for (int i = 0; i < host.childCount; i++)
        {
            GameObject child = host.GetChild(i).gameObject;
            // A descent dome keeps all its blocks. Otherwise the terrain (and, on a descent nadir,
            // what holds it), both temple objects and the shore's sea stay up. Every other root
            // child goes off.
            if (downDome || stage.Terrain != null && child == stage.Terrain || child.name == "Temple_Segment" || child.name == "Gloom Temple"
                || downNadir && stage.Terrain.transform.IsChildOf(child.transform) || child.name == "FA_ShoreSea")
            {
                continue;
            }

            // Only children that were active are counted.
            if (child.activeSelf)
            {
                child.SetActive(false);
                switched++;
            }
        }

        // Effect carriers anywhere below the root, inactive ones included, are collected and
        // switched off after the direct children.
        List<GameObject> extras = new List<GameObject>();
        foreach (LavaRising field in stage.Root.GetComponentsInChildren<LavaRising>(true))
        {
            extras.Add(field.gameObject);
        }

        foreach (ForceFogShaderHeight gloom in stage.Root.GetComponentsInChildren<ForceFogShaderHeight>(true))
        {
            extras.Add(gloom.gameObject);
        }

        foreach (StatusFieldGloom field in stage.Root.GetComponentsInChildren<StatusFieldGloom>(true))
        {
            extras.Add(field.gameObject);
        }

        foreach (SpecialDayZone zone in stage.Root.GetComponentsInChildren<SpecialDayZone>(true))
        {
            extras.Add(zone.gameObject);
        }

        // On a descent nadir the terrain's own holders stay; its "Water (1)" still goes off.
        Transform water = downNadir ? stage.Terrain.transform.Find("Water (1)") : null;
        if (water != null)
        {
            extras.Add(water.gameObject);
        }

        if (downNadir)
        {
            // On a descent nadir, carriers that hold the terrain are spared so the ground stays
            // visible.
            extras.RemoveAll(extra => extra != null && stage.Terrain.transform.IsChildOf(extra.transform));
        }

        foreach (GameObject extra in extras)
        {
            if (extra != null && extra.activeSelf)
            {
                extra.SetActive(false);
                switched++;
            }
        }

        // The global shader values go to zero whatever was switched.
        Shader.SetGlobalFloat("HeightFogAmount", 0f);
        Shader.SetGlobalFloat("GloomSoften", 0f);

        double ms = (Stopwatch.GetTimestamp() - start) * 1000.0 / Stopwatch.Frequency;

        // Logged when something changed or the pass took at least 5 ms.
        if (switched > 0 || ms >= 5.0)
        {
            Plugin.Log.LogInfo(Tag + " Builder: " + stage.Type + " stays up, Gloom effect off (" + switched + " parts, " + ms.ToString("0.0") + " ms).");
        }

        FinalAscentStandingThin.Begin(stage);
    }

    /// <summary>
    ///     Switches off the campfires of every stage two or more behind the new one, except
    ///     the previous stage's, the new stage's and the new segment's vanilla campfire.
    /// </summary>
    private static void RetireBehind(FinalAscentStage next)
    {
        List<FinalAscentStage> all = new List<FinalAscentStage>(AllStages());
        int at = all.IndexOf(next);
        MapHandler map = Singleton<MapHandler>.Instance;
        // The new segment's own vanilla campfire is kept too.
        GameObject nextVanilla = map != null && next.SegmentIndex < map.segments.Length ? SegmentCampfireField.GetValue(map.segments[next.SegmentIndex]) as GameObject : null;
        // Stages up to two before the new one; the one just before and the new stage stay up.
        // Example: a new stage at index 4 retires the campfires of 0 to 2.
        for (int i = 0; i <= at - 2; i++)
        {
            GameObject fire = all[i].Campfire;
            if (fire == null || fire == all[at - 1].Campfire || fire == next.Campfire || fire == nextVanilla)
            {
                continue;
            }

            if (fire.activeSelf)
            {
                fire.SetActive(false);
                Plugin.Detail("[FinalAscent]   Old campfire '" + fire.name + "' switched off.");
            }
        }
    }


    /// <summary>
    ///     After the group entered a new segment: the old loot is held, then sorted and
    ///     cleared, and the arrival stage is stocked.
    /// </summary>
    internal static void AfterGroupEntered(FinalAscentStage entering, Segment s)
    {
        if (entering == null || !PhotonNetwork.IsMasterClient || Plugin.Instance == null)
        {
            return;
        }

        // Held synchronously before the routine starts, so spawns of the new stage are not mixed
        // in.
        Guard("hold old loot", HoldGroupLoot);
        Plugin.Instance.StartCoroutine(AfterGroupRoutine(entering, s));
    }

    private static IEnumerator AfterGroupRoutine(FinalAscentStage entering, Segment s)
    {
        // Wait up to 30 s until the stage's terrain and campfire stand.
        float until = Time.realtimeSinceStartup + 30f;
        // Waits up to 30 s of real time for terrain and camp to stand; missing parts count as
        // standing.
        while (Time.realtimeSinceStartup < until &&
            (entering.Terrain != null && !entering.Terrain.activeInHierarchy ||
                entering.Campfire != null && !entering.Campfire.activeSelf))
        {
            yield return null;
        }

        Guard("sort old loot", SortGroupLoot);

        // Roots, Mesa and Gloom roots, and an own Citadel root not stocked ahead, get their
        // non-terrain spawners run.
        if (entering.Kind == ChainKind.Roots || entering.Kind == ChainKind.Mesa || entering.Kind == ChainKind.Gloom || OwnsCitadelRoot(entering) && !StockedAhead(entering))
        {
            Guard("stock root", () => SpawnRootExtras(entering));
        }

        Guard("stock the Citadel ahead", () => StockAhead(entering));
        // With TheKiln as the segment, the summit is not stocked here.
        if (entering == LastStage && s != Segment.TheKiln)
        {
            Guard("stock summit", SpawnPeakItems);
        }

        float drainUntil = Time.realtimeSinceStartup + SpawnWindow;
        while (LootPending && Time.realtimeSinceStartup < drainUntil)
        {
            Guard("clear old loot", () => DrainLoot(SpawnSliceMs));
            yield return null;
        }

        Guard("clear old loot", () => DrainLoot(double.PositiveInfinity));

        // After 2 s the camp's food is checked; the stripped last camp is skipped.
        yield return new WaitForSeconds(2f);
        GameObject camp = entering.Campfire;
        if (camp == null || camp == StrippedCamp)
        {
            yield break;
        }

        bool done = true;
        Guard("top up campfire food", () => done = FinalAscentCampfireFood.EnsureFood(camp, "on group change"));
        // The watcher is told whether the top-up fell short.
        Plugin.Instance.StartCoroutine(FinalAscentCampfireFood.WatchUntilLit(camp, !done));
    }

    private static bool OwnsCitadelRoot(FinalAscentStage stage)
    {
        // Ordinal indexes the chain instances; the stage owns its root when that instance names
        // itself as owner.
        int key = stage.Ordinal;
        return stage.Kind == ChainKind.Citadel && stage.Solo && key >= 0 && key < FinalAscentChain.Instances.Count && FinalAscentChain.Instances[key].Owner == key;
    }

    /// <summary>
    ///     A solo Citadel that owns its root and is entered at its own camp is stocked a
    ///     block ahead.
    /// </summary>
    private static bool StockedAhead(FinalAscentStage stage)
    {
        return OwnsCitadelRoot(stage) && FinalAscentSolo.EntersAtOwnCamp(stage.Ordinal);
    }

    /// <summary>
    ///     Stocks the root of the stage after this one when it is stocked ahead.
    /// </summary>
    private static int StockAhead(FinalAscentStage stage)
    {
        FinalAscentStage next = StageAfter(stage);
        if (next == null || !PhotonNetwork.IsMasterClient || !StockedAhead(next))
        {
            return 0;
        }

        int extras = SpawnRootExtras(next);
        Plugin.Log.LogInfo(Tag + " TFA Builder: " + stage.Kind + " slot " + (stage.Ordinal + 1) + " began - " + extras + " spawners of the Citadel " +
            "ahead outside its terrain triggered (treasure room by its hall camp).");
        return extras;
    }

    private static void StockStartRoot()
    {
        FinalAscentStage first = null;
        foreach (FinalAscentStage stage in AllStages())
        {
            first = stage;
            break;
        }

        if (first == null || first == _startRootDecided)
        {
            return;
        }

        _startRootDecided = first;
        // Only at ordinal 0: the first stage itself if it owns a Citadel root, else the stage
        // after it.
        FinalAscentStage room = first.Ordinal != 0 ? null : OwnsCitadelRoot(first) ? first : StageAfter(first);
        if (Plugin.Instance == null || room == null || room != first && !StockedAhead(room))
        {
            return;
        }

        // A restored room or a non-master leaves the room to the restore or the host.
        if (!PhotonNetwork.IsMasterClient || FinalAscentContinue.RoomRestored)
        {
            Plugin.Detail("[FinalAscent]   TFA Builder: the " + (room == first ? "start" : "next") + " Citadel's treasure room is left to the " + (FinalAscentContinue.RoomRestored ? "restore." : "host."));
            return;
        }

        Plugin.Instance.StartCoroutine(StockStartRootRoutine(first, room));
    }

    /// <summary>
    ///     Waits until the initial spawners ran and the room stands, then stocks it.
    /// </summary>
    private static IEnumerator StockStartRootRoutine(FinalAscentStage first, FinalAscentStage room)
    {
        // 60 s limit when the flag exists; without it the routine waits 3 s and stocks anyway.
        float until = Time.realtimeSinceStartup + (InitialSpawnedField != null ? 60f : 3f);
        if (InitialSpawnedField == null)
        {
            Plugin.Log.LogWarning("[FinalAscent] MapHandler.hasSpawnedInitialSpawners not found - the start Citadel is stocked after 3 s.");
        }

        while (Time.realtimeSinceStartup < until)
        {
            MapHandler map = Singleton<MapHandler>.Instance;
            bool walked = map != null && InitialSpawnedField != null && (bool) InitialSpawnedField.GetValue(map);
            bool standing = room.Root != null && room.Root.activeInHierarchy;
            if (walked && standing)
            {
                break;
            }

            yield return null;
        }

        // A rewiring during the wait replaces FirstOf's result; a changed stage or a lost host
        // aborts.
        if (!PhotonNetwork.IsMasterClient || FirstOf(first.SegmentIndex) != first || room.Root == null)
        {
            Plugin.Log.LogWarning("[FinalAscent] TFA Builder: the " + (room == first ? "start" : "next") + " Citadel's treasure room was not stocked - " +
                (PhotonNetwork.IsMasterClient ? "the stages were replaced while waiting." : "this machine is no longer the host."));
            yield break;
        }

        if (room != first)
        {
            Guard("stock the Citadel ahead", () => StockAhead(first));
            yield break;
        }

        int extras = 0;
        Guard("stock start root", () => extras = SpawnRootExtras(first));
        Plugin.Log.LogInfo(Tag + " TFA Builder: the chain starts with a single Citadel - " + extras + " spawners of its root outside " +
            "the terrain triggered (treasure room).");
    }

    /// <summary>
    ///     A one-stage chain stocks its summit at the start.
    /// </summary>
    private static void StockStartSummit()
    {
        FinalAscentStage first = FirstOf(0);
        // Only a chain of one stage, first and last at once, in a fresh room on the master.
        if (first == null || first.Ordinal != 0 || first != LastStage || PeakSpawned)
        {
            return;
        }

        if (!PhotonNetwork.IsMasterClient || FinalAscentContinue.RoomRestored || Plugin.Instance == null)
        {
            return;
        }

        Plugin.Instance.StartCoroutine(StockStartSummitRoutine(first));
    }

    private static IEnumerator StockStartSummitRoutine(FinalAscentStage first)
    {
        float until = Time.realtimeSinceStartup + (InitialSpawnedField != null ? 60f : 3f);
        while (Time.realtimeSinceStartup < until)
        {
            MapHandler map = Singleton<MapHandler>.Instance;
            if (map != null && InitialSpawnedField != null && (bool) InitialSpawnedField.GetValue(map))
            {
                break;
            }

            yield return null;
        }

        if (!PhotonNetwork.IsMasterClient || FirstOf(0) != first)
        {
            Plugin.Log.LogWarning("[FinalAscent] TFA Builder: the one-block summit was not stocked - " +
                (PhotonNetwork.IsMasterClient ? "the stages were replaced while waiting." : "this machine is no longer the host."));
            yield break;
        }

        Plugin.Log.LogInfo(Tag + " TFA Builder: the chain is a single " + first.Kind + " - its summit is stocked at the start.");
        Guard("stock summit", SpawnPeakItems);
    }

    private static FinalAscentStage StageAfter(FinalAscentStage stage)
    {
        if (stage == null)
        {
            return null;
        }

        foreach (FinalAscentStage other in AllStages())
        {
            // Matches by ordinal, so it crosses segment boundaries, unlike Next.
            if (other.Ordinal == stage.Ordinal + 1)
            {
                return other;
            }
        }

        return null;
    }

    /// <summary>
    ///     Has the fog passed its last origin?
    /// </summary>
    internal static bool FogEnded()
    {
        OrbFogHandler fog = Singleton<OrbFogHandler>.Instance;
        FogSphereOrigin[] origins = fog != null ? FogOriginsField?.GetValue(fog) as FogSphereOrigin[] : null;
        // currentID at or past the origin count means the fog has passed its last origin.
        return origins != null && fog.currentID >= origins.Length;
    }

    /// <summary>
    ///     At the chain's last campfire the fog is sent past its last origin.
    /// </summary>
    internal static void EndOfChain()
    {
        OrbFogHandler fog = Singleton<OrbFogHandler>.Instance;
        FogSphereOrigin[] origins = fog != null ? FogOriginsField?.GetValue(fog) as FogSphereOrigin[] : null;
        if (fog == null || origins == null || fog.currentID >= origins.Length)
        {
            return;
        }

        // Sets the origin index past the end of the array.
        fog.SetFogOrigin(origins.Length);
        Plugin.Log.LogInfo("[FinalAscent] Builder: last campfire - the fog is through, on to the PEAK.");
    }

    // ---- wiring ------------------------------------------------------------------

    /// <summary>
    ///     Every segment without a stage gets a single terrain-only stage.
    /// </summary>
    private static void RegisterLoneSegments(MapHandler map)
    {
        for (int i = 0; i < map.segments.Length; i++)
        {
            if (FirstStage.ContainsKey(i))
            {
                continue;
            }

            MapHandler.MapSegment segment = map.segments[i];
            if (segment == null)
            {
                continue;
            }

            GameObject terrain = SegmentParentField.GetValue(segment) as GameObject;
            if (terrain == null)
            {
                continue;
            }

            Biome biome = terrain.GetComponentInParent<Biome>(true);
            // Without a Biome the stage is Shore and the terrain itself is the root.
            Biome.BiomeType type = biome != null ? biome.biomeType : Biome.BiomeType.Shore;
            // Volcano in segment 4 or later becomes a Kiln, other Volcanos a Caldera through
            // KindOf; these stages are terrain-only with ChainIndex 0 and no Next, so they never
            // switch.
            FinalAscentStage stage = new FinalAscentStage
            {
                Kind = biome == null ? ChainKind.Shore : biome.biomeType == Biome.BiomeType.Volcano && i >= 4 ? ChainKind.Kiln : KindOf(biome.biomeType),
                Type = type,
                Presence = type,
                Title = TitleOf(type),
                Root = biome != null ? biome.gameObject : terrain,
                Terrain = terrain,
                Campfire = SegmentCampfireField.GetValue(segment) as GameObject,
                Profile = DayNightProfileField.GetValue(segment) as DayNightProfile,
                SegmentIndex = i,
                ChainIndex = 0,
                TerrainOnly = true
            };
            FirstStage[i] = stage;
            VisibleStage[i] = stage;
            Plugin.Detail(Tag + "   Added single stage for segment " + i + ": " + stage.Type + " ('" + terrain.name + "').");
        }
    }

    /// <summary>
    ///     Resets all state and wires the mountain: the chain when one is built, otherwise the
    ///     merged vanilla segments and the Kiln chain. Variant redirects are switched off.
    /// </summary>
    internal static void Wire()
    {
        // Every table is reset before the map is read, so a failed wiring leaves no old stages
        // behind.
        _stockedKey = -1;
        StageByCampfire.Clear();
        GroupExitFires.Clear();
        TerminalFires.Clear();
        PeakSpawned = false;
        StrippedCamp = null;
        Frozen.Clear();
        CampFogZ = null;
        ReparentedCampfires.Clear();
        FinalAscentCamps.Reset();
        VisibleStage.Clear();
        FirstStage.Clear();
        LootQueue.Clear();
        GroupLoot.Clear();
        FinalAscentParking.Reset();
        MapHandler map = Singleton<MapHandler>.Instance;
        if (map == null || map.segments == null || map.variantSegments == null)
        {
            Plugin.Log.LogError("[FinalAscent] MapHandler incomplete - cannot wire.");
            return;
        }

        LevelGeneration generation = UnityEngine.Object.FindFirstObjectByType<LevelGeneration>();
        BiomeSelector[] selectors = generation != null ? generation.GetComponentsInChildren<BiomeSelector>(true) : new BiomeSelector[0];
        List<ChainBlock> run = FinalAscentBuilder.ChainBuild ? FinalAscentChain.Run : null;
        if (run != null)
        {
            WireChain(map, selectors, run);
        }
        else
        {
            // Without a chain: segment 1 merges Tropics and Roots, segment 2 Alpine and Mesa,
            // segment 4 becomes Kiln, Gloom and Citadel, and the rest stay single.
            MergeSegment(map, selectors, 1, 1, 1, Biome.BiomeType.Tropics, Biome.BiomeType.Roots);
            MergeSegment(map, selectors, 2, 2, 0, Biome.BiomeType.Alpine, Biome.BiomeType.Mesa);
            BuildKilnChain(map, selectors);
            RegisterLoneSegments(map);
        }

        for (int i = 0; i < map.segments.Length; i++)
        {
            // hasVariant is cleared on every segment that had it.
            if (map.segments[i] != null && map.segments[i].hasVariant)
            {
                map.segments[i].hasVariant = false;
                Plugin.Detail(Tag + "   Segment " + i + ": variant redirect disabled.");
            }
        }

        // These consumers read the freshly built tables, so they run last.
        FinalAscentProgress.Rebuild();
        FinalAscentBiomes.Capture(map);
        FinalAscentAmbience.Apply();
    }

    /// <summary>
    ///     Merges a segment and its variant into two stages: the first biome, then the
    ///     second behind its campfire.
    /// </summary>
    private static void MergeSegment(MapHandler map, BiomeSelector[] selectors, int segmentIndex, int selectorIndex, int variantIndex, Biome.BiomeType first, Biome.BiomeType second)
    {
        if (segmentIndex >= map.segments.Length || variantIndex >= map.variantSegments.Length)
        {
            Plugin.Log.LogError(Tag + " Segment " + segmentIndex + ": index out of range.");
            return;
        }

        MapHandler.MapSegment main = map.segments[segmentIndex];
        MapHandler.MapSegment variant = map.variantSegments[variantIndex];
        if (main == null || variant == null || selectorIndex >= selectors.Length)
        {
            Plugin.Log.LogError(Tag + " Segment " + segmentIndex + ": missing data.");
            return;
        }

        GameObject selector = selectors[selectorIndex].gameObject;
        GameObject firstRoot = FindBiomeRoot(selectors[selectorIndex], first);
        GameObject secondRoot = FindBiomeRoot(selectors[selectorIndex], second);
        if (firstRoot == null || secondRoot == null)
        {
            Plugin.Log.LogError(Tag + " Segment " + segmentIndex + ": " + first + " or " + second + " not found.");
            return;
        }

        GameObject firstCamp = SegmentCampfireField.GetValue(main) as GameObject;
        GameObject secondCamp = SegmentCampfireField.GetValue(variant) as GameObject;
        // The second camp leaves its root for the map and starts hidden; it is shown when its
        // stage comes up.
        if (secondCamp != null)
        {
            secondCamp.transform.SetParent(map.transform, true);
            secondCamp.SetActive(false);
        }

        FinalAscentStage later = new FinalAscentStage
        {
            Kind = KindOf(second),
            Type = second,
            Presence = second,
            Title = TitleOf(second),
            Root = secondRoot,
            SegmentIndex = segmentIndex,
            Campfire = secondCamp,
            Terrain = SegmentParentField.GetValue(variant) as GameObject,
            Profile = DayNightProfileField.GetValue(variant) as DayNightProfile
        };
        FinalAscentStage earlier = new FinalAscentStage
        {
            Kind = KindOf(first),
            Type = first,
            Presence = first,
            Title = TitleOf(first),
            Root = firstRoot,
            SegmentIndex = segmentIndex,
            Campfire = firstCamp,
            Terrain = SegmentParentField.GetValue(main) as GameObject,
            Profile = DayNightProfileField.GetValue(main) as DayNightProfile,
            Next = later
        };
        earlier.ChainIndex = 0;
        later.ChainIndex = 1;
        // The first stage's wall key equals the segment index.
        earlier.WallKey = segmentIndex;
        // Only the first camp triggers the switch; the second stage has no Next.
        RegisterStageCampfires(firstCamp, earlier);
        VisibleStage[segmentIndex] = earlier;
        FirstStage[segmentIndex] = earlier;
        int substeps = earlier.Terrain != null ? earlier.Terrain.GetComponentsInChildren<EnablingSubstep>(true).Length : -1;
        int terrainSpawners = earlier.Terrain != null ? earlier.Terrain.GetComponentsInChildren<ISpawner>(true).Length : -1;
        int selectorSpawners = selector.GetComponentsInChildren<ISpawner>(true).Length;
        Plugin.Detail(Tag + "   Segment " + segmentIndex + ": segmentParent stays " +
            "'" + (earlier.Terrain != null ? earlier.Terrain.name : "?") + "' " +
            "(" + substeps + " EnablingSubsteps, " + terrainSpawners + " spawners) instead of " +
            "'" + selector.name + "' (" + selectorSpawners + " spawners).");
        // The second biome root starts inactive.
        secondRoot.SetActive(false);
        Plugin.Detail(Tag + "   Segment " + segmentIndex + ": '" + selector.name + "' = " + first + " -> " +
            "[" + (firstCamp != null ? firstCamp.name : "-") + "] -> " + second + " -> " +
            "[" + (secondCamp != null ? secondCamp.name : "-") + "]");
    }

    /// <summary>
    ///     Segment 4 as Kiln, Gloom and Citadel: a summit campfire closes the Kiln, the Gloom
    ///     campfire leads on to the Citadel.
    /// </summary>
    private static void BuildKilnChain(MapHandler map, BiomeSelector[] selectors)
    {
        if (selectors.Length < 4 || map.segments.Length < 5 || map.variantSegments.Length < 4)
        {
            Plugin.Log.LogError("[FinalAscent] Segment 4: data incomplete, Gloom stays off.");
            return;
        }

        GameObject calderaRoot = FindBiomeRoot(selectors[3], Biome.BiomeType.Volcano);
        GameObject gloomRoot = FindBiomeRoot(selectors[3], GloomBiome);
        if (calderaRoot == null || gloomRoot == null)
        {
            Plugin.Log.LogError("[FinalAscent] Segment 4: Caldera or Gloom root missing.");
            return;
        }

        MapHandler.MapSegment kiln = map.segments[4];
        MapHandler.MapSegment gloom = map.variantSegments[2];
        MapHandler.MapSegment citadel = map.variantSegments[3];
        GameObject kilnTerrain = SegmentParentField.GetValue(kiln) as GameObject;
        GameObject gloomTerrain = SegmentParentField.GetValue(gloom) as GameObject;
        GameObject citadelTerrain = SegmentParentField.GetValue(citadel) as GameObject;
        GameObject gloomCamp = SegmentCampfireField.GetValue(gloom) as GameObject;
        if (kilnTerrain == null || gloomTerrain == null || citadelTerrain == null)
        {
            Plugin.Log.LogError("[FinalAscent] Segment 4: a terrain object is missing.");
            return;
        }

        // The summit camp is copied from segment 3's campfire and then becomes segment 4's
        // campfire.
        GameObject summit = CreateKilnSummitCampfire(map, kilnTerrain, SegmentCampfireField.GetValue(map.segments[3]) as GameObject, KilnSummitLuggage);
        if (summit == null)
        {
            Plugin.Log.LogError("[FinalAscent] Segment 4: no summit campfire - the way to Gloom stays closed.");
            return;
        }

        SegmentCampfireField.SetValue(kiln, summit);
        // The Citadel shares the Gloom root and ends the chain of three; it has no campfire.
        FinalAscentStage citadelStage = new FinalAscentStage
        {
            Kind = ChainKind.Citadel,
            Type = CitadelBiome,
            Presence = GloomBiome,
            Title = "THE CITADEL",
            Root = gloomRoot,
            Terrain = citadelTerrain,
            SegmentIndex = 4,
            Profile = DayNightProfileField.GetValue(citadel) as DayNightProfile
        };
        FinalAscentStage gloomStage = new FinalAscentStage
        {
            Kind = ChainKind.Gloom,
            Type = GloomBiome,
            Presence = GloomBiome,
            Title = "GLOOM",
            Root = gloomRoot,
            Terrain = gloomTerrain,
            Campfire = gloomCamp,
            SegmentIndex = 4,
            TerrainOnly = true,
            Next = citadelStage,
            Profile = DayNightProfileField.GetValue(gloom) as DayNightProfile
        };
        FinalAscentStage kilnStage = new FinalAscentStage
        {
            Kind = ChainKind.Kiln,
            Type = Biome.BiomeType.Volcano,
            Presence = Biome.BiomeType.Volcano,
            Title = "THE KILN",
            Root = calderaRoot,
            Terrain = kilnTerrain,
            Campfire = summit,
            SegmentIndex = 4,
            TerrainOnly = true,
            Next = gloomStage,
            Profile = DayNightProfileField.GetValue(kiln) as DayNightProfile
        };
        // Fixed wall keys for the Kiln and Gloom stage walls.
        kilnStage.WallKey = 40;
        gloomStage.WallKey = 41;
        RegisterStageCampfires(summit, kilnStage);
        RegisterStageCampfires(gloomCamp, gloomStage);
        VisibleStage[4] = kilnStage;
        kilnStage.ChainIndex = 0;
        gloomStage.ChainIndex = 1;
        citadelStage.ChainIndex = 2;
        FirstStage[4] = kilnStage;
        Campfire fire = summit.GetComponentInChildren<Campfire>(true);
        GameObject wallTemplate = map.segments[3].wallNext != null ? map.segments[3].wallNext : kiln.wallPrevious;
        // Walls 40 m ahead and 30 m behind each fire, from segment 3's next wall or the Kiln's
        // previous wall.
        FinalAscentBuilder.CreateStageWallPairAt(kilnStage.WallKey, wallTemplate, fire != null ? fire.transform.position : summit.transform.position, 40f, -30f, kiln.wallPrevious);
        if (gloomCamp != null)
        {
            FinalAscentBuilder.CreateStageWallPairAt(gloomStage.WallKey, wallTemplate, gloomCamp.transform.position, 40f, -30f, kiln.wallPrevious);
        }

        // Start state: citadel terrain off, gloom terrain on inside an inactive gloom root.
        citadelTerrain.SetActive(false);
        gloomTerrain.SetActive(true);
        gloomRoot.SetActive(false);
        Plugin.Detail("[FinalAscent]   Segment 4: " + kilnTerrain.name + " -> [" + summit.name + "] -> " + gloomTerrain.name + " -> [" + (gloomCamp != null ? gloomCamp.name : "-") + "] -> " + citadelTerrain.name + " -> SUMMIT");
    }

    private static string TitleOf(Biome.BiomeType biome)
    {
        // Volcano is titled THE KILN; unlisted types give null.
        switch (biome)
        {
            case Biome.BiomeType.Shore:
                return "SHORE";
            case Biome.BiomeType.Tropics:
                return "TROPICS";
            case Biome.BiomeType.Roots:
                return "ROOTS";
            case Biome.BiomeType.Alpine:
                return "ALPINE";
            case Biome.BiomeType.Mesa:
                return "MESA";
            case Biome.BiomeType.Volcano:
                return "THE KILN";
            case GloomBiome:
                return "GLOOM";
            case CitadelBiome:
                return "THE CITADEL";
            default:
                return null;
        }
    }

    private static GameObject FindBiomeRoot(BiomeSelector selector, Biome.BiomeType type)
    {
        // The first option whose parent biome has the type; null if none.
        foreach (BiomeSelector.BiomeOption option in selector.Biomes)
        {
            if (option != null && option.biomeParent != null && option.biomeParent.biomeType == type)
            {
                return option.biomeParent.gameObject;
            }
        }

        return null;
    }

    /// <summary>
    ///     Registers every Campfire under the root as the switch trigger of the stage.
    /// </summary>
    private static void RegisterStageCampfires(GameObject campfireRoot, FinalAscentStage stage)
    {
        if (campfireRoot == null)
        {
            return;
        }

        // Includes inactive fires; an existing entry for the same fire is overwritten.
        Campfire[] fires = campfireRoot.GetComponentsInChildren<Campfire>(true);
        for (int i = 0; i < fires.Length; i++)
        {
            StageByCampfire[fires[i]] = stage;
            Plugin.Detail("[FinalAscent]   Stage campfire registered: '" + fires[i].name + "' " +
                "(under '" + campfireRoot.name + "') -> switches to " + stage.Next?.Type);
        }

        if (fires.Length == 0)
        {
            Plugin.Log.LogError("[FinalAscent]   '" + campfireRoot.name + "' contains no Campfire component - the stage switch can never be triggered.");
        }
    }

    private static ChainKind KindOf(Biome.BiomeType type)
    {
        // Volcano maps to Caldera here; any type not listed, Shore included, gives Shore.
        switch (type)
        {
            case Biome.BiomeType.Tropics:
                return ChainKind.Tropics;
            case Biome.BiomeType.Roots:
                return ChainKind.Roots;
            case Biome.BiomeType.Alpine:
                return ChainKind.Alpine;
            case Biome.BiomeType.Mesa:
                return ChainKind.Mesa;
            case Biome.BiomeType.Volcano:
                return ChainKind.Caldera;
            case GloomBiome:
                return ChainKind.Gloom;
            case CitadelBiome:
                return ChainKind.Citadel;
            default:
                return ChainKind.Shore;
        }
    }

    private static GameObject RootOf(BiomeSelector[] selectors, Biome.BiomeType type)
    {
        // The first selector holding such a root wins.
        foreach (BiomeSelector selector in selectors)
        {
            GameObject root = FindBiomeRoot(selector, type);
            if (root != null)
            {
                return root;
            }
        }

        return null;
    }

    /// <summary>
    ///     Wires the built chain: one stage per block with its terrain, campfire and profile,
    ///     summit campfires for Kiln, Citadel and Nadir blocks, stage links per segment,
    ///     campfire triggers, the segments' references and the walls between the blocks.
    /// </summary>
    private static void WireChain(MapHandler map, BiomeSelector[] selectors, List<ChainBlock> run)
    {
        int count = run.Count;
        // segmentOf gives each block's segment; places are the built copies, used only when there
        // is one per block.
        int[] segmentOf = FinalAscentChain.Groups(run);
        List<ChainInstance> places = FinalAscentChain.Instances;
        if (places.Count != count)
        {
            Plugin.Log.LogError(Tag + " Builder: " + places.Count + " places for " + count + " blocks - copies missing, the originals apply.");
        }

        GameObject[] terrains = new GameObject[count];
        GameObject[] camps = new GameObject[count];
        DayNightProfile[] profiles = new DayNightProfile[count];
        GameObject[] roots = new GameObject[count];
        for (int i = 0; i < count; i++)
        {
            ChainKind kind = run[i].Kind;
            MapHandler.MapSegment segment = FinalAscentChain.SegmentOf(map, kind);
            // Without matching places the original segment's terrain and camp are used.
            ChainInstance place = places.Count == count ? places[i] : null;
            terrains[i] = place != null ? place.Terrain : TerrainOf(segment);
            // Kiln and Citadel start without a camp; their summit camps are built below.
            camps[i] = kind == ChainKind.Kiln || kind == ChainKind.Citadel
                ? null
                : place != null ? place.Campfire : CampfireOf(segment);
            profiles[i] = place != null && place.Profile != null ? place.Profile : ProfileOf(segment);
            Biome biome = terrains[i] != null ? terrains[i].GetComponentInParent<Biome>(true) : null;
            // Root: the Biome above the terrain, else a root of the kind's root type from the
            // selectors.
            roots[i] = biome != null ? biome.gameObject : RootOf(selectors, FinalAscentChain.RootType(kind));
        }

        for (int i = 0; i < count; i++)
        {
            // A solo exit camp replaces the block's camp and is written back to the place.
            GameObject exit = FinalAscentSolo.ExitCamp(i, camps[i], map);
            if (exit != camps[i])
            {
                camps[i] = exit;
                if (places.Count == count)
                {
                    places[i].Campfire = exit;
                }
            }
        }

        GameObject wallTemplate = map.segments[3].wallNext != null ? map.segments[3].wallNext : map.segments[4].wallPrevious;
        GameObject backTemplate = map.segments[4].wallPrevious;
        List<GameObject> vanillaWalls = new List<GameObject>();
        // Vanilla walls of both segment lists up to index 4 are collected to be switched off
        // later.
        foreach (MapHandler.MapSegment[] list in new[] { map.segments, map.variantSegments })
        {
            for (int i = 0; i < list.Length && i <= 4; i++)
            {
                if (list[i] != null)
                {
                    vanillaWalls.Add(list[i].wallNext);
                    vanillaWalls.Add(list[i].wallPrevious);
                }
            }
        }

        FinalAscentStage[] stages = new FinalAscentStage[count];
        for (int i = 0; i < count; i++)
        {
            ChainKind kind = run[i].Kind;
            GameObject camp = camps[i];
            // A seat is made only for summit-building kinds that are not the last block.
            bool ownSummit = kind == ChainKind.Kiln || kind == ChainKind.Citadel || kind == ChainKind.Nadir;
            CampSeat seat = ownSummit && i < count - 1 ? SeatOf(run, roots, i) : null;
            // Kiln and Citadel summits are copied from the head camp or the previous block's camp
            // and carry the next block's luggage pool; copies after the first get "~n" with n =
            // copy + 1.
            if (kind == ChainKind.Kiln && i < count - 1)
            {
                int copy = FinalAscentChain.CopyAt(i);
                camp = CreateKilnSummitCampfire(map, terrains[i], HeadOf(places, camps, i), FinalAscentChain.LuggagePool(run[i + 1].Kind), i,
                    copy <= 0 ? "FA_KilnSummitCampfire" : "FA_KilnSummitCampfire~" + (copy + 1), null, seat);
            }
            else if (kind == ChainKind.Citadel && i < count - 1)
            {
                int copy = FinalAscentChain.CopyAt(i);
                camp = CreateKilnSummitCampfire(map, terrains[i], HeadOf(places, camps, i), FinalAscentChain.LuggagePool(run[i + 1].Kind), i,
                    copy <= 0 ? "FA_CitadelSummitCampfire" : "FA_CitadelSummitCampfire~" + (copy + 1), null, seat);
            }
            else if (kind == ChainKind.Nadir && i < count - 1)
            {
                // Nadir camps use the Caldera-based template at the exit spot, keep the summit
                // floor and log the statue's seat.
                camp = CreateKilnSummitCampfire(map, terrains[i], NadirCampTemplate(), FinalAscentChain.LuggagePool(run[i + 1].Kind), i,
                    "FA_NadirCampfire~" + (FinalAscentChain.CopyAt(i) + 1), FinalAscentChain.ExitAt(i), seat);
                FinalAscentNadirBlock.KeepSummitFloor(roots[i], camp);
                TellNadirSeat(camp);
            }
            else if (run[i].Down && !FinalAscentChain.IsDome(kind) && kind != ChainKind.Nadir && places.Count == count)
            {
                // Descending blocks that are neither domes nor Nadirs get a foot camp built from
                // their camp, which replaces the camp in the array and in the place.
                camp = DescentCamps(map, places[i], terrains[i], camp, i < count - 1 ? roots[i + 1] : null,
                    FinalAscentChain.LuggagePool(run[i < count - 1 ? i + 1 : i].Kind));
                camps[i] = camp;
                places[i].Campfire = camp;
            }

            // A following slot with its own entry camp takes the camp's place; the built
            // camp becomes the exit.
            GameObject dressing = null;
            // dressing holds the built camp, and the following slot's own camp becomes this
            // stage's campfire.
            GameObject ownCamp = i < count - 1 ? FinalAscentSolo.OwnEntryCamp(i + 1) : null;
            if (ownCamp != null)
            {
                dressing = camp;
                camp = ownCamp;
                if (FinalAscentChain.RootType(kind) == GloomBiome)
                {
                    FinalAscentSolo.OwnHolder(ownCamp);
                }
            }

            GameObject stays = null;
            // A Citadel that is not last gets an empty holder under the map as its Stays object,
            // which makes it a standing stage.
            if (kind == ChainKind.Citadel && i < count - 1)
            {
                int copy = FinalAscentChain.CopyAt(i);
                stays = new GameObject(copy <= 0 ? "FA_CitadelStays" : "FA_CitadelStays~" + (copy + 1));
                stays.transform.SetParent(map.transform, false);
            }

            // ChainIndex counts from the first block of the same segment. Example: segmentOf [0,
            // 1, 1, 2] gives block 2 the index 2 - 1 = 1.
            stages[i] = new FinalAscentStage
            {
                Kind = kind,
                Type = FinalAscentChain.StageType(kind),
                Presence = FinalAscentChain.RootType(kind),
                Title = FinalAscentChain.Title(kind),
                Root = roots[i],
                Terrain = terrains[i],
                Campfire = camp,
                NextOwnCamp = ownCamp != null,
                Dressing = dressing,
                Profile = profiles[i],
                SegmentIndex = segmentOf[i],
                ChainIndex = i - Array.IndexOf(segmentOf, segmentOf[i]),
                TerrainOnly = FinalAscentChain.TerrainOnly(run, i),
                Ordinal = i,
                Copy = FinalAscentChain.CopyAt(i),
                Stays = stays,
                Solo = places.Count == count ? places[i].Solo : FinalAscentChain.IsSolo(run, i)
            };
        }

        for (int i = 0; i < count; i++)
        {
            // Next links only join neighbours in the same segment; the first stage of each segment
            // fills both tables.
            if (i + 1 < count && segmentOf[i + 1] == segmentOf[i])
            {
                stages[i].Next = stages[i + 1];
            }

            if (stages[i].ChainIndex == 0)
            {
                FirstStage[segmentOf[i]] = stages[i];
                VisibleStage[segmentOf[i]] = stages[i];
            }
        }

        for (int i = 0; i < count; i++)
        {
            if (stages[i].Dressing != null)
            {
                FinalAscentSolo.Douse(stages[i].Dressing, i);
            }
        }

        FinalAscentSolo.AfterStages(stages);

        // Campfire triggers: stage switch, group exit to the next segment, or chain end.
        for (int i = 0; i < count; i++)
        {
            FinalAscentStage stage = stages[i];
            if (stage.Campfire == null)
            {
                continue;
            }

            Campfire[] fires = stage.Campfire.GetComponentsInChildren<Campfire>(true);
            // A stage fire when a stage follows in the segment; a group exit when a block follows
            // in the next segment; terminal otherwise.
            if (stage.Next != null)
            {
                RegisterStageCampfires(stage.Campfire, stage);
            }
            else if (i < count - 1)
            {
                ChainKind after = run[i + 1].Kind;
                // A last block of Kiln or Citadel is entered as TheKiln; otherwise the next
                // segment, capped at 4.
                Segment target = (after == ChainKind.Kiln || after == ChainKind.Citadel) && i + 1 == count - 1
                    ? Segment.TheKiln
                    : (Segment) Mathf.Min(segmentOf[i] + 1, 4);
                foreach (Campfire fire in fires)
                {
                    fire.advanceToSegment = target;
                    GroupExitFires.Add(fire);
                }
            }
            else
            {
                foreach (Campfire fire in fires)
                {
                    TerminalFires.Add(fire);
                }
            }

            // An own camp of the next slot starts off unless the stage is its segment's first; the
            // exit dressing is hidden except on the first block.
            if (stage.NextOwnCamp)
            {
                if (stage.ChainIndex > 0)
                {
                    stage.Campfire.SetActive(false);
                }

                if (i > 0 && stage.Dressing != null)
                {
                    stage.Dressing.SetActive(false);
                }
            }
            else if (!stage.TerrainOnly && stage.Root != null && stage.Campfire.transform.IsChildOf(stage.Root.transform))
            {
                // Camps inside a full root are moved under the map, so hiding the root leaves
                // them, and start hidden for later stages.
                stage.Campfire.transform.SetParent(map.transform, true);
                if (stage.ChainIndex > 0)
                {
                    stage.Campfire.SetActive(false);
                }
            }
            else if (stage.Solo && stage.ChainIndex > 0)
            {
                // Later solo stages hide a camp that does not hang under their root.
                if (stage.Root == null || !stage.Campfire.transform.IsChildOf(stage.Root.transform))
                {
                    stage.Campfire.SetActive(false);
                }
            }
        }

        // The final camp loses fire, luggage and statue.
        if (stages[count - 1].Campfire != null)
        {
            StripLastCamp(stages[count - 1].Campfire);
        }

        // Later stages of a segment start hidden: their terrain under a shared root, or their own root.
        List<GameObject> asleep = new List<GameObject>();
        for (int i = 1; i < count; i++)
        {
            FinalAscentStage stage = stages[i];
            if (stage.ChainIndex == 0)
            {
                continue;
            }

            // A stage sharing the previous root only hides its terrain; one with its own root
            // keeps its terrain on and its root is put to sleep.
            if (stage.Root == stages[i - 1].Root)
            {
                if (stage.Terrain != null)
                {
                    stage.Terrain.SetActive(false);
                }
            }
            else
            {
                if (stage.Terrain != null)
                {
                    stage.Terrain.SetActive(true);
                }

                asleep.Add(stage.Root);
            }
        }

        // Roots are switched off in a second pass after all stages were checked.
        foreach (GameObject root in asleep)
        {
            if (root != null)
            {
                root.SetActive(false);
            }
        }

        // The segments point at their first stage; segments without one get an empty terrain.
        FieldInfo biomeField = AccessTools.Field(typeof(MapHandler.MapSegment), "_biome");
        // Segments 0 to 4 point at their first stage's terrain, camp, profile and biome; segments
        // without a stage get an empty "Terrain" object and no camp.
        for (int i = 0; i < map.segments.Length && i <= 4; i++)
        {
            MapHandler.MapSegment segment = map.segments[i];
            if (segment == null)
            {
                continue;
            }

            FinalAscentStage first = Get(FirstStage, i);
            if (first != null)
            {
                SegmentParentField.SetValue(segment, first.Terrain);
                SegmentCampfireField.SetValue(segment, first.Campfire);
                DayNightProfileField.SetValue(segment, first.Profile);
                biomeField?.SetValue(segment, first.Presence);
            }
            else
            {
                GameObject holder = new GameObject("FA_Seg" + i);
                holder.transform.SetParent(map.transform, false);
                GameObject empty = new GameObject("Terrain");
                empty.transform.SetParent(holder.transform, false);
                SegmentParentField.SetValue(segment, empty);
                SegmentCampfireField.SetValue(segment, null);
            }
        }

        // Vanilla walls go off and the segments' wall fields are cleared; stage walls replace them
        // below.
        foreach (GameObject wall in vanillaWalls)
        {
            if (wall != null)
            {
                wall.SetActive(false);
            }
        }

        for (int i = 0; i < map.segments.Length && i <= 4; i++)
        {
            if (map.segments[i] != null)
            {
                map.segments[i].wallNext = null;
                map.segments[i].wallPrevious = null;
            }
        }

        // A wall pair at every camp but the last.
        for (int i = 0; i < count - 1; i++)
        {
            Vector3? fire = FireOf(stages[i].Campfire);
            if (!fire.HasValue)
            {
                continue;
            }

            // Wall keys from 100 upward, one per camp.
            int key = 100 + i;
            float behind = WallBehindAt(run, i);
            float ahead = WallAheadAt(run, i);
            // A following own camp takes the distances of the kind before the next block; a Shore
            // after a descending block caps the behind distance at 70.75.
            if (stages[i].NextOwnCamp)
            {
                ChainKind before = FinalAscentChain.Before(run[i + 1].Kind);
                behind = WallBehind(before);
                ahead = WallAhead(before);
            }
            else if (run[i + 1].Kind == ChainKind.Shore && FinalAscentChain.ShoreDescends(run[i].Kind))
            {
                behind = Mathf.Min(behind, 70.75f);
            }

            FinalAscentBuilder.CreateStageWallPairAt(key, wallTemplate, fire.Value, ahead, -behind, backTemplate);
            GameObject front;
            GameObject back;
            FinalAscentBuilder.StageWallObjects(key, out front, out back);
            // A plain Mesa next marks its back wall as the Mesa band; copies pass their root.
            if (run[i + 1].Kind == ChainKind.Mesa && run[i + 1].Mod == null)
            {
                FinalAscentBuilder.MarkMesaBand(back, FinalAscentChain.CopyAt(i + 1) > 0 ? stages[i + 1].Root : null);
            }

            // Inside a segment the pair stays a stage wall; between segments it is handed to the
            // map as next and previous wall.
            if (stages[i].Next != null)
            {
                stages[i].WallKey = key;
            }
            else
            {
                FinalAscentBuilder.ForgetStageWalls(key);
                map.segments[segmentOf[i]].wallNext = front;
                map.segments[segmentOf[i + 1]].wallPrevious = back;
            }
        }

        FinalAscentStartCamp.BackWall(map, backTemplate);
        // Segment 0 gets an inactive placeholder next wall when none was set.
        if (map.segments.Length != 0 && map.segments[0] != null && map.segments[0].wallNext == null)
        {
            GameObject none = new GameObject("FA_NoWallNext");
            none.transform.SetParent(map.transform, false);
            none.SetActive(false);
            map.segments[0].wallNext = none;
        }

        if (FinalAscentChain.HasCopies)
        {
            FinalAscentTombGate.ApplyFromRoom();
        }

        for (int i = 0; i < count; i++)
        {
            FinalAscentStage stage = stages[i];
            string fireKind = stage.Campfire == null ? "ohne Feuer" : stage.Next != null ? "Etappenfeuer" : i < count - 1 ? "Gruppenfeuer" : "letztes Feuer";
            Vector3? fire = FireOf(stage.Campfire);
            Plugin.Log.LogInfo(Tag + " Builder stage " + (i + 1) + "/" + count + ": " + stage.Kind + (stage.Copy <= 0 ? "" : "~" + (stage.Copy + 1)) + " " +
                "in segment " + stage.SegmentIndex + "." + stage.ChainIndex + " " +
                "('" + (stage.Terrain != null ? stage.Terrain.name : "-") + "'), " + fireKind +
                (fire.HasValue ? " at " + FinalAscentBuilder.Fmt(fire.Value) : "") +
                (stage.WallKey >= 0 ? ", wall pair " + stage.WallKey : "") +
                (stage.NextOwnCamp ? " (own camp '" + stage.Campfire.name + "' of slot " + (i + 2) + "; exit " + (stage.Dressing != null ? "'" + stage.Dressing.name + "' without fire)" : "none)") : "") +
                ".");
        }

        FinalAscentSolo.AfterWire(stages);
    }

    /// <summary>
    ///     Template camp for a summit campfire: a solo place's head camp, else the previous
    ///     block's camp.
    /// </summary>
    private static GameObject HeadOf(List<ChainInstance> places, GameObject[] camp, int i)
    {
        // Places are used only when there is one per camp slot.
        ChainInstance place = places.Count == camp.Length ? places[i] : null;
        if (place != null && place.Solo && place.HeadCamp != null)
        {
            return place.HeadCamp;
        }

        // The first block has no previous camp and gets null, which makes CreateKilnSummitCampfire
        // log an error and return null.
        return i <= 0 ? null : camp[i - 1];
    }

    /// <summary>
    ///     Seat layout of a summit camp: the next block's root is hidden from ground probes;
    ///     Nadir camps get their own offsets and reconcile with the summit floor and the next
    ///     block.
    /// </summary>
    private static CampSeat SeatOf(List<ChainBlock> run, GameObject[] root, int i)
    {
        CampSeat seat = new CampSeat();
        ChainKind kind = run[i].Kind;
        GameObject nextRoot = root[i + 1];
        // The next root is hidden from ground probes only when it differs from this one.
        if (nextRoot != null && nextRoot != root[i])
        {
            seat.Hidden = nextRoot.transform;
        }

        // Reconcile for a Nadir, or for a Kiln followed by a Nadir.
        bool reconcile = kind == ChainKind.Nadir || kind == ChainKind.Kiln && run[i + 1].Kind == ChainKind.Nadir;
        if (kind == ChainKind.Nadir)
        {
            seat.Statue = new Vector3(4f, 0f, -5f);
            seat.Bags = new[] { new Vector3(-6f, 0f, -2f), new Vector3(-3f, 0f, -7f) };
            Transform floor = FinalAscentNadirBlock.SummitFloorOf(root[i]);
            if (floor != null)
            {
                seat.After.Add(floor);
            }
        }

        if (reconcile && seat.Hidden != null)
        {
            // Only a standing next root can be reconciled with.
            if (nextRoot.activeInHierarchy)
            {
                seat.After.Add(nextRoot.transform);
            }
            else
            {
                Plugin.Log.LogWarning(Tag + " Builder: block after place " + (i + 1) + " is not standing during wiring - camp not reconciled with it afterwards.");
            }
        }

        return seat;
    }

    /// <summary>
    ///     Diagnosis: distance of the Nadir summit statue from its fire and the nearest drop
    ///     around it within 20 m.
    /// </summary>
    private static void TellNadirSeat(GameObject camp)
    {
        RespawnChest chest = camp != null ? camp.GetComponentInChildren<RespawnChest>(true) : null;
        Campfire fire = camp != null ? camp.GetComponentInChildren<Campfire>(true) : null;
        if (chest == null || fire == null)
        {
            return;
        }

        Vector3 statue = chest.transform.position;
        Vector3 flame = fire.transform.position;
        // Flat distance in x and z only.
        float distance = Vector2.Distance(new Vector2(statue.x, statue.z), new Vector2(flame.x, flame.z));
        Transform[] own = { camp.transform };
        float top = FinalAscentBuilder.TopOf(own, statue, 6f);
        string drop = "n/a";
        if (!float.IsNaN(top))
        {
            float nearest = float.PositiveInfinity;
            // Sixteen directions 22.5 degrees apart, probing from 3 to 20 m in 0.5 m steps;
            // missing ground or a drop of more than 1.5 m sets the nearest drop, and later
            // directions only search closer.
            for (int step = 0; step < 16; step++)
            {
                float angle = step * 22.5f * Mathf.Deg2Rad;
                Vector3 direction = new Vector3(Mathf.Sin(angle), 0f, Mathf.Cos(angle));
                for (float reach = 3f; reach <= 20f && reach < nearest; reach += 0.5f)
                {
                    Vector3 probe = new Vector3(statue.x, top, statue.z) + direction * reach;
                    float ground = FinalAscentBuilder.TopOf(own, probe, 3f);
                    if (float.IsNaN(ground) || ground < top - 1.5f)
                    {
                        nearest = reach;
                    }
                }
            }

            drop = float.IsPositiveInfinity(nearest) ? "> 20 m" : nearest.ToString("F1") + " m";
        }

        Plugin.Log.LogInfo(Tag + " Builder: Nadir summit statue " + FinalAscentBuilder.Fmt(statue) + " stands " + distance.ToString("F1") + " m from the fire " +
            FinalAscentBuilder.Fmt(flame) + ", nearest drop " + drop + ".");
    }

    private static float WallAhead(ChainKind kind)
    {
        // Nadir walls reach from the Nadir camp to 4 past the walk end.
        if (kind == ChainKind.Nadir)
        {
            return FinalAscentChain.NadirWalkEnd.z + 4f - FinalAscentChain.NadirCamp.z;
        }

        // Fixed distances per slot ahead of the fire; unlisted slots get 40.
        switch (FinalAscentChain.Slot(kind))
        {
            case 0:
                return 44f;
            case 1:
                return 27f;
            case 2:
                return 64f;
            case 3:
                return 51f;
            default:
                return 40f;
        }
    }

    private static float WallBehind(ChainKind kind)
    {
        if (kind == ChainKind.Nadir)
        {
            return FinalAscentChain.NadirCamp.z - 389f;
        }

        switch (FinalAscentChain.Slot(kind))
        {
            case 0:
                return 150f;
            case 1:
                return 149f;
            case 2:
                return ShoreWallBehind;
            case 3:
                return 21f;
            default:
                return 30f;
        }
    }

    private static float WallAheadAt(List<ChainBlock> run, int i)
    {
        // Solo slots use their own distance unless it is NaN.
        float solo = FinalAscentChain.SoloAt(i) ? FinalAscentSolo.Of(run[i].Kind).WallAhead : float.NaN;
        return !float.IsNaN(solo) ? solo : WallAhead(run[i].Kind);
    }

    private static float WallBehindAt(List<ChainBlock> run, int i)
    {
        float solo = FinalAscentChain.SoloAt(i) ? FinalAscentSolo.WallBehindOf(FinalAscentChain.Instances[i]) : float.NaN;
        return !float.IsNaN(solo) ? solo : WallBehind(run[i].Kind);
    }

    /// <summary>
    ///     In chain mode the Peak follows the last camp.
    /// </summary>
    internal static bool PeakAtLastCamp
    {
        // True in a chain build when the last camp was stripped or the chain ends in a Nadir.
        get { return FinalAscentBuilder.ChainBuild && (StrippedCamp != null || FinalAscentChain.Last == ChainKind.Nadir); }
    }

    /// <summary>
    ///     Last camp strip: fire, luggage and statue off.
    /// </summary>
    private static void StripLastCamp(GameObject camp)
    {
        StrippedCamp = camp;
        int fires = 0;
        int stuff = 0;
        int statues = 0;

        // A fire directly on the camp root is snuffed instead of switched off.
        foreach (Campfire spot in camp.GetComponentsInChildren<Campfire>(true))
        {
            // A fire on the camp root cannot be switched off without the whole camp, so it is
            // snuffed.
            if (spot.gameObject == camp)
            {
                Plugin.Log.LogWarning("[FinalAscent] Builder: fire hangs directly on '" + camp.name + "' - spent instead of switched off.");
                FinalAscentSolo.Snuff(spot, camp);
                fires++;
                continue;
            }

            spot.gameObject.SetActive(false);
            fires++;
        }

        foreach (Luggage luggage in camp.GetComponentsInChildren<Luggage>(true))
        {
            luggage.gameObject.SetActive(false);
            stuff++;
        }

        foreach (RespawnChest chest in camp.GetComponentsInChildren<RespawnChest>(true))
        {
            (chest.transform.parent != null && chest.transform.parent != camp.transform ? chest.transform.parent : chest.transform).gameObject.SetActive(false);
            // The statue group, the chest's parent unless that is the camp, goes off.
            statues++;
        }

        Plugin.Log.LogInfo(Tag + " Builder: last camp '" + camp.name + "' without fire (" + fires + "), luggage (" + stuff + ") and statue (" + statues + ").");
    }

    /// <summary>
    ///     Notes the fog stop past the last camp and logs where the Peak title sits.
    /// </summary>
    internal static void NotePeakApproach(MountainProgressHandler progress)
    {
        CampFogZ = null;
        Vector3? camp = FireOf(StrippedCamp);
        if (camp == null && FinalAscentChain.Last == ChainKind.Nadir && !FinalAscentChain.LastDown)
        {
            // Without a stripped camp, a last Nadir not taken downward takes its camp from the
            // walk end of the last exit.
            camp = FinalAscentChain.ExitAt(FinalAscentChain.Run.Count - 1) - FinalAscentChain.NadirCamp + FinalAscentChain.NadirWalkEnd;
        }

        // Without a camp position or progress points the fog stop stays null.
        if (camp == null || progress?.progressPoints == null)
        {
            return;
        }

        // The fog stops 2 units past the camp in z.
        CampFogZ = camp.Value.z + 2f;
        string away = "?";
        // Every Peak point overwrites the text, so the last one in the list is logged.
        foreach (MountainProgressHandler.ProgressPoint point in progress.progressPoints)
        {
            if (point?.transform != null && point.biome == Biome.BiomeType.Peak)
            {
                away = FinalAscentBuilder.Fmt(point.transform.position);
            }
        }

        Plugin.Log.LogInfo(Tag + " Builder: fog ends past z " + CampFogZ.Value.ToString("F1") + " (last camp), PEAK title with the summit stinger at " + away + ".");
    }
}
