// Runs each job of the plug-in from its start, the way the game and BepInEx would drive it.
using System;
using System.IO;
using System.Linq;
using NorlaTra.InteractionAnimationApi;
using UnityEngine;

string folder = Path.Combine(Path.GetTempPath(), "lcia-example-" + Environment.ProcessId);
string cfgPath = Path.Combine(folder, InteractionAnimationApiPlugin.Guid + ".cfg");

Console.WriteLine("== Start: load the plug-in as BepInEx does ==");
HostScene.LoadPlugin(folder,
    "[Blending]\nSmooth Blending = true\n\n[Interaction Animation API Restore Diagnostics]\nRestore State Mode = Legacy\n");
Console.WriteLine("Bound 'Smooth Blending' = " + BlendingSettings.SmoothBlending);
Console.WriteLine("Config file now:\n" + File.ReadAllText(cfgPath));

Directory.Delete(folder, true);
