/*
 * The plug-in BepInEx loads. Awake binds the settings, installs the exit-pose pass and creates one
 * persistent object with the runners; Update ticks the API; OnDestroy undoes all of it.
 */
using BepInEx;
using NorlaTra.InteractionAnimationApi.Networking;
using NorlaTra.InteractionAnimationApi.Presenters;
using UnityEngine;

namespace NorlaTra.InteractionAnimationApi
{
    /// <summary>
    /// The Guid constant doubles as the BepInEx plug-in identifier.
    /// </summary>
    [BepInPlugin(Guid, "LCInteractionAnimationAPI", "1.0.0")]
    public sealed class InteractionAnimationApiPlugin : BaseUnityPlugin
    {
        public const string Guid = "NorlaTra.InteractionAnimationApi";

        private GameObject runnerObject;

        /// <summary>
        /// The facade logger is assigned before the settings are bound and the runners created, so
        /// anything started after it can log. Settings are bound before any runner exists.
        /// </summary>
        private void Awake()
        {
            LCInteractionAnimationAPI.Logger = Logger;
            BlendingSettings.Initialize(Config, Logger);
            CustomSuitSettings.Initialize(Config);
            InteractionAnimationApiRestoreDiagnostics.Initialize(Config);
            ExitPoseBlendPlayerLoop.Install();

            // DontDestroyOnLoad keeps this object and its runner components alive across scene
            // loads, so running sessions keep being processed.
            runnerObject = new GameObject("LCInteractionAnimationAPI_Runners");
            DontDestroyOnLoad(runnerObject);
            runnerObject.AddComponent<ExitPoseBlendRunner>();
            runnerObject.AddComponent<PreAnimationPassRunner>();
            // Attach hands the new component to the static runner class so static code can reach
            // it. OnDestroy calls Detach for both attached runners before the object is destroyed.
            PostAnimationCallbackRunner.Attach(runnerObject.AddComponent<PostAnimationCallbackRunner>());
            ExternalModelSyncRunner.Attach(runnerObject.AddComponent<ExternalModelSyncRunner>());
            Logger.LogInfo("[LCInteractionAnimationAPI] started.");
        }

        private void Update()
        {
            // The whole session pump runs here with the frame's delta time: presenter ticks, stop
            // requests, exit countdowns and resume countdowns.
            LCInteractionAnimationAPI.Tick(Time.deltaTime);
        }

        /// <summary>
        /// Teardown runs in this order: detach the runners, reset shared static state, uninstall
        /// the player-loop pass, unbind settings, then destroy the runner object. The null check
        /// covers an object that was never created or is already gone.
        /// </summary>
        private void OnDestroy()
        {
            PostAnimationCallbackRunner.Detach();
            ExternalModelSyncRunner.Detach();
            ExternalPlayerModelBridge.Shutdown();
            LCInteractionNetworkSync.Reset();
            ExitPoseBlend.Reset();
            LegBindPoseNormalizer.Reset();
            ExitPoseBlendPlayerLoop.Uninstall();
            BlendingSettings.Shutdown();
            CustomSuitSettings.Shutdown();
            InteractionAnimationApiRestoreDiagnostics.Shutdown();
            if (runnerObject != null) Destroy(runnerObject);
        }
    }
}
