/*
 * Shows one picture in a window, with a Canvas filling the client area under a tool strip. The
 * strip's mode buttons (Select, then one per Tool value) act as a radio group. Each change to the
 * colour, width or box control goes into the canvas and then restyles the current selection.
 * Shortcut keys become canvas calls unless the canvas reports that a text is being edited. Saving
 * renders the canvas to a PNG, and closing offers that save when the canvas has unsaved marks.
 */
namespace Snapy;

using System.Drawing.Imaging;

/// <summary>
/// The window of one picture: the canvas under a tool bar, with the keys of the editor.
/// </summary>
internal sealed class Editor : Form
{
    private readonly Canvas canvas;
    /// <summary>
    /// Gives the window title and the default folder and name offered by Save.
    /// </summary>
    private readonly string file;
    /// <summary>
    /// Kept so that Ctrl+A can switch to selecting by clicking this button, which also updates
    /// which button is checked.
    /// </summary>
    private readonly ToolStripButton select;

    public Editor(string file, Bitmap picture)
    {
        this.file = file;
        Text = Path.GetFileName(file) + " - Snapy";
        canvas = new Canvas(picture) { Dock = DockStyle.Fill };
        var bar = new ToolStrip();
        // One of the tools or Select is checked at a time.
        List<ToolStripButton> choices = [];
        // When clicked, a button checks itself, unchecks every other choice and then runs its
        // action. The list is captured, so buttons added later are included.
        ToolStripButton Choice(string name, Action act)
        {
            var b = new ToolStripButton(name);
            b.Click += (_, _) => { choices.ForEach(o => o.Checked = o == b); act(); };
            choices.Add(b);
            return b;
        }
        // Select is added first, so choices[0] is Select and the tool buttons follow in Tool
        // order.
        select = Choice("Select", () => canvas.SetSelecting(true));
        foreach (var t in Enum.GetValues(typeof(Tool)).Cast<Tool>())
            Choice(t.ToString(), () => { canvas.Tool = t; canvas.SetSelecting(false); });
        // Checks the current tool's button without clicking it, so no action runs. For example,
        // Tool.Rect is 3, which gives choices[4]. This relies on the Tool values running 0, 1, 2
        // upward.
        choices[1 + (int)canvas.Tool].Checked = true;
        bar.Items.AddRange([.. choices]);
        bar.Items.Add(new ToolStripSeparator());

        // Each style change also restyles what is selected.
        var colour = new ToolStripButton("Colour") { BackColor = canvas.PenColor };
        colour.Click += (_, _) =>
        {
            using var d = new ColorDialog { Color = canvas.PenColor };
            if (d.ShowDialog(this) != DialogResult.OK) return;
            canvas.PenColor = colour.BackColor = d.Color;
            canvas.ApplyStyleToSelection();
        };
        var width = new ToolStripComboBox { DropDownStyle = ComboBoxStyle.DropDownList };
        width.Items.AddRange([.. Enum.GetValues(typeof(Thickness)).Cast<object>()]);
        // Set before the handler is attached, so the first choice does not restyle the selection.
        // The Box button below sets Checked before its handler for the same reason.
        width.SelectedItem = canvas.PenWidth;
        width.SelectedIndexChanged += (_, _) => { canvas.PenWidth = (Thickness)width.SelectedItem!; canvas.ApplyStyleToSelection(); };
        var box = new ToolStripButton("Box") { CheckOnClick = true, Checked = canvas.TextBox };
        box.CheckedChanged += (_, _) => { canvas.TextBox = box.Checked; canvas.ApplyStyleToSelection(); };
        bar.Items.AddRange([colour, width, box]);

        // The canvas is added first, so the bar docks above it.
        Controls.Add(canvas);
        Controls.Add(bar);
        var area = Screen.PrimaryScreen.WorkingArea;
        // The size leaves room for the picture plus 32 pixels each way and for the whole bar,
        // capped by the working area. For example, a 200 by 120 picture with a 300 pixel bar gets
        // a width of 300 unless the working area is under 340 wide.
        ClientSize = new(Math.Min(area.Width - 40, Math.Max(picture.Width + 32, bar.PreferredSize.Width)),
                         Math.Min(area.Height - 80, picture.Height + 32 + bar.Height));
    }

    protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
    {
        // While a text is typed, its keys belong to the text editor.
        if (canvas.Editing) return base.ProcessCmdKey(ref msg, keyData);
        // A key matches only its exact combination, so an extra modifier such as Shift falls to
        // the default case.
        switch (keyData)
        {
            case Keys.Control | Keys.Z: canvas.Undo(); break;
            case Keys.Control | Keys.Y: canvas.Redo(); break;
            case Keys.Delete: canvas.DeleteSelection(); break;
            case Keys.Escape: canvas.Deselect(); break;
            case Keys.Control | Keys.A: select.PerformClick(); canvas.SelectAll(); break;
            case Keys.Left: canvas.Nudge(-1, 0); break;
            case Keys.Right: canvas.Nudge(1, 0); break;
            case Keys.Up: canvas.Nudge(0, -1); break;
            case Keys.Down: canvas.Nudge(0, 1); break;
            case Keys.Control | Keys.C:
                // With no marks selected, the whole marked-up picture is copied.
                if (!canvas.CopyGroup(false))
                {
                    Clipboard.SetImage(canvas.RenderFinal());
                    // Copying the whole picture counts like saving, so the close prompt is
                    // dropped.
                    canvas.MarkCopied();
                }
                break;
            case Keys.Control | Keys.X: canvas.CopyGroup(true); break;
            // The copied marks are static on Canvas, so marks copied in one window can be pasted
            // into another.
            case Keys.Control | Keys.V: if (Canvas.HasCopiedElements) canvas.Paste(); break;
            case Keys.Control | Keys.S: Save(); break;
            default: return base.ProcessCmdKey(ref msg, keyData);
        }
        // Returning true tells the form the key was handled, so it does not reach the focused
        // control.
        return true;
    }

    /// <summary>
    /// False when the person cancelled the dialog.
    /// </summary>
    private bool Save()
    {
        using var d = new SaveFileDialog
        {
            Filter = "PNG picture (*.png)|*.png",
            InitialDirectory = Path.GetDirectoryName(Path.GetFullPath(file)),
            FileName = Path.GetFileNameWithoutExtension(file) + ".png",
        };
        if (d.ShowDialog(this) != DialogResult.OK) return false;
        using (var b = canvas.RenderFinal()) b.Save(d.FileName, ImageFormat.Png);
        // Reached only after the write succeeds; an exception from Save skips it.
        canvas.MarkSaved();
        return true;
    }

    protected override void OnFormClosing(FormClosingEventArgs e)
    {
        if (canvas.NeedsSavePrompt)
            switch (MessageBox.Show(this, "Save the marked-up picture?", Text, MessageBoxButtons.YesNoCancel))
            {
                // A cancelled save dialog keeps the window open, while No lets it close without
                // saving.
                case DialogResult.Yes: e.Cancel = !Save(); break;
                case DialogResult.Cancel: e.Cancel = true; break;
            }
        base.OnFormClosing(e);
    }
}
