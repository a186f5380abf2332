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
        // BepInEx loads every plug-in in the folder, the avatar providers among them.
        _ = typeof(ModelReplacement.BodyReplacementBase).Assembly;
        _ = typeof(OomJan.BetterLethalVRM.BetterLethalVRMManager).Assembly;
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

    /// <summary>
    /// What the avatar provider does when a player wears a replacement body: a humanoid rig with its own
    /// bone names and proportions, each arm bone with a rotation offset, skinned by one mesh, and an
    /// updater that poses it from the vanilla bones.
    /// </summary>
    public static ModelReplacement.BodyReplacementBase WearReplacementBody(PlayerControllerB player)
    {
        var (model, pairs) = BuildAvatar(player);
        var replacement = player.gameObject.AddComponent<ModelReplacement.BodyReplacementBase>();
        replacement.replacementModel = model;
        replacement.avatar = new ModelReplacement.AvatarBodyUpdater.AvatarUpdater(pairs);
        return replacement;
    }

    /// <summary>The VRM provider's way: its manager keeps the player's VRM model by Steam id.</summary>
    public static OomJan.BetterLethalVRM.BetterLethalVRMInstance WearVrmBody(PlayerControllerB player, OomJan.BetterLethalVRM.BetterLethalVRMManager manager)
    {
        var (model, pairs) = BuildAvatar(player);
        var instance = new OomJan.BetterLethalVRM.BetterLethalVRMInstance
            { Vrm10Instance = model.GetComponent<Animator>(), Renderers = model.GetComponentsInChildren<Renderer>(true), BonePairs = pairs };
        manager.Instances[player.playerSteamId] = instance;
        return instance;
    }

    private static (GameObject, System.Collections.Generic.List<(Transform, Transform)>) BuildAvatar(PlayerControllerB player)
    {
        var model = new GameObject("ReplacementModel");
        model.transform.SetParent(player.transform, false);
        var animator = model.AddComponent<Animator>();
        var pairs = new System.Collections.Generic.List<(Transform, Transform)>();
        var bones = new System.Collections.Generic.List<Transform>();
        void Copy(Transform vanilla, Transform parent)
        {
            for (int i = 0; i < vanilla.childCount; i++)
            {
                Transform child = vanilla.GetChild(i);
                if (!NorlaTra.InteractionAnimationApi.Presenters.ExternalPlayerModelBridge.TryMapBoneNameToHumanBone(child.name, out HumanBodyBones human, out _, out _)) continue;
                var bone = new GameObject("Avatar_" + human).transform;
                bone.SetParent(parent, false);
                bone.localPosition = child.localPosition * 1.2f;
                if (child.name.StartsWith("arm.") || child.name.StartsWith("finger"))
                    bone.gameObject.AddComponent<ModelReplacement.AvatarBodyUpdater.RotationOffset>().offset = Quaternion.Euler(0f, 0f, 90f);
                animator.SetHumanBone(human, bone);
                pairs.Add((child, bone));
                bones.Add(bone);
                Copy(child, bone);
            }
        }
        Copy(player.playerBodyAnimator.transform, model.transform);
        var skin = new GameObject("Body").AddComponent<SkinnedMeshRenderer>();
        skin.transform.SetParent(model.transform, false);
        skin.bones = bones.ToArray();
        skin.sharedMesh = new Mesh { bindposes = bones.ConvertAll(b => b.localToWorldMatrix.inverse).ToArray() };
        return (model, pairs);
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
