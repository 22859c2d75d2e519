using System.Net.Security;
using System.Security.Authentication;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace WelvaTo.Core.Security;

/// <summary>
/// TLS-Helfer für den Feedback-Pfad. Der Client validiert das Server-Zertifikat
/// AUSSCHLIESSLICH gegen den gepinnten SHA256-Fingerprint (kein System-Trust → ein
/// fremdes Zertifikat wird abgewiesen). Der Server stellt pro Job ein kurzlebiges
/// selbstsigniertes Zertifikat aus (<see cref="CreateServerCert"/>).
/// </summary>
public static class FeedbackTls
{
    private const SslProtocols Protocols = SslProtocols.Tls12 | SslProtocols.Tls13;

    /// <summary>Neues kurzlebiges (~4h) selbstsigniertes P-256-TLS-Serverzertifikat für einen
    /// Job + dessen SHA256-Fingerprint (Hex, Großbuchstaben) fürs Pinnen.</summary>
    public static (X509Certificate2 Cert, string Fingerprint) CreateServerCert()
    {
        using ECDsa key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        // The subject name is fixed, so the pin on the fingerprint is what tells one job's
        // certificate from another's.
        var req = new CertificateRequest("CN=MelnoNia Feedback", key, HashAlgorithmName.SHA256);
        req.CertificateExtensions.Add(new X509EnhancedKeyUsageExtension(
            new OidCollection { new("1.3.6.1.5.5.7.3.1") },   // serverAuth
            critical: false));
        // Starting five minutes in the past tolerates a client clock running slightly behind.
        var notBefore = DateTimeOffset.UtcNow.AddMinutes(-5);
        // The certificate lives for four hours from now, so a job's feedback channel must finish
        // within that window.
        var notAfter = DateTimeOffset.UtcNow.AddHours(4);
        using X509Certificate2 ephemeral = req.CreateSelfSigned(notBefore, notAfter);
        // Persistable-Kopie (PFX-Round-Trip) — eigenständiges Objekt, nicht ephemer.
        var cert = new X509Certificate2(ephemeral.Export(X509ContentType.Pfx));
        // The fingerprint is taken from the re-imported copy, which holds the same raw certificate
        // bytes that the client sees.
        return (cert, Fingerprint(cert));
    }

    /// <summary>SHA256-Fingerprint (Hex, Großbuchstaben) eines Zertifikats — das ist was
    /// <see cref="PinnedCertOk"/> erwartet.</summary>
    public static string Fingerprint(X509Certificate cert)
        => Convert.ToHexString(SHA256.HashData(cert.GetRawCertData()));

    // ── Server ──────────────────────────────────────────────────────────────────
    /// <summary>Server-Seite der TLS-Session: wählt das Zertifikat per SNI über
    /// <paramref name="certSelector"/> (ohne Treffer → Abbruch) und akzeptiert KEIN
    /// Client-Zertifikat (einseitige Authentifizierung).</summary>
    public static async Task AuthenticateServerAsync(SslStream ssl, Func<string, X509Certificate2?> certSelector, CancellationToken ct)
    {
        // A null from the selector aborts the handshake with an exception instead of continuing
        // without a certificate.
        var opts = new SslServerAuthenticationOptions
        {
            ServerCertificateSelectionCallback = (_, host) => certSelector(host!)
                ?? throw new AuthenticationException($"No per-job feedback certificate for SNI '{host}'"),
            ClientCertificateRequired = false,
            EnabledSslProtocols = Protocols,
        };
        // Cancellation through ct aborts the handshake, and the exception passes to the caller.
        await ssl.AuthenticateAsServerAsync(opts, ct);
    }

    // ── Client ──────────────────────────────────────────────────────────────────
    /// <summary>Client-SslStream, der ein Server-Zertifikat NUR akzeptiert wenn dessen
    /// SHA256-Fingerprint dem gepinnten <paramref name="pinnedFingerprint"/> entspricht.</summary>
    public static SslStream CreateClientStream(Stream inner, bool leaveOpen, string pinnedFingerprint)
        => new(inner, leaveOpen, (_, cert, _, _) => PinnedCertOk(cert, pinnedFingerprint));

    /// <summary>Client-Handshake mit <paramref name="targetHost"/> (SNI) — das Server-Zert wird im
    /// <see cref="CreateClientStream"/>-Callback gegen den Pin geprüft.</summary>
    public static async Task AuthenticateClientPinnedAsync(SslStream ssl, string targetHost, CancellationToken ct)
    {
        // No certificate check is set here; a stream not made by CreateClientStream falls back to
        // system trust.
        var opts = new SslClientAuthenticationOptions
        {
            TargetHost = targetHost,
            EnabledSslProtocols = Protocols,
        };
        await ssl.AuthenticateAsClientAsync(opts, ct);
    }

    /// <summary>Pin-Prüfung als statische, testbare Funktion: NUR ein Zertifikat mit genau diesem
    /// SHA256-Fingerprint gilt (constant-time-Vergleich); alles andere → false.</summary>
    public static bool PinnedCertOk(X509Certificate? cert, string pinnedFingerprint)
    {
        // An empty pin rejects every certificate instead of pinning nothing.
        if (cert is null || string.IsNullOrEmpty(pinnedFingerprint)) return false;
        string presented = Fingerprint(cert);
        byte[] a = System.Text.Encoding.ASCII.GetBytes(presented);
        // The pin is trimmed and upper-cased to match the upper-case hex of Fingerprint; a
        // lower-case or padded pin still matches.
        byte[] b = System.Text.Encoding.ASCII.GetBytes(pinnedFingerprint.Trim().ToUpperInvariant());
        // FixedTimeEquals returns false on different lengths, so a truncated or malformed pin
        // never matches.
        return CryptographicOperations.FixedTimeEquals(a, b);
    }
}
