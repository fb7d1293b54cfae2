using System.Text.Json;
using System.Text.Json.Serialization;

namespace DRARIRA.Jigsaw.Core.Model;

/// <summary>
/// Everything that describes a puzzle itself: its picture, its grid, and the
/// shape of every piece. None of it changes once a puzzle has been cut.
/// </summary>
/// <remarks>
/// All the sizes are in pixels of the original image; piece <c>i</c> is drawn
/// at <c>(Column * CellWidth - Margin, Row * CellHeight - Margin)</c>, i.e. at
/// <c>((i % Columns) * CellWidth - Margin, (i / Columns) * CellHeight - Margin)</c>.
/// Each piece's graphic is <see cref="PieceWidth" /> by <see cref="PieceHeight" />:
/// its core cell extended by a <see cref="Margin" /> on every side.
///
/// The board those pieces are laid out on is at least as large as the picture
/// itself.
/// </remarks>
public sealed class PuzzleManifest
{
    public const int CurrentFormatVersion = 1;

    public int FormatVersion { get; set; } = CurrentFormatVersion;
    public string Id { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public string OriginalFileName { get; set; } = string.Empty;
    public DateTime CreatedUtc { get; set; }
    public DateTime? LastSavedUtc { get; set; }
    public DateTime? SolvedUtc { get; set; }

    [JsonConverter(typeof(JsonStringEnumConverter<PuzzleStatus>))]
    public PuzzleStatus Status { get; set; }

    public int Rows { get; set; }
    public int Columns { get; set; }
    [JsonIgnore]
    public int PieceCount => Rows * Columns;

    public int CellWidth { get; set; }
    public int CellHeight { get; set; }
    public int Margin { get; set; }

    public int ImageWidth { get; set; }
    public int ImageHeight { get; set; }

    /// <summary>The size of the board the pieces are laid out on, no smaller than the picture.</summary>
    public int BoardWidth { get; set; }
    public int BoardHeight { get; set; }

    public bool RotationEnabled { get; set; }

    [JsonIgnore]
    public int PieceWidth => CellWidth + 2 * Margin;

    [JsonIgnore]
    public int PieceHeight => CellHeight + 2 * Margin;

    /// <summary>
    /// The shape of each edge between two vertically neighbouring pieces, as
    /// seen from the upper one: +1 where it holds a tab and -1 where it has a
    /// pocket. The lower piece sees the opposite.
    /// </summary>
    public List<int> HorizontalEdges { get; set; } = [];

    /// <summary>
    /// Same rule sideways, seen from the left piece: Rows × (Columns - 1) entries, row by row.
    /// </summary>
    public List<int> VerticalEdges { get; set; } = [];

    public PieceEdges GetEdges(int row, int column)
    {
        // An inner edge is flipped for the second piece, so a tab on one side is always a pocket
        // on the other.
        var top = row == 0 ? 0 : -HorizontalEdges[(row - 1) * Columns + column];
        var bottom = row == Rows - 1 ? 0 : HorizontalEdges[row * Columns + column];
        // Each row has Columns - 1 vertical edges; for 3 columns, row 1 column 2 reads entry 1 × 2
        // + 1 = 3.
        var left = column == 0 ? 0 : -VerticalEdges[row * (Columns - 1) + (column - 1)];
        var right = column == Columns - 1 ? 0 : VerticalEdges[row * (Columns - 1) + column];

        return new PieceEdges(top, right, bottom, left);
    }

    public void Validate()
    {
        // Older formats pass unchanged; only newer ones are refused.
        if (FormatVersion > CurrentFormatVersion)
        {
            throw new InvalidDataException("The puzzle is from a newer version.");
        }

        if (!Guid.TryParseExact(Id, "N", out _))
        {
            throw new InvalidDataException("The puzzle id is not valid.");
        }

        // The cells must tile the picture exactly: 8 columns of 50 pixels need an ImageWidth of
        // 400.
        var valid = Rows >= 1 && Columns >= 1
            && CellWidth >= 1 && CellHeight >= 1
            && Margin >= 0
            && ImageWidth == Columns * CellWidth && ImageHeight == Rows * CellHeight
            && BoardWidth >= ImageWidth && BoardHeight >= ImageHeight;

        if (!valid)
        {
            throw new InvalidDataException("The puzzle grid is not valid.");
        }

        // A 6×8 grid needs 5 × 8 = 40 horizontal and 6 × 7 = 42 vertical edges.
        var validShapes = HorizontalEdges.Count == (Rows - 1) * Columns
            && VerticalEdges.Count == Rows * (Columns - 1);

        if (!validShapes)
        {
            throw new InvalidDataException("The puzzle's piece shapes are not valid.");
        }
    }
}
