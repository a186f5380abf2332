/*
 * Steps the overlay timing core directly with fixed deltas, with no player or animator, to check
 * fade weights, looping, exits, layer weights and input checks. The Core helper fixes two 0.2 s
 * values, which the first tests show are the fade-in and fade-out lengths. It adds a second layer
 * only when an exit clip index is passed.
 */
using NorlaTra.InteractionAnimationApi.Presenters;
using Xunit;

public class PlayableOverlayCoreTests
{
    private static PlayableOverlayCore Core(float duration = 1f, bool loop = false, bool smooth = false, float[] weights = null, int exitIndex = -1, float exitLength = 0f)
        => new PlayableOverlayCore(exitIndex >= 0 ? 2 : 1, duration, loop, 0.2f, 0.2f, 1f, smooth, weights, exitIndex, exitLength, 0.1f, 0.1f);

    [Fact]
    public void Fades_in_and_out_before_the_duration_ends_and_ease_follows_the_setting()
    {
        var core = Core();
        Assert.Equal(0f, core.SessionWeight);
        core.Step(0.1f);
        // Worked: 0.1 s into a 0.2 s fade-in gives 0.5, and at 0.7 s the weight is full. At 0.9 s
        // the fade-out ending at the 1 s duration is halfway, and at 1.0 s the core is finished.
        Assert.Equal(0.5f, core.SessionWeight, 3);
        core.Step(0.6f);
        Assert.Equal(1f, core.SessionWeight, 3);
        core.Step(0.2f);
        Assert.Equal(0.5f, core.SessionWeight, 3);
        Assert.False(core.IsFinished);
        core.Step(0.1f);
        Assert.True(core.IsFinished);
        Assert.Equal(0.25f, PlayableOverlayCore.Ease(0.25f, false));
        // With easing on, 0.25 maps to 0.15625, which equals 3t² − 2t³ at that point, and inputs
        // past 1 clamp to 1.
        Assert.Equal(0.15625f, PlayableOverlayCore.Ease(0.25f, true), 5);
        Assert.Equal(1f, PlayableOverlayCore.Ease(3f, true));
    }

    [Fact]
    public void Zero_duration_loop_runs_until_exit_and_speed_scales_the_duration()
    {
        var loop = Core(duration: 0f, loop: true);
        for (int i = 0; i < 100; i++) loop.Step(0.1f);
        Assert.False(loop.IsFinished);
        // A zero duration never ends a loop; BeginExit returns the 0.2 s fade-out, which two 0.1 s
        // steps complete.
        Assert.Equal(0.2f, loop.BeginExit(), 3);
        loop.Step(0.1f);
        Assert.Equal(0.5f, loop.SessionWeight, 3);
        loop.Step(0.1f);
        Assert.True(loop.IsFinished);

        var fast = Core();
        Assert.True(fast.TrySetPlaybackSpeed(2f));
        for (int i = 0; i < 5; i++) fast.Step(0.1f);
        // At speed 2 the 1 s clip ends after 0.5 s, which is five steps of 0.1.
        Assert.True(fast.IsFinished);
    }

    [Fact]
    public void Exit_clip_layer_stays_at_zero_until_exit_then_takes_over_and_finishes()
    {
        var core = Core(duration: 0f, loop: true, weights: new[] { 0.5f }, exitIndex: 1, exitLength: 0.5f);
        core.Step(0.3f);
        Assert.Equal(0.5f, core.GetEffectiveLayerWeight(0), 3);
        Assert.Equal(0f, core.GetEffectiveLayerWeight(1));
        Assert.Equal(0.5f, core.BeginExit(), 3);
        // The exit layer's restart request can be consumed only once.
        Assert.True(core.ConsumeLayerRestart(1));
        Assert.False(core.ConsumeLayerRestart(1));
        core.Step(0.05f);
        Assert.Equal(0.25f, core.GetEffectiveLayerWeight(0), 3);
        // Worked: 0.05 s into a 0.1 s crossfade the base layer's 0.5 is halved to 0.25 and the
        // exit layer is at 0.5; after 0.15 s they are 0 and 1.
        Assert.Equal(0.5f, core.GetEffectiveLayerWeight(1), 3);
        core.Step(0.1f);
        Assert.Equal(0f, core.GetEffectiveLayerWeight(0), 3);
        Assert.Equal(1f, core.GetEffectiveLayerWeight(1), 3);
        core.Step(0.4f);
        Assert.True(core.IsFinished);
        // After finishing, BeginExit has nothing left to wait for and returns 0.
        Assert.Equal(0f, core.BeginExit());
    }

    [Fact]
    public void Invalid_layers_and_non_finite_values_are_refused()
    {
        var core = Core();
        Assert.False(core.TrySetLayerWeight(1, 0.5f));
        Assert.False(core.TrySetLayerWeight(-1, 0.5f));
        Assert.False(core.TrySetLayerWeight(0, float.NaN));
        Assert.False(core.TrySetClipTime(0, float.PositiveInfinity));
        Assert.False(core.TrySetPlaybackSpeed(float.NaN));
        Assert.False(core.TryRestartLayer(3));
        Assert.Equal(0f, core.GetEffectiveLayerWeight(5));
        // A negative clip time is clamped to 0, and restarting the layer clears the manual time.
        Assert.True(core.TrySetClipTime(0, -1f));
        Assert.True(core.TryGetManualClipTime(0, out float time));
        Assert.Equal(0f, time);
        Assert.True(core.TryRestartLayer(0));
        Assert.False(core.TryGetManualClipTime(0, out _));
        // A NaN step is ignored, so elapsed time stays at 0.
        core.Step(float.NaN);
        Assert.Equal(0f, core.ElapsedSeconds);
    }
}
