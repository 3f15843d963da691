namespace Snapy;

/// <summary>
/// One mark on the picture, in picture pixels.
/// </summary>
internal sealed class Annotation
{
    public Guid Id = Guid.NewGuid();
    public Tool Tool;
    public List<PointF> Points { get; set; } = [];
    public Color Color;
    public Thickness Width;
    public string? Text;
    public bool TextBox;
    public int Number;

    /// <summary>
    /// The rectangle a rectangle, oval or blur spans, whichever way it was dragged.
    /// </summary>
    public RectangleF Rect => RectangleF.FromLTRB(Math.Min(Points[0].X, Points[1].X), Math.Min(Points[0].Y, Points[1].Y),
                                                  Math.Max(Points[0].X, Points[1].X), Math.Max(Points[0].Y, Points[1].Y));

    /// <summary>
    /// Keeps the Id, so undo snapshots compare equal; the points get their own list, so moving
    /// the original leaves the copy where it was.
    /// </summary>
    public Annotation Clone()
    {
        var c = (Annotation)MemberwiseClone();
        c.Points = [.. Points];
        return c;
    }
}
