/*
 * Keeps one ExitPoseBlendBeforeAnimationPass system at the head of Unity's PreLateUpdate phase so
 * ExitPoseBlend.BeforeAnimationPass runs each frame. Each edit reads the loop through ReadLoop,
 * builds new arrays instead of changing the ones it read, and calls WriteLoop only when something
 * changed. EnsureInstalled rechecks the live loop, so if the loop is replaced elsewhere the pass
 * gets reinserted.
 */
using System;
using UnityEngine.LowLevel;
using UnityEngine.PlayerLoop;

namespace NorlaTra.InteractionAnimationApi.Presenters
{
    internal static partial class ExitPoseBlendPlayerLoop
    {
        /// <summary>
        /// Set by Install and Uninstall, but it can go stale if the loop is replaced elsewhere.
        /// </summary>
        internal static bool IsInstalled { get; private set; }

        /// <summary>
        /// These default to Unity's live player loop, and reassigning them redirects every read and
        /// write below.
        /// </summary>
        internal static Func<PlayerLoopSystem> ReadLoop = PlayerLoop.GetCurrentPlayerLoop;
        internal static Action<PlayerLoopSystem> WriteLoop = PlayerLoop.SetPlayerLoop;

        internal static bool Install()
        {
            PlayerLoopSystem root = ReadLoop();
            // If the pass is already present in some phase, nothing is written, so repeated calls
            // add no duplicate.
            if (!Contains(root, typeof(ExitPoseBlendBeforeAnimationPass)))
            {
                var system = new PlayerLoopSystem
                {
                    type = typeof(ExitPoseBlendBeforeAnimationPass),
                    updateDelegate = ExitPoseBlend.BeforeAnimationPass
                };
                // If the root has no PreLateUpdate phase, the loop is left unchanged.
                if (!TryInsertAtPhaseHead(ref root, typeof(PreLateUpdate), system))
                {
                    IsInstalled = false;
                    return false;
                }
                WriteLoop(root);
            }
            IsInstalled = true;
            return true;
        }

        internal static bool EnsureInstalled()
        {
            // The flag alone may be stale, so the live loop is searched as well.
            if (IsInstalled && Contains(ReadLoop(), typeof(ExitPoseBlendBeforeAnimationPass)))
            {
                return true;
            }
            return Install();
        }

        internal static void Uninstall()
        {
            // Cleared first, so it reads false even when the pass was absent.
            IsInstalled = false;
            PlayerLoopSystem root = ReadLoop();
            if (TryRemove(ref root, typeof(ExitPoseBlendBeforeAnimationPass)))
            {
                WriteLoop(root);
            }
        }

        /// <summary>
        /// Checks only each phase's direct children, not deeper levels.
        /// </summary>
        internal static bool Contains(PlayerLoopSystem root, Type systemType)
        {
            if (root.subSystemList == null)
            {
                return false;
            }
            for (int i = 0; i < root.subSystemList.Length; i++)
            {
                PlayerLoopSystem[] children = root.subSystemList[i].subSystemList;
                if (children != null && IndexOf(children, systemType) >= 0)
                {
                    return true;
                }
            }
            return false;
        }

        internal static bool TryInsertAtPhaseHead(ref PlayerLoopSystem root, Type phaseType, PlayerLoopSystem system)
        {
            if (root.subSystemList == null)
            {
                return false;
            }
            for (int i = 0; i < root.subSystemList.Length; i++)
            {
                if (root.subSystemList[i].type != phaseType)
                {
                    continue;
                }
                // A phase with no children ends up holding only the new system.
                PlayerLoopSystem[] children = root.subSystemList[i].subSystemList ?? Array.Empty<PlayerLoopSystem>();
                PlayerLoopSystem[] nextChildren = new PlayerLoopSystem[children.Length + 1];
                nextChildren[0] = system;
                Array.Copy(children, 0, nextChildren, 1, children.Length);
                // PlayerLoopSystem is a struct, so assigning into the cloned array leaves the
                // array read from the loop untouched.
                PlayerLoopSystem[] nextSystems = (PlayerLoopSystem[])root.subSystemList.Clone();
                nextSystems[i].subSystemList = nextChildren;
                root.subSystemList = nextSystems;
                return true;
            }
            return false;
        }

        /// <summary>
        /// Drops every entry of the type from every phase, counting the survivors first to size the
        /// array. For example, [A, Pass, B, Pass] gives kept 2 and becomes [A, B]. Returns false,
        /// with root unchanged, when no phase held the type.
        /// </summary>
        internal static bool TryRemove(ref PlayerLoopSystem root, Type systemType)
        {
            if (root.subSystemList == null)
            {
                return false;
            }
            PlayerLoopSystem[] nextSystems = null;
            for (int i = 0; i < root.subSystemList.Length; i++)
            {
                PlayerLoopSystem[] children = root.subSystemList[i].subSystemList;
                if (children == null || IndexOf(children, systemType) < 0)
                {
                    continue;
                }
                int kept = 0;
                for (int j = 0; j < children.Length; j++)
                {
                    if (children[j].type != systemType)
                    {
                        kept++;
                    }
                }
                var nextChildren = new PlayerLoopSystem[kept];
                kept = 0;
                for (int j = 0; j < children.Length; j++)
                {
                    if (children[j].type != systemType)
                    {
                        nextChildren[kept++] = children[j];
                    }
                }
                // Cloned only once, on the first matching phase, so later phases edit the same
                // copy.
                if (nextSystems == null)
                {
                    nextSystems = (PlayerLoopSystem[])root.subSystemList.Clone();
                }
                nextSystems[i].subSystemList = nextChildren;
            }
            if (nextSystems == null)
            {
                return false;
            }
            root.subSystemList = nextSystems;
            return true;
        }

        private static int IndexOf(PlayerLoopSystem[] systems, Type systemType)
        {
            for (int i = 0; i < systems.Length; i++)
            {
                if (systems[i].type == systemType)
                {
                    return i;
                }
            }
            return -1;
        }
    }
}
