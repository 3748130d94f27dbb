/*
 * Keeps a list of AmbienceAudio objects that callers can add to directly, and that All refills
 * with every loaded instance, inactive ones included, whenever the active scene handle or
 * FinalAscentSegments.BuildGeneration differs from the last seed. Destroyed entries are pruned on
 * each Add and All. All returns the live list itself, not a copy.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace TrueFinalAscent
{
    // Registry of the ambience audio sources; reseeded from the scene whenever the scene or the build changes.
    internal static class FinalAscentAmbienceShelf
    {
        private static readonly List<AmbienceAudio> Items = new List<AmbienceAudio>(4);
        /// <summary>
        /// Unity's overloaded == treats destroyed objects as null, so this also drops sources whose
        /// objects were destroyed.
        /// </summary>
        private static readonly Predicate<AmbienceAudio> Gone = one => one == null;
        /// <summary>
        /// These start values act as never-seeded markers, so the first All call scans the scene.
        /// </summary>
        private static int _seededScene = int.MinValue;
        private static int _seededBuild = -1;

        internal static void Add(AmbienceAudio one)
        {
            Items.RemoveAll(Gone);
            if (one != null && !Items.Contains(one))
                Items.Add(one);
        }

        internal static List<AmbienceAudio> All()
        {
            int scene = SceneManager.GetActiveScene().handle;
            int build = FinalAscentSegments.BuildGeneration;
            if (scene != _seededScene || build != _seededBuild)
            {
                _seededScene = scene;
                _seededBuild = build;
                foreach (AmbienceAudio one in UnityEngine.Object.FindObjectsByType<AmbienceAudio>(FindObjectsInactive.Include, FindObjectsSortMode.None))
                    Add(one);
            }

            Items.RemoveAll(Gone);
            return Items;
        }
    }
}
