// Stand-in for the Unity engine's navmesh (UnityEngine.AI), which can't be had here: a plain baker
// that keeps the upward-facing triangles of its sources inside the bounds, and the set of navmesh
// data added and not yet removed.
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine.AI
{
    public struct NavMeshBuildSettings
    {
    }

    public struct NavMeshBuildSource
    {
        public Object sourceObject;
        public Matrix4x4 transform;
    }

    public class NavMeshData : Object
    {
        internal Vector3[] vertices;
        internal int[] indices;
    }

    public struct NavMeshTriangulation
    {
        public Vector3[] vertices;
        public int[] indices;
    }

    public struct NavMeshDataInstance
    {
        internal NavMeshData data;

        public void Remove() => NavMesh.added.Remove(data);
    }

    public static class NavMeshBuilder
    {
        /// <summary>
        /// Ignores buildSettings and keeps the sources' upward-facing triangles whose centre lies
        /// in the bounds, unchanged; Unity instead voxelises the sources into a walkable surface
        /// shaped by the agent settings.
        /// </summary>
        public static NavMeshData BuildNavMeshData(NavMeshBuildSettings buildSettings, List<NavMeshBuildSource> sources, Bounds localBounds, Vector3 position, Quaternion rotation)
        {
            var vertices = new List<Vector3>();
            var inverse = Quaternion.Inverse(rotation);

            foreach (var source in sources)
            {
                if (source.sourceObject is Mesh mesh)
                {
                    var world = mesh.vertices.Select(source.transform.MultiplyPoint3x4).ToArray();

                    for (var i = 0; i + 2 < mesh.triangles.Length; i += 3)
                    {
                        var a = world[mesh.triangles[i]];
                        var b = world[mesh.triangles[i + 1]];
                        var c = world[mesh.triangles[i + 2]];
                        var centre = (a + b + c) * (1f / 3);

                        if (Vector3.Cross(b - a, c - a).y > 0 && localBounds.Contains(inverse * (centre - position)))
                        {
                            vertices.AddRange(new[] { a, b, c });
                        }
                    }
                }
            }

            return new NavMeshData { vertices = vertices.ToArray(), indices = Enumerable.Range(0, vertices.Count).ToArray() };
        }
    }

    public static class NavMesh
    {
        internal static readonly List<NavMeshData> added = new List<NavMeshData>();

        /// <summary>
        /// Ignores agentTypeID and returns empty settings, where Unity returns the build settings
        /// of that agent type.
        /// </summary>
        public static NavMeshBuildSettings GetSettingsByID(int agentTypeID) => new NavMeshBuildSettings();

        public static NavMeshDataInstance AddNavMeshData(NavMeshData navMeshData)
        {
            added.Add(navMeshData);

            return new NavMeshDataInstance { data = navMeshData };
        }

        public static NavMeshTriangulation CalculateTriangulation()
        {
            var indices = new List<int>();
            var vertices = new List<Vector3>();

            foreach (var data in added)
            {
                indices.AddRange(data.indices.Select(index => index + vertices.Count));
                vertices.AddRange(data.vertices);
            }

            return new NavMeshTriangulation { vertices = vertices.ToArray(), indices = indices.ToArray() };
        }
    }
}
