/*
 * Pure maths behind ExternalPlayerModelBridge: value constructors, two-bone IK, swing aiming,
 * forearm twist sharing, shoulder calibration, first-person arm targets and distal finger curls.
 */
using UnityEngine;

namespace NorlaTra.InteractionAnimationApi.CustomSuit
{
    internal static class CustomSuitKinematicsMath
    {
        /// <summary>The off hand bends fully within this distance of the prop and not at all past the fade end.</summary>
        internal const float OffHandFullIkMeters = 0.05f;
        internal const float OffHandIkFadeEndMeters = 0.25f;

        internal static Quaternion Quat(float x, float y, float z, float w) => new Quaternion(x, y, z, w);
        internal static Vector3 Vec3(float x, float y, float z) => new Vector3(x, y, z);

        internal static bool ShouldStabilizeFirstPersonArms(bool enabled, float firstPersonWeight)
            => enabled && firstPersonWeight > 0.001f;

        internal static float ComputeOffHandIkWeight(float distanceToProp, float activeWeight)
        {
            if (float.IsNaN(distanceToProp) || distanceToProp >= OffHandIkFadeEndMeters) return 0f;
            float proximity = Mathf.Clamp01((OffHandIkFadeEndMeters - distanceToProp) / (OffHandIkFadeEndMeters - OffHandFullIkMeters));
            return proximity * Mathf.Clamp01(activeWeight);
        }

        /// <summary>
        /// Offset that makes the custom shoulder keep its bind rotation relative to its spine.003,
        /// whose world rotation is the first-person spine.003 times its own offset.
        /// </summary>
        internal static Quaternion CalibrateFirstPersonShoulderOffset(
            Quaternion firstPersonSpine003Rot,
            Quaternion spine003BaseRot,
            Quaternion firstPersonShoulderRot,
            Quaternion shoulderBaseRot,
            Quaternion shoulderInSpineBindRot)
        {
            Quaternion customShoulderWorld = firstPersonSpine003Rot * spine003BaseRot * shoulderInSpineBindRot;
            Quaternion offset = Quaternion.Normalize(Quaternion.Inverse(firstPersonShoulderRot) * customShoulderWorld);
            return float.IsNaN(offset.w) ? shoulderBaseRot : offset;
        }

        /// <summary>
        /// Law-of-cosines two-bone solve. The reach is clamped to what the two bone lengths allow,
        /// and the elbow bends toward the pole hint. False for zero-length bones or a target on the root.
        /// </summary>
        internal static bool SolveTwoBoneIkPositions(
            Vector3 rootPos,
            Vector3 midPos,
            Vector3 endPos,
            Vector3 targetPos,
            Vector3 poleHint,
            out Vector3 solvedMidPos,
            out Vector3 solvedEndPos)
        {
            solvedMidPos = midPos;
            solvedEndPos = endPos;
            float upper = Vector3.Distance(rootPos, midPos);
            float lower = Vector3.Distance(midPos, endPos);
            Vector3 toTarget = targetPos - rootPos;
            if (upper < 1e-5f || lower < 1e-5f || toTarget.sqrMagnitude < 1e-10f) return false;

            Vector3 dir = toTarget.normalized;
            float reach = Mathf.Clamp(toTarget.magnitude, Mathf.Abs(upper - lower) + 1e-4f, upper + lower - 1e-4f);
            float cosRoot = Mathf.Clamp((upper * upper + reach * reach - lower * lower) / (2f * upper * reach), -1f, 1f);
            float sinRoot = Mathf.Sqrt(1f - cosRoot * cosRoot);

            Vector3 bend = poleHint - Vector3.Dot(poleHint, dir) * dir;
            if (bend.sqrMagnitude < 1e-10f)
            {
                Vector3 currentMid = midPos - rootPos;
                bend = currentMid - Vector3.Dot(currentMid, dir) * dir;
            }
            if (bend.sqrMagnitude < 1e-10f) bend = Vector3.Cross(dir, Mathf.Abs(dir.y) < 0.9f ? Vector3.up : Vector3.right);

            solvedMidPos = rootPos + dir * (upper * cosRoot) + bend.normalized * (upper * sinRoot);
            solvedEndPos = rootPos + dir * reach;
            return true;
        }

