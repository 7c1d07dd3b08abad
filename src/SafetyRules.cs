/*
 * Watches one launched local player through physics steps. It raises the body's collision
 * detection for the flight and restores it when the flight ends. Collision callbacks record ground
 * support and impact speeds, and each FixedUpdate applies the step's custom impact damage before
 * sampling the landing clock. Harmony patches open a scope around Character.UpdateGroundContact.
 * Inside it, Character.Damage Fall hits are either suppressed or wrapped in a FatalImpactReceipt,
 * depending on the active monitor. A new jump ends the flight, and a separate helper plays a
 * generated scream clip through the SFX mixer group.
 */
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;
using UnityEngine.Audio;

namespace SydaRia
{
    /// <summary>
    /// Occupant 0 means free. At now == expires, Available is true and Held is false, so the two
    /// tests agree on the boundary. Example: expires 100, now 100 gives Available true. Held also
    /// rejects a zero uid or token.
    /// </summary>
    internal static class LeaseRules
    {
        internal static bool Available(long now, long occupant, long expires) => occupant == 0 || expires <= now;

        internal static bool Held(long now, long uid, long token, long occupant, long savedToken, long expires) =>
            uid != 0 && token != 0 && uid == occupant && token == savedToken && expires > now;
    }

    /// Temporarily raises the launch body's collision detection mode, then
    /// restores the original mode in every termination path.
    public sealed class LaunchCollisionMonitor : MonoBehaviour
    {
        /// <summary>
        /// Single active monitor. Begin ends the previous one first, and End clears this field only
        /// when it still points at the ending instance.
        /// </summary>
        private static LaunchCollisionMonitor current;
        private Player player;
        private Rigidbody body;
        private LaunchCollisionScope scope;
        private Vector3 origin;
        private float began;
        private int frames;
        private int contacts;
        private bool ended;
        private bool modeWarning;
        /// <summary>
        /// Velocity before the physics step runs. Collision callbacks use it because contact
        /// resolution has already altered the body's velocity by then.
        /// </summary>
        private Vector3 preStepVelocity;
        private readonly LaunchImpactRules impacts = new LaunchImpactRules();
        private readonly LaunchLandingSequence landingSequence = new LaunchLandingSequence();
        private bool landingLogged;
        private bool flightDamageEnabled;
        private bool damageSuppressionLogged;
        /// <summary>
        /// Stays true after an End("landed"), so ProtectsNativeFallInCall keeps suppressing native
        /// fall damage. Any later End with another reason clears it.
        /// </summary>
        private bool endingOnLanding;
        private Vector3 impactPoint;
        private Vector3 impactNormal;
        private Vector3 impactRelative;
        private string impactObject;
        private bool flightStarted;
        private bool victoryConsumed;
        /// <summary>
        /// Starts at negative infinity so that now - supportAt is infinite and contact support
        /// stays false until a ground contact is recorded.
        /// </summary>
        private double supportAt = double.NegativeInfinity;
        private Vector3 supportNormal;
        private Vector3 supportPoint;
        private Collider supportCollider;
        private Rigidbody supportBody;

        /// <summary>
        /// Must be called once launch velocity is set. Until then, flightStarted is false, and
        /// FixedUpdate ends the monitor while CanImpact refuses damage.
        /// </summary>
        internal void RecordLaunch()
        {
            if (body) { preStepVelocity = body.linearVelocity; flightStarted = true; }
        }

        internal static bool IsActiveFor(Player p) => current && current.player == p && current.CanImpact();

        internal static LaunchCollisionMonitor DamageContextFor(Player p) => IsActiveFor(p) ? current : null;

        internal static void InterruptForJump(Player p)
        {
            if (IsActiveFor(p)) current.End("deliberate new jump");
        }

        /// <summary>
        /// Example: with damageEnabled false, this is true during the flight and after a "landed"
        /// end, but false after any other end reason.
        /// </summary>
        internal bool ProtectsNativeFallInCall(Player p) =>
            p == player && !flightDamageEnabled && (!ended || endingOnLanding);

