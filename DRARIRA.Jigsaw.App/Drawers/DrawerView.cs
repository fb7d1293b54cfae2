/*
 * Paints the pieces of the drawer chosen by Drawer in a wrapped grid of equal cells and turns
 * mouse input into a multi-selection, a drag out of the drawer, a context menu and activation.
 * CurrentPieces is read again from the session for every paint, hit test and selection step, so
 * grid position i always shows list entry i, and HitTest undoes the same arithmetic DrawPieces
 * uses. RefreshPieces must run whenever the drawer's contents or the width change, because it
 * recomputes the scroll height and drops selected pieces that have left. A drag starts only once
 * the pointer leaves the system drag box, and the view refreshes and raises PiecesChanged after
 * DoDragDrop returns.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing.Drawing2D;
using System.Linq;
using DRARIRA.Jigsaw.Core.Engine;
using DRARIRA.Jigsaw.Core.Model;
using DRARIRA.Jigsaw.App.Board;

namespace DRARIRA.Jigsaw.App.Drawers;

/// <summary>
/// Shows the loose pieces stored in one drawer. The pieces are laid out in an even grid of cells, each
/// shown turned to its remembered angle. Pieces can be selected, dragged back out of the drawer,
/// turned from their context menu, or activated with a double click.
/// </summary>
internal sealed class DrawerView : Panel
{
    /// <summary>
    /// Used twice per cell: Inflate by -CellPadding / 2 (-3) trims 3 pixels from each side, so an
    /// 80-pixel cell becomes 74, and the picture is then fitted into 74 - 6 = 68 pixels.
    /// </summary>
    const int CellPadding = 6;

    static readonly Color CellColor = Color.FromArgb(232, 226, 214);
    static readonly Color SelectedColor = Color.FromArgb(255, 222, 120);
    static readonly Color SelectedBorderColor = Color.FromArgb(205, 140, 0);
    static readonly Color DropColor = Color.FromArgb(230, 160, 30);

    readonly PuzzleSession _session;
    readonly PieceImageCache _images;

    /// <summary>
    /// Set only when the pressed piece is still selected after Select has run, and cleared when a
    /// drag starts or the button is released.
    /// </summary>
    PieceState? _pressedPiece;
    PieceState? _turningPiece;
    /// <summary>
    /// Start of a Shift range; plain and Ctrl clicks move it, Shift clicks leave it where it is.
    /// </summary>
    PieceState? _anchor;
    Point _pressLocation;
    /// <summary>
    /// True when a plain press lands on a piece inside a larger selection; the selection narrows to
    /// that piece on release unless a drag starts first.
    /// </summary>
    bool _narrowOnRelease;

    bool _isDropTarget;
    /// <summary>
    /// Drives the rotation shown while a turned piece animates; _turningPiece marks which cell
    /// DrawPieces draws through DrawTurning.
    /// </summary>
    readonly TurnAnimation _turn = new TurnAnimation();
    readonly HashSet<PieceState> _selection = new HashSet<PieceState>();

    // The drawer currently laid out. -1 means no drawer at all — every drawer in the case is closed.
    int _drawer = -1;

    public DrawerView(PuzzleSession session, PieceImageCache images)
    {
        _session = session;
        _images = images;

        SetStyle(
            ControlStyles.OptimizedDoubleBuffer |
            ControlStyles.AllPaintingInWmPaint |
            ControlStyles.Selectable |
            ControlStyles.ResizeRedraw |
            ControlStyles.UserPaint,
            true);
        AutoScroll = true;
        AccessibleName = "Drawer contents";
        BackColor = DrawerStyle.ContentsColor;
        BorderStyle = BorderStyle.FixedSingle;
    }

    /// <summary>Raised when pieces leave the drawer or one of them is turned.</summary>
    public event EventHandler? PiecesChanged;

    /// <summary>Raised when pieces are double-clicked.</summary>
    public event EventHandler<IReadOnlyList<PieceState>>? PiecesActivated;

    /// <summary>Raised when the user asks for all pieces to be moved to a grid on the board.</summary>
    public event EventHandler? GridRequested;

    /// <summary>Raised whenever the selection changes.</summary>
    public event EventHandler? SelectionChanged;

    /// <summary>The drawer this view currently shows, or <c>-1</c> when every drawer is closed.</summary>
    [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
    public int Drawer
    {
        get => _drawer;
        set
        {
            // Even setting the same value resets the selection, anchor and scroll, and
            // SelectionChanged is raised unconditionally.
            _drawer = value;
            _selection.Clear();
            _anchor = null;
            // Reset before RefreshPieces so a newly shown drawer starts at its top row.
            AutoScrollPosition = Point.Empty;
            RefreshPieces();
            SelectionChanged?.Invoke(this, EventArgs.Empty);
        }
    }

    /// <summary>Whether the drawer is highlighted as the pieces' target while a drag crosses it.</summary>
    [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
    public bool IsDropTarget
    {
        get => _isDropTarget;
        set
        {
            // Avoids a repaint when the highlight is already in the wanted state.
            if (_isDropTarget == value)
            {
                return;
            }
            _isDropTarget = value;
            Invalidate();
        }
    }

    /// <summary>The number of pieces in the drawer that are currently selected.</summary>
    public int SelectionCount => _selection.Count;

    /// <summary>A piece cell at the current scale.</summary>
    int CellSize => this.LogicalToDeviceUnits(80);

    /// <summary>The number of whole cells per row, based on the canvas width, never fewer than one.</summary>
    int ColumnCount => Math.Max(1, ClientSize.Width / CellSize);

    IReadOnlyList<PieceState> CurrentPieces =>
        _drawer >= 0 ? _session.GetDrawerPieces(_drawer) : Array.Empty<PieceState>();

    /// <summary>
    /// Recalculates the scroll range from the pieces and the canvas width, and redraws. Called after
    /// pieces are added or stored away, when a drawer opens, and when the tab is resized.
    /// </summary>
    public void RefreshPieces()
    {
        var pieces = CurrentPieces;
        // Ceiling division: 7 pieces over 3 columns gives (7 + 2) / 3 = 3 rows, and an empty
        // drawer gives 0 rows.
        var rows = (pieces.Count + ColumnCount - 1) / ColumnCount;

        // A selection should not outlive the pieces it points at.
        var before = _selection.Count;
        // Keeps only selected pieces still in the drawer, so SelectionChanged fires below only if
        // something was actually dropped.
        _selection.IntersectWith(pieces);

        // Width 0 means only vertical scrolling; the grid wraps to the width instead of extending
        // sideways.
        AutoScrollMinSize = new Size(0, rows * CellSize);
        Invalidate();
        if (_selection.Count != before)
        {
            SelectionChanged?.Invoke(this, EventArgs.Empty);
        }
    }

    /// <summary>Marks every piece in the drawer as selected.</summary>
    public void SelectAll()
    {
        // Raises SelectionChanged even if every piece was already selected.
        _selection.UnionWith(CurrentPieces);
        Invalidate();
        SelectionChanged?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>Clears the selection.</summary>
    public void ClearSelection()
    {
        if (_selection.Count == 0)
        {
            return;
        }
        _selection.Clear();
        Invalidate();
        SelectionChanged?.Invoke(this, EventArgs.Empty);
    }

    protected override void OnResize(EventArgs eventargs)
    {
        base.OnResize(eventargs);

        // Changing the canvas width changes how many cells fit per row, so re-wrap and re-extend.
        RefreshPieces();
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        base.OnPaint(e);
        var graphics = e.Graphics;
        var pieces = CurrentPieces;
        if (pieces.Count == 0)
        {
            // An empty list has two causes, told apart by _drawer: no drawer open, or an open
            // drawer with no pieces.
            var message = _drawer < 0
                ? "Every drawer is closed.\n\nClick a drawer button to open it."
                : "This drawer is empty.\n\nDrag loose pieces from the board onto it to store them.";
            TextRenderer.DrawText(
                graphics,
                message,
                Font,
                ClientRectangle,
                Color.FromArgb(70, 60, 50),
                TextFormatFlags.HorizontalCenter |
                TextFormatFlags.VerticalCenter |
                TextFormatFlags.WordBreak);
        }
        else
        {
            DrawPieces(graphics, pieces);
        }

        // Drawn after the contents so the highlight stays on top of the pieces.
        if (_isDropTarget)
        {
            using var pen = new Pen(DropColor, this.LogicalToDeviceUnits(3));
            graphics.DrawRectangle(pen, 1, 1, ClientSize.Width - 3, ClientSize.Height - 3);
        }
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            _turn.Dispose();
        }
        base.Dispose(disposing);
    }

    protected override void OnMouseDown(MouseEventArgs e)
    {
        base.OnMouseDown(e);
        Focus();
        _turn.Finish();

        var piece = HitTest(e.Location);
        if (piece == null)
        {
            // A left press on empty space clears the selection; other buttons there do nothing.
            if (e.Button == MouseButtons.Left)
            {
                ClearSelection();
            }
            return;
        }

        if (e.Button == MouseButtons.Right)
        {
            ShowPieceMenu(piece, e.Location);
            return;
        }
        if (e.Button != MouseButtons.Left)
        {
            return;
        }

        Select(piece, ModifierKeys);
        // A Ctrl press that just deselected the piece leaves nothing to drag.
        _pressedPiece = _selection.Contains(piece) ? piece : null;
        _pressLocation = e.Location;
    }

    protected override void OnMouseMove(MouseEventArgs e)
    {
        base.OnMouseMove(e);
        if (_pressedPiece == null || e.Button != MouseButtons.Left)
        {
            return;
        }

        var dragSize = SystemInformation.DragSize;
        // Drag box centred on the press point; small moves inside it are treated as part of the
        // click.
        var dragBox = new Rectangle(
            _pressLocation.X - dragSize.Width / 2,
            _pressLocation.Y - dragSize.Height / 2,
            dragSize.Width,
            dragSize.Height);
        if (dragBox.Contains(e.Location))
        {
            return;
        }

        // Filtering CurrentPieces keeps the dragged indexes in drawer order, not in the order they
        // were selected.
        var indexes = CurrentPieces.Where(_selection.Contains).Select(piece => piece.Index);
        // Cleared before DoDragDrop so the mouse-up that ends the drag does not also narrow the
        // selection.
        _pressedPiece = null;
        _narrowOnRelease = false;
        DoDragDrop(PieceDragData.Create(indexes), DragDropEffects.Move);
        // Runs once DoDragDrop returns, whatever its result, so pieces taken out leave the grid
        // and the selection.
        RefreshPieces();
        PiecesChanged?.Invoke(this, EventArgs.Empty);
    }

    protected override void OnMouseUp(MouseEventArgs e)
    {
        base.OnMouseUp(e);
        // Only a press that never became a drag narrows a group selection to the pressed piece.
        if (_narrowOnRelease && _pressedPiece != null)
        {
            SelectOnly(_pressedPiece);
        }
        _pressedPiece = null;
        _narrowOnRelease = false;
    }

    protected override void OnMouseDoubleClick(MouseEventArgs e)
    {
        base.OnMouseDoubleClick(e);
        var piece = e.Button == MouseButtons.Left ? HitTest(e.Location) : null;
        if (piece == null)
        {
            return;
        }

        // Double-clicking a selected piece activates the whole selection in drawer order; an
        // unselected piece is activated alone.
        IReadOnlyList<PieceState> activated = _selection.Contains(piece)
            ? CurrentPieces.Where(_selection.Contains).ToList()
            : new List<PieceState> { piece };
        PiecesActivated?.Invoke(this, activated);
    }

    void Select(PieceState piece, Keys modifiers)
    {
        var control = (modifiers & Keys.Control) == Keys.Control;
        var shift = (modifiers & Keys.Shift) == Keys.Shift;
        var pieces = CurrentPieces;

        // Shift needs an anchor still in this drawer, otherwise the click falls through to the
        // Ctrl or plain cases below.
        if (shift && _anchor != null && pieces.Contains(_anchor))
        {
            var from = IndexOf(pieces, _anchor);
            var to = IndexOf(pieces, piece);
            if (!control)
            {
                _selection.Clear();
            }
            // Anchor at index 5 and click at index 2 selects entries 2 to 5; without Ctrl they
            // replace the selection, with Ctrl they are added to it.
            for (var i = Math.Min(from, to); i <= Math.Max(from, to); i++)
            {
                _selection.Add(pieces[i]);
            }
        }
        else if (control)
        {
            // Ctrl toggles: Remove returns false when the piece was not selected, so it is added
            // instead.
            if (!_selection.Remove(piece))
            {
                _selection.Add(piece);
            }
            _anchor = piece;
        }
        else
        {
            // Pressing an already selected piece keeps the group for a drag; a plain click narrows to it.
            _narrowOnRelease = _selection.Contains(piece) && _selection.Count > 1;
            // A plain press on an already selected piece keeps the group so it can be dragged
            // together.
            if (!_selection.Contains(piece))
            {
                _selection.Clear();
            }
            _selection.Add(piece);
            _anchor = piece;
        }

        Invalidate();
        SelectionChanged?.Invoke(this, EventArgs.Empty);
    }

    void SelectOnly(PieceState piece)
    {
        _selection.Clear();
        _selection.Add(piece);
        Invalidate();
        SelectionChanged?.Invoke(this, EventArgs.Empty);
    }

    void ShowPieceMenu(PieceState piece, Point location)
    {
        // A new menu is built for every right click and tied to the piece that was clicked.
        var menu = new ContextMenuStrip();
        var turnItem = new ToolStripMenuItem("&Turn Piece");
        var gridItem = new ToolStripMenuItem("Move &All Pieces to a Grid on the Board");
        turnItem.Click += (_, _) => Turn(piece);
        gridItem.Click += (_, _) => GridRequested?.Invoke(this, EventArgs.Empty);
        menu.Items.AddRange(new ToolStripItem[]
        {
            turnItem,
            new ToolStripSeparator(),
            gridItem,
        });
        // Disposal is queued with BeginInvoke rather than done inside the Closed handler itself.
        menu.Closed += (_, _) => BeginInvoke(new Action(menu.Dispose));
        menu.Show(this, location);
    }

    void Turn(PieceState piece)
    {
        // The session is updated first; Invalidate is passed to the animation as its per-frame
        // callback, and the completion callback clears _turningPiece and raises PiecesChanged.
        _session.RotateGroup(piece);
        _turningPiece = piece;
        _turn.Start(Invalidate, () =>
        {
            _turningPiece = null;
            Invalidate();
            PiecesChanged?.Invoke(this, EventArgs.Empty);
        });
    }

    /// <summary>
    /// Compares by reference and returns -1 when the piece is not in the list.
    /// </summary>
    static int IndexOf(IReadOnlyList<PieceState> pieces, PieceState piece)
    {
        for (var i = 0; i < pieces.Count; i++)
        {
            if (ReferenceEquals(pieces[i], piece))
            {
                return i;
            }
        }
        return -1;
    }

    void DrawPieces(Graphics graphics, IReadOnlyList<PieceState> pieces)
    {
        var cellSize = CellSize;
        var columns = ColumnCount;
        var scroll = AutoScrollPosition;

        graphics.InterpolationMode = InterpolationMode.HighQualityBilinear;
        graphics.PixelOffsetMode = PixelOffsetMode.HighQuality;
        graphics.SmoothingMode = SmoothingMode.AntiAlias;

        using var cellBrush = new SolidBrush(CellColor);
        using var selectedBrush = new SolidBrush(SelectedColor);
        using var selectedPen = new Pen(SelectedBorderColor, 2f);

        for (var i = 0; i < pieces.Count; i++)
        {
            // Entry i goes to column i % columns and row i / columns, shifted by
            // AutoScrollPosition, which is negative once scrolled; with 3 columns of 80, entry 4
            // sits at (80, 80) before scrolling.
            var bounds = new Rectangle(
                scroll.X + i % columns * cellSize,
                scroll.Y + i / columns * cellSize,
                cellSize,
                cellSize);
            // Cells scrolled out of view are skipped, so a full drawer costs only the visible
            // cells per paint.
            if (!bounds.IntersectsWith(ClientRectangle))
            {
                continue;
            }

            var piece = pieces[i];
            var selected = _selection.Contains(piece);
            var picture = _images.GetTurned(piece.Index, piece.Rotation, false);
            var cell = Rectangle.Inflate(bounds, -CellPadding / 2, -CellPadding / 2);
            // The smaller ratio fits the whole picture in the cell without distorting it; the
            // Max(1) calls below keep a tiny result at least one pixel wide.
            var scale = Math.Min(
                (float)(cell.Width - CellPadding) / picture.Width,
                (float)(cell.Height - CellPadding) / picture.Height);
            var width = Math.Max(1, (int)(picture.Width * scale));
            var height = Math.Max(1, (int)(picture.Height * scale));

            graphics.FillRectangle(selected ? selectedBrush : cellBrush, cell);
            if (selected)
            {
                graphics.DrawRectangle(selectedPen, Rectangle.Inflate(cell, -1, -1));
            }

            if (ReferenceEquals(piece, _turningPiece))
            {
                DrawTurning(graphics, picture, cell, width, height);
            }
            else
            {
                // Centres the scaled picture inside its cell.
                graphics.DrawImage(
                    picture,
                    cell.X + (cell.Width - width) / 2,
                    cell.Y + (cell.Height - height) / 2,
                    width,
                    height);
            }
        }
    }

    void DrawTurning(Graphics graphics, Bitmap picture, Rectangle cell, int width, int height)
    {
        // Saving and restoring the state keeps the clip and rotation from leaking into the cells
        // drawn after this one.
        var state = graphics.Save();
        graphics.SetClip(cell);
        // Moving the origin to the cell centre makes the rotation turn the picture about its
        // middle.
        graphics.TranslateTransform(cell.X + cell.Width / 2f, cell.Y + cell.Height / 2f);
        graphics.RotateTransform(_turn.Angle);
        graphics.DrawImage(picture, -width / 2f, -height / 2f, width, height);
        graphics.Restore(state);
    }

    PieceState? HitTest(Point location)
    {
        if (_drawer < 0)
        {
            return null;
        }

        var cellSize = CellSize;
        // Subtracting the negative scroll offset converts the point to content coordinates.
        var x = location.X - AutoScrollPosition.X;
        var y = location.Y - AutoScrollPosition.Y;
        var column = x / cellSize;
        var index = y / cellSize * ColumnCount + column;
        var pieces = CurrentPieces;
        // Integer division truncates toward zero, so a point at x = -1 still gives column 0; that
        // is why raw x and y are tested here. With 80-pixel cells and 3 columns, x = 90 and y =
        // 170 give row 2, column 1 and index 7.
        if (x < 0 || y < 0 || column >= ColumnCount || index >= pieces.Count)
        {
            return null;
        }
        return pieces[index];
    }
}
