/*
 * Unit tests that pin down the plug-in's rule types: the interaction session and seated completion
 * state machines, gas burst timing, exit outcome sampling, exit and ejection geometry, landing
 * settling, impact damage, lease and presentation checks, audio ordering, the collision-mode scope
 * and guarded effect playback. Each fact drives fresh instances with explicit times and flags and
 * asserts the returned results, so the numbers here act as a specification of the thresholds.
 * Several facts reuse one instance across asserts, so the order of calls inside a fact matters.
 */
using System;
using System.Collections.Generic;
using SydaRia;
using UnityEngine;
using Xunit;

namespace SydaRia.Tests
{
    public class RulesTests
    {
        [Fact]
        public void Session_accepts_one_request_and_only_its_timely_bounded_grant()
        {
            var s = new InteractionSession();
            // A request id of 0 is refused outright.
            Assert.False(s.Request(0, 1));
            Assert.True(s.Request(7, 1));
            // While a request is pending, a second request is refused.
            Assert.False(s.Request(8, 1.1));
            // A grant must name the pending request id.
            Assert.False(s.Grant(8, 4, 1.2));
            // The second grant argument must lie in a range that excludes 0.5 and 16; 4 is
            // accepted.
            Assert.False(s.Grant(7, 0.5, 1.2));
            Assert.False(s.Grant(7, 16, 1.2));
            // A grant at time 6 for a request made at 1 is too late; the refused grants before it
            // leave the request pending, as the next assert shows.
            Assert.False(s.Grant(7, 4, 6));
            Assert.True(s.Grant(7, 4, 1.2));
            Assert.Equal(InteractionSession.Phase.Seated, s.State);
        }

        [Fact]
        public void Session_completes_after_the_short_wait_only_while_sitting_with_the_lease()
        {
            var s = new InteractionSession(); s.Request(1, 0); s.Grant(1, 4, 0);
            // Seated at time 0, the short wait has not elapsed at 0.4 s but has at 0.5 s; Complete
            // is reported once and the following tick returns None.
            Assert.Equal(InteractionSession.Result.None, s.Tick(0.4, true, true, true));
            Assert.Equal(InteractionSession.Result.Complete, s.Tick(0.5, true, true, true));
            Assert.Equal(InteractionSession.Result.None, s.Tick(0.6, true, true, true));

            var waiting = new InteractionSession(); waiting.Request(1, 0); waiting.Grant(1, 4, 0);
            // With the optional fifth argument false, the elapsed wait does not complete and the
            // session reports WaitingForSeating instead.
            Assert.Equal(InteractionSession.Result.None, waiting.Tick(0.5, true, true, true, false));
            Assert.True(waiting.WaitingForSeating);
            // Still not seated at 3 s, the waiting session cancels.
            Assert.Equal(InteractionSession.Result.Cancel, waiting.Tick(3, true, true, true, false));

            var leaseLost = new InteractionSession(); leaseLost.Request(1, 0); leaseLost.Grant(1, 4, 0);
            // The third argument false cancels even though the wait has elapsed.
            Assert.Equal(InteractionSession.Result.Cancel, leaseLost.Tick(0.5, true, true, false));
        }

        [Fact]
        public void Session_cancels_on_a_backward_clock_a_long_gap_a_stale_request_or_leaving_the_seat()
        {
            // Local factory so each assert starts from a fresh session requested and granted at
            // time 10.
            InteractionSession Seated() { var s = new InteractionSession(); s.Request(1, 10); s.Grant(1, 4, 10); return s; }
            // Time 9 is earlier than the grant at 10, a backward clock.
            Assert.Equal(InteractionSession.Result.Cancel, Seated().Tick(9, true, true, true));
            // 12.6 is 2.6 s after the grant, which counts as a long gap.
            Assert.Equal(InteractionSession.Result.Cancel, Seated().Tick(12.6, true, true, true));
            // Either of the first two flags being false cancels a seated session.
            Assert.Equal(InteractionSession.Result.Cancel, Seated().Tick(10.1, true, false, true));
            Assert.Equal(InteractionSession.Result.Cancel, Seated().Tick(10.1, false, true, true));
            var pending = new InteractionSession(); pending.Request(1, 0);
            // A request never granted cancels when ticked 5 s later.
            Assert.Equal(InteractionSession.Result.Cancel, pending.Tick(5, true, true, true));
            // Once cancelled, further ticks return None, and the next assert shows a new request
            // is accepted again.
            Assert.Equal(InteractionSession.Result.None, pending.Tick(5.1, true, true, true));
            Assert.True(pending.Request(2, 6));
        }

