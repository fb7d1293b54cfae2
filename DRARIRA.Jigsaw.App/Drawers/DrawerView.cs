using System.Collections.Generic;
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
internal sealed class DrawerView : global::System.Windows.Forms.Panel
{
    const int CellPadding = 6;

    static readonly global::System.Drawing.Color CellColor = global::System.Drawing.Color.FromArgb(232, 226, 214);
    static readonly global::System.Drawing.Color SelectedColor = global::System.Drawing.Color.FromArgb(255, 222, 120);
    static readonly global::System.Drawing.Color SelectedBorderColor = global::System.Drawing.Color.FromArgb(205, 140, 0);
    static readonly global::System.Drawing.Color DropColor = global::System.Drawing.Color.FromArgb(230, 160, 30);

    readonly PuzzleSession _session;
    readonly PieceImageCache _images;

    PieceState? _pressedPiece;
    PieceState? _turningPiece;
    PieceState? _anchor;
    global::System.Drawing.Point _pressLocation;
    bool _narrowOnRelease;

    bool _isDropTarget;
    readonly TurnAnimation _turn = new TurnAnimation();
    readonly HashSet<PieceState> _selection = new HashSet<PieceState>();

    // The drawer currently laid out. -1 means no drawer at all — every drawer in the case is closed.
    int _drawer = -1;

    public DrawerView(PuzzleSession session, PieceImageCache images)
    {
        _session = session;
        _images = images;

        SetStyle(
            global::System.Windows.Forms.ControlStyles.OptimizedDoubleBuffer |
            global::System.Windows.Forms.ControlStyles.AllPaintingInWmPaint |
            global::System.Windows.Forms.ControlStyles.Selectable |
            global::System.Windows.Forms.ControlStyles.ResizeRedraw |
            global::System.Windows.Forms.ControlStyles.UserPaint,
            true);
        AutoScroll = true;
        AccessibleName = "Drawer contents";
        // AutoScrollPosition is negative once scrolled, so drawing adds it and hit testing
        // subtracts it to reach canvas coordinates.
        BackColor = DrawerStyle.ContentsColor;
        BorderStyle = global::System.Windows.Forms.BorderStyle.FixedSingle;
    }

    /// <summary>Raised when pieces leave the drawer or one of them is turned.</summary>
    public event global::System.EventHandler? PiecesChanged;

    /// <summary>Raised when pieces are double-clicked.</summary>
    public event global::System.EventHandler<IReadOnlyList<PieceState>>? PiecesActivated;

    /// <summary>Raised when the user asks for all pieces to be moved to a grid on the board.</summary>
    public event global::System.EventHandler? GridRequested;

    /// <summary>Raised whenever the selection changes.</summary>
    public event global::System.EventHandler? SelectionChanged;

    /// <summary>The drawer this view currently shows, or <c>-1</c> when every drawer is closed.</summary>
    [global::System.ComponentModel.DesignerSerializationVisibility(global::System.ComponentModel.DesignerSerializationVisibility.Hidden)]
    public int Drawer
    {
        get => _drawer;
        set
        {
            _drawer = value;
            _selection.Clear();
            _anchor = null;
            // A new drawer starts at the top, and the selection and Shift anchor of the old drawer
            // no longer apply.
            AutoScrollPosition = global::System.Drawing.Point.Empty;
            RefreshPieces();
            SelectionChanged?.Invoke(this, global::System.EventArgs.Empty);
        }
    }

