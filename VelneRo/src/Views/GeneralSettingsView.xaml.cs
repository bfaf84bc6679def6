/*
 * Shows and edits whether the app is registered to start with the system, through a
 * registry-backed registration service. On Loaded, the current state is read into the toggle. Each
 * user toggle writes through the service and, on success, records the value as the last confirmed
 * state and shows a short save toast. On failure, the error is logged, the toggle reverts to that
 * confirmed state and an error bar opens. The toast and the error bar each hide the other.
 */
using System;
using System.Threading.Tasks;
using VelneRo.Core.Diagnostics;
using VelneRo.Services;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.Windows.ApplicationModel.Resources;

namespace VelneRo.Views;

/// <summary>
/// Interaction logic for GeneralSettingsView.xaml.
/// </summary>
public sealed partial class GeneralSettingsView : Page
{
    private const string ViewLogContext = "GeneralSettingsView";

    private readonly IStartupRegistrationService _startupRegistrationService = new RegistryStartupRegistrationService();
    private readonly ResourceLoader _resourceLoader = new ResourceLoader();
    /// <summary>
    /// Set around every programmatic IsOn change so OnStartupToggled returns early instead of
    /// writing that change back to the service.
    /// </summary>
    private bool _isLoadingStartupState;
    /// <summary>
    /// Last state known to match the service, used by RestoreStartupToggle to undo a failed write.
    /// </summary>
    private bool _loadedStartupEnabled;
    private int _saveToastVersion;

    /// <summary>
    /// Initializes the general settings page and attaches lifecycle event handlers.
    /// </summary>
    public GeneralSettingsView()
    {
        InitializeComponent();

        Loaded += OnLoaded;

        // The toggle stays disabled until LoadStartupState reads the real state, so no write can
        // happen before that.
        _isLoadingStartupState = true;
        StartupToggleSwitch.IsEnabled = false;
        StartupToggleSwitch.IsOn = false;
        _isLoadingStartupState = false;
        ErrorInfoBar.IsOpen = false;
    }

    private void OnLoaded(object sender, RoutedEventArgs e)
    {
        LoadStartupState();
    }

    private void OnStartupToggled(object sender, RoutedEventArgs e)
    {
        if (_isLoadingStartupState)
        {
            return;
        }

        try
        {
            _startupRegistrationService.SetEnabled(StartupToggleSwitch.IsOn);
            _loadedStartupEnabled = StartupToggleSwitch.IsOn;
            // Not awaited, so the handler returns while the toast timer runs.
            _ = ShowSaveToastAsync(GetString("GeneralSettingsView_SaveToast_Message"));
        }
        catch (Exception ex)
        {
            AppDiagnostics.LogError(
                $"{ViewLogContext}.OnStartupToggled",
                $"Failed to update startup registration. enabled={StartupToggleSwitch.IsOn}",
                ex);
            RestoreStartupToggle();
            ShowErrorInfoBar(GetString("GeneralSettingsView_StartupSaveError_Message"));
        }
    }

    private void LoadStartupState()
    {
        try
        {
            var isEnabled = _startupRegistrationService.IsEnabled();
            _loadedStartupEnabled = isEnabled;

            _isLoadingStartupState = true;
            StartupToggleSwitch.IsEnabled = true;
            StartupToggleSwitch.IsOn = isEnabled;
            _isLoadingStartupState = false;
            HideErrorInfoBar();
        }
        catch (Exception ex)
        {
            AppDiagnostics.LogError(
                $"{ViewLogContext}.LoadStartupState",
                "Failed to load startup registration state.",
                ex);
            // After a failed read the toggle is left disabled and off, so the user cannot change
            // it unless LoadStartupState runs again and succeeds.
            _loadedStartupEnabled = false;
            _isLoadingStartupState = true;
            StartupToggleSwitch.IsEnabled = false;
            StartupToggleSwitch.IsOn = false;
            _isLoadingStartupState = false;
            ShowErrorInfoBar(GetString("GeneralSettingsView_StartupLoadError_Message"));
        }
    }

    private void RestoreStartupToggle()
    {
        _isLoadingStartupState = true;
        StartupToggleSwitch.IsOn = _loadedStartupEnabled;
        _isLoadingStartupState = false;
    }

    private async Task ShowSaveToastAsync(string message)
    {
        // Each call takes a new version, and after the delay only the latest call hides the toast.
        // For example, saves at 0s and 1s get versions 1 and 2. The first wakes at 2.5s, sees 2
        // and returns, and the second hides the toast at 3.5s.
        var version = ++_saveToastVersion;
        HideErrorInfoBar();
        SaveToastText.Text = message;
        SaveToastContainer.Visibility = Visibility.Visible;
        await Task.Delay(TimeSpan.FromSeconds(2.5));

        if (version != _saveToastVersion)
        {
            return;
        }

        SaveToastContainer.Visibility = Visibility.Collapsed;
        SaveToastText.Text = string.Empty;
    }

    private void ShowErrorInfoBar(string message)
    {
        SaveToastContainer.Visibility = Visibility.Collapsed;
        SaveToastText.Text = string.Empty;
        ErrorInfoBar.Message = message;
        ErrorInfoBar.IsOpen = true;
    }

    private void HideErrorInfoBar()
    {
        ErrorInfoBar.IsOpen = false;
        ErrorInfoBar.Message = string.Empty;
    }

    private string GetString(string key)
    {
        return ResourceHelper.GetString(_resourceLoader, key);
    }
}