        [Fact]
        public void SeatedCompletion_exits_once_audio_is_ready_and_commits_once()
        {
            var c = new SeatedCompletion(); c.Begin(1);
            // The third flag false keeps the completion waiting, and Authorized stays false
            // meanwhile.
            Assert.Equal(SeatedCompletion.Result.None, c.Tick(1.1, true, true, false, false));
            Assert.False(c.Authorized);
            Assert.Equal(SeatedCompletion.Result.Exit, c.Tick(1.2, true, true, true, false));
            // After Exit, the second flag being false no longer cancels; the tick returns None.
            Assert.Equal(SeatedCompletion.Result.None, c.Tick(1.3, true, false, true, false));
            // Commit succeeds once; a second call is refused.
            Assert.True(c.Commit());
            Assert.False(c.Commit());
            // Cancel after a commit leaves the state Committed.
            c.Cancel();
            Assert.Equal(SeatedCompletion.Phase.Committed, c.State);
        }

        [Fact]
        public void SeatedCompletion_cancels_on_detach_before_audio_failed_audio_gap_or_bad_start()
        {
            SeatedCompletion Waiting() { var c = new SeatedCompletion(); c.Begin(1); return c; }
            // The second flag false before audio is ready cancels.
            Assert.Equal(SeatedCompletion.Result.Cancel, Waiting().Tick(1.1, true, false, false, false));
            // The fourth flag true cancels even though the other flags are fine.
            Assert.Equal(SeatedCompletion.Result.Cancel, Waiting().Tick(1.1, true, true, false, true));
            // 3.6 is 2.6 s after Begin at 1, too long a gap; 0.9 on the next line is before Begin.
            Assert.Equal(SeatedCompletion.Result.Cancel, Waiting().Tick(3.6, true, true, true, false));
            Assert.Equal(SeatedCompletion.Result.Cancel, Waiting().Tick(0.9, true, true, true, false));
            // A NaN start time cancels at once, so the later Commit is refused.
            var bad = new SeatedCompletion(); bad.Begin(double.NaN);
            Assert.Equal(SeatedCompletion.Phase.Cancelled, bad.State);
            Assert.False(bad.Commit());
        }

        [Fact]
        public void GasBursts_come_at_their_offsets_spaced_and_at_most_three()
        {
            // Poll returns the number of the burst now due, or 0; with the flag true nothing fires
            // through 10.1, the first burst comes by 11.5, the second by 11.9 but not 11.7, and
            // the third by 14.02.
            var g = new GasBurstSchedule(10, true);
            Assert.Equal(0, g.Poll(9));
            Assert.Equal(0, g.Poll(10.1));
            Assert.Equal(1, g.Poll(11.5));
            Assert.Equal(0, g.Poll(11.7));
            Assert.Equal(2, g.Poll(11.9));
            Assert.Equal(3, g.Poll(14.02));
            // After the third burst, polls return 0.
            Assert.Equal(0, g.Poll(15));
            // With the flag false, the first burst fires right at the start time 10, while a first
            // poll at 16.05 on a fresh schedule gets nothing.
            Assert.Equal(1, new GasBurstSchedule(10, false).Poll(10));
            Assert.Equal(0, new GasBurstSchedule(10, false).Poll(16.05));
        }

        [Fact]
        public void ExitOutcome_commits_after_three_clear_fixed_samples_and_preserves_otherwise()
        {
            var o = new ExitOutcome(0, true);
            // The fourth flag false at 0.07 and the second flag true at 0.09 are not clear
            // samples; Commit comes only at 0.15 and later samples return Wait.
            Assert.Equal(ExitOutcome.Result.Wait, o.Sample(0.05, true, false, true, true));
            Assert.Equal(ExitOutcome.Result.Wait, o.Sample(0.07, true, false, true, false));
            Assert.Equal(ExitOutcome.Result.Wait, o.Sample(0.09, true, true, true, true));
            Assert.Equal(ExitOutcome.Result.Wait, o.Sample(0.11, true, false, true, true));
            Assert.Equal(ExitOutcome.Result.Wait, o.Sample(0.13, true, false, true, true));
            Assert.Equal(ExitOutcome.Result.Wait, o.Sample(0.14, true, false, true, true));
            Assert.Equal(ExitOutcome.Result.Commit, o.Sample(0.15, true, false, true, true));
            Assert.Equal(ExitOutcome.Result.Wait, o.Sample(0.2, true, false, true, true));

            // A cancelled outcome returns Preserve once it decides, however clear the samples
            // were.
            var cancelled = new ExitOutcome(0, true); cancelled.Cancel();
            for (int i = 1; i < 4; i++) cancelled.Sample(i * 0.02, true, false, true, true);
            Assert.Equal(ExitOutcome.Result.Preserve, cancelled.Sample(0.2, true, false, true, true));
            // The third flag false at 3.1 s preserves, as does a sample at 0.5 before a start of 1
            // and a sample with the first flag false.
            Assert.Equal(ExitOutcome.Result.Preserve, new ExitOutcome(0, true).Sample(3.1, true, false, false, true));
            Assert.Equal(ExitOutcome.Result.Preserve, new ExitOutcome(1, true).Sample(0.5, true, false, true, true));
            Assert.Equal(ExitOutcome.Result.Preserve, new ExitOutcome(0, true).Sample(0.1, false, false, true, true));
        }

