using System.Runtime.CompilerServices;

namespace DRARIRA.Jigsaw.App;

internal static class ControlExtensions
{
    /// <summary>Each control's resolution, read once: the drawers ask for it on every paint and drag.</summary>
    private static readonly ConditionalWeakTable<Control, object> _dpi = new();

    /// <summary>
    /// A length in 96-DPI units at the control's own resolution; Mono's controls lack the
    /// built-in member of this name.
    /// </summary>
    public static int LogicalToDeviceUnits(this Control control, int value) =>
        (int)Math.Round(value * (float)_dpi.GetValue(control, ReadDpi) / 96f);

    private static object ReadDpi(Control control)
    {
        using var graphics = control.CreateGraphics();
        return graphics.DpiX;
    }
}
