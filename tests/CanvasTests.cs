// Canvas keeps copied marks in a static field, so the tests must not run side by side.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Snapy.Tests;

using System.Reflection;

public class CanvasTests
{
    /// <summary>
    /// Under IsRed, the grey background never counts as red and the red pen always does.
    /// </summary>
    private static readonly Color Grey = Color.FromArgb(128, 128, 128), Red = Color.FromArgb(255, 0, 0);

    // Sized to the picture plus its 16 pixel margins, so the view scale is 1 and image pixel
    // (x, y) lies at (x + 16, y + 16).
    internal static Canvas NewCanvas(Tool tool = Tool.Rect)
    {
        var picture = new Bitmap(200, 120);
        using (var g = Graphics.FromImage(picture)) g.Clear(Grey);
        // 232 by 152 is the 200 by 120 picture plus 16 pixels on every side.
        return new(picture) { Size = new(232, 152), Tool = tool, PenColor = Red };
    }

    /// <summary>
    /// The protected mouse handlers are called through reflection, and 16 is added to turn picture
    /// coordinates into control coordinates.
    /// </summary>
    private static void Mouse(Canvas c, string handler, int x, int y, int clicks = 1) =>
        typeof(Canvas).GetMethod(handler, BindingFlags.NonPublic | BindingFlags.Instance)!
            .Invoke(c, [new MouseEventArgs(MouseButtons.Left, clicks, x + 16, y + 16, 0)]);

    internal static void Drag(Canvas c, int x1, int y1, int x2, int y2)
    {
        Mouse(c, "OnMouseDown", x1, y1);
        // Eight moves by integer steps end exactly at the target. For example, from 20 to 180 the
        // moves go 40, 60, up to 180.
        for (int i = 1; i <= 8; i++) Mouse(c, "OnMouseMove", x1 + (x2 - x1) * i / 8, y1 + (y2 - y1) * i / 8);
        Mouse(c, "OnMouseUp", x2, y2);
    }

    private static void Click(Canvas c, int x, int y, int clicks = 1)
    {
        Mouse(c, "OnMouseDown", x, y, clicks);
        Mouse(c, "OnMouseUp", x, y, clicks);
    }

    private static Color At(Canvas c, int x, int y)
    {
        // Renders afresh on every call, so each check sees the latest marks.
        using var b = c.RenderFinal();
        return b.GetPixel(x, y);
    }

    /// <summary>
    /// Red must exceed green by more than 50. Grey 128,128,128 fails and red 255,0,0 passes.
    /// </summary>
    private static bool IsRed(Color p) => p.R > p.G + 50;
    private static int RedCount(Canvas c)
    {
        using var b = c.RenderFinal();
        int n = 0;
        for (int x = 0; x < b.Width; x++)
            for (int y = 0; y < b.Height; y++)
                if (IsRed(b.GetPixel(x, y))) n++;
        return n;
    }

    /// <summary>
    /// The drag runs from (20,20) to (180,100). (100,60) is its midpoint, on the path of a line
    /// tool. (20,60) is mid-height on the left side, on a rectangle's edge and an oval's leftmost
    /// point. (100,5) lies above every mark.
    /// </summary>
    [Theory]
    [InlineData(Tool.Pen, 100, 60)]
    [InlineData(Tool.Highlighter, 100, 60)]
    [InlineData(Tool.Arrow, 100, 60)]
    [InlineData(Tool.Rect, 20, 60)]
    [InlineData(Tool.Oval, 20, 60)]
    public void DrawnMarkShowsInItsColour(object tool, int x, int y)
    {
        var c = NewCanvas((Tool)tool);
        Drag(c, 20, 20, 180, 100);
        Assert.True(IsRed(At(c, x, y)));
        Assert.Equal(Grey.ToArgb(), At(c, 100, 5).ToArgb());
    }

    [Fact]
    public void NumbersCountUp()
    {
        var c = NewCanvas(Tool.Number);
        Click(c, 50, 60);
        Click(c, 150, 60);
        // Each circle is filled red around its digit, and the digits differ.
        Assert.True(IsRed(At(c, 50, 70)) && IsRed(At(c, 150, 70)));
        using var b = c.RenderFinal();
        // Range(-10, 20) covers offsets -10 to 9. Some pixel in the square around each number must
        // differ, so the digits are not drawn the same.
        Assert.Contains(Enumerable.Range(-10, 20), dx => Enumerable.Range(-10, 20).Any(dy =>
            b.GetPixel(50 + dx, 60 + dy) != b.GetPixel(150 + dx, 60 + dy)));
    }

    [Fact]
    public void UndoAndRedo()
    {
        var c = NewCanvas();
        Drag(c, 20, 20, 180, 100);
        c.Undo();
        Assert.Equal(0, RedCount(c));
        c.Redo();
        Assert.True(IsRed(At(c, 20, 60)));
    }

    [Fact]
    public void ShapeTooSmallLeavesNoUndoStep()
    {
        var c = NewCanvas();
        Drag(c, 20, 20, 180, 100);
        // The one-pixel drag makes no shape, so the single undo must remove the big rectangle. An
        // extra step here would leave red behind.
        Drag(c, 30, 110, 31, 111);
        c.Undo();
        Assert.Equal(0, RedCount(c));
    }

