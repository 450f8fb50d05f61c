/*
 * Renders the sign-in state through AuthorizeView. Signed-in users see a greeting and a logout
 * link, and anonymous users see a form that posts a username and password to Account/login.
 * FullPageLogin picks the layout. When it is false, the control is a compact inline bar. When it
 * is true, only a centered stacked form is shown, and nothing at all once the user is signed in.
 * AddInputCell builds each input inside its own region, so both fields and both layouts share one
 * helper.
 */
using System;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Authorization;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Routing;

namespace SMSGatewayServer.Shared
{
    [Route("/loginControl")]
    public class LoginControl : ComponentBase
    {
        [Parameter]
        public bool FullPageLogin { get; set; }

        /// <summary>
        /// Holds the typed text through the onchange binder, but the login itself goes by the form
        /// post of the input named username, not by this field.
        /// </summary>
        private string Username = "";
        private string Password = "";

        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            builder.OpenComponent<AuthorizeView>(0);
            // Authorized fragment: the greeting and logout link render only in the inline layout,
            // and full-page mode leaves this empty.
            builder.AddAttribute(1, nameof(AuthorizeView.Authorized), (RenderFragment<AuthenticationState>)(context => content =>
            {
                if (!FullPageLogin)
                {
                    content.OpenElement(2, "b");
                    content.AddContent(3, "Hello, ");
                    content.AddContent(4, context.User.Identity.Name);
                    content.AddContent(5, "!");
                    content.CloseElement();
                    content.AddMarkupContent(6, "\r\n");
                    // A target attribute keeps Blazor's router from intercepting the link, so the
                    // browser makes a real request to the logout endpoint.
                    content.AddMarkupContent(7, "<a class=\"ml-md-auto btn btn-primary\" href=\"Account/logout?returnUrl=/\" target=\"_top\">Logout</a>");
                }
            }));
            // The two branches use separate sequence ranges, 9–19 and 20–30, so when FullPageLogin
            // changes the diff never pairs elements of the full-page form with those of the inline
            // one.
            builder.AddAttribute(8, nameof(AuthorizeView.NotAuthorized), (RenderFragment<AuthenticationState>)(context => content =>
            {
                if (FullPageLogin)
                {
                    content.OpenElement(9, "div");
                    content.AddAttribute(10, "class", "col-6 m-auto");
                    content.OpenElement(11, "form");
                    content.AddAttribute(12, "action", "Account/login");
                    content.AddAttribute(13, "method", "post");
                    content.AddAttribute(14, "class", "form");
                    AddInputCell(content, 15, "row", "text", "username", "Username", Username, value => Username = value);
                    content.AddMarkupContent(16, "\r\n");
                    AddInputCell(content, 17, "row", "password", "password", "Password", Password, value => Password = value);
                    content.AddMarkupContent(18, "\r\n");
                    // Submitting is a plain HTML form post to Account/login carrying the inputs
                    // named username and password; no Blazor handler runs.
                    content.AddMarkupContent(19, "<div class=\"row\"><input type=\"submit\" class=\"ml-md-auto btn btn-primary\" target=\"_top\" value=\"Login\"></div>");
                    content.CloseElement();
                    content.CloseElement();
                }
                else
                {
                    content.OpenElement(20, "form");
                    content.AddAttribute(21, "action", "Account/login");
                    content.AddAttribute(22, "method", "post");
                    content.AddAttribute(23, "class", "form-inline");
                    content.OpenElement(24, "div");
                    content.AddAttribute(25, "class", "row");
                    AddInputCell(content, 26, "col", "text", "username", "Username", Username, value => Username = value);
                    content.AddMarkupContent(27, "\r\n");
                    AddInputCell(content, 28, "col", "password", "password", "Password", Password, value => Password = value);
                    content.AddMarkupContent(29, "\r\n");
                    content.AddMarkupContent(30, "<div class=\"col\"><input type=\"submit\" class=\"ml-md-auto btn btn-primary\" target=\"_top\" value=\"Login\"></div>");
                    content.CloseElement();
                    content.CloseElement();
                }
            }));
            builder.CloseComponent();
        }

        /// <summary>
        /// Opens a region at the caller's sequence number, so the helper's own numbers 0–9 are
        /// scoped to it and can repeat for the username and password cells without clashing.
        /// </summary>
        private void AddInputCell(RenderTreeBuilder builder, int sequence, string cellClass, string type, string name, string placeholder, string value, Action<string> setValue)
        {
            builder.OpenRegion(sequence);
            builder.OpenElement(0, "div");
            builder.AddAttribute(1, "class", cellClass);
            builder.OpenElement(2, "input");
            builder.AddAttribute(3, "type", type);
            builder.AddAttribute(4, "name", name);
            builder.AddAttribute(5, "id", name);
            builder.AddAttribute(6, "placeholder", placeholder);
            builder.AddAttribute(7, "class", "form-control ml-md-auto");
            // FormatValue writes the current field, and CreateBinder passes changed text to
            // setValue. SetUpdatesAttributeName then tells the renderer that onchange rewrites
            // value, so it updates its copy of the attribute instead of resetting the input.
            builder.AddAttribute(8, "value", BindConverter.FormatValue(value));
            builder.AddAttribute(9, "onchange", EventCallback.Factory.CreateBinder(this, setValue, value));
            builder.SetUpdatesAttributeName("value");
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseRegion();
        }
    }
}