        [Fact]
        public void ExitGeometry_places_the_capsule_on_a_level_floor_within_reach()
        {
            // Moving the box center from 0.1 to 0.8 along the facing raises the distance from 1.05
            // to 1.55, by exactly the 0.7 moved.
            Assert.Equal(1.05f, ExitGeometry.FrontDistance(Vector3.zero, Vector3.forward, new Vector3(0, 0, .1f), new Vector3(.5f, .5f, .2f), .4f), 4);
            Assert.Equal(1.55f, ExitGeometry.FrontDistance(Vector3.zero, Vector3.forward, new Vector3(0, 0, .8f), new Vector3(.5f, .5f, .2f), .4f), 4);
            // Floor at y 0.1: the pivot sits 0.05 above it at 0.15, the bottom sphere center one
            // radius higher at 0.55, and the top center at 0.15 + 1.8 − 0.4 = 1.55.
            Assert.True(ExitGeometry.CapsuleAtFloor(new Vector3(0, .1f, 1), Vector3.up, 0, new Vector3(0, .9f, 0), 1.8f, .4f, out Vector3 pivot, out Vector3 bottom, out Vector3 top));
            Assert.True(pivot == new Vector3(0, .15f, 1) && bottom == new Vector3(0, .55f, 1) && top == new Vector3(0, 1.55f, 1));
            // A tilted floor normal, a floor at y 0.7 and a height of 0.7 below two radii (0.8)
            // are each rejected.
            Assert.False(ExitGeometry.CapsuleAtFloor(new Vector3(0, .1f, 1), new Vector3(0, .7f, .71f), 0, Vector3.zero, 1.8f, .4f, out _, out _, out _));
            Assert.False(ExitGeometry.CapsuleAtFloor(new Vector3(0, .7f, 1), Vector3.up, 0, Vector3.zero, 1.8f, .4f, out _, out _, out _));
            Assert.False(ExitGeometry.CapsuleAtFloor(Vector3.zero, Vector3.up, 0, Vector3.zero, .7f, .4f, out _, out _, out _));
            // Reach is horizontal only: (1.5, 2) is exactly 2.5 away and passes despite y 9, 2.01
            // fails, and NaN fails.
            Assert.True(ExitGeometry.InReach(Vector3.zero, new Vector3(1.5f, 9, 2)));
            Assert.False(ExitGeometry.InReach(Vector3.zero, new Vector3(1.5f, 0, 2.01f)));
            Assert.False(ExitGeometry.InReach(Vector3.zero, new Vector3(float.NaN, 0, 0)));
        }

        [Fact]
        public void EjectionGeometry_gives_the_speed_curve_at_the_clamped_angle()
        {
            // Speed is capped at its value for 100, so 150 gives the same 290.576.
            Assert.Equal(290.576f, EjectionGeometry.Speed(100), 3);
            Assert.Equal(290.576f, EjectionGeometry.Speed(150), 3);
            Assert.Equal(75.4f, EjectionGeometry.Speed(50), 1);
            // The velocity keeps the speed for 100, rises at the given 13 degrees and has no
            // sideways part for a direction along +z.
            Vector3 v = EjectionGeometry.Velocity(new Vector3(0, .5f, 2), 100, 13);
            Assert.Equal(290.576f, v.magnitude, 2);
            Assert.Equal(13f, (float)(Math.Asin(v.y / v.magnitude) * 180 / Math.PI), 3);
            Assert.Equal(0f, v.x, 4);
            // The angle is clamped to 10..90 and NaN falls back to 13.
            Assert.Equal(10f, EjectionGeometry.Angle(5));
            Assert.Equal(13f, EjectionGeometry.Angle(float.NaN));
            Assert.Equal(90f, EjectionGeometry.Angle(120));
            // A purely vertical direction or a zero input yields a zero velocity.
            Assert.Equal(Vector3.zero, EjectionGeometry.Velocity(Vector3.up, 100));
            Assert.Equal(Vector3.zero, EjectionGeometry.Velocity(Vector3.forward, 0));
        }

