// Stand-in for spine-unity's SkeletonAnimation: valid only with skeleton data; Update plays its AnimationState.
using System;
using UnityEngine;

namespace Spine.Unity
{
    public class SkeletonAnimation : MonoBehaviour
    {
        public SkeletonDataAsset skeletonDataAsset;

        [NonSerialized] public bool valid;

        [field: NonSerialized] public Skeleton Skeleton { get; private set; }
        [field: NonSerialized] public Spine.AnimationState AnimationState { get; private set; }

        public void Initialize(bool overwrite, bool quiet = false)
        {
            if (valid && !overwrite) return;

            valid = skeletonDataAsset != null && skeletonDataAsset.SkeletonData != null;
            Skeleton = valid ? new Skeleton(skeletonDataAsset.SkeletonData) : null;
            AnimationState = valid ? new Spine.AnimationState() : null;
        }

        private void Awake()
        {
            Initialize(false);
        }

        private void Update()
        {
            // Only advances the state, while spine-unity also applies the state to the skeleton
            // each frame.
            if (valid) AnimationState.Update(Time.deltaTime);
        }
    }

    public class SkeletonDataAsset : ScriptableObject
    {
        /// The placeholder data the host fills with SkeletonData.AddAnimation.
        public SkeletonData SkeletonData = new SkeletonData();
    }
}
