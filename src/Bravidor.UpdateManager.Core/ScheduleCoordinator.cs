/*
 * Saves or clears the daily update schedule in settings.json while holding the storage lock,
 * keeping that file in step with an external registration step. SaveAsync validates the proposal,
 * writes the merged settings, then awaits the registration callback; if the callback throws, it
 * restores the earlier file, or deletes it when none existed, and rethrows. RemoveAsync awaits the
 * removal callback first and only then writes settings with scheduling turned off, so a failed
 * removal leaves the file unchanged.
 */
namespace Bravidor.UpdateManager.Core;

public sealed class ScheduleCoordinator(Storage storage)
{
    public async Task SaveAsync(AppSettings proposed, Func<Task> register, bool approveAllEligible = false, bool? automaticUpdatePermission = null)
    {
        if (!TimeOnly.TryParseExact(proposed.ScheduleTime, "HH:mm", out _))
            throw new InvalidOperationException("Use a daily time in 24-hour HH:mm format, such as 19:00.");
        // A null ScheduledIds makes the count test false, so a schedule needs either all-eligible
        // mode or at least one selected id.
        if (proposed.ScheduledUpdates && (!proposed.AcceptAgreements || !(proposed.ScheduledAllEligible || proposed.ScheduledIds?.Count > 0)))
            throw new InvalidOperationException("Scheduled updates require agreement approval and a selected app list or all-app permission.");
        using var lease = storage.Acquire();
        // Recorded before anything is written so the rollback can choose between restoring the
        // earlier file and deleting the new one.
        var existed = File.Exists(Path.Combine(storage.Root, "settings.json"));
        var previous = storage.Settings();
        var automaticGranted = approveAllEligible && proposed.ScheduledUpdates && proposed.ScheduledAllEligible;
        // ?? binds looser than ||, so an explicit permission argument wins; otherwise the saved
        // flag or a fresh grant enables it. Example: argument null, saved false, approval
        // requested for an all-eligible schedule gives true.
        var automatic = automaticUpdatePermission ?? previous.AutomaticUpdatesEnabled || automaticGranted;
        if (automatic && !proposed.AcceptAgreements) throw new InvalidOperationException("Approve agreement handling before enabling automatic updates.");
        if (proposed.ScheduledUpdates && proposed.ScheduledAllEligible && !automatic)
            throw new InvalidOperationException("Save automatic update permission before scheduling all eligible apps.");
        storage.Write("settings.json", previous with { AcceptAgreements = proposed.AcceptAgreements, ScheduledIds = proposed.ScheduledIds, ScheduledUpdates = proposed.ScheduledUpdates, ScheduleTime = proposed.ScheduleTime, AutomaticUpdatesEnabled = automatic, ScheduledAllEligible = proposed.ScheduledUpdates && proposed.ScheduledAllEligible });
        try { await register(); }
        catch { if (existed) storage.Write("settings.json", previous); else File.Delete(Path.Combine(storage.Root, "settings.json")); throw; }
    }
    public async Task<AppSettings> RemoveAsync(Func<Task> remove)
    {
        using var lease = storage.Acquire();
        var previous = storage.Settings();
        await remove();
        var saved = previous with { ScheduledUpdates = false, ScheduledAllEligible = false, ScheduledIds = [] };
        storage.Write("settings.json", saved);
        return saved;
    }
}
