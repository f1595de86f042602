/*
 * Runs as a command-line host over the WinGet management library in one of three modes: --probe
 * prints the library version, --scan prints machine-scope packages that have an eligible update
 * from the winget source, and --upgrade installs the one package described by JSON on standard
 * input. For --upgrade, Main checks the host's location and install files before Native loads the
 * library and binds its activation factory. Every later WinRT object comes from Native.Create.
 * Scan builds the list that both scan and upgrade use, and an upgrade goes ahead only when the
 * request equals exactly one freshly scanned entry.
 */
using System;
using System.Collections.Generic;
using System.Collections;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Web.Script.Serialization;
using Microsoft.Management.Deployment;
using Bravidor.UpdateManager.Security;
public static class Program
{
    /// <summary>
    /// MaxJsonLength raises the limit on how much JSON text this shared serializer accepts.
    /// </summary>
    private static readonly JavaScriptSerializer Json = new JavaScriptSerializer { MaxJsonLength = 2000000 };
    public class Package { public string Id { get; set; } public string Name { get; set; } public string Installed { get; set; } public string Available { get; set; } public string Source { get; set; } }
    /// <summary>
    /// Candidate is the record that --scan prints and that --upgrade expects back. Matching
    /// compares serialized text, so a change to any field makes a request ineligible.
    /// </summary>
    public class Candidate { public Package Package { get; set; } public string InstalledScope { get; set; } public string CatalogId { get; set; } public string CatalogArgument { get; set; } public string CatalogType { get; set; } public bool PinAwareTarget { get; set; } public string Channel { get; set; } }
    /// <summary>
    /// Pairs the printed candidate with the live catalog package and the pinned version object. The
    /// install needs these objects, but they are never serialized.
    /// </summary>
    private class Found { public Candidate Value; public CatalogPackage Package; public PackageVersionId Version; }
    /// <summary>
    /// Shape of device-policy.json. An upgrade needs Schema 1 and all four flags true, and an id
    /// listed in ExcludedIds blocks it, compared case-insensitively; a missing ExcludedIds counts
    /// as empty.
    /// </summary>
    public class Policy { public int Schema { get; set; } public bool Enabled { get; set; } public bool AcceptAgreements { get; set; } public bool AutomaticUpdates { get; set; } public bool IdentityScopeAcknowledged { get; set; } public string[] ExcludedIds { get; set; } }
    [MTAThread]
    public static int Main(string[] args)
    {
        // Writes UTF-8 without a byte-order mark, so JSON on standard output begins with its
        // opening bracket.
        Console.OutputEncoding = new System.Text.UTF8Encoding(false);
        try
        {
            // Accepts exactly one action, optionally followed by --accept-agreements. For example,
            // '--scan --accept-agreements' passes, while '--scan --force' is rejected by the check
            // two lines down.
            if (args.Length < 1 || args.Length > 2 || (args[0] != "--scan" && args[0] != "--upgrade" && args[0] != "--probe")) throw new InvalidOperationException("Choose exactly one supported device action.");
            // Consent sets the source-agreement flag in Scan and is mandatory for --upgrade. Scan
            // and probe also run without it.
            bool consent = args.Length == 2 && args[1] == "--accept-agreements";
            if (args.Length == 2 && !consent) throw new InvalidOperationException("Unknown device option.");
            bool install = args[0] == "--upgrade";
            if (install)
            {
                // All install checks run before the WinGet library is loaded, so a run that fails
                // them never starts an install. The host's own folder, from which the library is
                // loaded, must be the protected DeviceRuntime folder beside the installed App.
                if (!DeviceSecurity.IsSystem) throw new InvalidOperationException("Device installation runs only as SYSTEM through the reviewed startup task.");
                // When BaseDirectory ends with a separator, GetDirectoryName drops only that
                // trailing separator. The result is the host's own folder, not its parent.
                var runtime = Path.GetDirectoryName(Path.GetFullPath(AppDomain.CurrentDomain.BaseDirectory));
                if (!string.Equals(runtime, Path.Combine(DeviceSecurity.InstallRoot, "DeviceRuntime"), StringComparison.OrdinalIgnoreCase)) throw new InvalidOperationException("Before-sign-in updates require the signed all-users installation in Program Files.");
                DeviceSecurity.ValidateInstall(Path.Combine(DeviceSecurity.InstallRoot, "Bravidor.UpdateManager.exe"));
                // The folder and the library file are both checked here, and Native.Initialize
                // later loads that same file from that folder.
                DeviceSecurity.ValidatePath(runtime, true); DeviceSecurity.ValidatePath(Path.Combine(runtime, "Microsoft.Management.Deployment.dll"), false);
                DeviceSecurity.ValidateData();
                if (!consent) throw new InvalidOperationException("Device agreement consent missing.");
            }
            // Must run before any Native.Create call, because Create uses the factory delegate
            // stored here.
            Native.Initialize();
            var manager = Native.Create<PackageManager>("PackageManager");
            if (args[0] == "--probe")
            {
                Console.WriteLine(Json.Serialize(new { available = true, version = manager.Version }));
                return 0;
            }
            // Scan also runs for --upgrade, so the install target comes from the current catalog
            // state and not from the caller's copy.
            var found = Scan(manager, consent);
            if (!install)
            {
                // Prints only the Candidate records; the live catalog objects stay in memory.
                Console.WriteLine(Json.Serialize(found.Select(p => p.Value).ToArray()));
                return 0;
            }
            var input = Console.In.ReadToEnd();
            // The length is checked after the whole input is read, so the deserializer never sees
            // more than 16384 characters.
            if (input.Length > 16384) throw new InvalidDataException("Device request too large.");
            var requested = Json.Deserialize<Candidate>(input);
            var policy = Json.Deserialize<Policy>(File.ReadAllText(Path.Combine(DeviceSecurity.DataRoot, "device-policy.json")));
            if (policy == null || policy.Schema != 1 || !policy.Enabled || !policy.AutomaticUpdates || !policy.AcceptAgreements || !policy.IdentityScopeAcknowledged || (policy.ExcludedIds ?? new string[0]).Contains(requested.Package.Id, StringComparer.OrdinalIgnoreCase)) throw new InvalidOperationException("Protected device policy does not authorize this package.");
            // Requires active.json to exist in the data folder; its contents are not read here.
            if (!File.Exists(Path.Combine(DeviceSecurity.DataRoot, "active.json"))) throw new InvalidOperationException("Device recovery journal missing.");
            // Compares by serialized JSON, so every field must equal a current scan entry,
            // including Installed, Available and the catalog identity. For example, a request made
            // when 1.2 was available no longer matches once the catalog offers 1.3.
            var matches = found.Where(p => Json.Serialize(p.Value) == Json.Serialize(requested)).ToArray();
            // Zero matches means the package's state changed since the request was made. Two or
            // more matches cannot arise after Scan's duplicate-id check, and they are rejected
            // anyway.
            if (matches.Length != 1) throw new InvalidOperationException("Exact reviewed device package is no longer eligible.");
            // Options pins the exact PackageVersionId that Scan selected.
            var target = matches[0]; var options = Options(target.Version);
            var operation = manager.UpgradePackageAsync(target.Package, options);
            while (operation.Status == Windows.Foundation.AsyncStatus.Started) System.Threading.Thread.Sleep(200);
            var result = operation.GetResults();
            // ExtendedError is 0 when no extended error code is present. rebootTriggered is always
            // false because nothing here reboots.
            Console.WriteLine(Json.Serialize(new { Status = result.Status.ToString(), ExtendedError = result.ExtendedErrorCode == null ? 0 : result.ExtendedErrorCode.HResult, InstallerError = result.InstallerErrorCode, RebootRequired = result.RebootRequired, rebootTriggered = false, Details = string.Empty }));
            return 0;
        }
        catch (Exception error)
        {
            // Prints one line with the exception type, its HRESULT as eight hex digits and the
            // message; for example, HResult -2147024809 prints as 0x80070057.
            Console.Error.WriteLine(error.GetType().Name + " 0x" + error.HResult.ToString("X8") + ": " + error.Message);
            return 1;
        }
    }
    /// <summary>
    /// Used twice: in Scan to pick the applicable installer and in Main for the upgrade itself, so
    /// both see the same settings. These are system scope, silent mode and accepted agreements,
    /// with hash mismatch, forcing and upgrades to unknown versions refused.
    /// </summary>
    private static InstallOptions Options(PackageVersionId version)
    { var o = Native.Create<InstallOptions>("InstallOptions"); o.put_PackageVersionId(version); o.put_PackageInstallScope(PackageInstallScope.System); o.put_PackageInstallMode(PackageInstallMode.Silent); o.put_AcceptPackageAgreements(true); o.put_AllowHashMismatch(false); o.put_Force(false); o.put_AllowUpgradeToUnknownVersion(false); o.put_BypassIsStoreClientBlockedPolicyCheck(false); o.put_SkipDependencies(false); return o; }
    private static List<Found> Scan(PackageManager manager, bool consent)
    {
        var source = manager.GetPackageCatalogByName("winget");
        // Name, id, argument and type must all equal the expected values under ordinal comparison.
        // Any mismatch aborts the scan instead of skipping the source.
        if (source == null || source.Info.Name != "winget" || source.Info.Id != "Microsoft.Winget.Source_8wekyb3d8bbwe" || source.Info.Argument != "https://cdn.winget.microsoft.com/cache" || source.Info.Type != "Microsoft.PreIndexed.Package") throw new InvalidDataException("Official WinGet source identity did not match.");
        source.put_AcceptSourceAgreements(consent);
        var createOptions = Native.Create<CreateCompositePackageCatalogOptions>("CreateCompositePackageCatalogOptions");
        // The search starts from locally installed packages, limited to system install scope, and
        // relates them to the winget source.
        createOptions.Catalogs.Add(source); createOptions.put_CompositeSearchBehavior(CompositeSearchBehavior.LocalCatalogs); createOptions.put_InstalledScope(PackageInstallScope.System);
        var composite = manager.CreateCompositePackageCatalog(createOptions);
        var connected = composite.Connect(); if (connected.Status != ConnectResultStatus.Ok) throw new InvalidOperationException("Device catalog connection failed: " + connected.Status);
        var options = Native.Create<FindPackagesOptions>("FindPackagesOptions");
        var selector = Native.Create<PackageMatchFilter>("PackageMatchFilter");
        // An empty contains-filter matches every entry, and together with ResultLimit 0 and the
        // WasLimitExceeded check below, a truncated inventory is rejected.
        selector.put_Field(PackageMatchField.CatalogDefault); selector.put_Value(""); selector.put_Option(PackageFieldMatchOption.ContainsCaseInsensitive);
        options.Selectors.Add(selector); options.put_ResultLimit(0);
        var result = connected.PackageCatalog.FindPackages(options);
        if (result.Status != FindPackagesResultStatus.Ok || result.WasLimitExceeded) throw new InvalidOperationException("Device inventory is incomplete.");
        var found = new List<Found>();
        foreach (var match in result.Matches)
        {
            var package = match.CatalogPackage;
            var installed = package.InstalledVersion;
            // Skips, rather than fails on, packages with no installed version, a non-machine
            // scope, no update, or a blank or 'Unknown' version.
            if (installed == null || installed.GetMetadata(PackageVersionMetadataField.InstalledScope) != "Machine" || !package.IsUpdateAvailable || string.IsNullOrWhiteSpace(installed.Version) || installed.Version.Equals("Unknown", StringComparison.OrdinalIgnoreCase)) continue;
            var target = package.DefaultInstallVersion;
            // The target must be strictly newer and on the empty default channel. For example,
            // installed 2.0 with a default of 2.0 is skipped.
            if (target == null || target.CompareToVersion(installed.Version) != CompareResult.Greater || target.Channel != string.Empty) continue;
            var chosen = target.PackageCatalog.Info;
            // Unlike the skips above, a target from a different catalog aborts the whole scan.
            if (chosen.Id != source.Info.Id || chosen.Argument != source.Info.Argument || chosen.Type != source.Info.Type) throw new InvalidDataException("Target source changed.");
            // Finds the single version entry that matches the target's version, channel and
            // catalog; this is the entry the install options pin.
            var versions = package.AvailableVersions.Where(v => v.Version == target.Version && v.Channel == target.Channel && v.PackageCatalogId == chosen.Id).ToArray();
            if (versions.Length != 1) throw new InvalidDataException("Ambiguous exact target version.");
            var selected = target.GetApplicableInstaller(Options(versions[0]));
            // Skips packages whose applicable installer is not system scope or prohibits
            // elevation, since the upgrade runs with System scope.
            if (selected == null || selected.Scope != PackageInstallerScope.System || selected.ElevationRequirement == ElevationRequirement.ElevationProhibited) continue;
            // Source is fixed to 'winget', and PinAwareTarget is always true for entries built
            // here.
            found.Add(new Found { Package = package, Version = versions[0], Value = new Candidate { Package = new Package { Id = package.Id, Name = package.Name, Installed = installed.Version, Available = target.Version, Source = "winget" }, InstalledScope = "machine", CatalogId = chosen.Id, CatalogArgument = chosen.Argument, CatalogType = chosen.Type, PinAwareTarget = true, Channel = target.Channel } });
        }
        // Fails if two entries share an id, compared case-insensitively, which keeps Main's exact
        // match unique.
        if (found.Select(p => p.Value.Package.Id).Distinct(StringComparer.OrdinalIgnoreCase).Count() != found.Count) throw new InvalidDataException("Ambiguous machine package identity.");
        return found;
    }
}
/// <summary>
/// Loads the WinGet library from the host's folder and activates its runtime classes through that
/// module's own DllGetActivationFactory export.
/// </summary>
internal static class Native
{
    [UnmanagedFunctionPointer(CallingConvention.StdCall)]
    private delegate int GetFactory(IntPtr name, [MarshalAs(UnmanagedType.Interface)] out IActivationFactory activation);
    /// <summary>
    /// Set by Initialize; Create needs Initialize to have run first.
    /// </summary>
    private static GetFactory factory;
    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)] private static extern IntPtr LoadLibraryEx(string path, IntPtr file, uint flags);
    [DllImport("kernel32.dll", CharSet = CharSet.Ansi, SetLastError = true)] private static extern IntPtr GetProcAddress(IntPtr library, string name);
    [DllImport("combase.dll", CharSet = CharSet.Unicode)] private static extern int WindowsCreateString(string value, int length, out IntPtr text);
    [DllImport("combase.dll")] private static extern int WindowsDeleteString(IntPtr text);
    /// <summary>
    /// Declares only ActivateInstance, which is enough to create default-constructed instances.
    /// </summary>
    [ComImport, Guid("00000035-0000-0000-C000-000000000046"), InterfaceType(ComInterfaceType.InterfaceIsIInspectable)] private interface IActivationFactory { [return: MarshalAs(UnmanagedType.IInspectable)] object ActivateInstance(); }
    public static void Initialize()
    {
        var module = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Microsoft.Management.Deployment.dll");
        // Loads the library by full path from BaseDirectory, the folder that Main validated for
        // --upgrade.
        var library = LoadLibraryEx(module, IntPtr.Zero, 0x00001000 | 0x00000100); if (library == IntPtr.Zero) throw new System.ComponentModel.Win32Exception(Marshal.GetLastWin32Error());
        var address = GetProcAddress(library, "DllGetActivationFactory"); if (address == IntPtr.Zero) throw new System.ComponentModel.Win32Exception(Marshal.GetLastWin32Error());
        factory = (GetFactory)Marshal.GetDelegateForFunctionPointer(address, typeof(GetFactory));
    }
    /// <summary>
    /// Builds the full class name, so 'PackageManager' becomes
    /// 'Microsoft.Management.Deployment.PackageManager', and passes it as an HSTRING. Failing
    /// HRESULTs become exceptions, and the HSTRING is freed in finally even when activation throws.
    /// </summary>
    public static T Create<T>(string type)
    { var name = "Microsoft.Management.Deployment." + type; IntPtr handle; Marshal.ThrowExceptionForHR(WindowsCreateString(name, name.Length, out handle)); try { IActivationFactory activation; Marshal.ThrowExceptionForHR(factory(handle, out activation)); return (T)activation.ActivateInstance(); } finally { WindowsDeleteString(handle); } }
}
