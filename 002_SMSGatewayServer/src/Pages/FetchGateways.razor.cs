/*
 * Lists gateways, narrows them by a case-insensitive substring of their Url, and deletes entries
 * after a confirmation step. GatewaysList is what the page shows, and searchGatewaysData keeps the
 * full list from GatewayService. Filtering and reset rebuild the shown list from that copy, and a
 * delete reloads both from the service.
 */
using Microsoft.AspNetCore.Components;
using SMSGatewayServer.Data;
using SMSGatewayServer.Models;
using System.Collections.Generic;

namespace SMSGatewayServer.Pages
{
    public class GatewayDataModel : ComponentBase
    {
        protected List<Models.Gateway> GatewaysList = new List<Models.Gateway>();
        /// <summary>
        /// After loading this is the same list instance as GatewaysList, so the lists are only ever
        /// reassigned, never edited in place.
        /// </summary>
        protected List<Models.Gateway> searchGatewaysData = new List<Models.Gateway>();
        protected Models.Gateway Gateway = new Models.Gateway();
        protected string SearchString { get; set; } = string.Empty;

        [Inject]
        protected GatewayService GatewayService { get; set; }

        protected override async Task OnInitializedAsync()
        {
            await GetGateway();
        }

        protected async Task GetGateway()
        {
            this.GatewaysList = await GatewayService.GetGatewayList();
            this.searchGatewaysData = this.GatewaysList;
        }

        protected void FilterGateways()
        {
            if (!string.IsNullOrEmpty(SearchString))
            {
                // Example: "sms" keeps a gateway whose Url contains "SmsApi" because case is
                // ignored; an empty string takes the else branch and restores the full list.
                this.GatewaysList = this.searchGatewaysData.Where(x => x.Url.Contains(SearchString, StringComparison.OrdinalIgnoreCase)).ToList();
            }
            else
            {
                this.GatewaysList = this.searchGatewaysData;
            }
        }

        protected void DeleteConfirm(int GatewayID)
        {
            // Picks the gateway for the confirmation prompt from the shown list; null when the id
            // is not there.
            this.Gateway = GatewaysList.FirstOrDefault(x => x.Id == GatewayID);
        }

        protected async Task DeleteGateway(int GatewayID)
        {
            await Task.Run(() => this.GatewayService.Delete(GatewayID));
            // Reloading replaces both lists, so the shown list is unfiltered afterwards even if
            // SearchString still has text.
            await this.GetGateway();
        }

        public void ResetSearch()
        {
            this.SearchString = string.Empty;
            this.GatewaysList = this.searchGatewaysData;
        }

    }
}
