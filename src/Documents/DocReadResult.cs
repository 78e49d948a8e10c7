namespace SelraRel.Documents;

/// <summary>
/// Outcome of reading a file into a document: the document itself, plus an optional notice about
/// anything that happened while reading it.
/// </summary>
public sealed record DocReadResult(DocDocument Document, string? Notice);
