/*
 * Geometry helpers for placing a player in front of a seat: how far ahead to stand, whether a
 * floor hit fits the capsule, and whether a spot is within horizontal reach.
 */
namespace SydaRia {
    using System;
    using UnityEngine;

    internal static class ExitGeometry {
        internal const float Clearance = .05f;
        internal const float MaximumReach = 2.5f;
        internal const float FloorTolerance = .65f;
        internal static float FrontDistance(Vector3 anchor, Vector3 forward, Vector3 center,
            Vector3 extents, float radius) {
            // The dot product plus the box's extent along forward gives how far the box's far side
            // lies ahead; this is at least .5, then padded by radius and .15.
            float projected = Vector3.Dot(center - anchor, forward) + Math.Abs(forward.x) * extents.x +
                Math.Abs(forward.y) * extents.y + Math.Abs(forward.z) * extents.z;
            return Math.Max(.5f, projected) + radius + .15f;
        }
        internal static bool CapsuleAtFloor(Vector3 floor, Vector3 normal, float referenceY,
            Vector3 centerOffset, float height, float radius,
            out Vector3 pivot, out Vector3 bottom, out Vector3 top) {
            pivot = bottom = top = Vector3.zero;
            // Rejects non-finite input, a capsule shorter than its diameter, a floor steeper than
            // about 41 degrees, or a floor more than .65 off the reference height.
            if (!Finite(floor) || !Finite(normal) || !Finite(centerOffset) || !Finite(referenceY) ||
                !Finite(height) || !Finite(radius) || radius <= 0f || height < 2f * radius ||
                normal.y < .75f || Math.Abs(floor.y - referenceY) > FloorTolerance) return false;
            // For height 2 and radius .5, the center sits 1.05 above the floor, and the bottom and
            // top sphere centers sit at .55 and 1.55.
            Vector3 center = floor + Vector3.up * (height * .5f + Clearance);
            pivot = center - centerOffset;
            float segment = height * .5f - radius;
            bottom = center - Vector3.up * segment;
            top = center + Vector3.up * segment;
            return true;
        }
        internal static bool InReach(Vector3 anchor, Vector3 destination) {
            if (!Finite(anchor) || !Finite(destination)) return false;
            float x = destination.x - anchor.x, z = destination.z - anchor.z;
            return x * x + z * z <= MaximumReach * MaximumReach;
        }
        private static bool Finite(Vector3 v) { return Finite(v.x) && Finite(v.y) && Finite(v.z); }
        private static bool Finite(float v) { return !float.IsNaN(v) && !float.IsInfinity(v); }
    }
}
