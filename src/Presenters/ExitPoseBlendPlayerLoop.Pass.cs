namespace NorlaTra.InteractionAnimationApi.Presenters
{
    internal static partial class ExitPoseBlendPlayerLoop
    {
        /// <summary>Marks the player-loop system that runs ExitPoseBlend.BeforeAnimationPass.</summary>
        internal struct ExitPoseBlendBeforeAnimationPass
        {
        }
    }
}
