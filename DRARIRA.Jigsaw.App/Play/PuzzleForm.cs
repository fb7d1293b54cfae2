/*
 * Runs one puzzle in a window: the saved state, loaded through the library, becomes a
 * PuzzleSession that both the board canvas and the drawer view read and change, and their events
 * come back here as status updates, solved checks, snap sounds and messages. Zoom, scrolling and
 * board size are kept in step by SetZoom, FitToWindow and OnBoardAreaResized, which share the
 * _fitted and _resizingBoard flags. Progress is written only by Save, which updates the manifest
 * and then writes state and manifest before marking the session saved. Closing with unsaved
 * changes asks first, and drawer width and picture window placement persist through the options
 * store.
 */
using System.Diagnostics;

using DRARIRA.Jigsaw.App.Board;
using DRARIRA.Jigsaw.App.Common;
using DRARIRA.Jigsaw.App.Drawers;
using DRARIRA.Jigsaw.Core.Engine;
using DRARIRA.Jigsaw.Core.Generation;
using DRARIRA.Jigsaw.Core.Model;
using DRARIRA.Jigsaw.Core.Storage;

namespace DRARIRA.Jigsaw.App.Play;

/// <summary>
/// The puzzle being solved: the shaped board with its drawers slid out over
/// the right edge, the toolbar, and the status bar.
/// </summary>
sealed class PuzzleForm : Form
{
    const float MinimumZoom = 0.1f;
    const float MaximumZoom = 2.5f;
    /// <summary>
    /// Each zoom step multiplies or divides by 1.25, so two steps in from 100% give 125% and then
    /// about 156%. SetZoom clamps every result into the 10% to 250% range.
    /// </summary>
    const float ZoomStep = 1.25f;

    readonly PuzzleLibrary _library;
    readonly JigsawOptions _options;
    readonly OptionsStore _optionsStore;
    readonly SoundEffects _sounds;
    /// <summary>
    /// The single holder of piece positions, drawers, time and moves, shared by the board canvas
    /// and the drawer view. Every change from either one ends in OnPiecesChanged.
    /// </summary>
    readonly PuzzleSession _session;
    /// <summary>
    /// Shared by the board and the drawer view, and disposed with this form.
    /// </summary>
    readonly PieceImageCache _images;

    readonly Panel _boardArea;
    readonly BoardHost _boardHost;
    readonly BoardCanvas _board;
    readonly DrawerView _drawerView;
    readonly DrawerSlide _drawer;
    readonly DrawerTabs _tabs;
    /// <summary>
    /// Started by Recover after loose pieces are ringed. It is given the board's ClearHighlight as
    /// its action in the constructor.
    /// </summary>
    readonly NextClickWatcher _recoverWatcher;

    readonly ToolStripButton _pictureButton;
    readonly ToolStripLabel _zoomLabel;
    readonly ToolStripStatusLabel _completeLabel;
    readonly ToolStripStatusLabel _joinedLabel;
    readonly ToolStripStatusLabel _storedLabel;
    readonly ToolStripStatusLabel _timeLabel;
    readonly ToolStripStatusLabel _messageLabel;
    readonly System.Windows.Forms.Timer _clock;

    /// <summary>
    /// Null when the image file could not be read. The picture button is then disabled, the board
    /// uses the standard colour, and ShowPicture does nothing.
    /// </summary>
    Image? _picture;
    /// <summary>
    /// Non-null exactly while the picture window exists. Its FormClosed handler resets it, which is
    /// why F6 and the button toggle on whether it is null.
    /// </summary>
    PictureForm? _pictureForm;
    /// <summary>
    /// Once true, clock ticks stop counting and CheckSolved does nothing. It is set for a puzzle
    /// loaded already solved and cleared only by Rescramble.
    /// </summary>
    bool _solvedAnnounced;
    /// <summary>
    /// True while the zoom follows the window size. Any explicit zoom clears it, and FitToWindow
    /// sets it. OnBoardAreaResized refits only while it is true.
    /// </summary>
    bool _fitted = true;
    /// <summary>
    /// Guards OnBoardAreaResized against running again from Resize events raised while it is still
    /// resizing, fitting and centring.
    /// </summary>
    bool _resizingBoard;
    /// <summary>
    /// True for a never-started, never-saved puzzle or right after Rescramble. While the session is
    /// also untouched, resizes size the board for the scramble and spread it again.
    /// </summary>
    bool _spreadScramble;