        /// <summary>Rotates the bone by the shortest swing that turns fromDirection onto toDirection.</summary>
        internal static Quaternion AimBoneSwing(Quaternion current, Vector3 fromDirection, Vector3 toDirection)
        {
            if (fromDirection.sqrMagnitude < 1e-10f || toDirection.sqrMagnitude < 1e-10f) return current;
            return Quaternion.Normalize(Quaternion.FromToRotation(fromDirection, toDirection) * current);
        }

        /// <summary>Aims the bone's local axis, taken in the given rotation, at the target direction.</summary>
        internal static Quaternion AimBoneSwingFromBase(Quaternion baseRotation, Vector3 localAxis, Vector3 targetDirection)
            => AimBoneSwing(baseRotation, baseRotation * localAxis, targetDirection);

        /// <summary>
        /// Gives the forearm a share of the hand's twist about the forearm-to-hand bind axis: the
        /// hand's rotation beyond its bind pose, in forearm space, is split into swing and twist,
        /// and the share of the twist is applied to the forearm.
        /// </summary>
        internal static Quaternion DistributeForearmTwist(
            Quaternion lowerWorldRot,
            Quaternion handWorldRot,
            Quaternion handInLowerBindRot,
            Vector3 localLowerToHandAxis,
            float share)
        {
            if (localLowerToHandAxis.sqrMagnitude < 1e-10f) return lowerWorldRot;
            Quaternion handBeyondBind = Quaternion.Inverse(lowerWorldRot) * handWorldRot * Quaternion.Inverse(handInLowerBindRot);
            Vector3 axis = localLowerToHandAxis.normalized;
            Vector3 projected = Vector3.Dot(new Vector3(handBeyondBind.x, handBeyondBind.y, handBeyondBind.z), axis) * axis;
            Quaternion twist = new Quaternion(projected.x, projected.y, projected.z, handBeyondBind.w);
            if (twist.x * twist.x + twist.y * twist.y + twist.z * twist.z + twist.w * twist.w < 1e-12f) return lowerWorldRot;
            twist = Quaternion.Normalize(twist);
            return Quaternion.Normalize(lowerWorldRot * Quaternion.Slerp(Quaternion.identity, twist, Mathf.Clamp01(share)));
        }

        /// <summary>Distal finger curl: a share of the intermediate bone's local bend on top of its rest rotation.</summary>
        internal static Quaternion ComputeDistalCurlLocalRotation(Quaternion intermediateLocalRot, Quaternion distalRestLocalRot, float share)
            => Quaternion.Normalize(distalRestLocalRot * Quaternion.Slerp(Quaternion.identity, intermediateLocalRot, Mathf.Clamp01(share)));

        internal readonly struct FirstPersonArmTargets
        {
            internal FirstPersonArmTargets(Vector3 shoulder, Vector3 upperArm, Vector3 elbow, Vector3 hand)
            {
                ShoulderCamPos = shoulder;
                UpperArmCamPos = upperArm;
                ElbowCamPos = elbow;
                HandCamPos = hand;
            }

            internal Vector3 ShoulderCamPos { get; }
            internal Vector3 UpperArmCamPos { get; }
            internal Vector3 ElbowCamPos { get; }
            internal Vector3 HandCamPos { get; }
        }

