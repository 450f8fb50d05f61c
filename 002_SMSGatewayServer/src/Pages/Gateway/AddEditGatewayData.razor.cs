/*
 * Renders a Blazor add/edit form for a gateway record by building the render tree in code rather
 * than in markup. BuildRenderTree emits a heading and an EditForm bound to the inherited Gateway
 * object, and SaveGateway runs only after DataAnnotations validation succeeds. BuildForm supplies
 * the form body, handing the three text inputs to AddTextField and the modem type options to
 * BuildModemTypeOptions. Every input writes straight back into Gateway through its ValueChanged
 * callback, and its ValueExpression ties validation messages to the same property.
 */
using System;
using System.Linq.Expressions;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.AspNetCore.Authorization;
using SMSGatewayServer.Models;
using UMS.Common.SMS;

namespace SMSGatewayServer.Pages.Gateway
{
    /// <summary>
    /// One page serves both routes; the edit route only matches when the trailing segment parses as
    /// an int.
    /// </summary>
    [Authorize]
    [Route("/Gateway/add")]
    [Route("/Gateway/edit/{GatewayID:int}")]
    public class AddEditGatewayData : AddEditGatewayModel
    {
        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            builder.OpenElement(0, "h1");
            builder.AddContent(1, Title);
            builder.AddContent(2, " Gateway");
            builder.CloseElement();
            builder.AddMarkupContent(3, "\r\n<hr>\r\n\r\n");
            builder.OpenComponent<EditForm>(4);
            builder.AddAttribute(5, "Model", Gateway);
            builder.AddAttribute(6, "OnValidSubmit", EventCallback.Factory.Create<EditContext>(this, SaveGateway));
            // The lambda ignores the EditContext it receives and converts BuildForm to the
            // RenderFragment for the form body.
            builder.AddAttribute(7, "ChildContent", (RenderFragment<EditContext>)(context => BuildForm));
            builder.CloseComponent();
        }

