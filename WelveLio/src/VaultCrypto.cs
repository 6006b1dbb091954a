using System.Security.Cryptography;

namespace WelveLio;

/// <summary>A sealing that failed: <see cref="Kind"/> tells a wrong key from damaged data.</summary>
public sealed class VaultCryptoException : Exception
{
    public VaultCryptoError Kind { get; }
    public VaultCryptoException(VaultCryptoError kind) : base(L10n.Get(kind switch
    {
        VaultCryptoError.WrongKey => "vault_error_wrongKey",
        VaultCryptoError.BadCode => "vault_error_badCode",
        _ => "vault_error_corrupt",
    })) { Kind = kind; }
}

/// <summary>The vault's primitives. Keys are 32 random bytes; a sealed blob is AES-256-GCM as
/// nonce (12) | ciphertext | tag (16); the recovery code becomes a key through PBKDF2-SHA256.</summary>
public static class VaultCrypto
{
    public static byte[] NewMasterKey() => RandomNumberGenerator.GetBytes(32);
    public static byte[] NewFileKey() => RandomNumberGenerator.GetBytes(32);
    public static byte[] NewSalt() => RandomNumberGenerator.GetBytes(16);

    /// <summary>The code as typed: spaces, dashes and case do not matter.</summary>
    public static byte[] KeyFromRecoveryCode(string code, byte[] salt, int iterations) =>
        Rfc2898DeriveBytes.Pbkdf2(RecoveryCode.Normalized(code), salt, iterations, HashAlgorithmName.SHA256, 32);

    /// <summary>A key sealed under another key (the recovery code's, or the master key).</summary>
    public static byte[] Wrap(byte[] key, byte[] kek) => Seal(key, kek);
    public static byte[] Unwrap(byte[] wrapped, byte[] kek) => Open(wrapped, kek);

    public static byte[] Seal(byte[] plaintext, byte[] key)
    {
        var output = new byte[12 + plaintext.Length + 16];
        RandomNumberGenerator.Fill(output.AsSpan(0, 12));
        using var aes = new AesGcm(key, 16);
        aes.Encrypt(output.AsSpan(0, 12), plaintext, output.AsSpan(12, plaintext.Length), output.AsSpan(12 + plaintext.Length));
        return output;
    }

    public static byte[] Open(byte[] sealedData, byte[] key)
    {
        if (sealedData.Length < 12 + 16) throw new VaultCryptoException(VaultCryptoError.Corrupt);
        var plaintext = new byte[sealedData.Length - 12 - 16];
        using var aes = new AesGcm(key, 16);
        try { aes.Decrypt(sealedData.AsSpan(0, 12), sealedData.AsSpan(12, plaintext.Length), sealedData.AsSpan(^16), plaintext); }
        catch (AuthenticationTagMismatchException) { throw new VaultCryptoException(VaultCryptoError.WrongKey); }
        return plaintext;
    }
}

/// <summary>The one-time recovery code: 24 characters from an alphabet without look-alikes
/// (no 0/O, 1/I/L), shown in groups of four.</summary>
public static class RecoveryCode
{
    private const string Alphabet = "ABCDEFGHJKMNPQRSTUVWXYZ23456789";

    public static string Generate() => RandomNumberGenerator.GetString(Alphabet, 24);

    public static string Grouped(string code) => string.Join("-", Normalized(code).Chunk(4).Select(c => new string(c)));

    internal static string Normalized(string code) =>
        new(code.Where(char.IsLetterOrDigit).Select(char.ToUpperInvariant).ToArray());
}

/// <summary>This device's copy of the master key: a file under the app's local data folder.</summary>
public sealed class VaultKeyStore
{
    private static string File => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "WelveLio", "vault.key");

    public bool HasKey => System.IO.File.Exists(File);

    public void Store(byte[] key)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(File)!);
        System.IO.File.WriteAllBytes(File, key);
    }

    public byte[]? Load() => HasKey ? System.IO.File.ReadAllBytes(File) : null;

    public void Forget() { if (HasKey) System.IO.File.Delete(File); }
}
