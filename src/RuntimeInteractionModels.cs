/*
 * Defines the public, mutable option objects that mods fill in, and the builder that turns them
 * into a pack of internal, read-only entries. Each Add call converts its PlayClipOptions at once
 * through ToPayload, which calls SpecialStationOptions.ToConfig. After that, reassigning option
 * properties or editing the caller's arrays no longer reaches the stored entry. The payload and
 * station config constructors clamp negative times and rates to zero, and Build copies the
 * collected entries into a pack definition.
 */
using System;
using NorlaTra.InteractionAnimationApi.Presenters;
using UnityEngine;

namespace NorlaTra.InteractionAnimationApi
{
    /// <summary>
    /// These defaults are what an entry gets when the configure callback leaves a property alone.
    /// PropLocalScale starts at one on each axis because the Vector3 default would be zero.
    /// </summary>
    public sealed class PlayClipOptions
    {
        public AnimationClip Clip { get; set; }
        public AnimationClip FirstPersonArmsClip { get; set; }
        /// <summary>
        /// When non-empty, Clips wins over Clip in ToPayload; Clip is used only if Clips is null or
        /// empty.
        /// </summary>
        public AnimationClip[] Clips { get; set; }
        public InteractionBodyMask Mask { get; set; }
        public string[] CustomBonePaths { get; set; }
        public bool Loop { get; set; }
        public float DurationSeconds { get; set; }
        public float FadeInSeconds { get; set; } = 0.12f;
        public float FadeOutSeconds { get; set; } = 0.15f;
        public float PlaybackSpeed { get; set; } = 1f;
        public bool DampenAnimationRigging { get; set; }
        public bool StopOnVanillaSpecialAnimation { get; set; } = true;
        public InteractionAnimationPriority Priority { get; set; } = InteractionAnimationPriority.AbilityAction;
        public InteractionAnimationConflictPolicy ConflictPolicy { get; set; }
            = InteractionAnimationConflictPolicy.PreemptByPriority;
        public bool SuspendWhenPreempted { get; set; }
        public float ResumeSettleSeconds { get; set; } = 0.25f;
        public GameObject PropPrefab { get; set; }
        public string PropAttachBonePath { get; set; } = string.Empty;
        public Vector3 PropLocalPosition { get; set; }
        public Vector3 PropLocalEuler { get; set; }
        public Vector3 PropLocalScale { get; set; } = new Vector3(1f, 1f, 1f);
        public bool PropLocalBodyCopy { get; set; }
        public float PropReleaseSeconds { get; set; }
        public float[] InitialLayerWeights { get; set; }
        public bool[] LayerAdditive { get; set; }
        /// <summary>
        /// Left null, the payload's SpecialStation is also null, since ToPayload passes the null
        /// through.
        /// </summary>
        public SpecialStationOptions SpecialStation { get; set; }

        /// <summary>
        /// Produces a read-only snapshot. Clips=[b,c] with Clip=a gives [b,c], an empty Clips with
        /// Clip=a gives [a], and both unset give an empty array. Array options are cloned, but the
        /// clip, prefab and anchor objects they refer to are shared with the caller.
        /// </summary>
        internal RuntimeOverlayPayload ToPayload()
        {
            var clips = Clips != null && Clips.Length > 0
                ? (AnimationClip[])Clips.Clone()
                : Clip != null
                    ? new[] { Clip }
                    : Array.Empty<AnimationClip>();
            return new RuntimeOverlayPayload(
                clips,
                FirstPersonArmsClip,
                Mask,
                CustomBonePaths != null ? (string[])CustomBonePaths.Clone() : Array.Empty<string>(),
                Loop,
                DurationSeconds,
                FadeInSeconds,
                FadeOutSeconds,
                PlaybackSpeed,
                DampenAnimationRigging,
                StopOnVanillaSpecialAnimation,
                PropPrefab,
                PropAttachBonePath,
                PropLocalPosition,
                PropLocalEuler,
                PropLocalScale,
                PropLocalBodyCopy,
                PropReleaseSeconds,
                InitialLayerWeights != null ? (float[])InitialLayerWeights.Clone() : Array.Empty<float>(),
                LayerAdditive != null ? (bool[])LayerAdditive.Clone() : Array.Empty<bool>(),
                SpecialStation?.ToConfig(),
                ResumeSettleSeconds,
                Priority,
                ConflictPolicy,
                SuspendWhenPreempted);
        }
    }

