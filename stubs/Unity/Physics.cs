// Stand-in for the Unity engine's physics (UnityEngine): bodies, colliders, joints and the
// queries over them. A stand-in: there is no simulation. Bodies keep what is set on them and move
// only when something moves them; queries work over the colliders' world boxes and shapes.
using System;
using System.Collections.Generic;
using System.Linq;
using Il2CppInterop.Runtime.InteropTypes.Arrays;

namespace UnityEngine
{
    /// <summary>
    /// Queries first filter the live colliders by enabled state, active object, layer mask and
    /// trigger setting. Overlaps then test each collider's world box, while rays march forward by
    /// the distance to each shape's nearest point. Rigidbodies only store their values, and
    /// AddForce turns a force straight into a change of velocity.
    /// </summary>
    public enum ForceMode { Force = 0, Impulse = 1, VelocityChange = 2, Acceleration = 5 }
    public enum QueryTriggerInteraction { UseGlobal, Ignore, Collide }
    public enum RigidbodyInterpolation { None, Interpolate, Extrapolate }
    public enum ConfigurableJointMotion { Locked, Limited, Free }
    public enum JointProjectionMode { None, PositionAndRotation }
    public enum RotationDriveMode { XYAndZ, Slerp }

    public class PhysicMaterial : Object
    {
        public PhysicMaterial() { }
        public PhysicMaterial(string name) { this.name = name; }
    }

    public class Rigidbody : Component
    {
        bool asleep;

        public Vector3 position { get => transform.position; set => transform.position = value; }
        public Quaternion rotation { get => transform.rotation; set => transform.rotation = value; }
        public Vector3 velocity { get; set; }
        public Vector3 angularVelocity { get; set; }
        public float mass { get; set; } = 1f;
        public float angularDrag { get; set; } = 0.05f;
        public bool useGravity { get; set; } = true;
        public bool isKinematic { get; set; }
        public int solverIterations { get; set; } = 6;
        public int solverVelocityIterations { get; set; } = 1;
        public float maxAngularVelocity { get; set; } = 7f;
        public RigidbodyInterpolation interpolation { get; set; }
        /// <summary>
        /// Unity derives the centre of mass from the attached colliders, but this stub always gives
        /// the transform's position, and the two reset methods below do nothing.
        /// </summary>
        public Vector3 worldCenterOfMass => transform.position;

        public void ResetCenterOfMass() { }
        public void ResetInertiaTensor() { }
        /// <summary>
        /// Unity puts resting bodies to sleep, but nothing here ever sets asleep to true, so this
        /// stays false.
        /// </summary>
        public bool IsSleeping() => asleep;
        public void WakeUp() => asleep = false;

        public Vector3 GetPointVelocity(Vector3 point) => velocity + Vector3.Cross(angularVelocity, point - worldCenterOfMass);

        /// <summary>
        /// Unity collects forces and applies them at the next physics step, but this stub changes
        /// velocity at once. For example, an Impulse of (0, 10, 0) on a mass of 2 adds (0, 5, 0).
        /// </summary>
        public void AddForce(Vector3 force, ForceMode mode = ForceMode.Force)
        {
            if (isKinematic) return;
            float dt = Time.fixedDeltaTime, m = mass > 0f ? mass : 1f;
            velocity += mode switch
            {
                ForceMode.Impulse => force / m,
                ForceMode.VelocityChange => force,
                ForceMode.Acceleration => force * dt,
                _ => force * dt / m,
            };
            asleep = false;
        }

        /// <summary>
        /// Unity also adds torque from a force's offset from the centre of mass, but this stub
        /// ignores the position and only changes velocity.
        /// </summary>
        public void AddForceAtPosition(Vector3 force, Vector3 position, ForceMode mode = ForceMode.Force) => AddForce(force, mode);
    }

    public abstract class Collider : Component
    {
        public bool enabled { get; set; } = true;
        public bool isTrigger { get; set; }
        public PhysicMaterial sharedMaterial { get; set; }
        public Vector3 center { get; set; }

        public Rigidbody attachedRigidbody => GetComponentInParent<Rigidbody>();

        /// <summary>The shape's box, in the collider's own space.</summary>
        internal abstract Bounds Local { get; }

        public Bounds bounds
        {
            get
            {
                var local = Local;
                var b = new Bounds(transform.TransformPoint(local.center), Vector3.zero);
                for (int i = 0; i < 8; i++)
                {
                    var corner = local.center + Vector3.Scale(local.extents, new Vector3((i & 1) == 0 ? -1 : 1, (i & 2) == 0 ? -1 : 1, (i & 4) == 0 ? -1 : 1));
                    b.Encapsulate(transform.TransformPoint(corner));
                }
                return b;
            }
        }

