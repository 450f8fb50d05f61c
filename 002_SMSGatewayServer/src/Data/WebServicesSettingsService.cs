/*
 * Forwards create, read, update and delete of WebServicesSetting records to an injected
 * IWebServicesSettings store. Read results are computed synchronously and returned as completed
 * Tasks.
 */
using SMSGatewayServer.Interface;
using SMSGatewayServer.Models;

namespace SMSGatewayServer.Data
{
    public class WebServicesSettingsService
    {
        private readonly IWebServicesSettings objWebServicesSettings;

        public WebServicesSettingsService(IWebServicesSettings _objWebServicesSettings)
        {
            objWebServicesSettings = _objWebServicesSettings;
        }

        public Task<List<WebServicesSetting>> GetWebServicesSettingsList()
        {
            // Each returned WebServicesSetting fills a null anonymous user name or password the
            // first time that property is read. Values seen here may therefore not yet be stored
            // in the database.
            return Task.FromResult(objWebServicesSettings.GetAllWebServicesSettingss());
        }

        public void Create(WebServicesSetting WebServicesSettings)
        {
            objWebServicesSettings.AddWebServicesSettings(WebServicesSettings);
        }

        public Task<WebServicesSetting> Details(int id)
        {
            return Task.FromResult(objWebServicesSettings.GetWebServicesSettingsData(id));
        }

        public void Edit(WebServicesSetting WebServicesSettings)
        {
            objWebServicesSettings.UpdateWebServicesSettings(WebServicesSettings);
        }

        public void Delete(int id)
        {
            objWebServicesSettings.DeleteWebServicesSettings(id);
        }
     }
}
