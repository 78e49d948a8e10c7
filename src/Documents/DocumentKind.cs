/*
 * Kinds of open document; Unknown comes first, so default(DocumentKind) is Unknown.
 */
namespace SelraRel.Documents;

public enum DocumentKind
{
    Unknown,
    Sheet,
    Doc,
    Pdf,
}
