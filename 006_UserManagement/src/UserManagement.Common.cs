/*
 * Shared plumbing of the UserManagement class. It reads and writes a Key=Value INI file, opens SQL
 * Server connections from its settings, and writes a lock-guarded, append-mode log file. It also
 * checks whether objects exist in the SQL catalog, converts between dates, XML and objects, sends
 * SMTP mail and generates random passwords. Init fixes the order: open the log, read the INI file
 * from the given folder, then open SQLDBConnection, which the catalog methods run on. The
 * connection method builds its string from the Students* fields that UserManagementINIFile fills,
 * so the INI file must be read first.
 */
using System.Globalization;
using System.Net;
using System.Net.Mail;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Xml.Serialization;
using Microsoft.Data.SqlClient;

namespace UserManagement
{
    /// <summary>
    /// The part of UserManagement that the SMS Gateway Server uses (the other partial files are out of the build).
    /// Paths may hold Windows separators ('\'); they are turned into '/' before use.
    /// </summary>
    public partial class UserManagement
    {
        #region Parameters

        /// <summary>
        /// Assigned by Init. Every catalog helper below runs its command on this connection, so
        /// those helpers need Init to have completed.
        /// </summary>
        public SqlConnection SQLDBConnection;
        /// <summary>
        /// In seconds: 1800 is 30 minutes. It is applied to the catalog commands.
        /// </summary>
        public int CommandTimeOut = 1800;
        /// <summary>
        /// Folder of the log file. It is joined to ScriptName with no separator added, so it must
        /// end in a separator, as AppContext.BaseDirectory does.
        /// </summary>
        public string Path = AppContext.BaseDirectory;
        /// <summary>
        /// Joined directly to the INI file name, so it too needs a trailing separator.
        /// </summary>
        public string PathToIniFile = AppContext.BaseDirectory;
        /// <summary>
        /// Base name of the log file; empty when there is no entry assembly.
        /// </summary>
        public string ScriptName = Assembly.GetEntryAssembly()?.GetName().Name ?? "";
        public bool UseLogFile;
        public bool SaveToSQLLog;
        public string StudentsServer = "";
        public string StudentsServerDataBaseName = "";
        public string StudentsServerUser = "";
        public string StudentsServerPassword = "";
        public bool SQLConnectionEncryption;
        public string GlobalProgramErrorMailBody = "";

        private const string IniFileName = "UserManagement.ini";
        /// <summary>
        /// Remembered by UserManagementINIFile, so WriteIniFile saves to the place the settings
        /// were read from.
        /// </summary>
        private string IniFilePath;
        private StreamWriter LogFile;
        /// <summary>
        /// Every open, write and close of LogFile happens under this lock, so calls from different
        /// threads do not interleave lines or race on opening and closing the file.
        /// </summary>
        private readonly object LogFileLock = new();

        /// <summary>
        /// Turns C:\App\x.log into C:/App/x.log. The forward slash works on Windows as well.
        /// </summary>
        private static string LocalPath(string FilePath) => FilePath.Replace('\\', '/');

        #endregion

        #region Program, INI file and SQL connection

        /// <summary>
        /// Opens the log file, reads the INI file in PathToIniFile and opens SQLDBConnection. Errors are thrown.
        /// </summary>
        public async Task Init(string PathToIniFile)
        {
            // Overwrites the field, so later reads and writes of the INI file use the folder
            // passed here.
            this.PathToIniFile = PathToIniFile;
            // Forces logging on, so CreateLogFile opens the file here and Write2LogFile can reopen
            // it after each close.
            UseLogFile = true;
            CreateLogFile();
            UserManagementINIFile();
            // The connection stays open in SQLDBConnection until CloseProgram closes it.
            SQLDBConnection = await Connect2SQLServerNoErrorHandlingAsync();
        }

        public void CloseProgram()
        {
            CloseLogFile();
            SQLDBConnection?.Close();
        }

