/*
 * Holds pure rule checks and the networked seat that drives one visit. A local Interact mints a
 * token and asks the seat's network owner for a lease. The owner validates the request, stores the
 * occupant, ticket and expiry on the seat's ZDO, and answers with a duration or a zero denial. The
 * granted client attaches the player and ticks InteractionSession until it completes, then starts
 * SeatedCompletion, local audio and a completion RPC that the owner authorizes once per token and
 * rebroadcasts as effects. Cancellation, launch screams and release follow the same
 * request-to-owner, broadcast-to-all pattern, with ZDO ticket fields making each step one-shot.
 */
using System;
using UnityEngine;

namespace SydaRia
{
    internal static class PresentationRules
    {
        /// <summary>
        /// Non-finite input becomes 0, and the rest is clamped to 0..100: 150 gives 100, -5 gives 0
        /// and 42.5 is unchanged.
        /// </summary>
        internal static float Force(float value) { return float.IsNaN(value) || float.IsInfinity(value) ? 0f : Math.Max(0f, Math.Min(100f, value)); }
        /// <summary>
        /// Half-open band [0, 0.05): with a roll from UnityEngine.Random.value this is about a
        /// one-in-twenty chance, and 0.05 itself fails.
        /// </summary>
        internal static bool EasterEgg(double roll) { return roll >= 0 && roll < 0.05; }
        /// <summary>
        /// Both bounds are inclusive: 50 and 100 qualify, while 49.9 and NaN do not.
        /// </summary>
        internal static bool DangerousLaunch(float force) { return !float.IsNaN(force) && !float.IsInfinity(force) && force >= 50f && force <= 100f; }
        /// <summary>
        /// The consumed slot makes an action one-shot per token. If the ZDO already records this
        /// token as consumed, authorization fails even while the lease is still held.
        /// </summary>
        internal static bool Authorize(long now, long sender, long token, long occupant, long ticket, long expires, long consumed) { return token != consumed && LeaseRules.Held(now, sender, token, occupant, ticket, expires); }
    }

    public sealed class RoyalFlushSeat : Chair, Interactable, Hoverable
    {
        /// <summary>
        /// ZDO keys for the lease. A 0 in any of them means no occupant, and OnRelease writes all
        /// three back to 0.
        /// </summary>
        private const string Occupant = "rrflush_uid", Ticket = "rrflush_ticket", Expires = "rrflush_expires";
        private const string RequestRpc = "RRFlush_Request", GrantRpc = "RRFlush_Grant", ReleaseRpc = "RRFlush_Release";
        /// <summary>
        /// The ticket keys record which token last completed, screamed or was cancelled, so
        /// repeated RPCs for the same token are ignored.
        /// </summary>
        private const string CompleteRpc = "RRFlush_Complete", EffectsRpc = "RRFlush_Effects", CompletedTicket = "rrflush_complete";
        private const string ScreamRequestRpc = "RRFlush_ScreamRequest", ScreamRpc = "RRFlush_Scream", ScreamTicket = "rrflush_scream";
        private const string CancelSequenceRpc = "RRFlush_CancelSequence", CancelledSequenceRpc = "RRFlush_SequenceCancelled", CancelledTicket = "rrflush_cancelled";
        /// <summary>
        /// The token counter is static and seeded from UTC ticks, so tokens from every seat in this
        /// process are distinct, and the pre-increment keeps them from being 0.
        /// </summary>
        private ZNetView view; private Player user; private static long nextToken = DateTime.UtcNow.Ticks;
        /// <summary>
        /// This is the seat whose visit the local player most recently started. The plugin's
        /// cleanup cancels through it, and ReleaseSeat clears it.
        /// </summary>
        private static RoyalFlushSeat localSeat;
        private readonly InteractionSession session = new InteractionSession();
        /// <summary>
        /// Replaced with a fresh instance on each new request, so no phase carries over between
        /// visits.
        /// </summary>
        private SeatedCompletion stage = new SeatedCompletion();
        private float nextExitCheck; private ExitMonitor exitMonitor;
        private long lastShown, lastScreamShown; private bool seatingWaitLogged;

