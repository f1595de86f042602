/*
 * Exercises the core rules one branch at a time: WinGet table and pin parsing, exit-code
 * classification, source validation, upgrade arguments, the engine's run loop, schedule saving,
 * device policy and candidate checks, and settings loading. Each test gets a fresh Storage root
 * from StorageTest, so files written by one case never reach another. Engine tests drive
 * UpdateEngine through FakeWinGet, whose recorded Calls and UpgradedIds show which installers were
 * actually started.
 */
using Bravidor.UpdateManager.Core;

namespace Bravidor.UpdateManager.Tests;

/// <summary>The rules that the jobs rest on, one case per branch.</summary>
public sealed class RuleTests : StorageTest
{
    /// <summary>
    /// Rule line placed between the header and the rows, so the inputs have the shape of a WinGet
    /// table.
    /// </summary>
    const string Separator = "----------------------------------------";

    [Fact]
    public void ParseDiscoveryReadsAFourColumnTableAndTheNoUpdateMessages()
    {
        // The expected record shows the columns read by position under the header: Example.Ed as
        // id, Editor as name, 2.4.0 installed and 2.5.0 available.
        var rows = WinGet.ParseDiscovery($"Name      Id          Version  Available\n{Separator}\nEditor    Example.Ed  2.4.0    2.5.0\n");
        Assert.Equal([new PackageUpdate("Example.Ed", "Editor", "2.4.0", "2.5.0")], rows);
        // A leading ANSI reset sequence and a CRLF ending must not stop the no-update message from
        // being read as an empty result.
        Assert.Empty(WinGet.ParseDiscovery("\u001b[0mNo applicable upgrade found.\r\n"));
        // With the second argument true, the no-match message followed by the pins note is still
        // read as no updates.
        Assert.Empty(WinGet.ParseDiscovery("No installed package found matching input criteria.\n1 package(s) have pins that prevent upgrade. Use the 'winget pin' command to view and edit pins. Using the '--include-pinned' argument may show more results.", true));
    }

    /// <summary>
    /// Three refusal cases: a row whose available version ends in an ellipsis, two rows whose ids
    /// differ only in case, and, for null, a header in another language.
    /// </summary>
    [Theory]
    [InlineData("Editor    Example.Ed  2.4.0    2.5.0…\n")]
    [InlineData("Editor    Example.Ed  2.4.0    2.5.0\nEditor 2   example.ed  2.4.0    2.5.0\n")]
    [InlineData(null)]
    public void ParseDiscoveryRefusesTruncatedDuplicateAndUnsupportedTables(string? rows)
    {
        // A null row selects the unsupported-table case, whose text is a header alone with
        // non-English column names and no rule line.
        var text = rows is null ? "Nom       Id          Version  Disponible\n" : $"Name      Id          Version  Available\n{Separator}\n{rows}";
        Assert.Throws<InvalidDataException>(() => WinGet.ParseDiscovery(text));
    }

    [Fact]
    public void ParsePinsReadsWinGetPinsAndRefusesOthers()
    {
        Assert.Empty(WinGet.ParsePins("There are no pins configured.\r\n"));
        const string header = "Name    Id          Version  Source   Pin type\n";
        // Only the Id column comes back, and a row whose Source is not winget, such as the msstore
        // row below, must throw rather than be dropped.
        Assert.Equal(["Example.Ed"], WinGet.ParsePins(header + Separator + "\nEditor  Example.Ed  2.4.0    winget   Pinning\n"));
        Assert.Throws<InvalidDataException>(() => WinGet.ParsePins(header + Separator + "\nEditor  Example.Ed  2.4.0    msstore  Pinning\n"));
    }

    /// <summary>
    /// Unchecked casts let hex codes above int.MaxValue be passed as their int bit pattern. The row
    /// with exit code 0 and timedOut true still expects NeedsReview, so the timeout outranks a
    /// success code.
    /// </summary>
    [Theory]
    [InlineData(0, false, UpdateStatus.Updated)]
    [InlineData(unchecked((int)0x8A15002B), false, UpdateStatus.AlreadyCurrent)]
    [InlineData(unchecked((int)0x80070005), false, UpdateStatus.NeedsAdmin)]
    [InlineData(3010, false, UpdateStatus.RestartRequired)]
    [InlineData(unchecked((int)0x8A15010B), false, UpdateStatus.NeedsReview)]
    [InlineData(0, true, UpdateStatus.NeedsReview)]
    [InlineData(1, false, UpdateStatus.Failed)]
    public void ClassifyMapsWinGetExitCodes(int exitCode, bool timedOut, UpdateStatus expected) =>
        Assert.Equal(expected, WinGet.Classify(Package("Example.A"), new(exitCode, "", "", timedOut)).Status);

