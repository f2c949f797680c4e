namespace SydeTor.GuidedSetup.ChromeMcp;

/// <summary>
/// Names of the MCP tools and argument keys <see cref="ChromeMcpGuidedBrowser"/> invokes.
///
/// The library is provider-neutral about which flavour of Chrome DevTools MCP connector is
/// used (a remote HTTP connector, a local stdio process, etc.). Override individual values
/// when a connector names its tools or arguments differently from the defaults below.
/// </summary>
public sealed class ChromeMcpToolBindings
{
    /// <summary>
    /// Defaults apply until overridden; a changed tool name must match what the connector actually
    /// exposes.
    /// </summary>
    public string NavigateTool { get; set; } = "browser_navigate";
    public string NavigateUrlArg { get; set; } = "url";

    public string CurrentUrlTool { get; set; } = "browser_current_url";

    public string WaitForSelectorTool { get; set; } = "browser_wait_for";
    public string WaitSelectorArg { get; set; } = "selector";
    /// <summary>
    /// This value is sent in whole milliseconds.
    /// </summary>
    public string WaitTimeoutArg { get; set; } = "timeout";

    public string ClickTool { get; set; } = "browser_click";
    public string ClickSelectorArg { get; set; } = "selector";

    public string FillTool { get; set; } = "browser_type";
    public string FillSelectorArg { get; set; } = "selector";
    public string FillValueArg { get; set; } = "text";

    public string EvaluateTool { get; set; } = "browser_evaluate";
    public string EvaluateScriptArg { get; set; } = "script";

    /// <summary>
    /// No default: when this stays null or empty, highlighting is drawn by the evaluate tool
    /// instead.
    /// </summary>
    public string? HighlightTool { get; set; }
    public string HighlightSelectorArg { get; set; } = "selector";
    /// <summary>
    /// Sent only when a non-null hint is passed.
    /// </summary>
    public string HighlightHintArg { get; set; } = "hint";
}
