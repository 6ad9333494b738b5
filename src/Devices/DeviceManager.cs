using BoneLib;
using BoneLib.Notifications;
using MelonLoader;
using ValvaRel.Motor;
using UnityEngine;

namespace ValvaRel.Devices
{
    /// <summary>
    /// Part crates asked for at a place, and building on them once they have spawned.
    /// </summary>
    public static class DeviceManager
    {
        /// <summary>
        /// Rigidbodies already claimed as a part, so the same one is not built on twice.
        /// </summary>
        private static readonly System.Collections.Generic.HashSet<int> claimedParts = new System.Collections.Generic.HashSet<int>();
        /// <summary>
        /// Requests live at most 10 seconds and are dropped early once their wanted check fails.
        /// </summary>
        private static readonly System.Collections.Generic.List<PartRequest> partRequests = new System.Collections.Generic.List<PartRequest>();

        private class PartRequest
        {
            public System.Action<GameObject, Rigidbody> build;
            public System.Func<bool> wanted;
            public Vector3 position;
            public float time;
        }

        /// <summary>Ask for a part crate at a place, and keep it until something takes it.</summary>
        public static bool RequestPart(Vector3 position, System.Action<GameObject, Rigidbody> build, System.Func<bool> wanted)
        {
            // With no part barcode registered nothing is queued, and the false return lets the
            // caller fall back.
            if (MotorCrate.PartBarcode == null)
                return false;

            // The request is queued before the spawn, so the crate finds it waiting when it
            // appears.
            partRequests.Add(new PartRequest { build = build, wanted = wanted, position = position, time = Time.time });
            HelperMethods.SpawnCrate(MotorCrate.PartBarcode, position, Quaternion.identity, Vector3.one, false);
            return true;
        }

        /// <summary>Let a part crate's rigidbody be scanned and claimed once more.</summary>
        public static void ReleasePart(Rigidbody body)
        {
            if (body == null)
                return;

            claimedParts.Remove(body.GetInstanceID());
            MotorManager.Forget(body);
            PropShell.Discard(PropShell.Owner(body));
        }

        /// <summary>
        /// A part crate has spawned, so match it against the nearest pending request and
        /// build that. If nothing wants it right now it is released again.
        /// </summary>
        public static void BuildPart(GameObject prop, Rigidbody body)
        {
            // A body that is already claimed is skipped, so a second scan cannot build on it
            // twice.
            if (claimedParts.Contains(body.GetInstanceID()))
                return;

            // Stale requests are pruned here, on each spawn, not on a timer.
            partRequests.RemoveAll(request => Time.time - request.time > 10f || !request.wanted());

            PartRequest best = null;
            // Only requests within 1.5 m count; the nearest wins, so crates spawned close together
            // match their own requests.
            float bestDistance = 1.5f;
            foreach (PartRequest request in partRequests)
            {
                float distance = (request.position - body.position).magnitude;
                if (distance < bestDistance)
                {
                    bestDistance = distance;
                    best = request;
                }
            }

            if (best == null)
            {
                // An unmatched part is forgotten by the scanner and its shell discarded, so it can
                // be taken again later.
                MotorManager.Forget(body);
                PropShell.Discard(PropShell.Owner(body));
                return;
            }

            partRequests.Remove(best);
            // Claimed before the build runs, so a build that throws still leaves the body claimed.
            claimedParts.Add(body.GetInstanceID());
            try
            {
                best.build(prop, body);
            }
            catch (System.Exception exception)
            {
                MelonLogger.Error($"Electricity: building on a part prop failed: {exception}");
            }
        }

        public static void Notify(string message)
        {
            MelonLogger.Msg(message);
            Notifier.Send(new Notification
            {
                Title = "ValneLio Electricity",
                Message = message,
                Type = NotificationType.Information,
                PopupLength = 1.5f,
                ShowTitleOnPopup = true
            });
        }

        public static void Clear()
        {
            partRequests.Clear();
            claimedParts.Clear();
        }
    }
}