    public PuzzleForm(PuzzleLibrary library, PuzzleManifest manifest,
        JigsawOptions options, OptionsStore optionsStore, SoundEffects sounds)
    {
        _boardArea = new Panel();
        _boardHost = new BoardHost();
        _tabs = new DrawerTabs();
        _pictureButton = new ToolStripButton("&Picture");
        _zoomLabel = new ToolStripLabel();
        _completeLabel = new ToolStripStatusLabel();
        _joinedLabel = new ToolStripStatusLabel();
        _storedLabel = new ToolStripStatusLabel();
        _timeLabel = new ToolStripStatusLabel();
        _messageLabel = new ToolStripStatusLabel { Spring = true, TextAlign = ContentAlignment.MiddleLeft };
        // One tick a second, and each counted tick adds one second of play.
        _clock = new System.Windows.Forms.Timer { Interval = 1000 };

        _library = library;
        _options = options;
        _optionsStore = optionsStore;
        _sounds = sounds;
        Manifest = manifest;
        _session = new PuzzleSession(manifest, library.LoadState(manifest));
        _images = new PieceImageCache(library, manifest);
        _board = new BoardCanvas(_session, _images);
        _drawerView = new DrawerView(_session, _images);
        _drawer = new DrawerSlide(_drawerView) { Width = options.DrawerWidth };
        // The board's ClearHighlight is handed over as the action the watcher runs.
        _recoverWatcher = new NextClickWatcher(this, _board.ClearHighlight);
        // A puzzle that is already solved when loaded counts as announced, so it never
        // congratulates again and its clock never counts.
        _solvedAnnounced = _session.IsSolved;
        // Only a status of NotStarted with no save time qualifies. A puzzle saved even once keeps
        // its stored layout on resize.
        _spreadScramble = manifest.Status == PuzzleStatus.NotStarted && manifest.LastSavedUtc is null;

        // Order matters here: CreateToolStrip, inside BuildLayout, enables the picture button from
        // _picture, and ApplyBoardColor picks its colour from it. The picture must be loaded
        // before both.
        LoadPicture();
        BuildLayout();
        ApplyBoardColor();

        _board.PieceDragging += OnPieceDragging;
        _board.PieceDropping += OnPieceDropping;
        _board.PiecesJoined += (_, _) => PlaySnap();
        _board.PiecesChanged += (_, _) => OnPiecesChanged();
        // A positive wheel direction zooms in by one step, and anything else zooms out by one
        // step.
        _board.ZoomRequested += (_, direction) => ZoomBy(direction > 0 ? ZoomStep : 1f / ZoomStep);
        _board.SelectionChanged += (_, _) => ShowSelection(_board.SelectionCount, "on the board");
        _boardHost.Resize += (_, _) => OnBoardAreaResized();
        // The drawer is placed by hand over the board area rather than docked, so it is re-placed
        // whenever that area changes size.
        _boardArea.Resize += (_, _) => _drawer.Place(_boardArea.ClientRectangle);

        _drawerView.PiecesChanged += (_, _) => OnPiecesChanged();
        _drawerView.PiecesActivated += OnDrawerPiecesActivated;
        _drawerView.GridRequested += (_, _) => LayOutDrawerInGrid();
        _drawerView.SelectionChanged += (_, _) => ShowSelection(_drawerView.SelectionCount, "in the drawer");
        _drawer.CloseRequested += (_, _) => OpenDrawer(-1);
        _drawer.WidthChosen += (_, _) => OnDrawerWidthChosen();
        // Clicking the tab of the drawer that is already open closes it; any other tab opens its
        // drawer.
        _tabs.TabClicked += (_, drawer) => OpenDrawer(drawer == _tabs.OpenDrawer ? -1 : drawer);
        _tabs.PiecesDropped += (_, drop) => MoveToDrawer(drop.indexes, drop.drawer);

        _clock.Tick += OnClockTick;
        // Fills every status label before the window is first shown.
        UpdateStatus();
    }

    public event EventHandler? PuzzleSaved;

    public PuzzleManifest Manifest { get; }

    // ---- form plumbing -----------------------------------------------------

    protected override void OnShown(EventArgs e)
    {
        base.OnShown(e);
        // Sizes are only real once the window is shown. The drawer is placed and the board resized
        // first, because FitToWindow reads the board size that OnBoardAreaResized may change.
        _drawer.Place(_boardArea.ClientRectangle);
        OnBoardAreaResized();
        FitToWindow();
        // The clock runs from here on, but OnClockTick skips ticks while this window is not
        // active.
        _clock.Start();
        if (_options.ShowPicture)
        {
            ShowPicture(true);
        }
        ShowMessage("Drag pieces to move them; drag a box to select several. Right-click turns a piece. Click a drawer tab on the right to open it.");
    }

    protected override void OnResize(EventArgs e)
    {
        // This window has no taskbar button of its own: minimising it
        // minimises the library that owns it instead, and the puzzle window
        // itself stays maximised.
        if (WindowState == FormWindowState.Minimized && Owner is not null)
        {
            WindowState = FormWindowState.Maximized;
            Owner.WindowState = FormWindowState.Minimized;
            // The return skips base.OnResize for the minimised state that was just undone.
            return;
        }

        base.OnResize(e);
    }

    protected override void OnFormClosing(FormClosingEventArgs e)
    {
        // The base runs first, so a cancel set by another handler is respected. Nothing is asked
        // when the close is already cancelled or nothing is unsaved.
        base.OnFormClosing(e);
        if (e.Cancel || !_session.IsDirty)
        {
            return;
        }

        DialogResult answer = MessageBox.Show(this,
            $"Save your progress on \"{Manifest.Name}\"?",
            UiHelpers.ProductName, MessageBoxButtons.YesNoCancel, MessageBoxIcon.Question);
        // Cancel keeps the window open, and No closes it without saving. Yes saves, and a failed
        // save, already reported by Save, also keeps the window open.
        if (answer == DialogResult.Cancel)
        {
            e.Cancel = true;
            return;
        }

        if (answer == DialogResult.Yes && !Save())
        {
            e.Cancel = true;
        }
    }

    protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
    {
        // The switch matches the whole key value, modifiers included, so Ctrl+S and Ctrl+Shift+S
        // are distinct cases. Save returns bool, so it is wrapped in a lambda to fit Action.
        Action? command = keyData switch
        {
            Keys.Control | Keys.S => () => Save(),
            Keys.Control | Keys.Shift | Keys.S => SaveAndExit,
            Keys.Control | Keys.R => Rescramble,
            Keys.Control | Keys.B => Recover,
            Keys.Control | Keys.Oemplus or Keys.Control | Keys.Add => ZoomIn,
            Keys.Control | Keys.OemMinus or Keys.Control | Keys.Subtract => ZoomOut,
            Keys.Control | Keys.D0 or Keys.Control | Keys.NumPad0 => FitToWindow,
            Keys.F6 => () => ShowPicture(_pictureForm is null),
            Keys.Control | Keys.A => SelectAll,
            Keys.Escape => OnEscape,
            _ => null
        };
        // Keys with no command go on to the base processing unchanged.
        if (command is null)
        {
            return base.ProcessCmdKey(ref msg, keyData);
        }

        command();
        // Returning true marks the key as handled, so the focused control does not also act on it.
        return true;
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            // The watcher is stopped before anything else is disposed. The picture window is
            // disposed before the picture it was given.
            _recoverWatcher.Stop();
            _clock.Dispose();
            _pictureForm?.Dispose();
            _picture?.Dispose();
            _images.Dispose();
        }

        base.Dispose(disposing);

