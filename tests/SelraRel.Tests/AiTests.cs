/*
 * Drives AiSession against a RelayStandIn on a loopback port found free at start, pointing the
 * session at it through the SELRAREL_AI_RELAY environment variable. Every event the session emits
 * is kept in _events as its type with its data serialized to JSON, and Reply rebuilds the answer
 * text from the ai-delta events. Because xUnit builds a new instance for each test, each test gets
 * its own relay and its own event list.
 */
using System.Net;
using System.Net.Sockets;
using System.Text.Json;
using SelraRel.Ai;
using SelraRel.Stubs.AiRelay;

namespace SelraRel.Tests;

/// <summary>AiSession as the host drives it, against the relay stand-in on a free loopback port.</summary>
public sealed class AiTests : IDisposable
{
    private readonly RelayStandIn _relay = new(FreePort());
    private readonly List<(string Type, string Data)> _events = [];

    public AiTests()
    {
        _relay.Start();
        // The variable is set before any session is built; the relay-less test later overwrites it
        // with a port nobody listens on.
        Environment.SetEnvironmentVariable("SELRAREL_AI_RELAY", _relay.Address);
    }

    public void Dispose() => _relay.Dispose();

    /// <summary>
    /// Binding to port 0 makes the OS choose an unused port, which is read back and released again
    /// so the relay or a refused connection can use it.
    /// </summary>
    private static int FreePort()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    /// <summary>
    /// Events are appended under a lock on the list, each stored as its type and its data
    /// serialized to JSON.
    /// </summary>
    private AiSession Session(Func<string, string, Task<string>> runTool, string kind = "sheet") =>
        new(runTool, (type, data) => { lock (_events) _events.Add((type, JsonSerializer.Serialize(data))); }) { Kind = kind, DocName = "test" };

    /// <summary>
    /// Joins the text of every ai-delta event, so a reply that arrives in many small deltas reads
    /// as one string.
    /// </summary>
    private string Reply() => string.Concat(_events.Where(e => e.Type == "ai-delta")
        .Select(e => JsonDocument.Parse(e.Data).RootElement.GetProperty("text").GetString()));

    [Fact]
    public async Task A_tool_question_runs_the_tool_and_the_reply_quotes_its_output()
    {
        var calls = new List<(string, string)>();
        var session = Session((name, input) => { calls.Add((name, input)); return Task.FromResult("1\t2\n3\t4"); });

        await session.AskAsync("citeste_zona {\"zona\":\"A1:B2\"}", null);

        var (name, input) = Assert.Single(calls);
        Assert.Equal("citeste_zona", name);
        Assert.Equal("A1:B2", JsonDocument.Parse(input).RootElement.GetProperty("zona").GetString());
        // Distinct keeps first occurrences in order, so this checks the order in which each event
        // type first appears, not how often it appears.
        var order = _events.Select(e => e.Type).Distinct().ToList();
        Assert.Equal(["ai-tool", "ai-tool-done", "ai-delta", "ai-done"], order);
        Assert.Contains("1\t2\n3\t4", Reply());
        Assert.False(session.Busy);
    }

    [Fact]
    public async Task A_failing_tool_answers_its_error_and_the_turn_goes_on()
    {
        var session = Session((_, _) => throw new InvalidOperationException("Foaia nu exista."));

        await session.AskAsync("structura", null);

        Assert.Contains("EROARE: Foaia nu exista.", _events.Single(e => e.Type == "ai-tool-done").Data);
        Assert.Contains("EROARE: Foaia nu exista.", Reply());
        Assert.Equal("ai-done", _events[^1].Type);
    }

    [Fact]
    public async Task Without_a_relay_the_person_gets_a_message_and_the_session_is_free_again()
    {
        // That port was just released, so the connection is refused.
        Environment.SetEnvironmentVariable("SELRAREL_AI_RELAY", $"http://127.0.0.1:{FreePort()}");
        var session = Session((_, _) => Task.FromResult(""));

        await session.AskAsync("Ce e in foaie?", null);

        var error = Assert.Single(_events, e => e.Type == "ai-error");
        // The expected text comes from AiEroare.Mesaj itself, so the test ties the shown message
        // to that mapping rather than to fixed wording.
        Assert.Equal(AiEroare.Mesaj(new HttpRequestException("refuzat"), null),
            JsonDocument.Parse(error.Data).RootElement.GetProperty("message").GetString());
        Assert.False(session.Busy);
    }

    [Fact]
    public async Task The_attached_file_goes_with_the_first_question_only()
    {
        var session = Session((_, _) => Task.FromResult(""), "pdf");
        session.FileId = "file_pdf_1";

        await session.AskAsync("Ce scrie in PDF?", null);
        var first = Reply();
        _events.Clear();
        await session.AskAsync("Si mai departe?", null);
        var second = Reply();

        Assert.Contains("file_pdf_1", first);
        Assert.Contains("registru_nou", first);
        Assert.DoesNotContain("file_pdf_1", second);
    }

    [Fact]
    public void Error_messages_tell_what_went_wrong_and_add_the_hint_only_for_a_large_request()
    {
        // Builds an API exception that carries only a status code and an empty JSON body.
        static Anthropic.Exceptions.AnthropicApiException Api(HttpStatusCode code) =>
            new(code.ToString(), new HttpRequestException()) { StatusCode = code, ResponseBody = "{}" };

        Assert.Contains("refuzat", AiEroare.Mesaj(Api(HttpStatusCode.Unauthorized), "sfat"));
        Assert.Contains("supraîncărcat", AiEroare.Mesaj(Api((HttpStatusCode)529), "sfat"));
        // Only the 413 case gets the hint, and it gets it at the end.
        Assert.EndsWith("sfat", AiEroare.Mesaj(Api(HttpStatusCode.RequestEntityTooLarge), "sfat"));
        Assert.DoesNotContain("sfat", AiEroare.Mesaj(Api(HttpStatusCode.Unauthorized), "sfat"));
        Assert.Equal("altceva", AiEroare.Mesaj(new InvalidOperationException("altceva"), "sfat"));
    }
}
