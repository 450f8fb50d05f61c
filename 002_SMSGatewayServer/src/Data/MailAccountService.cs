/*
 * Forwards create, read, update and delete of MailAccount records to an injected IMailAccount
 * store, keeping no state of its own besides that reference.
 */
using SMSGatewayServer.Interface;
using SMSGatewayServer.Models;

namespace SMSGatewayServer.Data
{
    public class MailAccountService
    {
        private readonly IMailAccount objMailAccount;

        public MailAccountService(IMailAccount _objMailAccount)
        {
            objMailAccount = _objMailAccount;
        }

        public Task<List<MailAccount>> GetMailAccountList()
        {

            return Task.FromResult(objMailAccount.GetAllMailAccounts());
        }

        public void Create(MailAccount MailAccount)
        {
            objMailAccount.AddMailAccount(MailAccount);
        }

        public Task<MailAccount> Details(int id)
        {
            // Task.FromResult receives the already fetched record, so the lookup blocks the
            // calling thread and its exceptions surface from this call rather than from awaiting.
            return Task.FromResult(objMailAccount.GetMailAccountData(id));
        }

        public void Edit(MailAccount MailAccount)
        {
            objMailAccount.UpdateMailAccount(MailAccount);
        }

        public void Delete(int id)
        {
            objMailAccount.DeleteMailAccount(id);
        }
     }
}
