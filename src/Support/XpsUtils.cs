/*
 * The XML parts of the XPS package that PrintManager writes for a system print queue: content
 * types, the document sequence and document, one fixed page per PNG image, and their
 * relationships.
 */
using System.IO.Compression;

namespace BrineRex.Support;

/// <summary>
/// Each method returns the text of one package part, and the paths inside must match the entry
/// names the caller writes: the root relationship points at /FixedDocumentSequence.fdseq, the
/// sequence at Documents/1/FixedDocument.fdoc, that document at Pages/N.fpage relative to itself,
/// and each page at /Resources/{imageId}.png. CreateTextEntry writes one such string as a zip
/// entry, and ToXsId produces ids of the form the relationship parts accept.
/// </summary>
public static class XpsUtils
{
    /// <summary>
    /// Content types are assigned by extension, so each part the package holds needs one of these
    /// five extensions.
    /// </summary>
    public static string GetXpsContentTypesXml() => """
        <?xml version="1.0" encoding="utf-8"?>
        <Types xmlns="http://schemas.openxmlformats.org/package/2006/content-types">
          <Default Extension="rels" ContentType="application/vnd.openxmlformats-package.relationships+xml" />
          <Default Extension="fdseq" ContentType="application/vnd.ms-package.xps-fixeddocumentsequence+xml" />
          <Default Extension="fdoc" ContentType="application/vnd.ms-package.xps-fixeddocument+xml" />
          <Default Extension="fpage" ContentType="application/vnd.ms-package.xps-fixedpage+xml" />
          <Default Extension="png" ContentType="image/png" />
        </Types>
        """;

    public static string GetXpsFixedDocumentSequence() => """
        <FixedDocumentSequence xmlns="http://schemas.microsoft.com/xps/2005/06">
          <DocumentReference Source="Documents/1/FixedDocument.fdoc" />
        </FixedDocumentSequence>
        """;

    public static string GetXpsRels(string fixedDocId) => $"""
        <?xml version="1.0" encoding="utf-8"?>
        <Relationships xmlns="http://schemas.openxmlformats.org/package/2006/relationships">
          <Relationship Type="http://schemas.microsoft.com/xps/2005/06/fixedrepresentation" Target="/FixedDocumentSequence.fdseq" Id="{fixedDocId}" />
        </Relationships>
        """;

    /// <summary>
    /// Pages are numbered from one: a pageCount of 3 lists Pages/1.fpage to Pages/3.fpage, and 0
    /// gives a document with no pages.
    /// </summary>
    public static string GetXpsFixedDocument(int pageCount) =>
        "<FixedDocument xmlns=\"http://schemas.microsoft.com/xps/2005/06\">\n"
        + string.Concat(Enumerable.Range(1, pageCount).Select(i => $"  <PageContent Source=\"Pages/{i}.fpage\" />\n"))
        + "</FixedDocument>";

    /// <summary>
    /// The path outlines the full width by height page, and with Viewbox and Viewport both spanning
    /// that same rectangle the image region is mapped onto the whole page.
    /// </summary>
    public static string GetXpsPage(int width, int height, string imageId) => $"""
        <FixedPage xmlns="http://schemas.microsoft.com/xps/2005/06" Width="{width}" Height="{height}" xml:lang="und">
          <Path Data="M 0,0 L {width},0 {width},{height} 0,{height} z">
            <Path.Fill>
              <ImageBrush ImageSource="/Resources/{imageId}.png" Viewbox="0,0,{width},{height}" ViewboxUnits="Absolute" Viewport="0,0,{width},{height}" ViewportUnits="Absolute" />
            </Path.Fill>
          </Path>
        </FixedPage>
        """;

    /// <summary>
    /// Target must equal the ImageSource used in GetXpsPage for the same imageId; the relationship
    /// id comes from the caller.
    /// </summary>
    public static string GetXpsPageRels(string imageId, string relationshipId) => $"""
        <?xml version="1.0" encoding="utf-8"?>
        <Relationships xmlns="http://schemas.openxmlformats.org/package/2006/relationships">
          <Relationship Type="http://schemas.microsoft.com/xps/2005/06/required-resource" Target="/Resources/{imageId}.png" Id="{relationshipId}" />
        </Relationships>
        """;

    /// <summary>An xs:ID may not start with a digit, so the id gets a letter in front.</summary>
    public static string ToXsId(this Guid guid) => "R" + guid.ToString("N");

    /// <summary>
    /// Disposing the writer flushes and closes the entry stream; in create mode ZipArchive allows
    /// one open entry at a time, so this must finish before the next CreateEntry. StreamWriter's
    /// default encoding is UTF-8 without a byte order mark.
    /// </summary>
    public static void CreateTextEntry(this ZipArchive archive, string name, CompressionLevel level, string text)
    {
        using var writer = new StreamWriter(archive.CreateEntry(name, level).Open());
        writer.Write(text);
    }
}

public readonly record struct IntRect(int X, int Y, int Width, int Height);
