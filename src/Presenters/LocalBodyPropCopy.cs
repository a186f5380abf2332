/*
 * Drives a render-only second copy of the local player's held prop, which world cameras see on the
 * body while the player's own camera still sees the first-person prop. StripToVisual reduces a
 * copy to visuals, and Begin adopts it and hooks the render pipeline's per-camera callback. Before
 * each camera renders, the callback decides whether the body is rendered for that camera, then
 * shows or force-hides the copy. It mirrors the first-person renderers' enabled flags, materials
 * and masks onto the copy, and hides the first-person renderers or puts back the ones it hid.
 * Destroy, or finding the copy gone, unhooks the callback and wipes all state.
 */
using System;
using System.Collections.Generic;
using BepInEx.Logging;
using GameNetcodeStuff;
using UnityEngine;
using UnityEngine.Rendering;

namespace NorlaTra.InteractionAnimationApi.Presenters;

/// <summary>
///     A render-only copy of the local player's first-person prop, drawn for world cameras while the owner's own
///     camera keeps the first-person prop; the camera-rendering subscription holds exactly while a copy exists.
/// </summary>
internal sealed class LocalBodyPropCopy
{
    /// <summary>
    /// Built once so the very same delegate instance is added to and removed from
    /// RenderPipelineManager.
    /// </summary>
    private readonly Action<ScriptableRenderContext, Camera> beginCameraRenderingHandler;
    private readonly List<Renderer> bodyCopyRenderers = new();
    private readonly List<Renderer> firstPersonRenderers = new();
    /// <summary>
    /// Only the first-person renderers this instance forced off, so a restore never undoes a hide
    /// made elsewhere.
    /// </summary>
    private readonly List<Renderer> hiddenFirstPersonRenderers = new();
    private GameObject bodyCopy;
    private GameObject firstPersonProp;
    private Renderer localBodyModel;
    private PlayerControllerB ownerPlayer;
    /// <summary>
    /// Layer the copy is drawn on; it is refreshed whenever the body is found rendered for a
    /// camera.
    /// </summary>
    private int resolvedBodyLayer;
    private Camera ownViewCamera;
    private ManualLogSource logger;
    private string handle = "<none>";
    private bool subscribed;
    private bool cameraFailureLogged;
    /// <summary>
    /// Cached hierarchy and child counts of each renderer list's root; -1 forces a scan on the next
    /// refresh.
    /// </summary>
    private int bodyCopyHierarchyCount = -1;
    private int firstPersonHierarchyCount = -1;
    private int bodyCopyChildCount = -1;
    private int firstPersonChildCount = -1;

    internal LocalBodyPropCopy()
    {
        beginCameraRenderingHandler = OnBeginCameraRendering;
    }

    // The body-rendered-for-this-camera predicate, from plain inputs: the body model's renderer is
    // enabled, its own and ancestor GameObjects are active, it is not forced off, it does not only cast
    // shadows, and the camera culls its layer.
    internal static bool IsBodyRenderedForCamera(bool enabled, bool activeInHierarchy, bool forceRenderingOff,
        bool shadowsOnly, int cullingMask, int layer)
    {
        // Example: layer 3 with a mask of 8 (bit 3 set) passes; a layer outside 0 to 31 is
        // rejected before the shift is evaluated.
        return enabled && activeInHierarchy && !forceRenderingOff && !shadowsOnly && layer >= 0 && layer < 32
               && (cullingMask & (1 << layer)) != 0;
    }

    // The copy draws for world cameras only: the owner's own first-person camera keeps the in-eyes prop, and a
    // copy drawn there would stack a body inside the view.
    internal static bool ShouldDrawBodyCopy(bool isOwnViewCamera, bool bodyRenderedForCamera)
    {
        return !isOwnViewCamera && bodyRenderedForCamera;
    }

