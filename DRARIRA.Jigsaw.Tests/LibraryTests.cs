/*
 * Each test cuts a puzzle into a throwaway library and checks what ends up on disk and what loads
 * back. That covers listing, the piece images PieceCutter makes, an unreadable picture, saving and
 * resuming a game, restarting, renaming and deleting, exporting a bundle, and shrinking folders.
 * Several tests rewrite or damage files by hand first, to drive the library down its fallback and
 * conversion paths.
 */
using System.Drawing.Imaging;
using DRARIRA.Jigsaw.Core.Engine;
using DRARIRA.Jigsaw.Core.Generation;
using DRARIRA.Jigsaw.Core.Model;
using DRARIRA.Jigsaw.Core.Storage;

namespace DRARIRA.Jigsaw.Tests;

/// <summary>Cutting, keeping, restarting, exporting and shrinking puzzles in the library.</summary>
public sealed class LibraryTests : IDisposable
{
    private readonly TestLibrary _test = new();
    private PuzzleLibrary Library => _test.Library;

    public void Dispose() => _test.Dispose();

    [Fact]
    public void CutPictureIsListedAndStartsFromItsScramble()
    {
        // The test puzzle is a 400 × 300 picture cut into 4 columns and 3 rows.
        var id = _test.Cut().Id;

        Assert.Equal(id, Assert.Single(Library.LoadAll()).Id);
        var manifest = Library.LoadManifest(id);
        Assert.Equal((4, 3, 400, 300), (manifest.Columns, manifest.Rows, manifest.ImageWidth, manifest.ImageHeight));
        var scramble = Library.LoadScramble(manifest);
        var state = Library.LoadState(manifest);
        // With no saved game yet, the loaded state matches the scramble piece for piece.
        Assert.Equal(scramble.Pieces.Select(piece => (piece.Index, piece.X, piece.Y)), state.Pieces.Select(piece => (piece.Index, piece.X, piece.Y)));
        // The marker that flags a folder still being cut is gone once the cut completes.
        Assert.False(File.Exists(Path.Combine(Library.GetPuzzleDirectory(id), PuzzleLibrary.IncompleteMarkerFileName)));
    }

    [Fact]
    public void CutPiecesAreTransparentOutsideTheirShapeAndFitTheirNeighbours()
    {
        var manifest = Library.LoadManifest(_test.Cut().Id);
        // The copy is 32-bit ARGB, the same format PieceCutter draws its pieces in.
        using var picture = ImageLoader.LoadCopy(Library.GetImagePath(manifest.Id), PixelFormat.Format32bppArgb);
        using var upper = PieceCutter.Cut(manifest, picture, 0);
        using var lower = PieceCutter.Cut(manifest, picture, manifest.Columns);

        Assert.Equal((manifest.PieceWidth, manifest.PieceHeight), (upper.Width, upper.Height));
        // Pixel (1, 1) lies in the margin's corner, which no tab reaches, so it is fully
        // transparent.
        Assert.Equal(0, upper.GetPixel(1, 1).A);
        Assert.Equal(255, upper.GetPixel(manifest.PieceWidth / 2, manifest.PieceHeight / 2).A);

        // Just past the shared edge's middle, one of the two pieces holds the tab and the other
        // has the pocket there: exactly one of them is solid at that spot.
        var x = manifest.PieceWidth / 2;
        // With a 100-pixel cell the margin is 25 and a tab reaches 20 px, so 12 px past the edge
        // lies inside any tab.
        var depth = manifest.Margin / 2;
        // Both pixels are the same spot of the picture: cell height plus depth from the top, taken
        // as margin plus cell plus depth in the upper image and margin plus depth in the lower.
        var inUpper = upper.GetPixel(x, manifest.Margin + manifest.CellHeight + depth).A > 128;
        var inLower = lower.GetPixel(x, manifest.Margin + depth).A > 128;
        Assert.NotEqual(inUpper, inLower);
    }

