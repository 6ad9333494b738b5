/*
 * Keeps jointed, non-kinematic bodies stiff by raising their solver passes, turning on joint
 * projection and evening out the mass ratio across each joint. Add records a joint and rebalances
 * at once, and FixedUpdate drops entries whose joint or body is gone and then rebalances. Balance
 * groups bodies linked by joints into pieces and finds the heaviest mass in each piece. It then
 * scales each joint so that both of its sides act as if they had that mass.
 */
using BoneLib;
using HarmonyLib;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using Il2CppSLZ.Bonelab;
using Il2CppSLZ.Marrow.Warehouse;
using MelonLoader;
using System.Collections.Generic;
using UnityEngine;

namespace ValvaRel.Tools
{
    /// <summary>Keeps built parts stiff at their joints.</summary>
    public static class JointFirm
    {
        static readonly List<Firm> joints = new();
        /// <summary>
        /// Union-find parent links keyed by Rigidbody instance ID, where an ID that maps to itself
        /// is a piece's root. They are rebuilt from scratch on every Balance.
        /// </summary>
        static readonly Dictionary<int, int> group = new();
        static readonly Dictionary<int, float> heaviest = new();
        /// <summary>
        /// A light body's mass scale never drops below 1/500.
        /// </summary>
        const float MostBoost = 500f;

        public static void Add(ConfigurableJoint joint, bool project = true)
        {
            if (joint == null)
                return;
            if (!hooked)
            {
                hooked = true;
                Hooking.OnLevelUnloaded += () => { joints.Clear(); };
            }
            Rigidbody body = joint.GetComponent<Rigidbody>();
            if (body == null)
                return;
            // A joint with no projection gets 0.005 and 1 degree to start with. Any values it
            // already has are clamped, so a distance of 0.1 becomes 0.01 and an angle of 5 becomes
            // 2.
            if (project)
            {
                if (joint.projectionMode == JointProjectionMode.None)
                {
                    joint.projectionDistance = 0.005f;
                    joint.projectionAngle = 1f;
                }
                joint.projectionMode = JointProjectionMode.PositionAndRotation;
                joint.projectionDistance = Mathf.Clamp(joint.projectionDistance, 0.001f, 0.01f);
                joint.projectionAngle = Mathf.Clamp(joint.projectionAngle, 0.5f, 2f);
            }
            Thorough(body);
            Thorough(joint.connectedBody);
            joints.Add(new Firm { joint = joint, body = body });
            Balance();
        }

        static bool hooked;

        /// <summary>The factor a piece's weight is aimed at.</summary>
        public static float Boost(ConfigurableJoint joint)
        {
            // Balance sets massScale to mass / heaviest, so this gives heaviest / mass. A 2 kg
            // part in a piece whose heaviest part is 10 kg returns 5, and a zero scale returns 1.
            return joint != null && joint.massScale > 0f ? 1f / joint.massScale : 1f;
        }

        static void Thorough(Rigidbody body)
        {
            if (body == null)
                return;
            // This only raises the counts, so bodies that are already set higher keep their
            // values.
            if (body.solverIterations < 30)
                body.solverIterations = 30;
            if (body.solverVelocityIterations < 10)
                body.solverVelocityIterations = 10;
        }

        /// <summary>Once a tick, to ask: does each part still count the same?</summary>
        public static void FixedUpdate()
        {
            for (int i = joints.Count - 1; i >= 0; i--)
            {
                Firm firm = joints[i];
                if (firm.joint == null || firm.body == null)
                    joints.RemoveAt(i);
            }
            if (joints.Count > 0)
                Balance();
        }

        static bool Moving(Rigidbody body)
        {
            return body != null && !body.isKinematic;
        }

        static int Root(int id)
        {
            // Follows the parent links until it reaches an ID that is its own parent or has no
            // entry.
            while (group.TryGetValue(id, out int parent) && parent != id)
                id = parent;
            return id;
        }

        static void Join(int a, int b)
        {
            if (!group.ContainsKey(a))
                group[a] = a;
            if (!group.ContainsKey(b))
                group[b] = b;
            int rootOfA = Root(a), rootOfB = Root(b);
            if (rootOfA != rootOfB)
                group[rootOfA] = rootOfB;
        }

