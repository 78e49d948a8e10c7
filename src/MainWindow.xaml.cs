/*
 * Hosts the whole interface in a WebView2 control that loads pages from a local web folder and
 * serves open documents through intercepted requests. File paths from the command line, from the
 * single-instance channel and from drag and drop all go through OpenFile. OpenFile queues them
 * until the first successful navigation, then emits the bridge's result for each one to the page.
 * Background update checks announce downloaded versions to the page the same way. SetDirtyCount
 * records the unsaved count that closing checks before it saves the window placement.
 */
using System.ComponentModel;
using System.IO;
using System.Windows;
using System.Windows.Media;
using Microsoft.Web.WebView2.Core;
using SelraRel.Host;
using SelraRel.Updater;

namespace SelraRel;

public sealed partial class MainWindow : Window
{
    private readonly Microsoft.Web.WebView2.Wpf.WebView2 _web = new();
    private readonly DocumentSession _session = new();
    private readonly UpdateService _updates = new();
    /// <summary>
    /// Cancelled when the window closes, which ends the background update loop.
    /// </summary>
    private readonly CancellationTokenSource _shutdown = new();
    /// <summary>
    /// Holds paths that arrive before the page is ready; the first successful navigation empties
    /// it.
    /// </summary>
    private readonly List<string> _queued = new();
    private HostBridge? _bridge;
    /// <summary>
    /// Set by the first successful NavigationCompleted and never reset afterwards.
    /// </summary>
    private bool _ready;
    private int _dirtyCount;

    public MainWindow()
    {
        Title = "SelraRel";
        Width = 1280;
        Height = 820;
        MinWidth = 720;
        MinHeight = 480;
        WindowStartupLocation = WindowStartupLocation.CenterScreen;
        Background = new SolidColorBrush(Color.FromRgb(237, 240, 244));
        WindowPlacement.Restore(this);
        // Restore leaves CenterScreen only when it did not place the window, so reaching this branch
        // means no saved placement: clamp to the work area and start maximized.
        if (WindowStartupLocation == WindowStartupLocation.CenterScreen)
        {
            var area = SystemParameters.WorkArea;
            // With the 1280 by 820 default and a 1366 by 728 work area, this gives 1280 by 728,
            // the size used when the user restores the window from maximized.
            Width = Math.Min(Width, area.Width);
            Height = Math.Min(Height, area.Height);
            WindowState = WindowState.Maximized;
        }

        AllowDrop = true;
        // The control ignores external drops so that the window's Drop handler receives the files
        // and routes them through OpenFile.
        _web.AllowExternalDrop = false;
        Drop += OnDrop;

        Content = _web;
        Loaded += async (_, _) => await InitializeAsync();
        Closing += OnClosing;
        Closed += (_, _) => _shutdown.Cancel();
    }

