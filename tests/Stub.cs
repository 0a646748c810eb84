using System.Diagnostics;

/// <summary>Runs a stand-in from the test folder until disposed; Line is the line that said it was ready.</summary>
public class Stub : IDisposable
{
    readonly Process _process;
    public readonly string Line;

    public Stub(string program, string args, string ready)
    {
        _process = Process.Start(new ProcessStartInfo("dotnet", $"{Path.Combine(AppContext.BaseDirectory, program)}.dll {args}") { RedirectStandardOutput = true })!;
        do Line = _process.StandardOutput.ReadLine() ?? throw new InvalidOperationException($"{program} terminou sem ficar pronto.");
        while (!Line.Contains(ready));
        _ = _process.StandardOutput.BaseStream.CopyToAsync(Stream.Null);
    }

    // SIGTERM, so that the stand-in stops as it would when its service is stopped.
    public void Dispose() { Process.Start("kill", $"{_process.Id}").WaitForExit(); _process.WaitForExit(); }
}