        /// <summary>
        /// Camera-space joint targets for one view-model arm with its own bone lengths. With the hand
        /// locked, the hand stays on the vanilla hand and the elbow slides along the vanilla forearm;
        /// otherwise the elbow stays and the hand moves along it. The upper arm sits one arm length
        /// from the elbow toward the arm's side of the chest, and the shoulder inward of it.
        /// </summary>
        internal static FirstPersonArmTargets ComputeFirstPersonArmTargets(
            Vector3 handCamPos,
            Vector3 elbowCamPos,
            bool isLeft,
            float forearmLength,
            float armLength,
            bool lockHandToVanilla)
        {
            float side = isLeft ? -1f : 1f;
            Vector3 forearm = elbowCamPos - handCamPos;
            if (forearm.sqrMagnitude < 1e-10f) forearm = new Vector3(side * 0.3f, -1f, -0.3f);
            Vector3 hand = handCamPos;
            Vector3 elbow = hand + forearm.normalized * forearmLength;
            if (!lockHandToVanilla)
            {
                elbow = elbowCamPos;
                hand = elbow - forearm.normalized * forearmLength;
            }

            Vector3 chestAnchor = new Vector3(side * 0.2f, -0.25f, -0.1f);
            Vector3 toAnchor = chestAnchor - elbow;
            Vector3 upperArm = elbow + (toAnchor.sqrMagnitude > 1e-10f ? toAnchor.normalized : Vector3.up) * armLength;
            Vector3 shoulder = upperArm + new Vector3(-side * 0.12f, 0f, 0f);
            return new FirstPersonArmTargets(shoulder, upperArm, elbow, hand);
        }

        internal readonly struct StabilizedFirstPersonArmPose
        {
            internal StabilizedFirstPersonArmPose(Vector3 shoulderPos, Quaternion shoulderRot, Vector3 upperPos, Quaternion upperRot, Quaternion lowerRot, Quaternion handRot)
            {
                ShoulderWorldPos = shoulderPos;
                ShoulderWorldRot = shoulderRot;
                UpperWorldPos = upperPos;
                UpperWorldRot = upperRot;
                LowerWorldRot = lowerRot;
                HandWorldRot = handRot;
            }

            internal Vector3 ShoulderWorldPos { get; }
            internal Quaternion ShoulderWorldRot { get; }
            internal Vector3 UpperWorldPos { get; }
            internal Quaternion UpperWorldRot { get; }
            internal Quaternion LowerWorldRot { get; }
            internal Quaternion HandWorldRot { get; }
        }

        /// <summary>
        /// Blends the current world pose toward the solved one by weight. The solved upper arm is
        /// swung so the bone's current upper-to-lower direction points at the solved elbow, and the
        /// shoulder moves only when the rig has one; the shoulder shifts with the upper arm.
        /// </summary>
        internal static StabilizedFirstPersonArmPose SolveStabilizedFirstPersonArmPose(
            bool hasShoulder,
            Vector3 shoulderPos,
            Quaternion shoulderRot,
            Vector3 upperPos,
            Quaternion upperRot,
            Vector3 lowerPos,
            Quaternion lowerRot,
            Vector3 handPos,
            Quaternion handRot,
            Quaternion solvedUpperRot,
            Quaternion solvedLowerRot,
            Quaternion solvedHandRot,
            Vector3 solvedShoulderPos,
            Vector3 solvedUpperPos,
            Vector3 solvedElbowPos,
            Vector3 solvedHandPos,
            float weight)
        {
            float w = Mathf.Clamp01(weight);
            Vector3 boneInUpper = Quaternion.Inverse(upperRot) * (lowerPos - upperPos);
            Quaternion aimedUpper = AimBoneSwing(solvedUpperRot, solvedUpperRot * boneInUpper, solvedElbowPos - solvedUpperPos);
            Vector3 nextShoulder = hasShoulder ? Vector3.Lerp(shoulderPos, solvedShoulderPos, w) : shoulderPos;
            return new StabilizedFirstPersonArmPose(
                nextShoulder,
                shoulderRot,
                Vector3.Lerp(upperPos, solvedUpperPos, w),
                Quaternion.Slerp(upperRot, aimedUpper, w),
                Quaternion.Slerp(lowerRot, solvedLowerRot, w),
                Quaternion.Slerp(handRot, solvedHandRot, w));
        }
    }
}
