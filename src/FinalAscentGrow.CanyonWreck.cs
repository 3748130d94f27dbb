/*
 * Builds the canyon set pieces of a shore-flat segment and a spring's decorative meshes.
 * FlatCanyonWreck copies one part of the parked start-camp wreck onto a planned ledge, finds its
 * cabin floor by raycast and sets a kinematic oxygen tank spawner there. FlatCanyonBladders places
 * kelp stalks and bladders and records their transforms and rest poses in a shared CanyonOxyBuilt.
 * FlatCanyonBag sets up a prop spawner from RestSupply. The canyon builders return a readable
 * status line and most fold what they place into the running print value through Print.
 * FlatBladderMesh caches its sphere in _flatBladderMesh. FlatSpringMound creates CanyonSpringRim,
 * which FlatSpringFloorGlow then reads, so a glow built before any mound gets a null material.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;

namespace TrueFinalAscent
{
    internal static partial class FinalAscentGrow
    {
        /// <summary>
        /// Returns false, leaving print unchanged, when RestSupply yields no spawner. Otherwise the
        /// spawner faces the horizontal part of way (y is zeroed) and gets a 3.2 ray, layer type 2
        /// and a single FinalAscentRestBand from -1.75 to -0.65. Its post-constraints are emptied,
        /// and it is folded into print by its name and offset from o. A non-null prefab becomes its
        /// only prop.
        /// </summary>
        private static bool FlatCanyonBag(ChainInstance place, PropSpawner source, UnityEngine.Transform holder, UnityEngine.Vector3 at, UnityEngine.Vector3 way, string suffix, UnityEngine.GameObject prefab, UnityEngine.Vector3 o, ref uint print)
        {
            PropSpawner propSpawner = FinalAscentGrow.RestSupply(place, source, holder, at, new UnityEngine.Vector3(way.x, 0f, way.z), suffix, 0.6f);
            bool result;
            if (propSpawner == null)
            {
                result = false;
            }
            else
            {
                // The spawner is lifted 1.2 above at, then snapped with NadirRound16. Move is
                // given the offset from the current position, not the target itself.
                UnityEngine.Vector3 vector = FinalAscentGrow.NadirRound16(at + UnityEngine.Vector3.up * 1.2f);
                FinalAscentGrow.Move(place, propSpawner.transform, vector - propSpawner.transform.position, false);
                propSpawner.rayLength = 3.2f;
                propSpawner.layerType = (HelperFunctions.LayerType)2;
                propSpawner.constraints = new List<PropSpawnerConstraint>
                {
                    new FinalAscentRestBand
                    {
                        Low = -1.75f,
                        High = -0.65000004f
                    }
                };
                propSpawner.postConstraints = new List<PropSpawnerConstraintPost>();
                // With a null prefab the spawner keeps whatever props and overrideProps RestSupply
                // gave it.
                if (prefab != null)
                {
                    propSpawner.overrideProps = false;
                    propSpawner.props = new GameObject[] { prefab };
                }
                print = FinalAscentGrow.Print(new object[]
                {
                    print,
                    propSpawner.name,
                    vector - o
                });
                result = true;
            }
            return result;
        }

        /// <summary>
        /// Returns a status sentence either way. It stops early when the plan has no wreck, when no
        /// parked wreck exists, when the named part is missing, or when the copy has no mesh
        /// bounds. On success it sets built.Wreck and WreckAt. Tank and TankAt are set only when
        /// FinalAscentOxygen.Template exists.
        /// </summary>
        private static string FlatCanyonWreck(ChainInstance place, FinalAscentShoreFlat.Layout plan, UnityEngine.Vector3 o, UnityEngine.Transform segment, UnityEngine.Transform loot, FinalAscentGrow.CanyonOxyBuilt built, ref uint print)
        {
            FinalAscentShoreFlat.CanyonWreck wreck = plan.Canyon.Wreck;
            UnityEngine.Transform wreck2 = FinalAscentStartCamp.Wreck;
            string result;
            if (wreck == null)
            {
                result = "no wreck planned";
            }
            else
            {
                if (!(wreck2 == null))
                {
                    // wreck.Part indexes WreckParts to name the child of the parked wreck that is
                    // copied. Transform.Find with a plain name looks only at direct children.
                    UnityEngine.Transform transform = wreck2.Find(FinalAscentShoreFlat.WreckParts[wreck.Part]);
                    if (transform == null)
                    {
                        result = "wreck part '" + FinalAscentShoreFlat.WreckParts[wreck.Part] + "' missing - no canyon wreck, no tank";
                    }
                    else
                    {
                        // The holder stays inactive while the copy is posed and measured. It is
                        // switched on only once the final position is set.
                        UnityEngine.GameObject gameObject = new UnityEngine.GameObject("TFA_ShoreFlatCanyonWreck");
                        gameObject.SetActive(false);
                        gameObject.transform.SetParent(segment, false);
                        gameObject.transform.SetAsLastSibling();
                        UnityEngine.GameObject gameObject2 = FinalAscentSummitScree.Copy(transform.gameObject, gameObject.transform, "TFA_CanyonWreck");
                        // For a part that is not whole, every child of the copy is removed. The
                        // loop runs backwards because DestroyImmediate shortens the child list at
                        // once.
                        if (!FinalAscentShoreFlat.WreckWhole(wreck.Part))
                        {
                            for (int i = gameObject2.transform.childCount - 1; i >= 0; i--)
                            {
                                UnityEngine.Object.DestroyImmediate(gameObject2.transform.GetChild(i).gameObject);
                            }
                        }
                        // Yaw turns about world up. Lean tilts about a horizontal axis, which is
                        // forward turned LeanAxis degrees about up.
                        UnityEngine.Quaternion quaternion = UnityEngine.Quaternion.AngleAxis(wreck.Yaw, UnityEngine.Vector3.up);
                        UnityEngine.Quaternion quaternion2 = UnityEngine.Quaternion.AngleAxis(wreck.Lean, UnityEngine.Quaternion.AngleAxis(wreck.LeanAxis, UnityEngine.Vector3.up) * UnityEngine.Vector3.forward);
                        // The part keeps its pose relative to the parked wreck's root, is then
                        // yawed, and lean is applied last in world space.
                        gameObject2.transform.rotation = quaternion2 * quaternion * (UnityEngine.Quaternion.Inverse(wreck2.rotation) * transform.rotation);
                        // The copy's world scale should be the part's world scale times
                        // wreck.Scale. Dividing per axis by the holder's world scale turns that
                        // into a local scale. For example, part scale (2,2,2), Scale 1.5 and
                        // holder scale (1,1,1) give localScale (3,3,3).
                        UnityEngine.Vector3 lossyScale = transform.lossyScale * wreck.Scale;
                        UnityEngine.Vector3 lossyScale2 = gameObject.transform.lossyScale;
                        gameObject2.transform.localScale = new UnityEngine.Vector3(lossyScale.x / lossyScale2.x, lossyScale.y / lossyScale2.y, lossyScale.z / lossyScale2.z);
                        // This is a provisional position, so the first bounds are measured near
                        // the planned spot.
                        gameObject2.transform.position = o + wreck.At;
                        UnityEngine.Bounds bounds;
                        // When FlatBounds finds nothing, the whole holder, copy included, is
                        // destroyed, and nothing is recorded in built.
                        if (!FinalAscentGrow.FlatBounds(gameObject2, out bounds))
                        {
                            UnityEngine.Object.DestroyImmediate(gameObject);
                            result = "wreck part without a mesh - no canyon wreck, no tank";
                        }
                        else
                        {
                            // This is the world height of the planned ledge's top.
                            float num = o.y + plan.Canyon.Ledges[wreck.Ledge].Top;
                            // The offset centres the bounds over o+At in x and z. It also drops
                            // the bounds' bottom to 8% of the height below the ledge top, so the
                            // hull sinks in a little. For example, size.y 5, min.y 10 and ledge
                            // top 12 give dy = 12 - 0.4 - 10 = 1.6, so the bottom ends at 11.6.
                            UnityEngine.Vector3 a = new UnityEngine.Vector3(o.x + wreck.At.x - bounds.center.x, num - 0.08f * bounds.size.y - bounds.min.y, o.z + wreck.At.z - bounds.center.z);
                            gameObject2.transform.position = FinalAscentGrow.NadirRound16(gameObject2.transform.position + a);
                            gameObject.SetActive(true);
                            // Bounds are measured again after the move, so WreckAt and the
                            // reported size describe the final pose.
                            FinalAscentGrow.FlatBounds(gameObject2, out bounds);
                            built.Wreck = true;
                            built.WreckAt = bounds.center;
                            print = FinalAscentGrow.Print(new object[]
                            {
                                print,
                                gameObject2.name,
                                gameObject2.transform.position,
                                wreck.Part
                            });
                            // This pushes the new transforms to the physics scene, so the collider
                            // raycasts below hit the copy where it now stands.
                            UnityEngine.Physics.SyncTransforms();
                            // The cabin point is a local point from FlatWreckCabin, with the part
                            // index clamped into the table, taken into world space.
                            UnityEngine.Vector3 vector = gameObject2.transform.TransformPoint(FinalAscentGrow.FlatWreckCabin[UnityEngine.Mathf.Clamp(wreck.Part, 0, FinalAscentGrow.FlatWreckCabin.Length - 1)]);
                            // Fallbacks if no collider is hit: a floor 1.5 below the cabin point
                            // with a straight-up normal.
                            float num2 = vector.y - 1.5f;
                            UnityEngine.Vector3 vector2 = UnityEngine.Vector3.up;
                            string text = "no hull floor hit";
                            UnityEngine.Collider[] componentsInChildren = gameObject2.GetComponentsInChildren<UnityEngine.Collider>(true);
                            // Backface hits are switched on only for the probe. The finally block
                            // restores the previous global setting even if the loop throws.
                            bool queriesHitBackfaces = UnityEngine.Physics.queriesHitBackfaces;
                            UnityEngine.Physics.queriesHitBackfaces = true;
                            try
                            {
                                float num3 = float.PositiveInfinity;
                                UnityEngine.Collider hitCollider = null;
                                foreach (UnityEngine.Collider collider in componentsInChildren)
                                {
                                    UnityEngine.RaycastHit raycastHit;
                                    // Each enabled, non-trigger collider in the copy, inactive
                                    // ones included, is probed straight down from the cabin point
                                    // for up to 6. Only the nearest hit is kept. Its normal is
                                    // flipped to point upward, so the tank's orientation always
                                    // comes from the upper side of the floor.
                                    if (collider != null && collider.enabled && !collider.isTrigger && collider.Raycast(new UnityEngine.Ray(vector, UnityEngine.Vector3.down), out raycastHit, 6f) && raycastHit.distance < num3)
                                    {
                                        num3 = raycastHit.distance;
                                        hitCollider = collider;
                                        vector2 = ((raycastHit.normal.y < 0f) ? (-raycastHit.normal) : raycastHit.normal);
                                    }
                                }
                                if (hitCollider != null)
                                {
                                    // The floor height is the cabin point's height minus the
                                    // nearest hit distance.
                                    num2 = vector.y - num3;
                                    text = string.Format(CultureInfo.InvariantCulture, "cabin floor on '{0}' {1:0.##} under the aisle", hitCollider.name, num3);
                                }
                                // The tank never rests below the ledge top. For example, a hit
                                // floor at 9.8 under a ledge at 10 is raised to 10, and the normal
                                // resets to up.
                                if (num > num2)
                                {
                                    num2 = num;
                                    vector2 = UnityEngine.Vector3.up;
                                    text += ", the ledge over it";
                                }
                            }
                            finally
                            {
                                UnityEngine.Physics.queriesHitBackfaces = queriesHitBackfaces;
                            }
                            // These stay at zero and the default message when there is no tank
                            // template.
                            UnityEngine.Vector3 vector3 = UnityEngine.Vector3.zero;
                            string arg = "no oxygen tank template - no tank";
                            GameObject template = FinalAscentOxygen.Template;
                            if (template != null)
                            {
                                UnityEngine.GameObject gameObject3 = new UnityEngine.GameObject("FA_CanyonWreckTank");
                                gameObject3.transform.SetParent(loot, false);
                                // The tank's up hint is the wreck's up axis after a per-part turn
                                // about its forward axis from FlatWreckTankTurn, with a clamped
                                // index. It is then flattened onto the floor plane.
                                UnityEngine.Vector3 rotation = gameObject2.transform.rotation * UnityEngine.Quaternion.AngleAxis(FinalAscentGrow.FlatWreckTankTurn[UnityEngine.Mathf.Clamp(wreck.Part, 0, FinalAscentGrow.FlatWreckTankTurn.Length - 1)], UnityEngine.Vector3.forward) * UnityEngine.Vector3.up;
                                UnityEngine.Vector3 vector4 = UnityEngine.Vector3.ProjectOnPlane(rotation, vector2).normalized;
                                // LookRotation points the tank's forward along the floor normal
                                // and its up along the flattened hint.
                                UnityEngine.Quaternion quaternion3 = UnityEngine.Quaternion.LookRotation(vector2, vector4);
                                // FlatTankRest gives the lift that puts the tank's lowest mesh
                                // corner on the floor for this rotation. The +0.04 - 0.1 leaves it
                                // 0.06 below that contact height.
                                vector3 = FinalAscentGrow.NadirRound16(new UnityEngine.Vector3(vector.x, num2, vector.z) + UnityEngine.Vector3.up * (FinalAscentGrow.FlatTankRest(template, quaternion3) + 0.04f - 0.1f));
                                gameObject3.transform.SetPositionAndRotation(vector3, quaternion3);
                                // The spawner is kinematic and is handed to Camp0Gate. The tank is
                                // spawned through this component, not placed as an instance here.
                                SingleItemSpawner singleItemSpawner = gameObject3.AddComponent<SingleItemSpawner>();
                                singleItemSpawner.prefab = template;
                                singleItemSpawner.isKinematic = true;
                                FinalAscentStartCamp.Camp0Gate(singleItemSpawner);
                                built.Tank = true;
                                built.TankAt = vector3;
                                arg = string.Concat(new string[]
                                {
                                    "oxygen tank spawner '",
                                    template.name,
                                    "' at ",
                                    FinalAscentBuilder.Fmt(vector3 - o)
                                });
                                print = FinalAscentGrow.Print(new object[]
                                {
                                    print,
                                    gameObject3.name,
                                    vector3 - o
                                });
                            }
                            // The message reports the part name, whether the wall is near (Wall 0)
                            // or far, the root offset from o, the final bounds size and the lean.
                            // It ends with the floor text and the tank text.
                            result = string.Format(CultureInfo.InvariantCulture, "wreck '{0}' on the {1} wall's ledge at {2} (root), {3:0.#} x {4:0.#} x {5:0.#} u, lean {6:0}; {7}; {8}", new object[]
                            {
                                FinalAscentNames.Plain(transform.name),
                                (wreck.Wall == 0) ? "near" : "far",
                                FinalAscentBuilder.Fmt(gameObject2.transform.position - o),
                                bounds.size.x,
                                bounds.size.y,
                                bounds.size.z,
                                wreck.Lean,
                                text,
                                arg
                            });
                        }
                    }
                }
                else
                {
                    result = "no parked wreck to copy - no canyon wreck, no tank";
                }
            }
            return result;
        }

        /// <summary>
        /// Returns how far the prefab's lowest mesh point lies below its root once rotated by turn.
        /// For example, a lowest rotated corner at y -0.2 gives 0.2. It uses the eight corners of
        /// each mesh's local bounds, not its vertices. When no mesh qualifies, the lift is 0.15.
        /// </summary>
        private static float FlatTankRest(UnityEngine.GameObject prefab, UnityEngine.Quaternion turn)
        {
            UnityEngine.Transform prefab2 = prefab.transform;
            float num = float.PositiveInfinity;
            foreach (UnityEngine.MeshFilter meshFilter in prefab.GetComponentsInChildren<UnityEngine.MeshFilter>(true))
            {
                bool flag = false;
                UnityEngine.Transform transform = meshFilter.transform;
                // A mesh is skipped if it or any ancestor below the root has a name starting with
                // "Hand". The root's own name is not checked.
                while (transform != null && transform != prefab2)
                {
                    flag |= transform.name.StartsWith("Hand", StringComparison.Ordinal);
                    transform = transform.parent;
                }
                if (!flag && !(meshFilter.sharedMesh == null))
                {
                    UnityEngine.Bounds bounds = meshFilter.sharedMesh.bounds;
                    for (int i = 0; i < 8; i++)
                    {
                        // The bits of i choose the sign per axis: bit 0 for x, bit 1 for y, bit 2
                        // for z. For example, i = 5 gives corner (+x, -y, +z).
                        UnityEngine.Vector3 point = bounds.center + UnityEngine.Vector3.Scale(bounds.extents, new UnityEngine.Vector3(((i & 1) == 0) ? (-1) : 1, ((i & 2) == 0) ? (-1) : 1, ((i & 4) == 0) ? -1 : 1));
                        // The corner goes to world space, then back into the root's frame with
                        // position and rotation removed, while world scale stays in. turn can then
                        // be applied as if the root were unrotated.
                        UnityEngine.Vector3 point2 = UnityEngine.Quaternion.Inverse(prefab2.rotation) * (meshFilter.transform.TransformPoint(point) - prefab2.position);
                        num = UnityEngine.Mathf.Min(num, (turn * point2).y);
                    }
                }
            }
            float result;
            if (float.IsInfinity(num))
            {
                result = 0.15f;
            }
            else
            {
                result = -num;
            }
            return result;
        }

        /// <summary>
        /// CanyonBladderPlan fills the stalk and bladder lists from the canyon plan. When it gives
        /// no stalks, nothing is built and built is left untouched, whatever the bladder list
        /// holds. Otherwise every array in built is sized to its list, and entry i matches list
        /// entry i.
        /// </summary>
        private static string FlatCanyonBladders(FinalAscentShoreFlat.Layout plan, UnityEngine.Vector3 o, UnityEngine.Transform segment, FinalAscentGrow.CanyonOxyBuilt built)
        {
            List<FinalAscentShoreFlat.CanyonStalk> list = new List<FinalAscentShoreFlat.CanyonStalk>();
            List<FinalAscentShoreFlat.KelpBladder> list2 = new List<FinalAscentShoreFlat.KelpBladder>();
            FinalAscentShoreFlat.CanyonBladderPlan(plan.Canyon, list, list2);
            string result;
            if (list.Count == 0)
            {
                result = "no bladder kelp planned";
            }
            else
            {
                string arg;
                // A null kelp material also leaves the bladders' tinted material null. Both
                // renderers are then created with no material.
                UnityEngine.Material material = FinalAscentGrow.FlatCanyonKelpLook(segment, out arg);
                UnityEngine.Material tinted = (material != null) ? FinalAscentGrow.FlatTinted(material, FinalAscentGrow.FlatBladderTint, 532) : null;
                GameObject gameObject = new UnityEngine.GameObject("TFA_ShoreFlatCanyonBladders");
                gameObject.transform.SetParent(segment, false);
                // The root sits at o with no rotation. Feet and bladder points are still set in
                // world space, as o plus the planned offsets.
                gameObject.transform.SetPositionAndRotation(o, UnityEngine.Quaternion.identity);
                built.Kelp = gameObject.transform;
                built.Stalks = new UnityEngine.Transform[list.Count];
                built.StalkRest = new UnityEngine.Quaternion[list.Count];
                built.StalkFoot = new UnityEngine.Vector3[list.Count];
                built.StalkPhase = new float[list.Count];
                // One clump mesh is shared by all stalks.
                UnityEngine.Mesh sharedMesh = FinalAscentFloorKit.KelpClumpMesh(0, false);
                for (int i = 0; i < list.Count; i++)
                {
                    FinalAscentShoreFlat.CanyonStalk canyonStalk = list[i];
                    GameObject gameObject2 = new UnityEngine.GameObject("TFA_CanyonBladderStalk")
                    {
                        tag = "DoNotBake"
                    };
                    gameObject2.transform.SetParent(gameObject.transform, false);
                    // The rotation tilts up onto the stalk's Axis, then spins about the stalk's
                    // own up by Phase radians, which 57.29578 turns into degrees. For example,
                    // Phase 1 gives a spin of about 57.3°.
                    UnityEngine.Quaternion quaternion = UnityEngine.Quaternion.FromToRotation(UnityEngine.Vector3.up, canyonStalk.Axis) * UnityEngine.Quaternion.Euler(0f, 57.29578f * canyonStalk.Phase, 0f);
                    gameObject2.transform.SetPositionAndRotation(o + canyonStalk.Foot, quaternion);
                    // Height stretches only y. The width stays fixed at 1.6.
                    gameObject2.transform.localScale = new UnityEngine.Vector3(1.6f, canyonStalk.Height, 1.6f);
                    gameObject2.AddComponent<UnityEngine.MeshFilter>().sharedMesh = sharedMesh;
                    UnityEngine.Renderer renderer = gameObject2.AddComponent<UnityEngine.MeshRenderer>();
                    renderer.sharedMaterial = material;
                    renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                    built.Stalks[i] = gameObject2.transform;
                    // The rest rotation, world foot and phase are stored with the transform, so
                    // later code can pose each stalk against its rest state.
                    built.StalkRest[i] = quaternion;
                    built.StalkFoot[i] = o + canyonStalk.Foot;
                    built.StalkPhase[i] = canyonStalk.Phase;
                }
                UnityEngine.Mesh sharedMesh2 = FinalAscentGrow.FlatBladderMesh();
                built.Bladders = new UnityEngine.Transform[list2.Count];
                built.BladderRest = new UnityEngine.Vector3[list2.Count];
                built.BladderStalk = new int[list2.Count];
                built.BladderIds = new int[list2.Count];
                for (int j = 0; j < list2.Count; j++)
                {
                    FinalAscentShoreFlat.KelpBladder kelpBladder = list2[j];
                    GameObject gameObject3 = new UnityEngine.GameObject("TFA_CanyonBladder")
                    {
                        tag = "DoNotBake"
                    };
                    gameObject3.transform.SetParent(gameObject.transform, false);
                    gameObject3.transform.SetPositionAndRotation(o + kelpBladder.At, UnityEngine.Quaternion.identity);
                    // The bladder sphere has radius 0.5, so a scale of 2R gives radius R in the
                    // root's space. For example, R 0.3 gives scale 0.6.
                    gameObject3.transform.localScale = UnityEngine.Vector3.one * (2f * kelpBladder.R);
                    gameObject3.AddComponent<UnityEngine.MeshFilter>().sharedMesh = sharedMesh2;
                    UnityEngine.Renderer renderer2 = gameObject3.AddComponent<UnityEngine.MeshRenderer>();
                    renderer2.sharedMaterial = tinted;
                    renderer2.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                    built.Bladders[j] = gameObject3.transform;
                    built.BladderRest[j] = o + kelpBladder.At;
                    // BladderStalk holds the planned stalk index, pointing into the Stalks arrays
                    // built above.
                    built.BladderStalk[j] = kelpBladder.Stalk;
                    built.BladderIds[j] = kelpBladder.Id;
                }
                result = string.Format(CultureInfo.InvariantCulture, "{0} stalks, {1} bladders, look from {2}", list.Count, list2.Count, arg);
            }
            return result;
        }

        /// <summary>
        /// Picks the stalk material in order of preference. First comes the shared material of the
        /// first renderer named TFA_Kelp under the floor, returned uncopied. Next comes the canyon
        /// floor's material tinted with FlatKelp. Then comes a new URP Lit material coloured
        /// FlatKelp. Last is null. from names the source that was used.
        /// </summary>
        private static UnityEngine.Material FlatCanyonKelpLook(UnityEngine.Transform segment, out string from)
        {
            UnityEngine.Transform transform = segment.Find("TFA_ShoreFlatFloor");
            if (transform != null)
            {
                foreach (UnityEngine.MeshRenderer meshRenderer in transform.GetComponentsInChildren<UnityEngine.MeshRenderer>(true))
                {
                    if (meshRenderer != null && meshRenderer.name == "TFA_Kelp" && meshRenderer.sharedMaterial != null)
                    {
                        from = "the kelp forests";
                        return meshRenderer.sharedMaterial;
                    }
                }
            }
            UnityEngine.Transform transform2 = segment.Find("TFA_ShoreFlatCanyonFloor");
            // The first renderer found, inactive ones included, may be on the floor object itself.
            // A renderer with no material falls through to the URP branch.
            UnityEngine.MeshRenderer meshRenderer2 = (transform2 != null) ? transform2.GetComponentInChildren<UnityEngine.MeshRenderer>(true) : null;
            UnityEngine.Material result;
            if (meshRenderer2 != null && meshRenderer2.sharedMaterial != null)
            {
                from = "the canyon sand (tinted)";
                result = FinalAscentGrow.FlatTinted(meshRenderer2.sharedMaterial, FinalAscentGrow.FlatKelp, 500);
            }
            else
            {
                UnityEngine.Shader shader = UnityEngine.Shader.Find("Universal Render Pipeline/Lit");
                from = ((shader != null) ? "plain URP Lit" : "nothing");
                if (shader != null)
                {
                    result = new UnityEngine.Material(shader)
                    {
                        name = "TFA_CanyonKelp",
                        color = FinalAscentGrow.FlatKelp
                    };
                }
                else
                {
                    result = null;
                }
            }
            return result;
        }

        /// <summary>
        /// Built once, then returned from _flatBladderMesh on later calls. It is a UV sphere of
        /// radius 0.5 with 7 rings of latitude and 9 columns each. Column 8 repeats column 0 to
        /// close the seam, for 63 vertices. It has no UVs.
        /// </summary>
        private static UnityEngine.Mesh FlatBladderMesh()
        {
            UnityEngine.Mesh result;
            if (FinalAscentGrow._flatBladderMesh != null)
            {
                result = FinalAscentGrow._flatBladderMesh;
            }
            else
            {
                List<UnityEngine.Vector3> list = new List<UnityEngine.Vector3>();
                List<UnityEngine.Vector3> list2 = new List<UnityEngine.Vector3>();
                List<int> list3 = new List<int>();
                for (int i = 0; i <= 6; i++)
                {
                    float num = 3.1415927f * i / 6f;
                    for (int j = 0; j <= 8; j++)
                    {
                        float num2 = 6.2831855f * j / 8f;
                        UnityEngine.Vector3 vector = new UnityEngine.Vector3(UnityEngine.Mathf.Sin(num) * UnityEngine.Mathf.Cos(num2), UnityEngine.Mathf.Cos(num), UnityEngine.Mathf.Sin(num) * UnityEngine.Mathf.Sin(num2));
                        list.Add(0.5f * vector);
                        // On a sphere around the origin the unit direction is the exact normal, so
                        // normals are set directly, not recalculated.
                        list2.Add(vector);
                    }
                }
                for (int k = 0; k < 6; k++)
                {
                    for (int l = 0; l < 8; l++)
                    {
                        // The ring stride is 9. num3 is ring k at column l, and num4 is the same
                        // column on the next ring. Each quad becomes two triangles, making 6 × 8 ×
                        // 2 = 96 in all.
                        int num3 = k * 9 + l;
                        int num4 = num3 + 8 + 1;
                        list3.AddRange(new int[]
                        {
                            num3,
                            num3 + 1,
                            num4,
                            num3 + 1,
                            num4 + 1,
                            num4
                        });
                    }
                }
                FinalAscentGrow._flatBladderMesh = new UnityEngine.Mesh
                {
                    name = "TFA_CanyonBladder"
                };
                FinalAscentGrow._flatBladderMesh.SetVertices(list);
                FinalAscentGrow._flatBladderMesh.SetNormals(list2);
                FinalAscentGrow._flatBladderMesh.SetTriangles(list3, 0);
                FinalAscentGrow._flatBladderMesh.RecalculateBounds();
                result = FinalAscentGrow._flatBladderMesh;
            }
            return result;
        }

        /// <summary>
        /// Builds a glowing disc of radius 5.5 draped over the floor around at. There is one centre
        /// vertex and five rings of 20, 101 vertices in all, and alpha falls to 0 at the rim.
        /// Vertices are stored relative to at, and the object takes spring's transform. They
        /// therefore line up with the floor when spring's origin is at at, with no rotation or
        /// scale.
        /// </summary>
        private static void FlatSpringFloorGlow(UnityEngine.Transform spring, FinalAscentGrow.SpringFloor floor, int index, UnityEngine.Vector3 at)
        {
            List<UnityEngine.Vector3> list = new List<UnityEngine.Vector3>();
            List<UnityEngine.Color> list2 = new List<UnityEngine.Color>();
            List<int> list3 = new List<int>();
            for (int i = 0; i <= 5; i++)
            {
                float num = (float)i / 5f;
                float num2 = 5.5f * num;
                // Alpha follows 0.252 * (1 - t)^1.6. For example, ring 1 (t 0.2) gets about 0.176,
                // and ring 5 gets 0.
                float num3 = 0.252f * UnityEngine.Mathf.Pow(1f - num, 1.6f);
                int j = 0;
                int num4 = (i == 0) ? 1 : 20;
                while (j < num4)
                {
                    // Odd rings are turned by half a step, so neighbouring rings' vertices
                    // stagger.
                    float num5 = 6.2832f * ((float)j + 0.5f * (float)(i & 1)) / 20f;
                    float num6 = at.x + UnityEngine.Mathf.Cos(num5) * num2;
                    float num7 = at.z + UnityEngine.Mathf.Sin(num5) * num2;
                    float num8 = floor.Down(index, num6, num7, at.y + 8f, 14f);
                    // A missing floor height, or one more than 6 from at.y, falls back to at's
                    // height. The glow then lies flat there instead of spiking.
                    num8 = ((float.IsNaN(num8) || UnityEngine.Mathf.Abs(num8 - at.y) > 6f) ? at.y : num8);
                    // Every vertex is raised 0.12 above the sampled floor.
                    list.Add(new UnityEngine.Vector3(num6 - at.x, num8 - at.y + 0.12f, num7 - at.z));
                    list2.Add(new UnityEngine.Color(1f, 0.5f, 0.16f, (i == 0) ? 0.252f : num3));
                    j++;
                }
            }
            for (int k = 0; k < 20; k++)
            {
                // The centre fan joins vertex 0 to ring 1, which is vertices 1 to 20. The modulo
                // wraps the last triangle back to vertex 1.
                list3.Add(0);
                list3.Add(1 + (k + 1) % 20);
                list3.Add(1 + k);
            }
            for (int l = 1; l < 5; l++)
            {
                // Ring l starts at 1 + (l - 1) * 20. Each band adds 20 quads, for 20 + 4 × 40 =
                // 180 triangles in total.
                int num9 = 1 + (l - 1) * 20;
                int num10 = num9 + 20;
                for (int m = 0; m < 20; m++)
                {
                    int num11 = (m + 1) % 20;
                    list3.Add(num9 + m);
                    list3.Add(num9 + num11);
                    list3.Add(num10 + m);
                    list3.Add(num9 + num11);
                    list3.Add(num10 + num11);
                    list3.Add(num10 + m);
                }
            }
            UnityEngine.Mesh mesh = new UnityEngine.Mesh
            {
                name = "TFA_SpringFloorGlow"
            };
            mesh.SetVertices(list);
            mesh.SetColors(list2);
            // Every vertex gets a zero UV.
            mesh.SetUVs(0, new List<UnityEngine.Vector2>(new UnityEngine.Vector2[list.Count]));
            mesh.SetTriangles(list3, 0);
            mesh.RecalculateBounds();
            UnityEngine.GameObject gameObject = new UnityEngine.GameObject("TFA_SpringFloorGlow")
            {
                tag = "DoNotBake"
            };
            gameObject.transform.SetParent(spring, false);
            gameObject.AddComponent<UnityEngine.MeshFilter>().sharedMesh = mesh;
            UnityEngine.Renderer renderer = gameObject.AddComponent<UnityEngine.MeshRenderer>();
            // CanyonSpringRim is used as it stands here, and it stays null until FlatSpringMound
            // has made it.
            renderer.sharedMaterial = CanyonSpringRim;
            renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            renderer.receiveShadows = false;
        }

        /// <summary>
        /// Adds the seeded mound, which casts shadows with skin, under spring. The glow rim mesh
        /// that comes with it is added only if a rim material exists. That material is made once
        /// through GlowMaterial and reused by later calls and by FlatSpringFloorGlow.
        /// </summary>
        private static void FlatSpringMound(UnityEngine.Transform spring, uint seed, UnityEngine.Material skin)
        {
            UnityEngine.Mesh mesh2 = FinalAscentGrow.SpringMoundMesh(seed, out var rim);
            UnityEngine.GameObject gameObject = new UnityEngine.GameObject("TFA_SpringMound")
            {
                tag = "DoNotBake"
            };
            gameObject.transform.SetParent(spring, false);
            gameObject.AddComponent<UnityEngine.MeshFilter>().sharedMesh = mesh2;
            UnityEngine.Renderer renderer = gameObject.AddComponent<UnityEngine.MeshRenderer>();
            renderer.sharedMaterial = skin;
            renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.On;
            if (FinalAscentGrow.CanyonSpringRim == null)
            {
                FinalAscentGrow.CanyonSpringRim = FinalAscentFlood.GlowMaterial("TFA_SpringRim", 1f);
            }
            if (FinalAscentGrow.CanyonSpringRim != null)
            {
                UnityEngine.GameObject gameObject2 = new UnityEngine.GameObject("TFA_SpringRim")
                {
                    tag = "DoNotBake"
                };
                gameObject2.transform.SetParent(spring, false);
                gameObject2.AddComponent<UnityEngine.MeshFilter>().sharedMesh = rim;
                UnityEngine.Renderer renderer2 = gameObject2.AddComponent<UnityEngine.MeshRenderer>();
                renderer2.sharedMaterial = FinalAscentGrow.CanyonSpringRim;
                renderer2.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                renderer2.receiveShadows = false;
            }
        }

        /// <summary>
        /// Returns a radius multiplier near 1, made of three sine ripples around the angle a. Their
        /// phases come from Roll(seed, 21) and Roll(seed, 22), and the height f twists them. It
        /// always stays within 1 ± 0.21. The same seed, a and f always give the same value, which
        /// keeps the mound, lip, rim and streaks in agreement.
        /// </summary>
        private static float SpringLump(uint seed, float a, float f)
        {
            float num = 6.2832f * FinalAscentSummitScree.Roll(seed, 21);
            float num2 = 6.2832f * FinalAscentSummitScree.Roll(seed, 22);
            return 1f + 0.11f * UnityEngine.Mathf.Sin(3f * a + num + 2.1f * f) + 0.06f * UnityEngine.Mathf.Sin(5f * a + num2 - 3.3f * f) + 0.04f * UnityEngine.Mathf.Sin(9f * a + num * 1.7f);
        }

        /// <summary>
        /// The radius narrows from 1.05 at f 0 to 0.34 at f 1, with f clamped. The 0.7 power makes
        /// it narrow fastest near the base. For example, f 0.5 gives about 0.613.
        /// </summary>
        private static float SpringMoundRadius(float f)
        {
            return UnityEngine.Mathf.Lerp(1.05f, 0.34f, UnityEngine.Mathf.Pow(UnityEngine.Mathf.Clamp01(f), 0.7f));
        }

        /// <summary>
        /// Returns the mound and hands back its glow rim through rim. The mound has a buried skirt
        /// ring at y -1.2, seven side rings up to y 0.95, a lip ring at 0.79 and a centre at 0.63.
        /// Each ring has 17 vertices, the seam repeated. The top therefore dips into a crater.
        /// </summary>
        private static UnityEngine.Mesh SpringMoundMesh(uint seed, out UnityEngine.Mesh rim)
        {
            List<UnityEngine.Vector3> list = new List<UnityEngine.Vector3>();
            List<UnityEngine.Vector2> list2 = new List<UnityEngine.Vector2>();
            List<int> list3 = new List<int>();
            for (int i = -1; i <= 6; i++)
            {
                float num = UnityEngine.Mathf.Max(0f, (float)i) / 6f;
                // Ring -1 is the skirt. It is 1.2 below the base, with radius 1.155 times the base
                // lump.
                float num2 = (i < 0) ? -1.2f : (num * 0.95f);
                for (int j = 0; j <= 16; j++)
                {
                    float num3 = 6.2832f * (float)j / 16f;
                    float num4 = ((i < 0) ? 1.155f : FinalAscentGrow.SpringMoundRadius(num)) * FinalAscentGrow.SpringLump(seed, num3, num);
                    list.Add(new UnityEngine.Vector3(UnityEngine.Mathf.Cos(num3) * num4, num2, UnityEngine.Mathf.Sin(num3) * num4));
                    // u runs 0 to 2, so the texture wraps twice around the mound. v is 1.5 times
                    // the height.
                    list2.Add(new UnityEngine.Vector2((float)j / 16f * 2f, num2 * 1.5f));
                }
            }
            int count = list.Count;
            for (int k = 0; k <= 16; k++)
            {
                float num5 = 6.2832f * (float)k / 16f;
                float num6 = 0.187f * FinalAscentGrow.SpringLump(seed, num5, 1f);
                // The lip ring lies inside and below the top ring. The last side band slopes
                // inward and down into the crater.
                list.Add(new UnityEngine.Vector3(UnityEngine.Mathf.Cos(num5) * num6, 0.78999996f, UnityEngine.Mathf.Sin(num5) * num6));
                list2.Add(new UnityEngine.Vector2((float)k / 16f * 2f, 1.6f));
            }
            int count2 = list.Count;
            list.Add(new UnityEngine.Vector3(0f, 0.63f, 0f));
            list2.Add(new UnityEngine.Vector2(0.5f, 1.8f));
            // There are eight bands, because the skirt, the seven rings and the lip are stored one
            // after another with a stride of 17. Band 7 joins the top ring to the lip ring.
            int num7 = 0;
            int num8 = 8;
            while (num7 < num8)
            {
                for (int l = 0; l < 16; l++)
                {
                    int num9 = num7 * 17 + l;
                    int num10 = num9 + 16 + 1;
                    list3.Add(num9);
                    list3.Add(num10);
                    list3.Add(num9 + 1);
                    list3.Add(num9 + 1);
                    list3.Add(num10);
                    list3.Add(num10 + 1);
                }
                num7++;
            }
            // The crater floor is a fan from the lip ring to the centre vertex.
            for (int m = 0; m < 16; m++)
            {
                list3.Add(count + m);
                list3.Add(count2);
                list3.Add(count + m + 1);
            }
            UnityEngine.Mesh mesh = new UnityEngine.Mesh
            {
                name = "TFA_SpringMound"
            };
            mesh.SetVertices(list);
            mesh.SetUVs(0, list2);
            mesh.SetTriangles(list3, 0);
            mesh.RecalculateNormals();
            mesh.RecalculateBounds();
            List<UnityEngine.Vector3> list4 = new List<UnityEngine.Vector3>();
            List<UnityEngine.Color> list5 = new List<UnityEngine.Color>();
            List<int> list6 = new List<int>();
            UnityEngine.Color color = new UnityEngine.Color(1f, 0.72f, 0.32f, 1f);
            UnityEngine.Color color2 = new UnityEngine.Color(1f, 0.42f, 0.1f, 0f);
            // The rim is a centre vertex at 0.9 plus three rings of 16 with no seam vertex. Their
            // radii are 0.6, 1 and 1.5 times 0.34 times the top lump, at heights 0.905, 0.97 and
            // 0.85.
            list4.Add(UnityEngine.Vector3.up * 0.9f);
            list5.Add(new UnityEngine.Color(1f, 0.86f, 0.52f, 1f));
            float[] array = new float[]
            {
                0.6f,
                1f,
                1.5f
            };
            float[] array2 = new float[]
            {
                -0.045f,
                0.02f,
                -0.1f
            };
            UnityEngine.Color[] array3 = new UnityEngine.Color[]
            {
                color,
                UnityEngine.Color.Lerp(color, new UnityEngine.Color(color2.r, color2.g, color2.b, 1f), 0.5f),
                color2
            };
            // The middle ring takes the colour halfway between the inner and outer colours with
            // alpha 0.75. The inner ring is opaque and the outer ring fades to alpha 0.
            array3[1].a = 0.75f;
            for (int n = 0; n < array.Length; n++)
            {
                for (int num11 = 0; num11 < 16; num11++)
                {
                    float num12 = 6.2832f * (float)num11 / 16f;
                    UnityEngine.Vector3 vector = new UnityEngine.Vector3(UnityEngine.Mathf.Cos(num12), 0f, UnityEngine.Mathf.Sin(num12));
                    list4.Add(vector * (0.34f * array[n] * FinalAscentGrow.SpringLump(seed, num12, 1f)) + UnityEngine.Vector3.up * (0.95f + array2[n]));
                    list5.Add(array3[n]);
                }
            }
            for (int num13 = 0; num13 < 16; num13++)
            {
                int num14 = (num13 + 1) % 16;
                list6.Add(0);
                list6.Add(1 + num14);
                list6.Add(1 + num13);
                for (int num15 = 0; num15 + 1 < array.Length; num15++)
                {
                    int num16 = 1 + num15 * 16;
                    int num17 = num16 + 16;
                    list6.Add(num16 + num13);
                    list6.Add(num16 + num14);
                    list6.Add(num17 + num13);
                    list6.Add(num16 + num14);
                    list6.Add(num17 + num14);
                    list6.Add(num17 + num13);
                }
            }
            // A seeded roll gives either 4 or 5 streaks running down the mound.
            int num18 = 3 + ((FinalAscentSummitScree.Roll(seed, 23) < 0.5f) ? 1 : 2);
            for (int num19 = 0; num19 < num18; num19++)
            {
                // Streaks are spread evenly around the mound. Each one is pushed forward by up to
                // 0.7 of a step using its own roll.
                float num20 = 6.2832f * ((float)num19 + 0.7f * FinalAscentSummitScree.Roll(seed, 30 + num19)) / (float)num18;
                int count3 = list4.Count;
                for (int num21 = 0; num21 <= 10; num21++)
                {
                    // Each streak has 11 stations, running from the top (f 1) down to f 0.15. The
                    // angle wiggles by up to 0.1 radian.
                    float num22 = 1f - 0.85f * (float)num21 / 10f;
                    float num23 = num20 + 0.1f * UnityEngine.Mathf.Sin((float)num21 * 0.9f + (float)num19);
                    // Each station sits 0.03 outside the mound's radius for that angle and height,
                    // so the streak floats just over the surface.
                    float num24 = FinalAscentGrow.SpringMoundRadius(num22) * FinalAscentGrow.SpringLump(seed, num23, num22) + 0.03f;
                    UnityEngine.Vector3 vector2 = new UnityEngine.Vector3(UnityEngine.Mathf.Cos(num23), 0f, UnityEngine.Mathf.Sin(num23));
                    // The side offset is perpendicular to the outward direction. Its half-width
                    // shrinks from 0.05 at the top to 0.03 at the bottom.
                    UnityEngine.Vector3 vector3 = new UnityEngine.Vector3(-vector2.z, 0f, vector2.x) * (0.05f * (1f - 0.4f * (float)num21 / 10f));
                    UnityEngine.Vector3 vector4 = vector2 * num24 + UnityEngine.Vector3.up * (num22 * 0.95f);
                    UnityEngine.Color color3 = UnityEngine.Color.Lerp(color, color2, (float)num21 / 10f);
                    // Alpha fades from 0.85 at the top to 0 at the last station.
                    color3.a = 0.85f * (1f - (float)num21 / 10f);
                    list4.Add(vector4 - vector3);
                    list4.Add(vector4 + vector3);
                    list5.Add(color3);
                    list5.Add(color3);
                    if (num21 < 10)
                    {
                        // Vertices come in pairs per station, so num25 is the left vertex of
                        // station num21. The quad joins it to the next pair.
                        int num25 = count3 + 2 * num21;
                        list6.Add(num25);
                        list6.Add(num25 + 2);
                        list6.Add(num25 + 1);
                        list6.Add(num25 + 1);
                        list6.Add(num25 + 2);
                        list6.Add(num25 + 3);
                    }
                }
            }
            rim = new UnityEngine.Mesh
            {
                name = "TFA_SpringRim"
            };
            rim.SetVertices(list4);
            rim.SetColors(list5);
            rim.SetUVs(0, new List<UnityEngine.Vector2>(new UnityEngine.Vector2[list4.Count]));
            rim.SetTriangles(list6, 0);
            rim.RecalculateBounds();
            // The mound's normals were recalculated, but the rim has none. It carries only vertex
            // colours and zero UVs.
            return mesh;
        }

        /// <summary>
        /// Returns the lowest y among the eight corners of the template mesh's bounds once passed
        /// through look.Local, translation included.
        /// </summary>
        private static float FlatSpringLow(FinalAscentFloorKit.Template look)
        {
            UnityEngine.Bounds bounds = look.Mesh.bounds;
            float num = float.PositiveInfinity;
            for (int i = 0; i < 8; i++)
            {
                UnityEngine.Vector3 point = bounds.center + UnityEngine.Vector3.Scale(bounds.extents, new UnityEngine.Vector3(((i & 1) != 0) ? 1f : (-1f), ((i & 2) != 0) ? 1f : (-1f), ((i & 4) != 0) ? 1f : (-1f)));
                num = UnityEngine.Mathf.Min(num, look.Local.MultiplyPoint3x4(point).y);
            }
            return num;
        }

        /// <summary>
        /// Returns the shared material of the first renderer, inactive ones included, under the
        /// segment's direct child TFA_ShoreFlatCanyon. It returns null when segment is null, the
        /// child is missing or there is no renderer.
        /// </summary>
        private static UnityEngine.Material FlatCanyonRockLook(UnityEngine.Transform segment)
        {
            UnityEngine.Transform transform = (segment != null) ? segment.Find("TFA_ShoreFlatCanyon") : null;
            UnityEngine.MeshRenderer meshRenderer = (transform != null) ? transform.GetComponentInChildren<UnityEngine.MeshRenderer>(true) : null;
            UnityEngine.Material result;
            if (meshRenderer != null)
            {
                result = meshRenderer.sharedMaterial;
            }
            else
            {
                result = null;
            }
            return result;
        }
    }
}
