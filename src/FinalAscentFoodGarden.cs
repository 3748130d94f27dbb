/*
 * Grows food plots near the explorers and keeps every client's copy of them in step. Sprout finds
 * one spot per call, rolls the plot's kind, look, size and id, and broadcasts the result. Plant
 * turns the received arrays back into seeds, and PlantOne builds the bodies. A seed that arrives
 * before the stills or the bush stock are ready is parked in _pending until Flush retries it.
 * Eaten takes away bunches or bites by id, CatchUp resends every standing plot to a latecomer, and
 * SceneReset drops all bookkeeping whenever the active scene changes.
 */
using System.Collections.Generic;
using HarmonyLib;
using Peak;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;
using UnityEngine.SceneManagement;
using Object = UnityEngine.Object;

namespace TrueFinalAscent
{
    using Player = Photon.Realtime.Player;
    // Shrooms, berry bushes and the boom shroom, scattered on open,
    // walkable, hazard-free ground near the explorers.
    //
    // A bush plot hangs one food copy per spawn-point slot set in its
    // mask; any other plot is a single food body. An eaten plot withers
    // or is destroyed.
    internal static class FinalAscentFoodGarden
    {
        /// <summary>
        /// One grown plot: the shared description every client builds from, plus the local body.
        /// These are the same values CatchUp packs for a latecomer.
        /// </summary>
        private sealed class Plot
        {
            internal int Id;
            internal byte Kind;
            internal byte Look;
            internal Vector3 Where, Up;
            internal float Yaw, Size;
            /// <summary>
            /// For a bush, bit n set means SpawnSpots child n still carries food. For any other
            /// kind, a non-zero value received here is used as the food's bite count instead of its
            /// default.
            /// </summary>
            internal int Mask;
            internal int Item = -1; // a ravenous item's look index instead of a food
            internal GameObject Body;

            // slot → its food; shrooms keep theirs under Body.
            internal readonly Dictionary<int, FinalAscentFood> Hanging = new Dictionary<int, FinalAscentFood>();
            /// <summary>
            /// Set only by Remove. Gone plots stay in _plots but are skipped by every count and
            /// spacing check, and only Clear or SceneReset empties the list.
            /// </summary>
            internal bool Gone;
        }

        private static readonly List<Plot> _plots = new List<Plot>();
        /// <summary>
        /// Holds only plots not yet removed, because Remove deletes the entry; a second Eaten for
        /// the same id is therefore ignored.
        /// </summary>
        private static readonly Dictionary<int, Plot> _byId = new Dictionary<int, Plot>();

        // Seeds that arrived before the stills (or the bush stock) were
        // ready — retried by Flush.
        private struct Seed
        {
            internal Vector3 Where, Up;
            internal byte Kind, Look;
            internal float Yaw, Size;
            internal int Id, Mask, Item;
        }
        /// <summary>
        /// PlantOne refuses an id that is already here or in _byId, so a repeated RPC never grows a
        /// duplicate.
        /// </summary>
        private static readonly List<Seed> _pending = new List<Seed>();

        /// <summary>
        /// Radius of the random disc around an anchor explorer in which a spot is sought. Rise is
        /// the height above the anchor where the downward probe starts, and the probe reaches twice
        /// that far.
        /// </summary>
        private const float Around = 20f;
        private const float Rise = 12f;
        private const float Flat = 0.64f; // about 50 degrees of slope
        private const float Room = 1f; // gap kept clear around a plant
        private const float BushRoom = 2.2f;
        private const float ApartShroom = 1.2f;
        private const float ApartBush = 2.4f;
        private const float BushShare = 0.2f;
        private const float ShroomLeast = 1.1f, ShroomMost = 1.6f;
        private const float ItemLeast = 0.9f, ItemMost = 1.2f; // a ravenous item is a fistful
        private const int MostBushesNear = 3; // cap within BushNear
        private const float BushNear = 12f;
        private const float BushLeast = 0.6f, BushMost = 0.85f;
        /// <summary>
        /// The plot cap is min(MostPlots, PlotsPerPlayer × upright explorers), then scaled by
        /// GardenMore. For example, 3 explorers give min(280, 210) = 210 before scaling.
        /// </summary>
        private const int MostPlots = 280;
        private const int PlotsPerPlayer = 70;
        private const float HazardReach = 0.6f; // the plot body for environment checks
        private const float BushHazardReach = 1.3f; // a bush's harvest zone reaches further
        private const float FieldMost = 12f; // largest status field radius counted
        private const float FieldsEvery = 30f;
        /// <summary>
        /// -1 until Slots first finds a bush template; after that it caches the socket count, which
        /// is never above MostSlots.
        /// </summary>
        private static int _slots = -1;
        /// <summary>
        /// Reused buffer for OverlapSphereNonAlloc; colliders past the 64th are not examined.
        /// </summary>
        private static readonly Collider[] _near = new Collider[64];
        private static StatusField[] _fields = new StatusField[0];
        /// <summary>
        /// Starts in the past, and _fieldsStage starts at int.MinValue, so the first InField call
        /// always rescans.
        /// </summary>
        private static float _fieldsAt = -100f;
        private static int _fieldsStage = int.MinValue;
        /// <summary>
        /// One bit of the int mask per socket.
        /// </summary>
        private const int MostSlots = 16;
        private const int Tries = 24;
        /// <summary>
        /// Eight floats per plot in the spots array: x, y, z, yaw, size, then up x, y, z.
        /// </summary>
        private const int Stride = 8; // spot, yaw, size, up

