/*
 * One form serves both adding and editing a front-end URL. A nonzero FrontendID route parameter
 * switches the title to Edit and loads that record. Saving updates when the record has an id and
 * inserts otherwise, then calls Init.FrontEndUrls and returns to the list page.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Http;
using SMSGatewayServer.Data;
using SMSGatewayServer.Models;

namespace SMSGatewayServer.Pages
{
    public class AddEditFrontendModel : ComponentBase
    {
        [Inject]
        protected FrontendsUrlService FrontendsUrlService { get; set; }

        [Inject]
        public NavigationManager UrlNavigationManager { get; set; }

        [Parameter]
        public int FrontendID { get; set; }

        protected string Title = "Add";
        public FrontendsUrl Frontend = new FrontendsUrl();

        protected override async Task OnParametersSetAsync()
        {
            // An id of 0 means add: the blank FrontendsUrl created with the field stays in place
            // and the title stays Add.
            if (FrontendID != 0)
            {
                Title = "Edit";
                this.Frontend = await this.FrontendsUrlService.Details(FrontendID);
            }
        }

        protected async Task SaveFrontend()
        {
            // The loaded record's Id, not the route parameter, decides between update and insert.
            if (Frontend.Id != 0)
            {
                await Task.Run(() => this.FrontendsUrlService.Edit(this.Frontend));
            }
            else
            {
                await Task.Run(() => this.FrontendsUrlService.Create(this.Frontend));
            }
            // Runs only after the write completes; an exception from the service skips both this
            // call and the navigation.
            Init.FrontEndUrls();
            this.Cancel();
        }

        public void Cancel()
        {
            this.UrlNavigationManager.NavigateTo("/fetchFrontends");
        }
    }
}
