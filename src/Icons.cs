/*
 * Builds 128×128 icon textures in code. Make visits every pixel and maps it to u,v in the range
 * -1..1, then paints a vertical background gradient with a light square rim. It blends the
 * foreground colour that each icon method supplies as a lambda over that background by its alpha.
 * Sprite wraps a finished texture as a sprite pivoted at its centre.
 */
using UnityEngine;

namespace Viltrumite
{
    /// Skill icons drawn in code, so there are no image assets to load.
    internal static class Icons
    {
        const int N = 128;

        delegate Color Shader(float x, float y);

        static Texture2D Make(Color bg, Shader fg)
        {
            var t = new Texture2D(N, N, TextureFormat.RGBA32, false);
            t.wrapMode = TextureWrapMode.Clamp;
            var px = new Color[N * N];
            for (int y = 0; y < N; y++) for (int x = 0; x < N; x++)
            {
                // Samples are taken at pixel centres, so x=0 gives u ≈ -0.992 and x=127 gives u ≈
                // 0.992.
                float u = (x + .5f) / N * 2 - 1, v = (y + .5f) / N * 2 - 1;
                // Using the larger of |u| and |v| makes the rim square. Values above .93 cover the
                // outer 0.07 × 64 ≈ 4.5 pixels on each side.
                float r2 = Mathf.Max(Mathf.Abs(u), Mathf.Abs(v));
                // vertical gradient of the background, light rim
                Color c = Color.Lerp(bg * 1.25f, bg * 0.7f, (v + 1) * .5f);
                if (r2 > .93f) c = new Color(.85f, .8f, .75f);
                Color g = fg(u, v);
                c = Color.Lerp(c, g, g.a);
                // The final pixel is always opaque, whatever the foreground's alpha.
                c.a = 1;
                px[y * N + x] = c;
            }
            t.SetPixels(px);
            t.Apply();
            return t;
        }

        /// <summary>
        /// Returns 1 well inside the band, falls to 0 over the last 1/40 = 0.025 before the edge,
        /// and is 0 outside it. For example, half .07 at distance .06 from the centre gives (.07 -
        /// .06) × 40 = .4.
        /// </summary>
        static float Band(float d, float centre, float half)
            => Mathf.Clamp01((half - Mathf.Abs(d - centre)) * 40);

        public static Sprite Sprite(Texture2D t)
            => UnityEngine.Sprite.Create(t, new Rect(0, 0, N, N), new Vector2(.5f, .5f));

        /// Portrait: a dark ring around a red disc.
        public static Texture2D Portrait() => Make(new Color(.35f, .07f, .09f), (u, v) =>
        {
            float d = Mathf.Sqrt(u * u + v * v);
            if (Band(d, .62f, .07f) > 0)
                return new Color(.05f, .03f, .04f, Band(d, .62f, .07f));
            if (d < .3f) return new Color(.85f, .15f, .15f, Mathf.Clamp01((.3f - d) * 40));
            return Color.clear;
        });

        /// Light attack: three slashes.
        public static Texture2D Slashes() => Make(new Color(.25f, .08f, .1f), (u, v) =>
        {
            float a = 0;
            for (int i = -1; i <= 1; i++)
            {
                // Three diagonal strokes, .45 apart, each bent by the v² term into a slight curve.
                float d = u + v * .9f - i * .45f - .18f * (v * v);
                // Stroke width shrinks to zero as |v| nears .75, so the slashes taper at both
                // ends.
                if (Mathf.Abs(v) < .75f) a = Mathf.Max(a, Band(d, 0, .05f * (1 - Mathf.Abs(v))));
            }
            return new Color(1, .92f, .85f, a);
        });

        /// Heavy attack: a fireball with a wavy edge.
        public static Texture2D Fireball() => Make(new Color(.3f, .1f, .05f), (u, v) =>
        {
            float d = Mathf.Sqrt(u * u + (v + .1f) * (v + .1f));
            // The 7 × angle term gives the edge seven bumps around a radius of .55.
            float wob = .55f + .08f * Mathf.Sin(Mathf.Atan2(v, u) * 7);
            if (d > wob) return Color.clear;
            float core = d / wob;
            Color c = Color.Lerp(new Color(1, .95f, .6f), new Color(1, .35f, .05f), core);
            // Edge softened over the outermost 1/30 of radius.
            c.a = Mathf.Clamp01((wob - d) * 30);
            return c;
        });

        /// Motion lines.
        public static Texture2D Dash() => Make(new Color(.12f, .12f, .22f), (u, v) =>
        {
            float a = 0;
            float[] y = { -.4f, -.12f, .16f, .44f };
            float[] x0 = { -.5f, -.75f, -.6f, -.3f };
            for (int i = 0; i < y.Length; i++)
                if (u > x0[i] && u < .7f)
                    a = Mathf.Max(a, Band(v, y[i], .045f) * Mathf.InverseLerp(x0[i], .7f, u));
            return new Color(.75f, .85f, 1, a);
        });

        /// Two flattened rings and a column rising above them.
        public static Texture2D Shockwave() => Make(new Color(.16f, .07f, .24f), (u, v) =>
        {
            // Doubling the vertical distance flattens the circles into ellipses centred at v =
            // -.35.
            float d = Mathf.Sqrt(u * u + (v + .35f) * (v + .35f) * 4);
            float a = Mathf.Max(Band(d, .35f, .06f), Band(d, .65f, .05f) * .75f);
            // The column runs upward from the ring centre and fades out from full at v = -.35 to
            // nothing at v = .75.
            if (v > -.35f) a = Mathf.Max(a, Band(Mathf.Abs(u), 0, .12f) * Mathf.InverseLerp(.75f, -.35f, v));
            return new Color(.8f, .6f, 1, a);
        });
    }
}
