/*
 * Plants mushrooms, berry bushes and the explosive kind near the players and keeps them the same
 * on every client. Sprout picks a spot and kind locally, packs it into parallel arrays with eight
 * floats per plot, and broadcasts it. Receivers, or this client when Broadcast returns false, run
 * Plant, which unpacks each seed into PlantOne. Standing plots live in _plots and _byId; seeds
 * whose stock is not loaded wait in _pending until Flush. Eaten clears bites or berries by id and
 * slot, CatchUp resends standing plots to one player, and SceneReset drops all records when the
 * active scene handle changes.
 */
using System.Collections.Generic;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;
using UnityEngine.SceneManagement;
using Random = UnityEngine.Random;

namespace TrueFinalAscent
{
    // Mushrooms and berry bushes growing up around the players, planted
    // the same way on every client.
    internal static class FinalAscentFoodGarden
    {
        /// <summary>
        /// For a bush Mask holds one bit per berry slot still hanging. For a shroom a nonzero Mask
        /// is the bite count handed to its food. Gone plots stay in _plots until Clear or a scene
        /// change.
        /// </summary>
        private sealed class Plot
        {
            internal int Id;
            internal byte Kind;
            internal byte Look;
            internal Vector3 Where;
            internal Vector3 Up;
            internal float Yaw;
            internal float Size;
            internal int Mask;
            internal GameObject Body;
            internal bool Gone;
            internal readonly Dictionary<int, FinalAscentFood> Hanging =
                new Dictionary<int, FinalAscentFood>();
        }

        /// <summary>
        /// One unpacked grow entry: the same fields a Plot keeps, without its objects.
        /// </summary>
        private struct Seed
        {
            internal Vector3 Where;
            internal Vector3 Up;
            internal byte Kind;
            internal byte Look;
            internal float Yaw;
            internal float Size;
            internal int Id;
            internal int Mask;
        }

        /// <summary>
        /// The spot search starts Rise above the player, within Around horizontally, and gives
        /// Floor Rise × 2 as its reach.
        /// </summary>
        private const float Around = 20f;
        private const float Rise = 12f;
        /// <summary>
        /// Least normal.y of usable ground; 0.64 allows slopes up to about 50 degrees.
        /// </summary>
        private const float Flat = 0.64f;

        // Clear ground a growing keeps from the players; a bush needs more.
        private const float Room = 1f;
        private const float BushRoom = 2.2f;

        /// <summary>
        /// Least spacing to other plots; ApartBush applies whenever either side is a bush.
        /// </summary>
        private const float ApartShroom = 1.2f;
        private const float ApartBush = 2.4f;

        /// <summary>
        /// Chance per Sprout call of aiming for a bush.
        /// </summary>
        private const float BushShare = 0.2f;
        private const float ShroomLeast = 1.1f;
        private const float ShroomMost = 1.6f;
        /// <summary>
        /// A bush turns into a shroom when three standing bushes already lie within BushNear (12)
        /// of the spot.
        /// </summary>
        private const int MostBushesNear = 3;
        private const float BushNear = 12f;
        private const float BushLeast = 0.6f;
        private const float BushMost = 0.85f;
        private const int MostPlots = 280;

        // The cap on standing plots grows with the upright players, up to
        // MostPlots.
        private const int PlotsPerPlayer = 70;
        private const float HazardReach = 0.6f;

        // A bush keeps further away from hazards than a shroom.
        private const float BushHazardReach = 1.3f;
        /// <summary>
        /// Status fields wider than FieldMost are not treated as hazards; FieldsEvery is the
        /// seconds between rescans.
        /// </summary>
        private const float FieldMost = 12f;
        private const float FieldsEvery = 30f;
        private const int MostSlots = 16;
        /// <summary>
        /// Spot attempts per Sprout call; after 24 misses the call plants nothing.
        /// </summary>
        private const int Tries = 24;
        /// <summary>
        /// Floats per plot in the spots array: position xyz, yaw, size, then up xyz.
        /// </summary>
        private const int Stride = 8;

