/*
 * Defines the serializable manifest for one interaction animation and turns its body layer
 * settings into runtime layer specs. TryParse hands the JSON to the validator and reports its
 * first error code. InteractionAnimationLayerSpecs.Resolve flattens the full-body layer, the
 * first-person arms layer and each named custom layer into one array, in that order. Viewer and
 * yield strings become flag masks along the way.
 */
using System;
using UnityEngine;
using BodyManifest = NorlaTra.InteractionAnimationApi.Authoring.InteractionAnimationManifest.BodyManifest;
using LayerManifest = NorlaTra.InteractionAnimationApi.Authoring.InteractionAnimationManifest.LayerManifest;

namespace NorlaTra.InteractionAnimationApi.Authoring
{
    /// <summary>
    /// Settings for one resolved animator layer: its name, which viewers see it, its weight, and
    /// which states it yields to. A weight equal to FollowRampWeight is the -1 marker.
    /// </summary>
    internal readonly struct InteractionAnimationLayerSpec
    {
        internal InteractionAnimationLayerSpec(
            string name,
            InteractionAnimationViewerMask viewers,
            float weight,
            InteractionAnimationLayerYield yield)
        {
            Name = name;
            Viewers = viewers;
            Weight = weight;
            Yield = yield;
        }

        internal string Name { get; }
        internal InteractionAnimationViewerMask Viewers { get; }
        internal float Weight { get; }
        internal InteractionAnimationLayerYield Yield { get; }
    }

    internal static class InteractionAnimationLayerSpecs
    {
        /// <summary>
        /// Mecanim caps authored layers globally. The reserved vanilla-facing layers are
        /// used by the game/runtime and are never valid custom overlay names.
        /// </summary>
        internal const int MaxLayers = 8;
        /// <summary>
        /// Marker weight. Resolve writes it for the arms layer and for any negative full-body
        /// weight.
        /// </summary>
        internal const float FollowRampWeight = -1f;
        internal static readonly string[] ReservedLayerNames = new string[]
        {
            "Base Layer",
            "EmotesNoArms",
            "HoldingItemsRightHand",
            "UpperBodyEmotes",
            "HoldingItemsBothHands",
            "SpecialAnimations"
        };

        /// <summary>
        /// Counts first so the array is sized exactly: one entry each for a non-blank full-body or
        /// arms layer, plus each custom layer with a non-blank name. For example, fullBodyLayer
        /// "A", no arms layer, and layers [named "B", null, blank] give two specs, A then B.
        /// Reserved names are not checked here.
        /// </summary>
        internal static InteractionAnimationLayerSpec[] Resolve(BodyManifest body)
        {
            if (body == null)
            {
                return Array.Empty<InteractionAnimationLayerSpec>();
            }

            LayerManifest[] authored = body.layers ?? Array.Empty<LayerManifest>();
            bool hasFullBody = !string.IsNullOrWhiteSpace(body.fullBodyLayer);
            bool hasArms = !string.IsNullOrWhiteSpace(body.firstPersonArmsLayer);
            int count = (hasFullBody ? 1 : 0) + (hasArms ? 1 : 0);
            for (int i = 0; i < authored.Length; i++)
            {
                if (HasName(authored[i])) count++;
            }

            InteractionAnimationLayerSpec[] resolved = new InteractionAnimationLayerSpec[count];
            int index = 0;
            if (hasFullBody)
            {
                // The full-body and arms layers are visible to all viewers and yield to nothing.
                resolved[index++] = new InteractionAnimationLayerSpec(
                    body.fullBodyLayer,
                    InteractionAnimationViewerMask.All,
                    body.fullBodyLayerWeight < 0f ? FollowRampWeight : body.fullBodyLayerWeight,
                    InteractionAnimationLayerYield.None);
            }
            if (hasArms)
            {
                resolved[index++] = new InteractionAnimationLayerSpec(
                    body.firstPersonArmsLayer,
                    InteractionAnimationViewerMask.All,
                    FollowRampWeight,
                    InteractionAnimationLayerYield.None);
            }

            for (int i = 0; i < authored.Length; i++)
            {
                LayerManifest layer = authored[i];
                if (!HasName(layer))
                {
                    continue;
                }

                // Custom layer weights pass through unchanged, so the default is already
                // FollowRampWeight.
                resolved[index++] = new InteractionAnimationLayerSpec(
                    layer.name,
                    ParseViewers(layer.viewers),
                    layer.weight,
                    ParseYields(layer.yieldTo));
            }

            return resolved;
        }

