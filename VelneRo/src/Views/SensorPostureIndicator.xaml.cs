/*
 * A user control that shows a rotation angle and a tilt angle as turned graphics, with optional
 * formatted angle text under localized titles. The angles and the display flag live in fields, and
 * SetAngles and SetDisplayAngle store new values and then call RefreshAngles, which rewrites
 * transforms and text together. Theme colors are set once in the constructor and again on every
 * ActualThemeChanged event.
 */
using Microsoft.UI;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.Windows.ApplicationModel.Resources;
using System;
using System.Globalization;
using Windows.UI;
using VelneRo.Services;

namespace VelneRo.Views;

public sealed partial class SensorPostureIndicator : UserControl
{
    private readonly ResourceLoader _resourceLoader = new();
    private double _rotationAngle;
    private double _tiltAngle;
    private bool _displayAngle = true;

    public SensorPostureIndicator()
    {
        InitializeComponent();
        RotationTitleText.Text = GetString("SensorPostureIndicator_RotationTitleValue");
        TiltTitleText.Text = GetString("SensorPostureIndicator_TiltTitleValue");
        ActualThemeChanged += OnActualThemeChanged;
        ApplyTheme();
        // Runs once at start so the control first shows both angles as 0 with text visible, before
        // any SetAngles call.
        RefreshAngles();
    }

    public void SetAngles(double rotationAngle, double tiltAngle)
    {
        _rotationAngle = rotationAngle;
        _tiltAngle = tiltAngle;
        RefreshAngles();
    }

    public void SetDisplayAngle(bool displayAngle)
    {
        _displayAngle = displayAngle;
        RefreshAngles();
    }

    /// <summary>
    /// A null or whitespace title falls back to the localized default rather than blanking the
    /// label.
    /// </summary>
    public void SetTitles(string rotationTitle, string tiltTitle)
    {
        RotationTitleText.Text =
            string.IsNullOrWhiteSpace(rotationTitle)
                ? GetString("SensorPostureIndicator_RotationTitleValue")
                : rotationTitle;
        TiltTitleText.Text =
            string.IsNullOrWhiteSpace(tiltTitle)
                ? GetString("SensorPostureIndicator_TiltTitleValue")
                : tiltTitle;
    }

    private void RefreshAngles()
    {
        // Both rotation transforms get the negated value, so 30 turns the graphic by -30 degrees;
        // tilt is applied unchanged.
        RotationOuterTransform.Angle = -_rotationAngle;
        RotationInnerTransform.Angle = -_rotationAngle;
        TiltTransform.Angle = _tiltAngle;

        if (_displayAngle)
        {
            // Tilt values within 0.0001 of zero are formatted as exactly 0, so -0.00003 shows as
            // 0; rotation gets no such snapping.
            var displayedTiltAngle = Math.Abs(_tiltAngle) < 0.0001 ? 0 : _tiltAngle;
            RotationAngleText.Text = string.Format(
                CultureInfo.CurrentCulture,
                GetString("SensorPostureIndicator_AngleFormat"),
                _rotationAngle);
            TiltAngleText.Text = string.Format(
                CultureInfo.CurrentCulture,
                GetString("SensorPostureIndicator_AngleFormat"),
                displayedTiltAngle);
        }
        else
        {
            // Only the text is cleared here; the transforms above still follow the angles.
            RotationAngleText.Text = string.Empty;
            TiltAngleText.Text = string.Empty;
        }
    }

    private void OnActualThemeChanged(FrameworkElement sender, object args)
    {
        ApplyTheme();
    }

    private void ApplyTheme()
    {
        bool isDarkTheme = ActualTheme == ElementTheme.Dark;

        // Alpha 51 is about 20% and 26 about 10% black; the inner panel uses 50% black in dark and
        // 80% white in light.
        RotationAreaBackground.Background = new SolidColorBrush(
            isDarkTheme ? ColorHelper.FromArgb(51, 0, 0, 0) : ColorHelper.FromArgb(26, 0, 0, 0));
        TiltAreaBackground.Background = new SolidColorBrush(
            isDarkTheme ? ColorHelper.FromArgb(51, 0, 0, 0) : ColorHelper.FromArgb(26, 0, 0, 0));
        RotationInnerPanel.Background = new SolidColorBrush(
            isDarkTheme ? ColorHelper.FromArgb(128, 0, 0, 0) : ColorHelper.FromArgb(204, 255, 255, 255));

        SolidColorBrush guideBrush = new(isDarkTheme ? Colors.White : Colors.Black);
        RotationGuideLeft.Fill = guideBrush;
        RotationGuideRight.Fill = guideBrush;
        TiltGuideLine.Fill = guideBrush;
    }

    private string GetString(string key)
    {
        return ResourceHelper.GetString(_resourceLoader, key);
    }
}
