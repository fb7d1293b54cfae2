namespace DRARIRA.Jigsaw.App.Play;

/// <summary>
/// The finished picture in a window of its own, fitted to the window at its own shape. The
/// picture belongs to the caller, who disposes it.
/// </summary>
internal sealed class PictureForm : Form
{
    private readonly Image _picture;

    public PictureForm(Image picture, string title)
    {
        _picture = picture;
        Text = title;
        FormBorderStyle = FormBorderStyle.SizableToolWindow;
        ShowInTaskbar = false;
        StartPosition = FormStartPosition.Manual;
        MinimumSize = new Size(120, 90);
        Controls.Add(new PictureBox { Dock = DockStyle.Fill, Image = picture, SizeMode = PictureBoxSizeMode.Zoom });
    }

    /// <summary>The largest window within <paramref name="maximum" /> that shows the whole picture at its own shape.</summary>
    public Size FitPicture(Size maximum)
    {
        var frame = Size - ClientSize;
        var scale = Math.Min(
            (maximum.Width - frame.Width) / (double)_picture.Width,
            (maximum.Height - frame.Height) / (double)_picture.Height);

        return new Size(
            Math.Max(1, (int)(_picture.Width * scale)) + frame.Width,
            Math.Max(1, (int)(_picture.Height * scale)) + frame.Height);
    }
}
