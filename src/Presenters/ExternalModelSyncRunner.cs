/*
 * Switches external player-model syncing on and off as a pair: the runner behaviour's enabled
 * flag, which drives SyncAllActivePlayers each LateUpdate, and a subscription to
 * Application.onBeforeRender that syncs fingers. The state is static and outlives the instance.
 * Attach, SetRunning and Detach all pass through Apply, which brings both to match running.
 */
using System.Runtime.CompilerServices;
using UnityEngine;

namespace NorlaTra.InteractionAnimationApi.Presenters
{
    [DefaultExecutionOrder(31500)]
    internal sealed class ExternalModelSyncRunner : MonoBehaviour
    {
        private static Behaviour instance;
        private static bool running;
        private static bool beforeRenderHooked;

        internal static void Attach(Behaviour runner)
        {
            instance = runner;
            Apply();
        }

        internal static void Detach()
        {
            // Running is cleared before Apply, so the hook is removed and the behaviour disabled
            // while the instance is still set.
            running = false;
            Apply();
            instance = null;
        }

        internal static void SetRunning(bool value)
        {
            running = value;
            Apply();
        }

        private static void Apply()
        {
            // ReferenceEquals tests the C# reference rather than Unity's destroyed-object check,
            // so a destroyed runner still counts as attached here, while the == guard in
            // SyncInstanceEnabled skips touching it.
            if (!ReferenceEquals(instance, null))
            {
                SyncInstanceEnabled();
                if (running && !beforeRenderHooked)
                {
                    TryHookBeforeRender();
                }
                else if (!running && beforeRenderHooked)
                {
                    TryUnhookBeforeRender();
                }
            }
            else
            {
                beforeRenderHooked = false;
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private static void SyncInstanceEnabled()
        {
            if (instance != null && instance.enabled != running)
            {
                instance.enabled = running;
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private static void TryHookBeforeRender()
        {
            try
            {
                Application.onBeforeRender += OnBeforeRenderSyncFingers;
                beforeRenderHooked = true;
            }
            catch
            {
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private static void TryUnhookBeforeRender()
        {
            try
            {
                Application.onBeforeRender -= OnBeforeRenderSyncFingers;
            }
            catch
            {
            }
            // Cleared even if removal threw, so a later start tries to hook again.
            beforeRenderHooked = false;
        }

        private static void OnBeforeRenderSyncFingers()
        {
            ExternalPlayerModelBridge.SyncBeforeRenderFingers();
        }

        /// <summary>
        /// Execution order 31500 places this after most other LateUpdate scripts.
        /// </summary>
        private void LateUpdate()
        {
            ExternalPlayerModelBridge.SyncAllActivePlayers();
        }
    }
}
