using DRARIRA.Jigsaw.App.Common;
using DRARIRA.Jigsaw.Core.Generation;
using DRARIRA.Jigsaw.Core.Model;
using DRARIRA.Jigsaw.Core.Storage;

namespace DRARIRA.Jigsaw.App.Dialogs;

/// <summary>
/// Asks for a picture, a name, a piece count and whether pieces are turned, then cuts the
/// puzzle into the library. The dialog stays open when the cut fails.
/// </summary>
internal sealed class NewPuzzleDialog : Form
{
    public const int MinimumPieceCount = 4;
    public const int MaximumPieceCount = 1000;

    private readonly PuzzleLibrary _library;
    private readonly TextBox _pictureBox = new() { Width = 320 };
    private readonly TextBox _nameBox = new() { Width = 320 };
    private readonly NumericUpDown _countBox = new() { Minimum = MinimumPieceCount, Maximum = MaximumPieceCount };
    private readonly CheckBox _rotateBox = new() { Text = "&Turn pieces (right-click turns them back)", AutoSize = true };

    public NewPuzzleDialog(PuzzleLibrary library, JigsawOptions options, string? picturePath)
    {
        _library = library;
        _countBox.Value = Math.Clamp(options.DefaultPieceCount, MinimumPieceCount, MaximumPieceCount);
        _rotateBox.Checked = options.RotatePieces;

        var browseButton = new Button { Text = "&Browse...", AutoSize = true };
        browseButton.Click += (_, _) => Browse();

        var okButton = new Button { Text = "Cut", AutoSize = true };
        okButton.Click += (_, _) => CutPuzzle();

        Text = "New Puzzle";
        AcceptButton = okButton;
        CancelButton = DialogLayout.Build(this, okButton,
            ("&Picture:", DialogLayout.Row(_pictureBox, browseButton)),
            ("&Name:", _nameBox),
            ("Pie&ces:", _countBox),
            (string.Empty, _rotateBox));

        if (picturePath is not null)
        {
            ChoosePicture(picturePath);
        }
    }

    /// <summary>The puzzle that was cut, once the dialog closes with OK.</summary>
    public PuzzleManifest? Manifest { get; private set; }

    private void Browse()
    {
        using var dialog = new OpenFileDialog
        {
            Title = "Choose a Picture",
            Filter = "Pictures|*.jpg;*.jpeg;*.png;*.bmp;*.gif;*.tif;*.tiff|All files|*.*"
        };

        if (dialog.ShowDialog(this) == DialogResult.OK)
        {
            ChoosePicture(dialog.FileName);
        }
    }

    private void ChoosePicture(string path)
    {
        // A name the player typed is kept; one taken from the previous picture follows the new one.
        var previousName = Path.GetFileNameWithoutExtension(_pictureBox.Text);
        if (_nameBox.Text.Trim().Length == 0 || _nameBox.Text == previousName)
        {
            _nameBox.Text = Path.GetFileNameWithoutExtension(path);
        }

        _pictureBox.Text = path;
    }

    private void CutPuzzle()
    {
        var picture = _pictureBox.Text.Trim();
        var name = _nameBox.Text.Trim();

        if (!File.Exists(picture))
        {
            UiHelpers.ShowError(this, "Choose the picture to cut into a puzzle.");
            return;
        }

        if (name.Length == 0)
        {
            UiHelpers.ShowError(this, "Give the puzzle a name.");
            return;
        }

        try
        {
            UseWaitCursor = true;
            Manifest = PuzzleGenerator.Create(_library, picture, name, (int)_countBox.Value, _rotateBox.Checked, new Random());
            DialogResult = DialogResult.OK;
        }
        catch (Exception ex) when (UiHelpers.IsFileFailure(ex))
        {
            UiHelpers.ShowError(this, "The picture could not be cut into a puzzle.\n\n" + ex.Message);
        }
        finally
        {
            UseWaitCursor = false;
        }
    }
}
