// Stand-in for Unity's player loop and frame driver. EngineHost.RunFrame is the host's one call per
// frame: the loop's phases run in order, and the built-in systems inside them run FixedUpdate,
// Update, graph time, LateUpdate (by DefaultExecutionOrder), onBeforeRender and camera rendering.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine.LowLevel;
using UnityEngine.Playables;
using UnityEngine.Rendering;

namespace UnityEngine.LowLevel
{
    public struct PlayerLoopSystem
    {
        public Type type;
        public PlayerLoopSystem[] subSystemList;
        public UpdateFunction updateDelegate;
        public delegate void UpdateFunction();
    }

    public static class PlayerLoop
    {
        private static PlayerLoopSystem current = GetDefaultPlayerLoop();

        public static PlayerLoopSystem GetCurrentPlayerLoop() => current;
        public static void SetPlayerLoop(PlayerLoopSystem loop) => current = loop;

        /// <summary>
        /// This loop holds only four phases of one or two systems each. Unity's default loop has
        /// many more, so searching it for other system types finds nothing here.
        /// </summary>
        public static PlayerLoopSystem GetDefaultPlayerLoop()
        {
            PlayerLoopSystem Phase(Type t, params (Type, PlayerLoopSystem.UpdateFunction)[] children) => new PlayerLoopSystem
            {
                type = t,
                subSystemList = children.Select(c => new PlayerLoopSystem { type = c.Item1, updateDelegate = c.Item2 }).ToArray()
            };
            return new PlayerLoopSystem
            {
                subSystemList = new[]
                {
                    Phase(typeof(global::UnityEngine.PlayerLoop.FixedUpdate), (typeof(global::UnityEngine.PlayerLoop.FixedUpdate.ScriptRunBehaviourFixedUpdate), EngineHost.RunFixedUpdate)),
                    Phase(typeof(global::UnityEngine.PlayerLoop.Update), (typeof(global::UnityEngine.PlayerLoop.Update.ScriptRunBehaviourUpdate), EngineHost.RunUpdate)),
                    Phase(typeof(global::UnityEngine.PlayerLoop.PreLateUpdate),
                        (typeof(global::UnityEngine.PlayerLoop.PreLateUpdate.DirectorUpdateAnimationBegin), EngineHost.RunGraphs),
                        (typeof(global::UnityEngine.PlayerLoop.PreLateUpdate.ScriptRunBehaviourLateUpdate), EngineHost.RunLateUpdate)),
                    Phase(typeof(global::UnityEngine.PlayerLoop.PostLateUpdate),
                        (typeof(global::UnityEngine.PlayerLoop.PostLateUpdate.UpdateAllRenderers), EngineHost.RunRendering))
                }
            };
        }
    }
}

namespace UnityEngine.PlayerLoop
{
    public struct FixedUpdate { public struct ScriptRunBehaviourFixedUpdate { } }
    public struct Update { public struct ScriptRunBehaviourUpdate { } }
    public struct PreLateUpdate { public struct DirectorUpdateAnimationBegin { } public struct ScriptRunBehaviourLateUpdate { } }
    public struct PostLateUpdate { public struct UpdateAllRenderers { } }
}

namespace UnityEngine
{
    public static class EngineHost
    {
        public const float FixedDeltaTime = 0.02f;
        private static float frameDelta;

        /// <summary>Runs one frame of the current player loop.</summary>
        public static void RunFrame(float deltaTime = 1f / 60f)
        {
            Time.frameCount++;
            frameDelta = deltaTime;
            Time.deltaTime = deltaTime;
            Time.time += deltaTime;
            PlayerLoopSystem root = LowLevel.PlayerLoop.GetCurrentPlayerLoop();
            foreach (PlayerLoopSystem phase in root.subSystemList ?? Array.Empty<PlayerLoopSystem>())
            {
                phase.updateDelegate?.Invoke();
                foreach (PlayerLoopSystem system in phase.subSystemList ?? Array.Empty<PlayerLoopSystem>())
                    system.updateDelegate?.Invoke();
            }
        }

        /// <summary>
        /// FixedUpdate runs exactly once per frame with deltaTime set to 0.02, whatever the frame
        /// delta. Unity runs it as many times as the accumulated time calls for, zero included.
        /// </summary>
        internal static void RunFixedUpdate()
        {
            Time.deltaTime = FixedDeltaTime;
            Run("FixedUpdate");
            Time.deltaTime = frameDelta;
        }

        internal static void RunUpdate()
        {
            foreach (MonoBehaviour b in Ordered()) if (!b.started && b.isActiveAndEnabled) { b.started = true; b.Send("Start"); }
            Run("Update");
        }

        internal static void RunGraphs() => PlayableGraph.AdvanceAll(Time.deltaTime);
        internal static void RunLateUpdate() => Run("LateUpdate");

        internal static void RunRendering()
        {
            Application.InvokeBeforeRender();
            RenderPipelineManager.RenderCameras();
        }

        private static void Run(string message)
        {
            foreach (MonoBehaviour b in Ordered())
                if (b.isActiveAndEnabled && b.Has(message)) b.Send(message);
        }

        private static List<MonoBehaviour> Ordered()
            => MonoBehaviour.All.ToList().OrderBy(b => b.GetType().GetCustomAttribute<DefaultExecutionOrder>()?.order ?? 0).ToList();
    }
}