        private void BuildForm(RenderTreeBuilder builder)
        {
            builder.OpenComponent<DataAnnotationsValidator>(0);
            builder.CloseComponent();

            // The read-only ID row appears only for a nonzero Id, so a gateway whose Id is still 0
            // shows no ID field; the fixed sequence numbers keep diffs stable whether or not this
            // block renders.
            if (Gateway.Id != 0)
            {
                builder.OpenElement(1, "div");
                builder.AddAttribute(2, "class", "mb-3");
                builder.AddMarkupContent(3, "<label for=\"ID\" class=\"form-label\">ID</label>\r\n            ");
                builder.OpenElement(4, "div");
                builder.AddAttribute(5, "class", "col-md-4");
                builder.OpenComponent<InputNumber<int>>(6);
                builder.AddAttribute(7, "class", "form-control");
                // The field is read-only in the browser, but ValueChanged and ValueExpression are
                // still supplied because the input component needs them for binding and
                // validation.
                builder.AddAttribute(8, "readonly", "true");
                builder.AddAttribute(9, "Value", Gateway.Id);
                builder.AddAttribute(10, "ValueChanged", EventCallback.Factory.Create<int>(this, value => { Gateway.Id = value; }));
                builder.AddAttribute(11, "ValueExpression", (Expression<Func<int>>)(() => Gateway.Id));
                builder.CloseComponent();
                builder.CloseElement();
                builder.AddMarkupContent(12, "\r\n            ");
                builder.OpenComponent<ValidationMessage<int>>(13);
                builder.AddAttribute(14, "For", (Expression<Func<int>>)(() => Gateway.Id));
                builder.CloseComponent();
                builder.CloseElement();
            }

            // Each text field gets an outer sequence number (20, 22, 24) and a region of its own,
            // so the helper's inner numbers 0–13 restart without clashing between calls.
            AddTextField(builder, 20, "Url", "URL", null, Gateway.Url, value => { Gateway.Url = value; }, () => Gateway.Url);
            builder.AddMarkupContent(21, "\r\n    ");
            AddTextField(builder, 22, "UserName", "UserName", null, Gateway.UserName, value => { Gateway.UserName = value; }, () => Gateway.UserName);
            builder.AddMarkupContent(23, "\r\n    ");
            // Passing "password" renders a masked input; the other two fields pass null and get no
            // type attribute.
            AddTextField(builder, 24, "Password", "Password", "password", Gateway.Password, value => { Gateway.Password = value; }, () => Gateway.Password);
            builder.AddMarkupContent(25, "\r\n    ");

            builder.OpenElement(30, "div");
            builder.AddAttribute(31, "class", "mb-3");
            builder.AddMarkupContent(32, "<label for=\"ModemType\" class=\"form-label\">ModemType</label>\r\n        ");
            builder.OpenElement(33, "div");
            builder.AddAttribute(34, "class", "col-md-4");
            // InputSelect converts the chosen option's value back into a ModemTypes value before
            // ValueChanged assigns it to Gateway.ModemType.
            builder.OpenComponent<InputSelect<ModemTypes>>(35);
            builder.AddAttribute(36, "class", "form-control");
            builder.AddAttribute(37, "Value", Gateway.ModemType);
            builder.AddAttribute(38, "ValueChanged", EventCallback.Factory.Create<ModemTypes>(this, value => { Gateway.ModemType = value; }));
            builder.AddAttribute(39, "ValueExpression", (Expression<Func<ModemTypes>>)(() => Gateway.ModemType));
            builder.AddAttribute(40, "ChildContent", (RenderFragment)BuildModemTypeOptions);
            builder.CloseComponent();
            builder.CloseElement();
            builder.AddMarkupContent(41, "\r\n        ");
            builder.OpenComponent<ValidationMessage<ModemTypes>>(42);
            builder.AddAttribute(43, "For", (Expression<Func<ModemTypes>>)(() => Gateway.ModemType));
            builder.CloseComponent();
            builder.CloseElement();
            builder.AddMarkupContent(44, "\r\n    ");

            builder.OpenElement(50, "div");
            builder.AddAttribute(51, "class", "form-group");
            // Only the Save button submits the form and triggers validation; Cancel is type
            // "button", so clicking it calls Cancel without submitting.
            builder.AddMarkupContent(52, "<button type=\"submit\" class=\"btn btn-primary\">Save</button>\r\n        ");
            builder.OpenElement(53, "button");
            builder.AddAttribute(54, "type", "button");
            builder.AddAttribute(55, "class", "btn btn-light");
            builder.AddAttribute(56, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Cancel));
            builder.AddContent(57, "Cancel");
            builder.CloseElement();
            builder.CloseElement();
        }

        private void BuildModemTypeOptions(RenderTreeBuilder builder)
        {
            foreach (ModemTypes modemType in Enum.GetValues(typeof(ModemTypes)))
            {
                // Only Teltonika and Huawei are offered; every other enum value is skipped, so a
                // Gateway holding another modem type has no option marked as selected.
                if (modemType == ModemTypes.Teltonika || modemType == ModemTypes.Huawei)
                {
                    builder.OpenElement(0, "option");
                    builder.AddAttribute(1, "value", modemType);
                    // Blazor leaves a false boolean attribute out entirely, so only the option
                    // matching the current value carries "selected".
                    builder.AddAttribute(2, "selected", modemType == Gateway.ModemType);
                    // The option text is the enum member's name, for example "Huawei".
                    builder.AddContent(3, Enum.GetName(typeof(ModemTypes), modemType));
                    builder.CloseElement();
                }
            }
        }

        /// <summary>
        /// Emits a labelled InputText with its validation message; the value, setter and field
        /// expression must all refer to the same Gateway property, or edits and errors will land on
        /// different fields.
        /// </summary>
        private void AddTextField(RenderTreeBuilder builder, int sequence, string name, string label, string inputType,
            string value, Action<string> setValue, Expression<Func<string>> field)
        {
            // The region starts a fresh sequence scope under the caller's number, so this helper
            // can be called repeatedly within one builder.
            builder.OpenRegion(sequence);
            builder.OpenElement(0, "div");
            builder.AddAttribute(1, "class", "mb-3");
            builder.AddMarkupContent(2, $"<label for=\"{name}\" class=\"form-label\">{label}</label>\r\n        ");
            builder.OpenElement(3, "div");
            builder.AddAttribute(4, "class", "col-md-4");
            builder.OpenComponent<InputText>(5);
            // The type attribute is added only when one is given; sequence 6 is simply skipped
            // otherwise, which Blazor permits.
            if (inputType != null)
            {
                builder.AddAttribute(6, "type", inputType);
            }
            builder.AddAttribute(7, "class", "form-control");
            builder.AddAttribute(8, "Value", value);
            builder.AddAttribute(9, "ValueChanged", EventCallback.Factory.Create<string>(this, setValue));
            builder.AddAttribute(10, "ValueExpression", field);
            builder.CloseComponent();
            builder.CloseElement();
            builder.AddMarkupContent(11, "\r\n        ");
            builder.OpenComponent<ValidationMessage<string>>(12);
            // Reusing the same expression given as ValueExpression lets the message show the
            // errors recorded for this input's field.
            builder.AddAttribute(13, "For", field);
            builder.CloseComponent();
            builder.CloseElement();
            builder.CloseRegion();
        }
    }
}