        private void Awake()
        {
            view = GetComponent<ZNetView>();
            if (!view || !view.IsValid()) return;
            view.Register<ZDOID, long>(RequestRpc, OnRequest);
            view.Register<long, float>(GrantRpc, OnGrant);
            view.Register<long>(ReleaseRpc, OnRelease);
            view.Register<long>(CompleteRpc, OnCompleted);
            view.Register<long, bool>(EffectsRpc, OnEffects);
            view.Register<long, ZDOID, float>(ScreamRequestRpc, OnScreamRequest);
            view.Register<long, ZDOID>(ScreamRpc, OnScream);
            view.Register<long>(CancelSequenceRpc, OnCancelSequenceRequest);
            view.Register<long>(CancelledSequenceRpc, OnSequenceCancelled);
        }

        public string GetHoverName() { return m_name; }
        public string GetHoverText()
        {
            if (!Player.m_localPlayer || !WithinDistance(Player.m_localPlayer)) return "";
            // While seated, or while the completion sequence waits, pressing Use cancels, so the
            // prompt switches accordingly.
            string action = session.State == InteractionSession.Phase.Seated || stage.State == SeatedCompletion.Phase.Waiting ? "Stand up / cancel" : "Answer Nature's Call";
            return Localization.instance.Localize(m_name + "\n[<color=yellow><b>$KEY_Use</b></color>] " + action);
        }

        public bool Interact(Humanoid humanoid, bool hold, bool alt)
        {
            // Returns false on every path; the outcome of the interaction arrives later through
            // the grant RPC.
            if (hold || humanoid != Player.m_localPlayer || !view || !view.IsValid()) return false;
            Player p = humanoid as Player;
            // A second press during a pending request, a seated phase or an active exit monitor
            // cancels and detaches instead of starting anew.
            if (exitMonitor || session.State == InteractionSession.Phase.Seated || session.State == InteractionSession.Phase.Pending) { Cancel(true); return false; }
            if (!ValidPlayer(p) || !WithinDistance(p) || p.IsAttached() || p.IsSitting() || p.IsEncumbered()) return false;
            if (!PrivateArea.CheckAccess(transform.position, 0f, true, false)) return false;
            if (p.GetFoods().Count == 0) { p.Message(MessageHud.MessageType.Center, "Nothing to clear. Your bowels are already empty."); return false; }
            if (IsInUse()) { p.Message(MessageHud.MessageType.Center, "The throne is occupied."); return false; }
            long token = ++nextToken;
            if (!session.Request(token, Time.unscaledTime)) return false;
            // The user and stage are set before the request is sent, because OnGrant reads them
            // and checks the pending token.
            user = p; stage = new SeatedCompletion(); seatingWaitLogged = false; localSeat = this; view.InvokeRPC(RequestRpc, p.GetZDOID(), token);
            return false;
        }

        public bool UseItem(Humanoid humanoid, ItemDrop.ItemData item) { return false; }
        private bool ValidPlayer(Player p) { if (!p || p != Player.m_localPlayer || p.IsDead() || p.IsTeleporting() || p.InAttack() || p.IsKnockedBack()) return false; ZNetView v = p.GetComponent<ZNetView>(); return v && v.IsValid() && v.IsOwner(); }
        private static long Now { get { return ZNet.instance ? ZNet.instance.GetTime().Ticks : long.MaxValue; } }
        private bool WithinDistance(Humanoid p) { return p && m_attachPoint && Vector3.Distance(p.transform.position, m_attachPoint.position) < m_useDistance; }

