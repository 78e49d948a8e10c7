using SelraRel.Documents;

namespace SelraRel.Host;

/// <summary>A document currently open in a tab.</summary>
public sealed class OpenDocument
{
    public required string Id { get; init; }
    public required string Path { get; set; }
    public required DocumentKind Kind { get; init; }

    /// <summary>Raw bytes for the binary Office formats.</summary>
    public byte[]? Bytes { get; set; }

    /// <summary>The JSON payload served to the browser for non-Office data.</summary>
    public byte[]? Payload { get; set; }

    public UniverWorkbook? Workbook { get; set; }
    public DocDocument? Document { get; set; }

    /// <summary>Images to write back when the document is saved.</summary>
    public Dictionary<string, PendingImage> PendingImages { get; } = new();

    /// <summary>True while the document has never been written to disk.</summary>
    public bool IsNew { get; set; }

    /// <summary>Template the document was forked from.</summary>
    public string? TemplateSource { get; set; }
}

/// <summary>What the renderer gets to know about an open document. URLs, never bytes.</summary>
public sealed class FileDto
{
    [System.Text.Json.Serialization.JsonPropertyName("id")]
    public required string Id { get; init; }
    [System.Text.Json.Serialization.JsonPropertyName("path")]
    public required string Path { get; init; }
    [System.Text.Json.Serialization.JsonPropertyName("name")]
    public required string Name { get; init; }
    [System.Text.Json.Serialization.JsonPropertyName("kind")]
    public required string Kind { get; init; }
    [System.Text.Json.Serialization.JsonPropertyName("url")]
    public string? Url { get; init; }
    [System.Text.Json.Serialization.JsonPropertyName("dataUrl")]
    public string? DataUrl { get; init; }
    [System.Text.Json.Serialization.JsonPropertyName("readOnly")]
    public bool ReadOnly { get; init; }
    [System.Text.Json.Serialization.JsonPropertyName("notice")]
    public string? Notice { get; init; }
}

/// <summary>Tracks the documents the user has open, by opaque id.</summary>
public sealed class DocumentSession
{
    public const string ContentPath = "/_doc/";
    public const string PayloadPath = "/_date/";

    private readonly Dictionary<string, OpenDocument> _docs = new();
    private int _seq;

    public OpenDocument Register(string path, DocumentKind kind)
    {
        // Ids are d1, d2 and so on, never reused during a session, so a closed document's URL
        // cannot resolve to a newer one.
        var doc = new OpenDocument { Id = "d" + (++_seq), Path = path, Kind = kind };
        _docs[doc.Id] = doc;
        return doc;
    }

    public OpenDocument? Get(string id)
    {
        return _docs.GetValueOrDefault(id);
    }

    public bool IsOpen(string path)
    {
        return _docs.Values.Any(d => string.Equals(d.Path, path, StringComparison.OrdinalIgnoreCase));
    }

    public void Close(string id)
    {
        // Dropping the bytes on close frees the buffer even if a reference to the document is
        // still held.
        if (_docs.Remove(id, out var doc)) doc.Bytes = null;
    }

    /// <summary>Maps a content or payload URL path back to a document: <c>/_doc/&lt;id&gt;</c>.</summary>
    public OpenDocument? ByContentUrl(string absolutePath)
    {
        // The content prefix is tried first; for /_date/d3/x the id is d3, with anything after a
        // slash or question mark ignored.
        foreach (var prefix in new[] { ContentPath, PayloadPath })
        {
            var i = absolutePath.IndexOf(prefix, StringComparison.Ordinal);
            if (i >= 0)
                return Get(absolutePath[(i + prefix.Length)..].Split('?', '/')[0]);
        }
        return null;
    }

    /// <summary>
    /// Matches anywhere in the path, in line with how ByContentUrl finds the prefix.
    /// </summary>
    public static bool IsPayloadUrl(string absolutePath) =>
        absolutePath.Contains(PayloadPath, StringComparison.Ordinal);
}
