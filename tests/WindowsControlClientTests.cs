using Garrobex.Tunnel.Agent.Core;

public class WindowsControlClientTests
{
    sealed class Service(string args = "") : Stub("Service", args, "Servico em execucao");

    [Fact]
    public async Task RequestGetsItsReplyAndTheLeaseIsGranted()
    {
        using var service = new Service();
        var client = new WindowsControlClient();
        Assert.True((await client.SendAsync(new ControlRequest("status"))).Success);
        using var lease = await client.AcquireUpdateLeaseAsync();
        Assert.True(lease.IsConnected);
    }

    [Fact]
    public async Task LeaseIsRefusedWhileConnectionsAreOpen()
    {
        // With this flag the stub reports open connections, so the lease must be refused.
        using var service = new Service("--open-connections");
        var refusal = await Assert.ThrowsAsync<IOException>(() => new WindowsControlClient().AcquireUpdateLeaseAsync());
        Assert.StartsWith("Atualizacao adiada.", refusal.Message);
    }

    [Fact]
    public async Task PipeServedByAnotherProcessIsRefused()
    {
        using var service = new Service();
        // The second stub also answers, on its own pipe name. The client must still refuse that
        // pipe.
        using var other = new Service("--pipe GarrobexTunnel.Outro");
        var refusal = await Assert.ThrowsAsync<IOException>(() => new WindowsControlClient("GarrobexTunnel.Outro").SendAsync(new ControlRequest("status")));
        Assert.StartsWith("O canal local nao pertence", refusal.Message);
    }

    [Fact]
    public void UpdateLeaseIsRequiredOnlyWhileTheServiceRuns()
    {
        // Deleting this file first makes the check start from a stopped service. Disposing the
        // stub must bring it back to false.
        File.Delete(Path.Combine(Environment.GetEnvironmentVariable("GARROBEX_SCM_DIR") ?? Path.GetTempPath(), "GarrobexTunnelAgent"));
        Assert.False(WindowsControlClient.RequiresUpdateLease());
        using (new Service()) Assert.True(WindowsControlClient.RequiresUpdateLease());
        Assert.False(WindowsControlClient.RequiresUpdateLease());
    }
}
