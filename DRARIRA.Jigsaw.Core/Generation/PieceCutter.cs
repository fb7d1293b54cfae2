using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using DRARIRA.Jigsaw.Core.Model;

namespace DRARIRA.Jigsaw.Core.Generation;

/// <summary>Cuts one piece out of the puzzle's picture.</summary>
public static class PieceCutter
{
    /// <summary>A soft dark line just inside the cut, so loose pieces read as separate.</summary>
    private static readonly Color _edgeColor = Color.FromArgb(110, 0, 0, 0);

    /// <returns>
    /// A <see cref="PuzzleManifest.PieceWidth" /> by <see cref="PuzzleManifest.PieceHeight" />
    /// image of the upright piece, transparent outside its shape.
    /// </returns>
    public static Bitmap Cut(PuzzleManifest manifest, Bitmap picture, int index)
    {
        ArgumentNullException.ThrowIfNull(manifest);
        ArgumentNullException.ThrowIfNull(picture);

        var row = index / manifest.Columns;
        var column = index % manifest.Columns;
        var image = new Bitmap(manifest.PieceWidth, manifest.PieceHeight, PixelFormat.Format32bppArgb);

        using var path = PieceShape.CreatePath(manifest.GetEdges(row, column), manifest.CellWidth, manifest.CellHeight, manifest.Margin);
        using var brush = new TextureBrush(picture, WrapMode.Clamp);
        using var edge = new Pen(_edgeColor, 2f);
        using var graphics = Graphics.FromImage(image);

        graphics.SmoothingMode = SmoothingMode.AntiAlias;
        graphics.PixelOffsetMode = PixelOffsetMode.HighQuality;
        // Shifts the picture so this cell's part lies under the cell, the margin included.
        brush.TranslateTransform(manifest.Margin - column * manifest.CellWidth, manifest.Margin - row * manifest.CellHeight);
        graphics.FillPath(brush, path);
        // Clipped to the shape, so only the inner half of the line shows and nothing lands outside.
        graphics.SetClip(path);
        graphics.DrawPath(edge, path);

        return image;
    }
}
