/*
 * Turns two normalized-time samples of one animator state, taken a known wall-clock interval
 * apart, into a measured playback rate and compares it with the rate the speed settings predict.
 * TryMeasure validates the inputs, derives every rate in double precision and packs the results
 * into an immutable AnimatorPlaybackRateMeasurement. Both pieces hold no shared state.
 */
using System;

namespace NorlaTra.InteractionAnimationApi.Presenters;

/// <summary>
/// Immutable result record; it is only fully populated when TryMeasure returns true, otherwise it
/// is default with all fields zero.
/// </summary>
internal readonly struct AnimatorPlaybackRateMeasurement
{
    internal AnimatorPlaybackRateMeasurement(
        double wallSeconds,
        double normalizedCyclesAdvanced,
        int completedCycles,
        double clipSecondsAdvanced,
        double effectiveCyclesPerSecond,
        double effectiveClipSecondsPerWallSecond,
        double expectedClipSecondsPerWallSecond,
        double effectiveToExpectedRatio)
    {
        WallSeconds = wallSeconds;
        NormalizedCyclesAdvanced = normalizedCyclesAdvanced;
        CompletedCycles = completedCycles;
        ClipSecondsAdvanced = clipSecondsAdvanced;
        EffectiveCyclesPerSecond = effectiveCyclesPerSecond;
        EffectiveClipSecondsPerWallSecond = effectiveClipSecondsPerWallSecond;
        ExpectedClipSecondsPerWallSecond = expectedClipSecondsPerWallSecond;
        EffectiveToExpectedRatio = effectiveToExpectedRatio;
    }

    internal double WallSeconds { get; }
    internal double NormalizedCyclesAdvanced { get; }
    internal int CompletedCycles { get; }
    internal double ClipSecondsAdvanced { get; }
    internal double EffectiveCyclesPerSecond { get; }
    internal double EffectiveClipSecondsPerWallSecond { get; }
    internal double ExpectedClipSecondsPerWallSecond { get; }
    internal double EffectiveToExpectedRatio { get; }
}

internal static class AnimatorPlaybackRateMath
{
    internal static bool TryMeasure(
        float startNormalizedTime,
        float endNormalizedTime,
        double wallSeconds,
        float stateLengthSeconds,
        float animatorSpeed,
        float stateSpeed,
        float stateSpeedMultiplier,
        out AnimatorPlaybackRateMeasurement measurement)
    {
        measurement = default;
        // Zero or negative durations and non-finite samples are rejected, so the divisions below
        // never divide by zero.
        if (wallSeconds <= 0d
            || double.IsNaN(wallSeconds)
            || double.IsInfinity(wallSeconds)
            || stateLengthSeconds <= 0f
            || float.IsNaN(stateLengthSeconds)
            || float.IsInfinity(stateLengthSeconds)
            || float.IsNaN(startNormalizedTime)
            || float.IsInfinity(startNormalizedTime)
            || float.IsNaN(endNormalizedTime)
            || float.IsInfinity(endNormalizedTime))
        {
            return false;
        }

        // Subtracting in double keeps precision when both samples carry large loop counts; a
        // backwards result, such as a state that restarted between samples, fails the measurement.
        var normalizedCyclesAdvanced = endNormalizedTime - (double)startNormalizedTime;
        if (normalizedCyclesAdvanced < 0d)
        {
            return false;
        }

        // Whole-number boundaries crossed, e.g. start 0.8 and end 2.1 give 2 - 0 = 2.
        var completedCycles = Math.Max(
            0,
            (int)Math.Floor(endNormalizedTime) - (int)Math.Floor(startNormalizedTime));
        var clipSecondsAdvanced = normalizedCyclesAdvanced * stateLengthSeconds;
        var effectiveCyclesPerSecond = normalizedCyclesAdvanced / wallSeconds;
        var effectiveClipSecondsPerWallSecond = clipSecondsAdvanced / wallSeconds;
        // Product of the three speed factors, e.g. 1 × 2 × 1 = 2 clip seconds per wall second.
        var expectedClipSecondsPerWallSecond =
            (double)animatorSpeed * stateSpeed * stateSpeedMultiplier;
        // Near-zero expected speed reports ratio 0 instead of dividing; e.g. 0.5 cycles of a 2 s
        // clip in 0.5 s gives 2 / 2 = 1.
        var effectiveToExpectedRatio = Math.Abs(expectedClipSecondsPerWallSecond) > 1e-6d
            ? effectiveClipSecondsPerWallSecond / expectedClipSecondsPerWallSecond
            : 0d;
        measurement = new AnimatorPlaybackRateMeasurement(
            wallSeconds,
            normalizedCyclesAdvanced,
            completedCycles,
            clipSecondsAdvanced,
            effectiveCyclesPerSecond,
            effectiveClipSecondsPerWallSecond,
            expectedClipSecondsPerWallSecond,
            effectiveToExpectedRatio);
        return true;
    }
}
