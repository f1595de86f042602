using System;
using System.Collections.Generic;

namespace Bravidor.UpdateManager.Core
{
  /// <summary>A record of a run and the results for each package.</summary>
  public record RunReport(string Id, DateTimeOffset Started, List<PackageResult> Results);
} // End of namespace Bravidor.UpdateManager.Core
