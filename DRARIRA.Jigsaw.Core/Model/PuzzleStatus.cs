namespace DRARIRA.Jigsaw.Core.Model;

/// <summary>
/// Lifecycle state of a saved puzzle: not yet started, in progress, or solved.
/// </summary>
public enum PuzzleStatus
{
    /// <summary>
    /// Members take implicit values 0, 1 and 2; reordering or inserting members changes them.
    /// </summary>
    NotStarted,
    InProgress,
    Solved
}
