using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Wordprocessing;

namespace SelraRel.Documents;

public static partial class DocTemplates
{
    /// <summary>
    /// The template's default header (or footer) replaces the document's: the part is copied
    /// with its images, the document's default reference goes, and its part with it when no other
    /// section still uses it. A template without one leaves the document's as it is.
    /// </summary>
    private static void Replace<TPart, TRef>(MainDocumentPart main, MainDocumentPart sourceMain,
        SectionProperties sectPr, SectionProperties? sourceSect)
        where TPart : OpenXmlPart
        where TRef : OpenXmlLeafElement
    {
        var sourceRef = sourceSect?.Elements<TRef>().FirstOrDefault(IsDefault);
        if (sourceRef is null || IdOf(sourceRef) is not { } sourceId) return;
        if (sourceMain.GetPartById(sourceId) is not TPart sourcePart) return;

        foreach (var old in sectPr.Elements<TRef>().Where(IsDefault).ToList())
        {
            var oldId = IdOf(old);
            old.Remove();
            var body = main.Document?.Body;
            if (oldId is not null && body?.Descendants<TRef>().All(r => IdOf(r) != oldId) != false)
                main.DeletePart(oldId);
        }

        // A part from another package is cloned with the parts it refers to, so the logo's image
        // part comes along under the same relationship id.
        var copy = main.AddPart(sourcePart);
        var reference = (TRef)sourceRef.CloneNode(true);
        SetDefaultType(reference);
        SetId(reference, main.GetIdOfPart(copy));
        // Header and footer references come first in sectPr.
        sectPr.PrependChild(reference);
    }
}
