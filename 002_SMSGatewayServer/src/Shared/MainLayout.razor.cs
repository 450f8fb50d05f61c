/*
 * Lays out pages as a sidebar holding NavMenu beside a main area. The top row of that area shows
 * Init.ErrorMessage in red and the inline login control, and the routed Body sits below it. The
 * login control and Body each sit in their own ErrorBoundary, so a failure in one replaces only
 * that part. The login boundary shows a fixed wrong-credentials text, while the body boundary
 * shows the exception's message. Captured references to both boundaries let OnParametersSet clear
 * their error state whenever the layout receives parameters.
 */
using System;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.AspNetCore.Components.Authorization;

namespace SMSGatewayServer.Shared
{
    public class MainLayout : LayoutComponentBase
    {
        /// <summary>
        /// Added as a valueless attribute on each element and also written literally into the
        /// markup strings, so this layout's isolated CSS rules match; both spellings must stay
        /// identical.
        /// </summary>
        private const string CssScope = "b-4anuv8ccwe";

        ErrorBoundary errorBoundary;
        ErrorBoundary loginErrorBoundary;

        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            builder.OpenComponent<PageTitle>(0);
            builder.AddAttribute(1, nameof(PageTitle.ChildContent), (RenderFragment)(title => title.AddContent(2, "SMSGatewayServer")));
            builder.CloseComponent();
            builder.AddMarkupContent(3, "\r\n\r\n");

            builder.OpenElement(4, "div");
            builder.AddAttribute(5, "class", "page");
            builder.AddAttribute(6, CssScope);

            builder.OpenElement(7, "div");
            builder.AddAttribute(8, "class", "sidebar");
            builder.AddAttribute(9, CssScope);
            builder.OpenComponent<NavMenu>(10);
            builder.CloseComponent();
            builder.CloseElement();
            builder.AddMarkupContent(11, "\r\n\r\n");

            builder.OpenElement(12, "main");
            builder.AddAttribute(13, CssScope);

            builder.OpenElement(14, "div");
            builder.AddAttribute(15, "class", "top-row px-4");
            builder.AddAttribute(16, CssScope);
            builder.OpenElement(17, "label");
            builder.AddAttribute(18, "id", "errormessage");
            builder.AddAttribute(19, "style", "color: red; text-align:left");
            builder.AddAttribute(20, CssScope);
            // Read only at render time, so the label shows whatever Init.ErrorMessage holds when
            // the layout last rendered.
            builder.AddContent(21, Init.ErrorMessage);
            builder.CloseElement();
            builder.AddMarkupContent(22, "\r\n");
            builder.OpenComponent<ErrorBoundary>(23);
            builder.AddAttribute(24, nameof(ErrorBoundary.ChildContent), (RenderFragment)(content =>
            {
                content.OpenComponent<LoginControl>(25);
                content.AddComponentParameter(26, nameof(LoginControl.FullPageLogin), false);
                content.CloseComponent();
            }));
            // Any exception from LoginControl, not only failed credentials, is shown with this
            // fixed text.
            builder.AddAttribute(27, nameof(ErrorBoundary.ErrorContent), (RenderFragment<Exception>)(ex => content =>
            {
                content.AddMarkupContent(28, "<p class=\"errorUI\" b-4anuv8ccwe>Wrong username or password. Please try again.</p>");
            }));
            // The reference is assigned only once the boundary component exists, so it is null
            // until the first render; OnParametersSet guards for that.
            builder.AddComponentReferenceCapture(29, value => loginErrorBoundary = (ErrorBoundary)value);
            builder.CloseComponent();
            builder.CloseElement();
            builder.AddMarkupContent(30, "\r\n\r\n");

            builder.OpenElement(31, "article");
            builder.AddAttribute(32, "class", "content px-4");
            builder.AddAttribute(33, CssScope);
            builder.OpenComponent<ErrorBoundary>(34);
            builder.AddAttribute(35, nameof(ErrorBoundary.ChildContent), (RenderFragment)(content =>
            {
                // Body is the page chosen by the router. An exception it throws, such as the one
                // Error raises during initialization, swaps in the ErrorContent below.
                content.AddContent(36, Body);
            }));
            builder.AddAttribute(37, nameof(ErrorBoundary.ErrorContent), (RenderFragment<Exception>)(ex => content =>
            {
                content.AddMarkupContent(38, "<h1 b-4anuv8ccwe>Error</h1>\r\n");
                content.AddMarkupContent(39, "<p class=\"errorUI\" b-4anuv8ccwe>An error has occurred.</p>\r\n");
                content.OpenElement(40, "p");
                content.AddAttribute(41, CssScope);
                // For the Error page this prints the route's ErrorMessage, or the default
                // Exception text when none was given.
                content.AddContent(42, ex.Message);
                content.CloseElement();
            }));
            builder.AddComponentReferenceCapture(43, value => errorBoundary = (ErrorBoundary)value);
            builder.CloseComponent();
            builder.CloseElement();

            builder.CloseElement();
            builder.CloseElement();
        }

        protected override void OnParametersSet()
        {
            // Navigation passes a new Body as a parameter, and Recover lets the next page render
            // instead of keeping the previous error display. The null-conditional calls cover the
            // first parameter set, before any reference is captured.
            errorBoundary?.Recover();
            loginErrorBoundary?.Recover();
        }
    }
}
