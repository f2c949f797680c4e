using System.Text.Json.Serialization;

namespace SydeTor.Diagnostics.Support;

/// <summary>
/// Numeric values are fixed explicitly, so reordering members keeps existing values.
/// </summary>
public enum ImprovementOriginAction
{
    Wait = 0,
    RequestRetry = 1,
    VerifyPassed = 2,
    VerifyFailed = 3
}
