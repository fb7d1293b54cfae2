/*
 * Windows Forms control that paints the on-board pieces of a PuzzleSession at the current zoom and
 * turns mouse, wheel and drag-drop input into session calls. Board units are client pixels divided
 * by Zoom, and the control's own Size is the session's board size times Zoom. Painting walks the
 * session's piece list in order: outlines for highlighted or selected pieces go under each piece
 * image, then the pieces being turned are drawn rotated about a pivot, then the rubber band. A
 * left press on empty space starts a rubber band, Ctrl-click toggles a group, and any other left
 * press starts a drag whose seeds move on each mouse move and drop on release or capture loss; a
 * right press rotates the hit piece's group with an animation. Results are reported through
 * PiecesChanged, PiecesJoined and SelectionChanged.
 */
using System.ComponentModel;
using System.Drawing.Drawing2D;
using DRARIRA.Jigsaw.Core.Engine;
using DRARIRA.Jigsaw.Core.Generation;
using DRARIRA.Jigsaw.Core.Model;

namespace DRARIRA.Jigsaw.App.Board;

internal sealed class BoardCanvas : Control
{
    /// <summary>
    /// The two translucent border colours; OnPaint picks the dark one on a bright background and
    /// the light one on a dark background, so the board edge stays visible.
    /// </summary>
    private static readonly Color _lightEdgeColor = Color.FromArgb(60, 255, 255, 255);
    private static readonly Color _darkEdgeColor = Color.FromArgb(70, 0, 0, 0);
    private static readonly Color _selectionColor = Color.FromArgb(0xff, 0xcd, 0x32);
    private static readonly Color _highlightColor = Color.FromArgb(0xe6, 0x1e, 0x1e);
    /// <summary>
    /// The four side and four diagonal directions; DrawOutline stamps the silhouette once per
    /// entry, scaled by the outline width, so it shows as a rim around the piece drawn over it.
    /// </summary>
    private static readonly (int x, int y)[] _outlineOffsets =
    {
        (-1, 0), (1, 0), (0, -1), (0, 1), (-1, -1), (1, -1), (-1, 1), (1, 1)
    };
    private const int OutlineWidth = 2;
    private const int HighlightWidth = 3;
    private readonly PuzzleSession _session;
    private readonly PieceImageCache _images;
    /// <summary>
    /// Its Angle rotates the turning pieces in DrawTurningPieces, and Finish is called before a
    /// press, a drop or a new rotation.
    /// </summary>
    private readonly TurnAnimation _turn = new();
    /// <summary>
    /// Pieces of the group being turned; the main paint loop skips them and DrawTurningPieces draws
    /// them instead, and _turnPivot is null whenever no turn is running.
    /// </summary>
    private readonly HashSet<PieceState> _turningPieces = new();
    private PieceState? _turnPivot;
    /// <summary>
    /// An empty list means no drag is active; OnMouseMove and EndDrag test Count to decide this.
    /// </summary>
    private IReadOnlyList<PieceState> _dragSeeds = Array.Empty<PieceState>();
    /// <summary>
    /// Advanced only by the delta MoveGroups reports, not by the pointer delta, so any movement the
    /// session did not apply is requested again next time: a 10-unit move that returns 4 leaves 6
    /// carried into the next request.
    /// </summary>
    private PointF _dragLast;
    /// <summary>
    /// A piece in both sets is drawn with the highlight outline only.
    /// </summary>
    private readonly HashSet<PieceState> _selection = new();
    private readonly HashSet<PieceState> _highlighted = new();
    /// <summary>
    /// Group ids with more than one on-board piece, rebuilt at the start of every paint and read by
    /// DrawPiece.
    /// </summary>
    private HashSet<int> _joinedGroups = new();
    /// <summary>
    /// Band start in client pixels, null when no band is being dragged; _band is always normalised
    /// so Width and Height are not negative.
    /// </summary>
    private Point? _bandStart;
    private Rectangle _band;
    private bool _bandAdds;
    private float _zoom = 1;

    public BoardCanvas(PuzzleSession session, PieceImageCache images)
    {
        _session = session;
        _images = images;
        // Selectable lets OnMouseDown take focus, and the double-buffer styles keep the per-move
        // repaints from flickering.
        SetStyle(ControlStyles.AllPaintingInWmPaint
               | ControlStyles.OptimizedDoubleBuffer
               | ControlStyles.UserPaint
               | ControlStyles.Selectable, true);
        // Needed for OnDragOver and OnDragDrop to receive piece drags from other controls.
        AllowDrop = true;
        BackColor = BoardColorPicker.StandardColor;
        Name = "PuzzleBoard";
        AccessibleName = "Puzzle board";
        AccessibleRole = AccessibleRole.Client;
        UpdateSize();
    }

