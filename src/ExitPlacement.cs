/*
 * Picks where the local player should stand when leaving a RoyalFlushSeat and writes that spot
 * into the private Player.m_detachOffset field by reflection. TryFind tries up to six points ahead
 * of the seat's attach point. It drops each one onto floor found by a downward ray and rejects
 * furniture, characters, items and moving bodies. It keeps the first point that passes the reach
 * and capsule-overlap checks. RefreshCapturedOffset calls TryFind only while the player is
 * attached to that seat. ColliderAligned and StandingClear inspect the player's capsule where it
 * is now.
 */
using System;
using System.Globalization;
using System.Reflection;
using UnityEngine;

namespace SydaRia;

/// <summary>Detach only to nearby structural floor geometry that capsule tests accept.</summary>
internal static class ExitPlacement
{
    /// <summary>
    /// Resolved once; it stays null if Player has no such private instance field, and ApiAvailable
    /// then makes TryFind and ReadCapturedOffset return false.
    /// </summary>
    private static readonly FieldInfo CapturedOffset = typeof(Player).GetField("m_detachOffset", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic);
    internal static bool ApiAvailable => CapturedOffset != null && !CapturedOffset.IsStatic && CapturedOffset.FieldType == typeof(Vector3);
    internal static bool TryFind(Player player, RoyalFlushSeat seat, out Vector3 offset)
    {
        offset = Vector3.zero;
        // Only the local player and a seat with an attach point are handled; any failed check
        // leaves offset at zero.
        if (!player || player != Player.m_localPlayer || !seat || !seat.m_attachPoint || !ApiAvailable) return false;
        CapsuleCollider cap = player.GetCollider();
        // direction 1 means the capsule axis is local Y, and a dot of at least 0.99 keeps both the
        // capsule and the attach point within about 8 degrees of world up, so the upright capsule
        // math below holds.
        if (!cap || cap.direction != 1 || Vector3.Dot(cap.transform.up, Vector3.up) < 0.99f || Vector3.Dot(seat.m_attachPoint.up, Vector3.up) < 0.99f) return false;
        // World-size capsule: radius uses the larger horizontal scale and height never drops below
        // the diameter, e.g. radius 0.5 and height 1.8 at scale (1,2,1) give radius 0.5 and height
        // 3.6.
        Vector3 lossy = cap.transform.lossyScale; float radius = cap.radius * Mathf.Max(Mathf.Abs(lossy.x), Mathf.Abs(lossy.z)); float height = Mathf.Max(cap.height * Mathf.Abs(lossy.y), radius * 2f);
        // Capsule centre relative to the player's pivot, turned from the player's current facing
        // into the attach point's facing.
        Vector3 localCenter = cap.transform.TransformPoint(cap.center) - player.transform.position; Vector3 centerOffset = seat.m_attachPoint.rotation * Quaternion.Inverse(player.transform.rotation) * localCenter;
        Vector3 forward = Vector3.ProjectOnPlane(seat.m_attachPoint.forward, Vector3.up).normalized;
        if (forward.sqrMagnitude < 0.99f) return false;
        Vector3 left = Vector3.Cross(Vector3.up, forward); Vector3 current = seat.m_attachPoint.position;
        // Baseline step-out distance, e.g. 0.5 + 0.5 + 0.15 = 1.15 for radius 0.5; the seat
        // colliders below can only increase it.
        float front = 0.5f + radius + 0.15f;
        Collider[] seatColliders = seat.GetComponentsInChildren<Collider>();
        for (int c = 0; c < seatColliders.Length; c++)
        {
            if (!seatColliders[c].enabled || seatColliders[c].isTrigger) continue;
            Bounds b = seatColliders[c].bounds; front = Mathf.Max(front, ExitGeometry.FrontDistance(current, forward, b.center, b.extents, radius));
        }
        // Order tried: straight ahead, 0.45 left, 0.45 right, then the same three another 0.3
        // further out.
        float[] lateral = new float[] { 0f, .45f, -.45f };
        for (int ring = 0; ring < 2; ring++) foreach (float lat in lateral)
        {
            Vector3 target = current + forward * (front + ring * .3f) + left * lat;
            if (!ExitGeometry.InReach(current, target)) continue;
            // The ray starts 0.6 above the seat's base and runs 1.25, so it finds floor from 0.6
            // above to 0.65 below that base; mask ~4 excludes only layer 2.
            Vector3 raise = new Vector3(target.x, seat.transform.position.y + .6f, target.z);
            RaycastHit[] downHits = Physics.RaycastAll(raise, Vector3.down, 1.25f, ~4, QueryTriggerInteraction.Ignore);
            // RaycastAll gives no guaranteed order, so sorting lets the loop take the highest
            // surface that isn't part of the player.
            Array.Sort(downHits, (a, b) => a.distance.CompareTo(b.distance));
            RaycastHit hit = default;
            foreach (RaycastHit candidate in downHits)
            {
                if (!candidate.collider || candidate.collider.transform.IsChildOf(player.transform)) continue;
                hit = candidate; break;
            }
            // If that nearest surface is the seat, a character, item, chair, container or crafting
            // station, the slot is dropped instead of searching lower hits.
            if (!hit.collider || hit.collider.transform.IsChildOf(seat.transform) || hit.collider.GetComponentInParent<Character>() || hit.collider.GetComponentInParent<ItemDrop>() || hit.collider.GetComponentInParent<Chair>() || hit.collider.GetComponentInParent<Container>() || hit.collider.GetComponentInParent<CraftingStation>()) continue;
            if (hit.rigidbody && !hit.rigidbody.isKinematic) continue;
            // ExitGeometry.CapsuleAtFloor yields the standing point and capsule ends; the standing
            // point is a separate output, so reach is checked again.
            if (!ExitGeometry.CapsuleAtFloor(hit.point, hit.normal, seat.transform.position.y, centerOffset, height, radius, out Vector3 final, out Vector3 bottom, out Vector3 top) || !ExitGeometry.InReach(current, final)) continue;
            // The 0.02 margin makes near-touching geometry block too; any collider outside the
            // player's hierarchy rejects the slot.
            bool blocked = false; foreach (Collider c in Physics.OverlapCapsule(bottom, top, radius + .02f, ~4, QueryTriggerInteraction.Ignore)) if (c && !c.transform.IsChildOf(player.transform)) { blocked = true; break; }
            if (blocked) continue;
            // Stored in the attach point's local space.
            offset = seat.m_attachPoint.InverseTransformPoint(final);
            return true;
        }
        return false;
    }
    internal static bool RefreshCapturedOffset(Player player, RoyalFlushSeat seat)
    {
        // Acts only when the local player is attached to exactly this seat's attach point; on
        // failure the field keeps its previous value.
        if (!player || player != Player.m_localPlayer || !player.IsAttached() || player.GetAttachPoint() != seat.m_attachPoint) return false;
        if (!TryFind(player, seat, out Vector3 offset)) return false;
        CapturedOffset.SetValue(player, offset);
        return true;
    }
    internal static bool ReadCapturedOffset(Player player, out Vector3 offset) { offset = Vector3.zero; if (!player || !ApiAvailable) return false; offset = (Vector3)CapturedOffset.GetValue(player); return true; }
    /// <summary>
    /// True when the enabled capsule's world bounds centre lies within 0.1 of the centre computed
    /// from its transform.
    /// </summary>
    internal static bool ColliderAligned(Player player) { CapsuleCollider cap = player ? player.GetCollider() : null; return cap && cap.enabled && Vector3.Distance(cap.bounds.center, cap.transform.TransformPoint(cap.center)) < .1f; }
    internal static bool StandingClear(Player player, out string detail)
    {
        detail = "none"; CapsuleCollider cap = player ? player.GetCollider() : null; if (!cap || !cap.enabled || cap.direction != 1) { detail = "invalid-capsule"; return false; }
        Vector3 lossy = cap.transform.lossyScale; float radius = cap.radius * Mathf.Max(Mathf.Abs(lossy.x), Mathf.Abs(lossy.z)); float height = Mathf.Max(cap.height * Mathf.Abs(lossy.y), radius * 2f);
        Vector3 center = cap.transform.TransformPoint(cap.center); Vector3 offset = cap.transform.up * (height * .5f - radius); bool clear = true;
        foreach (Collider c in Physics.OverlapCapsule(center - offset, center + offset, radius, ~4, QueryTriggerInteraction.Ignore))
        {
            if (!c || c.transform.IsChildOf(player.transform) || !Physics.ComputePenetration(cap, cap.transform.position, cap.transform.rotation, c, c.transform.position, c.transform.rotation, out _, out float depth)) continue;
            // Penetration up to 0.015 counts as contact; appending stops once detail reaches 700
            // characters, though one entry can push it past that.
            if (depth <= .015f) continue; clear = false; if (detail.Length < 700) detail += $";{c.name}#{c.GetInstanceID()} depth={depth.ToString("F3", CultureInfo.InvariantCulture)}";
        }
        Vector3 origin = center - Vector3.up * (height * .5f);
        bool support = false;
        // The ray starts 0.1 above the capsule bottom and reaches 0.15 below it; only surfaces
        // with normal.y of at least 0.75 (about 41 degrees of slope at most) count.
        foreach (RaycastHit h in Physics.RaycastAll(origin + Vector3.up * .1f, Vector3.down, .25f, ~4, QueryTriggerInteraction.Ignore))
        {
            if (!h.collider || h.collider.transform.IsChildOf(player.transform) || h.normal.y < .75f || h.collider.GetComponentInParent<Character>() || h.collider.GetComponentInParent<Chair>() || h.collider.GetComponentInParent<ItemDrop>()) continue;
            if (h.rigidbody && !h.rigidbody.isKinematic) continue; support = true; break;
        }
        // Both must hold; a clear but unsupported position still fails, with ;unsupported
        // appended.
        if (!support) detail += ";unsupported"; return clear && support;
    }
}
