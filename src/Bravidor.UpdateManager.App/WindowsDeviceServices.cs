/*
 * Builds, checks and registers a Windows scheduled task that starts this executable as SYSTEM at
 * boot with the single argument "--device-scheduled", and runs the update pass that task triggers.
 * BootXml produces the expected definition. ValidateExistingTask and ValidateTaskSecurity compare
 * an installed task's XML and access control against it, and ExistingTask reads both through
 * schtasks.exe and the Task Scheduler COM service. SaveAsync passes a policy and a
 * TaskRegistration to a coordinator that reads, registers or removes the task through these
 * helpers. RunScheduledAsync is the SYSTEM entry point and turns the engine's results into a
 * process exit code.
 */
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.AccessControl;
using System.Text;
using System.Xml.Linq;
using Bravidor.UpdateManager.Core;
using Bravidor.UpdateManager.Security;

namespace Bravidor.UpdateManager.App;

public static class WindowsDeviceServices
{
    public const string TaskName = @"BRAVIDOR Software Update Manager-Device";
    // Protected S-1-5-18/S-1-5-32-544 FullControl ACL.
    public const string TaskSecurity = "O:BAG:BAD:P(A;;FA;;;SY)(A;;FA;;;BA)";

    /// <summary>
    /// A full path under the system folder, so the tool is not looked up through PATH or the
    /// working directory.
    /// </summary>
    internal static string Scheduler => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), "schtasks.exe");

    /// <summary>
    /// For example, SYSTEM with ["--device-scheduled"] passes, a non-SYSTEM caller with that same
    /// argument fails the second check, and ["--device-setup", "--other"] fails the third.
    /// </summary>
    public static void ValidateEntry(string[] args, bool isSystem)
    {
        if (isSystem && (args.Length != 1 || args[0] != "--device-scheduled")) throw new InvalidOperationException("SYSTEM is restricted to the protected device backend.");
        if (args.Contains("--device-scheduled") && (!isSystem || args.Length != 1)) throw new InvalidOperationException("Device startup runs only through its reviewed SYSTEM task.");
        if (args.Contains("--device-setup") && args.Length != 1) throw new InvalidOperationException("Device setup cannot be combined with other actions.");
    }


    /// <summary>
    /// The same output serves as the registered definition and as the template ValidateExistingTask
    /// compares against, so any edit here changes what an installed task must look like. The task
    /// waits two minutes after boot, ignores a new start while one is running, and has no time
    /// limit.
    /// </summary>
    public static string BootXml(string executable)
    {
        XNamespace ns = "http://schemas.microsoft.com/windows/2004/02/mit/task";
        static XElement E(XNamespace ns, string name, params object?[] value) => new(ns + name, value);
        var document = new XDocument(new XElement(ns + "Task", new XAttribute("version", "1.2"),
            E(ns, "RegistrationInfo", E(ns, "Description", "Contoso reviewed machine update policy."), E(ns, "SecurityDescriptor", TaskSecurity)),
            E(ns, "Triggers", E(ns, "BootTrigger", E(ns, "Enabled", "true"), E(ns, "Delay", "PT2M"))),
            E(ns, "Principals", new XElement(ns + "Principal", new XAttribute("id", "Device"), E(ns, "UserId", "S-1-5-18"), E(ns, "RunLevel", "HighestAvailable"))),
            E(ns, "Settings", E(ns, "MultipleInstancesPolicy", "IgnoreNew"), E(ns, "DisallowStartIfOnBatteries", "false"), E(ns, "StopIfGoingOnBatteries", "false"), E(ns, "StartWhenAvailable", "true"), E(ns, "AllowHardTerminate", "false"), E(ns, "ExecutionTimeLimit", "PT0S")),
            new XElement(ns + "Actions", new XAttribute("Context", "Device"), E(ns, "Exec", E(ns, "Command", executable), E(ns, "Arguments", "--device-scheduled"), E(ns, "WorkingDirectory", DeviceSecurity.InstallRoot)))));
        return document.ToString();
    }

    /// <summary>
    /// Triggers, Principals and Actions must match exactly. RegistrationInfo must hold the exact
    /// description and SecurityDescriptor but may carry other children. Settings must contain every
    /// expected setting and may add only listed defaults.
    /// </summary>
    public static void ValidateExistingTask(string xml, string executable)
    {
        var actual = XDocument.Parse(xml);
        XNamespace ns = "http://schemas.microsoft.com/windows/2004/02/mit/task";
        var expectedDocument = XDocument.Parse(BootXml(executable));
        try
        {
            // The root must be a version 1.2 Task with no other attributes and exactly one of each
            // of the five known sections, so an extra Data or duplicated Actions element is
            // rejected here.
            if (actual.Root?.Name != ns + "Task" || actual.Root.Attribute("version")?.Value != "1.2" || actual.Root.Attributes().Any(a => !a.IsNamespaceDeclaration && a.Name != "version") || actual.Root.Elements().Any(e => e.Name.Namespace != ns || !(((ReadOnlySpan<string>)["RegistrationInfo", "Triggers", "Principals", "Settings", "Actions"]).Contains(e.Name.LocalName))) || actual.Root.Elements().GroupBy(e => e.Name).Any(g => g.Count() != 1)) throw new InvalidDataException("Unexpected task elements.");
            foreach (var id in new[] { "Triggers", "Principals", "Actions" }) EnsureElementMatches(actual.Root.Element(ns + id), expectedDocument.Root!.Element(ns + id));
            var info = actual.Root.Element(ns + "RegistrationInfo") ?? throw new InvalidDataException("Missing task ownership.");
            if (info.Element(ns + "SecurityDescriptor")?.Value != TaskSecurity || info.Element(ns + "Description")?.Value != "Contoso reviewed machine update policy.") throw new InvalidDataException("Changed task ownership.");
            var settings = actual.Root.Element(ns + "Settings") ?? throw new InvalidDataException("Missing task settings.");
            var required = expectedDocument.Root!.Element(ns + "Settings")!;
            foreach (var expected in required.Elements()) EnsureElementMatches(settings.Element(expected.Name), expected);
            // Each extra setting is accepted only at the value given here and only if it has no
            // child elements. For example, Priority 7 passes and Priority 4 throws.
            var optional = new Dictionary<string, string>(StringComparer.Ordinal) { ["AllowStartOnDemand"] = "true", ["Enabled"] = "true", ["Hidden"] = "false", ["RunOnlyIfIdle"] = "false", ["WakeToRun"] = "false", ["RunOnlyIfNetworkAvailable"] = "false", ["Priority"] = "7", ["UseUnifiedSchedulingEngine"] = "false", ["DisallowStartOnRemoteAppSession"] = "false" };
            foreach (var extra in settings.Elements().Where(e => required.Element(e.Name) == null))
            {
                // IdleSettings is the only extra setting with children, and it must match this
                // structure exactly.
                if (extra.Name == ns + "IdleSettings") EnsureElementMatches(extra, new XElement(ns + "IdleSettings", new XElement(ns + "StopOnIdleEnd", "true"), new XElement(ns + "RestartOnIdle", "false")));
                else if (!optional.TryGetValue(extra.Name.LocalName, out var expected) || extra.Name.Namespace != ns || extra.HasElements || extra.Value != expected) throw new InvalidDataException("Unexpected task setting.");
            }
            // Duplicates are checked separately because the element lookups above return only the
            // first match.
            if (settings.Elements().GroupBy(e => e.Name).Any(g => g.Count() != 1)) throw new InvalidDataException("Duplicate task settings.");
        }
        catch (Exception exception) when (exception is InvalidDataException or InvalidOperationException) { throw new InvalidOperationException("A different or unprotected task owns the device schedule name. It was preserved."); }
    }

    /// <summary>
    /// Returns the task's XML when a task with TaskName exists and passes both the XML and the
    /// principal and access checks. Returns null when the COM lookup fails with the error code that
    /// the catch below handles, and throws for a task that is present but different.
    /// </summary>
    private static async Task<string?> ExistingTask()
    {
        var result = await WinGetRunner.RunProcessAsync(Scheduler, ["/Query", "/TN", TaskName, "/XML"], TimeSpan.FromSeconds(15), false);
        dynamic scheduler = Activator.CreateInstance(Type.GetTypeFromProgID("Schedule.Service") ?? throw new InvalidOperationException("Windows Task Scheduler unavailable."))!;
        scheduler.Connect();
        try
        {
            dynamic task = scheduler.GetFolder("\\").GetTask(TaskName);
            // The schtasks query result is checked only after the COM lookup, so a missing task
            // leaves through the catch below before this check runs.
            if (result.ExitCode != 0 || result.TimedOut) throw new InvalidOperationException("Existing task XML could not be read.");
            ValidateExistingTask(result.Output, Environment.ProcessPath!);
            if ((int)task.Definition.Principal.LogonType != 5 || (int)task.Definition.Principal.RunLevel != 1) throw new InvalidOperationException("Existing task does not have the reviewed SYSTEM service-account principal.");
            ValidateTaskSecurity((string)task.GetSecurityDescriptor(7));
            return result.Output;
        }
        catch (COMException exception) when (exception.HResult == unchecked((int)0x80070002)) { return null; }
    }

    /// <summary>
    /// Requires an administrators or SYSTEM owner, a protected DACL and exactly two allow entries.
    /// </summary>
    public static void ValidateTaskSecurity(string sddl)
    {
        var security = new RawSecurityDescriptor(sddl);
        var acl = security.DiscretionaryAcl;
        bool trusted(string? sid) => sid is "S-1-5-18" or "S-1-5-32-544";
        if (!trusted(security.Owner?.Value) || acl == null ||acl.Count != 2 || !security.ControlFlags.HasFlag(ControlFlags.DiscretionaryAclProtected)) throw new InvalidOperationException("Device task access control is not protected.");
        var seen = new HashSet<string>();
        foreach (GenericAce raw in acl)
        {
            // FullControl is the full-access mask matching FA in TaskSecurity. Non-inherited allow
            // entries for the two trusted SIDs are the only ones accepted.
            if (raw is not CommonAce ace || ace.AceQualifier != AceQualifier.AccessAllowed || ace.AceFlags != AceFlags.None || ace.AccessMask != (int)FileSystemRights.FullControl || !trusted(ace.SecurityIdentifier.Value)) throw new InvalidOperationException("A different principal can alter the device task.");
            seen.Add(ace.SecurityIdentifier.Value);
        }
        // Two entries for the same SID pass the loop but leave one distinct SID, which fails here.
        if (seen.Count != 2) throw new InvalidOperationException("Incomplete device task access control.");
    }

    /// <summary>
    /// The definition goes through a temporary file with a random name under the data root. The
    /// finally block deletes it on success, failure or timeout.
    /// </summary>
    private static async Task Register(string xml)
    {
        string path = Path.Combine(DeviceSecurity.DataRoot, Guid.NewGuid().ToString("N") + ".xml");
        try
        {
            File.WriteAllText(path, xml, Encoding.Unicode);
            DeviceSecurity.ValidatePath(path, false, false);
            // /F overwrites a task with the same name. This is reached only through
            // TaskRegistration.RegisterAsync.
            var result = await WinGetRunner.RunProcessAsync(Scheduler, ["/Create", "/TN", TaskName, "/XML", path, "/RU", "SYSTEM", "/F"], TimeSpan.FromSeconds(30), true);
            // A timed-out create has an unknown outcome, so it raises a separate exception type
            // from a plain failure.
            if (result.TimedOut) throw new UncertainDeviceTaskException("Task registration may still be finishing. Protected policy will be restored; inspect Windows Task Scheduler before retrying.");
            if (result.ExitCode != 0) throw new InvalidOperationException("Could not save the device startup task. " + result.Error);
        }
        finally { if (File.Exists(path)) File.Delete(path); }
    }

    /// <summary>
    /// Order matters: administrator rights, then policy validation, then a runtime check for an
    /// enabled policy or an install check otherwise, and only then are the data root and task
    /// touched. The data is validated again after saving.
    /// </summary>
    public static async Task SaveAsync(DevicePolicy proposed)
    {
        if (!DeviceSecurity.IsAdministrator) throw new InvalidOperationException("Approve device configuration through Windows UAC first.");
        DeviceUpdates.ValidatePolicy(proposed);
        if (proposed.Enabled) WindowsDeviceBackend.ValidateRuntime();
        else DeviceSecurity.ValidateInstall(Environment.ProcessPath!);
        DeviceSecurity.EnsureDataRoot();
        await new DevicePolicyCoordinator(new Storage(DeviceSecurity.DataRoot), new TaskRegistration()).SaveAsync(proposed);
        DeviceSecurity.ValidateData();
    }

    public static void OpenSetup()
    {
        string executable = Environment.ProcessPath!;
        DeviceSecurity.ValidateInstall(executable);
        // Relaunches this executable elevated with "--device-setup" as its only argument, which is
        // the form ValidateEntry accepts.
        Process.Start(new ProcessStartInfo(executable) { UseShellExecute = true, Verb = "runas", ArgumentList = { "--device-setup" } });
    }

    public static async Task<int> RunScheduledAsync()
    {
        // SYSTEM identity, runtime and data are all checked before storage is opened or any update
        // runs.
        if (!DeviceSecurity.IsSystem) throw new InvalidOperationException("Device startup requires Windows SYSTEM.");
        WindowsDeviceBackend.ValidateRuntime();
        DeviceSecurity.ValidateData();
        var storage = new Storage(DeviceSecurity.DataRoot);
        var report = await new DeviceUpdateEngine(new WindowsDeviceBackend(), storage).RunAsync();
        // The worst status wins: 3 means any failure, 2 an outcome that holds the queue for review,
        // 1 skipped or needs admin, and 0 means everything else finished. For example, one Failed
        // and one Skipped result gives 3.
        return report.Results.Any(p => p.Status == UpdateStatus.Failed) ? 3 : report.Results.Any(p => p.Status == UpdateStatus.NeedsReview) ? 2 : report.Results.Any(p => p is { Status: UpdateStatus.NeedsAdmin or UpdateStatus.Skipped }) ? 1 : 0;
    }

    /// <summary>
    /// Connects the coordinator to this class. Reads go through the full validation in
    /// ExistingTask.
    /// </summary>
    private sealed class TaskRegistration : IDeviceTaskRegistration
    {
        public Task<string?> ReadOwnedAsync() => ExistingTask();
        /// <summary>
        /// A stored previous definition is registered as given. Otherwise a fresh definition is
        /// built for the current process path.
        /// </summary>
        public Task RegisterAsync(string? previousDefinition = null) =>
            Register(previousDefinition ?? BootXml(Environment.ProcessPath!));

        public async Task RemoveOwnedAsync()
        {
            // ExistingTask throws for a task that fails validation, so only a task matching this
            // definition is ever deleted. A missing task returns without running schtasks.
            if (await ExistingTask() is null) return;
            var result = await WinGetRunner.RunProcessAsync(Scheduler, ["/Delete", "/TN", TaskName, "/F"], TimeSpan.FromSeconds(30), true);
            if (result.TimedOut) throw new UncertainDeviceTaskException("Task removal may still be finishing. Inspect Windows Task Scheduler before retrying.");
            if (result.ExitCode != 0) throw new InvalidOperationException("Could not remove device startup. " + result.Error);
        }
    }

    /// <summary>
    /// Compares two trees recursively by element name, by non-namespace attributes sorted by name
    /// and compared as text, by child count, and by leaf values. Children are paired after sorting
    /// by name, so sibling order does not matter. For example, Delay/Enabled in either order under
    /// BootTrigger matches the expected pair.
    /// </summary>
    internal static void EnsureElementMatches(XElement? actual, XElement? expected)
    {
        if (actual is null || expected is null || actual.Name != expected.Name ||
            !actual.Attributes().Where(a => !a.IsNamespaceDeclaration).OrderBy(a => a.Name.ToString()).Select(a => a.ToString()).SequenceEqual(
                expected.Attributes().Where(a => !a.IsNamespaceDeclaration).OrderBy(a => a.Name.ToString()).Select(a => a.ToString())) ||
            actual.Elements().Count() != expected.Elements().Count()) throw new InvalidDataException("Changed device task shape.");
        if (!actual.HasElements)
        {
            if (actual.Value != expected.Value) throw new InvalidDataException("Changed device task value.");
            return;
        }
        var actualChildren = actual.Elements().OrderBy(e => e.Name.ToString()).ToArray();
        var wantedChildren = expected.Elements().OrderBy(e => e.Name.ToString()).ToArray();
        // The child counts are equal at this point, so indexing wantedChildren by the length of
        // actualChildren stays in range.
        for (int i = 0; i < actualChildren.Length; i++) EnsureElementMatches(actualChildren[i], wantedChildren[i]);
    }
}
