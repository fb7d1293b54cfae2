/*
 * The tests show real forms and controls built on a throwaway library from TestLibrary, then pump
 * the message queue with Application.DoEvents so layout and painting run before anything is
 * checked. Where a test needs input, it calls the controls' protected handlers such as OnMouseDown
 * and OnDragDrop through reflection instead of moving a real mouse. The comparisons then read what
 * the controls display, such as list items, status text, painted pixels or the events they raise.
 */
using System.Reflection;
using System.Windows.Forms;
using DRARIRA.Jigsaw.App.Board;
using DRARIRA.Jigsaw.App.Common;
using DRARIRA.Jigsaw.App.Dialogs;
using DRARIRA.Jigsaw.App.Drawers;
using DRARIRA.Jigsaw.App.Library;
using DRARIRA.Jigsaw.App.Play;
using DRARIRA.Jigsaw.Core.Model;

namespace DRARIRA.Jigsaw.Tests;

/// <summary>The program's windows, as it starts and joins them; these need a display (Xvfb).</summary>
public sealed class AppTests : IDisposable
{
    /// <summary>
    /// xUnit makes a new instance for each test, so each test gets its own library folder, and
    /// Dispose removes it afterwards.
    /// </summary>
    private readonly TestLibrary _test = new();

    public void Dispose() => _test.Dispose();

    [Fact]
    public void OptionsAreSavedAndReadBackAndDamagedOnesGiveTheDefaults()
    {
        var store = new OptionsStore(_test.Library.OptionsPath);
        // No options file exists yet, so Load has to return the defaults.
        Assert.Equal(JigsawOptions.StandardPieceCount, store.Load().DefaultPieceCount);

        store.Save(new JigsawOptions { DefaultPieceCount = 200, RotatePieces = true, PlaySounds = false, PictureBounds = new WindowBounds { Width = 300 } });
        // A second store on the same path reads the file back, so the values can only come from
        // the file and not from the first store's memory.
        var loaded = new OptionsStore(_test.Library.OptionsPath).Load();
        Assert.Equal((200, true, false, 300), (loaded.DefaultPieceCount, loaded.RotatePieces, loaded.PlaySounds, loaded.PictureBounds?.Width));

        // The JSON is cut off mid-value; Load must give the defaults here rather than throw.
        File.WriteAllText(_test.Library.OptionsPath, "{ \"DefaultPieceCount\": ");
        Assert.Equal(JigsawOptions.StandardPieceCount, store.Load().DefaultPieceCount);
    }

    [Fact]
    public void LibraryWindowListsThePuzzlesAndOpensOne()
    {
        var id = _test.Cut().Id;
        var store = new OptionsStore(_test.Library.OptionsPath);
        using var form = new LibraryForm(_test.Library, store);
        form.Show();
        Application.DoEvents();

        var list = form.Controls.OfType<ListView>().Single();
        Assert.Equal("Test puzzle", Assert.Single(list.Items.Cast<ListViewItem>()).Text);

        // A freshly cut puzzle has 12 pieces and every piece starts in its own group, so the
        // status reads "Largest group 1 of 12".
        using var puzzle = new PuzzleForm(_test.Library, _test.Library.LoadManifest(id), store.Load(), store, new SoundEffects(_test.Root));
        puzzle.Show(form);
        Application.DoEvents();
        Assert.Contains("Largest group 1 of 12", puzzle.Controls.OfType<StatusStrip>().Single().Items.Cast<ToolStripItem>().Select(item => item.Text));
        puzzle.Close();
        form.Close();
    }

