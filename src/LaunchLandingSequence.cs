/*
 * Decides when a landing has settled by feeding per-step samples to a one-shot clock, which
 * returns Settled after about half a second of uninterrupted, slow support and Invalid on bad
 * input; after either result it returns only None.
 */
using System;

namespace SydaRia
{
    /// Settle clock for a landing: requires about half a second of continuous,
    /// slow-moving support. Step bounds and support validity keep it finite.
    internal sealed class LaunchLandingSequence
    {
        private double last = double.NaN;
        private double supportedSince = double.NaN;
        private bool finished;

        internal Result Sample(double now, double step, bool nativeGrounded,
            bool supported, double normalSpeed)
        {
            if (finished) return Result.None;
            if (!Finite(now) || !Finite(step) || step <= 0d
                || !Finite(normalSpeed) || (!double.IsNaN(last) && now < last))
            {
                finished = true;
                return Result.Invalid;
            }
            // A gap over 1.5 steps restarts the count; with step 0.02, a jump from 1.00 to 1.04
            // exceeds 0.03.
            if (!double.IsNaN(last) && now - last > step * 1.5) supportedSince = double.NaN;
            last = now;
            if (!nativeGrounded || !supported || Math.Abs(normalSpeed) > 0.75)
            {
                supportedSince = double.NaN;
                return Result.None;
            }
            if (double.IsNaN(supportedSince)) supportedSince = now;
            // With step 0.02 and support starting at 1.00, Settled comes at 1.50; the tolerance
            // absorbs rounding just under 0.5.
            if (now - supportedSince < 0.4999999) return Result.None;
            finished = true;
            return Result.Settled;
        }

        private static bool Finite(double v) => !double.IsNaN(v) && !double.IsInfinity(v);

        internal enum Result { None, Settled, Invalid }
    }
}
