/*
 * Holds the local camera at a fixed place relative to the player root in each LateUpdate, and can
 * keep a visor transform on its target after those writes. A caller gets one component per camera
 * object through GetOrCreate. It points the component with Initialize or InitializeStanceRelative,
 * each of which wipes any earlier release callback, release schedule and visor follow and then
 * applies at once. It may then choose container-level correction, a release callback and a visor
 * follow. Each LateUpdate asks CameraPinReleasePolicy for the release countdown and an ordered
 * list of steps, then runs them: hold, glue the visor, run the release callback, or switch off. A
 * static epoch lets one call silence every visor follow at once.
 */
using System;
using System.Collections.Generic;
using BepInEx.Logging;
using GameNetcodeStuff;
using UnityEngine;

namespace NorlaTra.InteractionAnimationApi.Presenters;

/// <summary>
/// A high execution order runs this LateUpdate after scripts with lower orders, so its camera write
/// lands after theirs.
/// </summary>
[DefaultExecutionOrder(32000)]
internal sealed class LocalCameraPositionStabilizer : MonoBehaviour
{
    /// <summary>
    /// Countdown handed to and returned by CameraPinReleasePolicy each LateUpdate; every reset path
    /// writes -1.
    /// </summary>
    private int releaseLateUpdates = -1;
    private Transform playerRoot;
    private Transform cameraTransform;
    /// <summary>
    /// Target camera position in player-root space; in stance-relative mode only x and z are held
    /// as stored and y is rebuilt from the stance offset.
    /// </summary>
    private Vector3 playerLocalPosition;
    private PlayerControllerB stancePlayer;
    /// <summary>
    /// Captured height above the stance rest height; for example, camera y 1.2 against a stand rest
    /// height of 1.5 stores -0.3.
    /// </summary>
    private float stanceRelativeHeightOffset;
    private float crouchRestHeight;
    private float standRestHeight;
    private bool stanceRelative;
    private Transform cameraContainer;
    /// <summary>
    /// When set, someone else writes the camera's own transform. This local position under the
    /// camera's parent is then used as the camera's place in every measurement, and ApplyNow moves
    /// only a container, never the camera itself.
    /// </summary>
    private Vector3? externallyOwnedCameraPristineLocal;
    private Action releaseCallback;
    private Transform followedVisor;
    private Transform followedVisorTarget;
    private ManualLogSource followLogger;
    private string followHandle;
    private bool followParkedLogged;
    private int followEpoch;
    /// <summary>
    /// Shared by all instances and bumped by RelinquishVisorFollows; each follow compares it with
    /// its own followEpoch.
    /// </summary>
    private static int visorFollowEpoch;

    /// <summary>
    /// Returns the first live pin on host, adding one if there is none, and cancels any extra pins
    /// it finds. The returned pin is re-enabled even if an earlier cancel switched it off. A null
    /// host gives null.
    /// </summary>
    internal static LocalCameraPositionStabilizer GetOrCreate(GameObject host)
    {
        if (host == null)
        {
            return null;
        }

        LocalCameraPositionStabilizer[] existing = host.GetComponents<LocalCameraPositionStabilizer>();
        LocalCameraPositionStabilizer pin = null;
        for (int i = 0; i < existing.Length; i++)
        {
            LocalCameraPositionStabilizer candidate = existing[i];
            if (candidate == null)
            {
                continue;
            }

            if (pin == null)
            {
                pin = candidate;
            }
            else
            {
                // Two live pins on one camera make them flap each other each LateUpdate under a
                // different pristine reference. Cancel the extra silently.
                candidate.CancelImmediately();
            }
        }

        if (pin == null)
        {
            pin = host.AddComponent<LocalCameraPositionStabilizer>();
        }

        pin.enabled = true;
        return pin;
    }

