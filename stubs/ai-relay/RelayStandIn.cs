// STAND-IN for the company's AI relay (the server in front of Claude). The real relay and the
// model behind it cannot be had here, so this small server answers what SelraRel calls on
// 127.0.0.1: POST /v1/messages, streamed as server-sent events, and POST /v1/files. It is no
// model: every reply is computed from the request.
//   - a question that starts with the name of an offered tool, optionally followed by a JSON
//     object, gets a tool_use of that tool with that input;
//   - a turn that carries tool results gets a text reply that quotes them;
//   - any other question gets a text reply that names the offered tools and any attached file.
using System.Net;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace SelraRel.Stubs.AiRelay;

public sealed class RelayStandIn : IDisposable
{
    private readonly HttpListener _listener = new();
    private int _seq;

    public RelayStandIn(int port)
    {
        Address = $"http://127.0.0.1:{port}";
        _listener.Prefixes.Add(Address + "/");
    }

    public string Address { get; }

    public void Start()
    {
        _listener.Start();
        _ = Task.Run(async () =>
        {
            while (_listener.IsListening)
            {
                HttpListenerContext context;
                try { context = await _listener.GetContextAsync(); }
                catch { return; }
                _ = Task.Run(() => Serve(context));
            }
        });
    }

    public void Dispose() => _listener.Close();

    private async Task Serve(HttpListenerContext context)
    {
        var response = context.Response;
        try
        {
            using var body = new MemoryStream();
            await context.Request.InputStream.CopyToAsync(body);
            var path = context.Request.Url!.AbsolutePath;
            if (context.Request.HttpMethod == "POST" && path == "/v1/messages")
                await Messages(JsonNode.Parse(body.ToArray())!, response);
            else if (context.Request.HttpMethod == "POST" && path == "/v1/files")
                await Json(response, Upload(body.ToArray()));
            else
            {
                response.StatusCode = 404;
                await Json(response, new JsonObject { ["type"] = "error", ["error"] = new JsonObject { ["type"] = "not_found_error", ["message"] = path } });
            }
        }
        catch (Exception ex)
        {
            response.StatusCode = 400;
            await Json(response, new JsonObject { ["type"] = "error", ["error"] = new JsonObject { ["type"] = "invalid_request_error", ["message"] = ex.Message } });
        }
        finally { response.Close(); }
    }

    /// <summary>The file id carries a number and the size, the metadata the multipart's file name.</summary>
    private JsonObject Upload(byte[] body)
    {
        var text = Encoding.UTF8.GetString(body);
        var at = text.IndexOf("filename=\"", StringComparison.Ordinal);
        var name = at < 0 ? "fisier" : text[(at + 10)..text.IndexOf('"', at + 10)];
        // size_bytes and the number in the id count the whole multipart request body, not the file
        // alone, and mime_type is fixed, whereas the real Files API reports the uploaded file's
        // own size and type.
        return new JsonObject
        {
            ["id"] = $"file_{Interlocked.Increment(ref _seq)}_{body.Length}",
            ["type"] = "file",
            ["filename"] = name,
            ["mime_type"] = "application/octet-stream",
            ["size_bytes"] = body.Length,
            ["created_at"] = DateTime.UtcNow.ToString("O"),
            ["downloadable"] = false,
        };
    }

