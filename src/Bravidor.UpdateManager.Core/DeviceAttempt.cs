/*
 * Holds one backend upgrade outcome, which DeviceUpdates.Classify turns into a PackageResult.
 */
namespace Bravidor.UpdateManager.Core;

public record DeviceAttempt(string Status, int ExtendedError = 0, uint InstallerError = 0, bool RebootRequired = false, bool TimedOut = false, string Details = "");
