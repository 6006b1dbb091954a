/*
 * Axis-aligned rectangle with its origin at X, Y and its extents derived from width and height.
 */
namespace WelveLio.Pdf;

/// <summary>Damganın sayfa üzerindeki dikdörtgeni.</summary>
public readonly record struct StampRect(double X, double Y, double Width, double Height)
{
    public double MinX => X;

    public double MinY => Y;

    public double MaxX => X + Width;

    public double MaxY => Y + Height;
}