    /// <summary>
    /// The constructor is internal, so code outside this library gets a pack only from Build. Null
    /// id, version or entries are replaced with empty values, so InteractionCount never reads a
    /// null array.
    /// </summary>
    public sealed class RuntimeInteractionPackDefinition
    {
        internal RuntimeInteractionPackDefinition(string packId, string version, RuntimeInteractionEntry[] entries)
        {
            PackId = packId ?? string.Empty;
            Version = version ?? string.Empty;
            Entries = entries ?? Array.Empty<RuntimeInteractionEntry>();
        }

        public string PackId { get; }
        public string Version { get; }
        public int InteractionCount => Entries.Length;
        internal RuntimeInteractionEntry[] Entries { get; }
    }

    /// <summary>
    /// Collects entries in call order, each with the PlayableOverlay kind. Duplicate interaction
    /// ids are not checked here and are appended as separate entries. Each Add method returns the
    /// builder itself for chaining.
    /// </summary>
    public sealed class RuntimeInteractionPackBuilder
    {
        private readonly string packId;
        private readonly string version;
        private readonly System.Collections.Generic.List<RuntimeInteractionEntry> entries
            = new System.Collections.Generic.List<RuntimeInteractionEntry>();

        public RuntimeInteractionPackBuilder(string packId, string version = "1.0.0")
        {
            this.packId = packId ?? string.Empty;
            // A null, empty or whitespace version falls back to 1.0.0, while a null pack id
            // becomes an empty string.
            this.version = string.IsNullOrWhiteSpace(version) ? "1.0.0" : version;
        }

        public RuntimeInteractionPackBuilder AddOverlayClip(
            string interactionId,
            AnimationClip clip,
            Action<PlayClipOptions> configure = null)
        {
            // Clip is set before configure runs, so the callback can replace it or set Clips,
            // which then takes precedence.
            var options = new PlayClipOptions { Clip = clip };
            configure?.Invoke(options);
            return AddOverlay(interactionId, options);
        }

        public RuntimeInteractionPackBuilder AddOverlayClips(
            string interactionId,
            AnimationClip[] clips,
            Action<PlayClipOptions> configure = null)
        {
            // Clips is held by reference until ToPayload clones it. If it is null or empty and the
            // callback sets no Clip, the entry has no clips.
            var options = new PlayClipOptions { Clips = clips };
            configure?.Invoke(options);
            return AddOverlay(interactionId, options);
        }

        public RuntimeInteractionPackBuilder AddOverlay(string interactionId, PlayClipOptions options)
        {
            // A null options object is replaced with defaults, which gives an entry with no clips.
            if (options == null) options = new PlayClipOptions();
            // Converts here rather than at Build, so the entry records the options exactly as they
            // are at this call.
            entries.Add(new RuntimeInteractionEntry(
                interactionId ?? string.Empty,
                InteractionAnimationPresentationKind.PlayableOverlay,
                options.ToPayload()));
            return this;
        }

        /// <summary>
        /// Copies the list into a new array on each call. Entries added later do not appear in a
        /// definition already built, and Build can be called again for a larger pack.
        /// </summary>
        public RuntimeInteractionPackDefinition Build()
            => new RuntimeInteractionPackDefinition(packId, version, entries.ToArray());
    }

    internal sealed class RuntimeInteractionEntry
    {
        internal RuntimeInteractionEntry(
            string interactionId,
            InteractionAnimationPresentationKind presentationKind,
            RuntimeOverlayPayload overlayPayload)
        {
            InteractionId = interactionId;
            PresentationKind = presentationKind;
            OverlayPayload = overlayPayload;
        }

        internal string InteractionId { get; }
        internal InteractionAnimationPresentationKind PresentationKind { get; }
        internal RuntimeOverlayPayload OverlayPayload { get; }
    }