        static void Balance()
        {
            group.Clear();
            heaviest.Clear();
            // First pass: link each moving body with its moving connected body. A body jointed
            // only to something kinematic or to the world still gets a piece of its own.
            foreach (Firm firm in joints)
            {
                if (firm.joint == null || !Moving(firm.body))
                    continue;
                int own = firm.body.GetInstanceID();
                Rigidbody other = firm.joint.connectedBody;
                if (Moving(other))
                    Join(own, other.GetInstanceID());
                else if (!group.ContainsKey(own))
                    group[own] = own;
            }
            foreach (Firm firm in joints)
            {
                if (firm.joint == null || !Moving(firm.body))
                    continue;
                Weigh(firm.body);
                if (Moving(firm.joint.connectedBody))
                    Weigh(firm.joint.connectedBody);
            }
            // Last pass: a joint with a kinematic or absent side is reset to 1 on both ends.
            foreach (Firm firm in joints)
            {
                ConfigurableJoint joint = firm.joint;
                if (joint == null)
                    continue;
                Rigidbody other = joint.connectedBody;
                float massScale = 1f, connectedMassScale = 1f;
                if (Moving(firm.body) && Moving(other))
                {
                    float most = heaviest[Root(firm.body.GetInstanceID())];
                    massScale = Scale(firm.body.mass, most);
                    connectedMassScale = Scale(other.mass, most);
                }
                // The value is written only when it is off by more than 1%, so float drift does
                // not touch the joint every tick.
                if (Mathf.Abs(joint.massScale - massScale) > massScale * 0.01f)
                    joint.massScale = massScale;
                if (Mathf.Abs(joint.connectedMassScale - connectedMassScale) > connectedMassScale * 0.01f)
                    joint.connectedMassScale = connectedMassScale;
            }
        }

        static void Weigh(Rigidbody body)
        {
            int piece = Root(body.GetInstanceID());
            if (!heaviest.TryGetValue(piece, out float most) || body.mass > most)
                heaviest[piece] = body.mass;
        }

        static float Scale(float mass, float most)
        {
            // The heaviest body and a massless one keep 1. A 2 kg body against 10 kg gives 0.2,
            // and 0.01 kg against 10 kg gives 0.001, which is raised to 0.002.
            if (mass <= 0f || most <= mass)
                return 1f;
            return Mathf.Max(mass / most, 1f / MostBoost);
        }

        /// <summary>A direction across the given one, to pin a joint's twist with.</summary>
        public static Vector3 Square(Vector3 axis)
        {
            // World up is the reference unless the axis lies within about 26 degrees of it, either
            // way. Forward is used then, so the cross products do not shrink toward zero.
            Vector3 up = Mathf.Abs(Vector3.Dot(axis.normalized, Vector3.up)) < 0.9f
                ? Vector3.up : Vector3.forward;
            // The double cross keeps the part of the reference that is perpendicular to the axis:
            // for axis (1,0,0) it gives (0,1,0).
            return Vector3.Cross(Vector3.Cross(axis, up), axis).normalized;
        }

        /// <summary>How far a rotation has turned about an axis alone.</summary>
        public static Quaternion Twist(Quaternion rotation, Vector3 axis)
        {
            // Swing-twist split: the rotation's vector part is projected onto the axis and w is
            // kept, which gives the twist before normalising.
            Vector3 along = Vector3.Project(new Vector3(rotation.x, rotation.y, rotation.z), axis);
            Quaternion twist = new(along.x, along.y, along.z, rotation.w);
            float length = Mathf.Sqrt(twist.x * twist.x + twist.y * twist.y + twist.z * twist.z + twist.w * twist.w);
            // The length is near zero for a half turn about a direction perpendicular to the axis,
            // and identity is returned in that case.
            return length < 0.0001f ? Quaternion.identity : new Quaternion(twist.x / length, twist.y / length, twist.z / length, twist.w / length);
        }

        class Firm
        {
            public ConfigurableJoint joint;
            public Rigidbody body;
        }
    }
}
