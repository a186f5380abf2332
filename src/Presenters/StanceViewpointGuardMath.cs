/*
 * Reports whether the viewpoint height has stayed out of tolerance long enough. Time builds up in
 * the caller's mismatchSeconds and is reset to zero on a stance change, on exemption, or once the
 * deviation is back within tolerance. Negative deltas add nothing.
 */
using System;

namespace NorlaTra.InteractionAnimationApi.Presenters
{
    internal static class StanceViewpointGuardMath
    {
        internal static bool HasSustainedMismatch(
            bool stanceChanged,
            bool exempt,
            float heightDeviation,
            float tolerance,
            float deltaSeconds,
            float requiredSeconds,
            ref float mismatchSeconds)
        {
            if (stanceChanged || exempt || heightDeviation <= tolerance)
            {
                mismatchSeconds = 0f;
                return false;
            }

            mismatchSeconds += Math.Max(0f, deltaSeconds);
            return mismatchSeconds >= Math.Max(0f, requiredSeconds);
        }
    }
}
