/*
 * Keeps one running instance: a later launch forwards its file arguments to the first one and then
 * exits. The first instance shows the main window, opens its own files and also opens files
 * forwarded to it later.
 */
using System.IO;
using System.Linq;
using System.Windows;

namespace SelraRel;

public partial class App : Application
{
    private Host.SingleInstance? _instance;

    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);

        // Arguments starting with a dash are treated as switches and skipped, as are paths that do
        // not exist.
        var paths = e.Args.Where(a => !a.StartsWith('-') && File.Exists(a)).ToArray();
        _instance = new Host.SingleInstance();

        if (!_instance.IsFirst)
        {
            if (paths.Length > 0)
                Host.SingleInstance.Forward(paths);
            Shutdown();
            return;
        }

        var window = new MainWindow();
        MainWindow = window;
        _instance.Listen(files =>
        {
            // Moves onto the window's own thread before touching the window.
            window.Dispatcher.Invoke(() =>
            {
                window.BringToFront();
                foreach (var f in files) window.OpenFile(f);
            });
        });

        window.Show();
        foreach (var p in paths) window.OpenFile(p);
    }

    protected override void OnExit(ExitEventArgs e)
    {
        _instance?.Dispose();
        base.OnExit(e);
    }
}
