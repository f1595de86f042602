namespace Bravidor.UpdateManager.Core
{
  /// <summary>Outcome of running an external command.</summary>
  public record ProcessResult(
    int ExitCode,
    string Output,
    string Error = "",
    bool TimedOut = false);
} // End of namespace Bravidor.UpdateManager.Core
