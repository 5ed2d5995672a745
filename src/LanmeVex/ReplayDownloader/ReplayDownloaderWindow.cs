using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Windows.Threading;
using NinjaTrader.Cbi;
using NinjaTrader.Core;
using NinjaTrader.Gui.Tools;

namespace NinjaTrader.NinjaScript.AddOns.LanmeVex.ReplayDownloader
{
    /// <summary>
    /// Main window of the downloader. All control access happens on its dispatcher thread. The
    /// download runs on a pool thread and reaches the UI only through Dispatch and the rows'
    /// PropertyChanged handler.
    /// </summary>
    internal class ReplayDownloaderWindow : Window
    {
        // Controls we need to reference after construction
        private InstrumentSelector instrumentPicker;   // native NT autocompleter that knows every NT-known symbol
        private TextBox instrumentFallback;            // plain TextBox fallback if InstrumentSelector fails to construct
        private StackPanel selectedListPanel;          // container holding the "Selected" rows with per-row checkbox
        private TextBlock selectedCountLabel;          // "Selected (3)" header
        private TextBlock selectedEmptyHint;           // shown when no selected instruments
        private readonly DatePicker fromPicker;
        private readonly DatePicker toPicker;
        private readonly CheckBox skipExisting;
        private readonly CheckBox skipOnlyIfFullyCovered;
        private readonly CheckBox skipSaturdays;
        private readonly CheckBox parallelDownloads;
        private readonly Button startBtn;
        private readonly TextBlock summaryText;
        private readonly TextBlock currentTaskText;
        private readonly ProgressBar progressBar;
        private readonly TextBlock progressLabel;
        private readonly StackPanel logStack;
        private readonly ScrollViewer logScroll;
        private readonly TextBlock logEmptyHint;
        private Border logScrollBorder;          // bordered ScrollViewer — extracted to popout window on Pop Out
        private Grid logScrollBorderHostRow;     // log card body grid; remembered so Reattach can put logScrollBorder back
        private TextBlock logPlaceholder;        // shown in the log's place when it is popped out
        private Button logPopOutBtn;
        private Window logPopoutWindow;          // non-null while log is in its own window
        private readonly Ellipse statusDot;
        private readonly TextBlock statusText;
        private StackPanel disconnectedPanel;          // shown when not connected
        private ComboBox connectionPicker;             // profile dropdown
        private Button connectBtn;
        private bool isConnecting;                     // set after Connect click until TryFindHdsClient succeeds
        private DateTime connectingSince;              // wall clock for the timeout check below
        /// <summary>
        /// RefreshConnection compares this against UtcNow minus connectingSince. With the 1.5 s
        /// poll, a failed attempt is dropped between 30 and 31.5 s after the click.
        /// </summary>
        private const int ConnectingTimeoutSeconds = 30;
        private readonly DispatcherTimer connectionTimer;
        private bool isConnected;
        private CancellationTokenSource cts;

        private readonly DownloaderSettings settings;

        // ── License state (delegates to DownloaderSettings; placeholder logic) ──
        private TextBlock licensePill;
        private Ellipse licensePillDot;
        private Border licensePillContainer;
        private StackPanel instrumentsWarning;
        private TextBlock instrumentsWarningText;
        private StackPanel datesWarning;
        private TextBlock datesWarningText;

        // ── Multi-instrument list state ──
        // ObservableCollection drives the rendered list of added instruments
        // (each row gets its own checkbox so individual ones can be unchecked
        // mid-batch without removing them). lastProfileSignature is an
        // indirection so RefreshConnection can cheaply detect "did the set of
        // Connections-menu profiles change?" before rebuilding the dropdown.
        private readonly ObservableCollection<SelectedInstrument> selectedInstruments = new ObservableCollection<SelectedInstrument>();
        /// <summary>
        /// Holds the DisplayName strings of the profiles last put into the picker. They are
        /// compared in order, so a reordered profile list also triggers a rebuild.
        /// </summary>
        private readonly List<string> lastProfileSignature = new List<string>();