    /// <summary>
    /// Every field but Arg matches the source FakeWinGet exports by default, so the refusal rests
    /// on Arg pointing at another host.
    /// </summary>
    [Fact]
    public void ValidateSourceRefusesASourcePointingElsewhere() =>
        Assert.Throws<InvalidDataException>(() => WinGet.ValidateSource("""{"Name":"winget","Arg":"https://mirror.example/cache","Type":"Microsoft.PreIndexed.Package","Identifier":"Microsoft.Winget.Source_8wekyb3d8bbwe"}"""));

    [Fact]
    public void UpgradeArgsForUserScopeAndInteractive()
    {
        // The expectations show these options give interactive mode without --silent and a user
        // scope pair.
        var args = WinGet.UpgradeArgs(Package("Example.A"), new RunOptions(false, true, true));
        Assert.Contains("--interactive", args);
        Assert.DoesNotContain("--silent", args);
        // args[^2..] takes the last two items, so the scope pair must come after every other
        // argument.
        Assert.Equal(["--scope", "user"], args[^2..]);
    }

    [Fact]
    public async Task RunSkipsAPackageThatChangedAndStopsAfterARestart()
    {
        // Example.A is offered as 1.2 while the requested package says 1.1, so it no longer
        // matches and is skipped; Example.B then returns 3010, which ends the run as
        // RestartRequired before Example.C.
        var winget = new FakeWinGet { Discovery = Table(("Example.A", "1.0", "1.2"), ("Example.B", "1.0", "1.1"), ("Example.C", "1.0", "1.1")) };
        winget.ExitCodes["Example.B"] = 3010;
        var report = await new UpdateEngine(winget, Storage).RunAsync([Package("Example.A"), Package("Example.B"), Package("Example.C")], new(true, true, false));
        // Two results rather than three: Example.C gets no entry once the restart stops the run.
        Assert.Equal([UpdateStatus.Skipped, UpdateStatus.RestartRequired], report.Results.Select(r => r.Status));
        Assert.Equal(["Example.B"], winget.UpgradedIds);
        // Storage must not be left needing recovery after the run ends early.
        Assert.False(Storage.NeedsRecovery);
    }

    [Fact]
    public async Task StopStartsNoFurtherInstaller()
    {
        using var stop = new CancellationTokenSource();
        // Cancelling inside the first upgrade means the token is already set when the engine would
        // move on to Example.B.
        var winget = new FakeWinGet { Discovery = Table(("Example.A", "1.0", "1.1"), ("Example.B", "1.0", "1.1")), OnUpgrade = _ => stop.Cancel() };
        var report = await new UpdateEngine(winget, Storage).RunAsync([Package("Example.A"), Package("Example.B")], new(true, true, false), null, stop.Token);
        // Example.A's upgrade finished and is reported; Example.B was never started and has no
        // result.
        Assert.Equal(["Example.A"], winget.UpgradedIds);
        Assert.Single(report.Results);
    }

    [Fact]
    public async Task RunRefusesMissingAgreementApprovalAndDuplicateIds()
    {
        var winget = new FakeWinGet();
        var engine = new UpdateEngine(winget, Storage);
        // With the second RunOptions flag false the run must throw before doing anything.
        await Assert.ThrowsAsync<InvalidOperationException>(() => engine.RunAsync([Package("Example.A")], new(true, false, false)));
        // Ids are compared without case, so Example.A and example.a count as duplicates.
        await Assert.ThrowsAsync<InvalidDataException>(() => engine.RunAsync([Package("Example.A"), Package("example.a")], new(true, true, false)));
        // Both refusals happen before any WinGet call, discovery included.
        Assert.Empty(winget.Calls);
    }

