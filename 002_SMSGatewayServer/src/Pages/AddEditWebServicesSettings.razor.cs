/*
 * One form adds or edits a web-service login setting. A nonzero WebServicesSettingsID route
 * parameter sets the title to Edit and loads the record. Saving updates or creates it, then copies
 * its anonymous user name and password into Init.WebServiceUserName and Init.WebServicePassword
 * before returning to the settings list.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Http;
using SMSGatewayServer.Data;
using SMSGatewayServer.Models;

namespace SMSGatewayServer.Pages
{
    public class AddEditWebServicesSettingModel : ComponentBase
    {
        [Inject]
        protected WebServicesSettingsService WebServicesSettingsService { get; set; }

        [Inject]
        public NavigationManager NavigationManager { get; set; }

        [Parameter]
        public int WebServicesSettingsID { get; set; }

        protected string Title = "Add";
        public WebServicesSetting WebServicesSetting = new WebServicesSetting();

        protected override async Task OnParametersSetAsync()
        {
            // An id of 0 leaves the blank WebServicesSetting from the field initialiser and the
            // Add title.
            if (WebServicesSettingsID != 0)
            {
                Title = "Edit";
                WebServicesSetting = await this.WebServicesSettingsService.Details(WebServicesSettingsID);
            }
        }

        protected async Task SaveWebServicesSetting()
        {
            // The record's Id decides the branch: nonzero is an update, 0 is a create.
            if (WebServicesSetting.Id != 0)
            {
                await Task.Run(() => this.WebServicesSettingsService.Edit(WebServicesSetting));
            }
            else
            {
                await Task.Run(() => this.WebServicesSettingsService.Create(WebServicesSetting));
            }
            // Whichever record is saved, its anonymous credentials overwrite Init's values, so the
            // most recently saved entry sets them. These assignments run only after the write
            // succeeds.
            Init.WebServiceUserName = this.WebServicesSetting.AnonymousUserName;
            Init.WebServicePassword = this.WebServicesSetting.AnonymousPassword;
            this.Cancel();
        }

        public void Cancel()
        {
            this.NavigationManager.NavigateTo("/fetchWebServicesSettings");
        }
    }
}
