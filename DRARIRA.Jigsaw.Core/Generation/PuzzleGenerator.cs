using System.Drawing;
using System.Drawing.Imaging;
using DRARIRA.Jigsaw.Core.Model;
using DRARIRA.Jigsaw.Core.Storage;

namespace DRARIRA.Jigsaw.Core.Generation;

/// <summary>
/// Cuts a picture into a new puzzle in the library: the picture, its thumbnail, the
/// description and the first scramble. The pieces themselves are cut again whenever the
/// puzzle is opened.
/// </summary>
public static class PuzzleGenerator
{
    /// <summary>The longest side a puzzle's picture keeps, so a camera photo does not cut into huge pieces.</summary>
    public const int MaximumPictureSide = 2000;

    /// <summary>The size the library's thumbnails are made to fit.</summary>
    private static readonly Size _thumbnailSize = new(320, 240);

    /// <summary>The margin round each cell, as a share of the cell's shorter side; it holds the tabs.</summary>
    private const double MarginShare = 0.25;

    public static PuzzleManifest Create(PuzzleLibrary library, string picturePath, string name, int pieceCount, bool rotate, Random random)
    {
        ArgumentNullException.ThrowIfNull(library);
        ArgumentNullException.ThrowIfNull(random);
        ArgumentOutOfRangeException.ThrowIfLessThan(pieceCount, 1);

        using var original = ImageLoader.Load(picturePath);
        var shrink = Math.Min(1, MaximumPictureSide / (double)Math.Max(original.Width, original.Height));
        var width = Math.Max(1, (int)(original.Width * shrink));
        var height = Math.Max(1, (int)(original.Height * shrink));

        // Columns and rows follow the picture's shape, so the cells come out near square.
        var columns = Math.Clamp((int)Math.Round(Math.Sqrt(pieceCount * (double)width / height)), 1, width);
        var rows = Math.Clamp((int)Math.Round(pieceCount / (double)columns), 1, height);
        var manifest = new PuzzleManifest
        {
            Id = Guid.NewGuid().ToString("N"),
            Name = name,
            OriginalFileName = Path.GetFileName(picturePath),
            CreatedUtc = DateTime.UtcNow,
            Status = PuzzleStatus.NotStarted,
            Rows = rows,
            Columns = columns,
            CellWidth = width / columns,
            CellHeight = height / rows,
            RotationEnabled = rotate,
            HorizontalEdges = RandomEdges((rows - 1) * columns, random),
            VerticalEdges = RandomEdges(rows * (columns - 1), random)
        };
        manifest.Margin = (int)Math.Ceiling(Math.Min(manifest.CellWidth, manifest.CellHeight) * MarginShare);
        // The picture is scaled to what the grid tiles exactly, losing less than a cell each way.
        manifest.ImageWidth = columns * manifest.CellWidth;
        manifest.ImageHeight = rows * manifest.CellHeight;
        Scrambler.SizeBoard(manifest);

        var directory = library.BeginPuzzle(manifest.Id);

        try
        {
            using (var picture = Resize(original, new Size(manifest.ImageWidth, manifest.ImageHeight)))
            {
                ImageLoader.SaveJpeg(picture, Path.Combine(directory, PuzzleLibrary.ImageFileName), 90L);
            }

            var scale = Math.Min(1, Math.Min(_thumbnailSize.Width / (double)manifest.ImageWidth, _thumbnailSize.Height / (double)manifest.ImageHeight));
            using (var thumbnail = Resize(original, new Size(Math.Max(1, (int)(manifest.ImageWidth * scale)), Math.Max(1, (int)(manifest.ImageHeight * scale)))))
            {
                ImageLoader.SaveJpeg(thumbnail, Path.Combine(directory, PuzzleLibrary.ThumbnailFileName), 85L);
            }

            var scramble = Scrambler.Scramble(manifest, rotate, random, manifest.BoardWidth, manifest.BoardHeight);
            JsonFile.Write(Path.Combine(directory, PuzzleLibrary.ScrambleFileName), scramble);
            library.SaveManifest(manifest);
            library.CompletePuzzle(manifest.Id);
        }
        catch
        {
            library.AbandonPuzzle(manifest.Id);
            throw;
        }

        return manifest;
    }

    private static List<int> RandomEdges(int count, Random random) =>
        Enumerable.Range(0, count).Select(_ => random.Next(2) == 0 ? -1 : 1).ToList();

    private static Bitmap Resize(Image picture, Size size)
    {
        var resized = new Bitmap(size.Width, size.Height, PixelFormat.Format24bppRgb);

        using var graphics = Graphics.FromImage(resized);
        // A JPEG holds no transparency, so see-through parts of the picture come out white.
        graphics.Clear(Color.White);
        ImageLoader.DrawHighQuality(graphics, picture, new Rectangle(Point.Empty, size), new Rectangle(Point.Empty, picture.Size));
        return resized;
    }
}
