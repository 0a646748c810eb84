/*
 * Talks to a local Windows service over a named pipe and checks, before sending anything, that the
 * process serving the pipe is the one the service control manager reports for the installed
 * service. SendAsync sends one request and reads one response, while AcquireUpdateLeaseAsync sends
 * an "update-lease" request and hands back the still-open pipe. RequiresUpdateLease and
 * ServiceProcessId both query the service's status, and ServiceProcessId supplies the process id
 * that both pipe methods compare against.
 */
using System.IO.Pipes;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Security.Principal;
using Garrobex.Tunnel.Core;
namespace Garrobex.Tunnel.Agent.Core;
[SupportedOSPlatform("windows")]
public sealed class WindowsControlClient(string pipeName = "GarrobexTunnel.Control.v1")
{
    /// <summary>
    /// Gives the process id of the server end of the connected pipe, which is what the ownership
    /// check compares.
    /// </summary>
    [DllImport("kernel32.dll",SetLastError=true)] private static extern bool GetNamedPipeServerProcessId(Microsoft.Win32.SafeHandles.SafePipeHandle pipe,out uint processId);
    public async Task<ControlResponse> SendAsync(ControlRequest request,CancellationToken token=default)
    {
        // The 15-second limit covers connecting, writing and reading together, and the caller's
        // token can still cancel earlier.
        using var deadline=CancellationTokenSource.CreateLinkedTokenSource(token);
        deadline.CancelAfter(TimeSpan.FromSeconds(15));
        using var pipe=new NamedPipeClientStream(".",pipeName,PipeDirection.InOut,PipeOptions.Asynchronous,TokenImpersonationLevel.Impersonation);
        // The 3000 ms connect timeout and the overall deadline apply together, so whichever ends
        // first stops the connect.
        await pipe.ConnectAsync(3000,deadline.Token);
        // ServiceProcessId returns 0 on any lookup failure, so rejecting a zero pid keeps a
        // missing service from matching a failed pid query.
        if(!GetNamedPipeServerProcessId(pipe.SafePipeHandle,out var serverPid)||serverPid==0||serverPid!=ServiceProcessId())
            throw new IOException("O canal local nao pertence ao servico instalado. Conexao recusada.");
        await WindowsControlProtocol.WriteAsync(pipe,request,deadline.Token); return await WindowsControlProtocol.ReadAsync<ControlResponse>(pipe,deadline.Token);
    }
    /// <summary>
    /// On success the caller owns the returned open stream and must dispose it.
    /// </summary>
    public async Task<NamedPipeClientStream> AcquireUpdateLeaseAsync(CancellationToken token=default)
    {
        var pipe=new NamedPipeClientStream(".",pipeName,PipeDirection.InOut,PipeOptions.Asynchronous,TokenImpersonationLevel.Impersonation);
        // The catch disposes the pipe on every failure, including a refused lease, so a stream is
        // only returned after the service answers Success.
        try
        {
            // The 10-second limit covers the connect, the request and the reply.
            using var deadline=CancellationTokenSource.CreateLinkedTokenSource(token);deadline.CancelAfter(TimeSpan.FromSeconds(10));
            await pipe.ConnectAsync(3000,deadline.Token);
            if(!GetNamedPipeServerProcessId(pipe.SafePipeHandle,out var serverPid)||serverPid==0||serverPid!=ServiceProcessId())throw new IOException("Canal do servico nao confirmado.");
            await WindowsControlProtocol.WriteAsync(pipe,new ControlRequest("update-lease"),deadline.Token);
            if(!(await WindowsControlProtocol.ReadAsync<ControlResponse>(pipe,deadline.Token)).Success)throw new IOException("Atualizacao adiada. Aguarde o fim das conexoes. Para migrar uma versao antiga sem suporte a update seguro, pare o servico numa janela de manutencao e execute o Setup novamente.");
            return pipe;
        }catch{pipe.Dispose();throw;}
    }
    [DllImport("advapi32.dll",SetLastError=true,CharSet=CharSet.Unicode)] private static extern nint OpenSCManager(string? machine,string? database,uint access);
    [DllImport("advapi32.dll",SetLastError=true,CharSet=CharSet.Unicode)] private static extern nint OpenService(nint manager,string name,uint access);
    [DllImport("advapi32.dll",SetLastError=true)] private static extern bool QueryServiceStatusEx(nint service,int level,out ServiceStatus status,int size,out int needed);
    [DllImport("advapi32.dll")] private static extern bool CloseServiceHandle(nint handle);
    /// <summary>
    /// Sequential layout of nine uint fields, filled by QueryServiceStatusEx at info level 0; only
    /// State and ProcessId are read.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)] private struct ServiceStatus{public uint Type,State,Accepted,Exit,SpecificExit,CheckPoint,WaitHint,ProcessId,Flags;}
    /// <summary>
    /// Throws if the manager cannot be opened. If the service cannot be opened, error 1060 gives
    /// false and any other error throws. Otherwise the result is true unless State is 1. The nested
    /// finally blocks close both handles.
    /// </summary>
    public static bool RequiresUpdateLease(){var manager=OpenSCManager(null,null,1);if(manager==nint.Zero)throw new IOException("Nao foi possivel verificar o servico.");try{var service=OpenService(manager,"GarrobexTunnelAgent",0x0004);if(service==nint.Zero)return Marshal.GetLastWin32Error()!=1060?throw new IOException("Estado do servico nao confirmado."):false;try{if(!QueryServiceStatusEx(service,0,out var status,Marshal.SizeOf<ServiceStatus>(),out _))throw new IOException("Estado do servico nao confirmado.");return status.State!=1;}finally{CloseServiceHandle(service);}}finally{CloseServiceHandle(manager);}}
    /// <summary>
    /// Unlike RequiresUpdateLease it never throws for service lookup failures and reports every one
    /// of them as 0.
    /// </summary>
    public static uint ServiceProcessId(){var manager=OpenSCManager(null,null,1);if(manager==nint.Zero)return 0;try{var service=OpenService(manager,"GarrobexTunnelAgent",0x0004);if(service==nint.Zero)return 0;try{return QueryServiceStatusEx(service,0,out var status,Marshal.SizeOf<ServiceStatus>(),out _)?status.ProcessId:0;}finally{CloseServiceHandle(service);}}finally{CloseServiceHandle(manager);}}
}
/// <summary>
/// Only Command is required. Unset ports default to 15432 locally and 5432 remotely.
/// </summary>
public sealed record ControlRequest(string Command,string? Mode=null,string? Target=null,int LocalPort=15432,int RemotePort=5432,Guid? Id=null,bool Allow=false,AgentConfig? Import=null,string? Certificate=null,string? Alias=null,string? OneUrl=null,int? TunnelDeviceId=null,int? ChallengeId=null,string? Nonce=null);
public sealed class TunnelAgentStatusChangedEventArgs(TunnelAgentStatus status):EventArgs{public TunnelAgentStatus Status{get;}=status;}
public sealed record PendingApproval(Guid Id,string Kind,string PeerCode,string LocalCode,string LocalFingerprint,string PeerFingerprint,DateTimeOffset Expires);
