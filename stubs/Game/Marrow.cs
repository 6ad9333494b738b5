// Stand-in for the game's interaction layer (Il2CppSLZ.Marrow, Il2CppSLZ.Interaction): the
// player's rig and hands, grips and the hosts that carry them, hand poses and impact surfaces.
// A stand-in: hands hover, take, carry and let go as the game driver plays them; grips keep what
// is set on them.
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using UnityEngine;

namespace Il2CppSLZ.Marrow
{
    public enum InteractionOptions { None = 0, Interactable = 1, IsSwappable = 2 }

    public class HandPose : ScriptableObject { }

    public class RigManager : MonoBehaviour { }

    /// <summary>The controller in the player's hand: trigger, B and grip as the player sets them.</summary>
    public class BaseController : MonoBehaviour
    {
        public float _primaryAxis;
        public bool _bButton;
        public float _gripForce;
        public bool GetBButton() => _bButton;
        public float GetGripForce() => _gripForce;
    }

    public class HandReciever : MonoBehaviour { }

    public class Hand : MonoBehaviour
    {
        public Transform palmPositionTransform;
        public Rigidbody rb;
        public BaseController Controller;
        public HandReciever HoveringReceiver;
        public readonly HashSet<HandReciever> ignoredRecievers = new HashSet<HandReciever>();
        public GameObject m_CurrentAttachedGO;

        internal Grip held;
        Vector3 carriedAt;
        Quaternion carriedTurn;
        bool closed;

        public bool HasAttachedObject() => m_CurrentAttachedGO != null;

        /// <summary>Takes hold of the grip on the object.</summary>
        public void AttachObject(GameObject target)
        {
            var grip = target != null ? target.GetComponent<Grip>() : null;
            if (grip != null) Take(grip);
        }

        internal void Take(Grip grip)
        {
            if (held != null) Release();
            held = grip;
            m_CurrentAttachedGO = grip.gameObject;
            if (!grip.attachedHands.Contains(this)) grip.attachedHands.Add(this);
            var body = grip.GetComponentInParent<Rigidbody>();
            if (body != null)
            {
                var back = Quaternion.Inverse(transform.rotation);
                carriedAt = back * (body.position - transform.position);
                carriedTurn = back * body.rotation;
            }
        }

        internal void Release()
        {
            if (!(held is null)) held.attachedHands.Remove(this);
            held = null;
            m_CurrentAttachedGO = null;
        }

        /// <summary>What it holds keeps its pose to the hand and takes the hand's velocity.</summary>
        internal void Carry()
        {
            if (held is null) return;
            if (held == null || !held.gameObject.activeInHierarchy) { Release(); return; }
            var body = held.GetComponentInParent<Rigidbody>();
            if (body == null) return;
            // Sets the held body's pose and velocity straight from the hand on each step. In the
            // game, a held item is joined to a physics-driven hand, so the item's weight and
            // collisions can pull against the grip; here they never do.
            body.position = transform.position + transform.rotation * carriedAt;
            body.rotation = transform.rotation * carriedTurn;
            body.velocity = rb != null ? rb.velocity : Vector3.zero;
        }

        /// <summary>The frame's hover, grab and let-go.</summary>
        internal void Interact()
        {
            const float palmReach = 0.02f;
            var palm = palmPositionTransform.position;
            Grip best = null;
            float bestGap = float.PositiveInfinity;
            foreach (var grip in Object.FindObjectsOfType<Grip>())
            {
                if (ignoredRecievers.Contains(grip)) continue;
                float gap = grip.Reach(palm);
                if (gap > palmReach) continue;
                // Nearest to the palm first; among those the palm is in, the nearest grip's own place.
                float rank = gap + (grip.transform.position - palm).magnitude * 0.001f - grip.priority * 1e-6f;
                if (rank < bestGap) { bestGap = rank; best = grip; }
            }
            if (best != HoveringReceiver as Grip)
            {
                HoveringReceiver = best;
                best?.OnHandHoverBegin(this);
            }
            (HoveringReceiver as Grip)?.OnHandHoverUpdate(this);

            float force = Controller.GetGripForce();
            if (!closed && force > 0.5f)
            {
                closed = true;
                if (held is null && HoveringReceiver is Grip hovered) Take(hovered);
            }
            else if (closed && force < 1f / 3f)
            {
                closed = false;
                Release();
            }
        }
    }

