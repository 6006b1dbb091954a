/*
 * Builds a PDF form XObject that draws a signature seal. Emit hands the widget size, the folded
 * name, the time and the metadata to one painter per theme. Each painter returns content operators
 * plus any named shading dictionaries, and Emit wraps them in q/Q, measures the byte length and
 * writes the form dictionary. When the theme embeds the seal image and it loads, Emit also returns
 * three numbered objects, and the caller must write them under exactly those numbers, because the
 * resources refer to them. The painters share text, wrapping and fitting helpers, which estimate
 * width as character count × size × a per-font factor instead of real glyph metrics.
 */
using System.Globalization;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;

namespace WelveLio.Pdf;

/// <summary>Renders a seal's coloured appearance, the picture the signature widget shows.
/// Text uses the base-14 Helvetica and Times fonts only; no font program is embedded.</summary>
public static class StampAppearance {
    /// <summary>A single-form appearance stream. <see cref="Emit"/> also returns the extra
    /// objects the form's resources name.</summary>
    public static string Stream(StampTheme theme, StampRect rect, string name, DateTime when, StampMeta meta)
        => Emit(theme, rect, name, when, meta, formNumber: 1, firstExtra: 2).Stream;

    /// <summary>The appearance stream, plus any extra objects its resources name.
    /// <para><b>firstExtra</b> is the object number the seal's own objects start at.</para></summary>
    public static (string Stream, IReadOnlyList<(int Number, string Body)> Extras) Emit(StampTheme theme,
        StampRect rect, string name, DateTime when, StampMeta meta, int formNumber, int firstExtra) {
        // Floors the layout at 96 × 40 points so the painters' proportions never collapse; the
        // BBox uses these floored values, so it can be larger than a small rect.
        double w = Math.Max(rect.Width, 96), h = Math.Max(rect.Height, 40);
        // The name is folded once here, so every painter receives text the WinAnsi fonts can show.
        string n = Ascii(name);
        var image = StampThemes.EmbedsPecete(theme) ? StampPecete.Load() : null;
        // Each painter returns its operators and its shading entries; an unmatched theme yields
        // two empty lists and a form that only contains "q" and "Q". Standard and Initials share
        // one layout, where Initials draws a monogram instead of the image.
        var (ops, shadings) = theme switch {
            StampTheme.Standard    => AcrobatFamily(w, h, n, when, meta, pecete: true, sealLoaded: image != null),
            StampTheme.Initials    => AcrobatFamily(w, h, n, when, meta, pecete: false),
            StampTheme.Certificate => Certificate(w, h, n, when, meta),
            StampTheme.Classic     => Classic(w, h, n, when, meta),
            StampTheme.Monoline    => Monoline(w, h, n, when, meta),
            StampTheme.Notary      => Notary(w, h, n, when, meta),
            StampTheme.Executive   => Executive(w, h, n, when, meta),
            StampTheme.Autograph   => Autograph(w, h, n, when, meta),
            _ => (new List<string>(), new List<string>())
        };
        var extras = new List<(int, string)>();
        string sealRes = "";
        string gsRes = "";
        // When the image cannot be loaded the resources name no /Pecete or /GS0, and AcrobatFamily
        // paints neither.
        if (StampThemes.EmbedsPecete(theme)) {
            if (image != null) {
                // The seal's objects take three consecutive numbers; with firstExtra = 2 (as
                // Stream passes) the graphics state is 2, the mask 3 and the image 4.
                int gs = firstExtra, mask = firstExtra + 1, imageNumber = firstExtra + 2;
                extras.Add((gs, StampPecete.GhostExtGState()));
                extras.Add((mask, StampPecete.MaskObject(image.Mask, image.Width, image.Height)));
                // The image object refers to the mask by number, so the mask number must already
                // be chosen when the image body is built.
                extras.Add((imageNumber, StampPecete.ImageObject(image.Rgb, image.Width, image.Height, mask)));
                gsRes = $"/ExtGState << /GS0 {gs} 0 R >>";
                sealRes = $"/XObject << /Pecete {imageNumber} 0 R >>";
            }
        }
        // Brackets the painter's operators in q/Q and ends with an empty element, so the content
        // ends in a newline before "endstream"; for example, ops ["a", "b"] give "q\na\nb\nQ\n".
        string content = string.Join('\n', new[] { "q" }.Concat(ops).Concat(new[] { "Q", "" }));
        // /Length is the UTF-8 byte count of the content, which equals the character count only
        // while every character is below 128.
        int length = Encoding.UTF8.GetByteCount(content);
        // The /Shading entry is only written when a painter supplied one; Executive's "/ShEdge sh"
        // operator needs its entry here.
        string shadingsText = shadings.Count == 0
            ? ""
            : "/Shading << " + string.Join("\n", shadings) + " >>";
        // The font resource names must match the ones the painters select: Helv, HeBo, TiRo, TiBo
        // and TiIt, where TiIt maps to Times-BoldItalic.
        return ($"<< /Type /XObject /Subtype /Form /FormType 1\n" +
                $"   /BBox [0 0 {F(w)} {F(h)}]\n" +
                $"   /Resources << /Font <<\n" +
                $"     /Helv << /Type /Font /Subtype /Type1 /BaseFont /Helvetica /Encoding /WinAnsiEncoding >>\n" +
                $"     /HeBo << /Type /Font /Subtype /Type1 /BaseFont /Helvetica-Bold /Encoding /WinAnsiEncoding >>\n" +
                $"     /TiRo << /Type /Font /Subtype /Type1 /BaseFont /Times-Roman /Encoding /WinAnsiEncoding >>\n" +
                $"     /TiBo << /Type /Font /Subtype /Type1 /BaseFont /Times-Bold /Encoding /WinAnsiEncoding >>\n" +
                $"     /TiIt << /Type /Font /Subtype /Type1 /BaseFont /Times-BoldItalic /Encoding /WinAnsiEncoding >>\n" +
                $"   >>\n" +
                $"   {shadingsText}\n" +
                $"   {gsRes}\n" +
                $"   {sealRes} >>\n" +
                $"   /Length {length} >>\nstream\n{content}endstream", extras);
    }

