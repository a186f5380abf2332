// Uses each feature of the plug-in from its start, the way the game and BepInEx would drive it.
using System;
using System.IO;
using System.Linq;
using NorlaTra.InteractionAnimationApi;
using NorlaTra.InteractionAnimationApi.Networking;
using UnityEngine;
using UnityEngine.Playables;

// Runs the plug-in through its features in the order the game and BepInEx would use them, as
// top-level statements that step simulated frames and print the results. It loads the plug-in from
// a temporary config folder and registers runtime packs. It then starts, preempts, exits and stops
// interactions while HostScene.Frames advances time, and reads the animator's playable graph after
// each step. Later sections reuse `player` from the first round, and the network section swaps the
// StartOfRound and NetworkManager singletons between peers. The plug-in must be loaded before any
// pack is registered, and a pack must be registered before any interaction from it can start.
string folder = Path.Combine(Path.GetTempPath(), "lcia-example-" + Environment.ProcessId);
// This is the same path that LoadPlugin builds: the plug-in Guid plus ".cfg", inside the folder.
string cfgPath = Path.Combine(folder, InteractionAnimationApiPlugin.Guid + ".cfg");

Console.WriteLine("== Start: load the plug-in as BepInEx does ==");
// The text seeds two sections before the load, so the plug-in binds against values that already
// exist. Reading the file afterwards shows what the bind left in it.
HostScene.LoadPlugin(folder,
    "[Blending]\nSmooth Blending = true\n\n[Interaction Animation API Restore Diagnostics]\nRestore State Mode = Legacy\n");
Console.WriteLine("Bound 'Smooth Blending' = " + BlendingSettings.SmoothBlending);
Console.WriteLine("Config file now:\n" + File.ReadAllText(cfgPath));


Console.WriteLine("== Runtime pack and lifecycle ==");
// NewRound(2) sets StartOfRound.Instance and makes player 0 the local player. Most later sections
// keep using this `player`.
StartOfRound round = HostScene.NewRound(2);
var player = round.allPlayerScripts[0];
// "wave" holds two clips, masked to the upper body, with 0.2 s fades in and out. "idle_loop" is
// one looping clip that may be suspended when something preempts it.
var pack = new RuntimeInteractionPackBuilder("demo.pack")
    .AddOverlayClips("wave", new[] { HostScene.Clip("wave_upper", 1.5f), HostScene.Clip("wave_arms", 2f) },
        o => { o.Mask = InteractionBodyMask.UpperBody; o.FadeInSeconds = 0.2f; o.FadeOutSeconds = 0.2f; })
    .AddOverlayClip("idle_loop", HostScene.Clip("idle", 1f), o => { o.Loop = true; o.SuspendWhenPreempted = true; })
    .Build();
Console.WriteLine($"RegisterRuntimePack({pack.PackId}, {pack.InteractionCount} interactions) = {LCInteractionAnimationAPI.RegisterRuntimePack(pack)}");

// Reads the first playable output on the player's body animator; when there is none, no overlay
// graph is attached. With inputs, it prints each input's weight, plus time and speed for inputs
// that have a node. Without inputs, it prints the source's own time and the output weight.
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

