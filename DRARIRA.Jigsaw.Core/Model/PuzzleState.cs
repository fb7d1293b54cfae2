namespace DRARIRA.Jigsaw.Core.Model;

/// <summary>Where the player has got to with one puzzle, saved separately from the puzzle itself.</summary>
public sealed class PuzzleState
{
    public const int CurrentFormatVersion = 1;

    /// <summary>The highest drawer a piece can still rest in.</summary>
    private const int LastDrawer = PieceState.DrawerCount - 1;

    public int FormatVersion { get; set; } = CurrentFormatVersion;
    public List<PieceState> Pieces { get; set; } = [];

    /// <summary>Seconds actually spent playing, summed over every saved session.</summary>
    public int ElapsedSeconds { get; set; }

    /// <summary>How many times the player has picked a piece up to move it.</summary>
    public int MoveCount { get; set; }

    public DateTime SavedUtc { get; set; }

    /// <summary>
    /// Brings pieces that rest in a drawer the game no longer has into its
    /// last drawer, after the pieces already there.
    /// </summary>
    /// <returns><see langword="true" /> when saved pieces were retired.</returns>
    public bool MergeRetiredDrawers()
    {
        // Ordered by old drawer and then slot, so the merged pieces keep their relative order.
        var retired = Pieces
            .Where(piece => piece.Drawer > LastDrawer)
            .OrderBy(piece => piece.Drawer)
            .ThenBy(piece => piece.DrawerSlot)
            .ToList();

        if (retired.Count == 0)
        {
            return false;
        }

        // -1 when the last drawer is empty, so the first retired piece gets slot 0.
        var top = Pieces
            .Where(piece => piece.Drawer == LastDrawer)
            .Select(piece => piece.DrawerSlot)
            .DefaultIfEmpty(-1)
            .Max();

        foreach (var piece in retired)
        {
            piece.Drawer = LastDrawer;
            piece.DrawerSlot = ++top;
        }

        return true;
    }

    /// <summary>
    /// Checks the saved pieces match the puzzle they claim to belong to, so a
    /// damaged or hand-edited save cannot corrupt the game.
    /// </summary>
    public void Validate(PuzzleManifest manifest)
    {
        ArgumentNullException.ThrowIfNull(manifest);

        if (FormatVersion > CurrentFormatVersion)
        {
            throw new InvalidDataException("The saved game is too new.");
        }

        if (Pieces.Count != manifest.PieceCount)
        {
            throw new InvalidDataException("The saved game is missing pieces.");
        }

        // Catches duplicates; together with the count check above, that also means every index
        // appears once.
        var seen = new bool[manifest.PieceCount];

        foreach (var piece in Pieces)
        {
            if (piece.Index < 0 || piece.Index >= manifest.PieceCount || seen[piece.Index])
            {
                throw new InvalidDataException("The saved game repeats a piece.");
            }

            seen[piece.Index] = true;

            var validGrid = piece.Row == piece.Index / manifest.Columns
                && piece.Column == piece.Index % manifest.Columns;
            // Quarter turns, 0 to 3.
            var validRotation = piece.Rotation is >= 0 and <= 3;
            var validDrawer = piece.Drawer is >= PieceState.OnBoard and < PieceState.DrawerCount;

            if (!validGrid || !validRotation || !validDrawer)
            {
                throw new InvalidDataException("The saved game has a damaged piece.");
            }
        }
    }
}
