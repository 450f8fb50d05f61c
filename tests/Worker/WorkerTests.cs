/*
 * Runs the built SMSServer as a separate process against a freshly updated database. Test gateways
 * run in-process, and the mail test adds a local SMTP server. Each test seeds rows, lets the
 * worker run to exit, then checks SMSLog, the worker's log and any mail received.
 */
using System.Diagnostics;
using System.Net;
using Microsoft.AspNetCore.Builder;
using Microsoft.Data.SqlClient;
using netDumbster.smtp;
using SmsGateway;

namespace Tests.Worker
{
    public class WorkerTests
    {
        private static async Task<SqlConnection> NewDatabaseAsync(string Prefix)
        {
            SqlServerStandIn.EnsureStarted();
            string Database = SqlServerStandIn.NewDatabase(Prefix);
            Assert.Equal(0, (await UpdateRunner.RunAsync(Database)).ExitCode);
            // Returns an opened connection built from the four server values set here, without any
            // INI file.
            return await new UserManagement.UserManagement { StudentsServer = SqlServerStandIn.Server, StudentsServerDataBaseName = Database, StudentsServerUser = SqlServerStandIn.User, StudentsServerPassword = SqlServerStandIn.Password }.Connect2SQLServerNoErrorHandlingAsync();
        }

        /// <summary>
        /// Port 0 lets the system choose a free port, which is read back later from Urls.
        /// </summary>
        private static WebApplication StartGateway() => Gateway.Start(Gateway.ReadSettings(["--Port", "0", "--SecondsUntilSent", "0"]));

        private static async Task ExecuteAsync(SqlConnection Connection, string SQLStr, params object[] Values)
        {
            using SqlCommand SQLCmd = new(SQLStr, Connection);
            for (int i = 0; i < Values.Length; i++)
            {
                SQLCmd.Parameters.AddWithValue($"@P{i}", Values[i]);
            }
            await SQLCmd.ExecuteNonQueryAsync();
        }

        private static async Task<List<string>> QueryAsync(SqlConnection Connection, string SQLStr)
        {
            using SqlCommand SQLCmd = new(SQLStr, Connection);
            using SqlDataReader Reader = await SQLCmd.ExecuteReaderAsync();
            List<string> Rows = [];
            while (await Reader.ReadAsync())
            {
                // Nulls print as "null" and any DateTime as "date", so expected rows don't depend
                // on clock times. ID 2, gateway 1, SMS_ID 1, a WhenSent and status 0 read "2 1 1
                // date 0".
                Rows.Add(string.Join(" ", Enumerable.Range(0, Reader.FieldCount).Select(i => Reader.IsDBNull(i) ? "null" : Reader[i] is DateTime ? "date" : Reader[i].ToString())));
            }
            return Rows;
        }

        /// <summary>Runs the built SMSServer by its own name from a copy of its folder, with the INI file beside it; returns its log file.</summary>
        private static async Task<string> RunWorkerAsync(string Database)
        {
            string Folder = Path.Combine(Path.GetTempPath(), Database + "-SMSServer") + Path.DirectorySeparatorChar;
            UpdateRunner.CopyProgram("004_SMSServer", Folder);
            new UserManagement.UserManagement { PathToIniFile = Folder }.WriteIniFile(SqlServerStandIn.Server, Database, SqlServerStandIn.User, SqlServerStandIn.Password, false);
            using Process Process = Process.Start(new ProcessStartInfo(Folder + "SMSServer") { WorkingDirectory = Folder, RedirectStandardOutput = true, RedirectStandardError = true });
            // Both output pipes are read in the background so the process can't stall on a full
            // pipe buffer.
            _ = Process.StandardError.ReadToEndAsync();
            _ = Process.StandardOutput.ReadToEndAsync();
            using CancellationTokenSource Timeout = new(TimeSpan.FromMinutes(2));
            // After two minutes the whole process tree is killed, which ends the wait and fails
            // the exit-code check.
            Timeout.Token.Register(() => Process.Kill(true));
            await Process.WaitForExitAsync();
            Assert.Equal(0, Process.ExitCode);
            string Log = await File.ReadAllTextAsync(Folder + "SMSServer.log");
            Directory.Delete(Folder, true);
            return Log;
        }