        /// <summary>
        /// Matching is ordinal and case-sensitive, so "Remote" fails. Unknown strings give None and
        /// false.
        /// </summary>
        internal static bool TryParseViewer(string value, out InteractionAnimationViewerMask viewer)
        {
            if (string.Equals(value, "localFirstPerson", StringComparison.Ordinal))
            {
                viewer = InteractionAnimationViewerMask.LocalFirstPerson;
                return true;
            }

            if (string.Equals(value, "localThirdPerson", StringComparison.Ordinal))
            {
                viewer = InteractionAnimationViewerMask.LocalThirdPerson;
                return true;
            }

            if (string.Equals(value, "remote", StringComparison.Ordinal))
            {
                viewer = InteractionAnimationViewerMask.Remote;
                return true;
            }

            viewer = InteractionAnimationViewerMask.None;
            return false;
        }

        /// <summary>
        /// Matching is ordinal and case-sensitive; unknown strings give None and false.
        /// </summary>
        internal static bool TryParseYield(string value, out InteractionAnimationLayerYield yield)
        {
            if (string.Equals(value, "sprint", StringComparison.Ordinal))
            {
                yield = InteractionAnimationLayerYield.Sprint;
                return true;
            }

            if (string.Equals(value, "handsOnWall", StringComparison.Ordinal))
            {
                yield = InteractionAnimationLayerYield.HandsOnWall;
                return true;
            }

            yield = InteractionAnimationLayerYield.None;
            return false;
        }

        internal static bool IsReservedLayerName(string name)
        {
            return Array.IndexOf(ReservedLayerNames, name) >= 0;
        }

        private static bool HasName(LayerManifest layer)
        {
            return layer != null && !string.IsNullOrWhiteSpace(layer.name);
        }

        /// <summary>
        /// A null or empty list gives All. Otherwise recognized names are OR-ed and unknown ones
        /// skipped, so a list of only unknown names gives None. For example, ["remote",
        /// "localFirstPerson"] gives Remote|LocalFirstPerson.
        /// </summary>
        private static InteractionAnimationViewerMask ParseViewers(string[] values)
        {
            if (values == null || values.Length == 0)
            {
                return InteractionAnimationViewerMask.All;
            }

            InteractionAnimationViewerMask result = InteractionAnimationViewerMask.None;
            for (int i = 0; i < values.Length; i++)
            {
                if (TryParseViewer(values[i], out InteractionAnimationViewerMask viewer))
                {
                    result |= viewer;
                }
            }
            return result;
        }

        /// <summary>
        /// Unlike viewers, a null or empty list gives None, meaning the layer yields to nothing.
        /// Recognized names combine as flags.
        /// </summary>
        private static InteractionAnimationLayerYield ParseYields(string[] values)
        {
            InteractionAnimationLayerYield result = InteractionAnimationLayerYield.None;
            if (values == null)
            {
                return result;
            }

            for (int i = 0; i < values.Length; i++)
            {
                if (TryParseYield(values[i], out InteractionAnimationLayerYield yield))
                {
                    result |= yield;
                }
            }
            return result;
        }
    }

    /// <summary>
    /// Serializable x/y/z triple used in manifest fields; ToUnityVector3 converts it for Unity
    /// APIs.
    /// </summary>
    [Serializable]
    public struct InteractionAnimationVector3
    {
        public float x;
        public float y;
        public float z;

        public InteractionAnimationVector3(float x, float y, float z)
        {
            this.x = x;
            this.y = y;
            this.z = z;
        }

        internal Vector3 ToUnityVector3()
        {
            return new Vector3(x, y, z);
        }
    }

    /// <summary>
    /// Field initializers give the defaults, so every nested section and array is non-null on a
    /// newly constructed manifest.
    /// </summary>
    [Serializable]
    public sealed class InteractionAnimationManifest
    {
        public int schemaVersion = 2;
        public string interactionId = string.Empty;
        public string bundleInternalName = string.Empty;
        public float durationSeconds;
        public LocalViewmodelManifest localViewmodel = new LocalViewmodelManifest();
        public BodyManifest body = new BodyManifest();

        /// <summary>
        /// Returns the validator's verdict, with reason taken from the first error code in its
        /// report. Parsing and validation are a single step.
        /// </summary>
        public static bool TryParse(string json, out InteractionAnimationManifest manifest, out string reason)
        {
            InteractionAnimationValidationReport report = InteractionAnimationManifestValidator.Parse(json, out manifest);
            reason = InteractionAnimationManifestValidator.GetFirstErrorCode(report);
            return report.IsValid;
        }

