using DRARIRA.Jigsaw.Core.Model;

namespace DRARIRA.Jigsaw.Core.Engine;

/// <summary>
/// Owns the mutable state for one puzzle. Snapping has a single authority: a
/// piece may join its neighbour's group only when its centre is within a small
/// tolerance of the centre predicted by the cut paths between them. Pixel
/// similarity is never consulted, so painted backgrounds cannot confuse it.
/// </summary>
public sealed class PuzzleSession
{
    private readonly PieceState[] _byIndex;
    private readonly List<PieceState> _pieces = new();
    private int _nextGroupId;

    // The highest score an unsolved puzzle can show, so 100 only appears once
    // the puzzle is really done.
    private const double MostBeforeSolved = 99.99;

    // How far apart pieces laid out of a drawer sit, in piece sizes.
    private const double GridSpacing = 1.1;

    public PuzzleSession(PuzzleManifest manifest, PuzzleState state)
    {
        ArgumentNullException.ThrowIfNull(manifest);
        ArgumentNullException.ThrowIfNull(state);
        state.Validate(manifest);

        Manifest = manifest;
        // The array is sized by PieceCount and filled by Index in Load.
        _byIndex = new PieceState[manifest.PieceCount];
        Load(state);
        // The board starts at the puzzle's own size, grown to hold every piece
        // already on it.
        ResizeBoard(0, 0);
    }

    public PuzzleManifest Manifest { get; }

    public IReadOnlyList<PieceState> Pieces => _pieces;

    public bool IsDirty { get; private set; }

    public int ElapsedSeconds { get; set; }

    public int MoveCount { get; private set; }

    // Paths produced by the grid are at least CellWidth by CellHeight apart,
    // so a tolerance well under that side cannot pair unrelated neighbours.
    public double SnapTolerance =>
        Math.Max(6, Math.Min(Manifest.CellWidth, Manifest.CellHeight) * 0.22);

    /// <summary>
    /// Piece 0's group is the reference, so the puzzle is solved only when every piece shares that
    /// one group id, lies on the board and is unturned. Indexing element 0 requires at least one
    /// piece.
    /// </summary>
    public bool IsSolved => _pieces[0].IsOnBoard
        && _pieces[0].Rotation == 0
        && _pieces.All(p => p.IsOnBoard && p.GroupId == _pieces[0].GroupId && p.Rotation == 0);

    // How big the biggest joined patch is among the pieces on the board.
    // Stays at 1 while pieces are still all loose.
    public int LargestGroupSize => _pieces.Where(p => p.IsOnBoard)
        .GroupBy(p => p.GroupId).Select(g => g.Count()).DefaultIfEmpty(0).Max();

    // A rough score for how much has been joined, which stays under 100 until
    // the puzzle is solved.
    public double PercentComplete
    {
        get
        {
            if (IsSolved)
                return 100;

            var possibleJoins = _pieces.Count - 1;
            // Each join merges two groups and lowers the distinct count by one, so this counts the
            // joins made. For example, 10 pieces in 4 groups give 6 of a possible 9 joins, about
            // 66.67. Pieces in drawers keep their own ids and count as unjoined.
            var joins = _pieces.Count - _pieces.Select(p => p.GroupId).Distinct().Count();
            return possibleJoins > 0 ? Math.Min(MostBeforeSolved, 100.0 * joins / possibleJoins) : 0;
        }
    }

    public void Restart(PuzzleState scramble)
    {
        ArgumentNullException.ThrowIfNull(scramble);
        scramble.Validate(Manifest);
        Load(scramble);
        // The fresh scatter uses the current board, which may be larger than
        // the puzzle or hold a different guide picture.
        ResizeBoard(BoardWidth, BoardHeight);
        // A new scramble always needs saving.
        IsDirty = true;
    }

    public PieceState GetPiece(int index) => _byIndex[index];

