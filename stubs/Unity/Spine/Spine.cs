// Stand-in for the Spine runtime: a skeleton animation carries its clip's name, bones and timelines; nothing is animated.
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace Spine
{
    public class Bone
    {
        public string Name;
        public float ScaleX = 1f;
    }

    public class Skeleton
    {
        public List<Bone> Bones = new List<Bone>();

        public Bone FindBone(string boneName) => Bones.FirstOrDefault(b => b.Name == boneName);
    }

    public class Timeline { }

    public class ScaleTimeline : Timeline
    {
        public float[] Frames = new float[0];
    }

    public class Animation
    {
        public List<Timeline> Timelines = new List<Timeline>();
    }

    public class TrackEntry
    {
        public Animation Animation;
    }

    public class AnimationState
    {
        /// <summary>
        /// Keyed by track index in a dictionary here; Spine's AnimationState keeps its tracks in an
        /// ExposedList of TrackEntry.
        /// </summary>
        public Dictionary<int, TrackEntry> Tracks = new Dictionary<int, TrackEntry>();

        public TrackEntry GetCurrent(int trackIndex) => Tracks.GetValueOrDefault(trackIndex);
    }
}

namespace Spine.Unity
{
    public class SkeletonRenderer : MonoBehaviour
    {
        public Skeleton Skeleton;
    }

    public class SkeletonAnimation : SkeletonRenderer
    {
        public string AnimationName;
        public AnimationState AnimationState = new AnimationState();
    }
}
