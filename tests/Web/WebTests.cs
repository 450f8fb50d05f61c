/*
 * Drives the running web app through HTTP requests and bUnit-rendered pages: log-in, the list and
 * edit pages, database settings, the INI file page and error pages. All tests share one WebFixture
 * and the static Init, so each test uses its own name prefix and checks that Init follows every
 * save.
 */
using System.Net;
using System.Net.Sockets;
using System.Text.Encodings.Web;
using Bunit;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.Extensions.DependencyInjection;
using SMSGatewayServer;
using SMSGatewayServer.Pages;
using SMSGatewayServer.Pages.Gateway;
using SMSGatewayServer.Pages.IniFile;

namespace Tests;

public class WebTests(WebFixture Web) : IClassFixture<WebFixture>
{
    /// <summary>
    /// Fills the editable inputs and selects in page order, one value each, and then submits.
    /// Fields past the given values keep what the form loaded, so an edit can change only the first
    /// field.
    /// </summary>
    private static async Task Save<T>(IRenderedComponent<T> Form, params object[] Values) where T : IComponent
    {
        for (int i = 0; i < Values.Length; i++)
        {
            await Form.FindAll("input:not([readonly]), select")[i].ChangeAsync(Values[i]);
        }
        await Form.Find("form").SubmitAsync(new EventArgs());
    }

    private static async Task Delete<T>(IRenderedComponent<T> List, string Text) where T : IComponent
    {
        // Single needs exactly one matching row. The row's danger button opens a confirmation, and
        // its #confirm button carries out the delete.
        await List.FindAll("tbody tr").Single(Row => Row.TextContent.Contains(Text)).QuerySelector(".btn-danger")!.ClickAsync(new());
        await List.Find("#confirm").ClickAsync(new());
        Assert.DoesNotContain(Text, List.Markup);
    }

    private static int Id<T>(IRenderedComponent<T> List, string Text) where T : IComponent =>
        int.Parse(List.FindAll("tbody tr").Single(Row => Row.TextContent.Contains(Text)).QuerySelector("td")!.TextContent);

    [Fact]
    public async Task Start_LoadsInit_OrShowsWhyTheServerCannotBeReached()
    {
        // The snapshot the fixture took at startup: the seeded gateway and front end, the
        // web-service user name, a password of at least 16 characters, and the seeded
        // Write2SMSLogOnly.
        Assert.Equal("True|http://w1-gateway Teltonika|http://w1-frontend|WebserviceUser|True|True", Web.Started);

        // Port 0 makes the system pick a free port, and once the listener stops nothing answers
        // there.
        TcpListener Free = new(IPAddress.Loopback, 0);
        Free.Start();
        int Port = ((IPEndPoint)Free.LocalEndpoint).Port;
        Free.Stop();
        // Init is static and shared by every host, so its connections are closed before a second
        // host starts with the unreachable address.
        Init.SMSGatewayServer.CloseSQLConnections();
        Web.WriteIni(SqlServerStandIn.Server.Split(',')[0] + "," + Port, SqlServerStandIn.Password);
        try
        {
            await using WebApplicationFactory<App> Unreachable = new();
            string Html = await Unreachable.CreateClient().GetStringAsync("/");
            Assert.False(Init.DBConnected);
            Assert.NotEmpty(Init.ErrorMessage);
            Assert.Contains(HtmlEncoder.Default.Encode(Init.ErrorMessage), Html);
        }
        finally
        {
            // Restores the working INI file and reconnects Init, because later tests in the class
            // rely on the same static state.
            Web.WriteIni(SqlServerStandIn.Server, SqlServerStandIn.Password);
            await Init.Start();
        }
    }

    private static async Task<string> LogIn(HttpClient Client, string Password) =>
        await (await Client.PostAsync("/Account/login", new FormUrlEncodedContent(new Dictionary<string, string> { ["username"] = "admin", ["password"] = Password }))).Content.ReadAsStringAsync();

    [Fact]
    public async Task LogIn_LogOut_AndAWrongPasswordShowsTheError()
    {
        HttpClient Client = Web.Factory.CreateClient();
        string Page = await Client.GetStringAsync("/fetchGateways");
        Assert.DoesNotContain("w1-gateway", Page);
        // Without a login the page shows the login form instead of the gateway data.
        Assert.Contains("action=\"Account/login\" method=\"post\"", Page);

        // Credentials in a GET query string don't log in; only the POST in LogIn does.
        Assert.DoesNotContain("Logout", await Client.GetStringAsync("/Account/login?username=admin&password=admin"));
        Assert.Contains("Logout", await LogIn(Client, "admin"));
        Assert.Contains("w1-gateway", await Client.GetStringAsync("/fetchGateways"));
        Assert.DoesNotContain("Logout", await Client.GetStringAsync("/Account/logout?returnUrl=/"));
        Assert.Contains("Wrong username or password", await LogIn(Client, "wrong"));
    }