        // Kinds of growing: a shroom, a bush, or the explosive one.
        private const byte Shroom = 0;
        private const byte Bush = 1;
        private const byte Boom = 2;
        private const float BoomLeast = 1.2f;
        private const float BoomMost = 1.5f;

        // The scene the plots belong to.
        private static int _sceneKey;
        private static Transform _attic;

        // Explosive growings planted since the last TakeBooms.
        private static int _grewBoom;

        /// <summary>
        /// Every plot planted in this scene, including Gone ones; _byId indexes only those not yet
        /// removed.
        /// </summary>
        private static readonly List<Plot> _plots = new List<Plot>();
        private static readonly Dictionary<int, Plot> _byId = new Dictionary<int, Plot>();
        private static readonly List<Seed> _pending = new List<Seed>();
        /// <summary>
        /// Shared buffer for overlap queries, so at most 64 colliders around a spot are looked at.
        /// </summary>
        private static readonly Collider[] _near = new Collider[64];
        private static StatusField[] _fields = new StatusField[0];
        /// <summary>
        /// Starts in the past, with the stage at int.MinValue, so the first InField call scans.
        /// </summary>
        private static float _fieldsAt = -100f;
        private static int _fieldsStage = int.MinValue;

        /// <summary>
        /// Plants at most one growing per call, and none once standing plots reach the cap. For
        /// example 2 upright players cap at min(280, 140) = 140, and with none upright the cap is
        /// still 70.
        /// </summary>
        internal static void Sprout(
            List<Character> around, List<Character> upright)
        {
            SceneReset();
            if (!FinalAscentFoodLook.StillReady ||
                Standing() >= Mathf.Min(
                    MostPlots, PlotsPerPlayer * Mathf.Max(1, upright.Count)))
            {
                return;
            }

            // Rolled once per call; it needs the bush stock and at least one berry slot on the
            // template.
            bool bush = FinalAscentFoodBushStock.Ready &&
                        Slots() > 0 && Random.value < BushShare;
            for (int attempt = 0; attempt < Tries; attempt++)
            {
                // Each attempt draws a random player from around, so retries can land near
                // different players.
                var program = around[Random.Range(0, around.Count)];
                if (program == null ||
                    !Ground(program.Center, bush, upright, out Vector3 at, out Vector3 up))
                {
                    continue;
                }

                // The spot was checked with bush clearances and is kept even though a shroom now
                // grows there.
                if (bush && BushesNear(at) >= MostBushesNear)
                {
                    bush = false;
                }

                // The explosive one is a kind of its own, rolled only while
                // booms are on.
                bool boom = !bush &&
                            FinalAscentFoodFrenzy.BoomNow &&
                            FinalAscentFoodLook.BoomReady &&
                            Random.value < 0.03f;
                // One id drawn here, then shared by every client through the broadcast.
                int id = FinalAscentShroomReaper.Ids(1);
                byte look = (byte)(bush
                    ? Random.Range(0, FinalAscentFoodLook.Berries.Length)
                    : boom
                        ? 0
                        : Random.Range(0, FinalAscentFoodLook.Shrooms.Length));
                float size = bush
                    ? Random.Range(BushLeast, BushMost)
                    : boom
                        ? Random.Range(BoomLeast, BoomMost)
                        : Random.Range(ShroomLeast, ShroomMost);
                // Laid out in Stride order so Plant can read entry i from i × 8.
                var spots = new[]
                {
                    at.x, at.y, at.z,
                    Random.Range(0f, 360f),
                    size,
                    up.x, up.y, up.z
                };
                var kinds = new[] { bush ? Bush : boom ? Boom : Shroom };
                var looks = new[] { look };
                var ids = new[] { id };
                // A bush starts full: 5 slots give (1 << 5) - 1 = 31, binary 11111. Shrooms send
                // 0, so Plant uses the look's own bite count.
                var masks = new[] { bush ? (1 << Slots()) - 1 : 0 };
                // When Broadcast returns true nothing is planted here directly.
                if (!FinalAscentShroomReaper.Broadcast(
                        nameof(FinalAscentFoodSync.RPC_FinalAscentFoodGrow),
                        spots, kinds, looks, ids, masks))
                {
                    Plant(spots, kinds, looks, ids, masks);
                }

                // Stops after the first usable spot.
                return;
            }
        }

