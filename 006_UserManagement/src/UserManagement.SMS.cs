/*
 * Builds a list of outgoing message records, one or more per matching user, by querying the
 * Students table and filling the placeholder tags of a template text with each user's data. It
 * first reads the sender's name and mobile number. It then runs one main query that picks a single
 * mobile number and email per user, plus guardian numbers and mails when Options.SendToGuardian is
 * set, filtered by activity dates, explicit usernames and Options.AddOnSQL. Before the row loop it
 * scans the template so that passwords, directory attributes and extra database columns are
 * fetched only when their tags appear. A single DirectoryEntry is reused while consecutive rows
 * share a domain, and every message is cut to Options.MaxLength.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Text.Json;
using System.Threading.Tasks;
using System.DirectoryServices;
using Microsoft.Data.SqlClient;
using UMS.Common;
#nullable enable
using SMS = UMS.Data.Models.SMS;

namespace UserManagement;

public partial class UserManagement
{
    /// <summary>
    /// Returns an empty list when neither usernames nor an activity are given, when the query finds
    /// no rows, or when every filled text is blank. A user can yield zero, one or, in guardian
    /// mode, two records. An empty UserNames array together with an activity still selects every
    /// user of that activity.
    /// </summary>
    public async Task<List<SMS>> GenerateSMS (string SenderUsername, string SMSText, string[]? UserNames, string Aktivitet, GenerateSMSOptions Options)
    {
        SearchResult? User = null;
        string SQLCode = null;

        DataSet TempDataset = new();

        Utilities.AD AD_WEB = new();

        string ReplaceWithEmptyString = "";

        // The time is captured once, so every message in one call gets the same <Time>.
        TimeSpan TimeNow = DateTime.Now.TimeOfDay;
        // Rebuilding the span from hours, minutes and seconds drops the fractional part, so
        // ToString gives "14:05:09" rather than "14:05:09.1234567".
        TimeSpan trimmedTimeNow = new (TimeNow.Hours, TimeNow.Minutes, TimeNow.Seconds);

        bool DBFieldsInStr = false;

        string SenderFirstName = "";
        string SenderLastName = "";
        string SenderFullName = "";
        string SenderMobilePhone = "";

        string? MobilePhone = null;
        string? ActivityName = null;
        string ActivityStartDate = null;
        string ActivityEndDate = null;
        string ActivityDescription = null;
        string ActivityShortDescription = null;

        string? Phone = null;
        string StartDato = null;
        string SlutDato = null;

        string UserName = null;
        string UniLogin = null;
        string FullName = null;
        string ForNavn = null;
        var BirthDay = string.Empty;
        string SSN = null;

        string Guardian1MobilePhone = null;
        string Guardian2MobilePhone = null;

        bool UPNInStr = false;
        bool PasswordInStr = false;
        bool EmailInStr = false;
        bool OfficeInStr = false;
        bool DescriptionInStr = false;
        bool AfdelingInStr = false;
        bool LokationInStr = false;
        bool NetBiosNameInStr = false;
        bool DomainInStr = false;

        // This starting value differs from a normal domain value, so the first row with a
        // non-empty FQDNAddUser opens a DirectoryEntry.
        string UserOldDomain = "DummyStartStr";

        string NetBiosName = "";

        DirectoryEntry Entry = null;

        string UPN = string.Empty;

        string efterNavn = null;
        string IDFromAdministrativeSystem = null;

        List<SMS> SMSArr = new();

        // SMSCode is the call-wide template. Tags that hold the same value for every user are
        // cleared here once; per-user copies are taken inside the loop.
        string SMSCode = SMSText;

        if (UserNames == null && string.IsNullOrWhiteSpace(Aktivitet))
        {
            return SMSArr;
        }

        if (UserNames != null && UserNames.Length == 0 && string.IsNullOrWhiteSpace(Aktivitet))
        {
            return SMSArr;
        }

        // The using declaration keeps the connection open for every query below and disposes it
        // when the method returns.
        using var LocalSQLDBConnection = await Connect2SQLServerNoErrorHandlingAsync ("");

        if (!string.IsNullOrWhiteSpace(SenderUsername))
        {
            // Sender lookup. The derived MobilePhones table takes the Max of all non-empty mobile
            // numbers stored for that StudieNr, so a sender with several rows still gets one
            // number. A sender without a matching ConfigurationTable row returns nothing, and all
            // sender tags then become empty strings.
            SQLCode = $@"
Select Top 1 StudieNr, Fornavne, IsNull(Efternavn, '') as Efternavn
, MobilePhones.MaxMobilePhone As RealMobilePhone

From Students
Join ConfigurationTable On (Students.PrimaryTemplateNumber = ConfigurationTable.Number)

Left Join (
	Select StudieNr As UserName, Max(MobilePhone) As MaxMobilePhone
	From Students
	Where
	MobilePhone Is Not Null
	And MobilePhone <> ''
	Group By StudieNr
) As MobilePhones On MobilePhones.UserName = Students.StudieNr

Where
(StudieNr = @SenderUsername) 
Order by MobilePhone Desc
";

            // This is the only query that binds its value as a SqlParameter; the later queries
            // build their filters as literal text.
            SqlDataAdapter LocalAdapter = new (new SqlCommand(SQLCode, LocalSQLDBConnection) { CommandTimeout = CommandTimeOut, Parameters = { new SqlParameter ("@SenderUsername", SenderUsername) } });

            LocalAdapter.Fill (TempDataset);

            if (TempDataset.Tables [0].Rows.Count > 0)
            {
                DataRow Row = TempDataset.Tables [0].Rows [0];

                SenderFirstName = Row ["Fornavne"].ToString ();
                SenderLastName = Row ["Efternavn"].ToString ();
                SenderMobilePhone = Row ["RealMobilePhone"].ToString ();

                // Trimming keeps a missing last name from leaving a trailing space, so "Anna" plus
                // "" gives "Anna" rather than "Anna ".
                SenderFullName = (SenderFirstName + " " + SenderLastName).Trim (' ');
            }

            // Clear removes the sender's rows, so the main query below starts filling the same
            // DataSet with no rows.
            TempDataset.Clear ();
        }

        // Main query. MobilePhones keeps the largest non-empty mobile per StudieNr. Emails chooses
        // the ActivitiesSMSPhoneNumbers email when one is set, otherwise WorkMail for UserTypes_ID
        // 0 and PrivateMail for 1, 2 and 3, then takes the Max per user. The guardian columns and
        // joins are present only when SendToGuardian is set, and the loop reads them only under
        // the same flag, so both places must change together. Where (1 = 1) lets every later
        // filter begin with "And". AddOnSQL is inserted verbatim, so it must be empty or start
        // with And.
        SQLCode = $@"
Select ConfigurationTable.*
, Students.*
, PasswordSettings.*

, Emails.Email As RealEmail
, MobilePhones.MaxMobilePhone As RealMobilePhone

{(Options.SendToGuardian ? @"
, Guardian1MobilePhones.MaxGuardian1MobilePhoneNumber As RealGuardian1MobilePhoneNumber
, Guardian2MobilePhones.MaxGuardian2MobilePhoneNumber As RealGuardian2MobilePhoneNumber

, Guardian1Mails.MaxGuardian1Mail As RealGuardian1Mail
, Guardian2Mails.MaxGuardian2Mail As RealGuardian2Mail
" : "")}

From Students
JOIN ConfigurationTable ON Students.TemplateNumber = ConfigurationTable.Number
Left Join PasswordSettings On PasswordSettings.ID = ConfigurationTable.PasswordSettings_ID
Left Join ActivitiesSMSPhoneNumbers ON Students.StudieNr = ActivitiesSMSPhoneNumbers.UserName

Left Join (
	Select StudieNr As UserName, Max(MobilePhone) As MaxMobilePhone
	From Students
	Where
	MobilePhone Is Not Null
	And MobilePhone <> ''
	Group By StudieNr
) As MobilePhones On MobilePhones.UserName = Students.StudieNr

Left Join (
	Select StudieNr As UserName
	, Max(IsNull((Case 
	WHEN IsNull(ActivitiesSMSPhoneNumbers.Email, '') <> '' THEN ActivitiesSMSPhoneNumbers.Email
	When UserTypes_ID = 0 Then Students.WorkMail -- Employees
	When UserTypes_ID In (1, 2, 3) Then Students.PrivateMail -- Students, Multiple Users, Guest Users
	Else Null -- All others
	End), '')) As Email

	From Students
	Left Join ActivitiesSMSPhoneNumbers ON Students.StudieNr = ActivitiesSMSPhoneNumbers.UserName 

	Where
	IsNull((Case 
	WHEN IsNull(ActivitiesSMSPhoneNumbers.Email, '') <> '' THEN ActivitiesSMSPhoneNumbers.Email
	When UserTypes_ID = 0 Then Students.WorkMail -- Employees
	When UserTypes_ID In (1, 2, 3) Then Students.PrivateMail -- Students, Multiple Users, Guest Users
	Else Null -- All others
	End), '') <> ''
	Group By StudieNr
) As Emails On Emails.UserName = Students.StudieNr

{(Options.SendToGuardian ? @"
Left Join (
	Select StudieNr As UserName, Max(Guardian1MobilePhoneNumber) As MaxGuardian1MobilePhoneNumber
	From Students
	Where
	Guardian1MobilePhoneNumber Is Not Null
	And Guardian1MobilePhoneNumber <> ''
	Group By StudieNr
) As Guardian1MobilePhones On Guardian1MobilePhones.UserName = Students.StudieNr

Left Join (
	Select StudieNr As UserName, Max(Guardian2MobilePhoneNumber) As MaxGuardian2MobilePhoneNumber
	From Students
	Where
	Guardian2MobilePhoneNumber Is Not Null
	And Guardian2MobilePhoneNumber <> ''
	Group By StudieNr
) As Guardian2MobilePhones On Guardian2MobilePhones.UserName = Students.StudieNr

Left Join (
	Select StudieNr As UserName, Max(Guardian1Mail) As MaxGuardian1Mail
	From Students
	Where
	Guardian1Mail Is Not Null
	And Guardian1Mail <> ''
	Group By StudieNr
) As Guardian1Mails On Guardian1Mails.UserName = Students.StudieNr

Left Join (
	Select StudieNr As UserName, Max(Guardian2Mail) As MaxGuardian2Mail
	From Students
	Where
	Guardian2Mail Is Not Null
	And Guardian2Mail <> ''
	Group By StudieNr
) As Guardian2Mails On Guardian2Mails.UserName = Students.StudieNr
" : "")}

Where
(1 = 1)
{Options.AddOnSQL}
";

        if (!string.IsNullOrWhiteSpace(Aktivitet))
        {
            // Only show activities that are active (start date before or equal current date and end date after or equal current date)
            if (!Options.FutureUsers)
            {
                // StartDato is stored as text and parsed with SQL Server style 105 (dd-mm-yyyy).
                // Leaving this out, as FutureUsers does, also admits users whose start date is
                // still ahead.
                SQLCode += "And (Convert(Date, StartDato, 105) <= Convert(Date, GetDate()))";
            }

            // A row passes the first condition when the user's SlutDato equals the activity's end
            // date, or when SlutDato (treated as today if null) is today or later. The second
            // condition keeps a finished user for ActivitiesKeepAliveAfterEndStr days. For
            // example, with 7 days and today 10-05-2024, a SlutDato of 05-05-2024 passes because
            // it is on or after 03-05-2024. Doubling single quotes turns O'Brien into 'O''Brien'
            // inside the literal.
            SQLCode += $@"
And ((IsNull(SlutDato, '') = IsNull(Aktiviteter_SlutDato, '')) OR (Convert(Date, IsNull(SlutDato, Format(GetDate(), 'dd-MM-yyyy')), 105) >= Convert(Date, GetDate())))
And ((SlutDato Is Null) Or (Convert(Date, SlutDato, 105) >= DateAdd(Day, -{ActivitiesKeepAliveAfterEndStr}, Convert(Date, GetDate()))))
And (Students.Aktivitet = '{Aktivitet.Replace ("'", "''")}') 
";
        }

        if (UserNames != null && UserNames.Length > 0)
        {
            // We dont want null in the list of UserNames
            UserNames = UserNames.Where (x => x != null).ToArray ();

            // Each name becomes a quoted literal with its quotes doubled. For example, ["ab",
            // "c'd"] yields In ('ab' , 'c''d' ).
            SQLCode += "\r\nAnd (Students.StudieNr In (\r\n" + string.Join (", ", UserNames.Select (x => "'" + x.Replace ("'", "''") + "' ")) + "))\r\n";
        }

        // The loop skips a repeated StudieNr only when it occurs on consecutive rows, so this
        // ordering is what brings such rows together when they share a FullName.
        SQLCode += "Order By FullName";

        SqlDataAdapter Adapter = new (new SqlCommand(SQLCode, LocalSQLDBConnection) { CommandTimeout = CommandTimeOut });

        Adapter.Fill (TempDataset);

        // When an activity has no current participants, the query is run again without the
        // start-date filter, so users who start later still get the message.
        if (!string.IsNullOrWhiteSpace(Aktivitet) && !Options.FutureUsers && TempDataset.Tables [0].Rows.Count == 0)
        {
            TempDataset.Clear ();

            // This text must match the filter appended above character for character. Otherwise
            // the Replace finds nothing and the retry returns the same empty result.
            SQLCode = SQLCode.Replace (@"And (Convert(Date, StartDato, 105) <= Convert(Date, GetDate()))", "");

            Adapter = new (new SqlCommand(SQLCode, LocalSQLDBConnection) { CommandTimeout = CommandTimeOut });

            Adapter.Fill (TempDataset);
        }

        if (TempDataset.Tables [0].Rows.Count == 0)
        {
            return SMSArr;
        }

        if (string.IsNullOrWhiteSpace(Aktivitet))
        {
            SMSCode = SMSCode.Replace ("<Activity>", "");
            SMSCode = SMSCode.Replace ("<Activity description>", "");
            SMSCode = SMSCode.Replace ("<Activity short description>", "");
            SMSCode = SMSCode.Replace ("<Activity StartDate>", "");
            SMSCode = SMSCode.Replace ("<Activity EndDate>", "");
        }

        // Fill for each user or database field used in SMS text
        string SMSCodeDummy = SMSCode;

        // SMSCodeDummy is a scratch copy used only for detection. Each known tag that is found
        // sets its flag and is removed, so the column scan below sees only tags that are still
        // unexplained. <Username> is removed without a flag because it is always replaced in the
        // loop. For "Hi <First name>, <Password>", PasswordInStr is set and "<First name>" is left
        // for the scan.
        if (SMSCodeDummy.Contains ("<Username>"))
        {
            SMSCodeDummy = SMSCodeDummy.Replace ("<Username>", "");
        }

        if (SMSCodeDummy.Contains ("<Password>"))
        {
            PasswordInStr = true;
            SMSCodeDummy = SMSCodeDummy.Replace ("<Password>", "");
        }

        if (SMSCodeDummy.Contains ("<UPN>"))
        {
            UPNInStr = true;
            SMSCodeDummy = SMSCodeDummy.Replace ("<UPN>", "");
        }

        if (SMSCodeDummy.Contains ("<Email>"))
        {
            EmailInStr = true;
            SMSCodeDummy = SMSCodeDummy.Replace ("<Email>", "");
        }
        if (SMSCodeDummy.Contains ("<Office>"))
        {
            OfficeInStr = true;
            SMSCodeDummy = SMSCodeDummy.Replace ("<Office>", "");
        }
        if (SMSCodeDummy.Contains ("<Description>"))
        {
            DescriptionInStr = true;
            SMSCodeDummy = SMSCodeDummy.Replace ("<Description>", "");
        }
        if (SMSCodeDummy.Contains ("<Department>"))
        {
            AfdelingInStr = true;
            SMSCodeDummy = SMSCodeDummy.Replace ("<Department>", "");
        }
        if (SMSCodeDummy.Contains ("<Location>"))
        {
            LokationInStr = true;
            SMSCodeDummy = SMSCodeDummy.Replace ("<Location>", "");
        }
        if (SMSCodeDummy.Contains ("<NetBiosName>"))
        {
            NetBiosNameInStr = true;
            SMSCodeDummy = SMSCodeDummy.Replace ("<NetBiosName>", "");
        }
        if (SMSCodeDummy.Contains ("<Domain>"))
        {
            DomainInStr = true;
            SMSCodeDummy = SMSCodeDummy.Replace ("<Domain>", "");
        }

        List<string> DBFields = new List<string> ();

        // Any result column whose name appears as a tag (matched case-sensitively) becomes an
        // extra database field. MobilePhone is excluded because <MobilePhone> is filled from the
        // RealMobilePhone column instead.
        foreach (DataColumn Column in TempDataset.Tables [0].Columns)
        {
            // Exception for existing field MobilePhone
            if (Column.ColumnName.ToLower () != "mobilephone" && SMSCodeDummy.Contains ("<" + Column.ColumnName + ">"))
            {
                DBFields.Add (Column.ColumnName);
                SMSCodeDummy = SMSCodeDummy.Replace ("<" + Column.ColumnName + ">", "");
                DBFieldsInStr = true;
            }
        }

        List<DataRow> DBFieldDataset = new ();

        if (DBFieldsInStr)
        {
            // Second query for the extra fields. Min collapses a user's several rows into one
            // value per field, grouped by StudieNr. The StudieNr values are limited to the
            // distinct ones from the main result, and the activity filter is repeated. The field
            // names come from the main result's own column names.
            SQLCode = $@"
Select StudieNr As UserName
"
+ string.Join("", DBFields.Select (x => ", Min(" + x + ") As " + x + "\r\n").ToArray ()) + $@"
From Students
Left Join ConfigurationTable ON Students.TemplateNumber = ConfigurationTable.Number
Left Join PasswordSettings On PasswordSettings.ID = ConfigurationTable.PasswordSettings_ID
Where
(Students.StudieNr In ({string.Join (", ", TempDataset.Tables [0].AsEnumerable ().Select (x => x ["StudieNr"].ToString ()).Distinct ().ToList ().Select (x => "'" + x.Replace ("'", "''") + "'"))}))
{(!string.IsNullOrWhiteSpace (Aktivitet) ? "And (Students.Aktivitet = '" + Aktivitet.Replace ("'", "''") + "') " : "")}
Group By Students.StudieNr
Order By Students.StudieNr
";

            using (var UserNameCommand = new SqlCommand(SQLCode, LocalSQLDBConnection))
            {
                var UserNameTable = new DataSet();

                new SqlDataAdapter(UserNameCommand).Fill(UserNameTable);

                // The rows are kept as a list, and the loop looks them up by UserName.
                DBFieldDataset = UserNameTable.Tables[0].AsEnumerable().ToList();
            }
        }

        // DomainAccounts is shared with the rest of the class. It is loaded here only when it is
        // still null and a tag needs the directory; <Domain> alone does not, because it is read
        // from the row.
        if (DomainAccounts == null && (EmailInStr | OfficeInStr | DescriptionInStr | UPNInStr | NetBiosNameInStr))
        {
            DomainAccounts = await GetDomainAccounts ();
        }

        // This holds the StudieNr of the last row that was processed, so adjacent duplicate rows
        // can be detected.
        string PreviousUserNameLocal = "";

        foreach (DataRow Row in TempDataset.Tables [0].Rows)
        {
            // Every per-user value is reset so that data from the previous row cannot reach this
            // user's message.
            User = null;
            UserName = "";

            FullName = "";
            ForNavn = "";
            Phone = "";
            ActivityName = "";
            ActivityDescription = "";
            ActivityShortDescription = "";
            ActivityStartDate = "";
            ActivityEndDate = "";
            MobilePhone = "";
            Guardian1MobilePhone = "";
            Guardian2MobilePhone = "";
            StartDato = "";
            SlutDato = "";
            efterNavn = "";
            UniLogin = "";
            SSN = "";
            IDFromAdministrativeSystem = "";
            BirthDay = "";

            UPN = "";

            UserName = Row["StudieNr"].ToString();

            if (PreviousUserNameLocal == UserName)
            {
                // Skip same username more than once in the loop
                continue;
            }

            // Each user starts from the prepared template, not from the previous user's filled
            // text.
            SMSCodeDummy = SMSCode;

            // Each column below uses the same rule: a DBNull or whitespace value leaves the
            // variable as "", so its tag disappears from the text.
            if (Row["PhoneNumber"] != DBNull.Value && !string.IsNullOrWhiteSpace(Row["PhoneNumber"].ToString()))
            {
                Phone = Row["PhoneNumber"].ToString();
            }

            if (Row["RealMobilePhone"] != DBNull.Value && !string.IsNullOrWhiteSpace(Row["RealMobilePhone"].ToString()))
            {
                MobilePhone = Row["RealMobilePhone"].ToString();
            }

            if (Options.SendToGuardian)
            {
                if (Row["RealGuardian1MobilePhoneNumber"] != DBNull.Value && !string.IsNullOrWhiteSpace(Row["RealGuardian1MobilePhoneNumber"].ToString()))
                {
                    Guardian1MobilePhone = Row["RealGuardian1MobilePhoneNumber"].ToString();
                }

                if (Row["RealGuardian2MobilePhoneNumber"] != DBNull.Value && !string.IsNullOrWhiteSpace(Row["RealGuardian2MobilePhoneNumber"].ToString()))
                {
                    Guardian2MobilePhone = Row["RealGuardian2MobilePhoneNumber"].ToString();
                }
            }

            if (Row["StartDato"] != DBNull.Value && !string.IsNullOrWhiteSpace(Row["StartDato"].ToString()))
            {
                StartDato = Row["StartDato"].ToString();
            }

            if (Row["SlutDato"] != DBNull.Value && !string.IsNullOrWhiteSpace(Row["SlutDato"].ToString()))
            {
                SlutDato = Row["SlutDato"].ToString();
            }

            if (Row["EfterNavn"] != DBNull.Value && !string.IsNullOrWhiteSpace(Row["EfterNavn"].ToString()))
            {
                efterNavn = Row["EfterNavn"].ToString();
            }

            if (Row["IDFromAdministrativeSystem"] != DBNull.Value && !string.IsNullOrWhiteSpace(Row["IDFromAdministrativeSystem"].ToString()))
            {
                IDFromAdministrativeSystem = Row["IDFromAdministrativeSystem"].ToString();
            }

            if (Row["Fullname"] != DBNull.Value && !string.IsNullOrWhiteSpace(Row["Fullname"].ToString()))
            {
                FullName = Row["Fullname"].ToString();
            }

            if (Row["ForNavne"] != DBNull.Value && !string.IsNullOrWhiteSpace(Row["ForNavne"].ToString()))
            {
                ForNavn = Row["ForNavne"].ToString();
            }

            if (Row["BirthDay"] != DBNull.Value && !string.IsNullOrWhiteSpace(Row["BirthDay"].ToString()))
            {
                BirthDay = Row["BirthDay"].ToString();
            }

            if (Row["CPR"] != DBNull.Value && !string.IsNullOrWhiteSpace(Row["CPR"].ToString()))
            {
                SSN = Row["CPR"].ToString();
            }

            if (Row["UniLogin"] != DBNull.Value && !string.IsNullOrWhiteSpace(Row["UniLogin"].ToString()))
            {
                UniLogin = Row["UniLogin"].ToString();
            }

            // Replace is ordinal and case-sensitive, so a tag must match exactly, spaces included;
            // for example, <last name> stays in the text unchanged.
            SMSCodeDummy = SMSCodeDummy.Replace("<Username>", UserName);
            SMSCodeDummy = SMSCodeDummy.Replace("<Phone>", Phone);
            SMSCodeDummy = SMSCodeDummy.Replace("<MobilePhone>", MobilePhone);
            SMSCodeDummy = SMSCodeDummy.Replace("<StartDate>", StartDato);
            SMSCodeDummy = SMSCodeDummy.Replace("<EndDate>", SlutDato);
            SMSCodeDummy = SMSCodeDummy.Replace("<Last name>", efterNavn);
            SMSCodeDummy = SMSCodeDummy.Replace("<IDFromAdministrativeSystem>", IDFromAdministrativeSystem);

            // <Date> uses the current culture's short date format, while <Time> uses the value
            // captured once at the start of the call.
            SMSCodeDummy = SMSCodeDummy.Replace ("<Date>", DateTime.Now.Date.ToShortDateString ());
            SMSCodeDummy = SMSCodeDummy.Replace ("<Time>", trimmedTimeNow.ToString ());
            SMSCodeDummy = SMSCodeDummy.Replace("<Name>", FullName);
            SMSCodeDummy = SMSCodeDummy.Replace("<First name>", ForNavn);
            SMSCodeDummy = SMSCodeDummy.Replace("<BirthDay>", BirthDay);
            SMSCodeDummy = SMSCodeDummy.Replace("<SSN>", SSN);
            SMSCodeDummy = SMSCodeDummy.Replace("<UniLogin>", UniLogin);

            // This if statement is a quickfix to ensure that selecting activity "Ingen aktivitet" would not display any text of the activities possabilities otherwise.
            if (!string.IsNullOrWhiteSpace(Aktivitet))
            {
                // Activity columns are read only when an activity was given; otherwise the else
                // branch removes the tags.
                if (Row["Aktivitet"] != DBNull.Value && !string.IsNullOrWhiteSpace(Row["Aktivitet"].ToString()))
                {
                    ActivityName = Row["Aktivitet"].ToString();
                }

                if (Row["ActivityDescription"] != DBNull.Value && !string.IsNullOrWhiteSpace(Row["ActivityDescription"].ToString()))
                {
                    ActivityDescription = Row["ActivityDescription"].ToString();
                }

                if (Row["Kort_Betegnelse"] != DBNull.Value && !string.IsNullOrWhiteSpace(Row["Kort_Betegnelse"].ToString()))
                {
                    ActivityShortDescription = Row["Kort_Betegnelse"].ToString();
                }

                if (Row["Aktiviteter_StartDato"] != DBNull.Value && !string.IsNullOrWhiteSpace(Row["Aktiviteter_StartDato"].ToString()))
                {
                    ActivityStartDate = Row["Aktiviteter_StartDato"].ToString();
                }

                if (Row["Aktiviteter_SlutDato"] != DBNull.Value && !string.IsNullOrWhiteSpace(Row["Aktiviteter_SlutDato"].ToString()))
                {
                    ActivityEndDate = Row["Aktiviteter_SlutDato"].ToString();
                }

                SMSCodeDummy = SMSCodeDummy.Replace("<Activity>", ActivityName);
                SMSCodeDummy = SMSCodeDummy.Replace("<Activity description>", ActivityDescription);
                SMSCodeDummy = SMSCodeDummy.Replace("<Activity short description>", ActivityShortDescription);
                SMSCodeDummy = SMSCodeDummy.Replace("<Activity StartDate>", ActivityStartDate);
                SMSCodeDummy = SMSCodeDummy.Replace("<Activity EndDate>", ActivityEndDate);
            }
            else
            {
                SMSCodeDummy = SMSCodeDummy.Replace("<Activity>", "");
                SMSCodeDummy = SMSCodeDummy.Replace("<Activity description>", "");
                SMSCodeDummy = SMSCodeDummy.Replace("<Activity short description>", "");
                SMSCodeDummy = SMSCodeDummy.Replace("<Activity StartDate>", "");
                SMSCodeDummy = SMSCodeDummy.Replace("<Activity EndDate>", "");
            }
            
            // A blank or unknown sender leaves these values as empty strings, so the sender tags
            // vanish.
            SMSCodeDummy = SMSCodeDummy.Replace("<Sender Username>", SenderUsername);
            SMSCodeDummy = SMSCodeDummy.Replace("<Sender First name>", SenderFirstName);
            SMSCodeDummy = SMSCodeDummy.Replace("<Sender Last name>", SenderLastName);
            SMSCodeDummy = SMSCodeDummy.Replace("<Sender Name>", SenderFullName);
            SMSCodeDummy = SMSCodeDummy.Replace("<Sender MobilePhone>", SenderMobilePhone);


            if (PasswordInStr)
            {
                // GeneratePassword is called once for each recipient whose template contains
                // <Password>. The Value of the first entry it returns is inserted into the text.
                SMSCodeDummy = SMSCodeDummy.Replace("<Password>", (await GeneratePassword(new List<string>() { UserName }, false, null)).First().Value);
            }

            if (AfdelingInStr)
            {
                string Afdeling = "";
                // Department and location come straight from the row, not from the directory.
                if (Row["AfdelingsNavn"] != DBNull.Value && !string.IsNullOrWhiteSpace(Row["AfdelingsNavn"].ToString()))
                {
                    Afdeling = Row["AfdelingsNavn"].ToString();
                }


                SMSCodeDummy = SMSCodeDummy.Replace("<Department>", Afdeling);
            }

            if (LokationInStr)
            {
                string Lokation = "";
                if (Row["Lokation"] != DBNull.Value && !string.IsNullOrWhiteSpace(Row["Lokation"].ToString()))
                {
                    Lokation = Row["Lokation"].ToString();
                }

                SMSCodeDummy = SMSCodeDummy.Replace("<Location>", Lokation);
            }

            if (EmailInStr | OfficeInStr | DescriptionInStr | UPNInStr | NetBiosNameInStr)
            {
                // A new DirectoryEntry is opened only when FQDNAddUser differs from the previous
                // domain, so runs of users from one domain share a single connection. A blank
                // FQDNAddUser leaves Entry as it was. First throws InvalidOperationException if
                // DomainAccounts has no entry for this domain (compared case-insensitively).
                if (Row["FQDNAddUser"] != DBNull.Value && !string.IsNullOrWhiteSpace(Row["FQDNAddUser"].ToString()) && UserOldDomain != Row["FQDNAddUser"].ToString())
                {
                    // In case the same domain is used more than once.
                    DomainAccount Domain = DomainAccounts.First (x => x.Domain.Equals(Row["FQDNAddUser"].ToString(), StringComparison.OrdinalIgnoreCase));
                    
                    // The previous domain's entry is disposed before it is replaced, so only one
                    // entry is held at a time.
                    Entry?.Dispose();
                    Entry = new DirectoryEntry("LDAP://" + Domain.Domain, Domain.Domain + "\\" + Domain.Username, Domain.Password );
                    
                    UserOldDomain = Row ["FQDNAddUser"].ToString ();
                }
            }

            if (DomainInStr)
            {
                // <Domain> is taken from the row itself, so it works even when the directory is
                // never contacted.
                SMSCodeDummy = SMSCodeDummy.Replace("<Domain>", Row["FQDNAddUser"].ToString());
            }

            if (EmailInStr || OfficeInStr || DescriptionInStr || UPNInStr)
            {
                // Get AD user.
                if (Entry != null)
                {
                    // Without an Entry, User stays null, and the email, office and description
                    // tags then become empty strings.
                    User = AD_WEB.GetUserInfoNew(UserName, Entry);
                }
            }

            if (EmailInStr)
            {
                if (User == null)
                {
                    SMSCodeDummy = SMSCodeDummy.Replace("<Email>", "");
                }
                else
                {
                    string Email = "";
                    // Directory properties can hold several values; only the first is used, and a
                    // missing property gives "".
                    if (User.Properties ["mail"].Count > 0)
                    {
                        Email = User.Properties ["mail"][0].ToString();
                    }

                    SMSCodeDummy = SMSCodeDummy.Replace("<Email>", Email);
                }
            }

            if (OfficeInStr)
            {
                if (User == null)
                {
                    SMSCodeDummy = SMSCodeDummy.Replace("<Office>", "");
                }
                else
                {
                    string Office = "";
                    if (User.Properties ["physicalDeliveryOfficeName"].Count > 0)
                    {
                        Office = User.Properties ["physicalDeliveryOfficeName"][0].ToString();
                    }

                    SMSCodeDummy = SMSCodeDummy.Replace("<Office>", Office);
                }
            }

            if (DescriptionInStr)
            {
                if (User == null)
                {
                    SMSCodeDummy = SMSCodeDummy.Replace("<Description>", "");
                }
                else
                {
                    string Description = "";
                    if (User.Properties ["Description"].Count > 0)
                    {
                        Description = User.Properties ["Description"][0].ToString();
                    }

                    SMSCodeDummy = SMSCodeDummy.Replace("<Description>", Description);
                }
            }

            // The UPN is read from the directory first. If no UPN is found here, the tag is left
            // in the text for the database fallback below.
            if (UPNInStr && User != null && User.Properties ["userPrincipalName"].Count > 0)
            {
                UPN = (User.Properties ["userPrincipalName"][0]).ToString();
                SMSCodeDummy = SMSCodeDummy.Replace("<UPN>", UPN);
            }

            if (NetBiosNameInStr && Entry != null)
            {
                // The name is asked for again on each row while an Entry exists, using that
                // entry's path.
                NetBiosName = AD_WEB.GetNetBiosName (Entry.Path, Entry);
            }

            if (NetBiosNameInStr)
            {
                SMSCodeDummy = SMSCodeDummy.Replace("<NetBiosName>", NetBiosName);
            }

            if (UPNInStr && string.IsNullOrWhiteSpace (UPN))
            {
                // Database fallback. When the directory gave no UPN, the stored userPrincipalName
                // attribute is used, and a null result gives "".
                AD_Attribute? aDAttribute = await GetADAttributeFromDB (UserName, "userPrincipalName", "User");
                UPN = aDAttribute == null ? "" : aDAttribute.Value;
                SMSCodeDummy = SMSCodeDummy.Replace("<UPN>", UPN);
            }

            if (DBFieldsInStr)
            {
                // The lookup matches UserName case-insensitively. A user with no row, or a field
                // holding DBNull, gets an empty string for that field.
                var DBFieldDatasetRow = DBFieldDataset.Find (x => x["UserName"].ToString ().Equals (UserName, StringComparison.OrdinalIgnoreCase));

                foreach (var DBField in DBFields)
                {
                    if (DBFieldDatasetRow != null) 
                    { 
                        string Input = DBFieldDatasetRow [DBField] != DBNull.Value ? DBFieldDatasetRow [DBField].ToString () : "";

                        if (Input != null)
                        {
                            SMSCodeDummy = SMSCodeDummy.Replace ("<" + DBField + ">", Input);

                            continue;
                        }
                    }

                    SMSCodeDummy = SMSCodeDummy.Replace ("<" + DBField + ">", ReplaceWithEmptyString);
                }
            }

            // We have a SMS text which is not empty.
            if (!string.IsNullOrWhiteSpace(SMSCodeDummy))
            {
                // Guardian mode creates up to two records per user, one for each guardian who has
                // either a mobile number or a mail. Each record carries the student's Username and
                // the same text.
                if (Options.SendToGuardian)
                {
                    if 
                    ( 
                        Row["RealGuardian1MobilePhoneNumber"] != DBNull.Value && !string.IsNullOrWhiteSpace (Row["RealGuardian1MobilePhoneNumber"].ToString ()) ||
                        Row["RealGuardian1Mail"] != DBNull.Value && !string.IsNullOrWhiteSpace (Row["RealGuardian1Mail"].ToString ())
                    )
                    {
                        SMS SMS = new();

                        // Spaces and "+" are removed before the check, so "+45 12 34 56 78" is
                        // tested as "4512345678". PhoneNumber is set only when IsNumeric accepts
                        // the result; otherwise the record can still go out by EMail.
                        if (IsNumeric (Guardian1MobilePhone.Replace ("+", "").Replace (" ", "")))
                        {
                            SMS.PhoneNumber = Guardian1MobilePhone;
                        }

                        SMS.EMail = Row["RealGuardian1Mail"] == DBNull.Value ? "" : Row["RealGuardian1Mail"].ToString ();
                        SMS.Domain = Row["FQDNAddUser"].ToString ();
                        SMS.Username = UserName;
                        // The text is cut to MaxLength characters: with MaxLength 160, a
                        // 200-character text keeps its first 160 and a 90-character text stays
                        // whole. MaxLength must not be negative, because Substring would then
                        // throw.
                        SMS.Message = SMSCodeDummy.Substring (0, Options.MaxLength > SMSCodeDummy.Length ? SMSCodeDummy.Length : Options.MaxLength);
                        // The cast requires NeverReceiveSMS to be non-null in every row; a DBNull
                        // here throws InvalidCastException.
                        SMS.NeverReceiveSMS = (bool)Row["NeverReceiveSMS"];

                        SMSArr.Add (SMS);
                    }

                    if (Row["RealGuardian2MobilePhoneNumber"] != DBNull.Value && !string.IsNullOrWhiteSpace (Row["RealGuardian2MobilePhoneNumber"].ToString ())
                        || Row["RealGuardian2Mail"] != DBNull.Value && !string.IsNullOrWhiteSpace (Row["RealGuardian2Mail"].ToString ())
                    )
                    {
                        SMS SMS = new();

                        if (IsNumeric(Guardian2MobilePhone.Replace("+", "").Replace(" ", "")))
                        {
                            SMS.PhoneNumber = Guardian2MobilePhone;
                        }
                        
                        
                        SMS.EMail = Row ["RealGuardian2Mail"] == DBNull.Value ? "" : Row ["RealGuardian2Mail"].ToString ();
                        SMS.Domain = Row ["FQDNAddUser"].ToString ();
                        SMS.Username = UserName;
                        SMS.Message = SMSCodeDummy.Substring(0, Options.MaxLength > SMSCodeDummy.Length ? SMSCodeDummy.Length : Options.MaxLength);
                        SMS.NeverReceiveSMS = (bool)Row["NeverReceiveSMS"];
                        SMSArr.Add(SMS);
                    }
                }
                else
                {
                    // Normal mode sends one record to the user's own mobile and to the email
                    // chosen by the Emails join. A DBNull RealEmail gives "" through ToString.
                    SMS SMS = new();

                    if (IsNumeric(MobilePhone.Replace("+", "").Replace(" ", "")))
                    {
                        SMS.PhoneNumber = MobilePhone;
                    }
                    
                    SMS.EMail = Row["RealEmail"].ToString ();
                    SMS.Domain = Row["FQDNAddUser"].ToString ();
                    SMS.Username = UserName;
                    SMS.Message = SMSCodeDummy.Substring(0, Options.MaxLength > SMSCodeDummy.Length ? SMSCodeDummy.Length : Options.MaxLength);
                    SMS.NeverReceiveSMS = (bool)Row["NeverReceiveSMS"];
                    SMSArr.Add(SMS);
                }
            }

            // This is updated only for rows that were processed; skipped duplicates return through
            // continue before reaching it.
            PreviousUserNameLocal = UserName;

            User = null;
        }

        // The last domain's entry is disposed here, because inside the loop an entry is disposed
        // only when it is replaced.
        Entry?.Dispose();

        return SMSArr;
    }
}