    /// <summary>
    /// Cancels every pin on the camera's object without removing the components, so a later
    /// GetOrCreate reuses the first one.
    /// </summary>
    internal static void CancelExistingPins(Camera camera)
    {
        if (camera == null)
        {
            return;
        }

        LocalCameraPositionStabilizer[] existing = camera.gameObject.GetComponents<LocalCameraPositionStabilizer>();
        for (int i = 0; i < existing.Length; i++)
        {
            if (existing[i] != null)
            {
                existing[i].CancelImmediately();
            }
        }
    }

    /// <summary>
    /// Switches the pin off without running its release callback, so the camera stays where the
    /// last write left it.
    /// </summary>
    internal void CancelImmediately()
    {
        releaseCallback = null;
        releaseLateUpdates = -1;
        ClearVisorFollow();
        enabled = false;
    }

    /// <summary>
    /// Plain mode: stance tracking and container correction are turned off, and the pin applies
    /// once right away. Passing a pristine local makes ApplyNow leave the camera alone until
    /// HoldAtContainerLevel picks a container.
    /// </summary>
    internal void Initialize(Transform playerRoot, Transform cameraTransform, Vector3 playerLocalPosition,
        Vector3? externallyOwnedCameraPristineLocal)
    {
        this.playerRoot = playerRoot;
        this.cameraTransform = cameraTransform;
        this.playerLocalPosition = playerLocalPosition;
        this.externallyOwnedCameraPristineLocal = externallyOwnedCameraPristineLocal;
        stanceRelative = false;
        stancePlayer = null;
        cameraContainer = null;
        // A release callback belongs to the presentation that set it; a re-capture re-points this
        // stabilizer at the new presentation, and the old callback must not survive to fire on the
        // new presentation's release (it would restore a camera owned by someone else).
        releaseCallback = null;
        releaseLateUpdates = -1;
        ClearVisorFollow();
        ApplyNow();
    }

    /// <summary>
    /// Keeps the container only if the policy accepts it, given whether it exists, is the camera
    /// itself and is an ancestor of the camera; otherwise container correction is off.
    /// </summary>
    internal void HoldAtContainerLevel(Transform container)
    {
        cameraContainer = CameraPinReleasePolicy.CanCorrectAtContainerLevel(
            container != null,
            ReferenceEquals(container, cameraTransform),
            container != null && cameraTransform != null && cameraTransform.IsChildOf(container)) ? container : null;
    }

    internal bool HoldsAtContainerLevel => cameraContainer != null;

    internal void SetReleaseCallback(Action callback)
    {
        releaseCallback = callback;
    }

    // Registers the visor to stay glued to its target after the pin's camera writes, until cancelled,
    // re-initialized or relinquished.

    internal void FollowVisorAfterCameraWrites(Transform visor, Transform visorTarget, ManualLogSource seamLogger,
        string handle)
    {
        followedVisor = visor;
        followedVisorTarget = visorTarget;
        followLogger = seamLogger;
        followHandle = handle;
        followParkedLogged = false;
        // Capturing the current epoch lets a later RelinquishVisorFollows end this follow at its
        // next glue.
        followEpoch = visorFollowEpoch;
    }

    // Silences EVERY still-ticking visor follow, including presentations that have already
    // returned.
    internal static void RelinquishVisorFollows()
    {
        // Nothing is iterated here; each follow notices the new epoch on its next glue and clears
        // itself.
        visorFollowEpoch++;
    }

    private void ClearVisorFollow()
    {
        followedVisor = null;
        followedVisorTarget = null;
        followLogger = null;
        followHandle = null;
        followParkedLogged = false;
    }

