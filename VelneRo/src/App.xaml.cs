/*
 * Runs a tray-resident WinUI app in which launch and later activations share one path. Both the
 * launch and activations redirected from other instances first await a one-time shell setup (main
 * window, tray icon, taskbar jump list). They then go through a single handler that reads the
 * launch arguments to decide whether to exit, stay hidden or show the window. On the first launch
 * the window appears only when no saved device record has a serial number. Showing the window
 * starts at most one update check per process, which can offer a dialog linking to the downloads
 * page. RegisterMainAppInstance must run before the constructor, or redirected activations are
 * never received.
 */
using VelneRo.Core.Diagnostics;
using VelneRo.Core.DataBases;
using VelneRo.Presentation.Pages;
using VelneRo.Services;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.Windows.AppLifecycle;
using Microsoft.Windows.ApplicationModel.Resources;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using WinRT.Interop;
using Windows.ApplicationModel.Activation;
using Windows.UI.StartScreen;
using LaunchActivatedEventArgs = Microsoft.UI.Xaml.LaunchActivatedEventArgs;

namespace VelneRo;

/// <summary>
/// Provides application-specific behavior to supplement the default Application class.
/// </summary>
public partial class App : Application
{
    internal const string SingleInstanceKey = "main";
    /// <summary>
    /// Matched case-insensitively as a whole space-separated token; an activation carrying it
    /// returns without showing the window.
    /// </summary>
    internal const string BackgroundLaunchArgument = "--background";
    /// <summary>
    /// Carried by the jump list's exit item; an activation carrying it runs the full exit path.
    /// </summary>
    private const string TaskbarExitArgument = "--taskbar-exit";
    /// <summary>
    /// Static so the registration can happen before the App object exists; the constructor and exit
    /// path read it to subscribe and unsubscribe.
    /// </summary>
    private static AppInstance? s_mainAppInstance;
    private static AppActivationArguments? s_initialActivationArguments;
    private readonly CoreDeviceService _coreDeviceService = new CoreDeviceService();
    private readonly UpdateCheckService _updateCheckService = new UpdateCheckService();
    private MainWindow? _window;
    private TrayIconService? _trayIconService;
    private DispatcherQueue? _dispatcherQueue;
    /// <summary>
    /// Cached so OnLaunched and any redirected activation await the same setup instead of running
    /// it twice.
    /// </summary>
    private Task? _startupTask;
    private bool _isAppInstanceSubscribed;
    /// <summary>
    /// Set at the start of exit so window events raised while closing are not treated as
    /// hide-to-tray.
    /// </summary>
    private bool _isExitRequested;
    /// <summary>
    /// Never reset, so the update check runs at most once per process.
    /// </summary>
    private bool _hasStartedUpdateCheck;
    private bool _isUpdateDialogOpen;

    /// <summary>
    /// Initializes the singleton application object.  This is the first line of authored code
    /// executed, and as such is the logical equivalent of main() or WinMain().
    /// </summary>
    public App()
    {
        InitializeComponent();
        UnhandledException += OnUnhandledException;

        // Subscribes only if RegisterMainAppInstance already ran; the flag keeps the handler from
        // being added twice.
        if (s_mainAppInstance != null && !_isAppInstanceSubscribed)
        {
            s_mainAppInstance.Activated += OnAppInstanceActivated;
            _isAppInstanceSubscribed = true;
        }
    }

    internal static void RegisterMainAppInstance(AppInstance mainAppInstance, AppActivationArguments initialActivationArguments)
    {
        s_mainAppInstance = mainAppInstance;
        s_initialActivationArguments = initialActivationArguments;
    }

    /// <summary>
    /// Invoked when the application is launched.
    /// </summary>
    /// <param name="args">Details about the launch request and process.</param>
    protected override async void OnLaunched(LaunchActivatedEventArgs args)
    {
        // Captured on the UI thread for OnAppInstanceActivated; activations that arrive before
        // this assignment are dropped.
        _dispatcherQueue = DispatcherQueue.GetForCurrentThread();
        await EnsureShellReadyAsync();
        // args.Arguments is passed as the fallback for when the AppLifecycle activation data is
        // not a launch kind.
        await HandleActivationAsync(GetActivationArgumentsOrDefault(), args.Arguments, isInitialLaunch: true);
    }

    internal nint TryGetMainWindowHandle()
    {
        // Creates the window on demand, so callers can get a handle before the window has ever
        // been shown.
        EnsureMainWindow();
        return _window?.WindowHandle ?? nint.Zero;
    }

    internal void RestoreMainWindowAfterWizard()
    {
        EnsureMainWindow();
        _window?.RestoreAfterModalChild();
    }

    private void OnUnhandledException(object sender, Microsoft.UI.Xaml.UnhandledExceptionEventArgs e)
    {
        AppDiagnostics.LogUnhandledException("App.UnhandledException", e.Exception, isTerminating: false);
    }

