using System.Diagnostics;
using System.Runtime.CompilerServices;
using ForeignTrust.Reporting;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ForeignTrust.Tests;

static class TestSetup
{
    /// <summary>
    /// Before any test: the licence data folder (the user's local application data, which Mono
    /// takes from XDG_DATA_HOME) points at a new temporary folder, and PDFsharp gets its fonts
    /// as Program.Main gives them.
    /// </summary>
    [ModuleInitializer]
    internal static void Initialize()
    {
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", NewFolder());
        ArialFontResolver.Register();
    }

    internal static string NewFolder() =>
        Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "ft-tests-" + Guid.NewGuid().ToString("N"))).FullName;

    /// <summary>
    /// The text of each page of a PDF, as poppler's pdftotext reads it.
    /// </summary>
    internal static string[] PageTexts(string pdfPath)
    {
        using Process process = Process.Start(new ProcessStartInfo("pdftotext", "\"" + pdfPath + "\" -")
        {
            UseShellExecute = false,
            RedirectStandardOutput = true
        })!;
        string text = process.StandardOutput.ReadToEnd();
        process.WaitForExit();
        Assert.Equal(0, process.ExitCode);
        string[] pages = text.Split('\f');
        return pages.Take(pages.Length - 1).ToArray();
    }
}
