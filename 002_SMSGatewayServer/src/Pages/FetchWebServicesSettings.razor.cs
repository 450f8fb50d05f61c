/*
 * Shows every web-service login setting from WebServicesSettingsService and deletes one after a
 * confirmation step. DeleteConfirm keeps the chosen entry for the prompt, and
 * DeleteWebServicesSettings removes it by id and reloads the list.
 */
using Microsoft.AspNetCore.Components;
using SMSGatewayServer.Data;
using SMSGatewayServer.Models;

namespace SMSGatewayServer.Pages
{
    public class WebServicesSettingsDataModel : ComponentBase
    {

        protected List<WebServicesSetting> WebServicesSettingsList = new List<WebServicesSetting>();
        protected WebServicesSetting WebServicesSettings = new WebServicesSetting();

        [Inject]
        protected WebServicesSettingsService WebServicesSettingsService { get; set; }

        protected override async Task OnInitializedAsync()
        {
            await GetWebServicesSettings();
        }

        protected async Task GetWebServicesSettings()
        {
            this.WebServicesSettingsList = await WebServicesSettingsService.GetWebServicesSettingsList();
        }

        protected void DeleteConfirm(int WebServicesSettingsID)
        {
            // Null when the id is not in the loaded list.
            this.WebServicesSettings = WebServicesSettingsList.FirstOrDefault(x => x.Id == WebServicesSettingsID);
        }

        protected async Task DeleteWebServicesSettings(int WebServicesSettingsID)
        {
            await Task.Run(() => this.WebServicesSettingsService.Delete(WebServicesSettingsID));
            // Reloads from the service so the page shows the store after the delete; Init's
            // web-service credentials are not changed here.
            await this.GetWebServicesSettings();
        }

    }
}
