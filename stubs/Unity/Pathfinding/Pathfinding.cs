// Stand-in for the A* Pathfinding Project package: seekers' settings and path requests; the stand-in has no graphs, so a path runs straight from start to end, and fails where an end lies on a tagged node that its enabledTags leave out.
using System.Collections.Generic;
using System.Linq;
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

    public struct Int3
    {
        public int x, y, z;
        public const int Precision = 1000;

        public static explicit operator Int3(Vector3 v) => new Int3 { x = (int)(v.x * Precision), y = (int)(v.y * Precision), z = (int)(v.z * Precision) };
        public static explicit operator Vector3(Int3 i) => new Vector3((float)i.x / Precision, (float)i.y / Precision, (float)i.z / Precision);
    }

    public class GraphNode
    {
        public Int3 position;
        public uint Tag;
    }

    public class NNConstraint
    {
        public GraphMask graphMask = -1;
    }

    public class Path
    {
        public int enabledTags = -1;
        public NNConstraint nnConstraint = new NNConstraint();
        public bool error;
        public List<Vector3> vectorPath = new List<Vector3>();
        public List<GraphNode> path = new List<GraphNode>();
        internal Vector3 startPoint, endPoint;

        public void BlockUntilCalculated() { }
    }

    public class ABPath : Path
    {
        public static ABPath Construct(Vector3 start, Vector3 end) => new ABPath { startPoint = start, endPoint = end };
    }

    public class MultiTargetPath : Path
    {
        public int chosenTarget = -1;
        public bool[] targetsFound = new bool[0];
        public Vector3[] targetPoints = new Vector3[0];
        public List<Vector3>[] vectorPaths = new List<Vector3>[0];
    }

    public class AstarPath : MonoBehaviour
    {
        // The graph's tagged nodes; every other node has no tag that a path could leave out.
        public static List<GraphNode> TaggedNodes = new List<GraphNode>();

        public static void StartPath(Path path)
        {
            path.error = TaggedNodes.Any(n => (n.position.Equals((Int3)path.startPoint) || n.position.Equals((Int3)path.endPoint)) && (path.enabledTags >> (int)n.Tag & 1) == 0);
            path.vectorPath = path.error ? new List<Vector3>() : new List<Vector3> { path.startPoint, path.endPoint };
            path.path = new List<GraphNode> { new GraphNode { position = (Int3)path.startPoint }, new GraphNode { position = (Int3)path.endPoint } };
        }
    }
}
