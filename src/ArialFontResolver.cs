using PdfSharp.Fonts;

namespace ForeignTrust.Reporting;

/// <summary>
/// Gives PDFsharp Arial, regular and bold, the one family that the PDFs draw: Windows' own files
/// where present, else Liberation Sans from Debian's fonts-liberation2, which has Arial's metrics.
/// </summary>
sealed class ArialFontResolver : IFontResolver
{
    const string Bold = "Arial Bold";
    const string Regular = "Arial";
    static readonly string WindowsFonts = Environment.GetFolderPath(Environment.SpecialFolder.Fonts);

    internal static void Register() => GlobalFontSettings.FontResolver = new ArialFontResolver();

    public FontResolverInfo? ResolveTypeface(string familyName, bool isBold, bool isItalic) =>
        string.Equals(familyName, "Arial", StringComparison.OrdinalIgnoreCase)
            ? new FontResolverInfo(isBold ? Bold : Regular)
            : null;

    public byte[]? GetFont(string faceName)
    {
        bool bold = faceName == Bold;
        string windowsFile = Path.Combine(WindowsFonts, bold ? "arialbd.ttf" : "arial.ttf");
        return File.ReadAllBytes(WindowsFonts.Length > 0 && File.Exists(windowsFile)
            ? windowsFile
            : "/usr/share/fonts/truetype/liberation2/LiberationSans-" + (bold ? "Bold" : "Regular") + ".ttf");
    }
}
