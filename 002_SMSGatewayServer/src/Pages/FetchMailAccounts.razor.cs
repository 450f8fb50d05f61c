/*
 * Shows all mail accounts from MailAccountService and deletes one after a confirmation step.
 * DeleteConfirm stores the chosen account for the prompt, and DeleteMailAccount removes it by id
 * and then reloads the full list.
 */
using Microsoft.AspNetCore.Components;
using SMSGatewayServer.Data;
using SMSGatewayServer.Models;

namespace SMSGatewayServer.Pages
{
    public class MailAccountDataModel : ComponentBase
    {
        protected List<MailAccount> MailAccountsList = new List<MailAccount>();
        protected MailAccount MailAccount = new MailAccount();

        [Inject]
        protected MailAccountService MailAccountService { get; set; }

        protected override async Task OnInitializedAsync()
        {
            await GetMailAccount();
        }

        protected async Task GetMailAccount()
        {
            this.MailAccountsList = await MailAccountService.GetMailAccountList();
        }

        protected void DeleteConfirm(int MailAccountID)
        {
            // Null when the id is not in the loaded list.
            this.MailAccount = MailAccountsList.FirstOrDefault(x => x.Id == MailAccountID);
        }

        protected async Task DeleteMailAccount(int MailAccountID)
        {
            await Task.Run(() => this.MailAccountService.Delete(MailAccountID));
            // Reloads so the page reflects the store after the delete rather than removing the row
            // locally.
            await this.GetMailAccount();
        }
    }
}
