using Il2CppSLZ.Marrow;
using UnityEngine;

namespace ValvaRel
{
    // The rest of the grips: while a hand carries an item by one of its
    // surface grips, the hand and the item pass through each other, and a
    // little while after it lets go they collide again.
    public partial class Grips
    {
        private static void Track(Hand hand, Pass pass)
        {
            var held = hand != null ? BoneLib.Player.GetObjectInHand(hand) : null;
            Surface surface = null;
            if (IsSurface(held)) byHolder.TryGetValue(held.Pointer, out surface);
            var item = surface != null ? surface.owner : null;

            if (item == null)
            {
                // Let go: the pass lingers, then the collisions are put back.
                if (pass.item == null) return;
                if (pass.endAt < 0f) pass.endAt = Time.time + PassLingers;
                else if (Time.time >= pass.endAt) End(pass);
                return;
            }

            // The same item still in the hand: the pass goes on, with no end set.
            pass.held = held.Pointer;
            pass.endAt = -1f;
            if (pass.item == item) return;

            // Another item ends the old pass first.
            if (pass.item != null) End(pass);
            pass.item = item;
            if (hand.rb != null)
                foreach (var collider in hand.rb.GetComponentsInChildren<Collider>())
                    if (collider != null && !collider.isTrigger) pass.hand.Add(collider);
            pass.solids.AddRange(item.Whole());
            Set(pass, true);
        }
    }
}
