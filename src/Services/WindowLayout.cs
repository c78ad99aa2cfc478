using System.Windows;

namespace PrileVio.Services;

/// <summary>Fits the windows to the screen's work area.</summary>
public static class WindowLayout
{
    /// <summary>
    /// Scales the design size by one factor so that it fits the available size, never above the
    /// design size: 1120x730 in 640x400 gives about 613.7x400.
    /// </summary>
    public static Size FitSize(double availableWidth, double availableHeight, double width, double height)
    {
        double scale = Math.Min(1, Math.Min(availableWidth / width, availableHeight / height));
        return new Size(width * scale, height * scale);
    }

    /// <summary>
    /// Sizes the window to fit the screen's work area; the Viewbox inside scales the content.
    /// </summary>
    public static void Attach(Window window, double width, double height)
    {
        Size size = FitSize(SystemParameters.WorkArea.Width, SystemParameters.WorkArea.Height, width, height);
        window.Width = size.Width;
        window.Height = size.Height;
    }
}
