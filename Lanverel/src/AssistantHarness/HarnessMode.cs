namespace Lanverel.AssistantHarness;

/// <summary>
/// Members have no explicit values, so Live is the default value of this enum.
/// </summary>
public enum HarnessMode
{
    Live,
    Replay,
    Score,
    History,
}
