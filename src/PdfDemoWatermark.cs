/*
 * Stamps each page of an existing PDF with translucent warning text, then writes the result to a
 * temporary file that replaces the original.
 */
namespace ForeignTrust.Reporting;
using PdfSharp.Drawing;
using PdfSharp.Pdf.IO;
using System.IO;

internal static class PdfDemoWatermark{
  internal static void Draw(XGraphics gfx, double pageWidth, double pageHeight){
    // Saving the graphics state limits the rotation to the large mark, so the footer drawn after
    // Restore stays horizontal.
    var state=gfx.Save();
    try{
      gfx.RotateAtTransform(-32,new XPoint(pageWidth/2,pageHeight/2));
      var demo=new XSolidBrush(XColor.FromArgb(65,180,28,44));
      // The 184-point box is centred vertically on the page, which matches the rotation pivot.
      gfx.DrawString("DEMO",new XFont("Arial",94,XFontStyleEx.Bold),demo,new XRect(0,pageHeight/2-92,pageWidth,184),XStringFormats.Center);
    }finally{gfx.Restore(state);}
    var footer=new XSolidBrush(XColor.FromArgb(205,140,28,41));
    gfx.DrawString("DEMO - UNREGISTERED SOFTWARE - NOT FOR IRS FILING",new XFont("Arial",9,XFontStyleEx.Bold),footer,new XRect(16,pageHeight-26,Math.Max(1,pageWidth-32),14),XStringFormats.Center);
  }
  internal static void DrawSample(XGraphics gfx, double pageWidth, double pageHeight){
    var sample=new XSolidBrush(XColor.FromArgb(64,164,34,34));
    gfx.DrawString("FICTIONAL SAMPLE - DO NOT FILE",new XFont("Arial",23,XFontStyleEx.Bold),sample,new XRect(24,pageHeight/2-18,pageWidth-48,36),XStringFormats.Center);
  }
  internal static void ApplyToFile(string pdfPath,bool demo=true,bool sample=false){
    if(!File.Exists(pdfPath))throw new FileNotFoundException("PDF export not found",pdfPath);
    var temp=pdfPath+".watermark.tmp";
    try{
      using(var doc=PdfReader.Open(pdfPath,PdfDocumentOpenMode.Modify)){
        foreach(var page in doc.Pages)
          using(var gfx=XGraphics.FromPdfPage(page,XGraphicsPdfPageOptions.Append)){
            if(demo)Draw(gfx,page.Width.Point,page.Height.Point);
            if(sample)DrawSample(gfx,page.Width.Point,page.Height.Point);
          }
        doc.Save(temp);
      }
      // Saving to the temp file first leaves the original untouched if saving fails; the finally
      // block removes any leftover temp file.
      File.Move(temp,pdfPath,overwrite:true);
    }finally{if(File.Exists(temp))File.Delete(temp);}
  }
}
