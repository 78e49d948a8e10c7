namespace SelraRel.Documents;

/// <summary>
/// O imagine gata de scris. Dimensiunile sunt in puncte.
/// </summary>
public sealed record PendingImage(byte[] Bytes, string ContentType, double WidthPt, double HeightPt);
