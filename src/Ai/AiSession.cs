using System.IO;
using System.Text;
using System.Text.Json;
using Anthropic;
using Anthropic.Models.Beta.Messages;

namespace SelraRel.Ai;

/// <summary>
/// Vorbește cu Claude și lucrează în document prin împuterniciri.
///
/// Felul în care se joacă, pe scurt: omul scrie, Claude răspunde și, când trebuie,
/// cere unelte. Unealta o execută PC-ul nostru, nu Anthropic. Apoi rezultatul se
/// dă înapoi lui Claude și tot ce s-a întâmplat se arată omului pe măsură ce se
/// întâmplă. Bucla se oprește singură când Claude termină sau ajunge la 24 de
/// ture.
///
/// Documentul în sine se trimite o singură dată, ca file_id, și e reutilizat în
/// toate întrebările. Restul se ia pe unelte, pentru că trimiterea întregii foi la
/// fiecare tur ar scoate toată conversația din cache.
/// </summary>
public sealed class AiSession
{
    private readonly Func<string, string, Task<string>> _runTool;
    private readonly Action<string, object> _emit;
    private readonly AnthropicClient _client;
    private readonly List<BetaMessageParam> _messages;
    private CancellationTokenSource? _cts;
    private bool _fileSent;

    /// <summary>
    /// Indexul de la care, în _messages, pornesc mesajele turei curente. Se ține
    /// minte ca, dacă omul anulează la mijlocul unei ture, să poată fi aruncate fără
    /// să murdărească istoria cu o tură de unelte fără răspuns.
    /// </summary>
    private int _pendingTools;

    public AiSession(Func<string, string, Task<string>> runTool, Action<string, object> emit)
    {
        _runTool = runTool;
        _emit = emit;
        _client = AiRelay.Create();
        _messages = [];
        Kind = "sheet";
        DocName = "";
        _pendingTools = -1;
    }

    public string Kind { get; set; }
    public string DocName { get; set; }
    public string? FileId { get; set; }
    public bool Busy => _cts is not null;

    public void Stop() => _cts?.Cancel();

    /// <summary>
    /// Also clears the pending-turn marker, since the index would point into a history that no
    /// longer exists.
    /// </summary>
    public void Reset()
    {
        _messages.Clear();
        _fileSent = false;
        _pendingTools = -1;
    }

    private string SystemPrompt() =>
        $"""
        Ești asistentul din SelraRel, suita de documente a Welvavik Vision. Lucrezi
        în documentul deschis: {DocName} ({KindLabel()}).

        Cum lucrezi:
        - Folosește uneltele ca să vezi datele reale înainte să răspunzi. Nu ghici
          conținutul și nu presupune ce scrie în celule sau în paragrafe.
        - Când omul cere o modificare, fă-o cu uneltele de scriere, nu descrie ce
          ar trebui făcut. Scrierile intră în Undo, deci pot fi anulate.
        - Pe registre mari citește pe bucăți: mai întâi structura, apoi zonele care
          contează. Nu cere tot.
        - La calcule în foi preferă formule (=SUM, =SUMIFS) în loc de valori fixe,
          ca să rămână vii când se schimbă datele.
        - Răspunde scurt, în română, cu diacritice. Spune ce ai făcut, nu cum ai
          făcut-o. Fără listă de pași dacă nu ți se cere.
        - Dacă ceva nu se poate cu uneltele pe care le ai, spune-o direct.
        """;

    private string KindLabel() => Kind switch
    {
        "sheet" => "foaie de calcul",
        "doc" => "document Word",
        "pdf" => "PDF",
        _ => "document",
    };

