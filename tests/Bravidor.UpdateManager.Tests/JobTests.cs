using Bravidor.UpdateManager.App;
using Bravidor.UpdateManager.Core;

namespace Bravidor.UpdateManager.Tests;

/// <summary>One test a job, through the classes as the program joins them.</summary>
public sealed class JobTests : StorageTest
{
    static readonly RunOptions Selected = new(true, true, false);
    /// <summary>
    /// Only the enabled flag and the excluded IDs change between tests; the other policy fields
    /// stay fixed.
    /// </summary>
    static DevicePolicy DevicePolicy(bool enabled = true, params string[] excluded) => new(1, enabled, true, true, [.. excluded], "S-1-5-21-1000", DateTimeOffset.Now, true);
    /// <summary>
    /// The ID is also used as the name, and the DeviceUpdates catalog values are filled in, so
    /// candidates differ only by ID.
    /// </summary>
    static DeviceCandidate Candidate(string id) =>
        new(new(id, id, "1.0", "2.0"), "machine", DeviceUpdates.CatalogId, DeviceUpdates.CatalogArgument, DeviceUpdates.CatalogType, true);

    [Fact]
    public async Task CheckForUpdatesListsThePackagesThatAreNotPinned()
    {
        // The pin table is fixed-width: "Pinned app" plus six spaces fills the 16-character Name
        // column and "Example.Pinned" plus four spaces fills the 18-character Id column, so the
        // parser finds the pinned ID in the same column as the header's "Id".
        var winget = new FakeWinGet
        {
            Discovery = Table(("Example.A", "1.0", "1.1"), ("Example.Pinned", "2.0", "3.0")),
            Pins = $"{"Name",-16}{"Id",-18}{"Version",-10}{"Source",-10}Pin type\n{new string('-', 60)}\nPinned app      Example.Pinned    2.0       winget    Pinning\n",
        };
        var found = await new UpdateEngine(winget, Storage).ScanAsync(true);
        // The pinned package is left out even though discovery reports a newer version for it.
        Assert.Equal([Package("Example.A")], found);
    }

    [Fact]
    public async Task UpdateSelectedThenRetryFailed()
    {
        var winget = new FakeWinGet { Discovery = Table(("Example.A", "1.0", "1.1"), ("Example.B", "1.0", "1.1")) };
        winget.ExitCodes["Example.B"] = 1;
        var engine = new UpdateEngine(winget, Storage);
        var report = await engine.RunAsync(await engine.ScanAsync(true), Selected);
        Assert.Equal([UpdateStatus.Updated, UpdateStatus.Failed], report.Results.Select(r => r.Status));
        // The first eight arguments pin the exact ID, the winget source and the version found by
        // the scan.
        Assert.Equal(["upgrade", "--id", "Example.A", "--exact", "--source", "winget", "--version", "1.1"], winget.Upgrades[0][..8]);
        // Exit code 1 is shown as eight hex digits, 0x00000001.
        Assert.Contains("  Example.B: Failed — Update failed (0x00000001). Review the local log, then rescan before retrying.", Storage.RecentActivity());

        winget.ExitCodes.Clear();
        // The retry passes only the failed packages from the report, so winget sees A once and B
        // twice overall.
        var retry = await engine.RunAsync(report.Results.Where(r => r.Status == UpdateStatus.Failed).Select(r => r.Package), Selected);
        Assert.Equal(UpdateStatus.Updated, Assert.Single(retry.Results).Status);
        Assert.Equal(["Example.A", "Example.B", "Example.B"], winget.UpgradedIds);
    }

