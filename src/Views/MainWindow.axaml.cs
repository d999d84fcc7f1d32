/*
 * Code-behind for the agent's main window: it shows the dashboard and also drives the agent's
 * whole life cycle. It switches between the full window, a lazily built mini window and a
 * tray-only state, and records each switch in a shared presentation state that later decides where
 * a reopen lands. View-model property changes feed the tray menu, a repeating "not tracking"
 * reminder and the forced and optional update dialogs, and flags keep those dialogs from stacking.
 * Closing the window only hides it to the tray. A real exit goes through the tray Exit path, a
 * session-end path or the update path, and each one sets the explicit-exit flag first so that the
 * other handlers stop acting.
 */
using System;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Input;
using Avalonia.Threading;
using Agent.Models;
using Agent.Services;
using Agent.ViewModels;
using System.Linq;

namespace Agent.Views
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Runs once per process and fills the shared brand bitmaps and the reminder delay, so
        /// every window instance reads the same values.
        /// </summary>
        static MainWindow()
        {
            LightThemeBrandIcon = LoadBrandBitmap("avares://Agent/Assets/branding/dark_icon.png");
            DarkThemeBrandIcon = LoadBrandBitmap("avares://Agent/Assets/branding/light_icon.png");
            // A positive whole number in the environment variable sets the delay in seconds; "30"
            // gives 30 s, while "0", "-5", "abc" or an unset variable all fall back to 120 s.
            SelectionReminderDelay = TimeSpan.FromSeconds(
                int.TryParse(Environment.GetEnvironmentVariable("DORDATOR_AGENT_REMINDER_DELAY_SECONDS"), out var reminderSeconds) && reminderSeconds > 0
                    ? reminderSeconds
                    : 120);
        }

        /// <summary>
        /// Layout thresholds in logical units; 980 appears as a literal width threshold further
        /// down alongside these.
        /// </summary>
        private const double DesignHeight = 760;
        private const double MaxPageScale = 1.5;
        private const double MinWideContentHeight = 720;
        private const double TwoColumnMinWidth = 720;
        private const double StackedTimelineHeight = 560;
        /// <summary>
        /// Windows message identifiers that the window procedure hook compares against to detect
        /// the end of the session.
        /// </summary>
        private const uint WmQueryEndSession = 0x0011;
        private const uint WmEndSession = 0x0016;

        /// <summary>
        /// Either bitmap may be null if its asset failed to load, and the brand image then shows
        /// nothing for that theme.
        /// </summary>
        private static readonly Avalonia.Media.Imaging.Bitmap? LightThemeBrandIcon;
        private static readonly Avalonia.Media.Imaging.Bitmap? DarkThemeBrandIcon;
        private static readonly TimeSpan SelectionReminderDelay;

        /// <summary>
        /// The null! initialisers only satisfy nullability for the parameterless constructor; the
        /// main constructor assigns all three right away.
        /// </summary>
        private readonly MainWindowViewModel _viewModel = null!;
        private readonly AgentCoordinator _coordinator = null!;
        private readonly SingleInstanceActivationService _singleInstanceActivationService = null!;
        private readonly AgentPresentationState _presentationState = new();
        /// <summary>
        /// A repeating timer: once started, it ticks after every delay until it is stopped.
        /// </summary>
        private readonly DispatcherTimer _selectionReminderTimer = new();
        private Avalonia.Controls.Notifications.WindowNotificationManager? _mainNotifications;
        private Avalonia.Controls.Notifications.WindowNotificationManager? _miniNotifications;
        private Control? _selectedTimelineBucketControl;
        private MiniWindow? _miniWindow;
        private TrayIcon? _trayIcon;
        private NativeMenuItem? _trayStartItem;
        private NativeMenuItem? _trayStopItem;
        /// <summary>
        /// The latest version whose optional-update dialog has already been shown; while it
        /// matches, that dialog is not shown again.
        /// </summary>
        private string? _optionalUpdateSnoozedVersion;
        /// <summary>
        /// Set once when a real exit begins, and never cleared; Closing, mode switches, prompts and
        /// the reminder all check it and do nothing afterwards.
        /// </summary>
        private bool _isExplicitExitRequested;
        private bool _isUpdatePromptOpen;
        private bool _isOptionalUpdatePromptOpen;
        private bool _isCoordinatorDisposed;
        private bool _isCredentialsPromptOpen;
        /// <summary>
        /// Which action the visible task-confirm panel will run on Yes; None means nothing is
        /// pending.
        /// </summary>
        private TaskConfirmKind _pendingTaskConfirmKind;
        private Guid? _pendingConfirmOtherTaskId;

        /// <summary>
        /// Runs the parameterless constructor first, then wires the view model, item templates,
        /// window and timer events, notifications, the Windows session hook and the tray icon.
        /// </summary>
        public MainWindow(
            MainWindowViewModel viewModel,
            AgentCoordinator coordinator,
            SingleInstanceActivationService singleInstanceActivationService) : this()
        {
            _viewModel = viewModel;
            _coordinator = coordinator;
            _singleInstanceActivationService = singleInstanceActivationService;
            DataContext = viewModel;
            Classes.Add(AgentAppInfo.UiModeClass);
            Icon = AgentIconProvider.Load();

            // The item templates are code-built factories; each one creates a fresh control per
            // item through the Build and Create helpers.
            ThemeBox.ItemTemplate = new Avalonia.Controls.Templates.FuncDataTemplate<string>((_, _) => BuildCapitalizedText());
            TaskBox.ItemTemplate = CreateTitleTemplate();
            DayTimelineStrip.ItemsPanel = new Avalonia.Controls.Templates.FuncTemplate<Panel?>(BuildHorizontalPanel);
            DayTimelineStrip.ItemTemplate = new Avalonia.Controls.Templates.FuncDataTemplate<TimelineHourColumn>((_, _) => BuildHourCell());
            WeekTimelineRows.ItemTemplate = new Avalonia.Controls.Templates.FuncDataTemplate<TimelineDayGroup>((_, _) => BuildWeekDayRow());
            MonthTimelineCards.ItemTemplate = new Avalonia.Controls.Templates.FuncDataTemplate<MonthlyTimelineDayRow>((_, _) => BuildTimelineMonthDayButton());
            DrawerBucketList.ItemTemplate = CreateTimelineBucketButtonTemplate();
            RecentScreenshotTiles.ItemTemplate = new Avalonia.Controls.Templates.FuncDataTemplate<RecentScreenshotItem>((_, _) => BuildRecentScreenshotTile());
            ApplyBrandIcon();
            ActualThemeVariantChanged += (_, _) => ApplyBrandIcon();

            // Closing is hooked so that a plain close hides the window to the tray instead of
            // ending the process.
            Closing += MainWindow_Closing;
            SizeChanged += (_, _) => UpdateResponsiveLayoutClasses();
            Opened += MainWindow_Opened;
            _viewModel.PropertyChanged += ViewModel_PropertyChanged;
            _singleInstanceActivationService.ActivationRequested += SingleInstanceActivationService_ActivationRequested;
            _selectionReminderTimer.Interval = SelectionReminderDelay;
            _selectionReminderTimer.Tick += SelectionReminderTimer_Tick;
            _mainNotifications = new Avalonia.Controls.Notifications.WindowNotificationManager(this) { Position = Avalonia.Controls.Notifications.NotificationPosition.BottomRight };
            // The session-end message hook exists only on Windows; on other platforms, ending the
            // session is detected only through the close reason in Closing.
            if (OperatingSystem.IsWindows())
            {
                Win32Properties.AddWndProcHookCallback(this, WindowsSessionEndHook);
            }

            InitializeTrayIcon();
        }

        /// <summary>
        /// Failures are logged and produce null rather than throwing, so a missing asset cannot
        /// stop the static constructor and with it the type.
        /// </summary>
        private static Avalonia.Media.Imaging.Bitmap? LoadBrandBitmap(string uri)
        {
            try
            {
                using var stream = Avalonia.Platform.AssetLoader.Open(new Uri(uri));
                return new Avalonia.Media.Imaging.Bitmap(stream);
            }
            catch (Exception ex)
            {
                AgentLog.Error("Failed loading brand icon " + uri + ".", ex);
                return null;
            }
        }

        /// <summary>
        /// Runs at start and on every theme change, so the brand image always follows the theme
        /// that is actually applied.
        /// </summary>
        private void ApplyBrandIcon()
        {
            BrandImage.Source = ActualThemeVariant == Avalonia.Styling.ThemeVariant.Dark ? DarkThemeBrandIcon : LightThemeBrandIcon;
        }

        /// <summary>
        /// The order matters: size and layout are settled before the view model initialises, and
        /// sign-in is asked for before any update prompt, with the forced update checked ahead of
        /// the optional one.
        /// </summary>
        private async void MainWindow_Opened(object? sender, EventArgs e)
        {
            // The window opens again each time it is shown after a hide: the start-up runs once.
            Opened -= MainWindow_Opened;
            FitWindowToScreen();
            UpdateResponsiveLayoutClasses();
            _presentationState.SetMaxVisible();
            await _viewModel.InitializeCommand.ExecuteAsync(null);
            UpdateTrayMenuState();
            RestartSelectionReminder();
            if (!_viewModel.IsSignedIn)
            {
                await PromptCredentialsAsync();
            }

            await HandleForcedUpdateIfNeededAsync();
            await HandleOptionalUpdateIfNeededAsync();
        }

        /// <summary>
        /// Only the properties listed here trigger window-side work; every other change is left to
        /// bindings.
        /// </summary>
        private void ViewModel_PropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            switch (e.PropertyName)
            {
                case nameof(MainWindowViewModel.IsStartEnabled):
                case nameof(MainWindowViewModel.CanStop):
                    UpdateTrayMenuState();
                    break;
                case nameof(MainWindowViewModel.IsTrackingActive):
                case nameof(MainWindowViewModel.IsSignedIn):
                    RestartSelectionReminder();
                    break;
                // The update handlers are fired without awaiting them; their own open-dialog flags
                // stop a second dialog while one is already showing.
                case nameof(MainWindowViewModel.IsUpdateAvailable):
                    _ = HandleOptionalUpdateIfNeededAsync();
                    break;
                case nameof(MainWindowViewModel.IsUpdateBlocked):
                    _ = HandleForcedUpdateIfNeededAsync();
                    break;
                case nameof(MainWindowViewModel.SelectedTask):
                    // A confirm names one task: it must not act on another one chosen meanwhile.
                    _pendingTaskConfirmKind = TaskConfirmKind.None;
                    TaskConfirmPanel.IsVisible = false;
                    break;
            }
        }

        /// <summary>
        /// While signed in and not tracking, a reminder to choose a task and start comes after the
        /// delay, and again after each further delay.
        /// </summary>
        private void RestartSelectionReminder()
        {
            // Stopping first makes this a restart, so each sign-in or tracking change waits a full
            // fresh delay; it also resets any reminder text on the tray tooltip.
            _selectionReminderTimer.Stop();
            if (_trayIcon is not null)
            {
                _trayIcon.ToolTipText = _viewModel.AgentWindowTitle;
            }

            if (_viewModel.IsSignedIn && !_viewModel.IsTrackingActive)
            {
                _selectionReminderTimer.Start();
            }
        }

        /// <summary>
        /// The conditions are checked again on every tick because state can change between ticks;
        /// once they fail, the timer stops itself until RestartSelectionReminder starts it again.
        /// </summary>
        private void SelectionReminderTimer_Tick(object? sender, EventArgs e)
        {
            if (!_viewModel.IsSignedIn || _viewModel.IsTrackingActive || _isExplicitExitRequested)
            {
                _selectionReminderTimer.Stop();
                return;
            }

            // The view model's hint text wins when it has one; otherwise a generic prompt to start
            // tracking is used.
            var message = _viewModel.HasSelectionHint
                ? _viewModel.SelectionHintText
                : "You are not tracking time. Press Start tracking when you begin working.";
            // The toast goes to whichever window is on screen; if the mini window is visible but
            // its manager is null, nothing is shown.
            var notifications = _miniWindow is { IsVisible: true } ? _miniNotifications : _mainNotifications;
            notifications?.Show(new Avalonia.Controls.Notifications.Notification("Not tracking", message, Avalonia.Controls.Notifications.NotificationType.Information));
            // With both windows hidden a toast cannot be seen, so the reminder is copied into the
            // tray tooltip; the next RestartSelectionReminder puts the plain title back.
            if (_presentationState.CurrentMode == AgentPresentationMode.TrayHidden && _trayIcon is not null)
            {
                _trayIcon.ToolTipText = _viewModel.AgentWindowTitle + ": " + message;
            }
        }

        /// <summary>
        /// A modal dialog needs a visible owner, so this shows the full window first when the agent
        /// is tray-hidden; the settings are applied only when the dialog was accepted and returned
        /// settings.
        /// </summary>
        private async Task PromptCredentialsAsync()
        {
            // The flag stops a second credentials dialog, for example when sign-out and start-up
            // both ask for one.
            if (_isCredentialsPromptOpen || _isExplicitExitRequested)
            {
                return;
            }

            _isCredentialsPromptOpen = true;
            try
            {
                // The mini window is preferred as owner when it is on screen; otherwise the main
                // window is used, and it is brought back if hidden.
                var owner = _miniWindow is { IsVisible: true } ? (Window)_miniWindow : this;
                if (!owner.IsVisible)
                {
                    ShowMaxMode();
                    owner = this;
                }

                var window = new CredentialsWindow(_coordinator.CurrentSettings);
                var accepted = await window.ShowDialog<bool>(owner);
                if (accepted && window.Settings is not null)
                {
                    await _viewModel.ApplySettingsAsync(window.Settings);
                }
            }
            finally
            {
                _isCredentialsPromptOpen = false;
            }
        }

        private void MiniModeButton_Click(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
        {
            ShowMiniMode();
        }

        /// <summary>
        /// When signed out, this opens the credentials dialog directly; when signed in, it offers a
        /// one-item menu whose Sign out action signs out and then asks for credentials again.
        /// </summary>
        private async void AccountButton_Click(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
        {
            if (!_viewModel.IsSignedIn)
            {
                await PromptCredentialsAsync();
                return;
            }

            // A fresh menu and handler are built on each click, so no old handler stays attached
            // to a reused item.
            var signOutItem = new MenuItem { Header = "Sign out" };
            signOutItem.Click += async (_, _) =>
            {
                await _viewModel.SignOutAsync();
                await PromptCredentialsAsync();
            };
            new MenuFlyout { Items = { signOutItem } }.ShowAt(AccountButton);
        }

        private async void UpdateDownloadButton_Click(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
        {
            await OpenUpdateDownloadAsync();
        }

        private async void TrackingButton_Click(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
        {
            // Start under a required update opens its prompt instead.
            if (!_viewModel.IsTrackingActive && _viewModel.IsUpdateBlocked)
            {
                await HandleForcedUpdateIfNeededAsync();
                return;
            }

            await _viewModel.ToggleTrackingCommand.ExecuteAsync(null);
        }

        private void HideProjectButton_Click(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
        {
            if (_viewModel.SelectedProject is { } project)
            {
                _viewModel.HideProject(project.Id);
            }
        }

        /// <summary>
        /// Starting a task while another one is in progress needs a confirm; otherwise the view
        /// model starts the selected task at once.
        /// </summary>
        private async void StartTaskButton_Click(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
        {
            if (_viewModel.SelectedTask is not { } task)
            {
                return;
            }

            // Another task in progress is finished first, after a confirm.
            if (_viewModel.FindOtherTaskInProgress(task.Id) is { } other)
            {
                // The other task's id is kept so that Yes acts on the task named in the message,
                // even if the view model's in-progress state changes in between.
                _pendingConfirmOtherTaskId = other.Task.Id;
                ShowTaskConfirm(TaskConfirmKind.CompleteOtherThenStart,
                    $"\"{other.Task.Title}\" ({other.ProjectName}) is in progress. Mark it done and start \"{task.Title}\"?");
                return;
            }

            await _viewModel.StartSelectedTaskCommand.ExecuteAsync(null);
        }

        private void MarkDoneButton_Click(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
        {
            if (_viewModel.SelectedTask is { } task)
            {
                ShowTaskConfirm(TaskConfirmKind.Done, $"Mark \"{task.Title}\" as done?");
            }
        }

        private void DeleteTaskButton_Click(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
        {
            if (_viewModel.SelectedTask is { } task && _viewModel.CanDeleteSelectedTask)
            {
                ShowTaskConfirm(TaskConfirmKind.Delete, $"Delete \"{task.Title}\"? This can't be undone.");
            }
        }

        /// <summary>
        /// Only one confirm is pending at a time; a new one replaces the kind and text of the
        /// previous one.
        /// </summary>
        private void ShowTaskConfirm(TaskConfirmKind kind, string message)
        {
            _pendingTaskConfirmKind = kind;
            TaskConfirmText.Text = message;
            TaskConfirmPanel.IsVisible = true;
        }

        private void TaskConfirmNo_Click(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
        {
            _pendingTaskConfirmKind = TaskConfirmKind.None;
            TaskConfirmPanel.IsVisible = false;
        }

        /// <summary>
        /// Runs the pending action that was confirmed; with None, or without a stored other-task
        /// id, nothing happens.
        /// </summary>
        private async void TaskConfirmYes_Click(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
        {
            // The kind is copied and cleared before any await, so a second click during the
            // operation finds None and does not run the action twice.
            var kind = _pendingTaskConfirmKind;
            _pendingTaskConfirmKind = TaskConfirmKind.None;
            TaskConfirmPanel.IsVisible = false;
            switch (kind)
            {
                case TaskConfirmKind.Done:
                    await _viewModel.MarkSelectedTaskDoneCommand.ExecuteAsync(null);
                    break;
                case TaskConfirmKind.Delete:
                    await _viewModel.DeleteSelectedTaskCommand.ExecuteAsync(null);
                    break;
                // Guarded by the stored id: the complete-then-start step runs only when
                // StartTaskButton_Click recorded which task to finish.
                case TaskConfirmKind.CompleteOtherThenStart when _pendingConfirmOtherTaskId is { } otherTaskId:
                    await _viewModel.CompleteThenStartSelectedTaskAsync(otherTaskId);
                    break;
            }
        }

        /// <summary>
        /// Each month-day button carries its row in Tag; the clicked button is highlighted and the
        /// view model is told which day was chosen.
        /// </summary>
        private void TimelineMonthDayButton_Click(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
        {
            if (sender is Button { Tag: MonthlyTimelineDayRow day } button)
            {
                SetSelectedTimelineBucketControl(button);
                _viewModel.SelectMonthDay(day);
            }

            // Marked handled even when the Tag does not match, so the click does not bubble on to
            // parent handlers.
            e.Handled = true;
        }

        /// <summary>
        /// Fetches the screenshot from the server and shows it in a window of its own.
        /// </summary>
        private async void RecentScreenshotButton_Click(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
        {
            if (sender is not Button { Tag: RecentScreenshotItem item })
            {
                return;
            }

            // A null result, such as a failed fetch, simply ends the click without any window or
            // message.
            var bytes = await _viewModel.GetScreenshotImageAsync(item.Id);
            if (bytes is null)
            {
                return;
            }

            // The image is decoded from the downloaded bytes into a plain, owned, non-modal window
            // sized 960 by 600.
            var viewer = new Window
            {
                Title = item.Name + " - " + item.TimeText,
                Width = 960,
                Height = 600,
                Content = new Image { Source = new Avalonia.Media.Imaging.Bitmap(new System.IO.MemoryStream(bytes)) }
            };
            viewer.Show(this);
        }

        private void CloseTimelineDrawerButton_Click(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
        {
            ClearSelectedTimelineBucketControl();
            _viewModel.CloseTimelineDrawer();
        }

        /// <summary>
        /// Keeps exactly one highlighted bucket: the class moves from the previous control to the
        /// new one.
        /// </summary>
        private void SetSelectedTimelineBucketControl(Control control)
        {
            if (_selectedTimelineBucketControl is not null)
            {
                _selectedTimelineBucketControl.Classes.Remove("bucket-selected");
            }

            _selectedTimelineBucketControl = control;
            if (_selectedTimelineBucketControl is not null)
            {
                _selectedTimelineBucketControl.Classes.Add("bucket-selected");
            }
        }

        /// <summary>
        /// Clears the highlight and forgets the control, so the next selection has nothing to
        /// remove.
        /// </summary>
        private void ClearSelectedTimelineBucketControl()
        {
            if (_selectedTimelineBucketControl is not null)
            {
                _selectedTimelineBucketControl.Classes.Remove("bucket-selected");
                _selectedTimelineBucketControl = null;
            }
        }

        /// <summary>
        /// Above 980 by DesignHeight, the page is laid out at a reduced size and scaled up to fill
        /// the window, capped at MaxPageScale; below that, it is laid out unscaled. With a 1470 by
        /// 1140 client, both ratios are 1.5, so the scale is 1.5; with 1960 by 760, the scale is
        /// min(2, 1, 1.5) = 1.
        /// </summary>
        private double UpdatePageScale()
        {
            if (ClientSize.Width <= 0 || ClientSize.Height <= 0)
            {
                // Before the first layout the client size can be zero, so no scale is applied and
                // 1 is reported.
                return 1;
            }

            var margin = PageScaler.Margin;
            var availableWidth = Math.Max(0, ClientSize.Width - margin.Left - margin.Right);
            var availableHeight = Math.Max(0, ClientSize.Height - margin.Top - margin.Bottom);

            // Dividing the free space by the scale keeps the scaled result exactly inside the
            // window: 1200 available at scale 1.5 lays out 800 wide.
            if (ClientSize.Width >= 980 && ClientSize.Height >= DesignHeight)
            {
                var scale = Math.Min(Math.Min(ClientSize.Width / 980, ClientSize.Height / DesignHeight), MaxPageScale);
                PageScaler.Width = availableWidth / scale;
                PageScaler.Height = availableHeight / scale;
                PageScaler.MinHeight = 0;
                PageScaler.RenderTransform = new Avalonia.Media.ScaleTransform(scale, scale);
                return scale;
            }
            else
            {
                // Any earlier transform is removed so that the unscaled branch really renders at
                // 1:1.
                PageScaler.RenderTransform = null;
                PageScaler.Width = availableWidth;

                // A wide but short window keeps at least MinWideContentHeight, so the wide layout
                // is not squeezed vertically.
                if (ClientSize.Width >= 980)
                {
                    PageScaler.Height = Math.Max(availableHeight, MinWideContentHeight);
                    PageScaler.MinHeight = 0;
                }
                else
                {
                    // On narrow widths the height follows the content (NaN means automatic), but
                    // at least fills the window.
                    PageScaler.Height = double.NaN;
                    PageScaler.MinHeight = availableHeight;
                }

                return 1;
            }
        }

        /// <summary>
        /// Shrinks a Normal-state window that is bigger than the working area of its screen and
        /// centres it; it never grows a window, and it leaves maximised or minimised windows alone.
        /// </summary>
        private void FitWindowToScreen()
        {
            var screen = Screens.ScreenFromWindow(this) ?? Screens.Primary;
            if (screen == null || WindowState != WindowState.Normal)
            {
                return;
            }

            var workingArea = screen.WorkingArea;
            // The working area is in physical pixels, while Width and Height are logical, so the
            // area is divided by the scaling; a zero or negative scaling is treated as 1.
            var scaling = screen.Scaling > 0 ? screen.Scaling : 1;
            var maxLogicalWidth = Math.Max(MinWidth, (workingArea.Width / scaling) - 16);
            var maxLogicalHeight = Math.Max(MinHeight, (workingArea.Height / scaling) - 40);

            var targetWidth = Math.Max(MinWidth, Math.Min(Width, maxLogicalWidth));
            var targetHeight = Math.Max(MinHeight, Math.Min(Height, maxLogicalHeight));

            // Example: a 1920 by 1040 area at scaling 1.5 allows 1264 by about 653 logical units;
            // a 1400-wide window becomes 1264 and is placed at X = (1920 - 1896) / 2 = 12.
            if (targetWidth < Width || targetHeight < Height)
            {
                Width = targetWidth;
                Height = targetHeight;
                // When centring vertically, 32 logical units are added to the height, and the
                // offset is clamped at 0 so the top edge never goes above the working area.
                Position = new PixelPoint(
                    workingArea.X + (int)((workingArea.Width - (targetWidth * scaling)) / 2),
                    workingArea.Y + (int)Math.Max(0, (workingArea.Height - ((targetHeight + 32) * scaling)) / 2));
            }
        }

        /// <summary>
        /// Called on every size change; it rescales the page first, then sets the width classes
        /// that styles react to.
        /// </summary>
        private void UpdateResponsiveLayoutClasses()
        {
            UpdatePageScale();
            var width = ClientSize.Width;
            // Compact implies narrow: 650 is both, 800 is only narrow, and 1000 is neither.
            var isNarrow = width < 980;
            var isCompact = width < TwoColumnMinWidth;

            Classes.Set("compact", isCompact);
            Classes.Set("narrow", isNarrow);
            ApplyResponsiveGridLayout(isCompact, isNarrow);
        }

        /// <summary>
        /// Rearranges the grids in code to match the classes: compact stacks everything in one
        /// column, narrow uses a two-by-two summary with the timeline above the session controls,
        /// and wide puts the cards in one row beside each other.
        /// </summary>
        private void ApplyResponsiveGridLayout(bool isCompact, bool isNarrow)
        {
            HeroHeaderGrid.ColumnDefinitions = isCompact
                ? new ColumnDefinitions("*")
                : new ColumnDefinitions("*,Auto");
            HeroHeaderGrid.RowDefinitions = isCompact
                ? new RowDefinitions("Auto,Auto")
                : new RowDefinitions("Auto");
            HeroHeaderGrid.RowSpacing = isCompact ? 10 : 0;

            SetGridPosition(HeroActionsPanel, isCompact ? 0 : 1, isCompact ? 1 : 0);
            HeroActionsPanel.HorizontalAlignment = isCompact
                ? Avalonia.Layout.HorizontalAlignment.Left
                : Avalonia.Layout.HorizontalAlignment.Right;

            GreetingGrid.ColumnDefinitions = isCompact
                ? new ColumnDefinitions("1*")
                : new ColumnDefinitions("*,Auto");
            GreetingGrid.RowDefinitions = isCompact
                ? new RowDefinitions("Auto,Auto")
                : new RowDefinitions("Auto");

            // The second child of the greeting grid moves under the first in compact mode; if that
            // child is missing, this step is skipped.
            if (GreetingGrid.Children.Count > 1 && GreetingGrid.Children[1] is Control pulsePanel)
            {
                SetGridPosition(pulsePanel, isCompact ? 0 : 1, isCompact ? 1 : 0);
            }

            // Each card is placed explicitly in every branch, so switching between modes never
            // leaves a card at a position from a previous layout.
            if (isCompact)
            {
                SummaryGrid.ColumnDefinitions = new ColumnDefinitions("1*");
                SummaryGrid.RowDefinitions = new RowDefinitions("Auto,Auto,Auto,Auto");
                SetGridPosition(WorkedSummaryCard, 0, 0);
                SetGridPosition(ActivitySummaryCard, 0, 1);
                SetGridPosition(SessionSummaryCard, 0, 2);
                SetGridPosition(MetaSummaryCard, 0, 3);
            }
            else if (isNarrow)
            {
                SummaryGrid.ColumnDefinitions = new ColumnDefinitions("*,*");
                SummaryGrid.RowDefinitions = new RowDefinitions("Auto,Auto");
                SetGridPosition(WorkedSummaryCard, 0, 0);
                SetGridPosition(ActivitySummaryCard, 1, 0);
                SetGridPosition(SessionSummaryCard, 0, 1);
                SetGridPosition(MetaSummaryCard, 1, 1);
            }
            else
            {
                SummaryGrid.ColumnDefinitions = new ColumnDefinitions("1.12*,1.02*,0.86*,0.97*");
                SummaryGrid.RowDefinitions = new RowDefinitions("Auto");
                SetGridPosition(WorkedSummaryCard, 0, 0);
                SetGridPosition(ActivitySummaryCard, 1, 0);
                SetGridPosition(SessionSummaryCard, 2, 0);
                SetGridPosition(MetaSummaryCard, 3, 0);
            }

            // The timeline row gets the fixed StackedTimelineHeight, so the session controls
            // appear below it rather than stretching it.
            if (isNarrow)
            {
                DashboardMainGrid.ColumnDefinitions = new ColumnDefinitions("1*");
                DashboardMainGrid.RowDefinitions = new RowDefinitions($"{StackedTimelineHeight},Auto");
                DashboardMainGrid.RowSpacing = 14;
                SetGridPosition(SessionControlsShell, 0, 1);
            }
            else
            {
                DashboardMainGrid.ColumnDefinitions = new ColumnDefinitions("1.6*,1*");
                DashboardMainGrid.RowDefinitions = new RowDefinitions("*");
                DashboardMainGrid.RowSpacing = 0;
                SetGridPosition(SessionControlsShell, 1, 0);
            }
        }

        private static void SetGridPosition(Control control, int column, int row)
        {
            Grid.SetColumn(control, column);
            Grid.SetRow(control, row);
        }

        /// <summary>
        /// Shows the mini window, creating it if needed, and hides the main one; activate is false
        /// when focus should not be taken.
        /// </summary>
        private void ShowMiniMode(bool activate = true)
        {
            if (_isExplicitExitRequested)
            {
                return;
            }

            EnsureMiniWindow();
            if (_miniWindow is null)
            {
                return;
            }

            if (!_miniWindow.IsVisible)
            {
                _miniWindow.Show();
            }

            // Resets a minimised mini window to Normal, so that restoring it really brings it into
            // view.
            _miniWindow.WindowState = WindowState.Normal;

            if (activate)
            {
                _miniWindow.Activate();
            }

            // The presentation state is recorded last, after both windows are in their new
            // visibility.
            if (IsVisible)
            {
                Hide();
            }

            _presentationState.SetMiniVisible();
        }

        /// <summary>
        /// Mirror of ShowMiniMode: hides the mini window, shows and restores the main one, and
        /// records Max as the current mode.
        /// </summary>
        private void ShowMaxMode(bool activate = true)
        {
            if (_isExplicitExitRequested)
            {
                return;
            }

            if (_miniWindow is { IsVisible: true })
            {
                _miniWindow.Hide();
            }

            if (!IsVisible)
            {
                Show();
            }

            WindowState = WindowState.Normal;

            if (activate)
            {
                Activate();
            }

            _presentationState.SetMaxVisible();
        }

        /// <summary>
        /// Builds the mini window once and reuses it; the callbacks passed in let the mini window
        /// prompt for credentials, return to the full window, hide to the tray and open the update
        /// download through this window's logic.
        /// </summary>
        private void EnsureMiniWindow()
        {
            if (_miniWindow is not null)
            {
                return;
            }

            // The mini window gets its own notification manager, so reminders can appear while
            // only it is visible.
            _miniWindow = new MiniWindow(_viewModel, PromptCredentialsAsync, HandleMiniRestoreRequest, MinimizeToTray, OpenUpdateDownloadAsync);
            _miniWindow.Closed += MiniWindow_Closed;
            _miniNotifications = new Avalonia.Controls.Notifications.WindowNotificationManager(_miniWindow) { Position = Avalonia.Controls.Notifications.NotificationPosition.BottomRight };
        }

        /// <summary>
        /// Once the mini window is closed it cannot be shown again, so the references are dropped
        /// and EnsureMiniWindow builds a new one next time.
        /// </summary>
        private void MiniWindow_Closed(object? sender, EventArgs e)
        {
            _miniWindow = null;
            _miniNotifications = null;
        }

        private void HandleMiniRestoreRequest()
        {
            ShowMaxMode();
        }

        /// <summary>
        /// During a real exit the close goes ahead; a close caused by session end or shutdown exits
        /// properly; every other close is cancelled and the agent hides to the tray.
        /// </summary>
        private void MainWindow_Closing(object? sender, WindowClosingEventArgs e)
        {
            if (_isExplicitExitRequested)
            {
                return;
            }

            // ExitForSessionEnd sets the explicit-exit flag, and returning without cancelling lets
            // this close complete.
            if (IsSessionEndClose(e.CloseReason))
            {
                ExitForSessionEnd("Windows asked the agent to close");
                return;
            }

            e.Cancel = true;
            MinimizeToTray();
        }

        /// <summary>
        /// Only ApplicationShutdown and OSShutdown count as session end; a user clicking close does
        /// not.
        /// </summary>
        internal static bool IsSessionEndClose(WindowCloseReason reason)
        {
            return reason is WindowCloseReason.ApplicationShutdown
                or WindowCloseReason.OSShutdown;
        }

        /// <summary>
        /// Window message hook for the end of the Windows session (sign-out,
        /// restart or shutdown). Accepts the session end and exits the agent.
        /// </summary>
        private IntPtr WindowsSessionEndHook(
            IntPtr hWnd,
            uint msg,
            IntPtr wParam,
            IntPtr lParam,
            ref bool handled)
        {
            if (msg == WmQueryEndSession)
            {
                // Answer True so Windows proceeds to end the session.
                handled = true;
                return new IntPtr(1);
            }

            // A non-zero wParam means the session really is ending; when it is zero, the end was
            // cancelled and the agent keeps running.
            if (msg == WmEndSession)
            {
                if (wParam != IntPtr.Zero)
                {
                    handled = true;
                    // Bit 0 of lParam chooses the reason text that is written to the log.
                    var reason = (lParam.ToInt64() & 1L) != 0
                        ? "installer requested close"
                        : "Windows sign-out or shutdown";
                    ExitForSessionEnd(reason);
                    (Avalonia.Application.Current?.ApplicationLifetime
                        as IClassicDesktopStyleApplicationLifetime)?.Shutdown();
                }

                return IntPtr.Zero;
            }

            return IntPtr.Zero;
        }

        /// <summary>
        /// Synchronous exit used while Windows is ending the session: it stops activation, saves
        /// the coordinator's state with a bounded wait, removes the tray icon and closes the mini
        /// window.
        /// </summary>
        private void ExitForSessionEnd(string reason)
        {
            if (_isExplicitExitRequested)
            {
                return;
            }

            // Set before any clean-up, so that the Closing handler which follows lets the window
            // close instead of hiding it to the tray.
            _isExplicitExitRequested = true;
            AgentLog.Info("Exiting agent: " + reason + ".");

            try
            {
                DisposeSingleInstanceActivationService();
                // Runs the coordinator shutdown on the thread pool and blocks for at most 4
                // seconds, leaving the 3-second shutdown some margin; a fault shows up here as an
                // exception and is logged by the catch below.
                _ = Task.Run(DisposeCoordinatorAsync).Wait(TimeSpan.FromSeconds(4));
            }
            catch (Exception ex)
            {
                AgentLog.Error("Failed saving the agent state while Windows closed it.", ex);
            }

            // Runs even when saving failed, so the tray icon and mini window are always cleaned up
            // on this path.
            DisposeTrayIcon();
            _miniWindow?.CloseForExit();
        }

        /// <summary>
        /// Hides both windows without closing them and records the tray-hidden mode, which makes
        /// the next reopen show any optional update again.
        /// </summary>
        private void MinimizeToTray()
        {
            if (_isExplicitExitRequested)
            {
                return;
            }

            if (_miniWindow is { IsVisible: true })
            {
                _miniWindow.Hide();
            }

            if (IsVisible)
            {
                Hide();
            }

            _presentationState.SetTrayHidden();
        }

        /// <summary>
        /// Builds the tray icon and its menu and registers it with the application; any failure is
        /// logged, and the window carries on without a tray.
        /// </summary>
        private void InitializeTrayIcon()
        {
            try
            {
                // The tooltip starts as the plain window title; the reminder tick may add a
                // message to it later.
                _trayIcon = new TrayIcon
                {
                    Icon = AgentIconProvider.Load(),
                    ToolTipText = _viewModel.AgentWindowTitle,
                    IsVisible = true
                };
                _trayIcon.Clicked += TrayIcon_Clicked;

                var trayMenu = new NativeMenu();

                // Open Mini and a left click on the icon do the same thing.
                var restoreMiniItem = new NativeMenuItem("Open Mini");
                restoreMiniItem.Click += (_, _) =>
                {
                    RestoreMiniFromTray();
                };
                trayMenu.Add(restoreMiniItem);

                var restoreMaxItem = new NativeMenuItem("Open Max");
                restoreMaxItem.Click += (_, _) =>
                {
                    // A snoozed update is surfaced again when the window
                    // comes back from the tray.
                    var wasHidden = IsTrayHidden();
                    ShowMaxMode();
                    RemindAboutUpdateIfReopened(wasHidden);
                };
                trayMenu.Add(restoreMaxItem);

                trayMenu.Add(new NativeMenuItemSeparator());

                // The Start and Stop items are kept in fields so that UpdateTrayMenuState can
                // enable or disable them as the view model changes.
                _trayStartItem = new NativeMenuItem("Start");
                _trayStartItem.Click += async (_, _) =>
                {
                    await StartFromTrayAsync();
                };
                trayMenu.Add(_trayStartItem);

                _trayStopItem = new NativeMenuItem("Stop");
                _trayStopItem.Click += async (_, _) =>
                {
                    await StopFromTrayAsync();
                };
                trayMenu.Add(_trayStopItem);

                trayMenu.Add(new NativeMenuItemSeparator());

                var exitItem = new NativeMenuItem("Exit");
                exitItem.Click += async (_, _) =>
                {
                    await ExitFromTrayAsync();
                };
                trayMenu.Add(exitItem);

                _trayIcon.Menu = trayMenu;
                // A tray icon only reaches the platform once it is one of the application's icons.
                if (Application.Current is { } application)
                {
                    var icons = TrayIcon.GetIcons(application);
                    if (icons is null)
                    {
                        icons = new TrayIcons();
                        TrayIcon.SetIcons(application, icons);
                    }

                    icons.Add(_trayIcon);
                }

                UpdateTrayMenuState();
            }
            catch (Exception ex)
            {
                AgentLog.Error("Failed to initialize tray icon.", ex);
            }
        }

        private void TrayIcon_Clicked(object? sender, EventArgs e)
        {
            RestoreMiniFromTray();
        }

        /// <summary>
        /// Records whether the agent was tray-hidden before showing, because ShowMiniMode changes
        /// the mode.
        /// </summary>
        private void RestoreMiniFromTray()
        {
            var wasHidden = IsTrayHidden();
            ShowMiniMode();
            RemindAboutUpdateIfReopened(wasHidden);
        }

        private bool IsTrayHidden()
        {
            return _presentationState.CurrentMode == AgentPresentationMode.TrayHidden;
        }

        /// <summary>
        /// Only a reopen from the tray-hidden state clears the snooze, so switching between mini
        /// and max does not bring the optional update dialog back.
        /// </summary>
        private void RemindAboutUpdateIfReopened(bool wasHidden)
        {
            if (!wasHidden)
            {
                return;
            }

            _optionalUpdateSnoozedVersion = null;
            _ = HandleOptionalUpdateIfNeededAsync();
        }

        private async Task StartFromTrayAsync()
        {
            // When Start is disabled, this shows the forced-update dialog if an update is
            // blocking; otherwise it does nothing.
            if (!_viewModel.IsStartEnabled)
            {
                await HandleForcedUpdateIfNeededAsync();
                return;
            }

            await _viewModel.StartTimerCommand.ExecuteAsync(null);
            UpdateTrayMenuState();
        }

        /// <summary>
        /// Does nothing unless the view model allows Stop; afterwards the menu items are refreshed
        /// to the new state.
        /// </summary>
        private async Task StopFromTrayAsync()
        {
            if (!_viewModel.CanStop)
            {
                return;
            }

            await _viewModel.StopTimerCommand.ExecuteAsync(null);
            UpdateTrayMenuState();
        }

        /// <summary>
        /// The full, awaited exit: activation, coordinator, tray icon and mini window are released
        /// in that order before the main window closes.
        /// </summary>
        private async Task ExitFromTrayAsync()
        {
            if (_isExplicitExitRequested)
            {
                return;
            }

            // Set first so that concurrent handlers, the reminder and the Closing handler all
            // treat what follows as a real exit.
            _isExplicitExitRequested = true;

            DisposeSingleInstanceActivationService();
            await DisposeCoordinatorAsync();
            DisposeTrayIcon();

            if (_miniWindow is not null)
            {
                _miniWindow.CloseForExit();
                _miniWindow = null;
            }

            // Because of the flag set above, MainWindow_Closing lets this close go through instead
            // of hiding to the tray.
            Close();
        }

        /// <summary>
        /// Posting moves the restore onto the UI thread, whatever thread raises the activation
        /// event.
        /// </summary>
        private void SingleInstanceActivationService_ActivationRequested()
        {
            Dispatcher.UIThread.Post(RestoreForActivationRequest);
        }

        /// <summary>
        /// Brings the agent back when another launch asks for it: the current mode is kept, and a
        /// tray-hidden agent returns to its last mode, mini or max.
        /// </summary>
        private void RestoreForActivationRequest()
        {
            if (_isExplicitExitRequested)
            {
                return;
            }

            // Read before any window is shown, since showing one changes the mode away from
            // tray-hidden.
            var wasHidden = IsTrayHidden();

            // Posted at Background priority, so the update check runs after the window has been
            // shown by the code below.
            Dispatcher.UIThread.Post(() =>
            {
                RemindAboutUpdateIfReopened(wasHidden);
            }, DispatcherPriority.Background);

            if (_presentationState.CurrentMode == AgentPresentationMode.Mini)
            {
                ShowMiniMode();
                return;
            }

            // Tray-hidden with a last mode other than Mini, including Max, opens the full window.
            if (_presentationState.CurrentMode == AgentPresentationMode.TrayHidden)
            {
                if (_presentationState.LastNonTrayMode == AgentPresentationMode.Mini)
                {
                    ShowMiniMode();
                }
                else
                {
                    ShowMaxMode();
                }

                return;
            }

            ShowMaxMode();
        }

        /// <summary>
        /// Unhooks, hides and unregisters the icon before disposing it; clearing the menu item
        /// fields turns later UpdateTrayMenuState calls into no-ops.
        /// </summary>
        private void DisposeTrayIcon()
        {
            if (_trayIcon is null)
            {
                return;
            }

            _trayIcon.Clicked -= TrayIcon_Clicked;
            _trayIcon.IsVisible = false;
            if (Application.Current is { } application)
            {
                TrayIcon.GetIcons(application)?.Remove(_trayIcon);
            }

            _trayIcon.Dispose();
            _trayIcon = null;
            _trayStartItem = null;
            _trayStopItem = null;
        }

        /// <summary>
        /// Mirrors the view model's Start and Stop availability; either item is skipped when it
        /// does not exist.
        /// </summary>
        private void UpdateTrayMenuState()
        {
            if (_trayStartItem is not null)
            {
                _trayStartItem.IsEnabled = _viewModel.IsStartEnabled;
            }

            if (_trayStopItem is not null)
            {
                _trayStopItem.IsEnabled = _viewModel.CanStop;
            }
        }

        /// <summary>
        /// Shuts the coordinator down with a 3-second budget; the flag is set only after that
        /// completes, so a failed shutdown can be tried again by a later call.
        /// </summary>
        private async Task DisposeCoordinatorAsync()
        {
            if (_isCoordinatorDisposed)
            {
                return;
            }

            await _coordinator.ShutdownAsync(TimeSpan.FromSeconds(3));
            _isCoordinatorDisposed = true;
        }

        /// <summary>
        /// The handler is removed before disposing, so no activation request reaches a window that
        /// is exiting.
        /// </summary>
        private void DisposeSingleInstanceActivationService()
        {
            _singleInstanceActivationService.ActivationRequested -= SingleInstanceActivationService_ActivationRequested;
            _singleInstanceActivationService.Dispose();
        }

        /// <summary>
        /// Shows the required-update dialog, owned by whichever window is visible; declining only
        /// closes it, and it returns the next time the block is checked.
        /// </summary>
        private async Task HandleForcedUpdateIfNeededAsync()
        {
            // Skipped when nothing is blocking, when this dialog is already open, or once exit has
            // begun.
            if (!_viewModel.IsUpdateBlocked || _isUpdatePromptOpen || _isExplicitExitRequested)
            {
                return;
            }

            _isUpdatePromptOpen = true;

            try
            {
                var shouldOpenDownload = await new UpdateRequiredWindow(_viewModel.UpdateBannerText, _viewModel.UpdateDownloadUrl)
                    .ShowDialog<bool>((_miniWindow is { IsVisible: true }) ? (Window)_miniWindow : this);
                // False means the user dismissed the dialog, so no download starts.
                if (!shouldOpenDownload)
                {
                    return;
                }

                await OpenUpdateDownloadAsync();
            }
            finally
            {
                _isUpdatePromptOpen = false;
            }
        }

        /// <summary>
        /// Shows the optional-update dialog at most once per version until the agent is reopened
        /// from the tray; a required update always takes precedence.
        /// </summary>
        private async Task HandleOptionalUpdateIfNeededAsync()
        {
            if (_viewModel.IsUpdateBlocked
                || !_viewModel.IsUpdateAvailable
                || _isOptionalUpdatePromptOpen
                || _isUpdatePromptOpen
                || _isExplicitExitRequested)
            {
                return;
            }

            // No settings or no known latest version means there is nothing to offer yet.
            var settings = _coordinator.CurrentSettings;
            var latestVersion = _viewModel.LatestVersion;
            if (settings is null
                || string.IsNullOrWhiteSpace(latestVersion))
            {
                return;
            }

            // The popup shows once per version until the window is reopened
            // from the tray.
            if (string.Equals(_optionalUpdateSnoozedVersion, latestVersion, StringComparison.Ordinal))
            {
                return;
            }

            // Set before the await, so a property change that arrives while the dialog is open
            // does not open another one.
            _isOptionalUpdatePromptOpen = true;

            try
            {
                var shouldOpenDownload = await new UpdateAvailableWindow(_viewModel.UpdateAvailableText, _viewModel.UpdateDownloadUrl)
                    .ShowDialog<bool>((_miniWindow is { IsVisible: true }) ? (Window)_miniWindow : this);
                // Recorded whatever the answer, so both declining and accepting snooze this
                // version.
                _optionalUpdateSnoozedVersion = latestVersion;
                if (!shouldOpenDownload)
                {
                    return;
                }

                await OpenUpdateDownloadAsync();
            }
            finally
            {
                _isOptionalUpdatePromptOpen = false;
            }
        }

        /// <summary>
        /// Runs the download-and-install flow; if it is accepted, the agent exits fully, because
        /// the installer needs the process gone.
        /// </summary>
        internal async Task OpenUpdateDownloadAsync()
        {
            if (string.IsNullOrWhiteSpace(_viewModel.UpdateDownloadUrl))
            {
                return;
            }

            // The progress window is owned by the mini window when that is on screen, and by the
            // main window otherwise.
            var owner = (_miniWindow is { IsVisible: true })
                ? (Window)_miniWindow
                : this;
            // The coordinator's preparation for the update is handed over as a callback for the
            // progress window to run; a false result leaves the agent running.
            var accepted = await UpdateDownloadProgressWindow.ShowAsync(owner, _viewModel.UpdateDownloadUrl, null, () => _coordinator.PrepareForUpdateAsync());
            if (!accepted)
            {
                return;
            }

            // The regular tray exit releases everything before the application lifetime is told to
            // shut down.
            await ExitFromTrayAsync();

            // Shutdown is requested only under the classic desktop lifetime; the delayed forced
            // exit below runs either way.
            if ((Avalonia.Application.Current?.ApplicationLifetime as IClassicDesktopStyleApplicationLifetime) is { } lifetime)
            {
                lifetime.Shutdown();
            }

            // Force the exit if the process is still running five seconds
            // later, so the update installer can replace the binaries.
            _ = Task.Run(async () =>
            {
                await Task.Delay(TimeSpan.FromSeconds(5));
                AgentLog.Info("Agent still running 5 seconds after update exit; forcing process exit.");
                Environment.Exit(0);
            });
        }
    }
}
