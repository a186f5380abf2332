// Stand-in for the ModelReplacementAPI plug-in: only the types and members ExternalPlayerModelBridge
// finds by reflection. The host puts a BodyReplacementBase on a player with the replacement model and
// an AvatarUpdater that poses the model's bones from the player's vanilla bones each frame.
using System.Collections.Generic;
using UnityEngine;

namespace ModelReplacement
{
    public class BodyReplacementBase : MonoBehaviour
    {
        public GameObject replacementModel;
        public GameObject replacementModelShadow;
        public GameObject replacementViewModel;
        public bool IsActive = true;

        public AvatarBodyUpdater.AvatarUpdater avatar { get; set; }
        public AvatarBodyUpdater.AvatarUpdater shadowAvatar { get; set; }

        /// <summary>The provider poses its avatars every frame on its own.</summary>
        private void LateUpdate()
        {
            avatar?.Update();
            shadowAvatar?.Update();
        }
    }

    public enum ViewState { None, ThirdPerson, FirstPerson }

    public class ViewStateManager : MonoBehaviour
    {
        public ViewState State = ViewState.FirstPerson;

        public ViewState GetViewState() => State;
    }
}

namespace ModelReplacement.AvatarBodyUpdater
{
    /// <summary>Rotation the avatar bone keeps on top of the vanilla bone's world rotation.</summary>
    public class RotationOffset : MonoBehaviour
    {
        public Quaternion offset = Quaternion.identity;
    }

    public class AvatarUpdater
    {
        private readonly List<(Transform Vanilla, Transform Avatar)> bonePairs;

        public AvatarUpdater(IEnumerable<(Transform Vanilla, Transform Avatar)> bonePairs)
        {
            this.bonePairs = new List<(Transform, Transform)>(bonePairs);
        }

        /// <summary>Each avatar bone takes its vanilla bone's world rotation times its offset.</summary>
        public void Update()
        {
            foreach (var (vanilla, avatar) in bonePairs)
            {
                if (vanilla == null || avatar == null) continue;
                RotationOffset offset = avatar.GetComponent<RotationOffset>();
                avatar.rotation = vanilla.rotation * (offset != null ? offset.offset : Quaternion.identity);
            }
        }
    }
}
