/*
 * Builds Oracle connection strings, creates and stores user passwords from per-template settings,
 * and tracks external process IDs in a PIDs table. It also runs external programs with their
 * output logged and sends status and global mails. In the password flow, the list overload of
 * GeneratePassword loads student rows and template settings, then runs CreatePassword for each
 * user in batches of parallel tasks. CreatePassword either reuses the stored initial password or
 * generates a new one, and then saves or deletes the stored copy. Methods that take an optional
 * SqlConnection reuse the caller's connection and leave it open; otherwise they open their own and
 * close it. The PID methods keep a caller-owned list in step with the PIDs table.
 */
using Microsoft.Data.SqlClient;
using System;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics;
using System.Linq;
using System.Net.Mail;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Security.Cryptography;
using System.Threading.Tasks;
using UMS.Common;
using UMS.Data.Controllers;
using Utilities.net5;

namespace UserManagement
{
    public partial class UserManagement
    {
        #region Parameters

        /// <summary>
        /// Picks a connection string template by type and throws when the type matches no case,
        /// because the string is then still empty. The verbatim literals are written across several
        /// lines, and the final Replace removes their "\r\n" breaks.
        /// </summary>
        public string MakeOracleConnectionString(string UserName, string Password, string Server, int PortNumber, string SID, ConnectionType ConnectionStringType)
        {
            string ConnectionString = "";

            switch (ConnectionStringType)
            {
                // Standard form: a full descriptor with a single TCP address, with SID placed in
                // SERVICE_NAME.
                case UserManagement.ConnectionType.Oracle_Standard:
                    {
                        ConnectionString = @$"
Data Source=(DESCRIPTION=(ADDRESS_LIST=
(ADDRESS = (PROTOCOL = TCP)(HOST = {Server})(PORT = {PortNumber})))
(CONNECT_DATA=(SERVICE_NAME={SID})));
User Id={UserName};Password={Password};Validate Connection=true;
";
                        break;
                    }
                case UserManagement.ConnectionType.Oracle_EZConnect:
                    {
                        // EZConnect form host:port/service. For example, Server "db1", port 1521
                        // and SID "ORCL" give "Data Source=db1:1521/ORCL".
                        ConnectionString = $"User Id={UserName};Password={Password};Data Source={Server}:{PortNumber}/{SID}";
                        break;
                    }
                case UserManagement.ConnectionType.Oracle_SIS:
                    {
                        // SOURCE_ROUTE=YES makes the client connect through the first, fixed
                        // address to reach the configured host given in the second address.
                        ConnectionString = @$"
Data Source=(DESCRIPTION = 
(SOURCE_ROUTE = YES)
(ADDRESS = (PROTOCOL = TCP)(HOST = 203.0.113.11)(PORT = 1610))
(ADDRESS = (PROTOCOL = TCP)(HOST = {Server})(PORT = {PortNumber}))
(CONNECT_DATA=(SERVICE_NAME={SID})));
User Id={UserName};Password={Password};Validate Connection=true;
";
                        break;
                    }
                case UserManagement.ConnectionType.Oracle_STADS:
                    {
                        // Uses the same routing as the SIS form, and also asks for a dedicated
                        // server process through SERVER=dedicated.
                        ConnectionString = @$"
Data Source=(DESCRIPTION = 
(SOURCE_ROUTE = YES)
(ADDRESS = (PROTOCOL = TCP)(HOST = 203.0.113.51)(PORT = 1610))
(ADDRESS = (PROTOCOL = TCP)(HOST = {Server})(PORT = {PortNumber}))
(CONNECT_DATA = (SERVER=dedicated)(SERVICE_NAME = {SID}))
);
User Id={UserName};Password={Password};Validate Connection=true;
";
                        break;
                    }
            }
            if (string.IsNullOrWhiteSpace(ConnectionString))
                throw new Exception("Connection type not found");

            return ConnectionString.Replace("\r\n", "");
        }

        #endregion

        #region Passwords

