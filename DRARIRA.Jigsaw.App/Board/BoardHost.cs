/*
 * Scrolling panel that holds the board as its first child control and centres it on each axis
 * where it is smaller than the view, keeping the scroll offset otherwise.
 */
namespace DRARIRA.Jigsaw.App.Board;

internal sealed class BoardHost : Panel
{
    public BoardHost()
    {
        AutoScroll = true;
        DoubleBuffered = true;
    }

    public void CentreBoard()
    {
        if (Controls.Count == 0)
        {
            return;
        }
        var board = Controls[0];
        var clientSize = ClientSize;
        // Client width 1000 and board width 600 give x = 200; a wider board keeps
        // AutoScrollPosition.
        int x = board.Width < clientSize.Width
            ? (clientSize.Width - board.Width) / 2
            : AutoScrollPosition.X;
        int y = board.Height < clientSize.Height
            ? (clientSize.Height - board.Height) / 2
            : AutoScrollPosition.Y;
        board.Location = new Point(x, y);
    }

    /// <summary>
    /// Returning the current display location keeps the panel from scrolling when the board takes
    /// focus.
    /// </summary>
    protected override Point ScrollToControl(Control activeControl) => DisplayRectangle.Location;

    protected override void OnResize(EventArgs eventargs)
    {
        base.OnResize(eventargs);
        CentreBoard();
    }
}
