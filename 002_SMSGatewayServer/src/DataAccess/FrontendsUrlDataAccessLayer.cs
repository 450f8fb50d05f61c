/*
 * Implements the IFrontendsUrl store over the FrontendsUrls set of an Entity Framework context and
 * saves each change immediately. Reads come back untracked or detached, so the same context can
 * later attach an edited copy in UpdateFrontendsUrl without a conflict over the key.
 */
using Microsoft.EntityFrameworkCore;
using SMSGatewayServer.Interface;
using SMSGatewayServer.Models;

namespace SMSGatewayServer.DataAccess
{
    public class FrontendsUrlDataAccessLayer: IFrontendsUrl
    {
        private readonly SMSGatewayServerContext db;

        public FrontendsUrlDataAccessLayer(SMSGatewayServerContext _db)
        {
            db = _db;
        }

        //To Get all FrontendsUrls details  
        public List<FrontendsUrl> GetAllFrontendsUrls()
        {
            try
            {
                return db.FrontendsUrls.AsNoTracking().ToList();
            }
            catch
            {
                throw;
            }
        }

        //To Add new FrontendsUrl record  
        public void AddFrontendsUrl(FrontendsUrl FrontendsUrl)
        {
            try
            {
                // Add marks the record for insert, and SaveChanges writes it and fills Id back
                // when the database generates it.
                db.FrontendsUrls.Add(FrontendsUrl);
                db.SaveChanges();
            }
            catch
            {
                throw;
            }
        }

        //To Update the records of a particular FrontendsUrl  
        public void UpdateFrontendsUrl(FrontendsUrl FrontendsUrl)
        {
            try
            {
                // Attaching as Modified updates every mapped column of the row with this Id, so a
                // partly filled object overwrites stored values with its nulls.
                db.Entry(FrontendsUrl).State = EntityState.Modified;
                db.SaveChanges();
            }
            catch
            {
                throw;
            }
        }

        //Get the details of a particular FrontendsUrl  
        public FrontendsUrl GetFrontendsUrlData(int id)
        {
            try
            {
                var FrontendsUrl = db.FrontendsUrls.Find(id);
                if (FrontendsUrl != null)
                {
                    // Detaching keeps the context from holding this instance, which would
                    // otherwise clash with a later update of the same Id.
                    db.Entry(FrontendsUrl).State = EntityState.Detached;
                    return FrontendsUrl;
                }
                else
                {
                    throw new ArgumentNullException(nameof(id));
                }
            }
            catch
            {
                throw;
            }
        }

        //To Delete the record of a particular FrontendsUrl  
        public void DeleteFrontendsUrl(int id)
        {
            try
            {
                // An unknown id is ignored: nothing is removed, and SaveChanges runs with no
                // pending delete.
                var FrontendsUrl = db.FrontendsUrls.Find(id);
                if (FrontendsUrl != null)
                {
                    db.FrontendsUrls.Remove(FrontendsUrl);
                }
                db.SaveChanges();
            }
            catch
            {
                throw;
            }
        }
    }
}
