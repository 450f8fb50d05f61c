/*
 * Database helpers for the partial UserManagement class; the command-running methods here use the
 * shared SQLDBConnection and, except for SQLCommandAsync, the class-level CommandTimeOut.
 * MakeCheckRecord resets a per-program run-status table to one 'Failure' row. RunCustomSQLCommands
 * reads the CustomSQLCommands rows for a program in Priority order and either runs their SQL text
 * or, for M2 rows carrying XML settings, builds an SP_AddUser2Group call. WriteBulkAsync projects
 * a source DataSet onto a database table's columns, adds program-specific leading columns,
 * rewrites values per program and admin system, and passes the filled table to PerformSQLAsync.
 * SQLCommand is a blocking wrapper over SQLCommandAsync.
 */
using Graph.API.Net5;
using Microsoft.Data.SqlClient;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Data.Common;
using System.Data.SqlTypes;
using System.Diagnostics;
using System.DirectoryServices;
using System.Linq;
using System.Net.Mail;
using System.Security.Principal;
using System.Threading.Tasks;
using System.Xml;
using UMS.Common;
using Utilities.Net5;

namespace UserManagement
{
    public partial class UserManagement
    {
        /// <summary>
        /// Marks a program's run-status table by replacing its whole contents with a single row
        /// whose Status is 'Failure'.
        /// </summary>
        public async Task MakeCheckRecord(UMSPrograms UMSProgram)
        {
            string TableName = "";
            // Picks the run-status table for the program; the three GoogleApps values share
            // GoogleApps_RunStatus, while every other case has its own table.
            switch (UMSProgram)
            {
                case UMSPrograms.GoogleAppsSuspend:
                case UMSPrograms.GoogleAppsDelete:
                case UMSPrograms.GoogleAppsUnlicense:
                    TableName = "GoogleApps_RunStatus";
                    break;
                case UMSPrograms.MoodleExtended:
                    TableName = "Moodle_RunStatus";
                    break;
                case UMSPrograms.MoodleCohortsDelete:
                    TableName = "Moodle_CohortsRunStatus";
                    break;
                case UMSPrograms.Canvas:
                    TableName = "Canvas_RunStatus";
                    break;
                case UMSPrograms.Office365SP:
                    TableName = "Office365SharePoint_RunStatus";
                    break;
                case UMSPrograms.eLearningForce:
                    TableName = "ELearningForce_RunStatus";
                    break;
                case UMSPrograms.Office365ONandCN:
                    TableName = "Office365OneNoteClassNotebook_RunStatus";
                    break;
                case UMSPrograms.Itslearning:
                    TableName = "itslearning_RunStatus";
                    break;
                case UMSPrograms.Office365Teams:
                    TableName = "Office365Teams_RunStatus";
                    break;
            }
            // The batch deletes every row before inserting, so afterwards the table holds exactly
            // one row, and running this twice still leaves one row rather than two.
            DbCommand CmdInsert = new SqlCommand("\r\nDelete " + TableName + "\r\nInsert Into " + TableName + " (Status) Values ('Failure')\r\n", SQLDBConnection);
            {
                CmdInsert.CommandTimeout = CommandTimeOut;
                // The command is not disposed here; it stays tied to SQLDBConnection, which this
                // method neither opens nor closes, so the connection must already be open.
                await CmdInsert.ExecuteNonQueryAsync();
            }
        }

