using System.IO;

namespace SelraRel.Host;

/// <summary>Where the page lives: the build copies web/dist into wwwroot beside the executable.</summary>
public static class WebHost
{
    public static string WwwRoot => Path.Combine(AppContext.BaseDirectory, "wwwroot");

    /// <summary>selrarel.local is mapped onto WwwRoot by MainWindow.</summary>
    public const string StartUrl = "https://selrarel.local/index.html";
}
