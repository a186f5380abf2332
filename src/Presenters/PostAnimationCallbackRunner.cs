/*
 * Runs the API's post-animation callbacks from LateUpdate, at a late execution order, only while a
 * shared flag is on. The flag is turned into the enabled state of whichever behaviour was
 * attached. Attach applies the current flag at once, SetRunning changes it, and Detach turns the
 * behaviour off before dropping it.
 */
using UnityEngine;

namespace NorlaTra.InteractionAnimationApi.Presenters
{
    /// <summary>
    /// Disabled during most of the vanilla script-execution frame, so LateUpdate is the last
    /// work before camera/audio-listener placement.
    /// </summary>
    [DefaultExecutionOrder(31000)]
    internal sealed class PostAnimationCallbackRunner : MonoBehaviour
    {
        private static Behaviour instance;
        private static bool running;

        internal static void Attach(Behaviour runner)
        {
            instance = runner;
            Apply();
        }

        internal static void Detach()
        {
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
            // With nothing attached, SetRunning only records the flag, and the next Attach applies
            // it.
            if (instance != null)
            {
                instance.enabled = running;
            }
        }

        private void LateUpdate()
        {
            LCInteractionAnimationAPI.RunPostAnimationCallbacks(Time.deltaTime);
        }
    }
}
