/*
 * Renders each JSON attachment of an item as one or more US Letter supporting-statement pages
 * appended to an existing PDF, and returns how many pages were added. For each attachment, local
 * functions share the current graphics context, the vertical cursor y and the page counter. Lines
 * wraps text and calls Page when the next line would pass Bottom. Page closes the previous page
 * through Finish before it adds and heads a new one. Wrap does the width-based line breaking for
 * both body text and over-long headers.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using System.Text.Json;
using PdfSharp.Drawing;
using PdfSharp.Pdf;

namespace ForeignTrust.Reporting;

internal static class SupportingStatementsExporter
{
    /// <summary>
    /// Margins in points on a 612 x 792 page: body text runs from Top to Bottom, the header sits
    /// above the rule at 133, and the footer sits below 744.
    /// </summary>
    private const double Left = 48;
    private const double Right = 564;
    private const double Top = 140;
    private const double Bottom = 728;

    /// <summary>
    /// Returns "" when e is not an object, the key is absent, or the value is not a JSON string, so
    /// numbers and nulls also print as empty.
    /// </summary>
    private static string Text(JsonElement e, string key) => e.ValueKind == JsonValueKind.Object &&
        e.TryGetProperty(key, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() ?? "" : "";

    /// <summary>
    /// Returns 0 when there is no attachments array; otherwise each attachment starts its own
    /// statement number and restarts its page count at 1.
    /// </summary>
    internal static int Append(PdfDocument output, JsonElement item, string form, string year,
        bool registered, bool sample)
    {
        if (!item.TryGetProperty("attachments", out var attachments) ||
            attachments.ValueKind != JsonValueKind.Array)
            return 0;
        // A missing identity stays as the default element, whose kind is not Object, so every Text
        // lookup on it yields "".
        var identity = item.TryGetProperty("identity", out var found) ? found : default;
        var total = 0;
        var statement = 0;
        foreach (var attachment in attachments.EnumerateArray())
        {
            statement++;
            var normal = new XFont("Arial", 10);
            var bold = new XFont("Arial", 10, XFontStyleEx.Bold);
            var title = new XFont("Arial", 15, XFontStyleEx.Bold);
            // Stays null until the first Page call, which lets that call's Finish return without
            // drawing a footer.
            XGraphics gfx = null!;
            double y = Top;
            var part = 0;
            void Page()
            {
                Finish();
                var page = output.AddPage();
                page.Width = XUnit.FromPoint(612);
                page.Height = XUnit.FromPoint(792);
                gfx = XGraphics.FromPdfPage(page);
                part++;
                total++;
                y = Top;
                // Only the exact value "3520A" prints as 3520-A; any other form value prints as
                // 3520.
                gfx.DrawString("FORM " + (form == "3520A" ? "3520-A" : "3520") +
                    " | SUPPORTING STATEMENT", title, XBrushes.Black,
                    new XRect(Left, 38, 516, 22), XStringFormats.CenterLeft);
                gfx.DrawString($"Tax year ending {year}  |  Statement {statement}  |  Page {part}", normal,
                    XBrushes.Black, new XRect(Left, 62, 516, 16), XStringFormats.CenterLeft);
                Header("Filer / trust: " + Text(identity, "name") + "  |  TIN / EIN: " +
                    Text(identity, "tin"), 81);
                Header(Text(attachment, "title"), 98);
                if (attachment.TryGetProperty("person", out var p) && p.ValueKind == JsonValueKind.Object)
                    Header("Recipient: " + Text(p, "name") + " | TIN: " + Text(p, "tin"), 115);
                gfx.DrawLine(XPens.Gray, Left, 133, Right, 133);
            }
            void Header(string value, double yy)
            {
                var size = 10.0;
                var font = normal;
                // Shrinks the font in half-point steps from 10 down to at most 6 until the header
                // fits 516 points, so there are no more than 8 steps.
                while (size > 6.0 && gfx.MeasureString(value, font).Width > 516)
                {
                    size -= .5;
                    font = new XFont("Arial", size);
                }
                // If even 6 points is too wide, keeps the first line wrapped at 496 points, which
                // leaves room for the ellipsis.
                if (gfx.MeasureString(value, font).Width > 516)
                    value = Wrap(value, gfx, font, 496)[0] + "...";
                gfx.DrawString(value, font, XBrushes.Black, new XRect(Left, yy, 516, 14),
                    XStringFormats.CenterLeft);
            }
            void Lines(string value, XFont font, double indent = 0)
            {
                // Normalizes CRLF and CR to LF and tabs to spaces so each paragraph wraps on its
                // own; an empty paragraph still takes one blank 15-point line, because Wrap
                // returns one empty string for it.
                foreach (var raw in value.Replace("\r\n", "\n").Replace('\r', '\n').Replace('\t', ' ')
                    .Split('\n'))
                foreach (var line in Wrap(raw, gfx, font, 516 - indent))
                {
                    // With y starting at 140 and 15 points per line, a page holds 39 lines (ending
                    // at 725) before a break.
                    if (y + 15 > Bottom) Page();
                    gfx.DrawString(line, font, XBrushes.Black,
                        new XRect(Left + indent, y, 516 - indent, 15),
                        XStringFormats.CenterLeft);
                    y += 15;
                }
            }
            void Finish()
            {
                if (gfx is null) return;
                gfx.DrawLine(XPens.Gray, Left, 744, Right, 744);
                gfx.DrawString($"Supporting statement {statement} | Page {part}", normal,
                    XBrushes.Black, new XRect(Left, 749, 516, 14),
                    XStringFormats.CenterLeft);
                if (!registered) PdfDemoWatermark.Draw(gfx, 612, 792);
                if (sample)
                    gfx.DrawString("FICTIONAL SAMPLE - DO NOT FILE", new XFont("Arial", 23,
                        XFontStyleEx.Bold), new XSolidBrush(XColor.FromArgb(48, 164, 34, 34)),
                        new XRect(Left, 379, 516, 36), XStringFormats.Center);
                // Disposing and nulling here makes the extra Finish in the finally block a no-op
                // once Page has already closed a page.
                gfx.Dispose();
                gfx = null!;
            }
            // The finally block gives the last page its footer and watermarks even when a required
            // property lookup throws; the exception still propagates.
            try
            {
                Page();
                Lines(Text(attachment, "title"), bold);
                Lines("Filer / trust: " + Text(identity, "name"), normal);
                Lines("TIN / EIN: " + Text(identity, "tin"), normal);
                Lines("Foreign trust: " + Text(identity, "trust") + " | EIN: " +
                    Text(identity, "ein"), normal);
                Lines("Reporting period: " + Text(identity, "period"), normal);
                if (attachment.TryGetProperty("person", out var p) && p.ValueKind == JsonValueKind.Object)
                {
                    // index must be present and a JSON integer, otherwise GetProperty or GetInt32
                    // throws.
                    Lines("Recipient: " + Text(p, "kind") + " " +
                        p.GetProperty("index").GetInt32() + " - " + Text(p, "name"), bold);
                    Lines("Recipient TIN: " + Text(p, "tin"), normal);
                }
                y += 8;
                Lines(Text(attachment, "body"), normal);
                y += 8;
                var labels = new List<string>();
                if (attachment.TryGetProperty("labels", out var l))
                    foreach (var label in l.EnumerateArray()) labels.Add(label.GetString() ?? "");
                if (attachment.TryGetProperty("rows", out var rows))
                    foreach (var row in rows.EnumerateArray())
                    {
                        // Starts a new page unless the entry heading and at least two more
                        // 15-point lines fit.
                        if (y + 45 > Bottom) Page();
                        Lines("Entry " + row.GetProperty("number").GetInt32(), bold);
                        var i = 0;
                        foreach (var value in row.GetProperty("values").EnumerateArray())
                        {
                            var text = value.GetString() ?? "";
                            // Labels are matched by position; for example, a third value with only
                            // two labels prints as "Value 3". Values are indented 12 points.
                            Lines((i < labels.Count ? labels[i] : "Value " + (i + 1)) + ": " +
                                (text.Length == 0 ? "[not entered]" : text), normal, 12);
                            i++;
                        }
                        y += 8;
                    }
            }
            finally
            {
                Finish();
            }
        }
        return total;
    }

    /// <summary>
    /// Greedy wrap over grapheme clusters: on overflow it breaks at the last space past index 0 and
    /// carries the remainder forward. If the remainder plus the next cluster is still too wide, the
    /// remainder is flushed too, so an over-long word is split by clusters. The result always
    /// contains at least one entry.
    /// </summary>
    private static List<string> Wrap(string raw, XGraphics gfx, XFont font, double width)
    {
        var lines = new List<string>();
        var line = "";
        var elements = StringInfo.GetTextElementEnumerator(raw);
        while (elements.MoveNext())
        {
            var next = elements.GetTextElement();
            if (line.Length > 0 && gfx.MeasureString(line + next, font).Width > width)
            {
                var space = line.LastIndexOf(' ');
                if (space > 0) { lines.Add(line[..space]); line = line[(space + 1)..]; }
                else { lines.Add(line); line = ""; }
                if (line.Length > 0 && gfx.MeasureString(line + next, font).Width > width)
                {
                    lines.Add(line);
                    line = "";
                }
            }
            line += next;
        }
        lines.Add(line);
        return lines;
    }
}