    /// <summary>Acrobat-style layout: the name wrapped in the left half, the signing details in the
    /// right half, and behind them a faint seal image (or monogram) with the site name beneath it,
    /// centred in the widget.</summary>
    static (List<string> Ops, List<string> Shadings) AcrobatFamily(double w, double h, string name, DateTime when, StampMeta meta, bool pecete, bool sealLoaded = false) {
        var ops = new List<string>();
        // Each column gets half of the width left after the 1-point margins and the gap, with at
        // least 24; for w = 200 that is (200 − 2 − 4.4) / 2 = 96.8.
        var inner = Math.Max((w - 2 - ColumnGap) / 2, 24);
        // The name starts at 42% of the height, capped at 40, so h = 40 gives fs = 16.8; the left
        // column starts at x = 1 and the right column one gap past the left column's end.
        double fs = Math.Min(h * 0.42, 40), ltx = 1, rtx = 1 + inner + ColumnGap;
        var nameLines = new List<string> { name };
        // Rewraps the name into at most 4 lines and shrinks it by 0.4 until the lines fit in h − 4
        // at 1.2 pitch. For h = 40 and fs = 16.8, one line needs 20.16 ≤ 36 and the loop stops at
        // once. If no size fits, the wrap made at the last size tried is kept.
        while (fs > 7) { nameLines = WrapAcrobat(name, fs, inner - 2, 0.52, 4); if (nameLines.Count * fs * LineSpacing <= h - 4) break; fs -= 0.4; }

        // The details start at the name's final size (fs = 16.8 gives ss ≈ 8.96) and shrink the
        // same way until their lines fit within h − 4, never below 5.
        double ss = Math.Max(fs / 1.874, 5) + 0.4;
        List<string> detailLines;
        // The loop subtracts 0.4 before each attempt, which is why the 0.4 is added in advance.
        do {
            ss = Math.Max(ss - 0.4, 5);
            // Line caps per detail: 5 lines for the signer, 3 for the date and 2 each for the
            // reason and the location, which are omitted when they are empty.
            detailLines = WrapAcrobat($"Digitally signed by {name}", ss, inner - 2, 0.52, 5);
            detailLines.AddRange(WrapAcrobat($"Date: {AdobeDate(when)}", ss, inner - 2, 0.52, 3));
            if (meta.Reason.Length > 0) detailLines.AddRange(WrapAcrobat($"Reason: {Ascii(meta.Reason)}", ss, inner - 2, 0.52, 2));
            if (meta.Location.Length > 0) detailLines.AddRange(WrapAcrobat($"Location: {Ascii(meta.Location)}", ss, inner - 2, 0.52, 2));
        } while (ss > 5 && detailLines.Count * ss * LineSpacing > h - 4);

        string site = Ascii("signer.example");
        // The seal square is the smaller of 68% of the height and 28% of the width; for h = 40 and
        // w = 200 that is 27.2, with the site text at max(4.2, 5.98) = 5.98.
        double sealSize = Math.Min(h * 0.68, w * 0.28), siteSize = Math.Max(4.2, sealSize * 0.22);
        // The block is the seal, a 1.6-point gap and the site line, centred together.
        double sealBlock = sealSize + 1.6 + siteSize;
        // Centres the seal and the site line as one block; topGap is at least 1 so a tall block stays
        // inside the top edge.
        double topGap = Math.Max((h - sealBlock) / 2, 1), baseY = h - topGap - sealSize;
        double sealX = (w - sealSize) / 2;
        // The site baseline sits below the seal by the gap plus 0.82 of its size, roughly its cap
        // height, so the letters do not touch the image.
        double siteY = baseY - 1.6 - siteSize * 0.82;
        // The image is only painted when the resources actually name /Pecete and /GS0; q/Q keep
        // the ghost transparency and the scaling from reaching the text that follows.
        if (pecete && sealLoaded) {
            ops.Add("q");
            ops.Add("/GS0 gs");
            // The image XObject fills the unit square, so scaling by sealSize positions it as a
            // sealSize square with its lower-left corner at (sealX, baseY).
            ops.Add($"{F(sealSize)} 0 0 {F(sealSize)} {F(sealX)} {F(baseY)} cm");
            ops.Add("/Pecete Do");
            ops.Add("Q");
        } else if (!pecete) {
            // Without an image, a bold "TS" monogram at 92% of the seal size fills the same
            // square, centred with the estimated bold width and tinted pale red.
            double monogramSize = sealSize * 0.92;
            double monogramW = HelveticaWidth("TS", monogramSize, bold: true);
            ops.AddRange(Text("TS", "HeBo", monogramSize, (w - monogramW) / 2, baseY + sealSize * 0.12, "1 0.85 0.85"));
        }
        // The site line is painted before the name and the details, so that text lands on top of
        // it.
        double siteWidth = HelveticaWidth(site, siteSize, bold: false);
        ops.AddRange(Text(site, "Helv", siteSize, (w - siteWidth) / 2, siteY, "1 0.85 0.85"));

        // The two columns are centred vertically on their own, each with its own line count and
        // size.
        double blockTop = CenteredBaseline(nameLines.Count, fs, h);
        foreach (string line in nameLines) { ops.AddRange(Text(line, "Helv", fs, ltx, blockTop, "0 0 0")); blockTop -= fs * LineSpacing; }
        blockTop = CenteredBaseline(detailLines.Count, ss, h);
        foreach (string line in detailLines) { ops.AddRange(Text(line, "Helv", ss, rtx, blockTop, "0 0 0")); blockTop -= ss * LineSpacing; }
        return (ops, new List<string>());
    }