    public IReadOnlyList<PieceState> GetGroup(PieceState piece)
    {
        ArgumentNullException.ThrowIfNull(piece);
        return piece.IsOnBoard ? _pieces.Where(other => other.IsOnBoard && other.GroupId == piece.GroupId).ToList() : new[] { piece };
    }

    // All pieces in any of the given groups, in board order.
    public IReadOnlyList<PieceState> GetGroups(IEnumerable<PieceState> pieces)
    {
        ArgumentNullException.ThrowIfNull(pieces);
        var groupIds = new HashSet<int>(pieces.Where(piece => piece.IsOnBoard).Select(piece => piece.GroupId));
        return _pieces.Where(piece => piece.IsOnBoard && groupIds.Contains(piece.GroupId)).ToList();
    }

    // Pieces that have not found any neighbours yet, in board order.
    public IReadOnlyList<PieceState> GetLoosePieces()
    {
        var sizes = _pieces.Where(p => p.IsOnBoard).GroupBy(p => p.GroupId).ToDictionary(g => g.Key, g => g.Count());
        // Only on-board pieces are looked up, and each of them has an entry.
        return _pieces.Where(piece => piece.IsOnBoard && sizes[piece.GroupId] == 1).ToList();
    }

    public (int Width, int Height) GetTurnedSize(PieceState piece) =>
        piece.Rotation % 2 == 0 ? (Manifest.PieceWidth, Manifest.PieceHeight) : (Manifest.PieceHeight, Manifest.PieceWidth);

    /// <summary>
    /// Clones keep the saved state from sharing pieces with the live session.
    /// </summary>
    public PuzzleState ToState() => new()
    {
        Pieces = _pieces.ConvertAll(piece => piece.Clone()),
        ElapsedSeconds = ElapsedSeconds,
        MoveCount = MoveCount,
        SavedUtc = DateTime.UtcNow
    };

    public void MarkSaved() => IsDirty = false;

    private void Load(PuzzleState state)
    {
        _pieces.Clear();
        _pieces.AddRange(state.Pieces.Select(piece => piece.Clone()));
        foreach (var piece in _pieces) _byIndex[piece.Index] = piece;
        // New ids start above every loaded id, so a piece taken from a drawer can never land in an
        // existing group.
        _nextGroupId = _pieces.Max(piece => piece.GroupId) + 1;
        ElapsedSeconds = state.ElapsedSeconds;
        MoveCount = state.MoveCount;
    }

    public int StoredCount => _pieces.Count(piece => !piece.IsOnBoard);

    public IReadOnlyList<PieceState> GetDrawerPieces(int drawer) =>
        _pieces.Where(piece => piece.Drawer == drawer).OrderBy(piece => piece.DrawerSlot).ToList();

    // Files one piece away. Only loose pieces may be put away: a group is
    // never split up to go into a drawer.
    public bool PutInDrawer(PieceState piece, int drawer)
    {
        ArgumentNullException.ThrowIfNull(piece);
        ArgumentOutOfRangeException.ThrowIfNegative(drawer);
        ArgumentOutOfRangeException.ThrowIfGreaterThanOrEqual(drawer, PieceState.DrawerCount);

        // Filing a piece into the drawer it is already in counts no move. A piece in the other
        // drawer is a group of one, so it can move between drawers.
        if (piece.Drawer == drawer) return true;
        if (GetGroup(piece).Count > 1) return false;

        // An empty drawer yields -1, so the first slot is 0. Slots only grow, so a new piece
        // always goes last.
        var slot = _pieces.Where(other => other.Drawer == drawer).Select(other => other.DrawerSlot).DefaultIfEmpty(-1).Max();
        piece.DrawerSlot = slot + 1;
        piece.Drawer = drawer;
        MoveCount++;
        IsDirty = true;
        return true;
    }

