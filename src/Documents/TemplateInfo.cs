namespace SelraRel.Documents;

/// <summary>A template offered for new documents and letterheads.</summary>
public sealed class TemplateInfo
{
    /// <summary>The brand id, or "share:" and the file name for a template on the share.</summary>
    public required string Id { get; init; }
    public required string Name { get; init; }
    public required string Path { get; init; }
    public bool BuiltIn { get; init; }
    /// <summary>"#RRGGBB", for the brand's swatch.</summary>
    public string? Color { get; init; }
    /// <summary>Shown on the start view.</summary>
    public bool Home { get; init; }
}
