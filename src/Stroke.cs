/*
 * Gives the straight distance between two points and the summed length of a point path.
 */
namespace Snapy;

internal static class Stroke
{
    public static float Dist(PointF a, PointF b) => (float)Math.Sqrt((a.X - b.X) * (a.X - b.X) + (a.Y - b.Y) * (a.Y - b.Y));
    /// <summary>
    /// Pairs each point with the next. For example, (0,0), (3,4), (3,10) gives 5 + 6 = 11, and
    /// fewer than two points give 0.
    /// </summary>
    public static float Length(List<PointF> points) => points.Zip(points.Skip(1)).Sum(p => Dist(p.First, p.Second));
}