    /// <summary>The first baseline of a block of lines centred vertically in the widget:
    /// the block's height is <c>(count − 1) × 1.2 × size + size</c>.</summary>
    static double CenteredBaseline(int count, double size, double h) {
        // Example: count 2, size 10, h 40 gives pitch 12 and an ink height of 22, so the first
        // baseline is (40 + 22) / 2 − 7.2 = 23.8. A count of 0 is treated as 1, and 0.72 × size
        // drops from the top of the block to the first baseline.
        double pitch = size * LineSpacing;
        double inkHeight = (Math.Max(count, 1) - 1) * pitch + size;
        return (h + inkHeight) / 2 - size * 0.72;
    }

    /// <summary>Greedy word wrap capped at <paramref name="limit"/> lines. A word too long for a line
    /// is broken after its last hyphen when that head fits, otherwise cut at the fitted width.</summary>
    static List<string> WrapAcrobat(string s, double size, double maxWidth, double factor, int limit) {
        // Characters per line are estimated as width ÷ (size × factor), at least 4; a width of
        // 94.8 at size 16.8 and factor 0.52 allows 10 characters.
        int fits = Math.Max((int)(maxWidth / (size * factor)), 4);
        // An empty string gives no lines, so the caller draws nothing and centres a block of zero
        // lines.
        if (s.Length == 0) return new List<string>();
        var lines = new List<string>();
        var current = "";
        // Splitting drops runs of spaces. After limit lines no more tokens are taken, but the
        // pending line is still flushed, so the count can reach limit + 1 until the Take below
        // trims it.
        foreach (string token in s.Split(' ', StringSplitOptions.RemoveEmptyEntries)) {
            if (lines.Count >= limit) break;
            Push(token);
        }
        Flush();
        // A string of spaces only has no tokens and comes back as itself on one line.
        if (lines.Count == 0) return new List<string> { s };
        if (lines.Count <= limit) return lines;
        return lines.Take(limit).ToList();

        void Flush() { if (current.Length == 0) return; lines.Add(current); current = ""; }
        void Push(string token) {
            // A token that fits joins the current line when the joined text still fits; otherwise
            // it starts a new line.
            if (token.Length <= fits) {
                string joined = current.Length == 0 ? token : current + " " + token;
                if (joined.Length <= fits) { current = joined; return; }
                Flush(); current = token;
                return;
            }
            // An overlong token first ends the current line. With fits = 10,
            // "alpha-betagammadelta" gives "alpha-", then the tail is cut into "betagammad" and
            // the pending "elta". A hyphen at index 0 is not used as a break.
            Flush();
            int hyphen = token.LastIndexOf('-');
            if (hyphen > 0) {
                string head = token[..(hyphen + 1)], tail = token[(hyphen + 1)..];
                if (head.Length <= fits) {
                    lines.Add(head);
                    if (tail.Length > 0) Push(tail);
                    return;
                }
            }
            string rest = token;
            // Cutting stops at the limit; the remainder still becomes the current line and is
            // later removed by the Take.
            while (rest.Length > fits && lines.Count < limit) { lines.Add(rest[..fits]); rest = rest[fits..]; }
            if (rest.Length > 0) current = rest;
        }
    }

    // ---- seals ------------------------------------------------------------------------------

    static (List<string> Ops, List<string> Sh) Certificate(double w, double h, string name, DateTime when, StampMeta meta) {
        var o = new List<string>();
        // The frame inset is 5.5% of the height, and the red bar is 3% of the height but at least
        // 1.8 points wide.
        double pad = h * 0.055, rule = Math.Max(h * 0.030, 1.8);
        // The text starts right of the bar plus 16% of the height and ends 14% of the height
        // before the frame; right is the usable width.
        double tx = pad + rule + h * 0.160, rx = w - pad - h * 0.140;
        double right = rx - tx;
        // "tracking" is the label's font size, and a quarter of it becomes the character spacing.
        // For h = 40 the clamps give a label of 5.0, a name of 9, a date of 5.6 and small text of
        // 4.8.
        double tracking = Clamp(h * 0.076, 5.0, 8.6);
        double nameSize = Clamp(h * 0.190, 9, 24);
        double dateSize = Clamp(h * 0.088, 5.6, 10.5);
        double tinySize = Clamp(h * 0.072, 4.8, 8.2);

        o.Add("0.996 0.980 0.957 rg");                       // warm white paper
        o.Add($"0 0 {F(w)} {F(h)} re f");
        // Gold hairline frame, at least 0.4 points wide, inset by pad on every side.
        o.Add($"0.72 0.56 0.26 RG {F(Math.Max(h * 0.007, 0.4))} w");
        o.Add($"{F(pad)} {F(pad)} {F(w - pad * 2)} {F(h - pad * 2)} re S");
        // left red rule, like a certificate header bar
        o.Add($"0.67 0.14 0.20 rg");
        o.Add($"{F(pad)} {F(pad)} {F(rule)} {F(h - pad * 2)} re f");

        o.AddRange(Tracked(Label(), "HeBo", tracking, tx, h * 0.735, "0.67 0.14 0.20", tracking * 0.26));
        // Uses factor 0.50 for Times Bold; Fit may shrink the name to 70% or end it with "...".
        var (fitted, fittedSize) = Fit(name, nameSize, right, 0.50);
        o.AddRange(Text(fitted, "TiBo", fittedSize, tx, h * 0.46, "0.09 0.08 0.08"));
        // gold rule under the name
        o.Add($"0.72 0.56 0.26 RG {F(Math.Max(h * 0.005, 0.3))} w");
        o.Add($"{F(tx)} {F(h * 0.365)} m {F(rx)} {F(h * 0.365)} l S");
        o.AddRange(Text(Truncate(FriendlyDate(when), dateSize, right), "Helv", dateSize, tx, h * 0.225, "0.36 0.30 0.26"));

        string brand = Ascii("WelveLio  ·  signer.example");
        double brandW = HelveticaWidth(brand, tinySize, bold: true);
        // The brand is right-aligned at rx but never starts left of tx.
        o.AddRange(Text(brand, "HeBo", tinySize, Math.Max(tx, rx - brandW), h * 0.100, "0.541 0.396 0.122"));
        // The metadata line gets the room left of the brand minus one small-text gap, and is
        // skipped when that room is too small or the metadata is empty.
        string? m = MetaText(meta, tinySize, right - brandW - tinySize);
        if (m != null) o.AddRange(Text(m, "Helv", tinySize, tx, h * 0.100, "0.45 0.40 0.36"));

        return (o, new List<string>());
    }

