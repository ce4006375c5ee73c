// Stand-in for the Spine runtime: a skeleton animation carries the name of the clip it plays; nothing is animated.
using UnityEngine;

namespace Spine.Unity
{
    public class SkeletonAnimation : MonoBehaviour
    {
        public string AnimationName;
    }
}
