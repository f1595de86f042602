using System;

namespace Bravidor.UpdateManager.Core
{
  /// <summary>A scheduled run, with the number of available updates and the report of the updates.</summary>
  public record ScheduledRunReport(DateTimeOffset Started, int AvailableUpdates, RunReport Updates);
} // End of namespace Bravidor.UpdateManager.Core