        [Fact]
        public async Task RunDeletesOldRowsSendsQueuedSMSRoundRobinAndPollsTheirStatus()
        {
            await using SqlConnection Connection = await NewDatabaseAsync("WorkerRun");
            await using WebApplication Gateway1 = StartGateway();
            await using WebApplication Gateway2 = StartGateway();
            await ExecuteAsync(Connection, "Insert Into Gateways (URL, UserName, Password, ModemType) Values (@P0, @P2, @P3, 3), (@P1, @P2, @P3, 3)", Gateway1.Urls.First(), Gateway2.Urls.First().Replace("http://", ""), "user1", "user_pass");
            // This 200-day-old row is expected to be deleted, since ID 1 is missing from the
            // result.
            await ExecuteAsync(Connection, "Insert Into SMSLog (SendToPhone, Message, WhenSubmitted) Values ('11111111', 'Old', @P0)", DateTime.Now.AddDays(-200));
            // Counting down gives rows 2, 3 and 4 submission times 3, 2 and 1 minutes ago, so ID
            // order matches submission order.
            for (int i = 3; i > 0; i--)
            {
                await ExecuteAsync(Connection, "Insert Into SMSLog (SendToPhone, Message, WhenSubmitted) Values ('22222222', 'Queued', @P0)", DateTime.Now.AddMinutes(-i));
            }
            // Row 5 is already sent through gateway 1 with SMS_ID 99 and status 2. It keeps SMS_ID
            // 99 and only its status changes, to -2.
            await ExecuteAsync(Connection, "Insert Into SMSLog (Gateway_ID, SMS_ID, SendToPhone, Message, WhenSubmitted, WhenSent, Status) Values (1, 99, '33333333', 'Unknown', @P0, @P0, 2)", DateTime.Now);

            string Log = await RunWorkerAsync(Connection.Database);

            // Rows 2 to 4 alternate between gateways 1, 2, 1, and the expected SMS_IDs 1, 1, 2 are
            // counted per gateway.
            Assert.Equal(["2 1 1 date 0", "3 2 1 date 0", "4 1 2 date 0", "5 1 99 date -2"], await QueryAsync(Connection, "Select ID, Gateway_ID, SMS_ID, WhenSent, Status From SMSLog Order By ID"));
            Assert.Contains("(SendSubmittedSMS) URL = HTTP://" + Gateway2.Urls.First().Replace("http://", ""), Log);
            Assert.Contains("(UpdateStatus) Status = Sent", Log);
        }

        [Fact]
        public async Task Write2SMSLogOnlySendsNothing()
        {
            await using SqlConnection Connection = await NewDatabaseAsync("WorkerLogOnly");
            await using WebApplication Gateway1 = StartGateway();
            await ExecuteAsync(Connection, "Insert Into Gateways (URL, UserName, Password) Values (@P0, 'user1', 'user_pass')", Gateway1.Urls.First());
            await ExecuteAsync(Connection, "Insert Into SMSLog (SendToPhone, Message, WhenSubmitted) Values ('22222222', 'Queued', @P0)", DateTime.Now);
            await ExecuteAsync(Connection, "Update Table_DatabaseInformation Set Write2SMSLogOnly = 1");

            await RunWorkerAsync(Connection.Database);

            // The queued row gets no SMS_ID and status -1, so nothing was sent to the gateway.
            Assert.Equal(["null -1"], await QueryAsync(Connection, "Select SMS_ID, Status From SMSLog"));
        }

        [Fact]
        public async Task SendErrorIsMailedThroughTheFirstCompleteMailAccount()
        {
            await using SqlConnection Connection = await NewDatabaseAsync("WorkerMail");
            using SimpleSmtpServer Smtp = Configuration.Configure().WithAddress(IPAddress.Loopback).WithRandomPort().Build();
            string DownUrl;
            // The gateway is disposed right after its URL is read, so sends to that URL fail.
            await using (WebApplication Down = StartGateway())
            {
                DownUrl = Down.Urls.First();
            }
            await ExecuteAsync(Connection, "Insert Into Gateways (URL, UserName, Password) Values (@P0, 'user1', 'user_pass')", DownUrl);
            await ExecuteAsync(Connection, "Insert Into SMSLog (SendToPhone, Message, WhenSubmitted) Values ('22222222', 'Queued', @P0)", DateTime.Now);
            // The first account has an empty mail server, so the mail must go through the second,
            // complete one, on the SMTP server's port.
            await ExecuteAsync(Connection, "Insert Into MailAccounts (Description, MailAccountFrom, MailAccountTo, MailAccountMailServer, PortNumber) Values ('Incomplete', 'a@localhost', 'b@localhost', '', @P0), ('Admin', 'smsserver@localhost', 'admin@localhost', '127.0.0.1', @P0)", Smtp.Configuration.Port);

            string Log = await RunWorkerAsync(Connection.Database);

            Assert.Contains("(SendSubmittedSMS) Error. ID = 1", Log);
            // Exactly one mail must arrive, addressed to the second account's MailAccountTo.
            SmtpMessage Mail = Assert.Single(Smtp.ReceivedEmail);
            Assert.Equal("SMS Gateway Server - Program Error", Mail.Subject);
            Assert.Equal("admin@localhost", Mail.ToAddresses.Single().Address);
            Assert.Contains("Error. ID = 1", Mail.MessageParts[0].BodyData);
        }
    }
}