        // A spot on flat, safe ground near the player, clear of the
        // upright players, of other plots and of solid terrain above it.
        private static bool Ground(
            Vector3 me, bool bush, List<Character> upright,
            out Vector3 spot, out Vector3 up)
        {
            spot = Vector3.zero;
            up = Vector3.up;
            // A random offset within Around, started Rise above the player so ground above or
            // below can be found.
            Vector2 around = Random.insideUnitCircle * Around;
            Vector3 from = new Vector3(me.x + around.x, me.y + Rise, me.z + around.y);
            // Rejected when nothing is struck, the slope is too steep, the hit is an existing
            // bush's hull, or there is harm within the kind's reach.
            if (!FinalAscentBounceShrooms.Floor(from, Rise * 2f, out RaycastHit hit) ||
                hit.normal.y < Flat ||
                hit.collider.GetComponentInParent<FinalAscentBerryBush>() != null ||
                Hazard(hit, bush ? BushHazardReach : HazardReach))
            {
                return false;
            }

            Vector3 at = hit.point;
            float came = bush ? ApartBush : ApartShroom;
            float room = bush ? BushRoom : Room;
            for (int i = 0; i < upright.Count; i++)
            {
                Vector3 where = upright[i].Center;
                float sideways = (where.x - at.x) * (where.x - at.x) +
                                 (where.z - at.z) * (where.z - at.z);
                // A player blocks only when inside room horizontally and within 2.5 vertically, so
                // someone on a ledge far above does not count.
                if (sideways < room * room && Mathf.Abs(where.y - at.y) < 2.5f)
                {
                    return false;
                }
            }

            for (int i = 0; i < _plots.Count; i++)
            {
                var plot = _plots[i];
                // == binds tighter than |, so this is (plot.Kind == Bush) | bush. Any bush on
                // either side uses ApartBush; two shrooms use ApartShroom.
                float apart = plot.Kind == Bush | bush ? ApartBush : came;
                if (!plot.Gone && (plot.Where - at).sqrMagnitude < apart * apart)
                {
                    return false;
                }
            }

            // The sphere is lifted reserved + 0.15 along the normal, so its bottom sits 0.15 above
            // the ground. Terrain or map inside it, such as an overhang, rejects the spot. For a
            // bush this is a 0.6 radius centred 0.75 up.
            float reserved = bush ? 0.6f : 0.25f;
            if (Physics.CheckSphere(
                    at + hit.normal * (reserved + 0.15f),
                    reserved,
                    HelperFunctions.terrainMapMask,
                    QueryTriggerInteraction.Ignore))
            {
                return false;
            }

            spot = at;
            // Up leans halfway between world up and the ground normal, so growths tilt only partly
            // with the slope.
            up = Vector3.Slerp(Vector3.up, hit.normal, 0.5f).normalized;
            return true;
        }

        // The struck collider itself, any harmful collider or trigger
        // within reach, or a harmful status field around the spot.
        private static bool Hazard(RaycastHit hit, float reach)
        {
            if (Harmful(hit.collider))
            {
                return true;
            }

            // Triggers are included and every layer is queried, so harmful trigger volumes count
            // too.
            int count = Physics.OverlapSphereNonAlloc(
                hit.point, reach, _near,
                Physics.AllLayers, QueryTriggerInteraction.Collide);
            for (int i = 0; i < count; i++)
            {
                if (Harmful(_near[i]))
                {
                    return true;
                }
            }

            return InField(hit.point);
        }

        private static bool Harmful(Collider hull)
        {
            if (hull == null)
            {
                return false;
            }

            // Anything on the Hazard layer counts, whatever its components.
            if (hull.gameObject.layer == LayerMask.NameToLayer("Hazard"))
            {
                return true;
            }

            // A collision modifier counts only when it applies effects that damage or petrify.
            var modifier = hull.GetComponentInParent<CollisionModifier>();
            if (modifier != null && modifier.applyEffects &&
                (modifier.damage > 0f || modifier.applyPetrify))
            {
                return true;
            }

            return hull.GetComponentInParent<StickyCactus>() != null ||
                   hull.GetComponentInParent<Lava>() != null ||
                   hull.GetComponentInParent<MovingLava>() != null;
        }

