/*
 * Immutable three-axis accelerometer reading with its capture time; OrientationCalibrator turns
 * three of these into a rotation matrix.
 */
using System;

namespace VelneRo.Core.Usb;

public readonly struct AccelerometerSample
{
    public AccelerometerSample(
        double x,
        double y,
        double z,
        DateTimeOffset capturedAt)
    {
        X = x;
        Y = y;
        Z = z;
        CapturedAt = capturedAt;
    }

    public double X { get; }
    public double Y { get; }
    public double Z { get; }
    public DateTimeOffset CapturedAt { get; }
}