        /// <summary>
        /// Runs the stored custom commands for one program and phase; RunAfterAddonFile selects
        /// which set of rows is used, matched against its text form "True" or "False", and the enum
        /// is matched by its member name.
        /// </summary>
        public async Task RunCustomSQLCommands(UMSPrograms ProgramName, bool RunAfterAddonFile)
        {
            using SqlDataReader myReader = await new SqlCommand("\r\nSelect *\r\nFrom CustomSQLCommands\r\nWhere\r\n(ProgramName = '" + ProgramName + "')\r\nAnd (RunAfterAddonFile = '" + RunAfterAddonFile + "')\r\nOrder By Priority\r\n", SQLDBConnection) { CommandTimeout = CommandTimeOut }.ExecuteReaderAsync();
            // Rows come back ordered by Priority, so commands run lowest Priority first and each
            // one completes before the next row is read.
            while (myReader.Read())
            {
                // A non-null CustomProgramStuff marks a row that carries XML settings; LoadXml
                // throws on malformed XML, which ends the whole loop with an exception.
                XmlDocument CustomProgramStuff = null;
                string SQLCommand = myReader["SQLCommand"].ToString();
                if (myReader["CustomProgramStuff"] != DBNull.Value)
                {
                    CustomProgramStuff = new XmlDocument();
                    CustomProgramStuff.LoadXml(myReader["CustomProgramStuff"].ToString());
                }
                // Rows without XML run their SQLCommand text as is; rows with an empty or
                // null-converted-to-empty command are skipped without logging.
                if (CustomProgramStuff == null)
                {
                    if (!string.IsNullOrEmpty(SQLCommand))
                    {
                        await Write2LogFileAsync("Running custom SQL command = " + myReader["Description"].ToString(), "", false);
                        // This runs on the same connection while myReader is still open, which
                        // SqlClient permits only when the connection has Multiple Active Result
                        // Sets enabled.
                        DbCommand cmd = new SqlCommand(SQLCommand, this.SQLDBConnection);
                        {
                            cmd.CommandType = CommandType.Text;
                            cmd.CommandTimeout = CommandTimeOut;
                            await cmd.ExecuteNonQueryAsync();
                        }
                    }
                }
                else if (myReader["ProgramName"].ToString() == UMSPrograms.M2.ToString())
                {
                    // Only the presence of an AddUser2Group element matters; its own content is
                    // not read, and the values come from sibling elements found anywhere in the
                    // document.
                    XmlNodeList TagList = CustomProgramStuff.GetElementsByTagName("AddUser2Group");
                    if (TagList.Count > 0)
                    {
                        await Write2LogFileAsync("Running custom add users to group command = " + myReader["Description"].ToString(), "", false);
                        string Activity = "";
                        string ActivityID = "";
                        string GroupDescription = "";
                        string GroupDescriptionShort = "";
                        string DescriptionDisplayName = "";
                        // Each value takes InnerXml of the first matching element anywhere in the
                        // document, so markup inside it is kept and entities stay escaped, for
                        // example an Activity of A &amp; B is passed on as "A &amp; B"; a missing
                        // element leaves "".
                        TagList = CustomProgramStuff.GetElementsByTagName("Activity");
                        if (TagList.Count > 0)
                        {
                            Activity = TagList.Item(0).InnerXml;
                        }
                        TagList = CustomProgramStuff.GetElementsByTagName("ActivityID");
                        if (TagList.Count > 0)
                        {
                            ActivityID = TagList.Item(0).InnerXml;
                        }
                        TagList = CustomProgramStuff.GetElementsByTagName("ShortDescription");
                        if (TagList.Count > 0)
                        {
                            GroupDescriptionShort = TagList.Item(0).InnerXml;
                        }
                        // GetElementsByTagName matches whole element names, so "Description" does
                        // not pick up the ShortDescription element read just above.
                        TagList = CustomProgramStuff.GetElementsByTagName("Description");
                        if (TagList.Count > 0)
                        {
                            GroupDescription = TagList.Item(0).InnerXml;
                        }
                        TagList = CustomProgramStuff.GetElementsByTagName("DisplayName");
                        if (TagList.Count > 0)
                        {
                            DescriptionDisplayName = TagList.Item(0).InnerXml;
                        }
                        // Argument order is Activity, ActivityID, DisplayName, ShortDescription,
                        // Description, then the row's original SQLCommand text, so DisplayName
                        // comes before the two descriptions; single quotes are doubled, so O'Neil
                        // is sent as 'O''Neil'.
                        SQLCommand = "Exec [SP_AddUser2Group] '" + Activity.Replace("'", "''") + "', '" + ActivityID.Replace("'", "''") + "', '" + DescriptionDisplayName.Replace("'", "''") + "', '" + GroupDescriptionShort.Replace("'", "''") + "', '" + GroupDescription.Replace("'", "''") + "', '" + SQLCommand.Replace("'", "''") + "'";
                        DbCommand cmd2 = new SqlCommand(SQLCommand, this.SQLDBConnection);
                        {
                            cmd2.CommandType = CommandType.Text;
                            cmd2.CommandTimeout = CommandTimeOut;
                            await cmd2.ExecuteNonQueryAsync();
                        }
                    }
                }
            }
            // Closing releases the reader before the method returns; the using declaration also
            // disposes it when an exception leaves the loop early.
            myReader.Close();
        }

