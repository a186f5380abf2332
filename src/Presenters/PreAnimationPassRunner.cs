/*
 * Runs LegBindPoseNormalizer's pending work twice per cycle, late in execution order: once after
 * physics in FixedUpdate, passing true, and once in Update, passing false.
 */
using UnityEngine;

namespace NorlaTra.InteractionAnimationApi.Presenters
{
    /// <summary>
    /// Runs pending work after physics in FixedUpdate and again in Update, late in the
    /// script-execution order.
    /// </summary>
    [DefaultExecutionOrder(32000)]
    internal sealed class PreAnimationPassRunner : MonoBehaviour
    {
        private void FixedUpdate()
        {
            LegBindPoseNormalizer.RunPending(true);
        }

        private void Update()
        {
            LegBindPoseNormalizer.RunPending(false);
        }
    }
}