        [Fact]
        public void Landing_settles_after_half_a_second_of_unbroken_slow_support()
        {
            var l = new LaunchLandingSequence();
            double t = 0;
            // Twenty-five samples 0.02 s apart from 0 to 0.48 do not settle; the 26th at 0.5 does,
            // and the next returns None.
            for (int i = 0; i < 25; i++, t += .02) Assert.Equal(LaunchLandingSequence.Result.None, l.Sample(t, .02, true, true, .1));
            Assert.Equal(LaunchLandingSequence.Result.Settled, l.Sample(t, .02, true, true, .1));
            Assert.Equal(LaunchLandingSequence.Result.None, l.Sample(t + .02, .02, true, true, .1));

            var broken = new LaunchLandingSequence();
            for (int i = 0; i <= 15; i++) broken.Sample(i * .02, .02, true, true, .1);
            // The sample at 0.5 follows a 0.2 s jump from 0.3 and does not settle, though half a
            // second has passed since 0.
            Assert.Equal(LaunchLandingSequence.Result.None, broken.Sample(.5, .02, true, true, .1));
            for (int i = 1; i <= 20; i++) broken.Sample(.5 + i * .02, .02, true, true, .1);
            // A speed of 1 at 0.92 breaks the run, so the four samples after it do not settle.
            broken.Sample(.92, .02, true, true, 1);
            for (int i = 1; i <= 4; i++) Assert.Equal(LaunchLandingSequence.Result.None, broken.Sample(.92 + i * .02, .02, true, true, .1));

            var invalid = new LaunchLandingSequence();
            invalid.Sample(1, .02, true, true, 0);
            // Time going back from 1 to 0.5, or a NaN last argument, is Invalid.
            Assert.Equal(LaunchLandingSequence.Result.Invalid, invalid.Sample(.5, .02, true, true, 0));
            Assert.Equal(LaunchLandingSequence.Result.Invalid, new LaunchLandingSequence().Sample(0, .02, true, true, double.NaN));
        }

        [Fact]
        public void ImpactRules_pay_the_strongest_contact_once_per_object_and_never_on_landing()
        {
            // Damage is 8 at 9, nothing at 5, and nothing for an infinite input.
            Assert.Equal(8f, LaunchImpactRules.Damage(9));
            Assert.Equal(0f, LaunchImpactRules.Damage(5));
            Assert.Equal(0f, LaunchImpactRules.Damage(float.PositiveInfinity));
            Assert.False(LaunchImpactRules.GroundContact(.05f, 0, .4f, .9f));
            Assert.False(LaunchImpactRules.GroundContact(1, .5f, .4f, .9f));
            Assert.True(LaunchImpactRules.GroundContact(1, .1f, .4f, .9f));

            var r = new LaunchImpactRules();
            // Offer accepts a contact at 9 but refuses one at 7, then accepts object 3 at 15, and
            // Resolve pays 50.
            Assert.True(r.Offer(1, 9));
            Assert.False(r.Offer(2, 7));
            Assert.True(r.Offer(3, 15));
            Assert.Equal(50f, r.Resolve(false));
            // Object 2, offered once before, is refused now even at 20.
            Assert.False(r.Offer(2, 20));
            // After ObserveLanding, Resolve pays nothing, and object 4 is accepted again
            // afterwards; Resolve(true) also pays nothing.
            Assert.True(r.Offer(4, 9)); r.ObserveLanding();
            Assert.Equal(0f, r.Resolve(false));
            Assert.True(r.Offer(4, 9));
            Assert.Equal(0f, r.Resolve(true));
            // After Stop, offers are refused and Resolve pays nothing.
            r.Stop();
            Assert.False(r.Offer(5, 30));
            Assert.Equal(0f, r.Resolve(false));
        }