        private void OnRequest(long sender, ZDOID playerId, long token)
        {
            // Runs only on the seat's owner, which is the only place the lease fields are written.
            if (!view || !view.IsValid() || !view.IsOwner() || token == 0 || !ZNetScene.instance || !ZNet.instance) return;
            GameObject go = ZNetScene.instance.FindInstance(playerId); Player p = go ? go.GetComponent<Player>() : null; ZNetView pv = p ? p.GetComponent<ZNetView>() : null;
            // The sender must own the named player's network object, so a client cannot request a
            // seat for another player. The range allows one unit more than the client's strict
            // check.
            if (!p || !pv || !pv.IsValid() || pv.GetZDO().GetOwner() != sender || p.IsDead() || !m_attachPoint || Vector3.Distance(p.transform.position, m_attachPoint.position) > m_useDistance + 1f) return;
            ZDO zdo = view.GetZDO(); long now = Now;
            // A repeated request for a lease the sender already holds with this token gets no
            // second grant.
            if (LeaseRules.Held(now, sender, token, zdo.GetLong(Occupant, 0), zdo.GetLong(Ticket, 0), zdo.GetLong(Expires, 0))) return;
            // A denial is a grant of 0 seconds, which OnGrant treats as cancellation.
            if (!LeaseRules.Available(now, zdo.GetLong(Occupant, 0), zdo.GetLong(Expires, 0)) || IsInUse()) { view.InvokeRPC(sender, GrantRpc, token, 0f); return; }
            float duration = FixedGameplay.InteractionDurationSeconds;
            if (float.IsNaN(duration) || float.IsInfinity(duration)) return;
            // Expiry pads the duration, raised to at least 3 seconds, by the fixed 6.048... and 8
            // second terms. For example, a duration of 2 gives 3 + 6.048 + 8 ≈ 17.05 seconds past
            // now, stored in ticks.
            zdo.Set(Occupant, sender); zdo.Set(Ticket, token); zdo.Set(Expires, now + TimeSpan.FromSeconds(Math.Max(duration, 3f) + 6.04843537414966 + 8d).Ticks);
            view.InvokeRPC(sender, GrantRpc, token, duration);
        }

        private void OnGrant(long sender, long token, float seconds)
        {
            // Accepted only from the current ZDO owner and only for the token still pending, so
            // late or stale grants are dropped.
            if (!view || !view.IsValid() || sender != view.GetZDO().GetOwner()) return;
            if (session.State != InteractionSession.Phase.Pending || session.Token != token) return;
            if (seconds <= 0 || !ValidPlayer(user) || !WithinDistance(user) || user.IsAttached() || user.GetFoods().Count == 0) { Cancel(true); return; }
            // An exit spot is found before attaching; without one the visit is cancelled and the
            // player is told to clear floor space.
            Vector3 exit; if (!ExitPlacement.TryFind(user, this, out exit)) { user.Message(MessageHud.MessageType.Center, "Leave a clear, level floor space in front of the throne."); Cancel(true); return; }
            if (!session.Grant(token, seconds, Time.unscaledTime)) { Cancel(true); return; }
            // The exit monitor is added and handed ReleaseSeat before AttachStart, then told about
            // the attach after it.
            exitMonitor = user.gameObject.AddComponent<ExitMonitor>(); exitMonitor.Begin(user, this, token, exit, ReleaseSeat);
            user.AttachStart(m_attachPoint, null, false, false, false, m_attachAnimation, exit, null); exitMonitor.Attached();
            nextExitCheck = Time.unscaledTime + 0.2f;
            if (user.GetAttachPoint() != m_attachPoint) { Cancel(true); }
        }