    // Files several pieces, one piece at a time. Returns the ones that fit.
    public IReadOnlyList<PieceState> PutInDrawer(IEnumerable<PieceState> pieces, int drawer)
    {
        ArgumentNullException.ThrowIfNull(pieces);
        var put = new List<PieceState>();
        // Distinct keeps a piece listed twice from being filed twice.
        foreach (var piece in pieces.Distinct().ToList())
        {
            if (PutInDrawer(piece, drawer)) put.Add(piece);
        }

        return put;
    }

    // Pulls a piece out of its drawer and onto the top of the pile at the
    // given spot. The caller decides where the actual drop point is.
    public void TakeFromDrawer(PieceState piece, double x, double y)
    {
        ArgumentNullException.ThrowIfNull(piece);
        if (piece.IsOnBoard) return;

        piece.Drawer = PieceState.OnBoard;
        piece.DrawerSlot = 0;
        piece.X = Math.Clamp(x, 0, BoardWidth);
        piece.Y = Math.Clamp(y, 0, BoardHeight);
        // A fresh id makes the lifted piece a loose group of one.
        piece.GroupId = _nextGroupId++;
        BringToFront([piece]);
        IsDirty = true;
    }

    // Pulls a lot out at once, fanned on a loose grid so each can be
    // grabbed in turn.
    public bool TakeFromDrawer(IReadOnlyList<PieceState> pieces, double x, double y)
    {
        ArgumentNullException.ThrowIfNull(pieces);
        var take = pieces.Where(piece => !piece.IsOnBoard).Distinct().ToList();
        if (take.Count == 0) return false;

        // A near-square grid is used. For example, 10 pieces give 4 columns and 3 rows.
        var columns = (int)Math.Ceiling(Math.Sqrt(take.Count));
        var rows = (int)Math.Ceiling(take.Count / (double)columns);
        var cell = Math.Max(Manifest.PieceWidth, Manifest.PieceHeight);
        var left = x - (columns - 1) * cell / 2.0;
        var top = y - (rows - 1) * cell / 2.0;
        // This keeps the whole grid on the board. When the grid is wider than the board, it starts
        // at 0.
        left = Math.Clamp(left, 0, Math.Max(0, BoardWidth - (columns - 1) * cell));
        top = Math.Clamp(top, 0, Math.Max(0, BoardHeight - (rows - 1) * cell));

        for (var i = 0; i < take.Count; i++)
            TakeFromDrawer(take[i], left + i % columns * cell, top + i / columns * cell);

        // The whole lot counts as a single move through DropGroups.
        return DropGroups(take);
    }

    // Lays a lot out of a drawer on a grid within the given area, so the lot
    // is laid out within it rather than spilling over the table. Pieces
    // already on the board are left where they are.
    public void LayOutFromDrawer(IReadOnlyList<PieceState> pieces, double left, double top, double width, double height)
    {
        ArgumentNullException.ThrowIfNull(pieces);
        var take = pieces.Where(piece => !piece.IsOnBoard).Distinct().ToList();
        if (take.Count == 0) return;

        var cell = Math.Max(Manifest.PieceWidth, Manifest.PieceHeight);
        var margin = cell / 2.0;
        var right = Math.Min(BoardWidth, left + width);
        var bottom = Math.Min(BoardHeight, top + height);
        left = Math.Max(0, left);
        top = Math.Max(0, top);

        // Keep the area's own shape, but hold a margin back from its edges.
        var availableWidth = Math.Max(0, right - left - cell);
        var availableHeight = Math.Max(0, bottom - top - cell);
        // The column count follows the area's aspect. For example, 12 pieces with padded sides of
        // 400 by 100 give sqrt(48), about 6.9, so 7 columns and 2 rows.
        var columns = Math.Clamp((int)Math.Round(Math.Sqrt(take.Count * (availableWidth + cell) / (availableHeight + cell))), 1, take.Count);
        var rows = (int)Math.Ceiling(take.Count / (double)columns);

        // Spread the pieces out, but pull them closer together when the area
        // has too little room for the usual spacing.
        var spacing = cell * GridSpacing;
        // A single column or row needs no step, which also avoids dividing by zero.
        var stepX = columns > 1 ? Math.Min(spacing, availableWidth / (columns - 1)) : 0;
        var stepY = rows > 1 ? Math.Min(spacing, availableHeight / (rows - 1)) : 0;
        var x = (left + right) / 2.0 - (columns - 1) * stepX / 2.0;
        var y = (top + bottom) / 2.0 - (rows - 1) * stepY / 2.0;
        // The grid is kept a margin in from the board's edges. Max keeps the range valid on a
        // board too small for it.
        x = Math.Clamp(x, margin, Math.Max(margin, BoardWidth - margin - (columns - 1) * stepX));
        y = Math.Clamp(y, margin, Math.Max(margin, BoardHeight - margin - (rows - 1) * stepY));

        for (var i = 0; i < take.Count; i++)
            TakeFromDrawer(take[i], x + i % columns * stepX, y + i / columns * stepY);

        // Filing pieces out of the drawer isn't a move in itself, so this is
        // counted as one.
        MoveCount++;
    }

