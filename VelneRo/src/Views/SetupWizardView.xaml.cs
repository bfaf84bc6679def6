/*
 * Runs a four-page wizard that captures three accelerometer samples from the device chosen by
 * serial number, computes a rotation matrix from them and saves it back to that device. Each of
 * the first three pages raises CaptureRequested, which leads to CaptureStepAsync; once the third
 * sample is stored, TryBuildRotationMatrix runs the calibration. Next is enabled only when the
 * current page's capture is done, and Complete, shown on the last page, only once a matrix exists.
 * While the page is loaded, a one-second timer polls the connection, and any detected disconnect
 * shows a dialog and then closes the wizard unsaved. The flags for busy, open dialogs and close
 * requested keep these paths from overlapping, and Reset clears them.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using VelneRo.Controls;
using VelneRo.Core.Diagnostics;
using VelneRo.Core.Usb;
using VelneRo.Services;
using Microsoft.UI;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Shapes;
using Microsoft.Windows.ApplicationModel.Resources;
using CommunityToolkit.WinUI.Controls;

namespace VelneRo.Views;

/// <summary>
/// Tells the host whether the wizard ended with a saved matrix: true only after a successful save
/// in OnCompleteClick, false on abort or disconnect.
/// </summary>
public sealed class SetupWizardClosedEventArgs : EventArgs
{
    public SetupWizardClosedEventArgs(bool saved)
    {
        Saved = saved;
    }

    public bool Saved { get; }
}

public sealed partial class SetupWizardView : Page
{
    private readonly CoreDeviceService _coreDeviceService = new();
    private readonly ResourceLoader _resourceLoader = new();
    /// <summary>
    /// Entry i belongs to the capture page with index i; the last page has no entry, and
    /// CanMoveNext reads this array to enable Next.
    /// </summary>
    private readonly bool[] _stepCompleted = new bool[3];
    /// <summary>
    /// All three entries must be non-null before the calibration can run; a recapture overwrites
    /// the stored sample.
    /// </summary>
    private readonly AccelerometerSample?[] _capturedSamples = new AccelerometerSample?[3];

    private readonly StepInstructionControl _step1View;
    private readonly StepInstructionControl _step2View;
    private readonly StepInstructionControl _step3View;
    private readonly Step4View _step4View;
    /// <summary>
    /// The array order is the page order, and _currentStep indexes it; the last index, 3, is the
    /// only page with the Complete button.
    /// </summary>
    private readonly UserControl[] _steps;
    private readonly DispatcherTimer _deviceConnectionTimer = new();

    /// <summary>
    /// Non-null only after a successful calibration; Complete is enabled and allowed only while
    /// this has a value.
    /// </summary>
    private RotationMatrix3x3? _rotationMatrix;
    private string? _serialNumber;
    private int _currentStep;
    /// <summary>
    /// True during a sensor read or a save; it disables both buttons and makes new captures and
    /// timer ticks return early.
    /// </summary>
    private bool _isBusy;
    private bool _isAbortDialogOpen;
    private bool _isDisconnectDialogOpen;
    /// <summary>
    /// Latches on the first RequestClose so CloseRequested is raised at most once, until Reset
    /// clears it.
    /// </summary>
    private bool _closeRequested;

    public SetupWizardView()
    {
        InitializeComponent();

        // The three capture pages share one control type and differ only in their resource keys
        // and the two trailing numeric arguments.
        _step1View = new StepInstructionControl(
            "SetupWizard_Step1_Title_Value",
            "SetupWizard_Step1_Item1_Value",
            "SetupWizard_Step1_Item2_Value",
            "SetupWizard_Label_IdentityLandscape_Value",
            "SetupWizard_Step1_RotationTitleValue",
            "SetupWizard_Step1_TiltTitleValue",
            0,
            0);
        _step2View = new StepInstructionControl(
            "SetupWizard_Step2_Title_Value",
            "SetupWizard_Step2_Item1_Value",
            "SetupWizard_Step2_Item2_Value",
            "SetupWizard_Label_IdentifyPortrait_Value",
            "SetupWizard_Step2_RotationTitleValue",
            "SetupWizard_Step2_TiltTitleValue",
            90,
            0);
        _step3View = new StepInstructionControl(
            "SetupWizard_Step3_Title_Value",
            "SetupWizard_Step3_Item1_Value",
            "SetupWizard_Step3_Item2_Value",
            "SetupWizard_Label_IdentifyTiltDirection_Value",
            "SetupWizard_Step3_RotationTitleValue",
            "SetupWizard_Step3_TiltTitleValue",
            0,
            15);
        _step4View = new Step4View();
        _steps = [_step1View, _step2View, _step3View, _step4View];

        _step1View.CaptureRequested += OnStep1CaptureRequested;
        _step2View.CaptureRequested += OnStep2CaptureRequested;
        _step3View.CaptureRequested += OnStep3CaptureRequested;
        Loaded += OnLoaded;
        Unloaded += OnUnloaded;
        // The timer is started in OnLoaded rather than here, so polling happens only while the
        // page is loaded.
        _deviceConnectionTimer.Interval = TimeSpan.FromSeconds(1);
        _deviceConnectionTimer.Tick += OnDeviceConnectionTimerTick;

        // Resetting here puts the page on the first step with both buttons in a consistent state
        // even before Configure is called.
        Reset();
    }

    public event EventHandler<SetupWizardClosedEventArgs> CloseRequested;

    /// <summary>
    /// Storing a new serial number also discards all progress; until a serial is set, captures show
    /// a no-device message and timer ticks do nothing.
    /// </summary>
    public void Configure(string serialNumber)
    {
        _serialNumber = serialNumber;
        Reset();
    }

    /// <summary>
    /// Ignored while busy, while either dialog is open or after closing has begun; the primary
    /// button closes unsaved, and the close button keeps all progress.
    /// </summary>
    public async Task RequestAbortAsync()
    {
        if (_isBusy || _isAbortDialogOpen || _isDisconnectDialogOpen || _closeRequested)
        {
            return;
        }

        var dialog = new ContentDialog
        {
            XamlRoot = XamlRoot,
            Title = GetString("SetupWizard_Abortion_Title"),
            PrimaryButtonText = GetString("Common_Label_StopSetup"),
            CloseButtonText = GetString("SetupWizard_Label_BackToWizard"),
            DefaultButton = ContentDialogButton.Close,
            Content = new TextBlock
            {
                Text = GetString("SetupWizard_Abortion_Description"),
                TextWrapping = TextWrapping.Wrap,
            },
        };

        try
        {
            // Set before awaiting so that timer ticks, which check this flag, cannot open the
            // disconnect dialog over this one.
            _isAbortDialogOpen = true;
            var result = await dialog.ShowAsync();
            if (result == ContentDialogResult.Primary)
            {
                RequestClose(false);
            }
        }
        finally
        {
            // Cleared in finally so that a failing ShowAsync cannot leave timer ticks and later
            // abort requests blocked.
            _isAbortDialogOpen = false;
        }
    }

    /// <summary>
    /// Does not clear _serialNumber or restart the timer; after RequestClose has stopped it,
    /// polling resumes only on the next Loaded event.
    /// </summary>
    public void Reset()
    {
        _currentStep = 0;
        _rotationMatrix = null;
        _isBusy = false;
        _isAbortDialogOpen = false;
        _isDisconnectDialogOpen = false;
        _closeRequested = false;

        for (int i = 0; i < _stepCompleted.Length; i++)
        {
            _stepCompleted[i] = false;
            _capturedSamples[i] = null;
        }

        _step1View.SetCompleted(false);
        _step2View.SetCompleted(false);
        _step3View.SetCompleted(false);
        ClearInlineMessage();
        UpdateStep();
    }

    private async void OnStep1CaptureRequested(object sender, EventArgs e)
    {
        await CaptureStepAsync(0);
    }

    private async void OnStep2CaptureRequested(object sender, EventArgs e)
    {
        await CaptureStepAsync(1);
    }

    private async void OnStep3CaptureRequested(object sender, EventArgs e)
    {
        await CaptureStepAsync(2);
    }

    /// <summary>
    /// Checks the connection, reads one sample with a 10-second timeout, and on failure tells a
    /// disconnect (wizard closes) from a read error (inline message, retry allowed). Requests that
    /// arrive while busy are dropped.
    /// </summary>
    private async Task CaptureStepAsync(int stepIndex)
    {
        if (_isBusy || stepIndex < 0 || stepIndex > 2)
        {
            return;
        }

        if (string.IsNullOrWhiteSpace(_serialNumber))
        {
            ShowInlineMessage(GetString("Settings_DeviceInstalledOrientation_NoDeviceSelected"), true);
            return;
        }

        // Checking first means an unplugged device closes the wizard instead of leading to a
        // sensor read.
        if (!await IsDeviceConnectedAsync(_serialNumber))
        {
            await ShowDisconnectedDialogAndCloseAsync();
            return;
        }

        // Buttons are disabled before the await so Next or Complete cannot be pressed during the
        // read.
        _isBusy = true;
        UpdateNavigationState();

        AccelerometerSample? sample;
        try
        {
            // A thrown exception and a null result both lead to the same failure handling below.
            sample = await _coreDeviceService.GetAccelerometerSampleAsync(_serialNumber, TimeSpan.FromSeconds(10));
        }
        catch (Exception ex)
        {
            AppDiagnostics.LogError(
                "SetupWizardView.CaptureStepAsync",
                $"Failed to read an accelerometer sample. step={stepIndex + 1}, serial={_serialNumber}",
                ex);
            sample = null;
        }
        finally
        {
            // Cleared in finally so that a failed read cannot leave the wizard stuck in the busy
            // state.
            _isBusy = false;
        }

        if (sample is null)
        {
            // The connection is checked again because a read can fail when the device was
            // unplugged during it.
            if (!string.IsNullOrWhiteSpace(_serialNumber) && !await IsDeviceConnectedAsync(_serialNumber))
            {
                await ShowDisconnectedDialogAndCloseAsync();
                return;
            }

            ShowInlineMessage(GetString("SetupWizardView_Message_SensorReadFailed"), true);
            UpdateNavigationState();
            return;
        }

        _capturedSamples[stepIndex] = sample;
        _stepCompleted[stepIndex] = true;
        ClearInlineMessage();

        if (stepIndex == 0)
        {
            _step1View.SetCompleted(true);
        }
        else if (stepIndex == 1)
        {
            _step2View.SetCompleted(true);
        }
        else
        {
            _step3View.SetCompleted(true);
            // Only the third capture can complete the set of samples; the generic message covers a
            // failure that carries no message.
            if (!TryBuildRotationMatrix(out string errorMessage))
            {
                ShowInlineMessage(errorMessage ?? GetString("SetupWizardView_Message_CalculationFailed"), true);
            }
        }

        UpdateNavigationState();
    }

    /// <summary>
    /// Passes the samples to OrientationCalibrator in page order (install reference, portrait,
    /// direction). On OrientationCalibrationException it clears the matrix and undoes step 3 so the
    /// user must recapture.
    /// </summary>
    private bool TryBuildRotationMatrix(out string errorMessage)
    {
        // Each pattern null-checks a slot and binds its value; returning false with a null message
        // means there is nothing to report yet.
        if (_capturedSamples[0] is not { } installReference
            || _capturedSamples[1] is not { } facingPortrait
            || _capturedSamples[2] is not { } directionReference)
        {
            _rotationMatrix = null;
            errorMessage = null;
            return false;
        }

        try
        {
            var result = OrientationCalibrator.ComputeRotationMatrix(installReference, facingPortrait, directionReference);
            _rotationMatrix = result.Matrix;
            errorMessage = null;
            return true;
        }
        catch (OrientationCalibrationException ex)
        {
            AppDiagnostics.LogWarning("SetupWizardView.TryBuildRotationMatrix", "Rotation calibration failed. serial=" + _serialNumber, ex);
            _rotationMatrix = null;
            // Unmarking step 3 makes CanMoveNext false, so the last page cannot be reached without
            // a matrix.
            _stepCompleted[2] = false;
            _step3View.SetCompleted(false);
            errorMessage = ex.Message;
            return false;
        }
    }

    /// <summary>
    /// Moves forward only from a capture page whose sample is stored, and clears any message left
    /// over from the previous page.
    /// </summary>
    private void OnNextClick(object sender, RoutedEventArgs e)
    {
        if (_currentStep >= _steps.Length - 1 || !CanMoveNext())
        {
            return;
        }

        _currentStep++;
        ClearInlineMessage();
        UpdateStep();
    }

    private async void OnCompleteClick(object sender, RoutedEventArgs e)
    {
        // Repeats the conditions behind CompleteButton.IsEnabled, because state can change between
        // enabling the button and the click.
        if (_isBusy || _currentStep != _steps.Length - 1 || _rotationMatrix is null || string.IsNullOrWhiteSpace(_serialNumber))
        {
            return;
        }

        if (!await IsDeviceConnectedAsync(_serialNumber))
        {
            await ShowDisconnectedDialogAndCloseAsync();
            return;
        }

        _isBusy = true;
        UpdateNavigationState();

        bool saved;
        try
        {
            saved = await _coreDeviceService.UpdateRotationMatrixAsync(_serialNumber, _rotationMatrix.Value);
        }
        catch (Exception ex)
        {
            AppDiagnostics.LogError("SetupWizardView.OnCompleteClick", "Failed to save the rotation matrix. serial=" + _serialNumber, ex);
            saved = false;
        }
        finally
        {
            _isBusy = false;
        }

        // Same split as for a capture: a lost device closes the wizard, and any other failure
        // shows an error and re-enables Complete for a retry.
        if (!saved)
        {
            if (!string.IsNullOrWhiteSpace(_serialNumber) && !await IsDeviceConnectedAsync(_serialNumber))
            {
                await ShowDisconnectedDialogAndCloseAsync();
                return;
            }

            ShowInlineMessage(GetString("SetupWizardView_Message_SaveFailed"), true);
            UpdateNavigationState();
            return;
        }

        ClearInlineMessage();
        // The only path that closes with saved set to true.
        RequestClose(true);
    }

    /// <summary>
    /// Swaps the hosted page, shows Next on pages 1 to 3 and Complete only on page 4, then
    /// refreshes button states and indicators.
    /// </summary>
    private void UpdateStep()
    {
        StepPresenter.Content = _steps[_currentStep];
        NextButton.Visibility = _currentStep < _steps.Length - 1 ? Visibility.Visible : Visibility.Collapsed;
        CompleteButton.Visibility = _currentStep == _steps.Length - 1 ? Visibility.Visible : Visibility.Collapsed;
        UpdateNavigationState();
        UpdateIndicators();
    }

    /// <summary>
    /// Recomputes both buttons from state; it must run after every change to _isBusy, step
    /// completion or page.
    /// </summary>
    private void UpdateNavigationState()
    {
        NextButton.IsEnabled = !_isBusy && CanMoveNext();
        CompleteButton.IsEnabled = !_isBusy && _currentStep == _steps.Length - 1 && _rotationMatrix is not null;
    }

    /// <summary>
    /// Example: on page 2 (_currentStep 1) this returns _stepCompleted[1]; on page 4 (_currentStep
    /// 3) the range check returns false, so Next stays disabled there.
    /// </summary>
    private bool CanMoveNext()
    {
        if (_currentStep < 0 || _currentStep >= _steps.Length - 1)
        {
            return false;
        }

        return _currentStep switch
        {
            0 => _stepCompleted[0],
            1 => _stepCompleted[1],
            2 => _stepCompleted[2],
            _ => false,
        };
    }

    /// <summary>
    /// Highlights only the dot and number of the current page; the brushes are created anew on each
    /// call.
    /// </summary>
    private void UpdateIndicators()
    {
        var activeBrush = new SolidColorBrush(Colors.CornflowerBlue);
        var inactiveBrush = new SolidColorBrush(Colors.LightGray);
        var activeTextBrush = new SolidColorBrush(Colors.White);
        var inactiveTextBrush = new SolidColorBrush(Colors.DimGray);

        StepDot1.Fill = _currentStep == 0 ? activeBrush : inactiveBrush;
        StepDot2.Fill = _currentStep == 1 ? activeBrush : inactiveBrush;
        StepDot3.Fill = _currentStep == 2 ? activeBrush : inactiveBrush;
        StepDot4.Fill = _currentStep == 3 ? activeBrush : inactiveBrush;

        StepNumber1.Foreground = _currentStep == 0 ? activeTextBrush : inactiveTextBrush;
        StepNumber2.Foreground = _currentStep == 1 ? activeTextBrush : inactiveTextBrush;
        StepNumber3.Foreground = _currentStep == 2 ? activeTextBrush : inactiveTextBrush;
        StepNumber4.Foreground = _currentStep == 3 ? activeTextBrush : inactiveTextBrush;
    }

    /// <summary>
    /// A device counts as connected when its serial number is in the service's list, ignoring case,
    /// so "ab12" matches "AB12".
    /// </summary>
    private async Task<bool> IsDeviceConnectedAsync(string serialNumber)
    {
        var serialNumbers = await _coreDeviceService.GetFendezaSerialNumbersAsync();
        return serialNumbers.Any(serial => string.Equals(serial, serialNumber, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Starts polling only if it is not already running, so a repeated Loaded event does nothing
    /// more.
    /// </summary>
    private void OnLoaded(object sender, RoutedEventArgs e)
    {
        if (!_deviceConnectionTimer.IsEnabled)
        {
            _deviceConnectionTimer.Start();
        }
    }

    /// <summary>
    /// Stops polling once the page is unloaded, so ticks no longer reach a page that is not shown.
    /// </summary>
    private void OnUnloaded(object sender, RoutedEventArgs e)
    {
        if (_deviceConnectionTimer.IsEnabled)
        {
            _deviceConnectionTimer.Stop();
        }
    }

    /// <summary>
    /// When none of the skip conditions hold, a missing device shows the disconnect dialog, which
    /// then closes the wizard.
    /// </summary>
    private async void OnDeviceConnectionTimerTick(object sender, object e)
    {
        // While busy, the capture and save paths run their own connection checks. Skipping the
        // tick avoids a second disconnect dialog racing with them, or opening on the abort dialog.
        if (_isBusy || _isAbortDialogOpen || _isDisconnectDialogOpen || _closeRequested || string.IsNullOrWhiteSpace(_serialNumber))
        {
            return;
        }

        if (!await IsDeviceConnectedAsync(_serialNumber))
        {
            await ShowDisconnectedDialogAndCloseAsync();
        }
    }

    /// <summary>
    /// However the dialog is dismissed, the wizard then closes unsaved; nothing happens if that
    /// dialog is already open, a close is under way or the page is not loaded.
    /// </summary>
    private async Task ShowDisconnectedDialogAndCloseAsync()
    {
        if (_isDisconnectDialogOpen || _closeRequested || !IsLoaded)
        {
            return;
        }

        // Removes any inline error so it is not left under the dialog.
        ClearInlineMessage();
        var dialog = new ContentDialog
        {
            XamlRoot = XamlRoot,
            Title = GetString("SetupWizardView_DisconnectedDialog_Title"),
            CloseButtonText = GetString("Common_Label_CloseValue"),
            DefaultButton = ContentDialogButton.Close,
        };

        try
        {
            // While this is set, timer ticks and repeated calls here return early, so only one
            // disconnect dialog is shown.
            _isDisconnectDialogOpen = true;
            await dialog.ShowAsync();
        }
        finally
        {
            _isDisconnectDialogOpen = false;
        }

        RequestClose(false);
    }

    /// <summary>
    /// The latch makes later calls do nothing; stopping the timer ensures no tick opens a dialog
    /// after the host has been told to close.
    /// </summary>
    private void RequestClose(bool saved)
    {
        if (_closeRequested)
        {
            return;
        }

        _closeRequested = true;

        if (_deviceConnectionTimer.IsEnabled)
        {
            _deviceConnectionTimer.Stop();
        }

        CloseRequested?.Invoke(this, new SetupWizardClosedEventArgs(saved));
    }

    /// <summary>
    /// Errors are shown in red and other messages in gray; every caller here passes true.
    /// </summary>
    private void ShowInlineMessage(string message, bool isError)
    {
        InlineMessageText.Text = message;
        InlineMessageText.Foreground = new SolidColorBrush(isError ? Colors.IndianRed : Colors.DimGray);
        InlineMessageText.Visibility = Visibility.Visible;
    }

    private void ClearInlineMessage()
    {
        InlineMessageText.Text = string.Empty;
        InlineMessageText.Visibility = Visibility.Collapsed;
    }
    /// <summary>
    /// Looks up localized text through ResourceHelper with this page's loader.
    /// </summary>
    private string GetString(string key)
    {
        return ResourceHelper.GetString(_resourceLoader, key);
    }
}