    [Fact]
    public async Task AutoUpdateNeedsPermissionThenRunsUserScopeWithoutExclusions()
    {
        var winget = new FakeWinGet { Discovery = Table(("Example.A", "1.0", "1.1"), ("Example.Skipped", "1.0", "1.1")) };
        var engine = new UpdateEngine(winget, Storage);
        // Without saved permission the automatic run throws before winget is called at all.
        await Assert.ThrowsAsync<InvalidOperationException>(() => engine.RunAutomaticAsync());
        Assert.Empty(winget.Calls);

        // The exclusion is in lower case while discovery says "Example.Skipped", so matching
        // ignores case; excluded packages still count toward AvailableUpdates, which stays 2.
        Storage.SaveSettings(new AppSettings(AcceptAgreements: true, AutomaticUpdatesEnabled: true, RememberSelection: true, ExcludedPackageIds: ["example.skipped"]));
        var report = await engine.RunAutomaticAsync();
        Assert.Equal(2, report.AvailableUpdates);
        Assert.Equal(["Example.A"], winget.UpgradedIds);
        Assert.Equal(["--scope", "user"], winget.Upgrades[0][^2..]);
        // The scan is limited to user scope as well, not just the upgrade.
        Assert.Contains(winget.Calls, c => c is ["list", "--upgrade-available", "--scope", "user", ..]);
    }

    [Fact]
    public async Task RunSavedPolicyInstallsOnlyTheSelectedAppsOrOnlyScans()
    {
        var winget = new FakeWinGet { Discovery = Table(("Example.A", "1.0", "1.1"), ("Example.B", "1.0", "1.1")) };
        var engine = new UpdateEngine(winget, Storage);
        // With scheduled updates on, only the saved IDs are installed, even though A also has an
        // update.
        Storage.SaveSettings(new AppSettings(AcceptAgreements: true, ScheduledUpdates: true, ScheduledIds: ["Example.B"]));
        var report = await engine.RunScheduledAsync();
        Assert.Equal(["Example.B"], winget.UpgradedIds);
        Assert.Equal(UpdateStatus.Updated, Assert.Single(report.Updates.Results).Status);

        // With ScheduledUpdates off, the run only scans: Updates is null, the upgrade count stays
        // at the earlier one, and the count of 2 is saved to Logs/last-scheduled.json.
        Storage.SaveSettings(new AppSettings(AcceptAgreements: true, ScheduledIds: ["Example.B"]));
        var scanOnly = await engine.RunScheduledAsync();
        Assert.Null(scanOnly.Updates);
        Assert.Equal(2, scanOnly.AvailableUpdates);
        Assert.Single(winget.Upgrades);
        Assert.Equal(2, Storage.Read<ScheduledRunReport>(Path.Combine("Logs", "last-scheduled.json"))!.AvailableUpdates);
    }

    [Fact]
    public async Task SaveAndRemoveTheDailySchedule()
    {
        var coordinator = new ScheduleCoordinator(Storage);
        var registered = 0;
        // The registration callback runs exactly once, and the settings are saved as passed.
        await coordinator.SaveAsync(new AppSettings(AcceptAgreements: true, ScheduledUpdates: true, ScheduledIds: ["Example.A"], ScheduleTime: "07:30"), () => { registered++; return Task.CompletedTask; });
        Assert.Equal(1, registered);
        var saved = Storage.Settings();
        Assert.Equal(("07:30", true, "Example.A"), (saved.ScheduleTime, saved.ScheduledUpdates, Assert.Single(saved.ScheduledIds!)));

        // When removal of the task fails, the exception reaches the caller and the saved schedule
        // stays on.
        await Assert.ThrowsAsync<IOException>(() => coordinator.RemoveAsync(() => throw new IOException("Task Scheduler failed.")));
        Assert.True(Storage.Settings().ScheduledUpdates);
        var removed = await coordinator.RemoveAsync(() => Task.CompletedTask);
        Assert.False(removed.ScheduledUpdates);
        Assert.Empty(Storage.Settings().ScheduledIds!);
    }

