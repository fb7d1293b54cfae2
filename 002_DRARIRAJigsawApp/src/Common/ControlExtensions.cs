namespace DRARIRA.Jigsaw.App;

internal static class ControlExtensions
{
    /// <summary>
    /// A length in 96-DPI units at the control's own resolution; Mono's controls lack the
    /// built-in member of this name.
    /// </summary>
    public static int LogicalToDeviceUnits(this Control control, int value)
    {
        using var graphics = control.CreateGraphics();
        return (int)Math.Round(value * graphics.DpiX / 96f);
    }
}