    /// <summary>
    /// Read-only form of PlayClipOptions. The constructor normalises its input, so readers need no
    /// null checks on its arrays or attach path.
    /// </summary>
    internal sealed class RuntimeOverlayPayload
    {
        internal RuntimeOverlayPayload(
            AnimationClip[] clips,
            AnimationClip firstPersonArmsClip,
            InteractionBodyMask mask,
            string[] customBonePaths,
            bool loop,
            float durationSeconds,
            float fadeInSeconds,
            float fadeOutSeconds,
            float playbackSpeed,
            bool dampenAnimationRigging,
            bool stopOnVanillaSpecialAnimation,
            GameObject propPrefab,
            string propAttachBonePath,
            Vector3 propLocalPosition,
            Vector3 propLocalEuler,
            Vector3 propLocalScale,
            bool propLocalBodyCopy,
            float propReleaseSeconds = 0f,
            float[] initialLayerWeights = null,
            bool[] layerAdditive = null,
            RuntimeSpecialStationConfig specialStation = null,
            float resumeSettleSeconds = 0.25f,
            InteractionAnimationPriority priority = InteractionAnimationPriority.AbilityAction,
            InteractionAnimationConflictPolicy conflictPolicy = InteractionAnimationConflictPolicy.PreemptByPriority,
            bool suspendWhenPreempted = false)
        {
            Clips = clips ?? Array.Empty<AnimationClip>();
            FirstPersonArmsClip = firstPersonArmsClip;
            Mask = mask;
            CustomBonePaths = customBonePaths ?? Array.Empty<string>();
            Loop = loop;
            // Durations and fades are clamped at zero, so a FadeInSeconds of -0.5 is stored as 0.
            // PlaybackSpeed is stored unclamped, so zero or negative speeds pass through.
            DurationSeconds = Math.Max(0f, durationSeconds);
            FadeInSeconds = Math.Max(0f, fadeInSeconds);
            FadeOutSeconds = Math.Max(0f, fadeOutSeconds);
            PlaybackSpeed = playbackSpeed;
            DampenAnimationRigging = dampenAnimationRigging;
            StopOnVanillaSpecialAnimation = stopOnVanillaSpecialAnimation;
            PropPrefab = propPrefab;
            PropAttachBonePath = propAttachBonePath ?? string.Empty;
            PropLocalPosition = propLocalPosition;
            PropLocalEuler = propLocalEuler;
            PropLocalScale = propLocalScale;
            PropLocalBodyCopy = propLocalBodyCopy;
            // PropReleaseSeconds is clamped like the fades. The optional trailing parameters
            // default to null and become empty arrays below.
            PropReleaseSeconds = Math.Max(0f, propReleaseSeconds);
            InitialLayerWeights = initialLayerWeights ?? Array.Empty<float>();
            LayerAdditive = layerAdditive ?? Array.Empty<bool>();
            SpecialStation = specialStation;
            ResumeSettleSeconds = Math.Max(0f, resumeSettleSeconds);
            Priority = priority;
            ConflictPolicy = conflictPolicy;
            SuspendWhenPreempted = suspendWhenPreempted;
        }

        internal AnimationClip[] Clips { get; }
        internal AnimationClip FirstPersonArmsClip { get; }
        internal InteractionBodyMask Mask { get; }
        internal string[] CustomBonePaths { get; }
        internal bool Loop { get; }
        internal float DurationSeconds { get; }
        internal float FadeInSeconds { get; }
        internal float FadeOutSeconds { get; }
        internal float PlaybackSpeed { get; }
        internal bool DampenAnimationRigging { get; }
        internal bool StopOnVanillaSpecialAnimation { get; }
        internal GameObject PropPrefab { get; }
        internal string PropAttachBonePath { get; }
        internal Vector3 PropLocalPosition { get; }
        internal Vector3 PropLocalEuler { get; }
        internal Vector3 PropLocalScale { get; }
        internal bool PropLocalBodyCopy { get; }
        internal float PropReleaseSeconds { get; }
        internal float[] InitialLayerWeights { get; }
        internal bool[] LayerAdditive { get; }
        internal RuntimeSpecialStationConfig SpecialStation { get; }
        internal float ResumeSettleSeconds { get; }
        internal InteractionAnimationPriority Priority { get; }
        internal InteractionAnimationConflictPolicy ConflictPolicy { get; }
        internal bool SuspendWhenPreempted { get; }
    }

    /// <summary>
    /// Setting this object on PlayClipOptions.SpecialStation is what gives an entry a station
    /// config. Its defaults switch most station behaviours on.
    /// </summary>
    public sealed class SpecialStationOptions
    {
        public Transform AnchorTransform { get; set; }
        public float AnchorLerpRate { get; set; } = SpecialStationMath.DefaultAnchorLerpRate;
        public bool LockAnchorPosition { get; set; } = true;
        public bool LockAnchorRotation { get; set; } = true;