    [Fact]
    public void ATurnEndsWherePiecesRestAtAZoomBetweenPixels()
    {
        var session = _test.Open();
        using var images = new PieceImageCache(_test.Library, session.Manifest);
        using var form = new Form { ClientSize = new Size(800, 600) };
        var board = new BoardCanvas(session, images) { Zoom = 0.75f };
        form.Controls.Add(board);
        form.Show();
        // A pivot whose centre falls between two pixels at this zoom.
        var piece = session.Pieces.First(piece => Math.Abs((piece.X * 0.75) % 1 - 0.5) < 0.3);
        var mouseDown = typeof(BoardCanvas).GetMethod("OnMouseDown", BindingFlags.NonPublic | BindingFlags.Instance)!;
        // The press lands on the piece's board centre times the zoom, cut down to a whole pixel.
        mouseDown.Invoke(board, [new MouseEventArgs(MouseButtons.Right, 1, (int)(piece.X * 0.75), (int)(piece.Y * 0.75), 0)]);

        // Past the turn's length its last frame is drawn at angle 0; the next press finishes it.
        Thread.Sleep(TurnAnimation.DurationMilliseconds + 50);
        using var turning = Paint(board);
        mouseDown.Invoke(board, [new MouseEventArgs(MouseButtons.Left, 1, 0, 0, 0)]);
        using var resting = Paint(board);

        // Counts every pixel that differs between the last turning frame and the resting draw; any
        // difference would show as a jump when the turn ends.
        int differing = 0;
        for (int y = 0; y < turning.Height; y++)
        {
            for (int x = 0; x < turning.Width; x++)
            {
                differing += turning.GetPixel(x, y) == resting.GetPixel(x, y) ? 0 : 1;
            }
        }
        Assert.Equal(0, differing);
    }

    /// <summary>
    /// DrawToBitmap renders the control off screen; the caller disposes the bitmap.
    /// </summary>
    private static Bitmap Paint(Control control)
    {
        var bitmap = new Bitmap(control.Width, control.Height);
        control.DrawToBitmap(bitmap, new Rectangle(Point.Empty, bitmap.Size));
        return bitmap;
    }

    [Fact]
    public void NewPuzzleDialogCutsTheDroppedPicture()
    {
        // The picture's file name without its extension becomes the puzzle's name, as the check on
        // Name shows.
        var picture = _test.DrawPicture(Color.Green, Color.Yellow, "Meadow.png");
        using var dialog = new NewPuzzleDialog(_test.Library, new JigsawOptions { DefaultPieceCount = 20 }, picture);
        dialog.Show();

        ((Button)dialog.AcceptButton).PerformClick();

        Assert.Equal(DialogResult.OK, dialog.DialogResult);
        var manifest = _test.Library.LoadManifest(dialog.Manifest!.Id);
        Assert.Equal(("Meadow", "Meadow.png"), (manifest.Name, manifest.OriginalFileName));
        // The grid's columns and rows are rounded to fit the picture's shape, so a request for 20
        // pieces comes out near 20 rather than exactly 20.
        Assert.InRange(manifest.PieceCount, 18, 22);
    }

    [Fact]
    public void PictureWindowKeepsThePicturesShape()
    {
        using var picture = new Bitmap(400, 100);
        using var form = new PictureForm(picture, "Picture");
        // The difference between window and client size is the border and caption, taken off below
        // so only the client area's shape is compared.
        var frame = form.Size - form.ClientSize;

        var size = form.FitPicture(new Size(600, 600));

        Assert.Equal(600, size.Width);
        // A 400 × 100 picture should give a client area four times as wide as it is high, to one
        // decimal place.
        Assert.Equal(4.0, (size.Width - frame.Width) / (double)(size.Height - frame.Height), 1);
    }

    [Fact]
    public void PiecesDroppedOnADrawerTabAreHandedOn()
    {
        using var form = new Form { Size = new Size(300, 600) };
        var tabs = new DrawerTabs { Dock = DockStyle.Right };
        form.Controls.Add(tabs);
        form.Show();
        (int[] indexes, int drawer)? dropped = null;
        tabs.PiecesDropped += (_, drop) => dropped = drop;

        // Ten pixels above the middle of the tabs, which DrawerAt maps to drawer 1.
        var second = tabs.PointToScreen(new Point(tabs.Width / 2, tabs.Height / 2 - 10));
        Assert.Equal(1, tabs.DrawerAt(second));
        var drop = new DragEventArgs(PieceDragData.Create([3, 5]), 0, second.X, second.Y, DragDropEffects.Move, DragDropEffects.Move);
        // Calling OnDragDrop directly stands in for a real drop of the drag data for pieces 3 and
        // 5.
        typeof(DrawerTabs).GetMethod("OnDragDrop", BindingFlags.NonPublic | BindingFlags.Instance)!.Invoke(tabs, [drop]);

        Assert.Equal(new[] { 3, 5 }, dropped?.indexes);
        Assert.Equal(1, dropped?.drawer);
    }
}
