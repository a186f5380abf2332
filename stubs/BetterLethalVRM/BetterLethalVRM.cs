// Stand-in for the BetterLethalVRM plug-in: only the types and members ExternalPlayerModelBridge
// finds by reflection. The host fills Instances by Steam id; AnimateBonePairs poses each VRM model's
// bones from its player's vanilla bones.
using System.Collections.Generic;
using UnityEngine;

namespace OomJan.BetterLethalVRM
{
    public class BetterLethalVRMInstance
    {
        /// <summary>Component on the VRM model's root.</summary>
        public Component Vrm10Instance;
        public Renderer[] Renderers;
        public List<(Transform Vanilla, Transform Vrm)> BonePairs = new List<(Transform, Transform)>();
    }

    public class BetterLethalVRMManager : MonoBehaviour
    {
        public Dictionary<ulong, BetterLethalVRMInstance> Instances = new Dictionary<ulong, BetterLethalVRMInstance>();

        /// <summary>Each VRM bone takes its vanilla bone's world rotation.</summary>
        public void AnimateBonePairs()
        {
            foreach (BetterLethalVRMInstance instance in Instances.Values)
                foreach (var (vanilla, vrm) in instance.BonePairs)
                    if (vanilla != null && vrm != null) vrm.rotation = vanilla.rotation;
        }
    }
}
