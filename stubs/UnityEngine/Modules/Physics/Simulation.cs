// Stand-in machinery of the physics module's step (never named by src/), run at the physics slot of the frame and by
// Physics.Simulate: the forces added to a body since the last step act on it, a non-kinematic body (not put to sleep) falls by Physics.gravity when useGravity, its damping
// wears its velocities off, and it moves by its velocity, axis by axis, until its bounds meet a solid collider's bounds,
// where that part of its velocity stops (a still solid it starts within reach of, its centre outside or just past the
// face, as at a flat ground's top, holds it). Bodies joined by joints move as one set from their root, the body their
// joints lead to that has no joint of its own, at their momentum over their whole mass, and a set held by a joint to
// the world stays where it is. Then every
// pair of active colliders whose bounds meet (one of them on a body; layers per the collision matrix) sends
// OnTriggerEnter once on each side and OnTriggerExit when they part, or, both solid, OnCollisionEnter with a Collision
// to both. No rotation, friction, bounce or joint forces.
using System;
using System.Collections.Generic;

namespace UnityEngine.StandIn
{
    internal static class Simulation
    {
        // The gap a stopped body keeps from the solid it stands on; bounds this close count as touching.
        private const float Skin = 0.001f;

        // How far past a still solid's face a body's centre may start and still be held on that face.
        private const float Depth = 0.05f;

        // The pairs that touched after the last step (by the colliders' ids), and whether each is a trigger pair.
        private static Dictionary<(int, int), (Collider, Collider, bool)> touching = new Dictionary<(int, int), (Collider, Collider, bool)>();

        internal static void Step(float dt)
        {
            List<Collider> live = Queries.Live().FindAll(c => c.bounds.size != Vector3.zero);
            var owner = new Dictionary<Collider, Rigidbody>();
            foreach (Collider c in live)
            {
                owner[c] = c.attachedRigidbody;
            }
            var lead = new Dictionary<Rigidbody, Rigidbody>();
            var joined = new HashSet<(Rigidbody, Rigidbody)>();
            foreach (Object o in Registry.Find(typeof(Joint), false, false, false))
            {
                var joint = (Joint)o;
                Rigidbody own = joint.GetComponent<Rigidbody>();
                if (own == null)
                {
                    continue;
                }
                lead[own] = lead.TryGetValue(own, out Rigidbody was) && was == null ? null : joint.connectedBody;
                if (joint.connectedBody != null)
                {
                    if (!joint.enableCollision)
                    {
                        joined.Add((own, joint.connectedBody));
                        joined.Add((joint.connectedBody, own));
                    }
                }
            }
            var hitAt = new Dictionary<Rigidbody, Vector3>();
            List<Rigidbody> bodies = Registry.Find(typeof(Rigidbody), false, false, false).ConvertAll(o => (Rigidbody)o);
            foreach (Rigidbody body in bodies)
            {
                body.linearVelocity += body.pendingVelocity;
                body.pendingVelocity = Vector3.zero;
            }
            var sets = new Dictionary<Rigidbody, List<Rigidbody>>();
            var rootOf = new Dictionary<Rigidbody, Rigidbody>();
            foreach (Rigidbody body in bodies)
            {
                Rigidbody root = Root(body, lead);
                if (root != null)
                {
                    (sets.TryGetValue(root, out List<Rigidbody> set) ? set : sets[root] = new List<Rigidbody>()).Add(body);
                    rootOf[body] = root;
                }
            }
            // A set moves as one body: its velocity is its moving bodies' momentum over their whole mass.
            foreach (KeyValuePair<Rigidbody, List<Rigidbody>> pair in sets)
            {
                List<Rigidbody> moving = pair.Value.FindAll(one => !one.isKinematic);
                if (pair.Key.isKinematic || pair.Key.IsSleeping() || moving.Count < 2)
                {
                    continue;
                }
                float mass = 0f;
                Vector3 momentum = Vector3.zero;
                foreach (Rigidbody one in moving)
                {
                    mass += one.mass;
                    momentum += one.linearVelocity * one.mass;
                }
                moving.ForEach(one => one.linearVelocity = mass > 0f ? momentum / mass : pair.Key.linearVelocity);
            }
            foreach (Rigidbody body in bodies)
            {
                if (body.isKinematic || body.IsSleeping() || (rootOf.TryGetValue(body, out Rigidbody its) && its != body))
                {
                    continue;
                }
                bool free = sets.ContainsKey(body);
                Vector3 v = body.linearVelocity + (body.useGravity && free ? Physics.gravity * dt : Vector3.zero);
                body.linearVelocity = v / (1f + dt * body.linearDamping);
                body.angularVelocity /= 1f + dt * body.angularDamping;
                if (free)
                {
                    Move(body, sets[body], dt, live, owner, joined, hitAt);
                    sets[body].ForEach(one => one.linearVelocity = one.isKinematic ? one.linearVelocity : body.linearVelocity);
                }
            }
            Contacts(live, owner, joined, hitAt);
        }

