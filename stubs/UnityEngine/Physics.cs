// Stand-in for the Unity engine's physics (UnityEngine.Rigidbody, Collider and its shapes,
// Physics, RaycastHit, LayerMask): bodies are integrated by the fixed step (gravity, the default
// angular drag, velocity and angular velocity about the centre of mass; no contacts are solved), trigger
// overlaps begun in a step send OnTriggerEnter, and the scene queries are answered from the enabled
// colliders' world bounds.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum QueryTriggerInteraction
    {
        UseGlobal = 0,
        Ignore = 1,
        Collide = 2
    }

    public struct LayerMask
    {
        int m_Mask;

        /// <summary>
        /// The engine's built-in layers; the project's own layers (8 to 31) are given out in the
        /// order their names are first asked for.
        /// </summary>
        static readonly string[] s_Names =
        {
            "Default", "TransparentFX", "Ignore Raycast", null, "Water", "UI", null, null
        };

        static readonly List<string> s_UserNames = new List<string>();

        /// <summary>The layer's index, or -1 when all 32 are taken by other names.</summary>
        public static int NameToLayer(string layerName)
        {
            if (string.IsNullOrEmpty(layerName)) return -1;
            int i = Array.IndexOf(s_Names, layerName);
            if (i >= 0) return i;
            i = s_UserNames.IndexOf(layerName);
            if (i < 0)
            {
                if (s_UserNames.Count >= 32 - s_Names.Length) return -1;
                s_UserNames.Add(layerName);
                i = s_UserNames.Count - 1;
            }
            return s_Names.Length + i;
        }

        public static implicit operator int(LayerMask mask) => mask.m_Mask;
        public static implicit operator LayerMask(int intVal) => new LayerMask { m_Mask = intVal };
    }

    public struct RaycastHit
    {
        internal Collider m_Collider;

        public Vector3 point { get; set; }
        public Vector3 normal { get; set; }
        public float distance { get; set; }
        public Collider collider => m_Collider;
    }

    /// <summary>
    /// A body moved by the fixed step: gravity changes its velocity, angular drag slows its turn, and
    /// its transform moves with the velocity and turns with the angular velocity (rad/s, world)
    /// about the centre of mass.
    /// </summary>
    public class Rigidbody : Component
    {
        Vector3 m_CenterOfMass;
        bool m_CenterOfMassSet;

        /// <summary>The engine's default angular drag.</summary>
        const float AngularDrag = 0.05f;

        public Vector3 velocity { get; set; }
        public Vector3 angularVelocity { get; set; }
        public float maxAngularVelocity { get; set; } = 7f;
        public bool isKinematic { get; set; }
        public bool useGravity { get; set; } = true;

        public float mass { get; set; } = 1f;

        /// <summary>
        /// In the body's own frame. Unless set, the volume-weighted centre of the solid colliders'
        /// bounds under the body (the origin when there are none).
        /// </summary>
        public Vector3 centerOfMass
        {
            get => m_CenterOfMassSet ? m_CenterOfMass : AutoCenterOfMass();
            set
            {
                m_CenterOfMass = value;
                m_CenterOfMassSet = true;
            }
        }

        Vector3 AutoCenterOfMass()
        {
            Vector3 sum = Vector3.zero;
            float total = 0f;
            foreach (Collider c in GetComponentsInChildren<Collider>())
            {
                if (c.isTrigger || !c.enabled || c.attachedRigidbody != this) continue;
                Bounds b = c.bounds;
                float volume = Math.Max(b.size.x * b.size.y * b.size.z, 1E-12f);
                sum += transform.InverseTransformPoint(b.center) * volume;
                total += volume;
            }
            return total > 0f ? sum / total : Vector3.zero;
        }

        public Vector3 worldCenterOfMass => transform.TransformPoint(centerOfMass);

        /// <summary>The velocity of a world point carried by the body.</summary>
        public Vector3 GetPointVelocity(Vector3 worldPoint) =>
            velocity + Vector3.Cross(angularVelocity, worldPoint - worldCenterOfMass);

        /// <summary>One fixed step of dt seconds.</summary>
        internal void Step(float dt, Vector3 gravity)
        {
            if (isKinematic) return;
            Transform t = transform;
            Vector3 v = velocity;
            if (useGravity) v += gravity * dt;
            Vector3 w = angularVelocity * (1f / (1f + AngularDrag * dt));
            if (w.magnitude > maxAngularVelocity) w = w.normalized * maxAngularVelocity;
            velocity = v;
            angularVelocity = w;

            // Move the centre of mass with the velocity and turn the body about it.
            Vector3 com = t.TransformPoint(centerOfMass);
            float angle = w.magnitude * dt;
            Quaternion turn = angle > 0f ? Quaternion.AngleAxis(angle * Mathf.Rad2Deg, w) : Quaternion.identity;
            Vector3 pos = t.position;
            t.rotation = turn * t.rotation;
            t.position = com + v * dt + turn * (pos - com);
        }
    }

    /// <summary>A collision shape on an object; its world bounds answer the scene queries.</summary>
    public class Collider : Component
    {
        public bool enabled { get; set; } = true;
        public bool isTrigger { get; set; }

        /// <summary>The body the collider moves with: the nearest one on it or above it.</summary>
        public Rigidbody attachedRigidbody => GetComponentInParent<Rigidbody>();

        /// <summary>The world-space axis-aligned box around the shape.</summary>
        public Bounds bounds => WorldBounds(transform.localToWorldMatrix);

        internal virtual Bounds LocalBox => new Bounds(Vector3.zero, Vector3.zero);

        /// <summary>The shape's bounds with its transform at a given world pose.</summary>
        internal Bounds WorldBounds(Matrix4x4 toWorld)
        {
            Bounds local = LocalBox;
            Bounds world = new Bounds(toWorld.MultiplyPoint3x4(local.center), Vector3.zero);
            for (int i = 0; i < 8; i++)
            {
                Vector3 corner = local.center + Vector3.Scale(local.extents,
                    new Vector3((i & 1) == 0 ? -1f : 1f, (i & 2) == 0 ? -1f : 1f, (i & 4) == 0 ? -1f : 1f));
                world.Encapsulate(toWorld.MultiplyPoint3x4(corner));
            }
            return world;
        }

        public Vector3 ClosestPointOnBounds(Vector3 position) => bounds.ClosestPoint(position);

        /// <summary>The nearest point of the shape in its own (unscaled-by-pose) frame.</summary>
        internal virtual Vector3 ClosestLocal(Vector3 local) => LocalBox.ClosestPoint(local);
    }

    public class BoxCollider : Collider
    {
        public Vector3 center { get; set; }
        public Vector3 size { get; set; } = Vector3.one;

        internal override Bounds LocalBox => new Bounds(center, size);
    }

    public class SphereCollider : Collider
    {
        public Vector3 center { get; set; }
        public float radius { get; set; } = 0.5f;

        internal override Bounds LocalBox => new Bounds(center, Vector3.one * radius * 2f);

        internal override Vector3 ClosestLocal(Vector3 local)
        {
            Vector3 d = local - center;
            return d.magnitude <= radius ? local : center + d.normalized * radius;
        }
    }

    public class CapsuleCollider : Collider
    {
        public Vector3 center { get; set; }
        public float radius { get; set; } = 0.5f;
        public float height { get; set; } = 2f;

        /// <summary>The axis the capsule lies along: 0 X, 1 Y, 2 Z.</summary>
        public int direction { get; set; } = 1;

        internal override Bounds LocalBox
        {
            get
            {
                Vector3 size = Vector3.one * radius * 2f;
                size[direction] = Math.Max(height, radius * 2f);
                return new Bounds(center, size);
            }
        }

        internal override Vector3 ClosestLocal(Vector3 local)
        {
            Vector3 axis = Vector3.zero;
            axis[direction] = 1f;
            float half = Math.Max(height * 0.5f - radius, 0f);
            float s = Mathf.Clamp(Vector3.Dot(local - center, axis), -half, half);
            Vector3 onAxis = center + axis * s;
            Vector3 d = local - onAxis;
            return d.magnitude <= radius ? local : onAxis + d.normalized * radius;
        }
    }

    public class MeshCollider : Collider
    {
        public Mesh sharedMesh { get; set; }
        public bool convex { get; set; }

        internal override Bounds LocalBox => sharedMesh != null ? sharedMesh.bounds : new Bounds(Vector3.zero, Vector3.zero);
    }

    /// <summary>Scene queries over the colliders' world bounds, and the fixed step of the bodies.</summary>
    public static class Physics
    {
        public const int IgnoreRaycastLayer = 1 << 2;
        public const int DefaultRaycastLayers = ~IgnoreRaycastLayer;

        public static Vector3 gravity { get; set; } = new Vector3(0f, -9.81f, 0f);

        /// <summary>Steps every body on an active object, then sends the trigger messages.</summary>
        internal static void Step(float dt)
        {
            foreach (Rigidbody rb in EngineHost.Components<Rigidbody>(true))
                rb.Step(dt, gravity);
            Triggers();
        }

        /// <summary>The pairs of colliders that overlapped at the end of the last step.</summary>
        static HashSet<(Collider, Collider)> s_Overlaps = new HashSet<(Collider, Collider)>();

        /// <summary>
        /// OnTriggerEnter, on both sides, for each pair of enabled colliders whose bounds have begun to
        /// overlap: one of them a trigger, and not both still or on the same body.
        /// </summary>
        static void Triggers()
        {
            List<Collider> all = EngineHost.Components<Collider>(true).FindAll(c => c.enabled);
            var now = new HashSet<(Collider, Collider)>();
            for (int i = 0; i < all.Count; i++)
                for (int j = i + 1; j < all.Count; j++)
                {
                    Collider a = all[i], b = all[j];
                    Rigidbody ra = a.attachedRigidbody, rb = b.attachedRigidbody;
                    if ((!a.isTrigger && !b.isTrigger) || ra == rb || !a.bounds.Intersects(b.bounds)) continue;
                    var pair = (a, b);
                    now.Add(pair);
                    if (s_Overlaps.Contains(pair)) continue;
                    EngineHost.SendTrigger(a, b);
                    EngineHost.SendTrigger(b, a);
                }
            s_Overlaps = now;
        }

        static IEnumerable<Collider> Candidates(int layerMask, QueryTriggerInteraction triggers)
        {
            // The engine's global setting hits triggers.
            bool hitTriggers = triggers != QueryTriggerInteraction.Ignore;
            foreach (Collider c in EngineHost.Components<Collider>(true))
            {
                if (!c.enabled || (c.isTrigger && !hitTriggers)) continue;
                if ((layerMask & (1 << c.gameObject.layer)) == 0) continue;
                yield return c;
            }
        }

        /// <summary>
        /// The nearest collider whose bounds the ray enters within maxDistance; bounds that hold the
        /// origin are not hit, as the engine does not hit a collider from inside.
        /// </summary>
        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo,
            float maxDistance = Mathf.Infinity, int layerMask = DefaultRaycastLayers,
            QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
            Cast(origin, 0f, direction, out hitInfo, maxDistance, layerMask, queryTriggerInteraction);

        /// <summary>
        /// A sphere swept along the ray: the nearest collider whose bounds, grown by the radius, the
        /// centre enters; colliders the sphere already overlaps at the start are not hit.
        /// </summary>
        public static bool SphereCast(Vector3 origin, float radius, Vector3 direction, out RaycastHit hitInfo,
            float maxDistance = Mathf.Infinity, int layerMask = DefaultRaycastLayers,
            QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
            Cast(origin, radius, direction, out hitInfo, maxDistance, layerMask, queryTriggerInteraction);

        static bool Cast(Vector3 origin, float radius, Vector3 direction, out RaycastHit hitInfo,
            float maxDistance, int layerMask, QueryTriggerInteraction triggers)
        {
            hitInfo = default;
            direction = direction.normalized;
            if (direction == Vector3.zero) return false;
            bool any = false;
            float best = maxDistance;
            foreach (Collider c in Candidates(layerMask, triggers))
            {
                Bounds b = c.bounds;
                if (b.SqrDistance(origin) <= radius * radius) continue;
                Bounds grown = b;
                grown.Expand(radius * 2f);
                if (!grown.IntersectRay(origin, direction, out float d) || d > best) continue;
                Vector3 centre = origin + direction * d;
                Vector3 normal = FaceNormal(grown, centre);
                best = d;
                any = true;
                hitInfo = new RaycastHit
                {
                    m_Collider = c,
                    distance = d,
                    normal = normal,
                    point = radius > 0f ? b.ClosestPoint(centre) : centre
                };
            }
            return any;
        }

        /// <summary>The outward normal of the box face a point on its surface lies on.</summary>
        static Vector3 FaceNormal(Bounds b, Vector3 p)
        {
            Vector3 rel = p - b.center;
            Vector3 e = b.extents;
            int axis = 0;
            float bestGap = float.MaxValue;
            for (int i = 0; i < 3; i++)
            {
                float gap = Math.Abs(e[i] - Math.Abs(rel[i]));
                if (gap < bestGap) { bestGap = gap; axis = i; }
            }
            Vector3 n = Vector3.zero;
            n[axis] = rel[axis] >= 0f ? 1f : -1f;
            return n;
        }

        /// <summary>
        /// The point of the collider, placed at the given pose, nearest to a world point (the point
        /// itself when inside): exact for box, sphere and capsule, by its mesh's bounds for a mesh.
        /// </summary>
        public static Vector3 ClosestPoint(Vector3 point, Collider collider, Vector3 position, Quaternion rotation)
        {
            Vector3 scale = collider.transform.lossyScale;
            Vector3 local = Quaternion.Inverse(rotation) * (point - position);
            local = new Vector3(Div(local.x, scale.x), Div(local.y, scale.y), Div(local.z, scale.z));
            Vector3 nearest = collider.ClosestLocal(local);
            return position + rotation * Vector3.Scale(nearest, scale);
        }

        static float Div(float a, float b) => b != 0f ? a / b : 0f;

        /// <summary>
        /// Whether two colliders at the given poses overlap (by their bounds there), with the
        /// shortest move of the first, along one world axis, that separates them.
        /// </summary>
        public static bool ComputePenetration(Collider colliderA, Vector3 positionA, Quaternion rotationA,
            Collider colliderB, Vector3 positionB, Quaternion rotationB, out Vector3 direction, out float distance)
        {
            direction = Vector3.zero;
            distance = 0f;
            Bounds a = colliderA.WorldBounds(Matrix4x4.TRS(positionA, rotationA, colliderA.transform.lossyScale));
            Bounds b = colliderB.WorldBounds(Matrix4x4.TRS(positionB, rotationB, colliderB.transform.lossyScale));
            if (!a.Intersects(b)) return false;
            float best = float.MaxValue;
            for (int i = 0; i < 3; i++)
            {
                float push = b.max[i] - a.min[i];   // move A along +axis
                float pull = a.max[i] - b.min[i];   // move A along -axis
                float depth = Math.Min(push, pull);
                if (depth >= best) continue;
                best = depth;
                direction = Vector3.zero;
                direction[i] = push < pull ? 1f : -1f;
            }
            distance = best;
            return true;
        }
    }
}
