/*
 * Checks license certificates written as three dot-separated Base64Url parts (header, claims,
 * signature) and signed with ES256. The constructor loads one public key from PEM text, or from
 * Base64-encoded PEM when the text is blank, and keeps it until Dispose. Verify checks the header
 * first, then the signature over the first two parts. Only after that does it parse the claims and
 * check them against the configured issuer and the caller's installation id. The failed checks are
 * raised as CryptographicException.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace BelviFen.Licensing.Client;

public sealed class LicenseCertificateVerifier : IDisposable
{
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);
    private readonly LicensingClientOptions _options;
    /// <summary>
    /// Null when licensing is disabled; Verify uses this as its disabled flag.
    /// </summary>
    private readonly ECDsa? _publicKey;

    public LicenseCertificateVerifier(LicensingClientOptions options)
    {
        _options = options;
        if (!options.Enabled) {
            return;
        }
        _publicKey = ECDsa.Create();
        try {
            var pem = options.CertificatePublicKeyPem;
            if (string.IsNullOrWhiteSpace(pem)) {
                pem = Encoding.UTF8.GetString(
                    Convert.FromBase64String(options.CertificatePublicKeyPemBase64!));
            }
            _publicKey.ImportFromPem(pem);
        } catch {
            _publicKey.Dispose();
            throw;
        }
    }

    public LicenseCertificateClaims Verify(string certificate, Guid installationId)
    {
        if (_publicKey is null) {
            throw new InvalidOperationException("Weryfikator licencji jest wyłączony.");
        }
        // Example: "h.c.s" splits into three parts; any extra or missing dot changes the count and
        // is rejected.
        var parts = certificate.Split('.');
        if (parts.Length != 3) {
            throw new CryptographicException("Certyfikat licencji ma nieprawidłowy format.");
        }
        var header = JsonSerializer.Deserialize<CertificateHeader>(FromBase64Url(parts[0]), Json)
            ?? throw new CryptographicException("Brak nagłówka certyfikatu licencji.");
        // The key id must equal the configured one, so a certificate made for another key is
        // rejected before any signature work.
        if (header.Typ != "DRL1" || header.Alg != "ES256" || header.Kid != _options.CertificateKeyId) {
            throw new CryptographicException("Nagłówek certyfikatu licencji nie jest zaufany.");
        }
        // The signature covers the encoded ASCII text of the header and claims joined by a dot,
        // not their decoded bytes.
        var signingInput = Encoding.ASCII.GetBytes(parts[0] + "." + parts[1]);
        var signature = FromBase64Url(parts[2]);
        // The IEEE P1363 format expects the raw r and s values concatenated at fixed width, not a
        // DER sequence.
        if (!_publicKey.VerifyData(
                signingInput,
                signature,
                HashAlgorithmName.SHA256,
                DSASignatureFormat.IeeeP1363FixedFieldConcatenation)) {
            throw new CryptographicException("Podpis certyfikatu licencji jest nieprawidłowy.");
        }
        var claims = JsonSerializer.Deserialize<LicenseCertificateClaims>(
            FromBase64Url(parts[1]),
            Json) ?? throw new CryptographicException("Brak danych certyfikatu licencji.");
        // Only format version 1 from the configured issuer is accepted.
        if (claims.Version != 1 || claims.Issuer != _options.Issuer) {
            throw new CryptographicException("Wystawca lub wersja certyfikatu licencji są nieprawidłowe.");
        }
        if (claims.InstallationId != installationId) {
            throw new CryptographicException("Certyfikat licencji należy do innej instalacji.");
        }
        if (claims.ActivationId == Guid.Empty ||
            claims.EntitlementId == Guid.Empty ||
            claims.SeatCount < 1) {
            throw new CryptographicException("Certyfikat licencji zawiera nieprawidłowe dane.");
        }
        return claims;
    }

    public void Dispose() => _publicKey?.Dispose();

    private static byte[] FromBase64Url(string value)
    {
        try {
            // Example of padding: length 6 becomes (6+3)/4*4 = 8, so two '=' are added. A length
            // of 5 also pads to 8, but that is not valid Base64, so the FormatException becomes a
            // CryptographicException.
            var base64 = value.Replace('-', '+').Replace('_', '/');
            return Convert.FromBase64String(base64.PadRight(
                (base64.Length + 3) / 4 * 4,
                '='));
        } catch (FormatException ex) {
            throw new CryptographicException("Certyfikat licencji zawiera nieprawidłowy Base64Url.", ex);
        }
    }

    private sealed record CertificateHeader(string Typ, string Alg, string Kid);
}