        // Kind: 0 = shroom, 1 = berry bush, 2 = boom shroom (dynamite)
        private const byte Shroom = 0;
        private const byte Bush = 1;
        private const byte Boom = 2;
        private const float BoomLeast = 1.2f, BoomMost = 1.5f;

        // Plots are forgotten when the active scene changes.
        private static int _sceneKey;
        private static Transform _attic;
        /// <summary>
        /// Boom shrooms grown since TakeBooms last read and reset this count.
        /// </summary>
        private static int _grewBoom;

        // ---------- spreading out ----------

        internal static void Sprout(List<Character> around, List<Character> upright)
        {
            // Stale plots from a previous scene are dropped before anything is counted.
            SceneReset();
            int cap = Mathf.RoundToInt(Mathf.Min(MostPlots, PlotsPerPlayer * Mathf.Max(1, upright.Count))
                                       * FinalAscentRavenous.GardenMore);
            // Nothing grows until the still templates are ready. Only plots with a live body count
            // toward the cap.
            if (!FinalAscentFoodLook.StillReady || Standing() >= cap) return;

            // The bush roll happens once, before the tries. About one call in five aims for a
            // bush, and only when the stock has at least one socket.
            bool bush = FinalAscentFoodBushStock.Ready && Slots() > 0
                        && Random.value < BushShare;
            // Up to Tries random anchors are tried. The first spot that passes Ground is used and
            // the method returns, so at most one plot grows per call.
            for (int pick = 0; pick < Tries; pick++)
            {
                Character anchor = around[Random.Range(0, around.Count)];
                if (anchor == null) continue;
                if (!Ground(anchor.Center, bush, upright, out Vector3 spot, out Vector3 up)) continue;
                // With three bushes already within BushNear, this spot becomes a shroom instead.
                // It was checked with the wider bush spacing, so it still fits a shroom.
                if (bush && BushesNear(spot) >= MostBushesNear) bush = false;

                // Some plots carry a ravenous item instead.
                int item = FinalAscentRavenous.Scenery ? FinalAscentRavenousLook.PickStill(bush) : -1;

                // A boom shroom only while booms are wanted, and rarely.
                bool boom = item < 0 && !bush && FinalAscentFoodFrenzy.BoomNow
                            && FinalAscentFoodLook.BoomReady && Random.value < 0.03f;

                // The id is what Eaten and the duplicate checks in PlantOne match on.
                int id = FinalAscentShroomReaper.Ids(1);
                byte kind = bush ? Bush : boom ? Boom : Shroom;
                // A boom shroom keeps look 0, because PlantOne picks the dynamite still by kind
                // rather than by look.
                byte look = bush ? (byte)Random.Range(0, FinalAscentFoodLook.Berries.Length)
                    : boom ? Shroom
                    : (byte)Random.Range(0, FinalAscentFoodLook.Shrooms.Length);
                float size = bush ? Random.Range(BushLeast, BushMost)
                    : boom ? Random.Range(BoomLeast, BoomMost)
                    : item >= 0 ? Random.Range(ItemLeast, ItemMost)
                    : Random.Range(ShroomLeast, ShroomMost);
                float[] spots = { spot.x, spot.y, spot.z, Random.Range(0f, 360f), size, up.x, up.y, up.z };
                byte[] kinds = { kind };
                byte[] looks = { look };
                int[] ids = { id };
                // A new bush starts with every socket full. With 5 slots, (1 << 5) - 1 = 31, which
                // sets bits 0 to 4.
                int[] masks = { bush ? (1 << Slots()) - 1 : 0 };
                int[] items = item >= 0 ? new[] { item } : null;
                // The X RPC is used only when an item was picked. When Broadcast returns false,
                // the plot is planted locally with the same arrays instead.
                if (!(items != null
                        ? FinalAscentShroomReaper.Broadcast("RPC_FinalAscentFoodGrowX", spots, kinds, looks, ids, masks, items)
                        : FinalAscentShroomReaper.Broadcast("RPC_FinalAscentFoodGrow", spots, kinds, looks, ids, masks)))
                    Plant(spots, kinds, looks, ids, masks, items);
                return;
            }
        }

