using Microsoft.AspNetCore.Mvc;
using SMSGatewayServer.Models;

namespace SMSGatewayServer.Interface
{
    public interface IDatabaseInformation
    {
        /// <summary>
        /// Returns data about database
        /// </summary>
        TableDatabaseInformation GetDatabaseInformation();

        /// <summary>
        /// Updates database information
        /// </summary>
        void UpdateDatabaseInformation(TableDatabaseInformation DatabaseInformation);
    }
}