    [Fact]
    public void TurningAutomaticPermissionOffDropsOnlyAnAllEligibleSchedule()
    {
        // Turning automatic updates on with the second argument false is refused.
        Assert.Throws<InvalidOperationException>(() => Storage.SaveAutomaticPreference(true, false));
        Storage.SaveSettings(new AppSettings(AcceptAgreements: true, AutomaticUpdatesEnabled: true, ScheduledUpdates: true, ScheduledAllEligible: true));
        // Turning permission off also drops a schedule that covers all eligible apps.
        var off = Storage.SaveAutomaticPreference(false, true);
        Assert.False(off.AutomaticUpdatesEnabled || off.ScheduledUpdates || off.ScheduledAllEligible);

        Storage.SaveSettings(new AppSettings(AcceptAgreements: true, AutomaticUpdatesEnabled: true, ScheduledUpdates: true, ScheduledIds: ["Example.A"]));
        // A schedule of named IDs survives the change, while automatic updates still turn off.
        Assert.True(Storage.SaveAutomaticPreference(false, true).ScheduledUpdates);
        Assert.False(Storage.Settings().AutomaticUpdatesEnabled);
    }

    [Fact]
    public async Task AnInterruptedRunHoldsFurtherRunsUntilReviewed()
    {
        var winget = new FakeWinGet { Discovery = Table(("Example.A", "1.0", "1.1"), ("Example.B", "1.0", "1.1")) };
        // Exit code 1641 for A makes the run stop with A as NeedsReview, so B is never attempted
        // and the recovery marker is set.
        winget.ExitCodes["Example.A"] = 1641;
        var engine = new UpdateEngine(winget, Storage);
        var report = await engine.RunAsync([Package("Example.A"), Package("Example.B")], Selected);
        Assert.Equal(UpdateStatus.NeedsReview, Assert.Single(report.Results).Status);
        Assert.True(Storage.NeedsRecovery);
        // While recovery is pending, any further run throws.
        await Assert.ThrowsAsync<InvalidOperationException>(() => engine.RunAsync([Package("Example.B")], Selected));

        Storage.ClearRecovery();
        Assert.False(Storage.NeedsRecovery);
        // Clearing recovery leaves exactly one reviewed-*.json in the log folder.
        Assert.Single(Directory.GetFiles(Storage.LogDirectory, "reviewed-*.json"));
        Assert.Equal(UpdateStatus.Updated, Assert.Single((await engine.RunAsync([Package("Example.B")], Selected)).Results).Status);
    }

    [Fact]
    public async Task PreviewScansTwoPackagesAndUpdatesBoth()
    {
        // DemoRunner answers with two fixed packages that both update successfully.
        var engine = new UpdateEngine(new DemoRunner(), Storage);
        var found = await engine.ScanAsync(true);
        Assert.Equal(["Example.Browser", "Example.Editor"], found.Select(p => p.Id));
        var report = await engine.RunAsync(found, Selected);
        Assert.All(report.Results, r => Assert.Equal(UpdateStatus.Updated, r.Status));
        Assert.Equal(2, report.Results.Count);
    }

    [Fact]
    public async Task DeviceRunUpdatesEligibleCandidatesUnderAnEnabledPolicy()
    {
        var device = new FakeDevice(Candidate("Example.Machine"), Candidate("Example.Excluded"));
        // The lower-case exclusion again matches a mixed-case ID.
        Storage.Write("device-policy.json", DevicePolicy(true, "example.excluded"));
        var report = await new DeviceUpdateEngine(device, Storage).RunAsync();
        Assert.Equal(["Example.Machine"], device.Upgraded);
        Assert.Equal(UpdateStatus.Updated, Assert.Single(report.Results).Status);
        Assert.False(Storage.NeedsRecovery);

        Storage.Write("device-policy.json", DevicePolicy(false));
        Assert.Empty((await new DeviceUpdateEngine(device, Storage).RunAsync()).Results);
        // A disabled policy still scans, hence two scans in total, but it updates nothing.
        Assert.Equal(2, device.Scans);
    }

