namespace SydeTor.Diagnostics.LogStorms;

/// <summary>Severity of a diagnostic notice.</summary>
public enum DiagnosticNoticeSeverity
{
    /// <summary>
    /// First member, so zero and the default value of this enum.
    /// </summary>
    Info,
    Warning,
    Error
}
