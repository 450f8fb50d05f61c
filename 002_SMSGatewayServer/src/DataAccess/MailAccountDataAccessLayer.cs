/*
 * Provides create, read, update and delete on the MailAccounts set for callers of IMailAccount,
 * using one injected SMSGatewayServerContext. Reads return detached objects, so edits the caller
 * makes stay in memory until they come back through UpdateMailAccount. Every write ends with its
 * own SaveChanges.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components.Authorization;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.ChangeTracking;
using Microsoft.EntityFrameworkCore.Query;
using Newtonsoft.Json;
using Newtonsoft.Json.Bson;
using Newtonsoft.Json.Serialization;
using SMSGatewayServer.Interface;
using SMSGatewayServer.Models;
using System.Drawing.Drawing2D;
using System.Linq.Expressions;
using System.Runtime.CompilerServices;
using static System.Formats.Asn1.AsnWriter;
using System.Security.Claims;

namespace SMSGatewayServer.DataAccess
{
    public class MailAccountDataAccessLayer : IMailAccount
    {
        readonly SMSGatewayServerContext db;
        public MailAccountDataAccessLayer(SMSGatewayServerContext _db)
        {
            db = _db;
        }
        public List<MailAccount> GetAllMailAccounts()
        {
            try
            {
                // AsNoTracking skips change tracking, so the list is a snapshot and editing its
                // items changes nothing in the database.
                return db.MailAccounts.AsNoTracking().ToList();
            }
            catch
            {
                throw;
            }
        }
        public void AddMailAccount(MailAccount MailAccount)
        {
            try
            {
                db.MailAccounts.Add(MailAccount);
                db.SaveChanges();
                
            }
            catch
            {
                throw;
            }
        }
        public void UpdateMailAccount(MailAccount MailAccount)
        {
            try
            {
                db.Entry(MailAccount).State = EntityState.Modified;
                db.SaveChanges();
            }
            catch
            {
                throw;
            }
        }
        public MailAccount GetMailAccountData(int id)
        {
            try
            {
                // Find first looks among entities the context already tracks and queries the
                // database only on a miss.
                MailAccount MailAccount = db.MailAccounts.Find(id);
                if (MailAccount != null)
                {
                    db.Entry(MailAccount).State = EntityState.Detached;
                    return MailAccount;
                }
                else
                {
                    // A missing id surfaces as an ArgumentNullException naming id, not as a null
                    // return, so callers must catch it.
                    throw new ArgumentNullException("id");
                }
            }
            catch
            {
                throw;
            }
        }
        public void DeleteMailAccount(int id)
        {
            try
            {
                MailAccount MailAccount = db.MailAccounts.Find(id);
                if (MailAccount != null)
                {
                    db.MailAccounts.Remove(MailAccount);
                }
                // Runs even when no row matched, so deleting an unknown id is a silent no-op
                // rather than an error.
                db.SaveChanges();
            }
            catch
            {
                throw;
            }
        }
    }
}