        /// <summary>
        /// Reads the Key=Value lines of UserManagement.ini in PathToIniFile.
        /// </summary>
        public void UserManagementINIFile()
        {
            Dictionary<string, string> Settings = new(StringComparer.OrdinalIgnoreCase);
            IniFilePath = LocalPath(PathToIniFile + IniFileName);
            // Lines without an equals sign, such as blank lines or section headers, are skipped.
            // ReadAllLines throws when the file is missing.
            foreach (string Line in File.ReadAllLines(IniFilePath).Where(x => x.Contains('=')))
            {
                // Splits at the first equals sign, so values may contain one: Password=a=b gives
                // key Password and value a=b. The key is trimmed and the value is not. Keys ignore
                // case, and a later duplicate overwrites an earlier one.
                Settings[Line[..Line.IndexOf('=')].Trim()] = Line[(Line.IndexOf('=') + 1)..];
            }
            StudentsServer = Settings.GetValueOrDefault("Server", "");
            StudentsServerDataBaseName = Settings.GetValueOrDefault("Database", "");
            StudentsServerUser = Settings.GetValueOrDefault("User", "");
            StudentsServerPassword = Settings.GetValueOrDefault("Password", "");
            // Only true or false, in any case, turn encryption on or off. A missing key or any
            // other text gives false.
            SQLConnectionEncryption = bool.TryParse(Settings.GetValueOrDefault("Encrypt"), out bool Encrypt) && Encrypt;
        }

        /// <summary>
        /// Writes the INI file where UserManagementINIFile last read it, else in PathToIniFile.
        /// </summary>
        public void WriteIniFile(string Server, string Database, string User, string Password, bool Encrypt)
        {
            // Writes the five keys in a fixed order and replaces the whole file, so any other keys
            // in it are lost. Encrypt is written as True or False, which bool.TryParse reads back.
            File.WriteAllLines(IniFilePath ?? LocalPath(PathToIniFile + IniFileName), [$"Server={Server}", $"Database={Database}", $"User={User}", $"Password={Password}", $"Encrypt={Encrypt}"]);
        }

        /// <summary>
        /// Opens and returns a new connection with the INI file's settings (SQL login, or Windows login when no user is given). Errors are thrown.
        /// </summary>
        public async Task<SqlConnection> Connect2SQLServerNoErrorHandlingAsync(string CallerName = "")
        {
            // MultipleActiveResultSets lets several readers be open on the one connection at the
            // same time. The connection timeout is 30 seconds.
            string SQLConnectionString = $"Server=tcp:{StudentsServer};Database={StudentsServerDataBaseName};MultipleActiveResultSets=True;Encrypt={SQLConnectionEncryption};Connection Timeout=30";
            if (!string.IsNullOrEmpty(StudentsServerUser))
            {
                // Both values are wrapped in single quotes with inner quotes doubled, so o'k
                // becomes 'o''k', and a semicolon inside a password cannot split the connection
                // string.
                SQLConnectionString += $";UID='{StudentsServerUser.Replace("'", "''")}';PWD='{StudentsServerPassword.Replace("'", "''")}'";
            }
            else
            {
                // With no user name, Windows integrated security is used and the stored password
                // is ignored.
                SQLConnectionString += ";Trusted_Connection=Yes";
            }
            // Each call returns a new open connection that the caller owns and must dispose.
            SqlConnection LocalSQLDBConnection = new(SQLConnectionString);
            await LocalSQLDBConnection.OpenAsync();
            return LocalSQLDBConnection;
        }

        #endregion

        #region Log file

        public void CreateLogFile()
        {
            lock (LogFileLock)
            {
                // Opens the file only when logging is on and no writer is open yet. A second call
                // does nothing, and true makes the writer append to an existing file.
                if (UseLogFile && LogFile == null)
                {
                    LogFile = new StreamWriter(LocalPath(Path + ScriptName + ".log"), true);
                }
            }
        }

        public void CloseLogFile()
        {
            lock (LogFileLock)
            {
                // Disposing flushes and closes the file. Setting the field to null lets the next
                // CreateLogFile open the file again.
                LogFile?.Dispose();
                LogFile = null;
            }
        }