    public void BringToFront(IReadOnlyCollection<PieceState> group)
    {
        ArgumentNullException.ThrowIfNull(group);
        var set = new HashSet<PieceState>(group);

        // Cheap back-to-front reorder: keep stacking order for the rest.
        var moving = _pieces.Where(set.Contains).ToList();
        // The moving pieces are collected in their current order before removal, so they keep
        // their stacking among themselves. The end of the list is the top of the pile.
        _pieces.RemoveAll(set.Contains);
        _pieces.AddRange(moving);
    }

    // Raises every loose piece above the joined groups, so pieces hidden
    // under them come into view. Returns how many were raised.
    public int BringLoosePiecesToFront()
    {
        var loose = GetLoosePieces();
        BringToFront(loose);
        return loose.Count;
    }

    // Returns how far the group actually moved after being held inside the board.
    public (double X, double Y) MoveGroup(PieceState piece, double deltaX, double deltaY) =>
        MoveGroups([piece], deltaX, deltaY);

    // Moves every group that holds one of the given pieces. Returns how far the
    // set moved after being held inside the board.
    public (double X, double Y) MoveGroups(IEnumerable<PieceState> pieces, double deltaX, double deltaY)
    {
        var group = GetGroups(pieces);
        if (group.Count == 0) return (0, 0);

        var delta = ClampDelta(group, deltaX, deltaY);
        Translate(group, delta.X, delta.Y);
        return delta;
    }

    public bool Drop(PieceState piece)
    {
        ArgumentNullException.ThrowIfNull(piece);
        MoveCount++;
        IsDirty = true;
        return Snap(piece);
    }

    // Lays down every group that holds one of the given pieces in one go, so a
    // whole multi-selection drops together rather than snapping one at a time.
    public bool DropGroups(IEnumerable<PieceState> pieces)
    {
        // Only one piece per group is taken, because Snap already works on the whole group.
        var groups = GetGroups(pieces).DistinctBy(piece => piece.GroupId).ToList();
        if (groups.Count == 0) return false;

        var snapped = false;
        MoveCount++;
        IsDirty = true;
        foreach (var piece in groups) snapped |= Snap(piece);
        return snapped;
    }

    public bool RotateGroup(PieceState piece)
    {
        var group = GetGroup(piece);
        // The clicked piece is the pivot. Its position is read before the loop, and its own offset
        // is zero, so it stays put.
        var x = piece.X;
        var y = piece.Y;

        foreach (var item in group)
        {
            var (dx, dy) = RotateQuarter(item.X - x, item.Y - y, 1);
            item.X = x + dx;
            item.Y = y + dy;
            item.Rotation = (item.Rotation + 1) % 4;
        }

        MoveCount++;
        IsDirty = true;
        // A piece in a drawer is still turned and the move is counted, but it is not clamped or
        // snapped.
        if (!piece.IsOnBoard) return false;

        // Turning can swing pieces off the board; pull the group back in.
        var delta = ClampDelta(group, 0, 0);
        Translate(group, delta.X, delta.Y);
        return Snap(piece);
    }

