using System.Text.Json.Serialization;

namespace DRARIRA.Jigsaw.Core.Model;

/// <summary>Where one piece is and how it is turned.</summary>
public sealed class PieceState
{
    /// <summary><see cref="Drawer" /> when the piece is on the jigsaw's board.</summary>
    public const int OnBoard = -1;

    /// <summary>How many drawers the pieces can be sorted into.</summary>
    public const int DrawerCount = 2;

    /// <summary>The piece's Row * Columns + Column, i.e. its index into the puzzle's lists.</summary>
    public int Index { get; set; }

    public int Row { get; set; }
    public int Column { get; set; }

    /// <summary>
    /// Where the piece's own origin sits on the jigsaw's board: the piece drawn
    /// at (0, 0).
    /// </summary>
    public double X { get; set; }

    public double Y { get; set; }

    public int Rotation { get; set; }

    /// <summary>
    /// 1-based id of the connected group of pieces; 0 while the player is
    /// holding the piece or it is not next to any neighbour. Pieces keep the
    /// same group id until the group is pulled apart.
    /// </summary>
    public int GroupId { get; set; }

    /// <summary>
    /// Whereabouts within the piece's drawer the piece sits while it is not
    /// on the board.
    /// </summary>
    public int DrawerSlot { get; set; }

    /// <summary>The drawer the piece rests in, from 0 up to <see cref="DrawerCount" />, or <see cref="OnBoard" />.</summary>
    public int Drawer { get; set; } = OnBoard;

    [JsonIgnore]
    public bool IsOnBoard => Drawer == OnBoard;

    /// <summary>
    /// Every member is a value, so the shallow copy is a full one.
    /// </summary>
    public PieceState Clone() => (PieceState)MemberwiseClone();
}
