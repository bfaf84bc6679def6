/*
 * A debug page with a switch for showing internal displays and a language override picker. The
 * constructor fills both controls from saved settings, and the switch writes straight back to
 * DebugDisplayOptionsService. Applying a language saves it only when it differs from the last
 * saved tag, then shows a localized dialog, or an error dialog if saving throws. All dialog text
 * comes from resource keys via the shared ResourceLoader.
 */
using System;
using System.Threading.Tasks;
using VelneRo.Core.Diagnostics;
using VelneRo.Services;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.Windows.ApplicationModel.Resources;

namespace VelneRo.Views;

public sealed partial class DebugPage : Page
{
    private readonly ResourceLoader _resourceLoader = new();
    /// <summary>
    /// Set during an apply, so a second click while the dialog is awaited returns early; the
    /// finally block always clears it.
    /// </summary>
    private bool _isApplyingLanguage;
    /// <summary>
    /// Tag last loaded or saved, compared ordinally with the selection so re-applying the same
    /// language does nothing.
    /// </summary>
    private string _savedLanguageTag = string.Empty;

    public DebugPage()
    {
        InitializeComponent();
        // Must follow InitializeComponent because it sets LanguageComboBox.
        LoadSavedLanguageSelection();
        ShowInternalDisplaysToggleSwitch.IsOn = DebugDisplayOptionsService.ShowInternalDisplays;
    }

    private void OnShowInternalDisplaysToggled(object sender, RoutedEventArgs e)
    {
        DebugDisplayOptionsService.ShowInternalDisplays = ShowInternalDisplaysToggleSwitch.IsOn;
    }

    private async void OnApplyLanguageClick(object sender, RoutedEventArgs e)
    {
        if (_isApplyingLanguage)
        {
            return;
        }

        var selectedLanguageTag = GetSelectedLanguageTag();
        if (string.Equals(_savedLanguageTag, selectedLanguageTag, StringComparison.Ordinal))
        {
            return;
        }

        _isApplyingLanguage = true;

        try
        {
            LanguageApplyButton.IsEnabled = false;
            LanguageOverrideService.SaveOverride(selectedLanguageTag);
            // Updated only after SaveOverride returns, so after a failed save the same choice can
            // be applied again.
            _savedLanguageTag = selectedLanguageTag;

            await ShowMessageDialogAsync(
                "DebugWindowView_LanguageRestartDialog_Title",
                "DebugWindowView_LanguageRestartDialog_Content");
        }
        catch (Exception ex)
        {
            AppDiagnostics.LogWarning(
                "DebugPage.OnApplyLanguageClick",
                $"Failed to save the selected language. language=\"{selectedLanguageTag}\"",
                ex);

            await ShowMessageDialogAsync(
                "DebugWindowView_LanguageSaveErrorDialog_Title",
                "DebugWindowView_LanguageSaveErrorDialog_Content");
        }
        finally
        {
            LanguageApplyButton.IsEnabled = true;
            _isApplyingLanguage = false;
        }
    }

    private void LoadSavedLanguageSelection()
    {
        _savedLanguageTag = LanguageOverrideService.GetSavedOverride();
        LanguageComboBox.SelectedValue = _savedLanguageTag;

        // When no item has the saved tag as its value, nothing is selected and the first entry is
        // shown instead.
        if (LanguageComboBox.SelectedIndex < 0)
        {
            LanguageComboBox.SelectedIndex = 0;
        }
    }

    private string GetSelectedLanguageTag()
    {
        // A null or non-string SelectedValue is passed to NormalizeLanguageTag as null.
        return LanguageOverrideService.NormalizeLanguageTag(LanguageComboBox.SelectedValue as string);
    }

    private async Task ShowMessageDialogAsync(string titleKey, string contentKey)
    {
        var dialog = new ContentDialog
        {
            XamlRoot = XamlRoot,
            Title = GetString(titleKey),
            CloseButtonText = GetString("Common_Label_CloseValue"),
            DefaultButton = ContentDialogButton.Close,
            Content = new TextBlock
            {
                Text = GetString(contentKey),
                TextWrapping = TextWrapping.Wrap
            }
        };

        // Needs the XamlRoot set above; the result is ignored because the only button is Close.
        await dialog.ShowAsync();
    }

    private string GetString(string resourceKey)
    {
        return ResourceHelper.GetString(_resourceLoader, resourceKey, null);
    }
}
