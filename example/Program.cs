// Runs each job of the plug-in from its start, the way the game and BepInEx would drive it.
using System;
using System.IO;
using System.Linq;
using NorlaTra.InteractionAnimationApi;
using UnityEngine;
using UnityEngine.Playables;

string folder = Path.Combine(Path.GetTempPath(), "lcia-example-" + Environment.ProcessId);
string cfgPath = Path.Combine(folder, InteractionAnimationApiPlugin.Guid + ".cfg");

Console.WriteLine("== Start: load the plug-in as BepInEx does ==");
HostScene.LoadPlugin(folder,
    "[Blending]\nSmooth Blending = true\n\n[Interaction Animation API Restore Diagnostics]\nRestore State Mode = Legacy\n");
Console.WriteLine("Bound 'Smooth Blending' = " + BlendingSettings.SmoothBlending);
Console.WriteLine("Config file now:\n" + File.ReadAllText(cfgPath));


Console.WriteLine("== Runtime pack and lifecycle ==");
StartOfRound round = HostScene.NewRound(2);
var player = round.allPlayerScripts[0];
var pack = new RuntimeInteractionPackBuilder("demo.pack")
    .AddOverlayClips("wave", new[] { HostScene.Clip("wave_upper", 1.5f), HostScene.Clip("wave_arms", 2f) },
        o => { o.Mask = InteractionBodyMask.UpperBody; o.FadeInSeconds = 0.2f; o.FadeOutSeconds = 0.2f; })
    .AddOverlayClip("idle_loop", HostScene.Clip("idle", 1f), o => { o.Loop = true; o.SuspendWhenPreempted = true; })
    .Build();
Console.WriteLine($"RegisterRuntimePack({pack.PackId}, {pack.InteractionCount} interactions) = {LCInteractionAnimationAPI.RegisterRuntimePack(pack)}");

void PrintGraph(string label)
{
    var output = player.playerBodyAnimator.PlayableOutputs.FirstOrDefault();
    if (output == null) { Console.WriteLine($"  {label}: no overlay graph on the animator"); return; }
    var source = output.GetSourcePlayable();
    string inputs = string.Join(" ", Enumerable.Range(0, source.GetInputCount())
        .Select(i => source.GetInput(i).Node == null ? $"[{i}] w={source.GetInputWeight(i):0.00}"
            : $"[{i}] w={source.GetInputWeight(i):0.00} t={source.GetInput(i).GetTime():0.00} x{source.GetInput(i).GetSpeed():0.#}"));
    Console.WriteLine(source.GetInputCount() > 0 ? $"  {label}: {inputs}" : $"  {label}: clip t={source.GetTime():0.00} output w={output.GetWeight():0.00}");
}

var idleRequest = new InteractionAnimationRequest { Player = player, PackId = "demo.pack", InteractionId = "idle_loop", SuspendWhenPreempted = true };
LCInteractionAnimationAPI.TryStartInteraction(idleRequest, out var idle, out string reason);
Console.WriteLine($"start idle_loop -> {idle} '{reason}'");
HostScene.Frames(2);
PrintGraph("idle after 2 frames");
var waveRequest = new InteractionAnimationRequest { Player = player, PackId = "demo.pack", InteractionId = "wave", ConflictPolicy = InteractionAnimationConflictPolicy.RejectIfBusy };
Console.WriteLine($"RejectIfBusy start of wave -> {LCInteractionAnimationAPI.TryStartInteraction(waveRequest, out _, out reason)} '{reason}'");
waveRequest.ConflictPolicy = InteractionAnimationConflictPolicy.PreemptByPriority;
waveRequest.Priority = (InteractionAnimationPriority)200;
Console.WriteLine($"Preempting start of wave (priority 200) -> {LCInteractionAnimationAPI.TryStartInteraction(waveRequest, out var wave, out reason)} {wave}; idle still known (suspended): {LCInteractionAnimationAPI.IsInteractionActive(idle)}");
for (int frame = 1; frame <= 3; frame++) { HostScene.Frames(1); PrintGraph($"wave frame {frame}"); }
Console.WriteLine($"TrySetPlaybackSpeed(wave, 2) = {LCInteractionAnimationAPI.TrySetPlaybackSpeed(wave, 2f)}");
HostScene.Frames(1);
PrintGraph("wave after speed 2");
LCInteractionAnimationAPI.TryBeginInteractionExit(wave, out reason);
int waited = 0;
while (LCInteractionAnimationAPI.IsInteractionActive(wave)) { HostScene.Frames(1); waited++; PrintGraph("wave exiting"); }
Console.WriteLine($"wave stopped by itself after {waited} frames of exit");
HostScene.Frames(4);
PrintGraph("idle resumed after its settle time");
Console.WriteLine($"TryStopInteraction(idle) = {LCInteractionAnimationAPI.TryStopInteraction(idle, InteractionAnimationStopReason.Requested)}, again = {LCInteractionAnimationAPI.TryStopInteraction(idle, InteractionAnimationStopReason.Requested)}");
PrintGraph("after stop");
Console.WriteLine($"start unknown id -> {LCInteractionAnimationAPI.TryStartInteraction(new InteractionAnimationRequest { Player = player, PackId = "demo.pack", InteractionId = "nope" }, out _, out reason)} '{reason}'");