    static (List<string> Ops, List<string> Sh) Classic(double w, double h, string name, DateTime when, StampMeta meta) {
        var o = new List<string>();
        // The padding is 10% of the height, and the name cell takes the left 44% of the width.
        double pad = h * 0.10;
        double leftW = w * 0.44;
        // Hairline frame, inset like a stamp border
        double lineSize = Clamp(h * 0.088, 4.8, 9.5);
        // Detail lines are spaced 1.3 times their size.
        double dy = lineSize * 1.30;
        o.Add($"0.55 0.56 0.58 RG {F(Math.Max(h * 0.007, 0.4))} w");
        o.Add($"{F(pad * 0.5)} {F(pad * 0.5)} {F(w - pad)} {F(h - pad)} re");
        o.Add("S");
        // Left cell: the name, with breathing room from the divider
        double tx = pad * 1.5;
        double cw = leftW - tx - pad * 0.8;
        // The name may take two lines and shrinks from 18.5% of the height (clamped 8–24) down to
        // 62% of that; 0.46 is the width factor used for Times BoldItalic.
        var (nLines, nSize) = FitLines(name, Clamp(h * 0.185, 8, 24), cw, 0.46, 2);
        // The last line's baseline sits 0.34 × size above the rule at 30% of the height, and the
        // first line is raised by one 1.12 pitch for each further line; for h = 40 and a single
        // line at size 8 that is 12 + 2.72 = 14.72.
        double nameY = h * 0.300 + nSize * 0.34 + (nLines.Count - 1) * nSize * 1.12;
        foreach (string l in nLines) {
            o.AddRange(Text(l, "TiIt", nSize, tx, nameY, "0.06 0.06 0.08"));
            nameY -= nSize * 1.12;
        }

        o.Add($"0.62 0.64 0.68 RG {F(Math.Max(h * 0.006, 0.35))} w");
        o.Add($"{F(tx)} {F(h * 0.3)} m {F(leftW - pad * 0.8)} {F(h * 0.3)} l S");
        double smallS = Clamp(h * 0.068, 4.2, 7.6);
        o.AddRange(Text(Ascii("signer.example"), "Helv", smallS, tx, pad * 1.9, "0.55 0.57 0.60"));

        o.Add($"0.70 0.71 0.73 RG {F(Math.Max(h * 0.006, 0.35))} w");
        // Vertical divider at the cell boundary, stopping 1.5 pads short of both edges.
        o.Add($"{F(leftW)} {F(pad * 1.5)} m {F(leftW)} {F(h - pad * 1.5)} l S");

        // The captions are localized and folded, while "Date:" stays fixed English.
        var lines = new List<string> {
            $"{Ascii(L10n.Get("stamp_signedBy"))} {name}",
            $"Date: {AdobeDate(when)}",
        };
        if (meta.Reason.Length > 0) lines.Add($"{Ascii(L10n.Get("stamp_reason"))}: {Ascii(meta.Reason)}");
        if (meta.Location.Length > 0) lines.Add($"{Ascii(L10n.Get("stamp_location"))}: {Ascii(meta.Location)}");

        double detailsX = leftW + pad * 1.2;
        double room = w - pad * 1.2 - detailsX;
        // Each detail is wrapped to at most two lines, with "..." on the cut, before all are
        // flattened into one list.
        var wrapped = lines.SelectMany(line => Wrap(line, lineSize, room, 2)).ToList();
        // Only as many lines as fit in h − 2·pad at pitch dy are drawn; for h = 40, (40 − 8) /
        // 6.24 allows 5.
        int visible = Math.Min(wrapped.Count, (int)((h - pad * 2) / dy));
        // Centres the visible lines around mid-height with a small downward offset; for h = 40 and
        // 3 lines, ty = 20 + 0.5 × 6.24 + 0.94 ≈ 24.06.
        double ty = h / 2 + (visible / 2.0 - 1) * dy + dy * 0.15;
        foreach (string l in wrapped.Take(visible)) {
            o.AddRange(Text(l, "Helv", lineSize, detailsX, ty, "0.10 0.10 0.12"));
            ty -= dy;
        }
        return (o, new List<string>());
    }

    static (List<string> Ops, List<string> Sh) Monoline(double w, double h, string name, DateTime when, StampMeta meta) {
        var o = new List<string>();
        double pad = h * 0.06;
        double label = Clamp(h * 0.082, 4.8, 8.5);
        double nameSize = Clamp(h * 0.195, 9, 24);
        double dateSize = Clamp(h * 0.088, 5, 10);
        // The content spans the full width minus the padding on both sides.
        double cw = w - pad * 2;

        // heavy rule at the top
        o.Add($"0.09 0.09 0.11 RG {F(Math.Max(h * 0.016, 0.9))} w");
        o.Add($"{F(pad)} {F(h - pad)} m {F(w - pad)} {F(h - pad)} l S");

        o.AddRange(Tracked(Label(), "HeBo", label, pad, h * 0.700, "0.42 0.44 0.47", label * 0.22));
        // Factor 0.53 is used for Helvetica Bold names.
        var (fitted, fittedSize) = Fit(name, nameSize, cw, 0.53);
        o.AddRange(Text(fitted, "HeBo", fittedSize, pad, h * 0.395, "0.09 0.09 0.11"));

        // The date sits left and the site name right on the same baseline at 17.5% of the height.
        o.AddRange(Text(Truncate(FriendlyDate(when), dateSize, cw), "Helv", dateSize, pad, h * 0.175, "0.42 0.44 0.47"));
        double tiny = Clamp(h * 0.072, 4.4, 8);
        string sub = Ascii("signer.example");
        double subW = HelveticaWidth(sub, tiny, bold: false);
        o.AddRange(Text(sub, "Helv", tiny, w - pad - subW, h * 0.175, "0.60 0.62 0.65"));
        // The metadata goes on its own bottom line, but its room still subtracts the site width
        // and two small-text widths.
        string? m = MetaText(meta, tiny, cw - subW - tiny * 2);
        if (m != null) o.AddRange(Text(m, "Helv", tiny, pad, h * 0.055, "0.55 0.57 0.60"));

        return (o, new List<string>());
    }

