namespace DRARIRA.Jigsaw.Core.Model;

/// <summary>
/// How each edge of a piece bulges or dents. +1 sticks out, -1 is a pocket for
/// the neighbouring piece's tab, and 0 is the border edge of the puzzle.
/// </summary>
public readonly record struct PieceEdges(int Top, int Right, int Bottom, int Left)
{
    /// <summary>
    /// True for every piece on the outside, corners included; a 1×1 puzzle's only piece is all
    /// border.
    /// </summary>
    public bool IsBorder => Top == 0 || Right == 0 || Bottom == 0 || Left == 0;
}
