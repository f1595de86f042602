/*
 * Applies a reviewed device policy by writing the policy file and then registering, verifying or
 * removing the owned device task through the registration interface. SaveAsync validates both the
 * proposed and the stored policy, refuses to run while storage needs recovery, and hands disabled
 * policies to RevokeAsync. Each path ends by writing either a configuration receipt or a failure
 * record. A failed enable restores the earlier policy file and task before rethrowing.
 */
using System.Text.Json;

namespace Bravidor.UpdateManager.Core;

public sealed class UncertainDeviceTaskException(string message) : IOException(message);

public sealed class DevicePolicyCoordinator(Storage storage, IDeviceTaskRegistration tasks) {
    public async Task SaveAsync(DevicePolicy proposed) {
        DeviceUpdates.ValidatePolicy(proposed);
        using var _ = storage.Acquire();
        if (storage.NeedsRecovery) {
            throw new InvalidOperationException("Review the interrupted device update before changing its schedule.");
        }
        var previous = storage.Read<DevicePolicy>("device-policy.json");
        if (previous is not null) {
            DeviceUpdates.ValidatePolicy(previous);
        }
        if (!proposed.Enabled) {
            await RevokeAsync(proposed);
            return;
        }
        // Captured before registering so a failed attempt can re-register this exact task, or
        // remove a new one when none existed.
        var oldTask = await tasks.ReadOwnedAsync();
        storage.Write("device-policy.json", proposed);
        try {
            await tasks.RegisterAsync();
            // Enabled is always true on this path, so this check requires the owned task to be
            // readable after registration.
            if (proposed.Enabled != (await tasks.ReadOwnedAsync() is not null)) {
                throw new InvalidOperationException("Windows task verification did not match the reviewed policy.");
            }
            storage.Write("configuration-receipt.json", new {
                AppliedAt = DateTimeOffset.Now, proposed.Enabled, proposed.ReviewedBySid, RunnerSid = "SYSTEM",
                Rollback = false
            });
        } catch (Exception failure) {
            if (previous is null) {
                // With no earlier policy, the newly written file is deleted rather than left in
                // place.
                File.Delete(Path.Combine(storage.Root, "device-policy.json"));
            } else {
                storage.Write("device-policy.json", previous);
            }
            // An uncertain task state from the forward path counts as a rollback failure even if
            // the steps below succeed, so the caller receives the AggregateException.
            Exception? rollbackFailure = failure is UncertainDeviceTaskException ? failure : null;
            try {
                var currentTask = await tasks.ReadOwnedAsync();
                if (oldTask is not null) {
                    await tasks.RegisterAsync(oldTask);
                } else if (currentTask is not null) {
                    await tasks.RemoveOwnedAsync();
                }
                // Rollback is verified by presence only: an owned task must exist exactly when one
                // existed before the attempt.
                if ((oldTask is not null) != (await tasks.ReadOwnedAsync() is not null)) {
                    throw new InvalidOperationException("Device task rollback needs review.");
                }
            } catch (Exception rollback) {
                rollbackFailure = rollback;
            }
            storage.Write("configuration-failure.json", new {
                At = DateTimeOffset.Now, failure.Message, Rollback = true,
                Restored = rollbackFailure is null, RollbackMessage = rollbackFailure?.Message
            });
            if (rollbackFailure is not null) {
                throw new AggregateException("Device policy was restored; task rollback needs administrator review. No foreign task was changed.",
                    failure, rollbackFailure);
            }
            // Rollback succeeded, so the original exception is rethrown with its stack trace
            // intact.
            throw;
        }
    }

    async Task RevokeAsync(DevicePolicy proposed) {
        // The disabled policy is written first and stays in place even if task removal fails; the
        // failure record then reports Restored as false.
        storage.Write("device-policy.json", proposed);
        try {
            if (await tasks.ReadOwnedAsync() is not null) {
                await tasks.RemoveOwnedAsync();
            }
            // The task is read again after removal, since only a missing task counts as success.
            if (await tasks.ReadOwnedAsync() is not null) {
                throw new InvalidOperationException("Device task removal could not be verified.");
            }
            storage.Write("configuration-receipt.json", new {
                AppliedAt = DateTimeOffset.Now, proposed.Enabled, proposed.ReviewedBySid, RunnerSid = "SYSTEM",
                Rollback = false, TaskRemoved = true
            });
        } catch (Exception failure) {
            storage.Write("configuration-failure.json", new {
                At = DateTimeOffset.Now, failure.Message, proposed.Enabled, Rollback = true,
                TaskRemoved = false, Restored = false, RollbackMessage = failure.Message
            });
            throw new InvalidOperationException("Device updates are disabled; task cleanup needs administrator review.", failure);
        }
    }
}
