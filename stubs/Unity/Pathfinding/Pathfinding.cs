// Stand-in for the A* Pathfinding Project package: the seeker's settings that the mods set; no paths are searched.
using UnityEngine;

namespace Pathfinding
{
    public struct GraphMask
    {
        public int value;
        public GraphMask(int value) => this.value = value;
        public static implicit operator GraphMask(int value) => new GraphMask(value);
        public static implicit operator int(GraphMask mask) => mask.value;
    }

    public class Seeker : MonoBehaviour
    {
        public GraphMask graphMask = -1;
        public int traversableTags = -1;
    }
}
