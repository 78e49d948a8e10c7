using Velopack;
using SelraRel.Host;

namespace SelraRel;

public static class Program
{
    [STAThread]
    public static void Main()
    {
        // Velopack hooks run first and may exit the process during install, update or uninstall,
        // before any WPF object exists.
        VelopackApp.Build()
            .OnAfterInstallFastCallback(_ => FileAssociations.Register())
            .OnAfterUpdateFastCallback(_ => FileAssociations.Register())
            .OnBeforeUninstallFastCallback(_ => FileAssociations.Unregister())
            .Run();

        // Register opening-file handlers also on a normal start, so a per-user
        // install pointing at a new exe path heals itself.
        FileAssociations.Register();

        // The app is started by hand so Velopack runs ahead of WPF startup.
        var app = new App();
        app.InitializeComponent();
        app.Run();
    }
}
