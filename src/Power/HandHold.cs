using System;
using System.Collections.Generic;
using BoneLib;
using Il2CppSLZ.Marrow;
using ValvaRel.Tools;
using UnityEngine;

namespace ValvaRel.Power
{
    /// <remarks>
    /// Holds a thing a hand grabs. For a short while after the grab it is turned over to
    /// face the way the hand points, at a hand-relative pose, and while it is held the
    /// hand's own colliders are kept from hitting it.
    /// </remarks>
    public class HandHold
    {
        private const float Turning = 0.25f;    // seconds of turning after a grab

        private readonly Rigidbody            body;
        private readonly Transform            origin;
        private readonly Vector3              gripAt;
        private readonly List<Collider>       colliders;
        private readonly Func<float>          depth;
        private readonly Func<float>          tilt;

        private Hand         holding;
        private float        left;          // seconds still to turn
        private readonly List<Collider> passed = new List<Collider>();

        public static float PlugDepth = 0.3f;
        public static float PlugTilt  = 0f;

        public HandHold(Rigidbody body, Transform origin, Vector3 gripAt,
                        List<Collider> colliders, Func<float> depth, Func<float> tilt)
        {
            this.body      = body;
            this.origin    = origin;
            this.gripAt    = gripAt;
            this.colliders = colliders;
            this.depth     = depth;
            this.tilt      = tilt;
        }

        /// <summary>The hand holding the body, or null.</summary>
        public Hand Holding => holding;

        /// <summary>The hand holding this body, by what the hand has in its grip.</summary>
        public static Hand HandOn(Rigidbody body)
        {
            // Either hand.
            foreach (Hand h in new[] { Player.LeftHand, Player.RightHand })
            {
                if (h == null) continue;
                GameObject held = Player.GetObjectInHand(h);
                if (held != null && held.GetComponentInParent<Rigidbody>() == body)
                    return h;
            }
            return null;
        }

        /// <summary>free: whether it may turn.</summary>
        public void Tick(float dt, bool free)
        {
            // Who holds the body is read fresh each tick from the hands' grips, so a grab or
            // release made anywhere is picked up here.
            Hand now = HandOn(body);
            if (now != holding)
            {
                // The old hand's colliders are restored before the new hand's are ignored; doing
                // it the other way round would leave a hand passing through the body for good.
                Pass(false);
                holding = now;
                // A grab made while not free gets no turning at all, so the body stays where the
                // hand took it.
                if (now != null) { Pass(true); left = free ? Turning : 0f; }
            }
            if (left <= 0f) return;
            left -= dt;

            // Letting go, losing the controller or being blocked ends the turn at once instead of
            // finishing it later.
            if (now == null || now.Controller == null || !free) { left = 0f; return; }

            // Placed between the palm and the body by depth, facing the way the controller
            // points, tilted by tilt; on the last step it snaps to the full turn.
            Vector3 want = Vector3.Lerp(now.palmPositionTransform != null
                                            ? now.palmPositionTransform.position
                                            : body.position,
                                        body.position, depth());
            Quaternion face = now.Controller.transform.rotation
                            * Quaternion.Euler(-tilt(), 0f, 0f);
            // Once left reaches zero the body snaps to the full facing, so small gaps left by the
            // smoothing never last.
            Quaternion turn = left <= 0f ? face
                : Quaternion.Slerp(origin.rotation, face,
                                   1f - Mathf.Exp(-dt * 30f));
            origin.rotation = turn;
            // The body is placed so that its gripAt point, turned by the new rotation, lands on
            // want.
            origin.position = want - turn * gripAt;
        }

        /// <summary>Start the turning period again.</summary>
        public void Again() { if (holding != null) left = Turning; }

        // While held, the holding hand's solid colliders are ignored against the body's own,
        // so the grip does not push it away; letting go restores them.
        private void Pass(bool through) { Pass(through, holding); }

        private void Pass(bool through, Hand h)
        {
            // Releasing clears the list, so a later grab never unignores colliders that belong to
            // another hand.
            if (!through) { Ignore(passed, false); passed.Clear(); return; }
            if (h == null || h.rb == null) return;
            foreach (Collider c in h.rb.GetComponentsInChildren<Collider>())
                if (c != null && !c.isTrigger) passed.Add(c);
            Ignore(passed, true);
        }

        private void Ignore(List<Collider> hand, bool ignore)
        {
            foreach (Collider mine in colliders)
            {
                if (mine == null) continue;
                foreach (Collider theirs in hand)
                    if (theirs != null) Physics.IgnoreCollision(mine, theirs, ignore);
            }
        }

        /// <summary>
        /// Restores collisions before dropping the hand, because Pass reads holding.
        /// </summary>
        public void Let() { Pass(false); holding = null; }
    }
}