    [Fact]
    public async Task Gateways_AddEditFilterDelete_AndInitGatewaysFollows()
    {
        using BunitContext Context = Web.Bunit();
        // The values fill the URL, user name, password and modem type in form order.
        await Save(Context.Render<AddEditGatewayData>(), "http://w3-alpha", "user", "pass", "Teltonika");
        await Save(Context.Render<AddEditGatewayData>(), "http://w3-beta", "user", "pass", "Huawei");
        int ID = Init.Gateways.Single(g => g.URL == "http://w3-alpha").ID;
        // Passing GatewayID opens the existing row for editing. Only the URL changes, so the modem
        // type must stay Teltonika.
        await Save(Context.Render<AddEditGatewayData>(p => p.Add(x => x.GatewayID, ID)), "http://w3-gamma");
        Assert.Contains(Init.Gateways, g => g.ID == ID && g.URL == "http://w3-gamma" && g.ModemType == UMS.Common.SMS.ModemTypes.Teltonika);
        Assert.Contains(Init.Gateways, g => g.URL == "http://w3-beta" && g.ModemType == UMS.Common.SMS.ModemTypes.Huawei);

        var List = Context.Render<FetchGateways>();
        // The upper-case search still matches both w3- URLs while leaving out the seeded w1
        // gateway.
        await List.Find("#search").ChangeAsync("W3-");
        await List.Find("#filter").ClickAsync(new());
        Assert.Equal(2, List.FindAll("tbody tr").Count);
        await Delete(List, "w3-beta");
        Assert.DoesNotContain(Init.Gateways, g => g.URL == "http://w3-beta");
    }

    [Fact]
    public async Task FrontendUrls_AddEditFilterDelete_AndInitFrontEndsFollows()
    {
        using BunitContext Context = Web.Bunit();
        await Save(Context.Render<AddEditFrontend>(), "http://w4-alpha");
        await Save(Context.Render<AddEditFrontend>(), "http://w4-beta");
        var List = Context.Render<FetchFrontends>();
        await Save(Context.Render<AddEditFrontend>(p => p.Add(x => x.FrontendID, Id(List, "w4-alpha"))), "http://w4-gamma");
        // The edited entry keeps alpha's place, ahead of beta.
        Assert.Equal(["http://w1-frontend", "http://w4-gamma", "http://w4-beta"], Init.FrontEnds);

        List = Context.Render<FetchFrontends>();
        await List.Find("#search").ChangeAsync("W4-");
        await List.Find("#filter").ClickAsync(new());
        Assert.Equal(2, List.FindAll("tbody tr").Count);
        await Delete(List, "w4-beta");
        Assert.Equal(["http://w1-frontend", "http://w4-gamma"], Init.FrontEnds);
    }

    [Fact]
    public async Task MailAccounts_AddEditDelete()
    {
        using BunitContext Context = Web.Bunit();
        // Eight values fill the form's fields in order, including the port, which the list row
        // must then show.
        await Save(Context.Render<AddEditMailAccount>(), "W5 account", "from@test", "to@test", "smtp.test", "user", "pass", "587", true);
        var List = Context.Render<FetchMailAccounts>();
        Assert.Contains("587", List.FindAll("tbody tr").Single(Row => Row.TextContent.Contains("W5 account")).TextContent);
        // Only the description changes, so after a new render the old name must be gone.
        await Save(Context.Render<AddEditMailAccount>(p => p.Add(x => x.MailAccountID, Id(List, "W5 account"))), "W5 edited");

        List = Context.Render<FetchMailAccounts>();
        Assert.DoesNotContain("W5 account", List.Markup);
        await Delete(List, "W5 edited");
    }

    [Fact]
    public async Task WebServiceSettings_AddEditDelete_AndASaveSetsTheWebServiceLogin()
    {
        using BunitContext Context = Web.Bunit();
        var Form = Context.Render<AddEditWebServicesSettings>();
        // The form opens with a generated password already filled in. Save sets only the user
        // name, so the generated value is what gets stored.
        string Generated = Form.Find("#AnonymousPassword").GetAttribute("value")!;
        Assert.True(Generated.Length >= 16);
        await Save(Form, "w6-user");
        Assert.Equal(("w6-user", Generated), (Init.WebServiceUserName, Init.WebServicePassword));

        var List = Context.Render<FetchWebServicesSettings>();
        // When editing, both the user name and the password are filled, and Init follows again.
        await Save(Context.Render<AddEditWebServicesSettings>(p => p.Add(x => x.WebServicesSettingsID, Id(List, "w6-user"))), "w6-user", "w6-pass");
        Assert.Equal(("w6-user", "w6-pass"), (Init.WebServiceUserName, Init.WebServicePassword));
        await Delete(Context.Render<FetchWebServicesSettings>(), "w6-user");
    }

