/*
 * Ties the fatal-impact effect to the game's own death event. Begin subscribes a receipt to the
 * player's m_onDeath. FatalImpactPresentation.Play runs only if that callback fires while the
 * request is open, or after EndRequest has armed it because health reached zero. Any other outcome
 * closes the receipt silently: health back above zero, the player gone, or 3 s of unscaled time
 * passing.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace SydaRia;

/// <summary>Plays only after a confirmed exit-impact request reaches native Player death.</summary>
public sealed class FatalImpactReceipt : MonoBehaviour
{
    private static readonly List<FatalImpactReceipt> pending = new List<FatalImpactReceipt>();
    private Player? player; private Action? callback; private Vector3 point; private float before, expires;
    private bool requestOpen, armed, finished; private string cause = "collision";
    internal static FatalImpactReceipt? Begin(Player p, Vector3 point, float before)
    {
        // Only one unfinished receipt per player: one still mid-request, or armed with health at
        // zero, makes Begin return null; otherwise the old one is closed.
        foreach (FatalImpactReceipt old in pending.ToArray()) if (old && old.player == p && !old.finished)
        {
            if (old.requestOpen || (old.armed && p.GetHealth() <= 0f)) return null; old.Close();
        }
        GameObject go = new GameObject("SydaRia_fatal_receipt"); FatalImpactReceipt r = go.AddComponent<FatalImpactReceipt>();
        r.player = p; r.point = point; r.before = before; r.requestOpen = true; r.expires = Time.unscaledTime + 3f;
        // The delegate is kept so the same instance can be removed from m_onDeath later.
        r.callback = r.OnNativeDeath; p.m_onDeath += r.callback; pending.Add(r); return r;
    }
    internal static FatalImpactReceipt? BeginNativeFall(Player p, Vector3 point, float before)
    {
        FatalImpactReceipt? r = Begin(p, point, before); if (r) r.cause = "native fall"; return r;
    }
    internal void EndRequest()
    {
        if (finished) return; requestOpen = false;
        // Armed only when before is positive and health is now at or below zero; otherwise the
        // receipt closes right away.
        try { armed = player && before > 0f && player.GetHealth() <= 0f; }
        catch (Exception e) { Plugin.Log.LogWarning("Fatal impact confirmation unavailable: " + e); }
        if (!armed) Close();
    }
    private void OnNativeDeath()
    {
        if (finished) return;
        try
        {
            // finished is set before Play, so a second death callback cannot replay the effect.
            if (player && player.IsDead() && before > 0f && (requestOpen || armed))
            {
                finished = true; Plugin.Log.LogInfo("RRFatalImpact confirmed by native death callback; cause=" + cause + "; position=" + point);
                try { FatalImpactPresentation.Play(point); } catch (Exception e) { Plugin.Log.LogError("Confirmed fatal presentation failed: " + e); }
                Close();
            }
        }
        catch (Exception e) { Plugin.Log.LogError("Fatal death observer failed without changing death: " + e); Close(); }
    }
    private void Update()
    {
        if (finished) return;
        if (!requestOpen && player && player.GetHealth() > 0f) { Close(); return; }
        if (!player || Time.unscaledTime >= expires) { Plugin.Log.LogWarning("Fatal impact not confirmed by native death; no speculative splat/gore."); Close(); }
    }
    private void Close()
    {
        // ReferenceEquals tests the C# reference, so the unsubscribe still runs after the Player
        // has been destroyed on the Unity side.
        finished = true; if (!ReferenceEquals(player, null) && callback != null) { player!.m_onDeath -= callback; callback = null; }
        pending.Remove(this); UnityEngine.Object.Destroy(gameObject);
    }
    /// <summary>
    /// Destruction by any other path gets the same unsubscribe and list removal.
    /// </summary>
    private void OnDestroy() { if (!ReferenceEquals(player, null) && callback != null) { player!.m_onDeath -= callback; callback = null; } pending.Remove(this); }
    internal static void Dispose() { foreach (FatalImpactReceipt r in pending.ToArray()) if (r) r.Close(); pending.Clear(); }
}
