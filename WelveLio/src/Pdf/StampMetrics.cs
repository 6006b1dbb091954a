namespace WelveLio.Pdf;

/// <summary>Damga geometrisi.
///
/// <para>Oran <c>320 / 92 = 3.4782608695652173</c>, genişlik <c>150 ≤ width ≤ 520</c> aralığına sıkıştırılır;
/// yükseklik genişlikten oranla türetilir.</para></summary>
public static class StampMetrics
{
    public const double Width = 320;
    public const double Height = 92;
    public const double Aspect = Width / Height;
    public const double MinWidth = 150;
    public const double MaxWidth = 520;

    public static StampRect Sized(double x, double y, double width)
    {
        // Width 100 clamps to 150 with height 150 / Aspect = 43.125, and width 600 gives 520 ×
        // 149.5.
        var clampedWidth = Math.Clamp(width, MinWidth, MaxWidth);
        return new StampRect(x, y, clampedWidth, clampedWidth / Aspect);
    }
}
