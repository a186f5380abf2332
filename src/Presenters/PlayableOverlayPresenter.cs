/*
 * Layers interaction clips over a player's body Animator through a PlayableGraph and undoes its
 * changes on Stop. TryPreflight checks the context and keeps the payload. TryStart builds the
 * graph, captures bone poses and rig weights, enters the station state and spawns a prop. Each
 * Tick steps PlayableOverlayCore and copies its layer weights, speeds, restarts and manual clip
 * times into the playables, then advances anchoring, rig dampening and prop release. BeginExit
 * starts the core's exit blend and any exit clip. A session record for ExternalPlayerModelBridge
 * is refreshed on each tick and removed in Stop.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx.Logging;
using GameNetcodeStuff;
using UnityEngine;
using UnityEngine.Animations;
using UnityEngine.Animations.Rigging;
using UnityEngine.Experimental.Animations;
using UnityEngine.Playables;
using UnityEngine.Rendering;

namespace NorlaTra.InteractionAnimationApi.Presenters
{
    /// <summary>
    /// Drives interaction animation clips through a PlayableGraph connected to the
    /// player's body Animator. With a layer mixer, input 0 passes the animator's own
    /// pose through and each clip gets its own layer, optionally additive and masked.
    /// Per-clip weights and speed are written every Tick; the graph runs in
    /// DirectorUpdateMode.GameTime.
    ///
    /// Lifecycle:
    ///   TryStart   — build the playable graph and start playback
    ///   Tick       — advance time state every Update and apply weights and speed
    ///   BeginExit  — start the exit blend and return how long to wait
    ///   Stop       — release resources and restore the player
    /// </summary>
    internal sealed class PlayableOverlayPresenter : IInteractionPresenter, IInteractionPostAnimationFrameSource, IInteractionPreflightCleanup, IInteractionPlaybackSpeedControl, IInteractionPresentationAccessors
    {
        /// <summary>
        /// Holds the stop reason that Tick records, either NaturalEnd or PresenterFailure. It is
        /// null while playback should go on, and TryStart and Stop clear it.
        /// </summary>
        public InteractionAnimationStopReason? RequestedStopReason => requestedStopReason;

        /// <summary>
        /// Passed to output.SetSortingOrder. Combined with AnimationStreamSource.PreviousInputs,
        /// this lets the overlay output read the pose produced by outputs that are evaluated before
        /// it on the same Animator.
        /// </summary>
        private const ushort OverlaySortingOrder = 500;
        /// <summary>
        /// Reflected lookup of PlayerControllerB's cameraUp field, read and written as a float.
        /// When the field is absent this is null, and TickSpecialStation then skips camera pitch
        /// levelling.
        /// </summary>
        private static readonly FieldInfo CameraUpField = typeof(PlayerControllerB).GetField("cameraUp", BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public);

        /// <summary>
        /// True only between a successful TryStart and Stop, and only while the body animator and
        /// the graph still exist.
        /// </summary>
        public bool HasResourceOwnership => active && bodyAnimator != null && graph.IsValid();
        InteractionAnimationViewer IInteractionPostAnimationFrameSource.Viewer => viewer;
        /// <summary>
        /// Reads 0 before TryStart and after Stop, because core is null then.
        /// </summary>
        float IInteractionPostAnimationFrameSource.SessionWeight => core != null ? core.SessionWeight : 0f;

        public Transform PrimaryPropTransform => propInstance != null ? propInstance.transform : null;
        /// <summary>
        /// The secondary prop is the visual-only copy placed on the local player's body model, if
        /// one was spawned.
        /// </summary>
        public Transform SecondaryPropTransform => propBodyCopy.CopyObject != null ? propBodyCopy.CopyObject.transform : null;
        public Transform ViewmodelRootTransform => null;

        private InteractionAnimationContext context;
        private RuntimeOverlayPayload payload;

        private Animator bodyAnimator;
        private PlayableGraph graph;
        private AnimationLayerMixerPlayable mixer;
        /// <summary>
        /// When false, a single unmasked clip feeds the output directly and its weight is written
        /// on the output, not on a mixer input.
        /// </summary>
        private bool usingMixer;
        private AnimationPlayableOutput output;
        private AvatarMask generatedMask;
        /// <summary>
        /// Index i lines up with core layer i and with mixer input i + 1. Stop replaces the array
        /// with an empty one.
        /// </summary>
        private AnimationClipPlayable[] clipPlayables = Array.Empty<AnimationClipPlayable>();
        private PlayableOverlayCore core;

        private GameObject propInstance;
        private Transform propBodyAttachBone;
        private Transform propArmsAttachBone;
        private ActiveCustomSuitSessionState customSuitState;
        /// <summary>
        /// Set only when a custom model was active and the animator was not already AlwaysAnimate.
        /// Null means there is nothing to restore.
        /// </summary>
        private AnimatorCullingMode? savedCustomSuitCullingMode;
        /// <summary>
        /// Rig components with their weights captured at start; see CaptureDampenedRigs.
        /// </summary>
        private readonly List<RigWeightEntry> dampenedRigs = new List<RigWeightEntry>();
        /// <summary>
        /// Local poses captured before playback and written back in Stop after the graph is
        /// destroyed.
        /// </summary>
        private readonly List<BoneDefaultEntry> boneDefaults = new List<BoneDefaultEntry>();
        private readonly LocalBodyPropCopy propBodyCopy = new LocalBodyPropCopy();

        private InteractionAnimationViewer viewer;
        private InteractionAnimationStopReason? requestedStopReason;
        private bool active;
        private RuntimeSpecialStationConfig stationConfig;
        private bool stationSavedLocalArmsMatchCamera;
        /// <summary>
        /// True only after BeginSpecialStation changed localArmsMatchCamera, so EndSpecialStation
        /// restores only what was touched.
        /// </summary>
        private bool stationModifiedLocalArmsMatchCamera;
        private bool stationSavedCameraLookRigs;
        /// <summary>
        /// Look rig weights read in BeginSpecialStation and written back in EndSpecialStation. A
        /// rig that is null at capture keeps the previous value here.
        /// </summary>
        private float stationSavedCameraLookRig1Weight = 0.45f;
        private float stationSavedCameraLookRig2Weight = 1f;
        private GrabbableObject stationHiddenHeldItem;
        /// <summary>
        /// Height held fixed while the body is pulled toward the anchor. It is in the parent's
        /// local space when stationGroundedParent is set and in world space otherwise.
        /// </summary>
        private bool stationHasGroundedY;
        private Transform stationGroundedParent;
        private float stationGroundedY;

        public PlayableOverlayPresenter()
        {
        }

        /// <summary>
        /// Drops the stored preflight state only while no session is running, so an active session
        /// is left intact.
        /// </summary>
        public void AbortPreflight()
        {
            if (active)
                return;
            payload = null;
            this.context = null;
        }

        /// <summary>
        /// Validates the context and keeps it together with the payload, so a later TryStart can
        /// skip validation. Each failure returns a distinct reason code. The check passes once any
        /// clip entry is non-null: Clips {null, clipA} passes, while {null} fails with
        /// "playable_overlay.clips_null".
        /// </summary>
        public bool TryPreflight(InteractionAnimationContext context, out string reason)
        {
            reason = string.Empty;
            if (context == null) { reason = "missing_context"; return false; }

            PlayerControllerB player = context.Request?.Player;
            if (player == null || player.playerBodyAnimator == null) { reason = "missing_body_animator"; return false; }

            RuntimeOverlayPayload overlay = context.RuntimeOverlay;
            if (overlay == null || overlay.Clips == null || overlay.Clips.Length == 0) { reason = "playable_overlay.clips_missing"; return false; }

            bool hasClip = false;
            for (int i = 0; i < overlay.Clips.Length; i++)
            {
                if (overlay.Clips[i] != null) { hasClip = true; break; }
            }
            if (!hasClip) { reason = "playable_overlay.clips_null"; return false; }

            this.context = context;
            payload = overlay;
            return true;
        }

        /// <summary>
        /// Re-runs preflight only when no payload is stored yet. Any failure after graph creation
        /// is unwound through Stop in the catch block.
        /// </summary>
        public bool TryStart(InteractionAnimationContext context, out string reason)
        {
            reason = string.Empty;
            if (payload == null && !TryPreflight(context, out reason))
                return false;

            PlayerControllerB player = context.Request.Player;
            bodyAnimator = player.playerBodyAnimator;
            if (bodyAnimator == null) { reason = "missing_body_animator"; return false; }

            // Layer order is the non-null payload clips, then the first-person arms clip, then the
            // station exit clip. The extra capacity of two covers those last two. LayerAdditive is
            // indexed by this compacted list, so a null entry in payload.Clips moves every later
            // clip one index down.
            List<AnimationClip> clips = new List<AnimationClip>(payload.Clips.Length + 2);
            for (int i = 0; i < payload.Clips.Length; i++)
            {
                if (payload.Clips[i] != null) clips.Add(payload.Clips[i]);
            }
            if (payload.FirstPersonArmsClip != null) clips.Add(payload.FirstPersonArmsClip);

            stationConfig = payload.SpecialStation;
            // -1 means there is no exit clip. Otherwise this is the exit clip's layer index, which
            // is always the last one.
            int exitClipIndex = -1;
            float exitClipLength = 0f;
            if (stationConfig?.ExitClip != null)
            {
                exitClipIndex = clips.Count;
                exitClipLength = Mathf.Max(0f, stationConfig.ExitClip.length);
                clips.Add(stationConfig.ExitClip);
            }

            if (clips.Count == 0) { reason = "playable_overlay.clips_null"; return false; }

            // The exit clip is left out because it only plays after BeginExit and must not stretch
            // the main duration.
            float longestClipLength = 0f;
            for (int i = 0; i < clips.Count; i++)
            {
                if (i == exitClipIndex) continue;
                longestClipLength = Mathf.Max(longestClipLength, clips[i].length);
            }
            // An explicit DurationSeconds wins. Without one, a looping overlay passes 0 and a
            // one-shot overlay uses its longest clip. For example, clips of 1.5 s and 2.0 s with
            // no duration and Loop off give 2.0.
            float playbackDurationSeconds = payload.DurationSeconds > 0f
                ? payload.DurationSeconds
                : payload.Loop ? 0f : longestClipLength;

            try
            {
                // Bone poses are captured before the graph exists, so the stored values are the
                // pose from before the overlay wrote anything. The station camera bones are
                // included when a station is configured.
                CaptureBoneDefaults(bodyAnimator.transform, payload.CustomBonePaths, payload.SpecialStation != null);
                string graphName = "ZENRIRIX_Overlay_" + (context.Definition?.InteractionId ?? "clip");
                graph = PlayableGraph.Create(graphName);
                // GameTime makes the graph advance with scaled game time.
                graph.SetTimeUpdateMode(DirectorUpdateMode.GameTime);

                clipPlayables = new AnimationClipPlayable[clips.Count];
                generatedMask = BuildAvatarMaskIfNeeded(
                    bodyAnimator.transform,
                    payload.Mask,
                    payload.CustomBonePaths);
                // A mixer is needed for several clips or for a mask. A single clip whose mask
                // resolves to no prefixes, such as Mask None without custom paths, is wired
                // straight to the output.
                usingMixer = clips.Count > 1 || generatedMask != null;
                for (int i = 0; i < clips.Count; i++)
                {
                    AnimationClipPlayable cp = AnimationClipPlayable.Create(graph, clips[i]);
                    // Foot IK is off on every clip. The exit clip is created at speed 0 so it
                    // holds its first frame until BeginExit restarts it.
                    cp.SetApplyFootIK(false);
                    cp.SetSpeed(i == exitClipIndex ? 0.0 : payload.PlaybackSpeed);
                    clipPlayables[i] = cp;
                }

                output = AnimationPlayableOutput.Create(graph, graphName, bodyAnimator);
                // PreviousInputs makes the output start from the pose of the outputs evaluated
                // before it, which mixer input 0 carries through at weight 1.
                output.SetAnimationStreamSource(AnimationStreamSource.PreviousInputs);
                output.SetSortingOrder(OverlaySortingOrder);

                if (usingMixer)
                {
                    // Input 0 is left unconnected. Clip i is connected to input i + 1.
                    mixer = AnimationLayerMixerPlayable.Create(graph, clips.Count + 1);
                    mixer.SetInputWeight(0, 1f);
                    for (int i = 0; i < clips.Count; i++)
                    {
                        int input = i + 1;
                        graph.Connect(clipPlayables[i], 0, mixer, input);
                        // The exit clip is never additive, whatever LayerAdditive says.
                        bool additive = i != exitClipIndex
                            && payload.LayerAdditive != null
                            && i < payload.LayerAdditive.Length
                            && payload.LayerAdditive[i];
                        mixer.SetLayerAdditive((uint)input, additive);
                        // Layers start at weight 0 and receive their real weights from the core in
                        // ApplyWeights.
                        mixer.SetInputWeight(input, 0f);
                        if (generatedMask != null)
                        {
                            // Every clip layer uses the same generated mask.
                            mixer.SetLayerMaskFromAvatarMask((uint)input, generatedMask);
                        }
                    }

                    output.SetSourcePlayable(mixer);
                }
                else
                {
                    output.SetSourcePlayable(clipPlayables[0]);
                }

                core = new PlayableOverlayCore(
                    clips.Count,
                    playbackDurationSeconds,
                    payload.Loop,
                    payload.FadeInSeconds,
                    payload.FadeOutSeconds,
                    payload.PlaybackSpeed,
                    BlendingSettings.SmoothBlending,
                    payload.InitialLayerWeights,
                    exitClipIndex,
                    exitClipLength,
                    stationConfig != null ? stationConfig.ExitBlendInSeconds : 0f,
                    stationConfig != null ? stationConfig.ExitFadeOutSeconds : 0f);
                // Weights are applied before Play, so the first evaluated frame uses the core's
                // initial weights instead of the zeros set above.
                ApplyWeights();
                // When a custom model is active, the animator is forced to AlwaysAnimate so
                // culling cannot stop it evaluating. Stop puts the saved mode back.
                if (ExternalPlayerModelBridge.HasActiveCustomModel(player)
                    && bodyAnimator.cullingMode != AnimatorCullingMode.AlwaysAnimate)
                {
                    savedCustomSuitCullingMode = bodyAnimator.cullingMode;
                    bodyAnimator.cullingMode = AnimatorCullingMode.AlwaysAnimate;
                }

                graph.Play();
                // Rig weights are captured only after the graph plays. They are first scaled once
                // active is set.
                if (payload.DampenAnimationRigging)
                    CaptureDampenedRigs(player);
                BeginSpecialStation(player);
                TrySpawnProp(player);

                viewer = ResolveViewer(player);
                requestedStopReason = null;
                // active is set last, so an exception earlier leaves it false. Stop still cleans
                // up, because its guard also checks the graph, prop, mask and station state.
                active = true;
                ApplyRigDampening();
                UpdateCustomSuitSessionRegistration(player);
                return true;
            }
            catch (Exception ex)
            {
                reason = "playable_overlay.start_exception:" + ex.GetType().Name;
                context.Logger?.LogWarning("[LCInteractionAnimationAPI] playable_overlay.start_failed: " + ex);
                Stop(InteractionAnimationStopReason.PresenterFailure);
                return false;
            }
        }

        /// <summary>
        /// If the graph, animator or core is gone while active, Tick flags PresenterFailure and
        /// returns instead of throwing. The actual Stop is left to whoever reads
        /// RequestedStopReason.
        /// </summary>
        public void Tick(float deltaTime)
        {
            if (!active || core == null || !graph.IsValid() || bodyAnimator == null)
            {
                if (active)
                    requestedStopReason = InteractionAnimationStopReason.PresenterFailure;
                return;
            }

            PlayerControllerB player = context?.Request?.Player;
            // The viewer is resolved again every tick, so it follows changes in the model renderer
            // or the bridge between frames.
            viewer = ResolveViewer(player);

            // The core advances first, so the weights and speeds below come from the same step.
            core.Step(deltaTime);
            ApplyWeights();
            // Each clip follows the first rule that applies: a pending restart rewinds it to 0 at
            // normal speed; a manual time freezes it at that time; the exit clip stays at speed 0
            // until exit is requested; any other clip runs at the current playback speed.
            for (int i = 0; i < clipPlayables.Length; i++)
            {
                if (!clipPlayables[i].IsValid())
                    continue;

                if (core.ConsumeLayerRestart(i))
                {
                    clipPlayables[i].SetTime(0.0);
                    clipPlayables[i].SetSpeed(core.PlaybackSpeed);
                }
                else if (core.TryGetManualClipTime(i, out float manualTime))
                {
                    clipPlayables[i].SetSpeed(0.0);
                    clipPlayables[i].SetTime(manualTime);
                }
                else if (i == core.ExitClipLayerIndex && !core.IsExitRequested)
                {
                    clipPlayables[i].SetSpeed(0.0);
                }
                else
                {
                    clipPlayables[i].SetSpeed(core.PlaybackSpeed);
                }
            }
            ApplyRigDampening();
            TickSpecialStation(player, deltaTime);
            EnsureDynamicCustomSuitBodyPropCopy(player);
            UpdateCustomSuitSessionRegistration(player);

            // The prop and its body copy are destroyed once elapsed time reaches
            // PropReleaseSeconds. With 1.2, the first tick with elapsed at or above 1.2 removes
            // them. A value of 0 or less keeps the prop until Stop.
            if (payload != null && payload.PropReleaseSeconds > 0f && (propInstance != null || propBodyCopy.CopyObject != null) && core.ElapsedSeconds >= payload.PropReleaseSeconds)
            {
                DestroyProp();
            }

            if (core.IsFinished)
                requestedStopReason = InteractionAnimationStopReason.NaturalEnd;
        }

        /// <summary>
        /// Returns 0 when there is no session. Otherwise it returns the wait time from the core. A
        /// pending restart of the exit clip is consumed here, so the exit clip starts this frame
        /// instead of on the next Tick.
        /// </summary>
        public float BeginExit()
        {
            if (!active || core == null)
                return 0f;

            float waitSeconds = core.BeginExit();
            if (core.ExitClipLayerIndex >= 0
                && core.ExitClipLayerIndex < clipPlayables.Length
                && clipPlayables[core.ExitClipLayerIndex].IsValid()
                && core.ConsumeLayerRestart(core.ExitClipLayerIndex))
            {
                clipPlayables[core.ExitClipLayerIndex].SetTime(0.0);
                clipPlayables[core.ExitClipLayerIndex].SetSpeed(core.PlaybackSpeed);
            }
            return waitSeconds;
        }

        /// <summary>
        /// This guard makes a second Stop a no-op, because the first call clears every field it
        /// checks, including stationConfig through EndSpecialStation.
        /// </summary>
        public void Stop(InteractionAnimationStopReason stopReason)
        {
            if (!active && !graph.IsValid() && propInstance == null && generatedMask == null && stationConfig == null)
                return;

            // The station state is undone first, while the context still resolves the player.
            EndSpecialStation(context?.Request?.Player);
            DestroyProp();
            RestoreDampenedRigs();
            if (graph.IsValid())
            {
                // Exceptions are swallowed here and in the restores below, so one failing step
                // cannot skip the rest.
                try { graph.Destroy(); } catch { }
            }
            // Bone poses are written back after the graph is destroyed, so the overlay can no
            // longer overwrite them.
            RestoreBoneDefaults();
            if (savedCustomSuitCullingMode.HasValue && bodyAnimator != null)
            {
                try { bodyAnimator.cullingMode = savedCustomSuitCullingMode.Value; } catch { }
            }
            savedCustomSuitCullingMode = null;
            ExternalPlayerModelBridge.UnregisterSession(this);
            customSuitState = null;
            if (generatedMask != null)
            {
                try { UnityEngine.Object.Destroy(generatedMask); } catch { }
                generatedMask = null;
            }

            clipPlayables = Array.Empty<AnimationClipPlayable>();
            usingMixer = false;
            core = null;
            bodyAnimator = null;
            requestedStopReason = null;
            active = false;
        }

        /// <summary>
        /// Maps three float parameter names, compared without case, onto layer 0 or playback speed.
        /// For example, "overlayweight" becomes core.TrySetLayerWeight(0, value). Any other name or
        /// parameter type returns false.
        /// </summary>
        public bool TrySetAnimatorParameter(string parameterName, AnimatorControllerParameterType parameterType, float value)
        {
            if (!active || core == null || string.IsNullOrWhiteSpace(parameterName))
                return false;

            if (parameterType == AnimatorControllerParameterType.Float)
            {
                // Only core state changes for OverlayWeight and ClipTime. Tick then reads the core
                // when it writes mixer weights and playable time.
                if (string.Equals(parameterName, "OverlayWeight", StringComparison.OrdinalIgnoreCase))
                    return core.TrySetLayerWeight(0, value);
                if (string.Equals(parameterName, "ClipTime", StringComparison.OrdinalIgnoreCase))
                    return core.TrySetClipTime(0, value);
                if (string.Equals(parameterName, "PlaybackSpeed", StringComparison.OrdinalIgnoreCase))
                    return TrySetPlaybackSpeed(value);
            }

            return false;
        }

        /// <summary>
        /// The core accepts or rejects the speed first. Clips frozen at a manual time keep speed 0.
        /// </summary>
        public bool TrySetPlaybackSpeed(float speed)
        {
            if (!active || core == null || !core.TrySetPlaybackSpeed(speed))
                return false;

            for (int i = 0; i < clipPlayables.Length; i++)
            {
                if (clipPlayables[i].IsValid() && !core.TryGetManualClipTime(i, out _))
                    clipPlayables[i].SetSpeed(speed);
            }
            return true;
        }

        /// <summary>
        /// Freezes the layer at the given time. The playable time is clamped at 0, so -0.5 becomes
        /// 0.
        /// </summary>
        internal bool TrySetClipTime(int layerIndex, float seconds)
        {
            if (!active || core == null || !core.TrySetClipTime(layerIndex, seconds))
                return false;

            if (layerIndex >= 0
                && layerIndex < clipPlayables.Length
                && clipPlayables[layerIndex].IsValid())
            {
                clipPlayables[layerIndex].SetSpeed(0.0);
                clipPlayables[layerIndex].SetTime(Math.Max(0f, seconds));
            }
            return true;
        }

        /// <summary>
        /// Unlike the parameter route, this applies the weights to the graph at once.
        /// </summary>
        internal bool TrySetLayerWeight(int layerIndex, float weight)
        {
            if (!active || core == null || !core.TrySetLayerWeight(layerIndex, weight))
                return false;

            ApplyWeights();
            return true;
        }

        /// <summary>
        /// The restart flag is consumed immediately, so the next Tick does not rewind the layer a
        /// second time.
        /// </summary>
        internal bool TryRestartLayer(int layerIndex)
        {
            if (!active || core == null || !core.TryRestartLayer(layerIndex))
                return false;

            if (layerIndex >= 0
                && layerIndex < clipPlayables.Length
                && clipPlayables[layerIndex].IsValid())
            {
                core.ConsumeLayerRestart(layerIndex);
                clipPlayables[layerIndex].SetTime(0.0);
                clipPlayables[layerIndex].SetSpeed(core.PlaybackSpeed);
            }
            return true;
        }

        /// <summary>
        /// The station fields are reset even when there is no station, so values from an earlier
        /// session cannot leak into EndSpecialStation.
        /// </summary>
        private void BeginSpecialStation(PlayerControllerB player)
        {
            stationModifiedLocalArmsMatchCamera = false;
            stationSavedCameraLookRigs = false;
            stationHiddenHeldItem = null;
            stationHasGroundedY = false;
            stationGroundedParent = null;
            stationGroundedY = 0f;
            if (stationConfig == null || player == null)
                return;

            Transform body = player.thisPlayerBody != null ? player.thisPlayerBody : player.transform;
            if (body != null)
            {
                stationGroundedParent = body.parent;
                // Grounded height is the local y under a parent and the world y otherwise,
                // matching how TickSpecialStation moves the body.
                stationGroundedY = body.parent != null ? body.localPosition.y : body.position.y;
                stationHasGroundedY = true;
            }

            bool local = IsLocalPlayer(player);
            // Uncrouching and arm alignment apply only to the local player.
            if (local && stationConfig.UncrouchPlayer)
            {
                try { player.Crouch(false); } catch { }
            }

            if (stationConfig.HideHeldItem && player.currentlyHeldObjectServer != null)
            {
                try
                {
                    // The held item is remembered only if hiding it succeeds, so EndSpecialStation
                    // shows only what was hidden.
                    stationHiddenHeldItem = player.currentlyHeldObjectServer;
                    stationHiddenHeldItem.EnableItemMeshes(false);
                }
                catch
                {
                    stationHiddenHeldItem = null;
                }
            }

            if (stationConfig.DampenCameraLookRigs)
            {
                try
                {
                    if (player.cameraLookRig1 != null)
                        stationSavedCameraLookRig1Weight = player.cameraLookRig1.weight;
                    if (player.cameraLookRig2 != null)
                        stationSavedCameraLookRig2Weight = player.cameraLookRig2.weight;
                    stationSavedCameraLookRigs = true;
                }
                catch { }
            }

            if (local && stationConfig.AlignArmsMetarigToBody)
            {
                try
                {
                    stationSavedLocalArmsMatchCamera = player.localArmsMatchCamera;
                    player.localArmsMatchCamera = false;
                    stationModifiedLocalArmsMatchCamera = true;
                    if (player.playerModelArmsMetarig != null)
                    {
                        // TickSpecialStation re-applies the same fixed angles on every tick.
                        player.playerModelArmsMetarig.localEulerAngles = new Vector3(-90f, 0f, 0f);
                    }
                }
                catch { }
            }
        }

        /// <summary>
        /// Runs each tick while a station is configured and the player is alive. It moves the body
        /// toward the anchor, levels the camera, fades the look rigs and keeps the visor on its
        /// target.
        /// </summary>
        private void TickSpecialStation(PlayerControllerB player, float deltaTime)
        {
            if (stationConfig == null || player == null || player.isPlayerDead)
                return;

            bool local = IsLocalPlayer(player);
            if (stationConfig.AnchorTransform != null && stationConfig.AnchorLerpRate > 0f)
            {
                float lerpFactor = SpecialStationMath.ComputeLerpFactor(stationConfig.AnchorLerpRate, deltaTime);
                Transform body = player.thisPlayerBody != null ? player.thisPlayerBody : player.transform;
                if (body != null && lerpFactor > 0f)
                {
                    if (stationConfig.LockAnchorPosition)
                    {
                        // Reset fall gravity and hold the body at its grounded height while it moves toward the
                        // anchor. A parented body is moved in its parent's local space, an unparented one in world space.
                        try { player.ResetFallGravity(); } catch { }
                        if (body.parent != null)
                        {
                            // The height is captured again whenever the body's parent changes, so
                            // it is always in the current parent's space. For example, with local
                            // y 0.2, the anchor is converted to parent space, its y is forced to
                            // 0.2 before and after the lerp, and only horizontal position moves.
                            if (!stationHasGroundedY || !ReferenceEquals(stationGroundedParent, body.parent))
                            {
                                stationGroundedParent = body.parent;
                                stationGroundedY = body.localPosition.y;
                                stationHasGroundedY = true;
                            }

                            Vector3 currentLocal = body.localPosition;
                            Vector3 targetLocal = body.parent.InverseTransformPoint(stationConfig.AnchorTransform.position);
                            targetLocal.y = stationGroundedY;
                            Vector3 nextLocal = Vector3.Lerp(currentLocal, targetLocal, lerpFactor);
                            nextLocal.y = stationGroundedY;
                            body.localPosition = nextLocal;
                        }
                        else
                        {
                            // Captures the world height again if the body was parented at the last
                            // capture.
                            if (!stationHasGroundedY || stationGroundedParent != null)
                            {
                                stationGroundedParent = null;
                                stationGroundedY = body.position.y;
                                stationHasGroundedY = true;
                            }

                            Vector3 currentPosition = body.position;
                            Vector3 targetPosition = stationConfig.AnchorTransform.position;
                            targetPosition.y = stationGroundedY;
                            Vector3 nextPosition = Vector3.Lerp(currentPosition, targetPosition, lerpFactor);
                            nextPosition.y = stationGroundedY;
                            body.position = nextPosition;
                        }
                    }

                    if (stationConfig.LockAnchorRotation)
                    {
                        body.rotation = Quaternion.Lerp(body.rotation, stationConfig.AnchorTransform.rotation, lerpFactor);
                    }
                }
            }

            if (local && stationConfig.LevelCameraPitch && player.gameplayCamera != null && CameraUpField != null)
            {
                try
                {
                    // Reads the private pitch, steps it toward TargetCameraPitch, writes it back
                    // and mirrors it on the camera's local x angle, leaving yaw and roll as they
                    // were.
                    float currentPitch = (float)CameraUpField.GetValue(player);
                    float nextPitch = SpecialStationMath.StepScalar(
                        currentPitch,
                        stationConfig.TargetCameraPitch,
                        stationConfig.CameraPitchLerpRate,
                        deltaTime);
                    CameraUpField.SetValue(player, nextPitch);
                    Vector3 euler = player.gameplayCamera.transform.localEulerAngles;
                    player.gameplayCamera.transform.localEulerAngles = new Vector3(nextPitch, euler.y, euler.z);
                }
                catch { }
            }

            if (stationConfig.DampenCameraLookRigs)
            {
                try
                {
                    // Each look rig weight steps toward 0 at CameraLookRigFadeRate.
                    // EndSpecialStation restores the saved weights.
                    if (player.cameraLookRig1 != null)
                        player.cameraLookRig1.weight = SpecialStationMath.StepScalar(player.cameraLookRig1.weight, 0f, stationConfig.CameraLookRigFadeRate, deltaTime);
                    if (player.cameraLookRig2 != null)
                        player.cameraLookRig2.weight = SpecialStationMath.StepScalar(player.cameraLookRig2.weight, 0f, stationConfig.CameraLookRigFadeRate, deltaTime);
                }
                catch { }
            }

            if (local && stationConfig.AlignArmsMetarigToBody && player.playerModelArmsMetarig != null)
            {
                player.localArmsMatchCamera = false;
                // Re-applied every tick so the arms rig stays aligned with the body.
                player.playerModelArmsMetarig.localEulerAngles = new Vector3(-90f, 0f, 0f);
            }

            if (local && player.localVisor != null && player.localVisorTargetPoint != null)
            {
                try
                {
                    Vector3 targetPosition = player.localVisorTargetPoint.position;
                    // The visor is snapped to its target only when it is within 2 units, since the
                    // squared distance is at most 4.
                    if ((player.localVisor.position - targetPosition).sqrMagnitude <= 4f)
                    {
                        player.localVisor.SetPositionAndRotation(targetPosition, player.localVisorTargetPoint.rotation);
                    }
                }
                catch { }
            }
        }

        /// <summary>
        /// Restores only what BeginSpecialStation recorded as changed, then clears stationConfig.
        /// </summary>
        private void EndSpecialStation(PlayerControllerB player)
        {
            if (stationModifiedLocalArmsMatchCamera && player != null)
            {
                try { player.localArmsMatchCamera = stationSavedLocalArmsMatchCamera; } catch { }
            }
            stationModifiedLocalArmsMatchCamera = false;
            if (stationSavedCameraLookRigs && player != null)
            {
                try
                {
                    if (player.cameraLookRig1 != null)
                        player.cameraLookRig1.weight = stationSavedCameraLookRig1Weight;
                    if (player.cameraLookRig2 != null)
                        player.cameraLookRig2.weight = stationSavedCameraLookRig2Weight;
                }
                catch { }
            }
            stationSavedCameraLookRigs = false;
            if (stationHiddenHeldItem != null)
            {
                try { stationHiddenHeldItem.EnableItemMeshes(true); } catch { }
                stationHiddenHeldItem = null;
            }
            stationHasGroundedY = false;
            stationGroundedParent = null;
            stationGroundedY = 0f;
            stationConfig = null;
        }

        /// <summary>
        /// With a single clip, the output weight is layer 0's effective weight. With a mixer, each
        /// layer's weight goes to input i + 1 and the output is either fully on or fully off:
        /// weights {0.3, 0} give inputs 0.3 and 0 and an output weight of 1, while all-zero weights
        /// switch the output off.
        /// </summary>
        private void ApplyWeights()
        {
            if (core == null || !graph.IsValid())
                return;

            if (!usingMixer)
            {
                float weight = clipPlayables.Length > 0 ? core.GetEffectiveLayerWeight(0) : 0f;
                output.SetWeight(weight);
                return;
            }

            float outputWeight = 0f;
            for (int i = 0; i < clipPlayables.Length; i++)
            {
                float layerWeight = core.GetEffectiveLayerWeight(i);
                mixer.SetInputWeight(i + 1, layerWeight);
                if (layerWeight > outputWeight)
                    outputWeight = layerWeight;
            }
            output.SetWeight(outputWeight > 0f ? 1f : 0f);
        }

        /// <summary>
        /// For the local player the prop is attached under the first-person arms metarig when there
        /// is one, otherwise under the body. A bone not found there is looked up again under the
        /// body. Without a bone, no prop is spawned.
        /// </summary>
        private void TrySpawnProp(PlayerControllerB player)
        {
            if (payload?.PropPrefab == null || player == null)
                return;

            string attachBonePath = payload.PropAttachBonePath ?? string.Empty;
            bool isLocalPlayer = IsLocalPlayer(player);
            Transform preferredAttachRoot = isLocalPlayer && player.playerModelArmsMetarig != null
                ? player.playerModelArmsMetarig
                : bodyAnimator.transform;
            Transform attachBone = ResolveBone(preferredAttachRoot, attachBonePath);
            if (attachBone == null && !ReferenceEquals(preferredAttachRoot, bodyAnimator.transform))
                attachBone = ResolveBone(bodyAnimator.transform, attachBonePath);
            if (attachBone == null)
                return;

            propInstance = UnityEngine.Object.Instantiate(payload.PropPrefab, attachBone);
            propInstance.transform.localPosition = payload.PropLocalPosition;
            propInstance.transform.localRotation = Quaternion.Euler(payload.PropLocalEuler);
            propInstance.transform.localScale = payload.PropLocalScale;
            // A prop on the local player's first-person arms takes the layer the external model bridge resolves.
            int propLayer = isLocalPlayer && !ReferenceEquals(preferredAttachRoot, bodyAnimator.transform) && attachBone.IsChildOf(preferredAttachRoot)
                ? ExternalPlayerModelBridge.ResolveFirstPersonPropLayer(player, attachBone.gameObject.layer)
                : attachBone.gameObject.layer;
            SetLayerRecursive(propInstance, propLayer);
            propArmsAttachBone = isLocalPlayer && !ReferenceEquals(attachBone, bodyAnimator.transform) ? attachBone : null;
            // For a remote player, the prop itself sits on the body bone. For the local player,
            // that bone is set only if a body copy is made.
            propBodyAttachBone = isLocalPlayer ? null : attachBone;
            TrySpawnPropBodyCopy(player, attachBonePath, attachBone);
        }

        /// <summary>
        /// Makes a visual-only copy on the local player's body model. This happens when the payload
        /// asks for one, or in proportional mode while a custom model is active. No copy is made
        /// when the body bone is the bone the primary prop already uses.
        /// </summary>
        private void TrySpawnPropBodyCopy(PlayerControllerB player, string bonePath, Transform primaryAttachBone)
        {
            if (payload?.PropPrefab == null || player == null || propInstance == null || propBodyCopy.CopyObject != null)
                return;

            bool isLocalPlayer = IsLocalPlayer(player);
            if (!isLocalPlayer)
                return;

            bool proportional = !payload.PropLocalBodyCopy && CustomSuitSettings.ProportionalThirdPersonProps && ExternalPlayerModelBridge.HasActiveCustomModel(player);
            if (!payload.PropLocalBodyCopy && !proportional)
                return;

            Transform bodyAttachBone = ResolveBone(bodyAnimator != null ? bodyAnimator.transform : null, bonePath);
            if (bodyAttachBone != null && !ReferenceEquals(bodyAttachBone, primaryAttachBone))
            {
                propBodyAttachBone = bodyAttachBone;
                GameObject copy = UnityEngine.Object.Instantiate(payload.PropPrefab, bodyAttachBone);
                copy.transform.localPosition = payload.PropLocalPosition;
                copy.transform.localRotation = Quaternion.Euler(payload.PropLocalEuler);
                copy.transform.localScale = payload.PropLocalScale;
                LocalBodyPropCopy.StripToVisual(copy);
                propBodyCopy.Begin(
                    copy,
                    propInstance,
                    player.thisPlayerModel,
                    player.gameplayCamera,
                    context?.Logger,
                    context?.Handle.ToString(),
                    player);
            }
        }

        /// <summary>
        /// A custom model can become active partway through a session. This creates the body copy
        /// once when that happens, because CopyObject is then non-null.
        /// </summary>
        private void EnsureDynamicCustomSuitBodyPropCopy(PlayerControllerB player)
        {
            if (propInstance == null || propBodyCopy.CopyObject != null || payload?.PropPrefab == null || player == null)
                return;

            if (CustomSuitSettings.ProportionalThirdPersonProps
                && ExternalPlayerModelBridge.HasActiveCustomModel(player))
            {
                TrySpawnPropBodyCopy(player, payload.PropAttachBonePath ?? string.Empty, propArmsAttachBone);
            }
        }

        /// <summary>
        /// The state object is created on the first call and reused after that. For example, with
        /// Mask UpperBody and no arms clip, the arms weight is 0 and the full-body weight equals
        /// the session weight; with Mask FirstPersonArms it is the other way round.
        /// </summary>
        private void UpdateCustomSuitSessionRegistration(PlayerControllerB player)
        {
            if (!active || player == null || core == null || !CustomSuitSettings.EnableCompatibility)
                return;

            if (customSuitState == null)
                customSuitState = new ActiveCustomSuitSessionState { Owner = this };

            float weight = core.SessionWeight;
            bool overlayMovesFpArms = payload != null
                && (payload.FirstPersonArmsClip != null
                    || payload.Mask == InteractionBodyMask.None
                    || payload.Mask == InteractionBodyMask.FirstPersonArms
                    || payload.Mask == InteractionBodyMask.UpperBodyAndFirstPersonArms
                    || payload.Mask == InteractionBodyMask.RightArmOnly
                    || payload.Mask == InteractionBodyMask.LeftArmOnly);
            bool overlayMovesFullBody = payload == null || payload.Mask != InteractionBodyMask.FirstPersonArms;
            customSuitState.Player = player;
            customSuitState.FirstPersonArmsWeight = overlayMovesFpArms ? weight : 0f;
            customSuitState.FullBodyWeight = overlayMovesFullBody ? weight : 0f;
            // The overlay's own clip already poses the arms, so no external arms source is followed.
            customSuitState.CustomArmsSourceRoot = null;
            customSuitState.PrimaryProp = propInstance;
            customSuitState.BodyCopyProp = propBodyCopy.CopyObject;
            customSuitState.VanillaBodyAttachBone = propBodyAttachBone;
            customSuitState.VanillaArmsAttachBone = propArmsAttachBone;
            if (payload?.PropPrefab != null)
            {
                customSuitState.AttachBonePath = payload.PropAttachBonePath ?? string.Empty;
                customSuitState.PropLocalPosition = payload.PropLocalPosition;
                customSuitState.PropLocalRotation = Quaternion.Euler(payload.PropLocalEuler);
                customSuitState.PropBaseLocalScale = payload.PropLocalScale;
            }
            else
            {
                customSuitState.AttachBonePath = string.Empty;
            }
            ExternalPlayerModelBridge.RegisterOrUpdateSession(customSuitState);
        }

        /// <summary>
        /// Destroys the body copy first, then the primary prop, and clears both attach bones.
        /// </summary>
        private void DestroyProp()
        {
            propBodyCopy.Destroy();

            if (propInstance != null)
            {
                try { UnityEngine.Object.Destroy(propInstance); } catch { }
                propInstance = null;
            }
            propBodyAttachBone = null;
            propArmsAttachBone = null;
        }

        /// <summary>
        /// Finds Rig components by their full type name, inactive ones included, and reads and
        /// writes their weight through reflection. A rig without a readable and writable float
        /// weight is skipped.
        /// </summary>
        private void CaptureDampenedRigs(PlayerControllerB player)
        {
            dampenedRigs.Clear();
            Transform root = bodyAnimator != null ? bodyAnimator.transform : null;
            if (root == null)
                return;

            Component[] components = root.GetComponentsInChildren<Component>(true);
            for (int i = 0; i < components.Length; i++)
            {
                Component component = components[i];
                if (component == null || !string.Equals(component.GetType().FullName, "UnityEngine.Animations.Rigging.Rig", StringComparison.Ordinal))
                    continue;

                PropertyInfo weightProperty = component.GetType().GetProperty("weight");
                if (weightProperty == null || !weightProperty.CanRead || !weightProperty.CanWrite || weightProperty.PropertyType != typeof(float))
                    continue;

                try
                {
                    float initialWeight = (float)weightProperty.GetValue(component, null);
                    dampenedRigs.Add(new RigWeightEntry(component, weightProperty, initialWeight));
                }
                catch { }
            }
        }

        private void ApplyRigDampening()
        {
            if (dampenedRigs.Count == 0 || core == null)
                return;

            // Rigs are scaled by one minus the session weight. An initial weight of 0.8 at session
            // weight 0.75 becomes 0.2.
            float scale = Mathf.Clamp01(1f - core.SessionWeight);
            for (int i = 0; i < dampenedRigs.Count; i++)
                dampenedRigs[i].ApplyScale(scale);
        }

        private void RestoreDampenedRigs()
        {
            for (int i = 0; i < dampenedRigs.Count; i++)
                dampenedRigs[i].Restore();
            dampenedRigs.Clear();
        }

        /// <summary>
        /// Custom paths are resolved with Transform.Find relative to the animator root. Blank paths
        /// and paths that are not found are skipped.
        /// </summary>
        private void CaptureBoneDefaults(Transform animatorRoot, string[] customPaths, bool includeStationCameraBones)
        {
            boneDefaults.Clear();
            if (animatorRoot == null)
                return;

            if (customPaths != null)
            {
                for (int i = 0; i < customPaths.Length; i++)
                {
                    if (string.IsNullOrWhiteSpace(customPaths[i]))
                        continue;
                    Transform bone = animatorRoot.Find(customPaths[i]);
                    if (bone != null)
                        boneDefaults.Add(new BoneDefaultEntry(bone, bone.localPosition, bone.localRotation));
                }
            }

            if (!includeStationCameraBones)
                return;

            string[] stationBones = { "CameraContainer", "ScavengerModelArmsOnly" };
            for (int i = 0; i < stationBones.Length; i++)
            {
                Transform bone = animatorRoot.Find(stationBones[i]);
                if (bone != null)
                    boneDefaults.Add(new BoneDefaultEntry(bone, bone.localPosition, bone.localRotation));
            }
        }

        private void RestoreBoneDefaults()
        {
            for (int i = 0; i < boneDefaults.Count; i++)
                boneDefaults[i].Restore();
            boneDefaults.Clear();
        }

        /// <summary>
        /// Custom bone paths replace the preset for any mask. A mask with no case here yields no
        /// prefixes, which means no avatar mask is built.
        /// </summary>
        internal static string[] ResolveMaskPrefixes(InteractionBodyMask mask, string[] customBonePaths)
        {
            if (customBonePaths != null && customBonePaths.Length > 0)
                return customBonePaths;

            switch (mask)
            {
                case InteractionBodyMask.UpperBody:
                    return new[] { "spine/spine.001" };
                case InteractionBodyMask.FullBody:
                    return new[] { "spine" };
                case InteractionBodyMask.FirstPersonArms:
                    return new[] { "ScavengerModelArmsOnly/metarig" };
                case InteractionBodyMask.UpperBodyAndFirstPersonArms:
                    return new[] { "spine/spine.001", "ScavengerModelArmsOnly/metarig" };
                case InteractionBodyMask.RightArmOnly:
                    return new[]
                    {
                        "spine/spine.001/spine.002/spine.003/shoulder.R",
                        "ScavengerModelArmsOnly/metarig/spine.003/shoulder.R"
                    };
                case InteractionBodyMask.LeftArmOnly:
                    return new[]
                    {
                        "spine/spine.001/spine.002/spine.003/shoulder.L",
                        "ScavengerModelArmsOnly/metarig/spine.003/shoulder.L"
                    };
                default:
                    return Array.Empty<string>();
            }
        }

        /// <summary>
        /// The mask lists every descendant path under the root and marks as active only the paths
        /// inside a prefix. It returns null when there are no prefixes or the root has no children.
        /// </summary>
        private static AvatarMask BuildAvatarMaskIfNeeded(Transform animatorRoot, InteractionBodyMask mask, string[] customBonePaths)
        {
            string[] activePrefixes = ResolveMaskPrefixes(mask, customBonePaths);
            if (activePrefixes.Length == 0 || animatorRoot == null)
                return null;

            List<string> paths = new List<string>();
            List<bool> activeFlags = new List<bool>();
            CollectTransformMaskEntries(animatorRoot, string.Empty, activePrefixes, paths, activeFlags);
            if (paths.Count == 0)
                return null;

            AvatarMask built = new AvatarMask { transformCount = paths.Count };
            for (int i = 0; i < paths.Count; i++)
            {
                built.SetTransformPath(i, paths[i]);
                built.SetTransformActive(i, activeFlags[i]);
            }
            return built;
        }

        /// <summary>
        /// Depth-first, each parent before its children. Paths leave out the root's own name, so
        /// root/spine/spine.001 gives "spine" and then "spine/spine.001".
        /// </summary>
        private static void CollectTransformMaskEntries(Transform current, string relativePath, string[] activePrefixes, List<string> paths, List<bool> activeFlags)
        {
            for (int i = 0; i < current.childCount; i++)
            {
                Transform child = current.GetChild(i);
                string childRelativePath = string.IsNullOrEmpty(relativePath)
                    ? child.name
                    : relativePath + "/" + child.name;
                bool active = MatchesAnyPrefix(childRelativePath, activePrefixes);
                paths.Add(childRelativePath);
                activeFlags.Add(active);
                CollectTransformMaskEntries(child, childRelativePath, activePrefixes, paths, activeFlags);
            }
        }

        /// <summary>
        /// Matches a path equal to the prefix or under it. Path "spine.001" does not match prefix
        /// "spine", but "spine/spine.001" does. Blank prefixes never match.
        /// </summary>
        internal static bool MatchesAnyPrefix(string path, string[] prefixes)
        {
            for (int i = 0; i < prefixes.Length; i++)
            {
                string prefix = prefixes[i];
                if (string.IsNullOrWhiteSpace(prefix))
                    continue;
                if (string.Equals(path, prefix, StringComparison.Ordinal) || path.StartsWith(prefix + "/", StringComparison.Ordinal))
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Tries the exact relative path first, then falls back to the leaf name anywhere below the
        /// root. A path ending in "/" keeps the whole string as the name.
        /// </summary>
        private static Transform ResolveBone(Transform root, string path)
        {
            if (root == null || string.IsNullOrWhiteSpace(path))
                return null;
            Transform exact = root.Find(path);
            if (exact != null)
                return exact;

            string leafName = path;
            int lastSlash = path.LastIndexOf('/');
            if (lastSlash >= 0 && lastSlash + 1 < path.Length)
                leafName = path.Substring(lastSlash + 1);

            return FindChildByName(root, leafName);
        }

        /// <summary>
        /// Checks the root itself first, then searches depth-first in child order and returns the
        /// first match.
        /// </summary>
        private static Transform FindChildByName(Transform root, string name)
        {
            if (root == null)
                return null;
            if (string.Equals(root.name, name, StringComparison.Ordinal))
                return root;
            for (int i = 0; i < root.childCount; i++)
            {
                Transform nested = FindChildByName(root.GetChild(i), name);
                if (nested != null)
                    return nested;
            }
            return null;
        }

        private static void SetLayerRecursive(GameObject root, int layer)
        {
            if (root == null)
                return;
            root.layer = layer;
            int childCount = root.transform.childCount;
            for (int i = 0; i < childCount; i++)
                SetLayerRecursive(root.transform.GetChild(i).gameObject, layer);
        }

        /// <summary>
        /// Compares by reference with the local controller, taken from GameNetworkManager or else
        /// from StartOfRound. Any exception counts as not local.
        /// </summary>
        private static bool IsLocalPlayer(PlayerControllerB player)
        {
            try
            {
                PlayerControllerB local = GameNetworkManager.Instance?.localPlayerController ?? StartOfRound.Instance?.localPlayerController;
                return object.ReferenceEquals(player, local);
            }
            catch { return false; }
        }

        /// <summary>
        /// The bridge's answer comes first. Without one, a non-local player is Remote, and a local
        /// player is third-person only when the model renderer is enabled and draws more than
        /// shadows.
        /// </summary>
        private static InteractionAnimationViewer ResolveViewer(PlayerControllerB player)
        {
            if (ExternalPlayerModelBridge.TryResolveViewer(player, out InteractionAnimationViewer externalViewer))
                return externalViewer;

            if (!IsLocalPlayer(player))
                return InteractionAnimationViewer.Remote;

            try
            {
                Renderer model = player?.thisPlayerModel;
                if (model != null && model.enabled && model.shadowCastingMode != ShadowCastingMode.ShadowsOnly)
                    return InteractionAnimationViewer.LocalThirdPerson;
            }
            catch { }
            return InteractionAnimationViewer.LocalFirstPerson;
        }

        /// <summary>
        /// Scaling always starts from the captured weight, not the current one, so repeated
        /// ApplyScale calls do not compound.
        /// </summary>
        private readonly struct RigWeightEntry
        {
            private readonly Component rig;
            private readonly PropertyInfo weightProperty;
            private readonly float initialWeight;

            internal RigWeightEntry(Component rig, PropertyInfo weightProperty, float initialWeight)
            {
                this.rig = rig;
                this.weightProperty = weightProperty;
                this.initialWeight = initialWeight;
            }

            internal void ApplyScale(float scale)
            {
                if (rig == null)
                    return;
                try { weightProperty.SetValue(rig, initialWeight * scale, null); }
                catch { }
            }

            internal void Restore()
            {
                if (rig == null)
                    return;
                try { weightProperty.SetValue(rig, initialWeight, null); }
                catch { }
            }
        }

        /// <summary>
        /// Restore is skipped once the bone has been destroyed.
        /// </summary>
        private readonly struct BoneDefaultEntry
        {
            private readonly Transform bone;
            private readonly Vector3 localPosition;
            private readonly Quaternion localRotation;

            internal BoneDefaultEntry(Transform bone, Vector3 localPosition, Quaternion localRotation)
            {
                this.bone = bone;
                this.localPosition = localPosition;
                this.localRotation = localRotation;
            }

            internal void Restore()
            {
                if (bone == null)
                    return;
                bone.localPosition = localPosition;
                bone.localRotation = localRotation;
            }
        }
    }
}
