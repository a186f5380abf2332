/*
 * Decides whether a player's gameplay camera counts as moved by something outside this mod, either
 * because a first-person-view plugin is loaded or because the camera has drifted from its recorded
 * pristine local position. ObservePreSessionCameraLocal updates the per-player drift set and
 * IsActiveForPlayer reads it. ChainWorldPosition uses the pristine local position to place the
 * camera as it would sit without the offset.
 */
using System.Collections.Generic;
using BepInEx.Bootstrap;
using GameNetcodeStuff;
using UnityEngine;

namespace NorlaTra.InteractionAnimationApi.Presenters
{
    internal static class ExternalCameraLocalOwner
    {
        private const string FirstPersonViewGuid = "com.seeya.firstpersonview";
        /// <summary>
        /// Adding and clearing use different thresholds: a drift of 1 cm or more adds the player, 2
        /// mm or less removes them, and anything in between keeps the current state, so small
        /// jitter does not toggle it.
        /// </summary>
        private const float DynamicExternalOffsetActivateMeters = 0.01f;
        private const float DynamicExternalOffsetClearMeters = 0.002f;

        private static readonly HashSet<PlayerControllerB> DynamicOffsetPlayers = new HashSet<PlayerControllerB>();

        private static bool resolved;
        private static bool active;

        internal static bool IsActive
        {
            get
            {
                // The plugin lookup runs once and is cached, so a plugin that appears later is not
                // seen.
                if (!resolved)
                {
                    active = Chainloader.PluginInfos.ContainsKey(FirstPersonViewGuid);
                    resolved = true;
                }
                return active;
            }
        }

        internal static void ObservePreSessionCameraLocal(PlayerControllerB player)
        {
            Camera gameplayCamera = player?.gameplayCamera;
            // Skipped when the plugin is loaded, since IsActive already covers every player, and
            // also when compatibility is off.
            if (gameplayCamera == null || IsActive || !CustomSuitSettings.EnableCompatibility)
            {
                return;
            }

            string ignoredSource;
            if (!InteractionAnimationApiRestoreDiagnostics.TryGetPristineCameraChainLocalPosition(
                    player,
                    nameof(PlayerControllerB.gameplayCamera),
                    out Vector3 pristineCameraLocal,
                    out ignoredSource))
            {
                return;
            }

            float delta = Vector3.Distance(gameplayCamera.transform.localPosition, pristineCameraLocal);
            if (delta >= DynamicExternalOffsetActivateMeters)
            {
                DynamicOffsetPlayers.Add(player);
            }
            else if (delta <= DynamicExternalOffsetClearMeters)
            {
                DynamicOffsetPlayers.Remove(player);
            }
        }

        internal static bool IsActiveForPlayer(PlayerControllerB player)
        {
            return IsActive || (player != null && DynamicOffsetPlayers.Contains(player));
        }

        internal static bool TryGetPristineCameraLocal(PlayerControllerB player, out Vector3 pristineCameraLocal)
        {
            pristineCameraLocal = Vector3.zero;
            return IsActiveForPlayer(player) &&
                   InteractionAnimationApiRestoreDiagnostics.TryGetPristineCameraChainLocalPosition(
                       player,
                       nameof(PlayerControllerB.gameplayCamera),
                       out pristineCameraLocal,
                       out _);
        }

        internal static Vector3 ChainWorldPosition(PlayerControllerB player)
        {
            Transform gameplayCamera = player.gameplayCamera.transform;
            // Falls back to the live camera position when no pristine value applies or the camera
            // has no parent.
            if (TryGetPristineCameraLocal(player, out Vector3 pristineCameraLocal) &&
                gameplayCamera.parent is Transform parent && parent != null)
            {
                return parent.TransformPoint(pristineCameraLocal);
            }
            return gameplayCamera.position;
        }
    }
}