    // The copy is render-only: joints, rigidbodies, colliders, lights, audio, particles and the netcode object
    // the template carries must not run twice in the world.
    internal static void StripToVisual(GameObject copy)
    {
        if (copy == null)
        {
            return;
        }

        // Physics parts are removed at once with DestroyImmediate rather than at the end of the
        // frame, while lights, audio and particles are only switched off.
        foreach (Joint joint in copy.GetComponentsInChildren<Joint>(true))
        {
            UnityEngine.Object.DestroyImmediate(joint);
        }

        foreach (Rigidbody rigidbody in copy.GetComponentsInChildren<Rigidbody>(true))
        {
            UnityEngine.Object.DestroyImmediate(rigidbody);
        }

        foreach (Collider collider in copy.GetComponentsInChildren<Collider>(true))
        {
            UnityEngine.Object.DestroyImmediate(collider);
        }

        foreach (Light light in copy.GetComponentsInChildren<Light>(true))
        {
            light.enabled = false;
        }

        foreach (AudioSource audioSource in copy.GetComponentsInChildren<AudioSource>(true))
        {
            audioSource.enabled = false;
        }

        foreach (ParticleSystem particles in copy.GetComponentsInChildren<ParticleSystem>(true))
        {
            try
            {
                particles.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
                ParticleSystem.EmissionModule emission = particles.emission;
                emission.enabled = false;
            }
            catch
            {
            }
        }

        // Behaviours are disabled (not destroyed) so component references inside the template stay valid, except a netcode
        // object, which is destroyed outright; UI and TextMeshPro behaviours are left untouched.
        foreach (MonoBehaviour behaviour in copy.GetComponentsInChildren<MonoBehaviour>(true))
        {
            if (behaviour == null)
            {
                continue;
            }

            string typeName = behaviour.GetType().FullName ?? string.Empty;
            // The netcode object is matched by its full type name, not by a type reference.
            if (typeName == "Unity.Netcode.NetworkObject")
            {
                try
                {
                    UnityEngine.Object.DestroyImmediate(behaviour);
                }
                catch
                {
                }
            }
            else if (!typeName.StartsWith("UnityEngine.UI.", StringComparison.Ordinal)
                     && !typeName.StartsWith("TMPro.", StringComparison.Ordinal))
            {
                try
                {
                    behaviour.enabled = false;
                }
                catch
                {
                }
            }
        }
    }

    internal GameObject CopyObject => bodyCopy;

    // A new copy replaces the previous one; never two live copies.
    internal void Begin(GameObject copy, GameObject firstPersonInstance, Renderer localBody, Camera ownView,
        ManualLogSource log, string sessionHandle, PlayerControllerB player = null)
    {
        // ReferenceEquals ignores Unity's destroyed-object equality, so a copy the engine already
        // destroyed still counts as a previous copy, and its hidden first-person renderers are
        // restored by Destroy before the old state is wiped. Passing the same copy again only
        // refreshes the fields.
        if (!ReferenceEquals(bodyCopy, null) && !ReferenceEquals(bodyCopy, copy))
        {
            Destroy();
        }

        bodyCopy = copy;
        firstPersonProp = firstPersonInstance;
        localBodyModel = localBody;
        ownerPlayer = player;
        resolvedBodyLayer = localBody != null ? localBody.gameObject.layer : 0;
        ownViewCamera = ownView;
        logger = log;
        handle = sessionHandle ?? "<none>";
        // Fresh -1 counts make the first camera callback rescan both hierarchies.
        bodyCopyHierarchyCount = -1;
        bodyCopyChildCount = -1;
        firstPersonHierarchyCount = -1;
        firstPersonChildCount = -1;
        cameraFailureLogged = false;
        // One subscription serves every copy this instance drives in turn.
        if (!subscribed)
        {
            RenderPipelineManager.beginCameraRendering += beginCameraRenderingHandler;
            subscribed = true;
        }
    }

    // Session teardown or failure: no copy-prop residue. Returns whether a copy existed to destroy.
    internal bool Destroy()
    {
        // hadCopy uses a reference check, so a copy already destroyed by the engine still reports
        // true; the hidden first-person renderers are restored, and the state and callback are
        // dropped, before the deferred engine destroy.
        GameObject toDestroy = bodyCopy;
        bool hadCopy = !ReferenceEquals(toDestroy, null);
        RestoreHiddenFirstPersonRenderers();
        ResetState();
        if (toDestroy != null)
        {
            try
            {
                UnityEngine.Object.Destroy(toDestroy);
            }
            catch
            {
            }
        }

        return hadCopy;
    }

    /// <summary>
    /// Runs before every camera render, so its choices hold per camera within one frame: the same
    /// first-person renderers can be hidden for a world camera and shown again for the owner's
    /// camera.
    /// </summary>
    private void OnBeginCameraRendering(ScriptableRenderContext renderContext, Camera camera)
    {
        try
        {
            if (bodyCopy == null)
            {
                // A copy destroyed outside Destroy() still carries its hidden first-person renderers.
                RestoreHiddenFirstPersonRenderers();
                ResetState();
                return;
            }

            // A reference comparison against the camera given to Begin picks out the owner's view.
            bool isOwnView = !ReferenceEquals(camera, null) && ReferenceEquals(camera, ownViewCamera);
            bool thirdPersonEyesOffPath;
            InteractionAnimationViewer copyViewer;
            thirdPersonEyesOffPath = isOwnView && ownerPlayer != null
                                               && ExternalPlayerModelBridge.TryResolveViewer(ownerPlayer, out copyViewer)
                                               && copyViewer == InteractionAnimationViewer.LocalThirdPerson;
            // A LocalThirdPerson viewer's own camera sees the body from outside, so it is treated like a
            // world camera.
            bool ownViewExcluded = isOwnView && !thirdPersonEyesOffPath;
            // When the own view is excluded, the body check is skipped and the copy is forced off
            // for that camera.
            bool drawCopy = ShouldDrawBodyCopy(ownViewExcluded,
                !ownViewExcluded && IsLocalBodyRendered(camera));
            ApplyToBodyCopy(drawCopy);
            if (drawCopy)
            {
                HideDrawnFirstPersonRenderers();
            }
            else
            {
                RestoreHiddenFirstPersonRenderers();
            }
        }
        catch (Exception error)
        {
            // Only the first failure after each Begin is logged, because this runs for every
            // camera every frame.
            if (!cameraFailureLogged)
            {
                cameraFailureLogged = true;
                logger?.LogWarning("[LCInteractionAnimationAPI] live_body.prop_body_copy_camera_failed: "
                                   + $"handle={handle} camera='{(camera != null ? camera.name : "<null>")}' "
                                   + $"error='{error.Message}'.");
            }
        }
    }

