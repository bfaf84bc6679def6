/*
 * Fills a capture step's texts from the resource keys it is given and sets the posture indicator's
 * titles and target angles. It raises CaptureRequested when its button is clicked, and its owner
 * toggles the completed mark through SetCompleted.
 */
using System;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.Windows.ApplicationModel.Resources;
using VelneRo.Services;

namespace VelneRo.Views;

/// <summary>
/// One capture step of the setup wizard: its instructions, the posture the display should take,
/// and the button that captures the sensor reading.
/// </summary>
public sealed partial class StepInstructionControl : UserControl
{
    /// <summary>
    /// One loader for the app's default resources serves every lookup this control makes.
    /// </summary>
    private readonly ResourceLoader _resourceLoader = new();

    public StepInstructionControl(
        string titleKey,
        string item1Key,
        string item2Key,
        string labelKey,
        string rotationTitleKey,
        string tiltTitleKey,
        double rotationAngle,
        double tiltAngle)
    {
        // The texts are set only here, so a step shows the same text for its whole lifetime, and a
        // key with no resource shows as the key itself.
        InitializeComponent();
        TitleText.Text = GetString(titleKey);
        Item1Text.Text = GetString(item1Key);
        Item2Text.Text = GetString(item2Key);
        CaptureButton.Content = GetString(labelKey);
        PostureIndicator.SetTitles(GetString(rotationTitleKey), GetString(tiltTitleKey));
        PostureIndicator.SetAngles(rotationAngle, tiltAngle);
    }

    public event EventHandler? CaptureRequested;

    public void SetCompleted(bool completed)
    {
        CompletedIcon.Visibility = completed ? Visibility.Visible : Visibility.Collapsed;
    }

    private void OnCaptureClick(object sender, RoutedEventArgs e)
    {
        // The control only reports the click; reading the sensor is left to whoever handles the
        // event, and with no handler nothing happens.
        CaptureRequested?.Invoke(this, EventArgs.Empty);
    }

    private string GetString(string key)
    {
        return ResourceHelper.GetString(_resourceLoader, key);
    }
}