    public async Task AskAsync(string question, string? context)
    {
        // Only one reply may run at a time because the loop appends to the shared message history.
        if (Busy) throw new InvalidOperationException("Un raspuns e deja in lucru.");
        _cts = new CancellationTokenSource();
        var ct = _cts.Token;
        try
        {
            // Dacă tura precedentă a fost anulată la mijloc, ultimul element e un
            // asistent cu tool_use fără rezultatele lor, iar mesajul nou ar urma
            // direct după, iar istoria ar fi una de respins. Se aruncă tura
            // incompletă întreagă.
            if (_pendingTools >= 0 && _pendingTools < _messages.Count)
            {
                // A cancelled turn can leave an assistant message with tool_use blocks whose
                // results were never added; it is cut off here along with everything after it, so
                // the new user message never follows unanswered tool calls.
                _messages.RemoveRange(_pendingTools, _messages.Count - _pendingTools);
                _pendingTools = -1;
            }

            _messages.Add(new BetaMessageParam
            {
                Role = Role.User,
                Content = UserContent(question, context),
            });

            // Caps how many model calls one question can make; after the 24th turn the loop just
            // ends and "ai-done" is emitted even if the model still wanted tools.
            const int maxTurns = 24;
            for (var turn = 0; turn < maxTurns; turn++)
            {
                ct.ThrowIfCancellationRequested();
                var reply = await OneTurn(ct);
                _messages.Add(new BetaMessageParam { Role = Role.Assistant, Content = reply });
                // From here until the tool results are appended, the history ends in an assistant
                // message whose tool calls have no answer; the index marks where to cut if the
                // user cancels in between.
                _pendingTools = _messages.Count - 1;

                var results = new List<BetaContentBlockParam>();
                foreach (var block in reply)
                {
                    if (!block.TryPickToolUse(out var tu)) continue;
                    ct.ThrowIfCancellationRequested();
                    var args = JsonSerializer.Serialize(tu.Input);
                    _emit("ai-tool", new { name = tu.Name, input = args });

                    string output;
                    // A failing tool does not abort the turn: its error text becomes the tool
                    // result, so every tool_use still gets a matching result and the model can
                    // react to the failure.
                    try { output = await _runTool(tu.Name, args); }
                    catch (Exception ex) { output = $"EROARE: {AiEroare.Mesaj(ex, null)}"; }
                    // The UI only gets the first 400 characters, while the model receives up to
                    // 200,000; a 1,000-character output shows as 400 characters plus a note of 600
                    // more.
                    _emit("ai-tool-done", new { name = tu.Name, output = Shorten(output, 400) });
                    results.Add(new BetaContentBlockParam(new BetaToolResultBlockParam
                    {
                        ToolUseID = tu.ID,
                        Content = Shorten(output, 200_000),
                    }));
                }

                // A reply with no tool_use blocks ends the exchange; nothing is pending, so the
                // marker is cleared before leaving the loop.
                if (results.Count == 0) { _pendingTools = -1; break; }
                _messages.Add(new BetaMessageParam { Role = Role.User, Content = results });
                // The tool results now follow the assistant message, so the pair is complete and
                // must not be removed on a later cancel.
                _pendingTools = -1;
            }

            _emit("ai-done", null);
        }
        catch (OperationCanceledException)
        {
            _emit("ai-done", new { cancelled = true });
        }
        catch (Exception ex)
        {
            _emit("ai-error", new
            {
                message = AiEroare.Mesaj(ex, "Încearcă o întrebare care ia mai puțin text din document."),
            });
        }
        finally
        {
            // Clearing _cts is what makes Busy false again, on success, cancel or error alike, so
            // the next AskAsync can start.
            _cts?.Dispose();
            _cts = null;
        }
    }

    /// <summary>
    /// Contextul primit din JS (hint + ce e selectat acum) se pune înaintea
    /// întrebării, nu după: așa e mai aproape de felul în care l-ar scrie omul
    /// ("uite foaia, uite ce e selectat, întrebarea e asta") și atenția modelului
    /// ține mai bine întrebarea cea mai recentă.
    ///
    /// Documentul se trimite aici, o singură dată sub formă de file_id pentru
    /// Files API; de la al doilea mesaj încolo, modelul îl are deja din istorie.
    /// </summary>
    private List<BetaContentBlockParam> UserContent(string question, string? context)
    {
        var content = new List<BetaContentBlockParam>();

        if (!_fileSent && FileId is not null)
        {
            content.Add(new BetaContentBlockParam(new BetaRequestDocumentBlock
            {
                Source = new BetaFileDocumentSource { FileID = FileId },
            }));
            // Set as soon as the block is built, so the file goes out only with this first
            // message; Reset clears it so a new conversation sends it again.
            _fileSent = true;
        }

        if (!string.IsNullOrWhiteSpace(context))
        {
            content.Add(new BetaContentBlockParam(new BetaTextBlockParam
            {
                Text = "Ce se vede acum in document:\n" + Shorten(context, 600_000),
            }));
        }

        content.Add(new BetaContentBlockParam(new BetaTextBlockParam { Text = question }));
        return content;
    }

