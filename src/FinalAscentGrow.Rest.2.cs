using System;
using System.Collections.Generic;
using System.Linq;
using Photon.Pun;
using PEAKLib.Items;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.SceneManagement;

namespace TrueFinalAscent;

internal static partial class FinalAscentGrow
{
    /// <summary>
    /// Everything the rest spot's decoration is placed from.
    /// </summary>
    internal sealed class RestDecorPlan
    {
        internal ChainInstance Place;
        internal Transform Holder;
        internal string Label;
        internal uint Seed;
        internal Vector3 Camp, Statue, Roof;
        internal float RoofRadius, RoofOut;
        internal Vector3 Beam;
        internal Bounds? Clear;
        internal bool Spring;
        internal Vector3 SpringAt;
        internal float Radius, Below, Above;
        /// <summary>
        /// Bags and Posts are readonly references, so they are filled in place rather than
        /// replaced.
        /// </summary>
        internal readonly List<Vector3> Bags = new(), Posts = new();
        internal RestLook Look;
        internal Material PoolRock;
        internal Func<float, float, float> GroundAt;
        internal RestIsland Island;
        internal bool Beamed = true;
        internal readonly List<Vector3> Avoid = new();
    }

    /// <summary>
    /// A figure's look: its height and the parts it is made of.
    /// </summary>
    internal sealed class RestLook
    {
        internal float Height;
        internal readonly List<RestLookPart> Parts = new();
    }

    /// <summary>
    /// A figure's bounds, its mesh renderers, its pedestal objects and its
    /// loose colliders.
    /// </summary>
    internal sealed class RestFigureParts
    {
        internal Bounds Box;
        internal readonly List<MeshRenderer> Figure = new();
        internal readonly List<GameObject> Pedestal = new();
        internal readonly List<Collider> Loose = new();
    }

    /// <summary>
    /// Pose of the oasis: where Dune, Pool and Capy stand, the extra Capys, and whether Prefab is
    /// used.
    /// </summary>
    private sealed class RestOasisPose
    {
        internal Vector3 Dune, Pool, Capy, CapyAt, WaterAt;
        internal bool Prefab;
        internal readonly List<Vector3> Capys = new();
    }

    private sealed partial class RestSpringPose { internal Vector3 Basin; }
}
