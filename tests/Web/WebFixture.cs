/*
 * Sets up the web app once per test class. It creates and updates a new database, seeds it, writes
 * the INI file, starts the host, and records in Started what the app loaded into Init at startup.
 */
using Bunit;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.Data.SqlClient;
using Microsoft.Extensions.DependencyInjection;
using SMSGatewayServer;

namespace Tests;

/// <summary>The web app in the test host on a fresh 1.1.2 database holding one gateway and one front end, its INI file in the host's base folder where the app reads it.</summary>
public class WebFixture : IAsyncLifetime
{
    public WebApplicationFactory<App> Factory;
    public string Database;
    public string Started;

    public void WriteIni(string Server, string Password) =>
        new UserManagement.UserManagement { PathToIniFile = AppContext.BaseDirectory }.WriteIniFile(Server, Database, SqlServerStandIn.User, Password, false);

    public BunitContext Bunit()
    {
        BunitContext Context = new();
        // Components rendered by bUnit resolve any service they don't register themselves from a
        // new scope of the running host.
        Context.Services.AddFallbackServiceProvider(Factory.Services.CreateScope().ServiceProvider);
        return Context;
    }

    public async Task InitializeAsync()
    {
        SqlServerStandIn.EnsureStarted();
        Database = SqlServerStandIn.NewDatabase("Web");
        (int ExitCode, string Log) = await UpdateRunner.RunAsync(Database);
        Assert.True(ExitCode == 0, Log);
        using (SqlConnection Connection = new(SqlServerStandIn.ConnectionString(Database)))
        {
            await Connection.OpenAsync();
            // The expected Started string shows ModemType 3 as Teltonika and Write2SMSLogOnly as
            // True.
            await new SqlCommand("Insert Into Gateways (URL, ModemType) Values ('http://w1-gateway', 3); Insert Into FrontendsURL (URL) Values ('http://w1-frontend'); Update Table_DatabaseInformation Set Write2SMSLogOnly = 1", Connection).ExecuteNonQueryAsync();
        }
        WriteIni(SqlServerStandIn.Server, SqlServerStandIn.Password);
        Factory = new WebApplicationFactory<App>();
        // Reading Services builds and starts the host, which runs the app's startup and fills
        // Init, so Started must be read only after this line.
        _ = Factory.Services;
        // The password is checked only for a length of at least 16, not for its value.
        Started = string.Join("|", Init.DBConnected, string.Join(",", Init.Gateways.Select(g => $"{g.URL} {g.ModemType}")), string.Join(",", Init.FrontEnds), Init.WebServiceUserName, Init.WebServicePassword.Length >= 16, Init.Write2SMSLogOnly);
    }

    public async Task DisposeAsync()
    {
        await Factory.DisposeAsync();
        Init.SMSGatewayServer.CloseSQLConnections();
    }
}
