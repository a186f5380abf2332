using System;
using System.IO;
using BepInEx;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>Loads the plug-in into a fresh config folder and unloads it when disposed.</summary>
internal sealed class PluginHost : IDisposable
{
    internal readonly string Folder = Path.Combine(Path.GetTempPath(), "lcia-test-" + Guid.NewGuid().ToString("N"));
    internal readonly BaseUnityPlugin Plugin;

    internal PluginHost(string cfgText = null) { Plugin = HostScene.LoadPlugin(Folder, cfgText); }

    internal string CfgPath => Path.Combine(Folder, NorlaTra.InteractionAnimationApi.InteractionAnimationApiPlugin.Guid + ".cfg");

    public void Dispose()
    {
        // The API's sessions outlive an unload (the game unloads plug-ins only at exit), so a test's
        // leftover interactions are dropped here and don't tick into the next test.
        ((System.Collections.IList)typeof(NorlaTra.InteractionAnimationApi.LCInteractionAnimationAPI)
            .GetField("Sessions", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static).GetValue(null)).Clear();
        UnityEngine.Object.DestroyImmediate(Plugin);
        Directory.Delete(Folder, true);
    }
}