        if (disposing)
        {
            // This font was created for the status strip and is owned by this form. It goes after
            // the strip, whose labels Mono still measures with it while taking them down.
            _completeLabel.Font.Dispose();
        }
    }

    // ---- layout ------------------------------------------------------------

    void BuildLayout()
    {
        Text = Manifest.Name;
        UiHelpers.ApplyIcon(this);
        // This size applies only when the window is restored, since it opens maximised.
        Size = new Size(1280, 860);
        MinimumSize = new Size(800, 560);
        StartPosition = FormStartPosition.WindowsDefaultLocation;
        WindowState = FormWindowState.Maximized;
        // OnResize depends on this: with no taskbar button, minimising is passed on to the owner
        // instead.
        ShowInTaskbar = false;

        _boardHost.Dock = DockStyle.Fill;
        _boardHost.Controls.Add(_board);
        _tabs.Dock = DockStyle.Right;

        _boardArea.Dock = DockStyle.Fill;
        _boardArea.Controls.Add(_boardHost);
        // The drawer has no dock style. Bringing it to the front makes it draw over the board host
        // instead of sitting beside it.
        _boardArea.Controls.Add(_drawer);
        _drawer.BringToFront();

        Controls.Add(_boardArea);
        // WinForms docks from the last added control backwards. The status and tool strips take
        // the bottom and top edges first, then the tabs take the right edge, and the board area
        // fills what is left.
        Controls.Add(_tabs);
        Controls.Add(CreateToolStrip());
        Controls.Add(CreateStatusStrip());
    }

    ToolStrip CreateToolStrip()
    {
        var saveButton = new ToolStripButton("&Save") { ToolTipText = "Save your progress (Ctrl+S)" };
        // "&&" shows a literal ampersand; a single & marks the following letter as the access key.
        var saveExitButton = new ToolStripButton("Save && E&xit") { ToolTipText = "Save your progress and go back to the puzzle library (Ctrl+Shift+S)" };
        var scrambleButton = new ToolStripButton("Re-scra&mble") { ToolTipText = "Break up every piece and scatter them again, starting the puzzle over (Ctrl+R)" };
        var recoverButton = new ToolStripButton("Re&cover") { ToolTipText = "Bring every loose piece to the front, out from under joined pieces (Ctrl+B)" };
        var zoomOutButton = new ToolStripButton("Zoom &Out") { ToolTipText = "Zoom out (Ctrl+Minus, Ctrl+wheel)" };
        var zoomInButton = new ToolStripButton("Zoom &In") { ToolTipText = "Zoom in (Ctrl+Plus, Ctrl+wheel)" };
        var fitButton = new ToolStripButton("&Fit") { ToolTipText = "Show the whole board (Ctrl+0)" };

        saveButton.Click += (_, _) => Save();
        saveExitButton.Click += (_, _) => SaveAndExit();
        scrambleButton.Click += (_, _) => Rescramble();
        recoverButton.Click += (_, _) => Recover();
        zoomOutButton.Click += (_, _) => ZoomOut();
        zoomInButton.Click += (_, _) => ZoomIn();
        fitButton.Click += (_, _) => FitToWindow();

        _pictureButton.ToolTipText = "Show or hide the finished picture in its own window (F6)";
        // With no picture there is nothing to show, so the button stays disabled.
        _pictureButton.Enabled = _picture is not null;
        _pictureButton.Click += (_, _) => ShowPicture(_pictureForm is null);

        var strip = new ToolStrip { GripStyle = ToolStripGripStyle.Hidden };
        strip.Items.AddRange(new ToolStripItem[]
        {
            saveButton, saveExitButton,
            new ToolStripSeparator(),
            scrambleButton, recoverButton,
            new ToolStripSeparator(),
            zoomOutButton, zoomInButton, fitButton, _zoomLabel,
            new ToolStripSeparator(),
            _pictureButton
        });
        return strip;
    }

    StatusStrip CreateStatusStrip()
    {
        var strip = new StatusStrip();
        _completeLabel.BorderSides = ToolStripStatusLabelBorderSides.Right;
        // A new bold font that this form owns and disposes after the strip in Dispose.
        _completeLabel.Font = new Font(strip.Font, FontStyle.Bold);
        _joinedLabel.BorderSides = ToolStripStatusLabelBorderSides.Right;
        _storedLabel.BorderSides = ToolStripStatusLabelBorderSides.Right;
        _timeLabel.BorderSides = ToolStripStatusLabelBorderSides.Right;

        strip.Items.AddRange(new ToolStripItem[]
        {
            _completeLabel, _joinedLabel, _storedLabel, _timeLabel, _messageLabel
        });
        return strip;
    }

    void LoadPicture()
    {
        try
        {
            // Loads a 32-bit ARGB copy of the puzzle's image. Only failures that IsFileFailure
            // accepts are caught, and the puzzle is then played without a picture; any other
            // exception propagates.
            _picture = ImageLoader.LoadCopy(_library.GetImagePath(Manifest.Id),
                System.Drawing.Imaging.PixelFormat.Format32bppArgb);
        }
        catch (Exception ex) when (UiHelpers.IsFileFailure(ex))
        {
            Trace.TraceWarning($"Picture of puzzle {Manifest.Id} not shown: {ex.Message}");
        }
    }

    void ApplyBoardColor()
    {
        Color color = _picture is null ? BoardColorPicker.StandardColor : BoardColorPicker.Pick(_picture);
        _board.BackColor = color;
        // The margin around the board gets a darker shade of the same colour, so the board's edge
        // stands out.
        _boardHost.BackColor = BoardColorPicker.Darken(color, 0.75);
    }

    void SaveLayout()
    {
        try
        {
            // A failed options write only leaves a trace warning, and play goes on.
            _optionsStore.Save(_options);
        }
        catch (Exception ex) when (UiHelpers.IsFileFailure(ex))
        {
            Trace.TraceWarning($"Window layout not saved: {ex.Message}");
        }
    }

    // ---- saving and the puzzle's lifecycle ---------------------------------

    /// <summary>
    /// Writes both the manifest and the session. Losing progress silently is
    /// the one thing this program must never do.
    /// </summary>
    bool Save()
    {
        try
        {
            bool solved = _session.IsSolved;
            // The status follows the solved state at the moment of saving. SolvedUtc is set at the
            // first solved save, kept on later solved saves, and cleared whenever the puzzle is no
            // longer solved, for example after a re-scramble.
            Manifest.Status = solved ? PuzzleStatus.Solved : PuzzleStatus.InProgress;
            Manifest.LastSavedUtc = DateTime.UtcNow;
            if (solved && Manifest.SolvedUtc is null)
            {
                Manifest.SolvedUtc = DateTime.UtcNow;
            }
            if (!solved)
            {
                Manifest.SolvedUtc = null;
            }

            // State is written before the manifest. MarkSaved runs only after both writes succeed,
            // so a failure leaves the session dirty and the close prompt still asks.
            _library.SaveState(Manifest.Id, _session.ToState());
            _library.SaveManifest(Manifest);
            _session.MarkSaved();
            UpdateStatus();
            ShowMessage($"Saved at {DateTime.Now:t}.");
            // Raised only after both files are written.
            PuzzleSaved?.Invoke(this, EventArgs.Empty);
            return true;
        }
        catch (Exception ex) when (UiHelpers.IsFileFailure(ex))
        {
            // A file failure becomes an error dialog and a false result. SaveAndExit,
            // OnFormClosing and CheckSolved all keep the window open on false.
            UiHelpers.ShowError(this, "Your progress could not be saved.\n\n" + ex.Message);
            return false;
        }
    }

    void SaveAndExit()
    {
        if (Save())
        {
            Close();
        }
    }

    void Rescramble()
    {
        string question = $"Re-scramble \"{Manifest.Name}\"? Every piece comes apart and is scattered again, " +
                          "the drawers are emptied, and the time and moves start over.";
        if (!UiHelpers.Confirm(this, question))
        {
            return;
        }

        (double width, double height) = GetScrambleBoard();
        // The scramble is made for the board that would be in view at the scramble zoom.
        PuzzleState state = Scrambler.Scramble(Manifest, _options.RotatePieces, new Random(), width, height);
        _session.Restart(state);
        // Passes the same size and the current window shape, with coverPieces true.
        _session.ResizeBoard(width, height, coverPieces: true, shape: GetWindowShape());
        // Marks the board as a fresh scramble, so resizes keep spreading it until a piece is
        // touched.
        _spreadScramble = true;
        // Records in the manifest whether this scramble uses rotation.
        Manifest.RotationEnabled = _options.RotatePieces;
        _solvedAnnounced = false;

        OpenDrawer(-1);
        _board.ClearSelection();
        _board.RefreshSize();
        _clock.Start();
        FitToWindow();
        OnPiecesChanged();
        // Reports the zoom that FitToWindow just reached, as a whole percentage.
        ShowMessage($"Pieces re-scrambled at {_board.Zoom * 100f:0}% of the picture's size. Save to keep the new start.");
    }

    void Recover()
    {
        // The loose pieces are listed before they are raised, so the same pieces are ringed. The
        // watcher is only started when there is something to clear.
        IReadOnlyList<PieceState> loose = _session.GetLoosePieces();
        _session.BringLoosePiecesToFront();
        _board.Highlight(loose);
        if (loose.Count > 0)
        {
            _recoverWatcher.Start();
        }
        ShowMessage(loose.Count == 0
            ? "There are no loose pieces on the board."
            : $"{UiHelpers.CountOf(loose.Count, "loose piece")} brought to the front, ringed in red until your next click.");
    }

    void PlaySnap()
    {
        if (_options.PlaySounds)
        {
            _sounds.PlaySnap();
        }
    }

    // ---- reflecting the session in the display -----------------------------

    void OnPiecesChanged()
    {
        // The single refresh path after any change made on the board or in a drawer: drawer
        // contents, status labels and counts, then the solved check.
        _drawerView.RefreshPieces();
        UpdateStatus();
        CheckSolved();
    }

    /// <summary>
    /// Ctrl+A selects the pieces in the open drawer, and on the board
    /// otherwise.
    /// </summary>
    void SelectAll()
    {
        // The open drawer takes Ctrl+A only when its view has focus; otherwise it selects on the
        // board.
        if (_drawerView.Focused && _drawer.IsOpen)
        {
            _drawerView.SelectAll();
        }
        else
        {
            _board.SelectAll();
        }
    }

    /// <summary>
    /// Escape lets go of the selection first, closes the drawer second.
    /// </summary>
    void OnEscape()
    {
        // Checked before clearing. With 3 pieces selected, the first Esc lets them go, and a
        // second Esc closes an open drawer.
        bool hadSelection = _board.SelectionCount > 0 || _drawerView.SelectionCount > 0;
        _board.ClearSelection();
        _drawerView.ClearSelection();
        if (!hadSelection && _drawer.IsOpen)
        {
            OpenDrawer(-1);
        }
    }

    void ShowSelection(int count, string where)
    {
        // A count of zero leaves the current message as it is.
        if (count > 0)
        {
            ShowMessage($"{count} selected {where}. Drag one to move them all; Esc to let go.");
        }
    }

    void OnClockTick(object? sender, EventArgs e)
    {
        // Time spent with the window behind something else is not time spent
        // solving the puzzle.
        if (ActiveForm != this || _solvedAnnounced)
        {
            return;
        }
        _session.ElapsedSeconds++;
        // Updates only the time label, rather than running the full UpdateStatus every second.
        _timeLabel.Text = "Time " + UiHelpers.FormatTime(_session.ElapsedSeconds);
    }

    void CheckSolved()
    {
        if (_solvedAnnounced || !_session.IsSolved)
        {
            return;
        }

        // The flag is set before FitToWindow, Save and the dialog, so events raised meanwhile
        // cannot announce twice. It stays set even if the save fails, so the prompt is not
        // repeated.
        _solvedAnnounced = true;
        _clock.Stop();
        OpenDrawer(-1);
        FitToWindow();
        if (!Save())
        {
            return;
        }

        string message = $"Congratulations! \"{Manifest.Name}\" is solved in " +
                         $"{UiHelpers.FormatTime(_session.ElapsedSeconds)} with {_session.MoveCount} moves.\n\n" +
                         "Go back to the puzzle library now?";
        if (MessageBox.Show(this, message, UiHelpers.ProductName,
                MessageBoxButtons.YesNo, MessageBoxIcon.Information) == DialogResult.Yes)
        {
            // CheckSolved runs inside board and drawer event handlers. BeginInvoke holds off Close
            // until the current handler has returned.
            BeginInvoke(Close);
        }
    }

    void UpdateStatus()
    {
        // A leading "* " marks unsaved changes in the title.
        Text = (_session.IsDirty ? "* " : string.Empty) + Manifest.Name + " — " + UiHelpers.ProductName;
        // Shown with two decimals, for example "Percentage Complete 37.50%".
        _completeLabel.Text = $"Percentage Complete {_session.PercentComplete:0.00}%";
        _joinedLabel.Text = $"Largest group {_session.LargestGroupSize} of {Manifest.PieceCount}";
        _storedLabel.Text = $"In drawers {_session.StoredCount}";
        _timeLabel.Text = "Time " + UiHelpers.FormatTime(_session.ElapsedSeconds);
        UpdateDrawerCounts();
    }

    void ShowMessage(string message)
    {
        _messageLabel.Text = message;
    }

    // ---- drawers -----------------------------------------------------------

    /// <summary>
    /// Slides a drawer out over the right edge of the board, or slides the
    /// open one away. Only one is out at a time.
    /// </summary>
    void OpenDrawer(int drawer)
    {
        // Any negative number closes the open drawer.
        if (drawer < 0)
        {
            _tabs.OpenDrawer = -1;
            _drawer.SlideOut();
            UpdateStatus();
            return;
        }

        if (_drawerView.Drawer != drawer)
        {
            _drawerView.Drawer = drawer;
        }
        // Tab and counts are updated before the slide, so the title already fits the drawer coming
        // out.
        _tabs.OpenDrawer = drawer;
        UpdateStatus();
        _drawer.SlideIn();
    }

    void OnDrawerWidthChosen()
    {
        // The saved width is kept between 200 and 900. A dragged width of 1000 is stored as 900,
        // and 150 is stored as 200.
        _options.DrawerWidth = Math.Clamp(_drawer.Width, 200, 900);
        SaveLayout();
    }

    void UpdateDrawerCounts()
    {
        // Every tab gets its own piece count.
        for (int drawer = 0; drawer < PieceState.DrawerCount; drawer++)
        {
            _tabs.SetCount(drawer, _session.GetDrawerPieces(drawer).Count);
        }

        // When no drawer is shown, the drawer's Drawer value can be negative, so the title falls
        // back to drawer 0.
        int current = Math.Max(0, _drawerView.Drawer);
        _drawer.SetText(DrawerStyle.GetTitle(current, _session.GetDrawerPieces(current).Count),
            "Drag pieces to the board, or double-click to bring them out. " +
            "Ctrl+click or Shift+click selects several; right-click turns one.");
    }

    // ---- drops between the board and the drawers ---------------------------

    void OnPieceDragging(object? sender, PieceDragEventArgs e)
    {
        // Lights the tab or the open drawer under the pointer; -1 clears both.
        HighlightDrawer(FindDrawerAt(e.ScreenLocation));
    }

    void OnPieceDropping(object? sender, PieceDragEventArgs e)
    {
        // The target is found before the highlight is cleared.
        int drawer = FindDrawerAt(e.ScreenLocation);
        HighlightDrawer(-1);
        if (drawer < 0)
        {
            return; // not over a drawer
        }

        // Only loose pieces fit in a drawer; one joined to others stays on the
        // board so nothing is ever torn apart by accident.
        IReadOnlyList<PieceState> stored = _session.PutInDrawer(e.Pieces, drawer);
        // Pieces still on the board after PutInDrawer were not stored. For example, if 5 are
        // dropped and 2 are joined, 3 go in and the 2 are dropped back as groups, with a snap if
        // that joins something.
        List<PieceState> onBoard = e.Pieces.Where(piece => piece.IsOnBoard).ToList();
        // Set even when nothing was stored, since the drop landed on a drawer.
        e.Handled = true;
        if (onBoard.Count > 0 && _session.DropGroups(onBoard))
        {
            PlaySnap();
        }
        ShowMessage(DescribeStored(stored.Count, onBoard.Count, drawer));
    }

    static string DescribeStored(int stored, int left, int drawer)
    {
        // Drawers are numbered from 1 for the user. For example, stored 0, left 2 and drawer 1
        // give "Nothing stored in drawer 2. 2 joined pieces stay on the board; only loose pieces
        // fit."
        string where = stored == 0
            ? $"Nothing stored in drawer {drawer + 1}."
            : $"{UiHelpers.CountOf(stored, "piece")} stored in drawer {drawer + 1}.";
        return left == 0 ? where : $"{where} {left} joined pieces stay on the board; only loose pieces fit.";
    }

    void OnDrawerPiecesActivated(object? sender, IReadOnlyList<PieceState> pieces)
    {
        // Pieces come out around the middle of the part of the board on screen. Only those that
        // reached the board are then selected there.
        PointF centre = GetViewCentre();
        if (_session.TakeFromDrawer(pieces, centre.X, centre.Y))
        {
            PlaySnap();
        }
        _board.Select(pieces.Where(piece => piece.IsOnBoard));
        OnPiecesChanged();
    }

    /// <summary>
    /// Spreads the whole drawer back over the board as a grid of loose pieces,
    /// laid out in the part of the board that is on screen.
    /// </summary>
    void LayOutDrawerInGrid()
    {
        int drawer = _drawerView.Drawer;
        if (drawer < 0)
        {
            return;
        }

        // ToList keeps the same pieces for the selection and the message after they leave the
        // drawer.
        var pieces = _session.GetDrawerPieces(drawer).ToList();
        if (pieces.Count == 0)
        {
            return;
        }

        // Board coordinates of what is visible, so the grid lands where the user is looking.
        RectangleF area = GetVisibleBoardArea();
        _session.LayOutFromDrawer(pieces, area.X, area.Y, area.Width, area.Height);
        OpenDrawer(-1);
        _board.Select(pieces.Where(piece => piece.IsOnBoard));
        OnPiecesChanged();
        ShowMessage($"{UiHelpers.CountOf(pieces.Count, "piece")} laid out in a grid from drawer {drawer + 1}.");
    }

    void MoveToDrawer(int[] indexes, int drawer)
    {
        if (indexes.Length == 0)
        {
            return;
        }
        // Indexes are turned into pieces. The reported count is what PutInDrawer actually stored,
        // which can be fewer than were dropped.
        IReadOnlyList<PieceState> stored = _session.PutInDrawer(indexes.Select(_session.GetPiece), drawer);
        ShowMessage($"{UiHelpers.CountOf(stored.Count, "piece")} moved to drawer {drawer + 1}.");
        OnPiecesChanged();
    }

    /// <summary>
    /// The drawer under a point on screen: the one whose tab is there, or
    /// the open drawer when the point is over it.
    /// </summary>
    int FindDrawerAt(Point screenLocation)
    {
        // A tab under the point wins over the open drawer.
        int tab = _tabs.DrawerAt(screenLocation);
        if (tab >= 0)
        {
            return tab;
        }

        bool overDrawer = _drawer.IsOpen && _drawer.RectangleToScreen(_drawer.ClientRectangle).Contains(screenLocation);
        return overDrawer ? _drawerView.Drawer : -1;
    }

    void HighlightDrawer(int drawer)
    {
        _tabs.DropTarget = drawer;
        // The drawer view lights up only when the target is the very drawer it is showing.
        _drawerView.IsDropTarget = drawer >= 0 && _drawer.IsOpen && drawer == _drawerView.Drawer;
    }

    // ---- the picture, in its own window ------------------------------------

    void ShowPicture(bool show)
    {
        if (_picture is null)
        {
            return;
        }
        // The button state is set before the picture window opens or closes.
        _pictureButton.Checked = show;

        if (!show)
        {
            // Closing runs OnPictureClosing, which records that the picture is hidden.
            _pictureForm?.Close();
            return;
        }

        // An existing window is only brought forward.
        if (_pictureForm is not null)
        {
            _pictureForm.Activate();
            return;
        }

        var form = new PictureForm(_picture, Manifest.Name + " — picture");
        form.Bounds = GetPictureBounds(form);
        // ResizeEnd also fires after a move, so both position and size are kept.
        form.ResizeEnd += (_, _) => KeepPictureBounds(form);
        form.FormClosing += (_, e) => OnPictureClosing(e);
        form.FormClosed += (_, _) => _pictureForm = null;
        _pictureForm = form;
        // Showing with this form as owner keeps the picture above it and closes it with it, with
        // the FormOwnerClosing reason.
        form.Show(this);

        _options.ShowPicture = true;
        SaveLayout();
    }

    Rectangle GetPictureBounds(PictureForm form)
    {
        WindowBounds? saved = _options.PictureBounds;
        if (saved is not null)
        {
            var bounds = new Rectangle(saved.X, saved.Y, saved.Width, saved.Height);

            // It may have been closed on a monitor that is no longer there.
            bool visible = Screen.AllScreens.Any(screen => screen.WorkingArea.IntersectsWith(bounds));
            // A saved position is used only if it overlaps some screen's working area and has a
            // positive size.
            if (visible && bounds.Width > 0 && bounds.Height > 0)
            {
                return bounds;
            }
        }

        Rectangle board = _boardArea.RectangleToScreen(_boardArea.ClientRectangle);
        // By default the picture fits within two fifths of the board area; a 1500 by 900 area
        // gives a 600 by 360 box. It sits at the top right with a 12-unit gap scaled for the
        // display's DPI.
        Size size = form.FitPicture(new Size(board.Width * 2 / 5, board.Height * 2 / 5));
        int gap = this.LogicalToDeviceUnits(12);
        return new Rectangle(board.Right - size.Width - gap, board.Top + gap, size.Width, size.Height);
    }

    void KeepPictureBounds(PictureForm form)
    {
        Rectangle bounds = form.Bounds;
        _options.PictureBounds = new WindowBounds { X = bounds.X, Y = bounds.Y, Width = bounds.Width, Height = bounds.Height };
        SaveLayout();
    }

    void OnPictureClosing(FormClosingEventArgs e)
    {
        // Closing with its owner is shutting the whole thing down, which is
        // not a decision about whether to see the picture.
        if (e.CloseReason == CloseReason.FormOwnerClosing)
        {
            return;
        }
        // The button and the saved option now say the picture is hidden.
        _pictureButton.Checked = false;
        _options.ShowPicture = false;
        SaveLayout();
    }

    // ---- zoom --------------------------------------------------------------

    void ZoomIn()
    {
        ZoomBy(ZoomStep);
    }

    void ZoomOut()
    {
        ZoomBy(1f / ZoomStep);
    }

    void ZoomBy(float factor)
    {
        // An explicit zoom stops the zoom from following the window.
        _fitted = false;
        SetZoom(_board.Zoom * factor);
    }

    /// <summary>
    /// Shows the whole board, as large as it will go.
    /// </summary>
    void FitToWindow()
    {
        Size client = _boardHost.ClientSize;
        // Before layout the client size can be zero, and a fit would then divide into nothing
        // useful.
        if (client.Width <= 0 || client.Height <= 0)
        {
            return;
        }

        // The smaller ratio makes both sides fit. A 2000 by 1200 board in a 1600 by 900 client
        // gives min(0.8, 0.75) = 0.75, which becomes 0.74925. SetZoom still clamps this into the
        // 10% to 250% range.
        float fit = (float)Math.Min(client.Width / _session.BoardWidth,
            client.Height / _session.BoardHeight);
        SetZoom(fit * 0.999f);
        _fitted = true;
    }

    /// <summary>
    /// Changes how large the picture is drawn, keeping the point the user is
    /// looking at still under the middle of the window.
    /// </summary>
    void SetZoom(float zoom)
    {
        // The centre is read at the old zoom, before anything changes.
        PointF centre = GetViewCentre();
        float newZoom = Math.Clamp(zoom, MinimumZoom, MaximumZoom);

        // The board is centred for its new size both before and after it is
        // scrolled.
        Size client = _boardHost.ClientSize;
        _board.Zoom = newZoom;
        _boardHost.CentreBoard();
        // Scrolls so that the old centre sits mid-window. Centre (1000, 600) at zoom 1.5 in a 1600
        // by 900 client gives a scroll position of (700, 450).
        _boardHost.AutoScrollPosition = new Point(
            (int)(centre.X * newZoom - client.Width / 2f),
            (int)(centre.Y * newZoom - client.Height / 2f));
        _boardHost.CentreBoard();

        _zoomLabel.Text = $"{newZoom * 100f:0}%";
    }

    /// <summary>What is in the middle of the part of the board on screen.</summary>
    PointF GetViewCentre()
    {
        Size client = _boardHost.ClientSize;
        PointF middle = ToBoard(new Point(client.Width / 2, client.Height / 2));
        // Clamped into the board, so a view wider than the board still yields a point on it.
        return new PointF(
            (float)Math.Clamp(middle.X, 0, _session.BoardWidth),
            (float)Math.Clamp(middle.Y, 0, _session.BoardHeight));
    }

    /// <summary>
    /// The part of the board currently on screen, in board coordinates.
    /// </summary>
    RectangleF GetVisibleBoardArea()
    {
        Size client = _boardHost.ClientSize;
        PointF topLeft = ToBoard(Point.Empty);
        PointF bottomRight = ToBoard(new Point(client.Width, client.Height));

        return RectangleF.FromLTRB(topLeft.X, topLeft.Y, bottomRight.X, bottomRight.Y);
    }

    PointF ToBoard(Point viewPoint)
    {
        // Goes through screen coordinates because the board sits inside the host at an offset set
        // by scrolling and centring.
        Point screen = _boardHost.PointToScreen(viewPoint);
        return _board.ToBoard(_board.PointToClient(screen));
    }

    /// <summary>
    /// The width to height ratio of the window the puzzle is being played in.
    /// </summary>
    double GetWindowShape()
    {
        // Uses the host's full size, and falls back to a square ratio of 1 when it has no size
        // yet.
        Size client = _boardHost.Size;
        return client.Width > 0 && client.Height > 0
            ? client.Width / (double)client.Height
            : 1d;
    }

    /// <summary>
    /// The board for the window's current shape: the puzzle's own sizes,
    /// widened or heightened to the window's ratio.
    /// </summary>
    (double width, double height) GetWindowShapedBoard()
    {
        double shape = GetWindowShape();
        // Only one side grows to reach the window's ratio. A 1000 by 800 board at shape 1.6 gives
        // max(1000, 1280) by max(800, 625), which is 1280 by 800.
        return (
            Math.Max(Manifest.BoardWidth, Manifest.BoardHeight * shape),
            Math.Max(Manifest.BoardHeight, Manifest.BoardWidth / shape));
    }

    /// <summary>
    /// The size of board a scramble is made for: the area in view at the zoom
    /// the scramble will be shown at.
    /// </summary>
    (double width, double height) GetScrambleBoard()
    {
        Size client = _boardHost.Size;
        if (client.Width <= 0 || client.Height <= 0)
        {
            return GetWindowShapedBoard();
        }

        double zoom = Scrambler.GetScrambleZoom(Manifest, client.Width, client.Height);
        // The visible area at the scramble zoom, in board units. A 1600 by 900 host at zoom 0.5
        // gives a 3200 by 1800 board.
        return (client.Width / zoom, client.Height / zoom);
    }

    void OnBoardAreaResized()
    {
        Size client = _boardHost.Size;
        if (_resizingBoard || client.Width <= 0 || client.Height <= 0)
        {
            return;
        }

        // Cleared in finally, so an exception cannot leave later resizes ignored.
        _resizingBoard = true;
        try
        {
            // A fresh scramble that nobody has touched yet is sized for the
            // scramble; any other board for the window's shape.
            bool spread = _spreadScramble && _session.IsUntouched;
            (double width, double height) = spread ? GetScrambleBoard() : GetWindowShapedBoard();
            if (spread)
            {
                // A fresh scramble is always shown whole, so the zoom follows the window again.
                _fitted = true;
            }
            // The board only grows to cover the pieces when it is not a fresh scramble; the
            // scramble is spread over it by its own call below.
            if (_session.ResizeBoard(width, height, coverPieces: !spread, shape: GetWindowShape()))
            {
                _board.RefreshSize();
            }
            if (spread && _session.SpreadUntouchedScramble())
            {
                _board.Invalidate();
            }
            // A fitted board is refitted; otherwise the current zoom is kept and the board is only
            // centred.
            if (_fitted)
            {
                FitToWindow();
            }
            if (!_fitted)
            {
                _boardHost.CentreBoard();
            }
        }
        finally
        {
            _resizingBoard = false;
        }
    }
}
