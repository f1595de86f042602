/*
 * Runs a three-step wizard that edits one device-wide update policy. The exclusions set holds the
 * chosen state across scans, and the grid rows are only a view of it. CaptureSelection folds
 * checkbox edits back into that set before any rebuild or draft. Draft turns the window's state
 * into a validated DevicePolicy. Saving happens only on step 3, through the save delegate. Preview
 * mode uses sample data and has no save delegate.
 */
using Bravidor.UpdateManager.Core;
using System.Collections.ObjectModel;
using System.Security.Principal;
using System.Windows;
using System.Windows.Controls;

namespace Bravidor.UpdateManager.App;

/// <summary>Guided, transactional device-wide setup editor.</summary>
public partial class DeviceSetupWindow : Window
{
    readonly bool preview;
    readonly Func<DevicePolicy, Task>? savePolicy;
    /// <summary>
    /// Case-insensitive package ids. It keeps ids that are not in the current rows, so earlier
    /// exclusions survive a rescan.
    /// </summary>
    readonly HashSet<string> exclusions = new(StringComparer.OrdinalIgnoreCase);
    readonly ObservableCollection<DeviceRow> rows = [];
    /// <summary>
    /// Used as is in preview or when no data folder exists; otherwise replaced by the stored
    /// policy.
    /// </summary>
    DevicePolicy saved = new(1, false, false, false, null, null, null, false);
    int step = 1;
    bool saving;

    /// <summary>
    /// Preview passes a null save delegate, which disables Save.
    /// </summary>
    public DeviceSetupWindow(bool preview = false) : this(preview,
        preview ? null : WindowsDeviceServices.SaveAsync) { }

    DeviceSetupWindow(bool preview, Func<DevicePolicy, Task>? savePolicy)
    {
        InitializeComponent();
        this.preview = preview;
        this.savePolicy = savePolicy;
        SourceInitialized += (_, _) => WindowsServices.ApplyDarkTitleBar(this);
        Closing += OnClosing;
        // Runs before any protected data is read, so a non-administrator never gets a window.
        if (!preview && !Security.DeviceSecurity.IsAdministrator)
            throw new InvalidOperationException(
                "Open device setup through Windows administrator approval.");
        if (!preview && Directory.Exists(Security.DeviceSecurity.DataRoot))
        {
            // Validation comes before reading; ValidatePolicy then throws on a stored policy it
            // rejects, so construction fails instead of editing bad data.
            Security.DeviceSecurity.ValidateData();
            saved = new Storage(Security.DeviceSecurity.DataRoot)
                .Read<DevicePolicy>("device-policy.json") ?? new(1, false, false, false, null, null, null, false);
            DeviceUpdates.ValidatePolicy(saved);
        }
        // ExcludedIds may be null in a stored policy.
        exclusions.UnionWith(saved.ExcludedIds ?? []);
        DeviceEnabledOption.IsChecked = saved.Enabled;
        DeviceAutomaticOption.IsChecked = saved.AutomaticUpdates;
        DeviceAgreementsOption.IsChecked = saved.AcceptAgreements;
        DeviceIdentityOption.IsChecked = saved.IdentityScopeAcknowledged;
        DeviceGrid.ItemsSource = rows;
        DeviceEditorIdentity.Text =
            $"Editing as {WindowsIdentity.GetCurrent().Name}. Copy uses only this account's saved app exclusions; another user's preferences are not read.";
        DeviceSavedSummary.Text = saved.Enabled
            ? "Saved device startup is enabled. Personal schedules and preferences remain separate."
            : "Device startup is off. No existing desktop settings enable it automatically.";
        DeviceSave.IsEnabled = savePolicy is not null;
        // Enabled only when an active.json file exists under the device data root.
        DeviceRecovery.IsEnabled = !preview && File.Exists(Path.Combine(
            Security.DeviceSecurity.DataRoot, "active.json"));
        ApplyStep();
    }

