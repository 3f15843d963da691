/*
 * Shows a screenshot bitmap with a list of annotations over it, and lets the user create, select,
 * move, restyle, copy, paste and delete them with the mouse or with public commands. Mouse
 * positions are mapped to image pixels by ToImage, so every annotation point is stored in image
 * coordinates, and OnPaint draws through a transform that scales them back to the view. Each edit
 * first pushes a snapshot of the list onto the undo stack, and Undo and Redo swap whole snapshots.
 * In Selecting mode a group of ids is chosen by click or marquee; otherwise one item is held in
 * selected. Text is typed into a temporary TextBox child opened by BeginText and closed by
 * CommitText.
 */
namespace Snapy;

using System.ComponentModel;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;

internal sealed class Canvas : Control
{
    private readonly Bitmap baseImage;
    /// <summary>
    /// The live annotation list; Undo and Redo replace it with a whole snapshot rather than editing
    /// it in place.
    /// </summary>
    private List<Annotation> items = [];
    private readonly Stack<List<Annotation>> undo = new(), redo = new();
    /// <summary>
    /// Snapshots taken by MarkSaved and MarkCopied, compared with items by NeedsSavePrompt.
    /// </summary>
    private List<Annotation> saved = [], copied = [];

    [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
    public Color PenColor { get; set; } = Color.White;
    public Thickness PenWidth = Thickness.Medium;
    public Tool Tool;
    public bool TextBox;
    public bool Selecting { get; private set; }

    /// <summary>
    /// selected is the single selection used outside Selecting mode; creating is the id of the
    /// shape being dragged out, or null when none is.
    /// </summary>
    private Guid? selected, creating;
    /// <summary>
    /// Smoothed pointer samples for the freehand stroke being drawn, in image coordinates.
    /// </summary>
    private List<PointF> raw = [];
    private HashSet<Guid> group = [];
    /// <summary>
    /// Last drag position in image coordinates; each mouse move shifts the dragged items by the
    /// distance from it and then replaces it.
    /// </summary>
    private PointF? movingFrom;
    /// <summary>
    /// Set on mouse down over an item, so the undo step is taken on the first real move and a click
    /// without a drag adds none.
    /// </summary>
    private bool pendingCheckpoint;

    private TextBox? editor;
    private PointF editorAt;
    private sealed class Marquee { public PointF A, B; public HashSet<Guid> Base = []; }
    private Marquee? marquee;
    /// <summary>
    /// Static, so every Canvas shares one clipboard of annotations; pasteRun counts pastes of it to
    /// space out the offsets.
    /// </summary>
    private static List<Annotation>? copiedElements;
    private static int pasteRun;
    public static bool HasCopiedElements => copiedElements is { Count: > 0 };
    private Annotation? editorReplacing;

    public Canvas(Bitmap baseImage)
    {
        this.baseImage = baseImage;
        DoubleBuffered = true;
        ResizeRedraw = true;
        BackColor = Color.FromArgb(240, 240, 242);
        Cursor = Cursors.Cross;
    }

    public bool Editing => editor != null;

    /// <summary>
    /// Snapshot of the list built from Clone of each annotation, used for undo, redo and the saved
    /// and copied marks.
    /// </summary>
    private static List<Annotation> Snap(List<Annotation> l) => [.. l.Select(a => a.Clone())];
    /// <summary>
    /// Compares two lists position by position, so the same annotations in another order count as
    /// different.
    /// </summary>
    private static bool Same(List<Annotation> a, List<Annotation> b) =>
        a.Count == b.Count && a.Zip(b).All(p => p.First.Id == p.Second.Id &&
            p.First.Points.SequenceEqual(p.Second.Points) && p.First.Color == p.Second.Color &&
            p.First.Text == p.Second.Text && p.First.Width == p.Second.Width &&
            p.First.TextBox == p.Second.TextBox);
    /// <summary>
    /// The prompt is needed only when the current list matches neither the last saved snapshot nor
    /// the last copied one.
    /// </summary>
    public bool NeedsSavePrompt => !Same(items, saved) && !Same(items, copied);
    public void MarkSaved() => saved = Snap(items);
    public void MarkCopied() => copied = Snap(items);

    /// <summary>
    /// Any new edit discards the redo history, since it no longer follows from the current state.
    /// </summary>
    private void Checkpoint() { undo.Push(Snap(items)); redo.Clear(); }
    public void Undo()
    {
        if (undo.Count == 0) return;
        redo.Push(Snap(items));
        items = undo.Pop();
        selected = null;
        KeepExistingGroup();
        Invalidate();
    }
    public void Redo()
    {
        if (redo.Count == 0) return;
        undo.Push(Snap(items));
        items = redo.Pop();
        selected = null;
        KeepExistingGroup();
        Invalidate();
    }
    /// <summary>
    /// After undo or redo, drops group ids whose annotations no longer exist and keeps the rest
    /// selected.
    /// </summary>
    private void KeepExistingGroup() => group.RemoveWhere(id => !items.Any(a => a.Id == id));

    public void Deselect() { selected = null; group.Clear(); Invalidate(); }

    /// <summary>
    /// In Selecting mode a non-empty group is deleted; otherwise the single selected item is, each
    /// as one undo step.
    /// </summary>
    public void DeleteSelection()
    {
        if (Selecting && group.Count > 0)
        {
            Checkpoint();
            items.RemoveAll(a => group.Contains(a.Id));
            group.Clear();
            Invalidate();
        }
        else if (selected is { } id)
        {
            Checkpoint();
            items.RemoveAll(a => a.Id == id);
            selected = null;
            Invalidate();
        }
    }

    /// <summary>
    /// Switching modes clears both kinds of selection and any marquee, so neither mode keeps state
    /// from the other.
    /// </summary>
    public void SetSelecting(bool on)
    {
        Selecting = on;
        group.Clear();
        marquee = null;
        selected = null;
        Cursor = on ? Cursors.Default : Cursors.Cross;
        Invalidate();
    }

    public void SelectAll()
    {
        group = [.. items.Select(a => a.Id)];
        Invalidate();
    }

    /// <summary>
    /// Each nudge is its own undo step, unlike a mouse drag, which takes one step for the whole
    /// move.
    /// </summary>
    public void Nudge(float dx, float dy)
    {
        if (group.Count == 0) return;
        Checkpoint();
        MoveGroup(dx, dy);
        Invalidate();
    }

    private void MoveGroup(float dx, float dy)
    {
        foreach (var a in items.Where(a => group.Contains(a.Id)))
            a.Points = a.Points.Select(q => new PointF(q.X + dx, q.Y + dy)).ToList();
    }

    /// <summary>
    /// Returns false when nothing is copied. pasteRun is set so the next Paste gives offset 16
    /// after a copy, but 0 after a cut, so a cut then paste puts items back in place.
    /// </summary>
    public bool CopyGroup(bool cut)
    {
        if (!Selecting || group.Count == 0) return false;
        copiedElements = [.. items.Where(a => group.Contains(a.Id)).Select(a => a.Clone())];
        pasteRun = cut ? -1 : 0;
        if (cut)
        {
            Checkpoint();
            items.RemoveAll(a => group.Contains(a.Id));
            group.Clear();
            Invalidate();
        }
        return true;
    }

    /// <summary>
    /// Each paste shifts the clones diagonally by 16 more pixels than the last, gives them new ids
    /// and makes them the group. If the pasted bounds miss the image entirely, the group is moved
    /// so their centre lands on the image centre.
    /// </summary>
    public void Paste()
    {
        if (copiedElements is not { Count: > 0 } src) return;
        pasteRun++;
        float off = pasteRun * 16 * PxScale;
        Checkpoint();
        List<Annotation> created = [.. src.Select(a =>
        {
            var c = a.Clone();
            c.Id = Guid.NewGuid();
            c.Points = c.Points.Select(q => new PointF(q.X + off, q.Y + off)).ToList();
            return c;
        })];
        items.AddRange(created);
        group = [.. created.Select(a => a.Id)];
        RectangleF pasted = created.Select(a => Renderer.Bounds(a, PxScale)).Aggregate(RectangleF.Union);
        RectangleF image = new(0, 0, baseImage.Width, baseImage.Height);
        if (!pasted.IntersectsWith(image))
            MoveGroup(image.Width / 2 - (pasted.X + pasted.Width / 2),
                      image.Height / 2 - (pasted.Y + pasted.Height / 2));
        Focus();
        Invalidate();
    }

    /// <summary>
    /// In Selecting mode Blur items are left as they are and the TextBox flag is applied only to
    /// Text items; outside it the single selected item takes all three settings.
    /// </summary>
    public void ApplyStyleToSelection()
    {
        if (Selecting)
        {
            if (group.Count == 0) return;
            Checkpoint();
            foreach (var a in items.Where(x => group.Contains(x.Id) && x.Tool != Tool.Blur))
            {
                a.Color = PenColor;
                a.Width = PenWidth;
                if (a.Tool == Tool.Text) a.TextBox = TextBox;
            }
            Invalidate();
            return;
        }
        var t = items.FirstOrDefault(x => x.Id == selected);
        if (t == null) return;
        Checkpoint();
        t.Color = PenColor;
        t.Width = PenWidth;
        t.TextBox = TextBox;
        Invalidate();
    }

    /// <summary>
    /// Fits the image into the client area with 16 pixels of margin on each side, never enlarging
    /// past 1 and never below 0.05. For a 1032x632 client and a 2000x1000 image, min(1000/2000,
    /// 600/1000) gives 0.5.
    /// </summary>
    private float ViewScale => Math.Max(.05f, Math.Min(1f, Math.Min((ClientSize.Width - 32f) / baseImage.Width,
                                                      (ClientSize.Height - 32f) / baseImage.Height)));
    /// <summary>
    /// The scaled image centred in the client; in the example above it sits at (16, 66) with size
    /// 1000x500.
    /// </summary>
    private RectangleF ImageRect
    {
        get
        {
            var s = ViewScale;
            return new((ClientSize.Width - baseImage.Width * s) / 2, (ClientSize.Height - baseImage.Height * s) / 2,
                       baseImage.Width * s, baseImage.Height * s);
        }
    }
    /// <summary>
    /// Inverse of ToView: with that rect and scale 0.5, the view point (516, 316) maps to image
    /// (1000, 500), the image centre.
    /// </summary>
    private PointF ToImage(Point p)
    {
        var r = ImageRect;
        var s = ViewScale;
        return new((p.X - r.X) / s, (p.Y - r.Y) / s);
    }
    private Point ToView(PointF p)
    {
        var r = ImageRect;
        var s = ViewScale;
        return Point.Round(new(r.X + p.X * s, r.Y + p.Y * s));
    }
    /// <summary>
    /// A constant 1 passed to Renderer everywhere, so offsets such as the 16-pixel paste step are
    /// in image pixels.
    /// </summary>
    private float PxScale => 1f;

    protected override void OnPaint(PaintEventArgs e)
    {
        var g = e.Graphics;
        var r = ImageRect;
        using (var shadow = new SolidBrush(Color.FromArgb(28, 0, 0, 0)))
            g.FillRectangle(shadow, r.X + 2f, r.Y + 6f, r.Width, r.Height);
        g.InterpolationMode = InterpolationMode.HighQualityBicubic;
        // From here drawing is in image coordinates; pen widths are divided by ViewScale so
        // outlines keep the same screen width at any zoom.
        var state = g.Save();
        g.TranslateTransform(r.X, r.Y);
        g.ScaleTransform(ViewScale, ViewScale);
        g.DrawImage(baseImage, 0, 0, baseImage.Width, baseImage.Height);
        var preview = items.FirstOrDefault(a => a.Id == creating && a.Tool == Tool.Arrow);
        // The annotation being edited in the TextBox is hidden so it does not show under the
        // editor, and an arrow still being drawn is left to DrawPreview.
        Renderer.Draw(g, items.Where(a => a.Id != editorReplacing?.Id && a != preview), baseImage, PxScale);
        if (preview != null) DrawPreview(g, preview);
        if (Selecting)
        {
            using (var sel = new Pen(Color.FromArgb(10, 132, 255), 1.5f / ViewScale) { DashStyle = DashStyle.Dash })
            {
                foreach (var t in items.Where(a => group.Contains(a.Id)))
                {
                    // The selection outline is padded by 4 screen pixels, converted to image
                    // units.
                    var b = RectangleF.Inflate(Renderer.Bounds(t, PxScale), 4 / ViewScale, 4 / ViewScale);
                    g.DrawRectangle(sel, b.X, b.Y, b.Width, b.Height);
                }
                if (marquee != null)
                {
                    var m = RectOf(marquee.A, marquee.B);
                    using var f = new SolidBrush(Color.FromArgb(30, 10, 132, 255));
                    using var o = new Pen(Color.FromArgb(10, 132, 255), 1 / ViewScale);
                    g.FillRectangle(f, m);
                    g.DrawRectangle(o, m.X, m.Y, m.Width, m.Height);
                }
            }
        }
        else if (items.FirstOrDefault(a => a.Id == selected) is { } sa)
        {
            var b = Renderer.Bounds(sa, PxScale);
            using var sel = new Pen(Color.FromArgb(10, 132, 255), 1.5f / ViewScale) { DashStyle = DashStyle.Dash };
            g.DrawRectangle(sel, b.X, b.Y, b.Width, b.Height);
        }
        g.Restore(state);
    }

    private static RectangleF RectOf(PointF a, PointF b) =>
        RectangleF.FromLTRB(Math.Min(a.X, b.X), Math.Min(a.Y, b.Y), Math.Max(a.X, b.X), Math.Max(a.Y, b.Y));

    // Renders ONLY the shape being drawn, into a small offscreen buffer sized to its
    // bounds, then shows it semi-transparent. The in-between state therefore costs time
    // proportional to this one shape rather than the whole image.
    private void DrawPreview(Graphics g, Annotation a)
    {
        float lw = Renderer.LineWidth(a.Width, PxScale);
        var b = Rectangle.Ceiling(RectangleF.Inflate(Renderer.Bounds(a, PxScale),
                                  lw * 4 + 8 * PxScale, lw * 4 + 8 * PxScale));
        // An empty buffer size is skipped, since a Bitmap cannot be created with zero width or
        // height.
        if (b.Width < 1 || b.Height < 1) return;
        using var buf = new Bitmap(b.Width, b.Height, PixelFormat.Format32bppArgb);
        using (var og = Graphics.FromImage(buf))
        {
            og.TranslateTransform(-b.X, -b.Y);
            Renderer.Draw(og, [a], baseImage, PxScale);
        }
        using var attr = new ImageAttributes();
        // Matrix33 scales alpha, so 0.5 draws the preview at half opacity.
        attr.SetColorMatrix(new ColorMatrix { Matrix33 = .5f });
        g.DrawImage(buf, b, 0, 0, b.Width, b.Height, GraphicsUnit.Pixel, attr);
    }

    /// <summary>
    /// Falls back to Rect, Oval and Blur shapes whose rectangle contains the point, searching from
    /// the end of the list, so a click inside an unfilled frame still selects it in Selecting mode.
    /// </summary>
    private Annotation? HitAny(PointF p) => Hit(p)
        ?? items.AsEnumerable().Reverse()
            .FirstOrDefault(a => a.Tool is Tool.Rect or Tool.Oval or Tool.Blur && a.Rect.Contains(p));

    /// <summary>
    /// Keeps the last match, so the item latest in the list wins; the 6-pixel tolerance is in
    /// screen pixels, converted to image units.
    /// </summary>
    private Annotation? Hit(PointF p)
    {
        Annotation? best = null;
        foreach (var a in items)
            if (Renderer.Hits(a, p, PxScale, 6f / ViewScale))
                best = a;
        return best;
    }

    protected override void OnMouseDown(MouseEventArgs e)
    {
        Focus();
        // While the text editor is open, a click only commits it and starts nothing else.
        if (editor != null) { CommitText(); return; }
        var p = ToImage(e.Location);
        if (Selecting)
        {
            // Ctrl makes the click additive: it toggles the hit item in the group, or extends the
            // group with a marquee.
            bool additive = (ModifierKeys & Keys.Control) != 0;
            var hit = HitAny(p);
            if (hit != null)
            {
                if (additive && group.Contains(hit.Id)) { group.Remove(hit.Id); Invalidate(); return; }
                if (additive) group.Add(hit.Id);
                else if (!group.Contains(hit.Id)) group = [hit.Id];
                movingFrom = p;
                pendingCheckpoint = true;
                Cursor = Cursors.SizeAll;
            }
            else
            {
                marquee = new Marquee { A = p, B = p, Base = additive ? [.. group] : [] };
                if (!additive) group.Clear();
            }
            Invalidate();
            return;
        }
        var hitA = Hit(p);
        if (hitA != null)
        {
            // A Text item reopens for editing with the Text tool or on a double click; otherwise
            // it is selected and dragged like any shape.
            if (hitA.Tool == Tool.Text && (Tool == Tool.Text || e.Clicks == 2))
            {
                BeginText(hitA.Points[0], hitA);
                return;
            }
            selected = hitA.Id;
            movingFrom = p;
            pendingCheckpoint = true;
            Cursor = Cursors.SizeAll;
            Invalidate();
            return;
        }
        selected = null;
        switch (Tool)
        {
            case Tool.Text:
                BeginText(p, null);
                break;
            case Tool.Number:
                Checkpoint();
                items.Add(new Annotation
                {
                    Tool = Tool.Number, Points = { p }, Color = PenColor, Width = PenWidth,
                    Number = items.Where(x => x.Tool == Tool.Number).Select(x => x.Number).DefaultIfEmpty(0).Max() + 1
                });
                break;
            default:
                // Like Checkpoint, but the redo history is cleared only once the shape is kept.
                undo.Push(Snap(items));
                var a = new Annotation { Tool = Tool, Color = PenColor, Width = PenWidth };
                a.Points.Add(p);
                // Shapes other than strokes and arrows hold exactly two points, start and end, and
                // OnMouseMove moves the second.
                if (Tool is not (Tool.Pen or Tool.Highlighter or Tool.Arrow)) a.Points.Add(p);
                items.Add(a);
                creating = a.Id;
                raw = [p];
                break;
        }
        Invalidate();
    }

    protected override void OnMouseMove(MouseEventArgs e)
    {
        if (e.Button != MouseButtons.Left)
        {
            var h = ToImage(e.Location);
            Cursor = Selecting ? (HitAny(h) != null ? Cursors.SizeAll : Cursors.Default)
                               : (Hit(h) != null ? Cursors.SizeAll : Tool == Tool.Text ? Cursors.IBeam : Cursors.Cross);
            return;
        }
        var p = ToImage(e.Location);
        if (Selecting)
        {
            if (marquee != null)
            {
                marquee.B = p;
                var m = RectOf(marquee.A, p);
                // The group is rebuilt on each move from the group at marquee start plus every
                // item whose bounds touch the rectangle, so items leave the group again when the
                // marquee shrinks.
                group = [.. marquee.Base];
                foreach (var t in items)
                    if (Renderer.Bounds(t, PxScale).IntersectsWith(m)) group.Add(t.Id);
            }
            else if (movingFrom is { } f && group.Count > 0)
            {
                if (pendingCheckpoint) { Checkpoint(); pendingCheckpoint = false; }
                MoveGroup(p.X - f.X, p.Y - f.Y);
                movingFrom = p;
            }
            Invalidate();
            return;
        }
        if (movingFrom is { } start)
        {
            var a = items.FirstOrDefault(a => a.Id == selected);
            if (a != null)
            {
                if (pendingCheckpoint)
                {
                    Checkpoint();
                    pendingCheckpoint = false;
                }
                float dx = p.X - start.X, dy = p.Y - start.Y;
                a.Points = a.Points.Select(q => new PointF(q.X + dx, q.Y + dy)).ToList();
                movingFrom = p;
                Invalidate();
                return;
            }
        }
        var item = items.FirstOrDefault(a => a.Id == creating);
        if (item != null)
        {
            if (item.Tool is Tool.Pen or Tool.Highlighter or Tool.Arrow)
            {
                var last = raw[^1];
                // Each sample is halfway from the last kept point to the cursor, which smooths the
                // stroke; it is kept only if at least 1.5 screen pixels from the last.
                var q = new PointF(last.X + (p.X - last.X) * .5f, last.Y + (p.Y - last.Y) * .5f);
                if (Stroke.Dist(q, last) * ViewScale >= 1.5f) raw.Add(q);
                // With Ctrl, or always for the highlighter, the stroke is a straight segment from
                // the first sample to the cursor.
                item.Points = Straight(item.Tool) ? [raw[0], p] : new(raw);
            }
            else item.Points[1] = p;
        }
        Invalidate();
    }

    protected override void OnMouseUp(MouseEventArgs e)
    {
        var it = items.FirstOrDefault(a => a.Id == creating);
        if (it != null)
        {
            var p = ToImage(e.Location);
            bool line = it.Tool is Tool.Pen or Tool.Highlighter or Tool.Arrow && Straight(it.Tool);
            // Adds the release point to a freehand stroke so it ends where the button came up,
            // unless it is under 1 screen pixel from the last point.
            if (it.Tool is Tool.Pen or Tool.Highlighter or Tool.Arrow && !line && Stroke.Dist(p, it.Points[^1]) * ViewScale >= 1)
                it.Points.Add(p);
            if (line && it.Points.Count == 2)
                it.Points[1] = p;
            // Pen strokes shorter than 6 screen pixels and other shapes whose larger side is under
            // 4 screen pixels are dropped; highlighter and arrow strokes are never dropped here.
            if ((it.Tool == Tool.Pen ? Stroke.Length(it.Points) * ViewScale < 6
                                     : it.Tool is not (Tool.Highlighter or Tool.Arrow)
                                       && Math.Max(it.Rect.Width, it.Rect.Height) * ViewScale < 4))
            {
                items.Remove(it);
                // This shape is dropped as too small, so the undo step pushed when it was started
                // is removed too. That way a stray click leaves no undo step and keeps the redo
                // history.
                if (undo.Count > 0) undo.Pop();
            }
            else redo.Clear();
        }
        // Reset for every release, ending any draw, drag or marquee that was in progress.
        creating = null;
        movingFrom = null;
        pendingCheckpoint = false;
        raw = [];
        marquee = null;
        Invalidate();
    }

    /// <summary>
    /// Reads the live Ctrl state, so pressing or releasing Ctrl during a drag switches between
    /// freehand and straight.
    /// </summary>
    private static bool Straight(Tool t) => t == Tool.Highlighter || (ModifierKeys & Keys.Control) != 0;

    private void BeginText(PointF at, Annotation? old)
    {
        editorAt = at;
        editorReplacing = old;
        // The editor font follows the annotation's size at the current zoom, with a floor of 9
        // points.
        float fs = Renderer.FontSize(old?.Width ?? PenWidth, PxScale) * ViewScale;
        editor = new TextBox
        {
            Text = old?.Text ?? "",
            Multiline = true,
            BorderStyle = BorderStyle.FixedSingle,
            Font = new Font("Segoe UI", Math.Max(9, fs * .75f), FontStyle.Bold),
            ForeColor = Color.Black,
        };
        var vp = ToView(at);
        // The editor is 300 pixels wide, centred horizontally on the point, and about 2.2 font
        // sizes tall.
        editor.Bounds = new Rectangle(vp.X - 150, vp.Y - (int)fs, 300, (int)(fs * 2.2f));
        editor.KeyDown += (_, ke) =>
        {
            // Enter commits while Shift+Enter adds a line; Escape also commits rather than
            // cancelling, and the key press is kept out of the TextBox.
            if (ke.KeyCode == Keys.Escape || (ke.KeyCode == Keys.Enter && !ke.Shift))
            {
                ke.SuppressKeyPress = true;
                CommitText();
            }
        };
        Controls.Add(editor);
        editor.Focus();
        Invalidate();
    }

    private void CommitText()
    {
        if (editor == null) return;
        string text = editor.Text.Trim();
        Controls.Remove(editor);
        editor.Dispose();
        editor.Font.Dispose(); // made in BeginText; the TextBox does not dispose it
        editor = null;
        // Editing an existing text always takes an undo step; clearing its text removes the
        // annotation.
        if (editorReplacing is { } old)
        {
            Checkpoint();
            var a = items.First(x => x.Id == old.Id);
            if (text.Length == 0) items.Remove(a); else a.Text = text;
        }
        else if (text.Length > 0)
        {
            Checkpoint();
            var a = new Annotation
            {
                Tool = Tool.Text, Points = { editorAt }, Color = PenColor, Width = PenWidth,
                Text = text, TextBox = TextBox
            };
            items.Add(a);
            selected = a.Id;
        }
        editorReplacing = null;
        Focus();
        Invalidate();
    }

    /// <summary>
    /// Renders at the image's own size, apart from the view scale; the caller owns and must dispose
    /// the returned bitmap.
    /// </summary>
    public Bitmap RenderFinal()
    {
        var b = new Bitmap(baseImage.Width, baseImage.Height, PixelFormat.Format32bppArgb);
        using var g = Graphics.FromImage(b);
        g.DrawImage(baseImage, 0, 0, baseImage.Width, baseImage.Height);
        Renderer.Draw(g, items, baseImage, PxScale);
        return b;
    }
}
