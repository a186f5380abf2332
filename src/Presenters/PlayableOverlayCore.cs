/*
 * Time and weight state of one overlay session, free of any engine object. Step advances the
 * session: the weight fades in, fades out before the duration ends, and after BeginExit either
 * follows SpecialStationMath.EvaluateExitClip (with an exit clip) or fades out over FadeOutSeconds.
 * Layer weights, manual clip times, restarts and playback speed are kept per layer for the
 * presenter to copy into its playables.
 */
using System;

namespace NorlaTra.InteractionAnimationApi.Presenters
{
    internal sealed class PlayableOverlayCore
    {
        private readonly float durationSeconds;
        private readonly bool loop;
        private readonly float fadeInSeconds;
        private readonly float fadeOutSeconds;
        private readonly bool smoothFade;
        private readonly float[] layerWeights;
        private readonly float?[] manualClipTimes;
        private readonly bool[] pendingRestarts;
        private readonly float exitClipLength;
        private readonly float exitBlendInSeconds;
        private readonly float exitFadeOutSeconds;
        /// <summary>Clip-time clock for the duration, advanced by delta times playback speed.</summary>
        private float playbackClock;
        private float exitElapsed;
        private float exitStartWeight;
        private float activeLayersScale = 1f;
        private float exitClipWeight;

        internal PlayableOverlayCore(
            int layerCount,
            float durationSeconds,
            bool loop,
            float fadeInSeconds,
            float fadeOutSeconds,
            float playbackSpeed,
            bool smoothFade,
            float[] initialLayerWeights,
            int exitClipLayerIndex,
            float exitClipLength,
            float exitBlendInSeconds,
            float exitFadeOutSeconds)
        {
            int count = Math.Max(0, layerCount);
            this.durationSeconds = Math.Max(0f, durationSeconds);
            this.loop = loop;
            this.fadeInSeconds = Math.Max(0f, fadeInSeconds);
            this.fadeOutSeconds = Math.Max(0f, fadeOutSeconds);
            this.smoothFade = smoothFade;
            PlaybackSpeed = playbackSpeed;
            layerWeights = new float[count];
            // Missing initial weights count as 1.
            for (int i = 0; i < count; i++)
                layerWeights[i] = initialLayerWeights != null && i < initialLayerWeights.Length ? Clamp01(initialLayerWeights[i]) : 1f;
            manualClipTimes = new float?[count];
            pendingRestarts = new bool[count];
            ExitClipLayerIndex = exitClipLayerIndex >= 0 && exitClipLayerIndex < count ? exitClipLayerIndex : -1;
            this.exitClipLength = Math.Max(0f, exitClipLength);
            this.exitBlendInSeconds = Math.Max(0f, exitBlendInSeconds);
            this.exitFadeOutSeconds = Math.Max(0f, exitFadeOutSeconds);
            SessionWeight = EvaluateRunningWeight();
        }

        internal float SessionWeight { get; private set; }
        internal float ElapsedSeconds { get; private set; }
        internal bool IsFinished { get; private set; }
        internal float PlaybackSpeed { get; private set; }
        internal int ExitClipLayerIndex { get; }
        internal bool IsExitRequested { get; private set; }

        /// <summary>Smooth easing when smooth is on, a straight line when off; t is clamped to 0..1.</summary>
        internal static float Ease(float t, bool smooth)
        {
            t = float.IsNaN(t) ? 0f : Clamp01(t);
            return smooth ? t * t * (3f - 2f * t) : t;
        }

        internal void Step(float deltaTime)
        {
            if (IsFinished || float.IsNaN(deltaTime) || float.IsInfinity(deltaTime) || deltaTime <= 0f)
                return;

            ElapsedSeconds += deltaTime;
            playbackClock += deltaTime * Math.Max(0f, PlaybackSpeed);
            if (IsExitRequested)
            {
                exitElapsed += deltaTime;
                if (ExitClipLayerIndex >= 0)
                {
                    SpecialStationMath.ExitClipBlend blend = SpecialStationMath.EvaluateExitClip(
                        exitElapsed, exitClipLength, exitStartWeight, exitBlendInSeconds, exitFadeOutSeconds, smoothFade);
                    activeLayersScale = blend.ActiveLayersScale;
                    exitClipWeight = blend.ExitClipWeight;
                    SessionWeight = blend.SessionWeight;
                    IsFinished = blend.Finished;
                    return;
                }

                SessionWeight = fadeOutSeconds > 0f ? exitStartWeight * (1f - Ease(exitElapsed / fadeOutSeconds, smoothFade)) : 0f;
                IsFinished = exitElapsed >= fadeOutSeconds;
                return;
            }

            SessionWeight = EvaluateRunningWeight();
            // A duration of 0 never ends by itself; the session runs until exit or stop.
            if (durationSeconds > 0f && playbackClock >= durationSeconds)
            {
                SessionWeight = 0f;
                IsFinished = true;
            }
        }

