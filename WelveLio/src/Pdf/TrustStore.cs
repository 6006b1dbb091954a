using System.Security.Cryptography.X509Certificates;
using WelveLio.Crypto;
using X509Certificate = WelveLio.Crypto.X509Certificate;

namespace WelveLio.Pdf;

/// <summary>
/// The certificates bundled with the program that signatures are checked against, and the fixed RO CEI MAI root the rest chain to.
/// </summary>
/// <remarks>
/// Signing certificates may come from several trust services, so the check needs more than one anchor:
/// <para>
///   - the RO CEI MAI Root-CA and its Sub-CA, whose certificates are kept as files beside the program;
///   - any other certificates in the bundle directories, including those of an <c>EUTL.pem</c> list.
/// </para>
/// </remarks>
public static class TrustStore
{
    /// <summary>File name the root is published under, without extension.</summary>
    public const string RootFileName = "RO_CEI_MAI_Root_CA";

    /// <summary>File name of the intermediate, without extension.</summary>
    public const string SubCaFileName = "RO_CEI_MAI_Sub_CA";

    /// <summary>The root's distinguished-name common name.</summary>
    public const string RootCommonName = "RO CEI MAI Root-CA";

    /// <summary>The intermediate's common name.</summary>
    public const string SubCaCommonName = "RO CEI MAI Sub-CA";

    /// <summary>Where the certificate files live, or <c>null</c> to use the default locations.</summary>
    private static string? _trustDirectory;

    /// <summary>
    /// Tells the store where the certificates live.
    /// </summary>
    /// <param name="trustDirectory">The <c>Trust</c> directory, or <c>null</c> to go back to the defaults.</param>
    public static void Configure(string? trustDirectory) { _trustDirectory = trustDirectory; _package = null; }

    /// <summary>The loaded bundle, read the first time it is asked for.</summary>
    private static Package? _package;

    /// <summary>
    /// The certificates the bundle carries, pulled out of the files on disk.
    /// </summary>
    private static Package Loaded => _package ??= LoadPackage();

    /// <summary>How many certificates the bundle carries. Zero means none were found in the bundle directories.</summary>
    public static int BundledCertificateCount => Loaded.Entries.Count;

    /// <summary>The root, as a DER blob, or <c>null</c>.</summary>
    public static byte[]? RootDer => CertificateData(RootFileName);

    /// <summary>The intermediate, as a DER blob, or <c>null</c>.</summary>
    public static byte[]? SubCaDer => CertificateData(SubCaFileName);

    /// <summary>
    /// Finds the certificates a leaf needs in order to chain, from the bundle.
    /// </summary>
    /// <param name="leafDer">The signing certificate.</param>
    /// <returns>The certificates it needs in order to chain, intermediates first.</returns>
    /// <remarks>
    /// A signature does not always carry its whole chain; completing it from the bundle lets the chain be
    /// built even when a link is missing from the signature itself.
    /// </remarks>
    public static IReadOnlyList<byte[]> Intermediates(byte[] leafDer)
    {
        // An unparseable leaf returns nothing, and the name-based fallback below is not tried.
        var leaf = X509Certificate.Parse(leafDer);
        if (leaf is null)
        {
            return Array.Empty<byte[]>();
        }

        var found = new List<byte[]>();
        // The leaf is seeded here so it is never returned as one of its own intermediates.
        var seen = new HashSet<string>(StringComparer.Ordinal) { Convert.ToHexString(leafDer) };

        // From the issuer upwards: each certificate is found by the subject the one below it names, and
        // the loop stops at a self-signed certificate, which is the root and needs no further help.
        var wanted = leaf.IssuerDer;
        // The walk adds at most eight certificates. Because seen never lets the same bytes be
        // picked twice, a walk around cross-signed certificates that name each other still ends.
        for (var step = 0; step < 8; step++)
        {
            if (!Loaded.BySubject.TryGetValue(Convert.ToHexString(wanted), out var candidates))
            {
                break;
            }
            // Several bundled certificates can share a subject. Only the first one not yet used is
            // followed; the rest are offered later through RelevantAnchors.
            var next = candidates.FirstOrDefault(c => !seen.Contains(Convert.ToHexString(c.Der)));
            if (next is null)
            {
                break;
            }
            found.Add(next.Der);
            seen.Add(Convert.ToHexString(next.Der));
            // A certificate counts as self-signed when its issuer and subject DER bytes are
            // identical.
            if (next.IssuerDer.AsSpan().SequenceEqual(next.SubjectDer))
            {
                break;
            }
            wanted = next.IssuerDer;
        }

        // Recognised by name, for the case where the bundle holds neither the leaf's issuer nor a walk to it.
        var identity = X509Identity.Parse(leafDer);
        if (identity is not null)
        {
            if ((identity.IssuerCommonName == SubCaCommonName || identity.CommonName == SubCaCommonName) &&
                SubCaDer is { } subCa && seen.Add(Convert.ToHexString(subCa)))
            {
                found.Add(subCa);
            }
            // The root is added when the leaf is issued by the root or is the Sub-CA itself. The
            // seen check keeps the walk's copy, or the leaf, from being added twice.
            if ((identity.IssuerCommonName == RootCommonName || identity.CommonName == SubCaCommonName) &&
                RootDer is { } root && seen.Add(Convert.ToHexString(root)))
            {
                found.Add(root);
            }
        }

        return found;
    }

