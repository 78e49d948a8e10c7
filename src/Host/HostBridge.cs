/*
 * Routes the page's JSON messages to host actions and sends replies back as {type, data} messages.
 * HandleMessage switches on the message type, finds the document by id in the DocumentSession, and
 * shows any exception as a warning box. Opening, creating and saving all go through Load and
 * Describe: Load fills an OpenDocument's bytes and serialized payload, and Describe builds the
 * FileDto the page uses to fetch them from DocumentHost. Each document gets at most one AiSession,
 * made on its first question. The session's tools run here for registru_nou and on the page
 * otherwise; a page result comes back as ai-tool-result and completes the task kept in _toolCalls
 * under its call id.
 */
using System.Collections.Concurrent;
using System.IO;
using System.Net.Http.Headers;
using System.Text.Json;
using System.Windows;
using Anthropic.Core;
using Anthropic.Models.Beta.Files;
using Microsoft.Web.WebView2.Core;
using SelraRel.Ai;
using SelraRel.Documents;
using SelraRel.Updater;

namespace SelraRel.Host;

/// <summary>
/// The host's side of the conversation with the page: the page's messages come in through
/// HandleMessage, the host's go out through Emit as {type, data}.
/// </summary>
public sealed class HostBridge
{
    /// <summary>The host that MainWindow intercepts for document bytes and payloads.</summary>
    public const string DocumentHost = "https://documente.selrarel.local";

    private readonly CoreWebView2 _core;
    private readonly DocumentSession _session;
    private readonly UpdateService _updates;
    private readonly MainWindow _window;
    /// <summary>
    /// Keyed by document id. Ask adds an entry on a document's first question, and a close message
    /// removes it after stopping that assistant.
    /// </summary>
    private readonly Dictionary<string, AiSession> _assistants = new();
    /// <summary>Tool calls sent to the page, by call id, with the document they belong to.</summary>
    private readonly ConcurrentDictionary<string, (string DocId, TaskCompletionSource<string> Result)> _toolCalls = new();

    public HostBridge(CoreWebView2 core, DocumentSession session, UpdateService updates, MainWindow window)
    {
        _core = core;
        _session = session;
        _updates = updates;
        _window = window;
    }

    /// <summary>Posts {type, data} to the page, always from the window's dispatcher.</summary>
    public void Emit(string type, object? data)
    {
        // The JSON is built on the calling thread and only the post is queued on the dispatcher,
        // because CoreWebView2 must be used from its UI thread. InvokeAsync does not wait, so Emit
        // returns before the page gets the message, and calls made from one thread keep their
        // order.
        var json = JsonSerializer.Serialize(new { type, data }, UniverJson.Options);
        _window.Dispatcher.InvokeAsync(() => _core.PostWebMessageAsJson(json));
    }

