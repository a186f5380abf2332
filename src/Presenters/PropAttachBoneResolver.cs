/*
 * Picks the bone a prop is attached to under a root, using lookups passed in by the caller so the
 * same rule works for any reference type.
 */
using System;
using UnityEngine;
using NorlaTra.InteractionAnimationApi.Authoring;

namespace NorlaTra.InteractionAnimationApi.Presenters
{
    internal static class PropAttachBoneResolver
    {
        internal static T Resolve<T>(
            T root,
            InteractionAnimationManifest.PropManifest prop,
            Func<T, string, T> findExactPath,
            Func<T, string, T> findRecursiveName)
            where T : class
        {
            // A null root or prop, or a blank path, gives null without calling either lookup.
            if (root == null || prop == null || string.IsNullOrWhiteSpace(prop.attachBonePath))
            {
                return null;
            }

            // The code-only legacy flag chooses a recursive search by name; otherwise the path
            // must match exactly.
            return prop.useLegacyRecursiveAttachBoneLookup
                ? findRecursiveName(root, prop.attachBonePath)
                : findExactPath(root, prop.attachBonePath);
        }
    }
}
