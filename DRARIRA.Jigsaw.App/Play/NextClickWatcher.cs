namespace DRARIRA.Jigsaw.App.Play;

/// <summary>
/// Calls an action once, on the next mouse press anywhere in the program, then stops
/// watching. The press itself goes on to its window as usual.
/// </summary>
internal sealed class NextClickWatcher : IMessageFilter
{
    private const int LeftButtonDown = 0x0201;
    private const int RightButtonDown = 0x0204;
    private const int MiddleButtonDown = 0x0207;
    private const int FrameLeftButtonDown = 0x00A1;

    private readonly Form _form;
    private readonly Action _action;
    private bool _watching;

    public NextClickWatcher(Form form, Action action)
    {
        _form = form;
        _action = action;
    }

    public void Start()
    {
        if (!_watching)
        {
            _watching = true;
            Application.AddMessageFilter(this);
        }
    }

    public void Stop()
    {
        if (_watching)
        {
            _watching = false;
            Application.RemoveMessageFilter(this);
        }
    }

    public bool PreFilterMessage(ref Message m)
    {
        if (m.Msg is LeftButtonDown or RightButtonDown or MiddleButtonDown or FrameLeftButtonDown)
        {
            Stop();
            // Run once the press has reached its window, and only while the form is still there.
            if (!_form.IsDisposed)
            {
                _form.BeginInvoke(_action);
            }
        }

        return false;
    }
}
