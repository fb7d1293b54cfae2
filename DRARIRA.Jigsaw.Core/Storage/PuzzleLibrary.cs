using System.Diagnostics;
using System.Runtime.InteropServices;
using DRARIRA.Jigsaw.Core.Generation;
using DRARIRA.Jigsaw.Core.Model;

namespace DRARIRA.Jigsaw.Core.Storage;

/// <summary>
/// Stores puzzles as folders under the user's profile: each puzzle has its own
/// folder holding its description, scramble, pieces, and saved game, beneath a
/// library folder that records the player's options.
/// </summary>
public sealed class PuzzleLibrary
{
    public const string ManifestFileName = "puzzle.json";
    public const string ImageFileName = "image.jpg";

    /// <summary>The picture format used by puzzles completed before the move to JPEG.</summary>
    public const string LegacyImageFileName = "image.png";

    public const string ThumbnailFileName = "thumbnail.jpg";

    /// <summary>The thumbnail format used by puzzles completed before the move to JPEG.</summary>
    public const string LegacyThumbnailFileName = "thumbnail.png";

    public const string ScrambleFileName = "scramble.json";
    public const string StateFileName = "state.json";
    public const string PiecesDirectoryName = "pieces";

    /// <summary>The marker written while a puzzle is being cut, so an interrupted cut can be discarded.</summary>
    public const string IncompleteMarkerFileName = ".incomplete";

    /// <summary>The folder the very early versions staged pieces in; old ones may still be lying around.</summary>
    private const string LegacyStagingDirectoryName = "Staging";

    private readonly object _sync = new();

    /// <summary>
    /// Creates a library rooted in the current user's profile, where it lasts
    /// however many times the game installation is replaced.
    /// </summary>
    public PuzzleLibrary()
        : this(DefaultRootDirectory)
    {
    }

    public PuzzleLibrary(string rootDirectory)
    {
        // A relative root is fixed here once, so a later change of working directory cannot move
        // the library.
        ArgumentException.ThrowIfNullOrWhiteSpace(rootDirectory);

        RootDirectory = Path.GetFullPath(rootDirectory);
        // Must exist before the sweep below, which enumerates it and would otherwise throw.
        Directory.CreateDirectory(PuzzlesDirectory);
        // Runs on every construction, so a cut still in progress under another instance on the
        // same root would be removed too.
        RemoveIncomplete();
    }

    public string RootDirectory { get; }
    public string PuzzlesDirectory => Path.Combine(RootDirectory, "Puzzles");
    public string OptionsPath => Path.Combine(RootDirectory, "options.json");

