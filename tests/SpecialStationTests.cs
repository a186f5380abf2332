/*
 * Checks the special-station options of an overlay entry on a one-player round. Start registers a
 * looping "work" entry with the test's options and starts it. The frames that follow pull the body
 * to an anchor at (12, 5, 3), hide the held item and zero a look rig, attach and release a prop,
 * and show a body copy only to suitable cameras. Each call to Start re-registers pack "s", so only
 * the latest options are used.
 */
using System;
using System.Collections.Generic;
using GameNetcodeStuff;
using NorlaTra.InteractionAnimationApi;
using UnityEngine;
using UnityEngine.Rendering;
using Xunit;

public sealed class SpecialStationTests : IDisposable
{
    private readonly PluginHost host = new PluginHost();
    private readonly PlayerControllerB player = HostScene.NewRound(1).allPlayerScripts[0];
    private readonly Transform anchor = new GameObject("Anchor").transform;

    public SpecialStationTests() { anchor.position = new Vector3(12f, 5f, 3f); }

    public void Dispose() => host.Dispose();

    private InteractionAnimationHandle Start(Action<PlayClipOptions> configure)
    {
        LCInteractionAnimationAPI.RegisterRuntimePack(new RuntimeInteractionPackBuilder("s")
            .AddOverlayClip("work", HostScene.Clip("work", 1f), o => { o.Loop = true; configure(o); }).Build());
        Assert.True(LCInteractionAnimationAPI.TryStartInteraction(
            new InteractionAnimationRequest { Player = player, PackId = "s", InteractionId = "work" }, out var handle, out string reason), reason);
        return handle;
    }

    private static GameObject PropPrefab()
    {
        var prefab = new GameObject("Prop");
        // The mesh renderer sits on a child of the prop, which is where the body-copy test looks
        // for it with GetComponentInChildren.
        new GameObject("Mesh").AddComponent<MeshRenderer>().transform.SetParent(prefab.transform, false);
        return prefab;
    }

    [Fact]
    public void Body_is_pulled_to_the_anchor_at_its_grounded_height_in_world_or_parent_space()
    {
        player.transform.position = new Vector3(0f, 1f, 0f);
        var handle = Start(o => o.SpecialStation = new SpecialStationOptions { AnchorTransform = anchor });
        HostScene.Frames(1, 0.02f);
        // After one 0.02 s frame the body is only partway from x 0 to 12; twenty more frames bring
        // it to (12, 1, 3), keeping its own height of 1 rather than the anchor's 5.
        Assert.InRange(player.transform.position.x, 4f, 6f);
        HostScene.Frames(20, 0.02f);
        Assert.True(Vector3.Distance(new Vector3(12f, 1f, 3f), player.transform.position) < 0.001f);
        LCInteractionAnimationAPI.TryStopInteraction(handle, InteractionAnimationStopReason.Requested);

        var ship = new GameObject("Ship").transform;
        ship.position = new Vector3(10f, 2f, 0f);
        // Parented under a ship at (10, 2, 0), the target is taken in the parent's space: local x
        // is 12 − 10 = 2 and z is 3, with the local height of 0.2 kept.
        player.transform.SetParent(ship, false);
        player.transform.localPosition = new Vector3(0f, 0.2f, 0f);
        Start(o => o.SpecialStation = new SpecialStationOptions { AnchorTransform = anchor });
        HostScene.Frames(20, 0.02f);
        Assert.Equal(2f, player.transform.localPosition.x, 3);
        Assert.Equal(0.2f, player.transform.localPosition.y, 3);
        Assert.Equal(3f, player.transform.localPosition.z, 3);
    }

    [Fact]
    public void Stop_puts_back_look_rigs_held_item_and_arms_flag()
    {
        var held = new GameObject("Held").AddComponent<GrabbableObject>();
        var mesh = held.gameObject.AddComponent<MeshRenderer>();
        player.currentlyHeldObjectServer = held;
        var handle = Start(o => o.SpecialStation = new SpecialStationOptions { AnchorTransform = anchor });
        HostScene.Frames(3);
        // While the session runs, the held item's mesh is hidden, the arms flag is off and the
        // first look rig's weight is 0.
        Assert.False(mesh.enabled);
        Assert.False(player.localArmsMatchCamera);
        Assert.Equal(0f, player.cameraLookRig1.weight);
        LCInteractionAnimationAPI.TryStopInteraction(handle, InteractionAnimationStopReason.Requested);
        // Stop restores these in the same call, with rig weights of 0.45 and 1.
        Assert.True(mesh.enabled);
        Assert.True(player.localArmsMatchCamera);
        Assert.Equal(0.45f, player.cameraLookRig1.weight);
        Assert.Equal(1f, player.cameraLookRig2.weight);
    }

    [Fact]
    public void Prop_sits_under_its_bone_and_is_released_on_the_first_tick_past_release_seconds()
    {
        var handle = Start(o =>
        {
            o.PropPrefab = PropPrefab();
            o.PropAttachBonePath = "spine/spine.001/spine.002/spine.003/shoulder.R/arm.R_upper/arm.R_lower/hand.R";
            o.PropLocalPosition = new Vector3(0f, 0.1f, 0f);
            o.PropReleaseSeconds = 0.35f;
        });
        LCInteractionAnimationAPI.TryGetPresentationTransforms(handle, out Transform prop, out _, out _);
        // The prop is parented to the hand bone at once, at the local position given.
        Assert.Equal("hand.R", prop.parent.name);
        Assert.Equal(new Vector3(0f, 0.1f, 0f), prop.localPosition);
        HostScene.Frames(3);
        // Unity's overloaded == treats a destroyed object as null: three frames keep the prop, the
        // fourth releases it, and the session goes on.
        Assert.True(prop != null);
        HostScene.Frames(1);
        Assert.True(prop == null);
        Assert.True(LCInteractionAnimationAPI.IsInteractionActive(handle));
    }

    [Fact]
    public void Body_copy_draws_only_for_world_cameras_that_see_the_body()
    {
        var world = new GameObject("World").AddComponent<Camera>();
        player.thisPlayerModel.shadowCastingMode = ShadowCastingMode.On;
        var handle = Start(o => { o.PropPrefab = PropPrefab(); o.PropAttachBonePath = "spine/spine.001/spine.002/spine.003/shoulder.R/arm.R_upper/arm.R_lower/hand.R"; o.PropLocalBodyCopy = true; });
        LCInteractionAnimationAPI.TryGetPresentationTransforms(handle, out _, out Transform copy, out _);
        var copyRenderer = copy.GetComponentInChildren<MeshRenderer>(true);
        var drawn = new Dictionary<Camera, bool>();
        // Records, for each camera about to render, whether the copy's renderer is left on.
        Action<ScriptableRenderContext, Camera> record = (_, camera) => drawn[camera] = !copyRenderer.forceRenderingOff;
        RenderPipelineManager.beginCameraRendering += record;
        try
        {
            HostScene.Frames(1);
            // The gameplay camera does not draw the copy; a world camera does until its culling
            // mask leaves out the player model's layer or the model only casts shadows.
            Assert.False(drawn[player.gameplayCamera]);
            Assert.True(drawn[world]);
            world.cullingMask = ~(1 << player.thisPlayerModel.gameObject.layer);
            HostScene.Frames(1);
            Assert.False(drawn[world]);
            world.cullingMask = ~0;
            player.thisPlayerModel.shadowCastingMode = ShadowCastingMode.ShadowsOnly;
            HostScene.Frames(1);
            Assert.False(drawn[world]);
        }
        finally { RenderPipelineManager.beginCameraRendering -= record; }
    }
}