        /// <summary>
        /// Ends any running launch first. If the scope constructor throws, it has already tried to
        /// restore the mode itself. End then runs with a null scope, removes the component and
        /// rethrows, and current is never assigned.
        /// </summary>
        internal static LaunchCollisionMonitor Begin(Player p, Rigidbody rb, bool damageEnabled = true)
        {
            EndActive("new launch");
            var m = p.gameObject.AddComponent<LaunchCollisionMonitor>();
            m.player = p;
            m.body = rb;
            m.origin = rb.position;
            m.began = Time.unscaledTime;
            m.flightDamageEnabled = damageEnabled;
            try
            {
                // The write lambda checks rb, so restoring the mode after the body is destroyed
                // does nothing.
                m.scope = new LaunchCollisionScope(
                    () => rb.collisionDetectionMode,
                    mode => { if (rb) rb.collisionDetectionMode = mode; });
                current = m;
                Plugin.Log.LogInfo("RRLaunch CCD begin: original=" + m.scope.Original
                    + "; active=" + rb.collisionDetectionMode + "; kinematic=" + rb.isKinematic
                    + "; detectCollisions=" + rb.detectCollisions
                    + "; fixedDt=" + Time.fixedDeltaTime + "; flightDamage=" + damageEnabled);
                return m;
            }
            catch
            {
                m.End("setup failure");
                throw;
            }
        }

        internal static void EndActive(string reason)
        {
            if (current) current.End(reason);
        }

        /// <summary>
        /// End is idempotent, and a repeat call only updates endingOnLanding. impacts.Stop runs
        /// first so no further damage resolves. The finally block marks the monitor ended, clears
        /// current and destroys the component even if restoring the mode throws. OnDestroy passes
        /// destroy false because the component is already going away.
        /// </summary>
        internal void End(string reason, bool destroy = true)
        {
            if (ended) { if (reason != "landed") endingOnLanding = false; return; }
            endingOnLanding = reason == "landed";
            impacts.Stop();
            try { if (scope != null) scope.Dispose(); }
            finally
            {
                ended = true;
                if (body && scope != null && body.collisionDetectionMode != scope.Original)
                    Plugin.Log.LogError("RRLaunch original collision mode restoration FAILED: expected=" + scope.Original
                        + "; actual=" + body.collisionDetectionMode);
                if (body) Plugin.Log.LogInfo("RRLaunch end: reason=" + reason
                    + "; original=" + (scope != null ? scope.Original.ToString() : "unavailable")
                    + "; restored=" + body.collisionDetectionMode
                    + "; horizontalDistance="
                    + Vector3.ProjectOnPlane(body.position - origin, Vector3.up).magnitude.ToString("F3")
                    + "; elapsed=" + (Time.unscaledTime - began).ToString("F3"));
                if (current == this) current = null;
                if (destroy) Destroy(this);
            }
        }

