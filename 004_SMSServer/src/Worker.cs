/*
 * Repeatedly processes an SMS log table. Each cycle creates and initializes a gateway server
 * object and builds the SMS functions from its database settings. It then purges old log rows,
 * sends unsent messages round-robin across the configured gateways and polls delivery status for
 * messages already sent. ProcessSMSLog sets the order, and the send and status steps share the
 * server object, SMS functions, gateway list and gateway counter held in fields. After each cycle
 * the server object is closed and dropped and the worker sleeps five minutes; development or
 * interactive runs do one cycle and then stop the host.
 */
using SMSFunctions;

namespace SMSServer
{
    public class Worker : BackgroundService
    {
        private readonly ILogger<Worker> _logger;
        private readonly IHostApplicationLifetime _hostApplicationLifetime;
        private readonly int SleepTime;
        private SMSFunctionsNew SMS;
        private SMSGatewayServerDLL.SMSGatewayServer SMSGatewayServer;
        private List<UMS.Data.Models.Sms.SMSGateway> Gateways;
        /// <summary>
        /// Index of the next gateway to use; it survives between cycles, so the rotation continues
        /// where the previous cycle stopped.
        /// </summary>
        private int GatewayCounter;
        /// <summary>
        /// Read from the database each cycle; when true, old entries are still purged but nothing
        /// is sent or polled.
        /// </summary>
        private bool Write2SMSLogOnly;

        public Worker(IHostApplicationLifetime HostApplicationLifetime, ILogger<Worker> logger)
        {
            _logger = logger;
            _hostApplicationLifetime = HostApplicationLifetime;
            SleepTime = 300000; // 5 Minutes = 300000 MilliSeconds.

            Gateways = new List<UMS.Data.Models.Sms.SMSGateway>();
            GatewayCounter = 0;

            Write2SMSLogOnly = false;
        }