        private bool HoldsLease() { if (!view || !view.IsValid() || !ZNet.instance) return false; ZDO zdo = view.GetZDO(); return LeaseRules.Held(Now, ZNet.GetUID(), session.Token, zdo.GetLong(Occupant, 0), zdo.GetLong(Ticket, 0), zdo.GetLong(Expires, 0)); }
        /// <summary>
        /// All local conditions for presenting a completion: a completed session, an authorized
        /// stage, audio not cancelled, a valid player and a lease still held.
        /// </summary>
        internal bool CompletionAuthorized() { return session.State == InteractionSession.Phase.Completed && stage.Authorized && !CompletionAudio.IsCancelled(CompletionAudio.Key(GetInstanceID(), session.Token)) && ValidPlayer(user) && HoldsLease(); }
        internal void NotifyCompletion(long token) { if (token == session.Token && session.State == InteractionSession.Phase.Completed && stage.State == SeatedCompletion.Phase.Waiting && ValidPlayer(user) && HoldsLease()) view.InvokeRPC(CompleteRpc, token); }
        internal bool CompletionCommitted(long token) { return token == session.Token && CompletionAuthorized() && stage.Commit(); }
        internal void AbortCompletion(long token) { if (token == session.Token) Cancel(true); }
        internal static void CancelLocalCompletion() { if (localSeat) localSeat.Cancel(true); }

        private void OnCompleted(long sender, long token)
        {
            if (!view || !view.IsValid() || !view.IsOwner() || !ZNet.instance) return;
            ZDO zdo = view.GetZDO(); if (zdo.GetLong(CancelledTicket, 0) == token) return;
            if (!PresentationRules.Authorize(Now, sender, token, zdo.GetLong(Occupant, 0), zdo.GetLong(Ticket, 0), zdo.GetLong(Expires, 0), zdo.GetLong(CompletedTicket, 0))) return;
            // Recording the token as completed both consumes it for Authorize and enables a later
            // scream request for it.
            zdo.Set(CompletedTicket, token);
            // The surprise roll happens once on the owner and travels in the broadcast, so every
            // client shows the same outcome.
            bool surprise = PresentationRules.EasterEgg(UnityEngine.Random.value);
            view.InvokeRPC(ZNetView.Everybody, EffectsRpc, token, surprise);
        }

        private void OnEffects(long sender, long token, bool surprise)
        {
            if (!view || !view.IsValid() || sender != view.GetZDO().GetOwner() || token == 0 || token == lastShown) return;
            lastShown = token; CompletionPresentation.Play(m_attachPoint ? m_attachPoint.position : transform.position, surprise, CompletionAudio.Key(GetInstanceID(), token));
        }

        private void OnCancelSequenceRequest(long sender, long token)
        {
            if (!view || !view.IsValid() || !view.IsOwner() || token == 0) return; ZDO zdo = view.GetZDO();
            // Only the recorded occupant with the current ticket may cancel. The cancelled ticket
            // then blocks a later completion for the same token.
            if (zdo.GetLong(Occupant, 0) != sender || zdo.GetLong(Ticket, 0) != token) return; zdo.Set(CancelledTicket, token); view.InvokeRPC(ZNetView.Everybody, CancelledSequenceRpc, token);
        }
        private void OnSequenceCancelled(long sender, long token)
        {
            if (!view || !view.IsValid() || sender != view.GetZDO().GetOwner() || token == 0) return;
            CompletionAudio.Cancel(CompletionAudio.Key(GetInstanceID(), token));
            // The local visit is torn down only when it matches this token and the sequence is
            // neither idle nor committed.
            if (token == session.Token && stage.State != SeatedCompletion.Phase.Idle && stage.State != SeatedCompletion.Phase.Committed) { stage.Cancel(); session.Cancel(); FinishSeat(); }
        }
        internal void NotifyLaunchScream(long sessionToken, ZDOID playerId, float force)
        {
            // The local player's audio is requested directly. The owner is asked to relay a scream
            // to the others only for a finite force in 50..100.
            if (sessionToken == session.Token && CompletionAuthorized() && PresentationRules.DangerousLaunch(force)) { CompletionAudio.Request(CompletionAudio.Key(GetInstanceID(), sessionToken), user, Plugin.FartSound.Value); view.InvokeRPC(ScreamRequestRpc, sessionToken, playerId, force); }
        }