    /// <summary>
    /// The plain predicate on the stored body renderer is used when there is no owner or the bridge
    /// gives no answer. A missing body renderer counts as not rendered.
    /// </summary>
    private bool IsLocalBodyRendered(Camera camera)
    {
        if (camera == null)
        {
            return false;
        }

        // An external player model's own answer comes first, with its body layer stored here so the
        // copy draws on the layer the model uses.
        if (ownerPlayer != null
            && ExternalPlayerModelBridge.TryEvaluateBodyRenderedForCamera(ownerPlayer, camera,
                out bool bridgedAnswer, out int bridgedLayer))
        {
            if (bridgedAnswer)
            {
                resolvedBodyLayer = bridgedLayer;
            }

            return bridgedAnswer;
        }

        Renderer bodyModel = localBodyModel;
        if (bodyModel == null)
        {
            return false;
        }

        GameObject bodyObject = bodyModel.gameObject;
        int layer = bodyObject.layer;
        bool rendered = IsBodyRenderedForCamera(bodyModel.enabled, bodyObject.activeInHierarchy,
            bodyModel.forceRenderingOff,
            bodyModel.shadowCastingMode == ShadowCastingMode.ShadowsOnly, camera.cullingMask, layer);
        if (rendered)
        {
            resolvedBodyLayer = layer;
        }

        return rendered;
    }

    /// <summary>
    /// Copy and first-person renderers are paired by index, only when both lists have the same
    /// count; otherwise the copy renderers are simply enabled while drawing. If any first-person
    /// renderer is enabled, each copy renderer takes its partner's enabled flag; if none is, every
    /// copy renderer is enabled.
    /// </summary>
    private void ApplyToBodyCopy(bool drawCopy)
    {
        RefreshRenderersIfStale(bodyCopy, bodyCopyRenderers, ref bodyCopyHierarchyCount, ref bodyCopyChildCount);
        if (drawCopy && firstPersonProp != null)
        {
            // The first-person instance refreshes only while the copy draws.
            RefreshRenderersIfStale(firstPersonProp, firstPersonRenderers, ref firstPersonHierarchyCount,
                ref firstPersonChildCount);
        }

        bool firstPersonPairable = drawCopy && firstPersonProp != null
                                            && firstPersonRenderers.Count == bodyCopyRenderers.Count;
        bool firstPersonVisible = false;
        if (firstPersonPairable)
        {
            for (int index = 0; index < firstPersonRenderers.Count; index++)
            {
                Renderer firstPerson = firstPersonRenderers[index];
                if (firstPerson != null && firstPerson.enabled)
                {
                    firstPersonVisible = true;
                    break;
                }
            }
        }

        // While drawing, the layer is a custom model's resolved layer, else the body renderer's
        // own layer, else the last resolved layer. Layers are not written when the copy is not
        // drawing.
        bool forceOff = !drawCopy;
        int drawLayer = drawCopy
            ? ownerPlayer != null && ExternalPlayerModelBridge.HasActiveCustomModel(ownerPlayer)
                ? resolvedBodyLayer
                : localBodyModel != null
                    ? localBodyModel.gameObject.layer
                    : resolvedBodyLayer
            : 0;
        for (int index = 0; index < bodyCopyRenderers.Count; index++)
        {
            Renderer copy = bodyCopyRenderers[index];
            if (copy == null)
            {
                continue;
            }

            if (firstPersonPairable)
            {
                Renderer firstPerson = firstPersonRenderers[index];
                if (firstPerson != null)
                {
                    bool targetEnabled = firstPersonVisible ? firstPerson.enabled : true;
                    if (copy.enabled != targetEnabled)
                    {
                        copy.enabled = targetEnabled;
                    }

                    // Mirror the first-person renderer's materials so the copy matches it.
                    Material[] sharedMaterials = firstPerson.sharedMaterials;
                    // Materials are replaced only when the first shared material differs, so the
                    // array is not reassigned for every camera.
                    if (sharedMaterials != null && sharedMaterials.Length > 0
                                                && copy.sharedMaterial != firstPerson.sharedMaterial)
                    {
                        copy.sharedMaterials = sharedMaterials;
                    }

                    // The mask is copied unless the copy already carries the mask tested here or
                    // the first-person mask is empty.
                    if (copy.renderingLayerMask != 513u
                        && firstPerson.renderingLayerMask != 0u)
                    {
                        copy.renderingLayerMask = firstPerson.renderingLayerMask;
                    }
                }
            }
            else if (drawCopy && !copy.enabled)
            {
                copy.enabled = true;
            }

            // forceRenderingOff, not enabled, is what keeps the copy from cameras that must not
            // draw it, so the mirrored enabled flags stay intact.
            if (copy.forceRenderingOff != forceOff)
            {
                copy.forceRenderingOff = forceOff;
            }

            // The copy wears the body's layer while drawing, so cameras cull it like the body.
            if (drawCopy)
            {
                GameObject copyObject = copy.gameObject;
                if (copyObject.layer != drawLayer)
                {
                    copyObject.layer = drawLayer;
                }
            }
        }
    }