    /// <summary>
    /// Stance mode measures the offset against the rest height for the stance at capture, so later
    /// crouching or standing moves the camera by the difference between the two rest heights. A
    /// null player leaves the pin in plain mode, and unlike Initialize this always clears the
    /// pristine local.
    /// </summary>
    internal void InitializeStanceRelative(Transform playerRoot, Transform cameraTransform,
        Vector3 playerLocalPosition, PlayerControllerB player, bool crouchingAtCapture, float crouchRestHeight,
        float standRestHeight)
    {
        this.playerRoot = playerRoot;
        this.cameraTransform = cameraTransform;
        this.playerLocalPosition = playerLocalPosition;
        stancePlayer = player;
        this.crouchRestHeight = crouchRestHeight;
        this.standRestHeight = standRestHeight;
        stanceRelativeHeightOffset = playerLocalPosition.y - (crouchingAtCapture
            ? crouchRestHeight
            : standRestHeight);
        stanceRelative = player != null;
        cameraContainer = null;
        externallyOwnedCameraPristineLocal = null;
        releaseCallback = null;
        releaseLateUpdates = -1;
        ClearVisorFollow();
        ApplyNow();
    }

    internal float StanceRelativeHeightOffset => stanceRelativeHeightOffset;

    /// <summary>
    ///     Resolves the held camera position; in stance-relative mode the height follows the player's current
    ///     crouch state, keeping the offset captured against the rest height.
    /// </summary>
    private Vector3 ResolveTargetPlayerLocalPosition()
    {
        if (!stanceRelative || stancePlayer == null)
        {
            return playerLocalPosition;
        }

        // If reading the crouch flag throws, the captured position is held unchanged.
        bool crouching;
        try
        {
            crouching = stancePlayer.isCrouching;
        }
        catch
        {
            return playerLocalPosition;
        }

        // Example: offset -0.3 and crouch rest 0.9 hold y at 0.6 while crouching; standing with
        // rest 1.5 holds y at 1.2.
        float crouchRestHeightNow = crouching ? crouchRestHeight : standRestHeight;
        return new Vector3(playerLocalPosition.x, crouchRestHeightNow + stanceRelativeHeightOffset,
            playerLocalPosition.z);
    }

    internal void ReleaseAfterLateUpdates(int lateUpdates)
    {
        // The requested count goes through the policy before it becomes the countdown that
        // LateUpdate advances.
        releaseLateUpdates = CameraPinReleasePolicy.ResolveScheduledLateUpdates(lateUpdates);
    }

    /// <summary>
    ///     Recomputes the held local offset from the camera's present world position, so the pin holds the
    ///     settled place instead of the place captured at Initialize.
    /// </summary>
    internal void RetargetToCurrentPosition()
    {
        if (playerRoot == null || cameraTransform == null)
        {
            return;
        }

        // For an externally owned camera this measures the pristine place, not where the external
        // owner put the camera.
        playerLocalPosition = playerRoot.InverseTransformPoint(MeasuredWorldPosition());
        if (!stanceRelative || stancePlayer == null)
        {
            return;
        }

        bool crouching;
        try
        {
            crouching = stancePlayer.isCrouching;
        }
        catch
        {
            return;
        }

        // Re-measured against the current stance so the next ApplyNow holds the settled height; if
        // the crouch read throws, the old offset stays.
        stanceRelativeHeightOffset = playerLocalPosition.y - (crouching ? crouchRestHeight : standRestHeight);
    }

    /// <summary>
    /// Callers must have checked that cameraTransform is not null; without a parent the live camera
    /// position is used.
    /// </summary>
    private Vector3 MeasuredWorldPosition()
    {
        if (externallyOwnedCameraPristineLocal.HasValue)
        {
            Transform pristineParent = cameraTransform.parent;
            if (pristineParent != null)
            {
                return pristineParent.TransformPoint(externallyOwnedCameraPristineLocal.Value);
            }
        }

        return cameraTransform.position;
    }

    /// <summary>
    /// Container correction wins, an externally owned camera with no container is left alone, and
    /// otherwise the camera is written directly.
    /// </summary>
    internal void ApplyNow()
    {
        if (playerRoot == null || cameraTransform == null)
        {
            return;
        }

        Vector3 worldPosition = playerRoot.TransformPoint(ResolveTargetPlayerLocalPosition());
        // Example: a target of (0, 2, 0) and a measured (0, 1.8, 0) lift the container by 0.2,
        // carrying the camera with it.
        if (cameraContainer != null)
        {
            // Enforced at the container level: the container is moved so the measured camera position lands
            // on the target.
            cameraContainer.position += worldPosition - MeasuredWorldPosition();
            return;
        }

        if (externallyOwnedCameraPristineLocal.HasValue)
        {
            return;
        }

        cameraTransform.position = worldPosition;
    }

