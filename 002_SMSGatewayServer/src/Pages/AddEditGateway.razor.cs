/*
 * One form adds or edits a gateway. A nonzero GatewayID route parameter sets the title to Edit and
 * loads the record. Saving updates or inserts depending on the record's Id, then calls
 * Init.GatewaysSettings and returns to the gateway list.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Http;
using SMSGatewayServer.Data;
using SMSGatewayServer.Models;

namespace SMSGatewayServer.Pages
{
    public class AddEditGatewayModel : ComponentBase
    {
        [Inject]
        protected GatewayService GatewaysService { get; set; }

        [Inject]
        public NavigationManager NavigationManager { get; set; }

        [Parameter]
        public int GatewayID { get; set; }

        protected string Title = "Add";
        public Models.Gateway Gateway = new Models.Gateway();

        protected override async Task OnParametersSetAsync()
        {
            // GatewayID 0 keeps the blank Gateway from the field initialiser and the Add title.
            if (GatewayID != 0)
            {
                Title = "Edit";
                this.Gateway = await this.GatewaysService.Details(GatewayID);
            }
        }

        protected async Task SaveGateway()
        {
            // An Id already set on the record means it came from the store, so it is updated; 0
            // means a new row is created.
            if (this.Gateway.Id != 0)
            {
                await Task.Run(() => this.GatewaysService.Edit(this.Gateway));
            }
            else
            {
                await Task.Run(() => this.GatewaysService.Create(this.Gateway));
            }
            // Called only after the write finishes; an exception from the service skips this call
            // and the navigation.
            Init.GatewaysSettings();
            this.Cancel();
        }

        public void Cancel()
        {
            this.NavigationManager.NavigateTo("/fetchGateways");
        }
    }
}