        // The fields are re-read on a timer or when the stage changes;
        // only small fields that apply something harmful count.
        private static bool InField(Vector3 at)
        {
            int stage = FinalAscentShroomReaper.StageKey();
            // Rescans when FieldsEvery seconds have passed or the stage key changes; between scans
            // the cached array is reused.
            if (Time.time >= _fieldsAt || stage != _fieldsStage)
            {
                _fieldsAt = Time.time + FieldsEvery;
                _fieldsStage = stage;
                _fields = UnityEngine.Object.FindObjectsByType<StatusField>(
                    FindObjectsSortMode.None);
            }

            foreach (var field in _fields)
            {
                if (field != null && field.isActiveAndEnabled && Hurts(field))
                {
                    // A scaled field uses only the x axis of its world scale.
                    float reach = field.respectScale
                        ? field.radius * field.transform.lossyScale.x
                        : field.radius;
                    if (reach > FieldMost)
                    {
                        continue;
                    }

                    // The margin is HazardReach for both kinds; a field of radius 3 blocks spots
                    // within 3.6 of its centre.
                    float clear = reach + HazardReach;
                    if ((field.transform.position - at).sqrMagnitude < clear * clear)
                    {
                        return true;
                    }
                }
            }

            return false;
        }

        private static bool Hurts(StatusField field)
        {
            // Harmful when it adds status per second or on entry, or any additional status adds
            // some per second.
            if (field.statusAmountPerSecond > 0f ||
                field.statusAmountOnEntry > 0f)
            {
                return true;
            }

            return field.additionalStatuses != null &&
                   field.additionalStatuses.Exists(
                       more => more != null && more.statusAmountPerSecond > 0f);
        }

        /// <summary>
        /// Counts standing bushes within BushNear of the spot.
        /// </summary>
        private static int BushesNear(Vector3 at)
        {
            int count = 0;
            for (int i = 0; i < _plots.Count; i++)
            {
                var plot = _plots[i];
                if (!plot.Gone && plot.Kind == Bush &&
                    (plot.Where - at).sqrMagnitude <
                    BushNear * BushNear)
                {
                    count++;
                }
            }

            return count;
        }

        // The berry slots on the bush template, counted once.
        private static int _slots = -1;

        /// <summary>
        /// Cached after the first read that finds a template; while the template is missing it
        /// returns 0 uncached and retries later. Capped at 16, matching Hang's cap on mask bits.
        /// </summary>
        private static int Slots()
        {
            if (_slots >= 0)
            {
                return _slots;
            }

            GameObject template = FinalAscentFoodBushStock.Template;
            if (template == null)
            {
                return 0;
            }

            var spots = template.transform.Find("SpawnSpots");
            _slots = spots != null ? Mathf.Min(spots.childCount, 16) : 0;
            FinalAscentFoodFrenzy.Note($"Berry bush with {_slots} berry slots.");
            return _slots;
        }

        /// <summary>
        /// Gone plots and plots whose body was destroyed are not counted.
        /// </summary>
        private static int Standing()
        {
            int count = 0;
            for (int i = 0; i < _plots.Count; i++)
            {
                if (!_plots[i].Gone && _plots[i].Body != null)
                {
                    count++;
                }
            }

            return count;
        }