Console.WriteLine("== PlayableOverlayCore: fades with Smooth Blending on and off, and an exit clip ==");
LCInteractionAnimationAPI.RegisterRuntimePack(new RuntimeInteractionPackBuilder("fades")
    .AddOverlayClip("fade", HostScene.Clip("fade", 1f), o => { o.FadeInSeconds = 0.4f; o.FadeOutSeconds = 0.4f; })
    .AddOverlayClip("station", HostScene.Clip("sit", 1f), o => { o.Loop = true; o.FadeInSeconds = 0f;
        o.SpecialStation = new SpecialStationOptions { ExitClip = HostScene.Clip("stand_up", 0.5f), ExitBlendInSeconds = 0.2f, ExitFadeOutSeconds = 0.2f }; })
    .Build());
foreach (bool smooth in new[] { true, false })
{
    BlendingSettings.SmoothBlending = smooth;
    LCInteractionAnimationAPI.TryStartInteraction(new InteractionAnimationRequest { Player = player, PackId = "fades", InteractionId = "fade" }, out var fade, out _);
    var weights = new System.Collections.Generic.List<string>();
    while (LCInteractionAnimationAPI.IsInteractionActive(fade))
    {
        HostScene.Frames(1);
        var output = player.playerBodyAnimator.PlayableOutputs.FirstOrDefault();
        weights.Add(output == null ? "end" : output.GetWeight().ToString("0.00"));
    }
    Console.WriteLine($"  Smooth Blending {(smooth ? "on " : "off")}: {string.Join(" ", weights)}");
}
BlendingSettings.SmoothBlending = true;
LCInteractionAnimationAPI.TryStartInteraction(new InteractionAnimationRequest { Player = player, PackId = "fades", InteractionId = "station" }, out var station, out _);
HostScene.Frames(2);
PrintGraph("station running (exit clip layer held at 0)");
LCInteractionAnimationAPI.TryBeginInteractionExit(station, out _);
while (LCInteractionAnimationAPI.IsInteractionActive(station)) { HostScene.Frames(1); PrintGraph("station exit"); }

Console.WriteLine("== Special station and props (local player) ==");
var anchor = new GameObject("Anchor").transform;
anchor.position = new Vector3(2f, 5f, 0f);
var propPrefab = new GameObject("WrenchPrefab") { layer = 6 };
new GameObject("Mesh").AddComponent<MeshRenderer>().transform.SetParent(propPrefab.transform, false);
var held = new GameObject("HeldFlashlight").AddComponent<GrabbableObject>();
held.gameObject.AddComponent<MeshRenderer>();
player.currentlyHeldObjectServer = held;
var worldCamera = new GameObject("SpectatorCamera").AddComponent<Camera>();
// A third-person view draws the local body for real, so the body copy has a body to follow.
player.thisPlayerModel.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.On;
LCInteractionAnimationAPI.RegisterRuntimePack(new RuntimeInteractionPackBuilder("station")
    .AddOverlayClip("repair", HostScene.Clip("repair", 1f), o =>
    {
        o.Loop = true;
        o.PropPrefab = propPrefab;
        o.PropAttachBonePath = "spine/spine.001/spine.002/spine.003/shoulder.R/arm.R_upper/arm.R_lower/hand.R";
        o.PropLocalPosition = new Vector3(0f, 0.05f, 0f);
        o.PropLocalEuler = new Vector3(0f, 90f, 0f);
        o.PropLocalBodyCopy = true;
        o.PropReleaseSeconds = 0.35f;
        o.SpecialStation = new SpecialStationOptions { AnchorTransform = anchor, TargetCameraPitch = 10f };
    }).Build());
