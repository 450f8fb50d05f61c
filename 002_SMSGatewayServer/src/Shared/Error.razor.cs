/*
 * Shows an Error heading and the ErrorMessage route value, then faults its own initialization with
 * that text so an enclosing ErrorBoundary, such as the body boundary in MainLayout, replaces it.
 */
using System;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Routing;
using Microsoft.AspNetCore.Components.Web;

namespace SMSGatewayServer.Shared
{
    [Route("/Error")]
    [Route("/Error/{ErrorMessage}")]
    public class Error : ComponentBase
    {
        [Parameter]
        public string ErrorMessage { get; set; }

        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            builder.AddMarkupContent(0, "<h3>Error</h3>\r\n");
            builder.OpenElement(1, "p");
            builder.AddContent(2, ErrorMessage);
            builder.CloseElement();
        }

        protected override async Task OnInitializedAsync()
        {
            // Awaiting the faulted task rethrows here; on bare /Error the null message makes
            // Exception fall back to its default text.
            await Task.Run(() => { throw new Exception(this.ErrorMessage); });
        }
    }
}
