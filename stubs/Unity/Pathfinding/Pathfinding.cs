// Stand-in for the A* Pathfinding Project package: seekers' settings and path requests; the stand-in has no graphs, so a path runs straight from start to end.
using System.Collections.Generic;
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
        public static void StartPath(Path path)
        {
            path.vectorPath = new List<Vector3> { path.startPoint, path.endPoint };
            path.path = new List<GraphNode> { new GraphNode { position = (Int3)path.startPoint }, new GraphNode { position = (Int3)path.endPoint } };
        }
    }
}
