using System.Security.Cryptography;
using Garrobex.Tunnel.Agent.Core;

public class TunnelPolicyTests(TunnelPolicyTests.One one) : IClassFixture<TunnelPolicyTests.One>
{
    /// <summary>
    /// Port 0 lets the system choose a free port, and the ready line "Now listening on: ..."
    /// carries the address actually bound.
    /// </summary>
    public sealed class One() : Stub("One", "--urls https://127.0.0.1:0 --challenges 1:primeiro", "Now listening on: ");
    /// <summary>
    /// Takes the ready line from "https" to its end as the base URL. Each access builds a new
    /// client.
    /// </summary>
    OneEnrollmentClient Client => new(one.Line[one.Line.IndexOf("https")..]);

    [Fact]
    public void ReconnectDelaysDoubleUpToTheCapAndResetStartsOver()
    {
        var policy = new ReconnectPolicy();
        // Each delay must fall between the expected value and 1.5 s above it. The values double
        // from 2 up to 32, then stay at the cap of 45.
        foreach (var seconds in new[] { 2, 4, 8, 16, 32, 45, 45, 45 }) Assert.InRange(policy.NextDelay().TotalSeconds, seconds, seconds + 1.5);
        policy.Reset();
        Assert.InRange(policy.NextDelay().TotalSeconds, 2, 3.5);
    }

    /// <summary>
    /// Only https URLs without user info, query or fragment are expected to be accepted, though a
    /// path is allowed.
    /// </summary>
    [Theory]
    [InlineData("https://one.example", true)]
    [InlineData("https://one.example/base/", true)]
    [InlineData("http://one.example/", false)]
    [InlineData("https://user@one.example/", false)]
    [InlineData("https://one.example/?a=1", false)]
    [InlineData("https://one.example/#a", false)]
    public void OneUrlMustBePlainHttps(string url, bool accepted)
    {
        if (accepted) _ = new OneEnrollmentClient(url);
        else Assert.Throws<ArgumentException>(() => new OneEnrollmentClient(url));
    }

    [Fact]
    public async Task FetchesTheAuthoritySigningKey()
    {
        using var key = ECDsa.Create();
        key.ImportFromPem(await Client.GetSigningPublicKeyPemAsync());
        Assert.Equal(256, key.KeySize);
    }

    [Fact]
    public async Task CompletesEnrollmentOnceAndRefusesTheUsedChallenge()
    {
        using var device = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        var pem = device.ExportSubjectPublicKeyInfoPem();
        var signature = Convert.ToBase64String(device.SignData("primeiro"u8.ToArray(), HashAlgorithmName.SHA256));
        var session = await Client.CompleteAsync(1, "primeiro", pem, signature);
        Assert.NotEmpty(session.SessionToken);
        Assert.True(session.ExpiresAt > DateTime.UtcNow);
        // The first success removed challenge 1, so the retry gets 409. The client is expected to
        // surface this as an InvalidOperationException whose message holds the status and the
        // body.
        var refusal = await Assert.ThrowsAsync<InvalidOperationException>(() => Client.CompleteAsync(1, "primeiro", pem, signature));
        Assert.Contains("(409). Desafio desconhecido ou ja usado.", refusal.Message);
    }
}