    /// <summary>
    /// O tură completă cu Claude. Returnează blocurile asistentului ca atare.
    /// </summary>
    private async Task<List<BetaContentBlockParam>> OneTurn(CancellationToken ct)
    {
        var @params = new MessageCreateParams
        {
            Model = "claude-opus-5",
            MaxTokens = 16000,
            System = new List<BetaTextBlockParam>
            {
                new() { Text = SystemPrompt() },
            },
            Thinking = new BetaThinkingConfigAdaptive(),
            Tools = AiTools.For(Kind),
            Messages = _messages,
        };

        // Starea blocului curent.
        var blocks = new List<BetaContentBlockParam>();
        var kind = "";
        var text = new StringBuilder();
        var thinking = new StringBuilder();
        var signature = new StringBuilder();
        var toolJson = new StringBuilder();
        var toolId = "";
        var toolName = "";

        void FlushBlock()
        {
            switch (kind)
            {
                case "text":
                    blocks.Add(new BetaContentBlockParam(new BetaTextBlockParam { Text = text.ToString() }));
                    break;
                // The signature is kept with the thinking text because the block is sent back
                // unchanged in the next request.
                case "thinking":
                    blocks.Add(new BetaContentBlockParam(new BetaThinkingBlockParam
                    {
                        Thinking = thinking.ToString(),
                        Signature = signature.ToString(),
                    }));
                    break;
                case "tool_use":
                    // A tool called with no arguments streams no input JSON; "{}" keeps
                    // deserialisation from failing on an empty string.
                    var raw = toolJson.Length > 0 ? toolJson.ToString() : "{}";
                    blocks.Add(new BetaContentBlockParam(new BetaToolUseBlockParam
                    {
                        ID = toolId,
                        Name = toolName,
                        Input = JsonSerializer.Deserialize<Dictionary<string, JsonElement>>(raw) ?? [],
                    }));
                    break;
            }
            kind = "";
            text.Clear(); thinking.Clear(); signature.Clear(); toolJson.Clear();
        }

        var stream = _client.Beta.Messages.CreateStreaming(@params, ct);
        await foreach (var ev in stream)
        {
            // Checked on every event so a Stop() between chunks ends the stream promptly instead
            // of waiting for the reply to finish.
            ct.ThrowIfCancellationRequested();

            if (ev.TryPickContentBlockStart(out var start))
            {
                // A new block start closes whatever block was still open, so a missing stop event
                // never merges two blocks.
                FlushBlock();
                if (start.ContentBlock.TryPickBetaText(out _)) kind = "text";
                else if (start.ContentBlock.TryPickBetaThinking(out _)) kind = "thinking";
                else if (start.ContentBlock.TryPickBetaToolUse(out var tu))
                {
                    kind = "tool_use";
                    toolId = tu.ID;
                    toolName = tu.Name;
                }
            }
            else if (ev.TryPickContentBlockDelta(out var delta))
            {
                if (delta.Delta.TryPickText(out var t))
                {
                    text.Append(t.Text);
                    _emit("ai-delta", new { text = t.Text });
                }
                else if (delta.Delta.TryPickThinking(out var th))
                    thinking.Append(th.Thinking);
                else if (delta.Delta.TryPickSignature(out var sg))
                    signature.Append(sg.Signature);
                else if (delta.Delta.TryPickInputJson(out var ij))
                    toolJson.Append(ij.PartialJson);
            }
            else if (ev.TryPickContentBlockStop(out _))
                FlushBlock();
        }

        // Dacă fluxul se oprește la jumătate fără stop, ceea ce a ajuns nu se
        // pierde.
        FlushBlock();
        return blocks;
    }

    /// <summary>
    /// The cut keeps exactly max characters and appends how many were removed; with max 10 and a
    /// 25-character string, 10 are kept and 15 are reported.
    /// </summary>
    private static string Shorten(string s, int max) =>
        s.Length <= max ? s : s[..max] + $"\n[…tăiat, {s.Length - max} caractere în plus]";
}
