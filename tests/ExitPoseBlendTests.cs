/*
 * Checks the pose blend that runs after an interaction stops. A test component holds the right
 * upper arm at a vanilla pose. A looping overlay is started, and the test writes its own arm
 * rotation and shin offset before stopping it. The tests then check that the arm eases from that
 * written pose back to the vanilla one over several frames, after which the blend ends. The static
 * SmoothBlending switch chooses between that eased return and an instant one.
 */
using System;
using GameNetcodeStuff;
using NorlaTra.InteractionAnimationApi;
using NorlaTra.InteractionAnimationApi.Presenters;
using UnityEngine;
using Xunit;

public sealed class ExitPoseBlendTests : IDisposable
{
    private readonly PluginHost host = new PluginHost();
    private readonly PlayerControllerB player = HostScene.NewRound(1).allPlayerScripts[0];
    private readonly Transform arm;
    private readonly Transform shin;
    private readonly Quaternion vanillaPose = Quaternion.Euler(0f, 0f, 10f);
    private readonly Quaternion interactionPose = Quaternion.Euler(80f, 0f, 0f);

    public ExitPoseBlendTests()
    {
        Transform body = player.playerBodyAnimator.transform;
        arm = body.Find("spine/spine.001/spine.002/spine.003/shoulder.R/arm.R_upper");
        shin = body.Find("spine/thigh.L/shin.L");
        var vanilla = player.gameObject.AddComponent<VanillaAnimation>();
        (vanilla.Body, vanilla.Bone, vanilla.Pose) = (player.playerBodyAnimator, arm, vanillaPose);
        LCInteractionAnimationAPI.RegisterRuntimePack(new RuntimeInteractionPackBuilder("b")
            .AddOverlayClip("idle", HostScene.Clip("idle", 1f), o => o.Loop = true).Build());
    }

    public void Dispose()
    {
        // SmoothBlending is static and one test turns it off, so it is set back here before the
        // next test runs.
        BlendingSettings.SmoothBlending = true;
        host.Dispose();
    }

    private void PlayAndStop()
    {
        Assert.True(LCInteractionAnimationAPI.TryStartInteraction(
            new InteractionAnimationRequest { Player = player, PackId = "b", InteractionId = "idle" }, out var handle, out string reason), reason);
        HostScene.Frames(2);
        // The arm rotation and shin offset written here are the pose the blend must start from
        // when the stop follows.
        arm.localRotation = interactionPose;
        shin.localPosition = new Vector3(0f, 0.4f, 0f);
        LCInteractionAnimationAPI.TryStopInteraction(handle, InteractionAnimationStopReason.Requested);
    }

    [Fact]
    public void Stopped_pose_blends_into_the_live_vanilla_pose_and_ends()
    {
        PlayAndStop();
        Assert.Equal(1, ExitPoseBlend.LiveCount);
        HostScene.Frames(3, 0.05f);
        float fromInteraction = Quaternion.Angle(arm.localRotation, interactionPose);
        float fromVanilla = Quaternion.Angle(arm.localRotation, vanillaPose);
        // After 0.15 s the arm must be more than a degree from both poses, which shows it lies
        // between them rather than having snapped.
        Assert.True(fromInteraction > 1f && fromVanilla > 1f, $"{fromInteraction} / {fromVanilla}");
        HostScene.Frames(4, 0.05f);
        Assert.Equal(0, ExitPoseBlend.LiveCount);
        Assert.True(Quaternion.Angle(arm.localRotation, vanillaPose) < 0.01f);
        // By 0.35 s the shin is back at y 0.1, from the 0.4 written before the stop.
        Assert.Equal(0.1f, shin.localPosition.y, 4);
    }

    [Fact]
    public void With_smooth_blending_off_the_body_is_back_at_once()
    {
        BlendingSettings.SmoothBlending = false;
        PlayAndStop();
        Assert.Equal(0, ExitPoseBlend.LiveCount);
        HostScene.Frames(1, 0.05f);
        Assert.True(Quaternion.Angle(arm.localRotation, vanillaPose) < 0.01f);
    }
}
