namespace Bravidor.UpdateManager.Core
{
  /// <summary>Options that control how updates are run.</summary>
  public record RunOptions(
    bool Silent = true,
    bool AcceptAgreements = false,
    bool UserScopeOnly = false);
} // End of namespace Bravidor.UpdateManager.Core
