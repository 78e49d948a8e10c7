using System.IO;
using System.IO.Pipes;

namespace SelraRel.Host;

/// <summary>
/// One SelraRel per user: the first instance holds a named mutex and listens on a named pipe; a
/// later one forwards its files there and exits.
/// </summary>
public sealed class SingleInstance : IDisposable
{
    private static readonly string Name = "SelraRel-" + Environment.UserName;
    private readonly Mutex _mutex;
    private readonly CancellationTokenSource _stop = new();

    public SingleInstance()
    {
        _mutex = new Mutex(true, Name, out var created);
        IsFirst = created;
    }

    public bool IsFirst { get; }

    /// <summary>
    /// Serves the pipe on a background thread; each connection brings one list of paths, one a
    /// line. Each list is handed on to the thread pool, so the pipe is free for the next start
    /// while the callback still works.
    /// </summary>
    public void Listen(Action<string[]> onFiles)
    {
        var thread = new Thread(() =>
        {
            while (!_stop.IsCancellationRequested)
            {
                try
                {
                    using var server = new NamedPipeServerStream(Name, PipeDirection.In, 1, PipeTransmissionMode.Byte, PipeOptions.Asynchronous);
                    server.WaitForConnectionAsync(_stop.Token).GetAwaiter().GetResult();
                    using var reader = new StreamReader(server);
                    var paths = reader.ReadToEnd().Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
                    if (paths.Length > 0) Task.Run(() => onFiles(paths));
                }
                catch (OperationCanceledException) { return; }
                // A client that broke off mid-way costs only its own message.
                catch (IOException) { }
            }
        }) { IsBackground = true, Name = "SelraRel.SingleInstance" };
        thread.Start();
    }

    /// <summary>Hands the paths to the first instance; gives up after a few seconds if it does not answer.</summary>
    public static void Forward(IEnumerable<string> paths)
    {
        using var client = new NamedPipeClientStream(".", Name, PipeDirection.Out);
        try { client.Connect(5000); }
        catch (TimeoutException) { return; }
        using var writer = new StreamWriter(client);
        writer.Write(string.Join('\n', paths));
    }

    public void Dispose()
    {
        _stop.Cancel();
        if (IsFirst)
        {
            // Only the thread that took the mutex may release it; the OS frees it at exit otherwise.
            try { _mutex.ReleaseMutex(); } catch (ApplicationException) { }
        }
        _mutex.Dispose();
    }
}
