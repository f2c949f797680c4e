using System.Runtime.CompilerServices;
using Foundation;
using ObjCRuntime;
using UIKit;
using WebKit;

namespace Lanverel.App.Platforms.MacCatalyst.Services;

/// <summary>
/// Tracks which embedded pages accept Tab moves and routes a native Tab or Shift+Tab keypress to
/// the focused page in the key window.
/// </summary>
internal static class MacCatalystFormKeyboardNavigation
{
    private const string MessageName = "lanverelFormKeyboard";
    /// <summary>
    /// Keyed weakly so a web view and its handler can be collected together; the handler holds no
    /// reference back to its view.
    /// </summary>
    private static readonly ConditionalWeakTable<WKWebView, FocusHandler> Handlers = [];
    private static readonly List<WeakReference<WKWebView>> WebViews = [];

    public static void Attach(WKWebView webView)
    {
        // Attaching twice would register the message name twice on the same controller, so repeat
        // calls return early.
        if (Handlers.TryGetValue(webView, out _))
            return;

        var handler = new FocusHandler();
        webView.Configuration.UserContentController.AddScriptMessageHandler(handler, MessageName);
        Handlers.Add(webView, handler);
        WebViews.Add(new WeakReference<WKWebView>(webView));
    }

    public static bool CanMove(bool backwards) => FindFocusedForm(backwards) is not null;

    public static void Move(bool backwards)
    {
        if (FindFocusedForm(backwards) is not { } webView) return;
        try
        {
            var script = "window.formKeyboardNavigation?.dispatchNativeTab(" +
                         (backwards ? "true" : "false") + ") ?? false";
            webView.EvaluateJavaScript(script, static (_, _) => { });
        }
        catch (Exception)
        {
        }
    }

    private static WKWebView? FindFocusedForm(bool backwards)
    {
        // Bit 1 means forward and bit 2 means backward, matching the two flags a page reports.
        var direction = backwards ? 2 : 1;
        // Walks newest first so the most recently attached view wins, and counts down so removing
        // dead references keeps indexes valid.
        for (var index = WebViews.Count - 1; index >= 0; index--)
        {
            if (!WebViews[index].TryGetTarget(out var webView))
            {
                WebViews.RemoveAt(index);
            }
            else if (webView.Window?.IsKeyWindow == true &&
                     Handlers.TryGetValue(webView, out var handler) &&
                     (handler.Directions & direction) != 0 &&
                     HasFirstResponder(webView))
            {
                return webView;
            }
        }
        return null;
    }

    private static bool HasFirstResponder(UIView view) =>
        view.IsFirstResponder || view.Subviews.Any(HasFirstResponder);

    internal sealed class FocusHandler : WKScriptMessageHandler
    {
        public int Directions { get; private set; }

        [Export("userContentController:didReceiveScriptMessage:")]
        public override void DidReceiveScriptMessage(
            WKUserContentController userContentController,
            WKScriptMessage message)
        {
            // Only the top frame's report counts, so an embedded frame cannot change the
            // directions.
            if (!message.FrameInfo.MainFrame) return;
            // Masks to the two direction bits; a body that is not a number leaves the previous
            // value.
            if (message.Body is NSNumber flags) Directions = flags.Int32Value & 3;
        }
    }
}