        /// <summary>
        /// Writes a time-stamped line to the log file when UseLogFile; an error entry is also added to GlobalProgramErrorMailBody.
        /// </summary>
        public void Write2LogFile(string Text, string Text2 = "", bool IsError = false, bool CloseLogFileWhenDone = true)
        {
            // Format is dd-MM-yyyy HH:mm:ss followed by both texts, separated by spaces, so an
            // empty Text2 leaves a trailing space.
            string Line = $"{DateTime.Now:dd-MM-yyyy HH:mm:ss} {Text} {Text2}";
            lock (LogFileLock)
            {
                if (IsError)
                {
                    // Error lines are added to GlobalProgramErrorMailBody, ending in an HTML line
                    // break, even when the log file is off.
                    GlobalProgramErrorMailBody += Line + "<br />" + Environment.NewLine;
                }
                if (!UseLogFile)
                {
                    return;
                }
                // Reopens the file if an earlier call closed it. C# lock is reentrant, so
                // CreateLogFile taking the same lock does not block here.
                CreateLogFile();
                LogFile.WriteLine(Line);
                // By default the file is closed after each line, so it is not held open between
                // writes. Passing false keeps it open and flushes the line instead.
                if (CloseLogFileWhenDone)
                {
                    CloseLogFile();
                }
                else
                {
                    LogFile.Flush();
                }
            }
        }

        /// <summary>
        /// The compiler fills name with the calling member's name. Inside an async method this is
        /// the method's own name.
        /// </summary>
        public string GetActualAsyncMethodName([CallerMemberName] string name = null)
        {
            return name;
        }

        #endregion

        #region SQL Server catalog

        /// <summary>
        /// The object name and column go in as parameters, and only a type list is placed in the
        /// SQL text. A null name becomes an empty string, for which OBJECT_ID returns NULL, so the
        /// count is 0.
        /// </summary>
        private SqlCommand CatalogCommand(string SQLStr, string Name, string Column = null)
        {
            SqlCommand SQLCmd = new(SQLStr, SQLDBConnection) { CommandTimeout = CommandTimeOut };
            SQLCmd.Parameters.AddWithValue("@Name", Name ?? "");
            if (Column != null)
            {
                SQLCmd.Parameters.AddWithValue("@Column", Column);
            }
            return SQLCmd;
        }

        /// <summary>
        /// Types is a comma list of quoted sys.objects type codes. The callers pass P (procedure),
        /// TR (trigger), V (view) and FN, IF, TF (scalar, inline-table and multi-statement table
        /// functions).
        /// </summary>
        private static string ObjectExistsSQL(string Types) => $"Select Count(*) From sys.objects Where (object_id = OBJECT_ID(@Name)) And (type In ({Types}))";

        private const string ColumnExistsSQL = "Select Count(*) From sys.columns Where (object_id = OBJECT_ID(@Name)) And (name = @Column)";

        public async Task<bool> DoesStoredProcedureExistAsync(string StoredProcedureName)
        {
            // Count(*) comes back as int, so the cast holds. Any count above 0 means the object
            // exists.
            return (int)await CatalogCommand(ObjectExistsSQL("'P'"), StoredProcedureName).ExecuteScalarAsync() > 0;
        }

        public async Task<bool> DoesTriggerExistAsync(string TriggerName)
        {
            return (int)await CatalogCommand(ObjectExistsSQL("'TR'"), TriggerName).ExecuteScalarAsync() > 0;
        }

        /// <summary>
        /// The synchronous variants below run on the same shared SQLDBConnection and block until it
        /// answers.
        /// </summary>
        public bool DoesUserDefinedFunctionExist(string FunctionName)
        {
            return (int)CatalogCommand(ObjectExistsSQL("'FN', 'IF', 'TF'"), FunctionName).ExecuteScalar() > 0;
        }

