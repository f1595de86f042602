/*
 * Lists and applies machine-wide updates by running the device host executable from the
 * DeviceRuntime folder beside the app. Each operation goes through Invoke, which first checks the
 * install path, the runtime folder, a hash manifest and the host's signature. It then starts the
 * host with an action flag and returns its output, which the callers parse as JSON.
 */
using System.IO; using System.Text.Json; using System.Linq;
using Bravidor.UpdateManager.Core; using Bravidor.UpdateManager.Security;
namespace Bravidor.UpdateManager.App;

public sealed class WindowsDeviceBackend : IDeviceBackend
{
    public static string RuntimeRoot => Path.Combine(AppContext.BaseDirectory, "DeviceRuntime");
    public static void ValidateRuntime()
    {
        DeviceSecurity.ValidateInstall(Environment.ProcessPath); DeviceSecurity.ValidatePath(RuntimeRoot, true, false);
        string manifestPath = Path.Combine(RuntimeRoot, "runtime-hashes.json"); DeviceSecurity.ValidatePath(manifestPath, false, false);
        // The manifest maps file names to expected hashes; a JSON null deserializes to null and is
        // reported as a missing manifest.
        Dictionary<string,string> hashes = JsonSerializer.Deserialize<Dictionary<string,string>>(File.ReadAllText(manifestPath)) ?? throw new InvalidDataException("Device runtime manifest missing.");
        string[] names = ["Bravidor.UpdateManager.DeviceHost.exe","Microsoft.Management.Deployment.dll","Microsoft.Management.Deployment.winmd","WindowsPackageManager.dll","winrtact.dll"];
        // Because dictionary keys are unique, matching the count and every name means the manifest
        // lists exactly these five files.
        if (hashes.Count != names.Length || names.Any(n=>!hashes.ContainsKey(n))) throw new InvalidDataException("Unexpected device runtime manifest.");
        foreach (string n in names) DeviceSecurity.VerifyHash(Path.Combine(RuntimeRoot,n),hashes[n]);
        // Only the host executable, names[0], also gets a publisher signature check.
        DeviceSecurity.VerifySignature(Path.Combine(RuntimeRoot,names[0]),"Example Publisher Inc.");
    }
    static async Task<ProcessResult> Invoke(string action,bool consent,bool mutating,CancellationToken token,string? input=null)
    {
        ValidateRuntime(); string host=Path.Combine(RuntimeRoot,"Bravidor.UpdateManager.DeviceHost.exe");
        // Mutating calls get a 30-minute limit and read-only calls 2 minutes; --accept-agreements
        // is appended only when consent is true.
        return await WinGetRunner.RunProcessAsync(host,consent?[action,"--accept-agreements"]:[action],mutating?TimeSpan.FromMinutes(30):TimeSpan.FromMinutes(2),mutating,token,input);
    }
    /// <summary>
    /// A nonzero exit or a timeout aborts the scan. Output is trimmed of whitespace and a leading
    /// byte-order mark before parsing, and each candidate is validated before the list is returned.
    /// </summary>
    public async Task<IReadOnlyList<DeviceCandidate>> ScanAsync(bool acceptAgreements,CancellationToken token) { var r=await Invoke("--scan",acceptAgreements,false,token); if(r.ExitCode!=0||r.TimedOut)throw new InvalidOperationException("Machine inventory could not be verified. "+r.Error); var items=JsonSerializer.Deserialize<List<DeviceCandidate>>(r.Output.Trim().TrimStart('\uFEFF'))??throw new InvalidDataException("Missing machine inventory."); foreach(var item in items)DeviceUpdates.ValidateCandidate(item); return items; }
    /// <summary>
    /// Agreements are always accepted and cancellation is not possible. A timeout returns an
    /// Uncertain attempt carrying the error text instead of throwing, while a nonzero exit throws.
    /// </summary>
    public async Task<DeviceAttempt> UpgradeAsync(DeviceCandidate candidate) { if(!DeviceSecurity.IsSystem)throw new InvalidOperationException("Only the reviewed SYSTEM task can run device updates."); var r=await Invoke("--upgrade",true,true,CancellationToken.None,JsonSerializer.Serialize(candidate)); if(r.TimedOut)return new("Uncertain",0,0,false,true,r.Error); if(r.ExitCode!=0)throw new InvalidOperationException("Device process outcome needs review. "+r.Error); return JsonSerializer.Deserialize<DeviceAttempt>(r.Output.Trim().TrimStart('\uFEFF'))??throw new InvalidDataException("Missing device process result."); }
}