        /// <summary>
        /// The order matters. The eligibility check runs first, then the flush of impacts captured
        /// during the previous physics step, then the landing clock, and finally the velocity
        /// snapshot for the next step.
        /// </summary>
        private void FixedUpdate()
        {
            if (ended) return;
            var zNetView = player ? player.GetComponent<ZNetView>() : null;
            // Any failed condition ends the flight, including flightStarted being false.
            // RecordLaunch must therefore run before the first FixedUpdate.
            if (!player || player != Player.m_localPlayer || !body || !zNetView
                || !zNetView.IsValid() || !zNetView.IsOwner() || player.IsDead()
                || player.IsTeleporting() || player.IsAttached()
                || player.IsSwimming() || body.isKinematic || !body.useGravity || !body.detectCollisions
                || !flightStarted)
            { End("interruption/death/ownership"); return; }

            // Native grounding is ignored for the first 0.15 unscaled seconds, so touching the
            // launch surface does not count as landing.
            bool native = Time.unscaledTime - began > 0.15f && player.IsOnGround();
            FlushImpact(native);
            if (ended) return;
            // Re-checked because FlushImpact may have dispatched damage that killed or removed the
            // player.
            if (!player || player.IsDead()) { End("impact death"); return; }

            var now = Time.fixedTimeAsDouble;
            bool supportValid = supportCollider
                && supportCollider.enabled && !supportCollider.isTrigger;
            // Support is fresh when the last ground contact is within 1.25 fixed steps (0.025 s at
            // dt 0.02). A sleeping body produces no collision callbacks, so it also counts.
            bool contactSupport = supportValid
                && (now - supportAt <= Time.fixedDeltaTime * 1.25 || body.IsSleeping());
            // Subtracting the supporting body's point velocity lets a player resting on a moving
            // rigidbody still read as slow along the normal.
            var supportVelocity = supportBody
                ? supportBody.GetPointVelocity(supportPoint) : Vector3.zero;
            // Without valid support, MaxValue exceeds the clock's 0.75 limit and restarts its
            // count.
            var normalSpeed = supportValid ? Mathf.Abs(Vector3.Dot(
                body.linearVelocity - supportVelocity, supportNormal)) : float.MaxValue;
            switch (landingSequence.Sample(now, Time.fixedDeltaTime, native, contactSupport, normalSpeed))
            {
                case LaunchLandingSequence.Result.Invalid:
                    End("invalid landing clock/state");
                    return;
                case LaunchLandingSequence.Result.Settled:
                    // Evaluated before End, because End sets ended and CanImpact would then be
                    // false. victoryConsumed keeps the presentation to one attempt.
                    bool victory = !victoryConsumed && CanImpact();
                    victoryConsumed = true;
                    End("landed");
                    if (victory && player && !player.IsDead())
                    {
                        try { VictoryPresentation.Play(player); }
                        catch (System.Exception e)
                        {
                            Plugin.Log.LogWarning("Victory presentation unavailable; settled flight remains completed: " + e);
                        }
                    }
                    return;
            }
            preStepVelocity = body.linearVelocity;
            // The warning is logged once per monitor, and the mode is not forced back.
            if (body.collisionDetectionMode != CollisionDetectionMode.ContinuousDynamic && !modeWarning)
            {
                modeWarning = true;
                Plugin.Log.LogWarning("RRLaunch collision mode changed externally: "
                    + body.collisionDetectionMode + "; no repeated override applied.");
            }
            frames++;
            // Logs frames 1 to 6, 16, 64 and 256, each with a forward sweep.
            if (frames <= 6 || frames == 16 || frames == 64 || frames == 256)
            {
                Plugin.Log.LogInfo("RRLaunch sample: frame=" + frames + "; body=" + body.position.ToString("F3")
                    + "; transform=" + player.transform.position.ToString("F3")
                    + "; velocity=" + body.linearVelocity.ToString("F3")
                    + "; mode=" + body.collisionDetectionMode
                    + "; layer=" + player.GetCollider().gameObject.layer);
                ObserveAhead();
            }
        }

        /// <summary>
        /// Logging only. It sweeps the player's capsule along the velocity for one step plus 0.1;
        /// at 20 m/s and dt 0.02 that is 0.5. Mask ~4 clears only bit 2.
        /// </summary>
        private void ObserveAhead()
        {
            var collider = player.GetCollider();
            var scale = collider.transform.lossyScale;
            // The radius uses the larger horizontal scale. The height is kept at least one
            // diameter, and the offset reaches from the bounds centre to each end-sphere centre.
            float radius = collider.radius
                * Mathf.Max(Mathf.Abs(scale.x), Mathf.Abs(scale.z));
            float height = Mathf.Max(collider.height * Mathf.Abs(scale.y), radius * 2f);
            var center = collider.bounds.center;
            var offset = Vector3.up * (height * 0.5f - radius);
            var velocity = body.linearVelocity;
            // Below 0.1 m/s (squared 0.01), the sweep is skipped.
            if (velocity.sqrMagnitude < 0.01f) return;
            RaycastHit nearest = default;
            foreach (var hit in Physics.CapsuleCastAll(center - offset, center + offset, radius,
                velocity.normalized, velocity.magnitude * Time.fixedDeltaTime + 0.1f, ~4,
                QueryTriggerInteraction.Ignore))
            {
                // The player's own colliders are skipped, and the smallest hit distance wins.
                if (!hit.collider || hit.collider.transform.IsChildOf(player.transform)) continue;
                if (!nearest.collider || hit.distance < nearest.distance) nearest = hit;
            }
            if (nearest.collider) Describe("ahead (observation only)", nearest.collider);
        }

