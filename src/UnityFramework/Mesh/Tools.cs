using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace UnityFramework.Mesh
{
    public static class Tools
    {
        /// <summary>
        /// A combined mesh holds at most this many vertices, the limit of 16-bit indices.
        /// </summary>
        private const int MaxVertices = 65535;

        /// <summary>
        /// Merges the meshes of the objects under parent into combined mesh objects under it, in
        /// world space, each on the given layer with the material, and with a mesh collider when
        /// addMeshCollider is set. Each piece's position, rotation and scale are applied; a
        /// mirrored piece has its triangles turned back round. The merged pieces are destroyed;
        /// objects without a mesh stay.
        /// </summary>
        public static List<MeshFilter> CombineMeshesFromChildren(GameObject parent, int layer, Material material, bool addMeshCollider)
        {
            var pieces = parent.transform.Cast<Transform>().SelectMany(child => child.gameObject.GetComponentsInChildren<MeshFilter>()).ToList();
            var combinedMeshes = new List<MeshFilter>();
            var vertices = new List<Vector3>();
            var triangles = new List<int>();

            foreach (var piece in pieces)
            {
                if (vertices.Count + piece.mesh.vertices.Length > MaxVertices)
                {
                    combinedMeshes.Add(CreateCombinedMesh(parent, layer, material, addMeshCollider, vertices, triangles));
                    vertices.Clear();
                    triangles.Clear();
                }

                var scale = piece.transform.lossyScale;
                var isMirrored = scale.x * scale.y * scale.z < 0;
                var offset = vertices.Count;

                vertices.AddRange(piece.mesh.vertices.Select(piece.transform.localToWorldMatrix.MultiplyPoint3x4));

                for (var i = 0; i + 2 < piece.mesh.triangles.Length; i += 3)
                {
                    triangles.Add(offset + piece.mesh.triangles[i]);
                    triangles.Add(offset + piece.mesh.triangles[isMirrored ? i + 2 : i + 1]);
                    triangles.Add(offset + piece.mesh.triangles[isMirrored ? i + 1 : i + 2]);
                }

                Object.Destroy(piece.gameObject);
            }

            combinedMeshes.Add(CreateCombinedMesh(parent, layer, material, addMeshCollider, vertices, triangles));

            return combinedMeshes;
        }

        private static MeshFilter CreateCombinedMesh(GameObject parent, int layer, Material material, bool addMeshCollider, List<Vector3> vertices, List<int> triangles)
        {
            var combined = new GameObject("CombinedMesh") { layer = layer, isStatic = parent.isStatic };
            combined.transform.SetParent(parent.transform);

            var mesh = new UnityEngine.Mesh { vertices = vertices.ToArray(), triangles = triangles.ToArray() };
            var meshFilter = combined.AddComponent<MeshFilter>();
            meshFilter.mesh = mesh;
            combined.AddComponent<MeshRenderer>().material = material;

            if (addMeshCollider)
            {
                combined.AddComponent<MeshCollider>().sharedMesh = mesh;
            }

            return meshFilter;
        }
    }
}
