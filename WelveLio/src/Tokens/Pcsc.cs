using System.Runtime.InteropServices;

namespace WelveLio.Tokens;

/// <summary>
/// The thin slice of the operating system's contact-reader interface that the app needs: enumerate
/// readers, power a card up, and exchange APDUs. Chained responses (SW 61xx) and the T=0 empty-answer
/// case are handled here once, for every caller.
/// </summary>
public static class Pcsc
{
    private const int ScardSSuccess = unchecked((int)0x00000000);
    private const int ScardENoReadersAvailable = unchecked((int)0x8010002E); // no service / no readers
    private const int ScardEInsufficientBuffer = unchecked((int)0x80100008); // the "ask again with more room" answer
    private const int ScardScopeUser = 0;
    private const int ScardShareExclusive = 0x00000001;
    private const int ScardShareShared = 0x00000002;
    private const int ScardProtocolT0 = 0x00000001;
    private const int ScardProtocolT1 = 0x00000002;
    private const int ScardLeaveCard = 0x00000000;
    public static readonly object Gate = new();

    // One protocol control block per protocol, passed to SCardTransmit for the protocol in use.
    private static readonly IntPtr IoPciT0 = GetPci(ScardProtocolT0);
    private static readonly IntPtr IoPciT1 = GetPci(ScardProtocolT1);

    /// <summary>
    /// The readers visible right now.
    /// </summary>
    public static List<string> ListReaders()
    {
        // Each call opens and releases its own context, so a stopped smart card service simply
        // yields no readers.
        if (SCardEstablishContext(ScardScopeUser, 0, 0, out var ctx) != ScardSSuccess)
            return [];
        try
        {
            var size = 0;
            // With a null buffer the call only reports the needed length in characters,
            // terminators included.
            var r = SCardListReaders(ctx, null, null, ref size);
            // A length of 1 or less can hold only the final terminator, so there is no reader
            // name.
            if (r == ScardENoReadersAvailable || size <= 1)
                return [];
            // The size query may answer with either success or insufficient buffer; any other code
            // ends the listing.
            if (r is not ScardSSuccess and not ScardEInsufficientBuffer)
                return [];
            var buffer = new char[size];
            r = SCardListReaders(ctx, null, buffer, ref size);
            if (r != ScardSSuccess) return [];
            // The multi-string is NUL-separated with a final empty entry for the TERMINATOR -- "A\0B\0\0".
            // Splitting on empty entries is therefore EXACT: there are no empty readers.
            return new string(buffer, 0, Math.Max(0, size))
                .Split('\0', StringSplitOptions.RemoveEmptyEntries)
                .ToList();
        }
        finally { SCardReleaseContext(ctx); }
    }

    /// <summary>
    /// Powers a reader up and returns the card behind it, or null if the reader is empty or busy.
    /// Disposing the result powers it down and releases the context.
    /// </summary>
    public static Card? Connect(string reader, bool exclusive = false)
    {
        if (SCardEstablishContext(ScardScopeUser, 0, 0, out var ctx) != ScardSSuccess) return null;
        // Receives the protocol the card actually negotiated.
        var protocol = 0;
        // T=0 or T=1, never RAW.
        var share = exclusive ? ScardShareExclusive : ScardShareShared;
        if (SCardConnect(ctx, reader, share, ScardProtocolT0 | ScardProtocolT1, out var card, ref protocol) != ScardSSuccess)
        {
            // No Card owns the context yet, so it is released here.
            SCardReleaseContext(ctx);
            return null;
        }
        // From here the Card owns both handles and releases them on Dispose.
        return new Card(ctx, card, protocol);
    }

    [DllImport("winscard.dll", CharSet = CharSet.Unicode)]
    private static extern int SCardEstablishContext(int scope, nint r1, nint r2, out nint ctx);

    [DllImport("winscard.dll")]
    private static extern int SCardReleaseContext(nint ctx);

    [DllImport("winscard.dll", EntryPoint = "SCardListReadersW", CharSet = CharSet.Unicode)]
    private static extern int SCardListReaders(nint ctx, string? groups, char[]? readers, ref int length);

    [DllImport("winscard.dll", CharSet = CharSet.Unicode)]
    private static extern int SCardConnect(nint ctx, string reader, int share, int proto, out nint card, ref int active);

    [DllImport("winscard.dll")]
    private static extern int SCardDisconnect(nint card, int disposition);

    [DllImport("winscard.dll")]
    private static extern int SCardTransmit(nint card, nint sendPci, byte[] send, int sendLen, nint recvPci, byte[] recv, ref int recvLen);

    [DllImport("winscard.dll", CharSet = CharSet.Unicode)]
    private static extern int SCardStatus(nint card, string? reader, ref int readerLen, ref int state, ref int proto, byte[]? atr, ref int atrLen);

