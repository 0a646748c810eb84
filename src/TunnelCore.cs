using System.Text.Json;
namespace Garrobex.Tunnel.Core;
/// <summary>
/// Each message is a 4-byte length (both ends share this machine), then that much JSON, so a reply can be
/// read while the pipe stays open.
/// </summary>
public static class WindowsControlProtocol
{
    public static async Task WriteAsync<T>(Stream stream,T value,CancellationToken token){var body=JsonSerializer.SerializeToUtf8Bytes(value);await stream.WriteAsync(BitConverter.GetBytes(body.Length),token);await stream.WriteAsync(body,token);await stream.FlushAsync(token);}
    public static async Task<T> ReadAsync<T>(Stream stream,CancellationToken token){var size=new byte[4];await stream.ReadExactlyAsync(size,token);var body=new byte[BitConverter.ToInt32(size)];await stream.ReadExactlyAsync(body,token);return JsonSerializer.Deserialize<T>(body)!;}
}
public sealed record ControlResponse(bool Success);
public sealed class AgentConfig;
public sealed class TunnelAgentStatus;
