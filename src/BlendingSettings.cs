/*
 * Binds the smooth-blending switch to a BepInEx config file and exposes it through one static
 * property. Before binding and after Shutdown, the property falls back to an in-memory value.
 * Initialize binds the entry with a default of true, then uses reflection to strip listed retired
 * keys from the file's orphaned entries, saving only when one was removed.
 */
using System.Collections.Generic;
using System.Reflection;
using BepInEx.Configuration;
using BepInEx.Logging;

namespace NorlaTra.InteractionAnimationApi
{
    internal static class BlendingSettings
    {
        internal const string Section = "Blending";
        internal const string SmoothBlendingKey = "Smooth Blending";
        internal const string SmoothBlendingDescription =
            "Eases interaction layer fades and blends every interaction back into the player's live vanilla pose when it ends. Off gives straight-line fades and a one-frame return to vanilla.";

        private static readonly ConfigDefinition[] RetiredEntries = new ConfigDefinition[]
        {
            new ConfigDefinition("Interaction Animation API Restore Diagnostics", "Restore State Mode")
        };

        private static ConfigEntry<bool> smoothBlending;
        /// <summary>
        /// Holds the switch while no config entry is bound. It is never copied from the entry, so
        /// after Shutdown the getter returns the last value set while unbound, or true if none was
        /// set.
        /// </summary>
        private static bool unboundSmoothBlending = true;
        /// <summary>
        /// Static, so the missing-property warning is logged at most once for the life of this
        /// type, even across several config files.
        /// </summary>
        private static bool pruneUnavailableLogged;

        internal static bool SmoothBlending
        {
            get => smoothBlending?.Value ?? unboundSmoothBlending;
            set
            {
                if (smoothBlending != null) smoothBlending.Value = value;
                else unboundSmoothBlending = value;
            }
        }

        internal static void Initialize(ConfigFile config, ManualLogSource log)
        {
            if (config == null) return;
            smoothBlending = config.Bind(
                Section,
                SmoothBlendingKey,
                true,
                SmoothBlendingDescription);
            PruneRetiredEntries(config, log);
        }

        internal static bool PruneRetiredEntries(ConfigFile config, ManualLogSource log)
        {
            if (config == null) return false;
            // OrphanedEntries is read by reflection whether public or not. If the property is
            // absent or is not a dictionary keyed by ConfigDefinition, pruning is skipped.
            var orphans = typeof(ConfigFile)
                .GetProperty("OrphanedEntries", BindingFlags.Instance | BindingFlags.NonPublic
                    | BindingFlags.Public)
                ?.GetValue(config) as IDictionary<ConfigDefinition, string>;
            if (orphans == null)
            {
                if (!pruneUnavailableLogged)
                {
                    pruneUnavailableLogged = true;
                    log?.LogWarning("[LCInteractionAnimationAPI] config.prune_unavailable: " +
                        "ConfigFile.OrphanedEntries is missing; retired entries stay in the config file.");
                }
                return false;
            }
            bool changed = false;
            for (int i = 0; i < RetiredEntries.Length; i++)
            {
                changed |= orphans.Remove(RetiredEntries[i]);
            }
            // Saves only when at least one retired key was removed, so an unchanged file is not
            // rewritten.
            if (changed) config.Save();
            return changed;
        }

        internal static void Shutdown()
        {
            smoothBlending = null;
        }
    }
}