        private static bool Ground(Vector3 me, bool bush, List<Character> upright,
            out Vector3 spot, out Vector3 up)
        {
            spot = Vector3.zero;
            up = Vector3.up;
            // A random point within Around of the anchor is probed down from Rise above it for
            // Rise × 2, which finds ground up to Rise below the anchor. Slopes whose normal.y is
            // under Flat are refused.
            Vector2 across = Random.insideUnitCircle * Around;
            if (!FinalAscentBounceShrooms.Floor(new Vector3(me.x + across.x, me.y + Rise, me.z + across.y),
                                                Rise * 2f, out RaycastHit hit, true)
                || hit.normal.y < Flat) return false;
            // Never plant on top of one of our own bushes.
            if (hit.collider.GetComponentInParent<FinalAscentBerryBush>() != null) return false;
            // A bush's harvest zone reaches further than a shroom's body.
            if (Hazard(hit, bush ? BushHazardReach : HazardReach)) return false;
            Vector3 spotRaw = hit.point;

            float apart = bush ? ApartBush : ApartShroom;
            float room = bush ? BushRoom : Room;
            // Keeps the spot clear of standing explorers: a horizontal distance under room
            // together with a height gap under 2.5 rejects it.
            foreach (Character bodies in upright)
            {
                Vector3 mid = bodies.Center;
                if ((mid.x - spotRaw.x) * (mid.x - spotRaw.x) + (mid.z - spotRaw.z) * (mid.z - spotRaw.z) < room * room
                    && Mathf.Abs(mid.y - spotRaw.y) < 2.5f) return false;
            }
            // Any bush involved keeps the wider gap.
            foreach (Plot others in _plots)
            {
                // For example, a shroom beside a bush needs 2.4 apart, while two shrooms need only
                // 1.2.
                float min = others.Kind == Bush || bush ? ApartBush : apart;
                if (others.Gone == false && (others.Where - spotRaw).sqrMagnitude < min * min) return false;
            }

            // A sphere of radius reach, centred reach + 0.15 along the normal so its bottom sits
            // 0.15 above the ground, must not touch terrain. This rejects spots under overhangs or
            // pressed against walls.
            float reach = bush ? 0.6f : 0.25f;
            if (Physics.CheckSphere(spotRaw + hit.normal * (reach + 0.15f), reach,
                                    HelperFunctions.terrainMapMask, QueryTriggerInteraction.Ignore)) return false;

            spot = spotRaw;
            // Lean halfway toward the slope.
            up = Vector3.Slerp(Vector3.up, hit.normal, 0.5f).normalized;
            return true;
        }

        // Anything on the plot that would hurt an explorer: a hazard layer,
        // a collision modifier that damages or petrifies, a sticky cactus,
        // lava, or a hurting status field nearby.
        private static bool Hazard(RaycastHit hit, float reach)
        {
            if (Harmful(hit.collider)) return true;
            // Checks all layers with triggers included, so trigger-only hazards within reach count
            // as well.
            int found = Physics.OverlapSphereNonAlloc(hit.point, reach, _near, -1, QueryTriggerInteraction.Collide);
            for (int took = 0; took < found; took++)
                if (Harmful(_near[took])) return true;
            return InField(hit.point);
        }

