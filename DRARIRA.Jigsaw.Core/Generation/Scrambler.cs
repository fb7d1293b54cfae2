using DRARIRA.Jigsaw.Core.Model;

namespace DRARIRA.Jigsaw.Core.Generation;

/// <summary>
/// Scatters a puzzle's pieces over a board, and sizes the board a scatter needs.
/// </summary>
public static class Scrambler
{
    /// <summary>The zoom range of the puzzle window.</summary>
    private const double MinimumZoom = 0.1;
    private const double MaximumZoom = 2.5;

    /// <summary>The room each piece gets in <see cref="SizeBoard" />, in turned piece sizes.</summary>
    private const double Spacing = 1.15;

    /// <summary>
    /// Sets the manifest's board to one with the picture's shape, never smaller than the
    /// picture, that holds every piece apart on its own square.
    /// </summary>
    public static void SizeBoard(PuzzleManifest manifest)
    {
        ArgumentNullException.ThrowIfNull(manifest);

        // Square slots, so a piece fits its slot however it is turned.
        var slot = Math.Max(manifest.PieceWidth, manifest.PieceHeight) * Spacing;
        var columns = Math.Max(1, (int)Math.Round(Math.Sqrt(manifest.PieceCount * (double)manifest.ImageWidth / manifest.ImageHeight)));
        var rows = (int)Math.Ceiling(manifest.PieceCount / (double)columns);

        manifest.BoardWidth = Math.Max(manifest.ImageWidth, (int)Math.Ceiling(columns * slot));
        manifest.BoardHeight = Math.Max(manifest.ImageHeight, (int)Math.Ceiling(rows * slot));
    }

    /// <summary>The zoom at which the manifest's board fits a client area.</summary>
    public static double GetScrambleZoom(PuzzleManifest manifest, int clientWidth, int clientHeight)
    {
        ArgumentNullException.ThrowIfNull(manifest);

        var fit = Math.Min(clientWidth / (double)manifest.BoardWidth, clientHeight / (double)manifest.BoardHeight);
        return Math.Clamp(fit, MinimumZoom, MaximumZoom);
    }

    /// <summary>
    /// A fresh game: every piece loose on the board and wholly inside it, each on its own
    /// slot where the board has room for that, in random stacking order.
    /// </summary>
    public static PuzzleState Scramble(PuzzleManifest manifest, bool rotate, Random random, double boardWidth, double boardHeight)
    {
        ArgumentNullException.ThrowIfNull(manifest);
        ArgumentNullException.ThrowIfNull(random);

        var side = Math.Max(manifest.PieceWidth, manifest.PieceHeight);
        var columns = Math.Max(1, (int)(boardWidth / side));
        var rows = Math.Max(1, (int)(boardHeight / side));
        var slots = Shuffle(Enumerable.Range(0, columns * rows).ToList(), random);
        // With fewer slots than pieces, nothing can keep them apart and each lies anywhere.
        var apart = slots.Count >= manifest.PieceCount;
        var pieces = new List<PieceState>();

        for (var index = 0; index < manifest.PieceCount; index++)
        {
            var piece = new PieceState
            {
                Index = index,
                Row = index / manifest.Columns,
                Column = index % manifest.Columns,
                Rotation = rotate ? random.Next(4) : 0,
                GroupId = index + 1
            };
            var (width, height) = piece.Rotation % 2 == 0
                ? (manifest.PieceWidth, manifest.PieceHeight)
                : (manifest.PieceHeight, manifest.PieceWidth);
            var area = apart
                ? (X: slots[index] % columns * boardWidth / columns, Y: slots[index] / columns * boardHeight / rows, Width: boardWidth / columns, Height: boardHeight / rows)
                : (X: 0.0, Y: 0.0, Width: boardWidth, Height: boardHeight);

            piece.X = Place(random, area.X, area.Width, width);
            piece.Y = Place(random, area.Y, area.Height, height);
            pieces.Add(piece);
        }

        return new PuzzleState { Pieces = Shuffle(pieces, random), SavedUtc = DateTime.UtcNow };
    }

    /// <summary>A centre that keeps a piece of the given size inside the span; the middle when it cannot.</summary>
    private static double Place(Random random, double start, double span, double size) =>
        start + size / 2 + random.NextDouble() * Math.Max(0, span - size) - Math.Max(0, size - span) / 2;

    private static List<T> Shuffle<T>(List<T> items, Random random)
    {
        for (var index = items.Count - 1; index > 0; index--)
        {
            var other = random.Next(index + 1);
            (items[index], items[other]) = (items[other], items[index]);
        }

        return items;
    }
}