        // A server's grow, or one this client asked for itself. Anything
        // already here is ignored, so a stray copy of the broadcast is one
        // mushroom - not two.
        internal static void Plant(float[] spots, byte[] kinds, byte[] looks,
            int[] ids, int[] masks)
        {
            if (spots == null || kinds == null || looks == null ||
                ids == null || masks == null)
            {
                return;
            }

            FinalAscentFoodFrenzy.Ensure();
            FinalAscentFoodFrenzy.Linger();
            // Bounded by the shortest array; 17 floats with longer other arrays give 2 seeds, and
            // the trailing float is ignored.
            int count = Mathf.Min(
                spots.Length / Stride,
                Mathf.Min(kinds.Length, Mathf.Min(looks.Length,
                    Mathf.Min(ids.Length, masks.Length))));
            for (int i = 0; i < count; i++)
            {
                int at = i * Stride;
                PlantOne(new Seed
                {
                    Where = new Vector3(spots[at], spots[at + 1], spots[at + 2]),
                    Yaw = spots[at + 3],
                    Size = spots[at + 4],
                    Up = new Vector3(spots[at + 5], spots[at + 6], spots[at + 7]),
                    Kind = kinds[i],
                    Look = looks[i],
                    Id = ids[i],
                    Mask = masks[i]
                });
            }
        }

        private static void PlantOne(Seed seed)
        {
            SceneReset();
            // Ids already planted or waiting are ignored, and everything is ignored while the
            // frenzy is Closed.
            if (FinalAscentFoodFrenzy.Closed || _byId.ContainsKey(seed.Id) ||
                _pending.Exists(one => one.Id == seed.Id))
            {
                return;
            }

            bool bush = seed.Kind == Bush;
            if (!FinalAscentFoodLook.StillReady ||
                bush && !FinalAscentFoodBushStock.Ready)
            {
                // Waits for the looks, or for a bush its stock; a bush
                // whose stock failed is dropped.
                if (!bush || !FinalAscentFoodBushStock.Failed)
                {
                    _pending.Add(seed);
                    FinalAscentFoodBushStock.Warm();
                }

                return;
            }

            GameObject body;
            if (bush)
            {
                body = Grow(FinalAscentFoodBushStock.Template, seed);
            }
            else
            {
                // The explosive kind always uses the Dynamite look, whatever its Look byte.
                string source = seed.Kind == Boom
                    ? "Dynamite"
                    : seed.Look < FinalAscentFoodLook.Shrooms.Length
                        ? FinalAscentFoodLook.Shrooms[seed.Look]
                        : "";
                GameObject template = FinalAscentFoodLook.Still(source);
                if (template == null)
                {
                    // With no template the seed is dropped, not queued again.
                    return;
                }

                body = Grow(template, seed);
                var food = body.AddComponent<FinalAscentFood>();
                food.enabled = false;
                food.Id = seed.Id;
                // A nonzero Mask, as sent by CatchUp, restores the bites left; 0 means the look's
                // full count.
                food.Bites = seed.Mask > 0
                    ? seed.Mask
                    : FinalAscentFoodLook.BitesOf(source);
                if (seed.Kind == Boom)
                {
                    // Counted on each client that plants it, for TakeBooms.
                    _grewBoom++;
                }
            }

            if (body == null)
            {
                return;
            }

            var plot = new Plot
            {
                Id = seed.Id,
                Kind = seed.Kind,
                Look = seed.Look,
                Where = seed.Where,
                Up = seed.Up,
                Yaw = seed.Yaw,
                Size = seed.Size,
                Mask = seed.Mask,
                Body = body
            };
            if (bush)
            {
                // The bush receives the plot's Hanging, which Hang fills next, so picking and
                // Eaten work on the same entries.
                body.AddComponent<FinalAscentBerryBush>().Wrap(plot.Hanging);
                Hang(plot);
                // A bush that hung no berries is destroyed and never recorded, so its id stays
                // unused.
                if (plot.Hanging.Count == 0)
                {
                    UnityEngine.Object.Destroy(body);
                    return;
                }
            }

            // Switched on only after its components are added and its berries hung.
            body.SetActive(true);
            _plots.Add(plot);
            _byId[plot.Id] = plot;
            FinalAscentFoodLook.Plop(seed.Where, bush);
        }