    public event EventHandler<PieceDragEventArgs>? PieceDragging;
    public event EventHandler<PieceDragEventArgs>? PieceDropping;
    public event EventHandler? PiecesChanged;
    public event EventHandler? PiecesJoined;
    public event EventHandler? SelectionChanged;
    /// <summary>
    /// Carries the sign of the Ctrl-wheel delta: 1 for a step forward, -1 for a step back.
    /// </summary>
    public event EventHandler<int>? ZoomRequested;
    [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
    public float Zoom
    {
        get => _zoom;
        set
        {
            // Values closer than the tolerance count as equal, so resetting the same zoom causes
            // no resize or repaint.
            if (Math.Abs(_zoom - value) < 0.0001f)
            {
                return;
            }
            _zoom = value;
            UpdateSize();
            Invalidate();
        }
    }

    /// <summary>
    /// Selected pieces that are not on the board are left out of the count.
    /// </summary>
    public int SelectionCount => _selection.Count(piece => piece.IsOnBoard);
    /// <summary>
    /// Divides by the zoom; at zoom 2 the client point (100, 40) becomes board point (50, 20).
    /// </summary>
    public PointF ToBoard(Point location) => new(location.X / Zoom, location.Y / Zoom);

    public void SelectAll() => SetSelection(_session.Pieces.Where(piece => piece.IsOnBoard));

    public void ClearSelection() => SetSelection(Array.Empty<PieceState>());

    public bool HasHighlight => _highlighted.Count > 0;

    /// <summary>
    /// Replaces the previous highlight rather than adding to it.
    /// </summary>
    public void Highlight(IEnumerable<PieceState> pieces)
    {
        _highlighted.Clear();
        _highlighted.UnionWith(pieces);
        Invalidate();
    }

    public void ClearHighlight()
    {
        if (_highlighted.Count == 0)
        {
            return;
        }
        _highlighted.Clear();
        Invalidate();
    }

    public void Select(IEnumerable<PieceState> pieces) => SetSelection(pieces);

    /// <summary>
    /// Re-reads the session's board size at the unchanged zoom, since the Zoom setter returns early
    /// when the value is the same.
    /// </summary>
    public void RefreshSize()
    {
        UpdateSize();
        Invalidate();
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        base.OnPaint(e);
        var graphics = e.Graphics;
        // Limiting the clip to the part shown in the parent lets pieces scrolled out of view be
        // skipped.
        var clip = Rectangle.Intersect(e.ClipRectangle, GetVisibleArea());
        using (var edge = new Pen(BackColor.GetBrightness() > 0.5f ? _darkEdgeColor : _lightEdgeColor))
        {
            graphics.DrawRectangle(edge, 0, 0, Width - 1, Height - 1);
        }
        // Speed-oriented settings for the flat pieces; DrawTurningPieces switches to bilinear for
        // the rotated ones.
        graphics.InterpolationMode = InterpolationMode.NearestNeighbor;
        graphics.PixelOffsetMode = PixelOffsetMode.Half;
        graphics.CompositingQuality = CompositingQuality.HighSpeed;
        // Rebuilt once per paint before any piece is drawn, so every DrawPiece call sees the same
        // joined state.
        _joinedGroups = GetJoinedGroups();
        // List order is stacking order, later pieces on top; HitTest walks the same list backwards
        // so the topmost opaque piece wins, and BringToFront before a drag or turn makes that
        // group both drawn and hit first.
        foreach (var piece in _session.Pieces)
        {
            if (!piece.IsOnBoard || _turningPieces.Contains(piece))
            {
                continue;
            }
            var bounds = GetPieceBounds(piece);
            // Inflated by HighlightWidth so an outline drawn up to that many pixels outside the
            // bounds still repaints when only that edge is in the clip.
            if (!Rectangle.Inflate(bounds, HighlightWidth, HighlightWidth).IntersectsWith(clip))
            {
                continue;
            }
            // Outlines are drawn before the piece so only their rim outside the piece stays
            // visible.
            bool highlighted = _highlighted.Contains(piece);
            if (highlighted)
            {
                DrawOutline(graphics, piece, bounds, _highlightColor, HighlightWidth);
            }
            if (!highlighted && _selection.Contains(piece))
            {
                DrawOutline(graphics, piece, bounds, _selectionColor, OutlineWidth);
            }
            DrawPiece(graphics, piece, bounds);
        }
        // Turning pieces are painted after all others so they sit on top, and the band comes last
        // over everything.
        DrawTurningPieces(graphics);
        DrawBand(graphics);
    }

    private void DrawPiece(Graphics graphics, PieceState piece, Rectangle bounds)
    {
        // A piece of a joined group gets the joined image and grows by one pixel per side: bounds
        // (10, 10, 40, 40) become (9, 9, 42, 42).
        bool joined = _joinedGroups.Contains(piece.GroupId);
        var drawn = joined ? Rectangle.Inflate(bounds, 1, 1) : bounds;
        var image = _images.GetScaled(piece.Index, piece.Rotation, Zoom, joined);
        graphics.DrawImage(image, drawn);
    }

    /// <summary>
    /// A group id goes into joined the second time an on-board piece with that id is met, because
    /// Add on the first set then returns false; a group of three pieces is added twice, a lone
    /// piece never.
    /// </summary>
    private HashSet<int> GetJoinedGroups()
    {
        var counts = new HashSet<int>();
        var joined = new HashSet<int>();
        foreach (var piece in _session.Pieces)
        {
            if (!piece.IsOnBoard || counts.Add(piece.GroupId))
            {
                continue;
            }
            joined.Add(piece.GroupId);
        }
        return joined;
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
        // Focus makes the board the keyboard target, which the Selectable style set in the
        // constructor allows.
        Focus();
        _turn.Finish();
        var hit = HitTest(e.Location);
        bool additive = (ModifierKeys & Keys.Control) == Keys.Control;
        // A right press on empty board does nothing; on a piece it rotates at once and starts no
        // drag.
        if (e.Button == MouseButtons.Right && hit is not null)
        {
            Rotate(hit);
            return;
        }
        if (e.Button != MouseButtons.Left)
        {
            return;
        }
        if (hit is null)
        {
            StartBand(e.Location, additive);
            return;
        }
        // Ctrl-click toggles the piece's whole group and does not start a drag.
        if (additive)
        {
            ToggleSelected(hit);
            return;
        }
        // Clicking an unselected piece clears the selection, so the seeds become just that piece;
        // clicking a selected piece drags every on-board selected piece.
        if (!_selection.Contains(hit))
        {
            ClearSelection();
        }
        _dragSeeds = _selection.Contains(hit)
            ? _selection.Where(selected => selected.IsOnBoard).ToList()
            : new List<PieceState> { hit };
        // Brought to front so the dragged groups paint on top and are hit first, then repainted to
        // show the new stacking.
        var group = _session.GetGroups(_dragSeeds);
        _session.BringToFront(group);
        _dragLast = ToBoard(e.Location);
        Cursor = Cursors.SizeAll;
        Invalidate(GetGroupBounds(group));
    }

    protected override void OnMouseMove(MouseEventArgs e)
    {
        base.OnMouseMove(e);
        if (_bandStart.HasValue)
        {
            UpdateBand(e.Location);
            return;
        }
        if (_dragSeeds.Count == 0)
        {
            return;
        }
        // Bounds are taken before the move so the union repaints both the old and the new
        // position.
        var group = _session.GetGroups(_dragSeeds);
        var previous = GetGroupBounds(group);
        var location = ToBoard(e.Location);
        var (deltaX, deltaY) = _session.MoveGroups(
            _dragSeeds,
            location.X - _dragLast.X,
            location.Y - _dragLast.Y);
        _dragLast = new PointF(
            _dragLast.X + (float)deltaX,
            _dragLast.Y + (float)deltaY);
        Invalidate(Rectangle.Union(previous, GetGroupBounds(group)));
        // Reports the moved groups with the pointer in screen coordinates so listeners outside the
        // board can follow the drag.
        PieceDragging?.Invoke(this, new PieceDragEventArgs(group, PointToScreen(e.Location)));
    }

    protected override void OnMouseUp(MouseEventArgs e)
    {
        base.OnMouseUp(e);
        // Only a left release ends a band or drag, since right presses rotate immediately and
        // start neither.
        if (e.Button != MouseButtons.Left)
        {
            return;
        }
        EndBand();
        EndDrag(PointToScreen(e.Location));
    }

    protected override void OnMouseCaptureChanged(EventArgs e)
    {
        // Capture loss also ends a band or drag, using the cursor's current screen position;
        // whichever of this and OnMouseUp runs second finds nothing left to end and returns.
        base.OnMouseCaptureChanged(e);
        EndBand();
        EndDrag(Cursor.Position);
    }

    protected override void OnMouseWheel(MouseEventArgs e)
    {
        // Ctrl-wheel is turned into a zoom request and marked handled, so the parent panel does
        // not also scroll; without Ctrl the base scroll handling runs.
        if ((ModifierKeys & Keys.Control) == Keys.Control)
        {
            ZoomRequested?.Invoke(this, Math.Sign(e.Delta));
            if (e is HandledMouseEventArgs handled)
            {
                handled.Handled = true;
            }
            return;
        }
        base.OnMouseWheel(e);
    }

    protected override void OnDragOver(DragEventArgs drgevent)
    {
        base.OnDragOver(drgevent);
        // Only drags carrying piece indexes in the PieceDragData format are accepted.
        drgevent.Effect = PieceDragData.GetIndexes(drgevent.Data).Length > 0
            ? DragDropEffects.Move
            : DragDropEffects.None;
    }

    protected override void OnDragDrop(DragEventArgs drgevent)
    {
        base.OnDragDrop(drgevent);
        _turn.Finish();
        var indexes = PieceDragData.GetIndexes(drgevent.Data);
        if (indexes.Length == 0)
        {
            return;
        }
        var pieces = indexes.Select(_session.GetPiece).ToList();
        // The drop point arrives in screen coordinates and is converted to client pixels, then to
        // board units, before being passed to TakeFromDrawer.
        var location = ToBoard(PointToClient(new Point(drgevent.X, drgevent.Y)));
        bool changed = _session.TakeFromDrawer(pieces, location.X, location.Y);
        SetSelection(pieces.Where(piece => piece.IsOnBoard));
        RaiseChanged(changed);
    }

    /// <summary>
    /// Seeds are cleared before PieceDropping is raised, so a handler that triggers another EndDrag
    /// finds no active drag; a handler that sets Handled makes DropGroups be skipped and the change
    /// count as no join.
    /// </summary>
    private void EndDrag(Point screenLocation)
    {
        if (_dragSeeds.Count == 0)
        {
            return;
        }
        IReadOnlyList<PieceState> seeds = _dragSeeds;
        var args = new PieceDragEventArgs(_session.GetGroups(seeds), screenLocation);
        _dragSeeds = Array.Empty<PieceState>();
        Cursor = Cursors.Default;
        PieceDropping?.Invoke(this, args);
        bool changed = !args.Handled && _session.DropGroups(seeds);
        // Pieces no longer on the board after the drop are pruned from the selection.
        _selection.RemoveWhere(piece => !piece.IsOnBoard);
        Invalidate();
        SelectionChanged?.Invoke(this, EventArgs.Empty);
        RaiseChanged(changed);
    }

    private void StartBand(Point location, bool adds)
    {
        // A band started without Ctrl clears the selection at once, so a plain click on empty
        // board deselects everything.
        _bandStart = location;
        _bandAdds = adds;
        _band = new Rectangle(location, Size.Empty);
        if (!adds)
        {
            ClearSelection();
        }
    }

    private void UpdateBand(Point location)
    {
        // Only reached while _bandStart has a value, so the fallback point is not used.
        var start = _bandStart ?? Point.Empty;
        var previous = _band;
        _band = Rectangle.FromLTRB(
            Math.Min(start.X, location.X),
            Math.Min(start.Y, location.Y),
            Math.Max(start.X, location.X),
            Math.Max(start.Y, location.Y));
        // Inflated by two pixels so the dashed edge of both the old and the new band is repainted.
        Invalidate(Rectangle.Inflate(Rectangle.Union(previous, _band), 2, 2));
    }

    private void EndBand()
    {
        if (!_bandStart.HasValue)
        {
            return;
        }
        // The band is converted to board units and a piece is caught when its centre point (X, Y)
        // lies inside; at zoom 2 a band (20, 20, 100, 60) tests against (10, 10, 50, 30).
        var area = new RectangleF(_band.X / Zoom, _band.Y / Zoom, _band.Width / Zoom, _band.Height / Zoom);
        var hits = _session.Pieces.Where(piece => piece.IsOnBoard && area.Contains((float)piece.X, (float)piece.Y)).ToList();
        _bandStart = null;
        Invalidate(Rectangle.Inflate(_band, 2, 2));
        // A band no more than two pixels in either direction counts as a click and changes no
        // selection, apart from the clearing already done in StartBand.
        if (_band.Width > 2 || _band.Height > 2)
        {
            SetSelection(hits, _bandAdds);
        }
    }

    private void ToggleSelected(PieceState piece)
    {
        var group = _session.GetGroup(piece);
        // Only the clicked piece decides the direction, and then its whole group is added or
        // removed.
        bool removing = _selection.Contains(piece);
        if (removing)
        {
            _selection.ExceptWith(group);
        }
        else
        {
            _selection.UnionWith(group);
        }
        Invalidate(GetGroupBounds(group));
        SelectionChanged?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Every piece passed is widened to its groups through GetGroups; with add false the old
    /// selection is replaced, otherwise extended.
    /// </summary>
    private void SetSelection(IEnumerable<PieceState> pieces, bool add = false)
    {
        if (!add)
        {
            _selection.Clear();
        }
        _selection.UnionWith(_session.GetGroups(pieces));
        Invalidate();
        SelectionChanged?.Invoke(this, EventArgs.Empty);
    }

    private void DrawOutline(Graphics graphics, PieceState piece, Rectangle bounds, Color color, int width)
    {
        var silhouette = _images.GetSilhouette(piece.Index, piece.Rotation, Zoom, color);
        foreach (var (x, y) in _outlineOffsets)
        {
            // Each copy is shifted by direction times width; with width 2 the copies sit at
            // offsets such as (-2, 0) and (2, 2) from the piece.
            graphics.DrawImage(silhouette, bounds.X + (x * width), bounds.Y + (y * width), bounds.Width, bounds.Height);
        }
    }

    private void DrawBand(Graphics graphics)
    {
        // A band with zero width or height is not drawn.
        if (!_bandStart.HasValue || _band.Width == 0 || _band.Height == 0)
        {
            return;
        }
        using var fill = new SolidBrush(Color.FromArgb(40, _selectionColor));
        using var outline = new Pen(_selectionColor) { DashStyle = DashStyle.Dash };
        graphics.FillRectangle(fill, _band);
        graphics.DrawRectangle(outline, _band);
    }

    /// <summary>
    /// The swept area before and after RotateGroup is unioned and invalidated on every frame; the
    /// group is read again after the rotation so the animated set and swept area use the group as
    /// it is then, and the completion callback clears the turn and raises the change with the join
    /// result.
    /// </summary>
    private void Rotate(PieceState piece)
    {
        _turn.Finish();
        _session.BringToFront(_session.GetGroup(piece));
        var from = GetSweepBounds(_session.GetGroup(piece), piece);
        bool joined = _session.RotateGroup(piece);
        var group = _session.GetGroup(piece);
        var sweep = Rectangle.Union(from, GetSweepBounds(group, piece));
        _turningPieces.Clear();
        _turningPieces.UnionWith(group);
        _turnPivot = piece;
        _turn.Start(() => Invalidate(sweep), () =>
        {
            _turningPieces.Clear();
            _turnPivot = null;
            Invalidate();
            RaiseChanged(joined);
        });
    }

    private void RaiseChanged(bool joined)
    {
        if (joined)
        {
            PiecesJoined?.Invoke(this, EventArgs.Empty);
        }
        PiecesChanged?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Radius is the largest distance from the pivot's centre to the far corner of any piece's
    /// turned box, giving a square around the pivot that holds the group at every angle; pivot
    /// (100, 100), piece at (130, 100) sized 40x40: dx 50, dy 20, radius about 53.85, so at zoom 1
    /// extent is 57 and the result is (43, 43, 114, 114).
    /// </summary>
    private Rectangle GetSweepBounds(IReadOnlyList<PieceState> group, PieceState pivot)
    {
        double radius = 0;
        foreach (var piece in group)
        {
            var (width, height) = _session.GetTurnedSize(piece);
            double dx = Math.Abs(piece.X - pivot.X) + (width / 2d);
            double dy = Math.Abs(piece.Y - pivot.Y) + (height / 2d);
            radius = Math.Max(radius, Math.Sqrt((dx * dx) + (dy * dy)));
        }
        // Three extra pixels cover rounding of the centre and the piece bounds.
        int extent = (int)Math.Ceiling(radius * Zoom) + 3;
        var centre = new Point((int)Math.Round(pivot.X * Zoom), (int)Math.Round(pivot.Y * Zoom));
        return new Rectangle(centre.X - extent, centre.Y - extent, extent * 2, extent * 2);
    }

    /// <summary>
    /// The origin moves to the pivot's rounded client position and is rotated by the current angle;
    /// each piece's bounds are shifted back by that same rounded amount, so at angle 0 the pieces
    /// land exactly where the flat paint loop draws them.
    /// </summary>
    private void DrawTurningPieces(Graphics graphics)
    {
        if (_turnPivot is null)
        {
            return;
        }
        var state = graphics.Save();
        graphics.InterpolationMode = InterpolationMode.Bilinear;
        graphics.TranslateTransform((float)Math.Round(_turnPivot.X * Zoom), (float)Math.Round(_turnPivot.Y * Zoom));
        graphics.RotateTransform(_turn.Angle);
        foreach (var piece in _session.Pieces)
        {
            if (!_turningPieces.Contains(piece))
            {
                continue;
            }
            var bounds = GetPieceBounds(piece);
            bounds.Offset(-(int)Math.Round(_turnPivot.X * Zoom), -(int)Math.Round(_turnPivot.Y * Zoom));
            DrawPiece(graphics, piece, bounds);
        }
        graphics.Restore(state);
    }

    private PieceState? HitTest(Point location)
    {
        var board = ToBoard(location);
        // Walks from the last piece, the topmost one, down the list.
        for (int index = _session.Pieces.Count - 1; index >= 0; index--)
        {
            var piece = _session.Pieces[index];
            if (!piece.IsOnBoard)
            {
                continue;
            }
            var (width, height) = _session.GetTurnedSize(piece);
            // Converts to a pixel inside the piece's unscaled turned image, so transparent parts
            // of the box let the press fall through to pieces beneath; a piece centred at (100,
            // 50) sized 60x40 maps board point (75, 40) to pixel (5, 10).
            int x = (int)Math.Floor(board.X - (piece.X - (width / 2d)));
            int y = (int)Math.Floor(board.Y - (piece.Y - (height / 2d)));
            if (_images.IsOpaque(piece.Index, piece.Rotation, x, y))
            {
                return piece;
            }
        }
        return null;
    }

    /// <summary>
    /// Top-left is the centre minus half the turned size, scaled and rounded; the size comes from
    /// PieceImageCache.Scale.
    /// </summary>
    private Rectangle GetPieceBounds(PieceState piece)
    {
        var (width, height) = _session.GetTurnedSize(piece);
        int x = (int)Math.Round((piece.X - (width / 2d)) * Zoom);
        int y = (int)Math.Round((piece.Y - (height / 2d)) * Zoom);
        return new Rectangle(x, y, PieceImageCache.Scale(width, Zoom), PieceImageCache.Scale(height, Zoom));
    }

    private Rectangle GetGroupBounds(IReadOnlyList<PieceState> group)
    {
        var bounds = Rectangle.Empty;
        foreach (var piece in group)
        {
            bounds = bounds.IsEmpty ? GetPieceBounds(piece) : Rectangle.Union(bounds, GetPieceBounds(piece));
        }
        // A 5-pixel margin reaches past HighlightWidth so outlines are repainted with the group;
        // an empty group gives (-5, -5, 10, 10).
        bounds.Inflate(5, 5);
        return bounds;
    }

    private Rectangle GetVisibleArea()
    {
        if (Parent is null)
        {
            return ClientRectangle;
        }
        // The parent's client area mapped into this control's coordinates, which is the part of
        // the board currently shown while the host is scrolled.
        return RectangleToClient(Parent.RectangleToScreen(Parent.ClientRectangle));
    }

    /// <summary>
    /// Never smaller than 1x1; a board of 800 by 600 at zoom 1.5 gives 1200 by 900 pixels.
    /// </summary>
    private void UpdateSize()
    {
        Size = new Size(
            Math.Max(1, (int)Math.Round(_session.BoardWidth * Zoom)),
            Math.Max(1, (int)Math.Round(_session.BoardHeight * Zoom)));
    }
}
