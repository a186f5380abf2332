/*
 * Drives whole interaction sessions through the public API on a one-player round. The runtime pack
 * "p" registered in the constructor supplies four entries: a two-clip upper-body entry, a looping
 * reject-if-busy entry with a 0.2 s resume settle, a looping priority-500 entry that suspends when
 * preempted, and an entry with no clip. The tests start, preempt, suspend, exit and stop sessions.
 * They read the player animator's playable outputs and mixer inputs to see what is being played,
 * and the host's disposal drops any sessions a test leaves behind.
 */
using System;
using System.Linq;
using GameNetcodeStuff;
using NorlaTra.InteractionAnimationApi;
using UnityEngine;
using UnityEngine.Playables;
using Xunit;

public sealed class LifecycleTests : IDisposable
{
    private readonly PluginHost host = new PluginHost();
    private readonly PlayerControllerB player;

    public LifecycleTests()
    {
        player = HostScene.NewRound(1).allPlayerScripts[0];
        LCInteractionAnimationAPI.RegisterRuntimePack(new RuntimeInteractionPackBuilder("p")
            .AddOverlayClips("two", new[] { HostScene.Clip("a", 1f), HostScene.Clip("b", 2f) }, o => o.Mask = InteractionBodyMask.UpperBody)
            .AddOverlayClip("loop", HostScene.Clip("l", 1f), o => { o.Loop = true; o.ResumeSettleSeconds = 0.2f; o.ConflictPolicy = InteractionAnimationConflictPolicy.RejectIfBusy; })
            .AddOverlayClip("ranked", HostScene.Clip("r", 1f), o => { o.Loop = true; o.Priority = (InteractionAnimationPriority)500; o.SuspendWhenPreempted = true; })
            .AddOverlayClip("empty", null)
            .Build());
    }

    public void Dispose() => host.Dispose();

    private InteractionAnimationRequest Request(string id, int priority = 100, bool suspend = false,
        InteractionAnimationConflictPolicy policy = InteractionAnimationConflictPolicy.PreemptByPriority)
        => new InteractionAnimationRequest { Player = player, PackId = "p", InteractionId = id, Priority = (InteractionAnimationPriority)priority, SuspendWhenPreempted = suspend, ConflictPolicy = policy };

    private InteractionAnimationHandle Start(InteractionAnimationRequest request)
    {
        Assert.True(LCInteractionAnimationAPI.TryStartInteraction(request, out var handle, out string reason), reason);
        return handle;
    }

    /// <summary>
    /// Reads the mixer through the animator's playable output; Single throws unless there is
    /// exactly one output, so this is only usable while one session is shown.
    /// </summary>
    private Playable Mixer => player.playerBodyAnimator.PlayableOutputs.Single().GetSourcePlayable();

    [Fact]
    public void Start_plays_the_entry_and_frames_advance_its_clips_until_the_natural_end()
    {
        var handle = Start(Request("two"));
        HostScene.Frames(3);
        // The mixer holds three inputs for this two-clip entry, and three frames bring the clip on
        // input 2 to 0.3 s.
        Assert.Equal(3, Mixer.GetInputCount());
        Assert.Equal(0.3, Mixer.GetInput(2).GetTime(), 3);
        Assert.True(Mixer.GetInputWeight(1) > 0.9f);
        // Twenty more frames run past the end of the longer 2 s clip, so the session ends on its
        // own and its playable output is removed.
        HostScene.Frames(20);
        Assert.False(LCInteractionAnimationAPI.IsInteractionActive(handle));
        Assert.Empty(player.playerBodyAnimator.PlayableOutputs);
    }

    [Fact]
    public void A_pack_registers_and_a_second_pack_under_its_id_replaces_it()
    {
        Assert.True(LCInteractionAnimationAPI.RegisterRuntimePack(new RuntimeInteractionPackBuilder("q").AddOverlayClip("first", HostScene.Clip("f", 1f)).Build()));
        Start(new InteractionAnimationRequest { Player = player, PackId = "q", InteractionId = "first" });
        // Registering under an existing id replaces the whole pack, so its entry "first" is no
        // longer found even though a session from the old pack was started.
        Assert.True(LCInteractionAnimationAPI.RegisterRuntimePack(new RuntimeInteractionPackBuilder("q").AddOverlayClip("second", HostScene.Clip("s", 1f)).Build()));
        LCInteractionAnimationAPI.TryStartInteraction(new InteractionAnimationRequest { Player = player, PackId = "q", InteractionId = "first" }, out _, out string reason);
        Assert.Equal("unknown_interaction", reason);
        // A null pack and a pack whose id is only whitespace are both refused.
        Assert.False(LCInteractionAnimationAPI.RegisterRuntimePack(null));
        Assert.False(LCInteractionAnimationAPI.RegisterRuntimePack(new RuntimeInteractionPackBuilder(" ").Build()));
    }

