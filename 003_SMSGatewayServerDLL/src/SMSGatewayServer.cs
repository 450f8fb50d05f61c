/*
 * Provides the database side of an SMS gateway service, built on a shared UserManagement helper
 * that reads the INI file, writes the log file, opens SQL connections and sends mail. Init sets up
 * logging and opens the long-lived SQLDBConnection, which GetGateways reads through, so Init must
 * succeed before GetGateways is called. Every SMSLog, SMSReceiveLog and mail method instead opens
 * its own connection and disposes it in a finally block, so they do not depend on the shared
 * connection staying open. WriteSMS2Log creates an SMSLog row and returns its ID, which
 * UpdateSMS2Log, UpdateSMS2LogStatus(ID, Status) and GetSMSLogStatus use to address that row,
 * while UpdateSMSLog_Success and the other UpdateSMS2LogStatus overload find rows by gateway
 * message id plus gateway.
 */
using Microsoft.Data.SqlClient;
using System.Data;
using System.Data.Common;
using UMS;
using UMS.Data.Models.Helpers;
using UMS.Data.Models.Sms;

namespace SMSGatewayServerDLL
{
    public class SMSGatewayServer
    {
        /// <summary>
        /// Computed once per instance and embedded in the SQL of WriteSMS2Log and
        /// Write2SMSReceiveLog, where it shifts the server's UTC time to this offset.
        /// </summary>
        private readonly string TimeZoneOffsetString = DateTimeHelper.GetTimeZoneOffsetAsString();

        /// <summary>
        /// Stays null until Init connects; GetGateways runs on it, and CloseSQLConnections closes
        /// it.
        /// </summary>
        public SqlConnection? SQLDBConnection = null;
        /// <summary>
        /// Passed to every Connect2SQLServerNoErrorHandlingAsync call in this class.
        /// </summary>
        public string SQLCallerName = "SMS Gateway Server";
        public UserManagement.UserManagement UserManagement = new UserManagement.UserManagement();

        /// <summary>
        /// A second call is a no-op only while the shared connection is open; if it exists but is
        /// closed, the whole setup runs again and a new connection replaces it.
        /// </summary>
        public async Task Init(string PathToIniFile = "")
        {
            if (SQLDBConnection != null)
            {
                if (SQLDBConnection.State == System.Data.ConnectionState.Open) { return; }
            }
            if (!string.IsNullOrEmpty(PathToIniFile))
            {
                // Ensures a trailing backslash, so that appending the parent-folder step below
                // forms a valid path, e.g. "C:\app\exe" becomes "C:\app\exe\".
                if (PathToIniFile.Substring(PathToIniFile.Length - 1, 1) != "\\")
                {
                    PathToIniFile += "\\";
                }
                UserManagement.PathToIniFile = PathToIniFile;
            }

            // The log file is used only when the script name contains "smsserver", in any letter
            // case; otherwise UseLogFile is false.
            if (UserManagement.ScriptName.Contains("smsserver", StringComparison.OrdinalIgnoreCase))
            {
                UserManagement.UseLogFile = true;
            }
            else
            {
                UserManagement.UseLogFile = false;
            }
            UserManagement.CreateLogFile();

            // CloseLogFileWhenDone is false so the log stays open for the writes that follow.
            UserManagement.Write2LogFile("Program Starting", "", CloseLogFileWhenDone: false);

            #region Read SQL Server Connection parameters
            // The path is changed only while the INI file is read; the finally block restores it
            // whether reading and connecting succeed or fail.
            string OldPath = UserManagement.PathToIniFile;
            // If we are running in a .Net Core application, the path to inifile may be in ..\, but only if we are not
            // Debugging through Visual Studio. That's why we only change the path name, if the path name contains "\Exe"
            if (UserManagement.PathToIniFile.Contains(@"\exe", StringComparison.OrdinalIgnoreCase) &&
                !UserManagement.PathToIniFile.Contains(@"d:\visual studio", StringComparison.OrdinalIgnoreCase)
              )
            {
                // E.g. "C:\app\exe\" becomes "C:\app\exe\..\", which points at the parent folder
                // "C:\app\".
                UserManagement.PathToIniFile += @"..\";
            }
            try
            {
                UserManagement.UserManagementINIFile();
                // The returned connection becomes the shared one used by GetGateways.
                this.SQLDBConnection = await UserManagement.Connect2SQLServerNoErrorHandlingAsync(SQLCallerName);
            }
            catch (Exception ex)
            {
                // On failure the message is logged, the log file is closed and the same exception
                // is rethrown unchanged to the caller of Init.
                UserManagement.Write2LogFile(ex.Message, ex.Message, true);
                UserManagement.CloseLogFile();
                throw;
            }
            finally
            {
                UserManagement.PathToIniFile = OldPath;
            }
            #endregion
        }

