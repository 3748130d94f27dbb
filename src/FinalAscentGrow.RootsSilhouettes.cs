/*
 * Adds extra scaled-up copies of the climb tree's prefab around the place root, in a number set by
 * the chain's percent. Candidate spots come from a salted lattice. A spot must have floor in a
 * height band, a large enough scale, no crowding, clear trunk room, and a grounded footprint. Each
 * tree placed is recorded in the shared tally so later checks treat it as taken. Refusals are
 * counted by reason and logged when fewer are made than wanted.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;
using static TrueFinalAscent.FinalAscentChain;
using static TrueFinalAscent.FinalAscentBuilder;
using static TrueFinalAscent.FinalAscentDecor;

namespace TrueFinalAscent
{
    internal static partial class FinalAscentGrow
    {
        /// <summary>Extra Redwoods on the silhouette lattice around the climb, each
        /// candidate tested for floor, size, crowding, trunk room and grounding;
        /// a refused candidate moves on to the next lattice point.</summary>
        private static void RootsSilhouettes(GiantJob job, PropSpawner spawner, Transform climb,
            Vector3 vanillaScale, float height, float reach, float radius, List<Vector3> ring,
            Vector3 vanillaFoot, bool hasCamp, Vector3 camp, GiantTally tally)
        {
            ChainInstance place = job.Place;
            int want = SilhouetteCount(place.Percent);
            tally.SilhouettesWanted = want;
            GameObject prefab = PrefabOf(spawner, climb.name);
            // A wanted count with no matching prefab is logged, but zero wanted returns silently.
            if (want <= 0 || prefab == null)
            {
                if (want > 0)
                {
                    GiantLog(place, "giant silhouettes: no Big Redwood prefab on the spawner - none.");
                }
                return;
            }
            Transform root = place.Root.transform;
            Quaternion stand = climb.rotation;
            uint salt = GiantSalt(place, "silhouettes");
            int made = 0;
            int nofloor = 0, crowded = 0, blocked = 0, small = 0, ungrounded = 0;
            int slot = 0;
            // The loop ends when enough are made or the lattice runs out, so fewer than wanted is
            // possible.
            foreach (Vector2 at in SilhouetteLattice(salt))
            {
                if (made >= want)
                {
                    break;
                }
                // Slot counts every lattice point tried, including refused ones, so each point
                // keeps the same hashed rolls whatever happens to earlier points.
                slot++;
                RaycastHit mound;
                // A floor is accepted only if it is flat enough and lies between 170 and FloorHigh
                // above the root.
                if (!TerrainBelow(root.position + new Vector3(at.x, 0f, at.y),
                        root.position.y + FloorHigh + 60f,
                        root.position.y + 170f - 60f, null, out mound)
                    || mound.normal.y < RestOasisCapyLeast
                    || mound.point.y - root.position.y < 170f
                    || mound.point.y - root.position.y > FloorHigh)
                {
                    nofloor++;
                    continue;
                }
                float slotRoll = GiantHash01(salt, slot, 11);
                float factor = SilhouetteFactor(place.Percent, slotRoll);
                // With a camp, the factor is passed through ClimbFit with the camp height and flat
                // distance, and may come back below the 1.6 cut.
                if (hasCamp)
                {
                    factor = ClimbFit(factor, height, reach, mound.point.y, camp.y,
                        GiantFlat(camp - mound.point));
                }
                if (factor < 1.6f)
                {
                    small++;
                    continue;
                }
                // The crowding reach grows with the factor, so a 2x tree needs twice the clear
                // radius.
                if (Crowded(tally, mound.point, reach * factor, 0.75f, 0f))
                {
                    crowded++;
                    continue;
                }
                if (!TrunkClear(mound.point, height * factor, radius * factor * 1.1f, null))
                {
                    blocked++;
                    continue;
                }
                // The inverse yaw of the climb's rotation cancels its heading. Applied as lean *
                // stand, the new tree gets a hashed heading but keeps the climb's tilt.
                Quaternion lean = Quaternion.AngleAxis(360f * GiantHash01(salt, slot, 23), Vector3.up) * Quaternion.Inverse(Yaw(stand));
                List<Vector3> trunk = new List<Vector3>(ring.Count);
                foreach (Vector3 from in ring)
                {
                    // Each ring point keeps its offset from the climb's foot, turned and scaled
                    // onto the mound. At factor 2, a point 3 units from the foot lands 6 units
                    // from the mound point.
                    trunk.Add(mound.point + lean * (from - vanillaFoot) * factor);
                }
                if (!Grounded(trunk, height * factor, null, out float sinkC))
                {
                    ungrounded++;
                    continue;
                }
                GameObject mine = UnityEngine.Object.Instantiate(prefab,
                    mound.point - new Vector3(0f, sinkC, 0f), lean * stand, spawner.transform);
                mine.transform.localScale = vanillaScale * factor;
                // Pushes the new transform into physics so later raycasts and trunk checks in this
                // loop see this tree.
                Physics.SyncTransforms();
                made++;
                tally.Silhouettes++;
                tally.Marks.Add(new GiantMark { Spawner = spawner.GetInstanceID(), Base = mine.transform.position, Reach = reach * factor });
                GiantLog(place, $"giant silhouette {made}/{want} x" + factor.ToString("F2", CultureInfo.InvariantCulture)
                    + " at (" + G(mine.transform.position.x) + ", " + G(mine.transform.position.y) + ", " + G(mine.transform.position.z)
                    + ") height " + G(height * factor) + " sink " + G(sinkC));
            }
            tally.Refused += nofloor + crowded + blocked + small + ungrounded;
            if (made < want)
            {
                GiantLog(place, $"giant silhouettes {made}/{want}: refused no floor {nofloor}, too small {small}, crowded {crowded}, "
                    + $"trunk blocked {blocked}, not grounded {ungrounded}.");
            }
        }

        /// <summary>Yaw-only quaternion: tilt off.</summary>
        private static Quaternion Yaw(Quaternion q)
        {
            // Flattens the forward vector to keep only heading. A forward pointing nearly straight
            // up or down has no heading, so identity is returned.
            Vector3 f = q * Vector3.forward;
            f.y = 0f;
            return !(f.sqrMagnitude > 1e-8f) ? Quaternion.identity : Quaternion.LookRotation(f.normalized, Vector3.up);
        }

        private static GameObject PrefabOf(PropSpawner spawner, string cloneName)
        {
            // The override list is used only when the flag is set and the list exists; otherwise
            // the spawner's own props are searched.
            GameObject[] props = spawner.overrideProps && spawner.overridePropsList != null
                ? spawner.overridePropsList.gameObjects : spawner.props;
            if (props == null)
            {
                return null;
            }
            foreach (GameObject p in props)
            {
                // Instantiated objects carry the prefab name plus "(Clone)", so this finds the
                // prefab behind a spawned instance.
                if (p != null && p.name + "(Clone)" == cloneName)
                {
                    return p;
                }
            }
            return null;
        }
    }
}
