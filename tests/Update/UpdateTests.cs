/*
 * Runs Update against new databases and compares a text snapshot of the result with Schema112.
 * There are four runs: an empty database run twice, a hand-built version 1.0.0 database, a port
 * with no server listening, and a lookup of an embedded script. Schema() builds the snapshot from
 * INFORMATION_SCHEMA columns, foreign keys, one named index and the Table_DatabaseInformation
 * rows. Any change in tables, columns, keys or the first-row settings that Update writes must
 * therefore be made in Schema112 too.
 */
using System.Net;
using System.Net.Sockets;
using Microsoft.Data.SqlClient;

namespace Tests;

public class UpdateTests
{
    /// <summary>
    /// Each table line lists its columns sorted case-insensitively. Next comes a line of foreign
    /// key names plus SMSLog_Index1. The last line holds Table_DatabaseInformation values in query
    /// order: DatabaseVersion, UserName, Password, Days2KeepLogEntries, Write2SMSLogOnly,
    /// LocalNumberLength, CountryCode.
    /// </summary>
    private const string Schema112 = """
        FrontendsURL: ID URL
        Gateways: ID ModemType Password URL UserName
        MailAccounts: Description ID MailAccountFrom MailAccountMailServer MailAccountPassword MailAccountTo MailAccountUserName PortNumber UseSSL
        SMSLog: Gateway_ID ID Message ModemType SendToPhone SMS_ID Status WhenSent WhenSubmitted
        SMSReceiveLog: ID Message ModemType PhoneNumber ReceivedFromGateway Status WhenWritten2DB
        Table_DatabaseInformation: CountryCode DatabaseVersion Days2KeepLogEntries LocalNumberLength Number Password UserName Write2SMSLogOnly
        WebServicesSettings: AnonymousPassword AnonymousUserName ID
        FK_SMSLog_Gateways SMSLog_Index1
        1.1.2 admin admin 100 False 8 45
        """;

    /// <summary>
    /// Reads every result set of the batch, turning each value into text with Convert.ToString.
    /// NULL becomes "" and a bit becomes "True" or "False". A batch with no result sets gives an
    /// empty list.
    /// </summary>
    private static async Task<List<string[]>> Query(string Database, string SQLStr)
    {
        using SqlConnection Connection = new(SqlServerStandIn.ConnectionString(Database));
        await Connection.OpenAsync();
        using SqlDataReader Reader = await new SqlCommand(SQLStr, Connection).ExecuteReaderAsync();
        List<string[]> Rows = [];
        do
        {
            while (await Reader.ReadAsync())
            {
                Rows.Add(Enumerable.Range(0, Reader.FieldCount).Select(i => Convert.ToString(Reader[i])).ToArray());
            }
        }
        while (await Reader.NextResultAsync());
        return Rows;
    }

    private static async Task<string> Schema(string Database)
    {
        // Sorting by table, then column, ignoring case keeps the snapshot independent of the
        // server's order. GroupBy keeps first-seen order, so the sort survives the grouping.
        var Columns = (await Query(Database, "Select TABLE_NAME, COLUMN_NAME From INFORMATION_SCHEMA.COLUMNS")).OrderBy(x => x[0], StringComparer.OrdinalIgnoreCase).ThenBy(x => x[1], StringComparer.OrdinalIgnoreCase);
        // Of all indexes, only SMSLog_Index1 is looked up by name. Other indexes do not appear in
        // the snapshot.
        var Names = (await Query(Database, "Select name From sys.foreign_keys")).Concat(await Query(Database, "Select name From sys.indexes Where name = 'SMSLog_Index1'"));
        var Information = await Query(Database, "Select DatabaseVersion, UserName, Password, Days2KeepLogEntries, Write2SMSLogOnly, LocalNumberLength, CountryCode From Table_DatabaseInformation");
        // Lines are joined with "\n", which is why Schema112 is compared after
        // ReplaceLineEndings("\n").
        return string.Join("\n", Columns.GroupBy(x => x[0]).Select(x => x.Key + ": " + string.Join(" ", x.Select(y => y[1])))
            .Append(string.Join(" ", Names.Select(x => x[0]))).Concat(Information.Select(x => string.Join(" ", x))));
    }

    [Fact]
    public async Task EmptyDatabase_GetsEveryTableAndFirstRows_SecondRunChangesNothing()
    {
        SqlServerStandIn.EnsureStarted();
        string Database = SqlServerStandIn.NewDatabase("U1");
        var (ExitCode, Log) = await UpdateRunner.RunAsync(Database);
        Assert.Equal(0, ExitCode);
        Assert.Contains("(Make tables) Start", Log);
        Assert.Contains("(Make tables) Finished", Log);
        Assert.Equal(Schema112.ReplaceLineEndings("\n"), await Schema(Database));
        string[] WebService = (await Query(Database, "Select AnonymousUserName, AnonymousPassword From WebServicesSettings")).Single();
        Assert.Equal("WebserviceUser", WebService[0]);
        // The anonymous password is generated, so only its length of at least 16 is checked.
        Assert.True(WebService[1].Length >= 16);

        // A second run must leave the schema and the generated login exactly as they were.
        Assert.Equal(0, (await UpdateRunner.RunAsync(Database)).ExitCode);
        Assert.Equal(Schema112.ReplaceLineEndings("\n"), await Schema(Database));
        Assert.Equal(WebService, (await Query(Database, "Select AnonymousUserName, AnonymousPassword From WebServicesSettings")).Single());

        // Inserts a gateway and an SMSLog row that refers to it through Scope_Identity(), then
        // deletes the gateway. An empty SMSLog afterwards shows the foreign key cascades deletes.
        await Query(Database, "Insert Into Gateways (URL) Values ('http://127.0.0.1/'); Insert Into SMSLog (Gateway_ID, WhenSubmitted) Values (Scope_Identity(), GetDate()); Delete Gateways");
        Assert.Equal("0", (await Query(Database, "Select Count(*) From SMSLog")).Single()[0]);
    }