    static (List<string> Ops, List<string> Sh) Notary(double w, double h, string name, DateTime when, StampMeta meta) {
        var o = new List<string>();
        double pad = h * 0.090;
        // The radius is half of the smaller of 58% of the height and 24% of the width; h = 40 and
        // w = 200 give r = 11.6.
        double r = Math.Min(h * 0.58, w * 0.24) / 2;
        // The circle sits after the padding plus 13% of the height, centred vertically; in that
        // example cx = 3.6 + 5.2 + 11.6 = 20.4.
        double cx = pad + h * 0.130 + r, cy = h / 2;
        // The text starts 18% of the height past the circle (39.2 in the example) and ends 1.5
        // pads from the right edge.
        double tx = cx + r + h * 0.180, rx = w - pad * 1.5;
        double right = rx - tx;

        o.Add("0.984 0.980 0.969 rg");
        o.Add($"0 0 {F(w)} {F(h)} re f");
        // double-rule border: a ledger-page impression
        o.Add($"0.11 0.16 0.24 RG {F(Math.Max(h * 0.014, 0.8))} w");
        o.Add($"{F(pad * 0.6)} {F(pad * 0.6)} {F(w - pad * 1.2)} {F(h - pad * 1.2)} re S");
        // Only the width changes here; the inner rule keeps the stroke colour set above.
        o.Add($"{F(Math.Max(h * 0.005, 0.3))} w");
        o.Add($"{F(pad * 1.5)} {F(pad * 1.5)} {F(w - pad * 3)} {F(h - pad * 3)} re S");

        // check seal, like a notary's rubber stamp, sat left of the title line
        o.Add($"0.11 0.16 0.24 RG {F(Math.Max(r * 0.130, 0.7))} w");
        o.AddRange(Circle(cx, cy, r));
        o.Add("S");
        o.Add($"{F(Math.Max(r * 0.05, 0.3))} w");
        o.AddRange(Circle(cx, cy, r * 0.80));
        o.Add("S");
        o.AddRange(Check(cx, cy, r * 0.80, Math.Max(r * 0.16, 0.8), "0.11 0.16 0.24"));

        double labelSize = Clamp(h * 0.078, 4.8, 8.5);
        double nameSize = Clamp(h * 0.165, 9, 21);
        double dateSize = Clamp(h * 0.085, 5, 10);
        o.AddRange(Tracked(Label(), "TiBo", labelSize, tx, h * 0.715, "0.11 0.16 0.24", labelSize * 0.24));
        var (fitted, fittedSize) = Fit(name, nameSize, right, 0.50);
        o.AddRange(Text(fitted, "TiBo", fittedSize, tx, h * 0.455, "0.06 0.08 0.12"));
        o.Add($"0.11 0.16 0.24 RG {F(Math.Max(h * 0.006, 0.35))} w");
        o.Add($"{F(tx)} {F(h * 0.36)} m {F(rx)} {F(h * 0.36)} l S");
        o.AddRange(Text(Truncate(FriendlyDate(when), dateSize, right), "TiRo", dateSize, tx, h * 0.215, "0.28 0.32 0.38"));

        double tiny = Clamp(h * 0.070, 4.4, 8);
        string site = Ascii("signer.example");
        double siteW = HelveticaWidth(site, tiny, bold: false);
        // The site name is set in Times Roman, but its width is estimated with the Helvetica
        // factor.
        o.AddRange(Text(site, "TiRo", tiny, Math.Max(tx, rx - siteW), h * 0.085, "0.45 0.49 0.55"));
        string? m = MetaText(meta, tiny, right - siteW - tiny);
        if (m != null) o.AddRange(Text(m, "TiRo", tiny, tx, h * 0.085, "0.40 0.44 0.50"));

        return (o, new List<string>());
    }

