/*
 * Decides an observed exit. After at least .15 s and three consecutive clear, unattached fixed
 * samples, it commits if authorized and preserves otherwise. Invalid state, a bad clock or more
 * than 3 s also preserves.
 */
namespace SydaRia {
    internal sealed class ExitOutcome {
        internal enum Result { Wait, Commit, Preserve }
        private readonly double started;
        private bool authorized;
        private bool finished;
        private int consecutive;

        internal ExitOutcome(double now, bool completion) { started = now; authorized = completion; }
        internal void Cancel() { authorized = false; }
        internal Result Sample(double now, bool valid, bool attached, bool clear, bool fixedSample) {
            if (finished) return Result.Wait;
            if (!valid || double.IsNaN(now) || double.IsInfinity(now) || now < started || now - started > 3) {
                finished = true; return Result.Preserve;
            }
            // Any attached or blocked sample resets the streak, while clear frame samples neither
            // add to it nor reset it. Once finished, Sample only returns Wait.
            if (attached || !clear) consecutive = 0;
            else if (fixedSample) consecutive++;
            if (!attached && clear && consecutive >= 3 && now - started >= .15) {
                finished = true;
                return authorized ? Result.Commit : Result.Preserve;
            }
            return Result.Wait;
        }
    }
}
