// Stand-in for Unity's Playables and Animations APIs: graphs keep each playable's time, speed and
// input weights and advance them in GameTime mode; outputs are readable from their Animator.
// Clips are not sampled and nothing is skinned.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine.Playables
{
    public enum DirectorUpdateMode { DSPClock, GameTime, UnscaledGameTime, Manual }

    /// <summary>Shared state of one playable inside a graph.</summary>
    public sealed class PlayableNode
    {
        internal PlayableGraph.Data Graph;
        internal bool Destroyed;
        public double Time;
        public double Speed = 1d;
        public PlayableNode[] Inputs = Array.Empty<PlayableNode>();
        public float[] Weights = Array.Empty<float>();
        public AvatarMask[] Masks = Array.Empty<AvatarMask>();
        public bool ApplyFootIK = true;

        internal void Resize(int count)
        {
            Array.Resize(ref Inputs, count); Array.Resize(ref Weights, count);
            Array.Resize(ref Masks, count);
        }
    }

    public interface IPlayable { PlayableNode Node { get; } }

    public struct Playable : IPlayable
    {
        public Playable(PlayableNode node) { Node = node; }
        public PlayableNode Node { get; }
    }

    public struct PlayableGraph
    {
        internal sealed class Data
        {
            internal string Name;
            internal bool Playing;
            internal bool Destroyed;
            internal DirectorUpdateMode Mode = DirectorUpdateMode.GameTime;
            internal readonly List<PlayableNode> Nodes = new List<PlayableNode>();
            internal readonly List<Animations.AnimationPlayableOutput> Outputs = new List<Animations.AnimationPlayableOutput>();
        }

        internal static readonly List<Data> Graphs = new List<Data>();
        internal Data data;

        public static PlayableGraph Create(string name)
        {
            var d = new Data { Name = name };
            Graphs.Add(d);
            return new PlayableGraph { data = d };
        }

        public bool IsValid() => data != null && !data.Destroyed;
        public void SetTimeUpdateMode(DirectorUpdateMode mode) => data.Mode = mode;
        public void Play() => data.Playing = true;

        public void Destroy()
        {
            if (!IsValid()) throw new InvalidOperationException("The PlayableGraph is invalid.");
            data.Destroyed = true;
            foreach (PlayableNode n in data.Nodes) n.Destroyed = true;
            foreach (var o in data.Outputs) o.Animator?.outputs.Remove(o);
            Graphs.Remove(data);
        }

        public bool Connect<U, V>(U source, int sourceOutputPort, V destination, int destinationInputPort)
            where U : struct, IPlayable where V : struct, IPlayable
        {
            // The source port is ignored, and true is returned without checking whether the ports
            // exist or the input is already taken; an out-of-range input index throws here. Unity
            // validates the connection and can return false.
            destination.Node.Inputs[destinationInputPort] = source.Node;
            return true;
        }

        internal PlayableNode NewNode(int inputs)
        {
            var n = new PlayableNode { Graph = data };
            n.Resize(inputs);
            data.Nodes.Add(n);
            return n;
        }

        /// <summary>Advances every playing GameTime graph by delta times each playable's speed.</summary>
        internal static void AdvanceAll(float deltaTime)
        {
            foreach (Data g in Graphs.ToArray())
            {
                if (!g.Playing || g.Destroyed || g.Mode != DirectorUpdateMode.GameTime) continue;
                foreach (PlayableNode n in g.Nodes) n.Time += deltaTime * n.Speed;
            }
        }
    }

    public static class PlayableExtensions
    {
        public static bool IsValid<T>(this T p) where T : struct, IPlayable => p.Node != null && !p.Node.Destroyed;
        public static double GetTime<T>(this T p) where T : struct, IPlayable => p.Node.Time;
        public static void SetTime<T>(this T p, double time) where T : struct, IPlayable => p.Node.Time = time;
        public static double GetSpeed<T>(this T p) where T : struct, IPlayable => p.Node.Speed;
        public static void SetSpeed<T>(this T p, double speed) where T : struct, IPlayable => p.Node.Speed = speed;
        public static int GetInputCount<T>(this T p) where T : struct, IPlayable => p.Node.Inputs.Length;
        public static float GetInputWeight<T>(this T p, int index) where T : struct, IPlayable => p.Node.Weights[index];
        public static Playable GetInput<T>(this T p, int index) where T : struct, IPlayable => new Playable(p.Node.Inputs[index]);

        public static void SetInputWeight<T>(this T p, int index, float weight) where T : struct, IPlayable
        {
            if (index < 0 || index >= p.Node.Weights.Length) throw new ArgumentOutOfRangeException(nameof(index));
            p.Node.Weights[index] = weight;
        }
    }
}

namespace UnityEngine.Animations
{
    using UnityEngine.Playables;

    public struct AnimationClipPlayable : IPlayable
    {
        public PlayableNode Node { get; private set; }

        /// <summary>
        /// The clip is ignored and the node has no inputs; in Unity this playable plays that clip.
        /// </summary>
        public static AnimationClipPlayable Create(PlayableGraph graph, AnimationClip clip)
            => new AnimationClipPlayable { Node = graph.NewNode(0) };

        public void SetApplyFootIK(bool value) => Node.ApplyFootIK = value;
    }

    public struct AnimationLayerMixerPlayable : IPlayable
    {
        public PlayableNode Node { get; private set; }

        public static AnimationLayerMixerPlayable Create(PlayableGraph graph, int inputCount)
            => new AnimationLayerMixerPlayable { Node = graph.NewNode(inputCount) };

        /// <summary>
        /// Empty in this stub; in Unity it makes the layer blend additively.
        /// </summary>
        public void SetLayerAdditive(uint layerIndex, bool value) { }
        public void SetLayerMaskFromAvatarMask(uint layerIndex, AvatarMask mask) => Node.Masks[layerIndex] = mask;
    }

    public sealed class AnimationPlayableOutput
    {
        private PlayableGraph.Data graph;
        public Animator Animator { get; private set; }
        public string Name { get; private set; }
        public PlayableNode Source { get; private set; }
        public float Weight { get; private set; } = 1f;
        public Experimental.Animations.AnimationStreamSource StreamSource { get; internal set; }
        public ushort SortingOrder { get; internal set; }

        public static AnimationPlayableOutput Create(PlayableGraph graph, string name, Animator target)
        {
            var o = new AnimationPlayableOutput { graph = graph.data, Animator = target, Name = name };
            graph.data.Outputs.Add(o);
            target?.outputs.Add(o);
            return o;
        }

        internal bool IsOutputValid() => graph != null && !graph.Destroyed;
        public void SetSourcePlayable<T>(T playable) where T : struct, IPlayable => Source = playable.Node;
        public Playable GetSourcePlayable() => new Playable(Source);
        public void SetWeight(float weight) => Weight = weight;
        public float GetWeight() => Weight;
    }
}

namespace UnityEngine.Experimental.Animations
{
    using UnityEngine.Animations;

    public enum AnimationStreamSource { DefaultValues, PreviousInputs }

    public static class AnimationPlayableOutputExtensions
    {
        public static void SetAnimationStreamSource(this AnimationPlayableOutput output, AnimationStreamSource source) => output.StreamSource = source;
        public static void SetSortingOrder(this AnimationPlayableOutput output, ushort order) => output.SortingOrder = order;
    }
}