        private static bool Harmful(Collider hull)
        {
            if (hull == null) return false;
            // NameToLayer returns -1 when no layer has that name, and no object's layer equals -1.
            if (hull.gameObject.layer == LayerMask.NameToLayer("Hazard")) return true;

            // Judge the modifier by its effects, not by its presence.
            CollisionModifier modifier = hull.GetComponentInParent<CollisionModifier>();
            if (modifier != null && modifier.applyEffects && (modifier.damage > 0 || modifier.applyPetrify))
                return true;
            if (hull.GetComponentInParent<StickyCactus>() != null) return true;
            if (hull.GetComponentInParent<Lava>() != null || hull.GetComponentInParent<MovingLava>() != null)
                return true;
            return false;
        }

        private static bool InField(Vector3 at)
        {
            // The field list is refreshed every FieldsEvery seconds or on a new stage.
            int stage = FinalAscentShroomReaper.StageKey();
            if (Time.time >= _fieldsAt || stage != _fieldsStage)
            {
                _fieldsAt = Time.time + 30f;
                _fieldsStage = stage;
                _fields = Object.FindObjectsByType<StatusField>(FindObjectsSortMode.None);
            }
            foreach (StatusField field in _fields)
            {
                if (field == null || !field.isActiveAndEnabled || !Hurts(field)) continue;
                // Fields too large to be a local hazard are skipped.
                float naked = field.respectScale ? field.radius * field.transform.lossyScale.x : field.radius;
                if (naked > FieldMost) continue;
                // Own ring plus the plot's own reach, as on the ground.
                float reach = naked + HazardReach;
                // Compares full 3D distance, so a field well above or below the spot does not
                // block it.
                if ((field.transform.position - at).sqrMagnitude < reach * reach) return true;
            }
            return false;
        }

        // Harmful by its declared amounts, not by its presence.
        private static bool Hurts(StatusField field)
        {
            if (field.statusAmountPerSecond > 0f || field.statusAmountOnEntry > 0f) return true;
            // Extra statuses count only when one of them adds status per second.
            return field.additionalStatuses != null
                   && field.additionalStatuses.Exists(more => more != null && more.statusAmountPerSecond > 0f);
        }

        // Bushes standing within BushNear.
        private static int BushesNear(Vector3 at)
        {
            int count = 0;
            foreach (Plot plot in _plots)
                if (!plot.Gone && plot.Kind == Bush && (plot.Where - at).sqrMagnitude < BushNear * BushNear) count++;
            return count;
        }

        private static int Slots()
        {
            if (_slots >= 0) return _slots;
            GameObject template = FinalAscentFoodBushStock.Template;
            if (template == null) return 0;
            // A template without a SpawnSpots child caches 0, which stops Sprout from ever
            // choosing a bush.
            Transform spots = template.transform.Find("SpawnSpots");
            _slots = spots != null ? Mathf.Min(spots.childCount, MostSlots) : 0;
            FinalAscentFoodFrenzy.Note($"Berry bush with {_slots} berry slots.");
            return _slots;
        }

        private static int Standing()
        {
            int count = 0;
            // Plots whose body was destroyed elsewhere are not counted.
            foreach (Plot plot in _plots)
                if (!plot.Gone && plot.Body != null) count++;
            return count;
        }

        // ---------- the plot lifecycle ----------

        internal static void Plant(float[] spots, byte[] kinds, byte[] looks, int[] ids, int[] masks,
            int[] items = null)
        {
            // Any missing array drops the whole batch.
            if (spots == null || kinds == null || looks == null || ids == null || masks == null) return;
            FinalAscentFoodFrenzy.Ensure();
            FinalAscentFoodFrenzy.Linger();
            // Only as many seeds are planted as every array covers. For example, 24 floats (3
            // seeds) with 2 kinds plant 2. Items may be shorter, and then the missing ones fall
            // back to -1.
            int left = Mathf.Min(spots.Length / Stride, kinds.Length);
            left = Mathf.Min(left, Mathf.Min(looks.Length, ids.Length));
            left = Mathf.Min(left, masks.Length);
            for (int took = 0; took < left; took++)
            {
                int at = took * Stride;
                PlantOne(new Seed
                {
                    Where = new Vector3(spots[at], spots[at + 1], spots[at + 2]),
                    Yaw = spots[at + 3], Size = spots[at + 4],
                    Up = new Vector3(spots[at + 5], spots[at + 6], spots[at + 7]),
                    Kind = kinds[took], Look = looks[took], Id = ids[took], Mask = masks[took],
                    Item = items != null && took < items.Length ? items[took] : -1,
                });
            }
        }

