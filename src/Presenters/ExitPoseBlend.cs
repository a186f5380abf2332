/*
 * Blends a stopped interaction's last body pose back into the live vanilla pose. Start captures
 * every body bone's local pose when the session stops. Each frame BeforeAnimationPass puts back
 * the live pose read last frame, so the animation starts from vanilla values, and StepAll (after
 * the animation) reads the live pose it wrote and writes the blend from the captured pose toward
 * it. With Smooth Blending off no blend starts and the body returns in one frame.
 */
using System.Collections.Generic;
using UnityEngine;

namespace NorlaTra.InteractionAnimationApi.Presenters
{
    internal static class ExitPoseBlend
    {
        internal const float BlendSeconds = 0.3f;

        private static readonly List<Blend> Live = new List<Blend>();
        private static int lastSteppedFrame = -1;

        internal static int LiveCount => Live.Count;

        internal static bool Start(Transform bodyRoot)
        {
            if (bodyRoot == null || !BlendingSettings.SmoothBlending)
                return false;
            Live.RemoveAll(b => ReferenceEquals(b.Root, bodyRoot));
            var blend = new Blend { Root = bodyRoot };
            foreach (Transform bone in bodyRoot.GetComponentsInChildren<Transform>(true))
            {
                if (ReferenceEquals(bone, bodyRoot)) continue;
                blend.Bones.Add(new BonePose(bone));
            }
            Live.Add(blend);
            ExternalPlayerModelBridge.RefreshRunnerState();
            return true;
        }

        /// <summary>Player-loop pass at the head of PreLateUpdate, before the animation writes.</summary>
        internal static void BeforeAnimationPass()
        {
            for (int i = 0; i < Live.Count; i++)
            {
                if (!Live[i].HasLive) continue;
                foreach (BonePose pose in Live[i].Bones) pose.WriteLive();
            }
        }

        internal static void StepAll(int frame, float deltaTime)
        {
            if (frame == lastSteppedFrame || Live.Count == 0)
                return;
            lastSteppedFrame = frame;
            for (int i = Live.Count - 1; i >= 0; i--)
            {
                Blend blend = Live[i];
                blend.Elapsed += Mathf.Max(0f, deltaTime);
                foreach (BonePose pose in blend.Bones) pose.ReadLive();
                blend.HasLive = true;
                if (blend.Root == null || blend.Elapsed >= BlendSeconds)
                {
                    Live.RemoveAt(i);
                    continue;
                }
                // Weight of the captured interaction pose falls from 1 to 0 over the blend.
                float t = PlayableOverlayCore.Ease(blend.Elapsed / BlendSeconds, true);
                foreach (BonePose pose in blend.Bones) pose.WriteBlend(t);
            }
            if (Live.Count == 0)
                ExternalPlayerModelBridge.RefreshRunnerState();
        }

        internal static void Reset()
        {
            Live.Clear();
            lastSteppedFrame = -1;
        }

        private sealed class Blend
        {
            internal Transform Root;
            internal readonly List<BonePose> Bones = new List<BonePose>();
            internal float Elapsed;
            internal bool HasLive;
        }

        private sealed class BonePose
        {
            private readonly Transform bone;
            private readonly Vector3 capturedPosition;
            private readonly Quaternion capturedRotation;
            private Vector3 livePosition;
            private Quaternion liveRotation;

            internal BonePose(Transform bone)
            {
                this.bone = bone;
                capturedPosition = bone.localPosition;
                capturedRotation = bone.localRotation;
            }

            internal void ReadLive()
            {
                if (bone == null) return;
                livePosition = bone.localPosition;
                liveRotation = bone.localRotation;
            }

            internal void WriteLive()
            {
                if (bone == null) return;
                bone.localPosition = livePosition;
                bone.localRotation = liveRotation;
            }

            internal void WriteBlend(float t)
            {
                if (bone == null) return;
                bone.localPosition = Vector3.Lerp(capturedPosition, livePosition, t);
                bone.localRotation = Quaternion.Slerp(capturedRotation, liveRotation, t);
            }
        }
    }
}
