/*
 * Parses a manifest the way JsonUtility fills a [Serializable] class and checks the rules the
 * authoring code states. Every failure adds its own error code to the report, in order.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace NorlaTra.InteractionAnimationApi.Authoring
{
    /// <summary>
    /// The values are powers of two, so one layer can combine several viewers; All is 7.
    /// </summary>
    [Flags]
    internal enum InteractionAnimationViewerMask
    {
        None = 0,
        LocalFirstPerson = 1,
        LocalThirdPerson = 2,
        Remote = 4,
        All = LocalFirstPerson | LocalThirdPerson | Remote
    }

    [Flags]
    internal enum InteractionAnimationLayerYield
    {
        None = 0,
        Sprint = 1,
        HandsOnWall = 2
    }

    /// <summary>
    /// The report is valid exactly when no error code was added.
    /// </summary>
    internal sealed class InteractionAnimationValidationReport
    {
        internal List<string> Errors { get; } = new List<string>();
        internal bool IsValid => Errors.Count == 0;
    }

    internal static class InteractionAnimationManifestValidator
    {
        /// <summary>
        /// Only 2 passes. Any other value records an error, but the remaining checks still run.
        /// </summary>
        internal const int SupportedSchemaVersion = 2;

        /// <summary>The manifest is handed out only when the report is valid.</summary>
        internal static InteractionAnimationValidationReport Parse(string json, out InteractionAnimationManifest manifest)
        {
            var report = new InteractionAnimationValidationReport();
            manifest = null;
            // Null or blank text stops here with manifest.empty as the only error.
            if (string.IsNullOrWhiteSpace(json))
            {
                report.Errors.Add("manifest.empty");
                return report;
            }

            InteractionAnimationManifest parsed;
            // A thrown exception and a null result both become manifest.json_invalid. It returns
            // early because every later check needs the parsed object.
            try { parsed = JsonUtility.FromJson<InteractionAnimationManifest>(json); }
            catch (Exception) { parsed = null; }
            if (parsed == null)
            {
                report.Errors.Add("manifest.json_invalid");
                return report;
            }

            if (parsed.schemaVersion != SupportedSchemaVersion) report.Errors.Add("manifest.schema_version_unsupported");
            if (string.IsNullOrWhiteSpace(parsed.interactionId)) report.Errors.Add("manifest.interaction_id_missing");

            // A missing body is replaced by a default one, so the layer checks run against default
            // values.
            InteractionAnimationManifest.BodyManifest body = parsed.body ?? new InteractionAnimationManifest.BodyManifest();
            if (InteractionAnimationLayerSpecs.Resolve(body).Length > InteractionAnimationLayerSpecs.MaxLayers)
                report.Errors.Add("body.layers_too_many");

            // The two named body layers come first, then each layer's name; all of them are
            // checked against the reserved names below.
            var names = new List<string> { body.fullBodyLayer, body.firstPersonArmsLayer };
            foreach (InteractionAnimationManifest.LayerManifest layer in body.layers ?? Array.Empty<InteractionAnimationManifest.LayerManifest>())
            {
                if (layer == null) continue;
                names.Add(layer.name);
                foreach (string viewer in layer.viewers ?? Array.Empty<string>())
                    if (!InteractionAnimationLayerSpecs.TryParseViewer(viewer, out _)) AddOnce(report, "body.layer_viewer_unknown");
                foreach (string yield in layer.yieldTo ?? Array.Empty<string>())
                    if (!InteractionAnimationLayerSpecs.TryParseYield(yield, out _)) AddOnce(report, "body.layer_yield_unknown");
            }
            foreach (string name in names)
                if (InteractionAnimationLayerSpecs.IsReservedLayerName(name)) AddOnce(report, "body.layer_reserved_name");

            // On any error, manifest stays null.
            if (report.IsValid) manifest = parsed;
            return report;
        }

        /// <summary>
        /// Returns an empty string when the report is null or holds no errors.
        /// </summary>
        internal static string GetFirstErrorCode(InteractionAnimationValidationReport report)
            => report != null && report.Errors.Count > 0 ? report.Errors[0] : string.Empty;

        private static void AddOnce(InteractionAnimationValidationReport report, string code)
        {
            if (!report.Errors.Contains(code)) report.Errors.Add(code);
        }
    }
}