    [Fact]
    public async Task DatabaseInformation_SaveChangesDaysAndWrite2SMSLogOnly_WhichSendSMSThenOnlyLogs()
    {
        using BunitContext Context = Web.Bunit();
        var Page = Context.Render<EditDatabaseInformation>();
        // Flipping the current checkbox state makes the save a real change, whatever the database
        // held before.
        bool Write2SMSLogOnly = !Page.Find("#Write2SmslogOnly").HasAttribute("checked");
        await Page.Find("#Days2KeepLogEntries").ChangeAsync("7");
        await Page.Find("#Write2SmslogOnly").ChangeAsync(Write2SMSLogOnly);
        await Page.Find("form").SubmitAsync(new EventArgs());
        Assert.Equal(Write2SMSLogOnly, Init.Write2SMSLogOnly);

        Page = Context.Render<EditDatabaseInformation>();
        Assert.Equal("7", Page.Find("#Days2KeepLogEntries").GetAttribute("value"));
        Assert.Equal(Write2SMSLogOnly, Page.Find("#Write2SmslogOnly").HasAttribute("checked"));

        // Write2SMSLogOnly is set again so the SendSMS call below is only logged.
        await Page.Find("#Write2SmslogOnly").ChangeAsync(true);
        await Page.Find("form").SubmitAsync(new EventArgs());
        HttpResponseMessage Sent = await Web.Factory.CreateClient().PostAsync("api/SMS/SendSMS", new FormUrlEncodedContent(new Dictionary<string, string>
            { ["Username"] = Init.WebServiceUserName, ["Password"] = Init.WebServicePassword, ["MobilePhone"] = "4512345678", ["Message"] = "Only logged" }));
        Assert.Equal(HttpStatusCode.OK, Sent.StatusCode);
        // The response body is the new SMSLog ID. A status of -1 marks a log-only entry, as the
        // worker test also expects.
        Assert.Equal(-1, await Init.SMSGatewayServer.GetSMSLogStatus(long.Parse(await Sent.Content.ReadAsStringAsync())));
    }

    [Fact]
    public async Task IniFile_TestShowsSuccessOrTheError_SaveWritesReconnectsAndGoesHome()
    {
        using BunitContext Context = Web.Bunit();
        var Page = Context.Render<IniFileData>();
        // The form fills in asynchronously, so the test waits until the server address appears.
        Page.WaitForState(() => Page.Markup.Contains(SqlServerStandIn.Server));
        await Page.Find("button.btn-light").ClickAsync(new());
        Assert.Equal("Success", Page.Find("#errormessage").TextContent);
        await Page.Find("input[type=password]").ChangeAsync("wrong");
        await Page.Find("button.btn-light").ClickAsync(new());
        Assert.Contains("Login failed", Page.Find("#errormessage").TextContent);

        // Deleting the INI file and clearing DBConnected return the app to an unconfigured state
        // before the page is saved again.
        File.Delete(AppContext.BaseDirectory + "UserManagement.ini");
        Init.DBConnected = false;
        Context.Services.GetRequiredService<NavigationManager>().NavigateTo("IniFile");
        await Page.Find("input[type=password]").ChangeAsync(SqlServerStandIn.Password);
        await Page.Find("form").SubmitAsync(new EventArgs());
        // The save must write a new INI file naming the fixture's database, reconnect, and
        // navigate to the home page.
        Assert.Contains("Database=" + Web.Database, File.ReadAllText(AppContext.BaseDirectory + "UserManagement.ini"));
        Assert.True(Init.DBConnected);
        Assert.Equal(Context.Services.GetRequiredService<NavigationManager>().BaseUri, Context.Services.GetRequiredService<NavigationManager>().Uri);
    }

    [Fact]
    public async Task ErrorPages_ShowTheRequestIdOrTheText()
    {
        HttpClient Client = Web.Factory.CreateClient();
        Assert.Contains("Request ID:", await Client.GetStringAsync("/Error"));
        Assert.Contains("some text", await Client.GetStringAsync("/Error/some text"));
    }
}
