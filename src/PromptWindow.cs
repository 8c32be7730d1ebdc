/*
 * Shows a permission request as a topmost web window and completes the caller's task with the
 * outcome. The page fetches the ticket details with getPrompt and answers with respondPrompt:
 * accepting yields the permission names the page sends back, and refusing yields null. Results are
 * set with TrySetResult, so whichever of an answer, a close or an outside cancellation comes first
 * decides, and later attempts do nothing.
 */
using System.Text.Json;
using System.Windows;
using NorvoRio.Remote.App.Web;
using NorvoRio.Remote.Core.Security;

namespace NorvoRio.Remote.App;

/// <summary>The permission prompt as its own web window, in the display language.</summary>
public sealed class PromptWindow : WebWindow
{
    public PromptWindow(SessionTicket ticket, TaskCompletionSource<string[]?> result)
        : base(Web.Language.T("FentaVio — kërkesë për lidhje", "FentaVio — connection request"), 500, 430)
    {
        Topmost = true;
        ResizeMode = ResizeMode.NoResize;
        ShowInTaskbar = true;
        Host.OnCommand = (cmd, a) =>
        {
            switch (cmd)
            {
                case "getPrompt":
                    return Task.FromResult<object?>(new
                    {
                        technician = ticket.TechnicianName,
                        organization = ticket.OrganizationName,
                        wants = ticket.Permissions,
                    });
                case "respondPrompt":
                {
                    var accept = a.GetProperty("accept").GetBoolean();
                    // The granted list is whatever the page sends, not the ticket's list. A
                    // missing property or a non-array throws before any result is set.
                    var granted = a.GetProperty("permissions").EnumerateArray().Select(x => x.GetString()!).ToArray();
                    result.TrySetResult(accept ? granted : null);
                    // The result is already set here, so the null from the Closed handler is
                    // ignored.
                    Close();
                    return Task.FromResult<object?>(null);
                }
                default: return Task.FromResult<object?>(null);
            }
        };
        // Closing without a decision — the X button, or the controller shutting down — counts as a refusal.
        Closed += (_, _) => result.TrySetResult(null);
        Loaded += async (_, _) => await Host.InitAsync("prompt");
    }
}
