/*
 * Draws a sprite's mesh into a render texture with immediate-mode GL on a cleared transparent
 * background, centred and scaled so its larger side fills 96% of the square target. The previously
 * active render texture and the GL matrix are restored in finally, also when the material pass
 * fails.
 */
using UnityEngine;

namespace RenbeNor
{
    internal static class RidePortrait
    {
        internal static void Render(Sprite sprite, RenderTexture surface, Material material)
        {
            Vector2[] vertices = sprite.vertices, uv = sprite.uv;
            ushort[] triangles = sprite.triangles;
            // An empty mesh or zero-size bounds draws nothing and leaves the texture unchanged.
            if (vertices.Length == 0 || triangles.Length == 0) return;

            Vector2 min = vertices[0], max = vertices[0];
            foreach (Vector2 v in vertices) { min = Vector2.Min(min, v); max = Vector2.Max(max, v); }
            float span = Mathf.Max(max.x - min.x, max.y - min.y);
            if (span <= 0f) return;
            Vector2 center = (min + max) * .5f;

            RenderTexture previous = RenderTexture.active;
            GL.PushMatrix();
            try
            {
                RenderTexture.active = surface;
                GL.Clear(false, true, Color.clear);
                GL.LoadOrtho();
                if (!material.SetPass(0)) return;
                GL.Begin(GL.TRIANGLES);
                GL.Color(Color.white);
                foreach (int i in triangles)
                {
                    // Example: a sprite 2 wide and 1 tall is scaled by 0.48, so x spans 0.02 to
                    // 0.98 and y spans 0.26 to 0.74.
                    Vector2 p = (vertices[i] - center) * (0.96f / span);
                    GL.TexCoord2(uv[i].x, uv[i].y);
                    GL.Vertex3(0.5f + p.x, 0.5f + p.y, 0f);
                }
                GL.End();
            }
            finally { GL.PopMatrix(); RenderTexture.active = previous; }
        }
    }
}
