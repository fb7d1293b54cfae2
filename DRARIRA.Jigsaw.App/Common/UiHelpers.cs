using System.Diagnostics;
using System.Runtime.InteropServices;

namespace DRARIRA.Jigsaw.App.Common;

/// <summary>The message boxes, wording and formats every window shares.</summary>
internal static class UiHelpers
{
    public const string ProductName = "DRARIRA Jigsaw";

    private static Icon? _icon;

    /// <summary>
    /// The failures of files and pictures that a window reports and survives: the same ones the
    /// library sets aside when it shrinks puzzles.
    /// </summary>
    public static bool IsFileFailure(Exception exception) =>
        exception is IOException or UnauthorizedAccessException or InvalidDataException or ExternalException or OutOfMemoryException;

    public static void ShowError(IWin32Window owner, string text) =>
        MessageBox.Show(owner, text, ProductName, MessageBoxButtons.OK, MessageBoxIcon.Error);

    public static void ShowInformation(IWin32Window owner, string text) =>
        MessageBox.Show(owner, text, ProductName, MessageBoxButtons.OK, MessageBoxIcon.Information);

    public static bool Confirm(IWin32Window owner, string text) =>
        MessageBox.Show(owner, text, ProductName, MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes;

    /// <summary>"1 puzzle", "3 loose pieces".</summary>
    public static string CountOf(int count, string noun) => $"{count} {noun}{(count == 1 ? string.Empty : "s")}";

    /// <summary>A stored UTC time in the user's own time and format.</summary>
    public static string FormatDate(DateTime? utc) => utc is { } value ? value.ToLocalTime().ToString("g") : "never";

    /// <summary>"4:05", or "1:04:05" from an hour on.</summary>
    public static string FormatTime(int seconds)
    {
        var time = TimeSpan.FromSeconds(seconds);
        return time.TotalHours >= 1 ? $"{(int)time.TotalHours}:{time:mm\\:ss}" : time.ToString(@"m\:ss");
    }

    /// <summary>Gives the window the program's own icon.</summary>
    public static void ApplyIcon(Form form) => form.Icon = _icon ??= Icon.ExtractAssociatedIcon(Application.ExecutablePath);

    /// <summary>Shows the folder in the desktop's file browser.</summary>
    public static void OpenFolder(IWin32Window owner, string path)
    {
        try
        {
            Process.Start(new ProcessStartInfo(path) { UseShellExecute = true })?.Dispose();
        }
        catch (Exception exception) when (IsFileFailure(exception) || exception is InvalidOperationException)
        {
            ShowError(owner, "The folder could not be opened.\n\n" + exception.Message);
        }
    }
}
