/*
 * Provides the frame-rate-scaled smoothing and exit-blend math for station presenters. StepScalar
 * moves a value toward a target by the clamped fraction from ComputeLerpFactor. EvaluateExitClip
 * turns the time spent in an exit into three weights: one for the active layers, one for the exit
 * clip and one for the camera overlay.
 */
using System;

namespace NorlaTra.InteractionAnimationApi.Presenters
{
    internal static class SpecialStationMath
    {
        internal const float DefaultAnchorLerpRate = 20f;
        internal const float DefaultCameraPitchLerpRate = 5f;
        internal const float DefaultCameraLookRigFadeRate = 25f;
        internal const float DefaultExitBlendInSeconds = 0.1f;
        internal const float DefaultExitFadeOutSeconds = 0.24f;

        /// <summary>
        /// Returns rate*deltaTime capped at 1, or 0 for any non-positive or non-finite input, so
        /// bad input holds the value still instead of overshooting. For example, rate 20 with
        /// deltaTime 0.016 gives 0.32, and with deltaTime 0.1 gives 1.
        /// </summary>
        internal static float ComputeLerpFactor(float rate, float deltaTime)
        {
            if (rate <= 0f || deltaTime <= 0f || float.IsNaN(rate) || float.IsInfinity(rate) || float.IsNaN(deltaTime) || float.IsInfinity(deltaTime))
            {
                return 0f;
            }

            float value = rate * deltaTime;
            return value >= 1f ? 1f : value;
        }

        internal static float StepScalar(float current, float target, float rate, float deltaTime)
        {
            float factor = ComputeLerpFactor(rate, deltaTime);
            return current + (target - current) * factor;
        }

        internal static ExitClipBlend EvaluateExitClip(
            float exitElapsedSeconds,
            float exitDurationSeconds,
            float exitStartWeight,
            float blendInSeconds,
            float fadeOutSeconds,
            bool smoothFade)
        {
            float duration = Math.Max(0f, exitDurationSeconds);
            // A zero or negative duration, or an elapsed time at or past the duration, reports
            // finished with every weight at zero.
            if (duration <= 0f || exitElapsedSeconds >= duration)
            {
                return new ExitClipBlend(0f, 0f, 0f, finished: true);
            }

            float elapsed = Math.Max(0f, exitElapsedSeconds);
            float blendIn = Math.Max(0f, Math.Min(blendInSeconds, duration));
            // The exit clip eases in over blendIn while the layers take the complement, so the two
            // always sum to 1. With no blend-in the clip takes the body at once.
            float introWeight = blendIn <= 0f
                ? 1f
                : PlayableOverlayCore.Ease(elapsed / blendIn, smoothFade);
            float layersScale = 1f - introWeight;
            float exitClipWeight = introWeight;

            float fadeOut = Math.Max(0f, Math.Min(fadeOutSeconds, duration));
            float remaining = duration - elapsed;
            // Fade-out only acts in the last fadeOut seconds. For example, duration 1, fadeOut
            // 0.24 and elapsed 0.88 leave remaining 0.12, which gives Ease(0.5).
            float fadeOutScale = fadeOut <= 0f || remaining >= fadeOut
                ? 1f
                : PlayableOverlayCore.Ease(remaining / fadeOut, smoothFade);
            // The start weight is clamped to the range 0..1 before the fade scales it.
            float sessionWeight = Math.Max(0f, Math.Min(1f, exitStartWeight)) * fadeOutScale;

            return new ExitClipBlend(layersScale, exitClipWeight, sessionWeight, finished: false);
        }

        internal readonly struct ExitClipBlend
        {
            internal ExitClipBlend(float activeLayersScale, float exitClipWeight, float sessionWeight, bool finished)
            {
                ActiveLayersScale = activeLayersScale;
                ExitClipWeight = exitClipWeight;
                SessionWeight = sessionWeight;
                Finished = finished;
            }

            /// <summary>Scale applied to layer weights while the canonical exit clip owns the body.</summary>
            internal float ActiveLayersScale { get; }
            /// <summary>Weight of the canonical clip during the exit (zero outside exit).</summary>
            internal float ExitClipWeight { get; }
            /// <summary>Scalar weight for the gameplay camera overlay (slave or local FP).</summary>
            internal float SessionWeight { get; }
            internal bool Finished { get; }
        }
    }
}