        /// <summary>
        /// Logs layer-level and pair-level ignore flags alongside the collider details, which shows
        /// why contacts did or did not register.
        /// </summary>
        private void Describe(string stage, Collider other)
        {
            if (!other || !player) return;
            var collider = player.GetCollider();
            var piece = other.GetComponentInParent<Piece>();
            var otherBody = other.attachedRigidbody;
            Plugin.Log.LogInfo("RRLaunch " + stage + ": collider=" + other.name + "#"
                + other.GetInstanceID() + "; piece=" + (piece ? piece.name : "none")
                + "; type=" + other.GetType().Name + "; bounds=" + other.bounds
                + "; enabled=" + other.enabled + "; trigger=" + other.isTrigger
                + "; layer=" + other.gameObject.layer
                + "; layersIgnored=" + Physics.GetIgnoreLayerCollision(collider.gameObject.layer, other.gameObject.layer)
                + "; pairIgnored=" + Physics.GetIgnoreCollision(collider, other));
            if (otherBody)
                Plugin.Log.LogInfo("RRLaunch other body: kinematic=" + otherBody.isKinematic
                    + "; mode=" + otherBody.collisionDetectionMode);
        }

        /// <summary>
        /// Repeats FixedUpdate's eligibility checks, adds not-ended and positive health, and gates
        /// damage, support capture and victory.
        /// </summary>
        private bool CanImpact()
        {
            var zNetView = player ? player.GetComponent<ZNetView>() : null;
            return !ended && flightStarted && player && player == Player.m_localPlayer
                && !player.IsDead() && !player.IsAttached() && !player.IsTeleporting()
                && !player.IsSwimming() && body && !body.isKinematic && body.useGravity
                && body.detectCollisions && zNetView && zNetView.IsValid()
                && zNetView.IsOwner() && player.GetHealth() > 0f;
        }

        /// <summary>
        /// Both enter and stay callbacks reach this method. Only enter callbacks compete for
        /// damage, while both kinds update support and landing.
        /// </summary>
        private void CaptureImpact(Collision collision, bool entering)
        {
            if (!CanImpact() || collision == null || !collision.collider
                || !collision.collider.enabled || collision.collider.isTrigger)
                return;
            var other = collision.collider;
            if (other.transform.IsChildOf(player.transform)) return;

            var own = player.GetCollider();
            var piece = other.GetComponentInParent<Piece>();
            var tree = other.GetComponentInParent<TreeBase>();
            // The id prefers the Piece, then the TreeBase, then the attached rigidbody, then the
            // GameObject. Several colliders of one piece therefore share one paid-once id.
            int objectId = piece ? piece.GetInstanceID()
                : tree ? tree.GetInstanceID()
                : other.attachedRigidbody ? other.attachedRigidbody.GetInstanceID()
                : other.gameObject.GetInstanceID();
            var relative = collision.relativeVelocity;
            foreach (var contact in collision.contacts)
            {
                // Support is recorded only for normals with y ≥ 0.5 that also pass GroundContact.
                // Each qualifying contact overwrites the previous one, so the last contact
                // processed wins.
                if (contact.normal.y >= 0.5f && LaunchImpactRules.GroundContact(contact.normal.y,
                    contact.point.y - player.transform.position.y, own.radius,
                    own.center.y))
                {
                    supportAt = Time.fixedTimeAsDouble;
                    supportNormal = contact.normal.normalized;
                    supportPoint = contact.point;
                    supportCollider = other;
                    supportBody = other.attachedRigidbody;
                }
                // A descending or level pre-step velocity plus a ground contact marks the step as
                // a landing, which cancels custom damage for that step.
                if (preStepVelocity.y <= 0f && LaunchImpactRules.GroundContact(contact.normal.y,
                        contact.point.y - player.transform.position.y, own.radius,
                        own.center.y))
                {
                    impacts.ObserveLanding();
                }
            // Contacts from stay callbacks, and contacts with normals shorter than unit length,
            // stop here.
            if (!entering || contact.normal.sqrMagnitude < 0.99f) continue;
            // The relative velocity is projected on the normal and negatives are clamped to 0. A
            // projection of 9 gives Damage 0.5 × 4² = 8.
            float normalSpeed = Mathf.Max(0f, Vector3.Dot(relative, contact.normal.normalized));
                // Offer returns true only for a new step maximum, so the stored details always
                // describe the strongest hit.
                if (impacts.Offer(objectId, normalSpeed))
                {
                    impactPoint = contact.point;
                    impactNormal = contact.normal;
                    impactRelative = relative;
                    impactObject = other.name + "#" + objectId;
                }
            }
        }