        /// <summary>The nearest point of the shape; a point inside is its own nearest.</summary>
        public virtual Vector3 ClosestPoint(Vector3 point)
        {
            var local = Local;
            return transform.TransformPoint(local.ClosestPoint(transform.InverseTransformPoint(point)));
        }

        /// <summary>A ray against the shape, walked by the distance to its nearest point.</summary>
        public bool Raycast(Ray ray, out RaycastHit hit, float maxDistance)
        {
            hit = default;
            float t = 0f;
            for (int step = 0; step < 200 && t <= maxDistance; step++)
            {
                var at = ray.GetPoint(t);
                float gap = (ClosestPoint(at) - at).magnitude;
                if (gap < 1e-4f)
                {
                    if (step == 0) return false;         // a ray that starts inside hits nothing
                    var before = ray.GetPoint(Math.Max(0f, t - 0.002f));
                    hit = new RaycastHit { point = at, distance = t, normal = (before - ClosestPoint(before)).normalized, collider = this };
                    return true;
                }
                t += gap;
            }
            return false;
        }
    }

    public class BoxCollider : Collider
    {
        public Vector3 size { get; set; } = Vector3.one;
        internal override Bounds Local => new Bounds(center, size);
    }

    public class SphereCollider : Collider
    {
        public float radius { get; set; } = 0.5f;
        float World => radius * Math.Max(Math.Abs(transform.lossyScale.x), Math.Max(Math.Abs(transform.lossyScale.y), Math.Abs(transform.lossyScale.z)));
        internal override Bounds Local => new Bounds(center, Vector3.one * radius * 2f);

        public override Vector3 ClosestPoint(Vector3 point)
        {
            var c = transform.TransformPoint(center);
            var off = point - c;
            return off.magnitude <= World ? point : c + off.normalized * World;
        }
    }

    public class CapsuleCollider : Collider
    {
        public float radius { get; set; } = 0.5f;
        public float height { get; set; } = 1f;
        public int direction { get; set; } = 1;

        internal override Bounds Local
        {
            get
            {
                var size = Vector3.one * radius * 2f;
                size[direction] = Math.Max(height, radius * 2f);
                return new Bounds(center, size);
            }
        }

        public override Vector3 ClosestPoint(Vector3 point)
        {
            var s = transform.lossyScale;
            var axis = Vector3.zero;
            axis[direction] = 1f;
            float along = Math.Abs(s[direction]);
            float across = Math.Max(Math.Abs(s[(direction + 1) % 3]), Math.Abs(s[(direction + 2) % 3]));
            float r = radius * across;
            float half = Math.Max(0f, height * along * 0.5f - r);
            var c = transform.TransformPoint(center);
            var dir = transform.TransformDirection(axis).normalized;
            var onAxis = c + dir * Mathf.Clamp(Vector3.Dot(point - c, dir), -half, half);
            var off = point - onAxis;
            return off.magnitude <= r ? point : onAxis + off.normalized * r;
        }
    }

    public class MeshCollider : Collider
    {
        public Mesh sharedMesh { get; set; }
        public bool convex { get; set; }
        internal override Bounds Local => sharedMesh != null ? sharedMesh.bounds : new Bounds();
    }

    public static class Physics
    {
        static readonly HashSet<(IntPtr, IntPtr)> ignored = new HashSet<(IntPtr, IntPtr)>();

        public static void IgnoreCollision(Collider a, Collider b, bool ignore = true)
        {
            if (a == null || b == null) return;
            var pair = a.Pointer.ToInt64() < b.Pointer.ToInt64() ? (a.Pointer, b.Pointer) : (b.Pointer, a.Pointer);
            if (ignore) ignored.Add(pair); else ignored.Remove(pair);
        }

        public static bool GetIgnoreCollision(Collider a, Collider b) =>
            a != null && b != null && (ignored.Contains((a.Pointer, b.Pointer)) || ignored.Contains((b.Pointer, a.Pointer)));

        static IEnumerable<Collider> Live(int mask, QueryTriggerInteraction triggers) =>
            Object.All<Collider>().Where(c => c.enabled && c.gameObject.activeInHierarchy
                && (mask & (1 << c.gameObject.layer)) != 0
                && !(c.isTrigger && triggers == QueryTriggerInteraction.Ignore));