        private static bool Meets(Collider a, Rigidbody ra, Collider b, Rigidbody rb, HashSet<(Rigidbody, Rigidbody)> joined)
        {
            int la = a.gameObject.layer, lb = b.gameObject.layer;
            int excludeA = a.excludeLayers.value | (ra != null ? ra.excludeLayers.value : 0);
            int excludeB = b.excludeLayers.value | (rb != null ? rb.excludeLayers.value : 0);
            return !Physics.GetIgnoreLayerCollision(la, lb) && !Physics.Ignored(a, b) && (excludeA & (1 << lb)) == 0
                && (excludeB & (1 << la)) == 0 && (ra == null || rb == null || !joined.Contains((ra, rb)));
        }

        // The body a joined body's joints lead to that has no joint of its own; null when a joint holds it to the world.
        private static Rigidbody Root(Rigidbody body, Dictionary<Rigidbody, Rigidbody> lead)
        {
            for (int i = 0; i < 64 && body != null && lead.TryGetValue(body, out Rigidbody next); i++)
            {
                body = next;
            }
            return body != null && !lead.ContainsKey(body) ? body : null;
        }

        // The set's bounds swept along its root's motion, axis by axis: each axis stops short of the first solid
        // bounds met across it, or at once when the set's bounds already reach into a still solid whose face the motion
        // goes toward and its centre is outside of, at or just past (Depth), and that axis' velocity is then zero. The set's bodies that hang under none
        // of its others move along.
        private static void Move(Rigidbody body, List<Rigidbody> set, float dt, List<Collider> live, Dictionary<Collider, Rigidbody> owner, HashSet<(Rigidbody, Rigidbody)> joined, Dictionary<Rigidbody, Vector3> hitAt)
        {
            Vector3 d = body.linearVelocity * dt;
            RigidbodyConstraints frozen = body.constraints;
            d = new Vector3((frozen & RigidbodyConstraints.FreezePositionX) != 0 ? 0f : d.x, (frozen & RigidbodyConstraints.FreezePositionY) != 0 ? 0f : d.y, (frozen & RigidbodyConstraints.FreezePositionZ) != 0 ? 0f : d.z);
            if (d.sqrMagnitude < 1e-18f)
            {
                return;
            }
            List<Collider> own = live.FindAll(c => set.Contains(owner[c]) && !c.isTrigger);
            Vector3 moved = d;
            if (own.Count > 0)
            {
                Bounds box = own[0].bounds;
                own.ForEach(c => box.Encapsulate(c.bounds));
                List<Collider> solids = live.FindAll(c => !c.isTrigger && !set.Contains(owner[c]) && own.Exists(o => Meets(o, owner[o], c, owner[c], joined)));
                for (int i = 0; i < 3; i++)
                {
                    float reach = Math.Abs(d[i]);
                    Vector3 at = box.center + Vector3.Scale(moved, new Vector3(i > 0 ? 1f : 0f, i > 1 ? 1f : 0f, 0f));
                    foreach (Collider c in solids)
                    {
                        Bounds solid = c.bounds;
                        float half = solid.extents[i];
                        solid.extents += box.extents;
                        int j = (i + 1) % 3, k = (i + 2) % 3;
                        if (reach == 0f || at[j] <= solid.min[j] || at[j] >= solid.max[j] || at[k] <= solid.min[k] || at[k] >= solid.max[k])
                        {
                            continue;
                        }
                        float gap = d[i] > 0f ? solid.min[i] - at[i] : at[i] - solid.max[i];
                        float past = d[i] > 0f ? at[i] - (solid.center[i] - half) : solid.center[i] + half - at[i];
                        // Within a still solid's reach, its centre outside the solid or at most Depth past the face it goes
                        // toward (as at a flat ground's top): the set stays where it is.
                        bool reached = gap < 0f && past <= Depth && (owner[c] == null || owner[c].isKinematic);
                        if (reached || (gap >= 0f && gap < reach + Skin))
                        {
                            reach = reached ? 0f : Math.Max(0f, gap - Skin);
                        }
                    }
                    if (reach < Math.Abs(d[i]))
                    {
                        moved[i] = Math.Sign(d[i]) * reach;
                        hitAt[body] = hitAt.TryGetValue(body, out Vector3 was) ? was : body.linearVelocity;
                        Vector3 v = body.linearVelocity;
                        v[i] = 0f;
                        body.linearVelocity = v;
                    }
                }
            }
            foreach (Rigidbody one in set)
            {
                if (one == body || !set.Exists(o => o != one && one.transform.IsChildOf(o.transform)))
                {
                    one.transform.position += moved;
                }
            }
        }

