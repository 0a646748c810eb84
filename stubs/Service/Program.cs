// Stand-in for the installed agent service: registers itself as GarrobexTunnelAgent with the service
// manager stand-in (stubs/win.c), serves the control pipe and answers each ControlRequest.
// --open-connections: tunnel connections stay open, so update leases are refused.
// --pipe NAME: serves another pipe name without registering, as a foreign process would.
using System.IO.Pipes;
using System.Runtime.InteropServices;
using Garrobex.Tunnel.Agent.Core;
using Garrobex.Tunnel.Core;

var openConnections = args.Contains("--open-connections");
var foreign = args.SkipWhile(a => a != "--pipe").Skip(1).FirstOrDefault();
var registry = Path.Combine(Environment.GetEnvironmentVariable("GARROBEX_SCM_DIR") ?? Path.GetTempPath(), "GarrobexTunnelAgent");
using var stop = new CancellationTokenSource();
var signals = new[] { PosixSignal.SIGINT, PosixSignal.SIGTERM }.Select(s => PosixSignalRegistration.Create(s, c => { c.Cancel = true; stop.Cancel(); })).ToArray();
NamedPipeServerStream Listen() => new(foreign ?? "GarrobexTunnel.Control.v1", PipeDirection.InOut, NamedPipeServerStream.MaxAllowedServerInstances, PipeTransmissionMode.Byte, PipeOptions.Asynchronous);
var pipe = Listen();
if (foreign == null) File.WriteAllText(registry, $"4 {Environment.ProcessId}");
Console.WriteLine($"Servico em execucao (pid {Environment.ProcessId}).");
try
{
    while (true)
    {
        await pipe.WaitForConnectionAsync(stop.Token);
        _ = Serve(pipe);
        pipe = Listen();
    }
}
catch (OperationCanceledException) { }
finally { if (foreign == null) File.WriteAllText(registry, "1 0"); }
Console.WriteLine("Servico parado.");

// Answers requests until the client closes the pipe, so a granted lease holds it open.
async Task Serve(NamedPipeServerStream client)
{
    await using (client)
        try
        {
            while (true)
            {
                var request = await WindowsControlProtocol.ReadAsync<ControlRequest>(client, stop.Token);
                var response = new ControlResponse(!(openConnections && request.Command == "update-lease"));
                Console.WriteLine($"{request.Command}: {response.Success}");
                await WindowsControlProtocol.WriteAsync(client, response, stop.Token);
            }
        }
        catch (Exception e) when (e is IOException or OperationCanceledException) { }
}
