/*
 * Stores and retrieves WebServicesSetting records for IWebServicesSettings over an injected
 * SMSGatewayServerContext. Entities leave this class untracked: the list query uses AsNoTracking,
 * and the single lookup detaches what it finds. They come back through UpdateWebServicesSettings,
 * which reattaches them as modified. Adding, updating and deleting each save at once. Errors from
 * EF Core or the database pass to the caller unchanged, since each catch only rethrows.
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
    public class WebServicesSettingsDataAccessLayer : IWebServicesSettings
    {
        readonly SMSGatewayServerContext db;
        public WebServicesSettingsDataAccessLayer(SMSGatewayServerContext _db)
        {
            db = _db;
        }
        public List<WebServicesSetting> GetAllWebServicesSettingss()
        {
            try
            {
                return db.WebServicesSettings.AsNoTracking().ToList();
            }
            catch
            {
                throw;
            }
        }
        public void AddWebServicesSettings(WebServicesSetting WebServicesSettings)
        {
            try
            {
                // Add marks the object, and any untracked related entities reachable from it, as
                // new, so SaveChanges inserts them too.
                db.WebServicesSettings.Add(WebServicesSettings);
                db.SaveChanges();
                
            }
            catch
            {
                throw;
            }
        }
        public void UpdateWebServicesSettings(WebServicesSetting WebServicesSettings)
        {
            try
            {
                // The caller's object must carry the key of an existing row; with an unknown key
                // the update affects no row and SaveChanges throws a concurrency exception.
                db.Entry(WebServicesSettings).State = EntityState.Modified;
                db.SaveChanges();
            }
            catch
            {
                throw;
            }
        }
        public WebServicesSetting GetWebServicesSettingsData(int id)
        {
            try
            {
                WebServicesSetting WebServicesSettings = db.WebServicesSettings.Find(id);
                if (WebServicesSettings != null)
                {
                    db.Entry(WebServicesSettings).State = EntityState.Detached;
                    return WebServicesSettings;
                }
                else
                {
                    throw new ArgumentNullException("id");
                }
            }
            catch
            {
                throw;
            }
        }
        public void DeleteWebServicesSettings(int id)
        {
            try
            {
                WebServicesSetting WebServicesSettings = db.WebServicesSettings.Find(id);
                if (WebServicesSettings != null)
                {
                    // Remove only marks the row; nothing leaves the database until the SaveChanges
                    // below.
                    db.WebServicesSettings.Remove(WebServicesSettings);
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
