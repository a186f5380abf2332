/*
 * The rules LocalCameraPositionStabilizer follows each LateUpdate: when a container may carry the
 * correction, how a release countdown advances, which steps run in what order, and when the visor
 * gap is worth gluing.
 */
using System.Collections.Generic;

namespace NorlaTra.InteractionAnimationApi.Presenters
{
    internal enum CameraPinLateUpdateStep
    {
        HoldViewpoint,
        GlueVisorToCamera,
        RunReleaseCallback,
        DestroyPin
    }

    internal readonly struct CameraPinReleaseStep
    {
        internal CameraPinReleaseStep(int remainingLateUpdates, bool releaseNow)
        {
            RemainingLateUpdates = remainingLateUpdates;
            ReleaseNow = releaseNow;
        }

        /// <summary>-1 means no release is scheduled.</summary>
        internal int RemainingLateUpdates { get; }
        internal bool ReleaseNow { get; }
    }

    internal static class CameraPinReleasePolicy
    {
        /// <summary>A visor farther than this from its target is parked rather than glued.</summary>
        internal const float MaxVisorGlueMeters = 2f;
        internal const float MinVisorGlueMeters = 0.0001f;

        private static readonly CameraPinLateUpdateStep[] HoldSteps =
        {
            CameraPinLateUpdateStep.HoldViewpoint,
            CameraPinLateUpdateStep.GlueVisorToCamera
        };

        private static readonly CameraPinLateUpdateStep[] ReleaseSteps =
        {
            CameraPinLateUpdateStep.HoldViewpoint,
            CameraPinLateUpdateStep.GlueVisorToCamera,
            CameraPinLateUpdateStep.RunReleaseCallback,
            CameraPinLateUpdateStep.DestroyPin
        };

        /// <summary>Only an existing ancestor of the camera, not the camera itself, may carry it.</summary>
        internal static bool CanCorrectAtContainerLevel(bool exists, bool isCameraItself, bool isAncestorOfCamera)
            => exists && !isCameraItself && isAncestorOfCamera;

        /// <summary>A negative request cancels the schedule; 0 releases on the next LateUpdate.</summary>
        internal static int ResolveScheduledLateUpdates(int lateUpdates) => lateUpdates < 0 ? -1 : lateUpdates;

        internal static CameraPinReleaseStep AdvanceRelease(int remainingLateUpdates)
        {
            if (remainingLateUpdates < 0)
                return new CameraPinReleaseStep(-1, false);
            if (remainingLateUpdates == 0)
                return new CameraPinReleaseStep(-1, true);
            return new CameraPinReleaseStep(remainingLateUpdates - 1, false);
        }

        /// <summary>The viewpoint is held and the visor glued even on the release frame.</summary>
        internal static IReadOnlyList<CameraPinLateUpdateStep> LateUpdateSteps(bool releaseNow)
            => releaseNow ? ReleaseSteps : HoldSteps;

        internal static bool ShouldGlueVisor(float correctionMeters)
            => correctionMeters > MinVisorGlueMeters && correctionMeters <= MaxVisorGlueMeters;
    }
}
