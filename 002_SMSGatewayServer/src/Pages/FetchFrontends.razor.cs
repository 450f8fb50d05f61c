/*
 * Lists front-end URLs, narrows them by a case-insensitive substring of Url, and deletes entries
 * after a confirmation step. The full list from FrontendsUrlService is kept in searchFrontendsData
 * while FrontendsList holds what is shown. Filtering and reset rebuild FrontendsList from the full
 * copy, and a delete reloads both from the service.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.JSInterop;
using SMSGatewayServer.Models;
using SMSGatewayServer.Data;
using UserManagement;

namespace SMSGatewayServer.Pages
{
    public class FrontendsURLDataModel : ComponentBase
    {
        protected List<FrontendsUrl> FrontendsList = new List<FrontendsUrl>();
        /// <summary>
        /// Unfiltered copy that is the same list instance as FrontendsList right after loading, so
        /// both must only be reassigned, never changed in place.
        /// </summary>
        protected List<FrontendsUrl> searchFrontendsData = new List<FrontendsUrl>();
        protected FrontendsUrl Frontend = new FrontendsUrl();
        protected string SearchString { get; set; } = string.Empty;

        [Inject]
        protected FrontendsUrlService FrontendsURLService { get; set; }

        protected override async Task OnInitializedAsync()
        {
            await GetFrontendsURL();
        }

        protected async Task GetFrontendsURL()
        {
            this.FrontendsList = await FrontendsURLService.GetFrontendsUrlList();
            this.searchFrontendsData = this.FrontendsList;
        }

        protected void FilterFrontends()
        {
            if (!string.IsNullOrEmpty(SearchString))
            {
                // Example: SearchString "api" keeps a Url containing "MyAPI" because case is
                // ignored; an empty SearchString takes the else branch and shows everything.
                this.FrontendsList = this.searchFrontendsData.Where(x => x.Url.Contains(SearchString, StringComparison.OrdinalIgnoreCase)).ToList();
            }
            else
            {
                this.FrontendsList = this.searchFrontendsData;
            }
        }

        protected void DeleteConfirm(int FrontendID)
        {
            // Holds the entry the confirmation shows; it is null when the id is not in the
            // displayed list.
            this.Frontend = FrontendsList.FirstOrDefault(x => x.Id == FrontendID);
        }

        protected async Task DeleteFrontendURL(int FrontendID)
        {
            await Task.Run(() => this.FrontendsURLService.Delete(FrontendID));
            // The reload sets FrontendsList to the full list again, while SearchString keeps its
            // text until FilterFrontends or ResetSearch runs.
            await this.GetFrontendsURL();
        }

        public void ResetSearch()
        {
            this.SearchString = string.Empty;
            this.FrontendsList = this.searchFrontendsData;
        }

    }
}
