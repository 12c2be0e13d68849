/*
 * Fills IRS form PDFs from a JSON export plan and writes a plain-text review notes file beside
 * them. Export walks each entry in the plan's "docs" array. For each one it imports the requested
 * pages from "<form>-blank.pdf" and draws each field value into the rectangle listed for that page
 * in "<form>-rects.json". It then adds watermarks and lets SupportingStatementsExporter append
 * pages. Problems the loop does not stop for, such as an unmapped box or a value too long for its
 * box, become messages, and these messages plus the plan's warnings are written into the notes.
 * Each output is saved under a random temporary name in the target folder and then moved over the
 * final name.
 */
using System.Text;
using System.Text.Json;
using PdfSharp.Drawing;
using PdfSharp.Pdf;
using PdfSharp.Pdf.IO;

namespace ForeignTrust.Reporting;

static class OfficialFormsExporter
{
    /// <summary>
    /// Builds the notes file name from the plan's tax year. For example, an unregistered sample
    /// plan for "2025" gives "DEMO-SAMPLE-Form3520-3520A-REVIEW-NOTES-2025.txt". The caller uses
    /// the same method to predict the name before exporting.
    /// </summary>
    internal static string ReviewNotesName(JsonElement plan, bool isRegistered)
    {
        string year = plan.GetProperty("taxYear").GetString() ?? "";
        if (year != "2025" && year != "2026") throw new InvalidDataException("Select a supported tax year.");
        // Only the JSON literal true counts as sample data; a string "true" or the number 1 does
        // not.
        bool sample = plan.TryGetProperty("sampleData", out JsonElement sampleElement) &&
            sampleElement.ValueKind == JsonValueKind.True;
        return (isRegistered ? "" : "DEMO-") + (sample ? "SAMPLE-" : "") +
            "Form3520-3520A-REVIEW-NOTES-" + year + ".txt";
    }