    [Fact]
    public void UnreadablePictureIsRefusedAndLeavesNoFolder()
    {
        var path = Path.Combine(_test.Root, "broken.jpg");
        File.WriteAllText(path, "not a picture");

        // The file is text with a .jpg name; Create has to turn that down with
        // InvalidDataException.
        Assert.Throws<InvalidDataException>(() => PuzzleGenerator.Create(Library, path, "Broken", 12, false, new Random(1)));
        // The picture is loaded before BeginPuzzle makes the folder, so a load failure leaves the
        // Puzzles folder empty.
        Assert.Empty(Directory.GetDirectories(Library.PuzzlesDirectory));
    }

    [Fact]
    public void SavedGameIsResumedAndADamagedOneFallsBackToTheScramble()
    {
        var manifest = Library.LoadManifest(_test.Cut().Id);
        var session = new PuzzleSession(manifest, Library.LoadState(manifest));
        session.GetPiece(3).X = 123;
        // The saved game has to keep a piece's drawer as well as its position.
        session.PutInDrawer(session.GetPiece(4), 1);
        manifest.Status = PuzzleStatus.InProgress;
        Library.SaveState(manifest.Id, session.ToState());
        Library.SaveManifest(manifest);

        var resumed = Library.LoadState(Library.LoadManifest(manifest.Id));
        Assert.Equal(123, resumed.Pieces.Single(piece => piece.Index == 3).X);
        Assert.Equal(1, resumed.Pieces.Single(piece => piece.Index == 4).Drawer);

        // A damaged save makes LoadState fall back to the scramble, with every piece on the board.
        File.WriteAllText(Path.Combine(Library.GetPuzzleDirectory(manifest.Id), PuzzleLibrary.StateFileName), "{ damaged");
        var fallback = Library.LoadState(manifest);
        Assert.All(fallback.Pieces, piece => Assert.True(piece.IsOnBoard));
        Assert.Equal(Library.LoadScramble(manifest).Pieces.Select(piece => piece.X), fallback.Pieces.Select(piece => piece.X));
    }

    [Fact]
    public void RenameRestartAndDelete()
    {
        var manifest = Library.LoadManifest(_test.Cut().Id);
        var moved = Library.LoadState(manifest);
        moved.Pieces[0].X += 50;
        Library.SaveState(manifest.Id, moved);
        manifest.Name = "Renamed";
        manifest.Status = PuzzleStatus.Solved;
        manifest.LastSavedUtc = manifest.SolvedUtc = DateTime.UtcNow;
        Library.SaveManifest(manifest);
        Assert.Equal("Renamed", Library.LoadManifest(manifest.Id).Name);

        // Restart clears the status and both times and throws away the moved state, so the game
        // begins again from the scramble.
        Library.Restart(Library.LoadManifest(manifest.Id));
        var restarted = Library.LoadManifest(manifest.Id);
        Assert.Equal((PuzzleStatus.NotStarted, (DateTime?)null, (DateTime?)null), (restarted.Status, restarted.LastSavedUtc, restarted.SolvedUtc));
        Assert.Equal(Library.LoadScramble(restarted).Pieces[0].X, Library.LoadState(restarted).Pieces[0].X);

        Library.Delete(manifest.Id);
        Assert.Empty(Library.LoadAll());
    }

