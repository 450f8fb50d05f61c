using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using Microsoft.AspNetCore.Builder;
using Microsoft.Data.SqlClient;
using Microsoft.Extensions.Configuration;

namespace Tests;

/// <summary>The built web app started as its users run it (own folder, INI file, 127.0.0.1), two gateway and two front-end stand-ins, on a fresh 1.1.2 database.</summary>
public class ApiFixture : IAsyncLifetime
{
    public readonly HttpClient Client = new() { Timeout = TimeSpan.FromSeconds(60) };
    public WebApplication[] Gateways, Frontends;
    public string Database, UserName, Password;
    private Process WebApp;
    private string Bin;

    /// <summary>
    /// Turns alternating key/value strings into configuration: ("Port", "0") gives Port=0. An odd
    /// count leaves a one-element chunk whose p[1] throws, and a repeated key makes ToDictionary
    /// throw.
    /// </summary>
    private static IConfiguration Settings(params string[] KeyValues) =>
        new ConfigurationBuilder().AddInMemoryCollection(KeyValues.Chunk(2).ToDictionary(p => p[0], p => p[1])).Build();

    /// <summary>
    /// Opens a new connection to this fixture's database on each call. Returns null when the query
    /// yields no row.
    /// </summary>
    public async Task<object[]> Row(string SQLStr, params object[] Values)
    {
        using SqlConnection Connection = new(SqlServerStandIn.ConnectionString(Database));
        await Connection.OpenAsync();
        return await SqlServerStandIn.Row(Connection, SQLStr, Values);
    }

    public async Task<HttpResponseMessage> Post(string Path, params string[] KeyValues) =>
        await Client.PostAsync(Path, new FormUrlEncodedContent(KeyValues.Chunk(2).ToDictionary(p => p[0], p => p[1])));

    public async Task InitializeAsync()
    {
        SqlServerStandIn.EnsureStarted();
        Database = SqlServerStandIn.NewDatabase("Api");
        (int ExitCode, string Log) = await UpdateRunner.RunAsync(Database);
        Assert.True(ExitCode == 0, Log);
        // Port 0 leaves the port to be chosen when the app binds. The inserts below use the
        // address read back from Urls.First().
        Gateways = [SmsGateway.Gateway.Start(Settings("Port", "0", "UserName", "user1", "Password", "pass1", "SecondsUntilSent", "0")),
                    SmsGateway.Gateway.Start(Settings("Port", "0", "UserName", "user2", "Password", "pass2", "SecondsUntilSent", "0"))];
        // "Numbers:0" is the configuration path of the first array element, so each front-end
        // knows exactly one number. The tests rely on 4522222222 being known only to Frontends[1].
        Frontends = [UmsFrontend.Frontend.Start(Settings("Port", "0", "Numbers:0", "4511111111")),
                     UmsFrontend.Frontend.Start(Settings("Port", "0", "Numbers:0", "4522222222"))];
        for (int i = 0; i < 2; i++)
        {
            // The credentials user{i+1}/pass{i+1} match the Settings above. Tests later find a
            // gateway as Gateways[Gateway_ID - 1], which assumes the identity IDs come out as 1
            // and 2 in insert order on the fresh table.
            await Row("Insert Into Gateways (URL, UserName, Password, ModemType) Values (@p0, @p1, @p2, 3)", Gateways[i].Urls.First(), $"user{i + 1}", $"pass{i + 1}");
            await Row("Insert Into FrontendsURL (URL) Values (@p0)", Frontends[i].Urls.First());
        }
        // Update fills WebServicesSettings, and this login is the one every API call in the tests
        // sends.
        object[] Login = await Row("Select Top(1) AnonymousUserName, AnonymousPassword From WebServicesSettings Order By ID");
        (UserName, Password) = ((string)Login[0], (string)Login[1]);

        // The folder is named after the unique database name, so parallel fixtures don't share it.
        Bin = Path.Combine(Path.GetTempPath(), Database, "web") + Path.DirectorySeparatorChar;
        UpdateRunner.CopyProgram("002_SMSGatewayServer", Bin);
        new UserManagement.UserManagement { PathToIniFile = Bin }.WriteIniFile(SqlServerStandIn.Server, Database, SqlServerStandIn.User, SqlServerStandIn.Password, false);
        // Binding to port 0 makes the OS pick a free port. The listener is stopped straight away,
        // so the web app can bind to that same port.
        TcpListener Free = new(IPAddress.Loopback, 0);
        Free.Start();
        Client.BaseAddress = new Uri($"http://127.0.0.1:{((IPEndPoint)Free.LocalEndpoint).Port}");
        Free.Stop();
        // DOTNET_HOST_PATH names the running dotnet host when it is set; otherwise "dotnet" is
        // looked up on PATH.
        WebApp = Process.Start(new ProcessStartInfo(Environment.GetEnvironmentVariable("DOTNET_HOST_PATH") ?? "dotnet", $"SMSGatewayServer.dll --urls {Client.BaseAddress.ToString().TrimEnd('/')}") { WorkingDirectory = Bin });
        // Waits for the web app to come up. Any HTTP response, even an error status, ends the
        // loop; only a failed connection retries. That allows 120 retries 500 ms apart (about 60
        // s), after which the filter is false and the exception fails the fixture.
        for (int i = 0; ; i++)
        {
            try
            {
                await Post("api/SMS/GetSMSErrorCode");
                break;
            }
            catch (HttpRequestException) when (i < 120)
            {
                await Task.Delay(500);
            }
        }
    }

    public async Task DisposeAsync()
    {
        // Kill(true) ends the whole process tree. WaitForExit lets the folder delete below find no
        // file still in use.
        WebApp?.Kill(true);
        WebApp?.WaitForExit();
        // Bin is still null if InitializeAsync failed before the program was copied.
        if (Bin != null) Directory.Delete(Bin, true);
        foreach (WebApplication App in (Gateways ?? []).Concat(Frontends ?? []))
        {
            await App.StopAsync();
        }
    }
}
