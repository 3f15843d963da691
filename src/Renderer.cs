namespace Snapy;

using System.Drawing.Drawing2D;

/// <summary>
/// How each mark looks and where it lies, in picture pixels. Every size is multiplied by pxScale.
/// </summary>
internal static class Renderer
{
    // Text is measured here, so Bounds and Hits need no Graphics of their own.
    private static readonly Graphics measure = Graphics.FromImage(new Bitmap(1, 1));

    public static float LineWidth(Thickness t, float pxScale) =>
        t switch { Thickness.Thin => 2f, Thickness.Thick => 8f, _ => 4f } * pxScale;
    public static float FontSize(Thickness t, float pxScale) =>
        t switch { Thickness.Thin => 16f, Thickness.Thick => 36f, _ => 24f } * pxScale;

    // The highlighter is a wide marker, four lines wide.
    private static float StrokeWidth(Annotation a, float s) => LineWidth(a.Width, s) * (a.Tool == Tool.Highlighter ? 4 : 1);
    private static float HeadLength(Annotation a, float s) => LineWidth(a.Width, s) * 3 + 6 * s;
    private static Font FontOf(Annotation a, float s, float scale = 1) =>
        new("Segoe UI", FontSize(a.Width, s) * scale, FontStyle.Bold, GraphicsUnit.Pixel);
    // Black on light colours, white on dark ones.
    private static Color Contrast(Color c) => c.R * .299 + c.G * .587 + c.B * .114 > 150 ? Color.Black : Color.White;

    // A highlighter is straight; a single point, a click without a drag, is a line of no length.
    private static PointF[] Line(Annotation a) =>
        a.Tool == Tool.Highlighter || a.Points.Count == 1 ? [a.Points[0], a.Points[^1]] : [.. a.Points];

    /// <summary>
    /// The arrow head's tip, then its two back corners. Null while the arrow has no length, as
    /// at its first point.
    /// </summary>
    private static PointF[]? Head(Annotation a, float s)
    {
        var tip = a.Points[^1];
        var rest = a.Points.Where(q => q != tip).ToList();
        if (rest.Count == 0) return null;
        var from = rest[^1];
        var d = Stroke.Dist(from, tip);
        float len = HeadLength(a, s), ux = (tip.X - from.X) / d, uy = (tip.Y - from.Y) / d;
        PointF back = new(tip.X - ux * len, tip.Y - uy * len);
        return [tip, new(back.X - uy * len * .6f, back.Y + ux * len * .6f), new(back.X + uy * len * .6f, back.Y - ux * len * .6f)];
    }

    // Centred on the mark's point: the text with the padding of its box, or the circle of a number.
    private static RectangleF TextRect(Annotation a, float s)
    {
        var c = a.Points[0];
        if (a.Tool == Tool.Number)
        {
            float r = FontSize(a.Width, s) * .6f;
            return new(c.X - r, c.Y - r, 2 * r, 2 * r);
        }
        using var f = FontOf(a, s);
        var size = measure.MeasureString(a.Text ?? "", f);
        var rect = new RectangleF(c.X - size.Width / 2, c.Y - size.Height / 2, size.Width, size.Height);
        return a.TextBox ? RectangleF.Inflate(rect, f.Size * .3f, f.Size * .15f) : rect;
    }