    static (List<string> Ops, List<string> Sh) Executive(double w, double h, string name, DateTime when, StampMeta meta) {
        var o = new List<string>();
        // The margin is 13% of the height, and the stripe is 4.5% of the height but at least 2.2
        // points wide.
        double margin = h * 0.130, stripe = Math.Max(h * 0.045, 2.2);
        double tx = margin + stripe + h * 0.160, rx = w - margin;
        double right = rx - tx;

        // Dark field with rounded corners
        o.Add("0.078 0.106 0.149 rg");
        o.AddRange(Rounded(0, 0, w, h, h * 0.085));
        o.Add("f");
        // ribbon: the edge stripe, clipped to the rounded field and filled with the gradient
        o.Add("q");
        o.AddRange(Rounded(0, 0, w, h, h * 0.085));
        o.Add("W n");
        o.Add($"{F(margin)} {F(margin)} {F(stripe)} {F(h - margin * 2)} re W n");
        o.Add("/ShEdge sh");
        o.Add("Q");

        double labelSize = Clamp(h * 0.078, 4.8, 8.5);
        double nameSize = Clamp(h * 0.18, 9, 23);
        double dateSize = Clamp(h * 0.085, 5, 10);
        o.AddRange(Tracked(Label(), "HeBo", labelSize, tx, h * 0.715, "0.55 0.74 0.95", labelSize * 0.22));
        var (fitted, fittedSize) = Fit(name, nameSize, right, 0.53);
        o.AddRange(Text(fitted, "HeBo", fittedSize, tx, h * 0.430, "1 1 1"));
        o.AddRange(Text(Truncate(FriendlyDate(when), dateSize, right), "Helv", dateSize, tx, h * 0.215, "0.62 0.68 0.76"));

        double tiny = Clamp(h * 0.070, 4.4, 8);
        string brand = Ascii("WelveLio  ·  signer.example");
        double brandW = HelveticaWidth(brand, tiny, bold: true);
        o.AddRange(Text(brand, "HeBo", tiny, Math.Max(tx, rx - brandW), h * 0.085, "0.42 0.56 0.72"));
        string? m = MetaText(meta, tiny, right - brandW - tiny);
        if (m != null) o.AddRange(Text(m, "Helv", tiny, tx, h * 0.085, "0.52 0.58 0.66"));
        // The gradient runs vertically from light blue at the top (y = h) to dark blue at the
        // bottom, extended past both ends.
        return (o, new List<string>
        {
            Axial("ShEdge", 0, h, 0, 0, "0.36 0.68 1.00", "0.13 0.34 0.60"),
        });
    }

    static (List<string> Ops, List<string> Sh) Autograph(double w, double h, string name, DateTime when, StampMeta meta) {
        var o = new List<string>();
        double pad = h * 0.070;
        // The signature rule sits at 34% of the height, with the name's baseline 10% of the height
        // above it.
        double ruleY = h * 0.340;
        double cw = w - pad * 2;
        // The signed name set in italic serif — the "signature" register
        var (fitted, nameSize) = Fit(name, Clamp(h * 0.265, 10, 32), cw, 0.52);
        o.AddRange(Text(fitted, "TiIt", nameSize, pad + cw * 0.02, ruleY + h * 0.100, "0.10 0.13 0.28"));
        // signature rule
        o.Add($"0.20 0.23 0.30 RG {F(Math.Max(h * 0.009, 0.5))} w");
        o.Add($"{F(pad)} {F(ruleY)} m {F(w - pad)} {F(ruleY)} l S");

        double small = Clamp(h * 0.085, 4.8, 9.5);
        string brand = Ascii("signer.example");
        double brandW = HelveticaWidth(brand, small, bold: true);
        o.AddRange(Text(brand, "HeBo", small, w - pad - brandW, h * 0.145, "0.45 0.49 0.56"));
        // The caption, the friendly date and an optional metadata line are joined by " · " and
        // truncated to the room left of the right-aligned brand.
        var bits = new List<string> { Ascii(L10n.Get("stamp_signed")), FriendlyDate(when) };
        if (meta.Line.Length > 0) bits.Add(Ascii(meta.Line));
        string date = Truncate(string.Join("  ·  ", bits), small, cw - brandW - small);
        o.AddRange(Text(date, "Helv", small, pad, h * 0.145, "0.36 0.39 0.45"));
        return (o, new List<string>());
    }

    // ---- glyph helpers ----------------------------------------------------------------------

    static List<string> Text(string s, string font, double size, double x, double y, string color)
        => string.IsNullOrEmpty(s) ? new List<string>()
            : new List<string> { $"{color} rg", $"BT /{font} {F(size)} Tf {F(x)} {F(y)} Td ({Lit(s)}) Tj ET" };

    /// <summary>
    /// Sets the character spacing only for this run and resets it to 0 inside the same text object,
    /// because Tc is text state that would otherwise carry over to later text.
    /// </summary>
    static List<string> Tracked(string s, string font, double size, double x, double y, string color, double tracking)
        => string.IsNullOrEmpty(s) ? new List<string>() : new List<string>
        {
            $"{color} rg",
            $"BT /{font} {F(size)} Tf {F(tracking)} Tc {F(x)} {F(y)} Td ({Lit(s)}) Tj 0 Tc ET",
        };

    /// <summary>
    /// A three-point tick scaled by r, stroked with round caps and joins; the last entry restores
    /// butt caps and miter joins for later strokes.
    /// </summary>
    static List<string> Check(double cx, double cy, double r, double width, string color)
        => new() {
            $"{color} RG {F(width)} w 1 J 1 j",
            $"{F(cx - r * 0.40)} {F(cy + r * 0.03)} m",
            $"{F(cx - r * 0.10)} {F(cy - r * 0.30)} l",
            $"{F(cx + r * 0.42)} {F(cy + r * 0.36)} l",
            "S",
            "0 J 0 j",
        };

    /// <summary>
    /// A type 2 (axial) shading whose exponent-1 function blends C0 to C1 linearly along the
    /// coordinates, with both ends extended.
    /// </summary>
    static string Axial(string name, double x0, double y0, double x1, double y1, string c0, string c1)
        => $"/{name} << /ShadingType 2 /ColorSpace /DeviceRGB /Coords [{F(x0)} {F(y0)} {F(x1)} {F(y1)}] " +
           $"/Function << /FunctionType 2 /Domain [0 1] /C0 [{c0}] /C1 [{c1}] /N 1 >> /Extend [true true] >>";

    static List<string> Circle(double cx, double cy, double r) {
        // k is the usual control-point distance for approximating a quarter circle with one cubic
        // Bézier.
        double k = 0.5522847498 * r;
        // Four curves start and end at (cx + r, cy); the path is left open for the caller to
        // stroke or fill.
        return new() {
            $"{F(cx + r)} {F(cy)} m",
            $"{F(cx + r)} {F(cy + k)} {F(cx + k)} {F(cy + r)} {F(cx)} {F(cy + r)} c",
            $"{F(cx - k)} {F(cy + r)} {F(cx - r)} {F(cy + k)} {F(cx - r)} {F(cy)} c",
            $"{F(cx - r)} {F(cy - k)} {F(cx - k)} {F(cy - r)} {F(cx)} {F(cy - r)} c",
            $"{F(cx + k)} {F(cy - r)} {F(cx + r)} {F(cy - k)} {F(cx + r)} {F(cy)} c",
        };
    }