    internal static IReadOnlyList<string> Export(JsonElement plan, string outputFolder, bool isRegistered)
    {
        if (!plan.TryGetProperty("docs", out JsonElement forms) ||
            forms.ValueKind != JsonValueKind.Array)
            throw new InvalidDataException("The official PDF export plan is missing its forms.");
        // Computed before any folder is created, so an unsupported or missing tax year throws
        // before anything is written.
        string reviewNotesName = ReviewNotesName(plan, isRegistered);
        List<string> messages = new();
        List<string> outputs = new();
        string templateDirectory = Path.Combine(AppContext.BaseDirectory, "official-forms");
        Directory.CreateDirectory(outputFolder);
        bool sampleData = plan.TryGetProperty("sampleData", out JsonElement sampleFlag) && sampleFlag.ValueKind == JsonValueKind.True;
        // ReviewNotesName has already required taxYear to be "2025" or "2026", so this value only
        // feeds the document title.
        string year = plan.TryGetProperty("taxYear", out JsonElement taxYear) ? taxYear.GetString() ?? "" : "";
        foreach (JsonElement doc in forms.EnumerateArray())
        {
            // The form code picks both template files. For example, "3520A" selects
            // "3520A-blank.pdf" and "3520A-rects.json".
            string form = doc.GetProperty("form").GetString() ?? "";
            if (form != "3520" && form != "3520A")
                throw new InvalidDataException("Unrecognized form in PDF export plan.");
            string templatePath = Path.Combine(templateDirectory, form + "-blank.pdf");
            string mapPath = Path.Combine(templateDirectory, form + "-rects.json");
            if (!File.Exists(templatePath) || !File.Exists(mapPath))
                throw new FileNotFoundException(
                    "The official form templates are missing. Reinstall the full application.", templatePath);
            using JsonDocument map = JsonDocument.Parse(File.ReadAllText(mapPath, Encoding.UTF8));
            using PdfDocument source = PdfReader.Open(templatePath, PdfDocumentOpenMode.Import);
            using PdfDocument output = new();
            output.Info.Title = "IRS Form " + (form == "3520A" ? "3520-A" : "3520") +
                " - Prepared - " + year;
            output.Info.Subject = "Unreviewed tax preparation output; confirm all statements and signatures.";
            int generatedPages = 0;
            foreach (JsonElement page in doc.GetProperty("pages").EnumerateArray())
            {
                // templatePage is a zero-based index into the blank template. The same index
                // selects this page's rectangle object from the map's root array, and messages
                // report it as index + 1. The plan decides which template pages appear and in what
                // order.
                int index = page.GetProperty("templatePage").GetInt32();
                if (index < 0 || index >= source.PageCount)
                    throw new InvalidDataException("Invalid official form page index.");
                PdfPage generatedPage = output.AddPage(source.Pages[index]);
                using XGraphics gfx = XGraphics.FromPdfPage(generatedPage);
                JsonElement rects = map.RootElement[index];
                if (page.TryGetProperty("fields", out JsonElement fields))
                    foreach (JsonProperty property in fields.EnumerateObject())
                    {
                        // A field with no rectangle on this page is reported and skipped instead
                        // of failing the whole export.
                        if (!rects.TryGetProperty(property.Name, out JsonElement rect))
                        { messages.Add($"Form {form} page {index + 1}: unmapped PDF box {property.Name} - REVIEW REQUIRED."); continue; }
                        string value = property.Value.GetProperty("value").GetString() ?? "";
                        // Blank values leave the box untouched. For checkbox rectangles, any
                        // nonblank value draws the X and the text itself is ignored.
                        if (string.IsNullOrWhiteSpace(value)) continue;
                        string type = rect.GetProperty("type").GetString() ?? "text";
                        // Coordinates are in points with XGraphics' default top-left origin.
                        double x = rect.GetProperty("x").GetDouble(), y = rect.GetProperty("y").GetDouble();
                        double w = rect.GetProperty("w").GetDouble(), h = rect.GetProperty("h").GetDouble();
                        // The check mark size is min(7, h - 1.5): a 6-point box gets a 4.5-point
                        // X, and a 10-point box gets 7.
                        if (type == "check")
                            gfx.DrawString("X", new XFont("Arial", Math.Min(7, h - 1.5), XFontStyleEx.Bold),
                                XBrushes.Black, new XRect(x, y, w, h), XStringFormats.Center);
                        else WriteFitted(gfx, value, x, y, w, h, messages, form, index + 1, property.Name);
                    }
                // Drawn after the field values so the watermark lies on top of them.
                if (!isRegistered) PdfDemoWatermark.Draw(gfx, generatedPage.Width.Point, generatedPage.Height.Point);
                if (sampleData)
                {
                    // Alpha 32 of 255 gives a faint red overlay. The 452-point band starting at x
                    // = 80 is centred at 306, half of a 612-point letter page width.
                    XSolidBrush overlay = new(XColor.FromArgb(32, 164, 34, 34));
                    gfx.DrawString("FICTIONAL SAMPLE - DO NOT FILE", new XFont("Arial", 23, XFontStyleEx.Bold),
                        overlay, new XRect(80, 379, 452, 36), XStringFormats.Center);
                }
                generatedPages++;
            }
            // The returned page count is added to generatedPages so the summary message counts
            // both form pages and statement pages.
            int appended = SupportingStatementsExporter.Append(
                output, doc, form, year, isRegistered, sampleData);
            generatedPages += appended;
            messages.Add($"Form {form}: {appended} supporting statement page(s) appended to the original IRS pages.");
            // GetFileName strips any directory part from the plan's filename, so the PDF always
            // lands directly in outputFolder.
            string filename = Path.GetFileName(doc.GetProperty("filename").GetString() ?? "Form.pdf");
            if (!filename.EndsWith(".pdf", StringComparison.OrdinalIgnoreCase))
                throw new InvalidDataException("Export filename must be a PDF.");
            // Prefixes are applied so the final name reads "DEMO-SAMPLE-…". The caller's overwrite
            // check predicts names in this same order.
            if (sampleData) filename = "SAMPLE-" + filename;
            if (!isRegistered) filename = "DEMO-" + filename;
            string path = Path.Combine(outputFolder, filename);
            // The leading dot and random GUID keep the temporary name clear of real outputs. The
            // target is replaced only after a complete Save, and the finally block removes the
            // temporary file if Save or Move throws.
            string temp = Path.Combine(outputFolder, "." + Guid.NewGuid().ToString("N") + ".tmp");
            try { output.Save(temp); File.Move(temp, path, true); }
            finally { if (File.Exists(temp)) File.Delete(temp); }
            outputs.Add(path);
            messages.Add($"Generated official IRS-layout Form {form}: {generatedPages} pages. Fields and signatures MUST be reviewed.");
            if (!isRegistered) messages.Add("UNREGISTERED DEMO - every PDF page bears a DEMO watermark. Not for IRS filing.");
        }
        // Plan warnings are listed after all per-form messages.
        if (plan.TryGetProperty("warnings", out JsonElement warnings) && warnings.ValueKind == JsonValueKind.Array)
            foreach (JsonElement warning in warnings.EnumerateArray()) messages.Add(warning.GetString() ?? "");
        List<string> lines = new()
        {
            "FORM 3520 / 3520-A - REQUIRED MANUAL REVIEW",
            "The included PDFs use the original IRS December 2023 form page layouts.",
            "Review these prepared returns and verify that all filing requirements are satisfied.",
            "Generated continuation statements are appended to the corresponding form PDF.",
            "External original documents, legal conclusions and special cases still require manual review.",
            "Check every page of each PDF against the original return and the IRS instructions.",
            "Obtain actual signatures and required supporting attachments before mailing.",
            "IF YOU USED SAMPLE DATA: NEVER FILE THESE DOCUMENTS.",
            isRegistered ? "LICENSE STATUS: Registered installation" : "LICENSE STATUS: UNREGISTERED DEMO - NOT FOR FILING",
            "",
            "EXPORT DETAILS",
            ""
        };
        // Every collected message becomes a "- " bullet under the EXPORT DETAILS heading.
        lines.AddRange(messages.Select(x => "- " + x));
        string notesPath = Path.Combine(outputFolder, reviewNotesName);
        string tempNotes = Path.Combine(outputFolder, "." + Guid.NewGuid().ToString("N") + ".tmp");
        // Written as UTF-8 without a byte order mark, using the same temp-then-move replacement as
        // the PDFs.
        try { File.WriteAllLines(tempNotes, lines, new UTF8Encoding(false)); File.Move(tempNotes, notesPath, true); }
        finally { if (File.Exists(tempNotes)) File.Delete(tempNotes); }
        // The returned list holds the PDFs in plan order, followed by the notes path.
        outputs.Add(notesPath);
        return outputs;
    }

