using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using WelveLio.Tokens;

namespace WelveLio.Tests;

/// <summary>Keys, certificates and small PDFs that the tests make for themselves.</summary>
public static class Fixtures
{
    /// <summary>A minimal PDF with the given number of A4 pages; the box sits on /Pages (inherited).
    /// With <paramref name="textFields"/>, a form of that many text fields on the first page.</summary>
    public static byte[] Pdf(int pages = 1, int textFields = 0)
    {
        var fields = Enumerable.Range(3 + 2 * pages, textFields).ToList();
        var objects = new List<string>
        {
            "<< /Type /Catalog /Pages 2 0 R" + (textFields > 0 ? $" /AcroForm << /Fields [{string.Join(" ", fields.Select(n => $"{n} 0 R"))}] >>" : "") + " >>",
            "<< /Type /Pages /MediaBox [0 0 595 842] /Count " + pages + " /Kids [" +
                string.Join(" ", Enumerable.Range(0, pages).Select(i => $"{3 + 2 * i} 0 R")) + "] >>",
        };
        for (var i = 0; i < pages; i++)
        {
            var text = $"BT /F1 24 Tf 72 720 Td (Page {i + 1}) Tj ET";
            objects.Add($"<< /Type /Page /Parent 2 0 R /Contents {4 + 2 * i} 0 R /Resources << /Font << /F1 << /Type /Font /Subtype /Type1 /BaseFont /Helvetica >> >> >> >>");
            objects.Add($"<< /Length {text.Length} >>\nstream\n{text}\nendstream");
        }
        foreach (var n in fields)
            objects.Add($"<< /FT /Tx /T (Text{n}) /Type /Annot /Subtype /Widget /P 3 0 R /Rect [72 {n * 30} 272 {n * 30 + 20}] >>");
        var sb = new StringBuilder("%PDF-1.7\n");
        var offsets = new List<int>();
        for (var i = 0; i < objects.Count; i++)
        {
            offsets.Add(sb.Length);
            sb.Append($"{i + 1} 0 obj\n{objects[i]}\nendobj\n");
        }
        var xref = sb.Length;
        sb.Append($"xref\n0 {objects.Count + 1}\n0000000000 65535 f \n");
        foreach (var o in offsets) sb.Append($"{o:D10} 00000 n \n");
        sb.Append($"trailer\n<< /Size {objects.Count + 1} /Root 1 0 R >>\nstartxref\n{xref}\n%%EOF\n");
        return Encoding.Latin1.GetBytes(sb.ToString());
    }

    /// <summary>A CA certificate with its key (RSA 2048).</summary>
    public static X509Certificate2 Ca(string name = "WelveLio Test CA")
    {
        using var key = RSA.Create(2048);
        var req = new CertificateRequest($"CN={name}", key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        req.CertificateExtensions.Add(new X509BasicConstraintsExtension(true, false, 0, true));
        req.CertificateExtensions.Add(new X509KeyUsageExtension(X509KeyUsageFlags.KeyCertSign | X509KeyUsageFlags.CrlSign, true));
        return req.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddYears(5));
    }

    /// <summary>A signing certificate with its private key, issued by <paramref name="ca"/> or self-signed.</summary>
    public static X509Certificate2 Signer(string name, X509Certificate2? ca = null, bool ecdsa = false)
    {
        using AsymmetricAlgorithm key = ecdsa ? ECDsa.Create(ECCurve.NamedCurves.nistP256) : RSA.Create(2048);
        var req = key is RSA rsa
            ? new CertificateRequest($"CN={name}, O=WelveLio Tests, C=RO", rsa, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1)
            : new CertificateRequest($"CN={name}, O=WelveLio Tests, C=RO", (ECDsa)key, HashAlgorithmName.SHA256);
        req.CertificateExtensions.Add(new X509KeyUsageExtension(X509KeyUsageFlags.DigitalSignature | X509KeyUsageFlags.NonRepudiation, true));
        req.CertificateExtensions.Add(new X509SubjectKeyIdentifierExtension(req.PublicKey, false));
        var from = DateTimeOffset.UtcNow.AddDays(-1);
        if (ca is null) return req.CreateSelfSigned(from, from.AddYears(2));
        using var issued = req.Create(ca.SubjectName, X509SignatureGenerator.CreateForRSA(ca.GetRSAPrivateKey()!, RSASignaturePadding.Pkcs1),
            from, from.AddYears(2), RandomNumberGenerator.GetBytes(8));
        return key is RSA r ? issued.CopyWithPrivateKey(r) : issued.CopyWithPrivateKey((ECDsa)key);
    }

    /// <summary>Puts a certificate with its key in CurrentUser\My until disposed.</summary>
    public sealed class InStore : IDisposable
    {
        public X509Certificate2 Certificate { get; }

        public InStore(X509Certificate2 certificate)
        {
            // Re-imported as exportable so the store keeps the private key on Linux too.
            Certificate = X509CertificateLoader.LoadPkcs12(certificate.Export(X509ContentType.Pfx, "t"), "t",
                X509KeyStorageFlags.Exportable | X509KeyStorageFlags.PersistKeySet);
            using var store = new X509Store(StoreName.My, StoreLocation.CurrentUser);
            store.Open(OpenFlags.ReadWrite);
            store.Add(Certificate);
        }

        /// <summary>The store backend and the identity it lists for this certificate.</summary>
        public async Task<(WindowsCngBackend Backend, SigningIdentity Identity)> IdentityAsync()
        {
            var backend = new WindowsCngBackend();
            return (backend, (await backend.AvailableIdentitiesAsync()).Single(i => i.Id == "cng." + Certificate.Thumbprint));
        }

        public void Dispose()
        {
            using var store = new X509Store(StoreName.My, StoreLocation.CurrentUser);
            store.Open(OpenFlags.ReadWrite);
            store.Remove(Certificate);
        }
    }

    /// <summary>Sets (null: removes) a variable in the process's native environment, for native code that
    /// reads it with getenv (the SoftHSM module, the winscard.dll stand-in): .NET's
    /// Environment.SetEnvironmentVariable does not reach it on Linux.</summary>
    public static void NativeEnv(string name, string? value)
    {
        if (value is null) unsetenv(name);
        else setenv(name, value, 1);
    }

    [DllImport("libc")] private static extern int setenv(string name, string value, int overwrite);
    [DllImport("libc")] private static extern int unsetenv(string name);

    /// <summary>Sets environment variables until disposed, then puts back what they were.</summary>
    public sealed class Env : IDisposable
    {
        readonly Dictionary<string, string?> _saved = new();
        public Env(params (string Name, string? Value)[] vars) => Set(vars);
        public void Set(params (string Name, string? Value)[] vars)
        {
            foreach (var (n, v) in vars) { _saved.TryAdd(n, Environment.GetEnvironmentVariable(n)); Environment.SetEnvironmentVariable(n, v); }
        }
        public void Dispose() { foreach (var (n, v) in _saved) Environment.SetEnvironmentVariable(n, v); }
    }

    /// <summary>A fresh temporary folder, deleted when disposed.</summary>
    public sealed class TempDir : IDisposable
    {
        public string Path { get; } = Directory.CreateTempSubdirectory("welvelio-").FullName;
        public string File(string name) => System.IO.Path.Combine(Path, name);
        public void Dispose() { try { Directory.Delete(Path, true); } catch (IOException) { } }
    }
}
