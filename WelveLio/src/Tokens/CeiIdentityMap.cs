namespace WelveLio.Tokens;

/// <summary>
/// Where things sit on the identity card's contact chip: its ATR, the applets under the master
/// file (root, E.DATA with the holder's files, GenPKI with the signing key and certificate CE8E),
/// the E.DATA files and the references the 4-digit PIN may sit at.
/// </summary>
public static class CeiIdentityMap
{
    /// <summary>
    /// The contact interface answers with these ATR bytes first; the contactless one does not.
    /// </summary>
    private static readonly byte[] ContactAtr = { 0x3B, 0xFF, 0x96, 0x00, 0x00, 0x81, 0x31, 0xFE, 0x43, 0x80, 0x31, 0x80, 0x65, 0xB0, 0x86, 0x42 };

    // National-registration AIDs (D, then country code 642), one per applet.
    public static readonly byte[] RootAid = { 0xD6, 0x42, 0x00, 0x00, 0x01, 0x00, 0x01 };
    public static readonly byte[] EdataAid = { 0xD6, 0x42, 0x00, 0x00, 0x01, 0x01, 0x01 };
    public static readonly byte[] GenPkiAid = { 0xD6, 0x42, 0x00, 0x00, 0x01, 0x02, 0x01 };

    /// <summary>
    /// E.DATA files in reading order: 0101 the person, 0102 the document, 0103 the address
    /// (formats in <see cref="CeiEdata"/>).
    /// </summary>
    public static readonly ushort[] EdataFileIds = { 0x0101, 0x0102, 0x0103 };

    /// <summary>
    /// The 4-digit PIN sits at 03 on some issues and at 01 on the others.
    /// </summary>
    public static readonly byte[] EdataPinRefs = { 0x03, 0x01 };

    public static bool MatchesContactAtr(byte[] atr) => atr.AsSpan().StartsWith(ContactAtr);

    /// <summary>
    /// A CEI in the contact slot: the ATR matches and the reader is not a contactless one.
    /// </summary>
    public static bool LooksLikeCeiReader(string reader, byte[] atr) =>
        MatchesContactAtr(atr) && !reader.Contains("Contactless", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// 90 00, or 62 82 (end of file reached before Le bytes), which still carries data.
    /// </summary>
    public static bool ReadReturnedData(ushort sw) => sw is 0x9000 or 0x6282;
}
