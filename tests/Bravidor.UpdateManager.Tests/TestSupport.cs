/*
 * Supplies the fixtures and test doubles: StorageTest gives each test instance its own temporary
 * Storage root, deletes it on Dispose, and builds WinGet-shaped tables and PackageUpdate values.
 * FakeWinGet answers commands by matching their arguments and records every call, FakeDevice
 * returns fixed candidates and counts scans, and FakeTasks keeps one task definition in memory.
 */
using Bravidor.UpdateManager.Core;

namespace Bravidor.UpdateManager.Tests;

/// <summary>A temporary Storage root per test.</summary>
public abstract class StorageTest : IDisposable
{
    /// <summary>
    /// A new Guid per instance keeps tests from sharing a directory, since xUnit creates a fresh
    /// class instance for each test.
    /// </summary>
    protected readonly Storage Storage = new(Path.Combine(Path.GetTempPath(), "bum-tests-" + Guid.NewGuid().ToString("N")));
    protected string SettingsFile => Path.Combine(Storage.Root, "settings.json");
    /// <summary>
    /// The recursive delete removes everything a test wrote under the root.
    /// </summary>
    public void Dispose() => Directory.Delete(Storage.Root, true);

    /// <summary>A five-column WinGet upgrade table.</summary>
    protected static string Table(params (string Id, string Installed, string Available)[] rows) =>
        $"{"Name",-20}{"Id",-20}{"Version",-12}{"Available",-12}Source\n{new string('-', 70)}\n"
        + string.Concat(rows.Select(r => $"{r.Id + " app",-20}{r.Id,-20}{r.Installed,-12}{r.Available,-12}winget\n"))
        + $"{rows.Length} upgrades available.\n";

    /// <summary>
    /// Available defaults to 1.1, which is how a table offering 1.2 makes a requested package
    /// stale.
    /// </summary>
    protected static PackageUpdate Package(string id, string installed = "1.0", string available = "1.1") => new(id, id + " app", installed, available);
}

/// <summary>Answers winget's source export, pin list, discovery and upgrade calls from the test's data and records them.</summary>
public sealed class FakeWinGet : ICommandRunner
{
    public string Source = """{"Name":"winget","Arg":"https://cdn.winget.microsoft.com/cache","Type":"Microsoft.PreIndexed.Package","Identifier":"Microsoft.Winget.Source_8wekyb3d8bbwe"}""";
    public string Pins = "There are no pins configured.";
    public string Discovery = "No applicable upgrade found.";
    public readonly Dictionary<string, int> ExitCodes = new();
    public readonly List<string[]> Calls = [];
    public Action<string>? OnUpgrade;
    /// <summary>
    /// The list pattern keeps calls starting with upgrade and --id, so c[2] in UpgradedIds is the
    /// package id.
    /// </summary>
    public List<string[]> Upgrades => Calls.Where(c => c is ["upgrade", "--id", ..]).ToList();
    public List<string> UpgradedIds => Upgrades.Select(c => c[2]).ToList();

    public Task<ProcessResult> RunAsync(IReadOnlyList<string> args, bool mutating, CancellationToken token)
    {
        // The arguments are copied into a new array, so later changes to the caller's list leave
        // the record as it was.
        Calls.Add([.. args]);
        // Anything unmatched, the discovery listing included, gets the Discovery text with exit
        // code 0.
        ProcessResult result = args switch
        {
            ["source", "export", ..] => new(0, Source),
            ["pin", "list", ..] => new(0, Pins),
            ["upgrade", "--id", var id, ..] => Upgrade(id, mutating),
            _ => new(0, Discovery),
        };
        return Task.FromResult(result);
    }

    ProcessResult Upgrade(string id, bool mutating)
    {
        // Fails the test if an upgrade is issued without the mutating flag.
        Assert.True(mutating);
        OnUpgrade?.Invoke(id);
        // Ids without an entry get exit code 0, the default for int.
        return new(ExitCodes.GetValueOrDefault(id), "upgraded " + id);
    }
}

public sealed class FakeDevice(params DeviceCandidate[] found) : IDeviceBackend
{
    public readonly List<string> Upgraded = [];
    public int Scans;
    public Task<IReadOnlyList<DeviceCandidate>> ScanAsync(bool acceptAgreements, CancellationToken token) { Scans++; return Task.FromResult<IReadOnlyList<DeviceCandidate>>(found); }
    public Task<DeviceAttempt> UpgradeAsync(DeviceCandidate candidate) { Upgraded.Add(candidate.Package.Id); return Task.FromResult(new DeviceAttempt("Ok")); }
}

/// <summary>An in-memory device task; a registration of a new definition fails while Fail is set.</summary>
public sealed class FakeTasks : IDeviceTaskRegistration
{
    public string? Definition;
    public bool Fail;
    public Task<string?> ReadOwnedAsync() => Task.FromResult(Definition);
    public Task RegisterAsync(string? previousDefinition = null)
    {
        // Only a fresh registration fails; passing a previous definition restores it even while
        // Fail is set, so rollback paths can succeed.
        if (Fail && previousDefinition is null) throw new InvalidOperationException("Registration failed.");
        Definition = previousDefinition ?? "boot task";
        return Task.CompletedTask;
    }
    public Task RemoveOwnedAsync() { Definition = null; return Task.CompletedTask; }
}
