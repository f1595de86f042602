/*
 * Defines the outcome states a package update can end in.
 */
namespace Bravidor.UpdateManager.Core;
public enum UpdateStatus { Pending, Running, Updated, AlreadyCurrent, Failed, NeedsAdmin, NeedsReview, RestartRequired, Skipped }
