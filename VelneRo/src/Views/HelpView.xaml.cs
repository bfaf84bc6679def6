/*
 * Backs the help page: it shows the running app version, a dialog that lists the licenses of
 * runtime libraries, and a manual update check. Each button handler blocks re-entry with a flag,
 * calls a service and sends the outcome to a ContentDialog or to a short toast. The toast controls
 * are shared. A version counter lets a newer toast, or the update-related dialogs, cancel the
 * auto-hide of an older toast. All visible text comes from resources through GetString.
 */
using VelneRo.Core.Diagnostics;
using VelneRo.Services;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.Windows.ApplicationModel.Resources;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Reflection;
using System.Threading.Tasks;
using Windows.UI.Text;

namespace VelneRo.Views;

public sealed partial class HelpView : Page
{
    private readonly RuntimeLicenseService _runtimeLicenseService = new();
    private readonly UpdateCheckService _updateCheckService = new();
    private readonly ResourceLoader _resourceLoader = new();
    private bool _isDialogOpening;
    private bool _isUpdateCheckInProgress;
    /// <summary>
    /// Raised by each toast shown and by HideToast. A pending toast hides itself only if this still
    /// equals the value it recorded when it was shown.
    /// </summary>
    private int _toastVersion;

    public HelpView()
    {
        InitializeComponent();
        // The version text is computed once, when the page is constructed, and is not refreshed
        // later.
        VersionTextBlock.Text = GetCurrentVersionText();
    }

    /// <summary>
    /// The flag stays set across both awaits, through loading and while the dialog is open. A
    /// second click during that time returns at once instead of trying to open another
    /// ContentDialog.
    /// </summary>
    private async void OnOpenLicensesClick(object sender, RoutedEventArgs e)
    {
        if (_isDialogOpening)
        {
            return;
        }

        _isDialogOpening = true;

        try
        {
            var licenses = await _runtimeLicenseService.GetRuntimeLicensesAsync();
            await ShowLicensesDialogAsync(licenses);
        }
        catch
        {
            // Reached when either loading the licenses or showing their dialog throws. The user
            // then gets a dialog with a load-error message instead of the list.
            await ShowErrorDialogAsync();
        }
        finally
        {
            // Cleared only after the dialog has closed, so the next click can open the licenses
            // again.
            _isDialogOpening = false;
        }
    }

    private async void OnCheckForUpdatesClick(object sender, RoutedEventArgs e)
    {
        if (_isUpdateCheckInProgress)
        {
            return;
        }

        _isUpdateCheckInProgress = true;
        // The disabled button gives visible feedback, and the flag also covers clicks that arrive
        // before the button state takes effect.
        CheckForUpdatesButton.IsEnabled = false;

        try
        {
            var result = await _updateCheckService.CheckForUpdatesAsync();
            switch (result.Status)
            {
                case UpdateCheckStatus.Available:
                    await ShowUpdateAvailableDialogAsync();
                    break;
                case UpdateCheckStatus.NotAvailable:
                    // Not awaited: the handler finishes and re-enables the button right away, and
                    // the toast hides itself 2.5 seconds later on its own.
                    ShowToastAsync(GetString("HelpView_UpdateCheck_NoUpdateToast"));
                    break;
                case UpdateCheckStatus.Failed:
                    ShowToastAsync(GetString("HelpView_UpdateCheck_FailedToast"));
                    break;
            }
        }
        catch (Exception ex)
        {
            // Failures from the service or the dialogs are only logged; the user sees no message
            // here.
            AppDiagnostics.LogError("HelpView.OnCheckForUpdatesClick", "Failed to check for updates or show the update dialog.", ex);
        }
        finally
        {
            _isUpdateCheckInProgress = false;
            CheckForUpdatesButton.IsEnabled = true;
        }
    }

    private async Task ShowLicensesDialogAsync(IReadOnlyList<RuntimeLibraryLicense> licenses)
    {
        var dialog = new ContentDialog
        {
            XamlRoot = this.XamlRoot,
            Title = GetString("HelpView_LicenseDialog_Title"),
            CloseButtonText = GetString("HelpView_LicenseDialog_CloseButton"),
            DefaultButton = ContentDialogButton.Close,
            Content = BuildLicenseContent(licenses)
        };

        await dialog.ShowAsync();
    }

    private async Task ShowUpdateAvailableDialogAsync()
    {
        // Hides any toast first and bumps the counter, so an older toast's timer cannot act while
        // this dialog is up.
        HideToast();

        var dialog = new ContentDialog
        {
            XamlRoot = this.XamlRoot,
            Title = GetString("UpdateCheck_UpdateAvailableDialog_Title"),
            PrimaryButtonText = GetString("UpdateCheck_UpdateAvailableDialog_PrimaryButton"),
            CloseButtonText = GetString("UpdateCheck_UpdateAvailableDialog_CloseButton"),
            DefaultButton = ContentDialogButton.Primary,
            Content = new TextBlock
            {
                Text = GetString("UpdateCheck_UpdateAvailableDialog_Message"),
                TextWrapping = TextWrapping.Wrap
            }
        };

        var dialogResult = await dialog.ShowAsync();
        // Because of short-circuiting, TryOpen runs only when the user picked the primary button.
        // A false return leads to the download error dialog.
        if (dialogResult == ContentDialogResult.Primary && !DownloadsPageLauncher.TryOpen())
        {
            // This runs after the first dialog has closed, so only one dialog is open at a time.
            await ShowDownloadsErrorDialogAsync();
        }
    }

