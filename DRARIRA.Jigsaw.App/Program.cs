using DRARIRA.Jigsaw.App.Common;
using DRARIRA.Jigsaw.App.Library;
using DRARIRA.Jigsaw.Core.Storage;

namespace DRARIRA.Jigsaw.App;

internal static class Program
{
    /// <summary>Opens the puzzle library kept under the user's profile.</summary>
    [STAThread]
    private static void Main()
    {
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);

        var library = new PuzzleLibrary();
        // The options store is opened at the library's OptionsPath, so the library is created
        // first.
        Application.Run(new LibraryForm(library, new OptionsStore(library.OptionsPath)));
    }
}
