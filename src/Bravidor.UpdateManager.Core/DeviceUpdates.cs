/*
 * Gates and runs device-wide package upgrades one at a time. Policy and candidate checks reject
 * unapproved settings and candidates not proven machine-scoped from the fixed catalog. The engine
 * holds the storage lock, scans once, then rescans before each upgrade and skips anything that
 * changed. Classify maps each backend attempt to a PackageResult, and a review or restart outcome
 * stops the queue.
 */
namespace Bravidor.UpdateManager.Core;

public static class DeviceUpdates
{
    /// <summary>
    /// A candidate's catalog id, argument and type must equal these three strings exactly, or
    /// ValidateCandidate rejects it.
    /// </summary>
    public const string CatalogId="Microsoft.Winget.Source_8wekyb3d8bbwe";
    public const string CatalogArgument="https://cdn.winget.microsoft.com/cache";
    public const string CatalogType="Microsoft.PreIndexed.Package";
    public static void ValidatePolicy(DevicePolicy policy){
        if(policy.Schema!=1) throw new InvalidDataException("Unsupported device policy. Original retained.");
        // Approval fields are checked only when Enabled. A null ReviewedBySid makes the
        // null-conditional result null, which is not true, so it throws.
        if(policy.Enabled&&(!policy.AutomaticUpdates||!policy.AcceptAgreements||!policy.IdentityScopeAcknowledged||policy.ReviewedAt is null||policy.ReviewedBySid?.StartsWith("S-1-",StringComparison.Ordinal)!=true))
            throw new InvalidOperationException("Review and approve device update permission as an administrator first.");
        // Excluded ids go through WinGet.Validate as both id and name, so a malformed exclusion
        // aborts validation.
        foreach(var id in policy.ExcludedIds??[]) WinGet.Validate(new(id,id,"1","2"));
    }
    public static void ValidateCandidate(DeviceCandidate candidate){
        WinGet.Validate(candidate.Package);
        // The "Unknown" test ignores case, so "unknown" in either version also excludes the
        // candidate.
        if(candidate.Package.Installed.Equals("Unknown",StringComparison.OrdinalIgnoreCase)||candidate.Package.Available.Equals("Unknown",StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("Unknown device package versions are excluded.");
        if(candidate.InstalledScope!="machine"||!candidate.PinAwareTarget||candidate.CatalogId!=CatalogId||candidate.CatalogArgument!=CatalogArgument||candidate.CatalogType!=CatalogType) throw new InvalidDataException("Machine scope, official source or pin-aware target could not be proved.");
        if(candidate.Channel.Length!=0) throw new InvalidDataException("Non-default package channels are not admitted for device updates.");
    }
    public static PackageResult Classify(DeviceCandidate candidate,DeviceAttempt result){
        // The first matching rule wins: a timeout, installer code 1641, extended code 0x8A15010B,
        // InternalError or any status outside this list goes to NeedsReview before restart or
        // success are considered.
        if(result.TimedOut||result.InstallerError==1641||result.ExtendedError==unchecked((int)0x8A15010B)||result.Status=="InternalError"||
            !((ReadOnlySpan<string>)[
                "Ok","BlockedByPolicy","CatalogError","InvalidOptions","DownloadError","InstallError","ManifestError","NoApplicableInstallers","NoApplicableUpgrade","PackageAgreementsNotAccepted"
            ]).Contains(result.Status))
            return new(candidate.Package,UpdateStatus.NeedsReview,result.ExtendedError,"Device installer outcome needs review. Further updates are held.",result.Details);
        // The unsigned subtraction matches just two codes: 0x8A150109 gives 0 and 0x8A15010A gives
        // 1, while 0x8A150108 wraps to 0xFFFFFFFF. Because this precedes the success test, Status
        // Ok with InstallerError 3010 yields RestartRequired.
        if(result.RebootRequired||result.InstallerError==3010||unchecked((uint)result.ExtendedError-0x8A150109)<=1)
            return new(candidate.Package,UpdateStatus.RestartRequired,result.ExtendedError,"Restart required later. The queue stopped; no restart was requested.",result.Details);
        if(result.Status=="Ok"&&result.ExtendedError==0&&result.InstallerError==0) return new(candidate.Package,UpdateStatus.Updated,0,"Updated.");
        // For example, Status Ok with ExtendedError 0x8A15002B fails the success test and lands
        // here as AlreadyCurrent.
        if(result.ExtendedError==unchecked((int)0x8A15002B)) return new(candidate.Package,UpdateStatus.AlreadyCurrent,result.ExtendedError,"Already current.");
        // An Ok status with any other nonzero code, such as InstallerError 5, is contradictory.
        if(result.Status=="Ok") return new(candidate.Package,UpdateStatus.NeedsReview,result.ExtendedError,"Contradictory device success codes require review.",result.Details);
        return new(candidate.Package,UpdateStatus.Failed,result.ExtendedError,"Device update failed: "+result.Status,result.Details);
    }
}

public sealed class DeviceUpdateEngine
{
    private IDeviceBackend backend;private Storage storage;
    public DeviceUpdateEngine(IDeviceBackend backend,Storage storage){this.backend=backend;this.storage=storage;}
    public async Task<RunReport>RunAsync(CancellationToken stopAfterCurrent=default)
    {
        // The lock is held until RunAsync returns. A missing policy file yields a disabled
        // schema-1 policy, which passes validation.
        using var _=storage.Acquire();var policy=storage.Read<DevicePolicy>("device-policy.json")??new(1,false,false,false,null,null,null,false);DeviceUpdates.ValidatePolicy(policy);
        var report=new RunReport($"{DateTime.UtcNow:yyyyMMdd-HHmmss}-{Guid.NewGuid():N}",DateTimeOffset.Now,[]);
        if(!policy.Enabled){storage.SaveReport(report);return report;}
        // This runs after the enabled test, so disabled runs never fail on leftover recovery
        // state.
        if(storage.NeedsRecovery) throw new InvalidOperationException("Review the interrupted device run as an administrator before further updates.");
        var initial=await backend.ScanAsync(policy.AcceptAgreements,stopAfterCurrent);foreach(var c in initial) DeviceUpdates.ValidateCandidate(c);
        // Ids differing only in case count as duplicates and abort before any upgrade.
        if(initial.Select(p=>p.Package.Id).Distinct(StringComparer.OrdinalIgnoreCase).Count()!=initial.Count) throw new InvalidDataException("Ambiguous device package identity. No updates were started.");
        var excluded=new HashSet<string>(policy.ExcludedIds??[],StringComparer.OrdinalIgnoreCase);
        foreach(var candidate in initial.Where(p=>!excluded.Contains(p.Package.Id)))
        {
            // Cancellation stops only between packages, because UpgradeAsync does not receive the
            // token.
            if(stopAfterCurrent.IsCancellationRequested) break;
            var current=await backend.ScanAsync(policy.AcceptAgreements,stopAfterCurrent);foreach(var c in current) DeviceUpdates.ValidateCandidate(c);
            if(current.Select(p=>p.Package.Id).Distinct(StringComparer.OrdinalIgnoreCase).Count()!=current.Count) throw new InvalidDataException("Ambiguous device package identity during revalidation.");
            // The candidate must reappear exactly once, comparing equal to its initial entry, and
            // its id exactly once; otherwise it is skipped.
            if(current.Count(p=>p==candidate)!=1||current.Count(p=>string.Equals(p.Package.Id,candidate.Package.Id,StringComparison.OrdinalIgnoreCase))!=1)
            {report.Results.Add(new(candidate.Package,UpdateStatus.Skipped,null,"Package, pin, source or scope changed. Rescan to review."));storage.SaveReport(report);continue;}
            if(stopAfterCurrent.IsCancellationRequested) break;
            storage.Write("active.json",new{report.Id,Time=DateTimeOffset.Now,Candidate=candidate,Phase="Running"});
            PackageResult result;
            try{result=DeviceUpdates.Classify(candidate,await backend.UpgradeAsync(candidate));}
            catch(Exception e){result=new(candidate.Package,UpdateStatus.NeedsReview,null,"Device process outcome needs review. Queue held.",e.Message);}
            report.Results.Add(result);storage.SaveReport(report);
            if(result.Status==UpdateStatus.NeedsReview) break;
            // Reached only for non-review outcomes, so a held run keeps its recovery file; a
            // restart outcome removes it before stopping.
            File.Delete(storage.RecoveryFile);if(result.Status==UpdateStatus.RestartRequired) break;
        }
        storage.SaveReport(report);return report;
    }
}