typeof(GameNetcodeStuff.PlayerControllerB).GetField("cameraUp", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic).SetValue(player, 60f);
LCInteractionAnimationAPI.TryStartInteraction(new InteractionAnimationRequest { Player = player, PackId = "station", InteractionId = "repair" }, out var repair, out reason);
Console.WriteLine($"start repair -> {repair} '{reason}'; held item shown: {held.GetComponent<MeshRenderer>().enabled}; localArmsMatchCamera: {player.localArmsMatchCamera}");
LCInteractionAnimationAPI.TryGetPresentationTransforms(repair, out Transform prop, out Transform bodyCopy, out _);
Console.WriteLine($"  prop under '{prop.parent.name}' pos {prop.localPosition} euler {prop.localEulerAngles} layer {prop.gameObject.layer} (its bone's {prop.parent.gameObject.layer}); body copy under '{bodyCopy.parent.name}' (body-relative path)");
float CameraUp() => (float)typeof(GameNetcodeStuff.PlayerControllerB).GetField("cameraUp", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic).GetValue(player);
var copyRenderer = bodyCopy.GetComponentInChildren<MeshRenderer>(true);
var drawnFor = new System.Collections.Generic.List<string>();
Action<UnityEngine.Rendering.ScriptableRenderContext, Camera> record = (_, cam) => { if (copyRenderer != null) drawnFor.Add($"{cam.name}:{(copyRenderer.forceRenderingOff ? "off" : "drawn")}"); };
UnityEngine.Rendering.RenderPipelineManager.beginCameraRendering += record;
for (int frame = 1; frame <= 19; frame++)
{
    drawnFor.Clear();
    HostScene.Frames(1, 0.02f);
    if (frame > 3 && frame < 17) continue;
    Console.WriteLine($"  {frame * 0.02f:0.00}s: body {player.transform.position} cameraUp {CameraUp():0.0} lookRig1 {player.cameraLookRig1.weight:0.00} held shown {held.GetComponent<MeshRenderer>().enabled} prop {(prop != null ? "attached" : "released")} body copy [{string.Join(", ", drawnFor)}]");
}
UnityEngine.Rendering.RenderPipelineManager.beginCameraRendering -= record;
LCInteractionAnimationAPI.TryStopInteraction(repair, InteractionAnimationStopReason.Requested);
Console.WriteLine($"after stop: lookRig1 {player.cameraLookRig1.weight:0.00} lookRig2 {player.cameraLookRig2.weight:0.00} held item shown {held.GetComponent<MeshRenderer>().enabled} localArmsMatchCamera {player.localArmsMatchCamera}");

Console.WriteLine("== Exit pose blend back to the vanilla pose ==");
Transform arm = player.playerBodyAnimator.transform.Find("spine/spine.001/spine.002/spine.003/shoulder.R/arm.R_upper");
var vanilla = player.gameObject.AddComponent<VanillaAnimation>();
(vanilla.Body, vanilla.Bone, vanilla.Pose) = (player.playerBodyAnimator, arm, Quaternion.Euler(0f, 0f, 10f));
foreach (bool smooth in new[] { true, false })
{
    BlendingSettings.SmoothBlending = smooth;
    LCInteractionAnimationAPI.TryStartInteraction(new InteractionAnimationRequest { Player = player, PackId = "demo.pack", InteractionId = "idle_loop" }, out var pose, out _);
    HostScene.Frames(2);
    arm.localRotation = Quaternion.Euler(80f, 0f, 0f); // the pose the interaction clip wrote
    LCInteractionAnimationAPI.TryStopInteraction(pose, InteractionAnimationStopReason.Requested);
    Console.WriteLine($"Smooth Blending = {smooth}: stopped at arm euler {arm.localEulerAngles}, live blends {NorlaTra.InteractionAnimationApi.Presenters.ExitPoseBlend.LiveCount}");
    for (int frame = 1; frame <= 7; frame++)
    {
        HostScene.Frames(1, 0.05f);
        Console.WriteLine($"  {frame * 0.05f:0.00}s: arm euler {arm.localEulerAngles} live blends {NorlaTra.InteractionAnimationApi.Presenters.ExitPoseBlend.LiveCount}");
    }
}
BlendingSettings.SmoothBlending = true;

Directory.Delete(folder, true);
