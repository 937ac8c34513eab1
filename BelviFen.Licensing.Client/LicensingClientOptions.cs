namespace BelviFen.Licensing.Client;

/// <summary>
/// Bound from the "Licensing" configuration section. Licensing is always on; the certificate key, key id and issuer have no defaults, so no certificate verifies
/// until they are configured.
/// </summary>
public sealed record LicensingClientOptions
{
    public bool Enabled { get; } = true;

    /// <summary>Base address of the licence API; the relative API paths need it to end in '/'.</summary>
    public string? ApiBaseUrl { get; init; }

    public TimeSpan RequestTimeout { get; init; } = TimeSpan.FromSeconds(30);

    public TimeSpan FailedRefreshRetryDelay { get; init; } = TimeSpan.FromMinutes(10);

    public string? CertificateKeyId { get; init; }

    public string? Issuer { get; init; }

    public string? CertificatePublicKeyPem { get; init; }

    /// <summary>Base64 of the PEM text, read when CertificatePublicKeyPem is blank.</summary>
    public string? CertificatePublicKeyPemBase64 { get; init; }

    /// <summary>Refuses settings the client cannot work with.</summary>
    public void Validate()
    {
        if (RequestTimeout <= TimeSpan.Zero || FailedRefreshRetryDelay <= TimeSpan.Zero)
            throw new InvalidOperationException("Licensing: RequestTimeout i FailedRefreshRetryDelay muszą być dodatnie.");
        if (!Uri.TryCreate(ApiBaseUrl, UriKind.Absolute, out var uri) ||
            uri.Scheme is not ("http" or "https") ||
            !uri.AbsolutePath.EndsWith('/'))
            throw new InvalidOperationException("Licensing:ApiBaseUrl musi być adresem http(s) zakończonym znakiem '/'.");
        if (string.IsNullOrWhiteSpace(CertificatePublicKeyPem) && string.IsNullOrWhiteSpace(CertificatePublicKeyPemBase64))
            throw new InvalidOperationException("Licensing: brak klucza publicznego certyfikatów licencji.");
        if (string.IsNullOrWhiteSpace(CertificateKeyId) || string.IsNullOrWhiteSpace(Issuer))
            throw new InvalidOperationException("Licensing: CertificateKeyId i Issuer są wymagane.");
    }
}
