/*
 * Answers command requests with fixed results instead of running anything: a source query gets one
 * JSON source entry, a pin query gets a no-pins message, any mutating call gets a preview notice,
 * and every other call gets an upgrade table of two example packages.
 */
using Bravidor.UpdateManager.Core;
namespace Bravidor.UpdateManager.App;

public sealed class DemoRunner : ICommandRunner
{
    /// <summary>
    /// The branch is chosen from args[0] alone, so args must hold at least one item; all results
    /// report exit code 0.
    /// </summary>
    public Task<ProcessResult> RunAsync(IReadOnlyList<string> args, bool mutating, CancellationToken token) => Task.FromResult(
        args[0] == "source" ? new ProcessResult(0, "{\"Name\":\"winget\",\"Arg\":\"https://cdn.winget.microsoft.com/cache\",\"Type\":\"Microsoft.PreIndexed.Package\",\"Identifier\":\"Microsoft.Winget.Source_8wekyb3d8bbwe\"}", "", false)
        : args[0] == "pin" ? new ProcessResult(0, "There are no pins configured.", "", false)
        : mutating ? new ProcessResult(0, "Preview simulation only. No installer was launched.", "", false)
        : new ProcessResult(0, $"{"Name",-30}{"Id",-35}{"Version",-18}{"Available",-18}Source" + "\n" + new string('-',108) + "\n" + FormatRow("Example Browser","Example.Browser","1.0.0","1.1.0") + "\n" + FormatRow("Example Editor","Example.Editor","2.4.0","2.5.0") + "\n2 upgrades available.\n", "", false));
    /// <summary>
    /// Pads each cell to the header widths of 30, 35, 18 and 18 characters so rows line up; longer
    /// values are not cut.
    /// </summary>
    internal static string FormatRow(string n,string id,string old,string next)=>$"{n,-30}{id,-35}{old,-18}{next,-18}winget";
}
