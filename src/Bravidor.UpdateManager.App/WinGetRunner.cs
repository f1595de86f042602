using System.Diagnostics;
using System.Text;
using Bravidor.UpdateManager.Core;
namespace Bravidor.UpdateManager.App;

/// <summary>
/// Runs winget, and through RunProcessAsync the DeviceHost and schtasks.exe, with no window and no
/// shell.
/// </summary>
public sealed class WinGetRunner : ICommandRunner
{
    /// <summary>
    /// Mutating calls get 30 minutes, reads 2 minutes, as for the DeviceHost.
    /// </summary>
    public Task<ProcessResult> RunAsync(IReadOnlyList<string> args, bool mutating, CancellationToken token) =>
        RunProcessAsync("winget", args, mutating ? TimeSpan.FromMinutes(30) : TimeSpan.FromMinutes(2), mutating, token);

    /// <summary>
    /// A process past its time limit gives TimedOut, and the token throws OperationCanceledException.
    /// Either way a read is ended with its children, while a mutating process (an installer or a
    /// task change) is never killed and is left to finish.
    /// </summary>
    public static async Task<ProcessResult> RunProcessAsync(string file, IReadOnlyList<string> args, TimeSpan timeout, bool mutating, CancellationToken token = default, string? input = null)
    {
        var start = new ProcessStartInfo(file)
        {
            UseShellExecute = false, CreateNoWindow = true, RedirectStandardInput = input is not null,
            RedirectStandardOutput = true, RedirectStandardError = true,
            StandardOutputEncoding = Encoding.UTF8, StandardErrorEncoding = Encoding.UTF8
        };
        foreach (var arg in args) start.ArgumentList.Add(arg);
        using var process = Process.Start(start) ?? throw new InvalidOperationException("Could not start " + file + ".");
        var output = process.StandardOutput.ReadToEndAsync();
        var error = process.StandardError.ReadToEndAsync();
        if (input is not null)
        {
            await process.StandardInput.WriteAsync(input);
            process.StandardInput.Close();
        }
        using var limit = CancellationTokenSource.CreateLinkedTokenSource(token);
        limit.CancelAfter(timeout);
        try { await process.WaitForExitAsync(limit.Token); }
        catch (OperationCanceledException)
        {
            if (!mutating) process.Kill(entireProcessTree: true);
            token.ThrowIfCancellationRequested();
            return new(-1, "", $"{Path.GetFileName(file)} did not finish within {timeout}." + (mutating ? " It may still be running." : " It was ended."), true);
        }
        return new(process.ExitCode, await output, await error);
    }
}
