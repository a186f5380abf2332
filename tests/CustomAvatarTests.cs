/*
 * Drives a replacement avatar worn by the second player of a two-player round through the
 * interaction API and the custom-suit maths. Each test gets a new host, a replacement body on that
 * player and a runtime pack "c" holding one looping overlay clip "pose". The helpers start and
 * stop that interaction. The tests check the sync runner's enabled state and the bridge's session
 * count through a stop and its exit blend, finger syncing, and the arm's bind pose after a
 * session. The rest test the pure IK, twist and weight functions. Dispose resets the static
 * compatibility flag and disposes the host.
 */
using System;
using GameNetcodeStuff;
using NorlaTra.InteractionAnimationApi;
using NorlaTra.InteractionAnimationApi.CustomSuit;
using NorlaTra.InteractionAnimationApi.Presenters;
using UnityEngine;
using Xunit;

public sealed class CustomAvatarTests : IDisposable
{
    private readonly PluginHost host = new PluginHost();
    /// <summary>
    /// Field initializers run in the order written, so the host exists before the round is made and
    /// before the runner is looked up.
    /// </summary>
    private readonly PlayerControllerB wearer = HostScene.NewRound(2).allPlayerScripts[1];
    private readonly ModelReplacement.BodyReplacementBase replacement;
    /// <summary>
    /// FindObjectOfType skips components on inactive objects but returns disabled ones, which is
    /// why this finds the runner while it is still off.
    /// </summary>
    private readonly Behaviour runner = (Behaviour)UnityEngine.Object.FindObjectOfType(typeof(ExternalModelSyncRunner));
    private readonly Animator avatar;

    public CustomAvatarTests()
    {
        replacement = HostScene.WearReplacementBody(wearer);
        avatar = replacement.replacementModel.GetComponent<Animator>();
        LCInteractionAnimationAPI.RegisterRuntimePack(new RuntimeInteractionPackBuilder("c")
            .AddOverlayClip("pose", HostScene.Clip("pose", 1f), o => o.Loop = true).Build());
    }

    public void Dispose()
    {
        CustomSuitSettings.EnableCompatibility = true;
        host.Dispose();
    }

    private InteractionAnimationHandle Start()
    {
        // The failure reason from the API becomes the assertion message, so a refused start shows
        // why it was refused.
        Assert.True(LCInteractionAnimationAPI.TryStartInteraction(
            new InteractionAnimationRequest { Player = wearer, PackId = "c", InteractionId = "pose" }, out var handle, out string reason), reason);
        return handle;
    }

    private static void Stop(InteractionAnimationHandle handle) => LCInteractionAnimationAPI.TryStopInteraction(handle, InteractionAnimationStopReason.Requested);

    [Fact]
    public void A_running_session_registers_and_keeps_the_sync_runner_on_until_its_exit_blend_ends()
    {
        Assert.False(runner.enabled);
        var handle = Start();
        Assert.Equal(1, ExternalPlayerModelBridge.ActiveSessionCount);
        Assert.True(runner.enabled);
        Stop(handle);
        Assert.Equal(0, ExternalPlayerModelBridge.ActiveSessionCount);
        // After a stop the session count is already zero, but the runner stays enabled while the
        // exit pose blend runs; four frames are enough for both counts to reach zero and the
        // runner to turn itself off.
        Assert.True(runner.enabled);
        HostScene.Frames(4);
        Assert.Equal((0, 0), (ExternalPlayerModelBridge.ActiveSessionCount, ExitPoseBlend.LiveCount));
        Assert.False(runner.enabled);

        // With compatibility off the interaction still starts, but the bridge registers no session
        // and never enables the runner.
        CustomSuitSettings.EnableCompatibility = false;
        Start();
        Assert.Equal(0, ExternalPlayerModelBridge.ActiveSessionCount);
        Assert.False(runner.enabled);
    }

    [Fact]
    public void SyncAllActivePlayers_gives_the_avatar_fingers_the_vanilla_rotation_times_their_offset()
    {
        // Clearing the provider's updater means it cannot pose the bones, so any avatar rotation
        // checked below comes from SyncAllActivePlayers.
        replacement.avatar = null;
        Transform vanillaThumb = wearer.playerBodyAnimator.transform.Find("spine/spine.001/spine.002/spine.003/shoulder.R/arm.R_upper/arm.R_lower/hand.R/finger1.R");
        Transform avatarThumb = avatar.GetBoneTransform(HumanBodyBones.RightThumbProximal);
        Transform avatarArm = avatar.GetBoneTransform(HumanBodyBones.RightUpperArm);
        Start();
        vanillaThumb.localRotation = Quaternion.Euler(0f, 30f, 0f);
        ExternalPlayerModelBridge.SyncAllActivePlayers();
        // The avatar thumb must equal the vanilla finger's world rotation times a 90° turn about
        // z. The upper arm must stay at identity, which shows the sync left that bone alone.
        Assert.True(Quaternion.Angle(vanillaThumb.rotation * Quaternion.Euler(0f, 0f, 90f), avatarThumb.rotation) < 0.01f);
        Assert.True(Quaternion.Angle(Quaternion.identity, avatarArm.rotation) < 0.01f);
    }

