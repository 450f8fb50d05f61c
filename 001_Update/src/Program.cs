/*
 * Runs the database upgrade. It connects through the shared UserManagement instance and creates
 * every table script found among the embedded resources. It then steps the stored database version
 * up, runs the remaining SQL files and closes. VersionNumber holds the version being applied and
 * appears in DBFunctions' error messages.
 */
using Microsoft.Data.SqlClient;
using UserManagement;

namespace Update
{
    internal class Program
    {
        public static string VersionNumber = "0";
        public static UserManagement.UserManagement UserManagement = new();

        static async Task Main()
        {
            try
            {
                // A failed initialisation is logged and ends the process with exit code 0.
                await UserManagement.Init(UserManagement.Path + @"..\");
            }
            catch (Exception ex)
            {
                UserManagement.Write2LogFile("(Can not connect to SQL server, Reason:)", ex.Message);
                Environment.Exit(0);
            }
            UserManagement.Write2LogFile("(Make tables) Start");
            List<Task> TaskList = [];
            // Resource names starting with Update.Tables.TA_, ignoring case, are all started
            // together and awaited as a group. Every table script therefore finishes before the
            // version steps begin.
            string[] Tables = Array.FindAll(Tools.ResourceFiles, x => x.StartsWith("Update.Tables.TA_", StringComparison.OrdinalIgnoreCase));
            foreach (string Item in Tables)
            {
                TaskList.Add(DBFunctions.CreateDatabaseObject(Item));
            }
            await Task.WhenAll(TaskList);
            UserManagement.Write2LogFile("(Make tables) Finished");
            await Update2NewestVersion();
            await Tools.RunThroughSQLFiles();
            Tools.CloseProgram();
        }
        public async static Task Update2NewestVersion()
        {
            string SQLStr = "Select DatabaseVersion From Table_DatabaseInformation";
            SqlCommand SQLCmd = new(SQLStr, UserManagement.SQLDBConnection);
            // ExecuteScalar runs synchronously and returns the first column of the first row. Only
            // spaces are trimmed.
            string DatabaseVersionRegisteredInTable = SQLCmd.ExecuteScalar().ToString().Trim(' ');
            // Versions are compared as integers with the dots removed; for example, 1.2.3 becomes
            // 123. Each pass continues from whatever VersionNumber holds after
            // Tools.IncreaseVersionNumber, so the loop ends only once that value reaches
            // Updates.DatabaseVersion. If VersionNumber is 1.2.4, the run is named
            // Update2Version1_2_4.
            while (Convert.ToInt32(DatabaseVersionRegisteredInTable.Replace(".", "")) < Convert.ToInt32(Updates.DatabaseVersion.Replace(".", "")))
            {
                VersionNumber = DatabaseVersionRegisteredInTable;
                Tools.IncreaseVersionNumber();
                UserManagement.Write2LogFile("(" + VersionNumber + ")");
                await Tools.RunUpdate("Update2Version" + VersionNumber.Replace(".", "_"));
                DatabaseVersionRegisteredInTable = VersionNumber;
            }
        }
    }
}
