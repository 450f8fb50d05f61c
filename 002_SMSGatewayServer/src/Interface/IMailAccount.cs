using Microsoft.AspNetCore.Mvc;
using SMSGatewayServer.Models;

namespace SMSGatewayServer.Interface
{
    public interface IMailAccount
    {
        /// <summary>
        /// Returns all MailAccount
        /// </summary>
        List<MailAccount> GetAllMailAccounts();

        /// <summary>
        /// Adds MailAccount
        /// </summary>
        void AddMailAccount(MailAccount MailAccount);

        /// <summary>
        /// Updates MailAccount
        /// </summary>
        void UpdateMailAccount(MailAccount MailAccount);

        /// <summary>
        /// Returns data for entered MailAccount
        /// </summary>
        MailAccount GetMailAccountData(int id);
        /// <summary>
        /// Deletes MailAccount from database
        /// </summary>
        void DeleteMailAccount(int id);

    }
}
