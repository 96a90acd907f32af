/*
 * Picks a reader by the file's extension and returns the document's text as one string. PDF pages
 * go through PdfPig's content-order extractor, .docx paragraphs are read straight from the
 * package's XML, and RTF is loaded into a WPF text range. Legacy .doc is refused with an
 * explanation, and anything else is read as plain text.
 */
using System.IO;
using System.Linq;
using System.Text;
using System.Xml.Linq;

namespace Melrivan;

/// <summary>Turns PDF/Word/RTF/TXT into plain text for reading.</summary>
static class CvImport
{
    public static string ReadText(string path)
    {
        // Lower-casing makes the match case-insensitive, so "CV.PDF" takes the ".pdf" branch. A
        // path with no extension yields an empty string and falls to the plain-text default.
        switch (Path.GetExtension(path).ToLowerInvariant())
        {
            case ".pdf":
                using (var doc = UglyToad.PdfPig.PdfDocument.Open(path))
                {
                    var sb = new StringBuilder();
                    // AppendLine puts a line break after every page, so page text never runs
                    // together across a page boundary.
                    foreach (var page in doc.GetPages())
                        sb.AppendLine(UglyToad.PdfPig.DocumentLayoutAnalysis
                            .TextExtractor.ContentOrderTextExtractor.GetText(page));
                    return sb.ToString();
                }

            case ".docx":
                using (var zip = System.IO.Compression.ZipFile.OpenRead(path))
                using (var xml = (zip.GetEntry("word/document.xml")
                                  ?? throw new InvalidDataException("Not a Word document.")).Open())
                {
                    XNamespace ns = "http://schemas.openxmlformats.org/wordprocessingml/2006/main";
                    // Each w:p paragraph becomes one line. Within it, w:t runs add their text,
                    // w:tab adds a tab, w:br adds a newline, and every other element adds nothing.
                    // A body with no paragraphs returns an empty string.
                    return string.Join("\n", XDocument.Load(xml).Descendants(ns + "p")
                        .Select(p => string.Concat(p.Descendants().Select(n =>
                            n.Name == ns + "t" ? n.Value :
                            n.Name == ns + "tab" ? "\t" :
                            n.Name == ns + "br" ? "\n" : ""))));
                }

            case ".rtf":
                // Creating this WPF control needs an STA thread, so the RTF path only works when
                // called from the UI thread.
                var box = new System.Windows.Controls.RichTextBox();
                using (var f = File.OpenRead(path))
                {
                    var range = new System.Windows.Documents.TextRange(
                        box.Document.ContentStart, box.Document.ContentEnd);
                    range.Load(f, System.Windows.DataFormats.Rtf);
                    return range.Text;
                }

            case ".doc":
                throw new InvalidDataException(
                    "Old .doc files can't be read. Save it as .docx or PDF in Word, or paste the text.");

            default:
                // Every extension not listed above, including .txt and none at all, is read whole
                // as text.
                return File.ReadAllText(path);
        }
    }
}