    // Hides the first-person prop's renderers while the copy draws, remembering the ones this owner hid.
    private void HideDrawnFirstPersonRenderers()
    {
        if (firstPersonProp == null)
        {
            return;
        }

        RefreshRenderersIfStale(firstPersonProp, firstPersonRenderers, ref firstPersonHierarchyCount,
            ref firstPersonChildCount);
        for (int index = 0; index < firstPersonRenderers.Count; index++)
        {
            Renderer renderer = firstPersonRenderers[index];
            // Renderers already forced off are skipped and not recorded, so a hide made elsewhere
            // is never undone by the restore.
            if (renderer == null || renderer.forceRenderingOff)
            {
                continue;
            }

            renderer.forceRenderingOff = true;
            if (!hiddenFirstPersonRenderers.Contains(renderer))
            {
                hiddenFirstPersonRenderers.Add(renderer);
            }
        }
    }

    // Restores only the renderers this owner hid.
    private void RestoreHiddenFirstPersonRenderers()
    {
        for (int index = 0; index < hiddenFirstPersonRenderers.Count; index++)
        {
            Renderer renderer = hiddenFirstPersonRenderers[index];
            // Only renderers still forced off are touched; destroyed ones just leave with the
            // cleared list.
            if (renderer != null && renderer.forceRenderingOff)
            {
                renderer.forceRenderingOff = false;
            }
        }

        hiddenFirstPersonRenderers.Clear();
    }

    /// <summary>
    /// Rescans root for renderers, inactive ones included, only when its total hierarchy size or
    /// direct child count changed, or a cached renderer was destroyed. Callers must pass a live
    /// root.
    /// </summary>
    private static void RefreshRenderersIfStale(GameObject root, List<Renderer> renderers, ref int cachedHierarchyCount,
        ref int cachedChildCount)
    {
        Transform rootTransform = root.transform;
        int hierarchyCount = rootTransform.hierarchyCount;
        int childCount = rootTransform.childCount;
        bool stale = hierarchyCount != cachedHierarchyCount
                     || childCount != cachedChildCount;
        for (int index = 0; !stale && index < renderers.Count; index++)
        {
            if (renderers[index] == null)
            {
                stale = true;
            }
        }

        if (!stale)
        {
            return;
        }

        // This overload fills the given list, so the cached list object is reused.
        root.GetComponentsInChildren(true, renderers);
        cachedHierarchyCount = hierarchyCount;
        cachedChildCount = childCount;
    }

    /// <summary>
    /// Unhooks the camera callback and forgets every reference and cache. It does not restore
    /// hidden first-person renderers, so callers that need them back call
    /// RestoreHiddenFirstPersonRenderers first.
    /// </summary>
    private void ResetState()
    {
        if (subscribed)
        {
            try
            {
                RenderPipelineManager.beginCameraRendering -= beginCameraRenderingHandler;
            }
            catch
            {
            }

            subscribed = false;
        }

        bodyCopy = null;
        firstPersonProp = null;
        localBodyModel = null;
        ownerPlayer = null;
        resolvedBodyLayer = 0;
        ownViewCamera = null;
        logger = null;
        handle = "<none>";
        bodyCopyRenderers.Clear();
        firstPersonRenderers.Clear();
        hiddenFirstPersonRenderers.Clear();
        bodyCopyHierarchyCount = -1;
        bodyCopyChildCount = -1;
        firstPersonHierarchyCount = -1;
        firstPersonChildCount = -1;
        cameraFailureLogged = false;
    }
}
