// Uses the library as a caller would: reconnect pacing, then enrollment with the One authority
// (enroll URL CHALLENGE NONCE) or the agent service's control pipe (service COMMAND [PIPE]).
using System.Security.Cryptography;
using System.Text;
using Garrobex.Tunnel.Agent.Core;

var policy = new ReconnectPolicy();
for (var i = 1; i <= 7; i++) Console.WriteLine($"Falha {i}: reconectar em {policy.NextDelay().TotalSeconds:F1} s");
policy.Reset();
Console.WriteLine($"Apos Reset: reconectar em {policy.NextDelay().TotalSeconds:F1} s");

if (args is ["enroll", var url, var challenge, var nonce])
{
    var one = new OneEnrollmentClient(url);
    Console.WriteLine(await one.GetSigningPublicKeyPemAsync());
    // Rule of the stand-in: ECDSA P-256 with SHA-256 over the UTF-8 nonce.
    using var device = ECDsa.Create(ECCurve.NamedCurves.nistP256);
    var signature = Convert.ToBase64String(device.SignData(Encoding.UTF8.GetBytes(nonce), HashAlgorithmName.SHA256));
    try
    {
        var session = await one.CompleteAsync(int.Parse(challenge), nonce, device.ExportSubjectPublicKeyInfoPem(), signature);
        Console.WriteLine($"Sessao {session.SessionToken} valida ate {session.ExpiresAt:O}");
    }
    catch (InvalidOperationException e) { Console.WriteLine(e.Message); }
}
else if (args is ["service", var command, .. var pipe])
{
    var client = pipe is [var name] ? new WindowsControlClient(name) : new WindowsControlClient();
    Console.WriteLine($"Atualizacao exige lease: {WindowsControlClient.RequiresUpdateLease()}");
    try
    {
        Console.WriteLine(await client.SendAsync(new ControlRequest(command)));
        using (await client.AcquireUpdateLeaseAsync()) Console.WriteLine("Lease de atualizacao obtido.");
        Console.WriteLine("Lease liberado.");
    }
    catch (Exception e) when (e is IOException or TimeoutException) { Console.WriteLine(e.Message); }
}
