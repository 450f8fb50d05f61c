/*
 * Runs database upgrades and diagnostics from SQL scripts embedded in the assembly and from static
 * migration methods found by reflection. Tools locates scripts by matching the end of their
 * manifest resource names, and either searches their text or passes their names to DBFunctions in
 * ordered category batches. RunUpdate finds a static method by name on a class named Updates,
 * falling back to one named OldUpdates, and caches the reflected lists in static fields on its
 * first call. InvokeStringMethod runs that method, awaiting it if it is async, then stores
 * Program.VersionNumber as the database version; any failure is logged and the process ends.
 * Updates holds the migration steps, named Update2Version followed by the version with
 * underscores, a format GetVersionNumber turns into display text.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace Update
{
    public class Tools
    {
        /// <summary>
        /// Cached type from GetClass("Updates"); RunUpdate treats null as "not looked up yet", so
        /// if no such class is found the lookup is repeated on every RunUpdate call.
        /// </summary>
        private static Type? Class = null;

        private static Type? OldClass = null;

        /// <summary>
        /// Static methods of Class, or null when Class was not found; RunUpdate searches this list
        /// before Oldmethods.
        /// </summary>
        private static List<MethodInfo>? methods = null;

        private static List<MethodInfo>? Oldmethods = null;

        public static string[] ResourceFiles
        {
            get
            {
                // Rebuilt on every access; sorting fixes the order, so ReadSQLFile's first
                // matching name does not depend on the order the runtime returns.
                var SortedArray = Assembly.GetExecutingAssembly().GetManifestResourceNames();
                Array.Sort(SortedArray);
                return SortedArray;
            }
        }

        public static void ShowMessage(string Message)
        {
            _ = MessageBox.Show(Message);
        }

        /// <summary>
        /// Return SQL string read from file from embedded resources
        /// </summary>
        /// <param name="FileName">Filename or Complete path</param>
        /// <returns>SQL string from read from file</returns>
        public static async Task<string> ReadSQLFile(string FileName)
        {
            // Lets callers pass a bare name or a full resource name: "TA_MailAccounts" becomes
            // "TA_MailAccounts.sql", while "Update.Tables.TA_X.sql" is left unchanged.
            if (!FileName.EndsWith(".sql", StringComparison.OrdinalIgnoreCase))
            {
                FileName += ".sql";
            }

            foreach (string ResourceFile in ResourceFiles)
            {
                // Case-insensitive suffix match, and the first hit in sorted order wins, so
                // "Log.sql" would also match "Update.Tables.TA_SMSLog.sql".
                if (ResourceFile.EndsWith(FileName, StringComparison.OrdinalIgnoreCase) == true)
                {
                    using Stream stream = Assembly.GetExecutingAssembly().GetManifestResourceStream(ResourceFile);
                    using StreamReader reader = new(stream, true);
                    // The reader was created with encoding detection on, so a byte order mark in
                    // the script selects its encoding.
                    return await reader.ReadToEndAsync();
                }
            }
            // A missing script is not an error here; callers get an empty string and the text
            // searches simply find nothing.
            return "";
        }

        public static string GetVersionNumber(string Version)
        {
            // Worked example: "Update2Version1_0_5" becomes "1_0_5", then "1.0.5", and "(1.0.5)"
            // is returned.
            var Str = Version.ToLower().Replace("update2version", "");
            Str = Str.Replace("_", ".");
            return "(" + Str + ")";
        }

        public static void CloseProgram()
        {
            Program.UserManagement.SaveToSQLLog = false;

            // Environment.Exit follows, so nothing after a call to CloseProgram runs, including
            // code after an await on the calling side.
            Program.UserManagement.CloseProgram();

            Environment.Exit(0);
        }

        public static async Task FindTableName(string TableName)
        {
            string ReturnStr = "";
            // Diagnostic command: reads every table script, lists those whose text contains
            // TableName anywhere, shows the list, then ends the process with exit code 0.
            string[] FindTables = Array.FindAll(ResourceFiles, x => x.StartsWith("Update.Tables.TA_", StringComparison.OrdinalIgnoreCase));
            foreach (var Item in FindTables)
            {
                String SQLStr = await ReadSQLFile(Item);
                if (SQLStr.Contains(TableName, StringComparison.OrdinalIgnoreCase) == true)
                {
                    // Only the namespace prefix is stripped, so each line still ends in ".sql";
                    // the message is empty when nothing matches.
                    ReturnStr += Item.Replace("Update.Tables.", "", StringComparison.OrdinalIgnoreCase) + System.Environment.NewLine;
                }
            }
            ShowMessage(ReturnStr);
            Environment.Exit(0);
        }

        public static async Task FindWordIn_StoredProcedure(string SPKeyWord)
        {
            string ReturnStr = "";
            // Same search as FindTableName, but over stored procedure scripts, and it also ends
            // the process afterwards.
            string[] StoredProcedures = Array.FindAll(ResourceFiles, x => x.StartsWith("Update.StoredProcedures.SP", StringComparison.OrdinalIgnoreCase));
            foreach (var Item in StoredProcedures)
            {
                String SQLStr = await ReadSQLFile(Item);
                if (SQLStr.Contains(SPKeyWord, StringComparison.OrdinalIgnoreCase) == true)
                {
                    ReturnStr += Item.Replace("Update.StoredProcedures.", "", StringComparison.OrdinalIgnoreCase) + "\r\n";
                }
            }
            ShowMessage(ReturnStr);
            Environment.Exit(0);
        }

        /// <summary>
        /// Objects in one category are created concurrently, but each Task.WhenAll completes before
        /// the next category starts, giving the order constraints, triggers, views, user defined
        /// functions, stored procedures. If any task in a batch faults, WhenAll throws and no later
        /// category is started.
        /// </summary>
        public static async Task RunThroughSQLFiles()
        {
            List<Task> TaskList = new();

            // Create Constraints
            TaskList.Clear();
            var Constraints = Array.FindAll(ResourceFiles, x => x.StartsWith("Update.Constraints.CO_", StringComparison.OrdinalIgnoreCase));
            foreach (string Constraint in Constraints)
            {
                TaskList.Add(DBFunctions.CreateDatabaseObject(Constraint));
            }
            await Task.WhenAll(TaskList);

            // Create Triggers
            TaskList.Clear();
            var Triggers = Array.FindAll(ResourceFiles, x => x.StartsWith("Update.Triggers.TR_", StringComparison.OrdinalIgnoreCase));
            foreach (string Trigger in Triggers)
            {
                TaskList.Add(DBFunctions.CreateDatabaseObject(Trigger));
            }
            await Task.WhenAll(TaskList);

            TaskList.Clear();

            // Create Views
            var Views = Array.FindAll(ResourceFiles, x => x.StartsWith("Update.Views.", StringComparison.OrdinalIgnoreCase));
            foreach (string View in Views)
            {
                TaskList.Add(DBFunctions.CreateDatabaseObject(View));
            }
            await Task.WhenAll(TaskList);

            // Create User Defined Functions
            TaskList.Clear();
            var UserDefinedFunctions = Array.FindAll(ResourceFiles, x => x.StartsWith("Update.User_defined_functions.UF_", StringComparison.OrdinalIgnoreCase));
            foreach (string UserDefinedFunction in UserDefinedFunctions)
            {
                TaskList.Add(DBFunctions.CreateDatabaseObject(UserDefinedFunction));
            }
            await Task.WhenAll(TaskList);

            // Create Storedprocedures
            TaskList.Clear();
            var StoredProcedures = Array.FindAll(ResourceFiles, x => x.StartsWith("Update.StoredProcedures.SP", StringComparison.OrdinalIgnoreCase));
            foreach (string StoredProcedure in StoredProcedures)
            {
                TaskList.Add(DBFunctions.CreateDatabaseObject(StoredProcedure));
            }
            await Task.WhenAll(TaskList);
        }

        public static void IncreaseVersionNumber()
        {
            // Expects at least three dot-separated integers; a non-numeric part makes
            // Convert.ToInt32 throw, and fewer than three parts makes the index 2 access throw.
            var VersionNumber = Program.VersionNumber.Split('.').Select(x => Convert.ToInt32(x)).ToList();
            VersionNumber[2]++;
            // Each part carries over at 10: "1.0.9" becomes "1.1.0", and "1.9.9" becomes "1.10.0",
            // which the next check turns into "2.0.0".
            if (VersionNumber[2] == 10)
            {
                VersionNumber[1]++;
                VersionNumber[2] = 0;
            }
            // This check runs even when no carry came from the last part.
            if (VersionNumber[1] == 10)
            {
                VersionNumber[0]++;
                VersionNumber[1] = 0;
            }
            Program.VersionNumber = String.Join(".", VersionNumber);
        }

        /// <summary>
        /// Runs the database update method with the given name, looked up in Updates and then in OldUpdates
        /// </summary>
        public static async Task RunUpdate(string methodname)
        {
            if (Class == null) //Run once
            {
                Class = GetClass("Updates");
                OldClass = GetClass("OldUpdates");
                if (Class != null)
                {
                    methods = GetMethods(Class);
                }
                if (OldClass != null)
                {
                    Oldmethods = GetMethods(OldClass);
                }
            }

            // Names are compared case-insensitively and Updates wins over OldUpdates when both
            // define a name; an unknown name does nothing, so no version is written.
            if (methods != null)
            {
                // find the one with the given name
                var method = methods.FirstOrDefault(x => x.Name.Equals(methodname, StringComparison.OrdinalIgnoreCase));
                if (method != null)
                {
                    await InvokeStringMethod(method, Class);
                    return;
                }
            }

            if (Oldmethods != null)
            {
                var Oldmethod = Oldmethods.FirstOrDefault(x => x.Name.Equals(methodname, StringComparison.OrdinalIgnoreCase));
                if (Oldmethod != null)
                {
                    await InvokeStringMethod(Oldmethod, OldClass);
                    return;
                }
            }
        }

        /// <summary>
        /// Find Class defined in code
        /// </summary>
        /// <param name="classname">Name of the class</param>
        /// <returns>The class</returns>
        public static Type? GetClass(string classname)
        {
            // Only public types are searched, and the first class whose name matches
            // case-insensitively is returned.
            Assembly? assembly = Assembly.GetCallingAssembly();
            var Where = assembly.GetExportedTypes().Where(c => c.IsClass && c.Name.Equals(classname, StringComparison.OrdinalIgnoreCase));
            if (Where.Any() == false)
            {
                return null;
            }
            else
            {
                return Where.First();
            }
        }

        /// <summary>
        /// Get methods for a given class
        /// </summary>
        /// <param name="Class">The class</param>
        /// <returns>A list of the methods</returns>
        public static List<MethodInfo>? GetMethods(Type Class = null)
        {
            // NonPublic is needed because the Update2Version methods are private; passing null
            // throws, which RunUpdate avoids by checking the type first.
            return Class.GetMethods(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic).ToList();
        }

        /// <summary>
        /// Invoke the method, awaiting it when it is async, and update the database version afterwards
        /// </summary>
        /// <param name="MethodInfo">The method</param>
        /// <param name="Class">The class</param>
        /// <param name="Arguments">Arguments for the method</param>
        public static async Task InvokeStringMethod(MethodInfo MethodInfo, Type Class, object[] Arguments = null)
        {
            // Methods declared async carry this attribute; a non-async method that returns a Task
            // is invoked without being awaited.
            var attrib = MethodInfo.GetCustomAttribute<AsyncStateMachineAttribute>();

            // Parameterless methods get null arguments, so any array passed for them is dropped.
            if (MethodInfo.GetParameters().Length == 0)
            {
                Arguments = null;
            }

            try
            {
                if (attrib != null)
                {
                    // Class is passed as the target, which Invoke ignores for static methods.
                    var task = (Task)MethodInfo.Invoke(Class, Arguments);
                    await task; //We need to await this bad boy to avoid issues with methods not being run sync
                }
                else
                {
                    MethodInfo.Invoke(Class, Arguments);
                }
                // Reached only after the migration returns without error; it writes whatever
                // Program.VersionNumber holds at this point.
                await DBFunctions.UpdateDatabaseVersionToNewVersion(Program.VersionNumber);
            }
            catch (Exception ex)
            {
                // Appends the inner exception's message only when it differs from the outer one,
                // which matters because Invoke wraps a non-async method's exception in a
                // TargetInvocationException.
                Program.UserManagement.Write2LogFile(Program.VersionNumber, ex.Message + (ex.InnerException != null ? (ex.InnerException.Message != ex.Message ? "\r\nInnerException = " + ex.InnerException.Message : "") : ""), true);

                ShowMessage("Error during database upgrade. Contact dalleFen before proceeding. Version = " + Program.VersionNumber);
                // The process ends here, so a failed step never returns to RunUpdate's caller.
                CloseProgram();
            }
        }
    }

    public static class Updates
    {
        #region Update 2 version methods

        /// <summary>
        /// Equals the version in the name of the last method below; reflection in RunUpdate reads
        /// methods only, so this field is never invoked.
        /// </summary>
        public static readonly string DatabaseVersion = "1.1.2";

        /// <summary>
        /// Not called directly here; RunUpdate reaches it by name, e.g. "Update2Version1_0_1".
        /// </summary>
        private static async Task Update2Version1_0_1()
        {
            await DBFunctions.AddColumn("Alter Table Table_DatabaseInformation Add UserName NVarChar(100) Default('admin') Not Null, Password NVarChar(100) Default('admin') Not Null, Days2KeepLogEntries int Default('100') Not Null");
        }

        private static async Task Update2Version1_0_5()
        {
            //Added new support to TSD_Receive (for forwarding to SMS)
            //Database update to support this function
            await DBFunctions.AddColumn("Alter Table Table_DatabaseInformation Add Write2SMSLogOnly bit Default('false') Not Null");
        }

        private static async Task Update2Version1_0_6()
        {
            //Added new support to TSD_Receive (for forwarding to SMS)
            //Database update to support this function
            await DBFunctions.AddColumn("Alter Table Table_DatabaseInformation Add LocalNumberLength Int Default(8) Not Null, CountryCode Int Default('45') Not Null");
        }

        private static async Task Update2Version1_0_8()
        {
            await DBFunctions.AddColumn("Alter Table Gateways Add ModemType Int Default(1) Not Null");
            await DBFunctions.AddColumn("Alter Table SMSLog Add ModemType Int Default(1) Not Null");
            await DBFunctions.AddColumn("ALTER TABLE SMSReceiveLog Add ModemType Int Default(1) Not Null");

            // The new columns default to 1, so these updates set every row that already existed to
            // 0, while rows inserted later without a value still get 1.
            await DBFunctions.SQLCommand("Update Gateways Set ModemType = 0", 1800);
            await DBFunctions.SQLCommand("Update SMSLog Set ModemType = 0", 1800);
            await DBFunctions.SQLCommand("Update SMSReceiveLog Set ModemType = 0", 1800);
        }

        private static async Task Update2Version1_1_0()
        {
            await DBFunctions.AddIndex("CREATE NONCLUSTERED INDEX [SMSLog_Index1] ON [dbo].[SMSLog] ([SMS_ID], Status)");
        }

        private static async Task Update2Version1_1_1()
        {
            // Order matters: the column is dropped, then the MailAccounts table is dropped, and
            // finally the TA_MailAccounts object is created again.
            await DBFunctions.DeleteColumn("Table_DatabaseInformation", "Mail_ID");
            await DBFunctions.DeleteTable("MailAccounts");
            await DBFunctions.CreateDatabaseObject("TA_MailAccounts");
        }

        private static async Task Update2Version1_1_2()
        {
            await DBFunctions.DeleteStoredProcedure("SP_Write2SMSLogWithID");
            await DBFunctions.DeleteStoredProcedure("SP_Write2SMSLog");
        }

        #endregion
    }
}
