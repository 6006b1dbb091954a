using Microsoft.UI.Xaml.Media.Imaging;
using WelveLio.Pdf;
using Windows.Data.Pdf;
using Windows.Storage.Streams;

namespace WelveLio.Win;

/// <summary>
/// Pictures of a PDF's pages for the screens, rendered by Windows (Windows.Data.Pdf). A file
/// Windows cannot render gives null, or an empty list, never an exception.
/// </summary>
internal static class PdfPreview
{
    /// <summary>How many pages the file has, read by the core's own reader; 0 when unreadable.</summary>
    public static int PageCount(string path)
    {
        try { return new PdfReader(File.ReadAllBytes(path)).PageRefs().Count; }
        catch { return 0; }
    }

    /// <summary>One page, <paramref name="width"/> pixels wide. A page past either end gives the
    /// nearest one.</summary>
    public static async Task<BitmapImage?> PageAsync(string path, int page, uint width = 720)
    {
        try
        {
            var document = await Load(path);
            using var pdfPage = document.GetPage(Index(document, page));
            return await Render(pdfPage, new PdfPageRenderOptions { DestinationWidth = width });
        }
        catch { return null; }
    }

    /// <summary>The first <paramref name="maxPages"/> pages, each <paramref name="width"/> pixels wide.</summary>
    public static async Task<IReadOnlyList<BitmapImage>> DocumentAsync(string path, uint width, int maxPages)
    {
        var pages = new List<BitmapImage>();
        try
        {
            var document = await Load(path);
            for (uint i = 0; i < document.PageCount && i < maxPages; i++)
            {
                using var page = document.GetPage(i);
                pages.Add(await Render(page, new PdfPageRenderOptions { DestinationWidth = width }));
            }
        }
        catch { }
        return pages;
    }

    /// <summary>
    /// The stamp's corner of a page, rendered sharp for the loupe. The stamp is in page fractions
    /// from the top left (as SignedStamp gives it); the crop holds it with a tenth to spare and has
    /// the lens's <paramref name="aspect"/> (width over height).
    /// </summary>
    public static async Task<BitmapImage?> LoupeAsync(string path, int page, UnitRect stamp, double aspect)
    {
        try
        {
            var document = await Load(path);
            using var pdfPage = document.GetPage(Index(document, page));
            var size = pdfPage.Size;
            var width = Math.Min(size.Width, Math.Max(stamp.Width * size.Width, stamp.Height * size.Height * aspect) / 0.9);
            var height = Math.Min(size.Height, width / aspect);
            var left = Math.Clamp(stamp.MidX * size.Width - width / 2, 0, size.Width - width);
            var top = Math.Clamp(stamp.MidY * size.Height - height / 2, 0, size.Height - height);
            return await Render(pdfPage, new PdfPageRenderOptions
            {
                SourceRect = new Windows.Foundation.Rect(left, top, width, height),
                DestinationWidth = 750,
                DestinationHeight = (uint)(750 / aspect),
            });
        }
        catch { return null; }
    }

    /// <summary>From a copy in memory: a document loaded from the file keeps it open, and a rename,
    /// replace or delete of a previewed file would meet the lock.</summary>
    private static async Task<PdfDocument> Load(string path)
    {
        var stream = new InMemoryRandomAccessStream();
        await stream.WriteAsync(System.Runtime.InteropServices.WindowsRuntime.WindowsRuntimeBufferExtensions.AsBuffer(await File.ReadAllBytesAsync(path)));
        return await PdfDocument.LoadFromStreamAsync(stream);
    }

    private static uint Index(PdfDocument document, int page) =>
        (uint)Math.Clamp(page, 0, Math.Max(0, (int)document.PageCount - 1));

    private static async Task<BitmapImage> Render(PdfPage page, PdfPageRenderOptions options)
    {
        using var stream = new InMemoryRandomAccessStream();
        await page.RenderToStreamAsync(stream, options);
        var image = new BitmapImage();
        await image.SetSourceAsync(stream);
        return image;
    }
}
