// Stand-in for the engine's render resources: meshes, materials and textures hold their data;
// nothing is drawn. A camera's Render records into its target texture what it was asked to draw.
// A plain replacement, not the real engine.
using System.Collections.Generic;

namespace UnityEngine
{
    public class Texture : Object
    {
        public int width, height;
    }

    public class RenderTexture : Texture
    {
        // What the last render put into this texture: each mesh with its colour.
        public readonly List<KeyValuePair<string, Color>> rendered = new List<KeyValuePair<string, Color>>();
        public RenderTexture(int width, int height, int depth) { this.width = width; this.height = height; }
    }

    public sealed class Mesh : Object
    {
        public Vector3[] vertices = new Vector3[0];
        public Color[] colors = new Color[0];
        public int[] triangles = new int[0];
        public Bounds bounds { get; set; }

        public void RecalculateBounds()
        {
            if (vertices.Length == 0) { bounds = new Bounds(Vector3.zero, Vector3.zero); return; }
            Vector3 min = vertices[0], max = vertices[0];
            foreach (Vector3 v in vertices)
            {
                min = new Vector3(Mathf.Min(min.x, v.x), Mathf.Min(min.y, v.y), Mathf.Min(min.z, v.z));
                max = new Vector3(Mathf.Max(max.x, v.x), Mathf.Max(max.y, v.y), Mathf.Max(max.z, v.z));
            }
            bounds = new Bounds((min + max) * 0.5f, max - min);
        }
    }

    public sealed class Shader : Object
    {
        public static Shader Find(string name) { return new Shader { name = name }; }
    }

    public class Material : Object
    {
        public Shader shader;
        public Color color = Color.white;
        public Material(Shader shader) { this.shader = shader; }
    }

    public sealed class MeshFilter : Component
    {
        public Mesh mesh { get; set; }
    }

    public class MeshRenderer : Behaviour
    {
        public Material material { get; set; }
    }

    public sealed class Graphics
    {
        internal static readonly Dictionary<Camera, List<KeyValuePair<string, Color>>> queued = new Dictionary<Camera, List<KeyValuePair<string, Color>>>();

        // Queues the mesh for the camera's next Render.
        public static void DrawMesh(Mesh mesh, Vector3 position, Quaternion rotation, Material material, int layer, Camera camera)
        {
            if (!queued.TryGetValue(camera, out var list)) queued[camera] = list = new List<KeyValuePair<string, Color>>();
            list.Add(new KeyValuePair<string, Color>(mesh.name, material.color));
        }
    }
}
