using System.IO;
using PDFtoImage;
using SkiaSharp;

namespace Melraren.Services;

public static class PdfRenderer
{
    public static int GetPageCount(string pdfPath)
    {
        using var fs = File.OpenRead(pdfPath);
        return Conversion.GetPageCount(fs);
    }

    /// <summary>
    /// Renders every page of a PDF stream into <paramref name="outputDir"/>
    /// as slide_001.png, slide_002.png, … at the requested height (width is derived from the
    /// PDF's aspect ratio). Returns the written paths in page order.
    /// </summary>
    public static List<string> RenderToFolder(Stream pdfStream, string outputDir, int heightPixels, string filePrefix = "slide", Action<int, int>? progress = null)
    {
        int total = Conversion.GetPageCount(pdfStream, leaveOpen: true);
        pdfStream.Position = 0;

        var paths = new List<string>();
        int index = 0;
        // PNG encoding already compresses lossless; quality param only matters for JPEG-class formats.
        const int quality = 100;
        var options = new RenderOptions(Height: Math.Max(480, heightPixels), WithAspectRatio: true);

        foreach (var bitmap in Conversion.ToImages(pdfStream, options: options))
        {
            using (bitmap)
            {
                index++;
                string path = Path.Combine(outputDir, $"{filePrefix}_{index:D3}.png");
                using var img = SKImage.FromBitmap(bitmap);
                using var data = img.Encode(SKEncodedImageFormat.Png, quality);
                using (var fs = File.Create(path)) data.SaveTo(fs);
                paths.Add(path);
                progress?.Invoke(index, total);
            }
        }
        return paths;
    }
}