    /// <summary>A rounded rectangle as a path, the radius clamped to half the shorter side.</summary>
    static List<string> Rounded(double x, double y, double w, double h, double r) {
        // For h = 40 and a requested radius of 3.4 nothing is clamped; the path runs
        // counter-clockwise from the bottom edge, and the caller fills or clips it.
        r = Math.Min(r, Math.Min(w / 2, h / 2));
        double k = 0.5522847498 * r;
        double x1 = x + w, y1 = y + h;
        return new List<string> {
            $"{F(x + r)} {F(y)} m", $"{F(x1 - r)} {F(y)} l",
            $"{F(x1 - r + k)} {F(y)} {F(x1)} {F(y + r - k)} {F(x1)} {F(y + r)} c",
            $"{F(x1)} {F(y1 - r)} l",
            $"{F(x1)} {F(y1 - r + k)} {F(x1 - r + k)} {F(y1)} {F(x1 - r)} {F(y1)} c",
            $"{F(x + r)} {F(y1)} l",
            $"{F(x + r - k)} {F(y1)} {F(x)} {F(y1 - r + k)} {F(x)} {F(y1 - r)} c",
            $"{F(x)} {F(y + r)} l",
            $"{F(x)} {F(y + r - k)} {F(x + r - k)} {F(y)} {F(x + r)} {F(y)} c",
        };
    }

    /// <summary>The localized "signed" caption, upper-cased.</summary>
    static string Label() => Ascii(L10n.Get("stamp_signed")).ToUpperInvariant();

    static string? MetaText(StampMeta meta, double size, double room) {
        string line = Ascii(meta.Line);
        // Returns null when the folded metadata is empty, when the room is no larger than one
        // character size, or when truncation leaves nothing.
        if (line.Length == 0 || room <= size) return null;
        string t = Truncate(line, size, room);
        return t.Length == 0 ? null : t;
    }

    /// <summary>"7 Feb 2026 at 16:04 UTC+01:00" — a human's clock, not set syntax.</summary>
    public static string FriendlyDate(DateTime when)
        => Ascii(when.ToLocalTime().ToString("d MMM yyyy 'at' HH:mm", CultureInfo.GetCultureInfo("en-US")) + " " + UtcOffset());

    /// <summary>The local time as "yyyy.MM.dd HH:mm:ss +HH'mm'".</summary>
    public static string AdobeDate(DateTime when) {
        // A value of Kind Unspecified is treated as UTC by ToLocalTime; the offset is taken at
        // that local instant, so daylight saving is respected.
        var local = when.ToLocalTime();
        var offset = TimeZoneInfo.Local.GetUtcOffset(local);
        // The sign is written separately from the absolute minutes, so −330 minutes gives
        // "-05'30'".
        int abs = (int)Math.Abs(offset.TotalMinutes);
        return local.ToString("yyyy.MM.dd HH:mm:ss", CultureInfo.InvariantCulture)
            + string.Format(CultureInfo.InvariantCulture, " {0}{1:00}'{2:00}'", offset < TimeSpan.Zero ? "-" : "+", abs / 60, abs % 60);
    }

    public static string UtcOffset() {
        // The offset is read for the current moment, not for the time being formatted.
        var o = TimeZoneInfo.Local.GetUtcOffset(DateTime.Now);
        int abs = (int)Math.Abs(o.TotalMinutes);
        return string.Format(CultureInfo.InvariantCulture, "UTC{0}{1:00}:{2:00}", o < TimeSpan.Zero ? "-" : "+", abs / 60, abs % 60);
    }

    /// <summary>Folds text to what the WinAnsi-encoded fonts can show: combining marks are dropped,
    /// s and t with comma or cedilla below become their base letters, and control characters and
    /// anything beyond Latin-1 are left out.</summary>
    public static string Ascii(string s) {
        var b = new StringBuilder();
        // FormD splits accented letters into a base letter and combining marks, which the next
        // line drops; "Łódź" becomes "odz", because Ł has no decomposition and lies above 255.
        foreach (char c in s.Normalize(NormalizationForm.FormD)) {
            if (CharUnicodeInfo.GetUnicodeCategory(c) == UnicodeCategory.NonSpacingMark) continue;
            char folded = c switch { 'ş' or 'ș' => 's', 'ţ' or 'ț' => 't', _ => c };
            // Drops characters below space, such as tab and newline, and anything above 255.
            if (folded < ' ' || folded >= 256) continue;
            b.Append(folded);
        }
        return b.ToString();
    }

    /// <summary>
    /// The baseline pitch used by the Acrobat-style layout and CenteredBaseline.
    /// </summary>
    const double LineSpacing = 1.2;

    /// <summary>
    /// The horizontal gap between the name column and the details column.
    /// </summary>
    const double ColumnGap = 4.4;

    /// <summary>
    /// Estimates width from average per-em widths of 0.52 (regular) and 0.56 (bold); "TS" in bold
    /// at size 20 gives 22.4.
    /// </summary>
    static double HelveticaWidth(string s, double size, bool bold) => s.Length * size * (bold ? 0.56 : 0.52);

    static string Truncate(string s, double size, double maxWidth) {
        if (maxWidth <= size) return "";
        // Example: a maxWidth of 50 at size 5 gives 50 / 2.6 → 19 characters, so a 25-character
        // string becomes 16 characters plus "...".
        int fits = (int)(maxWidth / (size * 0.52));
        if (s.Length <= fits) return s;
        // With the ellipsis the result is fits characters; when three or fewer fit, nothing is
        // shown at all.
        return fits <= 3 ? "" : s[..(fits - 3)] + "...";
    }