    private async Task ShowDownloadsErrorDialogAsync()
    {
        HideToast();

        var dialog = new ContentDialog
        {
            XamlRoot = this.XamlRoot,
            Title = GetString("HelpView_DownloadDialog_Title"),
            CloseButtonText = GetString("HelpView_DownloadDialog_CloseButton"),
            DefaultButton = ContentDialogButton.Close,
            Content = new TextBlock
            {
                Text = GetString("HelpView_DownloadDialog_Message"),
                TextWrapping = TextWrapping.Wrap
            }
        };

        await dialog.ShowAsync();
    }

    private async Task ShowErrorDialogAsync()
    {
        var dialog = new ContentDialog
        {
            XamlRoot = this.XamlRoot,
            Title = GetString("HelpView_LicenseDialog_Title"),
            CloseButtonText = GetString("HelpView_LicenseDialog_CloseButton"),
            DefaultButton = ContentDialogButton.Close,
            Content = new TextBlock
            {
                Text = GetString("HelpView_LicenseDialog_LoadError"),
                TextWrapping = TextWrapping.Wrap
            }
        };

        await dialog.ShowAsync();
    }

    private async Task ShowToastAsync(string message)
    {
        // Records this toast's number. Example: toast A takes 1, and one second later toast B
        // takes 2. When A wakes at 2.5 seconds it sees 2 and leaves B visible. B then hides itself
        // at 3.5 seconds.
        var version = ++_toastVersion;
        UpdateCheckToastText.Text = message;
        UpdateCheckToastContainer.Visibility = Visibility.Visible;

        await Task.Delay(TimeSpan.FromSeconds(2.5));

        if (version != _toastVersion)
        {
            return;
        }

        UpdateCheckToastContainer.Visibility = Visibility.Collapsed;
        UpdateCheckToastText.Text = string.Empty;
    }

    private void HideToast()
    {
        // Bumping the counter makes any toast that is still waiting return without touching the
        // controls.
        _toastVersion++;
        UpdateCheckToastContainer.Visibility = Visibility.Collapsed;
        UpdateCheckToastText.Text = string.Empty;
    }

    private UIElement BuildLicenseContent(IReadOnlyList<RuntimeLibraryLicense> licenses)
    {
        // An empty list shows a single message instead of an empty scroll area.
        if (licenses.Count == 0)
        {
            return new TextBlock
            {
                Text = GetString("HelpView_LicenseDialog_Empty"),
                TextWrapping = TextWrapping.Wrap
            };
        }

        var stack = new StackPanel
        {
            Spacing = 12
        };

        foreach (var license in licenses)
        {
            stack.Children.Add(CreateLicenseItemElement(license));
        }

        // The minimum sizes widen the dialog's content. Horizontal scrolling is disabled so long
        // URLs wrap, and content taller than 540 scrolls vertically.
        return new ScrollViewer
        {
            Content = stack,
            MinWidth = 720,
            MinHeight = 420,
            MaxHeight = 540,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled
        };
    }

    private UIElement CreateLicenseItemElement(RuntimeLibraryLicense license)
    {
        var stack = new StackPanel
        {
            Spacing = 4
        };

        stack.Children.Add(new TextBlock
        {
            Text = $"{license.Name} {license.Version}",
            FontWeight = Microsoft.UI.Text.FontWeights.SemiBold,
            TextWrapping = TextWrapping.Wrap
        });

        // The resource string is used as a composite format, with the license text as argument 0.
        stack.Children.Add(new TextBlock
        {
            Text = string.Format(GetString("HelpView_LicenseItem_License"), license.License),
            TextWrapping = TextWrapping.Wrap
        });

        // The URL line is left out when the value is null, empty or whitespace; the project URL
        // below follows the same rule.
        if (!string.IsNullOrWhiteSpace(license.LicenseUrl))
        {
            stack.Children.Add(new TextBlock
            {
                Text = string.Format(GetString("HelpView_LicenseItem_LicenseUrl"), license.LicenseUrl),
                TextWrapping = TextWrapping.Wrap
            });
        }

        if (!string.IsNullOrWhiteSpace(license.ProjectUrl))
        {
            stack.Children.Add(new TextBlock
            {
                Text = string.Format(GetString("HelpView_LicenseItem_ProjectUrl"), license.ProjectUrl),
                TextWrapping = TextWrapping.Wrap
            });
        }

        // The Border only adds 12 pixels of bottom padding; its brush is transparent, so no line
        // is drawn.
        return new Border
        {
            Padding = new Thickness(0, 0, 0, 12),
            BorderBrush = new Microsoft.UI.Xaml.Media.SolidColorBrush(Microsoft.UI.Colors.Transparent),
            Child = stack
        };
    }

    private string GetString(string key)
    {
        return ResourceHelper.GetString(_resourceLoader, key, null);
    }

    private string GetCurrentVersionText()
    {
        try
        {
            // Prefers the informational version attribute and falls back to the file's product
            // version.
            var assembly = Assembly.GetExecutingAssembly();
            var informationalVersion = assembly
                .GetCustomAttribute<AssemblyInformationalVersionAttribute>()
                ?.InformationalVersion;

            if (!string.IsNullOrWhiteSpace(informationalVersion))
            {
                return FormatVersionForDisplay(informationalVersion);
            }

            var productVersion = FileVersionInfo
                .GetVersionInfo(assembly.Location)
                .ProductVersion;

            if (!string.IsNullOrWhiteSpace(productVersion))
            {
                return FormatVersionForDisplay(productVersion);
            }
        }
        catch
        {
        }

        // Reached when both values are blank or when reading them threw, since the empty catch
        // swallows the exception.
        return GetString("General_CurrentVersion_Unknown");
    }

    private static string FormatVersionForDisplay(string version)
    {
        // The check ignores case: "1.2.3" becomes "v1.2.3", while "V1.2" is returned unchanged.
        if (!version.StartsWith("v", StringComparison.OrdinalIgnoreCase))
        {
            return "v" + version;
        }

        return version;
    }
}
