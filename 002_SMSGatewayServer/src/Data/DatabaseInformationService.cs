/*
 * Passes the database-information record between callers and an injected IDatabaseInformation
 * store. Reads come back as an already completed Task, and Edit forwards the changed record
 * unchanged, with no validation or caching here.
 */
using SMSGatewayServer.Interface;
using SMSGatewayServer.Models;

namespace SMSGatewayServer.Data
{
    public class DatabaseInformationService
    {
        private readonly IDatabaseInformation objDatabaseInformation;

        public DatabaseInformationService(IDatabaseInformation _objDatabaseInformation)
        {
            objDatabaseInformation = _objDatabaseInformation;
        }

        public Task<TableDatabaseInformation> GetDatabaseInformation()
        {
            return Task.FromResult(objDatabaseInformation.GetDatabaseInformation());
        }

        public void Edit(TableDatabaseInformation DatabaseInformation)
        {
            objDatabaseInformation.UpdateDatabaseInformation(DatabaseInformation);
        }
    }
}
