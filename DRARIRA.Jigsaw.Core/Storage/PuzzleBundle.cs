using DRARIRA.Jigsaw.Core.Model;

namespace DRARIRA.Jigsaw.Core.Storage;

/// <summary>
/// Copies puzzles out of the library as a bundle: a folder holding one puzzle folder per id,
/// laid out like the library's own Puzzles folder, so it can be shipped with the program.
/// </summary>
public static class PuzzleBundle
{
    /// <summary>
    /// Copies each puzzle as a fresh one: not started, with no save or solve time and no saved
    /// game, only its picture, thumbnail, scramble and description.
    /// </summary>
    /// <returns>How many puzzles were exported.</returns>
    public static int Export(PuzzleLibrary library, List<string> ids, string folder)
    {
        ArgumentNullException.ThrowIfNull(library);
        ArgumentNullException.ThrowIfNull(ids);

        foreach (var id in ids)
        {
            var manifest = library.LoadManifest(id);
            manifest.Status = PuzzleStatus.NotStarted;
            manifest.LastSavedUtc = null;
            manifest.SolvedUtc = null;

            var target = Path.Combine(folder, id);
            Directory.CreateDirectory(target);

            var scramble = Path.Combine(library.GetPuzzleDirectory(id), PuzzleLibrary.ScrambleFileName);
            foreach (var source in new[] { library.GetImagePath(id), library.GetThumbnailPath(id), scramble })
            {
                File.Copy(source, Path.Combine(target, Path.GetFileName(source)), overwrite: true);
            }

            // The description goes last, so a bundle interrupted part-way holds no puzzle that
            // claims files it lacks.
            JsonFile.Write(Path.Combine(target, PuzzleLibrary.ManifestFileName), manifest);
        }

        return ids.Count;
    }
}
