/*
 * Edits and tests the SQL Server connection settings held by Init.SMSGatewayServer.UserManagement.
 * On start it copies the current server, database, user, password and encryption values into an
 * IniFileInfo bound to the form. Testing builds a connection string from the form and opens a
 * short-lived SqlConnection. Saving closes the live connection, writes the values through
 * WriteIniFile, reruns the server's Init and, if that succeeds, sets Init.DBConnected and goes to
 * the home page. Each failure stores its message in ErrorMessage and writes an error event-log
 * entry.
 */
using Microsoft.AspNetCore.Components;
using SMSGatewayServer.Models;
using System.Data.Common;
using System.Diagnostics;
using UserManagement;
using Microsoft.Data.SqlClient;

namespace SMSGatewayServer.Pages
{
    public class IniFileModel : ComponentBase
    {
        /// <summary>
        /// Shown by the page: an exception message after a failed test or save, or "Success" after
        /// a test that opened the connection.
        /// </summary>
        public string ErrorMessage;
        protected IniFileInfo iniFile = new IniFileInfo();

        [Inject]
        public NavigationManager NavigationManager { get; set; }

        protected override async Task OnInitializedAsync()
        {
            await GetIniFile();
        }

        protected async Task GetIniFile()
        {
            await Task.Run(() =>
            {
                // Windows authentication is preselected only when a server name is set and no user
                // name is; an empty server leaves it false.
                this.iniFile = new IniFileInfo
                {
                    SQLServer = Init.SMSGatewayServer.UserManagement.StudentsServer,
                    Database = Init.SMSGatewayServer.UserManagement.StudentsServerDataBaseName,
                    UserName = Init.SMSGatewayServer.UserManagement.StudentsServerUser,
                    Password = Init.SMSGatewayServer.UserManagement.StudentsServerPassword,
                    Encrypt = Init.SMSGatewayServer.UserManagement.SQLConnectionEncryption,
                    WindowsAuthRadioButton = !string.IsNullOrWhiteSpace(Init.SMSGatewayServer.UserManagement.StudentsServer) && string.IsNullOrWhiteSpace(Init.SMSGatewayServer.UserManagement.StudentsServerUser)
                };
            });
        }

        /// <summary>
        /// Runs synchronously, so the component waits for as long as the connection attempt takes.
        /// </summary>
        protected void Test() { TestDBConnection(); }

        protected async Task SaveIniFile()
        {
            await Task.Run(async () => {
                try
                {
                    // Any exception from closing is swallowed so the settings write below still
                    // runs.
                    Init.SMSGatewayServer.SQLDBConnection.Close();
                }
                catch (Exception)
                {
                }
                try
                {
                    Init.SMSGatewayServer.UserManagement.WriteIniFile(iniFile.SQLServer, iniFile.Database, iniFile.UserName, iniFile.Password, iniFile.Encrypt);
                }
                catch (Exception ex)
                {
                    this.ErrorMessage = ex.Message;
                    Init.ObjEventLog.WriteEntry("Can not create INI file, Reason:" + Environment.NewLine + ex.Message, EventLogEntryType.Error);
                    // Returning here skips the re-initialisation, so a failed write never sets
                    // DBConnected or navigates.
                    return;
                }

                try
                {
                    // Reinitialises the server from the application base directory with the
                    // settings just written; DBConnected and navigation happen only if this
                    // completes without throwing.
                    await Init.SMSGatewayServer.Init(AppDomain.CurrentDomain.BaseDirectory);
                    Init.DBConnected = true;
                    this.NavigationManager.NavigateTo("/", false);
                }

                catch (Exception ex)
                {
                    this.ErrorMessage = ex.Message;
                    Init.ObjEventLog.WriteEntry("Can not connect to SQL server, Reason:" + Environment.NewLine + ex.Message, EventLogEntryType.Error);
                }
            }
            );
        }

        public void TestDBConnection()
        {
            // With either field empty it returns without touching ErrorMessage, so the previous
            // message stays on screen.
            if (string.IsNullOrEmpty(iniFile.SQLServer) || string.IsNullOrEmpty(iniFile.Database))
            {
                return;
            }

            // Example: server "db1" and database "Sms" give
            // "Server=tcp:db1;Database=Sms;MultipleActiveResultSets=True;Encrypt=" followed by the
            // Encrypt value's string form.
            string connectionString = $"Server=tcp:{iniFile.SQLServer};Database={iniFile.Database};MultipleActiveResultSets=True;Encrypt={iniFile.Encrypt}";
            if (!iniFile.WindowsAuthRadioButton)
            {
                // Each value is wrapped in single quotes with inner quotes doubled, so a password
                // a'b becomes PWD='a''b' and a semicolon inside it does not end the value.
                connectionString += $";UID='{iniFile.UserName.Replace("'", "''")}';PWD='{iniFile.Password.Replace("'", "''")}'";
            }
            else
            {
                connectionString += ";Trusted_Connection=Yes";
            }

            // The connection is only opened and then disposed by the using block; no command is
            // run against it.
            using (DbConnection sqlConnection = new SqlConnection())
            {
                sqlConnection.ConnectionString = connectionString;
                try
                {
                    sqlConnection.Open();
                }
                catch (Exception ex)
                {
                    this.ErrorMessage = ex.Message;
                    Init.ObjEventLog.WriteEntry("Server down or wrong SQL server information." + Environment.NewLine + ex.Message, EventLogEntryType.Error);
                    return;
                }
            }

            // Reached only when Open succeeded, because the catch returns.
            this.ErrorMessage = "Success";
        }

    }
}
