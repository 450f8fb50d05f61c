using Microsoft.AspNetCore.Mvc;
using SMSGatewayServer.Models;

namespace SMSGatewayServer.Interface
{
    public interface IWebServicesSettings
    {
        /// <summary>
        /// Returns all WebServicesSettings
        /// </summary>
        List<WebServicesSetting> GetAllWebServicesSettingss();

        /// <summary>
        /// Adds WebServicesSettings
        /// </summary>
        void AddWebServicesSettings(WebServicesSetting WebServicesSettings);

        /// <summary>
        /// Updates WebServicesSettings
        /// </summary>
        void UpdateWebServicesSettings(WebServicesSetting WebServicesSettings);

        /// <summary>
        /// Returns data for entered WebServicesSettings
        /// </summary>
        WebServicesSetting GetWebServicesSettingsData(int id);
        /// <summary>
        /// Deletes WebServicesSettings from database
        /// </summary>
        void DeleteWebServicesSettings(int id);

    }
}
