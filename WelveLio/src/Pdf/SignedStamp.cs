/*
 * Finds where a PDF's visible signature sits. Locate walks every page's annotations, keeps
 * signature widgets larger than 4 units each way, and converts the last one found into fractions
 * of that page's crop or media box, measured from the top-left corner. If no stamp is found, or
 * visibleStamp is false, it returns the last page index with no rectangle. Any failure gives page
 * 0 with no rectangle.
 */
namespace WelveLio.Pdf;

using System;
using System.Collections.Generic;
using System.Linq;

/// <summary>
/// All values are fractions of the page size, and Y is measured down from the top edge.
/// </summary>
public readonly record struct UnitRect(double X, double Y, double Width, double Height)
{
    public double MidX => X + Width / 2;
    public double MidY => Y + Height / 2;
}

public static class SignedStamp
{
    public static (int Page, UnitRect? Visible) Locate(byte[] data, bool visibleStamp = true)
    {
        try
        {
            var reader = new PdfReader(data);
            var pages = reader.PageRefs();
            if (pages.Count == 0) return (0, null);

            double[]? widgetRect = null;
            int visiblePage = -1;
            if (visibleStamp)
            {
                for (var p = 0; p < pages.Count; ++p)
                    foreach (var annot in Annots(reader, pages[p]))
                    {
                        PdfDict d;
                        try { d = reader.Dict(annot); } catch { continue; }
                        if (d.Name("Subtype") != "Widget" || !IsSignatureField(reader, d)) continue;
                        var r = Numbers(d.Array("Rect"));
                        if (r is null || Math.Abs(r[2] - r[0]) <= 4 || Math.Abs(r[3] - r[1]) <= 4) continue;
                        // Later matches overwrite earlier ones, so the last qualifying widget in
                        // page order wins.
                        widgetRect = r;
                        visiblePage = p;
                    }
            }
            if (widgetRect is null) return (pages.Count - 1, null);

            var box = reader.Dict(pages[visiblePage]);
            // CropBox is preferred to MediaBox, and either may be inherited from a parent node. A
            // missing or unreadable box falls back to a 612 by 792 frame.
            var frame = Numbers(reader.Inherited(box, "CropBox") ?? reader.Inherited(box, "MediaBox")) ?? new[] { 0.0, 0, 612, 792 };
            double left = Math.Min(frame[0], frame[2]), bottom = Math.Min(frame[1], frame[3]);
            // The width and height are clamped to at least 1 so the divisions below cannot divide
            // by zero.
            var width = Math.Max(Math.Abs(frame[2] - frame[0]), 1.0);
            var height = Math.Max(Math.Abs(frame[3] - frame[1]), 1.0);

            double minX = Math.Min(widgetRect[0], widgetRect[2]), maxX = Math.Max(widgetRect[0], widgetRect[2]);
            double loY = Math.Min(widgetRect[1], widgetRect[3]), hiY = Math.Max(widgetRect[1], widgetRect[3]);

            // Example: frame 0,0,612,792 and widget 100,700,300,750 give X≈0.163,
            // Y=1−750/792≈0.053, Width≈0.327 and Height≈0.063.
            var unit = new UnitRect(
                (minX - left) / width,
                1 - (hiY - bottom) / height,
                (maxX - minX) / width,
                (hiY - loY) / height);
            return (visiblePage, unit);
        }
        catch { return (0, null); }
    }

    /// <summary>
    /// The field type may sit on the widget itself or on the field dictionary referenced by Parent.
    /// </summary>
    private static bool IsSignatureField(PdfReader reader, PdfDict dict)
    {
        if (dict.Name("FT") == "Sig") return true;
        if (dict.Ref("Parent") is not { } pr) return false;
        try { return reader.Dict(pr).Name("FT") == "Sig"; }
        catch { return false; }
    }

    /// <summary>
    /// Annots may be an inline array or a reference to one. Only reference entries are kept.
    /// </summary>
    private static List<PdfRef> Annots(PdfReader reader, PdfRef page)
    {
        var dict = reader.Dict(page);
        if (dict.Array("Annots") is { } direct)
            return direct.Select(i => i.RefValue).OfType<PdfRef>().ToList();
        if (dict.Ref("Annots") is { } via && reader.Object(via) is PdfArray arr)
            return arr.Items.Select(i => i.RefValue).OfType<PdfRef>().ToList();
        return new List<PdfRef>();
    }

    /// <summary>
    /// Reads the first four entries as integers or invariant-culture reals. Any other entry, or
    /// fewer than four, yields null.
    /// </summary>
    private static double[]? Numbers(IReadOnlyList<PdfObject>? items)
    {
        if (items is null || items.Count < 4) return null;
        var o = new double[4];
        for (var i = 0; i < 4; i++)
        {
            o[i] = items[i] switch
            {
                PdfInt n => n.Value,
                PdfReal r when double.TryParse(r.Value, System.Globalization.NumberStyles.Float,
                    System.Globalization.CultureInfo.InvariantCulture, out var d) => d,
                _ => double.NaN
            };
            if (double.IsNaN(o[i])) return null;
        }
        return o;
    }
}