    [Fact]
    public void Session_end_puts_the_avatar_arm_chain_back_at_its_bind_local_positions()
    {
        Transform hand = avatar.GetBoneTransform(HumanBodyBones.RightHand);
        Vector3 bind = hand.localPosition;
        var handle = Start();
        HostScene.Frames(1);
        // The hand is moved 0.05 up after a frame has run; the stop must bring it back to the
        // exact bind value, since Assert.Equal compares Vector3 with no tolerance.
        hand.localPosition += new Vector3(0f, 0.05f, 0f);
        Stop(handle);
        Assert.Equal(bind, hand.localPosition);
    }

    [Fact]
    public void Two_bone_ik_reaches_the_target_with_the_elbow_toward_the_pole_and_clamps_out_of_reach()
    {
        // Root (0,0,0), mid (0,1,0) and end (0,2,0) give two bones of length 1, and the target
        // (1,1,0) is √2 away, which is in reach. The elbow must then lie on the circle around
        // (0.5,0.5,0) with radius about 0.707, and the +z pole picks (0.5,0.5,0.707), so z > 0.5.
        Assert.True(CustomSuitKinematicsMath.SolveTwoBoneIkPositions(Vector3.zero, new Vector3(0f, 1f, 0f), new Vector3(0f, 2f, 0f),
            new Vector3(1f, 1f, 0f), new Vector3(0f, 0f, 1f), out Vector3 mid, out Vector3 end));
        Assert.True(Vector3.Distance(new Vector3(1f, 1f, 0f), end) < 1e-3f);
        Assert.Equal(1f, mid.magnitude, 3);
        Assert.Equal(1f, Vector3.Distance(mid, end), 3);
        Assert.True(mid.z > 0.5f);

        // A target 5 away along x is past the reach of 2, so the end is clamped to x = 2. Root
        // equal to mid is a zero-length upper bone, and the solver returns false.
        Assert.True(CustomSuitKinematicsMath.SolveTwoBoneIkPositions(Vector3.zero, new Vector3(0f, 1f, 0f), new Vector3(0f, 2f, 0f),
            new Vector3(5f, 0f, 0f), Vector3.up, out _, out end));
        Assert.Equal(2f, end.x, 2);
        Assert.False(CustomSuitKinematicsMath.SolveTwoBoneIkPositions(Vector3.zero, Vector3.zero, Vector3.up, Vector3.right, Vector3.up, out _, out _));
    }

    [Fact]
    public void Forearm_takes_its_share_of_the_hand_twist_but_none_of_its_swing()
    {
        // A 90° hand turn about the twist axis x with share 0.5 gives the forearm 45°. A 60° turn
        // about y is pure swing, so the forearm stays at identity.
        Quaternion twisted = CustomSuitKinematicsMath.DistributeForearmTwist(Quaternion.identity, Quaternion.Euler(90f, 0f, 0f), Quaternion.identity, Vector3.right, 0.5f);
        Assert.True(Quaternion.Angle(Quaternion.Euler(45f, 0f, 0f), twisted) < 0.01f);
        Quaternion swung = CustomSuitKinematicsMath.DistributeForearmTwist(Quaternion.identity, Quaternion.Euler(0f, 60f, 0f), Quaternion.identity, Vector3.right, 0.5f);
        Assert.True(Quaternion.Angle(Quaternion.identity, swung) < 0.01f);
    }

    [Fact]
    public void Off_hand_ik_is_full_near_the_prop_fades_and_is_off_past_the_fade_end()
    {
        // At 0.02 the full given weight 0.8 is returned, at 0.15 half of 1, and at 0.3 nothing.
        Assert.Equal(0.8f, CustomSuitKinematicsMath.ComputeOffHandIkWeight(0.02f, 0.8f), 4);
        Assert.Equal(0.5f, CustomSuitKinematicsMath.ComputeOffHandIkWeight(0.15f, 1f), 4);
        Assert.Equal(0f, CustomSuitKinematicsMath.ComputeOffHandIkWeight(0.3f, 1f));
    }
}