    /// <summary>
    /// Whether the chain a leaf assembles ends at the MAI root, whatever roots the rest of it names.
    /// </summary>
    /// <param name="leaf">The signing certificate.</param>
    /// <param name="at">The instant the chain has to be valid at, or the present.</param>
    /// <returns>Whether the chain the leaf assembles ends at the MAI root.</returns>
    private static bool ChainsToMaiRoot(X509Certificate2 leaf, DateTime? at)
    {
        try
        {
            // A missing file makes construction throw, which the catch turns into false.
            using var root = new X509Certificate2(RootDer!);
            using var subCa = new X509Certificate2(SubCaDer!);
            using var chain = new X509Chain();
            chain.ChainPolicy.TrustMode = X509ChainTrustMode.CustomRootTrust;
            chain.ChainPolicy.CustomTrustStore.Add(root);
            chain.ChainPolicy.ExtraStore.Add(subCa);
            chain.ChainPolicy.RevocationMode = X509RevocationMode.NoCheck;
            chain.ChainPolicy.DisableCertificateDownloads = true;
            chain.ChainPolicy.VerificationTime = at ?? DateTime.Now;
            // With these ignored, the validity period, the signatures and the anchor are what
            // decide.
            chain.ChainPolicy.VerificationFlags =
                X509VerificationFlags.IgnoreInvalidBasicConstraints |
                X509VerificationFlags.IgnoreWrongUsage |
                X509VerificationFlags.IgnoreInvalidName |
                X509VerificationFlags.IgnoreInvalidPolicy;

            if (!chain.Build(leaf))
            {
                return false;
            }
            var ends = chain.ChainElements;
            // Build can report success despite the ignored errors above, so the last element must
            // also be byte for byte this root.
            if (!ends[^1].Certificate.RawData.AsSpan().SequenceEqual(root.RawData))
            {
                return false;
            }
            // Any element reporting expiry at the verification time, revocation, a bad signature,
            // an untrusted root or a partial chain fails the check. Other statuses pass.
            return chain.ChainElements.All(e => e.ChainElementStatus.All(s => s.Status is
                not (X509ChainStatusFlags.NotTimeValid or X509ChainStatusFlags.Revoked
                  or X509ChainStatusFlags.NotSignatureValid or X509ChainStatusFlags.UntrustedRoot
                  or X509ChainStatusFlags.PartialChain)));
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Asks whether a leaf chains to a recognised anchor.
    /// </summary>
    /// <param name="leafDer">The signing certificate.</param>
    /// <param name="embedded">Whatever the signature itself carried — a signed part holds its own chain.</param>
    /// <param name="at">The instant the chain has to be valid at, or the present.</param>
    /// <returns>What came out.</returns>
    public static TrustVerdict Evaluate(byte[] leafDer, IEnumerable<byte[]>? embedded = null, DateTime? at = null)
    {
        var leaf = X509Identity.Parse(leafDer);
        if (leaf is null)
        {
            // An unparseable leaf yields Unknown without any chain building.
            return TrustVerdict.Unknown;
        }

        // What the leaf's own certificate claims to be issued by.
        var statedIssuer = RecognisedAnchor(leaf.IssuerCommonName);

        // The working chain: the leaf, then whatever the signature carried, then what the bundle knows.
        var intermediates = Intermediates(leafDer);
        // The order is the leaf, then embedded, then bundle intermediates. Duplicates by exact
        // bytes keep their first place.
        var chain = new List<byte[]> { leafDer };
        var added = new HashSet<string>(StringComparer.Ordinal) { Convert.ToHexString(leafDer) };
        foreach (var certificate in (embedded ?? Array.Empty<byte[]>()).Concat(intermediates))
        {
            if (added.Add(Convert.ToHexString(certificate)))
            {
                chain.Add(certificate);
            }
        }

        // What the chain holds, from the leaf upwards, for what it says when it fails.
        var holders = new List<string>();
        // These fallback names are used in the failure message when the built chain gives none.
        // Empty names are skipped.
        if (leaf.CommonName.Length > 0)
        {
            holders.Add(leaf.CommonName);
        }
        if (leaf.IssuerCommonName.Length > 0)
        {
            holders.Add(leaf.IssuerCommonName);
        }

        try
        {
            using var certificate = new X509Certificate2(leafDer);
            using var chainBuilder = new X509Chain();
            chainBuilder.ChainPolicy.TrustMode = X509ChainTrustMode.CustomRootTrust;
            chainBuilder.ChainPolicy.RevocationMode = X509RevocationMode.NoCheck;
            chainBuilder.ChainPolicy.VerificationTime = at ?? DateTime.Now;

            // Only the bundle's certificates are trusted as roots; everything else the signature
            // carried is offered as an intermediate.
            foreach (var der in RelevantAnchors(leafDer, leaf.IssuerDer, intermediates))
            {
                try
                {
                    chainBuilder.ChainPolicy.CustomTrustStore.Add(new X509Certificate2(der));
                }
                catch
                {
                    // An entry that will not parse on this host is skipped, not fatal.
                }
            }
            // Skip(1) leaves the leaf out, since the chain is built from it separately.
            foreach (var der in chain.Skip(1))
            {
                try
                {
                    chainBuilder.ChainPolicy.ExtraStore.Add(new X509Certificate2(der));
                }
                catch
                {
                    // As above: what will not parse is left out rather than failing the check.
                }
            }
            // Nothing is fetched from the network, so the result depends only on what is offered
            // here.
            chainBuilder.ChainPolicy.DisableCertificateDownloads = true;

            var built = chainBuilder.Build(certificate);
            // ChainElements is filled even when Build fails, so these names replace the leaf-based
            // holders whenever there is at least one.
            var names = chainBuilder.ChainElements
                .Select(e => e.Certificate.GetNameInfo(X509NameType.SimpleName, false))
                .Where(n => !string.IsNullOrEmpty(n))
                .ToList();
            if (names.Count > 0)
            {
                holders = names;
            }
            // With no names from the chain, this is the leaf's issuer name, or the leaf's own name
            // when the issuer's is empty.
            var ends = holders.Count > 0 ? holders[^1] : "";
            var endsAt = RecognisedAnchor(ends);

            // A chain that fails to build may still reach the MAI root over the root and Sub-CA files alone;
            // when the leaf names a MAI issuer and does so, the trust is recognised as MAI's.
            var anchor = endsAt ?? statedIssuer;
            // Evaluate's own Build sets no VerificationFlags, so any chain error makes built
            // false. This retry uses the lenient MAI-only policy and runs only after a failed
            // build, when the leaf's issuer names the MAI and both files exist. RootDer and
            // SubCaDer read the file again at every access.
            if (!built && statedIssuer == TrustAnchor.CeiMai && RootDer is not null && SubCaDer is not null &&
                ChainsToMaiRoot(certificate, at))
            {
                return new TrustVerdict(true, TrustAnchor.CeiMai, RootCommonName, holders, statedIssuer);
            }

            // A built chain whose end and stated issuer match no known name counts as EuTrusted,
            // and a failed one carries no anchor. For example, a built chain ending at "Example
            // Root" under an unrecognised issuer gives valid with EuTrusted.
            return new TrustVerdict(built, built ? anchor ?? TrustAnchor.EuTrusted : null, ends, holders, statedIssuer);
        }
        catch
        {
            // Any exception, including a leaf that X509Certificate2 cannot load, gives an
            // untrusted verdict with an empty end.
            return new TrustVerdict(false, null, "", holders, statedIssuer);
        }
    }

    /// <summary>
    /// Which anchor a certificate naming claims, or null.
    /// </summary>
    /// <param name="cn">The common name.</param>
    /// <returns>The result.</returns>
    public static TrustAnchor? RecognisedAnchor(string cn)
    {
        // This is a substring match after invariant lower-casing, and the first rule wins. So "RO
        // CEI MAI Sub-CA" maps to CeiMai as well as the root, and an empty name gives null.
        var n = cn.ToLowerInvariant();
        if (n.Contains("ro cei mai")) return TrustAnchor.CeiMai;
        if (n.Contains("certsign")) return TrustAnchor.CertSign;
        if (n.Contains("digisign")) return TrustAnchor.DigiSign;
        if (n.Contains("trans sped") || n.Contains("transsped")) return TrustAnchor.TransSped;
        return null;
    }

    /// <summary>
    /// What the bundle holds that could be a trust anchor here: the chain found for the leaf, the bundled
    /// certificates named as its issuer, then the MAI root and Sub-CA.
    /// </summary>
    private static List<byte[]> RelevantAnchors(byte[] leafDer, byte[] leafIssuer, IReadOnlyList<byte[]> storeChain)
    {
        var anchors = new List<byte[]>();
        var seen = new HashSet<string>(StringComparer.Ordinal) { Convert.ToHexString(leafDer) };
        void add(byte[] der)
        {
            if (seen.Add(Convert.ToHexString(der)))
            {
                anchors.Add(der);
            }
        }
        // The order is the walk's chain, then the issuer-named entries, then the MAI root and
        // Sub-CA. The leaf itself is never made an anchor.
        foreach (var der in storeChain)
        {
            add(der);
        }
        // Every bundled certificate with the leaf's issuer as subject is added, not only the one
        // the walk chose.
        if (Loaded.BySubject.TryGetValue(Convert.ToHexString(leafIssuer), out var named))
        {
            foreach (var c in named)
            {
                add(c.Der);
            }
        }
        if (RootDer is { } root)
        {
            add(root);
        }
        if (SubCaDer is { } sub)
        {
            add(sub);
        }
        return anchors;
    }

    /// <summary>
    /// Reads a certificate the bundle carries, by name.
    /// </summary>
    /// <param name="name">The name to read by.</param>
    /// <returns>What came out.</returns>
    private static byte[]? CertificateData(string name)
    {
        // The first existing file wins, in CandidateFiles order. Nothing is cached, so each call
        // reads the disk.
        foreach (var file in CandidateFiles(name + ".cer"))
        {
            if (File.Exists(file))
            {
                return File.ReadAllBytes(file);
            }
        }
        return null;
    }

    /// <summary>
    /// Where a certificate file sits, most specific place first.
    /// </summary>
    /// <param name="fileName">The file name to work on.</param>
    /// <returns>What came out.</returns>
    private static IEnumerable<string> CandidateFiles(string fileName)
    {
        if (_trustDirectory is not null)
        {
            yield return Path.Combine(_trustDirectory, fileName);
        }
        // The Trust directory under the application's base directory, then the base directory itself.
        var baseDir = AppContext.BaseDirectory;
        yield return Path.Combine(baseDir, "Trust", fileName);
        yield return Path.Combine(baseDir, fileName);
    }

    /// <summary>The bundle, as it is read off disk a single time.</summary>
    /// <param name="Entries">The Entries.</param>
    /// <param name="BySubject">The entries, keyed by their subject.</param>
    private sealed record Package(List<Entry> Entries, Dictionary<string, List<Entry>> BySubject);

    /// <summary>Reads the bundle's certificates and indexes them by the name they are issued under.</summary>
    /// <returns>The package.</returns>
    private static Package LoadPackage()
    {
        // Runs through Loaded once, and again after each Configure call.
        var entries = new List<Entry>();
        var seen = new HashSet<string>(StringComparer.Ordinal);
        foreach (var der in BundledCertificateDers())
        {
            var key = Convert.ToHexString(der);
            // Entries that do not parse are dropped, and the same bytes found in two directories
            // are kept once. BundledCertificateCount therefore counts distinct certificates.
            if (X509Certificate.Parse(der) is { } certificate && seen.Add(key))
            {
                entries.Add(new Entry(der, certificate.SubjectDer, certificate.IssuerDer));
            }
        }
        var bySubject = new Dictionary<string, List<Entry>>(StringComparer.Ordinal);
        foreach (var entry in entries)
        {
            // Entries are keyed by the hex of the subject's DER bytes, so names match only when
            // encoded identically.
            var key = Convert.ToHexString(entry.SubjectDer);
            if (!bySubject.TryGetValue(key, out var list))
            {
                list = new List<Entry>();
                bySubject[key] = list;
            }
            list.Add(entry);
        }
        return new Package(entries, bySubject);
    }

    /// <summary>Every certificate in the bundle, the lists extracted.</summary>
    /// <returns>The result.</returns>
    private static List<byte[]> BundledCertificateDers()
    {
        var all = new List<byte[]>();
        // If the configured directory is also the Trust or base directory, it is read twice; the
        // deduplication in LoadPackage absorbs that.
        foreach (var dir in BundleDirectories().Where(Directory.Exists))
        {
            foreach (var file in Directory.EnumerateFiles(dir, "*.cer"))
            {
                try
                {
                    all.Add(File.ReadAllBytes(file));
                }
                catch
                {
                    // An unreadable file is left out rather than failing the check.
                }
            }
            // The EU trust list ships as PEM text, and is read for the certificates it holds.
            var pem = Path.Combine(dir, "EUTL.pem");
            if (File.Exists(pem))
            {
                all.AddRange(ParsePemCertificates(File.ReadAllBytes(pem)));
            }
        }
        return all;
    }

    /// <summary>
    /// Every certificate in a PEM bundle, as DER.
    /// </summary>
    /// <param name="data">The raw bytes to work on.</param>
    /// <returns>The result.</returns>
    public static List<byte[]> ParsePemCertificates(byte[] data)
    {
        var text = System.Text.Encoding.ASCII.GetString(data);
        var ders = new List<byte[]>();
        // Skip(1) drops the text before the first BEGIN marker. A block without an END marker is
        // skipped.
        foreach (var part in text.Split("-----BEGIN CERTIFICATE-----").Skip(1))
        {
            var end = part.IndexOf("-----END CERTIFICATE-----", StringComparison.Ordinal);
            if (end < 0)
            {
                continue;
            }
            // Line breaks and other whitespace are stripped before Base64 decoding.
            var body = new string(part[..end].Where(c => !char.IsWhiteSpace(c)).ToArray());
            try
            {
                ders.Add(Convert.FromBase64String(body));
            }
            catch
            {
                // A block that does not decode is left out, and the rest still stand.
            }
        }
        return ders;
    }

    /// <summary>
    /// Where the bundled certificates may be, most specific first: configured, the Trust directory under
    /// the application's base directory, then the base directory itself.
    /// </summary>
    /// <returns>What came out.</returns>
    internal static IEnumerable<string> BundleDirectories()
    {
        if (_trustDirectory is not null)
        {
            yield return _trustDirectory;
        }
        yield return Path.Combine(AppContext.BaseDirectory, "Trust");
        yield return AppContext.BaseDirectory;
    }

    /// <summary>A bundled certificate with its subject and issuer names.</summary>
    /// <param name="Der">The Der.</param>
    /// <param name="SubjectDer">The SubjectDer.</param>
    /// <param name="IssuerDer">The IssuerDer.</param>
    private sealed record Entry(byte[] Der, byte[] SubjectDer, byte[] IssuerDer);
}