    void ApplyStep()
    {
        DeviceStepLabel.Text = $"Step {step} of 3 · " + (step == 1 ? "Choose device startup"
            : step == 2 ? "Review apps and permission" : "Review and save");
        DeviceTiming.Visibility = step == 1 ? Visibility.Visible : Visibility.Collapsed;
        DevicePolicyPanel.Visibility = step == 2 ? Visibility.Visible : Visibility.Collapsed;
        DeviceReview.Visibility = step == 3 ? Visibility.Visible : Visibility.Collapsed;
        DeviceBack.Visibility = step > 1 ? Visibility.Visible : Visibility.Collapsed;
        DeviceNext.Visibility = step < 3 ? Visibility.Visible : Visibility.Collapsed;
        DeviceSave.Visibility = step == 3 ? Visibility.Visible : Visibility.Collapsed;
        DeviceExclusionSummary.Text = "Remembered device exclusions: " +
            (exclusions.Count == 0 ? "none" : string.Join(", ", exclusions.Order()));
    }

    DevicePolicy Draft()
    {
        // Captures the grid first so unsaved checkbox edits count. Callers catch the exception
        // ValidatePolicy may throw.
        CaptureSelection();
        var draft = new DevicePolicy(1, DeviceEnabledOption.IsChecked == true,
            DeviceAgreementsOption.IsChecked == true, DeviceAutomaticOption.IsChecked == true,
            [.. exclusions.Order()], WindowsServices.Sid, DateTimeOffset.Now,
            DeviceIdentityOption.IsChecked == true);
        DeviceUpdates.ValidatePolicy(draft);
        return draft;
    }

    void CaptureSelection()
    {
        // The first call commits the cell being edited and the second commits its row, so the
        // bound Selected value is current.
        DeviceGrid.CommitEdit();
        DeviceGrid.CommitEdit();
        // A checked row is removed from exclusions and an unchecked row is added. Example:
        // exclusions {A}, with A checked and B unchecked, becomes {B}. Ids with no row are left
        // alone.
        foreach (var row in rows)
            if (row.Selected) exclusions.Remove(row.Package.Id);
            else exclusions.Add(row.Package.Id);
    }

    void OnBack(object sender, RoutedEventArgs e) { step = Math.Max(1, step - 1); ApplyStep(); }

    void OnNext(object sender, RoutedEventArgs e)
    {
        try
        {
            // Only checked when enabling on a real device. A throw leaves the step unchanged and
            // shows the message.
            if (step == 1 && !preview && DeviceEnabledOption.IsChecked == true)
                WindowsDeviceBackend.ValidateRuntime();
            if (step == 2)
            {
                // An invalid draft throws here, so step 3 is never reached with a policy that
                // cannot be saved.
                var draft = Draft();
                DeviceReviewText.Text = draft.Enabled
                    ? "Two minutes after Windows startup, before sign-in, run serial silent updates for eligible machine apps.\n\nExecution identity: SYSTEM. Personal WinGet pins are not inherited.\n\nDevice exclusions: " + (draft.ExcludedIds.Count == 0 ? "none" : string.Join(", ", draft.ExcludedIds)) + "\n\nSource and package agreement handling and device-wide automatic permission are explicitly approved."
                    : "Device startup will be disabled. Local policy and update evidence will be retained.";
            }
            step = Math.Min(3, step + 1);
            DeviceStatus.Text = "Nothing has changed. Review before saving.";
            ApplyStep();
        }
        catch (Exception exception) { DeviceStatus.Text = exception.Message; }
    }

