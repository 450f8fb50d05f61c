/*
 * Razor error page model that records an identifier for the failed request. Responses are never
 * cached, and antiforgery validation is skipped for this page.
 */
using System.Diagnostics;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;

namespace SMSGatewayServer.Pages
{
    [ResponseCache(Duration = 0, Location = ResponseCacheLocation.None, NoStore = true)]
    [IgnoreAntiforgeryToken]
    public class ErrorModel : PageModel
    {
        public string RequestId { get; set; }

        public bool ShowRequestId => !string.IsNullOrWhiteSpace(RequestId);

        public void OnGet()
        {
            // Prefers the id of the current diagnostic Activity and falls back to the request's
            // TraceIdentifier when none is running; ShowRequestId hides the value when it is
            // blank.
            RequestId = Activity.Current?.Id ?? HttpContext.TraceIdentifier;
        }
    }
}
