/*
 * Mutable per-session record for one player, holding the owner, the arms and full-body weights,
 * and the props with their attach bones and local pose. Rotation and scale start from components
 * (0, 0, 0, 1) and (1, 1, 1) rather than the all-zero struct defaults.
 */
using GameNetcodeStuff;
using NorlaTra.InteractionAnimationApi.CustomSuit;
using UnityEngine;

namespace NorlaTra.InteractionAnimationApi.Presenters
{
    internal sealed class ActiveCustomSuitSessionState
    {
        internal object Owner;
        internal PlayerControllerB Player;
        internal float FirstPersonArmsWeight;
        internal float FullBodyWeight;
        internal Transform CustomArmsSourceRoot;
        internal GameObject PrimaryProp;
        internal GameObject BodyCopyProp;
        internal Transform VanillaBodyAttachBone;
        internal Transform VanillaArmsAttachBone;
        internal string AttachBonePath;
        internal Vector3 PropLocalPosition;
        internal Quaternion PropLocalRotation = CustomSuitKinematicsMath.Quat(0f, 0f, 0f, 1f);
        internal Vector3 PropBaseLocalScale = CustomSuitKinematicsMath.Vec3(1f, 1f, 1f);
    }
}