    public static void Draw(Graphics g, IEnumerable<Annotation> items, Bitmap baseImage, float pxScale)
    {
        g.SmoothingMode = SmoothingMode.AntiAlias;
        using var centred = new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center };
        foreach (var a in items)
        {
            float lw = StrokeWidth(a, pxScale);
            using var pen = new Pen(a.Tool == Tool.Highlighter ? Color.FromArgb(110, a.Color) : a.Color, lw)
            {
                StartCap = LineCap.Round, EndCap = LineCap.Round, LineJoin = LineJoin.Round
            };
            using var brush = new SolidBrush(a.Color);
            switch (a.Tool)
            {
                case Tool.Pen or Tool.Highlighter or Tool.Arrow:
                    var line = Line(a);
                    if (a.Tool == Tool.Arrow && Head(a, pxScale) is { } head)
                    {
                        // The line stops halfway into the head, so its round end does not blunt the tip.
                        line[^1] = new((head[1].X + head[2].X + head[0].X * 2) / 4, (head[1].Y + head[2].Y + head[0].Y * 2) / 4);
                        g.FillPolygon(brush, head);
                    }
                    g.DrawLines(pen, line);
                    break;
                case Tool.Rect:
                    pen.LineJoin = LineJoin.Miter;
                    g.DrawRectangle(pen, a.Rect.X, a.Rect.Y, a.Rect.Width, a.Rect.Height);
                    break;
                case Tool.Oval:
                    g.DrawEllipse(pen, a.Rect);
                    break;
                case Tool.Blur:
                    Pixelate(g, a.Rect, baseImage, pxScale);
                    break;
                case Tool.Text:
                    using (var f = FontOf(a, pxScale))
                    {
                        var r = TextRect(a, pxScale);
                        if (a.TextBox) g.FillRectangle(brush, r);
                        using var ink = new SolidBrush(a.TextBox ? Contrast(a.Color) : a.Color);
                        g.DrawString(a.Text, f, ink, r, centred);
                    }
                    break;
                case Tool.Number:
                    using (var f = FontOf(a, pxScale, .6f))
                    {
                        var r = TextRect(a, pxScale);
                        g.FillEllipse(brush, r);
                        using var ink = new SolidBrush(Contrast(a.Color));
                        g.DrawString(a.Number.ToString(), f, ink, r, centred);
                    }
                    break;
            }
        }
    }

    // Shrinks the part of the picture to one pixel a cell, then stretches it back without
    // smoothing, so what was there can't be read.
    private static void Pixelate(Graphics g, RectangleF rect, Bitmap baseImage, float s)
    {
        var r = Rectangle.Intersect(Rectangle.Round(rect), new(Point.Empty, baseImage.Size));
        if (r.Width < 1 || r.Height < 1) return;
        int cell = (int)Math.Max(4, 12 * s);
        using var small = new Bitmap(Math.Max(1, r.Width / cell), Math.Max(1, r.Height / cell));
        using (var sg = Graphics.FromImage(small))
        {
            sg.InterpolationMode = InterpolationMode.HighQualityBilinear;
            sg.DrawImage(baseImage, new Rectangle(Point.Empty, small.Size), r, GraphicsUnit.Pixel);
        }
        var state = g.Save();
        g.InterpolationMode = InterpolationMode.NearestNeighbor;
        g.PixelOffsetMode = PixelOffsetMode.Half;
        g.DrawImage(small, r);
        g.Restore(state);
    }

    /// <summary>
    /// What the drawn mark covers, with its line width, arrow head, text box or circle.
    /// </summary>
    public static RectangleF Bounds(Annotation a, float pxScale)
    {
        float lw = StrokeWidth(a, pxScale);
        switch (a.Tool)
        {
            case Tool.Pen or Tool.Highlighter or Tool.Arrow:
                var pts = Line(a).Concat(a.Tool == Tool.Arrow ? Head(a, pxScale) ?? [] : []).ToList();
                var b = RectangleF.FromLTRB(pts.Min(q => q.X), pts.Min(q => q.Y), pts.Max(q => q.X), pts.Max(q => q.Y));
                return RectangleF.Inflate(b, lw / 2, lw / 2);
            case Tool.Text or Tool.Number:
                return TextRect(a, pxScale);
            default:
                return RectangleF.Inflate(a.Rect, lw / 2, lw / 2);
        }
    }

    /// <summary>
    /// On the line of a pen, highlighter or arrow, on the outline of a rectangle, oval or blur,
    /// anywhere on a text or number; each within tolerance.
    /// </summary>
    public static bool Hits(Annotation a, PointF p, float pxScale, float tolerance)
    {
        float d = StrokeWidth(a, pxScale) / 2 + tolerance;
        switch (a.Tool)
        {
            case Tool.Pen or Tool.Highlighter or Tool.Arrow:
                var line = Line(a);
                return line.Zip(line.Skip(1)).Any(s => ToSegment(p, s.First, s.Second) <= d);
            case Tool.Text or Tool.Number:
                return RectangleF.Inflate(TextRect(a, pxScale), tolerance, tolerance).Contains(p);
            case Tool.Oval:
                return InOval(a.Rect, d, p) && !InOval(a.Rect, -d, p);
            default:
                return RectangleF.Inflate(a.Rect, d, d).Contains(p) && !RectangleF.Inflate(a.Rect, -d, -d).Contains(p);
        }
    }

    private static float ToSegment(PointF p, PointF a, PointF b)
    {
        float dx = b.X - a.X, dy = b.Y - a.Y, len2 = dx * dx + dy * dy;
        float t = len2 == 0 ? 0 : Math.Max(0, Math.Min(1, ((p.X - a.X) * dx + (p.Y - a.Y) * dy) / len2));
        return Stroke.Dist(p, new(a.X + t * dx, a.Y + t * dy));
    }

    // Inside the oval of r grown by d on each side (shrunk, when d is negative).
    private static bool InOval(RectangleF r, float d, PointF p)
    {
        float rx = r.Width / 2 + d, ry = r.Height / 2 + d;
        if (rx <= 0 || ry <= 0) return false;
        float x = (p.X - r.X - r.Width / 2) / rx, y = (p.Y - r.Y - r.Height / 2) / ry;
        return x * x + y * y <= 1;
    }
}
