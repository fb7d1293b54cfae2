/*
 * Each test opens a session on the puzzle that TestLibrary cuts, moves pieces by setting their
 * centres directly, and then checks what PuzzleSession does with them. The cut is 400 × 300 in a 4
 * × 3 grid, so every cell is 100 × 100. The areas covered are joining on a drop, drawers, group
 * turns, stacking order and board sizing. PlaceSolved is the shared tool. It sets a piece's centre
 * where it lies in the solved picture, relative to a chosen corner, and can shift it a little to
 * test how near a piece has to be to join.
 */
using DRARIRA.Jigsaw.Core.Engine;
using DRARIRA.Jigsaw.Core.Generation;
using DRARIRA.Jigsaw.Core.Model;

namespace DRARIRA.Jigsaw.Tests;

/// <summary>The rules of play that the puzzle window rests on, on a freshly cut 4 × 3 puzzle.</summary>
public sealed class EngineTests : IDisposable
{
    private readonly TestLibrary _test = new();
    private readonly PuzzleSession _session;

    public EngineTests()
    {
        // Every test starts from the puzzle's saved scramble, with every piece loose.
        _session = _test.Open();
    }

    public void Dispose() => _test.Dispose();

    private PuzzleManifest Manifest => _session.Manifest;

    /// <summary>Puts a piece where it lies in the finished picture, with the picture's corner at (x, y).</summary>
    private PieceState PlaceSolved(int index, double x = 200, double y = 200, double offset = 0)
    {
        var piece = _session.GetPiece(index);
        // The centre is the corner plus half a cell into the piece's own cell: column 1 with x 200
        // gives 200 + 1.5 × 100 = 350.
        piece.X = x + (piece.Column + 0.5) * Manifest.CellWidth + offset;
        // The offset is subtracted here but added to X, so the shift runs diagonally up and to the
        // right.
        piece.Y = y + (piece.Row + 0.5) * Manifest.CellHeight - offset;
        return piece;
    }

    [Fact]
    public void PieceDroppedNearItsNeighbourJoinsIt()
    {
        var anchor = PlaceSolved(0);
        // Piece 1 sits 4 px right and 4 px up of its place; the drop must still join it and snap
        // it to exactly one cell right of the anchor.
        var piece = PlaceSolved(1, offset: 4);

        Assert.True(_session.Drop(piece));
        Assert.Equal(anchor.GroupId, piece.GroupId);
        Assert.Equal(anchor.X + Manifest.CellWidth, piece.X, 6);
        Assert.Equal(2, _session.LargestGroupSize);
        Assert.InRange(_session.PercentComplete, 0.01, 99.99);
    }

    [Fact]
    public void PieceFarAwayOrTurnedDifferentlyStaysApart()
    {
        var anchor = PlaceSolved(0);
        // Half a cell is 50 px each way, too far off for the piece to join.
        var far = PlaceSolved(1, offset: Manifest.CellWidth / 2.0);
        // Piece 4 lies directly below piece 0 in a 4-column grid, but a quarter turn keeps it from
        // joining.
        var turned = PlaceSolved(4);
        turned.Rotation = 1;

        Assert.False(_session.DropGroups([far, turned]));
        Assert.Equal(3, new[] { anchor.GroupId, far.GroupId, turned.GroupId }.Distinct().Count());
    }

    [Fact]
    public void SolvingJoinsEverythingAtFullMarks()
    {
        foreach (var piece in _session.Pieces)
        {
            PlaceSolved(piece.Index);
        }

        // Pieces that are in place but not yet dropped are still in separate groups, so the puzzle
        // does not count as solved.
        Assert.False(_session.IsSolved);
        _session.DropGroups(_session.Pieces);

        Assert.True(_session.IsSolved);
        Assert.Equal(100, _session.PercentComplete);
        Assert.Equal(Manifest.PieceCount, _session.LargestGroupSize);
    }

    [Fact]
    public void OnlyLoosePiecesGoInADrawerAndComeOutLoose()
    {
        var anchor = PlaceSolved(0);
        _session.Drop(PlaceSolved(1));
        var loose = _session.GetPiece(5);

        // The anchor is now in a group of two, so only the loose piece is accepted into the
        // drawer.
        Assert.Equal(new[] { loose }, _session.PutInDrawer([anchor, loose], 0));
        Assert.True(anchor.IsOnBoard);
        Assert.Equal(1, _session.StoredCount);
        // Moving the piece to drawer 1 takes it out of drawer 0.
        Assert.True(_session.PutInDrawer(loose, 1));
        Assert.Empty(_session.GetDrawerPieces(0));

        _session.TakeFromDrawer(loose, 10_000, 50);
        Assert.True(loose.IsOnBoard);
        // An x of 10,000 lies past the board, and the piece comes out exactly at BoardWidth.
        Assert.Equal(_session.BoardWidth, loose.X);
        Assert.DoesNotContain(_session.Pieces.Where(piece => piece != loose), piece => piece.GroupId == loose.GroupId);
        // A piece taken out goes to the end of Pieces, which is the top of the stacking order.
        Assert.Same(loose, _session.Pieces[_session.Pieces.Count - 1]);
    }