        [Serializable]
        public sealed class LocalViewmodelManifest
        {
            public string bundleFileName = string.Empty;
            public string prefabAssetName = string.Empty;
            public string controllerAssetName = string.Empty;
            public string activeBool = string.Empty;
            public string enterTrigger = string.Empty;
            public string exitTrigger = string.Empty;
            public string cameraAnchorPath = string.Empty;
            public InteractionAnimationVector3 cameraLocalPosition = new InteractionAnimationVector3(0f, 0f, 0f);
            public InteractionAnimationVector3 cameraLocalEuler = new InteractionAnimationVector3(0f, 0f, 0f);
            public float exitSeconds;
            public bool hideVanillaFirstPersonArms;
            /// <summary>
            /// Scale defaults to 1 on each axis, while the camera offset and rotation default to
            /// zero.
            /// </summary>
            public InteractionAnimationVector3 localScale = new InteractionAnimationVector3(1f, 1f, 1f);
            public string[] prefabRenderersToHide = Array.Empty<string>();
            public string[] prefabRenderersToShow = Array.Empty<string>();
        }

        [Serializable]
        public sealed class BodyManifest
        {
            public bool enabled;
            public string bundleFileName = string.Empty;
            public string controllerAssetName = string.Empty;
            public string activeBool = string.Empty;
            public string enterTrigger = string.Empty;
            public string exitTrigger = string.Empty;
            public string fullBodyLayer = string.Empty;
            public string firstPersonArmsLayer = string.Empty;
            public LayerManifest[] layers = Array.Empty<LayerManifest>();
            public float layerWeightRampSeconds;
            public float enterLayerFadeSeconds;
            public float naturalEndLayerFadeSeconds;
            /// <summary>
            /// startLayerWeight defaults to 1. fullBodyLayerWeight defaults to FollowRampWeight;
            /// Resolve maps any negative value to it.
            /// </summary>
            public float startLayerWeight = 1f;
            public float fullBodyLayerWeight = InteractionAnimationLayerSpecs.FollowRampWeight;
            public bool rebuildRigBuilders;
            public float exitSeconds;
            public string movementParameter = string.Empty;
            /// <summary>
            /// preserveGameplayCamera, stopOnGameplayCameraDisplacement and
            /// stopOnVanillaSpecialAnimation default to true; the other flags here default to
            /// false.
            /// </summary>
            public bool preserveGameplayCamera = true;
            public bool stopOnGameplayCameraDisplacement = true;
            public bool stabilizeLocalCameraPosition;
            public bool localCameraOwnedExternally;
            public bool stopOnVanillaSpecialAnimation = true;
            public ClipPackManifest clipPack = new ClipPackManifest();
            public PropManifest prop = new PropManifest();
        }

        [Serializable]
        public sealed class LayerManifest
        {
            public string name = string.Empty;
            public string[] viewers = Array.Empty<string>();
            /// <summary>
            /// The weight defaults to FollowRampWeight. Empty viewers resolve to All and empty
            /// yieldTo resolves to None.
            /// </summary>
            public float weight = InteractionAnimationLayerSpecs.FollowRampWeight;
            public string[] yieldTo = Array.Empty<string>();
        }

        [Serializable]
        public sealed class PropManifest
        {
            public bool enabled;
            public string prefabAssetName = string.Empty;
            /// <summary>
            /// A blank path makes PropAttachBoneResolver return null.
            /// </summary>
            public string attachBonePath = string.Empty;
            public InteractionAnimationVector3 localPosition = new InteractionAnimationVector3(0f, 0f, 0f);
            public InteractionAnimationVector3 localEulerAngles = new InteractionAnimationVector3(0f, 0f, 0f);
            public float localScale = 1.0f;
            /// <summary>
            /// Marked NonSerialized and internal. PropAttachBoneResolver reads it to choose a
            /// recursive name search over an exact path lookup.
            /// </summary>
            [NonSerialized]
            internal bool useLegacyRecursiveAttachBoneLookup;
            public float releaseSeconds;
            /// <summary>
            /// Instantiate a second, local-only copy of the prop for the local player's own body.
            /// </summary>
            public bool localBodyCopy;
        }

        [Serializable]
        public sealed class ClipPackManifest
        {
            public bool enabled;
            public string bundleFileName = string.Empty;
            public string bundleInternalName = string.Empty;
            /// <summary>
            /// Each override pairs a slot name with a clip name.
            /// </summary>
            public ClipOverrideManifest[] overrides = Array.Empty<ClipOverrideManifest>();
        }

        [Serializable]
        public sealed class ClipOverrideManifest
        {
            public string slot = string.Empty;
            public string clip = string.Empty;
        }
    }
}