        /// <summary>
        /// Unity tests the sphere against each collider's real shape, but this stub tests the
        /// collider's world box, so a box's corner region can count as touching.
        /// </summary>
        static Collider[] Sphere(Vector3 centre, float radius, int mask, QueryTriggerInteraction triggers) =>
            Live(mask, triggers).Where(c => (c.bounds.ClosestPoint(centre) - centre).sqrMagnitude <= radius * radius).ToArray();

        public static Il2CppReferenceArray<Collider> OverlapSphere(Vector3 position, float radius, int layerMask = -1, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
            Sphere(position, radius, layerMask, queryTriggerInteraction);

        public static int OverlapSphereNonAlloc(Vector3 position, float radius, Il2CppReferenceArray<Collider> results, int layerMask = -1, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
            Fill(Sphere(position, radius, layerMask, queryTriggerInteraction), results);

        /// <summary>
        /// Unity tests the rotated box against each collider's shape, but this stub tests the
        /// axis-aligned box around the rotated one against the colliders' world boxes.
        /// </summary>
        public static int OverlapBoxNonAlloc(Vector3 center, Vector3 halfExtents, Il2CppReferenceArray<Collider> results, Quaternion orientation, int mask = -1, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            var box = new Bounds(center, Vector3.zero);
            for (int i = 0; i < 8; i++)
                box.Encapsulate(center + orientation * Vector3.Scale(halfExtents, new Vector3((i & 1) == 0 ? -1 : 1, (i & 2) == 0 ? -1 : 1, (i & 4) == 0 ? -1 : 1)));
            return Fill(Live(mask, queryTriggerInteraction).Where(c => c.bounds.Intersects(box)).ToArray(), results);
        }

        public static int RaycastNonAlloc(Vector3 origin, Vector3 direction, Il2CppStructArray<RaycastHit> results, float maxDistance = float.PositiveInfinity, int layerMask = -1, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            var ray = new Ray(origin, direction);
            int n = 0;
            foreach (var c in Live(layerMask, queryTriggerInteraction))
            {
                if (n >= results.Length) break;
                if (c.Raycast(ray, out var hit, maxDistance)) results[n++] = hit;
            }
            return n;
        }

        static int Fill(Collider[] found, Il2CppReferenceArray<Collider> results)
        {
            int n = Math.Min(found.Length, results.Length);
            for (int i = 0; i < n; i++) results[i] = found[i];
            return n;
        }
    }

    public struct SoftJointLimit { public float limit, bounciness, contactDistance; }
    public struct SoftJointLimitSpring { public float spring, damper; }
    public struct JointDrive { public float positionSpring, positionDamper, maximumForce; }

    public class Joint : Component
    {
        public Rigidbody connectedBody { get; set; }
        public Vector3 anchor { get; set; }
        public Vector3 connectedAnchor { get; set; }
        public bool autoConfigureConnectedAnchor { get; set; } = true;
        public Vector3 axis { get; set; } = Vector3.right;
        public float breakForce { get; set; } = float.PositiveInfinity;
        public float breakTorque { get; set; } = float.PositiveInfinity;
        public bool enableCollision { get; set; }
        public float massScale { get; set; } = 1f;
        public float connectedMassScale { get; set; } = 1f;
    }

    public class ConfigurableJoint : Joint
    {
        public Vector3 secondaryAxis { get; set; } = Vector3.up;
        public ConfigurableJointMotion xMotion { get; set; } = ConfigurableJointMotion.Free;
        public ConfigurableJointMotion yMotion { get; set; } = ConfigurableJointMotion.Free;
        public ConfigurableJointMotion zMotion { get; set; } = ConfigurableJointMotion.Free;
        public ConfigurableJointMotion angularXMotion { get; set; } = ConfigurableJointMotion.Free;
        public ConfigurableJointMotion angularYMotion { get; set; } = ConfigurableJointMotion.Free;
        public ConfigurableJointMotion angularZMotion { get; set; } = ConfigurableJointMotion.Free;
        public SoftJointLimit linearLimit { get; set; }
        public SoftJointLimitSpring linearLimitSpring { get; set; }
        public JointDrive xDrive { get; set; }
        public JointDrive yDrive { get; set; }
        public JointDrive zDrive { get; set; }
        public JointDrive slerpDrive { get; set; }
        public JointDrive angularXDrive { get; set; }
        public RotationDriveMode rotationDriveMode { get; set; }
        public Vector3 targetAngularVelocity { get; set; }
        public JointProjectionMode projectionMode { get; set; }
        public float projectionDistance { get; set; } = 0.1f;
        public float projectionAngle { get; set; } = 180f;
    }
}
