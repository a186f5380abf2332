/*
 * Public facade of the API. Packs are registered once; a request's PackId and InteractionId find
 * the entry, which is played through a PlayableOverlayPresenter. Sessions are kept per handle and
 * ticked by the plug-in every Update. On one player, RejectIfBusy refuses a new start, and
 * PreemptByPriority stops (or suspends) a running session of lower priority; the request's
 * policy, priority and suspend flag fall back to the entry's options where left at default. A
 * suspended session resumes once its player is free for the entry's ResumeSettleSeconds.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Logging;
using NorlaTra.InteractionAnimationApi.Presenters;
using UnityEngine;

namespace NorlaTra.InteractionAnimationApi
{
    public static class LCInteractionAnimationAPI
    {
        /// <summary>
        /// Ordinal comparison, so pack ids are case-sensitive.
        /// </summary>
        private static readonly Dictionary<string, RuntimeInteractionPackDefinition> Packs = new Dictionary<string, RuntimeInteractionPackDefinition>(StringComparer.Ordinal);
        private static readonly List<Session> Sessions = new List<Session>();
        /// <summary>
        /// Pre-incremented, so the first handle is 1 and 0 stays Empty. Every start attempt that
        /// gets past lookup uses up an id, even one that later fails.
        /// </summary>
        private static long nextHandleId;

        internal static ManualLogSource Logger { get; set; }

        /// <summary>Registers a built pack under its PackId, replacing any pack with that id.</summary>
        public static bool RegisterRuntimePack(RuntimeInteractionPackDefinition pack)
        {
            if (pack == null || string.IsNullOrWhiteSpace(pack.PackId))
                return false;
            // Replacing a pack does not touch running sessions, because each session keeps a
            // reference to the entry it started with.
            Packs[pack.PackId] = pack;
            return true;
        }

        /// <summary>
        /// Also true for a suspended session, since it stays in Sessions.
        /// </summary>
        public static bool IsInteractionActive(InteractionAnimationHandle handle) => Find(handle) != null;

        public static bool TryStartInteraction(InteractionAnimationRequest request, out InteractionAnimationHandle handle, out string reason)
        {
            handle = InteractionAnimationHandle.Empty;
            if (request == null) { reason = "missing_request"; return false; }
            if (request.Player == null) { reason = "missing_player"; return false; }
            // The null check comes first because a Dictionary lookup with a null key throws.
            if (request.PackId == null || !Packs.TryGetValue(request.PackId, out RuntimeInteractionPackDefinition pack)) { reason = "unknown_pack"; return false; }
            // The first entry with a matching id wins. A null InteractionId matches only an entry
            // whose id is also null.
            RuntimeInteractionEntry entry = pack.Entries.FirstOrDefault(e => string.Equals(e.InteractionId, request.InteractionId, StringComparison.Ordinal));
            if (entry == null) { reason = "unknown_interaction"; return false; }

            var session = new Session(new InteractionAnimationHandle(++nextHandleId), request, entry);
            var context = session.NewContext();
            // Preflight runs before the conflict check, so a failed preflight returns its own
            // reason and leaves any running session on the player untouched.
            if (!session.Presenter.TryPreflight(context, out reason))
                return false;

            // Suspended sessions never block a start. Only live ones on the same player are
            // considered.
            Session busy = Sessions.FirstOrDefault(s => !s.Suspended && ReferenceEquals(s.Request.Player, request.Player));
            if (busy != null)
            {
                // Equal priority does not preempt: a new 100 against a running 100 is refused with
                // conflict.priority_not_higher.
                if (session.ConflictPolicy == InteractionAnimationConflictPolicy.RejectIfBusy)
                    reason = "conflict.player_busy";
                else if (session.Priority <= busy.Priority)
                    reason = "conflict.priority_not_higher";
                if (!string.IsNullOrEmpty(reason))
                {
                    session.Presenter.AbortPreflight();
                    return false;
                }
                // The busy session's own flag picks the outcome. Suspend keeps it in Sessions to
                // resume later; StopSession removes it.
                if (busy.SuspendWhenPreempted)
                    Suspend(busy);
                else
                    StopSession(busy, InteractionAnimationStopReason.Preempted);
            }

            if (!session.Presenter.TryStart(context, out reason))
                return false;
            // The leg bind pose is captured after a successful start and before the session is
            // added, and again on every resume.
            LegBindPoseNormalizer.Capture(session.BodyRoot);
            Sessions.Add(session);
            handle = session.Handle;
            return true;
        }

        /// <summary>The session stops by itself once the returned wait has passed.</summary>
        public static bool TryBeginInteractionExit(InteractionAnimationHandle handle, out string reason)
        {
            Session session = Find(handle);
            if (session == null) { reason = "unknown_handle"; return false; }
            if (session.Suspended) { reason = "suspended"; return false; }
            reason = string.Empty;
            float wait = session.Presenter.BeginExit();
            // Repeated calls keep the shortest remaining wait. For example, a first wait of 0.5
            // followed 0.2 s later by a wait of 0.8 gives min(0.3, 0.8) = 0.3.
            session.ExitRemaining = session.ExitRemaining.HasValue ? Math.Min(session.ExitRemaining.Value, wait) : wait;
            return true;
        }

        /// <summary>
        /// This also works on a suspended session. StopSession then only removes it, because its
        /// presentation already ended when it was suspended.
        /// </summary>
        public static bool TryStopInteraction(InteractionAnimationHandle handle, InteractionAnimationStopReason stopReason)
        {
            Session session = Find(handle);
            if (session == null)
                return false;
            StopSession(session, stopReason);
            return true;
        }

        public static bool TrySetPlaybackSpeed(InteractionAnimationHandle handle, float speed)
            => Find(handle) is Session s && !s.Suspended && s.Presenter is IInteractionPlaybackSpeedControl control && control.TrySetPlaybackSpeed(speed);

        /// <summary>Float parameters OverlayWeight, ClipTime and PlaybackSpeed.</summary>
        public static bool TrySetAnimatorParameter(InteractionAnimationHandle handle, string parameterName, AnimatorControllerParameterType parameterType, float value)
            => Find(handle) is Session s && !s.Suspended && s.Presenter.TrySetAnimatorParameter(parameterName, parameterType, value);

        public static bool TryGetPresentationTransforms(InteractionAnimationHandle handle, out Transform primaryProp, out Transform secondaryProp, out Transform viewmodelRoot)
        {
            // All three outputs are null whenever this returns false.
            primaryProp = secondaryProp = viewmodelRoot = null;
            if (!(Find(handle) is Session s) || s.Suspended || !(s.Presenter is IInteractionPresentationAccessors accessors))
                return false;
            primaryProp = accessors.PrimaryPropTransform;
            secondaryProp = accessors.SecondaryPropTransform;
            viewmodelRoot = accessors.ViewmodelRootTransform;
            return true;
        }

        /// <summary>
        /// The callback runs after the animation each frame with the session's viewer and weight,
        /// and is dropped when the session ends.
        /// </summary>
        public static bool RegisterPostAnimationCallback(InteractionAnimationHandle handle, Action<InteractionAnimationViewer, float> callback)
        {
            Session session = Find(handle);
            if (session == null || callback == null)
                return false;
            // Callbacks stay on the session through suspend and resume but are skipped while it is
            // suspended. They go away with the session when it is removed.
            session.Callbacks.Add(callback);
            // This turns the callback runner on as soon as any session holds a callback.
            RefreshCallbackRunner();
            return true;
        }

        internal static void RunPostAnimationCallbacks(float deltaTime)
        {
            // Both loops iterate snapshots, so a callback that stops a session or registers
            // another callback cannot break the enumeration.
            foreach (Session session in Sessions.ToArray())
            {
                if (session.Suspended || !(session.Presenter is IInteractionPostAnimationFrameSource source))
                    continue;
                foreach (Action<InteractionAnimationViewer, float> callback in session.Callbacks.ToArray())
                {
                    // A throwing callback is logged and the remaining callbacks still run.
                    try { callback(source.Viewer, source.SessionWeight); }
                    catch (Exception ex) { Logger?.LogWarning("[LCInteractionAnimationAPI] post_animation_callback_failed: " + ex.Message); }
                }
            }
        }

        /// <summary>Called by the plug-in every Update.</summary>
        internal static void Tick(float deltaTime)
        {
            foreach (Session session in Sessions.ToArray())
            {
                // Skips a session already removed earlier in this pass, for example by a stop
                // triggered from another session's presenter tick.
                if (!Sessions.Contains(session))
                    continue;
                if (session.Suspended)
                {
                    TickSuspended(session, deltaTime);
                    continue;
                }
                session.Presenter.Tick(deltaTime);
                // The stop request is checked right after the tick, so it ends the session this
                // frame before any exit countdown is applied.
                if (session.Presenter.RequestedStopReason.HasValue)
                {
                    StopSession(session, session.Presenter.RequestedStopReason.Value);
                    continue;
                }
                if (session.ExitRemaining.HasValue)
                {
                    // For example, an ExitRemaining of 0.25 with 0.1 s frames reaches -0.05 on the
                    // third tick and stops the session with NaturalEnd.
                    session.ExitRemaining -= deltaTime;
                    if (session.ExitRemaining <= 0f)
                        StopSession(session, InteractionAnimationStopReason.NaturalEnd);
                }
            }
        }

        private static void TickSuspended(Session session, float deltaTime)
        {
            // While another live session holds the player, the countdown is reset to full. A
            // resume therefore needs ResumeSettleSeconds of continuous freedom.
            if (Sessions.Any(s => !s.Suspended && ReferenceEquals(s.Request.Player, session.Request.Player)))
            {
                session.ResumeCountdown = session.Entry.OverlayPayload.ResumeSettleSeconds;
                return;
            }
            session.ResumeCountdown -= deltaTime;
            if (session.ResumeCountdown > 0f)
                return;
            // The old presenter was stopped in Suspend, so a fresh one is created. Suspended is
            // cleared first, so a failed resume is removed without ending a presentation again; no
            // preflight is run on resume.
            session.Presenter = new PlayableOverlayPresenter();
            session.Suspended = false;
            if (!session.Presenter.TryStart(session.NewContext(), out string reason))
            {
                Logger?.LogWarning("[LCInteractionAnimationAPI] resume_failed: " + session.Handle + " " + reason);
                Remove(session);
                return;
            }
            LegBindPoseNormalizer.Capture(session.BodyRoot);
        }

        /// <summary>
        /// Clearing ExitRemaining stops a resumed session from inheriting an exit countdown begun
        /// before it was suspended.
        /// </summary>
        private static void Suspend(Session session)
        {
            EndPresentation(session, InteractionAnimationStopReason.Preempted);
            session.Suspended = true;
            session.ExitRemaining = null;
            session.ResumeCountdown = session.Entry.OverlayPayload.ResumeSettleSeconds;
        }

        private static void StopSession(Session session, InteractionAnimationStopReason reason)
        {
            // Suspended sessions ended their presentation in Suspend, so this check keeps Stop
            // from being called twice on the same presenter.
            if (!session.Suspended)
                EndPresentation(session, reason);
            Remove(session);
        }

        /// <summary>
        /// The exit-pose blend captures the pose before the presenter puts the player back.
        /// </summary>
        private static void EndPresentation(Session session, InteractionAnimationStopReason reason)
        {
            // Start is called before Stop and Queue after it; reordering these changes which pose
            // the blend and the leg normalizer see.
            ExitPoseBlend.Start(session.BodyRoot);
            session.Presenter.Stop(reason);
            LegBindPoseNormalizer.Queue(session.BodyRoot);
        }

        private static void Remove(Session session)
        {
            // Refreshing here switches the callback runner off once the last session holding
            // callbacks is gone.
            Sessions.Remove(session);
            RefreshCallbackRunner();
        }

        private static void RefreshCallbackRunner()
            => PostAnimationCallbackRunner.SetRunning(Sessions.Any(s => s.Callbacks.Count > 0));

        /// <summary>
        /// A linear search over sessions, suspended ones included.
        /// </summary>
        private static Session Find(InteractionAnimationHandle handle)
            => handle.IsValid ? Sessions.FirstOrDefault(s => s.Handle == handle) : null;

        private sealed class Session
        {
            internal Session(InteractionAnimationHandle handle, InteractionAnimationRequest request, RuntimeInteractionEntry entry)
            {
                Handle = handle;
                Request = request;
                Entry = entry;
                // A request value left at its default takes the one the entry's options set.
                RuntimeOverlayPayload payload = entry.OverlayPayload;
                // Because defaults cannot be told apart from explicit values, a request that
                // explicitly asks for PreemptByPriority or AbilityAction still gets the entry's
                // value.
                ConflictPolicy = request.ConflictPolicy == InteractionAnimationConflictPolicy.PreemptByPriority ? payload.ConflictPolicy : request.ConflictPolicy;
                Priority = request.Priority == InteractionAnimationPriority.AbilityAction ? payload.Priority : request.Priority;
                // Either side can turn suspension on, and neither can turn off the other's true.
                SuspendWhenPreempted = request.SuspendWhenPreempted || payload.SuspendWhenPreempted;
            }

            internal InteractionAnimationHandle Handle { get; }
            internal InteractionAnimationRequest Request { get; }
            internal RuntimeInteractionEntry Entry { get; }
            internal InteractionAnimationConflictPolicy ConflictPolicy { get; }
            internal InteractionAnimationPriority Priority { get; }
            internal bool SuspendWhenPreempted { get; }
            /// <summary>
            /// Replaced by a new presenter each time the session resumes.
            /// </summary>
            internal PlayableOverlayPresenter Presenter { get; set; } = new PlayableOverlayPresenter();
            internal List<Action<InteractionAnimationViewer, float>> Callbacks { get; } = new List<Action<InteractionAnimationViewer, float>>();
            internal bool Suspended { get; set; }
            /// <summary>
            /// Null until an exit has begun; Tick counts it down by the frame's delta time.
            /// </summary>
            internal float? ExitRemaining { get; set; }
            internal float ResumeCountdown { get; set; }
            /// <summary>
            /// Null when the player or its body animator is missing; it is looked up again on each
            /// access.
            /// </summary>
            internal Transform BodyRoot => Request.Player != null && Request.Player.playerBodyAnimator != null ? Request.Player.playerBodyAnimator.transform : null;

            internal InteractionAnimationContext NewContext() => new InteractionAnimationContext(Request, Entry, Logger, Handle);
        }
    }
}
