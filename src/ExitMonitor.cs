/*
 * Watches one local player's dismount from a RoyalFlushSeat and decides whether the exit is
 * verified before food is cleared and a launch is tried. Begin records the seat, token and planned
 * spot. RequestExit, the native detach hooks, or an observed departure lead to ObserveDetach.
 * After that, Update and FixedUpdate feed ExitOutcome with attachment, clearance and physics
 * checks. Commit clears food and launches once the seat confirms the token, while Preserve aborts
 * the seat's completion and keeps food. Each stage is logged through Trace, and release runs once
 * when the component is cleaned up or destroyed.
 */
namespace SydaRia {
    using System;
    using System.Globalization;
    using System.Text;
    using UnityEngine;
    public sealed class ExitMonitor : MonoBehaviour {
        private Player player;
        private RoyalFlushSeat seat;
        private Transform attachment;
        private Action release;
        /// <summary>
        /// Identifies this completion to the seat in CompletionCommitted, AbortCompletion and the
        /// scream notice, and tags every log line.
        /// </summary>
        private long token;
        private bool requested;
        /// <summary>
        /// Whether a verified exit may commit. Any blocked, repeated or native-cancelled exit
        /// clears it. It is copied into ExitOutcome when observation starts.
        /// </summary>
        private bool completion;
        private bool detached;
        private bool done;
        /// <summary>
        /// Resolved means an outcome was chosen, and done means the monitor has released and stops
        /// all work. Between the two, tracing continues until 3 seconds after detach.
        /// </summary>
        private bool resolved;
        /// <summary>
        /// World point where the player is expected to stand, recomputed from the captured offset
        /// whenever it is read again.
        /// </summary>
        private Vector3 planned;
        private string contacts = "none";
        private float contactTime = -1f;
        private float nextRetry;
        private float started;
        private int fixedFrames;
        private int lateFrames;
        private ExitOutcome outcome;
        internal void Begin(Player p, RoyalFlushSeat s, long id, Vector3 offset, Action onRelease) {
            player = p; seat = s; attachment = s.m_attachPoint; token = id; release = onRelease;
            planned = attachment.TransformPoint(offset);
            Trace("before-attach");
        }
        internal void Attached() { Trace("after-attach"); }
        internal void RequestExit(bool successful) {
            if (done || resolved) return;
            // A second request withdraws authorization, both for an observation already running
            // and for one not yet started, so the exit can only end in Preserve.
            if (requested) {
                completion = false;
                if (outcome != null) outcome.Cancel();
                return;
            }
            requested = true; completion = successful; TryDetach();
        }
        private void TryDetach() {
            // A missing or non-local player resolves at once without commit.
            if (!player || player != Player.m_localPlayer) { Finish(false); return; }
            // Already off this seat, so the detach is observed but without the right to commit.
            if (!player.IsAttached() || player.GetAttachPoint() != attachment) { completion = false; ObserveDetach(); return; }
            // With no clear exit spot, authorization is dropped and Update retries every .25 s of
            // unscaled time; a later successful detach still preserves food.
            if (!seat || !ExitPlacement.RefreshCapturedOffset(player, seat)) {
                completion = false; Trace("exit-blocked-food-preserved");
                player.Message(MessageHud.MessageType.Center,
                    "Exit blocked. Food preserved. Clear the front; Ctrl/jump still cancel.");
                nextRetry = Time.unscaledTime + .25f; return;
            }
            Vector3 offset;
            if (!ExitPlacement.ReadCapturedOffset(player, out offset)) { completion = false; return; }
            planned = attachment.TransformPoint(offset);
            Trace("before-native-detach");
            player.AttachStop();
            // AttachStop left the player on the same point, so the exit is retried later and can
            // no longer commit.
            if (player.IsAttached() && player.GetAttachPoint() == attachment) {
                completion = false; nextRetry = Time.unscaledTime + .25f; return;
            }
            ObserveDetach();
        }
        internal bool BeforeNativeDetach(Player p) {
            // Hook for a native detach path. It returns true only for the local player still on
            // this attach point with a readable captured offset, and it refreshes planned.
            if (done || detached || !p || p != player || p != Player.m_localPlayer ||
                !p.IsAttached() || !attachment || p.GetAttachPoint() != attachment) return false;
            Vector3 offset;
            if (!ExitPlacement.ReadCapturedOffset(p, out offset)) return false;
            planned = attachment.TransformPoint(offset);
            // A detach not started by RequestExit is marked requested but unauthorized.
            if (!requested) { completion = false; requested = true; }
            return true;
        }
        internal void AfterNativeDetach(Player p) {
            if (done || detached || !p || p != player || p != Player.m_localPlayer ||
                p.IsAttached() || p.GetAttachPoint() || p.IsDead() || p.IsTeleporting()) return;
            Trace("after-native-detach");
            // Pushes the moved transform into the physics scene so later body and collider checks
            // compare current positions.
            Physics.SyncTransforms();
            Trace("after-dismount-sync");
            ObserveDetach();
        }
        private void ObserveDetach() {
            if (detached) return;
            detached = true;
            // Starts the 3-second window ExitOutcome uses; completion is fixed into it here, so
            // later changes act only through Cancel.
            started = Time.unscaledTime;
            outcome = new ExitOutcome(started, completion);
            fixedFrames = lateFrames = 0;
            Trace("observation-start");
        }
        private void Update() {
            if (done) return;
            if (!player || player != Player.m_localPlayer || player.IsDead() || player.IsTeleporting()) {
                // With an invalid player, an unresolved exit is preserved, and cleanup runs either
                // way.
                if (!resolved) Finish(false); Cleanup(); return;
            }
            if (resolved && Time.unscaledTime - started >= 3f) { Trace("observation-end"); Cleanup(); return; }
            // Leaving the seat by any other route counts as a cancellation: it is observed but
            // unauthorized.
            if (!detached && (!player.IsAttached() || player.GetAttachPoint() != attachment)) {
                completion = false; requested = true; Trace("native-cancellation-observed"); ObserveDetach();
            }
            // Retries only once TryFind reports a spot, throttled to every .25 s.
            if (requested && !detached && Time.unscaledTime >= nextRetry) {
                Vector3 ignored;
                if (seat && ExitPlacement.TryFind(player, seat, out ignored)) TryDetach();
                nextRetry = Time.unscaledTime + .25f;
            }
            // Frame samples never advance the streak; they can only reset it or hit the timeout.
            if (detached && !resolved) Sample(false);
        }
        private void FixedUpdate() {
            if (done || !player) return;
            if (!detached) return;
            fixedFrames++;
            // Logs on power-of-two frames up to 128 to bound log volume.
            if (fixedFrames is 1 or 2 or 4 or 8 or 16 or 32 or 64 or 128) Trace("fixed-" + fixedFrames);
            // The first fixed step after detach is not sampled, so the streak counts only the
            // physics steps that follow it.
            if (!resolved && fixedFrames > 1) Sample(true);
        }
        private void LateUpdate() {
            if (done || !player || !detached) return;
            lateFrames++;
            if (lateFrames is 1 or 2 or 4 or 8 or 16 or 32 or 64 or 128) Trace("late-" + lateFrames);
        }
        private void Sample(bool fixedSample) {
            // Losing the seat or its authorization withdraws commit rights, but sampling continues
            // toward a result.
            if (!seat || !seat.CompletionAuthorized()) outcome.Cancel();
            Rigidbody body = player.GetComponent<Rigidbody>();
            bool attached = player.IsAttached() || player.GetAttachPoint();
            string overlaps;
            bool clear = ExitPlacement.StandingClear(player, out overlaps);
            // Gravity must be on, the transform within .2 of the planned spot, the body within .1
            // of the transform, and the collider aligned. Only then, with clear standing space,
            // does the sample count as clear.
            bool physics = body && body.useGravity &&
                Vector3.Distance(player.transform.position, planned) < .2f &&
                Vector3.Distance(body.position, player.transform.position) < .1f &&
                ExitPlacement.ColliderAligned(player);
            ExitOutcome.Result result = outcome.Sample(Time.unscaledTime,
                !player.IsDead() && !player.IsTeleporting(), attached, clear && physics, fixedSample);
            if (result == ExitOutcome.Result.Commit) Finish(true);
            else if (result == ExitOutcome.Result.Preserve) Finish(false);
        }
        private void OnCollisionStay(Collision collision) {
            if (done || !player) return;
            StringBuilder names = new StringBuilder();
            ContactPoint[] points = collision.contacts;
            // Records up to four contacts with their normal and separation; later Trace lines show
            // them with their age.
            for (int index = 0; index < points.Length && index < 4; ++index)
                names.Append(points[index].otherCollider ? points[index].otherCollider.name : "null")
                    .Append(':').Append(V(points[index].normal))
                    .Append(" sep=").Append(points[index].separation.ToString("F3", CultureInfo.InvariantCulture)).Append(';');
            contacts = names.ToString(); contactTime = Time.unscaledTime;
        }
        private void Trace(string stage) {
            if (!player) return;
            Rigidbody body = player.GetComponent<Rigidbody>();
            CapsuleCollider capsule = player.GetCollider();
            string overlaps;
            bool clear = ExitPlacement.StandingClear(player, out overlaps);
            Vector3 local = attachment ? attachment.InverseTransformPoint(player.transform.position) : Vector3.zero;
            Vector3 captured; ExitPlacement.ReadCapturedOffset(player, out captured);
            Plugin.Log.LogInfo("RRExit token=" + token + " stage=" + stage + " t=" +
                Time.unscaledTime.ToString("F3", CultureInfo.InvariantCulture) + " plan=" + V(planned) +
                " transform=" + V(player.transform.position) + " local=" + V(local) +
                " capturedOffset=" + V(captured) +
                " attach=" + (attachment ? V(attachment.position) : "missing") +
                " forward=" + V(player.transform.forward) +
                " body=" + (body ? V(body.position) : "missing") +
                " velocity=" + (body ? V(body.linearVelocity) : "missing") +
                " gravity=" + (body && body.useGravity) + " bodyRotation=" +
                (body ? V(body.rotation.eulerAngles) : "missing") +
                " interpolation=" + (body ? body.interpolation.ToString() : "missing") +
                " autoSync=" + Physics.autoSyncTransforms +
                " attached=" + player.IsAttached() + " samePoint=" +
                (player.GetAttachPoint() == attachment) + " sitting=" + player.IsSitting() +
                " colliderCenter=" + (capsule ? V(capsule.bounds.center) : "missing") +
                " standingClear=" + clear + " overlaps=" + overlaps +
                " contacts=" + contacts + " contactAge=" +
                (contactTime < 0f ? "none" : (Time.unscaledTime - contactTime).ToString("F3",
                    CultureInfo.InvariantCulture)));
        }
        private static string V(Vector3 v) {
            return string.Format(CultureInfo.InvariantCulture, "({0:F3},{1:F3},{2:F3})", v.x, v.y, v.z);
        }
        private void Finish(bool commit) {
            // Resolved blocks any later Finish call from every path.
            if (done || resolved) return;
            resolved = true;
            Trace(commit ? "verified-exit-commit" : "exit-food-preserved");
            try {
                if (commit) {
                    int before = player.GetFoods().Count;
                    Plugin.ClearLocalFood(player);
                    // A launch is only tried when food existed and clearing removed all of it. If
                    // the seat rejects the token, the method returns with the food already
                    // cleared.
                    if (before > 0 && player.GetFoods().Count == 0 && seat) {
                        if (!seat.CompletionCommitted(token)) return;
                        // Launch or notification failures are logged and not retried, since food
                        // and dismount are already final.
                        try {
                            float appliedForce = SafeEjection.TryLaunch(player, seat.m_attachPoint.forward);
                            if (PresentationRules.DangerousLaunch(appliedForce))
                                seat.NotifyLaunchScream(token, player.GetZDOID(), appliedForce);
                        } catch (Exception launchException) {
                            Plugin.Log.LogWarning("Launch or scream notification failed; verified food/dismount not retried: " + launchException);
                        }
                    }
                } else {
                    if (seat) seat.AbortCompletion(token);
                    if (player) player.Message(MessageHud.MessageType.Center,
                        "Interaction cancelled or exit unverified. Food preserved.");
                }
            } catch (Exception exception) {
                Plugin.Log.LogError("Food completion failed; no automatic retry: " + exception);
            } finally { if (!detached) Cleanup(); }
        }
        private void Cleanup() {
            if (done) return;
            done = true;
            // Done guards release so it runs at most once. OnDestroy covers destruction started
            // elsewhere.
            if (release != null) release();
            Destroy(this);
        }
        private void OnDestroy() {
            if (done) return;
            done = true;
            if (release != null) release();
        }
    }
}
