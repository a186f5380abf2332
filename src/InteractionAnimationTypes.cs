/*
 * The public request, handle and enums of the API, and the internal context and presenter
 * interfaces that the facade and PlayableOverlayPresenter share.
 */
using System;
using BepInEx.Logging;
using GameNetcodeStuff;
using UnityEngine;

namespace NorlaTra.InteractionAnimationApi
{
    /// <summary>
    /// RejectIfBusy fails with conflict.player_busy whenever a non-suspended session runs on the
    /// same player. PreemptByPriority replaces that session only when the new priority is strictly
    /// higher.
    /// </summary>
    public enum InteractionAnimationConflictPolicy : byte { RejectIfBusy, PreemptByPriority }

    /// <summary>Compared as integers; a higher value preempts a lower one.</summary>
    public enum InteractionAnimationPriority { AbilityAction = 100 }

    /// <summary>
    /// Inside the facade, NaturalEnd comes from an exit countdown reaching zero and Preempted from
    /// a higher-priority start. Requested and the others come from callers or from the presenter's
    /// RequestedStopReason.
    /// </summary>
    public enum InteractionAnimationStopReason : byte { Requested, NaturalEnd, PresenterFailure, Preempted }

    public enum InteractionBodyMask { None, UpperBody, FullBody, FirstPersonArms, UpperBodyAndFirstPersonArms, RightArmOnly, LeftArmOnly }

    public enum InteractionAnimationPresentationKind { PlayableOverlay }

    public enum InteractionAnimationViewer { LocalFirstPerson, LocalThirdPerson, Remote }

    /// <summary>
    /// The pack and interaction ids are matched ordinally, so case matters. ConflictPolicy and
    /// Priority left at their defaults are replaced by the entry's values, and SuspendWhenPreempted
    /// is ORed with the entry's flag.
    /// </summary>
    public sealed class InteractionAnimationRequest
    {
        /// <summary>
        /// Required. Sessions are grouped per player by reference equality to decide busy, preempt
        /// and resume.
        /// </summary>
        public PlayerControllerB Player { get; set; }
        public string PackId { get; set; } = string.Empty;
        public string InteractionId { get; set; } = string.Empty;
        public InteractionAnimationConflictPolicy ConflictPolicy { get; set; } = InteractionAnimationConflictPolicy.PreemptByPriority;
        public InteractionAnimationPriority Priority { get; set; } = InteractionAnimationPriority.AbilityAction;
        public bool SuspendWhenPreempted { get; set; }
    }

    /// <summary>
    /// Equality, hashing and both operators compare only Id.
    /// </summary>
    public readonly struct InteractionAnimationHandle : IEquatable<InteractionAnimationHandle>
    {
        /// <summary>
        /// Id 0 is the empty handle. The facade issues ids from 1 upward, so a default handle never
        /// matches a session.
        /// </summary>
        public static readonly InteractionAnimationHandle Empty = default;

        internal InteractionAnimationHandle(long id) { Id = id; }

        public long Id { get; }
        /// <summary>
        /// Find returns null for an invalid handle without searching the sessions.
        /// </summary>
        public bool IsValid => Id != 0;
        public bool Equals(InteractionAnimationHandle other) => Id == other.Id;
        public override bool Equals(object obj) => obj is InteractionAnimationHandle other && Equals(other);
        public override int GetHashCode() => Id.GetHashCode();
        /// <summary>
        /// For example an Id of 5 prints as interaction#5; this form appears in the resume-failure
        /// log.
        /// </summary>
        public override string ToString() => "interaction#" + Id;
        public static bool operator ==(InteractionAnimationHandle a, InteractionAnimationHandle b) => a.Equals(b);
        public static bool operator !=(InteractionAnimationHandle a, InteractionAnimationHandle b) => !a.Equals(b);
    }

    /// <summary>
    /// A new context is built for every TryPreflight and TryStart, and again on each resume.
    /// </summary>
    internal sealed class InteractionAnimationContext
    {
        internal InteractionAnimationContext(InteractionAnimationRequest request, RuntimeInteractionEntry definition, ManualLogSource logger, InteractionAnimationHandle handle)
        {
            Request = request;
            Definition = definition;
            Logger = logger;
            Handle = handle;
        }

        internal InteractionAnimationRequest Request { get; }
        internal RuntimeInteractionEntry Definition { get; }
        /// <summary>
        /// Null when there is no Definition.
        /// </summary>
        internal RuntimeOverlayPayload RuntimeOverlay => Definition?.OverlayPayload;
        internal ManualLogSource Logger { get; }
        internal InteractionAnimationHandle Handle { get; }
    }

    /// <summary>
    /// The facade calls TryPreflight, then TryStart, then Tick every frame. A non-null
    /// RequestedStopReason after a tick stops the session with that reason. BeginExit returns the
    /// seconds after which the facade stops it with NaturalEnd.
    /// </summary>
    internal interface IInteractionPresenter
    {
        InteractionAnimationStopReason? RequestedStopReason { get; }
        bool HasResourceOwnership { get; }
        bool TryPreflight(InteractionAnimationContext context, out string reason);
        bool TryStart(InteractionAnimationContext context, out string reason);
        void Tick(float deltaTime);
        float BeginExit();
        void Stop(InteractionAnimationStopReason stopReason);
        bool TrySetAnimatorParameter(string parameterName, AnimatorControllerParameterType parameterType, float value);
    }

    /// <summary>
    /// Supplies the viewer and weight passed to post-animation callbacks. A session whose presenter
    /// lacks this interface gets no callbacks.
    /// </summary>
    internal interface IInteractionPostAnimationFrameSource
    {
        InteractionAnimationViewer Viewer { get; }
        float SessionWeight { get; }
    }

    /// <summary>
    /// Called when preflight succeeded but the start is then refused by a conflict, so the work
    /// done in preflight can be undone.
    /// </summary>
    internal interface IInteractionPreflightCleanup
    {
        void AbortPreflight();
    }

    /// <summary>
    /// An optional capability. TrySetPlaybackSpeed in the facade returns false when the presenter
    /// does not implement it.
    /// </summary>
    internal interface IInteractionPlaybackSpeedControl
    {
        bool TrySetPlaybackSpeed(float speed);
    }

    /// <summary>
    /// These transforms are handed out by TryGetPresentationTransforms only for a non-suspended
    /// session.
    /// </summary>
    internal interface IInteractionPresentationAccessors
    {
        Transform PrimaryPropTransform { get; }
        Transform SecondaryPropTransform { get; }
        Transform ViewmodelRootTransform { get; }
    }
}