        // A copy made under the inactive attic, then moved into the
        // active scene.
        private static GameObject Grow(GameObject template, Seed seed)
        {
            // A copy made under an inactive parent stays inactive, so its components do not wake
            // before they are set up.
            var body = UnityEngine.Object.Instantiate(
                template, Attic(), false);
            body.name = template.name;

            // Off while it is put together, on only at the spot.
            body.SetActive(false);
            body.transform.SetParent(null, false);
            SceneManager.MoveGameObjectToScene(body, SceneManager.GetActiveScene());
            // A near-zero up vector falls back to world up.
            Vector3 normal = seed.Up.sqrMagnitude > 0.01f
                ? seed.Up.normalized
                : Vector3.up;
            // Yaw turns around the local up first; the result is then tilted onto the normal.
            body.transform.SetPositionAndRotation(
                seed.Where,
                Quaternion.FromToRotation(Vector3.up, normal) *
                Quaternion.Euler(0f, seed.Yaw, 0f));
            body.transform.localScale = template.transform.localScale * seed.Size;

            // Added before it switches on.
            body.AddComponent<FinalAscentShroomGrow>();
            return body;
        }

        private static void Hang(Plot plot)
        {
            var spots = plot.Body.transform.Find("SpawnSpots");
            string berry = plot.Look < FinalAscentFoodLook.Berries.Length
                ? FinalAscentFoodLook.Berries[plot.Look]
                : "";
            var prefab = FinalAscentFoodLook.Still(berry);
            if (spots == null || prefab == null)
            {
                return;
            }

            // Only set bits hang a berry; Mask 5, binary 101, fills slots 0 and 2.
            int slots = Mathf.Min(spots.childCount, 16);
            for (int slot = 0; slot < slots; slot++)
            {
                if ((plot.Mask & 1 << slot) == 0)
                {
                    continue;
                }

                var spot = spots.GetChild(slot);
                var berries = UnityEngine.Object.Instantiate(prefab, spot, false);
                berries.name = prefab.name;
                berries.transform.localPosition = Vector3.zero;
                berries.transform.localRotation =
                    Quaternion.Euler(0f, Random.Range(0f, 360f), 0f);

                // The spot's world scale is undone per axis, then the
                // bush's own size is applied.
                var under = spot.lossyScale;
                var told = prefab.transform.localScale;
                berries.transform.localScale = new Vector3(
                    told.x / Mathf.Max(under.x, 0.01f),
                    told.y / Mathf.Max(under.y, 0.01f),
                    told.z / Mathf.Max(under.z, 0.01f)) * plot.Size;
                var food = berries.AddComponent<FinalAscentFood>();
                food.enabled = false;
                // Each berry carries the bush's id and its own slot, so a bite on it clears just
                // that bit in Eaten.
                food.Id = plot.Id;
                food.Slot = slot;
                berries.SetActive(true);
                plot.Hanging[slot] = food;
            }
        }

        // A bite on a shroom, or a berry taken from a bush.
        internal static void Eaten(int id, int slot)
        {
            if (!_byId.TryGetValue(id, out var plot) || plot.Gone)
            {
                return;
            }

            // Shrooms, or any call with a negative slot, take a bite. No food, or Nibble returning
            // true, removes the plot without withering.
            if (plot.Kind != Bush || slot < 0)
            {
                var food = plot.Body != null
                    ? plot.Body.GetComponent<FinalAscentFood>()
                    : null;
                if (food == null || food.Nibble())
                {
                    Remove(plot, false);
                }

                return;
            }

            // The bit clears even when the berry object is already gone; Mask 7 eaten at slot 1
            // becomes 5.
            plot.Mask &= ~(1 << slot);
            if (plot.Hanging.TryGetValue(slot, out var berries))
            {
                plot.Hanging.Remove(slot);
                if (berries != null)
                {
                    berries.Vanish();
                }
            }

            // The last berry taken makes the whole bush wither.
            if (plot.Mask == 0)
            {
                Remove(plot, true);
            }
        }

        private static void Remove(Plot plot, bool wither)
        {
            // Unindexed so the id is free, but kept in _plots until Clear or a scene change.
            plot.Gone = true;
            _byId.Remove(plot.Id);
            if (plot.Body == null)
            {
                return;
            }

            // Softened first so a withering bush no longer blocks anyone.
            var bush = plot.Body.GetComponent<FinalAscentBerryBush>();
            if (bush != null)
            {
                bush.Soften();
            }

            var rise = plot.Body.GetComponent<FinalAscentShroomGrow>();
            // Withers only when asked and the grow component is there; otherwise the body is
            // destroyed at once.
            if (wither && rise != null)
            {
                rise.Wither();
            }
            else
            {
                UnityEngine.Object.Destroy(plot.Body);
            }
        }

