using System.Drawing;
using System.Drawing.Drawing2D;
using DRARIRA.Jigsaw.Core.Model;

namespace DRARIRA.Jigsaw.Core.Generation;

/// <summary>
/// The outline of an upright piece, in the coordinates of its image: the cell runs from
/// (margin, margin), and tabs reach out into the margin.
/// </summary>
public static class PieceShape
{
    /// <summary>How far a tab reaches, as a share of the cell's shorter side; the margin must hold it.</summary>
    public const double TabHeight = 0.2;

    public static GraphicsPath CreatePath(PieceEdges edges, int cellWidth, int cellHeight, int margin)
    {
        var size = Math.Min(cellWidth, cellHeight);
        var points = new List<PointF> { new(margin, margin) };

        // Clockwise, each edge with its outward direction: up, right, down, left.
        AddEdge(points, edges.Top, new PointF(margin, margin), (1, 0), (0, -1), cellWidth, size);
        AddEdge(points, edges.Right, new PointF(margin + cellWidth, margin), (0, 1), (1, 0), cellHeight, size);
        AddEdge(points, edges.Bottom, new PointF(margin + cellWidth, margin + cellHeight), (-1, 0), (0, 1), cellWidth, size);
        AddEdge(points, edges.Left, new PointF(margin, margin + cellHeight), (0, -1), (-1, 0), cellHeight, size);

        var path = new GraphicsPath();
        path.AddBeziers(points.ToArray());
        path.CloseFigure();
        return path;
    }

    /// <summary>
    /// Adds one edge as Bézier segments. The knob is symmetric about the edge's middle, so the
    /// neighbour walking the same edge the other way, with the opposite shape, traces exactly
    /// the same curve: a tab always fills its pocket.
    /// </summary>
    private static void AddEdge(List<PointF> points, int shape, PointF start, (int X, int Y) along, (int X, int Y) outward, int length, int size)
    {
        PointF At(double u, double v) => new(
            (float)(start.X + u * along.X + v * shape * outward.X),
            (float)(start.Y + u * along.Y + v * shape * outward.Y));

        void Line(PointF to) => points.AddRange([points[points.Count - 1], to, to]);

        if (shape == 0)
        {
            Line(At(length, 0));
            return;
        }

        var middle = length / 2.0;
        var neck = size * 0.1;
        var head = size * 0.17;
        var height = size * TabHeight;

        Line(At(middle - neck, 0));
        points.AddRange([At(middle - neck, height * 0.35), At(middle - head, height * 0.3), At(middle - head, height * 0.65)]);
        points.AddRange([At(middle - head, height * 0.9), At(middle - head * 0.55, height), At(middle, height)]);
        points.AddRange([At(middle + head * 0.55, height), At(middle + head, height * 0.9), At(middle + head, height * 0.65)]);
        points.AddRange([At(middle + head, height * 0.3), At(middle + neck, height * 0.35), At(middle + neck, 0)]);
        Line(At(length, 0));
    }
}