        [Fact]
        public void Lease_and_presentation_rules_hold_their_bounds()
        {
            // A zero second argument is always available; otherwise the third must not exceed the
            // first, so 10 at time 10 is free and 11 is not.
            Assert.True(LeaseRules.Available(10, 0, 99));
            Assert.True(LeaseRules.Available(10, 5, 10));
            Assert.False(LeaseRules.Available(10, 5, 11));
            // Held needs the two id pairs to match, a nonzero id and a last value above the first:
            // 11 passes, 10 fails.
            Assert.True(LeaseRules.Held(10, 5, 7, 5, 7, 11));
            Assert.False(LeaseRules.Held(10, 5, 7, 5, 7, 10));
            Assert.False(LeaseRules.Held(10, 5, 8, 5, 7, 11));
            Assert.False(LeaseRules.Held(10, 0, 7, 0, 7, 11));
            // With the same held lease, the last argument 7 is refused where 6 is authorized.
            Assert.False(PresentationRules.Authorize(10, 5, 7, 5, 7, 11, 7));
            Assert.True(PresentationRules.Authorize(10, 5, 7, 5, 7, 11, 6));
            // Force is clamped to 0..100, with NaN giving 0.
            Assert.Equal(100f, PresentationRules.Force(150));
            Assert.Equal(0f, PresentationRules.Force(-5));
            Assert.Equal(0f, PresentationRules.Force(float.NaN));
            Assert.True(PresentationRules.EasterEgg(0));
            Assert.False(PresentationRules.EasterEgg(.05));
            // DangerousLaunch covers 50 through 100 inclusive; 49.9 and 150 fall outside.
            Assert.True(PresentationRules.DangerousLaunch(50));
            Assert.True(PresentationRules.DangerousLaunch(100));
            Assert.False(PresentationRules.DangerousLaunch(49.9f));
            Assert.False(PresentationRules.DangerousLaunch(150));
        }

        [Fact]
        public void AudioSequence_starts_the_scream_once_after_the_fart_and_never_after_expiry()
        {
            var a = new AudioSequenceRules();
            // Nothing starts before any request.
            Assert.False(a.TryStart(false, false));
            a.Request(true); a.Request(false);
            // After requests the scream waits for Complete, then either flag true blocks it; it
            // starts once with both false and never again.
            Assert.False(a.TryStart(false, false));
            a.Complete();
            Assert.False(a.TryStart(true, false));
            Assert.False(a.TryStart(false, true));
            Assert.True(a.TryStart(false, false));
            Assert.False(a.TryStart(false, false));

            var noFart = new AudioSequenceRules(); noFart.Request(false);
            // Expire before completion stops the scream from ever starting.
            noFart.Expire();
            Assert.False(noFart.TryStart(false, false));
        }

        [Fact]
        public void CollisionScope_raises_the_mode_and_restores_the_original_once()
        {
            var mode = CollisionDetectionMode.Discrete; var writes = new List<CollisionDetectionMode>();
            // The constructor reads the current Discrete mode and raises it to ContinuousDynamic
            // at once.
            var scope = new LaunchCollisionScope(() => mode, m => { writes.Add(m); mode = m; });
            Assert.Equal(CollisionDetectionMode.ContinuousDynamic, mode);
            // Disposing twice writes the saved mode back only once.
            scope.Dispose(); scope.Dispose();
            Assert.Equal(new[] { CollisionDetectionMode.ContinuousDynamic, CollisionDetectionMode.Discrete }, writes);

            bool fail = true; writes.Clear();
            var retry = new LaunchCollisionScope(() => CollisionDetectionMode.Continuous, m => { if (m == CollisionDetectionMode.Continuous && fail) throw new InvalidOperationException(); writes.Add(m); });
            // A failed restore does not count as done, so the second Dispose retries and writes
            // Continuous back.
            Assert.Throws<InvalidOperationException>(() => retry.Dispose());
            fail = false; retry.Dispose();
            Assert.Equal(CollisionDetectionMode.Continuous, writes[^1]);

            // When raising the mode throws, the scope writes the original Discrete back before the
            // exception leaves the constructor.
            Assert.Throws<InvalidOperationException>(() => new LaunchCollisionScope(() => CollisionDetectionMode.Discrete, m => { writes.Add(m); if (m == CollisionDetectionMode.ContinuousDynamic) throw new InvalidOperationException(); }));
            Assert.Equal(CollisionDetectionMode.Discrete, writes[^1]);
        }

        [Fact]
        public void EffectPlayback_keeps_each_effect_independent_and_reports_failures()
        {
            var reported = new List<string>(); bool cloud = false;
            // The throwing first action is reported under its label while the second still runs.
            EffectPlayback.Run(true, true, () => throw new InvalidOperationException(), () => cloud = true, (e, _) => reported.Add(e));
            Assert.True(cloud);
            Assert.Equal(new[] { "Fart audio" }, reported);
            // The first flag false skips the first action entirely; only the throwing second one
            // is reported.
            EffectPlayback.Run(false, true, () => reported.Add("ran"), () => throw new InvalidOperationException(), (e, _) => reported.Add(e));
            Assert.Equal(new[] { "Fart audio", "Green cloud" }, reported);
        }
    }
}