    // SCARD_IO_REQUEST: the protocol, then the structure's own length (8 bytes).
    private static nint GetPci(int proto)
    {
        // Allocated once per protocol and kept for the life of the process, so the static pointers
        // stay valid for every transmit.
        var pci = Marshal.AllocHGlobal(8);
        Marshal.WriteInt32(pci, proto);
        // Offset 4 is the structure length field, here 8.
        Marshal.WriteInt32(pci, 4, 8);
        return pci;
    }

    /// <summary>One powered card.</summary>
    public sealed class Card : IDisposable
    {
        private readonly nint _card;
        private readonly nint _ctx;
        private readonly int _proto;

        public Card(nint ctx, nint card, int proto)
        {
            _ctx = ctx;
            _card = card;
            _proto = proto;
        }

        /// <summary>
        /// Only T=0 and T=1 are offered on connect, so anything not T=0 is T=1.
        /// </summary>
        public string ProtocolName => _proto == ScardProtocolT0 ? "T=0" : "T=1";

        /// <summary>
        /// Short APDU with class 00: Lc and Le take one byte each, so Le 256 is written as 00.
        /// Example: INS B0 with no data and Le 256 gives 00 B0 P1 P2 00.
        /// </summary>
        public static byte[] Encode(byte ins, byte p1, byte p2, byte[]? data, int? le, bool t0)
        {
            var list = new List<byte> { 0x00, ins, p1, p2 };
            if (data != null && data.Length > 0)
            {
                list.Add((byte)data.Length);
                list.AddRange(data);
            }
            // Under T=0 a command that carries data is sent without its Le byte.
            var omitLe = t0 && data != null && data.Length > 0 && le.HasValue;
            if (le.HasValue && !omitLe) list.Add((byte)le.Value);
            return list.ToArray();
        }

        public static int? GetResponseLe(ushort sw)
        {
            if ((sw & 0xFF00) != 0x6100) return null;
            var n = sw & 0xFF;
            // 61 00 means 256 bytes are waiting.
            return n == 0 ? 256 : n;
        }

        public byte[] Atr()
        {
            // The ATR is at most 32 bytes; atrLen goes in as the buffer size and comes back as the
            // real length.
            int state = 0, proto = 0, atrLen = 32, readerLen = 0;
            var atr = new byte[32];
            // A failed status call (card removed or reset) leaves no ATR to return.
            if (SCardStatus(_card, null, ref readerLen, ref state, ref proto, atr, ref atrLen) != ScardSSuccess) return [];
            return atr[..Math.Max(0, atrLen)];
        }

        /// <summary>
        /// Sends one command APDU and returns the card's full answer.
        /// </summary>
        /// <remarks>
        /// SW 61xx ("n bytes ready") is followed by GET RESPONSE and the parts are joined. Under T=0 a
        /// command with data goes out without its Le, so an empty 90 00 is followed by one GET RESPONSE
        /// with the expected length; its answer is used only if it carries a body.
        /// </remarks>
        public Apdu Send(byte ins, byte p1, byte p2, byte[]? data = null, int? expectedLength = null)
        {
            var isT0 = _proto == ScardProtocolT0;
            var send = Encode(ins, p1, p2, data, expectedLength, isT0);
            // Room for at least 256 data bytes plus the two status bytes; Le 300 gives 302.
            var recv = new byte[Math.Max(expectedLength ?? 256, 256) + 2];
            var n = recv.Length;
            var pci = isT0 ? IoPciT0 : IoPciT1;
            var r = SCardTransmit(_card, pci, send, send.Length, nint.Zero, recv, ref n);
            if (r != ScardSSuccess || n < 2)
                throw new TokenException(TokenErrorKind.Io, $"The card did not answer INS {ins:X2}.");
            // The status word is always the last two bytes of the answer.
            var sw = (ushort)((recv[n - 2] << 8) | recv[n - 1]);
            var payload = recv[..(n - 2)];

            // SW 61xx: the card has more bytes ready; fetch them with GET RESPONSE and append them.
            if (GetResponseLe(sw) is { } more)
            {
                // Recursive, so a further 61xx keeps chaining; the final status word is the last
                // part's.
                var rest = Send(0xC0, 0, 0, null, more);
                var combined = new byte[payload.Length + rest.Data.Length];
                payload.CopyTo(combined, 0);
                rest.Data.CopyTo(combined, payload.Length);
                return new(rest.Sw, combined);
            }

            // T=0 with data: the Le was not sent, so an empty 90 00 may still owe the body.
            if (isT0 && data != null && data.Length > 0 && expectedLength is { } want)
                if (sw == 0x9000 && payload.Length == 0 && want > 0)
                {
                    // If this answer has no body, the original empty 90 00 is returned instead.
                    var reply = Send(0xC0, 0, 0, null, want);
                    if (reply.Data.Length != 0)
                        return reply;
                }
            return new(sw, payload);
        }

        public void Dispose()
        {
            // The card handle is disconnected before the context it was opened under is released.
            SCardDisconnect(_card, ScardLeaveCard);
            SCardReleaseContext(_ctx);
        }
    }
}