    public void HandleMessage(string message)
    {
        // Text returns null for a missing or non-string property, so id is null when the page
        // sends none.
        using var parsed = JsonDocument.Parse(message);
        var m = parsed.RootElement;
        var id = Text(m, "id");
        try
        {
            switch (Text(m, "type"))
            {
                case "ready":
                    // Ensure runs before List, so the template list sent with app-info is built
                    // after it.
                    DocTemplates.Ensure();
                    Emit("app-info", new { version = AppInfo.Version, channel = _updates.Channel, templates = DocTemplates.List() });
                    break;
                case "open":
                    // Each chosen file goes through the window's OpenFile. A cancelled dialog does
                    // nothing.
                    var dialog = new Microsoft.Win32.OpenFileDialog { Filter = DocumentKinds.OpenFilter, Multiselect = true };
                    if (dialog.ShowDialog(_window) == true)
                        foreach (var file in dialog.FileNames) _window.OpenFile(file);
                    break;
                case "new-doc":
                    // Without a template id the new document starts empty.
                    Emit("open-file", NewDocument(Text(m, "template")));
                    break;
                case "save":
                    // Required throws for a null or unknown id, and the catch below shows that
                    // message.
                    Save(m, Required(id));
                    break;
                case "close":
                    // The assistant is stopped before it is dropped, so its pending tool calls are
                    // cancelled while they can still be found by document id.
                    StopAssistant(id!);
                    _assistants.Remove(id!);
                    _session.Close(id!);
                    break;
                case "dirty":
                    // count must be a number property. Otherwise GetProperty or GetInt32 throws
                    // and the error is shown as a warning.
                    _window.SetDirtyCount(m.GetProperty("count").GetInt32());
                    break;
                case "letterhead":
                    var doc = Required(id);
                    var template = DocTemplates.Find(Text(m, "template")) ?? throw new InvalidOperationException("Sablonul nu mai exista.");
                    // Only a Word document that already has a file takes a letterhead. The
                    // template is applied to that file, then Load re-reads it and open-file sends
                    // the page the changed content.
                    if (doc.Kind != DocumentKind.Doc || doc.IsNew) throw new InvalidOperationException("Antetul se pune pe un document Word salvat.");
                    DocTemplates.ApplyLetterhead(doc.Path, template.Path);
                    Emit("open-file", Load(doc));
                    break;
                case "image":
                    // The image is kept under the page's key until the next save hands
                    // PendingImages to DocWriter. contentType defaults to PNG, and bad base64 or a
                    // missing size property throws and is shown as a warning.
                    Required(id).PendingImages[Text(m, "key")!] = new PendingImage(Convert.FromBase64String(Text(m, "data")!),
                        Text(m, "contentType") ?? "image/png", m.GetProperty("widthPt").GetDouble(), m.GetProperty("heightPt").GetDouble());
                    break;
                case "ai-ask":
                    Ask(Required(id), Text(m, "question") ?? "", Text(m, "context"));
                    break;
                case "ai-stop":
                    StopAssistant(id!);
                    break;
                case "ai-reset":
                    if (_assistants.TryGetValue(id!, out var assistant)) assistant.Reset();
                    break;
                case "ai-tool-result":
                    // TryRemove lets a result complete its call only once. A result that arrives
                    // after StopAssistant has removed the call finds nothing and is dropped.
                    if (_toolCalls.TryRemove(Text(m, "callId")!, out var call)) call.Result.TrySetResult(Text(m, "output") ?? "");
                    break;
                case "apply-update":
                    // The task is not awaited, so HandleMessage returns at once.
                    _ = _updates.ApplyAndRestartAsync();
                    break;
            }
        }
        catch (Exception ex)
        {
            // Every failure in the switch ends here as a warning box, and nothing is sent to the
            // page. Save is the exception: it catches its own errors and reports them as
            // save-error.
            MessageBox.Show(_window, ex.Message, "SelraRel", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    /// <summary>Opens a file in a new tab; an unknown kind, or a file already open, throws with the reason.</summary>
    public FileDto Open(string path)
    {
        // The path is made absolute before IsOpen and Register, so a relative path and its full
        // form name the same document.
        path = Path.GetFullPath(path);
        var kind = DocumentKinds.FromPath(path);
        if (kind == DocumentKind.Unknown) throw new InvalidOperationException("SelraRel nu deschide fisiere de felul acesta.");
        if (_session.IsOpen(path)) throw new InvalidOperationException("Documentul e deja deschis intr-un tab.");
        var doc = _session.Register(path, kind);
        // If reading fails, the registration is undone so the session keeps no document without
        // content, and the error is rethrown.
        try { return Load(doc); }
        catch { _session.Close(doc.Id); throw; }
    }

    /// <summary>(Re)reads a document from its file into the session and describes it for the page.</summary>
    private FileDto Load(OpenDocument doc)
    {
        string? notice = null;
        // Bytes are read for every kind, but a payload is built only for sheets and Word
        // documents. Other kinds keep whatever Payload they had, and Describe gives no DataUrl
        // when it is null.
        doc.Bytes = File.ReadAllBytes(doc.Path);
        if (doc.Kind == DocumentKind.Sheet)
        {
            doc.Workbook = SheetReader.Read(doc.Path);
            doc.Payload = JsonSerializer.SerializeToUtf8Bytes(doc.Workbook, UniverJson.Options);
        }
        else if (doc.Kind == DocumentKind.Doc)
        {
            (doc.Document, notice) = DocReader.Read(doc.Path);
            doc.Payload = JsonSerializer.SerializeToUtf8Bytes(doc.Document, UniverJson.Options);
        }
        return Describe(doc, notice);
    }

    /// <summary>
    /// Both URLs point at DocumentHost, for example DocumentHost + ContentPath + id for the raw
    /// bytes. PDFs are always described as read-only.
    /// </summary>
    private static FileDto Describe(OpenDocument doc, string? notice = null) => new()
    {
        Id = doc.Id,
        Path = doc.Path,
        Name = Path.GetFileName(doc.Path),
        Kind = doc.Kind.ToWire(),
        Url = DocumentHost + DocumentSession.ContentPath + doc.Id,
        DataUrl = doc.Payload is null ? null : DocumentHost + DocumentSession.PayloadPath + doc.Id,
        ReadOnly = doc.Kind == DocumentKind.Pdf,
        Notice = notice,
    };

    /// <summary>A name in Documents that is neither a file nor an open tab yet.</summary>
    private string NewPath(string name, string extension)
    {
        // Example: if "Document nou.docx" exists, the loop tries "Document nou 2.docx", then " 3",
        // and so on. It also skips paths held by open tabs, since new documents exist only in the
        // session until saved.
        var folder = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments);
        var path = Path.Combine(folder, name + extension);
        for (int i = 2; File.Exists(path) || _session.IsOpen(path); i++)
            path = Path.Combine(folder, $"{name} {i}{extension}");
        return path;
    }

    private FileDto NewDocument(string? templateId)
    {
        // A template id that no longer matches throws. A null id means a blank document.
        var template = templateId is null ? null : DocTemplates.Find(templateId) ?? throw new InvalidOperationException("Sablonul nu mai exista.");
        var doc = _session.Register(NewPath("Document nou", ".docx"), DocumentKind.Doc);
        // IsNew forces the Save dialog on the first save, and TemplateSource becomes DocWriter's
        // base file for that save.
        doc.IsNew = true;
        doc.TemplateSource = template?.Path;
        doc.Document = template is null ? DocReader.Empty() : DocReader.Read(template.Path).Document;
        doc.Payload = JsonSerializer.SerializeToUtf8Bytes(doc.Document, UniverJson.Options);
        return Describe(doc);
    }

    private void Save(JsonElement m, OpenDocument doc)
    {
        // PDFs are read-only, so a save request for one does nothing.
        if (doc.Kind == DocumentKind.Pdf) return;
        try
        {
            // A sheet may be written to another path than the one it was read from, through
            // SheetWriter.TargetPath.
            var target = doc.Kind == DocumentKind.Sheet ? SheetWriter.TargetPath(doc.Path) : doc.Path;
            // && binds tighter than ||, so the dialog opens when saveAs is true or when the
            // document has never been saved.
            if (m.TryGetProperty("saveAs", out var saveAs) && saveAs.ValueKind == JsonValueKind.True || doc.IsNew)
            {
                var dialog = new Microsoft.Win32.SaveFileDialog
                {
                    FileName = Path.GetFileName(target),
                    InitialDirectory = Path.GetDirectoryName(target),
                    Filter = doc.Kind == DocumentKind.Sheet ? "Registru Excel|*.xlsx|CSV|*.csv|TSV|*.tsv" : "Document Word|*.docx",
                    AddExtension = true,
                };
                // A cancelled dialog returns without sending either saved or save-error.
                if (dialog.ShowDialog(_window) != true) return;
                target = dialog.FileName;
            }

            FileDto file;
            if (doc.Kind == DocumentKind.Sheet)
            {
                // The file is written before any session state changes, so a failed write leaves
                // the document's path, payload and IsNew as they were.
                var workbook = m.GetProperty("workbook").Deserialize<UniverWorkbook>(UniverJson.Options)!;
                SheetWriter.Write(target, workbook);
                doc.Workbook = workbook;
                doc.Payload = JsonSerializer.SerializeToUtf8Bytes(workbook, UniverJson.Options);
                doc.Path = target;
                // Bytes are re-read from the written file, so the content URL serves what is now
                // on disk.
                doc.Bytes = File.ReadAllBytes(target);
                doc.IsNew = false;
                file = Describe(doc);
            }
            else
            {
                var edited = m.GetProperty("document").Deserialize<DocDocument>(UniverJson.Options)!;
                // DocWriter gets the page's model, the model as last read, and a base file. That
                // base is the template for a new document and the document's own file otherwise.
                // Pending images go in and are cleared only after the write succeeds.
                DocWriter.Write(target, edited, doc.Document, (doc.IsNew ? doc.TemplateSource : doc.Path)!, doc.PendingImages);
                // Block ids are positions, so the saved file is read again for fresh ones.
                doc.Path = target;
                doc.IsNew = false;
                doc.TemplateSource = null;
                doc.PendingImages.Clear();
                file = Load(doc);
            }
            // The FileDto may carry a new path and name after Save As.
            Emit("saved", new { file });
        }
        catch (Exception ex)
        {
            // Save errors go to the page for this document instead of to the message box.
            Emit("save-error", new { id = doc.Id, message = ex.Message });
        }
    }

    private void Ask(OpenDocument doc, string question, string? context)
    {
        if (!_assistants.TryGetValue(doc.Id, out var assistant))
        {
            // The id is copied into a local that the tool and event callbacks capture, so every
            // event the assistant emits is tagged with its document.
            var id = doc.Id;
            assistant = new AiSession((name, input) => RunTool(id, name, input), (type, data) => Emit(type, new { id, data }))
            {
                Kind = doc.Kind.ToWire(),
                DocName = Path.GetFileName(doc.Path),
            };
            _assistants[doc.Id] = assistant;
        }
        // A question sent while the assistant is busy is dropped without notice.
        if (assistant.Busy) return;
        // The PDF bytes and name are captured here, before the background task starts.
        var pdf = doc.Kind == DocumentKind.Pdf ? doc.Bytes : null;
        var fileName = Path.GetFileName(doc.Path);
        _ = Task.Run(async () =>
        {
            try
            {
                // The PDF goes to the relay's Files API once; every question refers to it by id.
                if (pdf is not null && assistant.FileId is null)
                {
                    BinaryContent content = pdf;
                    content = content with { FileName = fileName, ContentType = new MediaTypeHeaderValue("application/pdf") };
                    // FileId is set only after the upload succeeds. If the upload throws, it stays
                    // null and the next question tries again.
                    var file = await AiRelay.Create().Beta.Files.Upload(new FileUploadParams { File = content });
                    assistant.FileId = file.ID;
                }
                await assistant.AskAsync(question, context);
            }
            catch (Exception ex)
            {
                // Upload and ask failures both reach the page as ai-error for this document.
                Emit("ai-error", new { id = doc.Id, data = new { message = AiEroare.Mesaj(ex, null) } });
            }
        });
    }

    private void StopAssistant(string id)
    {
        if (_assistants.TryGetValue(id, out var assistant)) assistant.Stop();
        // Calls still waiting on the page end too, so the stopped turn is not left hanging.
        foreach (var (callId, call) in _toolCalls.Where(c => c.Value.DocId == id).ToList())
            if (_toolCalls.TryRemove(callId, out _)) call.Result.TrySetCanceled();
    }

    /// <summary>registru_nou runs here; every other tool runs on the page, on the live document.</summary>
    private Task<string> RunTool(string id, string name, string input)
    {
        if (name == "registru_nou")
            return _window.Dispatcher.Invoke(() => Task.FromResult(NewWorkbook(input)));
        var callId = Guid.NewGuid().ToString("N");
        // RunContinuationsAsynchronously keeps the assistant's continuation from running inline on
        // the thread that calls TrySetResult in HandleMessage.
        var result = new TaskCompletionSource<string>(TaskCreationOptions.RunContinuationsAsynchronously);
        // The call is stored before it is posted, so even an immediate reply from the page finds
        // it.
        _toolCalls[callId] = (id, result);
        Emit("ai-run-tool", new { id, callId, name, input = JsonDocument.Parse(input).RootElement });
        return result.Task;
    }

    /// <summary>A new unsaved workbook from the tool's rows of values, shown in a new tab.</summary>
    private string NewWorkbook(string input)
    {
        var args = JsonDocument.Parse(input).RootElement;
        // The name is "nume" when it is a non-empty string, and "Registru nou" otherwise.
        var name = args.TryGetProperty("nume", out var n) && n.GetString() is { Length: > 0 } given ? given : "Registru nou";
        var sheet = new UniverSheet { Id = "sheet1", Name = "Foaie1" };
        // Example: valori [[1,"a"],[true,null]] gives row "0" = {"0": number 1, "1": string "a"}
        // and row "1" = {"0": boolean true}, where the null is skipped. ColumnCount and RowCount
        // both become at least 2.
        var rows = args.GetProperty("valori").EnumerateArray().ToList();
        for (int r = 0; r < rows.Count; r++)
        {
            var cells = new Dictionary<string, UniverCell?>();
            var values = rows[r].EnumerateArray().ToList();
            for (int c = 0; c < values.Count; c++)
            {
                UniverCell? cell = values[c].ValueKind switch
                {
                    JsonValueKind.Number => new UniverCell { V = values[c].GetDouble(), T = CellValueType.Number },
                    JsonValueKind.True or JsonValueKind.False => new UniverCell { V = values[c].GetBoolean(), T = CellValueType.Boolean },
                    JsonValueKind.String => new UniverCell { V = values[c].GetString(), T = CellValueType.String },
                    _ => null,
                };
                if (cell is not null) cells[c.ToString()] = cell;
            }
            sheet.CellData[r.ToString()] = cells;
            // Math.Max means the sheet's counts only grow, past whatever UniverSheet starts with.
            sheet.ColumnCount = Math.Max(sheet.ColumnCount, values.Count);
        }
        sheet.RowCount = Math.Max(sheet.RowCount, rows.Count);
        var workbook = new UniverWorkbook { Id = UniverWorkbook.NewId(), Name = name, SheetOrder = [sheet.Id] };
        workbook.Sheets[sheet.Id] = sheet;

        // The workbook is registered as new and unsaved, so its first save goes through the Save
        // dialog.
        var doc = _session.Register(NewPath(name, ".xlsx"), DocumentKind.Sheet);
        doc.IsNew = true;
        doc.Workbook = workbook;
        doc.Payload = JsonSerializer.SerializeToUtf8Bytes(workbook, UniverJson.Options);
        Emit("open-file", Describe(doc));
        // This text is the tool's output returned to the assistant.
        return $"Am deschis registrul nou \"{Path.GetFileName(doc.Path)}\" cu {rows.Count} randuri. Omul il poate salva ca xlsx.";
    }

    /// <summary>
    /// A null id and an id the session no longer has both throw the same exception.
    /// </summary>
    private OpenDocument Required(string? id) =>
        (id is null ? null : _session.Get(id)) ?? throw new InvalidOperationException("Documentul nu mai e deschis.");

    private static string? Text(JsonElement m, string name) =>
        m.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.String ? value.GetString() : null;
}