        public bool LevelCameraPitch { get; set; } = true;
        public float CameraPitchLerpRate { get; set; } = SpecialStationMath.DefaultCameraPitchLerpRate;
        public float TargetCameraPitch { get; set; }

        public bool DampenCameraLookRigs { get; set; } = true;
        public float CameraLookRigFadeRate { get; set; } = SpecialStationMath.DefaultCameraLookRigFadeRate;

        public bool AlignArmsMetarigToBody { get; set; } = true;

        public bool UncrouchPlayer { get; set; } = true;

        public bool HideHeldItem { get; set; } = true;

        public AnimationClip ExitClip { get; set; }
        public float ExitBlendInSeconds { get; set; } = SpecialStationMath.DefaultExitBlendInSeconds;
        public float ExitFadeOutSeconds { get; set; } = SpecialStationMath.DefaultExitFadeOutSeconds;

        /// <summary>
        /// Builds a new config on each call. AnchorTransform and ExitClip are passed as references,
        /// so the config holds the same Transform object, not a copy of its position.
        /// </summary>
        internal RuntimeSpecialStationConfig ToConfig()
            => new RuntimeSpecialStationConfig(
                AnchorTransform,
                AnchorLerpRate,
                LockAnchorPosition,
                LockAnchorRotation,
                LevelCameraPitch,
                CameraPitchLerpRate,
                TargetCameraPitch,
                DampenCameraLookRigs,
                CameraLookRigFadeRate,
                AlignArmsMetarigToBody,
                UncrouchPlayer,
                HideHeldItem,
                ExitClip,
                ExitBlendInSeconds,
                ExitFadeOutSeconds);
    }

    internal sealed class RuntimeSpecialStationConfig
    {
        internal RuntimeSpecialStationConfig(
            Transform anchorTransform,
            float anchorLerpRate,
            bool lockAnchorPosition,
            bool lockAnchorRotation,
            bool levelCameraPitch,
            float cameraPitchLerpRate,
            float targetCameraPitch,
            bool dampenCameraLookRigs,
            float cameraLookRigFadeRate,
            bool alignArmsMetarigToBody,
            bool uncrouchPlayer,
            bool hideHeldItem,
            AnimationClip exitClip,
            float exitBlendInSeconds,
            float exitFadeOutSeconds)
        {
            AnchorTransform = anchorTransform;
            // Lerp and fade rates and exit durations are clamped at zero, so an AnchorLerpRate of
            // -5 becomes 0. TargetCameraPitch is kept as given, negative or not.
            AnchorLerpRate = Math.Max(0f, anchorLerpRate);
            LockAnchorPosition = lockAnchorPosition;
            LockAnchorRotation = lockAnchorRotation;
            LevelCameraPitch = levelCameraPitch;
            CameraPitchLerpRate = Math.Max(0f, cameraPitchLerpRate);
            TargetCameraPitch = targetCameraPitch;
            DampenCameraLookRigs = dampenCameraLookRigs;
            CameraLookRigFadeRate = Math.Max(0f, cameraLookRigFadeRate);
            AlignArmsMetarigToBody = alignArmsMetarigToBody;
            UncrouchPlayer = uncrouchPlayer;
            HideHeldItem = hideHeldItem;
            ExitClip = exitClip;
            ExitBlendInSeconds = Math.Max(0f, exitBlendInSeconds);
            ExitFadeOutSeconds = Math.Max(0f, exitFadeOutSeconds);
        }

        internal Transform AnchorTransform { get; }
        internal float AnchorLerpRate { get; }
        internal bool LockAnchorPosition { get; }
        internal bool LockAnchorRotation { get; }
        internal bool LevelCameraPitch { get; }
        internal float CameraPitchLerpRate { get; }
        internal float TargetCameraPitch { get; }
        internal bool DampenCameraLookRigs { get; }
        internal float CameraLookRigFadeRate { get; }
        internal bool AlignArmsMetarigToBody { get; }
        internal bool UncrouchPlayer { get; }
        internal bool HideHeldItem { get; }
        internal AnimationClip ExitClip { get; }
        internal float ExitBlendInSeconds { get; }
        internal float ExitFadeOutSeconds { get; }
    }
}
