// Stand-in for Unity engine components: renderers, cameras, animator with a humanoid map the host
// sets, clips, masks, physics and effect components, Time and Application. Nothing is drawn.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.Playables;
using UnityEngine.Animations;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public static class Time
    {
        public static int frameCount { get; internal set; }
        public static float deltaTime { get; internal set; }
        public static float time { get; internal set; }
    }

    public static class Application
    {
        public static event Action onBeforeRender;
        internal static void InvokeBeforeRender() => onBeforeRender?.Invoke();
    }

    public class Material : Object { }

    public sealed class Mesh : Object
    {
        public Matrix4x4[] bindposes { get; set; } = Array.Empty<Matrix4x4>();
    }

    public class Renderer : Component
    {
        public bool enabled { get; set; } = true;
        public bool forceRenderingOff { get; set; }
        public ShadowCastingMode shadowCastingMode { get; set; } = ShadowCastingMode.On;
        public uint renderingLayerMask { get; set; } = 1u;
        public Material[] sharedMaterials { get; set; } = Array.Empty<Material>();
        public Material sharedMaterial => sharedMaterials.Length > 0 ? sharedMaterials[0] : null;
        /// <summary>
        /// Bounds here are a zero-size box at the transform's position, whereas Unity gives the
        /// world-space box around the drawn mesh.
        /// </summary>
        public Bounds bounds => new Bounds(transform.position, Vector3.zero);

        /// <summary>True when an enabled camera's culling mask holds this renderer's layer.</summary>
        public bool isVisible => enabled && !forceRenderingOff && gameObject.activeInHierarchy
            && Camera.Enabled().Any(c => (c.cullingMask & (1 << gameObject.layer)) != 0);
    }

    public sealed class MeshRenderer : Renderer { }

    public sealed class SkinnedMeshRenderer : Renderer
    {
        public bool updateWhenOffscreen { get; set; }
        public Mesh sharedMesh { get; set; }
        public Transform[] bones { get; set; } = Array.Empty<Transform>();
    }

    public sealed class Camera : Behaviour
    {
        public int cullingMask { get; set; } = -1;
        internal static IEnumerable<Camera> Enabled()
            => MonoBehaviourless.Cameras.Where(c => c != null && c.isActiveAndEnabled).ToArray();
        internal Camera() { MonoBehaviourless.Cameras.Add(this); }
    }

    internal static class MonoBehaviourless
    {
        internal static readonly List<Camera> Cameras = new List<Camera>();
    }

    public sealed class Light : Behaviour { }
    public sealed class AudioSource : Behaviour { }
    public class Collider : Component { }
    public sealed class Rigidbody : Component { }
    public class Joint : Component { }

    public enum ParticleSystemStopBehavior { StopEmittingAndClear, StopEmitting }

    public sealed class ParticleSystem : Component
    {
        public bool isPlaying { get; private set; } = true;
        private bool emissionEnabled = true;
        /// <summary>
        /// Both arguments are ignored and only isPlaying changes. In Unity, StopEmitting lets live
        /// particles finish, and withChildren also stops child systems.
        /// </summary>
        public void Stop(bool withChildren, ParticleSystemStopBehavior stopBehavior) => isPlaying = false;
        public EmissionModule emission => new EmissionModule(this);

        public struct EmissionModule
        {
            private readonly ParticleSystem system;
            internal EmissionModule(ParticleSystem system) { this.system = system; }
            public bool enabled { get => system.emissionEnabled; set => system.emissionEnabled = value; }
        }
    }

    public sealed class AnimationClip : Object
    {
        /// <summary>Set by the host, which has no clip assets.</summary>
        public float length { get; set; }
    }

    public sealed class AvatarMask : Object
    {
        private string[] paths = Array.Empty<string>();

        public int transformCount
        {
            get => paths.Length;
            set => Array.Resize(ref paths, value);
        }

        public void SetTransformPath(int index, string path) => paths[index] = path;
        /// <summary>
        /// The body is empty here, so the mask keeps no active flags, whereas Unity records whether
        /// each transform path is part of the mask.
        /// </summary>
        public void SetTransformActive(int index, bool value) { }
    }

    public enum AnimatorCullingMode { AlwaysAnimate, CullUpdateTransforms, CullCompletely }
    public enum AnimatorControllerParameterType { Float = 1, Int = 3, Bool = 4, Trigger = 9 }

    public sealed class Animator : Behaviour
    {
        private readonly Dictionary<HumanBodyBones, Transform> humanBones = new Dictionary<HumanBodyBones, Transform>();
        internal readonly List<AnimationPlayableOutput> outputs = new List<AnimationPlayableOutput>();
        public AnimatorCullingMode cullingMode { get; set; } = AnimatorCullingMode.CullUpdateTransforms;
        /// <summary>
        /// This is true here once the host maps any bone, whereas Unity takes it from the humanoid
        /// avatar assigned to the animator.
        /// </summary>
        public bool isHuman => humanBones.Count > 0;

        /// <summary>Host call: maps a humanoid bone to a transform of this rig.</summary>
        public void SetHumanBone(HumanBodyBones bone, Transform transform) => humanBones[bone] = transform;
        public Transform GetBoneTransform(HumanBodyBones bone) => humanBones.TryGetValue(bone, out Transform t) ? t : null;

        /// <summary>Host call: the playable outputs of live graphs that drive this animator.</summary>
        public IReadOnlyList<AnimationPlayableOutput> PlayableOutputs => outputs.Where(o => o.IsOutputValid()).ToList();
    }

    public enum HumanBodyBones
    {
        Hips, LeftUpperLeg, RightUpperLeg, LeftLowerLeg, RightLowerLeg, LeftFoot, RightFoot, Spine, Chest, Neck, Head,
        LeftShoulder, RightShoulder, LeftUpperArm, RightUpperArm, LeftLowerArm, RightLowerArm, LeftHand, RightHand,
        LeftToes, RightToes, LeftEye, RightEye, Jaw,
        LeftThumbProximal, LeftThumbIntermediate, LeftThumbDistal, LeftIndexProximal, LeftIndexIntermediate, LeftIndexDistal,
        LeftMiddleProximal, LeftMiddleIntermediate, LeftMiddleDistal, LeftRingProximal, LeftRingIntermediate, LeftRingDistal,
        LeftLittleProximal, LeftLittleIntermediate, LeftLittleDistal,
        RightThumbProximal, RightThumbIntermediate, RightThumbDistal, RightIndexProximal, RightIndexIntermediate, RightIndexDistal,
        RightMiddleProximal, RightMiddleIntermediate, RightMiddleDistal, RightRingProximal, RightRingIntermediate, RightRingDistal,
        RightLittleProximal, RightLittleIntermediate, RightLittleDistal,
        UpperChest, LastBone
    }

    /// <summary>Unity's JsonUtility, handed on to Newtonsoft.Json over public fields.</summary>
    public static class JsonUtility
    {
        private static readonly Newtonsoft.Json.JsonSerializerSettings Settings = new Newtonsoft.Json.JsonSerializerSettings
        {
            ContractResolver = new FieldsOnly(),
            ObjectCreationHandling = Newtonsoft.Json.ObjectCreationHandling.Replace
        };

        public static T FromJson<T>(string json) => Newtonsoft.Json.JsonConvert.DeserializeObject<T>(json, Settings);

        private sealed class FieldsOnly : Newtonsoft.Json.Serialization.DefaultContractResolver
        {
            /// <summary>
            /// Only public instance fields without NonSerialized are read. Unity's JsonUtility also
            /// fills private fields marked SerializeField, which this resolver skips.
            /// </summary>
            protected override List<System.Reflection.MemberInfo> GetSerializableMembers(Type objectType)
                => objectType.GetFields(System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public)
                    .Where(f => !f.IsNotSerialized).Cast<System.Reflection.MemberInfo>().ToList();
        }
    }
}

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode { Off, On, TwoSided, ShadowsOnly }
    public struct ScriptableRenderContext { }

    public static class RenderPipelineManager
    {
        public static event Action<ScriptableRenderContext, Camera> beginCameraRendering;
        internal static void RenderCameras()
        {
            foreach (Camera camera in Camera.Enabled()) beginCameraRendering?.Invoke(default, camera);
        }
    }
}

namespace UnityEngine.Events
{
    // Kept so this namespace exists in the assembly: LocalCameraRotationStabilizer has `using UnityEngine.Events;`.
    public delegate void UnityAction();
}

namespace UnityEngine.Animations.Rigging
{
    public sealed class Rig : MonoBehaviour
    {
        public float weight { get; set; } = 1f;
    }
}