    public void OpenFile(string path)
    {
        Diag($"OpenFile ready={_ready} bridge={_bridge != null} {Path.GetFileName(path)}");
        // Until the bridge exists and the page has finished its first navigation, paths are only
        // queued; the NavigationCompleted handler replays them.
        if (!_ready || _bridge is null) { _queued.Add(path); return; }
        Dispatcher.Invoke(() =>
        {
            // Open returns the description sent to the page as an open-file event; any failure
            // shows a warning that names only the file, not its folder.
            try { _bridge.Emit("open-file", _bridge.Open(path)); }
            catch (Exception ex)
            {
                MessageBox.Show(this, "Nu am putut deschide " + Path.GetFileName(path) + ":\n\n" + ex.Message,
                    "SelraRel", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        });
    }

    public void BringToFront()
    {
        Dispatcher.Invoke(() =>
        {
            if (WindowState == WindowState.Minimized) WindowState = WindowState.Normal;
            Activate();
            // Switching Topmost on and then off lifts the window above the others without leaving
            // it pinned on top.
            Topmost = true;
            Topmost = false;
        });
    }

    private async Task InitializeAsync()
    {
        // The browser profile lives under the app data folder, so page storage persists between
        // runs.
        var environment = await CoreWebView2Environment.CreateAsync(null,
            Path.Combine(AppInfo.DataFolder, "WebView2"));
        await _web.EnsureCoreWebView2Async(environment);

        var core = _web.CoreWebView2!;
        // Context menus, zoom, swipe navigation, accelerator keys and dev tools are switched off
        // so the page behaves like an application surface; script dialogs stay enabled.
        core.Settings.AreDefaultContextMenusEnabled = false;
        core.Settings.IsStatusBarEnabled = false;
        core.Settings.IsSwipeNavigationEnabled = false;
        core.Settings.AreDefaultScriptDialogsEnabled = true;
        core.Settings.AreBrowserAcceleratorKeysEnabled = false;
        core.Settings.IsZoomControlEnabled = false;
        core.Settings.IsPinchZoomEnabled = false;
        _web.ZoomFactor = 1.0;
        core.Settings.AreDevToolsEnabled = false;

        var www = WebHost.WwwRoot;
        // Without the built web folder there is nothing to show, so the window says where it
        // looked and closes.
        if (!Directory.Exists(www))
        {
            MessageBox.Show(this, "Lipseste interfata din:\n" + www +
                "\n\nRuleaza `npm run build` in folderul web/.",
                "SelraRel", MessageBoxButton.OK, MessageBoxImage.Error);
            Close();
            return;
        }

        // selrarel.local is mapped onto the web folder, which is the origin the CORS headers below
        // allow.
        core.SetVirtualHostNameToFolderMapping("selrarel.local", www,
            CoreWebView2HostResourceAccessKind.Allow);
        // Only the document and payload prefixes on the documente host are intercepted; everything
        // on selrarel.local is served straight from the web folder.
        core.AddWebResourceRequestedFilter(HostBridge.DocumentHost + DocumentSession.ContentPath + "*",
            CoreWebView2WebResourceContext.All);
        core.AddWebResourceRequestedFilter(HostBridge.DocumentHost + DocumentSession.PayloadPath + "*",
            CoreWebView2WebResourceContext.All);
        core.WebResourceRequested += OnWebResourceRequested;

        _bridge = new HostBridge(core, _session, _updates, this);
        core.WebMessageReceived += (_, e) =>
        {
            // Only string messages reach the bridge; any other kind is ignored.
            if (e.TryGetWebMessageAsString() is { } message)
                _bridge.HandleMessage(message);
        };

        // When the renderer process dies, say so instead of leaving a blank page.
        core.ProcessFailed += (_, e) =>
        {
            var line = $"{DateTime.Now:HH:mm:ss} ProcessFailed: {e.ProcessFailedKind} " +
                       $"reason={e.Reason} exit={e.ExitCode} desc={e.ProcessDescription}";
            // A failed log write is swallowed so the warning still appears.
            try { File.AppendAllText(Path.Combine(AppInfo.DataFolder, "diag.log"), line + Environment.NewLine); }
            catch { }
            Dispatcher.Invoke(() => MessageBox.Show(this,
                "Randarea documentului a cedat. Documentele deschise s-au inchis." +
                Environment.NewLine + Environment.NewLine + line,
                "SelraRel", MessageBoxButton.OK, MessageBoxImage.Warning));
        };

        core.NavigationCompleted += (_, e) =>
        {
            Diag($"NavigationCompleted success={e.IsSuccess} status={e.WebErrorStatus} ready={_ready} coada={_queued.Count}");
            // Failed navigations and every navigation after the first are ignored, so the queue is
            // replayed at most once.
            if (!e.IsSuccess || _ready) return;
            _ready = true;
            // Copying and then clearing means the list is not iterated while it changes.
            var queued = _queued.ToArray();
            _queued.Clear();
            foreach (var path in queued) OpenFile(path);
        };

        _updates.StartBackgroundChecks(version =>
        {
            // The callback may run on the background check task, hence the dispatcher.
            Dispatcher.Invoke(() => _bridge?.Emit("update-ready", new { version }));
        }, _shutdown.Token);

        core.Navigate(WebHost.StartUrl);
    }

    /// <summary>
    /// Serves either a document's Bytes or its JSON Payload, depending on which prefix matched. For
    /// example, a request for /_date/d3 returns d3's Payload as JSON, while /_doc/d3 returns d3's
    /// Bytes with a content type derived from the file path.
    /// </summary>
    private void OnWebResourceRequested(object? sender, CoreWebView2WebResourceRequestedEventArgs e)
    {
        var requestPath = new Uri(e.Request.Uri).AbsolutePath;
        var doc = _session.ByContentUrl(requestPath);
        var payload = DocumentSession.IsPayloadUrl(requestPath);
        byte[]? body = payload ? doc?.Payload : doc?.Bytes;
        // Reached for unknown ids, for closed documents and for documents that lack the requested
        // field.
        if (body is null)
        {
            // The 404 still carries the CORS header so the page at selrarel.local sees the status
            // instead of an opaque network error.
            e.Response = _web.CoreWebView2!.Environment.CreateWebResourceResponse(
                null, 404, "Not Found", "Access-Control-Allow-Origin: https://selrarel.local");
            return;
        }

        var type = payload ? "application/json; charset=utf-8" : Documents.DocumentKinds.ContentType(doc!.Path);
        var stream = new MemoryStream(body, writable: false);
        // no-store keeps the browser from caching document content.
        e.Response = _web.CoreWebView2!.Environment.CreateWebResourceResponse(
            stream, 200, "OK",
            $"Content-Type: {type}\r\n" +
            $"Content-Length: {body.Length}\r\n" +
            "Access-Control-Allow-Origin: https://selrarel.local\r\n" +
            "Cache-Control: no-store");
    }

    private void OnDrop(object sender, DragEventArgs e)
    {
        // Drops that do not carry file paths are ignored.
        if (e.Data.GetData(DataFormats.FileDrop) is not string[] paths) return;
        foreach (var path in paths) OpenFile(path);
        Activate();
    }

    /// <summary>Diagnostic only — written when SELRAREL_DIAG=1.</summary>
    private static void Diag(string line)
    {
        // Only the exact value 1 enables logging; write errors are ignored.
        if (Environment.GetEnvironmentVariable("SELRAREL_DIAG") != "1") return;
        try { File.AppendAllText(Path.Combine(AppInfo.DataFolder, "diag.log"), $"{DateTime.Now:HH:mm:ss.fff} {line}" + Environment.NewLine); }
        catch { }
    }

    /// <summary>Records how many open documents have unsaved changes.</summary>
    public void SetDirtyCount(int count)
    {
        _dirtyCount = count;
    }

    private void OnClosing(object? sender, CancelEventArgs e)
    {
        if (_dirtyCount > 0)
        {
            // A single unsaved document gets its own wording; otherwise the count leads the
            // message, for example 3.
            var text = _dirtyCount == 1
                ? "Un document are modificari nesalvate.\n\nInchizi SelraRel oricum?"
                : $"{_dirtyCount} documente au modificari nesalvate.\n\nInchizi SelraRel oricum?";
            // No is the default button, so pressing Enter keeps the window open.
            var answer = MessageBox.Show(this, text, "SelraRel",
                MessageBoxButton.YesNo, MessageBoxImage.Warning, MessageBoxResult.No);
            if (answer != MessageBoxResult.Yes)
            {
                e.Cancel = true;
                return;
            }
        }
        // Reached only when the window will really close, so the placement is saved once, on that
        // close.
        WindowPlacement.Save(this);
    }
}
