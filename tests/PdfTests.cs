/*
 * Tests PDF output end to end: PdfDemoWatermark on a saved file, and OfficialFormsExporter turning
 * a JSON plan of forms, filled boxes and statements into PDFs plus a review-notes text file. Doc
 * and Plan build that plan from anonymous objects serialized with System.Text.Json, so their
 * property names become the JSON keys the exporter reads. Results are checked against the page
 * texts that pdftotext extracts through TestSetup.PageTexts.
 */
using System.Text.Json;
using ForeignTrust.Reporting;
using PdfSharp.Pdf;
using PdfSharp.Pdf.IO;

namespace ForeignTrust.Tests;

public class PdfTests
{
    /// <summary>
    /// Each document has one page built from template page 0, and its statements are passed as
    /// attachments. fields maps PDF box names to objects holding a value, as Name shows.
    /// </summary>
    static object Doc(string form, object fields, params object[] attachments) => new
    {
        form,
        filename = "Form" + form + "-2025.pdf",
        identity = new { name = "Jordan Example", tin = "000-00-0001", trust = "Fictional Alpine Trust", ein = "00-0000001", period = "Calendar year 2025" },
        pages = new[] { new { templatePage = 0, fields } },
        attachments
    };

    static JsonElement Plan(string year, params object[] docs) => JsonSerializer.SerializeToElement(new
    {
        taxYear = year,
        sampleData = true,
        docs,
        warnings = new[] { "Form 3520: Spouse TIN is empty." }
    });

    static readonly object Name = new Dictionary<string, object> { ["f1_6[0]"] = new { value = "Jordan Example" } };
    static readonly object Statement = new { title = "Distributions", body = "Fictional distributions." };

    [Fact]
    public void ApplyToFileMarksEveryPageAndLeavesThePdfReadable()
    {
        string path = Path.Combine(TestSetup.NewFolder(), "papers.pdf");
        using (PdfDocument document = new())
        {
            document.AddPage();
            document.AddPage();
            document.Save(path);
        }

        PdfDemoWatermark.ApplyToFile(path, demo: true, sample: true);

        // Import mode rereads the saved file, so a page count of 2 shows that the watermarked
        // document still parses with the same pages.
        Assert.Equal(2, PdfReader.Open(path, PdfDocumentOpenMode.Import).PageCount);
        Assert.All(TestSetup.PageTexts(path), page =>
        {
            Assert.Contains("DEMO - UNREGISTERED SOFTWARE - NOT FOR IRS FILING", page);
            Assert.Contains("FICTIONAL SAMPLE - DO NOT FILE", page);
        });
        // A missing path surfaces as FileNotFoundException instead of being skipped.
        Assert.Throws<FileNotFoundException>(() => PdfDemoWatermark.ApplyToFile(path + ".missing"));
    }

    [Fact]
    public void UnregisteredSamplePlanWritesDemoSamplePdfsWithStatementsAndReviewNotes()
    {
        string folder = TestSetup.NewFolder();

        IReadOnlyList<string> files = OfficialFormsExporter.Export(
            Plan("2025", Doc("3520", Name, Statement), Doc("3520A", new { }, Statement, Statement)), folder, false);

        // With sampleData true and no licence stored, every file name gets the DEMO-SAMPLE-
        // prefix. The PDFs follow the plan's order, and the notes file comes last.
        Assert.Equal(new[] { "DEMO-SAMPLE-Form3520-2025.pdf", "DEMO-SAMPLE-Form3520A-2025.pdf",
            "DEMO-SAMPLE-Form3520-3520A-REVIEW-NOTES-2025.txt" }, files.Select(Path.GetFileName));
        string[] form3520 = TestSetup.PageTexts(files[0]);
        Assert.Equal(2, form3520.Length);
        Assert.Contains("Jordan Example", form3520[0]);
        Assert.Contains("FORM 3520 | SUPPORTING STATEMENT", form3520[1]);
        // Form 3520A has one template page plus two one-page statements, giving 3 pages, the same
        // count the notes report. Form 3520 has one plus one, giving 2.
        Assert.Equal(3, TestSetup.PageTexts(files[1]).Length);
        Assert.All(form3520.Concat(TestSetup.PageTexts(files[1])), page => Assert.Contains("DEMO", page));
        string[] notes = File.ReadAllLines(files[2]);
        Assert.Contains("LICENSE STATUS: UNREGISTERED DEMO - NOT FOR FILING", notes);
        Assert.Contains("- Form 3520: 1 supporting statement page(s) appended to the original IRS pages.", notes);
        Assert.Contains("- Generated official IRS-layout Form 3520A: 3 pages. Fields and signatures MUST be reviewed.", notes);
        Assert.Contains("- Form 3520: Spouse TIN is empty.", notes);
    }

    [Fact]
    public void ReviewNotesListUnmappedBoxesAndValuesThatDoNotFit()
    {
        string folder = TestSetup.NewFolder();
        // f1_99[0] names no box the exporter maps. The value for f1_7[0], twelve copies of a
        // 12-character string (144 characters), is too long for its box.
        Dictionary<string, object> fields = new()
        {
            ["f1_99[0]"] = new { value = "x" },
            ["f1_7[0]"] = new { value = string.Concat(Enumerable.Repeat("000-00-0001 ", 12)) }
        };

        string notes = File.ReadAllText(OfficialFormsExporter.Export(Plan("2025", Doc("3520", fields)), folder, false).Last());

        Assert.Contains("Form 3520 page 1: unmapped PDF box f1_99[0] - REVIEW REQUIRED.", notes);
        Assert.Contains("Form 3520 page 1, field f1_7[0]: VALUE DOES NOT FIT; BOX LEFT BLANK.", notes);
    }

    [Fact]
    public void UnknownFormsAndUnsupportedTaxYearsAreRefused()
    {
        string folder = TestSetup.NewFolder();

        Assert.Throws<InvalidDataException>(() => OfficialFormsExporter.Export(Plan("2025", Doc("1040", Name)), folder, false));
        Assert.Throws<InvalidDataException>(() => OfficialFormsExporter.Export(Plan("2024", Doc("3520", Name)), folder, false));
        // Neither refused export left a file behind, so the plan is rejected before anything is
        // written.
        Assert.Empty(Directory.GetFiles(folder));
    }

    [Fact]
    public void LongStatementGoesOnOverFurtherPagesAndUnlabelledValuesAreNumbered()
    {
        // Sixty body lines overflow one statement page, so the file has its template page and two
        // statement pages. Only the first value has a label, so the other two are shown as Value 2
        // and Value 3.
        object statement = new
        {
            title = "Transfers",
            body = string.Join("\n", Enumerable.Range(1, 60).Select(n => "Line " + n)),
            person = new { kind = "Beneficiary", index = 1, name = "Jordan Example", tin = "000-00-0001" },
            labels = new[] { "Date" },
            rows = new[] { new { number = 1, values = new[] { "2025-03-01", "Cash", "10000" } } }
        };

        string[] pages = TestSetup.PageTexts(
            OfficialFormsExporter.Export(Plan("2025", Doc("3520", Name, statement)), TestSetup.NewFolder(), false)[0]);

        Assert.Equal(3, pages.Length);
        // pages[2] is the statement's second page. It carries the statement number and its own
        // page number, and the row's values land there after the body.
        Assert.Contains("Statement 1 | Page 2", pages[2]);
        Assert.Contains("Value 2: Cash", pages[2]);
        Assert.Contains("Value 3: 10000", pages[2]);
    }
}
