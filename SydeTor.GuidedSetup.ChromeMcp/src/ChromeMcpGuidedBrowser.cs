using System.Text.Json;

using Microsoft.Extensions.Logging;

using SydeTor.GuidedSetup.Abstractions;
using SydeTor.Mcp.Abstractions;

namespace SydeTor.GuidedSetup.ChromeMcp;

/// <summary>
/// <see cref="IGuidedBrowser"/> implementation that drives a user's own browser through an
/// existing Chrome-DevTools-Protocol MCP connection. Browser actions are translated into
/// <see cref="IMcpConnectorManager.InvokeToolAsync"/> calls using the tool and argument names
/// configured in <see cref="ChromeMcpToolBindings"/>.
///
/// The connection is owned by the caller - this class only references it and never opens
/// or closes it.
/// </summary>
public sealed class ChromeMcpGuidedBrowser : IGuidedBrowser
{
    private readonly IMcpConnectorManager _connectorManager;
    /// <summary>
    /// Identifies the caller-owned MCP connection every tool call goes to; this class never opens
    /// or closes it.
    /// </summary>
    private readonly Guid _connectionId;
    private readonly ChromeMcpToolBindings _bindings;
    private readonly ILogger<ChromeMcpGuidedBrowser> _logger;

    /// <summary>
    /// No argument is null-checked here, so a null bindings or manager only fails on the first
    /// browser call.
    /// </summary>
    public ChromeMcpGuidedBrowser(
        IMcpConnectorManager connectorManager,
        Guid connectionId,
        ChromeMcpToolBindings bindings,
        ILogger<ChromeMcpGuidedBrowser> logger)
    {
        _connectorManager = connectorManager;
        _connectionId = connectionId;
        _bindings = bindings;
        _logger = logger;
    }

    public Task NavigateAsync(string url, CancellationToken cancellationToken = default)
    {
        // Argument keys come from the bindings, so a connector with different names only needs a
        // bindings change, not a code change.
        var args = new Dictionary<string, object?>
        {
            [_bindings.NavigateUrlArg] = url
        };
        return InvokeAsync(_bindings.NavigateTool, args, cancellationToken);
    }

    public async Task<string> GetCurrentUrlAsync(CancellationToken cancellationToken = default)
    {
        var result = await _connectorManager
            .InvokeToolAsync(_connectionId, _bindings.CurrentUrlTool, args: null, cancellationToken)
            .ConfigureAwait(false);
        EnsureSuccess(_bindings.CurrentUrlTool, result);
        // A null result content comes back as an empty string rather than null, and surrounding
        // whitespace is trimmed.
        return result.Content?.Trim() ?? string.Empty;
    }

    public Task WaitForSelectorAsync(string selector, TimeSpan? timeout = null, CancellationToken cancellationToken = default)
    {
        var args = new Dictionary<string, object?>
        {
            [_bindings.WaitSelectorArg] = selector
        };
        // With no timeout the key is left out entirely, so the tool's own default wait applies.
        if (timeout is { } value)
        {
            // The cast truncates fractions: 1.9 ms becomes 1. Spans beyond int range overflow the
            // cast.
            args[_bindings.WaitTimeoutArg] = (int)value.TotalMilliseconds;
        }

        return InvokeAsync(_bindings.WaitForSelectorTool, args, cancellationToken);
    }

    public Task ClickAsync(string selector, CancellationToken cancellationToken = default)
    {
        var args = new Dictionary<string, object?>
        {
            [_bindings.ClickSelectorArg] = selector
        };
        return InvokeAsync(_bindings.ClickTool, args, cancellationToken);
    }

    public Task FillAsync(string selector, string value, CancellationToken cancellationToken = default)
    {
        var args = new Dictionary<string, object?>
        {
            [_bindings.FillSelectorArg] = selector,
            [_bindings.FillValueArg] = value
        };
        return InvokeAsync(_bindings.FillTool, args, cancellationToken);
    }

    public Task<string?> GetTextAsync(string selector, CancellationToken cancellationToken = default)
    {
        // The selector is embedded as a JSON string literal, so quotes or backslashes in it cannot
        // break out of the script.
        var script = $@"
            (function() {{
                const el = document.querySelector({JsonSerializer.Serialize(selector)});
                return el ? (el.innerText ?? el.textContent ?? '') : null;
            }})()";
        return EvaluateAsync(script, cancellationToken);
    }

    public Task<string?> GetAttributeAsync(string selector, string attributeName, CancellationToken cancellationToken = default)
    {
        var script = $@"
            (function() {{
                const el = document.querySelector({JsonSerializer.Serialize(selector)});
                return el ? el.getAttribute({JsonSerializer.Serialize(attributeName)}) : null;
            }})()";
        return EvaluateAsync(script, cancellationToken);
    }

    public async Task WaitForConditionAsync(
        Func<IGuidedBrowser, CancellationToken, Task<bool>> condition,
        TimeSpan? timeout = null,
        CancellationToken cancellationToken = default)
    {
        // The default deadline is 30 seconds from the first poll, not from the first condition
        // result.
        var deadline = DateTimeOffset.UtcNow + (timeout ?? TimeSpan.FromSeconds(30));
        // Poll rather than rely on the connector to surface an event channel - MCP tool
        // calls are request/response, not push.
        var pollDelay = TimeSpan.FromMilliseconds(250);

        while (true)
        {
            cancellationToken.ThrowIfCancellationRequested();
            // The condition runs before the deadline check, so even a zero or negative timeout
            // gets one evaluation.
            if (await condition(this, cancellationToken).ConfigureAwait(false))
            {
                return;
            }

            // The deadline is checked only between polls, so a slow condition can overrun it by
            // its own duration plus up to 250 ms.
            if (DateTimeOffset.UtcNow >= deadline)
            {
                throw new TimeoutException("WaitForConditionAsync timed out before the condition was satisfied.");
            }

            // Cancellation during the delay throws OperationCanceledException rather than
            // TimeoutException.
            await Task.Delay(pollDelay, cancellationToken).ConfigureAwait(false);
        }
    }