        /// <summary>
        /// NormalSpeed and Landing are read before Resolve resets them. The landing message is
        /// logged once per flight.
        /// </summary>
        private void FlushImpact(bool nativeGrounded)
        {
            float observedNormal = impacts.NormalSpeed;
            bool landing = impacts.Landing || nativeGrounded;
            float damage = impacts.Resolve(nativeGrounded);
            if (landing && !landingLogged)
            {
                landingLogged = true;
                Plugin.Log.LogInfo("RRImpact landing step: custom damage skipped; native fall follows captured FlightDamage="
                    + flightDamageEnabled + "; normalSpeed=" + observedNormal);
            }
            // Resolve has already consumed the step and marked its objects paid, so returning here
            // drops the damage with no retry.
            if (damage <= 0f || !CanImpact()) return;
            if (!flightDamageEnabled)
            {
                if (!damageSuppressionLogged)
                {
                    damageSuppressionLogged = true;
                    Plugin.Log.LogInfo("RRImpact custom launch damage disabled; normalSpeed="
                        + observedNormal + "; physical collision unchanged.");
                }
                return;
            }

            // Builds a blunt Impact hit that cannot be blocked or dodged and carries no push or
            // stagger.
            var hit = new HitData();
            hit.m_damage.m_blunt = damage;
            hit.m_hitType = HitData.HitType.Impact;
            hit.m_point = impactPoint;
            hit.m_dir = impactNormal;
            hit.m_hitCollider = player.GetCollider();
            hit.m_blockable = false;
            hit.m_dodgeable = false;
            hit.m_pushForce = 0f;
            hit.m_staggerMultiplier = 0f;
            float before = player.GetHealth();

            // If the receipt cannot start, only a warning is logged and damage still goes ahead. A
            // started receipt is always ended in the finally block.
            FatalImpactReceipt fatalReceipt = null;
            try { fatalReceipt = FatalImpactReceipt.Begin(player, impactPoint, before); }
            catch (System.Exception e) { Plugin.Log.LogWarning("Fatal death observer unavailable; impact damage unchanged: " + e); }
            try
            {
                player.Damage(hit);
                float after = player ? player.GetHealth() : float.NaN;
                Plugin.Log.LogInfo("RRImpact damage: object=" + impactObject + "; relativeSpeed="
                    + impactRelative.magnitude.ToString("F3") + "; normalSpeed="
                    + observedNormal.ToString("F3") + "; normal=" + impactNormal.ToString("F3")
                    + "; preStep=" + preStepVelocity.ToString("F3") + "; requestedBlunt="
                    + damage.ToString("F3") + "; hpBefore=" + before + "; hpAfter=" + after
                    + "; observedLoss=" + Mathf.Max(0f, before - after) + "; native modifiers apply; no retry.");
            }
            catch (System.Exception e)
            {
                Plugin.Log.LogError("RRImpact damage dispatch failed; consumed once, no retry: " + e);
            }
            finally
            {
                if (fatalReceipt) fatalReceipt.EndRequest();
            }
        }

        private void OnCollisionEnter(Collision collision)
        {
            // Logs the first eight contacts only (counter values 0 to 7), and only while the
            // flight runs.
            if (!ended && contacts++ < 8) Describe("CONTACT", collision.collider);
            CaptureImpact(collision, true);
        }

        private void OnCollisionStay(Collision collision)
        {
            CaptureImpact(collision, false);
        }

        private void OnDisable() { End("disabled"); }

        private void OnDestroy()
        {
            // Skipped when OnDisable has already ended the flight. Passing false avoids destroying
            // a component that is already being destroyed.
            if (!ended) End("destroyed", false);
        }
    }

    /// <summary>
    /// Reads the original mode once, then writes ContinuousDynamic. active is set before the write,
    /// so a throwing write lets the catch's Dispose attempt the restore before rethrowing. Dispose
    /// restores the mode at most once.
    /// </summary>
    internal sealed class LaunchCollisionScope : System.IDisposable
    {
        private readonly System.Action<CollisionDetectionMode> write;
        internal readonly CollisionDetectionMode Original;
        private bool active;

