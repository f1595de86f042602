/*
 * Records for a device update policy, whose defaults leave updates disabled and unreviewed, and
 * for a candidate pairing a package update with its catalog details.
 */
namespace Bravidor.UpdateManager.Core;

public record DevicePolicy(int Schema = 1, bool Enabled = false, bool AcceptAgreements = false,
    bool AutomaticUpdates = false, List<string>? ExcludedIds = null,
    string? ReviewedBySid = null, DateTimeOffset? ReviewedAt = null,
    bool IdentityScopeAcknowledged = false);

public record DeviceCandidate(PackageUpdate Package, string InstalledScope, string CatalogId,
    string CatalogArgument, string CatalogType, bool PinAwareTarget, string Channel = "");
