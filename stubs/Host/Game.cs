// Stand-in for the game's own types: the player controller with the fields and methods the plug-in
// reads, the round, the network manager holder and grabbable items. No gameplay runs.
using UnityEngine;
using UnityEngine.Animations.Rigging;

namespace GameNetcodeStuff
{
    public class PlayerControllerB : MonoBehaviour
    {
        public ulong actualClientId;
        public ulong playerSteamId;
        public bool isPlayerControlled = true;
        public bool isPlayerDead;
        public bool isCrouching;
        public Animator playerBodyAnimator;
        public Transform thisPlayerBody;
        public SkinnedMeshRenderer thisPlayerModel;
        public SkinnedMeshRenderer thisPlayerModelArms;
        public Camera gameplayCamera;
        public Transform cameraContainerTransform;
        public Rig cameraLookRig1;
        public Rig cameraLookRig2;
        public bool localArmsMatchCamera = true;
        public Transform playerModelArmsMetarig;
        public Transform localVisor;
        public Transform localVisorTargetPoint;
        public GrabbableObject currentlyHeldObjectServer;
        public float fallValue;
        public float fallValueUncapped;
        private float cameraUp;

        public void Crouch(bool crouch) => isCrouching = crouch;

        public void ResetFallGravity()
        {
            fallValue = 0f;
            fallValueUncapped = 0f;
        }
    }
}

public class GrabbableObject : MonoBehaviour
{
    public void EnableItemMeshes(bool enable)
    {
        foreach (Renderer renderer in GetComponentsInChildren<Renderer>(true)) renderer.enabled = enable;
    }
}

public class StartOfRound : MonoBehaviour
{
    public static StartOfRound Instance { get; set; }
    public GameNetcodeStuff.PlayerControllerB[] allPlayerScripts = new GameNetcodeStuff.PlayerControllerB[0];
    public GameNetcodeStuff.PlayerControllerB localPlayerController;

    private void Awake() => Instance = this;
}

public class GameNetworkManager : MonoBehaviour
{
    public static GameNetworkManager Instance { get; set; }
    public GameNetcodeStuff.PlayerControllerB localPlayerController;

    private void Awake() => Instance = this;
}
