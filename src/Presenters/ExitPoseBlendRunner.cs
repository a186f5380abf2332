/*
 * Each LateUpdate advances every exit-pose blend by frame count and delta, and order -31000 makes
 * it run early.
 */
using UnityEngine;

namespace NorlaTra.InteractionAnimationApi.Presenters
{
    [DefaultExecutionOrder(-31000)]
    internal sealed class ExitPoseBlendRunner : MonoBehaviour
    {
        private void LateUpdate()
        {
            ExitPoseBlend.StepAll(Time.frameCount, Time.deltaTime);
        }
    }
}