    public static (double X, double Y) RotateQuarter(double x, double y, int quarterTurns) => ((quarterTurns % 4 + 4) % 4) switch
    {
        1 => (-y, x),
        2 => (-x, -y),
        3 => (y, -x),
        _ => (x, y)
    };

    private bool Snap(PieceState piece)
    {
        if (!piece.IsOnBoard) return false;

        var changed = false;
        while (TrySnapOnce(piece)) changed = true;
        return changed;
    }

    private bool TrySnapOnce(PieceState piece)
    {
        var group = GetGroup(piece);
        // Comparing squared distances avoids a square root. For example, a tolerance of 10
        // compares against 100.
        var tolerance = SnapTolerance * SnapTolerance;
        foreach (var member in group)
        {
            foreach (var (rowOffset, columnOffset) in _neighbourOffsets)
            {
                var other = GetNeighbour(member, rowOffset, columnOffset);
                // A neighbour is skipped when it is missing, in a drawer, already joined, or
                // turned differently. Mismatched turns would put the cut paths at different
                // angles.
                if (other?.IsOnBoard != true || other.GroupId == member.GroupId || other.Rotation != member.Rotation)
                    continue;

                var expected = GetExpectedCentre(other, member);
                var dx = expected.X - member.X;
                var dy = expected.Y - member.Y;
                if (dx * dx + dy * dy > tolerance)
                    continue;

                // The whole group shifts by the same offset before taking the other group's id, so
                // the joined pieces stay aligned with one another.
                Translate(group, dx, dy);
                foreach (var item in group) item.GroupId = other.GroupId;
                return true;
            }
        }

        return false;
    }

    private static readonly (int Row, int Column)[] _neighbourOffsets = [(-1, 0), (0, 1), (1, 0), (0, -1)];

    private PieceState? GetNeighbour(PieceState piece, int rowOffset, int columnOffset)
    {
        var row = piece.Row + rowOffset;
        var column = piece.Column + columnOffset;
        if (row < 0 || row >= Manifest.Rows || column < 0 || column >= Manifest.Columns)
            return null;

        // This relies on _byIndex being keyed by row * Columns + column, which holds when each
        // piece's Index follows that layout.
        return _byIndex[row * Manifest.Columns + column];
    }

    // Neighbouring centres sit one cell apart on the grid, turned with the
    // anchor, so a piece whose centre does not match this for some neighbour
    // genuinely does not belong there.
    private (double X, double Y) GetExpectedCentre(PieceState anchor, PieceState piece)
    {
        // For example, a piece one column right of an anchor turned once gets (CellWidth, 0),
        // which becomes (0, CellWidth). The expected centre is therefore directly below the
        // anchor.
        var dx = (piece.Column - anchor.Column) * Manifest.CellWidth;
        var dy = (piece.Row - anchor.Row) * Manifest.CellHeight;
        var (rdx, rdy) = RotateQuarter(dx, dy, anchor.Rotation);
        return (anchor.X + rdx, anchor.Y + rdy);
    }

    // A delta alters each member's X and Y by the same amount, so the group's
    // extremes stay extreme and only the four of them need checking.
    private (double X, double Y) ClampDelta(IReadOnlyList<PieceState> group, double deltaX, double deltaY)
    {
        var dx = ClampAxis(deltaX, group.Min(piece => piece.X), group.Max(piece => piece.X), BoardWidth);
        var dy = ClampAxis(deltaY, group.Min(piece => piece.Y), group.Max(piece => piece.Y), BoardHeight);
        return (dx, dy);
    }

    // Low and high are the group's outermost piece centres on this axis.
    private static double ClampAxis(double delta, double low, double high, double limit)
    {
        // If the group is wider or taller than the board, there is no travel
        // free on both sides, so hand back the delta unclamped.
        var minimum = -low;
        var maximum = limit - high;
        // For example, with limit 1000, low 50 and high 900, the delta is held to between -50 and
        // 100.
        return minimum > maximum ? delta : Math.Clamp(delta, minimum, maximum);
    }