    [Fact]
    public void ExportedPuzzleIsAFreshPuzzleThatLoads()
    {
        var manifest = Library.LoadManifest(_test.Cut().Id);
        manifest.Status = PuzzleStatus.Solved;
        manifest.LastSavedUtc = manifest.SolvedUtc = DateTime.UtcNow;
        Library.SaveManifest(manifest);
        Library.SaveState(manifest.Id, Library.LoadState(manifest));
        var bundle = Path.Combine(_test.Root, "Bundle");

        // A bundle's Puzzles folder has the same layout as a library's, so a PuzzleLibrary rooted
        // at the bundle can read it.
        Assert.Equal(1, PuzzleBundle.Export(Library, [manifest.Id], Path.Combine(bundle, "Puzzles")));

        var shipped = new PuzzleLibrary(bundle);
        var copy = shipped.LoadManifest(manifest.Id);
        Assert.Equal((PuzzleStatus.NotStarted, (DateTime?)null, (DateTime?)null), (copy.Status, copy.LastSavedUtc, copy.SolvedUtc));
        // No saved game is shipped, so loading the state falls back to the scramble and still
        // gives every piece.
        Assert.False(File.Exists(Path.Combine(shipped.GetPuzzleDirectory(copy.Id), PuzzleLibrary.StateFileName)));
        Assert.True(File.Exists(shipped.GetImagePath(copy.Id)) && File.Exists(shipped.GetThumbnailPath(copy.Id)));
        Assert.Equal(manifest.PieceCount, shipped.LoadState(copy).Pieces.Count);
    }

    [Fact]
    public void ShrinkingConvertsAnOldStyleFolderThatStillLoads()
    {
        var id = _test.Cut().Id;
        var directory = Library.GetPuzzleDirectory(id);
        // Each JPEG is rewritten as a PNG under its legacy name and the JPEG deleted, making the
        // folder look like an older one.
        foreach (var (jpeg, png) in new[] { (PuzzleLibrary.ImageFileName, PuzzleLibrary.LegacyImageFileName), (PuzzleLibrary.ThumbnailFileName, PuzzleLibrary.LegacyThumbnailFileName) })
        {
            using (var picture = ImageLoader.Load(Path.Combine(directory, jpeg)))
            {
                picture.Save(Path.Combine(directory, png), ImageFormat.Png);
            }

            File.Delete(Path.Combine(directory, jpeg));
        }

        Directory.CreateDirectory(Path.Combine(directory, PuzzleLibrary.PiecesDirectoryName));
        // A 200,000-byte file in the pieces folder gives the shrink something to remove.
        File.WriteAllBytes(Path.Combine(directory, PuzzleLibrary.PiecesDirectoryName, "0.png"), new byte[200_000]);
        // With only the PNG left, the image path points at the legacy file.
        Assert.EndsWith(".png", Library.GetImagePath(id));

        Assert.True(Library.CompactAll() > 0);

        // After shrinking, only these four files remain, compared in ordinal order.
        Assert.Equal(new[] { PuzzleLibrary.ImageFileName, PuzzleLibrary.ManifestFileName, PuzzleLibrary.ScrambleFileName, PuzzleLibrary.ThumbnailFileName },
            Directory.GetFileSystemEntries(directory).Select(Path.GetFileName).OrderBy(name => name, StringComparer.Ordinal));
        // The manifest is rewritten without indentation, so it holds no line breaks.
        Assert.DoesNotContain("\n", File.ReadAllText(Path.Combine(directory, PuzzleLibrary.ManifestFileName)));
        var manifest = Library.LoadManifest(id);
        Assert.Equal(manifest.PieceCount, Library.LoadState(manifest).Pieces.Count);
        // A second shrink of the same folder finds nothing left to remove and reports 0.
        Assert.Equal(0, Library.Compact(id));
    }

    [Fact]
    public void ShrinkingLeavesAFolderBeingCutAlone()
    {
        var id = _test.Cut().Id;
        var directory = Library.GetPuzzleDirectory(id);
        // An empty marker file makes the folder look as though it is still being cut, and
        // CompactAll must leave it untouched.
        File.WriteAllText(Path.Combine(directory, PuzzleLibrary.IncompleteMarkerFileName), string.Empty);
        var before = File.ReadAllText(Path.Combine(directory, PuzzleLibrary.ManifestFileName));

        Assert.Equal(0, Library.CompactAll());
        Assert.Equal(before, File.ReadAllText(Path.Combine(directory, PuzzleLibrary.ManifestFileName)));
    }
}
