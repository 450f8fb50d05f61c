/*
 * Checks the user name and password sent by LoginControl against Table_DatabaseInformation and
 * signs in with a cookie. A wrong pair goes to the Error component with the reason.
 * The form is posted (no credentials in the URL); the Blazor circuit renders it without an antiforgery token.
 */
using System.Security.Claims;
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Authentication.Cookies;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;
using SMSGatewayServer.Interface;
using SMSGatewayServer.Models;

namespace SMSGatewayServer.Pages.Account
{
    [IgnoreAntiforgeryToken]
    public class LoginModel : PageModel
    {
        private readonly IDatabaseInformation objDatabaseInformation;

        public LoginModel(IDatabaseInformation _objDatabaseInformation)
        {
            objDatabaseInformation = _objDatabaseInformation;
        }

        public async Task<IActionResult> OnPostAsync(string username, string password)
        {
            TableDatabaseInformation DatabaseInformation = objDatabaseInformation.GetDatabaseInformation();
            if (!string.Equals(username, DatabaseInformation.UserName, StringComparison.OrdinalIgnoreCase) || password != DatabaseInformation.Password)
            {
                return LocalRedirect("/Error/" + Uri.EscapeDataString("Wrong username or password, please try again"));
            }
            ClaimsIdentity Identity = new ClaimsIdentity(new[] { new Claim(ClaimTypes.Name, username) }, CookieAuthenticationDefaults.AuthenticationScheme);
            await HttpContext.SignInAsync(CookieAuthenticationDefaults.AuthenticationScheme, new ClaimsPrincipal(Identity));
            return LocalRedirect("/");
        }
    }
}
