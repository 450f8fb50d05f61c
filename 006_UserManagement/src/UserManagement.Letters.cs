/*
 * Builds merge-letter output from an HTML template by replacing tags such as Name, Address or
 * Password with the data of one or more users. ReplaceVariablesTags opens its own SQL connection
 * and selects the users: one by SLI_ID, or everyone matching Options.AddOnSQL, the activity and
 * the user-name filters, in the chosen sort order. It notes which tags the template holds, then
 * fills one copy per distinct user. A Labels block lays the users out as table cells and starts a
 * new table after each page of Rows by Columns cells. A List block repeats its content per user,
 * with a page break after Rows users. Without either block, each user gets a full copy of the
 * letter. Domain tags are read through one DirectoryEntry per domain, and tags named after
 * database columns are filled from a second, grouped query.
 */
using System.Security;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using Utilities;
using UMS;
using UMS.Common;
using Microsoft.Data.SqlClient;
using System.Data;
using System.DirectoryServices;
using UMS.Data.Models;
using UMS.Data.Controllers;

namespace UserManagement;

public partial class UserManagement
{
    /// <summary>
    /// Tilføjede muligheden for at have en <List> i brevet. Linjeskift virker ikke i en <List>.
    /// </summary>
    /// <param name="inputString"></param>
    /// <param name="UserNames"></param>
    /// <param name="SLI_ID"></param>
    /// <param name="Aktivitet">Den skal også finde brugere med Aktiviteter, hvor SlutDato er udløbet.</param>
    /// <param name="FutureUsers"></param>
    /// <param name="CSVExport"></param>
    /// <param name="ShowSSN"></param>
    /// <param name="ShowEmployeeSSN"></param>
    /// <param name="ServerURL"></param>
    /// <param name="Sort"></param>
    /// <param name="IncludePageBreaks"></param>
    /// <param name="CanBeUsedOnUserType"></param>
    /// <param name="Options"></param>
    /// <returns></returns>
    public async Task<string> ReplaceVariablesTags(string inputString, string[]? UserNames, string SLI_ID, string? Aktivitet, bool FutureUsers, bool CSVExport, bool ShowSSN, bool ShowEmployeeSSN, string? ServerURL, SortOrder Sort, bool IncludePageBreaks, int CanBeUsedOnUserType, MergeLetterOptions Options)
    {
        string TempString, TempFullname, SQLStr, TempPassword;
        string HTMLCodeFind, HTMLCodeDummy = "", Adresse, City, PostCode, Phone, MobilePagerNr, StartDato, SlutDato, Fornavn, Efternavn,
            IDFromAdministrativeSystem, BirthDay;
        string ActivityDescription, activity_short_description, Aktiviteter_StartDato, Aktiviteter_SlutDato;
        string ReplaceWithEmptyString = "", UserName = "", Afdeling, Lokation;
        bool PictureInStr = false, PasswordInStr = false, PasswordAsterisksInStr = false, UPNInStr = false, HomeDriveLetterInStr = false, HomeFolderPathInStr = false,
            EmailInStr = false, ProfilePathInStr = false, TableInStr = false, ListInStr = false, OfficeInStr = false, DescriptionInStr = false, PictureSmallInStr = false,
            PictureMediumInStr = false, PictureLargeInStr = false, AfdelingInStr = false, LokationInStr = false, NetBiosNameInStr = false, DBFieldsInStr = false;
        bool IgnoreSSNRules, AddFirstChar2Path = false, AddLastChar2Path = false;
        string TempPath;
        string? ImageFormat;
        // The domain the current Entry was built for. A new DirectoryEntry is made only when a
        // row's domain differs from it.
        string UserOldDomain = "DummyStartStr", NetBiosName = "";
        int ListRowsCounter = 0, ListRows = 1;
        string ListRowsStr;
        string ListStr = "", ListStrBefore = "", ListStrAfter = "";
        // Defaults of one row, one column and 100 percent hold until a Labels block is parsed.
        int TableRowsCounter = 0, TableColumnsCounter = 0, TableRows = 1, TableColumns = 1, TableColumnWidtInPercent = 100, TableWidtInPercent = 100;
        string TableStr = "", TableParams = "";
        DataSet TempDataset = new DataSet();
        DirectoryEntry Entry = null;
        string OldUsername = "", OldTableUsername = "";
        // RowCounter numbers the included users across the whole output and PageRowCounter numbers
        // them within the current page. RowCount and PageRowCount are the matching totals, written
        // into their tags when the output or a page is closed.
        int RowCounter = 0, RowCount = 0, PageRowCounter = 0, PageRowCount = 0;
        AD AD_WEB = new AD();

        {
            SqlConnection LocalSQLDBConnection = null;

            try
            {
                var TimeNow = DateTime.Now;
                // Cut to whole seconds, so the Time tag shows a value such as 14:05:09 with no
                // fraction.
                var trimmedTimeNow = new TimeSpan(TimeNow.TimeOfDay.Hours, TimeNow.TimeOfDay.Minutes, TimeNow.TimeOfDay.Seconds);

                ReplaceWithEmptyString = "";
                // In a CSV export, an empty or missing value is written as a semicolon instead of
                // nothing. This rule holds for every replacement below that falls back to
                // ReplaceWithEmptyString.
                if (CSVExport)
                    ReplaceWithEmptyString = ";";

                // A connection of its own, not SQLDBConnection, which the finally block disposes.
                // It is opened before the empty-template check, so an empty template still opens
                // one.
                LocalSQLDBConnection = await Connect2SQLServerNoErrorHandlingAsync();

                // One trailing slash is removed, so host/ becomes host before it is put in front
                // of picture paths.
                if (ServerURL != null)
                    if (ServerURL.EndsWith("/"))
                        ServerURL = ServerURL.Substring(0, ServerURL.Length - 1);

                if (string.IsNullOrWhiteSpace(inputString)) return "";
                var HTMLCode = inputString;
                if (string.IsNullOrWhiteSpace(HTMLCode))
                    return "";

                // HTMLCodeFind is a working copy of the untouched template, used to detect tags
                // and returned as is when no users are found. HTMLCode is the copy that the Labels
                // and List parsing reshapes.
                HTMLCodeFind = HTMLCode; //Temp

                //Hent alle data der skal bruges.
                if (!string.IsNullOrWhiteSpace(SLI_ID))
                {
                    // Reads the single user whose StudieNr equals SLI_ID, choosing its template
                    // through PrimaryTemplateNumber. The left join keeps the user when no password
                    // settings exist, with those columns null. Options.AddOnSQL is appended as
                    // further conditions.
                    SQLStr = $@"
Select ConfigurationTable.*
, Students.*
, PasswordSettings.*
From Students 
Join ConfigurationTable On (ConfigurationTable.Number = Students.PrimaryTemplateNumber)
Left Join PasswordSettings On PasswordSettings.ID = ConfigurationTable.PasswordSettings_ID
Where
(Students.StudieNr = '{SLI_ID.Replace("'", "''")}')
{Options.AddOnSQL}
";
                    using (SqlCommand M_Command = new SqlCommand(SQLStr, LocalSQLDBConnection) { CommandTimeout = CommandTimeOut })
                    using (SqlDataAdapter M_dataAdapter = new SqlDataAdapter(M_Command))
                        M_dataAdapter.Fill(TempDataset);
                    // With SLI_ID given and no match, the result is empty whatever
                    // ReturnLetterIfUserNotFound says.
                    if (TempDataset.Tables[0].Rows.Count == 0)
                        return "";
                }
                else
                {
                    // This branch joins the template through TemplateNumber. The 1 = 1 condition
                    // lets every optional filter below begin with And.
                    SQLStr = @"
Select ConfigurationTable.*
, Students.*
, PasswordSettings.*
From Students
Join ConfigurationTable ON Students.TemplateNumber = ConfigurationTable.Number
Left Join PasswordSettings On PasswordSettings.ID = ConfigurationTable.PasswordSettings_ID
Where
(1 = 1)
" + Options.AddOnSQL + "\r\n";
                    if (!string.IsNullOrWhiteSpace(Aktivitet))
                    {
                        // Unless FutureUsers is set, only users whose StartDato, dd-mm-yyyy text
                        // read with style 105, is today or earlier are kept.
                        if (!FutureUsers)
                            SQLStr += "And (Convert(Date, StartDato, 105) <= Convert(Date, GetDate()))";
                        // A user with this activity is kept when their end date equals the
                        // activity's end date or has not yet passed, and is at most
                        // ActivitiesKeepAliveAfterEndStr days ago. A null SlutDato passes both
                        // tests. For example, with 14 days, an end date 10 days ago equal to the
                        // activity's end passes, while one 20 days ago fails the second test.
                        SQLStr += $@"
And ((IsNull(SlutDato, '') = IsNull(Aktiviteter_SlutDato, '')) OR (Convert(Date, IsNull(SlutDato, Format(GetDate(), 'dd-MM-yyyy')), 105) >= Convert(Date, GetDate())))
And ((SlutDato Is Null) Or (Convert(Date, SlutDato, 105) >= DateAdd(Day, -{ActivitiesKeepAliveAfterEndStr}, Convert(Date, GetDate()))))
And (Students.Aktivitet = '{Aktivitet.Replace("'", "''")}')
";
                    }
                    // Limits the result to the listed StudieNr values, each quoted with its single
                    // quotes doubled.
                    if (UserNames != null && UserNames.Length > 0)
                        SQLStr += "And (Students.StudieNr In (" + string.Join(", ", UserNames.Select(x => "'" + x.Replace("'", "''") + "'")) + "))\n\r";
                    SQLStr += $"Order By ";
                    // Sort chooses the leading ORDER BY columns. StudieNr and UserTypes_ID always
                    // close the order, so for any other Sort value they are the only keys.
                    switch (Sort)
                    {
                        case SortOrder.Lastname:
                            SQLStr += " Efternavn, Fornavne, ";
                            break;
                        case SortOrder.Fullname:
                            SQLStr += " FullName, ";
                            break;
                        case SortOrder.IDFromAdministrativeSystem:
                            SQLStr += " IDFromAdministrativeSystem, ";
                            break;
                    }

                    SQLStr += " StudieNr, UserTypes_ID";
                    using (SqlCommand M_Command = new SqlCommand(SQLStr, LocalSQLDBConnection) { CommandTimeout = CommandTimeOut })
                    using (SqlDataAdapter M_dataAdapter = new SqlDataAdapter(M_Command))
                        M_dataAdapter.Fill(TempDataset);

                    //Hvis en aktivitet er specifik, og FutureUsers ikke er valgt (at generere breve for brugere med startdatoer der ligger længere ude i fremtiden), og der ikke blev fundet brugere, så fjernes datokravet for startdato, idet brugeren måske allerede er efterlyst via aktiviteten.
                    //Derved bør brugeren også findes.
                    if (!string.IsNullOrWhiteSpace(Aktivitet) && !FutureUsers)
                    {
                        if (TempDataset.Tables[0].Rows.Count == 0)
                        {
                            TempDataset.Tables.Clear();
                            // The retry removes the start-date filter by matching its text. This
                            // string must stay identical to the one added above, or the retry runs
                            // the same query again.
                            SQLStr = SQLStr.Replace("And (Convert(Date, StartDato, 105) <= Convert(Date, GetDate()))", "");
                            using (SqlCommand M_Command = new SqlCommand(SQLStr, LocalSQLDBConnection) { CommandTimeout = CommandTimeOut })
                            using (SqlDataAdapter M_dataAdapter = new SqlDataAdapter(M_Command))
                                M_dataAdapter.Fill(TempDataset);
                            // If the retry finds nobody either, the result is empty unless
                            // ReturnLetterIfUserNotFound is set.
                            if (TempDataset.Tables[0].Rows.Count == 0 && !Options.ReturnLetterIfUserNotFound)
                                return "";
                        }
                    }

                    else if (TempDataset.Tables[0].Rows.Count == 0 && !Options.ReturnLetterIfUserNotFound)
                        return "";
                }

                // Each flag records whether the template holds that tag, so the per-user loop only
                // does the costly work that is needed: passwords, picture lookups and directory
                // reads.
                PictureInStr = IsTagInString("<Picture>");
                PasswordInStr = IsTagInString("<Password>");
                PasswordAsterisksInStr = IsTagInString("<Password asterisks>");
                UPNInStr = IsTagInString("<UPN>");
                HomeDriveLetterInStr = IsTagInString("<HomeDriveLetter>");
                HomeFolderPathInStr = IsTagInString("<HomeDrivePath>");
                ProfilePathInStr = IsTagInString("<ProfilePath>");
                EmailInStr = IsTagInString("<Email>");
                OfficeInStr = IsTagInString("<Office>");
                DescriptionInStr = IsTagInString("<Description>");
                IsTagInString("<Username>");
                IsTagInString("<Name>");
                IsTagInString("<Firstname>");
                IsTagInString("<Lastname>");
                AfdelingInStr = IsTagInString("<Department>");
                LokationInStr = IsTagInString("<Location>");
                NetBiosNameInStr = IsTagInString("<NetBiosName>");
                AddFirstChar2Path = IsTagInString("<AddFirstChar2Path>");
                AddLastChar2Path = IsTagInString("<AddLastChar2Path>");
                PictureSmallInStr = IsTagInString("<Picture small>");
                PictureMediumInStr = IsTagInString("<Picture medium>");
                PictureLargeInStr = IsTagInString("<Picture large>");
                // Date and time are filled in the working copy so the result for no users shows
                // them. ToShortDateString follows the current culture.
                HTMLCodeFind = HTMLCodeFind.Replace("<Date>", DateTime.Now.Date.ToShortDateString()); //Oplysninger kan findes i diverse steder.
                HTMLCodeFind = HTMLCodeFind.Replace("<Time>", trimmedTimeNow.ToString()); //Oplysninger kan findes i diverse steder.

                // Parses an opening Labels tag such as Rows=3 Columns=2 border=1, the cell content
                // CELL and the closing Labels tag into TableRows 3, TableColumns 2, TableParams "
                // border=1" and TableStr CELL.
                if (HTMLCode.Contains("<Labels Rows="))
                {
                    TableInStr = true;
                    string TagText = HTMLCode.Substring(HTMLCode.IndexOf("<Labels Rows="));
                    // The rows value is the text between Rows= and Columns=, trimmed, so "3 "
                    // gives 3.
                    TableRows = Convert.ToInt32(TagText.Substring("<Labels Rows=".Length, TagText.IndexOf("Columns=") + 1 - "<Labels Rows=".Length - 1).Trim());
                    TagText = HTMLCode.Substring(HTMLCode.IndexOf("Columns="));
                    TempString = ">";
                    // Decides what ends the column number. A space is used when the first space
                    // comes before the closing angle bracket, which is the case when table
                    // attributes follow; otherwise the bracket ends it.
                    if (TagText.IndexOf(">") + 1 > TagText.IndexOf(" ") + 1)
                        TempString = " ";
                    TableColumns = Convert.ToInt32(TagText.Substring("Columns=".Length, TagText.IndexOf(TempString) + 1 - "Columns=".Length - 1).Trim());

                    // Skips Columns= and its digits, so the text left starts with the attributes,
                    // if any.
                    TagText = TagText.Substring("Columns=".Length + TableColumns.ToString().Length);

                    if (TempString == " ")
                        TableParams = TagText.Substring(0, TagText.IndexOf(">"));

                    // The cell content lies between the first closing bracket after Columns= and
                    // the closing Labels tag.
                    TableStr = TagText.Substring(TagText.IndexOf(">") + 1, TagText.IndexOf("</Labels>") + 1 - (TagText.IndexOf(">") + 1 + 1)); //Dette er den del af HTMLCode, som skal gentages i hver tabelcelle.
                    // The whole block, up to and including the last closing Labels tag, whose 9
                    // characters are skipped, is replaced by the TableInStr marker. The built
                    // table is put in its place when the output is emitted.
                    if (HTMLCode.IndexOf("<Labels Rows=") + 1 == 1)
                        HTMLCode = "<TableInStr>" + HTMLCode.Substring(HTMLCode.LastIndexOf("</Labels>") + 1 + 8); //-1 + 1 + 8
                    else
                        HTMLCode = HTMLCode.Substring(0, HTMLCode.IndexOf("<Labels Rows=")) + "<TableInStr>" + HTMLCode.Substring(HTMLCode.LastIndexOf("</Labels>") + 1 + 8);
                    if (HTMLCode == "<")
                        HTMLCode = "<TableInStr>";

                    // Integer division: 3 columns give 33 percent each and a table 99 percent
                    // wide.
                    TableColumnWidtInPercent = 100 / TableColumns;
                    TableWidtInPercent = TableColumnWidtInPercent * TableColumns;
                }

                // Parses a List block the same way: Rows=5 with content ROW gives ListRows 5 and
                // ListStr ROW.
                if (HTMLCode.Contains("<List Rows="))
                {
                    ListInStr = true;
                    string TagText = HTMLCode.Substring(HTMLCode.IndexOf("<List Rows="));
                    ListRowsStr = TagText.Substring("<List Rows=".Length, TagText.IndexOf(">") + 1 - "<List Rows=".Length - 1).Trim(' ');
                    // An x, in either case, stands for 100000000 rows per page, so a list in
                    // practice never breaks onto a new page.
                    if (ListRowsStr.Equals("x", StringComparison.OrdinalIgnoreCase))
                        ListRows = 100000000;
                    else
                        ListRows = Convert.ToInt32(ListRowsStr);
                    ListStr = TagText.Substring(TagText.IndexOf(">") + 1, TagText.IndexOf("</List>") + 1 - (TagText.IndexOf(">") + 1 + 1)); //Dette er den del af HTMLCode, som skal gentages.
                    ListStr = ListStr.Replace("</List>", "");
                    // The block, up to and including the last closing List tag, whose 7 characters
                    // are skipped, is replaced by the ListInStr marker.
                    if (HTMLCode.IndexOf("<List Rows=") + 1 == 1)
                        HTMLCode = "<ListInStr>" + HTMLCode.Substring(HTMLCode.LastIndexOf("</List>") + 1 + 6);
                    else
                        HTMLCode = HTMLCode.Substring(0, HTMLCode.IndexOf("<List Rows=")) + "<ListInStr>" + HTMLCode.Substring(HTMLCode.LastIndexOf("</List>") + 1 + 6);
                    if (HTMLCode == "<")
                    {
                        HTMLCode = "<ListInStr>";
                        ListStrBefore = "";
                        ListStrAfter = "";
                    }
                    else
                    {
                        // The text before and after the marker is kept so that a page break can
                        // close the current list page with the after text and reopen the next with
                        // the before text. The marker's 11 characters are skipped.
                        ListStrBefore = HTMLCode.Substring(0, HTMLCode.IndexOf("<ListInStr>"));
                        ListStrAfter = HTMLCode.Substring(HTMLCode.IndexOf("<ListInStr>") + 1 + 10);
                    }
                }

                if (TempDataset.Tables.Count == 0)
                    return HTMLCodeFind;

                List<string> DBFields = new List<string>();
                foreach (DataColumn DC in TempDataset.Tables[0].Columns)
                {
                    // Mobilephone is left out of the generic column tags because the MobilePhone
                    // tag is filled from that column below.
                    if (DC.ColumnName.ToLower() == "mobilephone")
                        continue;
                    // Any other column whose name appears as a tag becomes a database field to
                    // fill. The match is case-sensitive, and the tag is removed from the working
                    // copy once it is recorded.
                    if (HTMLCodeFind.Contains("<" + DC.ColumnName + ">"))
                    {
                        DBFields.Add(DC.ColumnName);
                        HTMLCodeFind = HTMLCodeFind.Replace("<" + DC.ColumnName + ">", "");
                        DBFieldsInStr = true;
                    }
                }
                // Rows can be empty here only when ReturnLetterIfUserNotFound is set. The original
                // template is then returned with date and time filled and the column tags removed.
                if (TempDataset.Tables[0].Rows.Count == 0)
                    return HTMLCodeFind;

                List<DataRow> DBFieldDataset = new List<DataRow>();
                if (DBFieldsInStr)
                {
                    // One row per user with the Min of each requested column, grouped by StudieNr
                    // and limited to the users already found. Min yields a single value when a
                    // user has several rows. The column names are placed in the SQL as they are,
                    // and the same activity and AddOnSQL filters apply.
                    SQLStr = $@"
Select StudieNr As UserName
{string.Join("", DBFields.Select(x => ", Min(" + x + ") As " + x + "\r\n").ToArray())}
From Students
Left Join ConfigurationTable ON Students.TemplateNumber = ConfigurationTable.Number
Left Join PasswordSettings On PasswordSettings.ID = ConfigurationTable.PasswordSettings_ID
Where
(Students.StudieNr In ({string.Join(", ", TempDataset.Tables[0].AsEnumerable().Select(x => x["StudieNr"].ToString()).Distinct().ToList().Select(x => "'" + x.Replace("'", "''") + "'"))}))
{(!string.IsNullOrWhiteSpace(Aktivitet) ? "And (Students.Aktivitet = '" + Aktivitet.Replace("'", "''") + "') " : "")}
{Options.AddOnSQL}
Group By Students.StudieNr
Order By Students.StudieNr
";
                    using (SqlCommand M_Command = new SqlCommand(SQLStr, LocalSQLDBConnection))
                    {
                        DataSet FieldValuesDataset = new DataSet();
                        using (SqlDataAdapter M_dataAdapter = new SqlDataAdapter(M_Command))
                            M_dataAdapter.Fill(FieldValuesDataset);
                        // Kept as a list that the loop searches by UserName for each user.
                        DBFieldDataset = FieldValuesDataset.Tables[0].AsEnumerable().ToList();
                    }
                }

                //DomainAccounts må ikke hentes, hvis der ikke er brug for at have domain information, idet det gør udskrivning af en stor liste med brugere ekstremt langsommere (9 sekunder ved 75 brugere, prøvede samme liste uden DomainAccounts hentet og det tog 2-3 sekunder i stedet for).
                if (DomainAccounts == null && (HomeDriveLetterInStr || HomeFolderPathInStr || EmailInStr || OfficeInStr || DescriptionInStr || ProfilePathInStr || UPNInStr || NetBiosNameInStr))
                {
                    // Stored in the DomainAccounts member, so a later call that finds it already
                    // set does not load it again.
                    DomainAccounts = await GetDomainAccounts();
                }

                HTMLCodeDummy = "";
                StringBuilder HTMLCodeAll = new StringBuilder();
                var Counter = 0;
                // With Labels or List, the inner loop runs through every remaining row and the
                // outer loop emits once. In letter mode, the inner loop breaks after each included
                // user, the outer loop emits that letter, and Counter++ starts the next pass. That
                // pass may revisit the row just handled, which is then skipped as the same user.
                while (Counter < TempDataset.Tables[0].Rows.Count)
                {
                    for (int InnerCounter = Counter; InnerCounter < TempDataset.Tables[0].Rows.Count; InnerCounter++)
                    {
                        var Row = TempDataset.Tables[0].Rows[InnerCounter];
                        Adresse = ""; City = ""; PostCode = "";
                        Phone = ""; MobilePagerNr = "";
                        Fornavn = ""; Efternavn = ""; TempFullname = "";
                        IDFromAdministrativeSystem = ""; BirthDay = "";
                        string UPN = "";
                        StartDato = ""; SlutDato = "";
                        SearchResult? User = null;
                        List<KeyValuePair<string, string>> CurrentUser;

                        // Rows are grouped by the StudieNr column. A row whose user equals the
                        // previous row's user adds nothing, so consecutive rows for one user give
                        // one entry.
                        UserName = Row["StudieNr"].ToString();

                        //Her vises de brugere som skulle have været vist. Hvis en infinisbruger har mere end en lærer som kontakter, kan der eksistere flere forskellige brugere i relation til brugeren med forskellige data. Dem skal det ikke vises for.
                        if (OldTableUsername != UserName)
                        {
                            OldTableUsername = UserName;
                            // CanBeUsedOnUserType 0 takes everyone, 1 takes employees only, and 2
                            // takes Student, ExternalStudent and PrivateStudent. Any other value
                            // includes nobody.
                            if (CanBeUsedOnUserType == 0 || (CanBeUsedOnUserType == 1 && (UserTypes)Row["UserTypes_ID"] == UserTypes.Employee) || (CanBeUsedOnUserType == 2 && ((UserTypes)Row["UserTypes_ID"] == UserTypes.Student || (UserTypes)Row["UserTypes_ID"] == UserTypes.ExternalStudent || (UserTypes)Row["UserTypes_ID"] == UserTypes.PrivateStudent))) //Kun hvis den fundne bruger har den passende brugertype medtages den.
                            {
                                //Sæt HTMLCodeDummy til koden, som der skal byttes med.
                                if (TableInStr)
                                {
                                    // The first column of a row opens a new table row. Every cell
                                    // gets the same percentage width.
                                    if (TableColumnsCounter == 0)
                                        HTMLCodeDummy += "<tr><td style=\"width:" + TableColumnWidtInPercent.ToString() + "%;\">" + TableStr;
                                    else
                                        HTMLCodeDummy += "<td style=\"width:" + TableColumnWidtInPercent.ToString() + "%;\">" + TableStr;
                                }
                                else if (ListInStr)
                                {
                                    // In a list, each user's copy of the repeated content is
                                    // appended to what came before.
                                    HTMLCodeDummy += ListStr;
                                }
                                else
                                    HTMLCodeDummy = HTMLCode;

                                //Disse brugerdata findes under forskellige variabelnavne, og kan skiftes ud med forskellige opbevaringssteder.
                                Aktivitet = GetRowValue("Aktivitet", true);

                                TempFullname = GetRowValue("Fullname", true);
                                Phone = GetRowValue("PhoneNumber", true);
                                MobilePagerNr = GetRowValue("Mobilephone", true);
                                StartDato = GetRowValue("StartDato");
                                SlutDato = GetRowValue("SlutDato");
                                Fornavn = GetRowValue("ForNavne", true);
                                Efternavn = GetRowValue("EfterNavn", true);
                                IDFromAdministrativeSystem = GetRowValue("IDFromAdministrativeSystem");
                                BirthDay = GetRowValue("BirthDay");
                                ActivityDescription = GetRowValue("ActivityDescription", true);
                                activity_short_description = GetRowValue("Kort_Betegnelse", true);
                                Aktiviteter_StartDato = GetRowValue("Aktiviteter_StartDato");
                                Aktiviteter_SlutDato = GetRowValue("Aktiviteter_SlutDato");

                                // A null or whitespace value is replaced by ReplaceWithEmptyString
                                // instead of being shown.
                                HTMLCodeDummy = HTMLCodeDummy.Replace("<Username>", !string.IsNullOrWhiteSpace(UserName) ? UserName : ReplaceWithEmptyString);
                                HTMLCodeDummy = HTMLCodeDummy.Replace("<Activity>", !string.IsNullOrWhiteSpace(Aktivitet) ? Aktivitet : ReplaceWithEmptyString);
                                HTMLCodeDummy = HTMLCodeDummy.Replace("<Name>", !string.IsNullOrWhiteSpace(TempFullname) ? TempFullname : ReplaceWithEmptyString);
                                // A null SecretAddress counts as not secret. A true value shows a
                                // dash for address, city and postal code.
                                if (Row["SecretAddress"] == DBNull.Value || !(bool)Row["SecretAddress"])
                                {
                                    Adresse = GetRowValue("Adresse", true);
                                    Adresse = !string.IsNullOrWhiteSpace(Adresse) ? Adresse : ReplaceWithEmptyString;
                                    City = GetRowValue("City", true);
                                    City = !string.IsNullOrWhiteSpace(City) ? City : ReplaceWithEmptyString;
                                    PostCode = GetRowValue("PostNummer", true);
                                    PostCode = !string.IsNullOrWhiteSpace(PostCode) ? PostCode : ReplaceWithEmptyString;
                                }
                                else
                                {
                                    Adresse = "-";
                                    City = "-";
                                    PostCode = "-";
                                }

                                HTMLCodeDummy = HTMLCodeDummy.Replace("<Address>", !string.IsNullOrWhiteSpace(Adresse) ? Adresse : ReplaceWithEmptyString);
                                HTMLCodeDummy = HTMLCodeDummy.Replace("<City>", !string.IsNullOrWhiteSpace(City) ? City : ReplaceWithEmptyString);
                                HTMLCodeDummy = HTMLCodeDummy.Replace("<Postal code>", !string.IsNullOrWhiteSpace(PostCode) ? PostCode : ReplaceWithEmptyString);
                                HTMLCodeDummy = HTMLCodeDummy.Replace("<Phone>", !string.IsNullOrWhiteSpace(Phone) ? Phone : ReplaceWithEmptyString);
                                HTMLCodeDummy = HTMLCodeDummy.Replace("<MobilePhone>", !string.IsNullOrWhiteSpace(MobilePagerNr) ? MobilePagerNr : ReplaceWithEmptyString);
                                HTMLCodeDummy = HTMLCodeDummy.Replace("<StartDate>", !string.IsNullOrWhiteSpace(StartDato) ? StartDato : ReplaceWithEmptyString);
                                HTMLCodeDummy = HTMLCodeDummy.Replace("<EndDate>", !string.IsNullOrWhiteSpace(SlutDato) ? SlutDato : ReplaceWithEmptyString);
                                HTMLCodeDummy = HTMLCodeDummy.Replace("<Date>", DateTime.Now.Date.ToShortDateString()); //Oplysninger kan findes i diverse steder.
                                HTMLCodeDummy = HTMLCodeDummy.Replace("<Time>", trimmedTimeNow.ToString()); //Oplysninger kan findes i diverse steder.

                                HTMLCodeDummy = HTMLCodeDummy.Replace("<Firstname>", !string.IsNullOrWhiteSpace(Fornavn) ? Fornavn : ReplaceWithEmptyString);
                                HTMLCodeDummy = HTMLCodeDummy.Replace("<Lastname>", !string.IsNullOrWhiteSpace(Efternavn) ? Efternavn : ReplaceWithEmptyString);
                                // With pages of 6 labels, the 8th user gets RowCounter 8 and
                                // PageRowCounter 2.
                                RowCounter++;
                                HTMLCodeDummy = HTMLCodeDummy.Replace("<RowCounter>", RowCounter.ToString());
                                RowCount++;
                                PageRowCount++;
                                PageRowCounter++;
                                HTMLCodeDummy = HTMLCodeDummy.Replace("<PageRowCounter>", PageRowCounter.ToString());
                                // A CPR is shown only for students when ShowSSN is set and for
                                // employees when ShowEmployeeSSN is set. Everyone else gets a
                                // dash, and a null CPR becomes the empty value.
                                if (ShowSSN && (UserTypes)Row["UserTypes_ID"] == UserTypes.Student) //Hvis der er CPR
                                    TempString = (Row["CPR"] == DBNull.Value ? "" : Row["CPR"].ToString());
                                else if (ShowEmployeeSSN && (UserTypes)Row["UserTypes_ID"] == UserTypes.Employee) //Hvis der er CPR
                                    TempString = (Row["CPR"] == DBNull.Value ? "" : Row["CPR"].ToString());
                                else
                                    TempString = "-";
                                HTMLCodeDummy = HTMLCodeDummy.Replace("<SSN>", !string.IsNullOrWhiteSpace(TempString) ? TempString : ReplaceWithEmptyString);
                                HTMLCodeDummy = HTMLCodeDummy.Replace("<IDFromAdministrativeSystem>", !string.IsNullOrWhiteSpace(IDFromAdministrativeSystem) ? IDFromAdministrativeSystem : ReplaceWithEmptyString);
                                HTMLCodeDummy = HTMLCodeDummy.Replace("<BirthDay>", !string.IsNullOrWhiteSpace(BirthDay) ? BirthDay : ReplaceWithEmptyString);
                                HTMLCodeDummy = HTMLCodeDummy.Replace("<Activity description>", !string.IsNullOrWhiteSpace(ActivityDescription) ? ActivityDescription : ReplaceWithEmptyString);
                                HTMLCodeDummy = HTMLCodeDummy.Replace("<Activity short description>", !string.IsNullOrWhiteSpace(activity_short_description) ? activity_short_description : ReplaceWithEmptyString);
                                HTMLCodeDummy = HTMLCodeDummy.Replace("<Activity StartDate>", !string.IsNullOrWhiteSpace(Aktiviteter_StartDato) ? Aktiviteter_StartDato : ReplaceWithEmptyString);
                                HTMLCodeDummy = HTMLCodeDummy.Replace("<Activity EndDate>", !string.IsNullOrWhiteSpace(Aktiviteter_SlutDato) ? Aktiviteter_SlutDato : ReplaceWithEmptyString);

                                //Lav også disse, hvis der benyttes en liste.
                                ListStrBefore = ListStrBefore.Replace("<Date>", DateTime.Now.Date.ToShortDateString()); //Oplysninger kan findes i diverse steder.
                                ListStrBefore = ListStrBefore.Replace("<Activity>", !string.IsNullOrWhiteSpace(Aktivitet) ? Aktivitet : ReplaceWithEmptyString);
                                ListStrBefore = ListStrBefore.Replace("<Activity description>", !string.IsNullOrWhiteSpace(ActivityDescription) ? ActivityDescription : ReplaceWithEmptyString);
                                ListStrBefore = ListStrBefore.Replace("<Activity short description>", !string.IsNullOrWhiteSpace(activity_short_description) ? activity_short_description : ReplaceWithEmptyString);
                                ListStrBefore = ListStrBefore.Replace("<Activity StartDate>", !string.IsNullOrWhiteSpace(Aktiviteter_StartDato) ? Aktiviteter_StartDato : ReplaceWithEmptyString);
                                ListStrBefore = ListStrBefore.Replace("<Activity EndDate>", !string.IsNullOrWhiteSpace(Aktiviteter_SlutDato) ? Aktiviteter_SlutDato : ReplaceWithEmptyString);
                                ListStrAfter = ListStrAfter.Replace("<Date>", DateTime.Now.Date.ToShortDateString()); //Oplysninger kan findes i diverse steder.
                                ListStrAfter = ListStrAfter.Replace("<Activity>", !string.IsNullOrWhiteSpace(Aktivitet) ? Aktivitet : ReplaceWithEmptyString);
                                ListStrAfter = ListStrAfter.Replace("<Activity description>", !string.IsNullOrWhiteSpace(ActivityDescription) ? ActivityDescription : ReplaceWithEmptyString);
                                ListStrAfter = ListStrAfter.Replace("<Activity short description>", !string.IsNullOrWhiteSpace(activity_short_description) ? activity_short_description : ReplaceWithEmptyString);
                                ListStrAfter = ListStrAfter.Replace("<Activity StartDate>", !string.IsNullOrWhiteSpace(Aktiviteter_StartDato) ? Aktiviteter_StartDato : ReplaceWithEmptyString);
                                ListStrAfter = ListStrAfter.Replace("<Activity EndDate>", !string.IsNullOrWhiteSpace(Aktiviteter_SlutDato) ? Aktiviteter_SlutDato : ReplaceWithEmptyString);
                                HTMLCode = HTMLCode.Replace("<Date>", DateTime.Now.Date.ToShortDateString()); //Oplysninger kan findes i diverse steder. //Dette skal også gemmes til senere brug, idet HTMLCodeDummy bytter enkelte variabler ud med brugerspecific information, som så gælder i alle tilfælde.
                                HTMLCode = HTMLCode.Replace("<Activity>", !string.IsNullOrWhiteSpace(Aktivitet) ? Aktivitet : ReplaceWithEmptyString);
                                HTMLCode = HTMLCode.Replace("<Activity description>", !string.IsNullOrWhiteSpace(ActivityDescription) ? ActivityDescription : ReplaceWithEmptyString);
                                HTMLCode = HTMLCode.Replace("<Activity short description>", !string.IsNullOrWhiteSpace(activity_short_description) ? activity_short_description : ReplaceWithEmptyString);
                                HTMLCode = HTMLCode.Replace("<Activity StartDate>", !string.IsNullOrWhiteSpace(Aktiviteter_StartDato) ? Aktiviteter_StartDato : ReplaceWithEmptyString);
                                HTMLCode = HTMLCode.Replace("<Activity EndDate>", !string.IsNullOrWhiteSpace(Aktiviteter_SlutDato) ? Aktiviteter_SlutDato : ReplaceWithEmptyString);

                                if (PictureInStr || PictureSmallInStr || PictureMediumInStr || PictureLargeInStr)
                                {
                                    // The picture is looked for as the user name plus .jpg, then
                                    // .jpeg, in a Pictures folder one level above PrivateBinPath.
                                    TempPath = Options.PrivateBinPath + "\\..\\Pictures\\" + UserName;
                                    ImageFormat = "";
                                    if (File.Exists(TempPath + ".jpg"))
                                        ImageFormat = "jpg";
                                    else if (File.Exists(TempPath + ".jpeg"))
                                        ImageFormat = "jpeg";
                                    // For mail, each picture tag becomes a cid reference to an
                                    // inline attachment named after the user, with Small-, Medium-
                                    // or Large- in front, or cid:nopicture when neither file
                                    // exists.
                                    if (Options.includeImagesInMails)
                                    {
                                        if (ImageFormat != "") //NB: Gemte billeder skal have navn NB: username + "." + ExtensionToBeTaken. Stavefejl her kostede 2-3 timers søgning.
                                        {
                                            HTMLCodeDummy = HTMLCodeDummy.Replace("<Picture>", "cid:" + UserName);
                                            HTMLCodeDummy = HTMLCodeDummy.Replace("<Picture small>", "cid:Small-" + UserName);
                                            HTMLCodeDummy = HTMLCodeDummy.Replace("<Picture medium>", "cid:Medium-" + UserName);
                                            HTMLCodeDummy = HTMLCodeDummy.Replace("<Picture large>", "cid:Large-" + UserName);
                                        }
                                        else
                                        {
                                            HTMLCodeDummy = HTMLCodeDummy.Replace("<Picture>", "cid:nopicture");
                                            HTMLCodeDummy = HTMLCodeDummy.Replace("<Picture small>", "cid:nopicture");
                                            HTMLCodeDummy = HTMLCodeDummy.Replace("<Picture medium>", "cid:nopicture");
                                            HTMLCodeDummy = HTMLCodeDummy.Replace("<Picture large>", "cid:nopicture");
                                        }
                                    }
                                    else
                                    {
                                        // Otherwise each picture tag present becomes ServerURL
                                        // followed by the path GetImage returns for that size.
                                        if (PictureInStr)
                                        {
                                            HTMLCodeDummy = HTMLCodeDummy.Replace("<Picture>", ServerURL + GetImage(PictureTypes.MiscPictures, UserName, PictureSize.Unknown, true));
                                        }
                                        if (PictureSmallInStr)
                                        {
                                            HTMLCodeDummy = HTMLCodeDummy.Replace("<Picture small>", ServerURL + GetImage(PictureTypes.MiscPictures, UserName, PictureSize.Small, true));
                                        }
                                        if (PictureMediumInStr)
                                        {
                                            HTMLCodeDummy = HTMLCodeDummy.Replace("<Picture medium>", ServerURL + GetImage(PictureTypes.MiscPictures, UserName, PictureSize.Medium, true));
                                        }
                                        if (PictureLargeInStr)
                                        {
                                            HTMLCodeDummy = HTMLCodeDummy.Replace("<Picture large>", ServerURL + GetImage(PictureTypes.MiscPictures, UserName, PictureSize.Large, true));
                                        }
                                    }
                                }

                                // For user abc12 the first-character tag gives a and the
                                // last-character tag gives 2, when the row's flag is true. The
                                // flag columns are cast to bool directly, so they must not be
                                // null.
                                if (AddFirstChar2Path)
                                    HTMLCodeDummy = HTMLCodeDummy.Replace("<AddFirstChar2Path>", (bool)Row["AddFirstChar2Path"] ? UserName.Substring(0, 1) : ReplaceWithEmptyString);
                                if (AddLastChar2Path)
                                    HTMLCodeDummy = HTMLCodeDummy.Replace("<AddLastChar2Path>", (bool)Row["AddLastChar2Path"] ? UserName.Substring(UserName.Length - 1, 1) : ReplaceWithEmptyString);

                                if (PasswordInStr)
                                {
                                    // IgnoreSSNRules true means the password is generated and
                                    // shown. It is true for users who are neither employee nor
                                    // student, for students when ShowSSN is set, and for employees
                                    // when ShowEmployeeSSN is set. It is also true when
                                    // PasswordComboBox is null or does not contain CPR. So only a
                                    // student or employee whose CPR is hidden and whose password
                                    // rule uses CPR gets an empty value.
                                    IgnoreSSNRules = false;
                                    if ((UserTypes)Row["UserTypes_ID"] != UserTypes.Employee && (UserTypes)Row["UserTypes_ID"] != UserTypes.Student)
                                        IgnoreSSNRules = true;
                                    else
                                    {
                                        if (ShowSSN && (UserTypes)Row["UserTypes_ID"] == UserTypes.Student) //Hvis der er CPR
                                            IgnoreSSNRules = true;
                                        if (ShowEmployeeSSN && (UserTypes)Row["UserTypes_ID"] == UserTypes.Employee) //Hvis der er CPR
                                            IgnoreSSNRules = true;

                                        if (!IgnoreSSNRules)
                                        {
                                            if (!ShowSSN && (UserTypes)Row["UserTypes_ID"] == UserTypes.Student) //Hvis der er CPR
                                            {
                                                if (Row["PasswordComboBox"] == DBNull.Value || !Row["PasswordComboBox"].ToString().Contains("CPR"))
                                                    IgnoreSSNRules = true;
                                            }
                                            else if (!ShowEmployeeSSN && (UserTypes)Row["UserTypes_ID"] == UserTypes.Employee) //Hvis der er CPR
                                            {
                                                if (Row["PasswordComboBox"] == DBNull.Value || !Row["PasswordComboBox"].ToString().Contains("CPR"))
                                                    IgnoreSSNRules = true;
                                            }
                                        }
                                    }
                                    if (IgnoreSSNRules)
                                    {
                                        // GeneratePassword is called for this one user, and the
                                        // Value of the first returned pair is used.
                                        CurrentUser = await GeneratePassword(new List<string> { UserName });
                                        TempPassword = CurrentUser.First().Value;
                                        HTMLCodeDummy = HTMLCodeDummy.Replace("<Password>", !string.IsNullOrWhiteSpace(TempPassword) ? TempPassword : ReplaceWithEmptyString);
                                    }
                                    else
                                        HTMLCodeDummy = HTMLCodeDummy.Replace("<Password>", ReplaceWithEmptyString);
                                }
                                if (PasswordAsterisksInStr)
                                {
                                    // The default password is shown only when it equals the user's
                                    // current decrypted password; otherwise eight asterisks are
                                    // shown. A UMSException while generating leaves the default
                                    // empty.
                                    string DefaultPwd = "";
                                    try
                                    {
                                        CurrentUser = await GeneratePassword(new List<string> { UserName });
                                        DefaultPwd = CurrentUser.First().Value;
                                    }
                                    catch (UMSException ex)
                                    {
                                        //Hvis der fejles, fordi der ikke findes passwordopsætning som denne bruger benytter.
                                    }

                                    string CurrentPwd = "";
                                    try
                                    {
                                        CurrentPwd = await GetDeCryptedPassword(UserName, true, LocalSQLDBConnection);
                                    }
                                    catch (UMSException ex)
                                    {
                                        // For this code the current password is taken to be the
                                        // default, so the default is shown. Any other UMSException
                                        // code leaves CurrentPwd empty, and any other exception
                                        // type propagates.
                                        if (ex.ExceptionCode == UMSExceptionCode.StudieNrNotFound)
                                            CurrentPwd = DefaultPwd;
                                    }

                                    if (DefaultPwd == CurrentPwd)
                                        HTMLCodeDummy = HTMLCodeDummy.Replace("<Password asterisks>", !string.IsNullOrWhiteSpace(DefaultPwd) ? DefaultPwd : ReplaceWithEmptyString);
                                    else
                                        HTMLCodeDummy = HTMLCodeDummy.Replace("<Password asterisks>", "********");
                                }
                                if (AfdelingInStr)
                                {
                                    // Department and location are read from the row only when
                                    // their tags are present.
                                    Afdeling = GetRowValue("AfdelingsNavn", true);
                                    HTMLCodeDummy = HTMLCodeDummy.Replace("<Department>", !string.IsNullOrWhiteSpace(Afdeling) ? Afdeling : ReplaceWithEmptyString);
                                }
                                if (LokationInStr)
                                {
                                    Lokation = GetRowValue("Lokation", true);
                                    HTMLCodeDummy = HTMLCodeDummy.Replace("<Location>", !string.IsNullOrWhiteSpace(Lokation) ? Lokation : ReplaceWithEmptyString);
                                }

                                //UPN, HomeDriveLetter, Email og Office hentes fra AD.
                                if (HomeDriveLetterInStr | HomeFolderPathInStr | EmailInStr | OfficeInStr | DescriptionInStr | ProfilePathInStr | UPNInStr | NetBiosNameInStr)
                                {
                                    if (Row["FQDNAddUser"] != DBNull.Value && !string.IsNullOrWhiteSpace(Row["FQDNAddUser"].ToString()))
                                    {
                                        if (UserOldDomain != Row["FQDNAddUser"].ToString())
                                        {
                                            var DomainAccount = DomainAccounts.First(x => x.Domain == Row["FQDNAddUser"].ToString());
                                            Entry?.Dispose();
                                            Entry = new DirectoryEntry("LDAP://" + DomainAccount.Domain, DomainAccount.Domain + "\\" + DomainAccount.Username, DomainAccount.Password);
                                            UserOldDomain = Row["FQDNAddUser"].ToString();
                                        }
                                    }
                                    // The user is looked up only when a tag that needs its
                                    // properties is present and an Entry exists.
                                    if (HomeDriveLetterInStr || HomeFolderPathInStr || EmailInStr || OfficeInStr || DescriptionInStr || ProfilePathInStr || UPNInStr)
                                    {
                                        if (Entry != null)
                                        {
                                            User = AD_WEB.GetUserInfoNew(UserName, Entry);
                                        }
                                    }

                                    if (HomeDriveLetterInStr)
                                        ReplaceTagWithADAttribute("<HomeDriveLetter>", "homeDrive");
                                    if (HomeFolderPathInStr)
                                        ReplaceTagWithADAttribute("<HomeDrivePath>", "homeDirectory");
                                    if (ProfilePathInStr)
                                        ReplaceTagWithADAttribute("<ProfilePath>", "profilePath");
                                    if (EmailInStr)
                                        ReplaceTagWithADAttribute("<Email>", "mail");
                                    if (OfficeInStr)
                                        ReplaceTagWithADAttribute("<Office>", "physicalDeliveryOfficeName", true);
                                    if (DescriptionInStr)
                                        ReplaceTagWithADAttribute("<Description>", "Description", true);
                                    if (UPNInStr)
                                    {
                                        if (User != null)
                                        {
                                            var tempUPN = "";
                                            if (User.Properties["userPrincipalName"].Count > 0)
                                            {
                                                // Takes the first value and turns the angle brackets
                                                // into HTML entities so the output stays valid HTML.
                                                // An empty value leaves the tag in place for the
                                                // database fallback below.
                                                tempUPN = User.Properties["userPrincipalName"][0].ToString().Replace("<", "&lt;").Replace(">", "&gt;");
                                                UPN = tempUPN;
                                            }
                                            if (!string.IsNullOrWhiteSpace(tempUPN))
                                                HTMLCodeDummy = HTMLCodeDummy.Replace("<UPN>", tempUPN);
                                        }
                                    }
                                    // Cleared so the next row cannot reuse this user's result.
                                    User = null;

                                    if (NetBiosNameInStr && Entry != null)
                                    {
#pragma warning disable CA1416 // Validate platform compatibility
                                        NetBiosName = AD_WEB.GetNetBiosName(Entry.Path, Entry);
#pragma warning restore CA1416 // Validate platform compatibility
                                    }
                                    if (NetBiosNameInStr)
                                       HTMLCodeDummy = HTMLCodeDummy.Replace("<NetBiosName>", !string.IsNullOrWhiteSpace(NetBiosName) ? NetBiosName : ReplaceWithEmptyString);

                                    // Without a value from the directory, the UPN is read from the
                                    // database. A null result gives the empty value.
                                    if (UPNInStr && string.IsNullOrWhiteSpace(UPN))//Hvis den ikke valgte AD AD_Attribute.userPrincipalName, prøv at hent direkte fra databasen, hvis det er et problem med ADSI fra portalen.)
                                    {
                                        var UPNAttribute = await GetADAttributeFromDB(UserName, "userPrincipalName", "User");
                                        if (UPNAttribute == null)
                                            UPN = ReplaceWithEmptyString;
                                        else
                                            UPN = UPNAttribute.Value;
                                        HTMLCodeDummy = HTMLCodeDummy.Replace("<UPN>", UPN != ReplaceWithEmptyString ? UPN : ReplaceWithEmptyString);
                                    }
                                }

                                if (DBFieldsInStr)
                                {
                                    // A user with no row in the field query gets
                                    // ReplaceWithEmptyString for every field. A null column value
                                    // gives an empty string.
                                    DataRow DBFieldRow = DBFieldDataset.Find(x => x["UserName"].ToString() == UserName);
                                    foreach (var DBField in DBFields)
                                    {
                                        if (DBFieldRow != null)
                                        {
                                            var DBFieldValue = DBFieldRow[DBField] != DBNull.Value ? DBFieldRow[DBField].ToString() : "";
                                            if (DBFieldValue != null)
                                            {
                                                HTMLCodeDummy = HTMLCodeDummy.Replace("<" + DBField + ">", DBFieldValue);
                                                continue;
                                            }
                                        }
                                        HTMLCodeDummy = HTMLCodeDummy.Replace("<" + DBField + ">", ReplaceWithEmptyString);
                                    }
                                }

                                // The counter goes up in every mode. In letter mode the break
                                // below leaves the inner loop, so the outer loop emits this user's
                                // letter.
                                TableColumnsCounter++;
                                if (TableInStr)
                                    HTMLCodeDummy += "</td>";
                                else if (!ListInStr)
                                    break;
                                // A full row is closed. After TableRows rows a page break follows,
                                // except after the last data row. With 3 by 2 labels and 7 users,
                                // the page closes after the 6th user with a PageRowCount of 6, and
                                // the 7th starts the next table.
                                if (TableInStr && TableColumnsCounter == TableColumns)
                                {
                                    HTMLCodeDummy += "</tr>";
                                    TableRowsCounter++;
                                    TableColumnsCounter = 0;
                                    if (TableRowsCounter == TableRows)
                                    {
                                        if (InnerCounter != TempDataset.Tables[0].Rows.Count - 1)
                                        {
                                            // Closes the current table, adds the page break, and
                                            // opens the next table with the same width and
                                            // attributes. The first table's opening tag is added
                                            // at emit time.
                                            HTMLCodeDummy += "</table>" + PageBreakStr + "<table style=\"width:" + TableWidtInPercent.ToString() + "%;\" " + TableParams + " > ";
                                            // Only the PageRowCount tags already in the output are
                                            // filled here, so each page gets its own count.
                                            HTMLCodeDummy = HTMLCodeDummy.Replace("<PageRowCount>", PageRowCount.ToString());
                                            PageRowCounter = 0;
                                            PageRowCount = 0;
                                        }
                                        TableRowsCounter = 0;
                                    }
                                }

                                if (ListInStr)
                                {
                                    ListRowsCounter++;
                                    if (ListRowsCounter == ListRows)
                                    {
                                        if (InnerCounter != TempDataset.Tables[0].Rows.Count - 1)
                                        {
                                            // The after text closes the full list page and the
                                            // before text reopens it after the page break.
                                            HTMLCodeDummy += ListStrAfter + PageBreakStr + ListStrBefore;
                                            HTMLCodeDummy = HTMLCodeDummy.Replace("<PageRowCount>", PageRowCount.ToString());
                                            PageRowCounter = 0;
                                            PageRowCount = 0;
                                        }
                                        ListRowsCounter = 0;
                                    }
                                }
                            }
                        }
                        // Counter follows the inner index, so after a full inner pass the outer
                        // loop's Counter++ ends it.
                        Counter = InnerCounter;
                    }

                    // Emits once per change of user, and only when there is something to emit. In
                    // Labels or List mode, HTMLCodeDummy holds every user at this point.
                    if (OldUsername != UserName && (TableInStr || ListInStr || HTMLCodeDummy != ""))
                    {
                        OldUsername = UserName;
                        if (TableInStr)
                        {
                            // Pads an unfinished last row with empty cells. For example, 7 users
                            // in 2 columns leave TableColumnsCounter at 1, so one empty cell and a
                            // closing row tag are added. The length test keeps the five-character
                            // Substring valid.
                            if (HTMLCodeDummy.Length > 4 && HTMLCodeDummy.Substring(HTMLCodeDummy.Length - 5) != "</tr>")
                            {
                                while (TableColumnsCounter < TableColumns)
                                {
                                    HTMLCodeDummy += "<td style=\"width:" + TableColumnWidtInPercent.ToString() + "%;\">&nbsp;</td>";
                                    TableColumnsCounter++;
                                }
                                HTMLCodeDummy += "</tr>";
                            }
                            HTMLCodeDummy = "<table style=\"width:" + TableWidtInPercent.ToString() + "%;\" " + TableParams + "> " + HTMLCodeDummy + "</table>";
                        }
                        TableRowsCounter = 0;
                        TableColumnsCounter = 0;
                        ListRowsCounter = 0;
                        HTMLCodeDummy = HTMLCodeDummy.Replace("<Pagebreak>", PageBreakStr);
                        // With IncludePageBreaks, a page break goes before every emitted block,
                        // the first one included.
                        if (IncludePageBreaks)
                            HTMLCodeAll.Append(PageBreakStr);
                        // The marker in HTMLCode is replaced by the built table or list. A letter
                        // is appended as it is.
                        if (TableInStr)
                            HTMLCodeAll.Append(HTMLCode.Replace("<TableInStr>", HTMLCodeDummy));
                        else if (ListInStr)
                            HTMLCodeAll.Append(HTMLCode.Replace("<ListInStr>", HTMLCodeDummy));
                        else
                            HTMLCodeAll.Append(HTMLCodeDummy);
                        HTMLCodeDummy = "";
                    }

                    Counter++;
                }

                // Fills tags that are still left, such as those in text around a list.
                // PageRowCounter and PageRowCount get the last page's values, and RowCount gets
                // the number of included users.
                HTMLCodeAll = HTMLCodeAll.Replace("<PageRowCounter>", PageRowCounter.ToString());
                HTMLCodeAll = HTMLCodeAll.Replace("<PageRowCount>", PageRowCount.ToString());
                HTMLCodeAll = HTMLCodeAll.Replace("<RowCount>", RowCount.ToString());

                if (!CSVExport && HTMLCodeAll.Length > 0)
                {
                    // The page-break style is put at the front only for HTML output that has
                    // content.
                    if (IncludePageBreaks)
                        HTMLCodeAll.Insert(0, "<p></p><style type=\"text/css\">.pagebreak {   page-break-after: always;} </style>");//Tilføj dette, således at PageBreaks vises rigtigt i IE11 og Chrome (dog ikke på udskrift).
                }
                return HTMLCodeAll.ToString();

            }
            finally
            {
                // Runs on every exit, early returns and exceptions included, disposing the local
                // connection and the last DirectoryEntry.
                if (LocalSQLDBConnection != null)
                    LocalSQLDBConnection.Dispose();
                Entry?.Dispose();
            }
        }
    }

}