    /// <summary><c>%LocalAppData%\Harbor Lane Games\Jigsaw</c>, creating nothing.</summary>
    public static string DefaultRootDirectory { get; } = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "Harbor Lane Games",
        "Jigsaw");

    public string GetPuzzleDirectory(string id)
    {
        // Only 32 hex digits pass, so an id can never climb out of the puzzles folder or name a
        // file outside it.
        if (!Guid.TryParseExact(id, "N", out _))
        {
            throw new ArgumentException("Not a puzzle id.", nameof(id));
        }

        return Path.Combine(PuzzlesDirectory, id);
    }

    /// <summary>
    /// The puzzle's picture, whichever format it was cut in; old libraries are
    /// converted to JPEG but old savegames keep working until then.
    /// </summary>
    public string GetImagePath(string id) => GetCurrentPath(id, ImageFileName, LegacyImageFileName);

    /// <summary>The puzzle's preview thumbnail, in either format.</summary>
    public string GetThumbnailPath(string id) => GetCurrentPath(id, ThumbnailFileName, LegacyThumbnailFileName);

    private string GetFilePath(string id, string fileName) => Path.Combine(GetPuzzleDirectory(id), fileName);

    private string GetCurrentPath(string id, string fileName, string legacyFileName)
    {
        var current = GetFilePath(id, fileName);
        var legacy = GetFilePath(id, legacyFileName);

        // The JPEG wins whenever it exists; the PNG is returned only when it alone is present, and
        // with neither the JPEG path comes back for the caller to fail on.
        return !File.Exists(current) && File.Exists(legacy) ? legacy : current;
    }

    /// <summary>
    /// Compacts every puzzle's folder. Failures are set aside rather than thrown,
    /// so one stuck file cannot stop the rest.
    /// </summary>
    /// <returns>The total number of bytes released.</returns>
    public long CompactAll(CancellationToken cancellationToken = default)
    {
        var saved = 0L;

        foreach (var directory in Directory.EnumerateDirectories(PuzzlesDirectory))
        {
            // Folder names that are not ids are passed over below rather than handed to
            // GetPuzzleDirectory, which would throw for them.
            var id = Path.GetFileName(directory);

            // Checked once per folder, so cancelling stops between puzzles, never halfway through
            // one.
            cancellationToken.ThrowIfCancellationRequested();
            if (!Guid.TryParseExact(id, "N", out _))
            {
                continue;
            }

            try
            {
                // Each Compact takes the lock on its own, so saves can slip in between puzzles.
                saved += Compact(id);
            }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or InvalidDataException or ExternalException or OutOfMemoryException)
            {
                // A puzzle the player may be playing: leave it for next time.
                Trace.TraceWarning($"Puzzle folder {directory} not shrunk: {exception.Message}");
            }
        }

        return saved;
    }

    /// <summary>
    /// Shrinks one puzzle's folder: converts its pictures to JPEG, removes the
    /// pieces outright (they can always be cut again), and rewrites the rest
    /// without indentation.
    /// </summary>
    /// <remarks>No-op on unfinished or damaged folders.</remarks>
    /// <returns>The bytes released.</returns>
    public long Compact(string id)
    {
        lock (_sync)
        {
            var directory = GetPuzzleDirectory(id);
            if (!Directory.Exists(directory))
            {
                return 0;
            }

            var incomplete = Path.Combine(directory, IncompleteMarkerFileName);
            var manifest = Path.Combine(directory, ManifestFileName);
            // A folder still being cut, or without a description, is left exactly as it is.
            if (File.Exists(incomplete) || !File.Exists(manifest))
            {
                return 0;
            }

            var before = FolderSize(directory);

            // Pictures are converted before the sizes are compared, so the PNG-to-JPEG saving
            // counts in the result.
            ConvertToJpeg(id, LegacyImageFileName, ImageFileName);
            ConvertToJpeg(id, LegacyThumbnailFileName, ThumbnailFileName);

            var pieces = Path.Combine(directory, PiecesDirectoryName);
            if (Directory.Exists(pieces))
            {
                // Everything under the pieces folder goes, whatever it holds.
                Directory.Delete(pieces, recursive: true);
            }

            foreach (var fileName in new[] { ManifestFileName, ScrambleFileName, StateFileName })
            {
                JsonFile.Compact(GetFilePath(id, fileName));
            }

            // Can come out negative if rewriting grew a file; the result is floored at zero.
            var saved = before - FolderSize(directory);
            if (saved > 0)
            {
                Trace.TraceInformation($"Puzzle {id} shrunk by {saved:N0} bytes.");
            }

            return Math.Max(0, saved);
        }
    }

    /// <summary>Replaces one of a folder's PNGs with a JPEG of it.</summary>
    /// <remarks>No-op where there is no PNG, so only the first compaction does the work.</remarks>
    private void ConvertToJpeg(string id, string legacyFileName, string fileName)
    {
        var legacy = GetFilePath(id, legacyFileName);
        if (!File.Exists(legacy))
        {
            return;
        }

        var current = GetFilePath(id, fileName);
        // An existing JPEG is kept and the PNG is simply dropped, so a half-finished earlier
        // conversion is not redone.
        if (!File.Exists(current))
        {
            using var picture = ImageLoader.Load(legacy);
            // Quality 90 on the usual 0 to 100 scale.
            ImageLoader.SaveJpeg(picture, current, 90L);
        }

        // Deleted only once the JPEG exists, so a failed save leaves the PNG for next time.
        File.Delete(legacy);
    }

    private static long FolderSize(string directory) =>
        new DirectoryInfo(directory).EnumerateFiles("*", SearchOption.AllDirectories).Sum(file => file.Length);

    public IReadOnlyList<PuzzleManifest> LoadAll()
    {
        var puzzles = new List<PuzzleManifest>();

        foreach (var directory in Directory.EnumerateDirectories(PuzzlesDirectory))
        {
            // Damaged or foreign folders come back as null and are left out of the list rather
            // than failing it.
            var manifest = TryLoadManifest(directory);

            if (manifest is not null)
            {
                puzzles.Add(manifest);
            }
        }

        return puzzles;
    }

    public PuzzleManifest LoadManifest(string id)
    {
        var manifest = JsonFile.Read<PuzzleManifest>(GetFilePath(id, ManifestFileName))
            ?? throw new InvalidDataException("The puzzle could not be found.");

        manifest.Validate();
        // Runs after Validate, so it only ever sees a grid already checked.
        Scrambler.SizeBoard(manifest);

        // Ordinal and case-sensitive, unlike the comparison in TryLoadManifest, which ignores
        // case.
        if (manifest.Id != id)
        {
            throw new InvalidDataException("The puzzle's folder does not match its id.");
        }

        return manifest;
    }

    public void SaveManifest(PuzzleManifest manifest)
    {
        ArgumentNullException.ThrowIfNull(manifest);

        lock (_sync)
        {
            JsonFile.Write(GetFilePath(manifest.Id, ManifestFileName), manifest);
        }
    }

    /// <summary>
    /// Loads the player's saved game, falling back to the scramble of a
    /// damaged or missing one. Neither half is set aside on the way.
    /// </summary>
    public PuzzleState LoadState(PuzzleManifest manifest)
    {
        ArgumentNullException.ThrowIfNull(manifest);

        try
        {
            var state = JsonFile.Read<PuzzleState>(GetFilePath(manifest.Id, StateFileName));

            // Retired drawers are merged before validation, since Validate rejects any drawer past
            // the last.
            state?.MergeRetiredDrawers();
            state?.Validate(manifest);
            if (state is not null)
            {
                return state;
            }
        }
        catch (InvalidDataException exception)
        {
            Trace.TraceWarning($"Saved game of puzzle {manifest.Id} ignored: {exception.Message}");
        }

        return LoadScramble(manifest);
    }

    /// <summary>
    /// Loads the puzzle's scramble. Normally nothing but a restart wants this,
    /// so it never falls back to a saved game: a missing or damaged scramble
    /// throws <see cref="InvalidDataException" />.
    /// </summary>
    public PuzzleState LoadScramble(PuzzleManifest manifest)
    {
        ArgumentNullException.ThrowIfNull(manifest);

        var state = JsonFile.Read<PuzzleState>(GetFilePath(manifest.Id, ScrambleFileName))
            ?? throw new InvalidDataException("The puzzle's scramble could not be found.");

        state.MergeRetiredDrawers();
        state.Validate(manifest);

        return state;
    }

    /// <summary>
    /// Saves the current pieces, overwriting whatever was saved before. The
    /// scramble and the puzzle's description are never touched.
    /// </summary>
    public void SaveState(string id, PuzzleState state)
    {
        ArgumentNullException.ThrowIfNull(state);

        lock (_sync)
        {
            JsonFile.Write(GetFilePath(id, StateFileName), state);
        }
    }

    /// <summary>
    /// Throws the player's saved game away and puts the puzzle's pieces back the
    /// way they were scrambled. The picture, shapes, and size of the pieces are
    /// unchanged; the puzzle is marked as not started and its save and solve
    /// times are cleared.
    /// </summary>
    public void Restart(PuzzleManifest manifest)
    {
        // Loaded first, so a missing or damaged scramble throws before the saved game is
        // overwritten.
        var state = LoadScramble(manifest);

        // The state is written before the manifest; if the manifest save fails, the pieces are
        // already reset but the status is not.
        SaveState(manifest.Id, state);
        manifest.Status = PuzzleStatus.NotStarted;
        manifest.LastSavedUtc = null;
        manifest.SolvedUtc = null;
        SaveManifest(manifest);
    }

    public void Delete(string id)
    {
        // Checked outside the lock, so a bad id throws without taking it.
        var directory = GetPuzzleDirectory(id);

        lock (_sync)
        {
            if (Directory.Exists(directory))
            {
                Directory.Delete(directory, recursive: true);
            }
        }
    }

    /// <summary>Makes the puzzle's folder, already marked as not yet done.</summary>
    /// <remarks>
    /// The mark costs a stray folder if the process dies mid-cut; a puzzle
    /// whose last write is what marks it finished costs the whole library.
    /// </remarks>
    internal string BeginPuzzle(string id)
    {
        var directory = GetPuzzleDirectory(id);

        Directory.CreateDirectory(directory);
        // Written before any other file, so every moment until CompletePuzzle leaves the folder
        // marked.
        File.WriteAllText(Path.Combine(directory, IncompleteMarkerFileName), "Being cut; removed if never finished.");

        return directory;
    }

    /// <summary>Marks a puzzle as fully saved, so it is not treated as one left half-finished.</summary>
    internal void CompletePuzzle(string id) => File.Delete(GetFilePath(id, IncompleteMarkerFileName));

    /// <summary>Throws away the puzzle folder of a cut that could not be finished.</summary>
    internal void AbandonPuzzle(string id) => DeleteQuietly(GetPuzzleDirectory(id));

    /// <summary>Removes whatever a previous run left behind: never-finished puzzles and old staging folders.</summary>
    private void RemoveIncomplete()
    {
        // Failures are only logged, so construction never fails over a folder it cannot remove.
        DeleteQuietly(Path.Combine(RootDirectory, LegacyStagingDirectoryName));

        foreach (var directory in Directory.EnumerateDirectories(PuzzlesDirectory))
        {
            if (File.Exists(Path.Combine(directory, IncompleteMarkerFileName)))
            {
                DeleteQuietly(directory);
            }
        }
    }

    private static void DeleteQuietly(string directory)
    {
        try
        {
            if (Directory.Exists(directory))
            {
                Directory.Delete(directory, recursive: true);
            }
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            Trace.TraceWarning($"Folder {directory} not removed: {exception.Message}");
        }
    }

    /// <summary>
    /// A folder that cannot have been written by us is simply no puzzle, and
    /// loading the library is nothing to fail over.
    /// </summary>
    private static PuzzleManifest? TryLoadManifest(string directory)
    {
        var path = Path.Combine(directory, ManifestFileName);

        try
        {
            var manifest = JsonFile.Read<PuzzleManifest>(path);

            manifest?.Validate();
            return manifest is not null
                && string.Equals(manifest.Id, Path.GetFileName(directory), StringComparison.OrdinalIgnoreCase)
                ? manifest
                : null;
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or InvalidDataException)
        {
            Trace.TraceWarning($"Puzzle folder {directory} skipped: {exception.Message}");
            return null;
        }
    }
}