    /// <summary>Shrink a one-line string until it fits its allotted width (floor at 70%).</summary>
    static (string Text, double Size) Fit(string s, double size, double maxWidth, double factor) {
        // A zero width or an empty string comes back unchanged at the requested size.
        if (maxWidth <= 0 || s.Length == 0) return (s, size);
        // Shrinks in 0.25 steps to about 70%. For 30 characters at size 9, factor 0.5 and maxWidth
        // 70, the loop ends at 6.25, where the text still needs 93.75. The text is then cut to 22
        // slots: 19 characters plus "...".
        double floor = size * 0.7;
        while (size > floor && s.Length * size * factor > maxWidth) size -= 0.25;
        if (s.Length * size * factor <= maxWidth) return (s, size);
        int fits = (int)(maxWidth / (size * factor));
        // When three or fewer characters fit, a bare prefix of at least one character is returned,
        // without an ellipsis.
        return fits <= 3 ? (s[..Math.Max(fits, 1)], size) : (s[..(fits - 3)] + "...", size);
    }

    /// <summary>Fit prose that may legitimately need several lines: shrink the font until the text
    /// fits across at most <paramref name="maxLines"/> lines, else cut overlong lines with an ellipsis.</summary>
    static (List<string> Lines, double Size) FitLines(string s, double size, double maxWidth, double factor, int maxLines) {
        if (maxWidth <= 0 || s.Length == 0) return (new List<string> { s }, size);
        double floor = size * 0.62;
        double candidate = size;
        // Split drops the words past its last line, so fewer letters than the source has means a loss.
        int letters = s.Replace(" ", "").Length;
        // Each candidate size rewraps the text greedily by character count and is accepted once no
        // letters are lost and every line fits.
        for (; candidate > floor; candidate -= 0.25) {
            int perLine = (int)(maxWidth / (candidate * factor));
            var lines = Split(s, perLine, maxLines);
            // Words left over past maxLines lines call for a smaller size.
            if (string.Concat(lines).Replace(" ", "").Length < letters) continue;
            if (lines.All(l => l.Length * candidate * factor <= maxWidth)) return (lines, candidate);
        }
        // The fallback uses the size at which the loop stopped, at or just below the floor, with
        // at least 4 characters per line.
        int fits = Math.Max((int)(maxWidth / (candidate * factor)), 4);
        var cut = Split(s, fits, maxLines);
        // So does the last line when words were left over.
        if (string.Concat(cut).Replace(" ", "").Length < letters) cut[^1] = cut[^1][..Math.Min(cut[^1].Length, fits - 3)] + "...";
        // A single word longer than the line still stands alone in its line, so it is cut here
        // too.
        return (cut.Select(l => l.Length > fits ? l[..(fits - 3)] + "..." : l).ToList(), candidate);
    }

    static List<string> Split(string s, int perLine, int maxLines) {
        // A non-positive line length returns the whole string as one line.
        if (perLine <= 0) return new List<string> { s };
        var lines = new List<string>();
        string current = "";
        // Splits on single spaces, so double spaces leave empty tokens. A token longer than
        // perLine sits alone on its line unchanged. With perLine 9, "alpha beta gamma" gives
        // "alpha" and then "beta gamma" is too long, so the result is "alpha", "beta" and "gamma".
        foreach (string token in s.Split(' ')) {
            string next = current.Length == 0 ? token : current + " " + token;
            if (next.Length <= perLine) { current = next; continue; }
            if (current.Length > 0) lines.Add(current);
            current = token;
            // Once maxLines lines are full, the pending token and everything after it are dropped.
            if (lines.Count == maxLines) break;
        }
        if (current.Length > 0 && lines.Count < maxLines) lines.Add(current);
        return lines.Count == 0 ? new List<string> { s } : lines;
    }

    /// <summary>Wrap a space-separated line into at most <paramref name="limit"/> lines; when text
    /// is left over, the last line ends in an ellipsis.</summary>
    static List<string> Wrap(string s, double size, double maxWidth, int limit) {
        // At least 6 characters per line are assumed, and a string that fits is returned whole.
        int perLine = Math.Max((int)(maxWidth / (size * 0.52)), 6);
        if (s.Length <= perLine) return new List<string> { s };
        var parts = new List<string>();
        string current = "";
        foreach (string token in s.Split(' ')) {
            string next = current.Length == 0 ? token : current + " " + token;
            if (next.Length <= perLine) { current = next; continue; }
            if (current.Length > 0) parts.Add(current);
            current = token;
            // Stops when one part is left, so the token that starts the last part is kept and the
            // rest is dropped. With perLine 10 and a limit of 2, "aaaa bbbb cccc dddd" gives "aaaa
            // bbbb" and "cccc...".
            if (parts.Count == limit - 1) break;
        }
        if (current.Length > 0) parts.Add(current);
        if (parts.Count > limit) parts = parts.Take(limit).ToList();
        // When the shown parts are shorter than the source, text was lost, so the last part is cut
        // to perLine − 3 characters and marked with "...".
        if (parts.Count == limit && s.Length > string.Join(" ", parts).Length)
            parts[^1] = parts[^1][..Math.Min(parts[^1].Length, Math.Max(perLine - 3, 1))] + "...";
        return parts;
    }

    /// <summary>
    /// Limits v to the range from lo to hi; when lo exceeds hi, the result is hi.
    /// </summary>
    static double Clamp(double v, double lo, double hi) => Math.Min(Math.Max(v, lo), hi);
    /// <summary>
    /// Two decimals in the invariant culture, so numbers always use '.', as PDF syntax requires.
    /// </summary>
    static string F(double v) => v.ToString("0.00", CultureInfo.InvariantCulture);
    /// <summary>
    /// Passes text that goes inside the parentheses of a string literal to PdfName.EscapeLiteral.
    /// </summary>
    static string Lit(string s) => PdfName.EscapeLiteral(s);
}
