/*
 * Reads and writes Gateway rows through an injected SMSGatewayServerContext, implementing
 * IGateway. Lists and single lookups hand back entities the context no longer tracks. A caller can
 * edit those objects and pass them to UpdateGateway, which attaches the object and marks every
 * column as changed before saving. Each write method calls SaveChanges itself, so every call is
 * its own save.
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
    public class GatewayDataAccessLayer : IGateway
    {
        /// <summary>
        /// Context shared by all methods; any change it is tracking is flushed by whichever write
        /// method calls SaveChanges next.
        /// </summary>
        readonly SMSGatewayServerContext db;
        public GatewayDataAccessLayer(SMSGatewayServerContext _db)
        {
            db = _db;
        }
        public List<Gateway> GetAllGateways()
        {
            try
            {
                return db.Gateways.AsNoTracking().ToList();
            }
            catch
            {
                throw;
            }
        }
        public void AddGateway(Gateway Gateway)
        {
            try
            {
                db.Gateways.Add(Gateway);
                db.SaveChanges();
                
            }
            catch
            {
                throw;
            }
        }
        public void UpdateGateway(Gateway Gateway)
        {
            try
            {
                // Attaching with Modified writes every column, not just the changed ones; if the
                // key matches no row, SaveChanges finds zero rows affected and throws.
                db.Entry(Gateway).State = EntityState.Modified;
                db.SaveChanges();
            }
            catch
            {
                throw;
            }
        }
        public Gateway GetGatewayData(int id)
        {
            try
            {
                Gateway Gateway = db.Gateways.Find(id);
                if (Gateway != null)
                {
                    // Detaching lets a later UpdateGateway attach a different instance with the
                    // same key without the context rejecting it as a duplicate.
                    db.Entry(Gateway).State = EntityState.Detached;
                    return Gateway;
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
        public void DeleteGateway(int id)
        {
            try
            {
                Gateway Gateway = db.Gateways.Find(id);
                if (Gateway != null)
                {
                    db.Gateways.Remove(Gateway);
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
