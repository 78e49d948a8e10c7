/*
 * Maps a document path's extension, compared case-insensitively, to a DocumentKind and a content
 * type, turns a kind into a lowercase name for the editor, and supplies the open-dialog filter.
 */
using System.IO;

namespace SelraRel.Documents;

/// <summary>
/// De pe calea unui document deschis decidem cum il servim: felul documentului,
/// numele trimis editorului si tipul de continut al fisierului.
/// </summary>
public static class DocumentKinds
{
    /// <summary>
    /// Entries alternate label and semicolon-separated patterns; .tsv and .rtf, though recognised
    /// by FromPath, appear only under the catch-all entry.
    /// </summary>
    public const string OpenFilter =
        "Toate documentele|*.xlsx;*.xlsm;*.xls;*.csv;*.docx;*.doc;*.pdf" +
        "|Foi de calcul|*.xlsx;*.xlsm;*.xls;*.csv" +
        "|Documente Word|*.docx;*.doc" +
        "|PDF|*.pdf" +
        "|Toate fisierele|*.*";

    /// <summary>
    /// A path with no extension yields an empty string, so it falls to Unknown.
    /// </summary>
    public static DocumentKind FromPath(string path) =>
        Path.GetExtension(path).ToLowerInvariant() switch
        {
            ".xlsx" or ".xlsm" or ".xls" or ".csv" or ".tsv" => DocumentKind.Sheet,
            ".docx" or ".doc" or ".rtf" => DocumentKind.Doc,
            ".pdf" => DocumentKind.Pdf,
            _ => DocumentKind.Unknown,
        };

    public static string ToWire(this DocumentKind kind) => kind switch
    {
        DocumentKind.Sheet => "sheet",
        DocumentKind.Doc => "doc",
        DocumentKind.Pdf => "pdf",
        _ => "unknown",
    };

    /// <summary>
    /// Spreadsheets get no specific type: "report.XLSX" lowercases to ".xlsx" and falls to
    /// application/octet-stream.
    /// </summary>
    public static string ContentType(string path) =>
        Path.GetExtension(path).ToLowerInvariant() switch
        {
            ".pdf" => "application/pdf",
            ".docx" => "application/vnd.openxmlformats-officedocument.wordprocessingml.document",
            ".doc" => "application/msword",
            _ => "application/octet-stream",
        };
}
