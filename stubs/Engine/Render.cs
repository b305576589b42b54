// Stand-in for the engine's render resources: they hold their data; nothing is drawn.
// A plain replacement, not the real engine.
namespace UnityEngine
{
    public class Texture : Object
    {
        public int width, height;
    }

    public class RenderTexture : Texture
    {
        public RenderTexture(int width, int height, int depth) { this.width = width; this.height = height; }
    }
}