        /// <summary>
        /// Closes only connections that exist and are open, leaving null or already closed ones
        /// alone. UserManagement holds a separate connection, so both are checked. Close is called,
        /// not Dispose.
        /// </summary>
        public void CloseSQLConnections()
        {
            if (this.SQLDBConnection != null)
            {
                if (this.SQLDBConnection.State == ConnectionState.Open)
                {
                    this.SQLDBConnection.Close();
                }
            }
            if (UserManagement.SQLDBConnection != null)
            {
                if (UserManagement.SQLDBConnection.State == ConnectionState.Open)
                {
                    UserManagement.SQLDBConnection.Close();
                }
            }
        }

        /// <summary>
        /// Returns all Gateway objects
        /// </summary>
        public List<SMSGateway> GetGateways()
        {
            List<SMSGateway> MySMSGateways = new List<SMSGateway>();
            // SqlDataAdapter.Fill opens the shared connection itself if it is closed and closes it
            // again afterwards, but SQLDBConnection must not be null.
            string SQLStr = "Select * From Gateways Order By ID";
            SqlCommand myCmd = new SqlCommand(SQLStr, SQLDBConnection);
            DataSet ds = new DataSet();
            SqlDataAdapter da = new SqlDataAdapter(myCmd);
            da.Fill(ds);
            // No rows gives an empty list, never null.
            if (ds.Tables[0].Rows.Count == 0)
            {
                return MySMSGateways;
            }
            else
            {
                foreach (DataRow dr in ds.Tables[0].Rows)
                {
                    // ID and ModemType are cast directly, so a NULL or non-integer value in those
                    // columns throws InvalidCastException. A NULL URL, UserName or Password
                    // becomes an empty string through ToString.
                    SMSGateway MySMSGateway = new SMSGateway()
                    {
                        ID = (Int32)dr["ID"],
                        URL = dr["URL"].ToString(),
                        UserName = dr["UserName"].ToString(),
                        Password = dr["Password"].ToString(),
                        ModemType = (UMS.Common.SMS.ModemTypes)dr["ModemType"]
                    };
                    if (MySMSGateway.URL?.Contains("http://", StringComparison.OrdinalIgnoreCase) == false && !MySMSGateway.URL.Contains("https://", StringComparison.OrdinalIgnoreCase))
                    {
                        MySMSGateway.URL = "HTTP://" + MySMSGateway.URL;
                    }
                    MySMSGateway.HostName = MySMSGateway.URL?.ToLower().Replace("http://", "").Replace("https://", "");
                    MySMSGateways.Add(MySMSGateway);
                }
                return MySMSGateways;
            }
        }

        /// <summary>
        /// Marks all SMSLog rows with this gateway message id and gateway as sent with Status 0,
        /// then returns the ID of the first matching row read, or 0 when none match.
        /// </summary>
        public async Task<int> UpdateSMSLog_Success(long SMS_ID, DateTime WhenSent, int Gateway_ID)
        {
            SqlConnection LocalSQLDBConnection = await UserManagement.Connect2SQLServerNoErrorHandlingAsync(SQLCallerName);
            try
            {
                // The UPDATE produces no result set, so the reader sees only the SELECT. Convert
                // style 105 reads the date text in day-month-year order, matching
                // ConvertDateToSQL105String.
                string SQLStr = $@"
Update SMSLog Set WhenSent = Convert(DateTime, '{UserManagement.ConvertDateToSQL105String(WhenSent)}', 105), Status = 0 Where (SMS_ID = {SMS_ID}) And (Gateway_ID = {Gateway_ID})

Select ID From SMSLog Where (SMS_ID = {SMS_ID}) And (Gateway_ID = {Gateway_ID})
";
                SqlCommand SQLCmd = new SqlCommand(SQLStr, LocalSQLDBConnection);
                using SqlDataReader myreader = await SQLCmd.ExecuteReaderAsync();
                if (myreader.HasRows)
                {
                    myreader.Read();
                    return (int)myreader["ID"];
                }
                else
                {
                    return 0;
                }
            }
            finally
            {
                // Each call's own connection is disposed here even when the query throws.
                LocalSQLDBConnection?.Dispose();
            }
        }