        /// <summary>
        /// Returns (username, password) pairs for the given users whose Students row has
        /// TemplateNumber equal to PrimaryTemplateNumber. An empty input returns an empty list
        /// before any connection is opened. Users with no row or no template settings are skipped,
        /// except when exactly one user is requested; then an exception is thrown. Pairs are added
        /// as tasks finish, so their order need not follow the input.
        /// </summary>
        public async Task<List<KeyValuePair<string, string>>> GeneratePassword(List<string> UserNames, bool ResetPassword = false, SqlConnection LocalSQLDBConnection = null)
        {
            List<KeyValuePair<string, string>> Passwords = new();
            if (UserNames.Count == 0)
                return Passwords;

            // A connection is opened here only when the caller passed none, and every exit path
            // below closes only that self-opened one.
            SqlConnection LocalSQLDBConnection2 = LocalSQLDBConnection ?? await Connect2SQLServerNoErrorHandlingAsync("");

            // Get all Username data
            SqlCommand cmdSqlServer = new SqlCommand(@"
Select Distinct PrimaryTemplate, StudieNr As Username, InitialPassword
From Students
Where
(TemplateNumber = PrimaryTemplateNumber)
And (StudieNr In (" + String.Join(", ", UserNames.Select(x => "'" + x.Replace("'", "''") + "'")) + @"))
Order By StudieNr, PrimaryTemplate
", LocalSQLDBConnection2)
            { CommandTimeout = CommandTimeOut };

            // The synchronous Fill runs on a thread-pool thread via Task.Run.
            DataSet TempDatasetUsers = new DataSet();
            SqlDataAdapter da = new SqlDataAdapter(cmdSqlServer);
            await Task.Run(() => da.Fill(TempDatasetUsers));
            if (TempDatasetUsers.Tables[0].Rows.Count == 0)
            {
                if (LocalSQLDBConnection == null)
                    LocalSQLDBConnection2.Close();

                // A single-user request gets an explicit error, while a batch with no matches
                // quietly returns the empty list.
                if (UserNames.Count == 1)
                    throw new Exception("No record exists in students table where PrimaryTemplate = Template for this user.");

                return Passwords;
            }

            // Get all data for each template used
            DataTable OnlyTemplates = TempDatasetUsers.Tables[0].DefaultView.ToTable(true, "PrimaryTemplate");

            cmdSqlServer = new SqlCommand(@"
Select Template
, IsNull(PasswordSettings.PasswordPreTextBox, '') As PasswordPreTextBox
, IsNull(PasswordSettings.PasswordComboBox, '') As PasswordComboBox
, IsNull(PasswordSettings.PasswordPostTextBox, '') As PasswordPostTextBox

, IsNull(PasswordSettings.MinimumLength, 0) As MinimumLength
, IsNull(PasswordSettings.MaximumLength, 0) As MaximumLength
, IsNull(PasswordSettings.NewPasswordEverytime, 'False') As NewPasswordEverytime

, IsNull(PasswordSettings.RequireUppercaseCount, 0) As RequireUppercaseCount
, IsNull(PasswordSettings.UppercaseChars, '') As UppercaseChars
, IsNull(PasswordSettings.RequireLowercaseCount, 0) As RequireLowercaseCount
, IsNull(PasswordSettings.LowercaseChars, '') As LowercaseChars
, IsNull(PasswordSettings.RequireDigitCount, 0) As RequireDigitCount
, IsNull(PasswordSettings.DigitChars, '') As DigitChars
, IsNull(PasswordSettings.RequireNonAlphanumericCount, 0) As RequireNonAlphanumericCount
, IsNull(PasswordSettings.NonAlphanumericChars, '') As NonAlphanumericChars

, ConfigurationTable.PasswordSettings_ID
From ConfigurationTable
Left Join PasswordSettings On PasswordSettings.ID = ConfigurationTable.PasswordSettings_ID
Where
(Template In (" + String.Join(", ", OnlyTemplates.AsEnumerable().Select(x => "'" + x["PrimaryTemplate"].ToString().Replace("'", "''") + "'")) + @"))
", LocalSQLDBConnection2)
            { CommandTimeout = CommandTimeOut };
            // Because of the LEFT JOIN and IsNull defaults, a template with no PasswordSettings
            // row still returns a row, with zero counts, empty character sets and empty pre, combo
            // and post texts.
            da = new SqlDataAdapter(cmdSqlServer);
            DataSet TempDatasetTemplates = new DataSet();
            await Task.Run(() => da.Fill(TempDatasetTemplates));

            // Chunkify into 100 Task in each
            List<Task> TaskList = new();
            // Rows are split with a chunk size of 100. All tasks of one chunk run together, and
            // the next chunk starts only after every task of the current chunk has finished.
            List<List<DataRow>> TaskChunks = ChunkifyDataTable(TempDatasetUsers.Tables[0], 100);
            foreach (List<DataRow> TaskChunk in TaskChunks)
            {
                TaskList.Clear();
                foreach (DataRow userRow in TaskChunk)
                {
                    TaskList.Add(GeneratePasswordForUser(userRow));
                }

                try
                {
                    // If any task fails, the self-opened connection is closed and the exception is
                    // rethrown. Later chunks never start, and the pairs gathered so far are not
                    // returned.
                    await Task.WhenAll(TaskList);
                }
                catch
                {
                    if (LocalSQLDBConnection == null)
                        LocalSQLDBConnection2.Close();

                    throw;
                }
            }

            if (LocalSQLDBConnection == null)
                LocalSQLDBConnection2.Close();

            return Passwords;

            // Local function that captures the two datasets, UserNames, ResetPassword and the
            // shared connection from the enclosing method.
            async Task GeneratePasswordForUser(DataRow userRow)
            {
                string Template = userRow["PrimaryTemplate"].ToString();
                // Single quotes are doubled because DataTable.Select takes a filter expression,
                // not parameters.
                if (TempDatasetTemplates.Tables[0].Select($"(Template = '{Template.Replace("'", "''")}')").Length == 0)
                {
                    if (UserNames.Count == 1)
                        throw new Exception($"No match found in students table where username = '{userRow["Username"]}'");

                    return;
                }

                DataRow? TemplateRow = TempDatasetTemplates.Tables[0].Select($"(Template = '{Template.Replace("'", "''")}')")?[0];
                // Passes all rows for this username, which can be several when the user has more
                // than one PrimaryTemplate; CreatePassword reads only the first of them.
                string Password = await CreatePassword(TemplateRow, TempDatasetUsers.Tables[0].Select($"(Username = '{userRow["Username"].ToString().Replace("'", "''")}')").CopyToDataTable(), ResetPassword, LocalSQLDBConnection2);
                // Blank passwords are not returned. The lock is needed because tasks of the same
                // chunk can add to the shared list at the same time.
                if (!string.IsNullOrWhiteSpace(Password))
                {
                    var UserPassword = new KeyValuePair<string, string>((string)userRow["Username"], Password);
                    lock (Passwords)
                        Passwords.Add(UserPassword);
                }
            }
        }

        /// <summary>
        /// Single-user form: loads the settings for one template with a parameterised query and
        /// builds a one-row table shaped like the Students result. It then delegates to
        /// CreatePassword and throws when the template has no ConfigurationTable row.
        /// </summary>
        public async Task<string> GeneratePassword(string UserName, string InitialPassword, string Template, bool ResetPassword, SqlConnection LocalSQLDBConnection = null)
        {
            SqlConnection LocalSQLDBConnection2 = LocalSQLDBConnection ?? await Connect2SQLServerNoErrorHandlingAsync("");

            SqlCommand cmdSqlServer = new SqlCommand(@"
Select IsNull(PasswordSettings.PasswordPreTextBox, '') As PasswordPreTextBox
, IsNull(PasswordSettings.PasswordComboBox, '') As PasswordComboBox
, IsNull(PasswordSettings.PasswordPostTextBox, '') As PasswordPostTextBox

, IsNull(PasswordSettings.MinimumLength, 0) As MinimumLength
, IsNull(PasswordSettings.MaximumLength, 0) As MaximumLength
, IsNull(PasswordSettings.NewPasswordEverytime, 'False') As NewPasswordEverytime

, IsNull(PasswordSettings.RequireUppercaseCount, 0) As RequireUppercaseCount
, IsNull(PasswordSettings.UppercaseChars, '') As UppercaseChars
, IsNull(PasswordSettings.RequireLowercaseCount, 0) As RequireLowercaseCount
, IsNull(PasswordSettings.LowercaseChars, '') As LowercaseChars
, IsNull(PasswordSettings.RequireDigitCount, 0) As RequireDigitCount
, IsNull(PasswordSettings.DigitChars, '') As DigitChars
, IsNull(PasswordSettings.RequireNonAlphanumericCount, 0) As RequireNonAlphanumericCount
, IsNull(PasswordSettings.NonAlphanumericChars, '') As NonAlphanumericChars

, ConfigurationTable.PasswordSettings_ID
From ConfigurationTable
Left Join PasswordSettings On PasswordSettings.ID = ConfigurationTable.PasswordSettings_ID
Where 
(Template = @Template)
", LocalSQLDBConnection2)
            {
                CommandTimeout = CommandTimeOut
            };
            cmdSqlServer.Parameters.AddWithValue("@Template", Template);

            DataSet TempDatasetTemplates = new DataSet();
            SqlDataAdapter da = new SqlDataAdapter(cmdSqlServer);
            da.Fill(TempDatasetTemplates);
            if (TempDatasetTemplates.Tables[0].Rows.Count == 0)
            {
                if (LocalSQLDBConnection == null)
                    LocalSQLDBConnection2.Close();

                throw new Exception("Template not found. Template = " + Template);
            }

            DataTable TableUsers = new DataTable();
            TableUsers.Columns.Add("Username", typeof(string));
            DataColumn dataColumn = new DataColumn
            {
                AllowDBNull = true,
                DataType = typeof(string),
                ColumnName = "InitialPassword"
            };
            TableUsers.Columns.Add(dataColumn);
            var NewRow = TableUsers.NewRow();
            NewRow["Username"] = UserName;
            // A blank or whitespace initial password is stored as DBNull, so CreatePassword treats
            // it as absent and generates a new one.
            if (string.IsNullOrWhiteSpace(InitialPassword) || InitialPassword == null)
                NewRow["InitialPassword"] = DBNull.Value;
            else
                NewRow["InitialPassword"] = InitialPassword;
            TableUsers.Rows.Add(NewRow);
            string UsersPassword = await CreatePassword(TempDatasetTemplates.Tables[0].Rows[0], TableUsers, ResetPassword, LocalSQLDBConnection2);

            if (LocalSQLDBConnection == null)
                LocalSQLDBConnection2.Close();

            return UsersPassword;
        }

        /// <summary>
        /// Reuses the stored initial password only when one exists, NewPasswordEverytime is false
        /// and ResetPassword is false; otherwise it generates a new one. The result is PreText +
        /// username + Combo + password + PostText. For example, pre "", combo "-", post "!", user
        /// "s123" and password "Ab3x" give "s123-Ab3x!". The username is always included, even when
        /// all three texts are empty.
        /// </summary>
        async private Task<string> CreatePassword(DataRow Settings, DataTable Table, bool ResetPassword, SqlConnection LocalSQLDBConnection = null)
        {
            if (Settings == null)
                throw new Exception($"No password settings found or wrong template used for user = '{Table.Rows[0]["Username"]}'");

            // The direct casts below need the columns to hold exactly these types (bool, int,
            // string); any other type throws InvalidCastException.
            bool NewPasswordEverytime = (bool)Settings["NewPasswordEverytime"];

            string GeneratedPassword = "";
            if (!(Table.Rows[0]["InitialPassword"] is DBNull) &&
                !NewPasswordEverytime &&
                !ResetPassword)
                GeneratedPassword = (string)Table.Rows[0]["InitialPassword"];
            else
            {
                if (NewPasswordEverytime)
                {
                    // Remove InitialPassword from DB if new password only time is checked
                    await DeleteSavedInitialPassword((string)Table.Rows[0]["Username"]);
                }

                PasswordOptions opts = new PasswordOptions()
                {
                    MinimumLength = (int)Settings["MinimumLength"],
                    MaximumLength = (int)Settings["MaximumLength"],
                    RequireUppercaseCount = (int)Settings["RequireUppercaseCount"],
                    RequireLowercaseCount = (int)Settings["RequireLowercaseCount"],
                    RequireDigitCount = (int)Settings["RequireDigitCount"],
                    RequireNonAlphanumericCount = (int)Settings["RequireNonAlphanumericCount"],
                    Uppercase = (string)Settings["UppercaseChars"],
                    Lowercase = (string)Settings["LowercaseChars"],
                    Digit = (string)Settings["DigitChars"],
                    NonAlphanumeric = (string)Settings["NonAlphanumericChars"]
                };

                GeneratedPassword = GeneratePassword(opts);
                // The new password is stored only when passwords are meant to persist, so a later
                // call without ResetPassword reuses it.
                if (!NewPasswordEverytime)
                    await SaveInitialPassword((string)Table.Rows[0]["Username"], GeneratedPassword, LocalSQLDBConnection);
            }

            string UserString = (string)Table.Rows[0]["Username"];
            return (string)Settings["PasswordPreTextBox"] + UserString + (string)Settings["PasswordComboBox"] + GeneratedPassword + (string)Settings["PasswordPostTextBox"];
        }

        /// <summary>
        /// Reads the stored Password for the user and returns it decrypted through
        /// DeCryptPasswordFromDBString, using SQLDBConnection when no connection is passed. An
        /// unknown user either throws UMSException with Not_Found or returns "", depending on
        /// ThrowException.
        /// </summary>
        public async Task<string> GetDeCryptedPassword(string UserName, bool ThrowException, SqlConnection LocalSQLDBConnection = null)
        {
            SqlCommand cmdPassword = new SqlCommand("Select * from Passwords Where (UserName = @UserName)", LocalSQLDBConnection ?? SQLDBConnection)
            { CommandTimeout = CommandTimeOut };
            cmdPassword.Parameters.AddWithValue("@UserName", UserName);
            SqlDataReader tmpreader = await cmdPassword.ExecuteReaderAsync();
            if (!tmpreader.HasRows)
            {
                tmpreader.Close();
                if (ThrowException)
                    throw new UMS.UMSException("User not found", null, UMS.UMSExceptionCode.Not_Found);
                return "";
            }
            tmpreader.Read();
            string ePassword = tmpreader["Password"].ToString();
            tmpreader.Close();
            return DeCryptPasswordFromDBString(ePassword);
        }

        /// <summary>
        /// Replaces any saved initial password in UserInitialPasswords and copies it into
        /// Students.InitialPassword, all in one batch. The command runs synchronously because C#
        /// does not allow await inside a lock block.
        /// </summary>
        public async Task SaveInitialPassword(string UserName, string Password, SqlConnection LocalSQLDBConnection = null)
        {
            SqlConnection LocalSQLDBConnection2 = LocalSQLDBConnection ?? await Connect2SQLServerNoErrorHandlingAsync("");

            SqlCommand cmd = new SqlCommand(@"
Delete UserInitialPasswords Where (UserName = @UserName)
Insert Into UserInitialPasswords (UserName, Password) Values (@UserName, @Password)
Update Students Set InitialPassword = @Password Where (StudieNr = @UserName)
", LocalSQLDBConnection2)
            {
                CommandTimeout = CommandTimeOut
            };
            cmd.Parameters.AddWithValue("@UserName", UserName);
            cmd.Parameters.AddWithValue("@Password", Password);
            // The connection can be shared by several users generated in parallel, so one command at a time
            lock (LocalSQLDBConnection2)
                cmd.ExecuteNonQuery();

            if (LocalSQLDBConnection == null)
                LocalSQLDBConnection2.Close();
        }

        /// <summary>
        /// Clears the saved initial password from both UserInitialPasswords and Students, on a
        /// connection opened here and disposed by the using block.
        /// </summary>
        public async Task DeleteSavedInitialPassword(string UserName)
        {
            using (SqlConnection LocalSQLDBConnection = await Connect2SQLServerNoErrorHandlingAsync(""))
            {
                SqlCommand cmd = new SqlCommand(@"
Delete UserInitialPasswords Where (UserName = @UserName)

Update Students Set InitialPassword = Null From Students Where (StudieNr = @UserName)
", LocalSQLDBConnection)
                {
                    CommandTimeout = CommandTimeOut
                };
                cmd.Parameters.AddWithValue("@UserName", UserName);
                await cmd.ExecuteNonQueryAsync();
            }
        }

        /// <summary>
        /// Records a password change through the SPSavePasswordChange stored procedure.
        /// PasswordSystemsName.None is sent as an empty system name, and any other value as its
        /// enum description. Returns true whenever it does not throw; exceptions other than
        /// SqlException propagate unchanged.
        /// </summary>
        public async Task<bool> InsertPasswordIntoDB(string UserName, string Password, DateTime PwdChangedDato, SqlConnection NewSQLConnection, bool Write2Log, PasswordSystemsName IgnoreSystemName)
        {
            try
            {
                string Systemname = EnumHelper.GetEnumDescription(IgnoreSystemName);
                if (IgnoreSystemName == PasswordSystemsName.None)
                    Systemname = "";
                using (SqlCommand cmd = new("SPSavePasswordChange"))
                {
                    cmd.CommandType = CommandType.StoredProcedure;
                    cmd.Connection = NewSQLConnection;
                    cmd.Parameters.Add(new SqlParameter("@UserName", SqlDbType.NVarChar, 50));
                    cmd.Parameters.Add(new SqlParameter("@Password", SqlDbType.NVarChar, 100));
                    cmd.Parameters.Add(new SqlParameter("@ChangedDateTime", SqlDbType.DateTime));
                    cmd.Parameters.Add(new SqlParameter("@IgnoreSystemName", SqlDbType.NVarChar, 100));
                    cmd.Parameters["@UserName"].Value = UserName;
                    cmd.Parameters["@Password"].Value = Password;
                    cmd.Parameters["@ChangedDateTime"].Value = PwdChangedDato;
                    cmd.Parameters["@IgnoreSystemName"].Value = Systemname;
                    // This call uses a fixed 60-second timeout instead of CommandTimeOut.
                    cmd.CommandTimeout = 60;
                    await cmd.ExecuteNonQueryAsync();
                }
            }
            catch (SqlException SqlEx)
            {
                // Only the first SqlError is examined, because both branches end in a break or a
                // throw. A "password was the same" error is treated as non-fatal and is logged
                // only when Write2Log is set. Any other error is logged when Write2Log is set and
                // always rethrown as a plain Exception.
                foreach (SqlError err in SqlEx.Errors)
                {
                    if (err.Message.ToLower().Contains("password was the same"))
                    {
                        if (!Write2Log)
                            break;

                        await Write2LogFileAsync($"({GetActualAsyncMethodName(nameof(InsertPasswordIntoDB))}) " +
                            $"Username = {UserName}", err.Message, false);
                    }
                    else
                    {
                        if (Write2Log)
                            await Write2LogFileAsync($"({GetActualAsyncMethodName(nameof(InsertPasswordIntoDB))}) " +
                                $"SQL error - Set user password. Username = {UserName}", err.Message, true);

                        if (SqlEx.InnerException != null)
                            throw new Exception(SqlEx.Message, SqlEx.InnerException);
                        throw new Exception(SqlEx.Message);
                    }
                    break;
                }
            }

            return true;
        }

        #endregion

        #region PID's

        public async Task PIDs_Insert(int PID, UMSPrograms UMSProgram, ExternalPrograms ExternalProgram, List<ProcessInstance> PIDsList)
        {
            // The insert and SCOPE_IDENTITY run in one batch, so the ID read back is the row just
            // inserted. The Convert to int lets the (int) cast below succeed, and the interpolated
            // values are all ints.
            SqlDataReader IDReader = await new SqlCommand(@$"
Insert Into PIDs (PID, UMSProgram, ExternalProgram) Values ({PID}, {(int)UMSProgram}, {(int)ExternalProgram})
SELECT Convert(int, SCOPE_IDENTITY()) As ID
", SQLDBConnection)
            { CommandTimeout = CommandTimeOut }.ExecuteReaderAsync();
            if (IDReader.HasRows)
            {
                IDReader.Read();
                int ID = (int)IDReader["ID"];
                ProcessInstance NewPID = new()
                {
                    ID = ID,
                    PID = PID,
                    UMSProgram = UMSProgram
                };
                IDReader.Close();
                // The returned ProcessInstance does not record ExternalProgram; the caller's list
                // gains an entry only when an ID was read.
                PIDsList.Add(NewPID);
            }
        }

        /// <summary>
        /// Deletes the table row first, then removes the matching list entry. If no entry has that
        /// ID, Find returns the default value and the list is left unchanged.
        /// </summary>
        public async Task PIDs_Delete(int ID, List<ProcessInstance> PIDsList)
        {
            SqlCommand cmdSqlServer = new SqlCommand(@$"Delete PIDs Where (ID = {ID})", SQLDBConnection)
            { CommandTimeout = CommandTimeOut };

            await cmdSqlServer.ExecuteNonQueryAsync();

            PIDsList.Remove(PIDsList.Find(x => x.ID == ID));
        }

        /// <summary>
        /// Loads every PIDs row for this program pair into a new list; the UMSProgram column is
        /// cast straight to the enum.
        /// </summary>
        public async Task<List<ProcessInstance>> PIDs_Select(UMSPrograms UMSProgram, ExternalPrograms ExternalProgram)
        {
            List<ProcessInstance> PIDs_SelectList = new();

            SqlCommand cmdSqlServer = new SqlCommand(@$"Select * From PIDs Where (UMSProgram = {(int)UMSProgram}) And (ExternalProgram = {(int)ExternalProgram})", SQLDBConnection)
            { CommandTimeout = CommandTimeOut };

            SqlDataReader PIDsReader = await cmdSqlServer.ExecuteReaderAsync();

            while (PIDsReader.Read())
            {
                ProcessInstance p = new()
                {
                    ID = (int)PIDsReader["ID"],
                    PID = (int)PIDsReader["PID"],
                    UMSProgram = (UMSPrograms)PIDsReader["UMSProgram"]
                };
                PIDs_SelectList.Add(p);
            }
            PIDsReader.Close();

            return PIDs_SelectList;
        }

        /// <summary>
        /// Ignores PID 0. It kills a process only when both its ID and its name match the expected
        /// program ("excel" or "imacros"), so an unrelated process that reused the ID is left
        /// alone. Failures to kill are swallowed.
        /// </summary>
        private void PIDs_KillProcess(int PID, ExternalPrograms ExternalProgram)
        {
            if (PID == 0)
                return;

            string ExternalApplicationString = "";
            if (ExternalProgram == ExternalPrograms.Excel)
                ExternalApplicationString = "excel";
            else
            {
                if (ExternalProgram == ExternalPrograms.IMacros)
                    ExternalApplicationString = "imacros";
            }

            Process? ProcessFound = Process.GetProcesses().FirstOrDefault(x => x.Id == PID && x.ProcessName.Equals(ExternalApplicationString, StringComparison.OrdinalIgnoreCase));

            if (ProcessFound != null)
            {
                if (!ProcessFound.HasExited)
                {
                    try
                    {
                        ProcessFound.Kill();
                    }
                    catch (Exception)
                    {
                    }
                }
                ProcessFound.Dispose();
            }
        }

        /// <summary>
        /// Always works on index 0, because PIDs_Delete removes that entry from the list on each
        /// pass. ProcessCount is fixed beforehand, so the loop runs once per original entry; with 3
        /// entries, [0] is killed and deleted three times and the list ends empty.
        /// </summary>
        public async Task PIDs_KillProcesses(List<ProcessInstance> PIDsList, ExternalPrograms ExternalProgram)
        {
            if (PIDsList.Count > 0)
            {
                int Counter = 0;
                int ProcessCount = PIDsList.Count;
                while (Counter < ProcessCount)
                {
                    PIDs_KillProcess(PIDsList[0].PID, ExternalProgram);

                    await PIDs_Delete(PIDsList[0].ID, PIDsList);

                    Counter++;
                }
            }
        }

        /// <summary>
        /// Loads every recorded PID for the pair from the database, kills the matching processes
        /// and deletes their rows.
        /// </summary>
        public async Task PIDs_KillAll(UMSPrograms UMSProgram, ExternalPrograms ExternalProgram)
        {
            List<ProcessInstance> PIDsList = await PIDs_Select(UMSProgram, ExternalProgram);

            await PIDs_KillProcesses(PIDsList, ExternalProgram);
        }
        #endregion

        #region Programs

        /// <summary>
        /// Starts Path\Filename with this.Path, the class member and not the parameter, as the
        /// working directory. When LogFilePostFix is set it first adds
        /// "/{IniFileParameterName}:{LogFilePostFix}". Standard output lines are logged, standard
        /// error is collected in ProgramErrorString, and the method throws when that string is
        /// non-empty after the program exits.
        /// </summary>
        public void RunProgramWithOutputToLog(string Path, string Filename, List<string> arguments)
        {
            ProcessStartInfo StartInfo = new()
            {
                FileName = Path + @"\" + Filename,
                WindowStyle = ProcessWindowStyle.Hidden,
                CreateNoWindow = false,
                WorkingDirectory = this.Path,
                RedirectStandardOutput = true,
                RedirectStandardError = true
            };
            if (!string.IsNullOrWhiteSpace(LogFilePostFix))
                StartInfo.ArgumentList.Add($"/{IniFileParameterName}:{LogFilePostFix}");

                foreach (var arg in arguments)
            {
                StartInfo.ArgumentList.Add(arg);
            }

            Process RunProc = Process.Start(StartInfo);
            // Handlers are attached before BeginOutputReadLine and BeginErrorReadLine, and no line
            // events are raised before those calls, so no output is lost.
            RunProc.ErrorDataReceived += new DataReceivedEventHandler(ErrorDataHandler);
            RunProc.OutputDataReceived += new DataReceivedEventHandler(OutputDataHandler);
            RunProc.BeginOutputReadLine();
            RunProc.BeginErrorReadLine();
            // Blocks with no timeout until the program exits; with asynchronous reads, this
            // overload also waits for both redirected streams to reach end of file.
            RunProc.WaitForExit();
            RunProc.CancelOutputRead();
            RunProc.CancelErrorRead();
            RunProc.Dispose();

            if (!string.IsNullOrWhiteSpace(ProgramErrorString))
                throw new Exception(ProgramErrorString);
        }

        private void ErrorDataHandler(object sendingProcess, DataReceivedEventArgs errLine)
        {
            // Data is null when the stream closes, so that final event adds nothing.
            if (errLine.Data != null)
            {
                ProgramErrorString += errLine.Data + System.Environment.NewLine;
            }
        }

        void OutputDataHandler(object sendingProcess, DataReceivedEventArgs Line)
        {
            // Empty lines are skipped; each line is logged synchronously from the event handler.
            if (!string.IsNullOrEmpty(Line.Data))
                Write2LogFile(Line.Data, "", false);
        }

        /// <summary>
        /// Sends the mail to the global address, skipping it when the body is blank or
        /// SQLDBConnection is not open. The batch returns two result sets: the GlobalMailAddress
        /// account ID and a CustomerID, which is appended to the subject. For example, "Sync
        /// failed" with CustomerID 42 becomes "Sync failed - 42". Send errors are logged rather
        /// than thrown, but an unknown account ID makes First throw.
        /// </summary>
        public async Task SendGlobalErrorMail(string MailSubject, string MailBody)
        {
            if (string.IsNullOrWhiteSpace(MailBody))
                return;

            if (SQLDBConnection == null || SQLDBConnection.State != ConnectionState.Open)
                return;

            SqlCommand cmdSqlServer = new SqlCommand(@"
Select GlobalMailAddress From Table_DatabaseInformation Where GlobalMailAddress Is Not Null

Select Top 1 CustomerID From LicenseKeys
", SQLDBConnection)
            { CommandTimeout = CommandTimeOut };
            DataSet TempDataset = new DataSet();
            SqlDataAdapter da = new SqlDataAdapter(cmdSqlServer);
            await Task.Run(() => da.Fill(TempDataset));
            if(TempDataset.Tables[0].Rows.Count == 0)
                return;
            MailAccount GlobalAddress = MailAccounts.First(x => x.ID == (int)TempDataset.Tables[0].Rows[0]["GlobalMailAddress"]);
            int CustomerID = (int)TempDataset.Tables[1].Rows[0]["CustomerID"];
            MailSubject += " - " + CustomerID.ToString();
            await SendMailAsync(GlobalAddress.ID, GlobalAddress.MailAccountFrom, GlobalAddress.MailAccountTo, MailSubject, MailBody, false);
        }

        /// <summary>
        /// Works like SendGlobalErrorMail, except that the account comes from the template's
        /// Mail_ID. It sends nothing when the template has no ConfigurationTable row.
        /// </summary>
        public async Task SendStatusMail(string TemplateName, string MailSubject, string MailBody)
        {
            if (string.IsNullOrWhiteSpace(MailBody))
                return;

            if (SQLDBConnection == null || SQLDBConnection.State != ConnectionState.Open)
                return;

            SqlCommand cmdSqlServer = new SqlCommand(@"
Select Mail_ID From ConfigurationTable Where (Template = @Template)

Select Top 1 CustomerID From LicenseKeys
", SQLDBConnection)
            { CommandTimeout = CommandTimeOut };
            cmdSqlServer.Parameters.AddWithValue("@Template", TemplateName);

            DataSet TempDataset = new DataSet();
            SqlDataAdapter da = new SqlDataAdapter(cmdSqlServer);
            await Task.Run(() => da.Fill(TempDataset));
            if (TempDataset.Tables[0].Rows.Count == 0)
                return;
            MailAccount TemplateMailAccount = MailAccounts.First(x => x.ID == (int)TempDataset.Tables[0].Rows[0]["Mail_ID"]);
            int CustomerID = (int)TempDataset.Tables[1].Rows[0]["CustomerID"];
            MailSubject += " - " + CustomerID.ToString();
            await SendMailAsync(TemplateMailAccount.ID, TemplateMailAccount.MailAccountFrom, TemplateMailAccount.MailAccountTo, MailSubject, MailBody, false);
        }

        #endregion
    }
}