// The request also asks for suspension, so the later preempting wave can suspend idle rather than
// end it.
var idleRequest = new InteractionAnimationRequest { Player = player, PackId = "demo.pack", InteractionId = "idle_loop", SuspendWhenPreempted = true };
LCInteractionAnimationAPI.TryStartInteraction(idleRequest, out var idle, out string reason);
Console.WriteLine($"start idle_loop -> {idle} '{reason}'");
HostScene.Frames(2);
PrintGraph("idle after 2 frames");
// idle_loop is already running on this player, so this policy takes the busy path; the reason
// string is printed.
var waveRequest = new InteractionAnimationRequest { Player = player, PackId = "demo.pack", InteractionId = "wave", ConflictPolicy = InteractionAnimationConflictPolicy.RejectIfBusy };
Console.WriteLine($"RejectIfBusy start of wave -> {LCInteractionAnimationAPI.TryStartInteraction(waveRequest, out _, out reason)} '{reason}'");
// The same request object is reused, switched to preemption, with its priority cast from a raw
// number.
waveRequest.ConflictPolicy = InteractionAnimationConflictPolicy.PreemptByPriority;
waveRequest.Priority = (InteractionAnimationPriority)200;
// Printing IsInteractionActive(idle) shows whether the suspended idle still counts as a live
// interaction.
Console.WriteLine($"Preempting start of wave (priority 200) -> {LCInteractionAnimationAPI.TryStartInteraction(waveRequest, out var wave, out reason)} {wave}; idle still known (suspended): {LCInteractionAnimationAPI.IsInteractionActive(idle)}");
// Each frame defaults to 0.1 s, so the 0.2 s fade-in spans the first two of these three printouts.
for (int frame = 1; frame <= 3; frame++) { HostScene.Frames(1); PrintGraph($"wave frame {frame}"); }
// The new speed should appear in the x column of the next printout.
Console.WriteLine($"TrySetPlaybackSpeed(wave, 2) = {LCInteractionAnimationAPI.TrySetPlaybackSpeed(wave, 2f)}");
HostScene.Frames(1);
PrintGraph("wave after speed 2");
// Starting the exit begins the fade-out. The loop counts frames until the interaction is no longer
// active.
LCInteractionAnimationAPI.TryBeginInteractionExit(wave, out reason);
int waited = 0;
while (LCInteractionAnimationAPI.IsInteractionActive(wave)) { HostScene.Frames(1); waited++; PrintGraph("wave exiting"); }
Console.WriteLine($"wave stopped by itself after {waited} frames of exit");
// Four 0.1 s frames (0.4 s) give the suspended idle time to come back before it is printed.
HostScene.Frames(4);
PrintGraph("idle resumed after its settle time");
// Stopping the same handle twice shows what a repeated stop returns.
Console.WriteLine($"TryStopInteraction(idle) = {LCInteractionAnimationAPI.TryStopInteraction(idle, InteractionAnimationStopReason.Requested)}, again = {LCInteractionAnimationAPI.TryStopInteraction(idle, InteractionAnimationStopReason.Requested)}");
PrintGraph("after stop");
// "nope" is not in demo.pack, so this prints the refusal and its reason.
Console.WriteLine($"start unknown id -> {LCInteractionAnimationAPI.TryStartInteraction(new InteractionAnimationRequest { Player = player, PackId = "demo.pack", InteractionId = "nope" }, out _, out reason)} '{reason}'");

Console.WriteLine("== PlayableOverlayCore: fades with Smooth Blending on and off, and an exit clip ==");
// "fade" uses 0.4 s fades. "station" loops with no fade-in and has an exit clip that blends in
// over 0.2 s and fades out over 0.2 s.
LCInteractionAnimationAPI.RegisterRuntimePack(new RuntimeInteractionPackBuilder("fades")
    .AddOverlayClip("fade", HostScene.Clip("fade", 1f), o => { o.FadeInSeconds = 0.4f; o.FadeOutSeconds = 0.4f; })
    .AddOverlayClip("station", HostScene.Clip("sit", 1f), o => { o.Loop = true; o.FadeInSeconds = 0f;
        o.SpecialStation = new SpecialStationOptions { ExitClip = HostScene.Clip("stand_up", 0.5f), ExitBlendInSeconds = 0.2f, ExitFadeOutSeconds = 0.2f }; })
    .Build());
// The same fade is played once with smooth blending and once without. The output weight is
// recorded every frame until the interaction ends, and "end" is written once no output remains.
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
// Smooth blending is switched back on for every later section.
BlendingSettings.SmoothBlending = true;
LCInteractionAnimationAPI.TryStartInteraction(new InteractionAnimationRequest { Player = player, PackId = "fades", InteractionId = "station" }, out var station, out _);
HostScene.Frames(2);
PrintGraph("station running (exit clip layer held at 0)");
// Beginning the exit lets the held-back exit clip layer blend in; each frame is printed until the
// station ends.
LCInteractionAnimationAPI.TryBeginInteractionExit(station, out _);
while (LCInteractionAnimationAPI.IsInteractionActive(station)) { HostScene.Frames(1); PrintGraph("station exit"); }