    /// <summary>
    /// Snaps the visor onto its target's world position when the policy judges the gap worth
    /// correcting. A relinquished epoch or the restore-visor diagnostic being off ends the follow
    /// for good. The step argument only tags log lines.
    /// </summary>
    private void GlueFollowedVisor(string step)
    {
        try
        {
            if (followedVisor == null || followedVisorTarget == null)
            {
                return;
            }

            if (followEpoch != visorFollowEpoch
                || !InteractionAnimationApiRestoreDiagnostics.RestoreVisorPoseEnabled)
            {
                ClearVisorFollow();
                return;
            }

            Vector3 target = followedVisorTarget.position;
            float correction = Vector3.Distance(followedVisor.position, target);
            if (!CameraPinReleasePolicy.ShouldGlueVisor(correction))
            {
                if (!followParkedLogged && followLogger != null
                                        && InteractionAnimationApiRestoreDiagnostics.RestoreSeamFrameLoggerEnabled)
                {
                    // Parked is a steady state, not an event: log the first skip per presentation only.
                    followParkedLogged = true;
                    followLogger.LogInfo("[RestoreSeam.visor] follow_skipped: "
                                         + $"frame={Time.frameCount} handle={followHandle} step='{step}' "
                                         + $"reason='parked' distance={correction:0.####}m.");
                }

                return;
            }

            followedVisor.position = target;
            if (followLogger != null && InteractionAnimationApiRestoreDiagnostics.RestoreSeamFrameLoggerEnabled)
            {
                followLogger.LogInfo("[RestoreSeam.visor] follow: "
                                     + $"frame={Time.frameCount} handle={followHandle} step='{step}' "
                                     + $"correction={correction:0.####}m.");
            }
        }
        catch
        {
            // Visor follow is cosmetic; a torn-down component must not break the pin's camera hold.
        }
    }

    /// <summary>
    /// The countdown advances once per LateUpdate, and the policy's step list decides which actions
    /// run and in what order.
    /// </summary>
    private void LateUpdate()
    {
        CameraPinReleaseStep step = CameraPinReleasePolicy.AdvanceRelease(releaseLateUpdates);
        releaseLateUpdates = step.RemainingLateUpdates;
        IReadOnlyList<CameraPinLateUpdateStep> steps = CameraPinReleasePolicy.LateUpdateSteps(step.ReleaseNow);
        for (int i = 0; i < steps.Count; i++)
        {
            CameraPinLateUpdateStep action = steps[i];
            if (action == CameraPinLateUpdateStep.HoldViewpoint)
            {
                ApplyNow();
            }
            else if (action == CameraPinLateUpdateStep.RunReleaseCallback)
            {
                // The callback is detached before the call so it runs at most once.
                Action callback = releaseCallback;
                releaseCallback = null;
                enabled = false;
                try
                {
                    callback?.Invoke();
                }
                catch
                {
                    // A restore policy hook must never break the camera pin's own teardown.
                }
            }
            else if (action == CameraPinLateUpdateStep.GlueVisorToCamera)
            {
                // The tag records whether this glue ran on the release frame or during a normal
                // hold.
                GlueFollowedVisor(step.ReleaseNow ? "pin_release" : "pin_hold");
            }
            else if (action == CameraPinLateUpdateStep.DestroyPin)
            {
                // The camera stays as it is; only a visor follow this component owned ends with it.
                ClearVisorFollow();
                releaseCallback = null;
                releaseLateUpdates = -1;
                enabled = false;
            }
        }
    }
}