        /// <summary>
        /// Same lookup and return value as UpdateSMSLog_Success, but only Status changes; WhenSent
        /// is left as it is.
        /// </summary>
        public async Task<int> UpdateSMS2LogStatus(long SMS_ID, int Status, int Gateway_ID)
        {
            SqlConnection LocalSQLDBConnection = await UserManagement.Connect2SQLServerNoErrorHandlingAsync(SQLCallerName);

            try
            {
                string SQLStr = $@"
Update SMSLog Set Status = {Status} Where (SMS_ID = {SMS_ID}) And (Gateway_ID = {Gateway_ID})

Select ID From SMSLog Where (SMS_ID = {SMS_ID}) And (Gateway_ID = {Gateway_ID})
";
                SqlCommand SQLCmd = new SqlCommand(SQLStr, LocalSQLDBConnection);
                using SqlDataReader myreader = await SQLCmd.ExecuteReaderAsync();
                if (myreader.HasRows)
                {
                    myreader.Read();
                    return (int)myreader["ID"];
                }
                else
                {
                    return 0;
                }
            }
            finally
            {
                LocalSQLDBConnection?.Dispose();
            }
        }

        /// <summary>
        /// Overload keyed on the SMSLog row ID; if no row has that ID, nothing changes and nothing
        /// reports it.
        /// </summary>
        public async Task UpdateSMS2LogStatus(long ID, int Status)
        {
            SqlConnection LocalSQLDBConnection = await UserManagement.Connect2SQLServerNoErrorHandlingAsync(SQLCallerName);
            try
            {
                string SQLStr = $@"Update SMSLog Set Status = {Status} Where (ID = {ID})";
                SqlCommand SQLCmd = new SqlCommand(SQLStr, LocalSQLDBConnection);
                await SQLCmd.ExecuteNonQueryAsync();
            }
            finally
            {
                LocalSQLDBConnection?.Dispose();
            }
        }

        /// <summary>
        /// Updates a SMSLog entry with the data returned from sending the Message
        /// </summary>
        public async Task UpdateSMS2Log(UMS.Common.SMS.ModemTypes ModemType, int Gateway_ID, long ID, string SMS_ID, DateTime WhenSent)
        {
            SqlConnection LocalSQLDBConnection = await UserManagement.Connect2SQLServerNoErrorHandlingAsync(SQLCallerName);
            try
            {
                // SMS_ID comes back from the gateway as text, so it is bound as a parameter; the
                // numeric values and the style-105 date are written into the SQL text.
                string SQLStr = $@"Update SMSLog Set ModemType = {(int)ModemType}, SMS_ID = @SMS_ID, Gateway_ID = {Gateway_ID}, WhenSent = Convert(Datetime, '{UserManagement.ConvertDateToSQL105String(WhenSent)}', 105) Where (ID = {ID})";
                SqlCommand SQLCmd = new SqlCommand(SQLStr, LocalSQLDBConnection);
                // A null SMS_ID is stored as SQL NULL through DBNull.Value; a parameter whose
                // value is plain null would be sent with no value.
                SQLCmd.Parameters.AddWithValue("SMS_ID", (object?)SMS_ID ?? DBNull.Value);
                await SQLCmd.ExecuteNonQueryAsync();
            }
            finally
            {
                LocalSQLDBConnection?.Dispose();
            }
        }

        /// <summary>
        /// Writes the passed parameters to the SMSLog table. Nothing is written to the ID, SMS_ID, and WhenSent columns.
        /// </summary>
        public async Task<int> WriteSMS2Log(UMS.Common.SMS.ModemTypes ModemType, string SendToPhone, string Message, int Status)
        {
            SqlConnection LocalSQLDBConnection = await UserManagement.Connect2SQLServerNoErrorHandlingAsync(SQLCallerName);
            try
            {
                // E.g. UTC 10:00 with an offset two hours ahead gives 12:00. Storing it in a
                // DateTime variable drops the offset, so WhenSubmitted holds local wall-clock
                // time.
                string SQLStr = $@"
Declare @GetDate As DateTime = SWITCHOFFSET(Convert(DatetimeOffset, GetUTCDate()), '{TimeZoneOffsetString}')

INSERT INTO SMSLog (ModemType, SendToPhone, Message, Status, WhenSubmitted)
VALUES ({(int)ModemType}, @SendToPhone, @Message, {Status}, @GetDate)

Select Convert(Int, Scope_Identity()) As ID
";
                SqlCommand SQLCmd = new SqlCommand(SQLStr, LocalSQLDBConnection);
                // A null phone number is stored as an empty string; Message has no such fallback.
                SQLCmd.Parameters.AddWithValue("SendToPhone", SendToPhone ?? "");
                SQLCmd.Parameters.AddWithValue("Message", Message);
                using SqlDataReader myReader = await SQLCmd.ExecuteReaderAsync();
                if (!myReader.HasRows)
                {
                    myReader.Close();
                    // Thrown when the insert yields no ID.
                    throw new Exception("No ID returned.");
                }
                myReader.Read();
                int ID = (int)myReader["ID"];

                myReader.Close();
                return ID;
            }
            finally
            {
                LocalSQLDBConnection?.Dispose();
            }

        }

