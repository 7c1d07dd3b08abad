/*
 * Turns the ejection force and angle settings into a launch velocity. A non-finite angle falls
 * back to 13 degrees, and other angles are clamped to 10–90.
 */
namespace SydaRia {
    using System;
    using UnityEngine;

    internal static class EjectionGeometry {
        internal static float Angle(float angle) {
            if (float.IsNaN(angle) || float.IsInfinity(angle)) return 13f;
            return Math.Max(10f, Math.Min(90f, angle));
        }
        internal static float Speed(float force) {
            force = PresentationRules.Force(force);
            double normalized = force / 100d;
            // The pivot makes force 100 yield 100·√2·(1+pivot) = 290.576. At force 50 the quartic
            // term adds only about 6.6%, giving roughly 75.4 instead of 70.7.
            double pivot = 290.576 / (100d * Math.Sqrt(2d)) - 1d;
            return (float)(force * Math.Sqrt(2d) *
                (1d + pivot * normalized * normalized * normalized * normalized));
        }
        internal static Vector3 Velocity(Vector3 forward, float force, float angle = 13f) {
            angle = Angle(angle);
            force = PresentationRules.Force(force);
            // Flattening forward keeps the angle measured from horizontal; a near-zero or
            // non-finite flattened direction yields no launch.
            forward.y = 0f;
            if (force == 0f || float.IsNaN(forward.x) || float.IsNaN(forward.z) ||
                float.IsInfinity(forward.x) || float.IsInfinity(forward.z) || forward.sqrMagnitude < .0001f)
                return Vector3.zero;
            double radians = angle * Math.PI / 180d;
            float speed = Speed(force);
            return forward.normalized * (speed * (float)Math.Cos(radians)) +
                Vector3.up * (speed * (float)Math.Sin(radians));
        }
    }
}
