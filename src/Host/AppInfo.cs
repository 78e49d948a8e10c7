using System.IO;
using System.Reflection;

namespace SelraRel.Host;

/// <summary>Where the app keeps its data, and which version it is.</summary>
public static class AppInfo
{
    /// <summary>%LOCALAPPDATA%\SelraRel, created on first use.</summary>
    public static string DataFolder
    {
        get
        {
            var dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "SelraRel");
            Directory.CreateDirectory(dir);
            return dir;
        }
    }

    /// <summary>The assembly's version, major.minor.build.</summary>
    public static string Version { get; } = typeof(AppInfo).Assembly.GetName().Version?.ToString(3) ?? "0.0.0";
}