    /// <summary>
    /// Tries font sizes from 8 down to 5 in half-point steps, seven sizes in all, taking the first
    /// that fits. At each size it tries one line, then word wrapping if the box is tall enough. If
    /// no size works, nothing is drawn and a message records the full raw value so it can be
    /// entered by hand.
    /// </summary>
    static void WriteFitted(XGraphics gfx, string raw, double x, double y, double w, double h,
        List<string> messages, string form, int page, string field)
    {
        // Collapses every run of whitespace, including line breaks, into one space so measuring
        // and word splitting see a single line.
        string text = string.Join(" ", raw.Split((char[])null!, StringSplitOptions.RemoveEmptyEntries));
        // Leaves 1.5 points of padding on each side: text starts at x + 1.5 and may use w - 3,
        // with a floor of 1 point.
        double available = Math.Max(1, w - 3);
        for (double size = 8; size >= 5; size -= .5)
        {
            XFont font = new("Arial", size);
            // Too tall for the box even as one line at this size, so a smaller size is tried.
            if (gfx.MeasureString(text, font).Height > h - .5) continue;
            if (gfx.MeasureString(text, font).Width <= available)
            { gfx.DrawString(text, font, XBrushes.Black, new XRect(x + 1.5, y, available, h), XStringFormats.CenterLeft); return; }
            // Wrapping is attempted only in boxes at least 24 points tall.
            if (h >= 24)
            {
                List<string> lines = new();
                string currentLine = "";
                // Greedy wrap. A single word wider than the box still gets its own line, so the
                // width check below rejects this size.
                foreach (string word in text.Split(' '))
                {
                    string candidate = currentLine.Length == 0 ? word : currentLine + " " + word;
                    if (gfx.MeasureString(candidate, font).Width > available && currentLine.Length > 0)
                    { lines.Add(currentLine); currentLine = word; }
                    else currentLine = candidate;
                }
                if (currentLine.Length > 0) lines.Add(currentLine);
                // "Ag" measures a line height that includes both an ascender and a descender.
                double lineHeight = gfx.MeasureString("Ag", font).Height;
                if (lines.Count * lineHeight <= h - .5 &&
                    lines.All(line => gfx.MeasureString(line, font).Width <= available))
                {
                    // Centres the block vertically. For example, h = 30 with two 10-point lines
                    // starts the first line at y + 5.
                    for (int i = 0; i < lines.Count; i++)
                        gfx.DrawString(lines[i], font, XBrushes.Black,
                            new XRect(x + 1.5, y + (h - lines.Count * lineHeight) / 2 + i * lineHeight,
                                available, lineHeight), XStringFormats.CenterLeft);
                    return;
                }
            }
        }
        messages.Add($"Form {form} page {page}, field {field}: VALUE DOES NOT FIT; BOX LEFT BLANK. Enter or attach the complete value before filing: {raw}");
    }
}