        public async Task<bool> DoesViewExistAsync(string ViewName)
        {
            return (int)await CatalogCommand(ObjectExistsSQL("'V'"), ViewName).ExecuteScalarAsync() > 0;
        }

        public async Task<bool> DoesColumnExistInTableAsync(string TableName, string ColumnName)
        {
            return (int)await CatalogCommand(ColumnExistsSQL, TableName, ColumnName).ExecuteScalarAsync() > 0;
        }

        public bool DoesColumnExistInTable(string TableName, string ColumnName)
        {
            return (int)CatalogCommand(ColumnExistsSQL, TableName, ColumnName).ExecuteScalar() > 0;
        }

        /// <summary>
        /// Drops the statistics (not those of indexes) on the column, so that the column can be dropped.
        /// </summary>
        public async Task DeleteStatisticsFromTable(string TableName, string ColumnName)
        {
            // Collects one Drop Statistics statement for each user-created or auto-created
            // statistic on the column, which leaves out statistics that belong to indexes. If none
            // match, the batch stays empty and sp_executesql runs nothing.
            string SQLStr = @"
Declare @SQLStr NVarChar(Max) = N''

Select @SQLStr = @SQLStr + N'Drop Statistics ' + QuoteName(@Name) + N'.' + QuoteName(s.name) + N'; '
From sys.stats As s
Join sys.stats_columns As sc On (sc.object_id = s.object_id) And (sc.stats_id = s.stats_id)
Join sys.columns As c On (c.object_id = sc.object_id) And (c.column_id = sc.column_id)
Where (s.object_id = OBJECT_ID(@Name)) And (c.name = @Column) And ((s.user_created = 1) Or (s.auto_created = 1))

Exec sp_executesql @SQLStr
";
            await CatalogCommand(SQLStr, TableName, ColumnName).ExecuteNonQueryAsync();
        }

        #endregion

        #region Conversions

