using Microsoft.AspNetCore.Mvc;
using SMSGatewayServer.Models;

namespace SMSGatewayServer.Interface
{
    public interface IGateway
    {
        /// <summary>
        /// Returns all Gateway
        /// </summary>
        List<Gateway> GetAllGateways();

        /// <summary>
        /// Adds Gateway
        /// </summary>
        void AddGateway(Gateway Gateway);

        /// <summary>
        /// Updates Gateway
        /// </summary>
        void UpdateGateway(Gateway Gateway);

        /// <summary>
        /// Returns data for entered Gateway
        /// </summary>
        Gateway GetGatewayData(int id);
        /// <summary>
        /// Deletes Gateway from database
        /// </summary>
        void DeleteGateway(int id);
    }
}