    private Task EnsureShellReadyAsync()
    {
        // Later callers receive the same task, including a faulted one, so setup is never retried.
        _startupTask ??= InitializeShellAsync();

        return _startupTask;
    }

    private async Task InitializeShellAsync()
    {
        EnsureMainWindow();
        ResourceLoader? resourceLoader = TryCreateResourceLoader();

        // Built once from the window's handle; the initial tray icon theme follows the window's
        // current effective theme.
        if (_trayIconService == null && _window != null)
        {
            nint windowHandle = WindowNative.GetWindowHandle(_window);
            _trayIconService = new TrayIconService(
                windowHandle,
                openWindowText: GetString(resourceLoader, "TrayMenu_OpenWindow"),
                quitText: GetString(resourceLoader, "TrayMenu_Quit"),
                tooltip: GetString(resourceLoader, "TrayMenu_Tooltip"),
                initialIsDarkTheme: _window.EffectiveTheme == ElementTheme.Dark,
                onOpenRequested: OpenMainWindowFromTray,
                onExitRequested: ExitFromTray);
        }

        // Jump list failures are logged inside the call and do not fail shell setup.
        await UpdateTaskbarJumpListAsync(resourceLoader);
    }

    private void EnsureMainWindow()
    {
        if (_window != null)
        {
            return;
        }

        _window = new MainWindow();
        _window.HideRequested += OnMainWindowHideRequested;
        _window.EffectiveThemeChanged += OnMainWindowEffectiveThemeChanged;
    }

    private void OpenMainWindowFromTray()
    {
        EnsureMainWindow();
        _window?.ShowFromTray();
        StartUpdateCheckIfNeeded();
    }

    private void OnMainWindowHideRequested(object? sender, EventArgs e)
    {
        // While exiting, the window may still request hiding during its close; hiding it then
        // would leave the process alive in the tray.
        if (_isExitRequested)
        {
            return;
        }

        _window?.HideToTray();
    }

    private void OnMainWindowEffectiveThemeChanged(object? sender, ElementTheme theme)
    {
        _trayIconService?.SetTheme(theme == ElementTheme.Dark);
    }

    private void OnAppInstanceActivated(object? sender, AppActivationArguments activationArguments)
    {
        // Without a captured UI queue there is nothing to marshal onto, so the activation is
        // ignored.
        if (_dispatcherQueue == null)
        {
            return;
        }

        // Handling is marshalled to the UI thread. The try/catch matters because exceptions from
        // this async lambda would otherwise go unobserved.
        _dispatcherQueue.TryEnqueue(async () =>
        {
            try
            {
                await EnsureShellReadyAsync();
                // isInitialLaunch stays false, so a redirected activation without the exit or
                // background argument always shows the window.
                await HandleActivationAsync(activationArguments);
            }
            catch (Exception ex)
            {
                AppDiagnostics.LogError("App.OnAppInstanceActivated", "Failed to handle activation for the running instance.", ex);
            }
        });
    }

    private async Task HandleActivationAsync(
        AppActivationArguments? activationArguments,
        string? fallbackLaunchArguments = null,
        bool isInitialLaunch = false)
    {
        // Exit is checked before background, so "--background --taskbar-exit" exits.
        if (HasLaunchArgument(activationArguments, TaskbarExitArgument, fallbackLaunchArguments))
        {
            ExitFromTray();
            return;
        }

        if (HasLaunchArgument(activationArguments, BackgroundLaunchArgument, fallbackLaunchArguments))
        {
            return;
        }

        // Only the first launch consults saved devices; with saved devices the app starts hidden
        // in the tray.
        if (isInitialLaunch && !await ShouldShowMainWindowOnInitialLaunchAsync())
        {
            return;
        }

        EnsureMainWindow();
        _window?.ShowFromTray();
        StartUpdateCheckIfNeeded();
    }

    private async Task<bool> ShouldShowMainWindowOnInitialLaunchAsync()
    {
        try
        {
            IReadOnlyList<FendezaDevice> deviceRecords = await _coreDeviceService.GetFendezaDeviceRecordsAsync();
            // Worked cases: no records gives true (show); one record whose serial is "  " still
            // gives true; any record with a non-blank serial gives false.
            return !HasSavedDeviceRecords(deviceRecords);
        }
        catch (Exception ex)
        {
            AppDiagnostics.LogWarning(
                "App.ShouldShowMainWindowOnInitialLaunchAsync",
                "Failed to determine whether the main window should be shown on initial launch. Falling back to showing it.",
                ex);

            // On failure the window is shown, so the user is never left with no visible window and
            // no known cause.
            return true;
        }
    }

