// The host's part: builds the round, players with the vanilla skeleton and the clips that the game
// would hold, and loads the plug-in the way BepInEx does.
using System.IO;
using BepInEx;
using BepInEx.Bootstrap;
using GameNetcodeStuff;
using NorlaTra.InteractionAnimationApi;
using UnityEngine;
using UnityEngine.Animations.Rigging;

public static class HostScene
{
    public static readonly string[] BodyBonePaths =
    {
        "spine/spine.001/spine.002/spine.003/spine.004",
        "spine/spine.001/spine.002/spine.003/shoulder.R/arm.R_upper/arm.R_lower/hand.R/finger1.R/finger1.R.001",
        "spine/spine.001/spine.002/spine.003/shoulder.L/arm.L_upper/arm.L_lower/hand.L/finger1.L/finger1.L.001",
        "spine/thigh.L/shin.L/foot.L/toe.L",
        "spine/thigh.R/shin.R/foot.R/toe.R",
        "ScavengerModelArmsOnly/metarig/spine.003/shoulder.R/arm.R_upper/arm.R_lower/hand.R",
        "ScavengerModelArmsOnly/metarig/spine.003/shoulder.L/arm.L_upper/arm.L_lower/hand.L",
        "CameraContainer/MainCamera"
    };

    /// <summary>Loads the plug-in with its .cfg in configFolder, as the Chainloader would.</summary>
    public static BaseUnityPlugin LoadPlugin(string configFolder, string cfgText = null)
    {
        Directory.CreateDirectory(configFolder);
        Paths.ConfigPath = configFolder;
        string cfg = Path.Combine(configFolder, InteractionAnimationApiPlugin.Guid + ".cfg");
        if (cfgText != null) File.WriteAllText(cfg, cfgText);
        return Chainloader.LoadPlugin(typeof(InteractionAnimationApiPlugin));
    }

    public static StartOfRound NewRound(int playerCount, int localIndex = 0)
    {
        var round = new GameObject("StartOfRound").AddComponent<StartOfRound>();
        StartOfRound.Instance = round;
        round.allPlayerScripts = new PlayerControllerB[playerCount];
        for (int i = 0; i < playerCount; i++) round.allPlayerScripts[i] = NewPlayer("Player" + i, (ulong)i);
        round.localPlayerController = localIndex >= 0 ? round.allPlayerScripts[localIndex] : null;
        // Only the local player's own camera renders; in first person the game draws the local body for shadows only.
        foreach (PlayerControllerB other in round.allPlayerScripts)
            if (other != round.localPlayerController) other.gameplayCamera.enabled = false;
        if (round.localPlayerController != null)
            round.localPlayerController.thisPlayerModel.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.ShadowsOnly;
        return round;
    }

    public static PlayerControllerB NewPlayer(string name, ulong clientId)
    {
        var root = new GameObject(name);
        var player = root.AddComponent<PlayerControllerB>();
        player.actualClientId = clientId;
        player.playerSteamId = 1000 + clientId;
        player.thisPlayerBody = root.transform;
        var body = new GameObject("ScavengerModel");
        body.transform.SetParent(root.transform, false);
        player.playerBodyAnimator = body.AddComponent<Animator>();
        foreach (string path in BodyBonePaths)
        {
            Transform parent = body.transform;
            foreach (string part in path.Split('/'))
            {
                Transform child = parent.Find(part);
                if (child == null)
                {
                    child = new GameObject(part).transform;
                    child.SetParent(parent, false);
                    child.localPosition = new Vector3(0f, 0.1f, 0f);
                }
                parent = child;
            }
        }
        player.playerModelArmsMetarig = body.transform.Find("ScavengerModelArmsOnly/metarig");
        player.cameraContainerTransform = body.transform.Find("CameraContainer");
        Transform camera = player.cameraContainerTransform.Find("MainCamera");
        camera.localPosition = new Vector3(0f, 1.6f, 0f);
        player.gameplayCamera = camera.gameObject.AddComponent<Camera>();
        player.gameplayCamera.cullingMask = ~(1 << 23);
        player.thisPlayerModel = body.AddComponent<SkinnedMeshRenderer>();
        body.layer = 23;
        player.thisPlayerModelArms = player.playerModelArmsMetarig.gameObject.AddComponent<SkinnedMeshRenderer>();
        player.cameraLookRig1 = body.transform.Find("spine").gameObject.AddComponent<Rig>();
        player.cameraLookRig1.weight = 0.45f;
        player.cameraLookRig2 = body.transform.Find("spine/spine.001").gameObject.AddComponent<Rig>();
        player.localVisor = new GameObject("LocalVisor").transform;
        player.localVisorTargetPoint = camera;
        return player;
    }

    public static AnimationClip Clip(string name, float length) => new AnimationClip { name = name, length = length };

    public static void Frames(int count, float deltaTime = 0.1f)
    {
        for (int i = 0; i < count; i++) EngineHost.RunFrame(deltaTime);
    }
}

/// <summary>
/// The game's own body animation for one bone: while no interaction graph drives the body, it writes
/// the vanilla pose every frame. It runs after the exit blend's pass at the head of PreLateUpdate and
/// before the blend's LateUpdate, where Unity's animator writes.
/// </summary>
[DefaultExecutionOrder(-32000)]
public sealed class VanillaAnimation : MonoBehaviour
{
    public Animator Body;
    public Transform Bone;
    public Quaternion Pose;

    private void LateUpdate()
    {
        if (Body.PlayableOutputs.Count == 0) Bone.localRotation = Pose;
    }
}