    private async Task Messages(JsonNode request, HttpListenerResponse response)
    {
        var tools = request["tools"]?.AsArray().Select(t => t?["name"]?.GetValue<string>()).OfType<string>().ToList() ?? [];
        var content = request["messages"]!.AsArray().Last()!["content"]!;
        var blocks = content is JsonArray array ? array.OfType<JsonNode>().ToList() : [new JsonObject { ["type"] = "text", ["text"] = content.GetValue<string>() }];

        var results = blocks.Where(b => Type(b) == "tool_result").Select(b => ResultText(b["content"])).ToList();
        var question = blocks.LastOrDefault(b => Type(b) == "text")?["text"]?.GetValue<string>().Trim() ?? "";
        var files = blocks.Where(b => Type(b) == "document").Select(b => b["source"]?["file_id"]?.GetValue<string>()).OfType<string>().ToList();
        var tool = results.Count == 0 ? tools.FirstOrDefault(t => question == t || question.StartsWith(t + " ", StringComparison.Ordinal) || question.StartsWith(t + "{", StringComparison.Ordinal)) : null;
        // What follows the tool's name is its input: nothing, or a JSON object; anything else makes it a plain question.
        var input = tool is null ? "" : question[tool.Length..].Trim();
        if (input.Length == 0) input = "{}";
        if (tool is not null && !IsObject(input)) tool = null;

        response.ContentType = "text/event-stream";
        response.SendChunked = true;
        var id = $"msg_{Interlocked.Increment(ref _seq)}";
        // input_tokens here is only the request's JSON length divided by four, and output_tokens
        // in message_delta is fixed at 1, whereas the real API reports counted tokens.
        await Event(response, "message_start", new JsonObject
        {
            ["type"] = "message_start",
            ["message"] = new JsonObject
            {
                ["id"] = id, ["type"] = "message", ["role"] = "assistant", ["model"] = request["model"]?.GetValue<string>(),
                ["content"] = new JsonArray(), ["stop_reason"] = null, ["stop_sequence"] = null,
                ["usage"] = new JsonObject { ["input_tokens"] = request.ToJsonString().Length / 4, ["output_tokens"] = 0 },
            },
        });
        string stop;
        if (tool is not null)
        {
            await Event(response, "content_block_start", new JsonObject
            {
                ["type"] = "content_block_start", ["index"] = 0,
                ["content_block"] = new JsonObject { ["type"] = "tool_use", ["id"] = $"toolu_{id}", ["name"] = tool, ["input"] = new JsonObject() },
            });
            // The whole tool input goes out as one input_json_delta; the real API may split it
            // over several deltas.
            await Event(response, "content_block_delta", new JsonObject
            {
                ["type"] = "content_block_delta", ["index"] = 0,
                ["delta"] = new JsonObject { ["type"] = "input_json_delta", ["partial_json"] = input },
            });
            stop = "tool_use";
        }
        else
        {
            var text = results.Count > 0
                ? "Rezultatul uneltei: " + string.Join(" | ", results)
                : $"Ai întrebat: {question}. Unelte oferite: {(tools.Count > 0 ? string.Join(", ", tools) : "niciuna")}."
                  + (files.Count > 0 ? " Fișier atașat: " + string.Join(", ", files) + "." : "");
            await Event(response, "content_block_start", new JsonObject
            {
                ["type"] = "content_block_start", ["index"] = 0,
                ["content_block"] = new JsonObject { ["type"] = "text", ["text"] = "" },
            });
            // The text goes out in pieces, as a streamed reply does.
            for (int i = 0; i < text.Length; i += 40)
                await Event(response, "content_block_delta", new JsonObject
                {
                    ["type"] = "content_block_delta", ["index"] = 0,
                    ["delta"] = new JsonObject { ["type"] = "text_delta", ["text"] = text.Substring(i, Math.Min(40, text.Length - i)) },
                });
            stop = "end_turn";
        }
        await Event(response, "content_block_stop", new JsonObject { ["type"] = "content_block_stop", ["index"] = 0 });
        await Event(response, "message_delta", new JsonObject
        {
            ["type"] = "message_delta",
            ["delta"] = new JsonObject { ["stop_reason"] = stop, ["stop_sequence"] = null },
            ["usage"] = new JsonObject { ["output_tokens"] = 1 },
        });
        await Event(response, "message_stop", new JsonObject { ["type"] = "message_stop" });
    }

    private static bool IsObject(string json)
    {
        try { return JsonNode.Parse(json) is JsonObject; }
        catch (JsonException) { return false; }
    }

    private static string? Type(JsonNode block) => block["type"]?.GetValue<string>();

    private static string ResultText(JsonNode? content) => content switch
    {
        JsonArray parts => string.Concat(parts.Select(p => p?["text"]?.GetValue<string>())),
        JsonValue value => value.GetValue<string>(),
        _ => "",
    };

    private static async Task Event(HttpListenerResponse response, string name, JsonObject data)
    {
        var bytes = Encoding.UTF8.GetBytes($"event: {name}\ndata: {data.ToJsonString()}\n\n");
        await response.OutputStream.WriteAsync(bytes);
        await response.OutputStream.FlushAsync();
    }

    private static async Task Json(HttpListenerResponse response, JsonObject body)
    {
        response.ContentType = "application/json";
        var bytes = Encoding.UTF8.GetBytes(body.ToJsonString());
        await response.OutputStream.WriteAsync(bytes);
    }
}