        /// <summary>
        /// The exit clip layer stays at 0 until BeginExit; other layers are scaled by their weight,
        /// the session weight and, during an exit clip, the share the exit clip leaves them.
        /// </summary>
        internal float GetEffectiveLayerWeight(int layerIndex)
        {
            if (!IsValidLayer(layerIndex))
                return 0f;
            if (layerIndex == ExitClipLayerIndex)
                return IsExitRequested ? exitClipWeight * SessionWeight : 0f;
            return layerWeights[layerIndex] * SessionWeight * activeLayersScale;
        }

        internal bool TrySetPlaybackSpeed(float speed)
        {
            if (float.IsNaN(speed) || float.IsInfinity(speed))
                return false;
            PlaybackSpeed = speed;
            return true;
        }

        internal bool TrySetLayerWeight(int layerIndex, float weight)
        {
            if (!IsValidLayer(layerIndex) || float.IsNaN(weight) || float.IsInfinity(weight))
                return false;
            layerWeights[layerIndex] = Clamp01(weight);
            return true;
        }

        internal bool TrySetClipTime(int layerIndex, float seconds)
        {
            if (!IsValidLayer(layerIndex) || float.IsNaN(seconds) || float.IsInfinity(seconds))
                return false;
            manualClipTimes[layerIndex] = Math.Max(0f, seconds);
            return true;
        }

        internal bool TryGetManualClipTime(int layerIndex, out float seconds)
        {
            seconds = 0f;
            if (!IsValidLayer(layerIndex) || !manualClipTimes[layerIndex].HasValue)
                return false;
            seconds = manualClipTimes[layerIndex].Value;
            return true;
        }

        /// <summary>A restart also releases a manual clip time.</summary>
        internal bool TryRestartLayer(int layerIndex)
        {
            if (!IsValidLayer(layerIndex))
                return false;
            manualClipTimes[layerIndex] = null;
            pendingRestarts[layerIndex] = true;
            return true;
        }

        internal bool ConsumeLayerRestart(int layerIndex)
        {
            if (!IsValidLayer(layerIndex) || !pendingRestarts[layerIndex])
                return false;
            pendingRestarts[layerIndex] = false;
            return true;
        }

        /// <summary>
        /// Returns how long the exit takes from now: the exit clip's length, or FadeOutSeconds
        /// without one. A second call returns what is left of the first.
        /// </summary>
        internal float BeginExit()
        {
            if (IsFinished)
                return 0f;
            float exitLength = ExitClipLayerIndex >= 0 ? exitClipLength : fadeOutSeconds;
            if (!IsExitRequested)
            {
                IsExitRequested = true;
                exitStartWeight = SessionWeight;
                exitElapsed = 0f;
                if (ExitClipLayerIndex >= 0)
                    TryRestartLayer(ExitClipLayerIndex);
            }
            return Math.Max(0f, exitLength - exitElapsed);
        }

        private float EvaluateRunningWeight()
        {
            float fadeIn = fadeInSeconds > 0f ? Ease(ElapsedSeconds / fadeInSeconds, smoothFade) : 1f;
            float fadeOut = 1f;
            if (durationSeconds > 0f && fadeOutSeconds > 0f)
            {
                float remaining = durationSeconds - playbackClock;
                if (remaining < fadeOutSeconds)
                    fadeOut = Ease(remaining / fadeOutSeconds, smoothFade);
            }
            return Math.Min(fadeIn, fadeOut);
        }

        private bool IsValidLayer(int layerIndex) => layerIndex >= 0 && layerIndex < layerWeights.Length;

        private static float Clamp01(float value) => value < 0f ? 0f : value > 1f ? 1f : value;
    }
}