        private void OnScreamRequest(long sender, long token, ZDOID playerId, float force)
        {
            if (!view || !view.IsValid() || !view.IsOwner() || !ZNet.instance || !ZNetScene.instance || !PresentationRules.DangerousLaunch(force)) return;
            // A scream needs a recorded completion for this token and is consumed through
            // ScreamTicket, so each token screams at most once.
            ZDO zdo = view.GetZDO(); if (zdo.GetLong(CompletedTicket, 0) != token || !PresentationRules.Authorize(Now, sender, token, zdo.GetLong(Occupant, 0), zdo.GetLong(Ticket, 0), zdo.GetLong(Expires, 0), zdo.GetLong(ScreamTicket, 0))) return;
            GameObject go = ZNetScene.instance.FindInstance(playerId); Player p = go ? go.GetComponent<Player>() : null; ZNetView pv = p ? p.GetComponent<ZNetView>() : null;
            if (!p || !pv || !pv.IsValid() || pv.GetZDO().GetOwner() != sender) return;
            zdo.Set(ScreamTicket, token); view.InvokeRPC(ZNetView.Everybody, ScreamRpc, token, playerId);
        }

        private void OnScream(long sender, long token, ZDOID playerId)
        {
            if (!view || !view.IsValid() || sender != view.GetZDO().GetOwner() || token == 0 || token == lastScreamShown || !ZNetScene.instance) return;
            lastScreamShown = token; GameObject go = ZNetScene.instance.FindInstance(playerId); Player player = go ? go.GetComponent<Player>() : null;
            if (!player || player == Player.m_localPlayer) return;
            try { CompletionAudio.Request(CompletionAudio.Key(GetInstanceID(), token), player, Plugin.FartSound.Value); }
            catch (Exception ex) { Plugin.Log.LogWarning($"Remote launch scream unavailable: {ex}"); }
        }

        private void Update()
        {
            if (session.State != InteractionSession.Phase.Pending && session.State != InteractionSession.Phase.Seated && session.State != InteractionSession.Phase.Completed) return;
            if (stage.State == SeatedCompletion.Phase.Committed) return;
            bool playerValid = ValidPlayer(user), attached = playerValid && user.GetAttachPoint() == m_attachPoint && user.IsAttached();
            // While the player is attached, the captured exit offset is refreshed every 0.2
            // seconds of unscaled time.
            if (attached && Time.unscaledTime >= nextExitCheck) { ExitPlacement.RefreshCapturedOffset(user, this); nextExitCheck = Time.unscaledTime + 0.2f; }
            if (session.State == InteractionSession.Phase.Completed) { AdvanceCompletion(); return; }
            // session.Tick decides between waiting, cancelling and completing from player
            // validity, attachment, lease and the native sitting state.
            InteractionSession.Result r = session.Tick(Time.unscaledTime, playerValid, attached, HoldsLease(), playerValid && user.IsSitting());
            if (session.WaitingForSeating && !seatingWaitLogged) { seatingWaitLogged = true; Plugin.Log.LogInfo($"RRFlush seating transition pending: attached={attached}; nativeSitting=False; t={Time.unscaledTime}; holding seat, no effects/food/launch."); }
            if (r == InteractionSession.Result.Cancel) { Cancel(true); return; }
            if (r != InteractionSession.Result.Complete) return;
            // Completion is withheld unless the player is sitting, the exit monitor exists and the
            // exit offset refreshes; the visit is cancelled otherwise.
            if (!user.IsSitting() || !exitMonitor || !ExitPlacement.RefreshCapturedOffset(user, this)) { Plugin.Log.LogWarning("RRFlush presentation withheld: seated pose or exit not verified; food preserved."); Cancel(true); return; }
            stage.Begin(Time.unscaledTime); Plugin.Log.LogInfo($"RRFlush seated sequence begin: token={session.Token}; seated=True; t={Time.unscaledTime}; sound={Plugin.FartSound.Value}; fullClipSeconds={6.04843537414966}"); CompletionAudio.BeginLocal(CompletionAudio.Key(GetInstanceID(), session.Token), Plugin.FartSound.Value);
            try { NotifyCompletion(session.Token); }
            catch (Exception ex) { Plugin.Log.LogWarning($"Seated completion unavailable; food preserved: {ex}"); Cancel(true); return; }
            AdvanceCompletion();
        }

