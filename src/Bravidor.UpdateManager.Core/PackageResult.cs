namespace Bravidor.UpdateManager.Core
{
  /// <summary>The result of running an updater against one package.</summary>
  public record PackageResult(
    PackageUpdate Package,
    UpdateStatus Status,
    int? ExitCode,
    string Message,
    string Output = "");
} // End of namespace Bravidor.UpdateManager.Core