        // Removes every plot and returns how many were still standing.
        internal static int Clear()
        {
            int gone = 0;
            foreach (var plot in _plots)
            {
                if (!plot.Gone)
                {
                    Remove(plot, true);
                    gone++;
                }
            }

            // Lists are emptied only after every standing plot has been removed.
            _plots.Clear();
            _byId.Clear();
            _pending.Clear();
            return gone;
        }

        // Plants the waiting seeds once their stock is ready or has failed.
        internal static void Flush()
        {
            // Nothing is planted until the looks are ready.
            if (_pending.Count == 0 || !FinalAscentFoodLook.StillReady)
            {
                return;
            }

            var now = new System.Collections.Generic.List<Seed>();
            // Walks backward so RemoveAt keeps later indices valid. Seeds are planted after the
            // loop because PlantOne can add to _pending again. A bush whose stock failed is taken
            // out here, and PlantOne then drops it.
            for (int i = _pending.Count - 1; i >= 0; i--)
            {
                var seed = _pending[i];
                if (seed.Kind != Bush || FinalAscentFoodBushStock.Ready ||
                    FinalAscentFoodBushStock.Failed)
                {
                    _pending.RemoveAt(i);
                    now.Add(seed);
                }
            }

            foreach (var seed in now)
            {
                PlantOne(seed);
            }
        }

        // Hand a late joiner whatever is standing right now.
        internal static int CatchUp(PhotonView via, Player to)
        {
            SceneReset();
            // Sends nothing while the frenzy is not Wanted.
            if (!FinalAscentFoodFrenzy.Wanted)
            {
                return 0;
            }

            var spots = new System.Collections.Generic.List<float>();
            var kinds = new System.Collections.Generic.List<byte>();
            var looks = new System.Collections.Generic.List<byte>();
            var ids = new System.Collections.Generic.List<int>();
            var masks = new System.Collections.Generic.List<int>();
            foreach (var plot in _plots)
            {
                if (plot.Gone || plot.Body == null)
                {
                    continue;
                }

                spots.AddRange(new[]
                {
                    plot.Where.x, plot.Where.y, plot.Where.z, plot.Yaw, plot.Size,
                    plot.Up.x, plot.Up.y, plot.Up.z
                });
                kinds.Add(plot.Kind);
                looks.Add(plot.Look);
                ids.Add(plot.Id);

                // A shroom sends the bites it has left, a bush its berry mask.
                var food = plot.Kind == Bush
                    ? null
                    : plot.Body.GetComponent<FinalAscentFood>();
                masks.Add(food != null ? food.Bites : plot.Mask);
            }

            // No RPC when nothing stands; the count returned is the number of plots sent.
            if (ids.Count > 0)
            {
                via.RPC(nameof(FinalAscentFoodSync.RPC_FinalAscentFoodGrow),
                    to, spots.ToArray(), kinds.ToArray(), looks.ToArray(),
                    ids.ToArray(), masks.ToArray());
            }

            return ids.Count;
        }

        // The explosive growings since the last call, then reset.
        internal static int TakeBooms()
        {
            int took = _grewBoom;
            _grewBoom = 0;
            return took;
        }

        private static void SceneReset()
        {
            // The scene handle changes on each load. Only the records are dropped here, because
            // the bodies belong to the old scene.
            int key = SceneManager.GetActiveScene().handle;
            if (key != _sceneKey)
            {
                _sceneKey = key;
                _plots.Clear();
                _byId.Clear();
                _pending.Clear();
            }
        }

        // An inactive root kept across scene loads, where copies are made.
        private static Transform Attic()
        {
            // Made once, kept inactive and across loads, so every Grow copy starts inactive.
            if (_attic == null)
            {
                var root = new GameObject("FA_FoodNursery");
                root.SetActive(false);
                UnityEngine.Object.DontDestroyOnLoad(root);
                _attic = root.transform;
            }

            return _attic;
        }
    }
}