    /// <summary>Whether the drawer is highlighted as the pieces' target while a drag crosses it.</summary>
    [global::System.ComponentModel.DesignerSerializationVisibility(global::System.ComponentModel.DesignerSerializationVisibility.Hidden)]
    public bool IsDropTarget
    {
        get => _isDropTarget;
        set
        {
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
    int ColumnCount => global::System.Math.Max(1, ClientSize.Width / CellSize);

    IReadOnlyList<PieceState> CurrentPieces =>
        _drawer >= 0 ? _session.GetDrawerPieces(_drawer) : global::System.Array.Empty<PieceState>();

    /// <summary>
    /// Recalculates the scroll range from the pieces and the canvas width, and redraws. Called after
    /// pieces are added or stored away, when a drawer opens, and when the tab is resized.
    /// </summary>
    public void RefreshPieces()
    {
        var pieces = CurrentPieces;
        // Rounds up so a partly filled last row still gets scroll room. Seven pieces in three
        // columns make three rows.
        var rows = (pieces.Count + ColumnCount - 1) / ColumnCount;

        // A selection should not outlive the pieces it points at.
        var before = _selection.Count;
        // Pieces that left the drawer drop out of the selection, and SelectionChanged is raised
        // only if something was removed.
        _selection.IntersectWith(pieces);

        // Width 0 keeps horizontal scrolling off, because pieces always wrap to the canvas width.
        AutoScrollMinSize = new global::System.Drawing.Size(0, rows * CellSize);
        Invalidate();
        if (_selection.Count != before)
        {
            SelectionChanged?.Invoke(this, global::System.EventArgs.Empty);
        }
    }

    /// <summary>Marks every piece in the drawer as selected.</summary>
    public void SelectAll()
    {
        _selection.UnionWith(CurrentPieces);
        Invalidate();
        SelectionChanged?.Invoke(this, global::System.EventArgs.Empty);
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
        SelectionChanged?.Invoke(this, global::System.EventArgs.Empty);
    }

    protected override void OnResize(global::System.EventArgs eventargs)
    {
        base.OnResize(eventargs);

        // Changing the canvas width changes how many cells fit per row, so re-wrap and re-extend.
        RefreshPieces();
    }

    protected override void OnPaint(global::System.Windows.Forms.PaintEventArgs e)
    {
        base.OnPaint(e);
        var graphics = e.Graphics;
        var pieces = CurrentPieces;
        // An empty list is drawn as a hint instead. The hint's text depends on whether any drawer
        // is open.
        if (pieces.Count == 0)
        {
            var message = _drawer < 0
                ? "Every drawer is closed.\n\nClick a drawer button to open it."
                : "This drawer is empty.\n\nDrag loose pieces from the board onto it to store them.";
            global::System.Windows.Forms.TextRenderer.DrawText(
                graphics,
                message,
                Font,
                ClientRectangle,
                global::System.Drawing.Color.FromArgb(70, 60, 50),
                global::System.Windows.Forms.TextFormatFlags.HorizontalCenter |
                global::System.Windows.Forms.TextFormatFlags.VerticalCenter |
                global::System.Windows.Forms.TextFormatFlags.WordBreak);
        }
        else
        {
            DrawPieces(graphics, pieces);
        }

        if (_isDropTarget)
        {
            using var pen = new global::System.Drawing.Pen(DropColor, this.LogicalToDeviceUnits(3));
            // The inset and the 3-pixel reduction keep the wide outline inside the client area.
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

    protected override void OnMouseDown(global::System.Windows.Forms.MouseEventArgs e)
    {
        base.OnMouseDown(e);
        Focus();
        // Any running turn is snapped to its end before a new press, so the layout and hit test
        // see the settled piece.
        _turn.Finish();

        var piece = HitTest(e.Location);
        if (piece == null)
        {
            if (e.Button == global::System.Windows.Forms.MouseButtons.Left)
            {
                ClearSelection();
            }
            return;
        }

        if (e.Button == global::System.Windows.Forms.MouseButtons.Right)
        {
            ShowPieceMenu(piece, e.Location);
            return;
        }
        if (e.Button != global::System.Windows.Forms.MouseButtons.Left)
        {
            return;
        }

        Select(piece, ModifierKeys);
        // A Ctrl click that deselects the piece leaves nothing to drag.
        _pressedPiece = _selection.Contains(piece) ? piece : null;
        _pressLocation = e.Location;
    }

    protected override void OnMouseMove(global::System.Windows.Forms.MouseEventArgs e)
    {
        base.OnMouseMove(e);
        if (_pressedPiece == null || e.Button != global::System.Windows.Forms.MouseButtons.Left)
        {
            return;
        }

        var dragSize = global::System.Windows.Forms.SystemInformation.DragSize;
        var dragBox = new global::System.Drawing.Rectangle(
            _pressLocation.X - dragSize.Width / 2,
            _pressLocation.Y - dragSize.Height / 2,
            dragSize.Width,
            dragSize.Height);
        if (dragBox.Contains(e.Location))
        {
            return;
        }

        // The order follows the drawer's list, not the order the pieces were selected.
        var indices = CurrentPieces.Where(_selection.Contains).Select(piece => piece.Index);
        // DoDragDrop blocks until the drop ends, so the press state is cleared first. Otherwise a
        // later MouseUp would narrow a selection that has already left.
        _pressedPiece = null;
        _narrowOnRelease = false;
        DoDragDrop(PieceDragData.Create(indices), global::System.Windows.Forms.DragDropEffects.Move);
        // After the drag the pieces may have left the drawer, so the layout is rebuilt and
        // listeners are told.
        RefreshPieces();
        PiecesChanged?.Invoke(this, global::System.EventArgs.Empty);
    }

    protected override void OnMouseUp(global::System.Windows.Forms.MouseEventArgs e)
    {
        base.OnMouseUp(e);
        // A press on one piece of a group that did not turn into a drag narrows the selection to
        // that piece.
        if (_narrowOnRelease && _pressedPiece != null)
        {
            SelectOnly(_pressedPiece);
        }
        _pressedPiece = null;
        _narrowOnRelease = false;
    }

    protected override void OnMouseDoubleClick(global::System.Windows.Forms.MouseEventArgs e)
    {
        base.OnMouseDoubleClick(e);
        var piece = e.Button == global::System.Windows.Forms.MouseButtons.Left ? HitTest(e.Location) : null;
        if (piece == null)
        {
            return;
        }

        // A double click on a selected piece activates the whole selection in drawer order. A
        // double click on an unselected piece activates only that piece.
        IReadOnlyList<PieceState> activated = _selection.Contains(piece)
            ? CurrentPieces.Where(_selection.Contains).ToList()
            : new List<PieceState> { piece };
        PiecesActivated?.Invoke(this, activated);
    }

    void Select(PieceState piece, global::System.Windows.Forms.Keys modifiers)
    {
        var control = (modifiers & global::System.Windows.Forms.Keys.Control) == global::System.Windows.Forms.Keys.Control;
        var shift = (modifiers & global::System.Windows.Forms.Keys.Shift) == global::System.Windows.Forms.Keys.Shift;
        var pieces = CurrentPieces;

        // The range needs an anchor that is still in this drawer. Otherwise Shift falls through to
        // the Ctrl or plain rules.
        if (shift && _anchor != null && pieces.Contains(_anchor))
        {
            var from = IndexOf(pieces, _anchor);
            var to = IndexOf(pieces, piece);
            // Shift alone replaces the selection with the range. Ctrl+Shift adds the range to it.
            // The anchor is kept, so later Shift clicks extend from the same place.
            if (!control)
            {
                _selection.Clear();
            }
            for (var i = global::System.Math.Min(from, to); i <= global::System.Math.Max(from, to); i++)
            {
                _selection.Add(pieces[i]);
            }
        }
        else if (control)
        {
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
            // Clearing only when the piece is not yet selected keeps a multi-selection in place
            // until MouseUp shows no drag began.
            if (!_selection.Contains(piece))
            {
                _selection.Clear();
            }
            _selection.Add(piece);
            _anchor = piece;
        }

        Invalidate();
        SelectionChanged?.Invoke(this, global::System.EventArgs.Empty);
    }

    void SelectOnly(PieceState piece)
    {
        _selection.Clear();
        _selection.Add(piece);
        Invalidate();
        SelectionChanged?.Invoke(this, global::System.EventArgs.Empty);
    }

    void ShowPieceMenu(PieceState piece, global::System.Drawing.Point location)
    {
        var menu = new global::System.Windows.Forms.ContextMenuStrip();
        var turnItem = new global::System.Windows.Forms.ToolStripMenuItem("&Turn Piece");
        var gridItem = new global::System.Windows.Forms.ToolStripMenuItem("Move &All Pieces to a Grid on the Board");
        turnItem.Click += (_, _) => Turn(piece);
        gridItem.Click += (_, _) => GridRequested?.Invoke(this, global::System.EventArgs.Empty);
        menu.Items.AddRange(new global::System.Windows.Forms.ToolStripItem[]
        {
            turnItem,
            new global::System.Windows.Forms.ToolStripSeparator(),
            gridItem,
        });
        // The dispose is deferred because disposing the strip inside its own Closed handler would
        // tear it down while it is still raising events.
        menu.Closed += (_, _) => BeginInvoke(new global::System.Action(menu.Dispose));
        menu.Show(this, location);
    }

    void Turn(PieceState piece)
    {
        // The session rotates at once. The animation only redraws until it finishes, then
        // PiecesChanged is raised.
        _session.RotateGroup(piece);
        // Only one piece is drawn turning at a time. A second Turn replaces the first.
        _turningPiece = piece;
        _turn.Start(Invalidate, () =>
        {
            _turningPiece = null;
            Invalidate();
            PiecesChanged?.Invoke(this, global::System.EventArgs.Empty);
        });
    }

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

    void DrawPieces(global::System.Drawing.Graphics graphics, IReadOnlyList<PieceState> pieces)
    {
        var cellSize = CellSize;
        var columns = ColumnCount;
        var scroll = AutoScrollPosition;

        graphics.InterpolationMode = global::System.Drawing.Drawing2D.InterpolationMode.HighQualityBilinear;
        graphics.PixelOffsetMode = global::System.Drawing.Drawing2D.PixelOffsetMode.HighQuality;
        graphics.SmoothingMode = global::System.Drawing.Drawing2D.SmoothingMode.AntiAlias;

        using var cellBrush = new global::System.Drawing.SolidBrush(CellColor);
        using var selectedBrush = new global::System.Drawing.SolidBrush(SelectedColor);
        using var selectedPen = new global::System.Drawing.Pen(SelectedBorderColor, 2f);

        for (var i = 0; i < pieces.Count; i++)
        {
            var bounds = new global::System.Drawing.Rectangle(
                scroll.X + i % columns * cellSize,
                scroll.Y + i / columns * cellSize,
                cellSize,
                cellSize);
            // Cells outside the visible area are skipped, so painting a long drawer costs only the
            // rows on screen.
            if (!bounds.IntersectsWith(ClientRectangle))
            {
                continue;
            }

            var piece = pieces[i];
            var selected = _selection.Contains(piece);
            var picture = _images.GetTurned(piece.Index, piece.Rotation, false);
            // Half the padding is inset on each side, so neighbouring cells are separated by the
            // full CellPadding.
            var cell = global::System.Drawing.Rectangle.Inflate(bounds, -CellPadding / 2, -CellPadding / 2);
            // The smaller ratio keeps the picture's aspect and fits it inside the cell, with
            // CellPadding left as a margin. The Max(1, …) calls keep the size from reaching zero
            // when the cell is very small.
            var scale = global::System.Math.Min(
                (float)(cell.Width - CellPadding) / picture.Width,
                (float)(cell.Height - CellPadding) / picture.Height);
            var width = global::System.Math.Max(1, (int)(picture.Width * scale));
            var height = global::System.Math.Max(1, (int)(picture.Height * scale));

            graphics.FillRectangle(selected ? selectedBrush : cellBrush, cell);
            if (selected)
            {
                graphics.DrawRectangle(selectedPen, global::System.Drawing.Rectangle.Inflate(cell, -1, -1));
            }

            if (ReferenceEquals(piece, _turningPiece))
            {
                DrawTurning(graphics, picture, cell, width, height);
            }
            else
            {
                graphics.DrawImage(
                    picture,
                    cell.X + (cell.Width - width) / 2,
                    cell.Y + (cell.Height - height) / 2,
                    width,
                    height);
            }
        }
    }

    void DrawTurning(global::System.Drawing.Graphics graphics, global::System.Drawing.Bitmap picture, global::System.Drawing.Rectangle cell, int width, int height)
    {
        // The transform and clip are saved and restored, so later cells draw untransformed. The
        // clip keeps a turning corner inside its own cell.
        var state = graphics.Save();
        graphics.SetClip(cell);
        graphics.TranslateTransform(cell.X + cell.Width / 2f, cell.Y + cell.Height / 2f);
        // The picture is drawn around the cell centre, so it turns in place.
        graphics.RotateTransform(_turn.Angle);
        graphics.DrawImage(picture, -width / 2f, -height / 2f, width, height);
        graphics.Restore(state);
    }

    PieceState? HitTest(global::System.Drawing.Point location)
    {
        // With no drawer open there are no pieces, so nothing can be hit.
        if (_drawer < 0)
        {
            return null;
        }

        var cellSize = CellSize;
        var x = location.X - AutoScrollPosition.X;
        var y = location.Y - AutoScrollPosition.Y;
        var column = x / cellSize;
        // Row times columns plus column turns a canvas point into a list index. With 80-pixel
        // cells and 4 columns, the point (170, 90) is row 1, column 2, index 6.
        var index = y / cellSize * ColumnCount + column;
        var pieces = CurrentPieces;
        // The column check stops a click in the strip right of the last whole cell from landing on
        // the next row's first piece, and the count check rejects the empty cells after the last
        // piece.
        if (x < 0 || y < 0 || column >= ColumnCount || index >= pieces.Count)
        {
            return null;
        }
        return pieces[index];
    }
}
