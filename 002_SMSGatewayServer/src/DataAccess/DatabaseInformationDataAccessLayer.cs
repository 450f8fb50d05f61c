/*
 * Reads and updates the database-information row through an Entity Framework context, serving as
 * the IDatabaseInformation store.
 */
using Microsoft.EntityFrameworkCore;
using SMSGatewayServer.Interface;
using SMSGatewayServer.Models;

namespace SMSGatewayServer.DataAccess
{
    public class DatabaseInformationDataAccessLayer: IDatabaseInformation
    {
        private readonly SMSGatewayServerContext db;

        public DatabaseInformationDataAccessLayer(SMSGatewayServerContext _db)
        {
            db = _db;
        }

        //To Get the DatabaseInformation details  
        public TableDatabaseInformation GetDatabaseInformation()
        {
            try
            {
                // First throws when the table is empty and, with no ordering, takes whichever row
                // the database returns first. AsNoTracking leaves the result detached, so it can
                // be edited and passed back.
                return db.TableDatabaseInformations.AsNoTracking().First();
            }
            catch
            {
                throw;
            }
        }

        //To Update the records of a particular DatabaseInformation  
        public void UpdateDatabaseInformation(TableDatabaseInformation DatabaseInformation)
        {
            try
            {
                // Marking the entity Modified attaches it and updates every mapped column of the
                // row with its key Number.
                db.Entry(DatabaseInformation).State = EntityState.Modified;
                db.SaveChanges();
            }
            catch
            {
                throw;
            }
        }
    }
}
