/*
 * Describes one package with installed and available versions; Source defaults to winget.
 */
namespace Bravidor.UpdateManager.Core;

public record PackageUpdate(string Id,string Name,string Installed,string Available,string Source="winget");
