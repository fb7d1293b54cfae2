/*
 * Carries the dragged pieces and the pointer's screen position; a PieceDropping handler sets
 * Handled to stop BoardCanvas from dropping the groups itself.
 */
using DRARIRA.Jigsaw.Core.Model;

namespace DRARIRA.Jigsaw.App.Board;

internal sealed class PieceDragEventArgs : EventArgs
{
    public PieceDragEventArgs(IReadOnlyList<PieceState> pieces, Point screenLocation)
    {
        Pieces = pieces;
        ScreenLocation = screenLocation;
    }

    public IReadOnlyList<PieceState> Pieces { get; }
    public Point ScreenLocation { get; }
    public bool Handled { get; set; }
}