Console.WriteLine("== Special station and props (local player) ==");
// The special station's anchor sits at (2, 5, 0). The body position printed later can be compared
// with it.
var anchor = new GameObject("Anchor").transform;
anchor.position = new Vector3(2f, 5f, 0f);
// The prefab is on layer 6 with a child mesh renderer. The printout compares the spawned prop's
// layer with the layer of its bone.
var propPrefab = new GameObject("WrenchPrefab") { layer = 6 };
new GameObject("Mesh").AddComponent<MeshRenderer>().transform.SetParent(propPrefab.transform, false);
// Making this the held object lets the printouts show, through its renderer's enabled flag,
// whether the interaction hides the held item.
var held = new GameObject("HeldFlashlight").AddComponent<GrabbableObject>();
held.gameObject.AddComponent<MeshRenderer>();
player.currentlyHeldObjectServer = held;
// A second camera lets the render callback record, per camera, whether the body copy is drawn.
var worldCamera = new GameObject("SpectatorCamera").AddComponent<Camera>();
// A third-person view draws the local body for real, so the body copy has a body to follow.
player.thisPlayerModel.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.On;
// "repair" loops. It attaches the prop to the right hand by a body-relative path with a position
// and rotation offset, asks for a local body copy, releases the prop after 0.35 s, and anchors the
// station with a target pitch of 10.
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
// The private cameraUp is set to 60 by reflection, so the pitch moving toward the target of 10
// shows in the printouts.
typeof(GameNetcodeStuff.PlayerControllerB).GetField("cameraUp", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic).SetValue(player, 60f);
LCInteractionAnimationAPI.TryStartInteraction(new InteractionAnimationRequest { Player = player, PackId = "station", InteractionId = "repair" }, out var repair, out reason);
Console.WriteLine($"start repair -> {repair} '{reason}'; held item shown: {held.GetComponent<MeshRenderer>().enabled}; localArmsMatchCamera: {player.localArmsMatchCamera}");
// The call hands out the spawned prop and the body copy; the third out value is not used.
LCInteractionAnimationAPI.TryGetPresentationTransforms(repair, out Transform prop, out Transform bodyCopy, out _);
Console.WriteLine($"  prop under '{prop.parent.name}' pos {prop.localPosition} euler {prop.localEulerAngles} layer {prop.gameObject.layer} (its bone's {prop.parent.gameObject.layer}); body copy under '{bodyCopy.parent.name}' (body-relative path)");
// Reads the same private field on every call, so each printout shows the current pitch.
float CameraUp() => (float)typeof(GameNetcodeStuff.PlayerControllerB).GetField("cameraUp", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic).GetValue(player);
var copyRenderer = bodyCopy.GetComponentInChildren<MeshRenderer>(true);
var drawnFor = new System.Collections.Generic.List<string>();
// Runs as each camera begins rendering and records whether the copy's renderer is forced off. The
// null check covers a body copy without a MeshRenderer.
Action<UnityEngine.Rendering.ScriptableRenderContext, Camera> record = (_, cam) => { if (copyRenderer != null) drawnFor.Add($"{cam.name}:{(copyRenderer.forceRenderingOff ? "off" : "drawn")}"); };
UnityEngine.Rendering.RenderPipelineManager.beginCameraRendering += record;
// Nineteen frames of 0.02 s cover 0.38 s. Only frames 1–3 and 17–19 are printed, and these bracket
// the 0.35 s prop release: frame 17 is at 0.34 s and frame 18 at 0.36 s.
for (int frame = 1; frame <= 19; frame++)
{
    // Cleared each frame, so the list only holds the cameras rendered during that frame.
    drawnFor.Clear();
    HostScene.Frames(1, 0.02f);
    if (frame > 3 && frame < 17) continue;
    // Unity's overloaded == makes a destroyed prop compare equal to null, so it reads "released".
    Console.WriteLine($"  {frame * 0.02f:0.00}s: body {player.transform.position} cameraUp {CameraUp():0.0} lookRig1 {player.cameraLookRig1.weight:0.00} held shown {held.GetComponent<MeshRenderer>().enabled} prop {(prop != null ? "attached" : "released")} body copy [{string.Join(", ", drawnFor)}]");
}
// Unsubscribing keeps later sections from recording into the list.
UnityEngine.Rendering.RenderPipelineManager.beginCameraRendering -= record;
LCInteractionAnimationAPI.TryStopInteraction(repair, InteractionAnimationStopReason.Requested);
// NewPlayer set lookRig1 to 0.45. These values can be compared with the ones printed during the
// interaction.
Console.WriteLine($"after stop: lookRig1 {player.cameraLookRig1.weight:0.00} lookRig2 {player.cameraLookRig2.weight:0.00} held item shown {held.GetComponent<MeshRenderer>().enabled} localArmsMatchCamera {player.localArmsMatchCamera}");