        protected override async Task ExecuteAsync(CancellationToken stoppingToken)
        {
            bool IsInDevelopment = false;

            string? EnvironmentInformation = Environment.GetEnvironmentVariable("DOTNET_ENVIRONMENT");
            if (EnvironmentInformation != null)
            {
                // DOTNET_ENVIRONMENT is read straight from the environment because the cleared
                // host configuration holds only the JSON file; any value containing Development,
                // in any case, counts.
                IsInDevelopment = EnvironmentInformation.Contains("Development", StringComparison.OrdinalIgnoreCase);
            }
            while (!stoppingToken.IsCancellationRequested)
            {
                // The outer try catches errors thrown from the finally block, such as a failed
                // error mail, so the loop keeps running.
                try
                {
                    try
                    {
                        // A server object is still set here only when the previous cycle's finally
                        // threw before it was cleared, so that leftover instance is shut down
                        // first.
                        if (SMSGatewayServer != null)
                        {
                            SMSGatewayServer.UserManagement.SaveToSQLLog = false;
                            SMSGatewayServer.UserManagement.CloseProgram();
                        }
                        SMSGatewayServer = new SMSGatewayServerDLL.SMSGatewayServer();
                        await SMSGatewayServer.Init();
                        // Built from the freshly initialized server's connection settings, so it
                        // has to follow Init.
                        SMS = new SMSFunctionsNew(SMSGatewayServer.UserManagement.StudentsServer, SMSGatewayServer.UserManagement.StudentsServerDataBaseName, SMSGatewayServer.UserManagement.StudentsServerUser, SMSGatewayServer.UserManagement.StudentsServerPassword, SMSGatewayServer.UserManagement.SQLConnectionEncryption, true);
                        await ProcessSMSLog(stoppingToken);
                    }
                    catch (Exception ex)
                    {
                        _logger.LogError("{message}", $"({SMSGatewayServer?.UserManagement.GetActualAsyncMethodName()}) Error{Environment.NewLine}{string.Join(Environment.NewLine, ex)}");
                        SMSGatewayServer?.UserManagement.Write2LogFile($"({SMSGatewayServer.UserManagement.GetActualAsyncMethodName()}) Error", string.Join(Environment.NewLine, ex), false);
                    }
                    finally
                    {
                        // A non-empty GlobalProgramErrorMailBody is mailed before the connection
                        // is closed.
                        if (!string.IsNullOrEmpty(SMSGatewayServer?.UserManagement.GlobalProgramErrorMailBody))
                        {
                            await SMSGatewayServer.SendGlobalErrorMailSMSGatewayServer("SMS Gateway Server - Program Error", SMSGatewayServer.UserManagement.GlobalProgramErrorMailBody);
                        }
                        SMSGatewayServer?.SQLDBConnection?.Close();
                        SMSGatewayServer?.UserManagement.SaveToSQLLog = false;
                        SMSGatewayServer?.UserManagement.CloseProgram();
                    }

                    // Cleared so the next cycle starts from a new instance; if the finally threw,
                    // this is skipped and the check at the top of the try closes the leftover
                    // instead.
                    SMSGatewayServer = null;
                }
                catch (Exception ex)
                {
                    _logger.LogError("{message}", $"({SMSGatewayServer?.UserManagement.GetActualAsyncMethodName()}) Error{Environment.NewLine}{string.Join(Environment.NewLine, ex)}");
                }
                if (IsInDevelopment || Environment.UserInteractive) break;   // Useful during development. When running locally we only run once and then break out of the infinite while loop.

                if (stoppingToken.IsCancellationRequested) break;

                // Cancelling the token ends this wait early by throwing rather than completing.
                await Task.Delay(SleepTime, stoppingToken);
            }
            // Ends the host once the loop exits, which is how a single development run terminates
            // the process.
            _hostApplicationLifetime.StopApplication();
        }
        public async Task ProcessSMSLog(CancellationToken stoppingToken)
        {
            try
            {
                // Old entries are purged even in log-only mode; the flag is read afterwards and
                // decides whether sending and polling run.
                await DeleteOldEntries();
                await GetWrite2SMSLogOnly();
                if (!Write2SMSLogOnly)
                {
                    Gateways = SMSGatewayServer.GetGateways();
                    if (Gateways.Count == 0) return;                // If there are no gateways, nothing will be sent. We could delete the contents of the log DBs....
                    // The gateway list can shrink between cycles; e.g. a counter of 3 with only
                    // two gateways now restarts at 0 instead of indexing past the end.
                    if (GatewayCounter >= Gateways.Count) GatewayCounter = 0;

                    await SendSubmittedSMS(stoppingToken);
                    if (stoppingToken.IsCancellationRequested) return;
                    await UpdateStatus(stoppingToken);
                }
            }
            catch (Exception ex)
            {
                // Errors from any step, including database errors rethrown by the send and status
                // loops, end this cycle's work here and do not reach ExecuteAsync's handlers.
                _logger.LogError("{message}", string.Join("\r\n", ex));
                SMSGatewayServer.UserManagement.Write2LogFile($"({SMSGatewayServer.UserManagement.GetActualAsyncMethodName()}) Error", ex.Message + (ex.InnerException != null ? ex.InnerException.Message != ex.Message ? "\r\nInnerException = " + ex.InnerException.Message : "" : ""), true);
                SMSGatewayServer.UserManagement.Write2LogFile(string.Join("\r\n", ex), "", false);
            }
        }
        public async Task GetWrite2SMSLogOnly()
        {
            string SQLStr = "Select * From Table_DatabaseInformation";
            Microsoft.Data.SqlClient.SqlCommand SQLCmd = new Microsoft.Data.SqlClient.SqlCommand(SQLStr, SMSGatewayServer.SQLDBConnection);
            var myReader = await SQLCmd.ExecuteReaderAsync();
            // Only the first row of Table_DatabaseInformation is used; with no rows the flag keeps
            // its value from the previous cycle, which is false at startup.
            if (!myReader.HasRows)
            {
                SMSGatewayServer.UserManagement.Write2LogFile($"({SMSGatewayServer.UserManagement.GetActualAsyncMethodName()}) SQL error", "No login information in DB.", false);
                myReader.Close();
                return;
            }
            myReader.Read();

            Write2SMSLogOnly = Convert.ToBoolean(myReader["Write2SMSLogOnly"]);
            myReader.Close();
        }
        public async Task DeleteOldEntries()
        {
            SMSGatewayServer.UserManagement.Write2LogFile($"({SMSGatewayServer.UserManagement.GetActualAsyncMethodName()})", "", false);
            // Days2KeepLogEntries from the settings table sets the retention. DATEDIFF with dd
            // counts date boundaries crossed, so with 30 a message sent 31 calendar days ago is
            // deleted whatever the time of day; unsent messages are aged by submission date and
            // received messages by when they were written.
            string SQLStr = @"
Declare @Days2KeepLogEntries int = (Select Days2KeepLogEntries From Table_DatabaseInformation)

Delete SMSLog 
Where 
(DATEDIFF(dd, WhenSent, GetDate()) > @Days2KeepLogEntries)
Or ((DATEDIFF(dd, WhenSubmitted, GetDate()) > @Days2KeepLogEntries) And (WhenSent Is Null))

Delete SMSReceiveLog Where (DATEDIFF(dd, WhenWritten2DB, GetDate()) > @Days2KeepLogEntries)
";
            Microsoft.Data.SqlClient.SqlCommand SQLCmd = new Microsoft.Data.SqlClient.SqlCommand(SQLStr, SMSGatewayServer.SQLDBConnection);
            _ = await SQLCmd.ExecuteNonQueryAsync();
        }
        public async Task SendSubmittedSMS(CancellationToken stoppingToken)
        {
            SMSGatewayServer.UserManagement.Write2LogFile($"({SMSGatewayServer.UserManagement.GetActualAsyncMethodName()})", "", false);
            // Picks messages with no gateway message ID that were submitted within the last 48
            // hours (GETDATE() - 2 subtracts two days), oldest first; older unsent rows are left
            // for the purge.
            string SQLStr = @"
Select *
From SMSLog
Where
(SMS_ID Is Null)
And (WhenSubmitted > GETDATE() - 2)
Order By WhenSubmitted
";
            Microsoft.Data.SqlClient.SqlCommand SQLCmd = new Microsoft.Data.SqlClient.SqlCommand(SQLStr, SMSGatewayServer.SQLDBConnection);
            System.Data.DataSet TempDataset = new System.Data.DataSet();
            Microsoft.Data.SqlClient.SqlDataAdapter da = new Microsoft.Data.SqlClient.SqlDataAdapter(SQLCmd);
            // Loading all rows before the loop means no reader is open on the shared connection
            // while the loop runs its own commands.
            _ = da.Fill(TempDataset);

            foreach (System.Data.DataRow Row in TempDataset.Tables[0].Rows)
            {
                SMSGatewayServer.UserManagement.Write2LogFile($"({SMSGatewayServer.UserManagement.GetActualAsyncMethodName()}) URL = " + Gateways[GatewayCounter].URL, "Send SMS with ID = " + Convert.ToString(Row["ID"]), false);
                try
                {
                    string SendID = await SMS.SendSMS2User(UMS.Common.SMS.SMSGateWaySolution.SMSGatewaySoftwareCom, (UMS.Common.SMS.ModemTypes)Row["ModemType"], Convert.ToString(Row["SendToPhone"]), Convert.ToString(Row["Message"]), Gateways[GatewayCounter].URL, Gateways[GatewayCounter].UserName, Gateways[GatewayCounter].Password, true);
                    await SMSGatewayServer.UpdateSMS2Log((UMS.Common.SMS.ModemTypes)Row["ModemType"], Gateways[GatewayCounter].ID, Convert.ToInt64(Row["ID"]), SendID, DateTime.Now);
                }
                catch (Microsoft.Data.SqlClient.SqlException) { throw; }
                catch (Exception ex)
                {
                    _logger.LogError("{message}", string.Join("\r\n", ex));
                    SMSGatewayServer.UserManagement.Write2LogFile($"({SMSGatewayServer.UserManagement.GetActualAsyncMethodName()}) Error. ID = {Convert.ToString(Row["ID"])}", ex.Message + (ex.InnerException != null ? ex.InnerException.Message != ex.Message ? "\r\nInnerException = " + ex.InnerException.Message : "" : ""), true);
                    SMSGatewayServer.UserManagement.Write2LogFile(string.Join("\r\n", ex), "", false);
                    // When the gateway's error shows its message column rejected the text on
                    // insert, the row is deleted, so the same message is not picked up again in
                    // later cycles.
                    if ((ex.Message.Contains("Error: Insert Into gsm.smsout", StringComparison.OrdinalIgnoreCase)) && (ex.Message.Contains("for column 'message' at row 1", StringComparison.OrdinalIgnoreCase)))
                    {
                        SQLStr = "Delete SMSLog Where ID = @ID";
                        SQLCmd = new Microsoft.Data.SqlClient.SqlCommand(SQLStr, SMSGatewayServer.SQLDBConnection);
                        SQLCmd.Parameters.AddWithValue("@ID", Convert.ToInt64(Row["ID"]));
                        _ = await SQLCmd.ExecuteNonQueryAsync();
                    }
                }
                // The counter advances after every row, failed or not; with three gateways, rows
                // go to gateways 0, 1, 2, 0 and so on.
                GatewayCounter++;
                if (GatewayCounter >= Gateways.Count) GatewayCounter = 0;
                // Cancellation is checked only between rows, so a send already underway completes.
                if (stoppingToken.IsCancellationRequested) break;
            }
        }
        public async Task UpdateStatus(CancellationToken stoppingToken)
        {
            SMSGatewayServer.UserManagement.Write2LogFile($"({SMSGatewayServer.UserManagement.GetActualAsyncMethodName()})", "", false);
            // Polls messages that have a gateway message ID, were submitted in the last 48 hours
            // and still hold one of the listed status codes. Each is queried at the gateway it was
            // recorded against, and sorting by URL groups the requests per gateway.
            string SQLStr = @"
Select SMSLog.*, Gateways.URL, Gateways.UserName, Gateways.Password, Gateways.ModemType As Gateways_ModemType
From SMSLog
Join Gateways On (SMSLog.Gateway_ID = Gateways.ID)
Where
(SMS_ID Is Not Null) And (WhenSubmitted > GETDATE() - 2)
And (Status In (-1, 2, 3, 4))
Order By URL, SMS_ID
";
            Microsoft.Data.SqlClient.SqlCommand SQLCmd = new Microsoft.Data.SqlClient.SqlCommand(SQLStr, SMSGatewayServer.SQLDBConnection);
            System.Data.DataSet TempDataset = new System.Data.DataSet();
            Microsoft.Data.SqlClient.SqlDataAdapter da = new Microsoft.Data.SqlClient.SqlDataAdapter(SQLCmd);
            _ = da.Fill(TempDataset);

            foreach (System.Data.DataRow Row in TempDataset.Tables[0].Rows)
            {
                SMSGatewayServer.UserManagement.Write2LogFile($"({SMSGatewayServer.UserManagement.GetActualAsyncMethodName()}) URL = {Convert.ToString(Row["URL"])}", "Update SMS status with ID = " + Convert.ToString(Row["ID"]), false);
                try
                {
                    // The modem type comes from the joined gateway row (aliased
                    // Gateways_ModemType), not from the SMS log row used when sending.
                    UMS.Common.SMS.SMSStatus Status = await SMS.GetSMSErrorCode(UMS.Common.SMS.SMSGateWaySolution.SMSGatewaySoftwareCom, (UMS.Common.SMS.ModemTypes)Row["Gateways_ModemType"], Convert.ToString(Row["SMS_ID"]), Convert.ToString(Row["URL"]), Convert.ToString(Row["UserName"]), Convert.ToString(Row["Password"]));
                    SMSGatewayServer.UserManagement.Write2LogFile($"({SMSGatewayServer.UserManagement.GetActualAsyncMethodName()}) Status = {Status.ToString()}", "", false);
                    await SMSGatewayServer.UpdateSMS2LogStatus(Convert.ToInt64(Row["ID"]), (int)Status);
                }
                catch (Microsoft.Data.SqlClient.SqlException) { throw; }
                catch (UMS.UMSException ex)
                {
                    // A message the gateway cannot find is marked SMSLogNotUpdated and written
                    // only to the log file; other UMS errors are handled like any other failure.
                    if (ex.ExceptionCode == UMS.UMSExceptionCode.SMSMessageNotFound)
                    {
                        SMSGatewayServer.UserManagement.Write2LogFile($"({SMSGatewayServer.UserManagement.GetActualAsyncMethodName()}) Error. ID = {Convert.ToString(Row["ID"])}", ex.Message + (ex.InnerException != null ? ex.InnerException.Message != ex.Message ? "\r\nInnerException = " + ex.InnerException.Message : "" : ""), false);
                        await SMSGatewayServer.UpdateSMS2LogStatus(Convert.ToInt64(Row["ID"]), (int)UMS.Common.SMS.SMSStatus.SMSLogNotUpdated);
                    }
                    else
                    {
                        _logger.LogError("{message}", string.Join("\r\n", ex));
                        SMSGatewayServer.UserManagement.Write2LogFile($"({SMSGatewayServer.UserManagement.GetActualAsyncMethodName()}) Error. ID = {Convert.ToString(Row["ID"])}", ex.Message + (ex.InnerException != null ? ex.InnerException.Message != ex.Message ? "\r\nInnerException = " + ex.InnerException.Message : "" : ""), true);
                        SMSGatewayServer.UserManagement.Write2LogFile(string.Join("\r\n", ex), "", false);
                    }
                }
                catch (Exception ex)
                {
                    _logger.LogError("{message}", string.Join("\r\n", ex));
                    SMSGatewayServer.UserManagement.Write2LogFile($"({SMSGatewayServer.UserManagement.GetActualAsyncMethodName()}) Error. ID = {Convert.ToString(Row["ID"])}", ex.Message + (ex.InnerException != null ? ex.InnerException.Message != ex.Message ? "\r\nInnerException = " + ex.InnerException.Message : "" : ""), true);
                    SMSGatewayServer.UserManagement.Write2LogFile(string.Join("\r\n", ex), "", false);
                }
                if (stoppingToken.IsCancellationRequested) break;
            }
        }
    }
}
