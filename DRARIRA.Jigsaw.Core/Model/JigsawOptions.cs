/*
 * Holds the player's library-wide settings with their defaults, and copies them so that each copy
 * gets its own window bounds.
 */
namespace DRARIRA.Jigsaw.Core.Model;

/// <summary>
/// Options saved with the jigsaw library rather than with the program.
/// </summary>
public sealed class JigsawOptions
{
    public const int StandardPieceCount = 48;
    public const int StandardDrawerWidth = 320;

    public int DefaultPieceCount { get; set; } = StandardPieceCount;
    public bool PlaySounds { get; set; } = true;
    public bool ShowPicture { get; set; } = true;
    public int DrawerWidth { get; set; } = StandardDrawerWidth;
    public bool RotatePieces { get; set; }
    public WindowBounds? PictureBounds { get; set; }

    public JigsawOptions Clone()
    {
        var copy = (JigsawOptions)MemberwiseClone();

        // MemberwiseClone would leave both copies sharing one bounds object, so copying it keeps
        // one copy's bound edits out of the other.
        copy.PictureBounds = PictureBounds?.Clone();

        return copy;
    }
}
