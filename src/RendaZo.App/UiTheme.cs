/*
 * Sets a window's background, foreground and toolbar brushes from a theme name: blue, dark and
 * silver use fixed colors, and any other name uses the system brushes.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace RendaZo.App;

/// <summary>Applies the selected theme to a window.</summary>
internal static class UiTheme
{
    public static void Apply(Window window, string theme)
    {
        // Matching ignores case, so "Dark" selects the dark colors.
        var normalized = theme.ToLowerInvariant();
        var (background, toolbar, foreground) = normalized switch
        {
            "blue" => (Hex("#d6e4f5"), Hex("#c3d6ee"), Brushes.Black),
            "dark" => (Hex("#2b2b2b"), Hex("#3a3a3a"), Brushes.White),
            "silver" => (Hex("#ececec"), Hex("#e2e2e2"), Brushes.Black),
            _ => (SystemColors.WindowBrush, SystemColors.ControlBrush, SystemColors.WindowTextBrush)
        };
        window.Background = background;
        window.Foreground = foreground;
        // The toolbar is looked up by name; if it is neither a Control nor a Border, it keeps its
        // background.
        if (window.FindName("MainToolBar") is Control bar) bar.Background = toolbar;
        else if (window.FindName("MainToolBar") is Border toolbarBorder) toolbarBorder.Background = toolbar;
    }

    private static SolidColorBrush Hex(string value)
    {
        var brush = (SolidColorBrush)new BrushConverter().ConvertFromString(value)!;
        // Frozen brushes cannot be modified afterwards.
        brush.Freeze();
        return brush;
    }
}
