namespace DRARIRA.Jigsaw.App.Drawers;

/// <summary>
/// Holds the drawer's view under a header and floats it over the right edge of the board,
/// sliding it in and out. Its left edge can be dragged to make the drawer wider or narrower.
/// </summary>
internal sealed class DrawerSlide : Panel
{
    private const int GripWidth = 6;
    private const int MinimumWidth = 200;

    /// <summary>How many frames a slide takes.</summary>
    private const int SlideFrames = 8;

    private readonly Label _title = new() { Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleLeft, Padding = new Padding(6, 0, 0, 0) };
    private readonly Label _hint = new() { Dock = DockStyle.Top, Padding = new Padding(6, 2, 6, 6), ForeColor = SystemColors.GrayText };
    private readonly System.Windows.Forms.Timer _timer = new() { Interval = 15 };
    private Rectangle _area;
    private bool _open;
    private int? _dragStart;
    private int _widthAtDragStart;

    public DrawerSlide(DrawerView view)
    {
        Visible = false;
        BackColor = DrawerStyle.ContentsColor;
        BorderStyle = BorderStyle.FixedSingle;

        var close = new Button { Text = "×", Dock = DockStyle.Right, Width = 32, FlatStyle = FlatStyle.Flat, TabStop = false };
        close.FlatAppearance.BorderSize = 0;
        close.Click += (_, _) => CloseRequested?.Invoke(this, EventArgs.Empty);

        var header = new Panel { Dock = DockStyle.Top, Height = 30 };
        header.Controls.Add(_title);
        header.Controls.Add(close);
        _title.Font = new Font(Font, FontStyle.Bold);

        var grip = new Panel { Dock = DockStyle.Left, Width = GripWidth, Cursor = Cursors.SizeWE, BackColor = Color.FromArgb(214, 204, 186) };
        grip.MouseDown += (_, e) => StartResize(e);
        grip.MouseMove += (_, _) => DragEdge();
        grip.MouseUp += (_, _) => EndResize();

        view.Dock = DockStyle.Fill;
        // Docked controls added last are laid out first: the grip takes the left edge, then the
        // header and hint the top, and the view fills what is left.
        Controls.Add(view);
        Controls.Add(_hint);
        Controls.Add(header);
        Controls.Add(grip);

        _hint.Resize += (_, _) => FitHint();
        _timer.Tick += (_, _) => Slide();
    }

    /// <summary>Raised when the close button is clicked.</summary>
    public event EventHandler? CloseRequested;

    /// <summary>Raised when the player has dragged the left edge to a new <see cref="Control.Width" />.</summary>
    public event EventHandler? WidthChosen;

    /// <summary>Whether the drawer is out, or on its way out.</summary>
    public bool IsOpen => _open;

    /// <summary>Puts the drawer against the right edge of the area it floats over.</summary>
    public void Place(Rectangle area)
    {
        _area = area;
        _timer.Stop();
        SetBounds(_open ? area.Right - Width : area.Right, area.Top, Width, area.Height);
        Visible = _open;
    }

    public void SlideIn()
    {
        _open = true;
        Visible = true;
        BringToFront();
        _timer.Start();
    }

    public void SlideOut()
    {
        _open = false;
        _timer.Start();
    }

    public void SetText(string title, string hint)
    {
        _title.Text = title;
        _hint.Text = hint;
        FitHint();
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            _timer.Dispose();
        }

        base.Dispose(disposing);

        if (disposing)
        {
            // After the title itself, which may still measure its text with the font on the way out.
            _title.Font.Dispose();
        }
    }

    /// <summary>Makes the hint as tall as its words need, wrapped at its width, so none is cut off.</summary>
    private void FitHint() => _hint.Height = _hint.GetPreferredSize(new Size(_hint.Width, 0)).Height;

    private void Slide()
    {
        var target = _open ? _area.Right - Width : _area.Right;
        var step = Math.Max(1, Width / SlideFrames);
        var left = Left < target ? Math.Min(target, Left + step) : Math.Max(target, Left - step);
        SetBounds(left, _area.Top, Width, _area.Height);

        if (left == target)
        {
            _timer.Stop();
            Visible = _open;
        }
    }

    private void StartResize(MouseEventArgs e)
    {
        if (e.Button == MouseButtons.Left)
        {
            _dragStart = Cursor.Position.X;
            _widthAtDragStart = Width;
        }
    }

    private void DragEdge()
    {
        if (_dragStart is not { } start)
        {
            return;
        }

        // Dragging the left edge leftwards widens the drawer; the right edge stays put.
        var width = Math.Clamp(_widthAtDragStart + start - Cursor.Position.X, MinimumWidth, Math.Max(MinimumWidth, _area.Width));
        SetBounds(_area.Right - width, _area.Top, width, _area.Height);
    }

    private void EndResize()
    {
        if (_dragStart is null)
        {
            return;
        }

        _dragStart = null;
        if (Width != _widthAtDragStart)
        {
            WidthChosen?.Invoke(this, EventArgs.Empty);
        }
    }
}