Console.WriteLine("== Exit pose blend back to the vanilla pose ==");
// This is the right upper arm of the player's own skeleton.
Transform arm = player.playerBodyAnimator.transform.Find("spine/spine.001/spine.002/spine.003/shoulder.R/arm.R_upper");
// VanillaAnimation writes Euler(0, 0, 10) to this arm every LateUpdate while the animator has no
// playable outputs.
var vanilla = player.gameObject.AddComponent<VanillaAnimation>();
(vanilla.Body, vanilla.Bone, vanilla.Pose) = (player.playerBodyAnimator, arm, Quaternion.Euler(0f, 0f, 10f));
// Each pass starts idle_loop and writes the clip pose. It then stops the interaction and prints
// seven 0.05 s frames (0.35 s) of the arm rotation and the count of live exit blends.
foreach (bool smooth in new[] { true, false })
{
    BlendingSettings.SmoothBlending = smooth;
    LCInteractionAnimationAPI.TryStartInteraction(new InteractionAnimationRequest { Player = player, PackId = "demo.pack", InteractionId = "idle_loop" }, out var pose, out _);
    HostScene.Frames(2);
    arm.localRotation = Quaternion.Euler(80f, 0f, 0f); // the pose the interaction clip wrote
    // The stop happens with the arm at 80° about x. Any blend therefore starts there and heads
    // toward the 10° z pose that VanillaAnimation writes.
    LCInteractionAnimationAPI.TryStopInteraction(pose, InteractionAnimationStopReason.Requested);
    Console.WriteLine($"Smooth Blending = {smooth}: stopped at arm euler {arm.localEulerAngles}, live blends {NorlaTra.InteractionAnimationApi.Presenters.ExitPoseBlend.LiveCount}");
    for (int frame = 1; frame <= 7; frame++)
    {
        HostScene.Frames(1, 0.05f);
        Console.WriteLine($"  {frame * 0.05f:0.00}s: arm euler {arm.localEulerAngles} live blends {NorlaTra.InteractionAnimationApi.Presenters.ExitPoseBlend.LiveCount}");
    }
}
BlendingSettings.SmoothBlending = true;

Console.WriteLine("== Network sync: a server and two clients, each with its own copy of the round ==");
// "carry" loops with 0.2 s fades, so the overlay weight can be watched rising and falling on each
// peer.
LCInteractionAnimationAPI.RegisterRuntimePack(new RuntimeInteractionPackBuilder("net.pack")
    .AddOverlayClip("carry", HostScene.Clip("carry", 1f), o => { o.Loop = true; o.FadeInSeconds = 0.2f; o.FadeOutSeconds = 0.2f; }).Build());
