/*
 * Checks that OrientationCalibrator turns three still accelerometer readings into a rotation
 * matrix with an axis index for each body axis. It also checks that a reading too weak to be
 * gravity, or one with no clear dominant axis, throws OrientationCalibrationException naming that
 * step.
 */
using VelneRo.Core.Usb;

namespace VelneRo.Core.Tests;

public class CalibrationTests
{
    private static AccelerometerSample Sample(double x, double y, double z) => new(x, y, z, DateTimeOffset.UnixEpoch);

    [Fact]
    public void Three_still_readings_give_the_rotation_matrix()
    {
        OrientationCalibrator.Result result = OrientationCalibrator.ComputeRotationMatrix(
            Sample(0.1, 0, 9.8),
            Sample(9.7, 0.3, 0.2),
            Sample(0, -9.8, 0.4));

        // The readings lean on z, then x, then negative y, so the rows pick x, z and minus y, and
        // the indices come out as Bx 0, By 2, Bz 1.
        Assert.Equal(new RotationMatrix3x3(1, 0, 0, 0, 0, 1, 0, -1, 0), result.Matrix);
        Assert.Equal((0, 2, 1), (result.BxAxisIndex, result.ByAxisIndex, result.BzAxisIndex));
    }

    [Fact]
    public void A_reading_too_weak_to_be_gravity_is_rejected()
    {
        var error = Assert.Throws<OrientationCalibrationException>(() => OrientationCalibrator.ComputeRotationMatrix(
            Sample(0, 0, 9.8),
            Sample(0.2, 0.2, 0.2),
            Sample(0, 9.8, 0)));

        Assert.Contains("step2", error.Message);
    }

    [Fact]
    public void A_second_reading_without_a_clear_axis_is_rejected()
    {
        var error = Assert.Throws<OrientationCalibrationException>(() => OrientationCalibrator.ComputeRotationMatrix(
            Sample(0, 0, 9.8),
            Sample(0.70, 0.55, 0.45),
            Sample(0, 9.8, 0)));

        Assert.StartsWith("Step2 is ambiguous", error.Message);
    }
}
