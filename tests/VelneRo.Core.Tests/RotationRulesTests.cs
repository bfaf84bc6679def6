/*
 * Checks the angle math of SensorMonitoringManager and the AutoDisplayRotationOrchestrator rules
 * that map a sensor angle to a display rotation and resolve the linked display.
 */
using VelneRo.Core.Display;
using VelneRo.Core.Usb;

namespace VelneRo.Core.Tests;

public class RotationRulesTests
{
    /// <summary>
    /// With the identity matrix the calibrated reading equals the raw one, so the cases read the
    /// axes directly.
    /// </summary>
    private static readonly RotationMatrix3x3 Identity = new(1, 0, 0, 0, 1, 0, 0, 0, 1);

    /// <summary>
    /// Gravity on +y gives 0 degrees, on +x 90 and on -y 180; along -z the tilt is -90. A null tilt
    /// skips the tilt check.
    /// </summary>
    [Theory]
    [InlineData(0, 1, 0, 0, 0.0)]
    [InlineData(1, 0, 0, 90, null)]
    [InlineData(0, -1, 0, 180, null)]
    [InlineData(0, 0, -1, 90, -90.0)]
    public void The_reading_gives_rotation_and_tilt_angles(double x, double y, double z, double rotation, double? tilt)
    {
        OrientationAngles? angles = SensorMonitoringManager.ComputeOrientationAngles(Identity, x, y, z);

        Assert.NotNull(angles);
        Assert.Equal(rotation, angles.Value.RotationDegrees, 6);
        if (tilt.HasValue)
        {
            Assert.Equal(tilt.Value, angles.Value.TiltDegrees, 6);
        }
    }

    [Fact]
    public void The_calibration_matrix_is_applied_before_the_angles_are_taken()
    {
        var swapXY = new RotationMatrix3x3(0, 1, 0, 1, 0, 0, 0, 0, 1);

        // Swapping x and y moves 9.8 from y onto x, giving 90 like the raw +x case; a zero reading
        // gives no angles.
        Assert.Equal(90, SensorMonitoringManager.ComputeRotationDegrees(swapXY, 0, 9.8, 0)!.Value, 6);
        Assert.Null(SensorMonitoringManager.ComputeOrientationAngles(swapXY, 0, 0, 0));
    }

    /// <summary>
    /// The cases show a band around each rotation: -10 and 10 map to 0, 80 and 100 to 270, -95 to
    /// 90, and 170 and -175 to 180, while 10.5, 45 and 169 fall between bands and give null.
    /// </summary>
    [Theory]
    [InlineData(-10, 0)]
    [InlineData(10, 0)]
    [InlineData(10.5, null)]
    [InlineData(45, null)]
    [InlineData(80, 270)]
    [InlineData(100, 270)]
    [InlineData(-95, 90)]
    [InlineData(170, 180)]
    [InlineData(-175, 180)]
    [InlineData(169, null)]
    public void A_sensor_angle_maps_to_a_display_rotation_inside_its_band(double sensorDegrees, int? expected)
    {
        Assert.Equal(expected, AutoDisplayRotationOrchestrator.GetCandidateDisplayRotation(sensorDegrees));
    }

    [Fact]
    public void The_linked_display_resolves_only_when_connected_and_allowed()
    {
        var displays = new Dictionary<string, ConnectedDisplayInfo>(StringComparer.OrdinalIgnoreCase)
        {
            ["D1"] = new("D1", "External", 1920, 1080, 0, false),
            ["P1"] = new("P1", "Panel", 2560, 1600, 0, true),
        };

        // The id is trimmed and matched ignoring case but comes back as the caller spelled it;
        // each failure gives its own reason, and an internal display passes only when the flag is
        // true.
        Assert.True(AutoDisplayRotationOrchestrator.TryResolveDisplayId(" d1 ", displays, false, out string id, out _));
        Assert.Equal("d1", id);
        Assert.False(AutoDisplayRotationOrchestrator.TryResolveDisplayId(" ", displays, false, out _, out string missing));
        Assert.Equal("associated display missing", missing);
        Assert.False(AutoDisplayRotationOrchestrator.TryResolveDisplayId("D9", displays, false, out _, out string unavailable));
        Assert.Equal("associated display unavailable", unavailable);
        Assert.False(AutoDisplayRotationOrchestrator.TryResolveDisplayId("P1", displays, false, out _, out string internalReason));
        Assert.Equal("associated display is internal", internalReason);
        Assert.True(AutoDisplayRotationOrchestrator.TryResolveDisplayId("P1", displays, true, out _, out _));
    }
}
