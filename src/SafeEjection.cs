/*
 * Launches the local player along a velocity built from the throne's forward direction and the
 * configured force and angle. It does this only when the force is non-zero, the player is alive,
 * unattached and not teleporting, owns its network view, and has a non-kinematic rigidbody that
 * uses gravity. A collision monitor is started before the native ForceJump. If the jump throws,
 * the monitor is ended and the exception is rethrown; otherwise the launch is recorded. The return
 * value is the force in game units, or 0 when nothing was launched.
 */
using UnityEngine;

namespace SydaRia
{
    // Physical ejection. First start a collision monitor around
    // Character.ForceJump, then issue native ForceJump once.
    internal static class SafeEjection
    {
        internal static float TryLaunch(Player p, Vector3 throneForward)
        {
            float gameUnits = PresentationRules.Force(Plugin.EjectionForce.Value);
            // A zero force from PresentationRules counts as no ejection. Every early exit returns
            // 0, so a non-zero result always means ForceJump was called and did not throw.
            if (gameUnits == 0f || !p || p != Player.m_localPlayer || p.IsDead() || p.IsAttached() ||
                p.IsTeleporting())
            {
                return 0f;
            }

            ZNetView view = p.GetComponent<ZNetView>();
            Rigidbody rb = p.GetComponent<Rigidbody>();
            // A kinematic body, or one without gravity, would not follow the ballistic arc that
            // the requested velocity assumes.
            if (!view || !view.IsValid() || !view.IsOwner() || !rb || rb.isKinematic || !rb.useGravity)
            {
                return 0f;
            }

            Vector3 requested = EjectionGeometry.Velocity(throneForward, gameUnits, Plugin.LaunchAngle.Value);
            if (requested == Vector3.zero)
            {
                return 0f;
            }

            // The monitor must already be running when ForceJump applies the velocity, so that
            // impacts during the launch are seen.
            LaunchCollisionMonitor monitor =
                LaunchCollisionMonitor.Begin(p, rb, Plugin.FlightDamage.Value);
            // This only warns. The requested velocity is passed on unchanged, so the engine may
            // clamp it, and the logged post-step velocity shows by how much.
            if (rb.maxLinearVelocity < requested.magnitude)
            {
                Plugin.Log.LogWarning("RRLaunch engine maxLinearVelocity=" + rb.maxLinearVelocity.ToString() +
                    " is below requested speed=" + requested.magnitude.ToString() +
                    "; no hidden lower launch speed or cap override applied. Inspect post-step velocity.");
            }

            try
            {
                p.ForceJump(requested, false);
            }
            catch
            {
                // Passing true ends the monitor as a failure so it does not keep watching a launch
                // that never happened. The bare throw keeps the original exception and stack.
                monitor.End("native launch failure", true);
                throw;
            }

            // RecordLaunch runs only after ForceJump returns normally.
            monitor.RecordLaunch();
            Plugin.Log.LogInfo("RRFlush ejection: force=" + gameUnits.ToString() + "; angle=" +
                EjectionGeometry.Angle(Plugin.LaunchAngle.Value) + "; requested=" +
                requested.ToString("F3") + "; actualBodyVelocity=" + rb.linearVelocity.ToString("F3") +
                "; collisionMode=" + rb.collisionDetectionMode.ToString() + "; gravity=" +
                rb.useGravity.ToString() + "; engineMaxLinearVelocity=" + rb.maxLinearVelocity.ToString() +
                "; natural impacts/damage; temporary CCD only.");
            return gameUnits;
        }
    }
}
