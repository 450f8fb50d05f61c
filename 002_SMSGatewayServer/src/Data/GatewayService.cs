/*
 * Forwards create, read, update and delete of Gateway records to an injected IGateway store. Read
 * results are wrapped in already completed Tasks, so callers can await them though the work is
 * done synchronously.
 */
using SMSGatewayServer.Interface;
using SMSGatewayServer.Models;

namespace SMSGatewayServer.Data
{
    public class GatewayService
    {
        private readonly IGateway objGateway;

        public GatewayService(IGateway _objGateway)
        {
            objGateway = _objGateway;
        }

        public Task<List<Gateway>> GetGatewayList()
        {
            // The whole list is loaded before this returns, and awaiting the Task adds no
            // asynchrony.
            return Task.FromResult(objGateway.GetAllGateways());
        }

        public void Create(Gateway Gateway)
        {
            objGateway.AddGateway(Gateway);
        }

        public Task<Gateway> Details(int id)
        {
            return Task.FromResult(objGateway.GetGatewayData(id));
        }

        public void Edit(Gateway Gateway)
        {
            objGateway.UpdateGateway(Gateway);
        }

        public void Delete(int id)
        {
            objGateway.DeleteGateway(id);
        }
     }
}