    public class Grip : HandReciever
    {
        public readonly List<Hand> attachedHands = new List<Hand>();
        public HandPose handPose;
        public bool isThrowable;
        public InteractionOptions gripOptions;
        public float priority = 1f;
        public float minBreakForce, maxBreakForce, defaultGripDistance, radius;
        public Il2CppReferenceArray<Collider> additionalGripColliders;

        /// <summary>How far the palm is from this grip's reach: its triggers and additional colliders.</summary>
        internal float Reach(Vector3 palm)
        {
            float best = float.PositiveInfinity;
            var zones = GetComponents<Collider>().Where(c => c.isTrigger).ToList();
            if (additionalGripColliders != null) zones.AddRange(additionalGripColliders.Where(c => c != null));
            foreach (var zone in zones)
                if (zone.enabled && zone.gameObject.activeInHierarchy)
                    best = Mathf.Min(best, (zone.ClosestPoint(palm) - palm).magnitude);
            return best;
        }

        public virtual void OnHandHoverBegin(Hand hand) { }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public virtual void OnHandHoverUpdate(Hand hand) { }

        public void ForceDetach()
        {
            foreach (var hand in attachedHands.ToArray()) hand.Release();
            attachedHands.Clear();
        }

        public void Snatch(Hand hand, bool unused) => hand.Take(this);
    }

    public class TargetGrip : Grip
    {
        public bool ignoreGripTargetOnAttach, targetFlipOnPrimaryAxis, targetFlipOnTertiaryAxis;
        public Vector3 primaryMovementAxis, secondaryMovementAxis;
        public Transform targetTransform;
        public float rotationLimit, rotationPriorityBuffer;
        public AnimationCurve handleAmplifyCurve;
    }

    public class CylinderGrip : TargetGrip
    {
        public float dynamicFriction, staticFriction, limit, rotationalFrictionMult, aspectRatio;
        public bool hasCapA, hasCapB, ignoreFlipOnZ, variableRadius;
        public AnimationCurve RadiusCurve;
    }

    public class GenericHandState
    {
        public Vector3 raycastPoint, raycastNormal;
        public bool isRaycastHit;
        /// <summary>Where the hand was last placed on the grip, in world space.</summary>
        public Vector3 placed;
    }

    public class GenericGrip : Grip
    {
        public readonly Dictionary<Hand, GenericHandState> genericHandStates = new Dictionary<Hand, GenericHandState>();

        public override void OnHandHoverBegin(Hand hand)
        {
            if (!genericHandStates.ContainsKey(hand)) genericHandStates[hand] = new GenericHandState();
        }

        /// <summary>Places the hand: on the point already raycast this frame, else the nearest of its reach.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public override void OnHandHoverUpdate(Hand hand)
        {
            if (!genericHandStates.TryGetValue(hand, out var state)) genericHandStates[hand] = state = new GenericHandState();
            if (!state.isRaycastHit)
            {
                var palm = hand.palmPositionTransform.position;
                var zone = GetComponents<Collider>().FirstOrDefault(c => c.isTrigger);
                state.raycastPoint = transform.InverseTransformPoint(zone != null ? zone.ClosestPoint(palm) : transform.position);
            }
            state.placed = transform.TransformPoint(state.raycastPoint);
            state.isRaycastHit = false;
        }
    }

    public class ForcePullGrip : MonoBehaviour
    {
        public Grip _grip;
        public float maxForce, maxSpeed;
    }

    public class InteractableHost : MonoBehaviour
    {
        public readonly List<Grip> _grips = new List<Grip>();

        /// <summary>Takes on every grip under the given transform.</summary>
        public void DecorateHostOnChildGrips(Transform under)
        {
            foreach (var grip in under.GetComponentsInChildren<Grip>(true))
                if (!_grips.Contains(grip)) _grips.Add(grip);
        }
    }

    public class ImpactProperties : MonoBehaviour
    {
        public Data.SurfaceData surfaceData;
        public Data.SurfaceData _cachedSurfaceData;
    }
}

namespace Il2CppSLZ.Marrow.Data
{
    public class SurfaceData : ScriptableObject
    {
        public PhysicMaterial physicMaterial;
    }
}

namespace Il2CppSLZ.Interaction
{
    public class InteractableIcon : MonoBehaviour
    {
        public Transform targetCenter;
        public int gripIconType;
        public bool LocalOverride;
        public Texture2D IconTex;
        public float IconSize = 1f, AnimationDuration = 0.2f;
    }
}
