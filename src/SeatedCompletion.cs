/*
 * SeatedCompletion is a small state machine. Begin moves it to Waiting, Tick moves Waiting to
 * Exiting once audio is ready, Commit moves Exiting to Committed, and Cancel ends any state except
 * Committed. GasBurstSchedule hands out at most three burst indices at fixed offsets from its
 * start time, with a minimum spacing between them. FixedGameplay holds constant costs, duration
 * and the completion messages.
 */
using UnityEngine;

namespace SydaRia
{
    // Audio gates activation; exact state gates relocation.
    internal sealed class SeatedCompletion
    {
        internal enum Phase { Idle, Waiting, Exiting, Committed, Cancelled }
        internal enum Result { None, Exit, Cancel }
        private double last;
        internal Phase State { get; private set; }
        internal void Begin(double now)
        {
            last = now;
            State = double.IsNaN(now) || double.IsInfinity(now) ? Phase.Cancelled : Phase.Waiting;
        }
        internal bool Authorized { get { return State == Phase.Exiting || State == Phase.Committed; } }
        internal Result Tick(double now, bool valid, bool attached,
            bool audioReady, bool audioFailed)
        {
            // Tick does nothing before Begin and after the sequence has been committed or
            // cancelled.
            if (State != Phase.Waiting && State != Phase.Exiting) return Result.None;
            // The 2.5 s limit applies to the gap between consecutive ticks. For example, with
            // last=10, a tick at now=12.6 cancels. A clock that runs backwards or a reported audio
            // failure also cancels.
            bool deadlineFailure = !valid || double.IsNaN(now) || double.IsInfinity(now) || now < last || now - last > 2.5 || audioFailed;
            // Leaving the seat cancels only while Waiting. Once Exiting, detachment is allowed.
            bool detachedBeforeAccept = State == Phase.Waiting && !attached;
            if (deadlineFailure || detachedBeforeAccept)
            {
                Cancel();
                return Result.Cancel;
            }
            // last advances only on a tick that passes, so each deadline is measured from the
            // previous good tick.
            last = now;
            if (State == Phase.Waiting && audioReady) { State = Phase.Exiting; return Result.Exit; }
            return Result.None;
        }
        internal bool Commit() { if (State != Phase.Exiting) return false; State = Phase.Committed; return true; }
        /// <summary>
        /// Committed is final, so a late Cancel cannot undo it.
        /// </summary>
        internal void Cancel() { if (State != Phase.Committed) State = Phase.Cancelled; }
    }

    // Monotonic bounded gas schedule.
    internal sealed class GasBurstSchedule
    {
        private readonly double began;
        private readonly double firstTarget;
        private double lastActual;
        private int emitted;
        internal GasBurstSchedule(double now, bool sound) { began = now; firstTarget = sound ? 0.11 : 0d; }
        internal int Poll(double now)
        {
            // Once three bursts have been emitted, or the time since began reaches the window
            // limit, it returns 0 for good. Non-finite or earlier times also return 0.
            if (double.IsNaN(now) || double.IsInfinity(now) || now < began || now - began >= 6.048435374149660 || emitted == 3) return 0;
            double target = emitted == 0 ? firstTarget : emitted == 1 ? 1.62 : 4.01;
            // The return value is the 1-based burst number. Sparse polling can push later bursts
            // back. For example, if burst 2 only fires at 4.2, burst 3 (target 4.01) still waits
            // until about 4.55 because of the 0.35 s spacing.
            if (now - began >= target && (emitted == 0 || now - lastActual >= 0.35)) { lastActual = now; return ++emitted; }
            return 0;
        }
    }

    internal static class FixedGameplay
    {
        internal const int WoodCost = 10;
        internal const int FineWoodCost = 2;
        internal const float InteractionDurationSeconds = 4f;
        internal const bool CompletionMessagesEnabled = true;
        /// <summary>
        /// Messages are separated by '|' in one string.
        /// </summary>
        internal const string CompletionMessages =
            "You feel strangely lighter. Odin looks away in disgust.|You have made an offering to the All-Farter.|The gods have witnessed your shame.|Valhalla trembles. Your bowels are empty.|A great burden has been lifted.|You feel empty inside.";
    }
}