// All three managers live in one process. The clients connect by being handed the server object.
var server = new GameObject("ServerNetworkManager").AddComponent<Unity.Netcode.NetworkManager>();
var client1 = new GameObject("Client1NetworkManager").AddComponent<Unity.Netcode.NetworkManager>();
var client2 = new GameObject("Client2NetworkManager").AddComponent<Unity.Netcode.NetworkManager>();
server.StartServer();
client1.StartClient(server);
client2.StartClient(server);
// Each peer gets its own three-player round with a different local index. In every copy, player i
// carries actualClientId i.
var peers = new[] { (Name: "server", Manager: server, Round: HostScene.NewRound(3, 0)), (Name: "client 1", Manager: client1, Round: HostScene.NewRound(3, 1)), (Name: "client 2", Manager: client2, Round: HostScene.NewRound(3, 2)) };
// Must run before acting as a peer, so that the calls made next use that peer's round and manager.
void On(int peer) { StartOfRound.Instance = peers[peer].Round; Unity.Netcode.NetworkManager.Singleton = peers[peer].Manager; }
// For every peer, reports whether its copy of the target player has an overlay output and what
// that output's weight is.
string Copies(int target) => string.Join(", ", peers.Select(p =>
{
    var output = p.Round.allPlayerScripts[target].playerBodyAnimator.PlayableOutputs.FirstOrDefault();
    return $"{p.Name}: {(output == null ? "vanilla" : $"overlay w={output.GetWeight():0.00}")}";
}));
// Switches to the peer first, then handles up to max pending packets and prints how many were
// handled.
void Deliver(int peer, int max = int.MaxValue)
{
    On(peer);
    Console.WriteLine($"  {peers[peer].Name} handled {peers[peer].Manager.DeliverPending(max)} packet(s)");
}
// Registration runs once per peer, each time under that peer's own singletons.
for (int peer = 0; peer < peers.Length; peer++) { On(peer); Console.WriteLine($"{peers[peer].Name} (client id {peers[peer].Manager.LocalClientId}) registered: {LCInteractionNetworkSync.EnsureRegistered()}"); }
On(1);
// Client 1 starts "carry" on player 1, its own local player.
LCInteractionNetworkSync.TryStartSynced(new InteractionAnimationRequest { Player = peers[1].Round.allPlayerScripts[1], PackId = "net.pack", InteractionId = "carry" }, out var carry, out reason);
Console.WriteLine($"client 1 TryStartSynced(its player 1) -> {carry} '{reason}'");
// The server handles client 1's packet; one frame later, Copies shows which peers now show the
// overlay.
Deliver(0);
HostScene.Frames(1);
Console.WriteLine($"  player 1 after a frame: {Copies(1)}");
On(1);
Console.WriteLine($"client 1 TryBeginExitSynced -> {LCInteractionNetworkSync.TryBeginExitSynced(carry, out reason)} '{reason}'");
Deliver(0);
HostScene.Frames(1);
Console.WriteLine($"  player 1 after a frame: {Copies(1)}");
On(1);
Console.WriteLine($"client 1 TryStopSynced -> {LCInteractionNetworkSync.TryStopSynced(carry, InteractionAnimationStopReason.Requested)}");
Deliver(0);
Console.WriteLine($"  player 1: {Copies(1)}");
Console.WriteLine("client 2 now takes, one by one, the three packets the server relayed to it (in the game each peer is its own process; here they take turns):");
// Client 2 takes one packet per pass, so the start, exit and stop can each be seen after a frame.
for (int packet = 0; packet < 3; packet++)
{
    Deliver(2, 1);
    HostScene.Frames(1);
    Console.WriteLine($"  player 1 after a frame: {Copies(1)}");
}
On(1);
// Player 2 has actualClientId 2, so client 1 is asking to drive another peer's player. The
// printout expects the server to drop it.
LCInteractionNetworkSync.TryStartSynced(new InteractionAnimationRequest { Player = peers[1].Round.allPlayerScripts[2], PackId = "net.pack", InteractionId = "carry" }, out var foreign, out _);
Console.WriteLine("client 1 TryStartSynced(client 2's player 2):");
Deliver(0);
Deliver(2);
HostScene.Frames(1);
Console.WriteLine($"  player 2 after a frame: {Copies(2)} (the server dropped it: sender 1 may not drive player 2)");
LCInteractionAnimationAPI.TryStopInteraction(foreign, InteractionAnimationStopReason.Requested);

