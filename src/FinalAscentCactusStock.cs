/*
 * Holds one FinalAscentDiskStock for the Kaktusregen family and passes its readiness, templates,
 * outlines and Warm and Tick calls through as static members. The stock reads cactus records with
 * ReadCacti and is given Dress as its Before hook, which adds components to a template object
 * according to its record.
 */
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace TrueFinalAscent
{
    // Kaktusregen's stock of cactus templates, read from disk and dressed
    // with their colliders and behaviours.
    internal static class FinalAscentCactusStock
    {
        /// <summary>
        /// Built once when the class is first used; every static member below forwards to this one
        /// instance.
        /// </summary>
        private static readonly FinalAscentDiskStock Stock = new FinalAscentDiskStock(new FinalAscentDiskStock.Family
        {
            Label = "Kaktusregen",
            What = "Kakteen",
            Empty = "no Mesa cactus in sharedassets4",
            Fallback = " - no cacti will grow.",
            Attic = "FA_CactusStock",
            Read = FinalAscentShroomTreeData.ReadCacti,
            Before = Dress,
        });
        internal static bool Ready { get { return Stock.Ready; } }
        internal static bool Failed { get { return Stock.Failed; } }
        internal static List<GameObject> Templates { get { return Stock.Templates; } }
        internal static FinalAscentShroomTreeData.Outline OutlineOf(GameObject template) { return Stock.OutlineOf(template); }
        internal static void Warm() { Stock.Warm(); }
        internal static void Tick() { Stock.Tick(); }

        /// <summary>
        /// Adds a sphere collider, a standable CollisionModifier with effects off, and a
        /// StickyCactus only where the record's flags ask for them, so a record with no flags set
        /// gets nothing added.
        /// </summary>
        private static void Dress(FinalAscentShroomTreeData.Go d, GameObject go, string rootName)
        {
            if (d.Sphere)
            {
                SphereCollider sphere = go.AddComponent<SphereCollider>();
                sphere.radius = d.SphereRadius;
                sphere.center = new Vector3(d.SphereCenter[0], d.SphereCenter[1], d.SphereCenter[2]);
                sphere.isTrigger = d.SphereTrigger;
                sphere.enabled = d.SphereEnabled;
            }

            if (d.Bouncer)
            {
                CollisionModifier modifier = go.AddComponent<CollisionModifier>();
                modifier.applyEffects = false;
                modifier.standable = true;
            }

            if (d.Sticky) go.AddComponent<StickyCactus>();
        }
    }
}
