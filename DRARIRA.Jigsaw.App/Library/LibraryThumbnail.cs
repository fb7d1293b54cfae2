using DRARIRA.Jigsaw.Core.Generation;
using DRARIRA.Jigsaw.Core.Model;

namespace DRARIRA.Jigsaw.App.Library;

/// <summary>Draws a puzzle's tile for the library list: its picture with its status across the foot.</summary>
internal static class LibraryThumbnail
{
    private static readonly Color _placeholderColor = Color.FromArgb(200, 196, 188);

    /// <summary>
    /// Any status other than these two, NotStarted included, reads "Not started".
    /// </summary>
    public static string GetStatusText(PuzzleStatus status) => status switch
    {
        PuzzleStatus.InProgress => "In progress",
        PuzzleStatus.Solved => "Solved",
        _ => "Not started"
    };

    /// <summary>The tile; a plain placeholder stands in for a missing thumbnail.</summary>
    public static Bitmap Render(Image? thumbnail, PuzzleManifest manifest, Size size)
    {
        // The returned bitmap is new on every call and is not disposed here; whoever receives it
        // owns it.
        var tile = new Bitmap(size.Width, size.Height);
        using var graphics = Graphics.FromImage(tile);
        graphics.Clear(Color.Transparent);

        // The picture keeps its own shape, centred in the tile.
        var pictureSize = thumbnail?.Size ?? new Size(manifest.ImageWidth, manifest.ImageHeight);
        // Math.Max(1, ...) keeps a zero-sized manifest from dividing by zero. For example, a 300
        // by 200 picture in a 150 by 150 tile gives min(0.5, 0.75) = 0.5, so it is drawn 150 by
        // 100, starting 25 pixels down.
        var scale = Math.Min(size.Width / (double)Math.Max(1, pictureSize.Width), size.Height / (double)Math.Max(1, pictureSize.Height));
        // Each side is at least one pixel, so a very thin picture still gets an area to draw into.
        var width = Math.Max(1, (int)(pictureSize.Width * scale));
        var height = Math.Max(1, (int)(pictureSize.Height * scale));
        var area = new Rectangle((size.Width - width) / 2, (size.Height - height) / 2, width, height);

        if (thumbnail is null)
        {
            using var brush = new SolidBrush(_placeholderColor);
            graphics.FillRectangle(brush, area);
            TextRenderer.DrawText(graphics, "No picture", SystemFonts.DefaultFont, area, Color.DimGray,
                TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
        }
        else
        {
            ImageLoader.DrawHighQuality(graphics, thumbnail, area, new Rectangle(Point.Empty, thumbnail.Size));
        }

        // The band sits at the foot of the picture area rather than the tile's. It is 22 pixels
        // high, or the whole area when the picture is shorter than that.
        var band = new Rectangle(area.Left, area.Bottom - Math.Min(area.Height, 22), area.Width, Math.Min(area.Height, 22));
        var bandColor = manifest.Status switch
        {
            PuzzleStatus.Solved => Color.FromArgb(200, 30, 120, 60),
            PuzzleStatus.InProgress => Color.FromArgb(200, 190, 120, 20),
            _ => Color.FromArgb(170, 40, 40, 40)
        };
        using (var brush = new SolidBrush(bandColor))
        {
            graphics.FillRectangle(brush, band);
        }

        TextRenderer.DrawText(graphics, $"{GetStatusText(manifest.Status)} · {manifest.PieceCount} pieces", SystemFonts.DefaultFont, band, Color.White,
            TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.EndEllipsis);
        return tile;
    }
}
