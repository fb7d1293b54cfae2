using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using DRARIRA.Jigsaw.Core.Engine;
using DRARIRA.Jigsaw.Core.Generation;
using DRARIRA.Jigsaw.Core.Model;
using DRARIRA.Jigsaw.Core.Storage;

// Forms and the shared temporary folders do not take to running side by side.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace DRARIRA.Jigsaw.Tests;

/// <summary>A library in a folder of its own, with pictures the test draws itself.</summary>
internal sealed class TestLibrary : IDisposable
{
    public TestLibrary()
    {
        Root = Path.Combine(Path.GetTempPath(), "jigsaw-tests", Guid.NewGuid().ToString("N"));
        Library = new PuzzleLibrary(Root);
    }

    public string Root { get; }
    public PuzzleLibrary Library { get; }

    /// <summary>A 400 × 300 PNG: a left-to-right gradient between two colours.</summary>
    public string DrawPicture(Color left, Color right, string name = "picture.png")
    {
        var path = Path.Combine(Root, name);
        using var picture = new Bitmap(400, 300);
        using (var graphics = Graphics.FromImage(picture))
        using (var brush = new LinearGradientBrush(new Rectangle(0, 0, 400, 300), left, right, 0f))
        {
            graphics.FillRectangle(brush, 0, 0, 400, 300);
        }

        picture.Save(path, ImageFormat.Png);
        return path;
    }

    /// <summary>Cuts a 12-piece puzzle (4 × 3 cells of 100 pixels) the way the program does.</summary>
    public PuzzleManifest Cut(bool rotate = false) =>
        PuzzleGenerator.Create(Library, DrawPicture(Color.Red, Color.Blue), "Test puzzle", 12, rotate, new Random(7));

    /// <summary>A session on a freshly cut puzzle, as the puzzle window opens it.</summary>
    public PuzzleSession Open(bool rotate = false)
    {
        var manifest = Library.LoadManifest(Cut(rotate).Id);
        return new PuzzleSession(manifest, Library.LoadState(manifest));
    }

    public void Dispose()
    {
        try
        {
            Directory.Delete(Root, recursive: true);
        }
        catch (IOException)
        {
            // A file a form still holds; the temporary folder is cleared some other day.
        }
    }
}