    [Fact]
    public void Failed_starts_give_their_reason()
    {
        string Reason(InteractionAnimationRequest r) { LCInteractionAnimationAPI.TryStartInteraction(r, out _, out string reason); return reason; }
        // Reasons are checked one missing piece at a time: request, player, pack and entry, then
        // an entry whose clip is null, which fails on start with a presenter reason and leaves no
        // output.
        Assert.Equal("missing_request", Reason(null));
        Assert.Equal("missing_player", Reason(new InteractionAnimationRequest { PackId = "p", InteractionId = "two" }));
        Assert.Equal("unknown_pack", Reason(new InteractionAnimationRequest { Player = player, PackId = "x", InteractionId = "two" }));
        Assert.Equal("unknown_interaction", Reason(Request("nope")));
        Assert.Equal("playable_overlay.clips_missing", Reason(Request("empty")));
        Assert.Empty(player.playerBodyAnimator.PlayableOutputs);
    }

    [Fact]
    public void Conflicts_reject_when_busy_or_not_higher_and_preempt_lower_priority()
    {
        var first = Start(Request("loop"));
        // A RejectIfBusy request is refused while the loop runs however high its priority, and a
        // PreemptByPriority request at 100 is refused as not higher than the running session.
        Assert.False(LCInteractionAnimationAPI.TryStartInteraction(Request("two", 300, policy: InteractionAnimationConflictPolicy.RejectIfBusy), out _, out string reason));
        Assert.Equal("conflict.player_busy", reason);
        Assert.False(LCInteractionAnimationAPI.TryStartInteraction(Request("two", 100), out _, out reason));
        Assert.Equal("conflict.priority_not_higher", reason);
        Assert.Single(player.playerBodyAnimator.PlayableOutputs);
        // At 300 the request preempts the loop, and the single output shows the old session was
        // replaced rather than layered.
        Start(Request("two", 300));
        Assert.False(LCInteractionAnimationAPI.IsInteractionActive(first));
        Assert.Single(player.playerBodyAnimator.PlayableOutputs);

        // Policy, priority and suspend flag left at default in the request come from the entry.
        Assert.False(LCInteractionAnimationAPI.TryStartInteraction(Request("loop", 900), out _, out reason));
        Assert.Equal("conflict.player_busy", reason);
        // Requested at 100, this takes the entry's priority 500 and suspend flag, so the later
        // request at 600 preempts it but leaves it active as a suspended session.
        var ranked = Start(Request("ranked"));
        Start(Request("two", 600));
        Assert.True(LCInteractionAnimationAPI.IsInteractionActive(ranked));
    }

    [Fact]
    public void Suspended_session_resumes_after_settle_once_the_player_is_free()
    {
        // The loop entry's 0.2 s ResumeSettleSeconds delays its return after the preempting
        // session ends.
        var idle = Start(Request("loop", suspend: true));
        var wave = Start(Request("two", 300));
        Assert.True(LCInteractionAnimationAPI.IsInteractionActive(idle));
        // A suspended session refuses playback speed changes until it has resumed.
        Assert.False(LCInteractionAnimationAPI.TrySetPlaybackSpeed(idle, 2f));
        LCInteractionAnimationAPI.TryStopInteraction(wave, InteractionAnimationStopReason.Requested);
        HostScene.Frames(1);
        // One frame after the stop nothing is shown because the settle time has not passed; two
        // more frames let it pass and the loop's output returns.
        Assert.Empty(player.playerBodyAnimator.PlayableOutputs);
        HostScene.Frames(2);
        Assert.Single(player.playerBodyAnimator.PlayableOutputs);
        Assert.True(LCInteractionAnimationAPI.TrySetPlaybackSpeed(idle, 2f));
    }