    private static bool HasSavedDeviceRecords(IReadOnlyList<FendezaDevice> deviceRecords)
    {
        foreach (FendezaDevice deviceRecord in deviceRecords)
        {
            if (!string.IsNullOrWhiteSpace(deviceRecord.SerialNumber))
            {
                return true;
            }
        }

        return false;
    }

    private void StartUpdateCheckIfNeeded()
    {
        if (_hasStartedUpdateCheck)
        {
            return;
        }

        // The flag is set before the fire-and-forget call so overlapping callers cannot start a
        // second check; errors are logged inside CheckForUpdatesAsync.
        _hasStartedUpdateCheck = true;
        _ = CheckForUpdatesAsync();
    }

    private async Task CheckForUpdatesAsync()
    {
        try
        {
            UpdateCheckResult result = await _updateCheckService.CheckForUpdatesAsync();

            // Every status other than Available ends silently without a dialog.
            if (result.Status != UpdateCheckStatus.Available)
            {
                return;
            }

            await ShowUpdateAvailableDialogAsync();
        }
        catch (Exception ex)
        {
            AppDiagnostics.LogError("App.CheckForUpdatesAsync", "Failed to check for updates or show the update dialog.", ex);
        }
    }

    private async Task ShowUpdateAvailableDialogAsync()
    {
        // Prevents a second ContentDialog while one is open on the same XamlRoot.
        if (_isUpdateDialogOpen)
        {
            return;
        }

        // Right after the window is shown its content may not have a XamlRoot yet, so this waits;
        // a null result skips the dialog.
        XamlRoot? xamlRoot = await TryGetMainWindowXamlRootAsync();

        if (xamlRoot == null)
        {
            return;
        }

        // Set only once a root is found; the finally block clears it even if ShowAsync throws.
        _isUpdateDialogOpen = true;

        try
        {
            ResourceLoader? resourceLoader = TryCreateResourceLoader();

            ContentDialog dialog = new ContentDialog
            {
                XamlRoot = xamlRoot,
                Title = GetString(resourceLoader, "UpdateCheck_UpdateAvailableDialog_Title"),
                PrimaryButtonText = GetString(resourceLoader, "UpdateCheck_UpdateAvailableDialog_PrimaryButton"),
                CloseButtonText = GetString(resourceLoader, "UpdateCheck_UpdateAvailableDialog_CloseButton"),
                DefaultButton = ContentDialogButton.Primary,
                Content = new TextBlock
                {
                    Text = GetString(resourceLoader, "UpdateCheck_UpdateAvailableDialog_Message"),
                    TextWrapping = TextWrapping.Wrap
                }
            };

            ContentDialogResult dialogResult = await dialog.ShowAsync();

            // Pressing the close button or dismissing the dialog ends here without opening
            // anything.
            if (dialogResult != ContentDialogResult.Primary)
            {
                return;
            }

            // A failed open is logged with the target URI and then reported to the user in a
            // second dialog on the same root.
            if (!DownloadsPageLauncher.TryOpen())
            {
                AppDiagnostics.LogWarning(
                    "App.ShowUpdateAvailableDialogAsync",
                    $"Failed to open downloads page: {DownloadsPageLauncher.DownloadsPageUri}");

                await ShowDownloadLaunchErrorDialogAsync(xamlRoot, resourceLoader);
            }
        }
        finally
        {
            _isUpdateDialogOpen = false;
        }
    }

    private static async Task ShowDownloadLaunchErrorDialogAsync(XamlRoot xamlRoot, ResourceLoader? resourceLoader)
    {
        ContentDialog errorDialog = new ContentDialog
        {
            XamlRoot = xamlRoot,
            Title = GetString(resourceLoader, "UpdateCheck_OpenDownloadsErrorDialog_Title"),
            CloseButtonText = GetString(resourceLoader, "UpdateCheck_OpenDownloadsErrorDialog_CloseButton"),
            DefaultButton = ContentDialogButton.Close,
            Content = new TextBlock
            {
                Text = GetString(resourceLoader, "UpdateCheck_OpenDownloadsErrorDialog_Message"),
                TextWrapping = TextWrapping.Wrap
            }
        };

        await errorDialog.ShowAsync();
    }

    private async Task<XamlRoot?> TryGetMainWindowXamlRootAsync()
    {
        // Polls at most 20 times, 100 ms apart, giving about 2 seconds before null is returned.
        for (int attempt = 0; attempt < 20; attempt++)
        {
            if (_window?.Content is FrameworkElement frameworkElement && frameworkElement.XamlRoot != null)
            {
                return frameworkElement.XamlRoot;
            }

            await Task.Delay(100);
        }

        return null;
    }

