using System.IO;
using System.Runtime.InteropServices;
using Microsoft.Win32;

namespace SelraRel.Host;

/// <summary>
/// "Deschide cu SelraRel" for the current user: a ProgId that opens the exe with the file, listed
/// under OpenWithProgids of each extension. Nothing is taken from the user's own default choice.
/// </summary>
public static class FileAssociations
{
    private const string ProgId = "SelraRel.Document";

    /// <summary>The extensions DocumentKinds.FromPath knows.</summary>
    private static readonly string[] Extensions = [".xlsx", ".xlsm", ".xls", ".csv", ".tsv", ".docx", ".doc", ".rtf", ".pdf"];

    public static void Register()
    {
        var exe = Environment.ProcessPath;
        if (exe is null) return;
        try
        {
            using var classes = Registry.CurrentUser.CreateSubKey(@"Software\Classes");
            using (var prog = classes.CreateSubKey(ProgId))
            {
                prog.SetValue("", "Document SelraRel");
                using (var icon = prog.CreateSubKey("DefaultIcon")) icon.SetValue("", $"\"{exe}\",0");
                using (var command = prog.CreateSubKey(@"shell\open\command")) command.SetValue("", $"\"{exe}\" \"%1\"");
            }
            foreach (var ext in Extensions)
            {
                using var list = classes.CreateSubKey(ext + @"\OpenWithProgids");
                list.SetValue(ProgId, Array.Empty<byte>(), RegistryValueKind.None);
            }
        }
        // A locked or read-only registry only costs the "open with" entries, never the start.
        catch (Exception ex) when (ex is UnauthorizedAccessException or System.Security.SecurityException or IOException) { return; }
        Notify();
    }

    public static void Unregister()
    {
        try
        {
            using var classes = Registry.CurrentUser.OpenSubKey(@"Software\Classes", writable: true);
            if (classes is null) return;
            classes.DeleteSubKeyTree(ProgId, throwOnMissingSubKey: false);
            foreach (var ext in Extensions)
            {
                using var list = classes.OpenSubKey(ext + @"\OpenWithProgids", writable: true);
                list?.DeleteValue(ProgId, throwOnMissingValue: false);
            }
        }
        catch (Exception ex) when (ex is UnauthorizedAccessException or System.Security.SecurityException or IOException) { return; }
        Notify();
    }

    // SHCNE_ASSOCCHANGED with SHCNF_IDLIST: Explorer reloads its associations.
    private static void Notify() => SHChangeNotify(0x08000000, 0x0000, IntPtr.Zero, IntPtr.Zero);

    [DllImport("shell32.dll")]
    private static extern void SHChangeNotify(int eventId, uint flags, IntPtr item1, IntPtr item2);
}