        /// <summary>
        /// Column positions drive the whole method: CurrentColumns lists the program's leading
        /// columns, then every source column name in order, and resultTable is built in that same
        /// order, so source column number idx always lands in resultTable column idx +
        /// AdditionalColumns.
        /// </summary>
        public async Task WriteBulkAsync(DataSet TempDataset, string DBTableName, UMSPrograms UMSProgram, AdminSystems AdminSystem, Dictionary<string, string> ExtraInfo, string AddOnLogLine = "")
        {
            string TempValue = "";
            int AdditionalColumns = 0;
            // Lowercase form of the ID column name whose values get the IncreaseIDWith prefix
            // further down.
            string StripIDWithIncreaseOfThis = "UMS_IDFromAdministrativeSystem".ToLower();
            // When ExtraInfo has no key equal to "increaseidwith" ignoring case, FirstOrDefault
            // yields a default pair and IncreaseIDWith is null.
            string IncreaseIDWith = ExtraInfo.FirstOrDefault(x => x.Key.ToString().Equals("increaseidwith", StringComparison.OrdinalIgnoreCase)).Value;
            DateTime Min = DateTime.Today;
            // Max is today plus 30 days, for example 31 January when run on 1 January; it replaces
            // the "01-01-1753" end date for Aladdin.
            DateTime Max = Min.AddDays(30);
            int idx = 0;
            List<string> CurrentColumns = new List<string>();
            // Leading columns that hold values from ExtraInfo rather than from the source data;
            // their count must match the AdditionalColumns value set per row below.
            switch (UMSProgram)
            {
                case UMSPrograms.SSRSsynchronisation:
                    CurrentColumns.AddRange(new List<string>() { "SkemaBrikkerAdminServers_ID" });
                    break;
                case UMSPrograms.M2:
                    // Fourteen M2 columns: indexes 0 to 12 are filled from ExtraInfo, and
                    // SSNSerial at index 13 is filled from the cpr column when that column
                    // qualifies.
                    CurrentColumns.AddRange(new List<string>()
                    {
                        "Template","Action","AdminSystem","UserType","RecordType","PrimaryTemplate","GetUsers_ID","AdminServers_ID",
                        "UserTypes_ID","AdminSystems_ID","TemplateNumber","PrimaryTemplateNumber","UserDomain","SSNSerial"
                    });
                    break;
                case UMSPrograms.Grades:
                    CurrentColumns.AddRange(new List<string>() { "GradesAdminServers_ID" });
                    break;
                case UMSPrograms.Exams:
                    CurrentColumns.AddRange(new List<string>() { "ExamsAdminServers_ID" });
                    break;
            }
            // Builds the target column list from the source columns; for M2 with Lectio or
            // Lectio2, shortened source names are renamed to the longer table column names, and
            // every other name passes through unchanged.
            foreach (DataColumn Column in TempDataset.Tables[0].Columns)
            {
                string ColumnName = Column.ColumnName;
                if (UMSProgram == UMSPrograms.M2)
                {
                    switch (AdminSystem)
                    {
                        case AdminSystems.Lectio:
                        case AdminSystems.Lectio2:
                            if (ColumnName.Equals("Employee_JobResp_ShortDesc", StringComparison.OrdinalIgnoreCase))
                            {
                                ColumnName = "Employee_JobResponsibility_ShortDescription";
                            }
                            else if (ColumnName.Equals("Employee_JobResp_Desc", StringComparison.OrdinalIgnoreCase))
                            {
                                ColumnName = "Employee_JobResponsibility_Description";
                            }
                            else if (ColumnName.Equals("Employee_JobEmp_Desc", StringComparison.OrdinalIgnoreCase))
                            {
                                ColumnName = "Employee_JobEmployment_Description";
                            }
                            else if (ColumnName.Equals("Employee_Office_ShortDesc", StringComparison.OrdinalIgnoreCase))
                            {
                                ColumnName = "Employee_Office_ShortDescription";
                            }
                            else if (ColumnName.Equals("Employee_Part_sal_cntr", StringComparison.OrdinalIgnoreCase))
                            {
                                ColumnName = "Employee_Part_salary_counter";
                            }
                            else if (ColumnName.Equals("Employee_part_sal_denom", StringComparison.OrdinalIgnoreCase))
                            {
                                ColumnName = "Employee_Part_salary_denominator";
                            }
                            else if (ColumnName.Equals("Employee_wktime_short_desc", StringComparison.OrdinalIgnoreCase))
                            {
                                ColumnName = "Employee_Worktime_short_description";
                            }
                            else if (ColumnName.Equals("Employee_NoteTypeShortDesc", StringComparison.OrdinalIgnoreCase))
                            {
                                ColumnName = "Employee_NoteTypeShortDescription";
                            }
                            else if (ColumnName.Equals("DepartureCause_Short_Desc", StringComparison.OrdinalIgnoreCase))
                            {
                                ColumnName = "DepartureCause_Short_Description";
                            }
                            else if (ColumnName.Equals("RegistrationForm_Short_Desc", StringComparison.OrdinalIgnoreCase))
                            {
                                ColumnName = "RegistrationForm_Short_Description";
                            }
                            else if (ColumnName.Equals("Activity_ResponsebilityAcc", StringComparison.OrdinalIgnoreCase))
                            {
                                ColumnName = "Activity_ResponsebilityAccount";
                            }
                            else if (ColumnName.Equals("Employee_WorkAgreement_Desc", StringComparison.OrdinalIgnoreCase))
                            {
                                ColumnName = "Employee_WorkAgreement_Description";
                            }
                            else if (ColumnName.Equals("Activity_EducationDescShort", StringComparison.OrdinalIgnoreCase))
                            {
                                ColumnName = "Activity_EducationDescriptionShort";
                            }
                            else if (ColumnName.Equals("Activity_ProjectDescShort", StringComparison.OrdinalIgnoreCase))
                            {
                                ColumnName = "Activity_ProjectDescriptionShort";
                            }
                            break;
                    }
                }
                CurrentColumns.Add(ColumnName);
            }
            // GetTable supplies the target table's columns; ToTable(false, ...) keeps only the
            // listed columns in list order and throws if a listed name is missing, so each source
            // column needs a matching table column.
            DataTable MyTable = GetTable(DBTableName, null);
            DataTable resultTable = MyTable.DefaultView.ToTable(false, CurrentColumns.ToArray()).Copy();
            // One target row is built per source row; values are only written, never read back,
            // except where the cpr step sets SSNSerial by name.
            foreach (DataRow myRow in TempDataset.Tables[0].Rows)
            {
                DataRow myDataRow = resultTable.NewRow();
                // Leading values come from ExtraInfo keys matched ignoring case; programs outside
                // these four leave AdditionalColumns at 0, so source columns start at index 0.
                switch (UMSProgram)
                {
                    case UMSPrograms.SSRSsynchronisation:
                        myDataRow[0] = ExtraInfo.FirstOrDefault(x => x.Key.ToString().Equals("skemabrikkeradminservers_id", StringComparison.OrdinalIgnoreCase)).Value;
                        AdditionalColumns = 1;
                        break;
                    case UMSPrograms.M2:
                        myDataRow[0] = ExtraInfo.FirstOrDefault(x => x.Key.ToString().Equals("template", StringComparison.OrdinalIgnoreCase)).Value;
                        myDataRow[1] = ExtraInfo.FirstOrDefault(x => x.Key.ToString().Equals("action", StringComparison.OrdinalIgnoreCase)).Value;
                        myDataRow[2] = ExtraInfo.FirstOrDefault(x => x.Key.ToString().Equals("adminsystem", StringComparison.OrdinalIgnoreCase)).Value;
                        myDataRow[3] = ExtraInfo.FirstOrDefault(x => x.Key.ToString().Equals("usertype", StringComparison.OrdinalIgnoreCase)).Value;
                        myDataRow[4] = ExtraInfo.FirstOrDefault(x => x.Key.ToString().Equals("recordtype", StringComparison.OrdinalIgnoreCase)).Value;
                        myDataRow[5] = ExtraInfo.FirstOrDefault(x => x.Key.ToString().Equals("primarytemplate", StringComparison.OrdinalIgnoreCase)).Value;
                        myDataRow[6] = ExtraInfo.FirstOrDefault(x => x.Key.ToString().Equals("getusers_id", StringComparison.OrdinalIgnoreCase)).Value;
                        myDataRow[7] = ExtraInfo.FirstOrDefault(x => x.Key.ToString().Equals("adminservers_id", StringComparison.OrdinalIgnoreCase)).Value;
                        myDataRow[8] = ExtraInfo.FirstOrDefault(x => x.Key.ToString().Equals("usertypes_id", StringComparison.OrdinalIgnoreCase)).Value;
                        myDataRow[9] = ExtraInfo.FirstOrDefault(x => x.Key.ToString().Equals("adminsystems_id", StringComparison.OrdinalIgnoreCase)).Value;
                        myDataRow[10] = ExtraInfo.FirstOrDefault(x => x.Key.ToString().Equals("templatenumber", StringComparison.OrdinalIgnoreCase)).Value;
                        myDataRow[11] = ExtraInfo.FirstOrDefault(x => x.Key.ToString().Equals("primarytemplatenumber", StringComparison.OrdinalIgnoreCase)).Value;
                        myDataRow[12] = ExtraInfo.FirstOrDefault(x => x.Key.ToString().Equals("userdomain", StringComparison.OrdinalIgnoreCase)).Value;
                        AdditionalColumns = 14;
                        break;
                    case UMSPrograms.Grades:
                        myDataRow[0] = ExtraInfo.FirstOrDefault(x => x.Key.ToString().Equals("gradesadminservers_id", StringComparison.OrdinalIgnoreCase)).Value;
                        AdditionalColumns = 1;
                        break;
                    case UMSPrograms.Exams:
                        myDataRow[0] = ExtraInfo.FirstOrDefault(x => x.Key.ToString().Equals("examsadminservers_id", StringComparison.OrdinalIgnoreCase)).Value;
                        AdditionalColumns = 1;
                        break;
                }
                // idx restarts for each row and walks the source columns in the same order used to
                // build CurrentColumns.
                idx = 0;
                foreach (DataColumn Column in TempDataset.Tables[0].Columns)
                {
                    string ColumnName = Column.ColumnName.ToLower();
                    TempValue = "";
                    // A database null becomes a null TempValue, and a null TempValue is never
                    // written below, so the target column keeps the value NewRow gave it.
                    if (myRow[Column.ColumnName] == DBNull.Value)
                    {
                        TempValue = null;
                    }
                    else
                    {
                        TempValue = myRow[Column.ColumnName].ToString();
                    }
                    // A DateOnly target column takes a DateTime source value as
                    // DateOnly.FromDateTime; TempValue is then set to null so the string write
                    // below does not overwrite it, while any non-DateTime value still goes the
                    // string way.
                    if ((TempValue != null) && (resultTable.Columns[idx + AdditionalColumns].DataType == typeof(DateOnly)))
                    {
                        if (myRow[Column.ColumnName] is DateTime DT)
                        {
                            myDataRow[idx + AdditionalColumns] = DateOnly.FromDateTime(DT);
                            TempValue = null;
                        }
                    }
                    // Program-specific rewrites, matched against the lowercased source column
                    // name.
                    switch (UMSProgram)
                    {
                        case UMSPrograms.SSRSsynchronisation:
                            // A time of exactly "24:00" is turned into "23:59"; other times, such
                            // as "23:30", pass through unchanged.
                            if (ColumnName == "endtime" || ColumnName == "starttime")
                            {
                                if (TempValue != null && TempValue == "24:00")
                                {
                                    TempValue = "23:59";
                                }
                            }
                            // For Aula, one trailing period is removed: "Math." becomes "Math" and
                            // "A.." becomes "A.".
                            if (AdminSystem == AdminSystems.Aula)
                            {
                                if (ColumnName == "activity" || ColumnName == "descriptionshort")
                                {
                                    if (TempValue != null && TempValue.EndsWith('.'))
                                    {
                                        TempValue = TempValue.Substring(0, TempValue.Length - 1);
                                    }
                                }
                            }
                            break;
                        case UMSPrograms.M2:
                            // For a cpr value of exactly ten characters that IsNumeric accepts,
                            // the last four characters go to SSNSerial: "0101901234" gives "1234";
                            // the cpr value itself is still written to its own column.
                            if (ColumnName == "cpr")
                            {
                                if (TempValue != null && TempValue.Length == 10)
                                {
                                    if (IsNumeric(TempValue))
                                    {
                                        myDataRow["SSNSerial"] = TempValue.Substring(6, 4);
                                    }
                                }
                            }
                            switch (AdminSystem)
                            {
                                case AdminSystems.Aula:
                                    // For Aula rows whose Rowtype starts with "Censor", a "Last,
                                    // First Middle" value is split at its last comma: fornavne
                                    // keeps "First Middle" and efternavn keeps "Last"; without a
                                    // comma, fornavne stays whole and efternavn becomes null and
                                    // is left unwritten.
                                    if (ColumnName == "fornavne" || ColumnName == "efternavn")
                                    {
                                        if ((AdminSystem == AdminSystems.Aula) && TempValue != null && myRow["Rowtype"].ToString().StartsWith("Censor", StringComparison.OrdinalIgnoreCase))
                                        {
                                            TempValue = TempValue.Trim(' ');
                                            if (ColumnName == "fornavne")
                                            {
                                                if (TempValue.Contains(','))
                                                {
                                                    TempValue = TempValue.Substring(TempValue.LastIndexOf(',') + 1).Trim(' ');
                                                }
                                            }
                                            else
                                            {
                                                if (TempValue.Contains(','))
                                                {
                                                    TempValue = TempValue.Substring(0, TempValue.LastIndexOf(',')).Trim(' ');
                                                }
                                                else
                                                {
                                                    TempValue = null;
                                                }
                                            }
                                        }
                                    }
                                    else if (ColumnName == "aktivitet" || ColumnName == "skolefag_kort_betegnelse")
                                    {
                                        if (TempValue != null && TempValue.EndsWith('.'))
                                        {
                                            TempValue = TempValue.Substring(0, TempValue.Length - 1);
                                        }
                                    }
                                    break;
                                case AdminSystems.Aladdin:
                                    // Aladdin preferedname drops its last word: "Ann Lee Ray"
                                    // becomes "Ann Lee", and a single word is kept as it is.
                                    if (ColumnName == "preferedname")
                                    {
                                        if (!string.IsNullOrEmpty(TempValue))
                                        {
                                            TempValue = TempValue.Trim(' ');
                                            if (TempValue.Contains(' '))
                                            {
                                                TempValue = TempValue.Substring(0, TempValue.LastIndexOf(' ') + 1).Trim(' ');
                                            }
                                        }
                                    }
                                    else if (ColumnName == "preferedsurname")
                                    {
                                        if (!string.IsNullOrEmpty(TempValue))
                                        {
                                            TempValue = TempValue.Trim(' ');
                                            if (TempValue.Contains(' '))
                                            {
                                                TempValue = TempValue.Substring(TempValue.LastIndexOf(' ')).Trim(' ');
                                            }
                                            else
                                            {
                                                TempValue = "";
                                            }
                                        }
                                    }
                                    else if ((ColumnName == "slutdato") || (ColumnName == "aktiviteter_slutdato"))
                                    {
                                        if (TempValue == "01-01-1753")
                                        {
                                            TempValue = ("00" + Max.Day.ToString()).Substring(("00" + Max.Day.ToString()).Length - 2) + "-" + ("00" + Max.Month.ToString()).Substring(("00" + Max.Month.ToString()).Length - 2) + "-" + Max.Year.ToString();
                                        }
                                    }
                                    break;
                                // Danlon applies the same last-word split as Aladdin to fornavne
                                // and efternavn; an empty efternavn stays "", and a one-word
                                // efternavn also becomes "".
                                case AdminSystems.Danlon:
                                    if (ColumnName == "fornavne" && TempValue != null)
                                    {
                                        TempValue = TempValue.Trim(' ');
                                        if (TempValue.Contains(' '))
                                        {
                                            TempValue = TempValue.Substring(0, TempValue.LastIndexOf(' ') + 1).Trim(' ');
                                        }
                                    }
                                    else if (ColumnName == "efternavn" && TempValue != null)
                                    {
                                        TempValue = TempValue.Trim(' ');
                                        if (TempValue.Contains(' '))
                                        {
                                            TempValue = TempValue.Substring(TempValue.LastIndexOf(' ')).Trim(' ');
                                        }
                                        else
                                        {
                                            TempValue = "";
                                        }
                                    }
                                    else if (ColumnName == "preferedname")
                                    {
                                        if (!string.IsNullOrEmpty(TempValue))
                                        {
                                            TempValue = TempValue.Trim(' ');
                                            if (TempValue.Contains(' '))
                                            {
                                                TempValue = TempValue.Substring(0, TempValue.LastIndexOf(' ') + 1).Trim(' ');
                                            }
                                        }
                                    }
                                    else if (ColumnName == "preferedsurname")
                                    {
                                        if (!string.IsNullOrEmpty(TempValue))
                                        {
                                            TempValue = TempValue.Trim(' ');
                                            if (TempValue.Contains(' '))
                                            {
                                                TempValue = TempValue.Substring(TempValue.LastIndexOf(' ')).Trim(' ');
                                            }
                                            else
                                            {
                                                TempValue = "";
                                            }
                                        }
                                    }
                                    break;
                                case AdminSystems.Lectio:
                                case AdminSystems.Lectio2:
                                    // Lectio splits at the last space: "Ann Lee Ray" gives first
                                    // name "Ann Lee" and surname "Ray"; a surname value with no
                                    // space becomes null and is left unwritten, unlike the ""
                                    // Aladdin and Danlon produce.
                                    if (ColumnName == "publicregisteredfirstname")
                                    {
                                        if (TempValue != null && TempValue.Contains(' '))
                                        {
                                            TempValue = TempValue.Substring(0, TempValue.LastIndexOf(' '));
                                        }
                                    }
                                    else if (ColumnName == "publicregisteredsurname")
                                    {
                                        if (TempValue != null)
                                        {
                                            if (TempValue.Contains(' '))
                                            {
                                                TempValue = TempValue.Substring(TempValue.LastIndexOf(' ') + 1);
                                            }
                                            else
                                            {
                                                TempValue = null;
                                            }
                                        }
                                    }
                                    else if (ColumnName == "internship_contactname")
                                    {
                                        if (TempValue != null && TempValue.Contains(' '))
                                        {
                                            TempValue = TempValue.Substring(0, TempValue.LastIndexOf(' ')).Trim(' ');
                                        }
                                    }
                                    else if (ColumnName == "internship_contactsurname")
                                    {
                                        if (TempValue != null)
                                        {
                                            if (TempValue.Contains(' '))
                                            {
                                                TempValue = TempValue.Substring(TempValue.LastIndexOf(' ') + 1).Trim(' ');
                                            }
                                            else
                                            {
                                                TempValue = null;
                                            }
                                        }
                                    }
                                    break;
                            }
                            break;
                        case UMSPrograms.Grades:
                            if (ColumnName == "endtime" || ColumnName == "starttime")
                            {
                                if (TempValue != null && TempValue == "24:00")
                                {
                                    TempValue = "23:59";
                                }
                            }
                            // ects is copied as the raw source object, keeping its original type,
                            // and TempValue is set to null so the string write below is skipped; a
                            // database null is copied as DBNull.
                            if (ColumnName == "ects")
                            {
                                TempValue = null;
                                myDataRow[idx + AdditionalColumns] = myRow[Column.ColumnName];
                            }
                            break;
                        case UMSPrograms.Exams:
                            if (ColumnName == "endtime" || ColumnName == "starttime")
                            {
                                if (TempValue != null && TempValue == "24:00")
                                {
                                    TempValue = "23:59";
                                }
                            }
                            break;
                    }
                    // Before writing, values of the UMS_IDFromAdministrativeSystem column get a
                    // prefix unless IncreaseIDWith is "0": with "5" and value "123" the result is
                    // "5_123"; then every NUL character is removed and surrounding whitespace
                    // trimmed.
                    if (TempValue != null)
                    {
                        if (ColumnName.Equals(StripIDWithIncreaseOfThis, StringComparison.OrdinalIgnoreCase) && IncreaseIDWith != "0")
                        {
                            TempValue = IncreaseIDWith + "_" + TempValue;
                        }
                        myDataRow[idx + AdditionalColumns] = TempValue.ToString().Replace("\0", "").Trim();
                    }
                    idx++;
                }
                resultTable.Rows.Add(myDataRow);
            }
            // The filled table goes to PerformSQLAsync for the write; both resultTable and the
            // caller's TempDataset are disposed afterwards, so callers must not use TempDataset
            // after this call.
            await PerformSQLAsync(resultTable, DBTableName, null, AddOnLogLine);
            resultTable.Dispose();
            TempDataset.Dispose();
        }

