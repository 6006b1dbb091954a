/*
 * Carries one card reply: the status word and the body before it.
 */
namespace WelveLio.Tokens;

public readonly record struct Apdu(ushort Sw, byte[] Data)
{
    /// <summary>
    /// Only status 90 00 counts as success.
    /// </summary>
    public bool Ok => Sw == 0x9000;
}