        internal LaunchCollisionScope(
            System.Func<CollisionDetectionMode> read,
            System.Action<CollisionDetectionMode> writeMode)
        {
            write = writeMode;
            Original = read();
            active = true;
            try { write(CollisionDetectionMode.ContinuousDynamic); }
            catch { Dispose(); throw; }
        }

        public void Dispose()
        {
            if (!active) return;
            write(Original);
            active = false;
        }
    }

    /// One fixed-step collision-impact state per object; highest normal speed
    /// wins and each object is paid at most once.
    internal sealed class LaunchImpactRules
    {
        /// <summary>
        /// Ids that have already caused damage. Offer rejects them for the rest of the flight.
        /// </summary>
        private readonly HashSet<int> paid = new HashSet<int>();
        /// <summary>
        /// Every damaging id offered in the current step, not just the strongest. All of them
        /// become paid when damage is applied.
        /// </summary>
        private readonly HashSet<int> pending = new HashSet<int>();
        private bool active = true;
        private bool landing;
        internal float NormalSpeed { get; private set; }
        internal int ObjectId { get; private set; }
        internal bool Landing => landing;

        /// <summary>
        /// No damage at or below 5 or for NaN or infinite input; above 5 the result is 0.5·(v−5)².
        /// Examples: 9 gives 8, and 15 gives 50. The result is capped at float.MaxValue.
        /// </summary>
        internal static float Damage(float normalSpeed)
        {
            if (float.IsNaN(normalSpeed) || float.IsInfinity(normalSpeed) || normalSpeed <= 5f) return 0f;
            double delta = normalSpeed - 5.0;
            return (float)System.Math.Min(float.MaxValue, 0.5 * delta * delta);
        }

        /// <summary>
        /// Heights are measured from the player's transform. Example: radius 0.5 and centre 0.9
        /// with a contact at 0.3 and normal y 0.7 counts as ground.
        /// </summary>
        internal static bool GroundContact(float normalY, float contactHeight, float radius,
            float centerY) =>
            System.Math.Abs(normalY) > 0.1f && contactHeight < radius && contactHeight < centerY;

        internal void ObserveLanding() { if (active) landing = true; }

        /// <summary>
        /// Ties keep the earlier object because the test uses &lt;=. NormalSpeed starts at 0, so
        /// the first damaging offer always wins.
        /// </summary>
        internal bool Offer(int objectId, float normalSpeed)
        {
            if (!active || paid.Contains(objectId) || Damage(normalSpeed) == 0f) return false;
            pending.Add(objectId);
            if (normalSpeed <= NormalSpeed) return false;
            ObjectId = objectId;
            NormalSpeed = normalSpeed;
            return true;
        }

        /// <summary>
        /// Returns damage only when the step saw no landing and no native grounding. Per-step state
        /// is reset in every case, so nothing carries over to the next step.
        /// </summary>
        internal float Resolve(bool nativeGrounded)
        {
            float damage = active && !landing && !nativeGrounded
                ? Damage(NormalSpeed) : 0f;
            if (damage > 0f)
                foreach (int id in pending) paid.Add(id);
            pending.Clear();
            NormalSpeed = 0f;
            ObjectId = 0;
            landing = false;
            return damage;
        }

        /// <summary>
        /// Permanent: once active is false, Offer, ObserveLanding and Resolve all yield nothing.
        /// </summary>
        internal void Stop()
        {
            active = false;
            pending.Clear();
            NormalSpeed = 0f;
            landing = false;
        }
    }

    internal static class LaunchScream
    {
        private static AudioClip clip;
        private static AudioSource localVoice;

