/*
 * Binds the custom-suit switches to the BepInEx config file, in the same style as BlendingSettings:
 * each property reads the bound entry, or an in-memory value while unbound.
 */
using BepInEx.Configuration;

namespace NorlaTra.InteractionAnimationApi.CustomSuit
{
    internal static class CustomSuitSettings
    {
        /// <summary>
        /// The section heading under which the four entries are stored in the config file. Renaming
        /// it makes Bind create new entries, so values already saved under the old heading are no
        /// longer read.
        /// </summary>
        internal const string Section = "Custom Suits";

        private static ConfigEntry<bool> enableCompatibility;
        private static ConfigEntry<bool> proportionalThirdPersonProps;
        private static ConfigEntry<bool> scalePropsWithAvatar;
        private static ConfigEntry<bool> stabilizeFirstPersonArms;
        /// <summary>
        /// The unbound fallbacks start at true, the same defaults that Initialize passes to Bind.
        /// Before Initialize runs, and after Shutdown, behaviour therefore matches a fresh config
        /// unless a setter changed a fallback.
        /// </summary>
        private static bool unboundEnableCompatibility = true;
        private static bool unboundProportionalThirdPersonProps = true;
        private static bool unboundScalePropsWithAvatar = true;
        private static bool unboundStabilizeFirstPersonArms = true;

        internal static bool EnableCompatibility
        {
            // While unbound, the null-conditional yields a null bool and the ?? falls through to
            // the in-memory field. Once bound, the entry's value always wins.
            get => enableCompatibility?.Value ?? unboundEnableCompatibility;
            // A value set while unbound is kept only in memory. It is not copied into the config
            // when Initialize binds later, because the getter then reads the entry instead.
            set { if (enableCompatibility != null) enableCompatibility.Value = value; else unboundEnableCompatibility = value; }
        }

        internal static bool ProportionalThirdPersonProps
        {
            get => proportionalThirdPersonProps?.Value ?? unboundProportionalThirdPersonProps;
            set { if (proportionalThirdPersonProps != null) proportionalThirdPersonProps.Value = value; else unboundProportionalThirdPersonProps = value; }
        }

        internal static bool ScalePropsWithAvatar
        {
            get => scalePropsWithAvatar?.Value ?? unboundScalePropsWithAvatar;
            set { if (scalePropsWithAvatar != null) scalePropsWithAvatar.Value = value; else unboundScalePropsWithAvatar = value; }
        }

        internal static bool StabilizeFirstPersonArms
        {
            get => stabilizeFirstPersonArms?.Value ?? unboundStabilizeFirstPersonArms;
            set { if (stabilizeFirstPersonArms != null) stabilizeFirstPersonArms.Value = value; else unboundStabilizeFirstPersonArms = value; }
        }

        internal static void Initialize(ConfigFile config)
        {
            // With no config file every switch stays on its in-memory value.
            if (config == null) return;
            // Bind returns the value already stored in the file for this section and key when
            // there is one. Only a missing key gets the default true.
            enableCompatibility = config.Bind(Section, "Enable Compatibility", true,
                "Poses replacement avatars (ModelReplacementAPI, BetterLethalVRM) from the vanilla skeleton during interactions.");
            proportionalThirdPersonProps = config.Bind(Section, "Proportional Third Person Props", true,
                "Places third-person props on the replacement avatar's hand and bends its free hand toward them.");
            scalePropsWithAvatar = config.Bind(Section, "Scale Props With Avatar", true,
                "Scales third-person props with the replacement avatar's height.");
            stabilizeFirstPersonArms = config.Bind(Section, "Stabilize First Person Arms", true,
                "Rebuilds the replacement's first-person arms around the vanilla hands during interactions.");
        }

        /// <summary>
        /// The entries are only dropped here, so the getters go back to the unbound fields. Those
        /// fields still hold their last in-memory values, not the values that were read from the
        /// file.
        /// </summary>
        internal static void Shutdown()
        {
            enableCompatibility = null;
            proportionalThirdPersonProps = null;
            scalePropsWithAvatar = null;
            stabilizeFirstPersonArms = null;
        }
    }
}
