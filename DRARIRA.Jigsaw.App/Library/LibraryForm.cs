/*
 * The library window lists saved puzzles from a PuzzleLibrary as thumbnail tiles in an outstanding
 * and a solved group, and routes the new, open, restart, delete, rename, export and options
 * commands to the library and to dialogs. RefreshLibrary is the one path that reloads every
 * manifest, rebuilds all items and tiles, restores a selection by id, and updates group headers,
 * the status text and the buttons; most commands finish by calling it. Open puzzle windows are
 * tracked by puzzle id, so an id has at most one window, and restart, delete and rename are
 * refused while that window is open. Compaction runs once in the background after loading, and
 * again synchronously before each puzzle is opened.
 */
using System.Diagnostics;
using System.Drawing.Imaging;
using DRARIRA.Jigsaw.App.Common;
using DRARIRA.Jigsaw.App.Dialogs;
using DRARIRA.Jigsaw.App.Play;
using DRARIRA.Jigsaw.Core.Generation;
using DRARIRA.Jigsaw.Core.Model;
using DRARIRA.Jigsaw.Core.Storage;

namespace DRARIRA.Jigsaw.App.Library;

/// <summary>
/// The opening window: every saved puzzle as a large thumbnail, whether solved or not,
/// with the commands to make, open, restart, delete and export them.
/// </summary>
internal sealed class LibraryForm : Form
{
    /// <summary>
    /// These strings are both the filter box items and the values RefreshLibrary compares the
    /// selected item against, so changing one text changes both.
    /// </summary>
    private const string FilterAll = "All puzzles";
    private const string FilterOutstanding = "Outstanding";
    private const string FilterSolved = "Solved";

    private readonly PuzzleLibrary _library;
    private readonly OptionsStore _optionsStore;
    private readonly ListView _listView = new();
    private readonly ImageList _tiles = new();
    /// <summary>
    /// Keeps every tile image added to _tiles so ClearTiles can dispose them after the image list
    /// is emptied.
    /// </summary>
    private readonly List<Image> _tileImages = new();
    private readonly Label _emptyLabel = new();
    private readonly ToolStripComboBox _filterBox = new();
    private readonly ToolStripButton _solveButton = new("&Solve");
    private readonly ToolStripButton _restartButton = new("&Restart");
    private readonly ToolStripButton _deleteButton = new("&Delete");
    private readonly ToolStripStatusLabel _summaryLabel = new() { Spring = true, TextAlign = ContentAlignment.MiddleLeft };
    private readonly ListViewGroup _outstandingGroup = new("outstanding", FilterOutstanding);
    private readonly ListViewGroup _solvedGroup = new("solved", FilterSolved);
    /// <summary>
    /// Puzzle windows by puzzle id; an entry is added in OpenPuzzle and removed in that window's
    /// FormClosed handler.
    /// </summary>
    private readonly Dictionary<string, PuzzleForm> _openPuzzles = new();
    private readonly JigsawOptions _options;
    private readonly SoundEffects _sounds;

    public LibraryForm(PuzzleLibrary library, OptionsStore optionsStore)
    {
        _library = library;
        _optionsStore = optionsStore;
        // Loaded once; the same object goes to the new-puzzle dialog and to each puzzle window,
        // and ShowOptions updates it in place rather than replacing it.
        _options = optionsStore.Load();
        // One sound player shared by all puzzle windows and disposed with this form.
        _sounds = new SoundEffects(library.RootDirectory);
        BuildLayout();
    }

    protected override void OnLoad(EventArgs e)
    {
        base.OnLoad(e);
        RefreshLibrary();
        // Not awaited, so the list appears at once while compaction runs; file failures are caught
        // inside the method.
        _ = ShrinkOldPuzzlesAsync();
    }

