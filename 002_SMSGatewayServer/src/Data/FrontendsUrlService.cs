/*
 * Exposes create, read, update and delete of FrontendsUrl records by forwarding each call to an
 * injected IFrontendsUrl store. Reads run synchronously and are wrapped in completed Tasks.
 */
using SMSGatewayServer.Interface;
using SMSGatewayServer.Models;

namespace SMSGatewayServer.Data
{
    public class FrontendsUrlService
    {
        private readonly IFrontendsUrl objFrontendsUrl;

        public FrontendsUrlService(IFrontendsUrl _objFrontendsUrl)
        {
            objFrontendsUrl = _objFrontendsUrl;
        }

        public Task<List<FrontendsUrl>> GetFrontendsUrlList()
        {
            return Task.FromResult(objFrontendsUrl.GetAllFrontendsUrls());
        }

        public void Create(FrontendsUrl FrontendsUrl)
        {
            objFrontendsUrl.AddFrontendsUrl(FrontendsUrl);
        }

        public Task<FrontendsUrl> Details(int id)
        {
            // The lookup runs before Task.FromResult, so any exception from the store is thrown at
            // this call instead of being stored in the returned Task.
            return Task.FromResult(objFrontendsUrl.GetFrontendsUrlData(id));
        }

        public void Edit(FrontendsUrl FrontendsUrl)
        {
            objFrontendsUrl.UpdateFrontendsUrl(FrontendsUrl);
        }

        public void Delete(int id)
        {
            objFrontendsUrl.DeleteFrontendsUrl(id);
        }
     }
}