    async void OnScanDevice(object sender, RoutedEventArgs e)
    {
        // Blocks navigation and a second scan until this one finishes.
        DeviceScanButton.IsEnabled = DeviceNavigation.IsEnabled = false;
        try
        {
            IReadOnlyList<DeviceCandidate> found = preview
                ? [
                    new(new("Example.Alpha", "Example Alpha", "1.0", "2.0", "winget"),
                        "machine", "Microsoft.Winget.Source_8wekyb3d8bbwe",
                        "https://cdn.winget.microsoft.com/cache", "Microsoft.PreIndexed.Package", true, ""),
                    new(new("Example.Beta", "Example Beta", "1.0", "2.0", "winget"),
                        "machine", "Microsoft.Winget.Source_8wekyb3d8bbwe",
                        "https://cdn.winget.microsoft.com/cache", "Microsoft.PreIndexed.Package", true, "")
                ]
                : await new WindowsDeviceBackend().ScanAsync(
                    DeviceAgreementsOption.IsChecked == true, CancellationToken.None);
            // Captures first; otherwise checkbox changes on the old rows would be lost when the
            // rows are cleared.
            CaptureSelection();
            rows.Clear();
            foreach (var candidate in found)
                rows.Add(new(candidate.Package, !exclusions.Contains(candidate.Package.Id)));
            DeviceStatus.Text = $"{rows.Count} eligible machine updates. Newly found apps are selected; uncheck any to exclude.";
            ApplyStep();
        }
        catch (Exception exception) { DeviceStatus.Text = exception.Message; }
        finally { DeviceScanButton.IsEnabled = DeviceNavigation.IsEnabled = true; }
    }

    void OnCopyExclusions(object sender, RoutedEventArgs e)
    {
        try
        {
            CaptureSelection();
            var settings = preview
                ? new AppSettings(false, true, null, false, "19:00", false, false, true, ["Example.Beta"])
                : new Storage(App.DataRoot).Settings();
            // Merging only adds, so device exclusions already chosen are kept.
            if (settings.RememberSelection)
                exclusions.UnionWith(settings.ExcludedPackageIds ?? []);
            foreach (var row in rows)
                if (exclusions.Contains(row.Package.Id)) row.Selected = false;
            DeviceGrid.Items.Refresh();
            ApplyStep();
            DeviceStatus.Text = "This account's remembered exclusions were copied for review. Another user's preferences and WinGet pins were not copied or inherited.";
        }
        catch (Exception exception) { DeviceStatus.Text = exception.Message; }
    }

    async void OnSave(object sender, RoutedEventArgs e)
    {
        // Stops preview, early steps and a second click while a save is running.
        if (savePolicy is null || step != 3 || saving) return;
        saving = true;
        DeviceNavigation.IsEnabled = false;
        try
        {
            var draft = Draft();
            await savePolicy(draft);
            // Updated only after the delegate succeeds, so a failed save leaves the earlier
            // summary in place.
            saved = draft;
            DeviceSavedSummary.Text = saved.Enabled
                ? "Device startup is enabled. It will run after a future Windows startup."
                : "Device startup is disabled.";
            DeviceStatus.Text = "Protected policy and Windows task were saved and verified. No update was started now.";
        }
        catch (Exception exception) { DeviceStatus.Text = exception.Message; }
        finally { saving = false; DeviceNavigation.IsEnabled = true; }
    }

    void OnClosing(object? sender, System.ComponentModel.CancelEventArgs e)
    {
        if (!saving) return;
        // Keeps the window open while the save delegate is still running.
        e.Cancel = true;
        DeviceStatus.Text = "Wait for device configuration and any rollback to finish before closing.";
    }

    void OnReviewRecovery(object sender, RoutedEventArgs e)
    {
        if (preview) return;
        try
        {
            Security.DeviceSecurity.ValidateData();
            // Nothing is archived unless the user confirms with Yes.
            if (MessageBox.Show("Inspect installer activity and the retained device logs first. Continue only after confirming the earlier installer has finished and reviewing its outcome. Archive this hold?", "Review interrupted device update", MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes)
                return;
            new Storage(Security.DeviceSecurity.DataRoot).ClearRecovery();
            DeviceRecovery.IsEnabled = false;
            DeviceStatus.Text = "Interrupted-run evidence was archived. No update was started.";
        }
        catch (Exception exception) { DeviceStatus.Text = exception.Message; }
    }

    /// <summary>
    /// Plain bound row without change notification. Selected reaches exclusions only through
    /// CaptureSelection.
    /// </summary>
    public sealed class DeviceRow(PackageUpdate package, bool selected)
    {
        public PackageUpdate Package { get; } = package;
        public bool Selected { get; set; } = selected;
    }
}