        /// <summary>
        /// Writes to the SMSReceiveLog when a SMS is received from Modem
        /// </summary>
        public async Task Write2SMSReceiveLog(UMS.Common.SMS.ModemTypes ModemType, string PhoneNumber, string Message, string Status, DateTime ReceivedFromGateway)
        {
            // ReceivedFromGateway is stored as passed in, using the same style-105 text
            // conversion; WhenWritten2DB gets the server time shifted by TimeZoneOffsetString.
            SqlConnection LocalSQLDBConnection = await UserManagement.Connect2SQLServerNoErrorHandlingAsync(SQLCallerName);
            try
            {
                string SQLStr = $@"
Declare @GetDate As DateTime = SWITCHOFFSET(Convert(DatetimeOffset, GetUTCDate()), '{TimeZoneOffsetString}')

Insert Into SMSReceiveLog (ModemType, PhoneNumber, Message, Status, ReceivedFromGateway, WhenWritten2DB)
Values ({(int)ModemType}, @PhoneNumber, @Message, @Status, Convert(Datetime, '{UserManagement.ConvertDateToSQL105String(ReceivedFromGateway)}', 105)
, @GetDate
)
";
                SqlCommand SQLCmd = new SqlCommand(SQLStr, LocalSQLDBConnection);
                // A null phone number becomes an empty string; Message and Status are bound as
                // given.
                SQLCmd.Parameters.AddWithValue("PhoneNumber", PhoneNumber ?? "");
                SQLCmd.Parameters.AddWithValue("Message", Message);
                SQLCmd.Parameters.AddWithValue("Status", Status);
                await SQLCmd.ExecuteNonQueryAsync();
            }
            finally
            {
                LocalSQLDBConnection?.Dispose();
            }

        }

        /// <summary>
        /// Gets the Status of the SMSLog with the passed ID
        /// </summary>
        public async Task<int> GetSMSLogStatus(long ID)
        {
            // Throws UMSException with IDNotFoundInDatabase when no row has this ID, so callers
            // can tell a missing row apart from a real status value.
            SqlConnection LocalSQLDBConnection = await UserManagement.Connect2SQLServerNoErrorHandlingAsync(SQLCallerName);

            try
            {
                string SQLStr = $@"Select Status From SMSLog Where (ID = {ID})";
                SqlCommand SQLCmd = new SqlCommand(SQLStr, LocalSQLDBConnection);
                using SqlDataReader myReader = await SQLCmd.ExecuteReaderAsync();
                if (!myReader.HasRows)
                {
                    myReader.Close();
                    throw new UMSException("ID not found in Database.", UMSExceptionCode.IDNotFoundInDatabase);
                }
                myReader.Read();
                int Status = (int)myReader["Status"];
                myReader.Close();
                return Status;
            }
            finally
            {
                LocalSQLDBConnection?.Dispose();
            }
        }

        public async Task SendGlobalErrorMailSMSGatewayServer(string MailSubject, string MailBody)
        {
            // A blank subject or body sends nothing and raises no error.
            if (string.IsNullOrWhiteSpace(MailSubject) || string.IsNullOrWhiteSpace(MailBody))
            {
                return;
            }
            // We need a new connection, because we may have closed the original connection after it was opened.
            SqlConnection LocalSQLDBConnection = await UserManagement.Connect2SQLServerNoErrorHandlingAsync(SQLCallerName);
            try
            {
                // Only mail accounts with a non-empty server, sender, recipient and description
                // qualify. With no ORDER BY, the row used when several qualify is not fixed.
                string SQLStr = @"
Select *
From MailAccounts
Where
(MailAccountMailServer <> '')
And (MailAccountFrom <> '')
And (MailAccountTo <> '')
And (Description <> '')
";
                using (SqlCommand SQLCmd = new SqlCommand(SQLStr, LocalSQLDBConnection))
                {
                    using SqlDataReader myReader = await SQLCmd.ExecuteReaderAsync();
                    // With no qualifying account, no mail is sent and nothing is reported.
                    if (myReader.HasRows)
                    {
                        myReader.Read();
                        // PortNumber and UseSSL are cast directly, so a NULL in either column
                        // throws InvalidCastException before any mail is sent.
                        UserManagement.SendMail(myReader["MailAccountFrom"].ToString(), myReader["MailAccountTo"].ToString(), MailSubject, MailBody, myReader["MailAccountMailServer"].ToString()
                            , myReader["MailAccountUserName"].ToString(), myReader["MailAccountPassword"].ToString(), (int)myReader["PortNumber"], (bool)myReader["UseSSL"], true);
                    }
                }
            }
            finally
            {
                LocalSQLDBConnection?.Dispose();
            }
        }
    }
}
