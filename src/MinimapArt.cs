/*
 * Builds the minimap's arrow, ring-frame and square-frame textures in code, each on its first
 * request, and hands back the same cached texture on later calls. Each getter fills a Color32
 * array, then uploads it once with SetPixels32 and Apply, without mipmaps. The arrow uses 2x2
 * supersampled triangle tests for its soft edges. The ring stacks two feathered rings from
 * DrawRing using Compose. The square frame picks a color from each pixel's distance to the nearest
 * border.
 */
using UnityEngine;

namespace Uncover
{
    /// <summary>Procedurally drawn minimap art: a player arrow, a ring
    /// frame and a square frame.</summary>
    public static class MinimapArt
    {
        /// <summary>
        /// Lazy caches: each stays null until its getter first runs, and every later call returns
        /// that same instance.
        /// </summary>
        static Texture2D _arrow;
        static Texture2D _ringFrame;
        static Texture2D _squareFrame;

        /// <summary>48px white upward arrow with anti-aliased edges.</summary>
        public static Texture2D Arrow()
        {
            if (_arrow != null)
                return _arrow;
            // SetPixels32 fills rows from the bottom up, so the tip at y 0.95 lands at the top of
            // the image.
            _arrow = NewTex(48, "Uncover.minimapArrow");
            var px = new Color32[48 * 48];

            // Normalized shape: tip at top center, two tails at the bottom
            // corners, inner apex between them.
            Vector2 tip = new Vector2(0.5f, 0.95f);
            Vector2 leftTail = new Vector2(0.18f, 0.10f);
            Vector2 rightTail = new Vector2(0.82f, 0.10f);
            Vector2 apex = new Vector2(0.50f, 0.32f);
            const int ss = 2; // 2x2 supersample per pixel for the AA ramp
            for (int y = 0; y < 48; y++)
            for (int x = 0; x < 48; x++)
            {
                float cover = 0f;
                for (int j = 0; j < ss; j++)
                for (int i = 0; i < ss; i++)
                {
                    // Samples sit at 0.25 and 0.75 of each pixel on both axes, and each hit adds a
                    // quarter. A pixel fully inside gets cover 1 and alpha 255; one with two hits
                    // gets 0.5, which truncates to 127.
                    Vector2 p = new Vector2(
                        (x + 0.25f + i * 0.5f) / 48f,
                        (y + 0.25f + j * 0.5f) / 48f
                    );
                    // The two triangles share the tip-apex edge, which leaves a notch between the
                    // tails below the apex.
                    if (InTriangle(p, tip, leftTail, apex)
                        || InTriangle(p, tip, apex, rightTail))
                        cover += 0.25f;
                }
                px[y * 48 + x] = new Color32(255, 255, 255, (byte)(cover * 255f));
            }
            _arrow.SetPixels32(px);
            _arrow.Apply(false);
            return _arrow;
        }

        /// <summary>256px ring frame: a 7px dark band with a 2px brighter
        /// inner rail drawn over it, both ending at radius 127.</summary>
        public static Texture2D RingFrame()
        {
            if (_ringFrame != null)
                return _ringFrame;
            const float inner = 127f;
            var outline = new Color32(12, 14, 13, 255);
            var rail = new Color32(120, 200, 140, 255);
            // The center is 128, so this ring reaches the texture edge. The dark band is opaque
            // from radius 121.25 to 125.75 and fades to zero at 120 and at 127.
            Color32[] darker = DrawRing(256, inner - 7f, inner, 1.25f, outline);
            // The rail never becomes fully opaque: at radius 126 both ramps give 0.8, so its alpha
            // is 0.64 of 255, which truncates to 163.
            Color32[] brighter = DrawRing(256, inner - 2f, inner, 1.25f, rail);
            // Compose writes the result into darker in place and returns that same array.
            Color32[] px = Compose(darker, brighter);
            _ringFrame = NewTex(256, "Uncover.minimapRingFrame");
            _ringFrame.SetPixels32(px);
            _ringFrame.Apply(false);
            return _ringFrame;
        }

