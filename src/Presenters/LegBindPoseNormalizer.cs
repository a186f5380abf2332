/*
 * Puts the body's leg bones back at the local positions they had when an interaction started,
 * since an interaction clip may have moved them and the vanilla animation only writes rotations.
 * Capture records them at start, Queue marks them pending at stop, and RunPending writes them
 * after physics and again in Update; the Update pass clears the queue.
 */
using System.Collections.Generic;
using UnityEngine;

namespace NorlaTra.InteractionAnimationApi.Presenters
{
    internal static class LegBindPoseNormalizer
    {
        private static readonly string[] LegBoneNames = { "thigh.L", "shin.L", "foot.L", "toe.L", "thigh.R", "shin.R", "foot.R", "toe.R" };
        private static readonly Dictionary<Transform, List<(Transform Bone, Vector3 LocalPosition)>> Captured = new();
        private static readonly List<(Transform Bone, Vector3 LocalPosition)> Pending = new();

        internal static int PendingCount => Pending.Count;

        internal static void Capture(Transform bodyRoot)
        {
            if (bodyRoot == null) return;
            var bones = new List<(Transform, Vector3)>();
            foreach (Transform bone in bodyRoot.GetComponentsInChildren<Transform>(true))
                if (System.Array.IndexOf(LegBoneNames, bone.name) >= 0) bones.Add((bone, bone.localPosition));
            Captured[bodyRoot] = bones;
        }

        internal static void Queue(Transform bodyRoot)
        {
            if (bodyRoot != null && Captured.TryGetValue(bodyRoot, out var bones))
            {
                Captured.Remove(bodyRoot);
                Pending.AddRange(bones);
            }
        }

        internal static void RunPending(bool afterPhysics)
        {
            for (int i = 0; i < Pending.Count; i++)
                if (Pending[i].Bone != null) Pending[i].Bone.localPosition = Pending[i].LocalPosition;
            if (!afterPhysics) Pending.Clear();
        }

        internal static void Reset()
        {
            Captured.Clear();
            Pending.Clear();
        }
    }
}