Console.WriteLine("== Manifest parsing and validation ==");
// A valid schema-2 manifest. The second layer gives only a name, so its other fields keep their
// defaults.
string validManifest = @"{ ""schemaVersion"": 2, ""interactionId"": ""open_locker"", ""durationSeconds"": 1.5,
  ""body"": { ""enabled"": true, ""fullBodyLayer"": ""LockerBody"", ""fullBodyLayerWeight"": 0.8,
    ""layers"": [ { ""name"": ""LockerArms"", ""viewers"": [""localFirstPerson"", ""remote""], ""weight"": 0.5, ""yieldTo"": [""sprint""] },
                  { ""name"": ""LockerHead"" } ] } }";
bool parsed = NorlaTra.InteractionAnimationApi.Authoring.InteractionAnimationManifest.TryParse(validManifest, out var manifest, out reason);
// JsonUtility leaves fields missing from the JSON at their initial values, which is why
// prop.enabled shows its default.
Console.WriteLine($"valid manifest -> {parsed} '{reason}': {manifest.interactionId}, {manifest.durationSeconds}s, prop enabled {manifest.body.prop.enabled} (default kept)");
foreach (var spec in NorlaTra.InteractionAnimationApi.Authoring.InteractionAnimationLayerSpecs.Resolve(manifest.body))
    Console.WriteLine($"  layer {spec.Name}: viewers {spec.Viewers}, weight {spec.Weight}, yields to {spec.Yield}");
// The cases are: whitespace only, truncated JSON, a layer with a reserved name, and a viewer that
// differs from the accepted "remote" only in case.
foreach (var (label, json) in new[]
{
    ("empty text", "  "),
    ("broken JSON", @"{ ""schemaVersion"": 2, ""interactionId"": "),
    ("reserved layer name", @"{ ""schemaVersion"": 2, ""interactionId"": ""wave"", ""body"": { ""layers"": [ { ""name"": ""UpperBodyEmotes"" } ] } }"),
    ("unknown viewer", @"{ ""schemaVersion"": 2, ""interactionId"": ""wave"", ""body"": { ""layers"": [ { ""name"": ""Wave"", ""viewers"": [""Remote""] } ] } }"),
})
    Console.WriteLine($"{label} -> {NorlaTra.InteractionAnimationApi.Authoring.InteractionAnimationManifest.TryParse(json, out _, out reason)} '{reason}'");

