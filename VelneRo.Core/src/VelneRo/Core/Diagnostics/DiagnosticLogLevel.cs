namespace VelneRo.Core.Diagnostics;

/// <summary>
/// Severity of a log entry, from least to most severe; the order is compared.
/// </summary>
public enum DiagnosticLogLevel
{
    Information,
    Warning,
    Error,
    Critical,
}