    [Fact]
    public void DrawerIsLaidOutAsAGridInsideTheArea()
    {
        // Pieces 2 to 7, six in all.
        var pieces = Enumerable.Range(2, 6).Select(_session.GetPiece).ToList();
        _session.PutInDrawer(pieces, 1);

        _session.LayOutFromDrawer(_session.GetDrawerPieces(1), 0, 0, 900, 600);

        Assert.Equal(0, _session.StoredCount);
        Assert.All(pieces, piece => Assert.True(piece.X is >= 0 and <= 900 && piece.Y is >= 0 and <= 600));
        Assert.Equal(6, pieces.Select(piece => (piece.X, piece.Y)).Distinct().Count());
        // Six pieces in a 900 × 600 area lie in two or three rows.
        Assert.InRange(pieces.Select(piece => piece.Y).Distinct().Count(), 2, 3);
    }

    [Fact]
    public void TurningAGroupSwingsItAboutTheClickedPiece()
    {
        var anchor = PlaceSolved(0);
        var piece = PlaceSolved(1);
        _session.Drop(piece);

        _session.RotateGroup(anchor);

        // Piece 1 lay to the right of the anchor; after a quarter turn it lies one cell width
        // below it, still in the same group.
        Assert.Equal((1, 1), (anchor.Rotation, piece.Rotation));
        Assert.Equal((anchor.X, anchor.Y + Manifest.CellWidth), (piece.X, piece.Y));
        Assert.Equal(anchor.GroupId, piece.GroupId);
    }

    [Fact]
    public void RescrambleScattersEveryPieceApartOnTheBoard()
    {
        // Seed 3 makes the scatter repeatable; Validate checks that the state fits the manifest
        // before the session restarts from it.
        var state = Scrambler.Scramble(Manifest, true, new Random(3), 1200, 900);
        state.Validate(Manifest);
        _session.Restart(state);

        Assert.True(_session.IsDirty);
        Assert.Equal(Manifest.PieceCount, _session.Pieces.Select(piece => piece.GroupId).Distinct().Count());
        Assert.Contains(_session.Pieces, piece => piece.Rotation != 0);
        var boxes = _session.Pieces.Select(piece =>
        {
            var (width, height) = _session.GetTurnedSize(piece);
            return new RectangleF((float)(piece.X - width / 2.0), (float)(piece.Y - height / 2.0), width, height);
        }).ToList();
        Assert.All(boxes, box => Assert.True(new RectangleF(0, 0, 1200, 900).Contains(box)));
        Assert.DoesNotContain(boxes, box => boxes.Any(other => other != box && other.IntersectsWith(box)));
    }

    [Fact]
    public void RecoverBringsTheLoosePiecesToTheFront()
    {
        _session.Drop(PlaceSolved(1));
        _session.Drop(PlaceSolved(0));
        _session.BringToFront([_session.GetPiece(0), _session.GetPiece(1)]);

        // Ten pieces were still loose, so ten move forward, and the joined pair is left first in
        // Pieces, at the back.
        Assert.Equal(Manifest.PieceCount - 2, _session.BringLoosePiecesToFront());
        Assert.Equal(new[] { 0, 1 }, _session.Pieces.Take(2).Select(piece => piece.Index).OrderBy(index => index));
    }

    [Fact]
    public void BoardGrowsToItsPiecesAndShapeAndAnUntouchedScrambleSpreadsOverIt()
    {
        Assert.Equal((Manifest.BoardWidth, Manifest.BoardHeight), ((int)_session.BoardWidth, (int)_session.BoardHeight));
        Assert.True(_session.ResizeBoard(3000, 1000));
        Assert.True(_session.SpreadUntouchedScramble());
        // A spread scramble runs from half the larger piece side in from one edge of the board to
        // the same distance from the other.
        var margin = Math.Max(Manifest.PieceWidth, Manifest.PieceHeight) / 2.0;
        Assert.Equal(margin, _session.Pieces.Min(piece => piece.X), 6);
        Assert.Equal(3000 - margin, _session.Pieces.Max(piece => piece.X), 6);

        // When the pieces need not be covered, shape 2 gives a board twice as wide as it is high.
        _session.ResizeBoard(0, 0, coverPieces: false, shape: 2);
        Assert.Equal(2, _session.BoardWidth / _session.BoardHeight, 2);
        // With the pieces covered again, the board grows back past the 3000-wide spread.
        _session.ResizeBoard(0, 0);
        Assert.True(_session.BoardWidth >= 3000);

        // Once a piece has been dropped, the scramble no longer counts as untouched and is not
        // spread.
        _session.Drop(_session.GetPiece(0));
        Assert.False(_session.SpreadUntouchedScramble());
    }
}