    private void Translate(IReadOnlyList<PieceState> group, double deltaX, double deltaY)
    {
        // Returning early on a zero delta keeps a no-op from marking the session dirty.
        if (deltaX == 0 && deltaY == 0) return;
        foreach (var piece in group)
        {
            piece.X += deltaX;
            piece.Y += deltaY;
        }

        IsDirty = true;
    }

    // How big the working area is right now. It is at least the puzzle's own
    // size and is grown by ResizeBoard.
    public double BoardWidth { get; private set; }

    public double BoardHeight { get; private set; }

    // True while every piece is still loose on the table - nothing moved yet,
    // and nothing has been found to snap together.
    public bool IsUntouched =>
        MoveCount == 0
        && _pieces.All(piece => piece.IsOnBoard)
        && LargestGroupSize <= 1;

    // Sets the working area to at least the puzzle's size and the given
    // minimum, grown to hold the pieces on the board when coverPieces is set.
    // A positive shape is the wanted width over height; the area is widened
    // or heightened to match it. Returns true when the size actually changes.
    public bool ResizeBoard(double minimumWidth, double minimumHeight, bool coverPieces = true, double shape = 0)
    {
        var width = Math.Max(Manifest.BoardWidth, minimumWidth);
        var height = Math.Max(Manifest.BoardHeight, minimumHeight);

        // Without coverPieces, pieces lying out on the table do not count
        // towards the size.
        foreach (var piece in _pieces.Where(piece => coverPieces && piece.IsOnBoard))
        {
            var (turnedWidth, turnedHeight) = GetTurnedSize(piece);
            width = Math.Max(width, piece.X + turnedWidth / 2.0);
            height = Math.Max(height, piece.Y + turnedHeight / 2.0);
        }

        // Grow whichever side is short so the area keeps the wanted shape.
        if (shape > 0 && width / height < shape) width = height * shape;
        if (shape > 0 && width / height > shape) height = width / shape;

        // Rounding up keeps the board whole and never smaller than its content.
        width = Math.Ceiling(width);
        height = Math.Ceiling(height);
        var changed = width != BoardWidth || height != BoardHeight;
        BoardWidth = width;
        BoardHeight = height;
        return changed;
    }

    // Spreads a puzzle that has not been touched at all - nothing joined and
    // not a thing moved - over the whole board, keeping a margin at the
    // edges. Returns true when any piece moved.
    public bool SpreadUntouchedScramble()
    {
        if (!IsUntouched) return false;

        var margin = Math.Max(Manifest.PieceWidth, Manifest.PieceHeight) / 2.0;
        var x = FitAxis(piece => piece.X, (piece, value) => piece.X = value, margin, BoardWidth - margin);
        var y = FitAxis(piece => piece.Y, (piece, value) => piece.Y = value, margin, BoardHeight - margin);
        return x || y;
    }

    // Stretches the pieces' positions on one axis to run from low to high,
    // keeping their order. When every piece is level on the axis, they all
    // go to the middle.
    private bool FitAxis(Func<PieceState, double> read, Action<PieceState, double> write, double low, double high)
    {
        var start = _pieces.Min(read);
        var span = _pieces.Max(read) - start;
        var moved = false;

        // A board too small for the margins leaves no room to spread, so
        // every piece goes to the middle of the axis.
        if (high < low) high = low = (low + high) / 2;

        foreach (var piece in _pieces)
        {
            // For example, with positions 100 to 300 stretched to 50 to 950, a piece at 200 goes
            // to 500.
            var fraction = span <= 0 ? 0.5 : (read(piece) - start) / span;
            var value = low + fraction * (high - low);
            // Shifts of half a unit or less do not count as moving.
            moved |= Math.Abs(value - read(piece)) > 0.5;
            write(piece, value);
        }

        return moved;
    }
}