        /// <summary>
        /// Feeds audio readiness, attachment and validity into SeatedCompletion each frame. Cancel
        /// aborts the visit, and Exit asks the exit monitor to detach, falling back to Cancel when
        /// there is no monitor.
        /// </summary>
        private void AdvanceCompletion()
        {
            CompletionAudio.Readiness audio = CompletionAudio.Status(CompletionAudio.Key(GetInstanceID(), session.Token));
            bool attached = user && user.IsAttached() && user.GetAttachPoint() == m_attachPoint, valid = ValidPlayer(user) && HoldsLease() && isActiveAndEnabled;
            SeatedCompletion.Result step = stage.Tick(Time.unscaledTime, valid, attached, audio == CompletionAudio.Readiness.Ready, audio == CompletionAudio.Readiness.Failed || audio == CompletionAudio.Readiness.Cancelled);
            if (step == SeatedCompletion.Result.Cancel) { Plugin.Log.LogWarning($"RRFlush seated sequence aborted: token={session.Token}; audio={audio}; attached={attached}; valid={valid}; food/launch revoked."); Cancel(true); return; }
            if (step == SeatedCompletion.Result.Exit) { Plugin.Log.LogInfo("RRFlush seated sequence finished; requesting verified native exit. token=" + session.Token); if (exitMonitor) exitMonitor.RequestExit(true); else Cancel(true); }
        }

        private void OnRelease(long sender, long token)
        {
            if (!view || !view.IsValid() || !view.IsOwner()) return;
            // Only the recorded occupant with the matching ticket can clear the lease, so stale
            // releases are ignored.
            ZDO zdo = view.GetZDO(); if (zdo.GetLong(Occupant, 0) != sender || zdo.GetLong(Ticket, 0) != token) return;
            zdo.Set(Occupant, 0L); zdo.Set(Ticket, 0L); zdo.Set(Expires, 0L);
        }

        /// <summary>
        /// Detaching goes through the exit monitor when there is one, since it holds ReleaseSeat;
        /// otherwise the lease is released directly.
        /// </summary>
        private void FinishSeat() { if (exitMonitor) exitMonitor.RequestExit(false); else ReleaseSeat(); }

        private void ReleaseSeat()
        {
            if (view && view.IsValid() && session.Token != 0) view.InvokeRPC(ReleaseRpc, session.Token);
            user = null; exitMonitor = null; if (localSeat == this) localSeat = null;
        }

        private void Cancel(bool detach)
        {
            // A committed sequence is past the point of cancelling and is left alone.
            if (stage.State == SeatedCompletion.Phase.Committed) return;
            // An in-progress sequence also cancels its audio and asks the owner to broadcast the
            // cancellation. A Cancelled stage whose session is not yet cancelled takes this path
            // too.
            if (stage.State == SeatedCompletion.Phase.Waiting || stage.State == SeatedCompletion.Phase.Exiting || (stage.State == SeatedCompletion.Phase.Cancelled && session.State != InteractionSession.Phase.Cancelled)) {
                stage.Cancel(); CompletionAudio.Cancel(CompletionAudio.Key(GetInstanceID(), session.Token));
                try { if (view && view.IsValid()) view.InvokeRPC(CancelSequenceRpc, session.Token); }
                catch (Exception ex) { Plugin.Log.LogWarning($"Remote sequence cancellation unavailable; local exit preserved: {ex}"); }
            }
            session.Cancel(); if (detach) FinishSeat();
        }
        private void OnDisable() { Cancel(true); }
        private void OnDestroy() { Cancel(true); }
    }
}
