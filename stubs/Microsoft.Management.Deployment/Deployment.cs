// Compile stand-in for WinGet's COM API (Microsoft.Management.Deployment) and the one
// Windows.Foundation type that the DeviceHost uses. It holds only the types and members that
// src/Bravidor.UpdateManager.Security/Program.cs calls, with no behaviour: on Windows the host
// activates the real API through WinRT (Native); here it only lets the host build.
using System;
using System.Collections.Generic;

namespace Windows.Foundation
{
    /// <summary>
    /// In this stub AsyncStatus has only Started; the real Windows.Foundation enum also has
    /// Completed, Canceled and Error.
    /// </summary>
    public enum AsyncStatus { Started }
    public interface IAsyncOperation<TResult> { AsyncStatus Status { get; } TResult GetResults(); }
}

namespace Microsoft.Management.Deployment
{
    /// <summary>
    /// Each of these enums has a single member here, so it is always 0. The real API defines more
    /// members, and values such as PackageInstallScope.System are not 0 there.
    /// </summary>
    public enum CompositeSearchBehavior { LocalCatalogs }
    public enum PackageInstallScope { System }
    public enum PackageInstallMode { Silent }
    public enum ConnectResultStatus { Ok }
    public enum PackageMatchField { CatalogDefault }
    public enum PackageFieldMatchOption { ContainsCaseInsensitive }
    public enum FindPackagesResultStatus { Ok }
    public enum PackageVersionMetadataField { InstalledScope }
    public enum CompareResult { Greater }
    public enum PackageInstallerScope { System }
    public enum ElevationRequirement { ElevationProhibited }
    // The names that DeviceUpdates.Classify reads from the host's Status.
    public enum InstallResultStatus { Ok, BlockedByPolicy, CatalogError, InternalError, InvalidOptions, DownloadError, InstallError, ManifestError, NoApplicableInstallers, NoApplicableUpgrade, PackageAgreementsNotAccepted }

    /// <summary>
    /// These are interfaces with no implementation here; in the real API they are runtime classes
    /// that can be activated.
    /// </summary>
    public interface PackageManager
    {
        string Version { get; }
        PackageCatalogReference GetPackageCatalogByName(string name);
        PackageCatalogReference CreateCompositePackageCatalog(CreateCompositePackageCatalogOptions options);
        Windows.Foundation.IAsyncOperation<InstallResult> UpgradePackageAsync(CatalogPackage package, InstallOptions options);
    }
    public interface PackageCatalogInfo { string Name { get; } string Id { get; } string Argument { get; } string Type { get; } }
    public interface PackageCatalogReference { PackageCatalogInfo Info { get; } void put_AcceptSourceAgreements(bool value); ConnectResult Connect(); }
    public interface CreateCompositePackageCatalogOptions
    {
        IList<PackageCatalogReference> Catalogs { get; }
        void put_CompositeSearchBehavior(CompositeSearchBehavior value);
        void put_InstalledScope(PackageInstallScope value);
    }
    public interface ConnectResult { ConnectResultStatus Status { get; } PackageCatalog PackageCatalog { get; } }
    public interface PackageCatalog { PackageCatalogInfo Info { get; } FindPackagesResult FindPackages(FindPackagesOptions options); }
    public interface FindPackagesOptions { IList<PackageMatchFilter> Selectors { get; } void put_ResultLimit(uint value); }
    public interface PackageMatchFilter { void put_Field(PackageMatchField value); void put_Value(string value); void put_Option(PackageFieldMatchOption value); }
    public interface FindPackagesResult { FindPackagesResultStatus Status { get; } bool WasLimitExceeded { get; } IReadOnlyList<MatchResult> Matches { get; } }
    public interface MatchResult { CatalogPackage CatalogPackage { get; } }
    public interface CatalogPackage
    {
        string Id { get; }
        string Name { get; }
        PackageVersionInfo InstalledVersion { get; }
        PackageVersionInfo DefaultInstallVersion { get; }
        bool IsUpdateAvailable { get; }
        IReadOnlyList<PackageVersionId> AvailableVersions { get; }
    }
    public interface PackageVersionInfo
    {
        string Version { get; }
        string Channel { get; }
        PackageCatalog PackageCatalog { get; }
        string GetMetadata(PackageVersionMetadataField field);
        CompareResult CompareToVersion(string version);
        PackageInstallerInfo GetApplicableInstaller(InstallOptions options);
    }
    public interface PackageVersionId { string Version { get; } string Channel { get; } string PackageCatalogId { get; } }
    public interface PackageInstallerInfo { PackageInstallerScope Scope { get; } ElevationRequirement ElevationRequirement { get; } }
    public interface InstallOptions
    {
        void put_PackageVersionId(PackageVersionId value);
        void put_PackageInstallScope(PackageInstallScope value);
        void put_PackageInstallMode(PackageInstallMode value);
        void put_AcceptPackageAgreements(bool value);
        void put_AllowHashMismatch(bool value);
        void put_Force(bool value);
        void put_AllowUpgradeToUnknownVersion(bool value);
        void put_BypassIsStoreClientBlockedPolicyCheck(bool value);
        void put_SkipDependencies(bool value);
    }
    public interface InstallResult { InstallResultStatus Status { get; } Exception ExtendedErrorCode { get; } uint InstallerErrorCode { get; } bool RebootRequired { get; } }
}