    [Fact]
    public void Begin_exit_stops_the_session_after_the_returned_wait()
    {
        var handle = Start(Request("loop"));
        HostScene.Frames(2);
        // The session does not end at once: it is still active after the first frame and gone
        // after the second.
        Assert.True(LCInteractionAnimationAPI.TryBeginInteractionExit(handle, out _));
        HostScene.Frames(1);
        Assert.True(LCInteractionAnimationAPI.IsInteractionActive(handle));
        HostScene.Frames(1);
        Assert.False(LCInteractionAnimationAPI.IsInteractionActive(handle));
        // Once the session has ended, its handle is unknown to the API.
        Assert.False(LCInteractionAnimationAPI.TryBeginInteractionExit(handle, out string reason));
        Assert.Equal("unknown_handle", reason);
    }

    [Fact]
    public void Stop_restores_the_player_and_a_second_stop_returns_false()
    {
        var handle = Start(Request("loop"));
        Assert.True(LCInteractionAnimationAPI.TryStopInteraction(handle, InteractionAnimationStopReason.Requested));
        // Stopping removes the playable output in the same call, without waiting for a frame.
        Assert.Empty(player.playerBodyAnimator.PlayableOutputs);
        Assert.False(LCInteractionAnimationAPI.TryStopInteraction(handle, InteractionAnimationStopReason.Requested));
        // The Empty handle is refused like a handle that was already stopped.
        Assert.False(LCInteractionAnimationAPI.TryStopInteraction(InteractionAnimationHandle.Empty, InteractionAnimationStopReason.Requested));
    }

    [Fact]
    public void Controls_reach_the_running_presenter()
    {
        var handle = Start(Request("two"));
        Assert.True(LCInteractionAnimationAPI.TrySetPlaybackSpeed(handle, 2f));
        // clipTime sets a manual clip time and OverlayWeight a layer weight; an unknown name is
        // refused, and so is a clip-time call typed as Bool.
        Assert.True(LCInteractionAnimationAPI.TrySetAnimatorParameter(handle, "clipTime", AnimatorControllerParameterType.Float, 0.7f));
        Assert.True(LCInteractionAnimationAPI.TrySetAnimatorParameter(handle, "OverlayWeight", AnimatorControllerParameterType.Float, 0.5f));
        Assert.False(LCInteractionAnimationAPI.TrySetAnimatorParameter(handle, "Other", AnimatorControllerParameterType.Float, 1f));
        Assert.False(LCInteractionAnimationAPI.TrySetAnimatorParameter(handle, "ClipTime", AnimatorControllerParameterType.Bool, 1f));
        HostScene.Frames(3);
        // Three frames later the manual time 0.7 still holds on input 1, input 2 plays at speed 2,
        // and input 1 carries weight 0.5.
        Assert.Equal(0.7, Mixer.GetInput(1).GetTime(), 3);
        Assert.Equal(2.0, Mixer.GetInput(2).GetSpeed());
        Assert.Equal(0.5f, Mixer.GetInputWeight(1), 3);
        // An entry with no prop and no viewmodel still reports success, with both transforms null.
        Assert.True(LCInteractionAnimationAPI.TryGetPresentationTransforms(handle, out Transform prop, out _, out Transform viewmodel));
        Assert.Null(prop);
        Assert.Null(viewmodel);
    }

    [Fact]
    public void Post_animation_callbacks_run_with_viewer_and_weight_only_while_registered()
    {
        var handle = Start(Request("loop"));
        var runner = UnityEngine.Object.FindObjectOfType(typeof(NorlaTra.InteractionAnimationApi.Presenters.PostAnimationCallbackRunner)) as Behaviour;
        // The shared callback runner is enabled only while a callback is registered, and it is
        // disabled again when its session stops.
        Assert.False(runner.enabled);
        var calls = new System.Collections.Generic.List<(InteractionAnimationViewer, float)>();
        Assert.True(LCInteractionAnimationAPI.RegisterPostAnimationCallback(handle, (viewer, weight) => calls.Add((viewer, weight))));
        Assert.True(runner.enabled);
        HostScene.Frames(2);
        // The callback runs once per frame; the round's only player is seen in first person, and
        // the weight is already above zero.
        Assert.Equal(2, calls.Count);
        Assert.Equal(InteractionAnimationViewer.LocalFirstPerson, calls[1].Item1);
        Assert.True(calls[1].Item2 > 0f);
        LCInteractionAnimationAPI.TryStopInteraction(handle, InteractionAnimationStopReason.Requested);
        Assert.False(runner.enabled);
        HostScene.Frames(1);
        // No call arrives after the stop.
        Assert.Equal(2, calls.Count);
    }
}
