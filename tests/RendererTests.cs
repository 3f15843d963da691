/*
 * Tests the Renderer directly on Annotation values: that Bounds holds every pixel Draw paints, for
 * each tool, and that Hits counts strokes and outlines but, apart from text, not the inside. A
 * Canvas is used to check that Blur pixelates the picture beneath.
 */
namespace Snapy.Tests;

public class RendererTests
{
    /// <summary>
    /// Every field is set so each tool finds what it draws. The flat list is paired into points:
    /// {40,40,160,90} gives (40,40) and (160,90).
    /// </summary>
    private static Annotation Mark(Tool tool, params float[] xy) => new()
    {
        Tool = tool, Color = Color.Red, Width = Thickness.Thick, Text = "Two\nlines", TextBox = true, Number = 12,
        Points = [.. Enumerable.Range(0, xy.Length / 2).Select(i => new PointF(xy[2 * i], xy[2 * i + 1]))],
    };

    // Selection outlines, the marquee and paste placement rest on Bounds covering all the ink.
    [Theory]
    [InlineData(Tool.Pen, new float[] { 40, 40, 80, 90, 160, 60 })]
    [InlineData(Tool.Highlighter, new float[] { 40, 40, 160, 90 })]
    [InlineData(Tool.Arrow, new float[] { 40, 40, 160, 90 })]
    [InlineData(Tool.Arrow, new float[] { 100, 60 })]
    [InlineData(Tool.Highlighter, new float[] { 100, 60 })]
    [InlineData(Tool.Rect, new float[] { 160, 90, 40, 40 })]
    [InlineData(Tool.Oval, new float[] { 40, 40, 160, 90 })]
    [InlineData(Tool.Text, new float[] { 100, 60 })]
    [InlineData(Tool.Number, new float[] { 100, 60 })]
    public void BoundsCoverTheDrawnMark(object tool, float[] xy)
    {
        var a = Mark((Tool)tool, xy);
        // The bitmap starts transparent, so any pixel with alpha above 0 was painted by Draw.
        using var b = new Bitmap(200, 140);
        using (var g = Graphics.FromImage(b)) Renderer.Draw(g, [a], b, 1);
        // The one pixel of slack allows for smoothing at the mark's edge.
        var bounds = RectangleF.Inflate(Renderer.Bounds(a, 1), 1, 1);
        int ink = 0;
        for (int x = 0; x < b.Width; x++)
            for (int y = 0; y < b.Height; y++)
            {
                if (b.GetPixel(x, y).A == 0) continue;
                ink++;
                Assert.True(bounds.Contains(x, y), $"ink at {x},{y} outside {bounds}");
            }
        // At least some ink is required, so the check cannot pass on an empty drawing.
        Assert.True(ink > 0);
    }

    [Fact]
    public void HitsTheLineTheOutlineOrTheWholeText()
    {
        // The pen runs along y = 20 with slack 3: 6 pixels off counts as a hit, but 10 does not.
        Assert.True(Renderer.Hits(Mark(Tool.Pen, 20, 20, 120, 20), new(70, 26), 1, 3));
        Assert.False(Renderer.Hits(Mark(Tool.Pen, 20, 20, 120, 20), new(70, 30), 1, 3));
        // The rectangle's edge hits, but a point well inside it does not.
        Assert.True(Renderer.Hits(Mark(Tool.Rect, 120, 100, 20, 20), new(22, 60), 1, 3));
        Assert.False(Renderer.Hits(Mark(Tool.Rect, 120, 100, 20, 20), new(70, 60), 1, 3));
        Assert.True(Renderer.Hits(Mark(Tool.Oval, 20, 20, 120, 100), new(70, 98), 1, 3));
        // (22,22) lies in the oval's bounding box but off its curve.
        Assert.False(Renderer.Hits(Mark(Tool.Oval, 20, 20, 120, 100), new(22, 22), 1, 3));
        Assert.False(Renderer.Hits(Mark(Tool.Oval, 20, 20, 120, 100), new(70, 60), 1, 3));
        var text = Mark(Tool.Text, 100, 60);
        var r = Renderer.Bounds(text, 1);
        // A text is hit anywhere in its box, even with no slack.
        Assert.True(Renderer.Hits(text, new(r.Left + 2, r.Top + 2), 1, 0));
        Assert.False(Renderer.Hits(text, new(r.Left - 2, r.Top), 1, 0));
    }

    [Fact]
    public void BlurHidesThePicture()
    {
        // Stripes one pixel wide; pixelated, each cell is one colour.
        using var picture = new Bitmap(120, 80);
        for (int x = 0; x < picture.Width; x++)
            for (int y = 0; y < picture.Height; y++)
                picture.SetPixel(x, y, x % 2 == 0 ? Color.Black : Color.White);
        var c = new Canvas(picture) { Size = new(152, 112), Tool = Tool.Blur };
        CanvasTests.Drag(c, 10, 10, 110, 70);
        using var b = c.RenderFinal();
        // After the blur, neighbouring stripes share one colour, which is not the original black.
        Assert.Equal(b.GetPixel(30, 30), b.GetPixel(31, 30));
        Assert.NotEqual(Color.Black.ToArgb(), b.GetPixel(30, 30).ToArgb());
        // At x = 4, outside the dragged area, the black stripe is untouched.
        Assert.Equal(Color.Black.ToArgb(), b.GetPixel(4, 30).ToArgb());
    }
}