        private static void PlantOne(Seed seed)
        {
            SceneReset();
            // Seeds are ignored once the frenzy has closed, and so are ids that are already
            // planted or already waiting.
            if (FinalAscentFoodFrenzy.Closed || _byId.ContainsKey(seed.Id)
                || _pending.Exists(one => one.Id == seed.Id)) return;
            bool bush = seed.Kind == Bush;
            // Wait for the stills and the bush stock. A bush whose stock
            // failed to read is dropped.
            if (!FinalAscentFoodLook.StillReady || (bush && !FinalAscentFoodBushStock.Ready))
            {
                // A non-bush seed, or a bush whose stock may still load, waits in _pending; Warm
                // is called for either. A bush whose stock has failed is dropped here.
                if (!bush || !FinalAscentFoodBushStock.Failed)
                {
                    _pending.Add(seed);
                    FinalAscentFoodBushStock.Warm();
                }
                return;
            }

            // A bush is built from the stock template; every other kind picks a still copy below.
            GameObject body = bush ? Grow(FinalAscentFoodBushStock.Template, seed) : null;
            Plot plot;
            if (!bush)
            {
                // A boom seed uses the dynamite still. A shroom look out of range falls back to an
                // empty name.
                string food = seed.Kind == Boom ? "Dynamite"
                    : seed.Look < FinalAscentFoodLook.Shrooms.Length ? FinalAscentFoodLook.Shrooms[seed.Look] : "";
                GameObject copy = seed.Item >= 0 ? FinalAscentRavenousLook.Still(seed.Item) : null;
                // If the ravenous still is missing, the plot becomes ordinary food, and Item is
                // reset so that CatchUp reports none.
                if (copy == null) { seed.Item = -1; copy = FinalAscentFoodLook.Still(food); }
                if (copy == null) return;
                body = Grow(copy, seed);
                if (seed.Item >= 0)
                {
                    // A ravenous item is lifted along its own up axis by Foot times its vertical
                    // scale.
                    body.transform.position += body.transform.up
                        * (FinalAscentRavenousLook.Foot(seed.Item) * body.transform.localScale.y);
                    food = copy.name;
                }
                FinalAscentFood one = body.AddComponent<FinalAscentFood>();
                one.enabled = false; // enabled later
                one.Id = seed.Id;
                one.Item = seed.Item;
                // A non-zero incoming mask, such as the remaining bites resent by CatchUp, takes
                // precedence over the food's default bite count.
                one.Bites = seed.Mask > 0 ? seed.Mask : FinalAscentFoodLook.BitesOf(food);
                if (seed.Kind == Boom) _grewBoom++;
            }
            if (body == null) return;

            plot = new Plot
            {
                Id = seed.Id, Kind = seed.Kind, Look = seed.Look,
                Where = seed.Where, Up = seed.Up, Yaw = seed.Yaw, Size = seed.Size,
                Mask = seed.Mask, Item = seed.Item, Body = body,
            };
            if (bush)
            {
                // The bush component receives the same Hanging dictionary that Hang fills and
                // Eaten empties.
                body.AddComponent<FinalAscentBerryBush>().Wrap(plot.Hanging);
                Hang(plot);
                // A bush that hung no bunch (no sockets, no still, or an empty mask) is destroyed
                // and never registered.
                if (plot.Hanging.Count == 0) { Object.Destroy(body); return; }
            }

            // Activated only after all setup is done, so Awake on the added components runs once,
            // on the finished body.
            body.SetActive(true);
            _plots.Add(plot);
            _byId[plot.Id] = plot;
            FinalAscentFoodLook.Plop(seed.Where, bush);
        }

