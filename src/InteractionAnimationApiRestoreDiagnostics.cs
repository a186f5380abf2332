/*
 * Restore diagnostics settings, bound in the same style as BlendingSettings, and the pristine local
 * positions of the player's camera chain: the first observation of a chain member is kept as its
 * pristine place, so later drift from it can be measured.
 */
using System.Collections.Generic;
using System.Reflection;
using BepInEx.Configuration;
using GameNetcodeStuff;
using UnityEngine;

namespace NorlaTra.InteractionAnimationApi
{
    internal static class InteractionAnimationApiRestoreDiagnostics
    {
        internal const string Section = "Interaction Animation API Restore Diagnostics";

        private static readonly Dictionary<(PlayerControllerB, string), Vector3> PristineLocals = new();
        private static ConfigEntry<bool> restoreVisorPose;
        private static ConfigEntry<bool> restoreSeamFrameLogger;
        private static bool unboundRestoreVisorPose = true;
        private static bool unboundRestoreSeamFrameLogger;

        internal static bool RestoreVisorPoseEnabled
        {
            get => restoreVisorPose?.Value ?? unboundRestoreVisorPose;
            set { if (restoreVisorPose != null) restoreVisorPose.Value = value; else unboundRestoreVisorPose = value; }
        }

        internal static bool RestoreSeamFrameLoggerEnabled
        {
            get => restoreSeamFrameLogger?.Value ?? unboundRestoreSeamFrameLogger;
            set { if (restoreSeamFrameLogger != null) restoreSeamFrameLogger.Value = value; else unboundRestoreSeamFrameLogger = value; }
        }

        internal static void Initialize(ConfigFile config)
        {
            if (config == null) return;
            restoreVisorPose = config.Bind(Section, "Restore Visor Pose", true,
                "Keeps the local visor glued to its target while the camera is pinned.");
            restoreSeamFrameLogger = config.Bind(Section, "Restore Seam Frame Logger", false,
                "Logs each visor correction made while the camera is pinned.");
        }

        internal static void Shutdown()
        {
            restoreVisorPose = null;
            restoreSeamFrameLogger = null;
            PristineLocals.Clear();
        }

        /// <summary>
        /// Reads the named PlayerControllerB member (a Transform or a Component). Its local position
        /// at the first call for this player is the pristine one; false when the member is missing.
        /// </summary>
        internal static bool TryGetPristineCameraChainLocalPosition(PlayerControllerB player, string memberName, out Vector3 pristineLocal, out string source)
        {
            pristineLocal = Vector3.zero;
            source = string.Empty;
            if (player == null || string.IsNullOrEmpty(memberName)) return false;
            object value = typeof(PlayerControllerB).GetField(memberName, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)?.GetValue(player);
            Transform member = value as Transform ?? (value as Component)?.transform;
            if (member == null) return false;

            if (PristineLocals.TryGetValue((player, memberName), out pristineLocal))
            {
                source = "recorded";
                return true;
            }
            pristineLocal = member.localPosition;
            PristineLocals[(player, memberName)] = pristineLocal;
            source = "first_observation";
            return true;
        }
    }
}