    [Fact]
    public async Task Version100Database_IsUpgradedTo112()
    {
        SqlServerStandIn.EnsureStarted();
        string Database = SqlServerStandIn.NewDatabase("U2");
        // Builds a version 1.0.0 database by hand. It has a Mail_ID column with index IX_Mail, an
        // index IX_Version, a MailAccounts table with an older column and one row, and no
        // ModemType columns anywhere.
        await Query(Database, """
            Create Table Table_DatabaseInformation (Number Int Identity(1, 1) Not Null Primary Key, DatabaseVersion NVarChar(250) Null, Mail_ID Int Null)
            Insert Into Table_DatabaseInformation (DatabaseVersion, Mail_ID) Values ('1.0.0', 1)
            Create Index IX_Mail On Table_DatabaseInformation (Mail_ID)
            Create Index IX_Version On Table_DatabaseInformation (DatabaseVersion)
            Create Table MailAccounts (ID Int Identity(1, 1) Not Null Primary Key, MailServer NVarChar(250) Null)
            Insert Into MailAccounts (MailServer) Values ('mail')
            Create Table Gateways (ID Int Identity(1, 1) Not Null Primary Key, URL NVarChar(100) Null, UserName NVarChar(100) Null, Password NVarChar(100) Null)
            Insert Into Gateways (URL) Values ('http://127.0.0.1/')
            Create Table SMSLog (ID Int Identity(1, 1) Not Null Primary Key, Gateway_ID Int Null, SMS_ID Int Null, SendToPhone NVarChar(100) Null, Message NVarChar(2048) Null, WhenSubmitted DateTime Not Null, WhenSent DateTime Null, Status Int Not Null Default(-1))
            Insert Into SMSLog (Gateway_ID, SendToPhone, Message, WhenSubmitted) Values (1, '12345678', 'Test', GetDate())
            Create Table SMSReceiveLog (ID Int Identity(1, 1) Not Null Primary Key, PhoneNumber NVarChar(50) Null, Message NVarChar(1024) Null, ReceivedFromGateway DateTime Null, WhenWritten2DB DateTime Null Default(GetDate()), Status NVarChar(1024) Null)
            Insert Into SMSReceiveLog (PhoneNumber, Message) Values ('12345678', 'Test')
            """);

        var (ExitCode, Log) = await UpdateRunner.RunAsync(Database);
        Assert.Equal(0, ExitCode);
        Assert.Contains("(1.1.2)", Log);
        Assert.Equal(Schema112.ReplaceLineEndings("\n"), await Schema(Database));
        // Existing rows must get ModemType 0 in all three tables, and the old MailAccounts row
        // must be gone.
        Assert.Equal(new[] { "0", "0", "0", "0" }, (await Query(Database, "Select (Select ModemType From Gateways), (Select ModemType From SMSLog), (Select ModemType From SMSReceiveLog), (Select Count(*) From MailAccounts)")).Single());
        // IX_Mail must be dropped together with Mail_ID, which Schema112 no longer has. IX_Version
        // must stay.
        Assert.Equal("IX_Version", (await Query(Database, "Select name From sys.indexes Where name In ('IX_Mail', 'IX_Version')")).Single()[0]);
    }

    [Fact]
    public async Task NoServer_ReasonIsLoggedAndItExits()
    {
        // The port was free a moment ago and nothing listens on it now. Update must log the
        // connection failure, exit with code 0 and never start making tables.
        TcpListener Listener = new(IPAddress.Loopback, 0);
        Listener.Start();
        int Port = ((IPEndPoint)Listener.LocalEndpoint).Port;
        Listener.Stop();
        var (ExitCode, Log) = await UpdateRunner.RunAsync("U3_" + Guid.NewGuid().ToString("N"), "127.0.0.1," + Port);
        Assert.Equal(0, ExitCode);
        Assert.Contains("(Can not connect to SQL server, Reason:)", Log);
        Assert.DoesNotContain("(Make tables) Start", Log);
    }

    [Fact]
    public async Task FindTableName_ReadsScriptsByTheirResourceNames()
    {
        // Array.Find gives null if no resource name ends with TA_Gateways.sql.
        string Item = Array.Find(Update.Tools.ResourceFiles, x => x.EndsWith("TA_Gateways.sql"));
        Assert.Contains("Gateways", await Update.Tools.ReadSQLFile(Item));
    }
}
