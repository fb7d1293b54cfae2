namespace DRARIRA.Jigsaw.Core.Model;

/// <summary>
/// Where a window was left, for remembering it between runs.
/// </summary>
public sealed class WindowBounds
{
    public int X { get; set; }
    public int Y { get; set; }
    public int Width { get; set; }
    public int Height { get; set; }

    /// <summary>
    /// Every member is a value, so the shallow copy is a full one.
    /// </summary>
    public WindowBounds Clone() => (WindowBounds)MemberwiseClone();
}
