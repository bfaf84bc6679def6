/*
 * Turns three gravity samples, taken with the device in three poses, into an axis-aligned rotation
 * matrix. Each sample is normalized; step 1's dominant axis and sign give one row, step 2 picks a
 * different dominant axis, and step 3 supplies only its sign on the axis left over. The first row
 * is rebuilt as the cross product of the other two and must land on step 2's axis, and the
 * determinant must be +1, or an OrientationCalibrationException is thrown.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace VelneRo.Core.Usb;

public readonly struct OrientationAngles
{
    public OrientationAngles(double rotationDegrees, double tiltDegrees)
    {
        RotationDegrees = rotationDegrees;
        TiltDegrees = tiltDegrees;
    }

    public double RotationDegrees { get; }
    public double TiltDegrees { get; }
}

public sealed class OrientationCalibrationException : Exception
{
    public OrientationCalibrationException(string message) : base(message)
    {
    }
}

public static class OrientationCalibrator
{
    public static Result ComputeRotationMatrix(AccelerometerSample step1, AccelerometerSample step2, AccelerometerSample step3)
    {
        var u1 = Normalize(step1, nameof(step1));
        var u2 = Normalize(step2, nameof(step2));
        var u3 = Normalize(step3, nameof(step3));

        var step1DominantAxisIndex = DominantAxisIndex(u1);
        // A component of exactly zero counts as positive here and at step 3.
        var step1Sign = u1[step1DominantAxisIndex] >= 0 ? 1.0 : -1.0;
        var bz = AxisVector(step1DominantAxisIndex, step1Sign);

        var step2DominantAxisIndex = DominantAxisIndexExcluding(u2, step1DominantAxisIndex);
        // The one index used by neither step 1 nor step 2; step 3 contributes only its sign on
        // this axis.
        var remainingAxisIndex = Enumerable.Range(0, 3).First(index =>
            index != step1DominantAxisIndex && index != step2DominantAxisIndex);
        var step3Sign = u3[remainingAxisIndex] >= 0 ? 1.0 : -1.0;
        var by = AxisVector(remainingAxisIndex, step3Sign);

        // E.g. step 1 (0,0,9.8) gives (0,0,1), step 2 (9.8,0,0.5) picks X, step 3 (0,-9.8,0) gives
        // (0,-1,0); the cross product is (1,0,0), on step 2's axis.
        var bxFromCross = SnapToAxis(Cross(bz, by));
        var bxAxisIndex = DominantAxisIndex(bxFromCross);
        if (bxAxisIndex != step2DominantAxisIndex) {
            throw new OrientationCalibrationException(
                $"Bx axis mismatch: step2={step2DominantAxisIndex}, cross={bxAxisIndex}.");
        }

        var matrix = new RotationMatrix3x3(
            bxFromCross[0], bxFromCross[1], bxFromCross[2],
            bz[0], bz[1], bz[2],
            by[0], by[1], by[2]);

        var determinant = Determinant(matrix);
        // Every row holds exactly one ±1, so the determinant is ±1; the 0.5 cut accepts only +1.
        // The example above gives +1.
        if (determinant <= 0.5) {
            throw new OrientationCalibrationException(
                $"det(R) is not +1. det={determinant:F6}");
        }

        // Indices go in as step 2's, step 1's, then the remaining axis, filling Bx, By and Bz in
        // that order.
        return new Result(matrix, step2DominantAxisIndex, step1DominantAxisIndex, remainingAxisIndex);
    }

    private static double[] Normalize(AccelerometerSample sample, string label)
    {
        var magnitude = Math.Sqrt(
            sample.X * sample.X +
            sample.Y * sample.Y +
            sample.Z * sample.Z);
        // Near-zero readings are rejected before dividing: (0.3,0.3,0.2) has |v| ≈ 0.47 and
        // throws.
        if (magnitude < 0.5) {
            throw new OrientationCalibrationException(
                $"{label} is too small. |v|={magnitude:F6}");
        }

        return
        [
            sample.X / magnitude,
            sample.Y / magnitude,
            sample.Z / magnitude,
        ];
    }

    private static int DominantAxisIndex(IReadOnlyList<double> v)
    {
        var absX = Math.Abs(v[0]);
        var absY = Math.Abs(v[1]);
        var absZ = Math.Abs(v[2]);

        // Ties go to the lower index, so |x| = |y| returns 0.
        if (absX >= absY && absX >= absZ) {
            return 0;
        }
        if (absY >= absX && absY >= absZ) {
            return 1;
        }
        return 2;
    }

    private static int DominantAxisIndexExcluding(IReadOnlyList<double> v, int excluding)
    {
        var abs = new[] { Math.Abs(v[0]), Math.Abs(v[1]), Math.Abs(v[2]) };
        var remaining = Enumerable.Range(0, 3).Where(index => index != excluding).ToArray();
        var candidate = abs[remaining[0]] >= abs[remaining[1]] ? remaining[0] : remaining[1];
        var runnerUp = remaining[0] == candidate ? remaining[1] : remaining[0];

        // The winner must reach 0.6 and lead by 0.2: excluding Z, (0.7,0.6,0.39) fails with a 0.1
        // lead, while (0.8,0.5,0.33) passes.
        if (abs[candidate] < 0.6 || abs[candidate] - abs[runnerUp] < 0.2) {
            throw new OrientationCalibrationException(
                $"Step2 is ambiguous. abs=({abs[0]:F4}, {abs[1]:F4}, {abs[2]:F4}), excluding={excluding}.");
        }

        return candidate;
    }

    private static double[] AxisVector(int axisIndex, double sign)
    {
        var vector = new double[3];
        vector[axisIndex] = sign;
        return vector;
    }

    private static double[] Cross(IReadOnlyList<double> a, IReadOnlyList<double> b)
    {
        return
        [
            a[1] * b[2] - a[2] * b[1],
            a[2] * b[0] - a[0] * b[2],
            a[0] * b[1] - a[1] * b[0],
        ];
    }

    /// <summary>
    /// (0.1,-0.9,0.2) snaps to (0,-1,0).
    /// </summary>
    private static double[] SnapToAxis(IReadOnlyList<double> v)
    {
        var axisIndex = DominantAxisIndex(v);
        var snapped = new double[3];
        snapped[axisIndex] = v[axisIndex] >= 0 ? 1.0 : -1.0;
        return snapped;
    }

    private static double Determinant(RotationMatrix3x3 matrix)
    {
        return matrix.M11 * (matrix.M22 * matrix.M33 - matrix.M23 * matrix.M32)
               - matrix.M12 * (matrix.M21 * matrix.M33 - matrix.M23 * matrix.M31)
               + matrix.M13 * (matrix.M21 * matrix.M32 - matrix.M22 * matrix.M31);
    }

    public readonly struct Result
    {
        public Result(RotationMatrix3x3 matrix, int bxAxisIndex, int byAxisIndex, int bzAxisIndex)
        {
            Matrix = matrix;
            BxAxisIndex = bxAxisIndex;
            ByAxisIndex = byAxisIndex;
            BzAxisIndex = bzAxisIndex;
        }

        public RotationMatrix3x3 Matrix { get; }
        public int BxAxisIndex { get; }
        public int ByAxisIndex { get; }
        public int BzAxisIndex { get; }
    }
}
