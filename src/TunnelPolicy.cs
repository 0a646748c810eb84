/*
 * Talks to an HTTPS enrollment authority and computes reconnect delays. OneEnrollmentClient checks
 * its base URL once. Each call then builds its own HttpClient with redirects turned off and a
 * 20-second timeout, and either posts enrollment proof or fetches the authority's signing public
 * key as PEM. ReconnectPolicy keeps a failure count that drives exponential backoff with jitter
 * until Reset clears it.
 */
using System.Net.Http.Json;
using Garrobex.Tunnel.Core;

namespace Garrobex.Tunnel.Agent.Core;

public sealed record TunnelEnrollmentSession(string SessionToken, DateTime ExpiresAt);

public sealed class OneEnrollmentClient
{
    private readonly Uri _baseUri;

    public OneEnrollmentClient(string oneUrl)
    {
        if (!Uri.TryCreate(oneUrl, UriKind.Absolute, out var uri) || uri.Scheme != Uri.UriSchemeHttps || !string.IsNullOrEmpty(uri.UserInfo) || !string.IsNullOrEmpty(uri.Query) || !string.IsNullOrEmpty(uri.Fragment))
            throw new ArgumentException("A autoridade One exige uma URL HTTPS valida.", nameof(oneUrl));
        _baseUri = uri.AbsoluteUri.EndsWith('/') ? uri : new Uri(uri.AbsoluteUri + "/");
    }

    public async Task<TunnelEnrollmentSession> CompleteAsync(int challengeId, string nonce, string publicKeyPem, string signatureBase64, string? certificateBase64 = null, CancellationToken cancellationToken = default)
    {
        // Redirects are not followed, so a 3xx response counts as a failure.
        var handler = new HttpClientHandler { AllowAutoRedirect = false };
        using var http = new HttpClient(handler) { BaseAddress = _baseUri, Timeout = TimeSpan.FromSeconds(20) };
        using var response = await http.PostAsJsonAsync("api/tunnel-authority/enrollment/complete", new { challengeId, nonce, publicKeyPem, signatureBase64, certificateBase64 }, cancellationToken);
        if (!response.IsSuccessStatusCode)
        {
            var body = await response.Content.ReadAsStringAsync(cancellationToken);
            // The response body is cut to at most 240 characters to keep the error message
            // bounded.
            throw new InvalidOperationException($"O One recusou o enrollment ({(int)response.StatusCode}). {body[..Math.Min(body.Length, 240)]}");
        }

        // A JSON null body gives null, which is turned into an exception.
        return await response.Content.ReadFromJsonAsync<TunnelEnrollmentSession>(cancellationToken) ?? throw new InvalidOperationException("O One retornou uma sessao de enrollment invalida.");
    }

    public async Task<string> GetSigningPublicKeyPemAsync(CancellationToken cancellationToken = default)
    {
        var handler = new HttpClientHandler { AllowAutoRedirect = false };
        using var http = new HttpClient(handler) { BaseAddress = _baseUri, Timeout = TimeSpan.FromSeconds(20) };
        using var response = await http.GetAsync("api/tunnel-authority/signing-public-key", cancellationToken);
        response.EnsureSuccessStatusCode();
        var result = await response.Content.ReadFromJsonAsync<SigningKeyResponse>(cancellationToken) ?? throw new InvalidOperationException("O One nao retornou a chave publica da autoridade.");
        // This only checks the PEM's shape: it must be non-blank, at most 4096 characters long and
        // contain the marker. The key itself is not parsed.
        if (string.IsNullOrWhiteSpace(result.PublicKeyPem) || result.PublicKeyPem.Length > 4096 || !result.PublicKeyPem.Contains("BEGIN PUBLIC KEY", StringComparison.Ordinal))
            throw new InvalidOperationException("A chave publica retornada pelo One e invalida.");
        return result.PublicKeyPem;
    }

    private sealed record SigningKeyResponse(string PublicKeyPem);
}

public sealed class ReconnectPolicy
{
    private static readonly TimeSpan MaxDelay = TimeSpan.FromSeconds(45);
    private readonly Random _random = new();
    /// <summary>
    /// Counts failures since the last Reset. NextDelay increments it before computing a delay.
    /// </summary>
    private int _failures;

    public void Reset() => _failures = 0;

    public TimeSpan NextDelay()
    {
        _failures++;
        // Failures 1, 2 and 3 give base delays of 2, 4 and 8 seconds. The exponent stops at 6,
        // giving 64, which MaxDelay clamps to 45.
        var baseSeconds = Math.Min(MaxDelay.TotalSeconds, Math.Pow(2, Math.Min(_failures, 6)));
        // The jitter is between 0 and 1.5 seconds, so the total delay can go slightly above 45
        // seconds.
        var jitter = _random.NextDouble() * 1.5;
        return TimeSpan.FromSeconds(baseSeconds + jitter);
    }
}
