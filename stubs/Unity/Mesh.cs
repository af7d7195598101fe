// Stand-in for Unity's Mesh and MeshFilter (not the real engine): data holders; a mesh is known by its bounds.
namespace UnityEngine
{
    public sealed class Mesh : Object
    {
        Vector3[] _vertices = new Vector3[0];
        public Bounds bounds { get; set; }
        public Vector3[] vertices { get => _vertices; set { _vertices = value ?? new Vector3[0]; RecalculateBounds(); } }
        public int vertexCount => _vertices.Length;
        public void RecalculateBounds()
        {
            if (_vertices.Length == 0) { bounds = default; return; }
            var b = new Bounds(_vertices[0], Vector3.zero);
            foreach (var v in _vertices) b.Encapsulate(v);
            bounds = b;
        }
    }

    public sealed class MeshFilter : Component
    {
        public Mesh sharedMesh { get; set; }
        public Mesh mesh { get => sharedMesh; set => sharedMesh = value; }
    }
}