    [Theory]
    [InlineData("7pm", false)]
    [InlineData("07:00", true)]
    public async Task ScheduleRefusesBadInputBeforeWriting(string time, bool allEligible)
    {
        // The first case has an unreadable time; the second pairs a valid time with all-eligible
        // scheduling, which SaveAsync must refuse as well.
        var proposed = new AppSettings(AcceptAgreements: true, ScheduledUpdates: allEligible, ScheduledAllEligible: allEligible, ScheduleTime: time);
        // The registration callback fails the test outright, so validation has to throw before
        // SaveAsync reaches registration.
        await Assert.ThrowsAsync<InvalidOperationException>(() => new ScheduleCoordinator(Storage).SaveAsync(proposed, () => throw new Xunit.Sdk.XunitException("registered")));
        // No settings file may be written when validation fails.
        Assert.False(File.Exists(SettingsFile));
    }

    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public async Task AFailedRegistrationRestoresTheEarlierSettings(bool existed)
    {
        // When existed is true, earlier settings are on disk before the attempt.
        if (existed) Storage.SaveSettings(new AppSettings(ScheduleTime: "06:00"));
        var proposed = new AppSettings(AcceptAgreements: true, ScheduledUpdates: true, ScheduledIds: ["Example.A"], ScheduleTime: "21:00");
        // Registration throws after the proposed settings pass, so SaveAsync must rethrow the
        // IOException and undo its write.
        await Assert.ThrowsAsync<IOException>(() => new ScheduleCoordinator(Storage).SaveAsync(proposed, () => throw new IOException("schtasks failed")));
        // Restoring means removing the file when none existed and putting the 06:00 settings back
        // otherwise.
        Assert.Equal(existed, File.Exists(SettingsFile));
        if (existed) Assert.Equal(new AppSettings(ScheduleTime: "06:00"), Storage.Settings());
    }

    /// <summary>
    /// The first row lacks acknowledgement, the second names Administrator as reviewer; both must
    /// throw.
    /// </summary>
    [Theory]
    [InlineData("S-1-5-21-1000", false)]
    [InlineData("Administrator", true)]
    public void ValidatePolicyRefusesAnEnabledPolicyWithoutAcknowledgementOrReviewer(string reviewer, bool acknowledged) =>
        Assert.Throws<InvalidOperationException>(() => DeviceUpdates.ValidatePolicy(new(1, true, true, true, null, reviewer, DateTimeOffset.Now, acknowledged)));

    /// <summary>
    /// Each row breaks one requirement: user scope, another catalog, or a non-empty channel.
    /// </summary>
    [Theory]
    [InlineData("user", DeviceUpdates.CatalogId, "")]
    [InlineData("machine", "StoreEdgeFD", "")]
    [InlineData("machine", DeviceUpdates.CatalogId, "beta")]
    public void ValidateCandidateAdmitsOnlyMachineScopeOfficialDefaultChannel(string scope, string catalog, string channel) =>
        Assert.Throws<InvalidDataException>(() => DeviceUpdates.ValidateCandidate(new(Package("Example.A"), scope, catalog, DeviceUpdates.CatalogArgument, DeviceUpdates.CatalogType, true, channel)));

    /// <summary>
    /// Rows show precedence: installer code 3010 gives RestartRequired even with InstallError,
    /// installer 1641 or 5 under Ok still needs review, and Uncertain needs review with zero codes.
    /// </summary>
    [Theory]
    [InlineData("InstallError", 0, 3010u, UpdateStatus.RestartRequired)]
    [InlineData("Ok", unchecked((int)0x8A15010A), 0u, UpdateStatus.RestartRequired)]
    [InlineData("Ok", 0, 1641u, UpdateStatus.NeedsReview)]
    [InlineData("Uncertain", 0, 0u, UpdateStatus.NeedsReview)]
    [InlineData("Ok", 0, 5u, UpdateStatus.NeedsReview)]
    [InlineData("NoApplicableUpgrade", unchecked((int)0x8A15002B), 0u, UpdateStatus.AlreadyCurrent)]
    [InlineData("DownloadError", 0, 0u, UpdateStatus.Failed)]
    public void DeviceClassifyOutcomes(string status, int extended, uint installer, UpdateStatus expected)
    {
        // The candidate is the one shape ValidateCandidate admits: machine scope, the official
        // catalog and the default channel.
        var candidate = new DeviceCandidate(Package("Example.A"), "machine", DeviceUpdates.CatalogId, DeviceUpdates.CatalogArgument, DeviceUpdates.CatalogType, true);
        Assert.Equal(expected, DeviceUpdates.Classify(candidate, new(status, extended, installer)).Status);
    }

    [Fact]
    public void SettingsHoldingNullAreRefusedNotReadAsDefaults()
    {
        // A file whose JSON is the literal null must throw rather than fall back to default
        // settings.
        File.WriteAllText(SettingsFile, "null");
        Assert.Throws<InvalidDataException>(() => Storage.Settings());
    }
}