        private static GameObject Grow(GameObject template, Seed seed)
        {
            // Instantiating under the inactive attic keeps the copy asleep. It is then unparented
            // and moved into the active scene, so it unloads with that scene instead of surviving
            // loads with the attic.
            GameObject body = Object.Instantiate(template, Attic(), false);
            body.name = template.name;
            body.SetActive(false);
            body.transform.SetParent(null, false);
            SceneManager.MoveGameObjectToScene(body, SceneManager.GetActiveScene());
            // Yaw turns the body about its own up first, and then the body is tilted onto the
            // stored up. A near-zero up falls back to world up.
            Vector3 n = seed.Up.sqrMagnitude > 0.01f ? seed.Up.normalized : Vector3.up;
            body.transform.SetPositionAndRotation(seed.Where,
                Quaternion.FromToRotation(Vector3.up, n) * Quaternion.Euler(0f, seed.Yaw, 0f));
            // Size multiplies the template's own scale; for example, 0.7 on a unit template gives
            // 0.7.
            body.transform.localScale = template.transform.localScale * seed.Size;
            body.AddComponent<FinalAscentShroomGrow>();
            return body;
        }

        // Every SpawnSpots child whose bit is set in the plot's mask gets
        // one food copy.
        private static void Hang(Plot plot)
        {
            Transform spots = plot.Body.transform.Find("SpawnSpots");
            string food = plot.Look < FinalAscentFoodLook.Berries.Length ? FinalAscentFoodLook.Berries[plot.Look] : "";
            GameObject copy = plot.Item >= 0 ? FinalAscentRavenousLook.Still(plot.Item) : null;
            if (copy == null) { plot.Item = -1; copy = FinalAscentFoodLook.Still(food); }
            if (spots == null || copy == null) return;
            // Mask bits at or above MostSlots are ignored.
            int left = Mathf.Min(spots.childCount, MostSlots);
            for (int slot = 0; slot < left; slot++)
            {
                if ((plot.Mask & (1 << slot)) == 0) continue;
                Transform socket = spots.GetChild(slot);
                GameObject one = Object.Instantiate(copy, socket, false);
                one.name = copy.name;
                one.transform.localPosition = Vector3.zero;
                one.transform.localRotation = Quaternion.Euler(0f, Random.Range(0f, 360f), 0f);
                // keep the piece at picture size whatever the socket's own scale
                Vector3 ls = socket.lossyScale, want = copy.transform.localScale;
                // Divides out the socket's world scale so the piece ends up at the still's size
                // times plot.Size. For example, a socket at world scale 0.5 with want 1 and Size
                // 0.8 gives a local scale of 1.6, which is 0.8 in the world.
                one.transform.localScale = new Vector3(want.x / Mathf.Max(ls.x, 0.01f),
                    want.y / Mathf.Max(ls.y, 0.01f), want.z / Mathf.Max(ls.z, 0.01f)) * plot.Size;
                FinalAscentFood food_ = one.AddComponent<FinalAscentFood>();
                food_.enabled = false; // enabled later
                food_.Id = plot.Id;
                food_.Slot = slot;
                food_.Item = plot.Item;
                one.SetActive(true);
                plot.Hanging[slot] = food_;
            }
        }

        // A bush loses the eaten bunch and withers when the last one is
        // gone; any other plot ends when its food has no bites left.
        internal static void Eaten(int id, int slot)
        {
            if (!_byId.TryGetValue(id, out Plot plot) || plot.Gone) return;
            if (plot.Kind == Bush && slot >= 0)
            {
                // The slot's bit is cleared even when no bunch is found in Hanging, and clearing
                // the last bit withers the bush. For example, mask 5 (slots 0 and 2) leaves 1
                // after slot 2 is eaten.
                plot.Mask &= ~(1 << slot);
                if (plot.Hanging.TryGetValue(slot, out FinalAscentFood one))
                {
                    plot.Hanging.Remove(slot);
                    if (one != null) one.Vanish();
                }
                if (plot.Mask == 0) Remove(plot, true);
            }
            else
            {
                FinalAscentFood held = plot.Body != null ? plot.Body.GetComponent<FinalAscentFood>() : null;
                // When there is no food component, or Nibble returns true, the plot ends and its
                // body is destroyed rather than withered.
                if (held == null || held.Nibble()) Remove(plot, false);
            }
        }

        // Softens a bush, then withers or destroys the body.
        private static void Remove(Plot plot, bool wither)
        {
            // The plot is marked gone and unindexed before its body is touched, so a plot whose
            // body is already destroyed still counts as removed.
            plot.Gone = true;
            _byId.Remove(plot.Id);
            if (plot.Body == null) return;
            FinalAscentBerryBush bush = plot.Body.GetComponent<FinalAscentBerryBush>();
            if (bush != null) bush.Soften();
            FinalAscentShroomGrow grow = plot.Body.GetComponent<FinalAscentShroomGrow>();
            // Withering needs the grow component; without it the body is destroyed at once.
            if (wither && grow != null) grow.Wither();
            else Object.Destroy(plot.Body);
        }

