using Microsoft.AspNetCore.Mvc;
using SMSGatewayServer.Models;

namespace SMSGatewayServer.Interface
{
    public interface IFrontendsUrl
    {
        /// <summary>
        /// Returns all FrontendsUrl
        /// </summary>
        List<FrontendsUrl> GetAllFrontendsUrls();

        /// <summary>
        /// Adds FrontendsUrl
        /// </summary>
        void AddFrontendsUrl(FrontendsUrl FrontendsUrl);

        /// <summary>
        /// Updates FrontendsUrl
        /// </summary>
        void UpdateFrontendsUrl(FrontendsUrl FrontendsUrl);

        /// <summary>
        /// Returns data for entered FrontendsUrl
        /// </summary>
        FrontendsUrl GetFrontendsUrlData(int id);
        /// <summary>
        /// Deletes FrontendsUrl from database
        /// </summary>
        void DeleteFrontendsUrl(int id);
    }
}