    [Fact]
    public void SelectMoveAndDelete()
    {
        var c = NewCanvas();
        Drag(c, 20, 20, 100, 100);
        c.SetSelecting(true);
        // In select mode the inside of a rectangle takes it too.
        Drag(c, 60, 60, 90, 60);
        Assert.False(IsRed(At(c, 20, 60)));
        Assert.True(IsRed(At(c, 50, 60)));
        c.DeleteSelection();
        Assert.Equal(0, RedCount(c));
    }

    [Fact]
    public void MarqueeSelectsWhatItTouches()
    {
        var c = NewCanvas();
        Drag(c, 20, 20, 60, 60);
        Drag(c, 120, 20, 160, 60);
        c.SetSelecting(true);
        // The marquee, from x 10 to 30, crosses the left rectangle's edge at 20 but stays clear of
        // the right one, which starts at 120.
        Drag(c, 10, 10, 30, 100);
        c.DeleteSelection();
        Assert.False(IsRed(At(c, 20, 40)));
        Assert.True(IsRed(At(c, 120, 40)));
    }

    [Fact]
    public void DrawingInsideARectangleStartsANewOne()
    {
        var c = NewCanvas();
        Drag(c, 20, 20, 180, 100);
        // The press falls inside the first rectangle, yet in drawing mode it draws a second
        // rectangle instead of selecting the first.
        Drag(c, 60, 40, 120, 80);
        Assert.True(IsRed(At(c, 20, 60)) && IsRed(At(c, 60, 60)));
    }

    [Fact]
    public void CopyCutAndPaste()
    {
        var a = NewCanvas();
        Drag(a, 20, 20, 100, 100);
        a.SetSelecting(true);
        a.SelectAll();
        Assert.True(a.CopyGroup(false));
        // Into a second canvas, one step of 16 pixels down and right.
        var b = NewCanvas();
        b.Paste();
        // The pasted left edge moves from 20 to 36.
        Assert.True(IsRed(At(b, 36, 60)));
        Assert.False(IsRed(At(b, 20, 60)));
        // A cut removes the marks; its first paste puts them back where they were.
        Assert.True(a.CopyGroup(true));
        Assert.Equal(0, RedCount(a));
        a.Paste();
        Assert.True(IsRed(At(a, 20, 60)));
    }

    [Fact]
    public void PasteOutsideThePictureIsCentredOnIt()
    {
        var a = NewCanvas();
        Drag(a, 150, 80, 195, 115);
        a.SetSelecting(true);
        a.SelectAll();
        a.CopyGroup(false);
        // Copied again and again, the paste would leave the picture; it comes back to its middle.
        for (int i = 0; i < 4; i++) a.Paste();
        // 100 - 22 is the left edge once the 45 pixel wide rectangle is centred on x = 100.
        Assert.True(IsRed(At(a, 100 - 22, 60)));
    }

    [Fact]
    public void RestyleOfASelection()
    {
        var c = NewCanvas();
        Drag(c, 20, 20, 100, 100);
        Drag(c, 120, 20, 180, 100);
        c.SetSelecting(true);
        // Only the first rectangle is touched. After the restyle, (23,60), 3 pixels inside its
        // edge, turns blue because the line is thicker.
        Drag(c, 10, 10, 30, 30);
        c.PenColor = Color.Blue;
        c.PenWidth = Thickness.Thick;
        c.ApplyStyleToSelection();
        Assert.Equal(Color.Blue.ToArgb(), At(c, 20, 60).ToArgb());
        Assert.Equal(Color.Blue.ToArgb(), At(c, 23, 60).ToArgb());
        Assert.True(IsRed(At(c, 120, 60)));
    }

    [Fact]
    public void TextWrittenThenEdited()
    {
        var c = NewCanvas(Tool.Text);
        Click(c, 100, 60);
        // The click opened a TextBox on the canvas, and writing its Text types the mark.
        c.Controls.OfType<TextBox>().Single().Text = "Hi";
        // A click elsewhere commits the text.
        Click(c, 10, 10);
        Assert.False(c.Editing);
        int hi = RedCount(c);
        Assert.True(hi > 0);
        // Clicking the committed text reopens it with its old content.
        Click(c, 100, 60);
        var editor = c.Controls.OfType<TextBox>().Single();
        Assert.Equal("Hi", editor.Text);
        editor.Text = "Hello there";
        Click(c, 10, 10);
        Assert.True(RedCount(c) > hi);
        // Cleared, the mark is gone.
        Click(c, 100, 60);
        c.Controls.OfType<TextBox>().Single().Text = "";
        Click(c, 10, 10);
        Assert.Equal(0, RedCount(c));
    }

    [Fact]
    public void SavePromptAfterSaveAndCopy()
    {
        var c = NewCanvas();
        Assert.False(c.NeedsSavePrompt);
        Drag(c, 20, 20, 100, 100);
        Assert.True(c.NeedsSavePrompt);
        c.MarkSaved();
        Assert.False(c.NeedsSavePrompt);
        Drag(c, 120, 20, 180, 100);
        Assert.True(c.NeedsSavePrompt);
        c.MarkCopied();
        Assert.False(c.NeedsSavePrompt);
        c.Undo();
        Assert.False(c.NeedsSavePrompt);
    }
}