        /// <summary>
        /// Nothing plays on a dedicated server or without a mixer group named SFX
        /// (case-insensitive). The PCM clip is built once and cached. If the upload fails, the new
        /// clip is destroyed and the exception propagates to the caller.
        /// </summary>
        internal static void Play(Player player)
        {
            if (!player || (ZNet.instance && ZNet.instance.IsDedicated())) return;
            var mixer = AudioMan.instance ? AudioMan.instance.m_masterMixer : null;
            AudioMixerGroup group = null;
            if (mixer)
                foreach (var candidate in mixer.FindMatchingGroups(""))
                    if (candidate && string.Equals(candidate.name, "SFX",
                        System.StringComparison.OrdinalIgnoreCase))
                    { group = candidate; break; }
            if (!group)
            {
                Plugin.Log.LogWarning("Launch scream skipped: SFX mixer unavailable.");
                return;
            }

            if (!clip)
            {
                var samples = ScreamRecording.Create();
                var generated = AudioClip.Create("SydaRia_launch_scream", samples.Length, 1, ScreamRecording.Rate, false);
                try
                {
                    // SetData is called through reflection, and its bool result is required to be
                    // true.
                    var setData = typeof(AudioClip).GetMethod("SetData", new[] { typeof(float[]), typeof(int) });
                    if (setData == null || !(bool)setData.Invoke(generated, new object[] { samples, 0 }))
                        throw new System.InvalidOperationException("Recorded scream PCM upload failed.");
                    clip = generated;
                }
                catch { Object.Destroy(generated); throw; }
            }
            var holder = new GameObject("SydaRia_launch_scream");
            holder.transform.SetParent(player.transform, false);
            holder.transform.localPosition = Vector3.up * 1.4f;
            var source = holder.AddComponent<AudioSource>();
            source.playOnAwake = false;
            source.clip = clip;
            source.loop = false;
            source.volume = 0.6f;
            source.outputAudioMixerGroup = group;
            // The local player hears the clip 2D. For others it is 3D with linear rolloff from 5
            // to 40. The holder follows the player and is destroyed 0.25 s after the clip ends.
            source.spatialBlend = player == Player.m_localPlayer ? 0f : 1f;
            source.dopplerLevel = 0f;
            source.minDistance = 5f;
            source.maxDistance = 40f;
            source.rolloffMode = AudioRolloffMode.Linear;
            // Only the most recent local source is kept, for StopForFatalImpact.
            if (player == Player.m_localPlayer) localVoice = source;
            source.Play();
            Object.Destroy(holder, clip.length + 0.25f);
            Plugin.Log.LogInfo("RRLaunch scream started: player=" + player.GetZDOID()
                + "; follows player; source peak<=0.15.");
        }

        internal static void StopForFatalImpact()
        {
            if (localVoice) localVoice.Stop();
        }

        internal static void Dispose()
        {
            CompletionAudio.Dispose();
            if (clip) Object.Destroy(clip);
        }
    }

    /// Bounds one native `Character.UpdateGroundContact` call used only for fall damage.
    /// A local LIFO stack keeps nested scopes independent; any guard failure
    /// proceeds with original damage.
    internal sealed class NativeFallObservation : System.IDisposable
    {
        /// <summary>
        /// Per-thread head of the scope stack; each scope links to the one it replaced.
        /// </summary>
        [System.ThreadStatic]
        private static NativeFallObservation current;
        private readonly NativeFallObservation previous;
        private readonly Player player;
        private readonly LaunchCollisionMonitor launch;
        private bool disposed;

        private NativeFallObservation(Player p, LaunchCollisionMonitor context)
        {
            player = p;
            launch = context;
            previous = current;
            current = this;
        }

        /// <summary>
        /// A scope is created only for a Player with an active monitor. Otherwise this returns
        /// null, and the finalizer has nothing to dispose.
        /// </summary>
        internal static NativeFallObservation Enter(Character character)
        {
            try
            {
                var p = character as Player;
                return p && LaunchCollisionMonitor.IsActiveFor(p)
                    ? new NativeFallObservation(p, LaunchCollisionMonitor.DamageContextFor(p)) : null;
            }
            catch (System.Exception e)
            {
                Plugin.Log.LogWarning("Native fall observation unavailable; ground processing unchanged: " + e);
                return null;
            }
        }

        /// <summary>
        /// Accepts only Fall hits on the innermost live scope's player, and only while that player
        /// is a local, owned, living, unattached, non-teleporting character.
        /// </summary>
        private static bool Matches(Character character, HitData hit, out Player p)
        {
            p = null;
            var scope = current;
            if (scope == null || scope.disposed || hit == null
                || hit.m_hitType != HitData.HitType.Fall
                || character != scope.player) return false;
            p = scope.player;
            var z = p ? p.GetComponent<ZNetView>() : null;
            return p && p == Player.m_localPlayer && !p.IsDead() && !p.IsAttached()
                && !p.IsTeleporting() && z && z.IsValid() && z.IsOwner()
                && p.GetHealth() > 0f;
        }

