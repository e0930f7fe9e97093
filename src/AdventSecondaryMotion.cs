/*
 * Simulates spring-driven secondary bones by moving a Verlet point at each node's tip on a fixed
 * 60 Hz tick, then blending the result into the bones once per rendered frame. Initialize caches
 * each node's rest local pose, its anchor-relative direction and its per-contact radii. Step,
 * driven from LateUpdate, adds up frame time, runs SimulateTick as often as whole ticks fit, then
 * slerps between the last two simulated rotations. Each tick first restores the rest pose, then
 * applies damping, stiffness and gravity, clamps the point to angle cones, pushes it out of
 * capsule contacts and turns the bone toward it. Hiding the renderers, large jumps and outfit
 * changes call ResetSimulation, which snaps every node back to rest.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace AdventSuit
{
    /// <summary>Secondary-bone spring simulation for the suit.</summary>
    [DefaultExecutionOrder(300)]
    public class AdventSecondaryMotion : MonoBehaviour
    {
        /// <summary>
        /// Per-bone settings; tip is a point in the bone's local space whose world position is
        /// simulated. A zero stiffness or maxAngle, or a negative gravityMultiplier, falls back to
        /// a per-category default in SimulateTick. The NonSerialized fields hold runtime state.
        /// </summary>
        [Serializable]
        public class Node
        {
            public Transform bone;
            public Transform anchor;
            public Vector3 tip;
            public float damping = 0.12f;
            public float stiffness;
            /// <summary>
            /// Added to each contact's radius in Initialize to give the collision distance.
            /// </summary>
            public float radius = 0.008f;
            /// <summary>
            /// Negative (the default) selects the category's gravity factor; zero disables gravity
            /// for this node.
            /// </summary>
            public float gravityMultiplier = -1f;
            public float maxAngle;
            /// <summary>
            /// Largest angle, in degrees, between the tip and the rest direction carried by the
            /// anchor; zero turns the chain cone off.
            /// </summary>
            public float maxChainAngle;
            public int category;
            /// <summary>
            /// Mode 1 shrinks each contact radius to the node's starting clearance, and mode 2
            /// skips contacts entirely.
            /// </summary>
            public int collisionMode;
            [NonSerialized] public Quaternion restRotation;
            [NonSerialized] public Quaternion simulatedRotation;
            /// <summary>
            /// simulatedRotation and previousRotation are the bone's local rotations after the last
            /// two ticks, and Step interpolates between them.
            /// </summary>
            [NonSerialized] public Quaternion previousRotation;
            [NonSerialized] public Vector3 restPosition;
            [NonSerialized] public Vector3 point;
            [NonSerialized] public Vector3 previous;
            /// <summary>
            /// Rest tip direction expressed in the anchor's local space, so it follows the anchor
            /// as the anchor animates.
            /// </summary>
            [NonSerialized] public Vector3 anchorDirection;
            /// <summary>
            /// Collision distance per contact, in units divided by lossy scale; SimulateTick
            /// multiplies it by the current scale.
            /// </summary>
            [NonSerialized] public float[] contactRadii;
            /// <summary>
            /// Once set, later Initialize calls keep the first captured rest pose rather than
            /// reading a displaced one.
            /// </summary>
            [NonSerialized] public bool ready;
        }

        /// <summary>
        /// A capsule from a to b, or a sphere at a when b is null.
        /// </summary>
        [Serializable]
        public class Contact
        {
            public Transform a;
            public Transform b;
            public float radius = 0.07f;
        }

        public Node[] nodes = new Node[0];
        public Contact[] contacts = new Contact[0];
        public int SimulatedBones { get { return nodes.Length; } }
        public float Gravity = 0.6f;
        public float MaxDistance = 30f;
        public bool ForceVisible;
        private ContactPose[] contactPoses;
        /// <summary>
        /// True while hidden, so the reset happens once on hiding and once more on reappearing
        /// rather than every frame.
        /// </summary>
        private bool suspended;
        private SkinnedMeshRenderer[] renderers;
        private bool initialized;
        /// <summary>
        /// Array references compared in Initialize; assigning new arrays forces setup again, while
        /// editing elements in place does not.
        /// </summary>
        private Node[] initializedNodes;
        private Contact[] initializedContacts;
        /// <summary>
        /// Moving more than 2 units between frames (squared distance over 4) resets the simulation.
        /// </summary>
        private Vector3 lastOrigin;
        /// <summary>
        /// Lets Step run only once per frame number, however many callers invoke it.
        /// </summary>
        private int previousFrame = -1;
        private float accumulatedTime;
        private const float Tick = 1f / 60f;
        /// <summary>Bones of outfit parts that are hidden; their nodes stay at rest.</summary>
        private readonly HashSet<Transform> removedBones = new HashSet<Transform>();

        /// <summary>
        /// World-space snapshot of one contact for the current tick. dynamic marks contacts under a
        /// simulated bone, whose endpoints move during the tick, so their closest point is read
        /// from live transforms instead.
        /// </summary>
        struct ContactPose
        {
            public Vector3 start, axis;
            public float lengthSquared;
            public bool active, arm, dynamic;
        }

        /// <summary>Caches the neutral pose and capsule contacts used by the simulation.</summary>
        public void Initialize()
        {
            // Returns early only when neither array has been replaced since the last setup.
            if (initialized && initializedNodes == nodes && initializedContacts == contacts) return;
            renderers = GetComponentsInChildren<SkinnedMeshRenderer>();
            // Lossy y scale floored at 0.01, so dividing stored distances by it stays finite.
            float scale = Mathf.Max(0.01f, Mathf.Abs(transform.lossyScale.y));
            foreach (Node n in nodes)
            {
                if (!n.bone) continue;
                if (!n.ready)
                {
                    n.restRotation = n.bone.localRotation;
                    n.restPosition = n.bone.localPosition;
                    // A node without an anchor gets a zero direction, which is used only when an
                    // anchor is set.
                    n.anchorDirection = n.anchor ? n.anchor.InverseTransformDirection(n.bone.TransformVector(n.tip)).normalized : Vector3.zero;
                }
                n.simulatedRotation = n.previousRotation = n.restRotation;
                n.previous = n.point = n.bone.TransformPoint(n.tip);
                n.contactRadii = new float[contacts.Length];
                for (int i = 0; i < contacts.Length; i++)
                {
                    Contact c = contacts[i];
                    if (c.a != null)
                    {
                        // The distance is divided by scale so the stored radius is scale-free and
                        // can be rescaled each tick.
                        float limit = c.radius + n.radius, distance = Vector3.Distance(n.point, Closest(n.point, c.a.position, c.b ? c.b.position : c.a.position)) / scale;
                        // Mode 1 keeps a node that starts near a capsule from being pushed away:
                        // limit 0.078 and clearance 0.05 store 0.048. Contacts with a null a keep
                        // 0, which SimulateTick skips.
                        n.contactRadii[i] = n.collisionMode == 1 ? Mathf.Min(limit, Mathf.Max(0f, distance - 0.002f)) : limit;
                    }
                }
                n.ready = true;
            }
            lastOrigin = transform.position;
            initializedNodes = nodes;
            initializedContacts = contacts;
            initialized = true;
            // Runs after the node loop, so dynamic flags use the current nodes.
            InitializeContactPoses();
        }

        /// <summary>Restores neutral local bone rotations before the Animator samples a frame.</summary>
        public void PrepareForAvatarPose()
        {
            Initialize();
            // Writing the rest local pose back means world positions read afterward depend only on
            // the parents, not on last frame's simulation.
            foreach (Node n in nodes)
                if (n.ready && n.bone) { n.bone.localRotation = n.restRotation; n.bone.localPosition = n.restPosition; }
        }

        /// <summary>Returns every simulation point and bone to its neutral pose.</summary>
        public void ResetSimulation()
        {
            Initialize();
            PrepareForAvatarPose();
            foreach (Node n in nodes)
            {
                if (!n.ready || !n.bone) continue;
                // Point and previous are set equal, so the node restarts with zero velocity.
                n.point = n.previous = n.bone.TransformPoint(n.tip);
                n.simulatedRotation = n.previousRotation = n.restRotation;
            }
            accumulatedTime = 0f;
            lastOrigin = transform.position;
        }

        /// <summary>
        /// Bit 1 removes the jacket's PhysicsBones (Bijou: the crown's bones), bit 2 the claws' bones
        /// (Bijou: the ornaments'). Every node restarts from rest.
        /// </summary>
        public void SetOutfitVisibility(int removed, string character)
        {
            bool bijou = character == "KosekiBijou";
            AdventJacketToggle jacket = GetComponent<AdventJacketToggle>();
            // Each call rebuilds the set from scratch, so passing 0 brings every node back.
            removedBones.Clear();
            foreach (Node n in nodes)
                if (n.bone && !bijou && (removed & 1) != 0 && jacket && Array.IndexOf(jacket.PhysicsBones, n.bone.name) >= 0) removedBones.Add(n.bone);
            foreach (SkinnedMeshRenderer r in GetComponentsInChildren<SkinnedMeshRenderer>(true))
                if ((removed & (bijou && r.name == "AdventBijouCrown" ? 1 : r.name == (bijou ? "AdventBijouOrnaments" : "AdventClaws") ? 2 : 0)) != 0) removedBones.UnionWith(r.bones);
            // Removed bones stay at the rest pose written here, because Step and SimulateTick skip
            // them.
            ResetSimulation();
        }

        /// <summary>Reports whether any of the suit's renderers is currently drawn.</summary>
        private bool Visible()
        {
            if (ForceVisible) return true;
            // Uses the renderer list cached by Initialize; destroyed or disabled entries are
            // ignored.
            if (renderers != null)
                foreach (SkinnedMeshRenderer r in renderers)
                    if (r && r.enabled && r.isVisible) return true;
            return false;
        }
        private void InitializeContactPoses()
        {
            contactPoses = new ContactPose[contacts.Length];
            for (int i = 0; i < contacts.Length; i++)
            {
                Contact c = contacts[i];
                // Contacts whose start bone name begins with "arm." are flagged; category 3 nodes
                // ignore them.
                ContactPose p = new ContactPose { active = c.a != null, arm = c.a != null && c.a.name.StartsWith("arm.", StringComparison.Ordinal) };
                if (p.active)
                {
                    foreach (Node n in nodes)
                        if (n.bone && (c.a.IsChildOf(n.bone) || (c.b != null && c.b.IsChildOf(n.bone)))) { p.dynamic = true; break; }
                }
                contactPoses[i] = p;
            }
        }

        private void CacheContacts()
        {
            // Builds the poses lazily if Initialize has not done so yet.
            if (contactPoses == null) InitializeContactPoses();
            for (int i = 0; i < contacts.Length; i++)
            {
                Contact c = contacts[i]; ContactPose p = contactPoses[i]; p.active = c.a != null;
                if (p.active)
                {
                    p.start = c.a.position; p.axis = (c.b ? c.b.position : p.start) - p.start;
                    // A null b gives a zero axis; the 1e-8 floor keeps the projection divide
                    // finite.
                    p.lengthSquared = Mathf.Max(p.axis.sqrMagnitude, 1e-8f);
                }
                contactPoses[i] = p;
            }
        }

        /// <summary>
        /// Projects p onto segment a–b, clamped to its ends: a=(0,0,0), b=(2,0,0), p=(3,1,0) gives
        /// t=6/4, clamped to 1, so (2,0,0).
        /// </summary>
        private static Vector3 Closest(Vector3 p, Vector3 a, Vector3 b)
        {
            Vector3 d = b - a;
            return a + d * Mathf.Clamp01(Vector3.Dot(p - a, d) / Mathf.Max(d.sqrMagnitude, 1e-8f));
        }

        /// <summary>Advances the fixed-step simulation once per rendered frame and applies the interpolated pose.</summary>
        public void Step(float deltaTime, int frame)
        {
            Initialize();
            if (frame == previousFrame) return;
            previousFrame = frame;
            if (!Visible())
            {
                if (!suspended) { ResetSimulation(); suspended = true; }
                return;
            }
            if (suspended) { ResetSimulation(); suspended = false; }
            // Zero, negative or non-finite frame times advance nothing.
            if (float.IsNaN(deltaTime) || float.IsInfinity(deltaTime) || deltaTime <= 0f) return;
            // A jump over 2 units or a frame longer than 0.2 s resets instead of flinging the
            // points.
            if ((transform.position - lastOrigin).sqrMagnitude > 4f || deltaTime > .2f) ResetSimulation();
            lastOrigin = transform.position;
            // Each frame adds at most 1/15 s, so with a carried remainder under one tick, no more
            // than four ticks run per frame.
            accumulatedTime += Mathf.Min(deltaTime, 1f / 15f);
            while (accumulatedTime + 1e-7f >= Tick) { SimulateTick(); accumulatedTime = Mathf.Max(0f, accumulatedTime - Tick); }
            // Leftover time blends the two latest ticks: a 0.04 s frame runs two ticks, leaves
            // about 0.0067 s and gives alpha 0.4.
            float alpha = Mathf.Clamp01(accumulatedTime / Tick);
            foreach (Node n in nodes)
            {
                if (!n.ready || !n.bone || removedBones.Contains(n.bone)) continue;
                n.bone.localPosition = n.restPosition;
                n.bone.localRotation = Quaternion.Slerp(n.previousRotation, n.simulatedRotation, alpha);
                // Re-apply the chain cone to the interpolated rotation, keeping it within the rest-angle limit.
                if (n.anchor != null && n.maxChainAngle > 0f)
                {
                    // Same fallback limits as SimulateTick, so the interpolated pose obeys the
                    // same rest cone.
                    float limit = n.maxAngle > 0f ? n.maxAngle : (n.category == 2 ? 9f : n.category == 3 ? 8f : n.category == 0 ? 55f : 20f);
                    // Up to six passes, since clamping back toward rest can push the tip out of
                    // the chain cone again.
                    for (int attempt = 0; attempt < 6; attempt++)
                    {
                        Vector3 direction = n.anchor.TransformDirection(n.anchorDirection), current = n.bone.TransformVector(n.tip);
                        if (Vector3.Angle(direction, current) <= n.maxChainAngle + .01f) break;
                        Vector3 target = Vector3.RotateTowards(direction, current, n.maxChainAngle * Mathf.Deg2Rad, 0f);
                        n.bone.rotation = Quaternion.FromToRotation(current, target) * n.bone.rotation;
                        n.bone.localRotation = Quaternion.RotateTowards(n.restRotation, n.bone.localRotation, limit);
                    }
                }
            }
        }

        private void SimulateTick()
        {
            // Restoring rest first makes root and rest below come from the parents' current pose.
            PrepareForAvatarPose();
            float scale = Mathf.Max(.01f, Mathf.Abs(transform.lossyScale.y));
            CacheContacts();
            foreach (Node n in nodes)
            {
                if (!n.ready || !n.bone || removedBones.Contains(n.bone)) continue;
                n.previousRotation = n.simulatedRotation;
                Vector3 root = n.bone.position, rest = n.bone.TransformPoint(n.tip);
                float length = Vector3.Distance(root, rest);
                // A tip at the bone's origin has no direction to swing.
                if (length < 1e-4f) continue;
                // Damping is clamped to 0.03–0.65, so 35–97% of the last tick's motion carries
                // over.
                Vector3 velocity = (n.point - n.previous) * (1f - Mathf.Clamp(n.damping, .03f, .65f));
                n.previous = n.point;
                float stiffness = n.stiffness > 0f ? n.stiffness : (n.category == 2 ? 145f : n.category == 3 ? 240f : n.category == 0 ? 75f : 150f);
                float gravity = n.gravityMultiplier >= 0f ? n.gravityMultiplier : (n.category == 2 ? .1f : n.category == 3 ? .12f : n.category == 0 ? 1f : .4f);
                float maximum = n.maxAngle > 0f ? n.maxAngle : (n.category == 2 ? 9f : n.category == 3 ? 8f : n.category == 0 ? 55f : 20f);
                // Stiffness closes a fraction of the gap to rest each tick, capped at all of it:
                // 150 × (1/60)² ≈ 0.042. Gravity scales Physics.gravity by Gravity, object scale
                // and the category factor.
                n.point += velocity + (rest - n.point) * Mathf.Clamp01(stiffness * Tick * Tick) + Physics.gravity * (Gravity * scale * Tick * Tick * gravity);
                bool collided = false; Vector3 collisionNormal = Vector3.zero;
                Vector3 offset = n.point - root;
                // A point that has collapsed onto the root falls back to the rest direction.
                if (offset.sqrMagnitude < 1e-10f) offset = rest - root;
                Vector3 target = Vector3.RotateTowards(rest - root, offset, maximum * Mathf.Deg2Rad, 0f);
                // Swings at most maximum degrees from rest and keeps the bone's length.
                n.point = root + target.normalized * length;
                // Category 2 nodes and collisionMode 2 never collide.
                if (n.category != 2 && n.collisionMode != 2)
                    for (int i = 0; i < contacts.Length; i++)
                    {
                        ContactPose c = contactPoses[i];
                        if (!c.active || (n.category == 3 && c.arm)) continue;
                        float limit = n.contactRadii[i] * scale;
                        if (limit <= 0f) continue;
                        Vector3 nearest = c.dynamic ? Closest(n.point, contacts[i].a.position, contacts[i].b ? contacts[i].b.position : contacts[i].a.position) : c.start + c.axis * Mathf.Clamp01(Vector3.Dot(n.point - c.start, c.axis) / c.lengthSquared);
                        Vector3 delta = n.point - nearest;
                        if (delta.sqrMagnitude >= limit * limit) continue;
                        // A point exactly on the axis is pushed along the rest direction, and
                        // skipped if rest also lies on the axis.
                        if (delta.sqrMagnitude < 1e-9f) delta = rest - nearest;
                        if (delta.sqrMagnitude <= 1e-9f) continue;
                        Vector3 normal = delta.normalized;
                        n.point = nearest + normal * limit;
                        // Normals from several contacts are summed into one plane for the velocity
                        // response below.
                        collisionNormal += normal;
                        collided = true;
                    }
                if (n.anchor != null && n.maxChainAngle > 0f)
                {
                    Vector3 anchored = n.anchor.TransformDirection(n.anchorDirection);
                    target = Vector3.RotateTowards(anchored.normalized * length, n.point - root, n.maxChainAngle * Mathf.Deg2Rad, 0f);
                    n.point = root + target.normalized * length;
                }
                // The world-space swing from rest to the point is clamped again, so the bone never
                // turns past maximum.
                Quaternion rotate = Quaternion.FromToRotation(rest - root, n.point - root);
                rotate = Quaternion.RotateTowards(Quaternion.identity, rotate, maximum);
                n.bone.rotation = rotate * n.bone.rotation;
                // Re-reads the tip from the rotated bone so the point matches the applied
                // rotation.
                n.point = n.bone.TransformPoint(n.tip);
                // After a collision, previous is placed so next tick's velocity is the motion
                // along the contact plane scaled by 0.65, dropping the part along the normal.
                if (collided) n.previous = n.point - Vector3.ProjectOnPlane(n.point - n.previous, collisionNormal.normalized) * .65f;
                // A non-finite result snaps the node back to rest, so bad values don't persist.
                if (!Finite(n.point) || !Finite(n.previous)) { n.previous = n.point = rest; n.bone.localRotation = n.restRotation; }
                n.simulatedRotation = n.bone.localRotation;
            }
        }

        private static bool Finite(Vector3 p)
        {
            return !float.IsNaN(p.x) && !float.IsNaN(p.y) && !float.IsNaN(p.z)
                && !float.IsInfinity(p.x) && !float.IsInfinity(p.y) && !float.IsInfinity(p.z);
        }

        private void Awake()
        {
            Initialize();
        }

        private void LateUpdate()
        {
            // Execution order 300 runs this after components that keep the default order.
            Step(Time.deltaTime, Time.frameCount);
        }

        private void OnDisable()
        {
            // Leaves bones at rest while the component is off.
            if (initialized) ResetSimulation();
        }
    }
}