    private void ExitFromTray()
    {
        // Set first so the HideRequested raised by RequestCloseForExit returns early instead of
        // hiding to tray.
        _isExitRequested = true;

        // Unsubscribing stops redirected activations from reaching a shutting-down instance.
        if (_isAppInstanceSubscribed && s_mainAppInstance != null)
        {
            s_mainAppInstance.Activated -= OnAppInstanceActivated;
            _isAppInstanceSubscribed = false;
        }

        _trayIconService?.Dispose();
        _trayIconService = null;

        if (_window != null)
        {
            // Handlers are detached before closing, and _window is cleared so EnsureMainWindow
            // would build a fresh one.
            _window.EffectiveThemeChanged -= OnMainWindowEffectiveThemeChanged;
            _window.HideRequested -= OnMainWindowHideRequested;
            _window.RequestCloseForExit();
            _window = null;
        }

        Exit();
    }

    private static bool HasLaunchArgument(
        AppActivationArguments? activationArguments,
        string expectedArgument,
        string? fallbackLaunchArguments = null)
    {
        string? launchArguments = GetLaunchArguments(activationArguments, fallbackLaunchArguments);

        if (string.IsNullOrWhiteSpace(launchArguments))
        {
            return false;
        }

        // Splitting on single spaces means a quoted value containing spaces is broken into tokens.
        // For example, "  --Background  foo" yields ["--Background", "foo"] and matches
        // BackgroundLaunchArgument.
        string[] arguments = launchArguments.Split(' ', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);

        foreach (string argument in arguments)
        {
            if (string.Equals(argument, expectedArgument, StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
        }

        return false;
    }

    private static string? GetLaunchArguments(AppActivationArguments? activationArguments, string? fallbackLaunchArguments = null)
    {
        // Null activation arguments and null data both fall through to the fallback and Program
        // sources below.
        object? activationData = activationArguments?.Data;

        if (activationData != null)
        {
            // Handles both launch argument types; any other activation kind, such as file or
            // protocol, returns the fallback string instead.
            if (activationData is ILaunchActivatedEventArgs launchActivatedEventArgs)
            {
                return launchActivatedEventArgs.Arguments;
            }

            if (activationData is LaunchActivatedEventArgs windowsLaunchActivatedEventArgs)
            {
                return windowsLaunchActivatedEventArgs.Arguments;
            }

            return fallbackLaunchArguments;
        }

        // When AppLifecycle has no data, the caller's string wins over the process command line.
        if (!string.IsNullOrWhiteSpace(fallbackLaunchArguments))
        {
            return fallbackLaunchArguments;
        }

        // Command-line tokens are rejoined with spaces so HasLaunchArgument can split them again.
        if (Program.InitialLaunchArguments.Length > 0)
        {
            return string.Join(' ', Program.InitialLaunchArguments);
        }

        return null;
    }

    private static async Task UpdateTaskbarJumpListAsync(ResourceLoader? resourceLoader)
    {
        if (!JumpList.IsSupported())
        {
            return;
        }

        try
        {
            JumpList jumpList = await JumpList.LoadCurrentAsync();

            // Clears existing entries and the system group so the list holds only the exit item
            // each time setup runs.
            jumpList.Items.Clear();
            jumpList.SystemGroupKind = JumpListSystemGroupKind.None;

            JumpListItem exitItem = JumpListItem.CreateWithArguments(
                TaskbarExitArgument,
                GetString(resourceLoader, "TaskbarJumpList_ExitApp"));

            jumpList.Items.Add(exitItem);

            await jumpList.SaveAsync();
        }
        catch (Exception ex)
        {
            AppDiagnostics.LogWarning("App.UpdateTaskbarJumpListAsync", "Failed to update the taskbar jump list.", ex);
        }
    }

    private static AppActivationArguments? GetActivationArgumentsOrDefault()
    {
        try
        {
            // Registered arguments are preferred; AppInstance is queried only when none were
            // registered.
            return s_initialActivationArguments ?? AppInstance.GetCurrent().GetActivatedEventArgs();
        }
        catch (Exception ex)
        {
            AppDiagnostics.LogWarning("App.GetActivationArgumentsOrDefault", "Failed to retrieve activation arguments from AppLifecycle.", ex);
            // May still return null, which the argument helpers treat as no arguments.
            return s_initialActivationArguments;
        }
    }

    private static ResourceLoader? TryCreateResourceLoader()
    {
        try
        {
            // A null loader is passed to GetString, which then handles missing resources.
            return new ResourceLoader();
        }
        catch (Exception ex)
        {
            AppDiagnostics.LogWarning("App.TryCreateResourceLoader", "Failed to create a ResourceLoader instance.", ex);
            return null;
        }
    }

    private static string GetString(ResourceLoader? resourceLoader, string key)
    {
        // Resolution failures are reported through the callback, which logs the offending key
        // name.
        return ResourceHelper.GetString(
            resourceLoader,
            key,
            ex => AppDiagnostics.LogWarning("App.GetString", $"Failed to resolve resource key \"{key}\".", ex));
    }
}
