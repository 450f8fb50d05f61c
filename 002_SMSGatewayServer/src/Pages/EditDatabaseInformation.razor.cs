/*
 * Loads the database-information record when the component starts, lets the page edit it, and
 * saves it back through DatabaseInformationService. After a save it copies the record's
 * Write2SmslogOnly flag into Init.Write2SMSLogOnly.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Http;
using SMSGatewayServer.Models;
using System.Runtime;
using SMSGatewayServer.Data;

namespace SMSGatewayServer.Pages
{
    public class EditDatabaseInformationModel : ComponentBase
    {

        protected TableDatabaseInformation DatabaseInformation = new TableDatabaseInformation();

        [Inject]
        public NavigationManager NavigationManager { get; set; }

        [Inject]
        protected DatabaseInformationService DatabaseInformationService { get; set; }

        protected override async Task OnInitializedAsync()
        {
            await GetDatabaseInformation();
        }

        protected async Task GetDatabaseInformation()
        {
            DatabaseInformation = await DatabaseInformationService.GetDatabaseInformation();
        }

        protected async Task SaveDatabaseInformation()
        {
            // The edit runs on a thread-pool thread through Task.Run, and the Init flag is set
            // only after it completes, so an exception from Edit leaves Init.Write2SMSLogOnly
            // unchanged.
            await Task.Run( () => DatabaseInformationService.Edit( this.DatabaseInformation ));

            Init.Write2SMSLogOnly = this.DatabaseInformation.Write2SmslogOnly;
        }

    }
}
