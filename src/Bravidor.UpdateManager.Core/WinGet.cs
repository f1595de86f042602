/*
 * Builds WinGet command lines and turns WinGet's text output and exit codes into typed package
 * data, rejecting anything it cannot read unambiguously. ParseDiscovery turns discovery output
 * into PackageUpdate rows and checks each one with Validate. UpgradeArgs validates a package again
 * before building its upgrade command. Classify maps the finished process result to an
 * UpdateStatus and a message. Both parsers strip ANSI escapes, find an English header followed by
 * a dashed rule, and slice rows at the header's column offsets, throwing InvalidDataException on
 * any unexpected layout.
 */
using System.Collections;
using System.Diagnostics.CodeAnalysis;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.IO;
namespace Bravidor.UpdateManager.Core;
public interface ICommandRunner { Task<ProcessResult> RunAsync(IReadOnlyList<string> args, bool mutating, CancellationToken cancellationToken); }
public interface IDeviceBackend { Task<IReadOnlyList<DeviceCandidate>> ScanAsync(bool acceptAgreements, CancellationToken token); Task<DeviceAttempt> UpgradeAsync(DeviceCandidate candidate); }
public interface IDeviceTaskRegistration { Task<string?> ReadOwnedAsync(); Task RegisterAsync(string? previousDefinition = null); Task RemoveOwnedAsync(); }
public static partial class WinGet {
  /// <summary>
  /// Ids must start with a letter or digit and be 1 to 200 characters of letters, digits, dot,
  /// underscore, plus or hyphen, so an id can never begin with a hyphen.
  /// </summary>
  [GeneratedRegex(@"^[A-Za-z0-9][A-Za-z0-9._+-]{0,199}$", RegexOptions.CultureInvariant)] private static partial Regex IdPattern();
  [GeneratedRegex(@"^\S{1,100}$", RegexOptions.CultureInvariant)] private static partial Regex VersionPattern();
  /// <summary>
  /// Matches ANSI escape sequences so colour and cursor codes are removed before column offsets are
  /// measured.
  /// </summary>
  [GeneratedRegex("\\x1B\\[[0-?]*[ -/]*[@-~]")] private static partial Regex AnsiPattern();
  /// <summary>
  /// An ellipsis marks a truncated table cell, so ids or versions containing one are refused. A
  /// version starting with a hyphen is refused so it cannot be read as an option after --version.
  /// </summary>
  public static void Validate(PackageUpdate package) { if (!IdPattern().IsMatch(package.Id) || package.Id.Contains("...") || package.Source != "winget" || !VersionPattern().IsMatch(package.Available) || package.Available.StartsWith('-') || package.Available.Contains('…') || package.Available.Contains("...")) throw new InvalidDataException("Ambiguous package identity or version; rescan before updating."); }
  /// <summary>
  /// The BOM and surrounding whitespace are removed before parsing, and Arg is compared without a
  /// trailing slash. A missing property makes GetProperty throw.
  /// </summary>
  public static void ValidateSource(string json) { using var doc = JsonDocument.Parse(json.Trim().TrimStart('\uFEFF')); var s=doc.RootElement; if(s.GetProperty("Name").GetString()!="winget"||s.GetProperty("Arg").GetString()?.TrimEnd('/')!="https://cdn.winget.microsoft.com/cache"||s.GetProperty("Type").GetString()!="Microsoft.PreIndexed.Package"||s.GetProperty("Identifier").GetString()!="Microsoft.Winget.Source_8wekyb3d8bbwe") throw new InvalidDataException("The source named winget is not the standard Microsoft community source. No packages will be updated."); }
  /// <summary>
  /// For example, acceptAgreements and userScopeOnly both true give list --upgrade-available
  /// --scope user --source winget --disable-interactivity --accept-source-agreements.
  /// </summary>
  public static string[] DiscoveryArgs(bool acceptAgreements, bool userScopeOnly = false) { var a = new List<string>(); a.AddRange(userScopeOnly ? new[]{"list","--upgrade-available","--scope","user"} : new[]{"upgrade"}); a.Add("--source"); a.Add("winget"); a.Add("--disable-interactivity"); a.AddRange(acceptAgreements ? new[]{"--accept-source-agreements"} : Array.Empty<string>()); return a.ToArray(); }
  /// <summary>
  /// Validate runs first, so an unsafe package throws before any argument exists. --exact with
  /// --version ties the command to the scanned id and version.
  /// </summary>
  public static string[] UpgradeArgs(PackageUpdate package, RunOptions options) { Validate(package); var a = new List<string>(); a.Add("upgrade"); a.Add("--id"); a.Add(package.Id); a.Add("--exact"); a.Add("--source"); a.Add("winget"); a.Add("--version"); a.Add(package.Available); a.Add("--disable-interactivity"); a.AddRange(options.Silent ? new[]{"--silent"} : new[]{"--interactive"}); a.AddRange(options.AcceptAgreements ? new[]{"--accept-source-agreements","--accept-package-agreements"} : Array.Empty<string>()); a.AddRange(options.UserScopeOnly ? new[]{"--scope","user"} : Array.Empty<string>()); return a.ToArray(); }
  public static HashSet<string> ParsePins(string output) {
    // Only the exact no-pins message yields an empty set.
    var lines=AnsiPattern().Replace(output,"").Replace("\r","").Split('\n'); if(string.Join("\n",lines).Trim()=="There are no pins configured.") return new(StringComparer.OrdinalIgnoreCase);
    // Column starts are the header word offsets, so the Id cell spans starts[1] to starts[2] and
    // the Source cell spans starts[3] to starts[4].
    int header=Array.FindIndex(lines,l=>Regex.IsMatch(l,@"^Name\s+Id\s+Version\s+Source\s+")); if(header<0||header+1>=lines.Length||!Regex.IsMatch(lines[header+1],@"^-{10,}\s*$")) throw new InvalidDataException("WinGet pins could not be read safely. No packages will be updated."); var starts=Regex.Matches(lines[header],@"\S+").Select(m=>m.Index).ToArray(); var set=new HashSet<string>(StringComparer.OrdinalIgnoreCase);
    // Every non-blank row must reach past the fifth column start and carry a valid winget id. Any
    // other row aborts the whole read rather than skipping the pin.
    foreach(var row in lines.Skip(header+2).Where(r=>!string.IsNullOrWhiteSpace(r))){ if(row.Length<=starts[4])throw new InvalidDataException("Incomplete pin row. No packages will be updated."); var id=row[starts[1]..starts[2]].Trim();var src=row[starts[3]..starts[4]].Trim(); if(!IdPattern().IsMatch(id)||id.Contains("...")||src!="winget")throw new InvalidDataException("An installed-package pin or ambiguous pin needs manual review. This preview will not update packages while that pin cannot be mapped safely.");set.Add(id); }
    return set;
  }
  public static IReadOnlyList<PackageUpdate> ParseDiscovery(string output, bool userScopeOnly=false) {
    var lines=AnsiPattern().Replace(output,"").Replace("\r","").Split('\n');
    // Only these exact whole-output messages mean no updates. Any other text must contain a table.
    if(string.Join("\n",lines).Trim()is"No applicable upgrade found."or"No installed package found matching input criteria.")return Array.Empty<PackageUpdate>();
    // In user scope, exactly two lines (the no-package message plus a pinned-package count) also
    // mean there is nothing to update.
    if(userScopeOnly){var text=lines.Where(line=>!string.IsNullOrWhiteSpace(line)).Select(line=>line.Trim()).ToArray();if(text.Length==2&&text[0]=="No installed package found matching input criteria."&&Regex.IsMatch(text[1],@"^[1-9]\d* package\(s\) have pins that prevent upgrade\. Use the 'winget pin' command to view and edit pins\. Using the '--include-pinned' argument may show more results\.$"))return Array.Empty<PackageUpdate>();}
    int header=Array.FindIndex(lines,line=>Regex.IsMatch(line,@"^Name\s+Id\s+Version\s+Available(?:\s+Source)?\s*$"));
    if(header<0)throw new InvalidDataException("WinGet returned an unsupported or localized layout. No packages will be updated. Use English WinGet output for this preview.");
    if(header+1>=lines.Length||!Regex.IsMatch(lines[header+1],@"^-{10,}\s*$"))throw new InvalidDataException("Incomplete WinGet table. Please rescan.");
    // For example, header words at offsets 0, 20, 45, 60 and 72 make Cell(1) row[20..45] trimmed
    // and Cell(4) row[72..] trimmed.
    var starts=Regex.Matches(lines[header],@"\S+").Select(m=>m.Index).ToArray();var result=new List<PackageUpdate>();var ids=new HashSet<string>(StringComparer.OrdinalIgnoreCase);
    for(int i=header+2;i<lines.Length;i++){var row=lines[i];
      // A blank line or the upgrade count summary ends the table, and later lines are ignored.
      if(string.IsNullOrWhiteSpace(row)||Regex.IsMatch(row,@"^\d+ upgrades? available\.?$"))break;
      string Cell(int c)=> (c==starts.Length-1 ? row[starts[c]..] : row[starts[c]..starts[c+1]]).Trim();
      // Each row must extend past the last column start so that the last cell is present and
      // slicing stays in range.
      if(row.Length<=starts[^1])throw new InvalidDataException("Incomplete package row. No packages will be updated.");
      // With four columns the source defaults to winget. Validate still rejects any row whose
      // source cell is not winget.
      var p=new PackageUpdate(Cell(1),Cell(0),Cell(2),Cell(3),starts.Length==5?Cell(4):"winget"); Validate(p);
      // ids.Add returns false for an id seen before, compared case-insensitively, so a duplicate
      // aborts the whole parse.
      if (p.Installed is "Unknown" or "<unknown>" || string.IsNullOrWhiteSpace(p.Name) || p.Installed.Contains('…') || p.Installed.Contains("...") || !ids.Add(p.Id))throw new InvalidDataException("Unknown, truncated or duplicate package row. No packages will be updated.");
      result.Add(p);}
    return result;}
  public static PackageResult Classify(PackageUpdate package, ProcessResult result){
    // The unchecked cast keeps the 32-bit pattern, so an exit code of -1 becomes 0xFFFFFFFF and
    // can be compared with the hex literals.
    uint code=unchecked((uint)result.ExitCode);
    // A timeout always gives NeedsReview whatever the code. Unlisted codes such as 0xFFFFFFFF fall
    // to Failed.
    var status=result.TimedOut?UpdateStatus.NeedsReview:code switch{
      0=>UpdateStatus.Updated,
      0x8A15002Bu=>UpdateStatus.AlreadyCurrent,
      0x80070005u or 0x8A150019u=>UpdateStatus.NeedsAdmin,
      3010u or 0x8A150109u or 0x8A15010Au=>UpdateStatus.RestartRequired,
      1641u or 0x8A150005u or 0x8A15010Bu=>UpdateStatus.NeedsReview,
      _=>UpdateStatus.Failed};
    var message=status switch{UpdateStatus.Updated=>"WinGet reported success.",UpdateStatus.AlreadyCurrent=>"WinGet reports no applicable update; rescan to confirm.",UpdateStatus.NeedsAdmin=>"Administrator approval is required. Reopen as administrator, then rescan and retry.",UpdateStatus.RestartRequired=>"A restart is required. Save your work and restart Windows when ready.",UpdateStatus.NeedsReview=>"Outcome is uncertain or installer activity needs review. Queue stopped; do not retry while an installer may still be running.",_=>$"Update failed (0x{code:X8}). Review the local log, then rescan before retrying."};
    // The signed exit code is kept as returned, and stdout and stderr are joined with a newline.
    return new(package,status,result.ExitCode,message,result.Output+"\n"+result.Error);}
}