Console.WriteLine("== Custom avatar posed from the vanilla skeleton ==");
// A fresh two-player round. Player 1 is not the local player, so the wearer is a remote player.
round = HostScene.NewRound(2);
var wearer = round.allPlayerScripts[1];
// BuildAvatar places avatar bones at 1.2 times the vanilla positions and gives arm and finger
// bones a 90° z rotation offset.
var replacement = HostScene.WearReplacementBody(wearer);
var syncRunner = (Behaviour)UnityEngine.Object.FindObjectOfType(typeof(NorlaTra.InteractionAnimationApi.Presenters.ExternalModelSyncRunner));
Transform vanillaArm = wearer.playerBodyAnimator.transform.Find("spine/spine.001/spine.002/spine.003/shoulder.R/arm.R_upper");
Transform vanillaThumb = vanillaArm.Find("arm.R_lower/hand.R/finger1.R");
var avatarAnimator = replacement.replacementModel.GetComponent<Animator>();
Transform avatarArm = avatarAnimator.GetBoneTransform(HumanBodyBones.RightUpperArm), avatarThumb = avatarAnimator.GetBoneTransform(HumanBodyBones.RightThumbProximal);
Transform avatarHand = avatarAnimator.GetBoneTransform(HumanBodyBones.RightHand);
// The bind-local hand position is saved, so the check after the exit blend can show whether the
// stretch applied below was undone.
Vector3 handBindLocal = avatarHand.localPosition;
var wearerVanilla = wearer.gameObject.AddComponent<VanillaAnimation>();
(wearerVanilla.Body, wearerVanilla.Bone, wearerVanilla.Pose) = (wearer.playerBodyAnimator, vanillaArm, Quaternion.Euler(0f, 0f, 10f));
HostScene.Frames(4); // earlier exit blends run out
// Vanilla rotations are multiplied by the same 90° z offset that BuildAvatar placed on arm and
// finger bones. Matching values mean the avatar copied the vanilla pose through that offset.
void PrintAvatar(string label) => Console.WriteLine($"  {label}: avatar arm {avatarArm.rotation.eulerAngles} thumb {avatarThumb.rotation.eulerAngles} hand local {avatarHand.localPosition} | vanilla arm x offset {(vanillaArm.rotation * Quaternion.Euler(0f, 0f, 90f)).eulerAngles} thumb x offset {(vanillaThumb.rotation * Quaternion.Euler(0f, 0f, 90f)).eulerAngles}; sync runner {(syncRunner.enabled ? "on" : "off")}");
PrintAvatar("before");
// Remote wearer, replacement body: the vanilla arm and thumb are then posed by hand, and one frame
// lets the avatar follow.
LCInteractionAnimationAPI.TryStartInteraction(new InteractionAnimationRequest { Player = wearer, PackId = "demo.pack", InteractionId = "idle_loop" }, out var worn, out reason);
Console.WriteLine($"start idle_loop on {wearer.name} (remote, replacement body) -> {worn} '{reason}'");
vanillaArm.localRotation = Quaternion.Euler(80f, 0f, 0f); // the pose the interaction clip wrote
vanillaThumb.localRotation = Quaternion.Euler(0f, 30f, 0f);
HostScene.Frames(1);
PrintAvatar("after a frame");
avatarHand.localPosition += new Vector3(0f, 0.05f, 0f); // stretched during the interaction
LCInteractionAnimationAPI.TryStopInteraction(worn, InteractionAnimationStopReason.Requested);
PrintAvatar("at stop");
HostScene.Frames(4);
PrintAvatar("after the exit blend");
Console.WriteLine($"  hand back at its bind-local position: {avatarHand.localPosition == handBindLocal}");

// The vanilla arm array is replaced so the round knows the new player. WearVrmBody stores the
// instance under Steam id 1002 (1000 + 2).
var vrmManager = new GameObject("BetterLethalVRM").AddComponent<OomJan.BetterLethalVRM.BetterLethalVRMManager>();
var vrmWearer = HostScene.NewPlayer("Player2", 2);
round.allPlayerScripts = new[] { round.allPlayerScripts[0], wearer, vrmWearer };
var vrm = HostScene.WearVrmBody(vrmWearer, vrmManager);
// The VRM instance field holds an Animator; the cast to Component reaches its GetComponent.
Transform vrmArm = ((Component)vrm.Vrm10Instance).GetComponent<Animator>().GetBoneTransform(HumanBodyBones.RightUpperArm);
Transform vrmVanillaArm = vrmWearer.playerBodyAnimator.transform.Find("spine/spine.001/spine.002/spine.003/shoulder.R/arm.R_upper");
LCInteractionAnimationAPI.TryStartInteraction(new InteractionAnimationRequest { Player = vrmWearer, PackId = "demo.pack", InteractionId = "idle_loop" }, out var vrmWorn, out reason);
vrmVanillaArm.localRotation = Quaternion.Euler(0f, 45f, 0f);
HostScene.Frames(1);
// Prints whether the bridge sees a custom model on the VRM wearer, next to the two arm rotations.
Console.WriteLine($"VRM body on {vrmWearer.name} ('{reason}'): after a frame VRM arm {vrmArm.rotation.eulerAngles}, vanilla arm {vrmVanillaArm.rotation.eulerAngles}; custom model seen: {NorlaTra.InteractionAnimationApi.Presenters.ExternalPlayerModelBridge.HasActiveCustomModel(vrmWearer)}");
LCInteractionAnimationAPI.TryStopInteraction(vrmWorn, InteractionAnimationStopReason.Requested);

// Removes the config folder and everything in it.
Directory.Delete(folder, true);
