/*
 * Hosts the navigation and page area, and turns a close of the window into a hide request unless
 * an exit was asked for. RequestCloseForExit sets _isCloseForExitRequested before calling Close,
 * and OnAppWindowClosing reads it; without that order the close would be cancelled. Choosing a
 * navigation item builds a fresh page, and the home page's settings request opens at most one
 * setup wizard, tracked in _setupWizardWindow until RestoreAfterModalChild clears it. Theme
 * changes of the root content are passed on as EffectiveThemeChanged.
 */
using System;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using VelneRo.Views;
using WinRT.Interop;

namespace VelneRo.Presentation.Pages;

/// <summary>
/// The main window. Closing it only asks the app to hide it to the tray; the app closes it for
/// real through RequestCloseForExit.
/// </summary>
public sealed partial class MainWindow : Window
{
    /// <summary>
    /// Set only by RequestCloseForExit and never cleared; once set, closing goes through and the
    /// window is not shown again.
    /// </summary>
    private bool _isCloseForExitRequested;
    private SetupWizardWindow? _setupWizardWindow;

    public MainWindow()
    {
        InitializeComponent();
        WindowHandle = WindowNative.GetWindowHandle(this);
        AppWindow.Closing += OnAppWindowClosing;
        if (Content is FrameworkElement root)
        {
            root.ActualThemeChanged += OnRootActualThemeChanged;
        }

        NavigationRoot.SelectedItem = HomeItem;
    }

    public event EventHandler? HideRequested;

    public event EventHandler<ElementTheme>? EffectiveThemeChanged;

    public nint WindowHandle { get; }

    /// <summary>
    /// Falls back to Default when Content is not a FrameworkElement.
    /// </summary>
    public ElementTheme EffectiveTheme => (Content as FrameworkElement)?.ActualTheme ?? ElementTheme.Default;

    public void ShowFromTray()
    {
        if (AppWindow.Presenter is OverlappedPresenter { State: OverlappedPresenterState.Minimized } presenter)
        {
            presenter.Restore();
        }

        AppWindow.Show();
        Activate();
    }

    public void HideToTray()
    {
        AppWindow.Hide();
    }

    /// <summary>
    /// Brings the window back to the front once the modal setup wizard has closed.
    /// </summary>
    public void RestoreAfterModalChild()
    {
        _setupWizardWindow = null;
        // After an exit request the window is closing, so it is not brought back.
        if (_isCloseForExitRequested)
        {
            return;
        }

        AppWindow.Show();
        Activate();
    }

    public void RequestCloseForExit()
    {
        _isCloseForExitRequested = true;
        // The wizard is closed first, then this window, whose close the flag set above lets
        // through.
        _setupWizardWindow?.Close();
        Close();
    }

    private void OnAppWindowClosing(AppWindow sender, AppWindowClosingEventArgs args)
    {
        if (_isCloseForExitRequested)
        {
            return;
        }

        // Cancelling keeps the window alive; whoever handles HideRequested decides whether to hide
        // it.
        args.Cancel = true;
        HideRequested?.Invoke(this, EventArgs.Empty);
    }

    private void OnRootActualThemeChanged(FrameworkElement sender, object args)
    {
        EffectiveThemeChanged?.Invoke(this, sender.ActualTheme);
    }

    private void OnNavigationSelectionChanged(NavigationView sender, NavigationViewSelectionChangedEventArgs args)
    {
        if (args.SelectedItem is not NavigationViewItem { Tag: string tag })
        {
            return;
        }

        // Each selection creates a new page, so a page's state is lost when navigating away; an
        // unknown tag falls back to the home page.
        PageHost.Content = tag switch
        {
            "GeneralSettings" => new GeneralSettingsView(),
            "Help" => new HelpView(),
            "DeviceRecordEditor" => new DeviceRecordEditorControl(),
            "Debug" => new DebugPage(),
            _ => CreateHomeView(),
        };
    }

    private HomeView CreateHomeView()
    {
        var homeView = new HomeView();
        homeView.SettingsRequested += OnSettingsRequested;
        return homeView;
    }

    private void OnSettingsRequested(object? sender, SettingsRequestedEventArgs e)
    {
        // A request without a serial number opens no wizard.
        if (string.IsNullOrWhiteSpace(e.SerialNumber))
        {
            return;
        }

        // One wizard at a time; a second request brings the open one forward.
        if (_setupWizardWindow != null)
        {
            _setupWizardWindow.Activate();
            return;
        }

        _setupWizardWindow = new SetupWizardWindow();
        _setupWizardWindow.Configure(e.SerialNumber);
        _setupWizardWindow.Activate();
    }
}
