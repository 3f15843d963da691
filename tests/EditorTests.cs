/*
 * Checks that the Editor's shortcut keys reach its Canvas. The canvas is found among the editor's
 * controls, and the protected ProcessCmdKey is called through reflection. The marks come from a
 * second canvas by way of the shared copied marks and Ctrl+V.
 */
namespace Snapy.Tests;

using System.Reflection;

public class EditorTests
{
    private static Editor NewEditor(out Canvas canvas)
    {
        // The editor is never shown; building it is enough for its controls and keys.
        var editor = new Editor("shot.png", new Bitmap(200, 120));
        canvas = editor.Controls.OfType<Canvas>().Single();
        return editor;
    }

    private static bool Key(Editor e, Keys keys)
    {
        var m = new Message();
        // The result is ProcessCmdKey's own: true when a shortcut was handled.
        return (bool)typeof(Editor).GetMethod("ProcessCmdKey", BindingFlags.NonPublic | BindingFlags.Instance)!
            .Invoke(e, [m, keys]);
    }

    // A mark copied on another canvas, pasted here with Ctrl+V.
    private static void PasteARectangle(Editor e)
    {
        var other = CanvasTests.NewCanvas();
        CanvasTests.Drag(other, 20, 20, 100, 100);
        other.SetSelecting(true);
        other.SelectAll();
        other.CopyGroup(false);
        Key(e, Keys.Control | Keys.V);
    }

    [Fact]
    public void KeysReachTheCanvas()
    {
        using var e = NewEditor(out var canvas);
        PasteARectangle(e);
        Assert.True(canvas.NeedsSavePrompt);
        Assert.True(Key(e, Keys.Control | Keys.Z));
        // Undoing the paste leaves nothing to save.
        Assert.False(canvas.NeedsSavePrompt);
        Key(e, Keys.Control | Keys.Y);
        Key(e, Keys.Control | Keys.A);
        Assert.True(canvas.Selecting);
        Key(e, Keys.Delete);
        // Redo brings the mark back, Ctrl+A selects it and Delete removes it, so again nothing
        // needs saving.
        Assert.False(canvas.NeedsSavePrompt);
    }

    [Fact]
    public void CopyWithNothingSelectedCopiesThePicture()
    {
        using var e = NewEditor(out var canvas);
        PasteARectangle(e);
        // The picture goes to the clipboard and counts as copied, so the prompt clears.
        Key(e, Keys.Control | Keys.C);
        Assert.False(canvas.NeedsSavePrompt);
        Assert.True(Clipboard.ContainsImage());
    }
}
