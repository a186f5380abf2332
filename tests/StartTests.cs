/*
 * Runs plugin startup against config text, checking the bound settings, the pruned config file and
 * the player-loop pass, then what remains after the host is disposed. BlendingSettings is static,
 * so the first and third tests end with SmoothBlending true.
 */
using System.IO;
using System.Linq;
using BepInEx.Configuration;
using NorlaTra.InteractionAnimationApi;
using NorlaTra.InteractionAnimationApi.Presenters;
using UnityEngine.LowLevel;
using Xunit;

public class StartTests
{
    /// <summary>
    /// Smooth Blending stays live; the Restore State Mode entry is expected to be removed on start.
    /// </summary>
    private const string RetiredCfg = "[Blending]\nSmooth Blending = false\n\n[Interaction Animation API Restore Diagnostics]\nRestore State Mode = Legacy\n";

    [Fact]
    public void Start_binds_settings_prunes_retired_entry_and_installs_pass_once()
    {
        using (var host = new PluginHost(RetiredCfg))
        {
            Assert.False(BlendingSettings.SmoothBlending);
            string cfg = File.ReadAllText(host.CfgPath);
            Assert.DoesNotContain("Restore State Mode", cfg);
            Assert.Contains("Smooth Blending = false", cfg);
            // The input lacks this entry, so finding it shows startup wrote a default and saved.
            Assert.Contains("Enable Compatibility = true", cfg);
            // Installing again after start must still leave exactly one pass, first in
            // PreLateUpdate.
            Assert.True(ExitPoseBlendPlayerLoop.Install());
            Assert.True(ExitPoseBlendPlayerLoop.EnsureInstalled());
            PlayerLoopSystem phase = PlayerLoop.GetCurrentPlayerLoop().subSystemList.Single(p => p.type == typeof(UnityEngine.PlayerLoop.PreLateUpdate));
            Assert.Equal(typeof(ExitPoseBlendPlayerLoop.ExitPoseBlendBeforeAnimationPass), phase.subSystemList[0].type);
            Assert.Single(phase.subSystemList, s => s.type == typeof(ExitPoseBlendPlayerLoop.ExitPoseBlendBeforeAnimationPass));
        }
        // Disposing the host must take the pass back out of the player loop.
        Assert.False(ExitPoseBlendPlayerLoop.Contains(PlayerLoop.GetCurrentPlayerLoop(), typeof(ExitPoseBlendPlayerLoop.ExitPoseBlendBeforeAnimationPass)));
        Assert.True(BlendingSettings.SmoothBlending);
    }

    [Fact]
    public void Prune_saves_only_when_a_retired_entry_was_removed()
    {
        string path = Path.Combine(Path.GetTempPath(), "lcia-prune-" + System.Guid.NewGuid().ToString("N") + ".cfg");
        File.WriteAllText(path, "[Other]\nKeep = 1\n");
        var untouched = new ConfigFile(path, false) { SaveOnConfigSet = false };
        // Nothing retired is present, so it reports false and the file text stays byte-for-byte
        // the same.
        Assert.False(BlendingSettings.PruneRetiredEntries(untouched, null));
        Assert.Equal("[Other]\nKeep = 1\n", File.ReadAllText(path));

        File.WriteAllText(path, RetiredCfg);
        var retired = new ConfigFile(path, false) { SaveOnConfigSet = false };
        Assert.True(BlendingSettings.PruneRetiredEntries(retired, null));
        Assert.DoesNotContain("Restore State Mode", File.ReadAllText(path));
        Assert.Contains("Smooth Blending = false", File.ReadAllText(path));
        File.Delete(path);
    }

    [Fact]
    public void Unbound_smooth_blending_keeps_the_last_value_set_while_unbound()
    {
        // Unbinds, so the setter below holds its value without a config entry.
        BlendingSettings.Shutdown();
        BlendingSettings.SmoothBlending = false;
        Assert.False(BlendingSettings.SmoothBlending);
        using (new PluginHost("[Blending]\nSmooth Blending = true\n"))
        {
            Assert.True(BlendingSettings.SmoothBlending);
        }
        // Once unbound again, the value set before binding returns instead of the file's true.
        Assert.False(BlendingSettings.SmoothBlending);
        // Leaves the static setting true for later tests.
        BlendingSettings.SmoothBlending = true;
    }
}