    /// <summary>
    /// Compacts every puzzle in the library in the background, and refreshes the list
    /// when anything was removed.
    /// </summary>
    private async Task ShrinkOldPuzzlesAsync()
    {
        long removed;
        try
        {
            // CompactAll runs on a pool thread; the await resumes on the UI thread's context, so
            // the refresh below can touch the controls.
            removed = await Task.Run(() => _library.CompactAll());
        }
        catch (Exception ex) when (UiHelpers.IsFileFailure(ex))
        {
            Trace.TraceWarning($"Puzzles not shrunk: {ex.Message}");
            return;
        }

        // The library may have been closed while compaction ran, so the refresh happens only if
        // something was removed and the form still exists; it keeps the current selection.
        if (removed > 0 && !IsDisposed && !Disposing)
            RefreshLibrary(SelectedPuzzle?.Id);
    }

    protected override void OnFormClosing(FormClosingEventArgs e)
    {
        // Close the open puzzles first; while any of them stays open, the library stays open too.
        foreach (var puzzle in _openPuzzles.Values.ToList())
            puzzle.Close();

        // Each closed window removes itself from _openPuzzles in its FormClosed handler; one that
        // refuses to close stays listed, and then the library's close is cancelled.
        if (_openPuzzles.Count > 0)
            e.Cancel = true;

        base.OnFormClosing(e);
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            // The tile images are disposed before the image list that showed them.
            ClearTiles();
            _tiles.Dispose();
            _sounds.Dispose();
        }

