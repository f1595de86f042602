/*
 * Provides the WPF window that lists packages with available updates, lets the user choose which
 * to install, and drives UpdateEngine scans and runs, while saving options, exclusions and the
 * daily schedule through Storage. Long operations pass through Guard, which uses the busy flag to
 * refuse overlapping work, disables controls, reports exceptions in the status line and Activity
 * log, and disposes the stop token afterwards. Runs report progress through ShowPackageResult,
 * which updates the matching grid row or appends a new one. Checkbox changes feed
 * sessionExclusions and, when remembering is on, the stored exclusion list. The Automation tab is
 * a three-step wizard whose draft settings GetScheduleDraft validates before ScheduleCoordinator
 * saves them.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Security.Principal;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using Bravidor.UpdateManager.Core;

namespace Bravidor.UpdateManager.App;

public partial class MainWindow : Window
{
    private readonly Storage storage;
    private readonly UpdateEngine engine;
    private readonly bool demo;
    private readonly ObservableCollection<PackageRow> rows = [];
    /// <summary>
    /// Cancellation source for the current run. It is created just before a run starts, cancelled
    /// by Stop or by closing, and disposed and set to null in Guard's finally block, so it is null
    /// whenever nothing is running.
    /// </summary>
    private CancellationTokenSource? stop;
    /// <summary>
    /// True while Guard is running an action. Guard, OnDeviceSetup, OnRecovery, OnClosing and
    /// RefreshRecoveryControls all check it.
    /// </summary>
    private bool busy;
    /// <summary>
    /// Null until the first ConfigureViewport call, so that first call always applies a layout.
    /// After that, only a change between compact and regular restyles the window.
    /// </summary>
    private bool? compactLayout;
    /// <summary>
    /// Last height passed to ConfigureViewport. Tab changes reuse it because the intro card's
    /// visibility depends on both the height and the selected tab.
    /// </summary>
    private double viewportHeight = 820;
    /// <summary>
    /// Row style from the markup, captured before ConfigureViewport replaces RowStyle. Each restyle
    /// derives from this one rather than from a previously generated style.
    /// </summary>
    private Style? baseRowStyle;
    private AppSettings settings;
    /// <summary>
    /// IDs of packages the user has unchecked, compared case-insensitively. AddPackage uses it to
    /// preselect rows, so exclusions carry across rescans within a session.
    /// </summary>
    private readonly HashSet<string> sessionExclusions = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Set while SetSelection changes every row. It stops each row's handler from saving, so
    /// SetSelection can save once for the whole batch.
    /// </summary>
    private bool applyingSelection;
    /// <summary>
    /// Current wizard step: 1 chooses the time, 2 chooses the policy, 3 reviews and saves.
    /// </summary>
    private int automationStep = 1;

    /// <summary>
    /// Reads settings once, builds the engine with a demo runner or a WinGet runner, and copies the
    /// stored options into the controls. Demo mode disables schedule saving and starts a scan as
    /// soon as the window loads.
    /// </summary>
    public MainWindow(Storage storage, bool demo)
    {
        InitializeComponent();
        SourceInitialized += (_, _) => WindowsServices.ApplyDarkTitleBar(this);
        this.storage = storage;
        this.demo = demo;
        // Must be captured here, before any ConfigureViewport call swaps in a generated row style.
        baseRowStyle = PackagesGrid.RowStyle;
        settings = storage.Settings();
        engine = new UpdateEngine(demo ? new DemoRunner() : new WinGetRunner(), storage);
        PackagesGrid.ItemsSource = rows;
        AgreementsOption.IsChecked = settings.AcceptAgreements;
        SilentOption.IsChecked = settings.Silent;
        RememberSelectionOption.IsChecked = settings.RememberSelection;
        // Saved exclusions are loaded only when remembering is on; otherwise every scanned package
        // starts checked.
        if (settings.RememberSelection)
            sessionExclusions.UnionWith(settings.ExcludedPackageIds ?? []);
        ScheduleTime.Text = settings.ScheduleTime;
        ApplyAutomationSettings();
        SetAutomationStep(1);
        Tabs.SelectionChanged += OnTabChanged;
        VersionLabel.Text = $"Version {AppRelease.InstalledVersion}";
        var showHelp = new RoutedCommand();
        InputBindings.Add(new KeyBinding(showHelp, Key.F1, ModifierKeys.None));
        CommandBindings.Add(new CommandBinding(showHelp, OnShowHelp));
        AccountLabel.Text = demo ? "PREVIEW DATA • no software changes • schedule disabled"
            : WindowsServices.IsAdministrator ? "Administrator session • package installers can change this PC"
            : "Standard session • administrator approval is available when needed";
        // Elevation is offered only outside demo mode and only to a non-administrator session.
        // Guard's finally block restores this same rule.
        AdminButton.IsEnabled = !demo && !WindowsServices.IsAdministrator;
        RefreshRecoveryControls();
        SaveScheduleButton.IsEnabled = !demo;
        ExistingScheduleActions.IsEnabled = !demo;
        if (storage.NeedsRecovery)
            StatusText.Text = "An interrupted run needs review. Further updates are on hold.";
        var recent = storage.RecentActivity();
        // A trailing newline is added so that later AppendText calls start on a fresh line.
        Activity.Text = recent.Count == 0 ? "No update reports yet. Results will appear here after you run selected updates."
            : string.Join(Environment.NewLine, recent) + Environment.NewLine;
        // Shrinks the window to fit the work area with a 24-pixel allowance. For example, a
        // 1366-wide work area caps Width at 1342, while a smaller design width is kept unchanged.
        Loaded += (_, _) => { Width = Math.Min(Width, SystemParameters.WorkArea.Width - 24); Height = Math.Min(Height, SystemParameters.WorkArea.Height - 24); };
        // In demo mode OnScan runs on Loaded, so preview rows appear without a click.
        if (demo) Loaded += OnScan;
    }

    private void OnSizeChanged(object sender, SizeChangedEventArgs e) => ConfigureViewport(ActualHeight);

    private void OnTabChanged(object sender, SelectionChangedEventArgs e)
    {
        // SelectionChanged bubbles up from nested selectors such as the DataGrid. The reference
        // check reacts only to the Tabs control's own changes.
        if (ReferenceEquals(e.Source, Tabs))
            ConfigureViewport(viewportHeight);
    }

    /// <summary>
    /// Shows the intro card only at 740 or more pixels high and only on the Updates tab, and
    /// switches to compact below 650. For example, 700 hides the card but keeps the regular layout,
    /// while 600 is compact with 12-point text.
    /// </summary>
    public void ConfigureViewport(double height)
    {
        if (RootLayout is null || IntroCard is null) return;
        viewportHeight = height;
        IntroCard.Visibility = height >= 740 && Tabs.SelectedItem == UpdatesTab
            ? Visibility.Visible : Visibility.Collapsed;
        var compact = height < 650;
        // Skips the restyle when the compact state has not changed, so ordinary resizes do not
        // rebuild styles.
        if (compactLayout == compact) return;
        compactLayout = compact;
        FontSize = compact ? 12 : 14;
        RootLayout.Margin = new Thickness(compact ? 12 : 20);
        BrandLabel.Visibility = compact ? Visibility.Collapsed : Visibility.Visible;
        ProductTitle.FontSize = compact ? 22 : 26;
        ProductTitle.Margin = compact ? new Thickness(0, 0, 0, 4) : new Thickness(0, 4, 0, 6);
        SourceNote.Visibility = compact ? Visibility.Collapsed : Visibility.Visible;
        OptionsPanel.Margin = compact ? new Thickness(0, 4, 0, 6) : new Thickness(0, 8, 0, 10);
        SilentOption.Margin = compact ? new Thickness(0, 3, 22, 3) : new Thickness(0, 8, 22, 8);
        AgreementsOption.Margin = compact ? new Thickness(0, 3, 0, 3) : new Thickness(0, 8, 0, 8);
        UpdatesPanel.Margin = new Thickness(0, compact ? 8 : 18, 0, 0);
        StatusPanel.Padding = new Thickness(compact ? 8 : 12);
        StatusPanel.Margin = new Thickness(0, compact ? 8 : 12, 0, 0);
        // Also includes the admin, stop and status-recovery buttons, which sit outside the Actions
        // panel.
        foreach (var button in Actions.Children.OfType<Button>().Append(AdminButton).Append(StopButton).Append(StatusRecoveryButton))
        {
            button.MinHeight = compact ? 32 : 40;
            button.Padding = compact ? new Thickness(10, 6, 10, 6) : new Thickness(16, 10, 16, 10);
        }
        foreach (var tab in Tabs.Items.OfType<TabItem>())
            tab.Padding = compact ? new Thickness(12, 7, 12, 7) : new Thickness(18, 10, 18, 10);
        // A new Style is built each time, based on the captured markup style, because WPF seals a
        // style once it is in use.
        var rowStyle = new Style(typeof(DataGridRow), baseRowStyle);
        rowStyle.Setters.Add(new Setter(MinHeightProperty, compact ? 34.0 : 46.0));
        PackagesGrid.RowStyle = rowStyle;
        // Bases the header style on the theme's implicit header style when one exists, so only the
        // padding changes.
        var headerStyle = new Style(typeof(DataGridColumnHeader), TryFindResource(typeof(DataGridColumnHeader)) as Style);
        headerStyle.Setters.Add(new Setter(PaddingProperty, compact ? new Thickness(8, 6, 8, 6) : new Thickness(12)));
        PackagesGrid.ColumnHeaderStyle = headerStyle;
    }

    private async Task Guard(Func<Task> action)
    {
        // A second click while an action is running is ignored without any message.
        if (busy) return;
        busy = true;
        Actions.IsEnabled = false;
        ScheduleActions.IsEnabled = false;
        AutomaticActions.IsEnabled = false;
        AdminButton.IsEnabled = false;
        ExistingScheduleActions.IsEnabled = false;
        RememberSelectionOption.IsEnabled = false;
        PackagesGrid.IsEnabled = false;
        AgreementsOption.IsEnabled = false;
        SilentOption.IsEnabled = false;
        // Runs after busy is set, so the recovery buttons are disabled for the duration of the
        // action.
        RefreshRecoveryControls();
        try { await action(); }
        catch (OperationCanceledException) when (stop?.IsCancellationRequested == true)
        {
            StatusText.Text = "Stopped before starting another update.";
        }
        catch (Exception ex)
        {
            StatusText.Text = ex.Message;
            Activity.AppendText($"{DateTime.Now:T}  {ex.Message}\n");
        }
        finally
        {
            busy = false;
            Actions.IsEnabled = true;
            ScheduleActions.IsEnabled = true;
            AutomaticActions.IsEnabled = true;
            // Schedule management stays disabled in demo mode, and the Stop button is always reset
            // because the run has ended.
            ExistingScheduleActions.IsEnabled = !demo;
            RememberSelectionOption.IsEnabled = true;
            PackagesGrid.IsEnabled = true;
            AgreementsOption.IsEnabled = true;
            SilentOption.IsEnabled = true;
            AdminButton.IsEnabled = !demo && !WindowsServices.IsAdministrator;
            StopButton.IsEnabled = false;
            RefreshRecoveryControls();
            stop?.Dispose();
            stop = null;
        }
    }

    /// <summary>
    /// Saves both option checkboxes through ChangeSettings and keeps the returned settings as the
    /// window's current copy.
    /// </summary>
    private void PersistOptions() =>
        settings = storage.ChangeSettings(current => current with
        {
            AcceptAgreements = AgreementsOption.IsChecked == true,
            Silent = SilentOption.IsChecked == true,
        });

    /// <summary>
    /// Maps two stored flags onto three mutually exclusive options: ScheduledUpdates false means
    /// scan only; true with ScheduledAllEligible means all eligible apps; true without it means the
    /// selected IDs.
    /// </summary>
    private void ApplyAutomationSettings()
    {
        AutomaticUpdatesOption.IsChecked = settings.AutomaticUpdatesEnabled;
        ScheduleAgreementsOption.IsChecked = settings.AcceptAgreements;
        ScheduleScanOption.IsChecked = !settings.ScheduledUpdates;
        ScheduledUpdatesOption.IsChecked = settings.ScheduledUpdates && !settings.ScheduledAllEligible;
        ScheduledAllOption.IsChecked = settings.ScheduledUpdates && settings.ScheduledAllEligible;
        ScheduleSummary.Text = !settings.ScheduledUpdates ? "No automatic installations in the saved schedule."
            : settings.ScheduledAllEligible
                ? $"Saved at {settings.ScheduleTime}. Updates for all eligible apps except remembered exclusions."
                : $"Saved at {settings.ScheduleTime}. Selected apps: {string.Join(", ", settings.ScheduledIds ?? [])}";
    }

    private async void OnSaveAutomatic(object sender, RoutedEventArgs e) =>
        await Guard(() =>
        {
            // Automatic updates are stored per Windows user, so an administrator session refuses
            // to save them.
            if (!demo && WindowsServices.IsAdministrator)
                throw new InvalidOperationException("Reopen normally to save automatic updates for your Windows user.");
            settings = storage.SaveAutomaticPreference(
                AutomaticUpdatesOption.IsChecked == true,
                ScheduleAgreementsOption.IsChecked == true);
            // The agreement choice is shared setting, so the Updates tab checkbox is synced with
            // what was saved.
            AgreementsOption.IsChecked = settings.AcceptAgreements;
            ApplyAutomationSettings();
            StatusText.Text = settings.AutomaticUpdatesEnabled
                ? "Automatic update permission saved."
                : "Automatic update permission removed.";
            return Task.CompletedTask;
        });

    private async void OnAutomaticUpdate(object sender, RoutedEventArgs e) =>
        await Guard(async () =>
        {
            if (!demo && WindowsServices.IsAdministrator)
                throw new InvalidOperationException("Reopen normally to use Auto update. Use selected updates for administrator work.");
            // Rows are cleared so the grid shows only results from this run; ShowPackageResult
            // adds a row for each package it reports.
            rows.Clear();
            StatusText.Text = "Checking eligible apps for automatic updates…";
            stop = new CancellationTokenSource();
            StopButton.IsEnabled = true;
            var report = await engine.RunAutomaticAsync(ShowPackageResult, stop.Token);
            ShowRunSummary(report.Updates, report.AvailableUpdates);
        });

    /// <summary>
    /// Finds the row by package ID. When none exists, for example after rows.Clear in an automatic
    /// run, it appends one, and rows[^1] is that new row.
    /// </summary>
    private void ShowPackageResult(PackageResult result)
    {
        var row = rows.FirstOrDefault(r => r.Package.Id == result.Package.Id);
        if (row is null)
        {
            AddPackage(result.Package);
            row = rows[^1];
        }
        row.SetResult(result);
        StatusText.Text = $"{result.Package.Name}: {result.Message}";
        Activity.AppendText($"{DateTime.Now:T}  {result.Package.Id}  {result.Status}: {result.Message}\n");
        Activity.ScrollToEnd();
    }

    /// <summary>
    /// Passing eligible = 0 gives the "none found" text. The suffix is chosen in priority order: a
    /// recovery hold first, then a restart request, then a user stop.
    /// </summary>
    private void ShowRunSummary(RunReport report, int? eligible = null)
    {
        var summary = eligible == 0
            ? "No eligible current-user updates found."
            : $"Run finished: {report.Results.Count} results. Review the Result column and Activity tab.";
        StatusText.Text = summary + (storage.NeedsRecovery ? " Recovery review is required."
            : report.Results.Any(r => r.Status == UpdateStatus.RestartRequired) ? " Restart when you are ready."
            : stop?.IsCancellationRequested == true ? " Stopped before starting another update." : "");
    }

    private async Task Scan()
    {
        Tabs.SelectedItem = UpdatesTab;
        // Saved first so the scan uses the agreement checkbox's current value.
        PersistOptions();
        rows.Clear();
        StatusText.Text = "Checking Microsoft WinGet for available updates…";
        // The scan receives the agreement setting, so the list it returns can depend on that
        // approval.
        var found = await engine.ScanAsync(settings.AcceptAgreements);
        foreach (var package in found) AddPackage(package);
        StatusText.Text = $"{rows.Count} eligible updates found. Uncheck any apps you want to skip.";
    }

    private async void OnScan(object sender, RoutedEventArgs e) => await Guard(Scan);

    private void AddPackage(PackageUpdate package)
    {
        // A row starts unchecked if its ID is in sessionExclusions, so a rescan keeps earlier
        // unchecks.
        var row = new PackageRow(package) { Selected = !sessionExclusions.Contains(package.Id) };
        // Each handler captures its own row and saves only that row's change; SetSelection
        // suppresses it during bulk changes.
        row.PropertyChanged += (_, e) =>
        {
            if (e.PropertyName == nameof(PackageRow.Selected) && !applyingSelection)
                SaveSelection([row]);
        };
        rows.Add(row);
    }

    /// <summary>
    /// Always updates the session exclusions first. Storage is written only when remembering is on
    /// now or was on before, so turning it off still writes once to clear the saved list.
    /// </summary>
    private void SaveSelection(IEnumerable<PackageRow> changed, bool enablingPreference = false)
    {
        var changes = changed.ToList();
        foreach (var row in changes)
        {
            if (row.Selected) sessionExclusions.Remove(row.Package.Id);
            else sessionExclusions.Add(row.Package.Id);
        }
        var remember = RememberSelectionOption.IsChecked == true;
        // Neither now nor before remembered, so the choice stays session-only.
        if (!remember && !settings.RememberSelection) return;
        try
        {
            settings = storage.ChangeSettings(current =>
            {
                var exclusions = new HashSet<string>(current.ExcludedPackageIds ?? [], StringComparer.OrdinalIgnoreCase);
                // When remembering is switched on, unchecks made earlier in the session join the
                // saved list, not just the rows passed in.
                if (enablingPreference) exclusions.UnionWith(sessionExclusions);
                foreach (var row in changes)
                    if (row.Selected) exclusions.Remove(row.Package.Id);
                    else exclusions.Add(row.Package.Id);
                return current with
                {
                    RememberSelection = remember,
                    ExcludedPackageIds = remember ? exclusions.Order(StringComparer.OrdinalIgnoreCase).ToList() : [],
                };
            });
            StatusText.Text = remember ? "App exclusions saved for future scans and automatic runs."
                : "App exclusions will only apply in this session.";
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
        {
            RememberSelectionOption.IsChecked = settings.RememberSelection;
            StatusText.Text = "Could not save app exclusions: " + ex.Message;
        }
    }

    /// <summary>
    /// Passes every row; enablingPreference is true only when the box has just been checked.
    /// </summary>
    private void OnRememberSelection(object sender, RoutedEventArgs e) =>
        SaveSelection(rows, RememberSelectionOption.IsChecked == true);

    /// <summary>
    /// Sets all rows with per-row saving suppressed, then saves the whole set once. The finally
    /// block makes sure the flag is cleared even if a setter throws.
    /// </summary>
    private void SetSelection(bool selected)
    {
        applyingSelection = true;
        try { foreach (var row in rows) row.Selected = selected; }
        finally { applyingSelection = false; }
        SaveSelection(rows);
    }

    private async Task Update(bool failedOnly)
    {
        // The first call ends the cell edit and the second ends the row edit, so a checkbox
        // toggled just before clicking is already reflected in Selected.
        PackagesGrid.CommitEdit();
        PackagesGrid.CommitEdit();
        // Persisted so the agreement check below and the run options use the visible checkbox
        // values.
        PersistOptions();
        // With failedOnly, only rows still checked whose last result was Failed are retried;
        // unchecked failed rows stay skipped.
        var selected = rows.Where(r => r.Selected && (!failedOnly || r.State is UpdateStatus.Failed)).ToList();
        if (selected.Count == 0) { StatusText.Text = "Check at least one eligible app first."; return; }
        // Installation needs agreement approval even though scanning does not.
        if (!settings.AcceptAgreements) { StatusText.Text = "Agreement approval is required before installing updates."; return; }
        if (MessageBox.Show($"Update {selected.Count} selected apps?\n\nInstallers can close apps or need your attention. Save your work first. This app never requests a restart.",
            "Review selected updates", MessageBoxButton.OKCancel, MessageBoxImage.Information) != MessageBoxResult.OK) return;
        stop = new CancellationTokenSource();
        StopButton.IsEnabled = true;
        var report = await engine.RunAsync(selected.Select(r => r.Package),
            new RunOptions(settings.Silent, settings.AcceptAgreements, false), ShowPackageResult, stop.Token);
        ShowRunSummary(report);
    }

    /// <summary>
    /// With an empty grid it scans first, then updates only if the scan added rows; otherwise the
    /// scan's status text remains.
    /// </summary>
    private async void OnUpdate(object sender, RoutedEventArgs e) =>
        await Guard(async () => { if (rows.Count == 0) await Scan(); if (rows.Count > 0) await Update(false); });
    /// <summary>
    /// Retries only checked rows whose last result was Failed, following the filter in Update.
    /// </summary>
    private async void OnRetry(object sender, RoutedEventArgs e) => await Guard(() => Update(true));
    private void OnSelectAll(object sender, RoutedEventArgs e) => SetSelection(true);
    private void OnClearSelection(object sender, RoutedEventArgs e) => SetSelection(false);

    /// <summary>
    /// Only requests cancellation on the token; the run itself decides when to stop, and Guard
    /// clears the token afterwards.
    /// </summary>
    private void OnStop(object sender, RoutedEventArgs e)
    {
        stop?.Cancel();
        StopButton.IsEnabled = false;
        StatusText.Text = "Stopping after the current installer finishes. Keep this window open.";
    }

    private void OnOpenLogs(object sender, RoutedEventArgs e)
    {
        try { WindowsServices.OpenFolder(storage.LogDirectory); }
        catch (Exception ex) { StatusText.Text = "Could not open local reports: " + ex.Message; }
    }

    private void OnDeviceSetup(object sender, RoutedEventArgs e)
    {
        // Ignored during a run. In demo mode a preview setup window opens instead of the Windows
        // setup.
        if (busy) return;
        if (demo)
        {
            new DeviceSetupWindow(true).Show();
            return;
        }
        try { WindowsDeviceServices.OpenSetup(); }
        catch (Exception ex) { StatusText.Text = ex.Message; }
    }

    private void RefreshRecoveryControls()
    {
        // Both recovery buttons are enabled only while a hold is recorded and no action is
        // running. The status-bar button is hidden entirely when there is no hold.
        RecoveryButton.IsEnabled = StatusRecoveryButton.IsEnabled = storage.NeedsRecovery && !busy;
        StatusRecoveryButton.Visibility = storage.NeedsRecovery ? Visibility.Visible : Visibility.Collapsed;
    }

    private void OnRecovery(object sender, RoutedEventArgs e)
    {
        if (busy) return;
        RefreshRecoveryControls();
        if (!storage.NeedsRecovery) return;
        Tabs.SelectedItem = ActivityTab;
        // The dialog defaults to No, so pressing Enter keeps the hold.
        if (MessageBox.Show(this,
            "Check the local logs and verify the previous installer has stopped. Choose No to keep the hold while you review.\n\nHave you finished your review and want to clear the hold?",
            "Confirm recovery review", MessageBoxButton.YesNo, MessageBoxImage.Warning, MessageBoxResult.No) != MessageBoxResult.Yes)
            return;
        try
        {
            storage.ClearRecovery();
            // Rows are cleared after the hold is lifted so stale results cannot be retried; the
            // status text asks for a fresh scan.
            rows.Clear();
            Tabs.SelectedItem = UpdatesTab;
            StatusText.Text = "Review recorded. Check for updates again before retrying.";
        }
        catch (Exception ex) { StatusText.Text = ex.Message; }
        finally { RefreshRecoveryControls(); }
    }

    private void OnElevate(object sender, RoutedEventArgs e)
    {
        // Close is reached only if Elevate returns without throwing; a cancelled prompt keeps this
        // window open with a message.
        try { WindowsServices.Elevate(); Close(); }
        catch (System.ComponentModel.Win32Exception) { StatusText.Text = "Administrator approval was canceled or unavailable. No elevation occurred."; }
    }

    /// <summary>
    /// Any step other than 1 or 2 shows the step 3 label. The Back, Next and Save buttons are shown
    /// or hidden so only valid moves are offered.
    /// </summary>
    private void SetAutomationStep(int step)
    {
        automationStep = step;
        AutomationStepLabel.Text = step switch
        {
            1 => "Step 1 of 3 · Choose when",
            2 => "Step 2 of 3 · Choose what to run and approve it",
            _ => "Step 3 of 3 · Review your schedule",
        };
        ScheduleTiming.Visibility = step == 1 ? Visibility.Visible : Visibility.Collapsed;
        SchedulePolicy.Visibility = step == 2 ? Visibility.Visible : Visibility.Collapsed;
        ScheduleReview.Visibility = step == 3 ? Visibility.Visible : Visibility.Collapsed;
        ScheduleBackButton.Visibility = step > 1 ? Visibility.Visible : Visibility.Collapsed;
        ScheduleNextButton.Visibility = step < 3 ? Visibility.Visible : Visibility.Collapsed;
        SaveScheduleButton.Visibility = step == 3 ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>
    /// Validates in order: the time must match 24-hour HH:mm, so "25:00" fails; installing policies
    /// need agreement approval; and the all-eligible policy also needs the automatic-update
    /// permission.
    /// </summary>
    private AppSettings GetScheduleDraft()
    {
        if (!TimeOnly.TryParseExact(ScheduleTime.Text, "HH:mm", out _))
            throw new InvalidOperationException("Use a daily time in 24-hour HH:mm format, such as 19:00.");
        var allEligible = ScheduledAllOption.IsChecked == true;
        var selected = ScheduledUpdatesOption.IsChecked == true;
        var acceptAgreements = ScheduleAgreementsOption.IsChecked == true;
        if ((allEligible || selected) && !acceptAgreements)
            throw new InvalidOperationException("Approve WinGet agreement handling to schedule installations.");
        if (allEligible && AutomaticUpdatesOption.IsChecked != true)
            throw new InvalidOperationException("Approve automatic updates for all eligible apps or choose a different policy.");
        // The selected policy takes the checked grid rows when the grid has any, otherwise the
        // previously saved IDs. Other policies get an empty list.
        var ids = selected
            ? rows.Count > 0
                ? rows.Where(r => r.Selected).Select(r => r.Package.Id).ToList()
                : (settings.ScheduledIds ?? [])
            : [];
        if (selected && ids.Count == 0)
            throw new InvalidOperationException("Review the app selection and check at least one app.");
        // Returns a modified copy of the settings; nothing is saved until OnSaveSchedule.
        return settings with { ScheduledIds = ids, ScheduledUpdates = allEligible || selected, ScheduledAllEligible = allEligible, ScheduleTime = ScheduleTime.Text, AcceptAgreements = acceptAgreements };
    }

    private void OnScheduleBack(object sender, RoutedEventArgs e)
    {
        // Going back skips validation, so earlier entries can be changed freely.
        SetAutomationStep(automationStep - 1);
        StatusText.Text = AutomationStepLabel.Text;
    }

    private void OnScheduleNext(object sender, RoutedEventArgs e)
    {
        try
        {
            // Step 1 checks only the time. Step 2 builds the full draft and writes the review
            // text. A validation error leaves the wizard on the same step and shows the message.
            if (automationStep == 1)
            {
                if (!TimeOnly.TryParseExact(ScheduleTime.Text, "HH:mm", out _))
                    throw new InvalidOperationException("Use a daily time in 24-hour HH:mm format, such as 19:00.");
            }
            else
            {
                var draft = GetScheduleDraft();
                var work = !draft.ScheduledUpdates ? "Scan for updates and save the results."
                    : draft.ScheduledAllEligible ? "Install updates for all eligible current-user apps, except remembered exclusions."
                    : "Install updates for these current-user apps: " + string.Join(", ", draft.ScheduledIds);
                ScheduleReviewText.Text = $"Every day at {draft.ScheduleTime}, while you’re signed in.\n\n{work}";
            }
            SetAutomationStep(automationStep + 1);
            StatusText.Text = AutomationStepLabel.Text;
        }
        catch (InvalidOperationException ex) { StatusText.Text = ex.Message; }
    }

    private async void OnSaveSchedule(object sender, RoutedEventArgs e) =>
        await Guard(async () =>
        {
            // Demo mode returns without saving; the constructor also disables the Save button
            // there.
            if (demo) return;
            var draft = GetScheduleDraft();
            // Validates the time again right before saving, so a time edited after the review step
            // is still checked.
            WindowsServices.ValidateSchedule(draft.ScheduleTime);
            await new ScheduleCoordinator(storage).SaveAsync(draft,
                () => WindowsServices.SaveScheduleAsync(draft.ScheduleTime),
                automaticUpdatePermission: AutomaticUpdatesOption.IsChecked == true);
            // Reloaded from storage because the coordinator saved the draft there, not into this
            // window's copy.
            settings = storage.Settings();
            AgreementsOption.IsChecked = settings.AcceptAgreements;
            ApplyAutomationSettings();
            SetAutomationStep(1);
            StatusText.Text = "Daily Windows schedule saved for " + settings.ScheduleTime + ".";
        });

    private async void OnRunScheduleNow(object sender, RoutedEventArgs e) =>
        await Guard(async () =>
        {
            // Refused in demo mode and in administrator sessions, so the saved policy runs with
            // the signed-in user's limited rights.
            if (demo || WindowsServices.IsAdministrator)
                throw new InvalidOperationException("Open the app normally to run your saved policy with limited privileges.");
            if (MessageBox.Show(this, "Run the saved policy now? If it includes installations, eligible apps may be updated.", "Run saved policy", MessageBoxButton.OKCancel, MessageBoxImage.Question) != MessageBoxResult.OK) return;
            Tabs.SelectedItem = UpdatesTab;
            rows.Clear();
            StatusText.Text = "Running your saved policy…";
            stop = new CancellationTokenSource();
            StopButton.IsEnabled = true;
            var report = await engine.RunScheduledAsync(stop.Token, ShowPackageResult);
            // A null Updates report means the saved policy only scans, so just the available count
            // is shown.
            if (report.Updates is not null) ShowRunSummary(report.Updates, report.AvailableUpdates);
            else StatusText.Text = $"Saved scan found {report.AvailableUpdates} eligible updates. Results are in local logs.";
        });

    private async void OnRemoveSchedule(object sender, RoutedEventArgs e) =>
        await Guard(async () =>
        {
            if (demo) return;
            // The coordinator returns the updated settings, which replace the window's copy before
            // the wizard resets to step 1.
            settings = await new ScheduleCoordinator(storage).RemoveAsync(WindowsServices.RemoveScheduleAsync);
            ApplyAutomationSettings();
            SetAutomationStep(1);
            StatusText.Text = "Windows schedule removed.";
        });

    private void OnExit(object sender, RoutedEventArgs e) => Close();
    private void OnShowUpdates(object sender, RoutedEventArgs e) => Tabs.SelectedItem = UpdatesTab;
    private void OnShowActivity(object sender, RoutedEventArgs e) => Tabs.SelectedItem = ActivityTab;
    private void OnShowAutomation(object sender, RoutedEventArgs e) => Tabs.SelectedItem = AutomationTab;
    private void OnShowHelp(object sender, RoutedEventArgs e) => Tabs.SelectedItem = HelpTab;
    private void OnShowAbout(object sender, RoutedEventArgs e) => Tabs.SelectedItem = AboutTab;
    private void OnOpenHelp(object sender, RoutedEventArgs e) => OpenWebPage(AppRelease.HelpPage);
    private void OnOpenReleaseNotes(object sender, RoutedEventArgs e) => OpenWebPage(AppRelease.ChangesPage);

    /// <summary>
    /// A browser launch failure is shown in the status line instead of being thrown.
    /// </summary>
    private void OpenWebPage(Uri address)
    {
        try { WindowsServices.OpenWebPage(address); }
        catch (System.ComponentModel.Win32Exception ex) { StatusText.Text = "Could not open the browser. " + ex.Message; }
    }

    private async void OnCheckAppUpdates(object sender, RoutedEventArgs e) =>
        await Guard(async () =>
        {
            if (demo) { StatusText.Text = "App update checks are unavailable in preview mode."; return; }
            StatusText.Text = "Checking for a published Software Update Manager release…";
            Version latest = await AppRelease.GetPublishedVersionAsync();
            // A published version equal to or older than the installed one counts as up to date,
            // and no dialog is shown.
            if (latest <= AppRelease.InstalledVersion)
            { StatusText.Text = $"You have version {AppRelease.InstalledVersion}. The latest public version is {latest}."; return; }
            StatusText.Text = $"Software Update Manager {latest} is available.";
            if (MessageBox.Show(this, $"Version {latest} is available. Open the official download page?",
                "Software Update Manager update", MessageBoxButton.YesNo, MessageBoxImage.Information) == MessageBoxResult.Yes)
                OpenWebPage(AppRelease.DownloadPage);
        });

    /// <summary>
    /// While busy, the close is refused and a stop is requested, so the user must close again after
    /// the action ends.
    /// </summary>
    private void OnClosing(object sender, CancelEventArgs e)
    {
        if (!busy) return;
        e.Cancel = true;
        stop?.Cancel();
        StatusText.Text = "Wait for the current operation to finish. The queue will stop after the current installer.";
    }
}
