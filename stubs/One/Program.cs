// Stand-in for the One authority, on HTTPS with the ASP.NET development certificate. The challenges it
// issues come from its settings: --challenges ID:NONCE,ID:NONCE. A device proves its key with an
// ECDSA signature (SHA-256, IEEE P1363) over the UTF-8 nonce.
using System.Security.Cryptography;
using System.Text;

var builder = WebApplication.CreateBuilder(args);
var app = builder.Build();
var challenges = (builder.Configuration["challenges"] ?? "").Split(',', StringSplitOptions.RemoveEmptyEntries).Select(c => c.Split(':', 2)).ToDictionary(c => int.Parse(c[0]), c => c[1]);
using var authority = ECDsa.Create(ECCurve.NamedCurves.nistP256);

app.MapGet("/api/tunnel-authority/signing-public-key", () => new { publicKeyPem = authority.ExportSubjectPublicKeyInfoPem() });
app.MapPost("/api/tunnel-authority/enrollment/complete", (Enrollment e) =>
{
    lock (challenges)
    {
        if (!challenges.TryGetValue(e.ChallengeId, out var nonce)) return Results.Text("Desafio desconhecido ou ja usado.", statusCode: 409);
        if (nonce != e.Nonce) return Results.Text("Nonce nao confere com o desafio.", statusCode: 400);
        if (!Verifies(e)) return Results.Text("Assinatura invalida.", statusCode: 400);
        challenges.Remove(e.ChallengeId);
    }
    return Results.Ok(new { sessionToken = Convert.ToBase64String(RandomNumberGenerator.GetBytes(32)), expiresAt = DateTime.UtcNow.AddMinutes(15) });
});
app.Run();

static bool Verifies(Enrollment e)
{
    try
    {
        using var device = ECDsa.Create();
        device.ImportFromPem(e.PublicKeyPem);
        return device.VerifyData(Encoding.UTF8.GetBytes(e.Nonce), Convert.FromBase64String(e.SignatureBase64), HashAlgorithmName.SHA256);
    }
    catch (Exception ex) when (ex is ArgumentException or FormatException or CryptographicException) { return false; }
}

record Enrollment(int ChallengeId, string Nonce, string PublicKeyPem, string SignatureBase64, string? CertificateBase64);
