using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.AI;

namespace Assets.Scripts.Terrain
{
    /// <summary>
    /// Holds the level's navmesh, baked from the merged level mesh. Only one level's navmesh is
    /// added at a time.
    /// </summary>
    public class Navigation
    {
        private NavMeshDataInstance navMeshDataInstance;

        public void RemoveNavMesh()
        {
            navMeshDataInstance.Remove();
        }

        /// <summary>
        /// Bakes the walkable surface of the merged meshes over the whole map, centred on the
        /// parent, and adds it as the current navmesh.
        /// </summary>
        public void CreateNavMeshes(Map map, GameObject parent, List<MeshFilter> combinedMeshes)
        {
            var sources = combinedMeshes
                .Select(meshFilter => new NavMeshBuildSource { sourceObject = meshFilter.mesh, transform = meshFilter.transform.localToWorldMatrix })
                .ToList();
            var bounds = new Bounds(Vector3.zero, new Vector3(map.Width, map.Width, map.Width));
            var navMeshData = NavMeshBuilder.BuildNavMeshData(
                NavMesh.GetSettingsByID(0), sources, bounds, parent.transform.position, parent.transform.rotation);

            navMeshDataInstance = NavMesh.AddNavMeshData(navMeshData);
        }
    }
}
