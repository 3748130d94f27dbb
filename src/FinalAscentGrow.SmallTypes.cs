/*
 * Adjusts props around rest areas and moves a few objects every frame. PropSpawnerMod subclasses
 * change a spawned object after it is placed: they stand a statue by its RespawnChest, repaint a
 * pool with a rock material, sink it, or put out its campfire. The two constraints turn a
 * placement down near a rest area's Centre and report each refusal through
 * FinalAscentGrow.RestRefuse. Small MonoBehaviours move their object each frame to follow a river
 * height, the observed character's height or the camera's z. Two Harmony postfixes pass spawner
 * and heightmap results to FinalAscentGrow only while FinalAscent.Active is true.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using HarmonyLib;
using Photon.Pun;
using UnityEngine;
using UnityEngine.Rendering;

namespace TrueFinalAscent {
    /// <summary>
    /// Acts only on spawned objects with a RespawnChest somewhere below them, inactive ones
    /// included. It passes that chest and its statue holder to RestStand together with the Plan.
    /// </summary>
    [Serializable]
    internal sealed class FinalAscentRestStand : PropSpawnerMod {
        public FinalAscentGrow.RestDecorPlan Plan;

        /// <summary>
        /// Static, so one exception turns the stand off for every instance of this mod, not only
        /// the one that threw.
        /// </summary>
        private static bool _failed;

        public override void ModifyObject(GameObject spawned, PropSpawner.SpawnData spawnData) {
            // Nothing happens without a Plan that has a Holder, so an unset Plan skips the step
            // quietly.
            if (_failed || Plan == null || Plan.Holder == null || spawned == null) return;
            try {
                RespawnChest chest = spawned.GetComponentInChildren<RespawnChest>(true);
                if (chest != null) FinalAscentGrow.RestStand(Plan, chest, FinalAscentGrow.RestStatueHolder(chest), null);
            } catch (Exception e) {
                _failed = true;
                Plugin.Log.LogWarning("[FinalAscent] Rest statue stand at the spawn failed and stays off: " + e.Message);
            }
        }
    }

    [Serializable]
    internal sealed class FinalAscentRestPoolLook : PropSpawnerMod {
        public Material Rock;

        /// <summary>
        /// Static and set on the first exception, so pool painting stops for all later spawns.
        /// </summary>
        private static bool _failed;

        public override void ModifyObject(GameObject spawned, PropSpawner.SpawnData spawnData) {
            if (_failed || spawned == null || Rock == null) return;
            try {
                FinalAscentGrow.RestPaintPool(spawned.transform, Rock);
            } catch (Exception e) {
                _failed = true;
                Plugin.Log.LogWarning("[FinalAscent] Rest pool look at the spawn failed and stays off (after generation it runs again): " + e.Message);
            }
        }
    }

    [Serializable]
    internal sealed class FinalAscentRestSink : PropSpawnerMod {
        public float Depth;

        public override void ModifyObject(GameObject spawned, PropSpawner.SpawnData spawnData) {
            // Moves the object in world space after placement. A Depth of 0 leaves it where it is,
            // and a negative Depth lifts it.
            if (spawned != null) spawned.transform.position += Vector3.down * Depth;
        }
    }

    [Serializable]
    internal sealed class FinalAscentRestCold : PropSpawnerMod {
        public override void ModifyObject(GameObject spawned, PropSpawner.SpawnData spawnData) {
            // Looks through inactive children too. Spawns with no Campfire are left as they are.
            Campfire fire = spawned != null ? spawned.GetComponentInChildren<Campfire>(true) : null;
            if (fire != null) FinalAscentRestGrill.Cold(fire);
        }
    }

    /// <summary>
    /// Runs after spawning, so it checks the object's real transform. A true result keeps the prop
    /// and false rejects it.
    /// </summary>
    [Serializable]
    internal sealed class FinalAscentRestKeepOut : PropSpawnerConstraintPost {
        public Transform Centre;
        public Bounds Top;
        public float Radius;
        public float Above;
        public bool Floor;
        /// <summary>
        /// Passed to RestRefuse unchanged, so the default of -1 reaches it when no place was
        /// assigned.
        /// </summary>
        public int Place = -1;

        /// <summary>
        /// Shared by all instances. After one failure every later prop is accepted.
        /// </summary>
        private static bool _failed;

        public override bool CheckConstraint(GameObject spawned, PropSpawner.SpawnData spawnData) {
            if (_failed || Centre == null || spawned == null) return true;
            bool fits;
            try {
                Vector3 local = Centre.InverseTransformPoint(spawned.transform.position);
                // Cheap horizontal pre-test in Centre's local space that compares squared lengths
                // to avoid a square root. For example, Radius 10 and Top extents (3,4,0) with
                // magnitude 5 give reach 70, so a prop at local (50,?,60) has 6100 > 4900 and is
                // kept without calling RestIntrudes.
                float reach = Mathf.Max(Radius, Top.extents.magnitude) + 60f;
                // The result depends only on whether RestIntrudes returns true. Because fits is
                // overwritten in both branches, the out value never reaches the caller.
                if (local.x * local.x + local.z * local.z > reach * reach || !FinalAscentGrow.RestIntrudes(spawned.transform, Centre.worldToLocalMatrix, Top, Radius, Above, Floor, out fits)) {
                    fits = true;
                } else {
                    // This constraint reports code 2 to RestRefuse, while FinalAscentRestKeepOff
                    // reports 0.
                    FinalAscentGrow.RestRefuse(Place, 2);
                    fits = false;
                }
            } catch (Exception e) {
                // An exception accepts this prop as well and disables the check from then on.
                _failed = true;
                Plugin.Log.LogWarning("[FinalAscent] Rest keep-out failed and stays off, props stand unchecked - " + e.GetType().Name + ": " + e.Message);
                fits = true;
            }
            return fits;
        }
    }

    /// <summary>
    /// Runs before spawning and tests only the planned position spawnData.pos. It returns false,
    /// meaning refuse, when that point is held.
    /// </summary>
    [Serializable]
    internal sealed class FinalAscentRestKeepOff : PropSpawnerConstraint {
        public Transform Centre;
        public float Radius;
        public float Below;
        public float Above;
        public bool Box;
        public Vector3 Min;
        public Vector3 Max;
        public int Place = -1;

        public override bool CheckConstraint(PropSpawner.SpawnData spawnData) {
            if (Centre == null || spawnData == null) return true;
            bool held;
            if (Box) {
                // Box mode works in Centre's local space, so Centre's rotation and scale shape the
                // box. All six bounds are inclusive.
                Vector3 local = Centre.InverseTransformPoint(spawnData.pos);
                held = local.x >= Min.x && local.x <= Max.x && local.y >= Min.y && local.y <= Max.y && local.z >= Min.z && local.z <= Max.z;
            } else {
                // The other mode tests the world-space point against Centre's world position, with
                // Radius, Below and Above passed to FinalAscentRestPause.Inside.
                held = FinalAscentRestPause.Inside(Centre.position, Radius, Below, Above, spawnData.pos);
            }
            if (held) FinalAscentGrow.RestRefuse(Place, 0);
            return !held;
        }
    }

    /// <summary>
    /// Keeps only the local y in step with the river and never touches x or z.
    /// </summary>
    internal sealed class FinalAscentLavaFollow : MonoBehaviour {
        private Transform _river;
        private float _low;

        /// <summary>
        /// Must be called before the first LateUpdate has any use. Until then _river is null and
        /// the height stays at the default 0.
        /// </summary>
        internal void Hold(Transform river, float low) {
            _river = river;
            _low = low;
        }

        private void LateUpdate() {
            // Until FinalAscentBuilder.Done is true, or if the river has been destroyed, the
            // object rests at _low.
            float height = _river != null && FinalAscentBuilder.Done ? _river.localPosition.y : _low;
            Vector3 local = transform.localPosition;
            // Writes only on change, which avoids marking the transform dirty every frame.
            if (local.y != height) transform.localPosition = new Vector3(local.x, height, local.z);
        }
    }

    /// <summary>
    /// Home is read in the parent's local space when a parent exists and as a world point when
    /// there is none.
    /// </summary>
    internal sealed class FinalAscentCitadelReach : MonoBehaviour {
        internal Vector3 Home;
        internal float Rise;

        private void Update() {
            Character observed = Character.observedCharacter;
            if (observed == null) return;
            Transform parent = transform.parent;
            Vector3 home = parent != null ? parent.TransformPoint(Home) : Home;
            // Tracks the observed character's height inside a band. With home.y 100 and Rise 50, a
            // character at 130 gives 130, one at 200 gives 150 and one at 80 gives 100.
            float height = Mathf.Clamp(observed.Center.y, home.y, home.y + Rise);
            transform.position = new Vector3(home.x, height, home.z);
        }
    }

    [HarmonyPatch(typeof(PropSpawner), "TryToSpawn")]
    internal static class FinalAscentGiantPlaced {
        /// <summary>
        /// Forwards only placements that TryToSpawn reported as done, passing the spawner's count
        /// argument as it was given.
        /// </summary>
        private static void Postfix(PropSpawner __instance, int currentSpawnCount, bool __result) {
            if (__result && FinalAscent.Active) FinalAscentGrow.GiantPlaced(__instance, currentSpawnCount);
        }
    }

    [HarmonyPatch(typeof(HeightmapMesh), "Generate")]
    internal static class FinalAscentGloomFloorUv {
        /// <summary>
        /// Acts only on heightmap meshes that carry a SwampMeshGen on the same GameObject. It
        /// passes the two dimensions of the height grid, first rows and then columns.
        /// </summary>
        private static void Postfix(HeightmapMesh __instance, float[,] heights) {
            if (!FinalAscent.Active || heights == null || __instance == null) return;
            SwampMeshGen swamp = __instance.GetComponent<SwampMeshGen>();
            if (swamp == null) return;
            FinalAscentGrow.GloomFloorLaid(swamp, __instance, heights.GetLength(0), heights.GetLength(1));
        }
    }

    /// <summary>
    /// Slides along world z only, keeping x and y at the parent-relative Home.
    /// </summary>
    internal sealed class FinalAscentGloomBedFollow : MonoBehaviour {
        internal float Reach;
        internal Vector3 Home;

        private void LateUpdate() {
            Transform parent = transform.parent;
            if (parent == null || MainCamera.instance == null) return;
            Vector3 home = parent.TransformPoint(Home);
            // With home.z 20 and Reach 100, a camera at z 50 gives 50, one at z -10 gives 20 and
            // one at z 300 gives 120.
            float z = Mathf.Clamp(MainCamera.instance.transform.position.z, home.z, home.z + Reach);
            Vector3 target = new Vector3(home.x, home.y, z);
            if (target != transform.position) transform.position = target;
        }
    }

    /// <summary>
    /// Uses the parent's world position as home and has no offset of its own. Without a parent or
    /// an observed character it does nothing.
    /// </summary>
    internal sealed class FinalAscentKilnReach : MonoBehaviour {
        internal float Rise;

        private void Update() {
            Character observed = Character.observedCharacter;
            Transform parent = transform.parent;
            if (observed == null || parent == null) return;
            Vector3 home = parent.position;
            transform.position = new Vector3(home.x, Mathf.Clamp(observed.Center.y, home.y, home.y + Rise), home.z);
        }
    }

    internal static partial class FinalAscentGrow {
        /// <summary>
        /// Enum values are implicit integers from 0 in declaration order, so reordering members
        /// changes any stored or compared number. The same holds for the other enums below.
        /// </summary>
        internal enum AlpineBand {
            Below,
            StraddleLow,
            Inside,
            StraddleHigh,
            Above,
            Both,
        }

        internal enum AlpineSide {
            Below,
            Straddle,
            Above,
        }

        internal struct BandTile {
            internal int Index;
            internal float Shift;
            internal float Min;
            internal float Max;
            internal int Count;
        }

        internal struct CitadelFeatureSlot {
            internal int Slice;
            internal float Base;
            internal int Turn;
        }

        internal struct CitadelRingSlot {
            internal int Course;
            internal float Base;
            internal float Pick;
            internal float Cut;
        }

        internal struct CutPoint {
            internal Vector3 P;
            internal Vector3 N;
            internal Color C;
            internal Vector2 U;
        }

        internal enum ForestRole {
            Foot,
            Top,
            Body,
            Big,
        }

        /// <summary>
        /// Private, so only FinalAscentGrow's own members can create or read these marks.
        /// </summary>
        private struct GiantMark {
            internal int Spawner;
            internal Vector3 Base;
            internal float Reach;
        }

        private enum GiantRole {
            Roots,
            Tropics,
            Gloom,
        }

        internal struct HullAdd {
            internal int A;
            internal int B;
            internal int C;
            internal float U;
            internal Vector3 Point;
        }

        internal struct HullTee {
            internal int Part;
            internal int Sub;
            internal int Tri;
            internal int Edge;
            internal float U;
            internal Vector3 Point;
        }

        internal struct KilnRidge {
            internal float Angle;
            internal bool Gully;
            internal float Amp;
            internal float Half;
            internal float Start;
            internal float End;
            internal float Ramp;
            internal float Drift;
            internal float Wave;
            internal uint Seed;
        }

        internal struct KilnRockSpot {
            internal Vector3 At;
            internal Vector3 Normal;
            internal float Yaw;
            internal uint Pick;
            internal bool Lava;
        }

        internal struct LineTile {
            internal int Index;
            internal float Shift;
            internal float Share;
            internal int Count;
        }

        internal enum MesaRole {
            Foot,
            Top,
            Statue,
            Stack,
            Split,
        }

        internal struct NadirPiece {
            internal Vector3 Shift;
            internal float Height;
            internal int Count;
        }

        internal struct RestClump {
            internal Vector3 Bottom;
            internal float Size;
            internal int Yaw;
        }

        internal struct RestLinkAnchor {
            internal float X;
            internal float Z;
            internal float Top;
            internal float Half;
            internal float Cx;
            internal float Cz;
            internal float R;
            internal float Low;
            internal float Pull;
            internal Vector3 Up;
            internal int Id;
        }

        internal struct RestLookPart {
            internal Mesh Mesh;
            internal Material[] Look;
            internal Matrix4x4 Rel;
        }

        internal struct ShelfPick {
            internal float Height;
            internal float Angle;
            internal int Scale;
        }

        internal enum ShoreAction {
            None,
            Foot,
            Statue,
            Top,
            Window,
            Band,
            Split,
        }

        internal enum ShoreClass {
            Statue,
            Top,
            Body,
            Foot,
        }

        internal struct SquashSplit {
            internal bool Foot;
            internal int Original;
            internal int Band;
            internal float BandShift;
            internal float BandMin;
            internal float BandMax;
            internal int Top;
            internal float TopMin;
        }

        internal enum StackExtent {
            None,
            AreaY,
            LineHeight,
        }
    }
}