        private static void Contacts(List<Collider> live, Dictionary<Collider, Rigidbody> owner, HashSet<(Rigidbody, Rigidbody)> joined, Dictionary<Rigidbody, Vector3> hitAt)
        {
            var now = new Dictionary<(int, int), (Collider, Collider, bool)>();
            var sends = new List<Action>();
            foreach (Collider a in live)
            {
                Rigidbody ra = owner[a];
                if (ra == null)
                {
                    continue;
                }
                Bounds near = a.bounds;
                near.Expand(Skin * 2f);
                foreach (Collider b in live)
                {
                    Rigidbody rb = owner[b];
                    if (rb == ra || (rb != null && b.GetInstanceID() < a.GetInstanceID()) || !near.Intersects(b.bounds) || !Meets(a, ra, b, rb, joined))
                    {
                        continue;
                    }
                    bool trigger = a.isTrigger || b.isTrigger;
                    if (!trigger && ra.isKinematic && (rb == null || rb.isKinematic))
                    {
                        continue;
                    }
                    var key = (a.GetInstanceID(), b.GetInstanceID());
                    now[key] = (a, b, trigger);
                    if (touching.ContainsKey(key))
                    {
                        continue;
                    }
                    if (trigger)
                    {
                        sends.Add(() => Send(a, ra, "OnTriggerEnter", b));
                        sends.Add(() => Send(b, rb, "OnTriggerEnter", a));
                    }
                    else
                    {
                        Vector3 va = hitAt.TryGetValue(ra, out Vector3 was) ? was : ra.linearVelocity;
                        Vector3 vb = rb == null ? Vector3.zero : hitAt.TryGetValue(rb, out Vector3 wasB) ? wasB : rb.linearVelocity;
                        sends.Add(() => Send(a, ra, "OnCollisionEnter", Touch(a, b, va - vb)));
                        sends.Add(() => Send(b, rb, "OnCollisionEnter", Touch(b, a, vb - va)));
                    }
                }
            }
            foreach (KeyValuePair<(int, int), (Collider, Collider, bool)> pair in touching)
            {
                (Collider a, Collider b, bool trigger) = pair.Value;
                if (trigger && !now.ContainsKey(pair.Key) && Object.IsAlive(a) && Object.IsAlive(b))
                {
                    sends.Add(() => Send(a, a.attachedRigidbody, "OnTriggerExit", b));
                    sends.Add(() => Send(b, b.attachedRigidbody, "OnTriggerExit", a));
                }
            }
            touching = now;
            sends.ForEach(send => send());
        }

        // The collision as self sees it: the other collider, one contact in the middle of where the bounds meet, its
        // normal along the axis they overlap least, pointing from the other to self.
        private static Collision Touch(Collider self, Collider other, Vector3 relative)
        {
            Bounds a = self.bounds, b = other.bounds;
            Vector3 lo = Vector3.Max(a.min, b.min), hi = Vector3.Min(a.max, b.max);
            int axis = 0;
            for (int i = 1; i < 3; i++)
            {
                if (hi[i] - lo[i] < hi[axis] - lo[axis])
                {
                    axis = i;
                }
            }
            Vector3 normal = Vector3.zero;
            normal[axis] = a.center[axis] >= b.center[axis] ? 1f : -1f;
            var contact = new ContactPoint { m_This = self, m_Other = other, point = (lo + hi) * 0.5f, normal = normal };
            return new Collision { m_Collider = other, m_Contacts = new[] { contact }, relativeVelocity = relative };
        }

        // A message goes to the collider's object and to its body's object when that is another.
        private static void Send(Collider self, Rigidbody body, string message, object value)
        {
            if (!Object.IsAlive(self) || !self.gameObject.activeInHierarchy)
            {
                return;
            }
            self.gameObject.SendMessage(message, value, SendMessageOptions.DontRequireReceiver);
            if (Object.IsAlive(body) && body.gameObject != self.gameObject)
            {
                body.gameObject.SendMessage(message, value, SendMessageOptions.DontRequireReceiver);
            }
        }
    }
}
