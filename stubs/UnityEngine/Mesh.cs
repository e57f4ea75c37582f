// Stand-in for the Unity engine (UnityEngine), which can't be had here: meshes and their
// components, as data only; nothing is drawn.
namespace UnityEngine
{
    public class Mesh : Object
    {
        public Vector3[] vertices = new Vector3[0];

        public int[] triangles = new int[0];
    }

    public class Material : Object
    {
    }

    public class MeshFilter : Component
    {
        public Mesh mesh;
    }

    public class MeshRenderer : Component
    {
        public Material material;
    }

    public class MeshCollider : Component
    {
        public Mesh sharedMesh;
    }
}
