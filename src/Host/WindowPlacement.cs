using System.IO;
using System.Text.Json;
using System.Windows;

namespace SelraRel.Host;

/// <summary>The window's last normal bounds and whether it was maximized, kept in AppInfo.DataFolder.</summary>
public static class WindowPlacement
{
    private sealed record Placement(double Left, double Top, double Width, double Height, bool Maximized);

    private static string FilePath => Path.Combine(AppInfo.DataFolder, "fereastra.json");

    /// <summary>
    /// Places the window as it was saved and sets WindowStartupLocation to Manual. With no file, an
    /// unreadable one, or bounds off every screen, the window is left as it is.
    /// </summary>
    public static void Restore(Window window)
    {
        try
        {
            if (!File.Exists(FilePath)) return;
            var p = JsonSerializer.Deserialize<Placement>(File.ReadAllText(FilePath));
            if (p is null || p.Width < window.MinWidth || p.Height < window.MinHeight) return;
            var screen = new Rect(SystemParameters.VirtualScreenLeft, SystemParameters.VirtualScreenTop,
                SystemParameters.VirtualScreenWidth, SystemParameters.VirtualScreenHeight);
            if (!screen.IntersectsWith(new Rect(p.Left, p.Top, p.Width, p.Height))) return;
            window.WindowStartupLocation = WindowStartupLocation.Manual;
            (window.Left, window.Top, window.Width, window.Height) = (p.Left, p.Top, p.Width, p.Height);
            if (p.Maximized) window.WindowState = WindowState.Maximized;
        }
        catch (Exception ex) when (ex is IOException or JsonException or UnauthorizedAccessException) { }
    }

    public static void Save(Window window)
    {
        // RestoreBounds holds the normal bounds while the window is maximized or minimized.
        var bounds = window.WindowState == WindowState.Normal
            ? new Rect(window.Left, window.Top, window.Width, window.Height)
            : window.RestoreBounds;
        if (bounds.IsEmpty) return;
        try
        {
            File.WriteAllText(FilePath, JsonSerializer.Serialize(new Placement(bounds.Left, bounds.Top, bounds.Width, bounds.Height,
                window.WindowState == WindowState.Maximized)));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
    }
}
