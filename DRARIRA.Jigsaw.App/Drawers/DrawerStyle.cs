using DRARIRA.Jigsaw.App.Common;

namespace DRARIRA.Jigsaw.App.Drawers;

/// <summary>The look the drawer's view, slide and tabs share.</summary>
internal static class DrawerStyle
{
    public static readonly Color ContentsColor = Color.FromArgb(246, 242, 234);

    /// <summary>"Drawer 1 (3 pieces)": drawers are numbered from 1 for the player.</summary>
    public static string GetTitle(int drawer, int count) => $"Drawer {drawer + 1} ({UiHelpers.CountOf(count, "piece")})";
}
