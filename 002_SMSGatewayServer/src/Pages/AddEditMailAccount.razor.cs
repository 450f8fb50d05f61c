/*
 * One form adds or edits a mail account. A nonzero MailAccountID route parameter sets the title to
 * Edit and loads that account. Saving updates when the account has an Id and creates it otherwise,
 * then returns to the mail-account list.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Http;
using SMSGatewayServer.Data;
using SMSGatewayServer.Models;

namespace SMSGatewayServer.Pages
{
    public class AddEditMailAccountModel : ComponentBase
    {
        [Inject]
        protected MailAccountService MailAccountsService { get; set; }

        [Inject]
        public NavigationManager NavigationManager { get; set; }

        [Parameter]
        public int MailAccountID { get; set; }

        protected string Title = "Add";
        public MailAccount MailAccount = new MailAccount();

        protected override async Task OnParametersSetAsync()
        {
            // MailAccountID 0 keeps the blank MailAccount from the field initialiser and the Add
            // title.
            if (MailAccountID != 0)
            {
                Title = "Edit";
                this.MailAccount = await this.MailAccountsService.Details(MailAccountID);
            }
        }

        protected async Task SaveMailAccount()
        {
            // The record's own Id, not the route parameter, chooses between update and create.
            if (this.MailAccount.Id != 0)
            {
                await Task.Run(() => this.MailAccountsService.Edit(this.MailAccount));
            }
            else
            {
                await Task.Run(() => this.MailAccountsService.Create(this.MailAccount));
            }
            // No Init value is refreshed after a mail-account save; navigation follows the write
            // directly, and an exception from the service skips it.
            this.Cancel();
        }

        public void Cancel()
        {
            this.NavigationManager.NavigateTo("/fetchMailAccounts");
        }
    }
}