        // ═════════════════════════════════════════════════════════════════
        //  CONSTRUCTION
        // ═════════════════════════════════════════════════════════════════
        public ReplayDownloaderWindow()
        {
            // Load runs before any control is built. The hydrate block further down copies these
            // values into the controls created in between.
            settings = DownloaderSettings.Load();

            // ── Licensing: explicitly disabled for v1.0 ──
            settings.IsLicensed = true;
            settings.LicenseKey = "";
            settings.LicenseEmail = "";

            Title = "LanmeVex · Replay Downloader";
            Width  = 760;
            Height = 960;
            MinWidth  = 720;
            MinHeight = 720;
            WindowStartupLocation = WindowStartupLocation.CenterScreen;

            Background = Theme.BgDarkest;
            FontFamily = Theme.UiFont;
            FontSize   = 13;
            Foreground = Theme.TextPrimary;

            // Dark title bar via DWM (Win10 1809+/Win11)
            WindowChrome.EnableDarkTitleBar(this);
            WindowChrome.ApplyFlatButtonStyle(this);

            var root = new Grid { Margin = new Thickness(16) };
            root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto }); // status header
            root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto }); // settings card
            root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto }); // start button
            root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto }); // progress
            // Only the log row is star-sized, so extra window height goes to the activity log. The
            // other rows take their content height.
            root.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) }); // log
            root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto }); // footer

            // ── Row 0: connection status header (dot + label) ──
            var statusHeader = new Grid { Margin = new Thickness(0, 0, 0, 12) };
            statusHeader.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            statusHeader.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            var statusInner = new StackPanel
            {
                Orientation         = Orientation.Horizontal,
                VerticalAlignment   = VerticalAlignment.Center
            };
            statusDot = new Ellipse
            {
                Width  = 10,
                Height = 10,
                Fill   = Theme.StatusIdle,
                VerticalAlignment = VerticalAlignment.Center
            };
            // Status text label — shown when CONNECTED. Replaced with the
            // connection-picker UI when disconnected.
            statusText = new TextBlock
            {
                Text              = "Checking connection…",
                Foreground        = Theme.TextSecondary,
                Margin            = new Thickness(8, 0, 0, 0),
                VerticalAlignment = VerticalAlignment.Center,
                FontSize          = 12
            };
            statusInner.Children.Add(statusDot);
            // Wrap statusText + the disconnected-state panel in a Grid so they
            // overlap at the same column position. Only one is visible at a time.
            var statusSlot = new Grid { Margin = new Thickness(8, 0, 0, 0) };
            // BuildDisconnectedPanel also assigns disconnectedPanel, connectionPicker and
            // connectBtn, which RefreshConnection needs before its first tick.
            statusSlot.Children.Add(statusText);
            statusSlot.Children.Add(BuildDisconnectedPanel());
            statusInner.Children.Add(statusSlot);
            Grid.SetColumn(statusInner, 0);
            statusHeader.Children.Add(statusInner);

            // License pill (top-right): dot + label, filled in by UpdateLicenseStateUI.
            licensePillDot = new Ellipse
            {
                Width  = 8,
                Height = 8,
                VerticalAlignment = VerticalAlignment.Center
            };
            licensePill = new TextBlock
            {
                FontSize          = 11,
                FontWeight        = FontWeights.SemiBold,
                Margin            = new Thickness(6, 0, 0, 0),
                VerticalAlignment = VerticalAlignment.Center
            };
            var pillInner = new StackPanel { Orientation = Orientation.Horizontal };
            pillInner.Children.Add(licensePillDot);
            pillInner.Children.Add(licensePill);
            licensePillContainer = new Border
            {
                BorderThickness   = new Thickness(1),
                CornerRadius      = new CornerRadius(10),
                Padding           = new Thickness(10, 3, 10, 3),
                VerticalAlignment = VerticalAlignment.Center,
                Child             = pillInner
            };
            Grid.SetColumn(licensePillContainer, 1);
            statusHeader.Children.Add(licensePillContainer);

            Grid.SetRow(statusHeader, 0);
            root.Children.Add(statusHeader);

            // ── Row 1: Settings card ──
            var settingsCard = BuildSettingsCard(
                out fromPicker, out toPicker,
                out skipExisting, out skipOnlyIfFullyCovered, out skipSaturdays, out parallelDownloads);
            Grid.SetRow(settingsCard, 1);
            root.Children.Add(settingsCard);

            // ── Row 2: Start button ──
            startBtn = MakePrimaryButton("Start Download");
            startBtn.Margin = new Thickness(0, 8, 0, 12);
            startBtn.Padding = new Thickness(0, 10, 0, 10);
            startBtn.FontSize = 14;
            startBtn.FontWeight = FontWeights.SemiBold;
            startBtn.Click += OnStartClick;
            Grid.SetRow(startBtn, 2);
            root.Children.Add(startBtn);

            // ── Row 3: Progress card (summary + bar) ──
            var progressCard = BuildProgressCard(out summaryText, out currentTaskText, out progressBar, out progressLabel);
            Grid.SetRow(progressCard, 3);
            root.Children.Add(progressCard);

            // ── Row 4: Log card (scrollable) ──
            var logCard = BuildLogCard(out logStack, out logScroll, out logEmptyHint);
            // BuildLogCard also sets logScrollBorder, logPlaceholder, logPopOutBtn and
            // logScrollBorderHostRow, which TogglePopoutLog depends on.
            Grid.SetRow(logCard, 4);
            root.Children.Add(logCard);

            // ── Row 5: Footer (Open Downloads + About) ──
            var footer = BuildFooter();
            Grid.SetRow(footer, 5);
            root.Children.Add(footer);

            // ── Brand strip + window layout (DockPanel so strip pins to bottom) ──
            var brandStrip = BuildBrandStrip();
            DockPanel.SetDock(brandStrip, Dock.Bottom);
            var dock = new DockPanel { LastChildFill = true };
            // The strip must be added before root: with LastChildFill, the last child added (root)
            // takes the remaining space.
            dock.Children.Add(brandStrip);
            dock.Children.Add(root);
            Content = dock;

            // ── Hydrate UI controls from settings file ──
            // Populate the additive instrument list. DisabledInstruments is a
            // persisted list of instruments whose checkbox was turned off.
            var disabled = new HashSet<string>(ParseInstruments(settings.DisabledInstruments), StringComparer.OrdinalIgnoreCase);
            // ParseInstruments has already dropped blanks and case-variant duplicates. Disabled
            // names are matched case-insensitively, the same way the dedupe works.
            foreach (string sym in ParseInstruments(settings.Instruments))
            {
                selectedInstruments.Add(new SelectedInstrument
                {
                    Symbol  = sym,
                    Enabled = !disabled.Contains(sym)
                });
            }
            // The panel exists by now because BuildSettingsCard ran above. Without this call the
            // restored list would stay on the empty hint.
            RebuildSelectedListPanel();
            // The SelectedDateChanged handlers are attached only further down, so these
            // assignments do not run UpdateLicenseStateUI. The explicit call after wiring covers
            // that.
            fromPicker.SelectedDate                  = settings.From;
            toPicker.SelectedDate                    = settings.To;
            skipExisting.IsChecked                   = settings.SkipExisting;
            skipOnlyIfFullyCovered.IsChecked         = settings.SkipOnlyIfFullyCovered;
            skipSaturdays.IsChecked                  = settings.SkipSaturdays;
            parallelDownloads.IsChecked              = settings.ParallelDownloads;

            // Wire SelectedChanged AFTER hydration so loading the saved list
            // doesn't fire the handler for every item.
            selectedInstruments.CollectionChanged += OnSelectedChanged;

            // Date-range changes only affect the free-tier date warning.
            fromPicker.SelectedDateChanged += (s, e) => UpdateLicenseStateUI();
            toPicker.SelectedDateChanged   += (s, e) => UpdateLicenseStateUI();

            UpdateLicenseStateUI();

            // ── Connection-status poller: every 1.5s while window is open ──
            connectionTimer = new DispatcherTimer
            {
                Interval = TimeSpan.FromSeconds(1.5)
            };
            // DispatcherTimer ticks on the UI thread, so RefreshConnection may touch controls
            // directly.
            connectionTimer.Tick += (s, e) => RefreshConnection();

            // Polling starts only once the window is loaded. The first check runs immediately
            // instead of waiting 1.5 s.
            Loaded += (s, e) => RefreshConnection();
            Loaded += (s, e) => connectionTimer.Start();

            // ── On close: save settings, cancel any active download ──
            Closed += (s, e) =>
            {
                // The timer is stopped first so no tick touches a closing window. Cancel only
                // signals the run; the background task ends on its own.
                connectionTimer.Stop();
                if (cts != null && !cts.IsCancellationRequested) cts.Cancel();
                // Captured before Save so the file holds the controls' final state, including
                // edits made since the last Start.
                CaptureSettings();
                settings.Save();
                // Cleanup failures are swallowed so closing always completes. The popout is closed
                // too, because its Closed handler writes back into this window's log card.
                try { instrumentPicker?.Cleanup(); } catch { }
                if (logPopoutWindow != null) { try { logPopoutWindow.Close(); } catch { } }
            };
        }

        // ═════════════════════════════════════════════════════════════════
        //  CARDS / FIELD HELPERS
        // ═════════════════════════════════════════════════════════════════
        private static Border Card(string title, FrameworkElement body)
        {
            var stack = new StackPanel();
            if (!string.IsNullOrEmpty(title)) {
                stack.Children.Add(new TextBlock
                {
                    Text       = title.ToUpperInvariant(),
                    Foreground = Theme.TextSecondary,
                    FontSize   = 11,
                    FontWeight = FontWeights.SemiBold,
                    Margin     = new Thickness(0, 0, 0, 10)
                });
            }
            stack.Children.Add(body);

            return new Border
            {
                Background        = Theme.BgPanel,
                BorderBrush       = Theme.BorderNormal,
                BorderThickness   = new Thickness(1),
                CornerRadius      = new CornerRadius(6),
                Padding           = new Thickness(14),
                Margin            = new Thickness(0, 0, 0, 12),
                Child             = stack
            };
        }

        // Card variant that adds a chevron-toggle header. Clicking anywhere on
        // the header row toggles body visibility. initiallyCollapsed honors
        // the saved setting; onToggle fires after the toggle (callers persist).
        private static Border CollapsibleCard(string title, FrameworkElement body, bool initiallyCollapsed, Action<bool> onToggle)
        {
            var stack = new StackPanel();

            var headerGrid = new Grid();
            headerGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            headerGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            var titleBlock = new TextBlock
            {
                Text = title.ToUpperInvariant(),
                Foreground = Theme.TextSecondary,
                FontSize = 11,
                FontWeight = FontWeights.SemiBold,
                VerticalAlignment = VerticalAlignment.Center
            };
            Grid.SetColumn(titleBlock, 0);
            headerGrid.Children.Add(titleBlock);

            var chevron = new TextBlock
            {
                Text = initiallyCollapsed ? "▸" : "▾",
                Foreground = Theme.TextSecondary,
                FontSize = 11,
                VerticalAlignment = VerticalAlignment.Center
            };
            Grid.SetColumn(chevron, 1);
            headerGrid.Children.Add(chevron);

            // A Transparent Background, rather than null, makes the whole header row hit-testable.
            // With a null background, clicks would register only on the text and chevron.
            var headerHit = new Border
            {
                Background = Brushes.Transparent,
                Cursor = Cursors.Hand,
                Child = headerGrid,
                Margin = new Thickness(0, 0, 0, initiallyCollapsed ? 0 : 10)
            };
            // Body visibility is the only record of the collapsed state. The click handler reads
            // it back instead of keeping its own flag.
            body.Visibility = initiallyCollapsed ? Visibility.Collapsed : Visibility.Visible;
            headerHit.MouseLeftButtonUp += (s, e) =>
            {
                bool collapsing = body.Visibility == Visibility.Visible;
                body.Visibility = collapsing ? Visibility.Collapsed : Visibility.Visible;
                chevron.Text = collapsing ? "▸" : "▾";
                headerHit.Margin = new Thickness(0, 0, 0, collapsing ? 0 : 10);
                // onToggle receives true when the card has just collapsed.
                onToggle?.Invoke(collapsing);
            };
            stack.Children.Add(headerHit);
            stack.Children.Add(body);

            return new Border
            {
                Background      = Theme.BgPanel,
                BorderBrush     = Theme.BorderNormal,
                BorderThickness = new Thickness(1),
                CornerRadius    = new CornerRadius(6),
                Padding         = new Thickness(14),
                Margin          = new Thickness(0, 0, 0, 12),
                Child           = stack
            };
        }

        private Border BuildSettingsCard(
            out DatePicker from,
            out DatePicker to,
            out CheckBox skipExist,
            out CheckBox skipPartial,
            out CheckBox skipSat,
            out CheckBox parallel)
        {
            var grid = new Grid();
            // A fixed 140 px label column keeps the labels aligned across all rows; the controls
            // take the rest.
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(140) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            // The row indexes passed to WithGrid and AddSpacer below (0 to 9) must match these ten
            // definitions. Inserting a row means shifting every later index.
            grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto }); // instruments input
            grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto }); // added instruments list
            grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto }); // instruments warning
            grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto }); // spacer
            grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto }); // date range
            grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto }); // dates warning
            grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto }); // spacer
            grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto }); // quick chips
            grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto }); // spacer
            grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto }); // options

            // Instruments — single-symbol picker (NT's native InstrumentSelector
            // autocompleter) + Add button + running list of added instruments.
            grid.Children.Add(WithGrid(MakeFieldLabelEl("Instruments", "symbols to download"), 0, 0));
            grid.Children.Add(WithGrid(BuildInstrumentAddRow(),         0, 1));
            grid.Children.Add(WithGrid(BuildSelectedListPanel(),       1, 1));
            grid.Children.Add(WithGrid(BuildInstrumentsWarningRow(),    2, 1));
            AddSpacer(grid, 3, 12);

            // Date range — stacked tight.
            grid.Children.Add(WithGrid(MakeFieldLabelEl("Date Range", "from / to (inclusive)"), 4, 0));
            var dateRow = new StackPanel { Orientation = Orientation.Horizontal };
            from = MakeDatePicker();
            to   = MakeDatePicker();
            dateRow.Children.Add(WrapInline("From", from));
            dateRow.Children.Add(new Border { Width = 16 });
            dateRow.Children.Add(WrapInline("To", to));
            grid.Children.Add(WithGrid(dateRow, 4, 1));
            grid.Children.Add(WithGrid(BuildDatesWarningRow(), 5, 1));
            AddSpacer(grid, 6, 8);

            // Quick range
            grid.Children.Add(WithGrid(MakeFieldLabelEl("Quick Range", "common presets"), 7, 0));
            // Out parameters cannot be captured by lambdas, so the quick-range handlers close over
            // these locals instead.
            var fromCapture = from;
            var toCapture   = to;
            var quickRow    = new WrapPanel();
            // Presets end yesterday and are inclusive. Last 7 days spans Today-7 to Today-1,
            // exactly 7 days, leaving today out.
            quickRow.Children.Add(MakeQuickButton("Last 7 days",  () => SetRange(fromCapture, toCapture, DateTime.Today.AddDays(-7),  DateTime.Today.AddDays(-1))));
            quickRow.Children.Add(MakeQuickButton("Last 30 days", () => SetRange(fromCapture, toCapture, DateTime.Today.AddDays(-30), DateTime.Today.AddDays(-1))));
            quickRow.Children.Add(MakeQuickButton("Last 90 days", () => SetRange(fromCapture, toCapture, DateTime.Today.AddDays(-90), DateTime.Today.AddDays(-1))));
            // This month is the only preset whose range includes today.
            quickRow.Children.Add(MakeQuickButton("This month",   () => {
                var monthStart = new DateTime(DateTime.Today.Year, DateTime.Today.Month, 1);
                SetRange(fromCapture, toCapture, monthStart, DateTime.Today);
            }));
            quickRow.Children.Add(MakeQuickButton("Last month", () => {
                // AddMonths(-1) on the 1st always lands on a valid day, and the day before this
                // month's 1st is last month's last day. In March, for example, the range is Feb 1
                // to Feb 28 or 29.
                var thisMonthStart = new DateTime(DateTime.Today.Year, DateTime.Today.Month, 1);
                var lastMonthStart = thisMonthStart.AddMonths(-1);
                var lastMonthEnd   = thisMonthStart.AddDays(-1);
                SetRange(fromCapture, toCapture, lastMonthStart, lastMonthEnd);
            }));
            grid.Children.Add(WithGrid(quickRow, 7, 1));
            AddSpacer(grid, 8, 12);

            // Options
            grid.Children.Add(WithGrid(MakeFieldLabelEl("Options", ""), 9, 0));
            var optRow = new StackPanel { Orientation = Orientation.Vertical };
            skipExist   = MakeCheckBox("Skip files that already exist on disk");
            skipPartial = MakeCheckBox("Skip only if fully covered (re-download partials)");
            // The hours in this tooltip mirror MarketReplayReader.IsFullyCovered; keep the two in
            // step.
            skipPartial.ToolTip =
                "When on, an existing .nrd is only skipped if its last tick " +
                "reaches the expected end-of-session (23:00 local Sun-Thu, " +
                "16:00 Fri). Mid-session-stopped downloads get re-tried. " +
                "Tuned for CME futures.";
            skipSat     = MakeCheckBox("Skip Saturdays (markets closed)");
            // This window only passes the ParallelDownloads flag in BatchSpec; the figure in the
            // label is not enforced here.
            parallel    = MakeCheckBox("Download multiple instruments in parallel (2 at a time)");
            skipExist.Margin   = new Thickness(0, 0, 0, 4);
            skipPartial.Margin = new Thickness(0, 0, 0, 4);
            skipSat.Margin     = new Thickness(0, 0, 0, 4);
            optRow.Children.Add(skipExist);
            optRow.Children.Add(skipPartial);
            optRow.Children.Add(skipSat);
            optRow.Children.Add(parallel);
            grid.Children.Add(WithGrid(optRow, 9, 1));

            // The collapse state is saved immediately, separately from the saves on Close and
            // Start.
            return CollapsibleCard("Settings", grid, settings.SettingsCollapsed, collapsed => {
                settings.SettingsCollapsed = collapsed;
                settings.Save();
            });
        }

        private FrameworkElement BuildInstrumentsWarningRow()
        {
            // Hidden by default; UpdateLicenseStateUI flips Visibility when the
            // free-tier instrument cap is exceeded.
            instrumentsWarning = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Margin      = new Thickness(0, 6, 0, 0),
                Visibility  = Visibility.Collapsed
            };
            instrumentsWarningText = new TextBlock
            {
                Foreground = Theme.StatusWarn,
                FontSize   = 11,
                VerticalAlignment = VerticalAlignment.Center
            };
            instrumentsWarning.Children.Add(instrumentsWarningText);
            var trimBtn = new Button
            {
                Content          = "Trim to free tier",
                Background       = Brushes.Transparent,
                Foreground       = Theme.AccentBlueHi,
                BorderBrush      = Brushes.Transparent,
                BorderThickness  = new Thickness(0),
                Padding          = new Thickness(8, 0, 0, 0),
                Cursor           = Cursors.Hand,
                FontSize         = 11,
                VerticalAlignment = VerticalAlignment.Center
            };
            // Each trim raises CollectionChanged, which re-runs UpdateLicenseStateUI and
            // re-evaluates this warning.
            trimBtn.Click += (s, e) => TrimInstrumentsToFreeTier();
            instrumentsWarning.Children.Add(trimBtn);
            return instrumentsWarning;
        }

        private FrameworkElement BuildDatesWarningRow()
        {
            datesWarning = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Margin      = new Thickness(0, 6, 0, 0),
                Visibility  = Visibility.Collapsed
            };
            datesWarningText = new TextBlock
            {
                Foreground = Theme.StatusWarn,
                FontSize   = 11,
                VerticalAlignment = VerticalAlignment.Center
            };
            datesWarning.Children.Add(datesWarningText);
            var trimBtn = new Button
            {
                Content          = "Trim to free tier",
                Background       = Brushes.Transparent,
                Foreground       = Theme.AccentBlueHi,
                BorderBrush      = Brushes.Transparent,
                BorderThickness  = new Thickness(0),
                Padding          = new Thickness(8, 0, 0, 0),
                Cursor           = Cursors.Hand,
                FontSize         = 11,
                VerticalAlignment = VerticalAlignment.Center
            };
            // Setting To fires SelectedDateChanged, which re-runs UpdateLicenseStateUI and hides
            // this warning.
            trimBtn.Click += (s, e) => TrimDatesToFreeTier();
            datesWarning.Children.Add(trimBtn);
            return datesWarning;
        }

        // ── Multi-instrument list UI ──

        // The Add row holds the native InstrumentSelector autocompleter on the
        // left, falling back to a plain TextBox if the selector can't be
        // constructed. The + Add button commits the picked symbol; in the
        // fallback TextBox, Enter submits as well.
        private FrameworkElement BuildInstrumentAddRow()
        {
            var grid = new Grid();
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            FrameworkElement pickerControl;
            try
            {
                // The field is assigned only after the whole initializer succeeds. If construction
                // throws, instrumentPicker stays null and every later path uses
                // instrumentFallback.
                instrumentPicker = new InstrumentSelector
                {
                    // Own autocomplete history group for this add-on.
                    LastUsedGroup     = "RaldeRio",
                    // The picker is cleared to null after each add.
                    IsNullValid       = true,
                    VerticalAlignment = VerticalAlignment.Center
                };
                // The handler does nothing; instruments are added only through + Add.
                instrumentPicker.InstrumentChanged += OnPickerInstrumentChanged;
                pickerControl = instrumentPicker;
            }
            catch (Exception ex)
            {
                // Fall back to a plain TextBox so the add-on still works.
                ReplayDownloaderAddOn.Log("InstrumentSelector failed, using fallback: " + ex.Message);
                instrumentFallback = MakeTextBox(multiLine: false);
                instrumentFallback.VerticalAlignment = VerticalAlignment.Center;
                instrumentFallback.KeyDown += (s, e) =>
                {
                    // Enter adds only non-blank text. The key is marked handled so it does not
                    // bubble further.
                    if (e.Key == Key.Return && !string.IsNullOrWhiteSpace(instrumentFallback.Text))
                    {
                        TryAddTypedInstrument(instrumentFallback.Text);
                        instrumentFallback.Text = "";
                        e.Handled = true;
                    }
                };
                pickerControl = instrumentFallback;
            }
            Grid.SetColumn(pickerControl, 0);
            grid.Children.Add(pickerControl);

            // One button serves both picker kinds; AddCurrentPickerSelection checks
            // instrumentPicker first.
            var addBtn = MakeQuickButton("+ Add", AddCurrentPickerSelection);
            addBtn.Margin  = new Thickness(8, 0, 0, 0);
            addBtn.Padding = new Thickness(14, 6, 14, 6);
            addBtn.FontWeight = FontWeights.SemiBold;
            Grid.SetColumn(addBtn, 1);
            grid.Children.Add(addBtn);

            return grid;
        }

        // The Selected list, rendered as a vertical StackPanel of rows. Each
        // row has a checkbox (so individual instruments can be skipped during
        // the run without removing them), the symbol, a live status column,
        // and a small × remove button. Empty state shows a hint so new users
        // know what to do. Rows get an inline progress bar once they leave
        // the Idle state.
        private FrameworkElement BuildSelectedListPanel()
        {
            var panel = new StackPanel { Margin = new Thickness(0, 8, 0, 0) };

            var headerGrid = new Grid { Margin = new Thickness(0, 0, 0, 4) };
            headerGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            headerGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            selectedCountLabel = new TextBlock
            {
                Text = "Selected (0)",
                Foreground = Theme.TextSecondary,
                FontSize = 11,
                FontWeight = FontWeights.SemiBold,
                VerticalAlignment = VerticalAlignment.Center
            };
            Grid.SetColumn(selectedCountLabel, 0);
            headerGrid.Children.Add(selectedCountLabel);

            var clearBtn = new Button
            {
                Content = "Clear all",
                Background = Brushes.Transparent,
                Foreground = Theme.TextSecondary,
                BorderBrush = Theme.BorderNormal,
                BorderThickness = new Thickness(1),
                Padding = new Thickness(8, 2, 8, 2),
                FontSize = 11,
                Cursor = Cursors.Hand
            };
            clearBtn.Click += (s, e) => selectedInstruments.Clear();
            Grid.SetColumn(clearBtn, 1);
            headerGrid.Children.Add(clearBtn);

            panel.Children.Add(headerGrid);

            selectedListPanel = new StackPanel();
            var borderFrame = new Border
            {
                Background      = Theme.BgControl,
                BorderBrush     = Theme.BorderNormal,
                BorderThickness = new Thickness(1),
                CornerRadius    = new CornerRadius(4),
                Padding         = new Thickness(8, 4, 8, 4),
                MinHeight       = 64,
                Child           = selectedListPanel
            };
            panel.Children.Add(borderFrame);

            selectedEmptyHint = new TextBlock
            {
                Text = "No instruments selected. Use the search above and click + Add.",
                Foreground = Theme.TextMuted,
                FontStyle  = FontStyles.Italic,
                FontSize   = 12,
                Margin     = new Thickness(2, 6, 0, 6)
            };
            // Empty state is shown by RebuildSelectedListPanel when collection is empty.
            selectedListPanel.Children.Add(selectedEmptyHint);

            return panel;
        }

        // Nothing to do when the picked instrument changes — the actual
        // "Add to list" happens when the user clicks + Add.
        private void OnPickerInstrumentChanged(object sender, CancelEventArgs e)
        {
        }

        // Pulls the current selection out of the picker (or fallback TextBox)
        // and adds it to the selected list. Called from the + Add button.
        private void AddCurrentPickerSelection()
        {
            if (instrumentPicker != null)
            {
                Instrument inst = instrumentPicker.Instrument;
                if (inst == null)
                {
                    // Picker not yet resolved — try to resolve from the typed
                    // StringValue.
                    string typed = instrumentPicker.StringValue;
                    // Blank text does nothing. Otherwise TryAddTypedInstrument handles resolution
                    // and the unknown-name warning.
                    if (!string.IsNullOrWhiteSpace(typed)) TryAddTypedInstrument(typed);
                    return;
                }
                // FullName is what gets stored, so the same instrument, picked or typed, dedupes
                // to one row.
                AddInstrumentName(inst.FullName);
                // Clear the picker so the next type starts fresh.
                try { instrumentPicker.Instrument = null; } catch { }
                return;
            }
            if (instrumentFallback != null)
            {
                TryAddTypedInstrument(instrumentFallback.Text);
                instrumentFallback.Text = "";
            }
        }

        // Used by the fallback TextBox path and (defensively) the picker path
        // when the user typed a name without picking from the dropdown.
        private void TryAddTypedInstrument(string typed)
        {
            // Null and whitespace-only input stop here without a log line.
            string name = (typed ?? "").Trim();
            if (name.Length == 0) return;
            // Only names that resolve to an Instrument are added, and the stored symbol is its
            // FullName, not the typed text.
            Instrument inst = Instrument.GetInstrument(name, false);
            if (inst == null)
            {
                // The date column shows "—" because this message is not tied to a day.
                AppendLog(LogLevel.Warn, name, "—", "Unknown instrument — not added.");
                return;
            }
            AddInstrumentName(inst.FullName);
        }

        // Single source of truth for adding to the list — case-insensitive
        // dedupe so the same instrument doesn't land twice.
        private void AddInstrumentName(string fullName)
        {
            if (string.IsNullOrWhiteSpace(fullName)) return;
            foreach (var existing in selectedInstruments)
            {
                // OrdinalIgnoreCase matches ParseInstruments and the disabled set, so case
                // variants never produce two rows.
                if (string.Equals(existing.Symbol, fullName, StringComparison.OrdinalIgnoreCase)) return;
            }
            // New rows start enabled. This Add raises CollectionChanged, which rebuilds the panel.
            selectedInstruments.Add(new SelectedInstrument { Symbol = fullName, Enabled = true });
        }

        private void OnSelectedChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            // Every add, remove or clear rebuilds all rows. Each old row's Unloaded handler
            // detaches its PropertyChanged subscription.
            RebuildSelectedListPanel();
            UpdateLicenseStateUI();
        }

        private void RebuildSelectedListPanel()
        {
            if (selectedListPanel == null) return;
            // Clearing also removes the hint; it is re-added below only when the list is empty.
            selectedListPanel.Children.Clear();
            if (selectedInstruments.Count == 0)
            {
                selectedListPanel.Children.Add(selectedEmptyHint);
            }
            else
            {
                foreach (var it in selectedInstruments)
                {
                    selectedListPanel.Children.Add(MakeSelectedRow(it));
                }
            }
            if (selectedCountLabel != null)
            {
                selectedCountLabel.Text = "Selected (" + selectedInstruments.Count + ")";
            }
        }

        private FrameworkElement MakeSelectedRow(SelectedInstrument item)
        {
            // Two-row layout per instrument: top row has checkbox + name +
            // per-instrument status text + Remove. Bottom row has a 3px
            // progress bar (Done fraction over total days requested) shown
            // only for Active / Done / Error rows — initial-Idle rows hide
            // it so the list stays compact.
            // PropertyChanged handler refreshes the checkbox, name color,
            // status text and progress bar for SelectedInstrument mutations
            // from the download loop (marshalled to UI thread).
            var grid = new Grid { Margin = new Thickness(0, 2, 0, 2) };
            grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

            var topGrid = new Grid();
            topGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });                 // checkbox
            topGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });   // name
            topGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });                 // status
            topGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });                 // remove

            var checkBox = new CheckBox
            {
                IsChecked = item.Enabled,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(0, 0, 8, 0),
                Foreground = Theme.TextPrimary,
                ToolTip = "Include this instrument in the next download"
            };
            // Each toggle saves the disabled set immediately, not only on Close or Start.
            checkBox.Checked   += (s, e) => { item.Enabled = true;  PersistDisabledList(); };
            checkBox.Unchecked += (s, e) => { item.Enabled = false; PersistDisabledList(); };
            Grid.SetColumn(checkBox, 0);
            topGrid.Children.Add(checkBox);

            var nameBlock = new TextBlock
            {
                Text = item.Symbol,
                Foreground = item.Enabled ? Theme.TextPrimary : Theme.TextMuted,
                FontFamily = Theme.MonoFont,
                FontSize = 12,
                VerticalAlignment = VerticalAlignment.Center
            };
            Grid.SetColumn(nameBlock, 1);
            topGrid.Children.Add(nameBlock);

            var statusBlock = new TextBlock
            {
                Text = item.StatusText,
                Foreground = Theme.TextSecondary,
                FontFamily = Theme.MonoFont,
                FontSize = 11,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(8, 0, 8, 0)
            };
            Grid.SetColumn(statusBlock, 2);
            topGrid.Children.Add(statusBlock);

            var removeBtn = new Button
            {
                Content = "×",
                Background = Brushes.Transparent,
                Foreground = Theme.TextSecondary,
                BorderBrush = Brushes.Transparent,
                BorderThickness = new Thickness(0),
                Padding = new Thickness(8, 0, 8, 0),
                FontSize = 14,
                FontWeight = FontWeights.Bold,
                Cursor = Cursors.Hand,
                ToolTip = "Remove"
            };
            // Removing raises CollectionChanged. The rebuild unloads this row, and its Unloaded
            // handler detaches from item.
            removeBtn.Click += (s, e) => selectedInstruments.Remove(item);
            Grid.SetColumn(removeBtn, 3);
            topGrid.Children.Add(removeBtn);

            Grid.SetRow(topGrid, 0);
            grid.Children.Add(topGrid);

            // Bottom row: per-instrument progress bar (Active/Done/Error only)
            var rowBar = new ProgressBar
            {
                Height = 3,
                Minimum = 0,
                Maximum = 1,
                Value = 0,
                Foreground = Theme.AccentBlue,
                Background = Theme.BgControlSoft,
                BorderBrush = Brushes.Transparent,
                BorderThickness = new Thickness(0),
                Margin = new Thickness(24, 4, 32, 0),
                Visibility = item.Status == SelectedInstrument.RunStatus.Idle
                    ? Visibility.Collapsed
                    : Visibility.Visible
            };
            // The value is a fraction in 0..1 to match Maximum = 1, so 3 of 10 days gives 0.3. A
            // DaysTotal of 0 keeps the value at 0 instead of the NaN from 0/0.
            if (item.DaysTotal > 0)
            {
                rowBar.Value = (double)item.DaysDone / item.DaysTotal;
            }
            Grid.SetRow(rowBar, 1);
            grid.Children.Add(rowBar);

            PropertyChangedEventHandler handler = (s, e) =>
            {
                // Progress arrives from the background run. BeginInvoke queues the refresh without
                // blocking that thread.
                if (!Dispatcher.CheckAccess())
                {
                    Dispatcher.BeginInvoke(new Action(() => RefreshRow()));
                    return;
                }
                RefreshRow();
            };
            item.PropertyChanged += handler;

            // Refreshes the row from the item.
            // Called from the UI thread (handler marshals via Dispatcher).
            void RefreshRow()
            {
                checkBox.IsChecked = item.Enabled;
                nameBlock.Foreground = item.Enabled ? Theme.TextPrimary : Theme.TextMuted;
                statusBlock.Text = item.StatusText;
                rowBar.Visibility = item.Status == SelectedInstrument.RunStatus.Idle
                    ? Visibility.Collapsed
                    : Visibility.Visible;
                if (item.Status == SelectedInstrument.RunStatus.Error)
                {
                    rowBar.Foreground = Theme.StatusError;
                }
                else if (item.Status == SelectedInstrument.RunStatus.Done)
                {
                    rowBar.Foreground = Theme.StatusOk;
                }
                else
                {
                    rowBar.Foreground = Theme.AccentBlue;
                }
                // Same 0..1 formula as at build time, so a freshly built row and a refreshed row
                // show the same value.
                rowBar.Value = item.DaysTotal > 0
                    ? (double)item.DaysDone / item.DaysTotal
                    : 0.0;
            }

            // Cleanup on visual unload (list rebuild or window close) — prevents
            // leaking handlers across rebuilds. Status flips on a row that is
            // about to be torn down would otherwise reach this closure forever.
            grid.Unloaded += (s, e) => item.PropertyChanged -= handler;

            return grid;
        }

        // ── Persist the set of unchecked instruments whenever a row's
        //    checkbox is toggled.
        private void PersistDisabledList()
        {
            // Names are joined with newlines, the format ParseInstruments reads back in the
            // constructor.
            settings.DisabledInstruments = string.Join(
                Environment.NewLine,
                selectedInstruments.Where(i => !i.Enabled).Select(i => i.Symbol));
            settings.Save();
        }

        private Border BuildProgressCard(out TextBlock summary, out TextBlock current, out ProgressBar bar, out TextBlock barLabel)
        {
            var stack = new StackPanel();

            summary = new TextBlock
            {
                Text = "Idle. Configure and click Start.",
                Foreground = Theme.TextSecondary,
                FontSize = 12,
                Margin = new Thickness(0, 0, 0, 6)
            };
            stack.Children.Add(summary);

            // Current-task line sits between summary and the bar. Shows
            // the current task while a download is in flight; cleared on
            // Done so the card shows its idle state again.
            current = new TextBlock
            {
                Text = "",
                Foreground = Theme.TextPrimary,
                FontFamily = Theme.MonoFont,
                FontSize = 12,
                Margin = new Thickness(0, 0, 0, 8),
                TextTrimming = TextTrimming.CharacterEllipsis
            };
            stack.Children.Add(current);

            // Bar + a numeric % label to the right. TextBlock label (rather than
            // centering text over the bar) is more readable at a glance.
            var barRow = new Grid();
            barRow.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            barRow.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            // Maximum starts at 1 and is reset on each progress update to the batch total, so
            // Value counts completed items rather than a fraction.
            bar = new ProgressBar
            {
                Height      = 10,
                Minimum     = 0,
                Maximum     = 1,
                Value       = 0,
                Foreground  = Theme.AccentBlue,
                Background  = Theme.BgControlSoft,
                BorderBrush = Theme.BorderNormal,
                BorderThickness = new Thickness(1),
                VerticalAlignment = VerticalAlignment.Center
            };
            Grid.SetColumn(bar, 0);
            barRow.Children.Add(bar);
            barLabel = new TextBlock
            {
                Text                = "0%",
                Foreground          = Theme.TextSecondary,
                FontSize            = 11,
                Margin              = new Thickness(12, 0, 0, 0),
                VerticalAlignment   = VerticalAlignment.Center,
                MinWidth            = 40,
                TextAlignment       = TextAlignment.Right
            };
            Grid.SetColumn(barLabel, 1);
            barRow.Children.Add(barLabel);

            stack.Children.Add(barRow);

            return Card("Progress", stack);
        }

        private Border BuildLogCard(out StackPanel stack, out ScrollViewer scroll, out TextBlock emptyHint)
        {
            stack = new StackPanel();
            emptyHint = new TextBlock
            {
                Text = "No activity yet — click Start to begin.",
                Foreground = Theme.TextMuted,
                FontStyle  = FontStyles.Italic,
                FontSize   = 12,
                Margin     = new Thickness(2, 6, 0, 6)
            };
            // The hint lives in the same stack as the log rows. AppendLog removes it on the first
            // row, and Clear puts it back.
            stack.Children.Add(emptyHint);

            scroll = new ScrollViewer
            {
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                Background  = Theme.BgControl,
                Padding     = new Thickness(8),
                Content     = stack
            };

            // Card has its own header row with Pop Out + Clear buttons. The
            // scroll box is wrapped in a Border so Pop Out can extract the
            // exact same visual into a sibling Window. (v1.0.7)
            var headerGrid = new Grid();
            headerGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            headerGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            headerGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            headerGrid.Children.Add(WithGrid(new TextBlock
            {
                Text = "ACTIVITY LOG",
                Foreground = Theme.TextSecondary,
                FontSize = 11,
                FontWeight = FontWeights.SemiBold,
                VerticalAlignment = VerticalAlignment.Center
            }, 0, 0));
            logPopOutBtn = new Button
            {
                Content = "⇱ Pop out",
                Background = Brushes.Transparent,
                Foreground = Theme.TextSecondary,
                BorderBrush = Theme.BorderNormal,
                BorderThickness = new Thickness(1),
                Padding = new Thickness(8, 2, 8, 2),
                FontSize = 11,
                Cursor = Cursors.Hand,
                Margin = new Thickness(0, 0, 6, 0),
                ToolTip = "Open the activity log in its own window"
            };
            logPopOutBtn.Click += (s, e) => TogglePopoutLog();
            Grid.SetColumn(logPopOutBtn, 1);
            headerGrid.Children.Add(logPopOutBtn);
            var clearLogBtn = new Button
            {
                Content = "Clear",
                Background = Brushes.Transparent,
                Foreground = Theme.TextSecondary,
                BorderBrush = Theme.BorderNormal,
                BorderThickness = new Thickness(1),
                Padding = new Thickness(8, 2, 8, 2),
                FontSize = 11,
                Cursor = Cursors.Hand
            };
            // Out parameters cannot be captured by lambdas, so the Clear handler closes over these
            // copies.
            var stackCapture     = stack;
            var emptyHintCapture = emptyHint;
            // Clear empties every row, which resets the 1000-row cap count, and restores the hint.
            clearLogBtn.Click += (s, e) => { stackCapture.Children.Clear(); stackCapture.Children.Add(emptyHintCapture); };
            Grid.SetColumn(clearLogBtn, 2);
            headerGrid.Children.Add(clearLogBtn);

            var body = new Grid();
            body.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            body.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });

            var headerWrap = new Border { Padding = new Thickness(0, 0, 0, 8), Child = headerGrid };
            Grid.SetRow(headerWrap, 0);
            body.Children.Add(headerWrap);

            // This Border is the unit moved into and out of the popout window; the scroll viewer
            // and log stack travel with it.
            logScrollBorder = new Border
            {
                Background      = Theme.BgControl,
                BorderBrush     = Theme.BorderNormal,
                BorderThickness = new Thickness(1),
                CornerRadius    = new CornerRadius(4),
                Child           = scroll
            };
            Grid.SetRow(logScrollBorder, 1);
            body.Children.Add(logScrollBorder);

            // Placeholder lives in same row 1 as the scroll border. Toggling
            // visibility lets the user pop the log out without losing the row
            // height.
            logPlaceholder = new TextBlock
            {
                Text = "Activity log is in a separate window — close it (or click Reattach) to bring it back here.",
                Foreground = Theme.TextMuted,
                FontStyle  = FontStyles.Italic,
                FontSize   = 12,
                TextWrapping = TextWrapping.Wrap,
                Margin     = new Thickness(2, 8, 2, 8),
                Visibility = Visibility.Collapsed
            };
            Grid.SetRow(logPlaceholder, 1);
            body.Children.Add(logPlaceholder);
            // The body grid is where the popout's Closed handler puts logScrollBorder back, in row
            // 1.
            logScrollBorderHostRow = body;

            return new Border
            {
                Background      = Theme.BgPanel,
                BorderBrush     = Theme.BorderNormal,
                BorderThickness = new Thickness(1),
                CornerRadius    = new CornerRadius(6),
                Padding         = new Thickness(14),
                Child           = body
            };
        }

        /// <summary>
        /// The two states are tracked only by logPopoutWindow: null means the log sits in its card.
        /// </summary>
        private void TogglePopoutLog()
        {
            // A second click closes the popout, and its Closed handler does the reattaching.
            if (logPopoutWindow != null) { logPopoutWindow.Close(); return; }
            if (logScrollBorder == null || logScrollBorderHostRow == null) return;

            // Move logScrollBorder out of its host row + into a Window. Same
            // visual, since everything hangs off the ScrollViewer inside
            // Border.Child.
            logScrollBorderHostRow.Children.Remove(logScrollBorder);
            logPlaceholder.Visibility = Visibility.Visible;
            logPopOutBtn.Content = "⇲ Reattach";
            logPopOutBtn.ToolTip = "Bring the activity log back into this window";

            // Owner = this keeps the popout above the main window and closes it along with the
            // main window.
            var w = new Window
            {
                Title = "Activity Log — Replay Downloader",
                Width = 720, Height = 460, MinWidth = 360, MinHeight = 200,
                Background = Theme.BgPanel,
                Foreground = Theme.TextPrimary,
                WindowStartupLocation = WindowStartupLocation.Manual,
                Owner = this,
                ShowInTaskbar = true
            };
            // Place the popout just to the right of the main window.
            try { w.Left = Left + ActualWidth + 8; w.Top = Top; } catch { }
            WindowChrome.EnableDarkTitleBar(w);

            var content = new Grid { Margin = new Thickness(12) };
            content.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            content.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });

            var reattachBtn = new Button
            {
                Content = "⇲ Reattach to main window",
                Background = Brushes.Transparent,
                Foreground = Theme.TextSecondary,
                BorderBrush = Theme.BorderNormal,
                BorderThickness = new Thickness(1),
                Padding = new Thickness(10, 4, 10, 4),
                FontSize = 11,
                Cursor = Cursors.Hand,
                HorizontalAlignment = HorizontalAlignment.Right,
                Margin = new Thickness(0, 0, 0, 8)
            };
            // Reattach only closes the window. All restoring lives in the Closed handler, so every
            // way of closing takes the same path.
            reattachBtn.Click += (s, e) => w.Close();
            Grid.SetRow(reattachBtn, 0);
            content.Children.Add(reattachBtn);

            // Move (don't clone) so logStack still gets appended by AppendLog —
            // cloning would orphan a copy that never updates.
            Grid.SetRow(logScrollBorder, 1);
            content.Children.Add(logScrollBorder);

            w.Content = content;

            // If the user closes the popout directly (X button, ESC, Alt+F4),
            // pull the log back into the main window so we don't end up with
            // a hidden panel referenced by a still-pointing field.
            w.Closed += (s, e) =>
            {
                // Removal from the popout grid must come before re-adding to the host, because of
                // the same single-parent rule.
                if (content.Children.Contains(logScrollBorder)) content.Children.Remove(logScrollBorder);
                // Row 1 is where the placeholder sits. The border goes back over it and the
                // placeholder is hidden.
                Grid.SetRow(logScrollBorder, 1);
                if (!logScrollBorderHostRow.Children.Contains(logScrollBorder))
                    logScrollBorderHostRow.Children.Add(logScrollBorder);
                logPlaceholder.Visibility = Visibility.Collapsed;
                logPopOutBtn.Content = "⇱ Pop out";
                logPopOutBtn.ToolTip = "Open the activity log in its own window";
                // Null marks the log as attached again, and the first check in TogglePopoutLog
                // relies on it.
                logPopoutWindow = null;
            };

            // Set before Show so a click during opening already sees the popout as present.
            logPopoutWindow = w;
            w.Show();
        }

        // ── License UI ──
        // Refreshes the license pill and the free-tier warning rows. Called
        // from the constructor after settings are hydrated, on list and date
        // changes, and after the license window reports a change.
        //   Free tier caps instruments at 1 symbol and date range at 2 days.
        private void UpdateLicenseStateUI()
        {
            // Pill (top-right) — swaps text + dot + border + bg based on capability flag.
            if (licensePill != null)
            {
                if (settings.IsLicensed)
                {
                    licensePill.Text          = "Licensed";
                    licensePill.Foreground    = Theme.StatusOk;
                    if (licensePillDot       != null) licensePillDot.Fill = Theme.StatusOk;
                    if (licensePillContainer != null) { licensePillContainer.BorderBrush = Theme.StatusOk; licensePillContainer.Background = Theme.BgPanel; }
                }
                else
                {
                    licensePill.Text       = "Free Tier";
                    licensePill.Foreground = Theme.TextSecondary;
                    if (licensePillDot       != null) licensePillDot.Fill = Theme.StatusIdle;
                    if (licensePillContainer != null) { licensePillContainer.BorderBrush = Theme.BorderNormal; licensePillContainer.Background = Theme.BgControl; }
                }
            }

            // Free-tier warnings — count every instrument in the list.
            if (!settings.IsLicensed)
            {
                if (selectedInstruments.Count > 1)
                {
                    if (instrumentsWarning != null && instrumentsWarningText != null)
                    {
                        instrumentsWarningText.Text =
                            "⚠ Free tier · 1 instrument max (" + selectedInstruments.Count + " selected). Activate for unlimited.";
                        instrumentsWarning.Visibility = Visibility.Visible;
                    }
                } else if (instrumentsWarning != null)
                {
                    instrumentsWarning.Visibility = Visibility.Collapsed;
                }

                // The span is an inclusive day count, so From equal to To gives 1 and a 2-day span
                // is still within the cap.
                int span = CurrentDateSpanDays();
                if (span > 2)
                {
                    if (datesWarning != null && datesWarningText != null)
                    {
                        datesWarningText.Text =
                            "⚠ Free tier · 2 days max (" + span + " selected). Activate for unlimited.";
                        datesWarning.Visibility = Visibility.Visible;
                    }
                } else if (datesWarning != null)
                {
                    datesWarning.Visibility = Visibility.Collapsed;
                }
            }
            else
            {
                // Hide both warns on licensed state — no caps.
                if (instrumentsWarning != null) instrumentsWarning.Visibility = Visibility.Collapsed;
                if (datesWarning      != null) datesWarning.Visibility      = Visibility.Collapsed;
            }
        }

        private int CurrentDateSpanDays()
        {
            // An empty picker counts as today.
            DateTime f = fromPicker?.SelectedDate ?? DateTime.Today;
            DateTime t = toPicker?.SelectedDate ?? DateTime.Today;
            // A reversed range counts as 0, so it never trips the date warning; OnStartClick
            // rejects it separately.
            if (t < f) return 0;
            // The count is inclusive: Monday to Wednesday is 2 days apart plus 1, giving 3.
            return ((t.Date - f.Date).Days + 1);
        }

        // Drops tail instruments past the free-tier cap (keeps the first).
        private void TrimInstrumentsToFreeTier()
        {
            while (selectedInstruments.Count > 1)
            {
                // Removing from the end keeps the first-added instrument. Each RemoveAt raises
                // CollectionChanged and rebuilds the list.
                selectedInstruments.RemoveAt(selectedInstruments.Count - 1);
            }
        }

        // Tail-trims To date so the span fits the 2-day free-tier cap.
        private void TrimDatesToFreeTier()
        {
            DateTime f = fromPicker.SelectedDate ?? DateTime.Today;
            // From plus 1 day gives an inclusive span of exactly 2. Setting To fires
            // SelectedDateChanged, which hides the warning.
            DateTime newTo = f.Date.AddDays(1);
            toPicker.SelectedDate = newTo;
        }

        private bool ExceedsFreeTier()
        {
            return selectedInstruments.Count > 1 || CurrentDateSpanDays() > 2;
        }

        private void OpenLicenseWindow()
        {
            try
            {
                // OnLicenseChanged is handed to the dialog; when called, it saves settings and
                // refreshes the pill and warnings.
                var w = new LicenseWindow(settings, OnLicenseChanged) { Owner = this };
                // ShowDialog blocks until the dialog closes. A failure to create it is only
                // logged.
                w.ShowDialog();
            }
            catch (Exception ex)
            {
                ReplayDownloaderAddOn.Log("OpenLicenseWindow failed: " + ex.Message);
            }
        }

        // Footer About chip — mirrors the OpenLicenseWindow style.
        private void OpenAboutWindow()
        {
            try
            {
                var w = new AboutWindow(settings) { Owner = this };
                w.ShowDialog();
            }
            catch (Exception ex)
            {
                ReplayDownloaderAddOn.Log("OpenAboutWindow failed: " + ex.Message);
            }
        }

        // Footer ghost Button. Centralized here so the footer entry points
        // stay visually consistent.
        private static Button MakeFooterGhostButton(string content, string tooltip)
        {
            return new Button
            {
                Content         = content,
                Background      = Brushes.Transparent,
                Foreground      = Theme.TextSecondary,
                BorderBrush     = Theme.BorderNormal,
                BorderThickness = new Thickness(1),
                Padding         = new Thickness(10, 3, 10, 3),
                Cursor          = Cursors.Hand,
                FontSize        = 11,
                VerticalAlignment = VerticalAlignment.Center,
                ToolTip         = tooltip
            };
        }

        private void OnLicenseChanged()
        {
            // Save and refresh the UI for the new license state.
            settings.Save();
            UpdateLicenseStateUI();
        }

        // ── Footer ──
        private FrameworkElement BuildFooter()
        {
            var grid = new Grid { Margin = new Thickness(0, 8, 0, 0) };
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            var leftStack = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };

            var openBtn = MakeFooterGhostButton("Open Downloads", "Open the folder where Market Replay (.nrd) files are saved.");
            openBtn.Margin = new Thickness(0, 0, 0, 0);
            openBtn.Click += (s, e) => AppPaths.OpenDownloadsFolder();
            leftStack.Children.Add(openBtn);

            // About chip — modal with version, license and support info.
            var aboutBtn = MakeFooterGhostButton("About", "Version, license, and support info.");
            aboutBtn.Margin = new Thickness(8, 0, 0, 0);
            aboutBtn.Click += (s, e) => OpenAboutWindow();
            leftStack.Children.Add(aboutBtn);

            Grid.SetColumn(leftStack, 0);
            grid.Children.Add(leftStack);

            return grid;
        }

        // ── Brand strip (bottom of window) ──
        // Thin footer strip with "Powered by LanmeVex" on the left and a
        // clickable site link on the right.
        private FrameworkElement BuildBrandStrip()
        {
            var border = new Border
            {
                Background = Theme.BgFooter,
                Padding = new Thickness(16, 5, 16, 5)
            };
            var grid = new Grid();
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            var left = new TextBlock
            {
                Text = "Powered by LanmeVex",
                Foreground = Theme.TextFaint,
                FontSize = 10,
                VerticalAlignment = VerticalAlignment.Center
            };
            Grid.SetColumn(left, 0);
            grid.Children.Add(left);

            var link = new Hyperlink(new Run("lanmevex.example"))
            {
                Foreground = Theme.TextFaint,
                TextDecorations = null
            };
            try { link.NavigateUri = new Uri("https://lanmevex.example"); } catch { }
            // Open the link in the default browser ourselves and mark it handled.
            link.RequestNavigate += (s, e) =>
            {
                // Outside a navigation host a Hyperlink does not open its URI by itself.
                // UseShellExecute = true hands the URL to the shell's default handler.
                try { System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(e.Uri.AbsoluteUri) { UseShellExecute = true }); }
                catch (Exception ex) { ReplayDownloaderAddOn.Log("link open failed: " + ex.Message); }
                e.Handled = true;
            };

            var linkTb = new TextBlock
            {
                FontSize = 10,
                VerticalAlignment = VerticalAlignment.Center
            };
            linkTb.Inlines.Add(link);
            Grid.SetColumn(linkTb, 1);
            grid.Children.Add(linkTb);

            border.Child = grid;
            return border;
        }

        // ═════════════════════════════════════════════════════════════════
        //  CONNECTION
        // ═════════════════════════════════════════════════════════════════
        //
        // Periodic connection-state poll. Fires every 1.5s. When connected we
        // flick the header to green and enable Start. When not connected we
        // swap in the disconnected panel (profile picker + Connect button).
        // After a successful Connect, this same tick detects the provider and
        // reverts to the green-status label and enables Start.
        //
        // Source of truth: DownloadEngine.TryFindHdsClient returning a
        // historical data client.
        private void RefreshConnection()
        {
            string name;
            // Connected means a historical data client exists, not merely that some connection is
            // up.
            bool connected = DownloadEngine.TryFindHdsClient(out name) != null;

            // If we just clicked Connect, hold the "Connecting via X…" label
            // until either the provider exists (connected) or the timeout
            // fires (rollback to the picker). Without this the user gets a
            // flicker every 1.5s while NT is still handshaking.
            if (isConnecting)
            {
                // Once the provider appears, the connecting state ends and the connected branch
                // below replaces the "Connecting via" text.
                if (connected)
                {
                    isConnecting = false;
                }
                else if ((DateTime.UtcNow - connectingSince).TotalSeconds > ConnectingTimeoutSeconds)
                {
                    // With isConnecting now false, this same tick falls through to the
                    // disconnected branch and shows the picker again.
                    isConnecting = false;
                    ReplayDownloaderAddOn.Log("Connect attempt timed out — falling back to picker.");
                }
            }

            if (connected)
            {
                statusDot.Fill = Theme.StatusOk;
                // name can come back null; "?" keeps the label readable.
                statusText.Text = "Connected via " + (name ?? "?");
                statusText.Visibility = Visibility.Visible;
                if (disconnectedPanel != null) disconnectedPanel.Visibility = Visibility.Collapsed;
            }
            else if (isConnecting)
            {
                // statusText keeps the "Connecting via …" text set by OnConnectClicked; only the
                // dot and the visibility are refreshed here.
                statusDot.Fill = Theme.StatusWarn;
                statusText.Visibility = Visibility.Visible;
                if (disconnectedPanel != null) disconnectedPanel.Visibility = Visibility.Collapsed;
            }
            else
            {
                statusDot.Fill = Theme.StatusError;
                statusText.Visibility = Visibility.Collapsed;
                if (disconnectedPanel != null) disconnectedPanel.Visibility = Visibility.Visible;
                // Re-populate the picker if its items list is stale (the user
                // may have added a new connection profile via Connections).
                RebuildConnectionPickerIfNeeded();
            }

            // Start only when connected. While a run is active the button
            // (now "Stop") stays available so a user can back out regardless
            // of post-Start connection blips; once stopping, it stays disabled
            // until the run has ended.
            bool running = cts != null && !cts.IsCancellationRequested;
            // With cts null, Start is enabled only when connected. While a run is active it stays
            // enabled as Stop. After Cancel it stays disabled until the task's finally sets cts
            // back to null.
            startBtn.IsEnabled = cts == null ? connected : running;
            // The run's finally reads this to re-enable Start, so it reflects the state as of the
            // last poll.
            isConnected = connected;
        }

        // Build the disconnected-state panel: profile picker + Connect button
        // shown inside the status header when no HDS provider is registered.
        private FrameworkElement BuildDisconnectedPanel()
        {
            disconnectedPanel = new StackPanel
            {
                Orientation         = Orientation.Horizontal,
                VerticalAlignment   = VerticalAlignment.Center,
                Visibility          = Visibility.Collapsed
            };
            disconnectedPanel.Children.Add(new TextBlock
            {
                Text = "Not connected —",
                Foreground = Theme.TextSecondary,
                FontSize = 12,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(0, 0, 8, 0)
            });

            connectionPicker = MakeThemedComboBox();
            connectionPicker.MinWidth = 220;
            connectionPicker.VerticalAlignment = VerticalAlignment.Center;
            disconnectedPanel.Children.Add(connectionPicker);

            connectBtn = new Button
            {
                Content         = "Connect",
                Background      = Theme.AccentBlue,
                Foreground      = Theme.TextPrimary,
                BorderBrush     = Theme.AccentBlueLo,
                BorderThickness = new Thickness(1),
                Padding         = new Thickness(12, 3, 12, 3),
                Margin          = new Thickness(8, 0, 0, 0),
                Cursor          = Cursors.Hand,
                FontSize        = 12,
                FontWeight      = FontWeights.SemiBold,
                VerticalAlignment = VerticalAlignment.Center
            };
            connectBtn.Click += OnConnectClicked;
            disconnectedPanel.Children.Add(connectBtn);

            return disconnectedPanel;
        }

        // Re-populate the connection picker when the available list of profiles
        // changes (e.g. user added or removed a broker connection mid-session).
        // Compares a snapshot of profile names against the last one we built so
        // we don't churn the ComboBox every 1.5s tick.
        private void RebuildConnectionPickerIfNeeded()
        {
            // Profiles are re-read on every disconnected tick. The signature check keeps the
            // ComboBox from being rebuilt unless the names change.
            var profiles = SafeGetProfiles();
            var signature = profiles.Select(DisplayName).ToList();
            // Count is checked first as a cheap shortcut before the element-by-element ordinal
            // comparison.
            if (signature.Count == lastProfileSignature.Count &&
                signature.SequenceEqual(lastProfileSignature, StringComparer.Ordinal)) return;

            lastProfileSignature.Clear();
            lastProfileSignature.AddRange(signature);

            // A rebuild resets the selection to the first entry, so the user's choice is lost only
            // when the profile names change.
            connectionPicker.Items.Clear();
            if (profiles.Count == 0)
            {
                connectionPicker.IsEnabled = false;
                connectBtn.IsEnabled = false;
                // The placeholder has no Tag, so even if it were picked, OnConnectClicked would
                // find no ConnectOptions.
                var emptyItem = new ComboBoxItem
                {
                    Content = "No profiles configured",
                    IsEnabled = false
                };
                connectionPicker.Items.Add(emptyItem);
                connectionPicker.SelectedIndex = 0;
                return;
            }
            connectionPicker.IsEnabled = true;
            connectBtn.IsEnabled = true;
            foreach (var opt in profiles)
            {
                // Tag carries the ConnectOptions itself, and OnConnectClicked reads it back from
                // the selected item.
                var item = new ComboBoxItem
                {
                    Content = DisplayName(opt),
                    Tag = opt,
                    Foreground = Theme.TextPrimary,
                    Background = Theme.BgControl
                };
                connectionPicker.Items.Add(item);
            }
            connectionPicker.SelectedIndex = 0;
        }

        // Read NT's connection profile list read-only. Directly reads
        // NinjaTrader.Core.Globals.BrokerageConnectOptions rather than
        // Globals.Connections — that's a different collection (just
        // already-connected providers). Falls back to an empty list when
        // the list is null.
        private static List<ConnectOptions> SafeGetProfiles()
        {
            try
            {
                // If the collection is null, the ?. chain short-circuits as a whole and ??
                // supplies an empty list. Null entries are dropped before IsExcludedProfile reads
                // Name.
                var profiles = Globals.BrokerageConnectOptions
                    ?.Where(o => o != null)
                    .Where(o => !IsExcludedProfile(o))
                    .ToList()
                    ?? new List<ConnectOptions>();
                Diagnostics.Log(DiagCategory.NTApi, "Globals.BrokerageConnectOptions",
                    "read · " + profiles.Count + " profiles (live only)");
                return profiles;
            }
            catch (Exception ex)
            {
                // Any read failure shows up as "no profiles" rather than breaking the 1.5 s poll.
                ReplayDownloaderAddOn.Log("BrokerageConnectOptions read failed: " + ex.Message);
                Diagnostics.Log(DiagCategory.NTApi, "Globals.BrokerageConnectOptions", "EXCEPTION", ex.Message);
                return new List<ConnectOptions>();
            }
        }

        // Playback + Simulation are NT-built-in pseudo-brokerages. Hide them
        // from the connection picker since the whole point of this add-on
        // is talking to a live data provider for a real instrument catalog.
        private static bool IsExcludedProfile(ConnectOptions opt)
        {
            // A null Name compares as empty, so it is never excluded.
            string name = opt.Name ?? "";
            // Both names are matched case-insensitively.
            if (string.Equals(name, "Playback",   StringComparison.OrdinalIgnoreCase)) return true;
            if (string.Equals(name, "Simulation", StringComparison.OrdinalIgnoreCase)) return true;
            return false;
        }

        // Best-effort display name for a ConnectOptions entry: "Name — Brand"
        // when both are present, otherwise whichever exists, otherwise the
        // type name.
        private static string DisplayName(ConnectOptions opt)
        {
            if (opt == null) return "?";
            string n = string.IsNullOrWhiteSpace(opt.Name) ? null : opt.Name;
            string b = string.IsNullOrWhiteSpace(opt.BrandName) ? null : opt.BrandName;
            // For example, Name "Main" and BrandName "Feed" give "Main — Feed". The type name is
            // the last resort, so an entry is never blank.
            if (n != null && b != null) return n + " — " + b;
            return n ?? b ?? opt.GetType().Name;
        }

        // Click on the disconnected-state Connect button. Shows
        // "Connecting via X…" right away and hands off to NT; the
        // connectionTimer then detects when the HDS provider comes up (or
        // times out and restores the picker).
        private void OnConnectClicked(object sender, RoutedEventArgs e)
        {
            // The Tag is null for the "No profiles configured" placeholder, so that case also ends
            // in the warning.
            var item = connectionPicker.SelectedItem as ComboBoxItem;
            ConnectOptions opt = item?.Tag as ConnectOptions;
            if (opt == null)
            {
                AppendLog(LogLevel.Warn, "—", "—", "Pick a connection profile first.");
                return;
            }

            try
            {
                // Set before Connect so a tick arriving during the call shows the connecting state
                // instead of the picker.
                isConnecting = true;
                // UtcNow keeps the 30 s timeout unaffected by local clock shifts.
                connectingSince = DateTime.UtcNow;
                statusText.Text = "Connecting via " + DisplayName(opt) + "…";
                statusDot.Fill = Theme.StatusWarn;
                statusText.Visibility = Visibility.Visible;
                disconnectedPanel.Visibility = Visibility.Collapsed;

                Diagnostics.Log(DiagCategory.Connection, "Connection.Connect", "→ " + DisplayName(opt),
                    "Provider=" + opt.Provider + " · Type=" + opt.GetType().Name);
                Connection.Connect(opt);
                ReplayDownloaderAddOn.Log("Connect requested: " + DisplayName(opt));
            }
            catch (Exception ex)
            {
                // Clearing the flag lets the next tick show the picker again.
                isConnecting = false;
                ReplayDownloaderAddOn.Log("Connect threw: " + ex.Message);
                Diagnostics.Log(DiagCategory.Connection, "Connection.Connect", "EXCEPTION", ex.Message);
                AppendLog(LogLevel.Error, "—", "—", "Connect failed: " + ex.Message + " — try the Connections menu instead.");
            }
        }

        // ═════════════════════════════════════════════════════════════════
        //  SMALL HELPERS
        // ═════════════════════════════════════════════════════════════════

        // Dark-themed ComboBox, so the dropdown renders in the dark theme
        // instead of the OS-light default.
        private static ComboBox MakeThemedComboBox()
        {
            var combo = new ComboBox
            {
                Background      = Theme.BgControl,
                Foreground      = Theme.TextPrimary,
                BorderBrush     = Theme.BorderNormal,
                BorderThickness = new Thickness(1),
                Padding         = new Thickness(8, 4, 8, 4),
                FontSize        = 12,
                MinHeight       = 32
            };

            // Build a dark-theme control template from XAML — replaces the
            // OS-default light ComboBox shell while preserving ItemsPresenter,
            // popup interaction, and ToggleButton wiring so keyboard +
            // mouse-wheel still work. Touches each builtin slot:
            //   outer border  → matches BgControl + BorderNormal
            //   ContentPresenter  → shows the selected item via SelectionBoxItem
            //   ToggleButton arrow → triangle glyph in the foreground color
            //   Popup background  → dark solid surface (not a default-white flash)
            try
            {
                // ComboBox finds its dropdown through the template part named PART_Popup, so that
                // name must stay as written.
                combo.Template = (ControlTemplate)System.Windows.Markup.XamlReader.Parse(
@"
<ControlTemplate xmlns='http://schemas.microsoft.com/winfx/2006/xaml/presentation' TargetType='ComboBox'>
    <Grid>
        <Grid.ColumnDefinitions>
            <ColumnDefinition Width='*'/>
            <ColumnDefinition Width='28'/>
        </Grid.ColumnDefinitions>
        <Border Grid.ColumnSpan='2' Name='Bd'
                Background='{TemplateBinding Background}'
                BorderBrush='{TemplateBinding BorderBrush}'
                BorderThickness='{TemplateBinding BorderThickness}'
                CornerRadius='3'/>
        <ContentPresenter Grid.Column='0' Margin='8,4,4,4'
                          VerticalAlignment='Center'
                          Content='{TemplateBinding SelectionBoxItem}'
                          ContentTemplate='{TemplateBinding SelectionBoxItemTemplate}'
                          IsHitTestVisible='False'/>
        <ToggleButton Grid.Column='1' Name='Toggle'
                      Background='Transparent'
                      BorderThickness='0'
                      ClickMode='Press'
                      Focusable='False'
                      IsChecked='{Binding IsDropDownOpen, Mode=TwoWay, RelativeSource={RelativeSource TemplatedParent}}'>
            <ToggleButton.Template>
                <ControlTemplate TargetType='ToggleButton'>
                    <Border Name='ToggleBg' Background='Transparent'>
                        <ContentPresenter HorizontalAlignment='Center' VerticalAlignment='Center'/>
                    </Border>
                    <ControlTemplate.Triggers>
                        <Trigger Property='IsMouseOver' Value='True'>
                            <Setter TargetName='ToggleBg' Property='Background' Value='#3A3A3A'/>
                        </Trigger>
                    </ControlTemplate.Triggers>
                </ControlTemplate>
            </ToggleButton.Template>
            <Path Data='M 0 0 L 8 0 L 4 5 Z'
                  Fill='{TemplateBinding Foreground}'
                  HorizontalAlignment='Center'
                  VerticalAlignment='Center'/>
        </ToggleButton>
        <Popup Name='PART_Popup'
               IsOpen='{TemplateBinding IsDropDownOpen}'
               Placement='Bottom'
               AllowsTransparency='True'
               PopupAnimation='Slide'>
            <Border Background='#1A1A1A'
                    BorderBrush='{TemplateBinding BorderBrush}'
                    BorderThickness='1'
                    CornerRadius='3'
                    Margin='0,2,0,0'
                    MinWidth='{Binding ActualWidth, RelativeSource={RelativeSource Mode=TemplatedParent}}'>
                <ScrollViewer>
                    <ItemsPresenter/>
                </ScrollViewer>
            </Border>
        </Popup>
    </Grid>
</ControlTemplate>");
            }
            catch (Exception ex)
            {
                // Template build failed — fall back to the OS default (which
                // will read as a light palette on dark backgrounds). Logged so
                // we can diagnose if this surfaces in QA.
                ReplayDownloaderAddOn.Log("ComboBox retemplate failed: " + ex.Message);
            }

            // Per-item template so the dropdown rows match the dark theme.
            // Without this, the default ComboBoxItem template paints light
            // surfaces over our Background/Foreground settings for each entry.
            var itemStyle = new Style(typeof(ComboBoxItem));
            itemStyle.Setters.Add(new Setter(Control.BackgroundProperty, System.Windows.Media.Brushes.Transparent));
            itemStyle.Setters.Add(new Setter(Control.ForegroundProperty, Theme.TextPrimary));
            itemStyle.Setters.Add(new Setter(Control.PaddingProperty, new Thickness(12, 7, 12, 7)));

            var itemTemplate = new ControlTemplate(typeof(ComboBoxItem));
            var itemBorder   = new FrameworkElementFactory(typeof(Border));
            // The trigger setters below target this element by the name ItemBg.
            itemBorder.Name = "ItemBg";
            // The TemplateBinding to Background lets the style's Transparent default and the
            // trigger setters reach the same Border.
            itemBorder.SetValue(Border.BackgroundProperty, new TemplateBindingExtension(Control.BackgroundProperty));
            itemBorder.SetValue(Border.PaddingProperty,    new TemplateBindingExtension(Control.PaddingProperty));
            var itemPresenter = new FrameworkElementFactory(typeof(ContentPresenter));
            itemPresenter.SetValue(FrameworkElement.HorizontalAlignmentProperty, HorizontalAlignment.Stretch);
            itemPresenter.SetValue(FrameworkElement.VerticalAlignmentProperty,   VerticalAlignment.Center);
            itemBorder.AppendChild(itemPresenter);
            itemTemplate.VisualTree = itemBorder;

            // Hover / selected highlight on the item's inner Border only — so
            // each row paints its highlight independently of the ComboBox
            // shell behind it.
            var hoverTrigger = new Trigger { Property = UIElement.IsMouseOverProperty, Value = true };
            hoverTrigger.Setters.Add(new Setter(Border.BackgroundProperty, Theme.BgHover, "ItemBg"));
            itemTemplate.Triggers.Add(hoverTrigger);

            // Added after the hover trigger. When both apply, the later trigger wins, so a hovered
            // selected item keeps the selected color.
            var selectedTrigger = new Trigger { Property = ListBoxItem.IsSelectedProperty, Value = true };
            selectedTrigger.Setters.Add(new Setter(Border.BackgroundProperty, Theme.BgPanel, "ItemBg"));
            itemTemplate.Triggers.Add(selectedTrigger);

            itemStyle.Setters.Add(new Setter(Control.TemplateProperty, itemTemplate));
            // Keyed by type in this combo's own resources, so it becomes the implicit style for
            // this combo's items only.
            combo.Resources.Add(typeof(ComboBoxItem), itemStyle);

            return combo;
        }

        private static CheckBox MakeCheckBox(string text)
        {
            return new CheckBox
            {
                Content    = text,
                Foreground = Theme.TextPrimary,
                FontSize   = 13,
                Cursor     = Cursors.Hand
            };
        }

        // Inline "Label [control]" pair used when multiple pickers share a row.
        private static FrameworkElement WrapInline(string label, FrameworkElement control)
        {
            return new StackPanel
            {
                Orientation = Orientation.Horizontal,
                VerticalAlignment = VerticalAlignment.Center,
                Children =
                {
                    new TextBlock
                    {
                        Text       = label,
                        Foreground = Theme.TextSecondary,
                        FontSize   = 12,
                        Margin     = new Thickness(0, 0, 8, 0),
                        VerticalAlignment = VerticalAlignment.Center
                    },
                    control
                }
            };
        }

        private static Button MakeQuickButton(string text, Action onClick)
        {
            var b = new Button
            {
                Content         = text,
                Background      = Theme.BgControl,
                Foreground      = Theme.TextPrimary,
                BorderBrush     = Theme.BorderNormal,
                BorderThickness = new Thickness(1),
                Padding         = new Thickness(8, 4, 8, 4),
                Margin          = new Thickness(0, 0, 4, 4),
                Cursor          = Cursors.Hand,
                FontSize        = 12
            };
            b.Click += (s, e) => onClick();
            return b;
        }

        private static Button MakePrimaryButton(string text)
        {
            return new Button
            {
                Content         = text,
                Background      = Theme.AccentBlue,
                Foreground      = Theme.BgDarkest,
                BorderBrush     = Theme.AccentBlueLo,
                BorderThickness = new Thickness(1),
                Padding         = new Thickness(16, 8, 16, 8),
                Cursor          = Cursors.Hand,
                FontWeight      = FontWeights.SemiBold
            };
        }

        // Empty fixed-height row spanning both grid columns.
        private static void AddSpacer(Grid grid, int row, double height)
        {
            var spacer = new Border { Height = height };
            Grid.SetRow(spacer, row);
            Grid.SetColumn(spacer, 0);
            Grid.SetColumnSpan(spacer, 2);
            grid.Children.Add(spacer);
        }

        private static void SetRange(DatePicker from, DatePicker to, DateTime f, DateTime t)
        {
            from.SelectedDate = f;
            to.SelectedDate   = t;
        }

        private static FrameworkElement WithGrid(FrameworkElement el, int row, int col)
        {
            Grid.SetRow(el, row);
            Grid.SetColumn(el, col);
            return el;
        }

        private static FrameworkElement MakeFieldLabelEl(string title, string hint)
        {
            var stack = new StackPanel { Margin = new Thickness(0, 6, 12, 0) };
            stack.Children.Add(new TextBlock
            {
                Text       = title,
                Foreground = Theme.TextPrimary,
                FontSize   = 13,
                FontWeight = FontWeights.SemiBold
            });
            if (!string.IsNullOrEmpty(hint)) {
                stack.Children.Add(new TextBlock
                {
                    Text       = hint,
                    Foreground = Theme.TextMuted,
                    FontSize   = 11,
                    TextWrapping = TextWrapping.Wrap
                });
            }
            return stack;
        }

        private static TextBox MakeTextBox(bool multiLine = false)
        {
            return new TextBox
            {
                Background      = Theme.BgControl,
                Foreground      = Theme.TextPrimary,
                BorderBrush     = Theme.BorderNormal,
                BorderThickness = new Thickness(1),
                Padding         = new Thickness(8, 6, 8, 6),
                FontSize        = 13,
                FontFamily      = multiLine ? Theme.MonoFont : Theme.UiFont,
                AcceptsReturn   = multiLine,
                CaretBrush      = Theme.TextPrimary,
                SelectionBrush  = Theme.AccentBlue
            };
        }

        // ── DatePicker — dark-theme everywhere it's visible ──
        //
        //   Visible portion: the small TextBox (the "input row" you see).
        //   Style: BgControl, transparent border, themed caret + selection.
        //
        //   Popup calendar: the dropdown that opens when you click the icon.
        //   The day grid and month buttons get their own styles, along with
        //   the Calendar itself.
        //
        // DatePickerTextBox is the inner TextBox templated by the whole control.
        // Keying a Style on it makes every picker consistent without
        // hand-rolling a full DatePicker control template.
        private static DatePicker MakeDatePicker()
        {
            var dp = new DatePicker
            {
                Background      = Theme.BgControl,
                Foreground      = Theme.TextPrimary,
                BorderBrush     = Theme.BorderNormal,
                BorderThickness = new Thickness(1),
                Padding         = new Thickness(4),
                Width           = 188,
                FontSize        = 13
            };

            // Inner text box
            var innerTextBox = new Style(typeof(DatePickerTextBox));
            innerTextBox.Setters.Add(new Setter(Control.BackgroundProperty, Theme.BgControl));
            innerTextBox.Setters.Add(new Setter(Control.ForegroundProperty, Theme.TextPrimary));
            innerTextBox.Setters.Add(new Setter(Control.BorderBrushProperty, Brushes.Transparent));
            innerTextBox.Setters.Add(new Setter(Control.BorderThicknessProperty, new Thickness(0)));
            innerTextBox.Setters.Add(new Setter(TextBox.CaretBrushProperty, Theme.TextPrimary));
            innerTextBox.Setters.Add(new Setter(TextBox.SelectionBrushProperty, Theme.AccentBlue));
            // Keyed by type, so any DatePickerTextBox inside this picker takes it as its implicit
            // style.
            dp.Resources.Add(typeof(DatePickerTextBox), innerTextBox);

            // Plain TextBox style — a defensive fallback so any TextBox inside
            // the picker stays on-theme.
            var defaultTextBox = new Style(typeof(TextBox));
            defaultTextBox.Setters.Add(new Setter(Control.BackgroundProperty, Theme.BgControl));
            defaultTextBox.Setters.Add(new Setter(Control.ForegroundProperty, Theme.TextPrimary));
            defaultTextBox.Setters.Add(new Setter(TextBox.CaretBrushProperty, Theme.TextPrimary));
            dp.Resources.Add(typeof(TextBox), defaultTextBox);

            // Calendar day + month buttons
            var dayStyle  = MakeCalendarDayButtonStyle();
            var monthStyle = MakeCalendarMonthButtonStyle();

            var cal = new Style(typeof(Calendar));
            cal.Setters.Add(new Setter(Control.BackgroundProperty, Theme.BgPanel));
            cal.Setters.Add(new Setter(Control.ForegroundProperty, Theme.TextPrimary));
            cal.Setters.Add(new Setter(Control.BorderBrushProperty, Theme.BorderNormal));
            cal.Setters.Add(new Setter(Control.BorderThicknessProperty, new Thickness(1)));
            cal.Setters.Add(new Setter(Calendar.CalendarDayButtonStyleProperty, dayStyle));
            cal.Setters.Add(new Setter(Calendar.CalendarButtonStyleProperty, monthStyle));

            // The calendar opens in a popup. CalendarStyle is the DatePicker property that styles
            // it, and it carries the day and month button styles along.
            dp.CalendarStyle = cal;

            return dp;
        }

        // ── Dark-theme calendar day/month button styles ──
        private static Style MakeCalendarDayButtonStyle()
        {
            // Numeric setter values are written as doubles (12d, 24d) because a Setter value must
            // already have the property's type; an int fails when the style is applied.
            var s = new Style(typeof(CalendarDayButton))
            {
                Setters =
                {
                    new Setter(Control.BackgroundProperty, Brushes.Transparent),
                    new Setter(Control.ForegroundProperty, Theme.TextPrimary),
                    new Setter(Control.BorderBrushProperty, Brushes.Transparent),
                    new Setter(Control.BorderThicknessProperty, new Thickness(0)),
                    new Setter(Control.FontSizeProperty, 12d),
                    new Setter(FrameworkElement.MinWidthProperty, 24d),
                    new Setter(FrameworkElement.MinHeightProperty, 22d)
                }
            };
            var template = new ControlTemplate(typeof(CalendarDayButton));
            var bg = new FrameworkElementFactory(typeof(Border));
            bg.Name = "PART_Bg";
            bg.SetValue(Border.BackgroundProperty, new TemplateBindingExtension(Control.BackgroundProperty));
            bg.SetValue(Border.CornerRadiusProperty, new CornerRadius(3));
            var content = new FrameworkElementFactory(typeof(ContentPresenter));
            content.SetValue(FrameworkElement.HorizontalAlignmentProperty, HorizontalAlignment.Center);
            content.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);
            content.SetValue(FrameworkElement.MarginProperty, new Thickness(2));
            bg.AppendChild(content);
            template.VisualTree = bg;

            // Hover
            var hover = new Trigger { Property = UIElement.IsMouseOverProperty, Value = true };
            hover.Setters.Add(new Setter(Border.BackgroundProperty, Theme.BgHover, "PART_Bg"));
            template.Triggers.Add(hover);

            s.Setters.Add(new Setter(Control.TemplateProperty, template));

            // Non-current month days (greyed)
            var inactive = new Trigger { Property = CalendarDayButton.IsInactiveProperty, Value = true };
            inactive.Setters.Add(new Setter(Control.ForegroundProperty, Theme.TextMuted));
            s.Triggers.Add(inactive);

            // Today
            var today = new Trigger { Property = CalendarDayButton.IsTodayProperty, Value = true };
            // Later style triggers win on conflicts. Today's color overrides the inactive grey,
            // and the selected trigger below overrides both.
            today.Setters.Add(new Setter(Control.ForegroundProperty, Theme.AccentBlueHi));
            today.Setters.Add(new Setter(Control.FontWeightProperty, FontWeights.Bold));
            s.Triggers.Add(today);

            // Selected
            var sel = new Trigger { Property = CalendarDayButton.IsSelectedProperty, Value = true };
            sel.Setters.Add(new Setter(Control.BackgroundProperty, Theme.AccentBlue));
            sel.Setters.Add(new Setter(Control.ForegroundProperty, Theme.TextPrimary));
            s.Triggers.Add(sel);

            // Blacked out dates
            var black = new Trigger { Property = CalendarDayButton.IsBlackedOutProperty, Value = true };
            // Opacity rather than a color, so blacked-out days keep their other trigger colors,
            // only faded.
            black.Setters.Add(new Setter(UIElement.OpacityProperty, 0.4));
            s.Triggers.Add(black);

            return s;
        }

        private static Style MakeCalendarMonthButtonStyle()
        {
            var s = new Style(typeof(CalendarButton))
            {
                Setters =
                {
                    new Setter(Control.BackgroundProperty, Brushes.Transparent),
                    new Setter(Control.ForegroundProperty, Theme.TextPrimary),
                    new Setter(Control.BorderBrushProperty, Brushes.Transparent),
                    new Setter(Control.BorderThicknessProperty, new Thickness(0)),
                    new Setter(Control.FontSizeProperty, 12d)
                }
            };
            var template = new ControlTemplate(typeof(CalendarButton));
            var bg = new FrameworkElementFactory(typeof(Border));
            bg.Name = "PART_Bg";
            bg.SetValue(Border.BackgroundProperty, new TemplateBindingExtension(Control.BackgroundProperty));
            bg.SetValue(Border.CornerRadiusProperty, new CornerRadius(3));
            bg.SetValue(FrameworkElement.MinHeightProperty, 28d);
            var content = new FrameworkElementFactory(typeof(ContentPresenter));
            content.SetValue(FrameworkElement.HorizontalAlignmentProperty, HorizontalAlignment.Center);
            content.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);
            content.SetValue(FrameworkElement.MarginProperty, new Thickness(6, 4, 6, 4));
            bg.AppendChild(content);
            template.VisualTree = bg;

            var hover = new Trigger { Property = UIElement.IsMouseOverProperty, Value = true };
            hover.Setters.Add(new Setter(Border.BackgroundProperty, Theme.BgHover, "PART_Bg"));
            template.Triggers.Add(hover);

            s.Setters.Add(new Setter(Control.TemplateProperty, template));

            var inactive = new Trigger { Property = CalendarButton.IsInactiveProperty, Value = true };
            inactive.Setters.Add(new Setter(Control.ForegroundProperty, Theme.TextMuted));
            s.Triggers.Add(inactive);

            return s;
        }

        // ═════════════════════════════════════════════════════════════════
        //  EVENTS
        // ═════════════════════════════════════════════════════════════════
        private void OnStartClick(object sender, RoutedEventArgs e)
        {
            // Second click while running == cancel.
            if (cts != null && !cts.IsCancellationRequested)
            {
                // This is only a request. The button stays disabled as "Stopping…" until the
                // task's finally resets it and clears cts.
                cts.Cancel();
                startBtn.Content   = "Stopping…";
                startBtn.IsEnabled = false;
                return;
            }

            // Validate & persist inputs.
            CaptureSettings();
            // Settings are saved before validation, so a rejected Start still keeps the user's
            // inputs.
            settings.Save();

            // Snapshot only the checked instruments. Disabled rows stay in the
            // list but don't enter the run.
            List<string> names = selectedInstruments.Where(i => i.Enabled).Select(i => i.Symbol).ToList();
            // Only checked rows enter the run. ToList copies the names, so later edits to the list
            // do not reach the running batch.
            if (names.Count == 0)
            {
                AppendLog(LogLevel.Error, "—", "—",
                    "No instruments selected — pick at least one (e.g. MNQ 06-26) and tick its checkbox.");
                return;
            }

            // CurrentDateSpanDays treats this same case as a span of 0; here it blocks the run.
            if (settings.To.Date < settings.From.Date) {
                AppendLog(LogLevel.Error, "—", "—", "End date is before start date.");
                return;
            }

            // Per-instrument status: blank prior-session results so a re-click
            // starts fresh, then mark the checked ones as queued (DaysTotal =
            // inclusive date span of the range).
            int totalDays = (settings.To.Date - settings.From.Date).Days + 1;
            // totalDays is the inclusive span, so Monday to Friday gives 4 + 1 = 5. The engine's
            // progress ticks later overwrite DaysTotal with its own count.
            foreach (var it in selectedInstruments)
            {
                if (it.Enabled)
                {
                    it.DaysDone   = 0;
                    it.DaysTotal  = totalDays;
                    it.Status     = SelectedInstrument.RunStatus.Idle;
                    it.StatusText = "queued";
                }
                else
                {
                    // Unchecked rows are cleared so they show no leftover result from an earlier
                    // run.
                    it.DaysDone   = 0;
                    it.DaysTotal  = 0;
                    it.Status     = SelectedInstrument.RunStatus.Idle;
                    it.StatusText = "";
                }
            }

            // Free-tier gate: refuse loudly and open the license window so
            // the user can activate or trim the selection.
            if (!settings.IsLicensed && ExceedsFreeTier()) {
                AppendLog(LogLevel.Warn, "—", "—",
                    "Free tier limit reached — activate license or trim selection to 1 instrument and 2 days.");
                OpenLicenseWindow();
                return;
            }

            // A new source is created per run, and a non-null cts is what marks a run as in
            // progress.
            cts = new CancellationTokenSource();
            startBtn.Content   = "Stop";
            startBtn.Background = Theme.StatusError;
            ResetProgress();

            // Capture a snapshot of the current UI state — the engine runs on a
            // background thread and we don't want it to observe UI mutations.
            var token = cts.Token;
            var snapshot = new BatchSpec
            {
                Instruments              = names,
                FromDate                 = settings.From.Date,
                ToDate                   = settings.To.Date,
                SkipExisting             = settings.SkipExisting,
                SkipOnlyIfFullyCovered   = settings.SkipOnlyIfFullyCovered,
                SkipSaturdays            = settings.SkipSaturdays,
                ParallelDownloads        = settings.ParallelDownloads
            };

            // Not awaited: the click handler returns at once, and exceptions from the run are
            // caught inside the task.
            Task.Run(async () =>
            {
                try
                {
                    await DownloadEngine.RunBatchAsync(snapshot, OnProgress, token);
                }
                catch (OperationCanceledException)
                {
                    // Cancellation only updates the summary; rows keep whatever status the engine
                    // last reported.
                    Dispatch(() => SetSummary("Cancelled."));
                }
                catch (Exception ex)
                {
                    Dispatch(() => {
                        AppendLog(LogLevel.Error, "—", "—", "ERROR: " + ex.Message);
                        SetSummary("Failed.");
                    });
                    // The full exception, with its stack trace, goes to the output tab; the log
                    // row shows only the message.
                    ReplayDownloaderAddOn.Log("ERROR " + ex);
                }
                finally
                {
                    // Runs on every path. Clearing cts on the UI thread is what lets the next
                    // click start a fresh run.
                    Dispatch(() => {
                        startBtn.Content    = "Start Download";
                        startBtn.Background = Theme.AccentBlue;
                        // Uses the last polled connection state rather than querying the provider.
                        startBtn.IsEnabled  = isConnected;
                        cts = null;
                    });
                }
            });
        }

        /// <summary>
        /// The engine calls this, possibly from a pool thread. Everything inside goes through
        /// Dispatch onto the UI thread.
        /// </summary>
        private void OnProgress(BatchProgress p)
        {
            Dispatch(() => {
                // A tick that names an instrument updates only that row and returns. Its overall
                // counts, CurrentLabel and NewLog are not shown.
                if (p.InstrumentName != null) {
                    // Headline per-instrument tick — update the matching row and
                    // bypass the global progress bar / summary path entirely.
                    var match = selectedInstruments.FirstOrDefault(x => string.Equals(x.Symbol, p.InstrumentName, StringComparison.OrdinalIgnoreCase));
                    // If the instrument was removed from the list during the run, no row matches
                    // and the tick is dropped.
                    if (match != null) {
                        match.DaysDone = p.InstrumentDaysDone;
                        match.DaysTotal = p.InstrumentDaysTotal;
                        // Started is checked before Finished, so a tick with both flags set shows
                        // as active.
                        if (p.InstrumentStarted) {
                            match.Status     = SelectedInstrument.RunStatus.Active;
                            match.StatusText = "0 / " + p.InstrumentDaysTotal;
                        } else if (p.InstrumentFinished) {
                            match.Status     = SelectedInstrument.RunStatus.Done;
                            // "day" is singular only for a total of exactly 1.
                            match.StatusText = "done · " + p.InstrumentDaysTotal + " day" + (p.InstrumentDaysTotal == 1 ? "" : "s");
                        } else {
                            match.StatusText = p.InstrumentDaysDone + " / " + p.InstrumentDaysTotal;
                        }
                    }
                    return;
                }

                // Max(1, …) keeps Maximum above zero for an empty batch.
                progressBar.Maximum = Math.Max(1, p.Total);
                progressBar.Value   = p.Completed;
                // Rounded to the nearest percent: 7 of 9 is 77.8, shown as 78%.
                int percent = p.Total > 0 ? (int)Math.Round(100.0 * p.Completed / p.Total) : 0;
                progressLabel.Text  = percent + "%";
                if (p.Done) {
                    SetSummary(string.Format("Done: {0} downloaded · {1} skipped · {2} no-data · {3} failed (took {4})",
                        p.Downloaded, p.Skipped, p.NoData, p.Failed, FormatDuration(p.Elapsed)));
                    currentTaskText.Text = "";
                } else {
                    SetSummary(string.Format("{0} of {1}  ·  {2} downloaded · {3} skipped · {4} no-data · {5} failed",
                        p.Completed, p.Total, p.Downloaded, p.Skipped, p.NoData, p.Failed));
                    currentTaskText.Text = p.CurrentLabel ?? "";
                }
                // Log lines are shown only from ticks without an instrument name.
                if (p.NewLog != null) AppendLog(p.NewLog.Level, p.NewLog.Instrument, p.NewLog.DateLabel, p.NewLog.Message);
            });
        }

        private void ResetProgress()
        {
            progressBar.Value   = 0;
            progressBar.Maximum = 1;
            progressLabel.Text  = "0%";
            SetSummary("Starting…");
            currentTaskText.Text = "";
        }

        private void SetSummary(string text)
        {
            summaryText.Text = text;
        }

        // ═════════════════════════════════════════════════════════════════
        //  LOG ROW RENDERER
        // ═════════════════════════════════════════════════════════════════
        internal enum LogLevel { Info, Ok, Skip, Warn, Error }

        /// <summary>
        /// Must run on the UI thread; background callers go through Dispatch.
        /// </summary>
        private void AppendLog(LogLevel level, string instrument, string dateLabel, string message)
        {
            // The empty hint is removed before the first real row so it never counts toward the
            // cap.
            if (logEmptyHint != null && logStack.Children.Contains(logEmptyHint)) {
                logStack.Children.Remove(logEmptyHint);
            }

            var row = new Grid { Margin = new Thickness(0, 1, 0, 1) };
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(64) });    // time
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(110) });   // instrument
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(130) });   // date
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(28) });    // icon
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

            // The time shown is the local wall-clock time when the row was added, not when the
            // engine produced the event.
            var timeTb = new TextBlock
            {
                Text       = DateTime.Now.ToString("HH:mm:ss"),
                Foreground = Theme.TextMuted,
                FontFamily = Theme.MonoFont,
                FontSize   = 11
            };
            Grid.SetColumn(timeTb, 0);
            row.Children.Add(timeTb);

            var instTb = new TextBlock
            {
                Text       = instrument ?? "",
                Foreground = Theme.TextSecondary,
                FontFamily = Theme.MonoFont,
                FontSize   = 11,
                TextTrimming = TextTrimming.CharacterEllipsis
            };
            Grid.SetColumn(instTb, 1);
            row.Children.Add(instTb);

            var dateTb = new TextBlock
            {
                Text       = dateLabel ?? "",
                Foreground = Theme.TextSecondary,
                FontFamily = Theme.MonoFont,
                FontSize   = 11
            };
            Grid.SetColumn(dateTb, 2);
            row.Children.Add(dateTb);

            string iconGlyph;
            Brush iconBrush;
            // Info, and any other value, falls to the default chevron.
            switch (level) {
                case LogLevel.Ok:    iconGlyph = "✓"; iconBrush = Theme.StatusOk;    break;
                case LogLevel.Skip:  iconGlyph = "•"; iconBrush = Theme.TextMuted;   break;
                case LogLevel.Warn:  iconGlyph = "!"; iconBrush = Theme.StatusWarn;  break;
                case LogLevel.Error: iconGlyph = "✕"; iconBrush = Theme.StatusError; break;
                default:             iconGlyph = "›"; iconBrush = Theme.TextSecondary; break;
            }
            var icon = new TextBlock
            {
                Text       = iconGlyph,
                Foreground = iconBrush,
                FontFamily = Theme.MonoFont,
                FontSize   = 12,
                FontWeight = FontWeights.Bold,
                HorizontalAlignment = HorizontalAlignment.Center
            };
            Grid.SetColumn(icon, 3);
            row.Children.Add(icon);

            var msgTb = new TextBlock
            {
                Text       = message ?? "",
                Foreground = Theme.TextPrimary,
                FontFamily = Theme.MonoFont,
                FontSize   = 11,
                TextTrimming = TextTrimming.CharacterEllipsis
            };
            Grid.SetColumn(msgTb, 4);
            row.Children.Add(msgTb);

            logStack.Children.Add(row);

            // Cap log size so the window doesn't grow unbounded.
            while (logStack.Children.Count > 1000) {
                // Oldest rows are dropped first, keeping at most 1000 rows.
                logStack.Children.RemoveAt(0);
            }
            logScroll.ScrollToEnd();

            // Mirror the same line to the add-on log with a text level tag
            // instead of the icon glyph.
            string levelTag = "[" + level.ToString().ToUpperInvariant() + "]";
            // Fixed widths keep the output aligned. "[ERROR]", at 7 characters, is the longest
            // tag; instrument and date are padded to 12.
            ReplayDownloaderAddOn.Log(string.Format("{0,-7} {1,-12} {2,-12} {3}",
                levelTag, instrument ?? "—", dateLabel ?? "—", message));
        }

        // ═════════════════════════════════════════════════════════════════
        //  HELPERS
        // ═════════════════════════════════════════════════════════════════
        private void Dispatch(Action a)
        {
            // Bail rather than throw when the dispatcher is shutting down
            // (e.g. user closed the window during a run).
            if (Dispatcher.HasShutdownStarted || Dispatcher.HasShutdownFinished) return;
            // On the UI thread the action runs inline. Otherwise BeginInvoke queues it and the
            // caller does not wait.
            if (Dispatcher.CheckAccess()) a();
            else Dispatcher.BeginInvoke(a);
        }

        /// <summary>
        /// Both the full list and the disabled subset are written here; the constructor rebuilds
        /// the row checkboxes from the pair.
        /// </summary>
        private void CaptureSettings()
        {
            // Persist the additive list as its own field.
            settings.Instruments = string.Join(Environment.NewLine,
                selectedInstruments.Select(i => i.Symbol));
            // Preserve disabled set for next session — so the user's checkbox
            // choices ride along with the persisted additive list.
            settings.DisabledInstruments = string.Join(Environment.NewLine,
                selectedInstruments.Where(i => !i.Enabled).Select(i => i.Symbol));
            // Empty pickers fall back to the Last 7 days range, Today-7 to Today-1.
            settings.From                  = fromPicker.SelectedDate ?? DateTime.Today.AddDays(-7);
            settings.To                    = toPicker.SelectedDate   ?? DateTime.Today.AddDays(-1);
            // IsChecked is a bool?. Only true counts, so a null or indeterminate state saves as
            // false.
            settings.SkipExisting          = skipExisting.IsChecked == true;
            settings.SkipOnlyIfFullyCovered = skipOnlyIfFullyCovered.IsChecked == true;
            settings.SkipSaturdays         = skipSaturdays.IsChecked == true;
            settings.ParallelDownloads     = parallelDownloads.IsChecked == true;
        }

        /// <summary>
        /// Returns an empty list for null or blank text.
        /// </summary>
        private static List<string> ParseInstruments(string text)
        {
            var result = new List<string>();
            if (string.IsNullOrWhiteSpace(text)) return result;
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // Accepts newline, comma or semicolon separators. Spaces are kept, so a name like "MNQ
            // 06-26" stays one entry.
            var parts = text.Split(new[] { '\r', '\n', ',', ';' }, StringSplitOptions.RemoveEmptyEntries);
            foreach (var p in parts) {
                var t = p.Trim();
                // Pieces made only of spaces trim to empty and are skipped.
                if (t.Length == 0) continue;
                // The first spelling wins among case variants: "es 06-26" after "ES 06-26" is
                // dropped.
                if (!seen.Add(t)) continue;
                result.Add(t);
            }
            return result;
        }

        private static string FormatDuration(TimeSpan ts)
        {
            // 42.3 s gives "42.3s", 125 s gives "2m 5s", and 3725 s gives "1h 2m", dropping the
            // seconds.
            if (ts.TotalSeconds < 60) return string.Format("{0:0.0}s", ts.TotalSeconds);
            // The leading unit is floored, not rounded, so 119 s shows as "1m 59s" rather than "2m
            // 59s".
            if (ts.TotalMinutes < 60) return string.Format("{0:0}m {1:0}s", Math.Floor(ts.TotalMinutes), ts.Seconds);
            return string.Format("{0:0}h {1:0}m", Math.Floor(ts.TotalHours), ts.Minutes);
        }
    }
}
