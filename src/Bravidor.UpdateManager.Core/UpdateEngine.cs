/*
 * Finds and applies WinGet package upgrades through an injected command runner, holding the
 * storage lock for each public call. Every scan verifies the winget source, reads pins, runs
 * discovery, logs the raw process result and drops pinned packages. The public entry points
 * acquire the lock and then call the Unlocked helpers, because a nested Acquire on the same lock
 * file would fail. RunUnlocked re-checks each package just before installing it, writes
 * active.json as a recovery marker around each installer, saves the report after every result, and
 * refuses to start while a marker from an interrupted run remains.
 */
namespace Bravidor.UpdateManager.Core;

public sealed class UpdateEngine(ICommandRunner runner, Storage storage)
{
    public async Task<IReadOnlyList<PackageUpdate>> ScanAsync(bool acceptAgreements, CancellationToken token = default) { using var lease = storage.Acquire(); return await ScanUnlocked(acceptAgreements, token); }
    private async Task ValidateSourceAsync(CancellationToken token)
    {
        var source = await runner.RunAsync(["source", "export", "--name", "winget", "--disable-interactivity"], false, token);
        if (source.ExitCode != 0 || source.TimedOut) throw new InvalidOperationException("The WinGet source could not be verified.");
        WinGet.ValidateSource(source.Output);
    }
    private async Task<IReadOnlyList<PackageUpdate>> ScanUnlocked(bool acceptAgreements, CancellationToken token, bool userScopeOnly = false)
    {
        await ValidateSourceAsync(token);
        var pins = await ReadPinsAsync(acceptAgreements, token);
        var result = await runner.RunAsync(WinGet.DiscoveryArgs(acceptAgreements, userScopeOnly), false, token);
        // The process result is logged before exit codes are judged, so failed scans still leave
        // last-scan.json.
        storage.Write(Path.Combine("Logs", "last-scan.json"), new { completed = DateTimeOffset.Now, userScopeOnly, process = result });
        // Only WinGet's explicit no-upgrade statuses are an empty list.
        if (result.ExitCode is unchecked((int)0x8A150014) or unchecked((int)0x8A15002B) && !result.TimedOut) return [];
        // A timeout fails even with a no-upgrade code, because the check above requires TimedOut
        // to be false.
        if (result.ExitCode != 0 || result.TimedOut) throw new InvalidOperationException($"WinGet scan failed (0x{result.ExitCode:X8}). Check App Installer, internet access, source agreements and local logs.");
        return WinGet.ParseDiscovery(result.Output, userScopeOnly).Where(p => !pins.Contains(p.Id)).ToList();
    }
    private async Task<HashSet<string>> ReadPinsAsync(bool consent, CancellationToken token)
    {
        var args = new[] { "pin", "list", "--source", "winget", "--disable-interactivity" }.Concat(consent ? ["--accept-source-agreements"] : Array.Empty<string>()).ToArray();
        var result = await runner.RunAsync(args, false, token);
        // A failed pin read throws rather than returning an empty set, so pinned packages are
        // never treated as unpinned.
        if (result.ExitCode != 0 || result.TimedOut) throw new InvalidOperationException("WinGet pins could not be checked. No updates will run.");
        return WinGet.ParsePins(result.Output);
    }
    public async Task<ScheduledRunReport> RunAutomaticAsync(Action<PackageResult>? progress = null, CancellationToken stopAfterCurrent = default)
    {
        using var lease = storage.Acquire(); var settings = storage.Settings();
        if (!settings.AutomaticUpdatesEnabled || !settings.AcceptAgreements) throw new InvalidOperationException("Enable automatic updates and save agreement approval on the Automation tab first.");
        if (storage.NeedsRecovery) throw new InvalidOperationException("Review the interrupted run before starting another update.");
        // Automatic runs scan user scope only and hand that scan to RunUnlocked as the fresh list,
        // so no second up-front scan is made.
        var started = DateTimeOffset.Now; var packages = await ScanUnlocked(true, stopAfterCurrent, true);
        // Exclusions are applied here only; the package count in the scheduled report still
        // includes excluded packages.
        var report = await RunUnlocked(packages.Where(p => !settings.IsExcluded(p.Id)), new(true, true, true), progress, stopAfterCurrent, packages);
        var scheduled = new ScheduledRunReport(started, packages.Count, report);
        storage.Write(Path.Combine("Logs", "last-automatic.json"), scheduled);
        return scheduled;
    }
    public async Task<ScheduledRunReport> RunScheduledAsync(CancellationToken token = default, Action<PackageResult>? progress = null)
    {
        using var lease = storage.Acquire(); var settings = storage.Settings(); var started = DateTimeOffset.Now;
        if (settings.ScheduledUpdates && !settings.AcceptAgreements) throw new InvalidOperationException("Scheduled update consent is missing. Reopen the app to review the policy.");
        if (settings.ScheduledUpdates && settings.ScheduledAllEligible && !settings.AutomaticUpdatesEnabled) throw new InvalidOperationException("Automatic update permission was removed. Review the saved schedule.");
        // With no schedule saved, this still scans all scopes and records a report whose run is
        // null.
        var packages = await ScanUnlocked(settings.AcceptAgreements, token, settings.ScheduledUpdates);
        RunReport? report = null;
        if (settings.ScheduledUpdates)
        {
            // Apply full exclusions after targeting, keeping all-apps and selected-app modes consistent.
            var run = (settings.ScheduledAllEligible ? packages : packages.Where(p => settings.ScheduledIds?.Contains(p.Id, StringComparer.OrdinalIgnoreCase) == true)).Where(p => !settings.IsExcluded(p.Id));
            report = await RunUnlocked(run, new(true, settings.AcceptAgreements, true), progress, token, packages);
        }
        var scheduled = new ScheduledRunReport(started, packages.Count, report);
        storage.Write(Path.Combine("Logs", "last-scheduled.json"), scheduled);
        return scheduled;
    }
    public async Task<RunReport> RunAsync(IEnumerable<PackageUpdate> selection, RunOptions options, Action<PackageResult>? progress = null, CancellationToken stopAfterCurrent = default)
    {
        using var lease = storage.Acquire();
        return await RunUnlocked(selection, options, progress, stopAfterCurrent);
    }
    private async Task<RunReport> RunUnlocked(IEnumerable<PackageUpdate> selection, RunOptions options, Action<PackageResult>? progress, CancellationToken stopAfterCurrent, IReadOnlyList<PackageUpdate>? fresh = null)
    {
        if (storage.NeedsRecovery) throw new InvalidOperationException("Review the interrupted run before starting another update.");
        if (!options.AcceptAgreements) throw new InvalidOperationException("Approve source and package agreement handling before updating.");
        var packages = selection.ToList(); foreach (var package in packages) WinGet.Validate(package);
        // Ids are compared ignoring case, so two entries differing only in case are rejected.
        if (packages.Select(p => p.Id).Distinct(StringComparer.OrdinalIgnoreCase).Count() != packages.Count) throw new InvalidDataException("Duplicate packages are not allowed.");
        // Callers that already scanned pass their list as fresh to avoid a second scan here.
        fresh ??= await ScanUnlocked(options.AcceptAgreements, stopAfterCurrent, options.UserScopeOnly);
        // This timestamp plus 32-hex-digit form is the file name pattern RecentActivity looks for.
        var report = new RunReport($"{DateTime.UtcNow:yyyyMMdd-HHmmss}-{Guid.NewGuid():N}", DateTimeOffset.Now, []);
        foreach (var package in packages)
        {
            // Cancellation is only checked between packages, so a started installer is never
            // interrupted.
            if (stopAfterCurrent.IsCancellationRequested) break;
            bool eligible;
            // User-only must not route user installers through an elevated source refresh.
            if (options.UserScopeOnly)
            {
                // Eligibility needs an exact match on id, available and installed version in the
                // earlier scan and again in a new user-scope scan, which also re-applies pins.
                eligible = fresh.Any(p => p.Id == package.Id && p.Available == package.Available && p.Installed == package.Installed);
                if (eligible) { var rescanned = await ScanUnlocked(options.AcceptAgreements, stopAfterCurrent, true); eligible = rescanned.Any(p => p.Id == package.Id && p.Available == package.Available && p.Installed == package.Installed); }
            }
            else
            {
                // Other modes re-verify the source and re-read pins before each package, then
                // match against the earlier scan.
                await ValidateSourceAsync(stopAfterCurrent);
                eligible = !(await ReadPinsAsync(options.AcceptAgreements, stopAfterCurrent)).Contains(package.Id) && fresh.Any(p => p.Id == package.Id && p.Available == package.Available && p.Installed == package.Installed);
            }
            // Checked again because the eligibility step awaited further process runs during which
            // stop may have been requested.
            if (stopAfterCurrent.IsCancellationRequested) break;
            if (!eligible) { var skipped = new PackageResult(package, UpdateStatus.Skipped, null, "Package changed since selection or is no longer eligible. Rescan to review."); report.Results.Add(skipped); storage.SaveReport(report); progress?.Invoke(skipped); continue; }
            var outcome = new PackageResult(package, UpdateStatus.Running, null, "Updating this package. Stop will pause after this installer finishes.");
            // The marker is written before the installer starts, so a crash mid-install leaves it
            // behind and NeedsRecovery blocks later runs until ClearRecovery.
            storage.Write("active.json", new { report.Id, Started = DateTimeOffset.Now, package, Phase = "Running" });
            progress?.Invoke(outcome);
            try
            {
                // CancellationToken.None lets the installer finish even when stop is requested.
                var result = await runner.RunAsync(WinGet.UpgradeArgs(package, options), true, CancellationToken.None);
                outcome = WinGet.Classify(package, result);
            }
            catch (Exception ex)
            { outcome = new(package, UpdateStatus.NeedsReview, null, "Process outcome needs review. Queue stopped.", ex.Message); }
            report.Results.Add(outcome); storage.SaveReport(report); progress?.Invoke(outcome);
            // NeedsReview leaves active.json in place, so the next run is refused until the
            // interrupted run is reviewed.
            if (outcome.Status == UpdateStatus.NeedsReview) break;
            File.Delete(storage.RecoveryFile);
            // A restart-required result stops the queue after the marker is cleared, so later runs
            // are not blocked.
            if (outcome.Status == UpdateStatus.RestartRequired) break;
        }
        // This final save also writes a report file when the loop stopped before recording any
        // result.
        storage.SaveReport(report); return report;
    }
}
