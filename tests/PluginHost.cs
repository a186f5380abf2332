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
        UnityEngine.Object.DestroyImmediate(Plugin);
        Directory.Delete(Folder, true);
    }
}
