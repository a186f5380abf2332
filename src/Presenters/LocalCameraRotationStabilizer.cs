/*
 * Locks the local camera's yaw and roll to values captured at session entry while leaving its
 * pitch free. The rotation is written from both LateUpdate and Application.onBeforeRender.
 * Initialize may be called again on the same component; Deactivate, disabling and destroying drop
 * the render hook, and only Initialize adds it back.
 */
using UnityEngine;
using UnityEngine.Events;

namespace NorlaTra.InteractionAnimationApi.Presenters;

[DefaultExecutionOrder(32000)]
internal sealed class LocalCameraRotationStabilizer : MonoBehaviour
{
    private Transform cameraTransform;
    private float sessionEntryLocalYaw;
    private float sessionEntryLocalRoll;
    /// <summary>
    /// Guards against adding the render hook twice or removing one that was never added.
    /// </summary>
    private bool beforeRenderSubscribed;

    internal void Initialize(Transform cameraTransform, float sessionEntryLocalYaw, float sessionEntryLocalRoll)
    {
        // Dropping the old hook first keeps repeated Initialize calls to a single subscription.
        UnsubscribeBeforeRender();
        this.cameraTransform = cameraTransform;
        this.sessionEntryLocalYaw = sessionEntryLocalYaw;
        this.sessionEntryLocalRoll = sessionEntryLocalRoll;
        enabled = true;
        // Application.onBeforeRender fires after every LateUpdate, so the rotation lands last no matter
        // where another LateUpdate is ordered.
        // LateUpdate (at DefaultExecutionOrder 32000, deliberately late) stays as a belt.
        Application.onBeforeRender += ApplyNow;
        beforeRenderSubscribed = true;
        ApplyNow();
    }

    /// <summary>
    ///     Stops holding the rotation WITHOUT destroying the component, so a host can reuse it.
    /// </summary>
    internal void Deactivate()
    {
        UnsubscribeBeforeRender();
        cameraTransform = null;
        enabled = false;
    }

    /// <summary>
    /// Keeps the current pitch and replaces yaw and roll; for example, local angles (20, 95, 3)
    /// with entry yaw 90 and roll 0 become (20, 90, 0).
    /// </summary>
    internal void ApplyNow()
    {
        if (cameraTransform == null)
        {
            return;
        }

        Vector3 localEuler = cameraTransform.localEulerAngles;
        cameraTransform.localRotation = Quaternion.Euler(localEuler.x, sessionEntryLocalYaw, sessionEntryLocalRoll);
    }

    private void LateUpdate()
    {
        ApplyNow();
    }

    private void OnDisable()
    {
        // Re-enabling goes through Initialize, which re-subscribes.
        UnsubscribeBeforeRender();
    }

    private void OnDestroy()
    {
        UnsubscribeBeforeRender();
    }

    private void UnsubscribeBeforeRender()
    {
        if (!beforeRenderSubscribed)
        {
            return;
        }

        try
        {
            Application.onBeforeRender -= ApplyNow;
        }
        catch
        {
        }

        beforeRenderSubscribed = false;
    }
}