        /// <summary>256px square frame: a transparent center with a dark
        /// outline band and a 2px brighter outer edge, 7px wide in
        /// total.</summary>
        public static Texture2D SquareFrame()
        {
            if (_squareFrame != null)
                return _squareFrame;
            var px = new Color32[256 * 256];
            Color32 transparent = new Color32(0, 0, 0, 0);
            Color32 outline = new Color32(12, 14, 13, 255);
            Color32 inner = new Color32(120, 200, 140, 255);
            for (int y = 0; y < 256; y++)
            for (int x = 0; x < 256; x++)
            {
                // edge is the pixel's distance to the nearest border, 0 on the outermost ring. For
                // example, x=3 and y=100 give 3, which falls in the outline band.
                int edge = Mathf.Min(Mathf.Min(x, 255 - x), Mathf.Min(y, 255 - y));
                // Despite its name, inner colors the outermost two pixels (edge 0 and 1), and
                // outline covers edge 2 through 6.
                px[y * 256 + x] = edge < 2 ? inner
                    : edge < 7 ? outline
                    : transparent;
            }
            _squareFrame = NewTex(256, "Uncover.minimapSquareFrame");
            _squareFrame.SetPixels32(px);
            _squareFrame.Apply(false);
            return _squareFrame;
        }

        static Texture2D NewTex(int _size, string _name)
        {
            // Clamp wrapping stops bilinear sampling at the borders from blending in pixels from
            // the opposite side.
            var tex = new Texture2D(_size, _size, TextureFormat.RGBA32, false);
            tex.name = _name;
            tex.wrapMode = TextureWrapMode.Clamp;
            tex.filterMode = FilterMode.Bilinear;
            return tex;
        }

        static Color32[] DrawRing(
            int _size, float _inner, float _outer, float _feather,
            Color32? _color = null)
        {
            Color32 color = _color ?? new Color32(255, 255, 255, 255);
            var px = new Color32[_size * _size];
            float c = _size * 0.5f;
            for (int y = 0; y < _size; y++)
            for (int x = 0; x < _size; x++)
            {
                // Measures distance to the pixel's center rather than its corner, hence the
                // half-pixel offset.
                float d = new Vector2(x + 0.5f - c, y + 0.5f - c).magnitude;
                // outer falls from 1 to 0 over the last _feather pixels before _outer. inner rises
                // from 0 to 1 over the first _feather pixels after _inner. A non-positive _inner
                // gives a filled disc.
                float outer = Mathf.Clamp01((_outer - d) / _feather);
                float inner = _inner <= 0f
                    ? 1f
                    : Mathf.Clamp01((d - _inner) / _feather);
                float a = outer * inner;
                px[y * _size + x] = new Color32(
                    color.r, color.g, color.b, (byte)(a * color.a)
                );
            }
            return px;
        }

        /// <summary>Porter-Duff over, _b over _a.</summary>
        static Color32[] Compose(Color32[] _a, Color32[] _b)
        {
            for (int i = 0; i < _a.Length; i++)
            {
                // Colors are stored unpremultiplied, so the blended RGB is divided by alphaOut
                // below.
                float alphaB = _b[i].a / 255f;
                float alphaOut = alphaB + (_a[i].a / 255f) * (1f - alphaB);
                // Both inputs are fully transparent here, so the pixel becomes transparent black
                // without dividing by zero.
                if (alphaOut <= 0f)
                {
                    _a[i] = new Color32(0, 0, 0, 0);
                    continue;
                }
                _a[i] = new Color32(
                    (byte)((_b[i].r * alphaB + _a[i].r * (_a[i].a / 255f) * (1f - alphaB)) / alphaOut),
                    (byte)((_b[i].g * alphaB + _a[i].g * (_a[i].a / 255f) * (1f - alphaB)) / alphaOut),
                    (byte)((_b[i].b * alphaB + _a[i].b * (_a[i].a / 255f) * (1f - alphaB)) / alphaOut),
                    (byte)(alphaOut * 255f)
                );
            }
            return _a;
        }

        /// <summary>Sign-consistent triangle containment (either winding).</summary>
        static bool InTriangle(Vector2 _p, Vector2 _a, Vector2 _b, Vector2 _c)
        {
            float d1 = Cross(_p, _a, _b);
            float d2 = Cross(_p, _b, _c);
            float d3 = Cross(_p, _c, _a);
            // Any edge test of zero counts as inside, so points on an edge are included. Only
            // mixed signs reject a point, so either winding works.
            bool hasNeg = d1 < 0f || d2 < 0f || d3 < 0f;
            bool hasPos = d1 > 0f || d2 > 0f || d3 > 0f;
            return !(hasNeg && hasPos);
        }

        static float Cross(Vector2 _p, Vector2 _a, Vector2 _b)
        {
            // This is the 2D cross product of (p-b) and (a-b). Its sign tells which side of line
            // a-b the point lies on.
            return (_p.x - _b.x) * (_a.y - _b.y) - (_a.x - _b.x) * (_p.y - _b.y);
        }
    }
}
