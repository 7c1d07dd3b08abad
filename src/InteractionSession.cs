/*
 * Tracks one request-to-completion sequence as a state machine driven by caller-supplied times in
 * seconds: Request moves to Pending, Grant to Seated, and Tick continues, completes or cancels.
 * Pending and Seated are the only active states; Completed and Cancelled last until the next
 * Request.
 */
using System;
namespace SydaRia;

/// <summary>Terminal-state guard used by the player/home sequence without Unity or game dependencies.</summary>
internal sealed class InteractionSession
{
    internal enum Phase { Idle, Pending, Seated, Completed, Cancelled }
    internal enum Result { None, Cancel, Complete }
    private double requested, started, lastTick, duration;
    internal Phase State { get; private set; } = Phase.Idle;
    internal long Token { get; private set; }
    internal bool WaitingForSeating { get; private set; }
    internal bool Request(long token, double now)
    {
        if (token == 0 || !Finite(now) || State == Phase.Pending || State == Phase.Seated) return false;
        Token = token; requested = lastTick = now; State = Phase.Pending; return true;
    }
    internal bool Grant(long token, double seconds, double now)
    {
        // Needs the matching token, arrival within 5 s of the request, and a finite length from 1
        // to 15 s; the stored duration is capped at 0.5 s.
        if (State != Phase.Pending || token != Token || !Finite(now) || now < requested || now - requested >= 5 || !Finite(seconds) || seconds < 1 || seconds > 15) return false;
        started = lastTick = now; duration = Math.Min(seconds, 0.5); State = Phase.Seated; return true;
    }
    internal Result Tick(double now, bool validPlayer, bool stillSeated, bool leaseHeld, bool nativeSitting = true)
    {
        if (State != Phase.Pending && State != Phase.Seated) return Result.None;
        // Time going backwards, an invalid player, a pending timeout, leaving the seat, or more
        // than 2.5 s between ticks while seated all cancel.
        if (!Finite(now) || now < lastTick || !validPlayer || (State == Phase.Pending && now - requested >= 5) || (State == Phase.Seated && (!stillSeated || now - lastTick > 2.5))) { Cancel(); return Result.Cancel; }
        lastTick = now;
        if (State == Phase.Seated && now - started >= duration)
        {
            if (!leaseHeld) { Cancel(); return Result.Cancel; }
            // Example: granted at t=10, a Tick at 10.6 completes if nativeSitting is true; if
            // false it waits, and a Tick at 13.0 still not sitting cancels.
            if (now - started > 3 || (!nativeSitting && now - started >= 3)) { Cancel(); return Result.Cancel; }
            WaitingForSeating = !nativeSitting; if (WaitingForSeating) return Result.None;
            State = Phase.Completed; return Result.Complete;
        }
        return Result.None;
    }
    internal void Cancel() { WaitingForSeating = false; State = Phase.Cancelled; }
    private static bool Finite(double n) { return !double.IsNaN(n) && !double.IsInfinity(n); }
}