        /// <summary>
        /// dd-MM-yyyy HH:mm:ss, read back by Convert(DateTime, '...', 105).
        /// </summary>
        public string ConvertDateToSQL105String(DateTime Date)
        {
            // InvariantCulture keeps the colon separators whatever the current culture is. For
            // example, 14:07:09 in the evening is written as 14:07:09 after the date.
            return Date.ToString("dd-MM-yyyy HH:mm:ss", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Deserializes the XML into an object of the template's type.
        /// </summary>
        public object ConvertToClass(string XML, object Template)
        {
            using StringReader Reader = new(XML);
            // Template supplies only its runtime type, not its values. The XML root must match
            // that type, and the caller casts the returned object.
            return new XmlSerializer(Template.GetType()).Deserialize(Reader);
        }

        public string ConvertObjectToXmlString(object Object)
        {
            using StringWriter Writer = new();
            // Serializes with the object's runtime type, so a derived type is written with its own
            // members.
            new XmlSerializer(Object.GetType()).Serialize(Writer, Object);
            return Writer.ToString();
        }

        /// <summary>
        /// Turns XML entities (&amp;lt; &amp;#230; ...) into text.
        /// </summary>
        public string ConvertXML2String(string XML)
        {
            // HtmlDecode also decodes HTML named entities such as nbsp, not only the XML entities.
            return WebUtility.HtmlDecode(XML);
        }

        public bool IsNumeric(string Value)
        {
            // NumberStyles.Any allows surrounding spaces, thousands separators, exponents, signs,
            // parentheses and the invariant currency symbol, so 1,000.5 and 1e3 both count as
            // numeric.
            return double.TryParse(Value, NumberStyles.Any, CultureInfo.InvariantCulture, out _);
        }

        #endregion

        #region Mail

        public void SendMail(string MailFrom, string MailTo, string Subject, string Body, string MailServer, string UserName, string Password, int PortNumber, bool UseSSL, bool IsBodyHtml)
        {
            using MailMessage Mail = new(MailFrom, MailTo, Subject, Body) { IsBodyHtml = IsBodyHtml };
            using SmtpClient Client = new(MailServer, PortNumber) { EnableSsl = UseSSL };
            // With no user name, no credentials are set on the client.
            if (!string.IsNullOrEmpty(UserName))
            {
                Client.Credentials = new NetworkCredential(UserName, Password);
            }
            // Send blocks until the server answers and throws SmtpException on failure.
            Client.Send(Mail);
        }

        #endregion

        #region Password

        public string GeneratePassword(PasswordOptions opts)
        {
            // Picks a length from MinimumLength to MaximumLength inclusive. For 8 and 12,
            // GetInt32(7, 12) returns 7 to 11, and adding 1 gives 8 to 12. When the minimum is not
            // below the maximum, the minimum is used.
            int RandomPasswordLength = opts.MinimumLength;
            if (opts.MinimumLength < opts.MaximumLength)
                RandomPasswordLength = RandomNumberGenerator.GetInt32(opts.MinimumLength - 1, opts.MaximumLength) + 1;

            // Each required character needs a position of its own, so a length below the sum of
            // the required counts throws.
            int requiredCount = opts.RequireLowercaseCount + opts.RequireUppercaseCount + opts.RequireDigitCount + opts.RequireNonAlphanumericCount;
            if (RandomPasswordLength < requiredCount)
            {
                throw new ArgumentException($"Required length {RandomPasswordLength} is lower than required count {requiredCount}");
            }

            string Password = "";
            // Positions 0 to length-1. Each one is taken out when it is drawn, so the four
            // required classes never share a slot.
            var positionsArray = new List<int>();
            for (int i = 0; i < RandomPasswordLength; i++)
                positionsArray.Add(i);

            var upperPositions = new List<int>();
            for (int i = 0; i < opts.RequireUppercaseCount; i++)
                upperPositions.Add(PasswordGetRandomValue(positionsArray));

            var lowerPositions = new List<int>();
            for (int i = 0; i < opts.RequireLowercaseCount; i++)
                lowerPositions.Add(PasswordGetRandomValue(positionsArray));

            var digitPositions = new List<int>();
            for (int i = 0; i < opts.RequireDigitCount; i++)
                digitPositions.Add(PasswordGetRandomValue(positionsArray));

            var nonAlphanumericPositions = new List<int>();
            for (int i = 0; i < opts.RequireNonAlphanumericCount; i++)
                nonAlphanumericPositions.Add(PasswordGetRandomValue(positionsArray));

            // The classes' position sets never overlap, so the order of these tests does not
            // matter. Every position not claimed by a class draws from allChars. For example,
            // length 8 with one uppercase and one digit required leaves 6 positions for allChars.
            for (int i = 0; i < RandomPasswordLength; i++)
            {
                if (lowerPositions.Contains(i))
                {
                    Password += PasswordGetRandomChar(opts.Lowercase);
                }
                else if (upperPositions.Contains(i))
                {
                    Password += PasswordGetRandomChar(opts.Uppercase);
                }
                else if (digitPositions.Contains(i))
                {
                    Password += PasswordGetRandomChar(opts.Digit);
                }
                else if (nonAlphanumericPositions.Contains(i))
                {
                    Password += PasswordGetRandomChar(opts.NonAlphanumeric);
                }
                else
                {
                    Password += PasswordGetRandomChar(opts.allChars);
                }
            }

            return Password;
        }

        private string PasswordGetRandomChar(string fullString)
        {
            // GetInt32(n) returns 0 to n-1. An empty character set makes it throw
            // ArgumentOutOfRangeException.
            return fullString.ToCharArray()[RandomNumberGenerator.GetInt32(fullString.Length)].ToString();
        }

        private int PasswordGetRandomValue(List<int> posArray)
        {
            int arrayPos = RandomNumberGenerator.GetInt32(posArray.Count);
            int pos = posArray[arrayPos];
            // Removing the drawn entry keeps that position from being handed out again.
            posArray.RemoveAt(arrayPos);
            return pos;
        }

        #endregion
    }
}