    public async Task HighlightAsync(string selector, string? hintText = null, CancellationToken cancellationToken = default)
    {
        // A null or empty HighlightTool selects the script overlay; any other value sends the tool
        // call instead.
        if (!string.IsNullOrEmpty(_bindings.HighlightTool))
        {
            var args = new Dictionary<string, object?>
            {
                [_bindings.HighlightSelectorArg] = selector
            };
            // The hint key is omitted when there is no hint, but an empty string is still sent.
            if (hintText != null)
            {
                args[_bindings.HighlightHintArg] = hintText;
            }

            await InvokeAsync(_bindings.HighlightTool, args, cancellationToken).ConfigureAwait(false);
            return;
        }

        // Provider-agnostic fallback: render a transient fixed-position overlay via JS.
        // It fades out and is removed automatically after a fixed interval.
        var script = BuildOverlayScript(selector, hintText);
        await EvaluateAsync(script, cancellationToken).ConfigureAwait(false);
    }

    public async Task<string?> EvaluateAsync(string script, CancellationToken cancellationToken = default)
    {
        var result = await _connectorManager.InvokeToolAsync(
            _connectionId,
            _bindings.EvaluateTool,
            new Dictionary<string, object?> { [_bindings.EvaluateScriptArg] = script },
            cancellationToken).ConfigureAwait(false);
        EnsureSuccess(_bindings.EvaluateTool, result);

        var content = result.Content;
        // An empty reply maps to null, the same as a JSON null or a missing element.
        if (string.IsNullOrEmpty(content))
        {
            return null;
        }

        // Some connector implementations return the evaluation result JSON-encoded
        // (e.g. "\"value\"" or "null") - unwrap JSON strings and nulls, and return any
        // other content as-is.
        try
        {
            using var doc = JsonDocument.Parse(content);
            // A JSON string is unwrapped, so "\"abc\"" returns abc; numbers, booleans and objects
            // return the raw text, such as "true".
            return doc.RootElement.ValueKind switch
            {
                JsonValueKind.String => doc.RootElement.GetString(),
                JsonValueKind.Null => null,
                _ => content
            };
        }
        catch (JsonException)
        {
            // Raw text wasn't JSON - the connector returned the value bare.
            return content;
        }
    }

    private async Task InvokeAsync(string tool, IDictionary<string, object?> args, CancellationToken cancellationToken)
    {
        // Only argument names are logged, so typed values and URLs stay out of debug logs.
        _logger.LogDebug("Chrome MCP invoke: {Tool} args={ArgNames}", tool, args.Keys);
        var result = await _connectorManager
            .InvokeToolAsync(_connectionId, tool, args, cancellationToken)
            .ConfigureAwait(false);
        EnsureSuccess(tool, result);
    }

    private static void EnsureSuccess(string tool, SydeTor.Mcp.Models.McpToolResult result)
    {
        // Tool errors become exceptions carrying the tool name and its content; successful content
        // is not inspected here.
        if (result.IsError)
        {
            throw new InvalidOperationException(
                $"Chrome MCP tool '{tool}' returned an error: {result.Content}");
        }
    }

    private static string BuildOverlayScript(string selector, string? hintText) => $@"
            (function() {{
                const el = document.querySelector({JsonSerializer.Serialize(selector)});
                if (!el) return null;
                el.scrollIntoView({{ behavior: 'smooth', block: 'center' }});
                const rect = el.getBoundingClientRect();
                let overlay = document.getElementById('__lanverel_highlight__');
                if (overlay) overlay.remove();
                overlay = document.createElement('div');
                overlay.id = '__lanverel_highlight__';
                Object.assign(overlay.style, {{
                    position: 'fixed',
                    left: (rect.left - 6) + 'px',
                    top: (rect.top - 6) + 'px',
                    width: (rect.width + 12) + 'px',
                    height: (rect.height + 12) + 'px',
                    border: '3px solid #ff5f1f',
                    borderRadius: '6px',
                    boxShadow: '0 0 0 4px rgba(255, 95, 31, 0.25)',
                    zIndex: 2147483647,
                    pointerEvents: 'none',
                    transition: 'opacity 0.3s'
                }});
                const hint = {JsonSerializer.Serialize(hintText ?? string.Empty)};
                if (hint) {{
                    const label = document.createElement('div');
                    label.textContent = hint;
                    Object.assign(label.style, {{
                        position: 'absolute',
                        top: '-28px',
                        left: '0',
                        padding: '4px 8px',
                        background: '#ff5f1f',
                        color: 'white',
                        font: '500 12px system-ui, -apple-system, sans-serif',
                        borderRadius: '4px',
                        whiteSpace: 'nowrap'
                    }});
                    overlay.appendChild(label);
                }}
                document.body.appendChild(overlay);
                setTimeout(() => {{ overlay.style.opacity = '0'; setTimeout(() => overlay.remove(), 300); }}, 6000);
                return true;
            }})()";
}