        // Shutting down: everything standing withers. Returns how many.
        internal static int Clear()
        {
            int burnt = 0;
            // Only plots still standing are counted. All lists, waiting seeds included, are
            // emptied afterwards.
            foreach (Plot plot in _plots)
            {
                if (plot.Gone) continue;
                Remove(plot, true);
                burnt++;
            }
            _plots.Clear();
            _byId.Clear();
            _pending.Clear();
            return burnt;
        }

        internal static void Flush()
        {
            if (_pending.Count == 0 || !FinalAscentFoodLook.StillReady) return;
            // A bush waits until its stock is ready or has failed.
            var wait = new List<Seed>();
            // Walks backwards so that RemoveAt skips nothing. Ready seeds are collected separately
            // because PlantOne may add a seed back to _pending.
            for (int took = _pending.Count - 1; took >= 0; took--)
            {
                Seed one = _pending[took];
                if (one.Kind != Bush || FinalAscentFoodBushStock.Ready || FinalAscentFoodBushStock.Failed)
                {
                    _pending.RemoveAt(took);
                    wait.Add(one);
                }
            }
            // A bush whose stock failed reaches PlantOne here and is dropped there.
            foreach (Seed one in wait) PlantOne(one);
        }

        // ---------- latecomers ----------

        internal static int CatchUp(PhotonView via, Player to)
        {
            SceneReset();
            if (!FinalAscentFoodFrenzy.Wanted) return 0;
            var spot = new List<float>();
            var kind = new List<byte>();
            var look = new List<byte>();
            var id = new List<int>();
            var mask = new List<int>();
            var item = new List<int>();
            bool ravenous = false;
            foreach (Plot plot in _plots)
            {
                if (plot.Gone || plot.Body == null) continue;
                spot.AddRange(new[] { plot.Where.x, plot.Where.y, plot.Where.z, plot.Yaw, plot.Size,
                                      plot.Up.x, plot.Up.y, plot.Up.z });
                kind.Add(plot.Kind);
                look.Add(plot.Look);
                id.Add(plot.Id);
                // For non-bush plots the remaining bites travel in the mask slot, so the
                // latecomer's PlantOne restores them. Bushes send their live socket mask.
                FinalAscentFood held = plot.Kind == Bush ? null
                    : plot.Body.GetComponent<FinalAscentFood>();
                mask.Add(held != null ? held.Bites : plot.Mask);
                item.Add(plot.Item);
                ravenous |= plot.Item >= 0;
            }
            // The X RPC goes out only when some plot carries an item; ordinary plots then send -1
            // in items.
            if (id.Count > 0 && ravenous)
                via.RPC("RPC_FinalAscentFoodGrowX", to,
                    spot.ToArray(), kind.ToArray(), look.ToArray(), id.ToArray(), mask.ToArray(), item.ToArray());
            else if (id.Count > 0)
                via.RPC("RPC_FinalAscentFoodGrow", to,
                    spot.ToArray(), kind.ToArray(), look.ToArray(), id.ToArray(), mask.ToArray());
            return id.Count;
        }

        internal static int TakeBooms()
        {
            // Read and reset, so each boom is reported only once.
            int at = _grewBoom;
            _grewBoom = 0;
            return at;
        }

        // ---------- scene hygiene ----------

        private static void SceneReset()
        {
            // A change of active scene handle empties every list. The old bodies were moved into
            // the old scene and unload with it.
            int key = SceneManager.GetActiveScene().handle;
            if (key == _sceneKey) return;
            _sceneKey = key;
            _plots.Clear();
            _byId.Clear();
            _pending.Clear();
        }

        private static Transform Attic()
        {
            if (_attic == null)
            {
                // Inactive and kept across loads, so copies instantiated under it stay asleep
                // until Grow moves them out.
                GameObject box = new GameObject("FA_FoodNursery");
                box.SetActive(false);
                Object.DontDestroyOnLoad(box);
                _attic = box.transform;
            }
            return _attic;
        }
    }
}