        base.Dispose(disposing);
    }

    /// <summary>
    /// MultiSelect is off, so the first selected item is the only one; null when nothing is
    /// selected.
    /// </summary>
    private PuzzleManifest? SelectedPuzzle =>
        _listView.SelectedItems.Count > 0 ? _listView.SelectedItems[0].Tag as PuzzleManifest : null;

    // ---------- layout ----------

    private void BuildLayout()
    {
        Text = "DRARIRA Jigsaw — Puzzle Library";
        UiHelpers.ApplyIcon(this);
        Size = new Size(1000, 700);
        MinimumSize = new Size(640, 420);
        StartPosition = FormStartPosition.CenterScreen;

        // Tiles are 200 logical pixels wide scaled to the screen, capped at 256, and 4:3; at 100%
        // that is 200 × 150, and at 150% the 300 is capped to 256 × 192.
        int imageWidth = Math.Min(256, this.LogicalToDeviceUnits(200));
        _tiles.ColorDepth = ColorDepth.Depth32Bit;
        _tiles.ImageSize = new Size(imageWidth, imageWidth * 3 / 4);

        _listView.Dock = DockStyle.Fill;
        _listView.View = View.LargeIcon;
        _listView.LargeImageList = _tiles;
        _listView.MultiSelect = false;
        _listView.HideSelection = false;
        // Turns on in-place renaming, which OnBeforeLabelEdit and OnAfterLabelEdit guard and save.
        _listView.LabelEdit = true;
        _listView.ShowItemToolTips = true;
        _listView.ShowGroups = true;
        _listView.Groups.AddRange(new[] { _outstandingGroup, _solvedGroup });
        _listView.ContextMenuStrip = CreateContextMenu();
        _listView.ItemActivate += (_, _) => OpenSelected();
        _listView.SelectedIndexChanged += (_, _) => UpdateButtons();
        _listView.BeforeLabelEdit += OnBeforeLabelEdit;
        _listView.AfterLabelEdit += OnAfterLabelEdit;
        _listView.KeyDown += OnListKeyDown;

        // Both the list and the empty label accept dropped pictures, because the label covers the
        // list whenever no item is shown.
        _listView.AllowDrop = true;
        _listView.DragEnter += OnPictureDragOver;
        _listView.DragOver += OnPictureDragOver;
        _listView.DragDrop += OnPictureDrop;

        _emptyLabel.Dock = DockStyle.Fill;
        _emptyLabel.TextAlign = ContentAlignment.MiddleCenter;
        _emptyLabel.ForeColor = SystemColors.GrayText;
        // The same background makes the label look like the empty list itself.
        _emptyLabel.BackColor = _listView.BackColor;
        _emptyLabel.Visible = false;
        _emptyLabel.AllowDrop = true;
        _emptyLabel.DragEnter += OnPictureDragOver;
        _emptyLabel.DragOver += OnPictureDragOver;
        _emptyLabel.DragDrop += OnPictureDrop;
        // Over the list rather than inside it: Mono's list view covers its children with its own.
        Controls.Add(_emptyLabel);

        // Added in reverse order, so the toolstrip ends up above and the status bar below.
        Controls.Add(_listView);
        Controls.Add(CreateToolStrip());
        Controls.Add(CreateStatusStrip());
    }

    private ToolStrip CreateToolStrip()
    {
        var newButton = new ToolStripButton("&New Puzzle...", null, (_, _) => CreatePuzzle()) { ToolTipText = "Load a picture and cut it into a puzzle" };
        var optionsButton = new ToolStripButton("&Options...", null, (_, _) => ShowOptions());
        var folderButton = new ToolStripButton("Open Storage &Folder", null, (_, _) => UiHelpers.OpenFolder(this, _library.PuzzlesDirectory)) { ToolTipText = _library.PuzzlesDirectory };
        // Exports only the ids the list currently shows, so the filter also decides what is
        // exported.
        var exportAllButton = new ToolStripButton("&Export...", null, (_, _) => ExportPuzzles(ShownPuzzleIds())) { ToolTipText = "Save the puzzles shown as a bundle to ship with the program" };

        _solveButton.ToolTipText = "Open the selected puzzle to solve it";
        _solveButton.Click += (_, _) => OpenSelected();
        _restartButton.ToolTipText = "Scramble the selected puzzle back to its start";
        _restartButton.Click += (_, _) => RestartSelected();
        _deleteButton.ToolTipText = "Remove the selected puzzle and its pieces";
        _deleteButton.Click += (_, _) => DeleteSelected();

        newButton.Font = new Font(newButton.Font, FontStyle.Bold);

        _filterBox.DropDownStyle = ComboBoxStyle.DropDownList;
        _filterBox.Items.AddRange(new object[] { FilterAll, FilterOutstanding, FilterSolved });
        // Set before the handler below is attached, so building the toolstrip does not trigger a
        // refresh.
        _filterBox.SelectedIndex = 0;
        // Rebuilds with the new filter and keeps the selection if that puzzle is still shown.
        _filterBox.SelectedIndexChanged += (_, _) => RefreshLibrary(SelectedPuzzle?.Id);

        var strip = new ToolStrip { GripStyle = ToolStripGripStyle.Hidden };
        strip.Items.AddRange(new ToolStripItem[]
        {
            newButton, new ToolStripSeparator(),
            _solveButton, _restartButton, _deleteButton, new ToolStripSeparator(),
            new ToolStripLabel("Show:"), _filterBox, new ToolStripSeparator(),
            optionsButton, folderButton, exportAllButton
        });

        return strip;
    }

    private StatusStrip CreateStatusStrip()
    {
        var strip = new StatusStrip();
        strip.Items.Add(_summaryLabel);
        return strip;
    }

    private ContextMenuStrip CreateContextMenu()
    {
        var menu = new ContextMenuStrip();

        var solveItem = new ToolStripMenuItem("&Solve", null, (_, _) => OpenSelected());
        // Safe to index here because the menu never opens without a selection.
        var renameItem = new ToolStripMenuItem("Re&name", null, (_, _) => _listView.SelectedItems[0].BeginEdit());
        var restartItem = new ToolStripMenuItem("&Restart", null, (_, _) => RestartSelected());
        var deleteItem = new ToolStripMenuItem("&Delete", null, (_, _) => DeleteSelected());
        var exportItem = new ToolStripMenuItem("&Export...", null, (_, _) => ExportSelected());

        // Bold marks Solve as the default action, the same one a double-click runs.
        solveItem.Font = new Font(solveItem.Font, FontStyle.Bold);

        menu.Items.AddRange(new ToolStripItem[]
        {
            solveItem, renameItem, new ToolStripSeparator(), restartItem, deleteItem, new ToolStripSeparator(), exportItem
        });
        // The context menu only opens while a puzzle is selected.
        menu.Opening += (_, e) => e.Cancel = SelectedPuzzle is null;
        return menu;
    }

    // ---------- library ----------

    private void RefreshLibrary(string? selectId = null)
    {
        IReadOnlyList<PuzzleManifest> manifests;

        try
        {
            manifests = _library.LoadAll();
        }
        catch (Exception ex) when (UiHelpers.IsFileFailure(ex))
        {
            UiHelpers.ShowError(this, "The puzzle library could not be read.\n\n" + ex.Message);
            // On a read failure the error is shown and the window carries on as an empty library.
            manifests = [];
        }

        // Falls back to showing all puzzles when nothing is selected in the filter box.
        string filter = _filterBox.SelectedItem as string ?? FilterAll;
        var shown = manifests
            .Where(m => filter == FilterAll || filter == FilterSolved == (m.Status == PuzzleStatus.Solved))
            .OrderBy(m => m.Name, StringComparer.CurrentCultureIgnoreCase)
            .ThenBy(m => m.CreatedUtc);

        // Repainting is suspended while every item is rebuilt; EndUpdate sits in finally so a
        // failure cannot leave the list frozen.
        _listView.BeginUpdate();

        try
        {
            _listView.Items.Clear();
            // Items and tiles are always rebuilt from scratch, so each refresh reloads every
            // thumbnail.
            ClearTiles();

            foreach (var manifest in shown)
                _listView.Items.Add(CreateItem(manifest));

            // With a null selectId, or an id the filter hides, nothing is selected.
            var selected = _listView.Items.Cast<ListViewItem>().FirstOrDefault(item => ((PuzzleManifest)item.Tag!).Id == selectId);
            if (selected is not null)
            {
                selected.Selected = true;
                selected.Focused = true;
                selected.EnsureVisible();
            }
        }
        finally
        {
            _listView.EndUpdate();
        }

        // Counted over all manifests, not the filtered ones, so headers and the status bar show
        // library totals whatever the filter.
        int solved = manifests.Count(m => m.Status == PuzzleStatus.Solved);
        int outstanding = manifests.Count - solved;

        _outstandingGroup.Header = $"Outstanding ({outstanding})";
        _solvedGroup.Header = $"Solved ({solved})";
        _summaryLabel.Text = $"{manifests.Count} puzzles: {outstanding} outstanding, {solved} solved.  " +
                             $"Stored in {_library.PuzzlesDirectory}";

        _emptyLabel.Text = manifests.Count == 0
            ? "No puzzles yet.\n\nClick New Puzzle, or drop a picture here, to cut it into pieces."
            : "No puzzles match the filter.";
        // The label lies over the list view and covers it only while no item is shown; its text
        // tells apart an empty library from a filter that hides everything.
        _emptyLabel.Visible = _listView.Items.Count == 0;

        UpdateButtons();
    }

    private ListViewItem CreateItem(PuzzleManifest manifest)
    {
        // Stays null when the thumbnail file cannot be read, and the tile is then rendered without
        // it.
        Image? thumbnail = null;

        try
        {
            thumbnail = ImageLoader.LoadCopy(_library.GetThumbnailPath(manifest.Id), PixelFormat.Format32bppArgb);
        }
        catch (Exception ex) when (UiHelpers.IsFileFailure(ex))
        {
            // Fall back to the plain placeholder below.
        }

        var tile = LibraryThumbnail.Render(thumbnail, manifest, _tiles.ImageSize);
        // The loaded copy is only needed to render the tile; the tile itself is a separate image
        // kept until ClearTiles.
        thumbnail?.Dispose();

        _tileImages.Add(tile);
        // Keyed by puzzle id, the same key the item below names as its image.
        _tiles.Images.Add(manifest.Id, tile);

        // Marks in the tooltip a puzzle that has a window open right now.
        string openNote = _openPuzzles.ContainsKey(manifest.Id) ? "\nOpen now" : string.Empty;
        return new ListViewItem(manifest.Name, manifest.Id)
        {
            Tag = manifest,
            Group = manifest.Status == PuzzleStatus.Solved ? _solvedGroup : _outstandingGroup,
            ToolTipText = $"{manifest.Name}\n{manifest.PieceCount} pieces ({manifest.Rows} × {manifest.Columns})" +
                          $"\nStatus: {LibraryThumbnail.GetStatusText(manifest.Status).ToLowerInvariant()}" +
                          $"\nPieces rotated: {(manifest.RotationEnabled ? "yes" : "no")}" +
                          $"\nCreated: {UiHelpers.FormatDate(manifest.CreatedUtc)}" +
                          $"\nLast saved: {UiHelpers.FormatDate(manifest.LastSavedUtc)}" +
                          (manifest.SolvedUtc.HasValue ? "\nSolved: " + UiHelpers.FormatDate(manifest.SolvedUtc) : string.Empty) +
                          "\nFrom: " + manifest.OriginalFileName + openNote
        };
    }

    private void ClearTiles()
    {
        _tiles.Images.Clear();

        foreach (var tile in _tileImages)
            tile.Dispose();

        _tileImages.Clear();
    }

    private void UpdateButtons()
    {
        bool hasSelection = SelectedPuzzle is not null;
        _solveButton.Enabled = hasSelection;
        _restartButton.Enabled = hasSelection;
        _deleteButton.Enabled = hasSelection;
    }

    // ---------- commands ----------

    private void CreatePuzzle(string? picturePath = null)
    {
        // A picture path is passed only when the dialog starts from a dropped file.
        using var dialog = new NewPuzzleDialog(_library, _options, picturePath);

        // Nothing happens unless the dialog both returns OK and made a manifest.
        if (dialog.ShowDialog(this) != DialogResult.OK || dialog.Manifest is null)
            return;

        // Refreshes first so the new puzzle is listed and selected, then opens it to be solved.
        RefreshLibrary(dialog.Manifest.Id);
        OpenPuzzle(dialog.Manifest.Id);
    }

    private void OpenSelected()
    {
        if (SelectedPuzzle is { } manifest)
            OpenPuzzle(manifest.Id);
    }

    /// <summary>Ids of the puzzles in the library, as the list currently shows them.</summary>
    private List<string> ShownPuzzleIds() =>
        _listView.Items.Cast<ListViewItem>().Select(item => ((PuzzleManifest)item.Tag!).Id).ToList();

    private void ExportSelected()
    {
        if (SelectedPuzzle is { } manifest)
            ExportPuzzles([manifest.Id]);
    }

    /// <summary>
    /// Saves the given puzzles as a bundle in a folder the user picks.
    /// </summary>
    private void ExportPuzzles(List<string> ids)
    {
        // Can happen when the library is empty or the filter hides every puzzle.
        if (ids.Count == 0)
        {
            UiHelpers.ShowInformation(this, "There are no puzzles to export.");
            return;
        }

        using var dialog = new FolderBrowserDialog
        {
            Description = "Choose the bundle folder for " + UiHelpers.CountOf(ids.Count, "puzzle") +
                          " (the Puzzles folder of the app project).",
            ShowNewFolderButton = true
        };

        if (dialog.ShowDialog(this) != DialogResult.OK)
            return;

        try
        {
            UseWaitCursor = true;
            // The message reports the count Export returns, not the number of ids asked for.
            int count = PuzzleBundle.Export(_library, ids, dialog.SelectedPath);
            UseWaitCursor = false;

            UiHelpers.ShowInformation(this, UiHelpers.CountOf(count, "puzzle") + " exported to " + dialog.SelectedPath + ".");
        }
        catch (Exception ex) when (UiHelpers.IsFileFailure(ex))
        {
            // The wait cursor is turned off here too, since the line after Export was skipped.
            UseWaitCursor = false;
            UiHelpers.ShowError(this, "The puzzles could not be exported.\n\n" + ex.Message);
        }
    }

    /// <summary>
    /// Compacts a puzzle before it is opened; a failure is only traced.
    /// </summary>
    private void ShrinkBeforeOpening(string id)
    {
        try
        {
            _library.Compact(id);
        }
        catch (Exception ex) when (UiHelpers.IsFileFailure(ex))
        {
            Trace.TraceWarning($"Puzzle {id} not shrunk: {ex.Message}");
        }
    }

    private void OpenPuzzle(string id)
    {
        // A puzzle already open is brought to the front instead of opening a second window.
        if (_openPuzzles.TryGetValue(id, out var existing))
        {
            existing.Activate();
            return;
        }

        PuzzleForm puzzle;

        try
        {
            UseWaitCursor = true;
            ShrinkBeforeOpening(id);
            // Compacts first, then reads the manifest from disk, so the window starts from the
            // stored state.
            puzzle = new PuzzleForm(_library, _library.LoadManifest(id), _options, _optionsStore, _sounds);
        }
        catch (Exception ex) when (UiHelpers.IsFileFailure(ex))
        {
            UiHelpers.ShowError(this, "The puzzle could not be opened.\n\n" + ex.Message);
            return;
        }
        finally
        {
            // The wait cursor is cleared whether the window was made or opening failed.
            UseWaitCursor = false;
        }

        // Registered before it is shown, so EnsureClosed and the label-edit guard see it at once.
        _openPuzzles[id] = puzzle;
        // A save inside the window can change status and thumbnail, so the list is rebuilt keeping
        // its own selection.
        puzzle.PuzzleSaved += (_, _) => RefreshLibrary(SelectedPuzzle?.Id);
        puzzle.FormClosed += (_, _) =>
        {
            // Removed first, even while the library closes, because OnFormClosing counts what is
            // left in this dictionary.
            _openPuzzles.Remove(id);

            // When the library itself is being disposed, no refresh or activation is attempted.
            if (IsDisposed || Disposing)
                return;

            RefreshLibrary(id);
            Activate();
        };

        // Shown with this form as owner, so the puzzle window stays above the library.
        puzzle.Show(this);
    }

    private void RestartSelected()
    {
        // EnsureClosed has already told the user why nothing happens when the puzzle is open.
        if (SelectedPuzzle is not { } manifest || !EnsureClosed(manifest))
            return;

        string prompt = "Scramble \"" + manifest.Name + "\" back to its start? Your saved progress is lost.";

        if (!UiHelpers.Confirm(this, prompt))
            return;

        try
        {
            // The manifest is reloaded from disk rather than taken from the list, so Restart gets
            // the stored state.
            _library.Restart(_library.LoadManifest(manifest.Id));
        }
        catch (Exception ex) when (UiHelpers.IsFileFailure(ex))
        {
            UiHelpers.ShowError(this, "The puzzle could not be restarted.\n\n" + ex.Message);
        }

        // Refreshes even after a failure so the list shows whatever is now stored.
        RefreshLibrary(manifest.Id);
    }

    private void DeleteSelected()
    {
        if (SelectedPuzzle is not { } manifest || !EnsureClosed(manifest))
            return;

        if (!UiHelpers.Confirm(this, "Delete \"" + manifest.Name + "\" and all its pieces? This cannot be undone."))
            return;

        try
        {
            _library.Delete(manifest.Id);
        }
        catch (Exception ex) when (UiHelpers.IsFileFailure(ex))
        {
            UiHelpers.ShowError(this, "The puzzle could not be deleted.\n\n" + ex.Message);
        }

        // No id to reselect, since the puzzle should be gone.
        RefreshLibrary();
    }

    /// <summary>
    /// True when the puzzle has no open window; otherwise tells the user and returns false.
    /// </summary>
    private bool EnsureClosed(PuzzleManifest manifest)
    {
        if (!_openPuzzles.ContainsKey(manifest.Id))
            return true;

        UiHelpers.ShowInformation(this, "\"" + manifest.Name + "\" is open. Close it first.");
        return false;
    }

    private void ShowOptions()
    {
        using var dialog = new OptionsDialog(_options, _library.RootDirectory);

        if (dialog.ShowDialog(this) != DialogResult.OK)
            return;

        try
        {
            // Copies the three settings into the shared options object before saving it.
            _options.RotatePieces = dialog.Options.RotatePieces;
            _options.DefaultPieceCount = dialog.Options.DefaultPieceCount;
            _options.PlaySounds = dialog.Options.PlaySounds;
            _optionsStore.Save(_options);
        }
        catch (Exception ex) when (UiHelpers.IsFileFailure(ex))
        {
            UiHelpers.ShowError(this, "The options could not be saved.\n\n" + ex.Message);
        }
    }

    // ---------- in-place rename ----------

    private void OnBeforeLabelEdit(object? sender, LabelEditEventArgs e)
    {
        var manifest = (PuzzleManifest)_listView.Items[e.Item].Tag!;

        if (_openPuzzles.ContainsKey(manifest.Id))
        {
            // Renaming is refused while the puzzle's window is open, and the edit box never
            // appears.
            e.CancelEdit = true;
            UiHelpers.ShowInformation(this, "\"" + manifest.Name + "\" is open. Close it before renaming it.");
        }
    }

    private void OnAfterLabelEdit(object? sender, LabelEditEventArgs e)
    {
        var manifest = (PuzzleManifest)_listView.Items[e.Item].Tag!;
        // The label is null when the edit ends without a change; trimming makes a blank name count
        // as empty.
        string? label = e.Label?.Trim();

        if (string.IsNullOrEmpty(label) || label == manifest.Name)
        {
            // Cancelling makes the list view put the old name back.
            e.CancelEdit = true;
            return;
        }

        try
        {
            // The stored manifest is reloaded, renamed and saved, and only then is the list's copy
            // changed, so a failed save leaves both names as they were.
            var saved = _library.LoadManifest(manifest.Id);
            saved.Name = label;
            _library.SaveManifest(saved);
            manifest.Name = label;

            // Deferred until this handler has returned, since rebuilding the items here would
            // remove the item whose edit the list view is still finishing; the refresh also
            // re-sorts by the new name.
            BeginInvoke(() => RefreshLibrary(manifest.Id));
        }
        catch (Exception ex) when (UiHelpers.IsFileFailure(ex))
        {
            e.CancelEdit = true;
            UiHelpers.ShowError(this, "The puzzle could not be renamed.\n\n" + ex.Message);
        }
    }

    // ---------- drag and drop ----------

    /// <summary>The first dragged file that is a picture, or null when the drag carries nothing else.</summary>
    private static string? DraggedPicture(DragEventArgs e)
    {
        // A file drop carries an array of paths; any other drag data yields null.
        if (e.Data?.GetData(DataFormats.FileDrop) is not string[] files)
            return null;

        // Only the first picture counts; other dropped files are ignored.
        return files.FirstOrDefault(ImageLoader.IsPictureFile);
    }

    private void OnPictureDragOver(object? sender, DragEventArgs e)
    {
        // The copy cursor shows only while the drag holds a picture.
        e.Effect = DraggedPicture(e) is null ? DragDropEffects.None : DragDropEffects.Copy;
    }

    private void OnPictureDrop(object? sender, DragEventArgs e)
    {
        // The same check as during the drag, since the drop may carry no picture.
        if (DraggedPicture(e) is not { } picture)
            return;

        // Run the new-puzzle steps after the drag has finished, on the UI thread.
        BeginInvoke(() =>
        {
            Activate();
            CreatePuzzle(picture);
        });
    }

    private void OnListKeyDown(object? sender, KeyEventArgs e)
    {
        // Delete removes the selected puzzle and F2 renames it, matching the toolbar and context
        // menu.
        if (e.KeyCode == Keys.Delete)
            DeleteSelected();
        else if (e.KeyCode == Keys.F2 && _listView.SelectedItems.Count > 0)
            _listView.SelectedItems[0].BeginEdit();
    }
}