        /// <summary>
        /// True makes the Damage prefix skip Character.Damage entirely. A missing launch context, a
        /// failed protection check or any exception returns false, so the original damage runs.
        /// </summary>
        internal static bool SuppressDamage(Character character, HitData hit)
        {
            try
            {
                Player p;
                if (!Matches(character, hit, out p) || ReferenceEquals(current.launch, null)
                    || !current.launch.ProtectsNativeFallInCall(p)) return false;
                Plugin.Log.LogInfo("RRImpact native launch fall damage disabled inside owned ground call; native contact/death processing continues; point=" + hit.m_point);
                return true;
            }
            catch (System.Exception e)
            {
                Plugin.Log.LogWarning("Flight fall-damage policy unavailable; original damage retained: " + e);
                return false;
            }
        }

        /// <summary>
        /// Runs only for hits that were not suppressed, and returns a receipt, or null, for the
        /// finalizer to end.
        /// </summary>
        internal static FatalImpactReceipt BeforeDamage(Character character, HitData hit)
        {
            try
            {
                Player p;
                if (!Matches(character, hit, out p)) return null;
                var receipt = FatalImpactReceipt.BeginNativeFall(
                    p, hit.m_point, p.GetHealth());
                if (receipt) Plugin.Log.LogInfo("RRImpact observing native Fall damage before health/death processing; point="
                    + hit.m_point + "; hpBefore=" + p.GetHealth());
                return receipt;
            }
            catch (System.Exception e)
            {
                Plugin.Log.LogWarning("Native fall receipt unavailable; damage unchanged: " + e);
                return null;
            }
        }

        internal static void AfterDamage(FatalImpactReceipt receipt)
        {
            try { if (receipt) receipt.EndRequest(); }
            catch (System.Exception e) { Plugin.Log.LogWarning("Native fall receipt cleanup failed; original damage exception unchanged: " + e); }
        }

        /// <summary>
        /// Disposal pops the stack only when this scope is on top. An out-of-order dispose leaves
        /// the head in place, but Matches rejects a disposed scope.
        /// </summary>
        public void Dispose()
        {
            if (disposed) return;
            disposed = true;
            if (ReferenceEquals(current, this)) current = previous;
        }
    }

    /// <summary>
    /// The finalizer runs even when UpdateGroundContact throws, so the scope is always popped.
    /// </summary>
    [HarmonyPatch(typeof(Character), "UpdateGroundContact")]
    internal static class NativeGroundContactObservation
    {
        [HarmonyPrefix]
        internal static void Prefix(Character __instance, out NativeFallObservation __state)
        {
            __state = NativeFallObservation.Enter(__instance);
        }

        [HarmonyFinalizer]
        internal static void Finalizer(NativeFallObservation __state)
        {
            if (__state != null) __state.Dispose();
        }
    }

    /// <summary>
    /// The prefix may skip the original method. The finalizer ends any receipt whether or not
    /// Damage threw.
    /// </summary>
    [HarmonyPatch(typeof(Character), "Damage", new System.Type[] { typeof(HitData) })]
    internal static class NativeFallDamageObservation
    {
        [HarmonyPrefix]
        internal static bool Prefix(Character __instance, HitData __0,
            out FatalImpactReceipt __state)
        {
            __state = null;
            if (NativeFallObservation.SuppressDamage(__instance, __0)) return false;
            __state = NativeFallObservation.BeforeDamage(__instance, __0);
            return true;
        }

        [HarmonyFinalizer]
        internal static void Finalizer(FatalImpactReceipt __state)
        {
            NativeFallObservation.AfterDamage(__state);
        }
    }

    /// Only an ordinary new jump may interrupt an authoritative child launch.
    [HarmonyPatch(typeof(Player), "OnJump")]
    internal static class LaunchJumpInterruption
    {
        [HarmonyPrefix]
        internal static void Prefix(Player __instance)
        {
            // Ends the flight only when a monitor is active for this player.
            LaunchCollisionMonitor.InterruptForJump(__instance);
        }
    }
}
