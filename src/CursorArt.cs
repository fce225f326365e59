/*
 * Draws the custom pointer arrow, its activity glow and its click ripple with GDI+ into a Graphics
 * the caller provides. Each public drawing method saves the Graphics state and calls
 * SetCoordinates, which places the arrow tip at the hotspot and makes one unit equal scale pixels.
 * The state is restored in a finally block. The arrow is built in two layers: first the full Arrow
 * outline, then a copy shrunk by InsetFace that carries the coloured face, the clip and the
 * fisheye grid. Grid points are computed once when the type initialises, and ActivityAlpha gives
 * callers a breathing alpha value for the activity layer.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;

namespace IndependentInput {
/// <summary>
/// Arrow points are in unscaled units, with the tip at (0, 0), so it lands on the hotspot.
/// </summary>
internal static class CursorArt {
    // Source-of-truth geometry for the pointer arrow.
    private static readonly PointF[] Arrow = new PointF[] {
        new PointF(0.0f, 0.0f), new PointF(44.4f, 15.1f), new PointF(32.1f, 26.5f),
        new PointF(21.7f, 22.2f), new PointF(26.7f, 32.6f), new PointF(15.2f, 45.4f) };
    /// <summary>
    /// Pixel position of the arrow tip at scale 1; SetCoordinates applies it before scaling, so at
    /// scale 2 the tip lands at (72, 72).
    /// </summary>
    public const int HotspotX = 36, HotspotY = 36;
    public const int Width = 92, Height = 93;

    /// <summary>
    /// Built once by MakeGrid when the type initialises. Rows and Columns are constants, so
    /// declaring them later does not matter; as non-constant statics declared after this field,
    /// they would still be zero when MakeGrid runs.
    /// </summary>
    private static readonly PointF[][] Grid = MakeGrid();
    private const int Rows = 13, Columns = 15;

    /// <summary>
    /// A pulse in [0, 1) draws the click ripple first so the arrow covers it; any other value skips
    /// it. The halo and outline strokes come before the fill, so the fill hides their inner halves
    /// and only the outer parts show.
    /// </summary>
    public static void Draw(Graphics g, float scale, float pulse) {
        if (pulse >= 0 && pulse < 1) DrawHalo(g, scale, pulse);
        GraphicsState saved = g.Save();
        try {
            SetCoordinates(g, scale);
            using (GraphicsPath shape = new GraphicsPath()) {
                shape.AddPolygon(Arrow);
                using (Pen halo = new Pen(Color.FromArgb(39, 57, 231, 255), 4.8f) { LineJoin = LineJoin.Round })
                using (Pen outline = new Pen(Color.FromArgb(3, 43, 62), 1.7f) { LineJoin = LineJoin.Round })
                using (LinearGradientBrush body = new LinearGradientBrush(new PointF(1, 0), new PointF(26, 36),
                        Color.FromArgb(247, 255, 255), Color.FromArgb(98, 232, 255))) {
                    // TileFlipXY mirrors the gradient past its end points instead of repeating it,
                    // so parts of the shape beyond (26, 36) fade back rather than jump to the
                    // start colour.
                    body.WrapMode = WrapMode.TileFlipXY;
                    g.DrawPath(halo, shape);
                    g.DrawPath(outline, shape);
                    g.FillPath(body, shape);
                }
                // Transforms shape in place, so everything after this uses the smaller face: the
                // tip (0, 0) moves to (2.19, 2.24) and (44.4, 15.1) moves to about (41.22, 15.51).
                InsetFace(shape);
                using (LinearGradientBrush blue = new LinearGradientBrush(new PointF(1, 0), new PointF(26, 32),
                        Color.White, Color.Black)) {
                    blue.WrapMode = WrapMode.TileFlipXY;
                    // The White and Black end colours given above are replaced by this five-stop
                    // blend.
                    blue.InterpolationColors = new ColorBlend {
                        Positions = new float[] { 0.0f, 0.20f, 0.48f, 0.76f, 1.0f },
                        Colors = new Color[] {
                            Color.FromArgb(67, 196, 201), Color.FromArgb(13, 141, 159),
                            Color.FromArgb(7, 87, 125), Color.FromArgb(8, 49, 94),
                            Color.FromArgb(10, 34, 74) } };
                    g.FillPath(blue, shape);
                }
                // A separate save lets the clip be dropped before the rim without undoing
                // SetCoordinates.
                GraphicsState faceState = g.Save();
                g.SetClip(shape, CombineMode.Intersect);
                using (SolidBrush shadow = new SolidBrush(Color.FromArgb(83, 3, 40, 86))) {
                    // Uses the unshrunk Arrow points; the clip trims the shadow to the face.
                    g.FillPolygon(shadow, new PointF[] { Arrow[0], Arrow[3], Arrow[4], Arrow[5] });
                }
                DrawGrid(g);
                // Dropping the clip lets the rim stroke, which follows the inset path, spread to
                // both sides of the face edge.
                g.Restore(faceState);
                // Thin outer rim.
                using (Pen rim = new Pen(Color.FromArgb(198, 145, 247, 255), 0.65f) { LineJoin = LineJoin.Round })
                    g.DrawPath(rim, shape);
            }
        } finally { g.Restore(saved); }
    }

    /// <summary>
    /// Order matters: the translate is applied to points before the scale, so the hotspot offset is
    /// given in pixels at scale 1 and grows with scale.
    /// </summary>
    private static void SetCoordinates(Graphics g, float scale) {
        g.PageUnit = GraphicsUnit.Pixel;
        g.SmoothingMode = SmoothingMode.AntiAlias;
        g.PixelOffsetMode = PixelOffsetMode.HighQuality;
        g.ScaleTransform(scale, scale);
        g.TranslateTransform(HotspotX, HotspotY);
    }

    private static void InsetFace(GraphicsPath shape) {
        // Uniform 0.879 scale plus an offset of (2.19, 2.24) units.
        using (Matrix inset = new Matrix(0.879f, 0, 0, 0.879f, 2.19f, 2.24f)) shape.Transform(inset);
    }

    /// <summary>
    /// Worked value: row 0, column 7 gives d = 0, x = 11, y = -0.9, q ≈ 1.535 and a point at about
    /// (11, -9.70). The exponential term dips points near y = 0 and row 6 by up to 7.2 units, and
    /// the quadratic row term pushes later rows downwards.
    /// </summary>
    private static PointF[][] MakeGrid() {
        PointF[][] rows = new PointF[Rows][];
        for (int row = 0; row < Rows; row++) {
            rows[row] = new PointF[Columns];
            for (int column = 0; column < Columns; column++) {
                // A restrained fisheye with a crossing waist, not symmetric stripes.
                float d = column - (Columns / 2);
                float x = 11.0f + row * 0.95f + d * (2.5f + row * 0.58f);
                // y only feeds the falloff q and is not stored.
                float y = d + 0.24f * row - 0.9f;
                double q = 0.34 * y * y + 0.035 * (row - 6) * (row - 6);
                float perspective = -8.0f + 2.64f * row + 0.22f * row * row + (x - 12.0f) * 0.15f - 7.2f * (float)Math.Exp(-q);
                rows[row][column] = new PointF(x, perspective);
            }
        }
        return rows;
    }

    private static void DrawGrid(Graphics g) {
        using (Pen cool = new Pen(Color.FromArgb(145, 132, 226, 239), 0.74f))
        using (Pen mid = new Pen(Color.FromArgb(114, 87, 211, 239), 0.67f))
        using (Pen hot = new Pen(Color.FromArgb(185, 166, 243, 246), 1.05f)) {
            cool.LineJoin = mid.LineJoin = hot.LineJoin = LineJoin.Round;
            // Row 7 is drawn with the brighter, thicker pen.
            for (int i = 0; i < Rows; i++) g.DrawLines(i == 7 ? hot : cool, Grid[i]);
            // One buffer is reused for every column; each column line takes one point from each
            // row.
            PointF[] points = new PointF[Rows];
            for (int j = 0; j < Columns; j++) {
                for (int i = 0; i < Rows; i++) points[i] = Grid[i][j];
                g.DrawLines(mid, points);
            }
        }
        using (SolidBrush nodes = new SolidBrush(Color.FromArgb(199, 185, 248, 248))) {
            // Fixed row and column indices; they must stay below Rows and Columns.
            DrawNode(g, nodes, Grid[5][6]);
            DrawNode(g, nodes, Grid[6][9]);
            DrawNode(g, nodes, Grid[8][7]);
        }
    }

    private static void DrawNode(Graphics g, Brush brush, PointF center) {
        // A dot 1.7 units wide centred on the grid point, in scaled arrow units.
        g.FillEllipse(brush, center.X - 0.85f, center.Y - 0.85f, 1.7f, 1.7f);
    }

    // Soft ink breathing: one sinusoid between a low and a high alpha,
    // scaled by the given opacity.
    public static byte ActivityAlpha(float phase, float opacity) {
        // wave is 0 at phase 0, 1 at phase 0.5 and back to 0 at phase 1, so alpha spans 32 to 247
        // before opacity, which is clamped to [0, 1]. Example: phase 0.25 at opacity 1 gives
        // 139.5, rounded to 140; at opacity 0.5 it gives 69.75, rounded to 70.
        double wave = 0.5 - 0.5 * Math.Cos(phase * 2.0 * Math.PI);
        return (byte)Math.Round((32.0 + 215.0 * wave) * Math.Min(1f, Math.Max(0f, opacity)));
    }

    public static void DrawActivityInk(Graphics g, float scale) {
        GraphicsState saved = g.Save();
        try {
            SetCoordinates(g, scale);
            using (GraphicsPath shape = new GraphicsPath()) {
                shape.AddPolygon(Arrow);
                // Soft source-colour light around the silhouette.
                GraphicsState glow = g.Save();
                // Exclude keeps the glow outside the silhouette, so it never tints the face.
                g.SetClip(shape, CombineMode.Exclude);
                // Nine passes run from width 18 down to 2, with alpha rising from 3 at width 18 to
                // 35 at width 2; the overlapping strokes build up brightest near the edge.
                for (int width = 18; width >= 2; width -= 2) {
                    using (Pen p = new Pen(Color.FromArgb(3 + (18 - width) * 2, 14, 196, 251), width)) {
                        p.LineJoin = LineJoin.Round; g.DrawPath(p, shape);
                    }
                }
                g.Restore(glow);
                using (Pen live = new Pen(Color.FromArgb(235, 177, 252, 255), 1.35f)
                       ) { live.LineJoin = LineJoin.Round; g.DrawPath(live, shape); }
                // Shrinks the path after the rim is drawn. The intersect clip stays until the
                // finally restores the saved state, so the tint and grid fall only inside the
                // face.
                InsetFace(shape);
                g.SetClip(shape, CombineMode.Intersect);
                using (LinearGradientBrush tint = new LinearGradientBrush(
                                           new PointF(0, 0), new PointF(24, 39),
                                           Color.FromArgb(94, 52, 219, 246),
                                           Color.FromArgb(72, 21, 156, 215)))
                    g.FillPath(tint, shape);
                DrawGrid(g);
            }
        } finally { g.Restore(saved); }
    }

    // Drawn in arrow-hotspot coordinates.
    public static void DrawHalo(Graphics g, float scale, float progress) {
        // Draw already checks this range; the guard covers direct callers.
        if (progress < 0 || progress >= 1) return;
        GraphicsState saved = g.Save();
        try {
            SetCoordinates(g, scale);
            float ease = 1.0f - progress;
            // Ease-out: the radius grows from 7 at progress 0 towards 34 at progress 1, fastest at
            // first. At progress 0.5, ease is 0.5, giving radius 27.25 and brightness 0.605.
            float radius = 7.0f + 27.0f * (1.0f - ease * ease);
            // Brightness falls steadily from 1 at progress 0, so the largest stop alpha, 160,
            // never leaves the byte range.
            float brightness = ease * (1.0f + 0.42f * progress);
            using (GraphicsPath path = new GraphicsPath()) {
                path.AddEllipse(-radius, -radius, radius * 2, radius * 2);
                using (PathGradientBrush brush = new PathGradientBrush(path)) {
                    // Centres the gradient on the arrow tip, which is the origin after
                    // SetCoordinates.
                    brush.CenterPoint = PointF.Empty;
                    // For a path gradient, position 0 is the ellipse edge and 1 is the centre. The
                    // edge is therefore fully transparent, the brightest ring sits a third of the
                    // way in, and the centre keeps a paler core. The int casts truncate, so 160 ×
                    // 0.605 gives alpha 96.
                    brush.InterpolationColors = new ColorBlend {
                        Positions = new float[] { 0.0f, 0.08f, 0.20f, 0.33f, 0.49f, 0.70f, 1.0f },
                        Colors = new Color[] {
                            Color.FromArgb(0, 16, 145, 247),
                            Color.FromArgb((int)(19 * brightness), 17, 147, 250),
                            Color.FromArgb((int)(101 * brightness), 30, 180, 255),
                            Color.FromArgb((int)(160 * brightness), 53, 223, 255),
                            Color.FromArgb((int)(88 * brightness), 55, 216, 252),
                            Color.FromArgb((int)(46 * brightness), 53, 192, 249),
                            Color.FromArgb((int)(130 * brightness), 152, 250, 255) } };
                    g.FillPath(brush, path);
                }
            }
        } finally { g.Restore(saved); }
    }
}
} // namespace IndependentInput