        /// <summary>
        /// Blocking form of SQLCommandAsync: the work runs on the thread pool and the caller waits
        /// for it, and GetResult rethrows the original exception rather than an AggregateException.
        /// The CommandTimeOut parameter, 1800 seconds by default, hides the class member of the
        /// same name.
        /// </summary>
        public void SQLCommand(string SQLStr, int CommandTimeOut = 1800, List<SqlParameter> parameters = null)
        {
            Task.Run(async () =>
            {
                await SQLCommandAsync(SQLStr, CommandTimeOut, parameters);
            }).GetAwaiter().GetResult();
        }

        /// <summary>
        /// Runs a statement that returns no rows, with a timeout taken from the parameter and not
        /// from the class setting. A SqlParameter can belong to only one SqlParameterCollection, so
        /// each call needs parameter objects not already added to another command.
        /// </summary>
        public async Task SQLCommandAsync(string SQLStr, int CommandTimeOut = 1800, List<SqlParameter> parameters = null)
        {
            var SQLCmd = new SqlCommand(SQLStr, SQLDBConnection) { CommandTimeout = CommandTimeOut };
            try
            {
                if (parameters != null)
                {
                    foreach (var p in parameters)
                    {
                        SQLCmd.Parameters.Add(p);
                    }
                }
                await SQLCmd.ExecuteNonQueryAsync();
            }
            finally
            {
                // Being in finally, the dispose also happens when adding a parameter or executing
                // the statement throws, and the exception still reaches the caller.
                if (SQLCmd != null)
                {
                    SQLCmd.Dispose();
                }
            }
        }
    }
}
