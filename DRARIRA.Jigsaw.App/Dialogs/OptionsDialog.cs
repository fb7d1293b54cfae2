using DRARIRA.Jigsaw.Core.Audio;
using DRARIRA.Jigsaw.Core.Model;

namespace DRARIRA.Jigsaw.App.Dialogs;

/// <summary>Edits a copy of the options that a new puzzle and the sounds follow.</summary>
internal sealed class OptionsDialog : Form
{
    private readonly CheckBox _rotateBox = new() { Text = "&Turn pieces in new puzzles", AutoSize = true };
    private readonly NumericUpDown _countBox = new() { Minimum = NewPuzzleDialog.MinimumPieceCount, Maximum = NewPuzzleDialog.MaximumPieceCount };
    private readonly CheckBox _soundsBox = new() { Text = "&Play a snap when pieces join", AutoSize = true };

    public OptionsDialog(JigsawOptions options, string rootDirectory)
    {
        Options = options.Clone();
        _rotateBox.Checked = Options.RotatePieces;
        _countBox.Value = Math.Clamp(Options.DefaultPieceCount, NewPuzzleDialog.MinimumPieceCount, NewPuzzleDialog.MaximumPieceCount);
        _soundsBox.Checked = Options.PlaySounds;

        var okButton = new Button { Text = "OK", AutoSize = true, DialogResult = DialogResult.OK };
        var soundNote = new Label
        {
            Text = $"A sound of your own plays instead when it is saved as {SnapSound.OverrideFileName} in {rootDirectory}",
            MaximumSize = new Size(360, 0),
            AutoSize = true,
            ForeColor = SystemColors.GrayText
        };

        Text = "Options";
        AcceptButton = okButton;
        CancelButton = DialogLayout.Build(this, okButton,
            (string.Empty, _rotateBox),
            ("&Pieces in a new puzzle:", _countBox),
            (string.Empty, _soundsBox),
            (string.Empty, soundNote));
    }

    /// <summary>The edited copy; the caller's options are untouched.</summary>
    public JigsawOptions Options { get; }

    protected override void OnFormClosing(FormClosingEventArgs e)
    {
        if (DialogResult == DialogResult.OK)
        {
            Options.RotatePieces = _rotateBox.Checked;
            Options.DefaultPieceCount = (int)_countBox.Value;
            Options.PlaySounds = _soundsBox.Checked;
        }

        base.OnFormClosing(e);
    }
}