    [Fact]
    public async Task DevicePolicySaveVerifiesTheTaskOrRestoresThePreviousPolicyAndTask()
    {
        var tasks = new FakeTasks();
        var coordinator = new DevicePolicyCoordinator(Storage, tasks);
        // A successful save writes the boot task and a configuration receipt.
        await coordinator.SaveAsync(DevicePolicy(true, "Example.First"));
        Assert.Equal("boot task", tasks.Definition);
        Assert.True(File.Exists(Path.Combine(Storage.Root, "configuration-receipt.json")));

        tasks.Definition = "earlier task";
        // When the task step fails, the earlier policy file and task definition are put back and a
        // failure record is written.
        tasks.Fail = true;
        await Assert.ThrowsAsync<InvalidOperationException>(() => coordinator.SaveAsync(DevicePolicy(true, "Example.Second")));
        Assert.Equal(["Example.First"], Storage.Read<DevicePolicy>("device-policy.json")!.ExcludedIds!);
        Assert.Equal("earlier task", tasks.Definition);
        Assert.True(File.Exists(Path.Combine(Storage.Root, "configuration-failure.json")));
    }

    [Fact]
    public void DeviceStartRulesAndTheBootTask()
    {
        // --device-scheduled is accepted only as SYSTEM, no arguments is accepted for a user, and
        // --preview under SYSTEM or combined options are refused.
        WindowsDeviceServices.ValidateEntry(["--device-scheduled"], true);
        WindowsDeviceServices.ValidateEntry([], false);
        Assert.Throws<InvalidOperationException>(() => WindowsDeviceServices.ValidateEntry(["--device-scheduled"], false));
        Assert.Throws<InvalidOperationException>(() => WindowsDeviceServices.ValidateEntry(["--preview"], true));
        Assert.Throws<InvalidOperationException>(() => WindowsDeviceServices.ValidateEntry(["--device-setup", "--preview"], false));

        const string executable = @"C:\Program Files\App\Bravidor.UpdateManager.exe";
        var xml = WindowsDeviceServices.BootXml(executable);
        // XML made by BootXml passes its own check, while the same XML with the user's --scheduled
        // argument is refused.
        WindowsDeviceServices.ValidateExistingTask(xml, executable);
        Assert.Throws<InvalidOperationException>(() => WindowsDeviceServices.ValidateExistingTask(xml.Replace(">--device-scheduled<", ">--scheduled<"), executable));
    }

    [Fact]
    public async Task ProcessRunnerReturnsOutputPassesInputAndReportsTimeouts()
    {
        // These tests call sh, cat and sleep, so they need a POSIX environment; exit 3 comes back
        // with each stream ending in its newline.
        var result = await WinGetRunner.RunProcessAsync("sh", ["-c", "echo out; echo err >&2; exit 3"], TimeSpan.FromSeconds(30), false);
        Assert.Equal((3, "out\n", "err\n", false), (result.ExitCode, result.Output, result.Error, result.TimedOut));
        // cat echoes its input, so the é shows the text survives the trip through stdin and the
        // UTF-8 stdout decoding.
        Assert.Equal("{\"Id\":\"é\"}", (await WinGetRunner.RunProcessAsync("cat", [], TimeSpan.FromSeconds(30), true, input: "{\"Id\":\"é\"}")).Output);

        var watch = System.Diagnostics.Stopwatch.StartNew();
        // A read past its 300 ms limit returns TimedOut instead of throwing.
        Assert.True((await WinGetRunner.RunProcessAsync("sleep", ["20"], TimeSpan.FromMilliseconds(300), false)).TimedOut);
        using var stop = new CancellationTokenSource(TimeSpan.FromMilliseconds(300));
        // Cancelling the caller's token throws instead of returning a result.
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => WinGetRunner.RunProcessAsync("sleep", ["20"], TimeSpan.FromMinutes(2), false, stop.Token));
        // Neither call waits out the 20-second sleep.
        Assert.True(watch.Elapsed < TimeSpan.FromSeconds(15));
    }
}
