using System;
using System.Collections.Generic;
using System.Linq;

namespace Bravidor.UpdateManager.Core
{
  /// <summary>User-facing application settings.</summary>
  public record AppSettings(
    bool AcceptAgreements = false,
    bool Silent = true,
    List<string> ScheduledIds = null,
    bool ScheduledUpdates = false,
    string ScheduleTime = "19:00",
    bool AutomaticUpdatesEnabled = false,
    bool ScheduledAllEligible = false,
    bool RememberSelection = false,
    List<string> ExcludedPackageIds = null)
    {
      /// <summary>True when <paramref name="id"/> should be skipped because of
      /// remembered selection. Match is case-insensitive.</summary>
      public bool IsExcluded(string id)
      {
        // Exclusions apply only while the selection is remembered, so clearing RememberSelection
        // re-includes every package without losing the stored list.
        if(!RememberSelection)
          return false;
        // A null ExcludedPackageIds list excludes nothing.
        return ExcludedPackageIds?.Contains(id, StringComparer.OrdinalIgnoreCase) ?? false;
      }
    }
} // End of namespace Bravidor.UpdateManager.Core
