/*
 * Drives the main window for choosing peds and installing them into the game folder. On load,
 * RefreshAllAsync reads the account config, settles which game folder to use, runs the setup
 * checks, fetches the catalogue through the API and fills the summary, in that order. Ped cards
 * and the Select All and Select None buttons change row selection, and UpdateSummary recomputes
 * the totals and the Build button state. Build either runs the job at once or first asks the
 * server whether a key is needed. A validated key's reservation lets the next build skip that
 * server check, and a successful build clears it. The _busy, _bulk and _locked flags decide which
 * controls are enabled and when the summary may redraw.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Microsoft.Win32;
using PedsBuilder.Services;
using PedsBuilder.Services.Api;
using PedsBuilder.Services.Peds;
using PedsBuilder.Ui;

namespace PedsBuilder;

public partial class MainWindow : Window
{
    /// <summary>
    /// One visible row of the setup list; Icon comes from StateIcon and hidden checks never get a
    /// row.
    /// </summary>
    public sealed record CheckRow(string Icon, string Name, string Detail);

    /// <summary>
    /// Shown in StatusLine when the only failed checks are hidden ones.
    /// </summary>
    private const string OneTimeSetup = "GTA 5 needs a one-time setup. Please contact support.";
    /// <summary>
    /// First entry of LibraryBox, and the value ApplyFilter falls back to when nothing is selected;
    /// matching it turns the library filter off.
    /// </summary>
    private const string AllLibraries = "All libraries";

    /// <summary>
    /// Reloaded on every refresh by ShowAccount.
    /// </summary>
    private SyteLorConfig? _config;
    /// <summary>
    /// Null whenever the config is not ready, which blocks Build, key entry and catalogue loading.
    /// </summary>
    private SyteLorApi? _api;
    /// <summary>
    /// True only when no check failed, hidden checks included.
    /// </summary>
    private bool _checksPass;
    private bool _onlyHiddenFailed;
    /// <summary>
    /// Set while the key gate is shown; UpdateSummary does nothing then, and SetBusy keeps the
    /// filters and Build disabled.
    /// </summary>
    private bool _locked;
    /// <summary>
    /// Exists only while RunBuildAsync runs; SetBusy shows the Cancel button only when it is
    /// non-null.
    /// </summary>
    private CancellationTokenSource? _cts;
    private bool _busy;
    /// <summary>
    /// Suppresses the per-row summary updates during Select All and Select None, so the summary is
    /// drawn once at the end.
    /// </summary>
    private bool _bulk;

    private readonly PedsSettings _settings = PedsSettings.Load();
    private Manifest _manifest = new();
    private List<PedRow> _rows = [];
    /// <summary>
    /// Set together with _reservation by a successful key validation, and cleared by ForgetKey
    /// after a successful build.
    /// </summary>
    private string _key = "";
    /// <summary>
    /// While non-empty, Build skips the server rebuild check and goes straight to RunBuildAsync.
    /// </summary>
    private string _reservation = "";

    public MainWindow()
    {
        InitializeComponent();
        AppPaths.EnsureCreated();
        Loaded += async (_, _) => await RefreshAllAsync();
    }

    private async Task RefreshAllAsync()
    {
        // The order matters: ResolveGtaPath reads the _config set here, the checks and the build
        // record need the settled folder, and the summary needs both the rows and the check
        // result.
        ShowAccount();
        ResolveGtaPath();
        ShowGtaPath();
        RunChecks();
        await LoadCatalogueAsync();
        UpdateSummary();
    }

    private void ShowAccount()
    {
        _config = SyteLorConfig.Load();
        // The old client is disposed and cleared first, so a config that is not ready leaves no
        // client behind.
        _api?.Dispose();
        _api = null;

        if (!_config.Ready)
        {
            AccountLine.Text = "Not signed in";
            DeviceLine.Text = _config.Problem;
            // The problem line is only shown when there is problem text.
            DeviceLine.Visibility = _config.Problem.Length > 0 ? Visibility.Visible : Visibility.Collapsed;
            return;
        }

        // The name is shown if present and the email otherwise; a plan of "pro" shows as "PRO",
        // and an empty plan shows as "FREE".
        var who = _config.Name.Length > 0 ? _config.Name : _config.Email;
        var plan = _config.Plan.Length > 0 ? _config.Plan.ToUpperInvariant() : "FREE";
        AccountLine.Text = who + "  ·  " + plan;
        DeviceLine.Text = "";
        DeviceLine.Visibility = Visibility.Collapsed;
        // The only place the API client is created.
        _api = new SyteLorApi(_config);
    }

    private void ResolveGtaPath()
    {
        var own = _config?.GtaPath ?? "";
        // A folder from the SyteLor config wins whenever it is valid and the user has not picked
        // one with Browse. If it is not, the saved path is kept when valid, and auto-detect is the
        // last resort.
        if (!_settings.GtaPathByUser && GtaLocator.IsValidGtaFolder(own))
        {
            // SyteLor is the one place that knows where this computer's GTA V is.
            // Follow it unless somebody picked a folder on purpose below.
            if (!string.Equals(_settings.GtaPath, own, StringComparison.OrdinalIgnoreCase))
            { _settings.GtaPath = own; _settings.Save(); }
            return;
        }
        // Reached only when the config folder is invalid or the user chose a folder; a saved path
        // that still exists is kept as is.
        if (GtaLocator.IsValidGtaFolder(_settings.GtaPath)) return;
        // A stale path from another drive or another PC is treated as missing.
        var found = GtaLocator.AutoDetect();
        // When nothing is found the settings are left alone, and ShowGtaPath then reports that no
        // folder is selected.
        if (found != null) { _settings.GtaPath = found; _settings.Save(); }
    }

    private void ShowGtaPath()
    {
        if (!GtaLocator.IsValidGtaFolder(_settings.GtaPath))
        {
            GtaPathLine.Text = "Not selected — click Browse and pick the folder that contains GTA5.exe";
            GtaVersionLine.Text = "";
            return;
        }
        GtaPathLine.Text = _settings.GtaPath;
        var version = GtaLocator.GameVersion(_settings.GtaPath);
        // An empty version string means it could not be read.
        GtaVersionLine.Text = version.Length > 0 ? "Game version " + version : "Could not read the game version";

        // Say it out loud when Peds and SyteLor disagree.
        // Otherwise somebody fixes the whole setup and the mods still land here.
        var config = _config?.GtaPath ?? "";
        // Case is ignored, so "C:\Games\GTA" and "c:\games\gta" count as the same folder.
        if (config.Length > 0 && !string.Equals(config, _settings.GtaPath, StringComparison.OrdinalIgnoreCase))
        {
            GtaVersionLine.Text = "⚠ SyteLor is set to a different GTA 5 folder:\n" + config +
                                  "\nYour peds will go here, but the game scripts will go there. Please make both the same.";
            GtaVersionLine.Foreground = (Brush)FindResource("Amber");
            return;
        }
        // The line may still be amber from an earlier call, so the normal colour is set back here.
        GtaVersionLine.Foreground = (Brush)FindResource("Dim");
    }

    private void RunChecks()
    {
        var checks = Prerequisites.Run(_settings.GtaPath);
        // Hidden checks are left out of the list but still count towards the failure totals below.
        ChecksList.ItemsSource = checks.Where(c => !c.Hidden)
            .Select(c => new CheckRow(StateIcon(c.State), c.Name, c.Detail)).ToList();

        var failed = checks.Count(c => c.State == CheckState.Fail);
        _checksPass = failed == 0;
        var hiddenFailed = checks.Count(c => c.Hidden && c.State == CheckState.Fail);
        var visibleFailed = failed - hiddenFailed;
        // For example, with 2 failures that are both hidden, visibleFailed is 0 and this is true:
        // the header gives the one-time setup message and the panel stays closed.
        _onlyHiddenFailed = failed > 0 && visibleFailed == 0;

        ChecksHeader.Text = _checksPass
            ? "✅  Your setup is ready"
            : visibleFailed > 0
                ? $"❌  {visibleFailed} item(s) need attention before you can build"
                : "❌  GTA 5 needs a one-time setup. Please contact support.";
        // Expanded only when the user has something in the list they can act on.
        ChecksPanel.IsExpanded = !_checksPass && visibleFailed > 0;
    }

    /// <summary>
    /// Warn does not count as a failure; any state other than Pass and Warn gets the cross.
    /// </summary>
    private static string StateIcon(CheckState s) => s switch
    {
        CheckState.Pass => "✅",
        CheckState.Warn => "⚠",
        _ => "❌",
    };

    // Put peds on screen from a list we wrote ourselves, without a logged in
    // account, without the catalogue, and without touching the GTA folder.
    // This is how the screenshot test shows the window the way a normal PC does.
    // Do NOT call this from anywhere a real run can reach.
    internal void LoadFakeCatalogue(Manifest m)
    {
        _manifest = m;
        _checksPass = true;
        // An empty build record and an empty last selection, so no row starts installed or ticked.
        _rows = PedRow.Build(_manifest, new BuildRecord(), Array.Empty<string>());
        foreach (var r in _rows)
            r.PropertyChanged += (_, e) => { if (e.PropertyName == nameof(PedRow.IsSelected)) UpdateSummary(); };
        if (!m.DeviceUnlocked) { ShowKeyGate(); return; }
        _locked = false;
        FillLibraries();
        PedsList.ItemsSource = _rows;
        CatalogueNote.Visibility = Visibility.Collapsed;
        KeyGate.Visibility = Visibility.Collapsed;
        PedScroll.Visibility = Visibility.Visible;
        ApplyFilter();
        UpdateSummary();
    }

    // The three things the human eye checks after LoadFakeCatalogue.
    internal bool FakeGateShowing => KeyGate.Visibility == Visibility.Visible;
    internal bool FakeBuildEnabled => BuildBtn.IsEnabled;
    internal void FakeReveal() => RevealPeds();

    // The things a human presses. Screenshot test only.
    internal void FakeClear() => SelectNoneBtn_Click(SelectNoneBtn, new());
    internal void FakeSelectAll() => SelectAllBtn_Click(SelectAllBtn, new());
    internal void FakePickLibrary(int i) => LibraryBox.SelectedIndex = i;
    internal void FakeSearch(string q) => SearchBox.Text = q;
    internal void FakeOpenLibraryDropdown(bool open) => LibraryBox.IsDropDownOpen = open;
    internal void FakeDialog(string t, string b) => ShowDialog(t, b);
    internal void FakeDialogClose() => DialogOk_Click(DialogOk, new());

    private async Task LoadCatalogueAsync()
    {
        if (_api == null)
        {
            // _api is null only when the config was not ready, so _config is set and its Problem
            // explains why.
            ShowCatalogueNote(_config!.Problem);
            return;
        }
        ShowCatalogueNote("Loading peds…");
        try
        {
            // No cancellation token is passed, so this fetch cannot be cancelled.
            _manifest = await _api.GetManifestAsync(default);
        }
        catch (ApiException ex)
        {
            // Only ApiException is caught here; other exceptions leave this method.
            ShowCatalogueNote(ex.Message);
            return;
        }

        PedDownloader.PruneCache(_manifest);
        // With no valid folder an empty record is used, so no row counts as installed.
        var record = GtaLocator.IsValidGtaFolder(_settings.GtaPath)
            ? BuildRecord.Load(_settings.GtaPath)
            : new BuildRecord();
        // Rows ticked in the last successful build start ticked again.
        _rows = PedRow.Build(_manifest, record, _settings.LastSelection);
        foreach (var r in _rows)
            r.PropertyChanged += (_, e) => { if (e.PropertyName == nameof(PedRow.IsSelected)) UpdateSummary(); };

        // With no rows neither the gate nor the list is shown, only the note.
        if (_rows.Count == 0)
        {
            ShowCatalogueNote("No peds are available yet. New ones show up here automatically.");
            return;
        }
        if (!_manifest.DeviceUnlocked) { ShowKeyGate(); return; }

        // A gate shown by an earlier refresh disabled these, so they are turned back on here too.
        _locked = false;
        SearchBox.IsEnabled = LibraryBox.IsEnabled = true;
        SelectAllBtn.IsEnabled = SelectNoneBtn.IsEnabled = true;
        FillLibraries();
        PedsList.ItemsSource = _rows;
        CatalogueNote.Visibility = Visibility.Collapsed;
        KeyGate.Visibility = Visibility.Collapsed;
        PedScroll.Visibility = Visibility.Visible;
        ApplyFilter();

        var rows = _rows;
        // PrimeCache runs for each row on a pool thread so the window stays responsive.
        await Task.Run(() =>
        {
            foreach (var r in rows)
                r.PrimeCache();
        });
        // A refresh during priming replaces _rows; the summary is only redrawn if this list is
        // still current, and it runs after priming because the download total reads IsCached.
        if (ReferenceEquals(rows, _rows))
            UpdateSummary();
    }

    private void FillLibraries()
    {
        // Duplicate names are dropped and the rest sorted with the default string comparer.
        var names = _manifest.Libraries.Select(l => l.Name).Distinct().OrderBy(n => n).ToList();
        // The handler is detached so clearing the items and resetting the index do not run
        // ApplyFilter halfway through, then it is attached again.
        LibraryBox.SelectionChanged -= LibraryBox_SelectionChanged;
        LibraryBox.Items.Clear();
        LibraryBox.Items.Add(AllLibraries);
        foreach (var name in names)
            LibraryBox.Items.Add(name);
        LibraryBox.SelectedIndex = 0;
        LibraryBox.SelectionChanged += LibraryBox_SelectionChanged;
    }

    private void ApplyFilter()
    {
        // Before any catalogue is loaded there is nothing to filter, and an existing note is left
        // in place.
        if (_rows.Count == 0) return;
        var needle = SearchBox.Text.Trim();
        var library = LibraryBox.SelectedItem as string ?? AllLibraries;
        var visible = 0;
        foreach (var r in _rows)
        {
            // A row shows only if it matches the search and is in the chosen library; rows hidden
            // here keep their tick and still count in Selected.
            var show = r.Matches(needle) && (library == AllLibraries || r.LibraryName == library);
            r.IsVisible = show;
            if (show) visible++;
        }
        // When nothing matches, the note replaces the list.
        if (visible == 0)
        {
            CatalogueNote.Text = "No peds match that search.";
            CatalogueNote.Visibility = Visibility.Visible;
            PedScroll.Visibility = Visibility.Collapsed;
            return;
        }
        CatalogueNote.Visibility = Visibility.Collapsed;
        PedScroll.Visibility = Visibility.Visible;
    }

    private void SearchBox_TextChanged(object sender, TextChangedEventArgs e)
    {
        // The hint text only shows while the box is empty.
        SearchHint.Visibility = SearchBox.Text.Length == 0 ? Visibility.Visible : Visibility.Collapsed;
        ApplyFilter();
    }

    private void LibraryBox_SelectionChanged(object sender, SelectionChangedEventArgs e) => ApplyFilter();

    private void SelectAllBtn_Click(object sender, RoutedEventArgs e)
    {
        if (_busy) return;
        Bulk(() =>
        {
            // Only rows that are visible and not locked are ticked; rows filtered out or locked
            // keep their state.
            foreach (var r in _rows.Where(r => r.IsVisible && !r.IsLocked))
                r.IsSelected = true;
        });
    }

    private void ShowCatalogueNote(string text)
    {
        CatalogueNote.Text = text;
        CatalogueNote.Visibility = Visibility.Visible;
        PedScroll.Visibility = Visibility.Collapsed;
        // The note replaces the list and the gate.
        KeyGate.Visibility = Visibility.Collapsed;
    }

    private void ShowKeyGate()
    {
        // Set before anything else, so summary updates fired later leave the "Locked" text alone.
        _locked = true;
        CatalogueNote.Visibility = Visibility.Collapsed;
        PedScroll.Visibility = Visibility.Collapsed;
        GateNote.Visibility = Visibility.Collapsed;
        KeyGate.Visibility = Visibility.Visible;
        SearchBox.IsEnabled = LibraryBox.IsEnabled = false;
        SelectAllBtn.IsEnabled = SelectNoneBtn.IsEnabled = false;
        StatusLine.Text = "Nothing has been written to your GTA folder yet.";
        SummaryLine.Text = "Locked";
        BuildBtn.IsEnabled = false;
        GateKeyBox.Focus();
    }

    private void GateKeyBox_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key != Key.Enter) return;
        // Marked handled so Enter goes no further, then treated as a press of Unlock.
        e.Handled = true;
        GateBtn_Click(GateBtn, new RoutedEventArgs());
    }

    private async void GateBtn_Click(object sender, RoutedEventArgs e)
    {
        if (_busy || _api == null) return;
        // The key is upper-cased, and a full key like ABCD-EFGH-JKLM is 4+1+4+1+4 = 14 characters,
        // the minimum accepted.
        var key = GateKeyBox.Text.Trim().ToUpperInvariant();
        if (key.Length < 14)
        {
            GateNote.Text = "Please enter the full key, for example ABCD-EFGH-JKLM.";
            GateNote.Visibility = Visibility.Visible;
            return;
        }
        GateNote.Visibility = Visibility.Collapsed;
        GateBtn.IsEnabled = false;
        GateBtn.Content = "Checking…";
        try
        {
            var reservation = await _api.ValidateKeyAsync(key, default);
            _key = key;
            // Keeping the reservation lets the next Build skip the rebuild check.
            _reservation = reservation.Reservation;
        }
        catch (Exception ex)
        {
            // The button is restored on failure so the user can try again.
            GateNote.Text = ex is ApiException api ? api.Message : ex.Message;
            GateNote.Visibility = Visibility.Visible;
            GateBtn.IsEnabled = true;
            GateBtn.Content = "Unlock";
            return;
        }
        GateBtn.IsEnabled = true;
        GateBtn.Content = "Unlock";
        GateKeyBox.Text = "";
        // Only a validated key reaches this step.
        RevealPeds();
    }

    /// <summary>
    /// Shows the list and turns the filters back on after the gate has been passed.
    /// </summary>
    private void RevealPeds()
    {
        _locked = false;
        KeyGate.Visibility = Visibility.Collapsed;
        CatalogueNote.Visibility = Visibility.Collapsed;
        PedScroll.Visibility = Visibility.Visible;
        SearchBox.IsEnabled = LibraryBox.IsEnabled = true;
        SelectAllBtn.IsEnabled = SelectNoneBtn.IsEnabled = true;
        FillLibraries();
        PedsList.ItemsSource = _rows;
        ApplyFilter();
        UpdateSummary();
    }

    /// <summary>
    /// A new list on every read, including rows hidden by the filter.
    /// </summary>
    private IReadOnlyList<PedRow> Selected => _rows.Where(r => r.IsSelected).ToList();

    private void Bulk(Action action)
    {
        _bulk = true;
        try { action(); }
        finally { _bulk = false; }
        UpdateSummary();
    }

    private void UpdateSummary()
    {
        // Skipped while a job runs, during a bulk change and while the gate is up.
        if (_busy || _bulk) return;
        if (_locked) return;

        var selected = Selected;
        // Only uncached picks count: a 30 MB uncached pick plus a 20 MB cached one gives 30 MB to
        // download.
        var download = selected.Where(r => !r.IsCached).Sum(r => r.Ped.SizeBytes);
        // Installed rows left unticked; the status text says Build drops these.
        var remove = _rows.Count(r => r.IsInstalled && !r.IsSelected);

        SummaryLine.Text = selected.Count switch
        {
            0 => "Nothing selected",
            1 => "1 ped selected",
            var n => $"{n} peds selected",
        };
        if (selected.Count > 0)
            SummaryLine.Text += download > 0 ? "  ·  " + PedRow.Format(download) + " to download" : "  ·  nothing to download";
        if (remove > 0)
            SummaryLine.Text += remove == 1 ? "  ·  1 will be removed" : $"  ·  {remove} will be removed";

        // Build needs at least one pick, passing checks and an API client.
        BuildBtn.IsEnabled = selected.Count > 0 && _checksPass && _api != null;
        // A failed check only shows a warning when something is picked; with nothing picked but
        // installed rows present, it asks to keep at least one ticked.
        StatusLine.Text = !_checksPass && selected.Count > 0
            ? _onlyHiddenFailed
                ? OneTimeSetup
                : "Fix the items above first — open the setup list to see what is missing."
            : selected.Count == 0 && remove > 0
              ? "Keep at least one ped ticked. Build then writes only the ticked ones and drops the rest."
              : "Nothing has been written to your GTA folder yet.";
        // Any selection change closes the key prompt, so a key is always entered for the current
        // picks.
        HideKeyPanel();
    }

    private void PedCard_Click(object sender, MouseButtonEventArgs e)
    {
        if (_busy) return;
        // Only clicks on an element bound to a PedRow count.
        if (sender is not FrameworkElement { DataContext: PedRow row }) return;
        if (row.IsLocked)
        {
            StatusLine.Text = "“" + row.Name + "” is only for Pro accounts. Upgrade in SyteLor to unlock it.";
            return;
        }
        // Flipping IsSelected raises PropertyChanged, which redraws the summary through the row
        // handler.
        row.IsSelected = !row.IsSelected;
    }

    private void KeyBox_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key != Key.Enter) return;
        e.Handled = true;
        KeyUseBtn_Click(KeyUseBtn, new RoutedEventArgs());
    }

    private void SelectNoneBtn_Click(object sender, RoutedEventArgs e)
    {
        if (_busy) return;
        Bulk(() =>
        {
            // Unlike Select All, this clears every row, including hidden and locked ones.
            foreach (var r in _rows)
                r.IsSelected = false;
        });
    }

    private async void RefreshBtn_Click(object sender, RoutedEventArgs e)
    {
        if (_busy) return;
        // RecheckBtn has no guard of its own, but SetBusy disables it while busy.
        await RefreshAllAsync();
    }

    private async void BuildBtn_Click(object sender, RoutedEventArgs e)
    {
        if (_busy || _api == null) return;
        var picked = Selected;
        if (picked.Count == 0) return;
        // A reservation from an earlier key check makes the server round trip unnecessary.
        if (_reservation.Length > 0)
        {
            await RunBuildAsync(picked);
            return;
        }

        SetBusy(true, "Checking your build…");
        RebuildCheck check;
        try
        {
            var installed = BuildRecord.Load(_settings.GtaPath).Peds;
            // The server gets the installed ids from the folder's record and the picked ids, and
            // says whether a key is needed.
            check = await _api.RebuildCheckAsync(installed, picked.Select(r => r.Ped.Id), default);
        }
        catch (Exception ex)
        {
            SetBusy(false, "");
            // Any error ends the busy state and is reported; nothing is built.
            Complain(ex);
            return;
        }
        SetBusy(false, "");
        if (!check.KeyRequired)
        {
            await RunBuildAsync(picked);
            return;
        }
        ShowKeyPanel(check, picked);
    }

    private void ShowKeyPanel(RebuildCheck check, IReadOnlyList<PedRow> picked)
    {
        // "check_failed" gets its own message; every other reason gets the general unlock message.
        KeyNote.Text = check.Reason == "check_failed"
            ? "We could not reach the server to check this build, so a key is required. Check your internet and press Build again."
            : "This PC is not unlocked yet. Enter your one time key — after that every build on this PC is free.";
        KeyNote.Visibility = Visibility.Visible;
        KeyPanel.Visibility = Visibility.Visible;
        KeyBox.Focus();
    }

    private void HideKeyPanel()
    {
        KeyPanel.Visibility = Visibility.Collapsed;
        KeyNote.Visibility = Visibility.Collapsed;
    }

    /// <summary>
    /// Called after a successful build, so the next build goes through the rebuild check again.
    /// </summary>
    private void ForgetKey()
    {
        HideKeyPanel();
        _key = "";
        _reservation = "";
    }

    private async void KeyUseBtn_Click(object sender, RoutedEventArgs e)
    {
        if (_busy || _api == null) return;
        // Trimmed but kept in the case it was typed; fewer than 12 characters are refused before
        // any request.
        var key = KeyBox.Text.Trim();
        if (key.Length < 12)
        {
            StatusLine.Text = "Please enter the full key, for example ABCD-EFGH-JKLM.";
            return;
        }
        SetBusy(true, "Checking your key…");
        try
        {
            var reservation = await _api.ValidateKeyAsync(key, default);
            _key = key;
            _reservation = reservation.Reservation;
        }
        // Any failure, not only an API error, clears the busy state with the message shown.
        catch (Exception ex)
        {
            SetBusy(false, "");
            StatusLine.Text = ex.Message;
            return;
        }
        SetBusy(false, "Key accepted.");
        KeyPanel.Visibility = Visibility.Collapsed;
        // Builds the current selection; the key panel closes whenever the selection changes, so
        // this matches the picks that asked for the key.
        await RunBuildAsync(Selected);
    }

    private async Task RunBuildAsync(IReadOnlyList<PedRow> picked)
    {
        if (_api == null) return;
        // Created before SetBusy, because SetBusy shows the Cancel button only while a token
        // source exists.
        _cts = new CancellationTokenSource();
        SetBusy(true, "Starting…");
        Progress.Visibility = Visibility.Visible;
        Progress.Value = 0;
        // Created on the UI thread, so the progress callbacks run there and can touch the
        // controls.
        var progress = new System.Progress<BuildStep>(s =>
        {
            StatusLine.Text = s.Text;
            Progress.Value = s.Fraction;
        });
        try
        {
            var result = await BuildJob.RunAsync(_api, _config!, _settings.GtaPath,
                picked.Select(r => r.Ped).ToList(), _key, _reservation, progress, _cts.Token);
            // The selection is saved only after a successful build, so the next load restores it.
            _settings.LastSelection = picked.Select(r => r.Ped.Id).ToList();
            _settings.Save();
            ForgetKey();
            SetBusy(false, "");
            Progress.Visibility = Visibility.Collapsed;

            // Ped names in NoOldName are listed in an extra paragraph after the main message.
            var noSpawn = result.NoOldName.Count == 0
                ? ""
                : "\n\nThese peds will not spawn from gifts yet: " + string.Join(", ", result.NoOldName) +
                  ". Everything else works. Please contact support.";
            ShowDialog(
                result.PedCount == 1 ? "1 ped installed" : $"{result.PedCount} peds installed",
                (result.MenuInstalled
                    ? "Start GTA 5, then press F7 in game to open your peds menu."
                    : "⚠ Your peds are installed, but the in game menu could not be.\n\n" + result.MenuProblem) + noSpawn);
            // Reloads everything so the installed state reflects the new build record.
            await RefreshAllAsync();
        }
        catch (OperationCanceledException)
        {
            SetBusy(false, "Cancelled. Your GTA folder was not changed.");
            Progress.Visibility = Visibility.Collapsed;
        }
        catch (Exception ex)
        {
            SetBusy(false, "");
            Progress.Visibility = Visibility.Collapsed;
            Complain(ex);
        }
        finally
        {
            // Runs on every path, so Cancel stops showing once the job ends.
            _cts?.Dispose();
            _cts = null;
        }
    }

    /// <summary>
    /// Does nothing when no build is running.
    /// </summary>
    private void CancelBtn_Click(object sender, RoutedEventArgs e) => _cts?.Cancel();

    private void SetBusy(bool busy, string status)
    {
        _busy = busy;
        // Uses the same conditions as UpdateSummary, and also stays off while the gate is up.
        BuildBtn.IsEnabled = !busy && !_locked && Selected.Count > 0 && _checksPass && _api != null;
        BrowseBtn.IsEnabled = RecheckBtn.IsEnabled = RefreshBtn.IsEnabled = !busy;
        SelectNoneBtn.IsEnabled = SelectAllBtn.IsEnabled =
            SearchBox.IsEnabled = LibraryBox.IsEnabled = !busy && !_locked;
        KeyUseBtn.IsEnabled = !busy;
        CancelBtn.Visibility = busy && _cts != null ? Visibility.Visible : Visibility.Collapsed;
        if (status.Length > 0)
            StatusLine.Text = status;
        Cursor = busy ? Cursors.Wait : Cursors.Arrow;
    }

    private void Complain(Exception ex)
    {
        // The same message goes to the status line and the dialog.
        var text = ex is ApiException api ? api.Message : ex.Message;
        StatusLine.Text = text;
        ShowDialog("Could not finish", text);
    }

    private void ShowDialog(string title, string body)
    {
        DialogTitle.Text = title;
        DialogBody.Text = body;
        // The dialog is an overlay inside this window; focus moves to OK.
        Dialog.Visibility = Visibility.Visible;
        DialogOk.Focus();
    }

    private void DialogOk_Click(object sender, RoutedEventArgs e) => Dialog.Visibility = Visibility.Collapsed;

    private void BrowseBtn_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new OpenFolderDialog
        {
            Title = "Select your GTA 5 folder (the one with GTA5.exe)",
            InitialDirectory = GtaLocator.IsValidGtaFolder(_settings.GtaPath) ? _settings.GtaPath : "",
        };
        // Anything other than true means the picker was cancelled.
        if (dialog.ShowDialog() != true) return;
        // The folder is checked before anything is saved, so a wrong pick leaves the settings
        // unchanged.
        if (!GtaLocator.IsValidGtaFolder(dialog.FolderName))
        {
            ShowDialog("Wrong folder",
                "That folder does not look like a GTA 5 install.\n\nIt should contain GTA5.exe and at least one x64 archive (x64a.rpf).");
            return;
        }
        _settings.GtaPath = dialog.FolderName;
        // From now on the chosen folder wins over the path from the SyteLor config in
        // ResolveGtaPath.
        _settings.GtaPathByUser = true;
        _settings.Save();
        // Redraws the path, checks and summary without reloading the catalogue.
        ShowGtaPath();
        RunChecks();
        UpdateSummary();
    }

    /// <summary>
    /// Full refresh, the same one that runs on load.
    /// </summary>
    private async void RecheckBtn_Click(object sender, RoutedEventArgs e) => await RefreshAllAsync();
}
