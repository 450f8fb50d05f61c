/*
 * Loads one student's contact details, names, address, dates and preferences from the Students
 * table into public fields, and writes contact changes and SMS and picture-privacy choices back.
 * The constructor runs one query keyed on StudieNr and merges every returned row into the fields,
 * keeping the first non-empty value for most of them. SaveInfo builds a single SQL batch from
 * whichever contact fields of a given object are non-null: an optional upsert into
 * ExportUserInfoToAdminSystems, an update of Students, and an upsert into
 * ActivitiesSMSPhoneNumbers. Both take an already open connection; the class never opens or closes
 * it.
 */
using System;
using System.Data;
using System.Text;
using System.Threading.Tasks;
using System.Xml.Serialization;
using Microsoft.Data.SqlClient;
using UMS.Common;
using UMS.Data.Models.Helpers;

#nullable enable

namespace UserManagement;

/// <summary>
/// Public fields and the parameterless constructor let XmlSerializer round-trip the object under
/// the root element UserInfo.
/// </summary>
[XmlRoot("UserInfo", IsNullable = true)]
public class UserInfo
{

    /// <summary>
    /// Contact fields start as null, and SaveInfo treats null as leave unchanged; the constructor
    /// only sets them from a non-empty column, so an empty stored value stays null.
    /// </summary>
    public string? WorkPhoneNumber;
    public string? MobilePhone;
    public string? PrivateMobilePhone;
    public string? PhoneNumber;
    public string? PrivateMail;
    public string? WorkMobilePhone;
    public string? WorkMail;
    public string? OtherInfo;
    /// <summary>
    /// Holds the StudieNr the object was loaded for; SaveInfo uses it as the key in all three
    /// tables.
    /// </summary>
    public string Username = "";
    public string UNILogin = "";
    public string? Domain = "";
    public string? FirstName = "";
    public string? LastName = "";
    public string? Adress = "";
    public string? Place = "";
    public string? ZipCode = "";
    public string? City = "";

    /// <summary>
    /// Text copies of the dates in dd-MM-yyyy form, filled by the constructor from the same columns
    /// as the DateTime fields.
    /// </summary>
    [Obsolete("Use StartDateRealDate")]
    public string? StartDate = "";
    [Obsolete("Use EndDateRealDate")]
    public string? EndDate = "";
    [Obsolete("Use BirthDate")]
    public string? BirthDay = "";

    public DateTime? StartDateRealDate;
    public DateTime? EndDateRealDate;
    public DateTime? BirthDate;

    [Obsolete("Use SchoolCommunityHomeStartDateRealDate")]
    public string? SchoolCommunityHomeStartDate = "";
    [Obsolete("Use SchoolCommunityHomeEndDateRealDate")]
    public string? SchoolCommunityHomeEndDate = "";

    /// <summary>
    /// Set only when today falls inside a stored school community home period; otherwise the left
    /// join yields nulls and these stay null.
    /// </summary>
    public DateTime? SchoolCommunityHomeStartDateRealDate;
    public DateTime? SchoolCommunityHomeEndDateRealDate;

    public string SchoolCommunityHomeRoomNumber = "";
    public UserTypes UserType;
    public bool NeverReceiveSMS;
    /// <summary>
    /// Zero counts as not set: the constructor overwrites it with the first non-zero value read.
    /// </summary>
    public int PicturePrivacySetting;
    public LanguageTypes LanguageID;

    // Default Constructor
    public UserInfo()
    {
    }

    // Special SchoolConstructor
    public UserInfo(SqlConnection? localSQLDBConnection, string UserName)
    {
        // The offset string from the helper is spliced into the SQL so @GetDate is UTC shifted by
        // that offset; the user name itself goes in as a parameter.
        string OffsetTimezone = DateTimeHelper.GetTimeZoneOffsetAsString();
        // Returns one row per distinct combination of columns for the user; StartDate and EndDate
        // are the earliest start and latest end over all the user's rows, parsing the text columns
        // with style 105 (dd-mm-yyyy). The Schoolhome subquery picks at most one row whose
        // community home period covers the current date.
        SqlCommand SQLCommand = new SqlCommand($@"
Declare @GetDate As DateTime = SWITCHOFFSET(Convert(DatetimeOffset, GetUTCDate()), '{OffsetTimezone}')

Select Distinct Students.StudieNr
, IsNull(WorkPhoneNumber, '') As WorkPhoneNumber, IsNull(MobilePhone, '') As MobilePhone
, IsNull(PrivateMobilePhone, '') As PrivateMobilePhone, IsNull(PhoneNumber, '') As PhoneNumber
, IsNull(PrivateMail, '') As PrivateMail, IsNull(WorkMobilePhone, '') As WorkMobilePhone
, IsNull(WorkMail, '') As WorkMail, IsNull(OtherInfo, '') As OtherInfo
, IsNull(FORNAVNE, '') As FirstName, IsNull(EFTERNAVN, '') As LastName
, IsNull(Adresse, '') As Adresse, IsNull(Sted, '') As Sted
, IsNull(PostNummer, '') As PostNummer, IsNull(City, '') As City
, IsNull(PicturePrivacySetting, 0) As PicturePrivacySetting
, IsNull(UNILogin, '') As UNILogin
, IsNull(NeverReceiveSMS, 'False') As NeverReceiveSMS
, isNull(SchoolCommunityHomeRoomNumber, '') as SchoolCommunityHomeRoomNumber
, Schoolhome.SchoolCommunityHomeStartDate, Schoolhome.SchoolCommunityHomeEndDate
, IsNull(BirthDay, '') as BirthDay
, BirthDate
, (select min(Convert(date, StartDato, 105)) from students where StudieNr = @username) as StartDate
, (select max(Convert(date, SlutDato, 105)) from students where StudieNr = @username) as EndDate

From Students

Left Join (
    Select Top 1 Studienr, SchoolCommunityHomeStartDate, SchoolCommunityHomeEndDate 
    From Students
    Where
    Convert(Date, @GetDate) Between SchoolCommunityHomeStartDate And SchoolCommunityHomeEndDate
    And StudieNr = @username
) As Schoolhome On Schoolhome.StudieNr = Students.StudieNr

Where
Students.StudieNr = @username
", localSQLDBConnection);
        // A null name is sent as empty text; the parameter is declared as NVarChar of size 200.
        SQLCommand.Parameters.Add("@username", SqlDbType.NVarChar, 200).Value = UserName ?? "";
        // The connection must already be open, since ExecuteReader is called without opening it.
        SqlDataReader SQLReader = SQLCommand.ExecuteReader();

        // With several rows, each field keeps the first non-empty value seen, because each
        // assignment is guarded by the field still being unset; with no rows every field keeps its
        // default.
        while (SQLReader.Read())
        {
            // Phone and mail fields test for null, name and address fields for whitespace,
            // matching their null and empty-string initial values.
            if (SQLReader["WorkPhoneNumber"].ToString() != "" && WorkPhoneNumber == null) { WorkPhoneNumber = SQLReader["WorkPhoneNumber"].ToString(); }
            if (SQLReader["MobilePhone"].ToString() != "" && MobilePhone == null) { MobilePhone = SQLReader["MobilePhone"].ToString(); }
            if (SQLReader["PrivateMobilePhone"].ToString() != "" && PrivateMobilePhone == null) { PrivateMobilePhone = SQLReader["PrivateMobilePhone"].ToString(); }
            if (SQLReader["PhoneNumber"].ToString() != "" && PhoneNumber == null) { PhoneNumber = SQLReader["PhoneNumber"].ToString(); }
            if (SQLReader["PrivateMail"].ToString() != "" && PrivateMail == null) { PrivateMail = SQLReader["PrivateMail"].ToString(); }
            if (SQLReader["WorkMobilePhone"].ToString() != "" && WorkMobilePhone == null) { WorkMobilePhone = SQLReader["WorkMobilePhone"].ToString(); }
            if (SQLReader["WorkMail"].ToString() != "" && WorkMail == null) { WorkMail = SQLReader["WorkMail"].ToString(); }
            if (SQLReader["OtherInfo"].ToString() != "" && OtherInfo == null) { OtherInfo = SQLReader["OtherInfo"].ToString(); }
            if (SQLReader["FirstName"].ToString() != "" && string.IsNullOrWhiteSpace(FirstName)) { FirstName = SQLReader["FirstName"].ToString(); }
            if (SQLReader["LastName"].ToString() != "" && string.IsNullOrWhiteSpace(LastName)) { LastName = SQLReader["LastName"].ToString(); }
            if (SQLReader["Adresse"].ToString() != "" && string.IsNullOrWhiteSpace(Adress)) { Adress = SQLReader["Adresse"].ToString(); }
            if (SQLReader["Sted"].ToString() != "" && string.IsNullOrWhiteSpace(Place)) { Place = SQLReader["Sted"].ToString(); }
            if (SQLReader["PostNummer"].ToString() != "" && string.IsNullOrWhiteSpace(ZipCode)) { ZipCode = SQLReader["PostNummer"].ToString(); }
            if (SQLReader["City"].ToString() != "" && string.IsNullOrWhiteSpace(City)) { City = SQLReader["City"].ToString(); }

            // The DBNull checks come first because the casts to DateTime would throw on a null
            // column.
            if (SQLReader["StartDate"] != DBNull.Value && !StartDateRealDate.HasValue) { StartDateRealDate = (DateTime)SQLReader["StartDate"]; }
            if (SQLReader["EndDate"] != DBNull.Value && !EndDateRealDate.HasValue) { EndDateRealDate = (DateTime)SQLReader["EndDate"]; }
            if (SQLReader["SchoolCommunityHomeStartDate"] != DBNull.Value && !SchoolCommunityHomeStartDateRealDate.HasValue) { SchoolCommunityHomeStartDateRealDate = (DateTime)SQLReader["SchoolCommunityHomeStartDate"]; }
            if (SQLReader["SchoolCommunityHomeEndDate"] != DBNull.Value && !SchoolCommunityHomeEndDateRealDate.HasValue) { SchoolCommunityHomeEndDateRealDate = (DateTime)SQLReader["SchoolCommunityHomeEndDate"]; }
            if (SQLReader["BirthDate"] != DBNull.Value && !BirthDate.HasValue) { BirthDate = (DateTime)SQLReader["BirthDate"]; }

            // The text form uses two-digit day and month and a four-digit year, separated by
            // dashes.
            if (SQLReader["StartDate"] != DBNull.Value && string.IsNullOrWhiteSpace(StartDate)) { StartDate = ((DateTime)SQLReader["StartDate"]).ToString("dd-MM-yyyy"); }
            if (SQLReader["EndDate"] != DBNull.Value && string.IsNullOrWhiteSpace(EndDate)) { EndDate = ((DateTime)SQLReader["EndDate"]).ToString("dd-MM-yyyy"); }
            if (SQLReader["SchoolCommunityHomeStartDate"] != DBNull.Value && string.IsNullOrWhiteSpace(SchoolCommunityHomeStartDate)) { SchoolCommunityHomeStartDate = ((DateTime)SQLReader["SchoolCommunityHomeStartDate"]).ToString("dd-MM-yyyy"); }
            if (SQLReader["SchoolCommunityHomeEndDate"] != DBNull.Value && string.IsNullOrWhiteSpace(SchoolCommunityHomeEndDate)) { SchoolCommunityHomeEndDate = ((DateTime)SQLReader["SchoolCommunityHomeEndDate"]).ToString("dd-MM-yyyy"); }
            // BirthDay is copied as stored text, not reformatted.
            if (SQLReader["BirthDay"].ToString() != "" && string.IsNullOrWhiteSpace(BirthDay)) { BirthDay = SQLReader["BirthDay"].ToString(); }

            if (SQLReader["SchoolCommunityHomeRoomNumber"].ToString() != "" && string.IsNullOrWhiteSpace(SchoolCommunityHomeRoomNumber)) { SchoolCommunityHomeRoomNumber = SQLReader["SchoolCommunityHomeRoomNumber"].ToString() ?? ""; }


            // NeverReceiveSMS ends true if any row has it true; the query turns a null column into
            // false.
            if ((bool)SQLReader["NeverReceiveSMS"] && !NeverReceiveSMS) { NeverReceiveSMS = (bool)SQLReader["NeverReceiveSMS"]; }
            // The first non-zero setting wins; the query turns null into 0.
            if ((int)SQLReader["PicturePrivacySetting"] != 0 && PicturePrivacySetting == 0) { PicturePrivacySetting = (int)SQLReader["PicturePrivacySetting"]; }
            // Unlike the other fields, UNILogin has no unset check, so the last non-empty value
            // read wins.
            if (SQLReader["UNILogin"].ToString() != "") { UNILogin = SQLReader["UNILogin"].ToString() ?? ""; }
        }
        SQLReader.Close();
        // Username is set from the argument even when no row was found.
        Username = UserName;

    }

    /// <summary>
    /// Reads every value from UserInfoObject, not from the instance it is called on. Null contact
    /// fields are left out of the SQL, so their columns keep their values; non-null ones, including
    /// empty strings, are written trimmed. NeverReceiveSMS and PicturePrivacySetting are always
    /// written.
    /// </summary>
    public async Task SaveInfo(UserInfo UserInfoObject, SqlConnection? localSQLDBConnection, bool ExportToAdminSystem)
    {
        StringBuilder StringBuilder = new StringBuilder();
        bool DatabaseUpdateInfo = true;
        // MobilePhone is not among the checked fields and is never saved; if all seven are null,
        // only the preference columns are updated and the export step is skipped.
        if (UserInfoObject.WorkPhoneNumber == null && UserInfoObject.PrivateMobilePhone == null && UserInfoObject.PhoneNumber == null && UserInfoObject.PrivateMail == null && UserInfoObject.WorkMobilePhone == null && UserInfoObject.WorkMail == null && UserInfoObject.OtherInfo == null)
        {
            DatabaseUpdateInfo = false; // if there is no data
        }

        if (ExportToAdminSystem)
        {
            if (DatabaseUpdateInfo)
            {
                string TimezoneOffset = DateTimeHelper.GetTimeZoneOffsetAsString();
                // Export upsert: update the user's row, and insert one if none matched.
                StringBuilder.AppendLine($@"
Declare @GetDate As DateTime = SWITCHOFFSET(Convert(DatetimeOffset, GetUTCDate()), '{TimezoneOffset}')

Update ExportUserInfoToAdminSystems SET
DateTimeStamp = @GetDate,
");

                if (UserInfoObject.WorkPhoneNumber != null) { StringBuilder.AppendLine("WorkPhoneNumber = @WorkPhoneNumber,"); }
                if (UserInfoObject.PrivateMobilePhone != null) { StringBuilder.AppendLine("PrivateMobilePhone = @PrivateMobilePhone,"); }
                if (UserInfoObject.PhoneNumber != null) { StringBuilder.AppendLine("PhoneNumber = @PhoneNumber,"); }
                if (UserInfoObject.PrivateMail != null) { StringBuilder.AppendLine("PrivateMail = @PrivateMail,"); }
                if (UserInfoObject.WorkMobilePhone != null) { StringBuilder.AppendLine("WorkMobilePhone = @WorkMobilePhone,"); }
                if (UserInfoObject.WorkMail != null) { StringBuilder.AppendLine("WorkMail = @WorkMail,"); }
                if (UserInfoObject.OtherInfo != null) { StringBuilder.AppendLine("OtherInfo = @OtherInfo,"); }

                // Removes the trailing comma of the last assignment; after AppendLine the comma
                // sits just before the line end.
                // DatabaseUpdateInfo guarantees at least one field line was appended, so the
                // removed character is a field's comma.
                StringBuilder.Remove(StringBuilder.Length - 1 - Environment.NewLine.Length, 1);
                StringBuilder.AppendLine(@"
Where UserName = @UserName

IF @@ROWCOUNT=0 
INSERT INTO ExportUserInfoToAdminSystems
(DateTimeStamp,UserName,");

                if (UserInfoObject.WorkPhoneNumber != null) { StringBuilder.AppendLine("WorkPhoneNumber,"); }
                if (UserInfoObject.PrivateMobilePhone != null) { StringBuilder.AppendLine("PrivateMobilePhone,"); }
                if (UserInfoObject.PhoneNumber != null) { StringBuilder.AppendLine("PhoneNumber,"); }
                if (UserInfoObject.PrivateMail != null) { StringBuilder.AppendLine("PrivateMail,"); }
                if (UserInfoObject.WorkMobilePhone != null) { StringBuilder.AppendLine("WorkMobilePhone,"); }
                if (UserInfoObject.WorkMail != null) { StringBuilder.AppendLine("WorkMail,"); }
                if (UserInfoObject.OtherInfo != null) { StringBuilder.AppendLine("OtherInfo,"); }

                // Same trim for the column list; it starts with DateTimeStamp and UserName, and
                // the VALUES list below follows the same order and the same null checks, so
                // columns and values line up.
                StringBuilder.Remove(StringBuilder.Length - 1 - Environment.NewLine.Length, 1);
                StringBuilder.AppendLine(")");
                StringBuilder.AppendLine(@"VALUES");
                StringBuilder.AppendLine("(@GetDate,");
                StringBuilder.AppendLine("@UserName,");

                if (UserInfoObject.WorkPhoneNumber != null) { StringBuilder.AppendLine("@WorkPhoneNumber,"); }
                if (UserInfoObject.PrivateMobilePhone != null) { StringBuilder.AppendLine("@PrivateMobilePhone,"); }
                if (UserInfoObject.PhoneNumber != null) { StringBuilder.AppendLine("@PhoneNumber,"); }
                if (UserInfoObject.PrivateMail != null) { StringBuilder.AppendLine("@PrivateMail,"); }
                if (UserInfoObject.WorkMobilePhone != null) { StringBuilder.AppendLine("@WorkMobilePhone,"); }
                if (UserInfoObject.WorkMail != null) { StringBuilder.AppendLine("@WorkMail,"); }
                if (UserInfoObject.OtherInfo != null) { StringBuilder.AppendLine("@OtherInfo,"); }

                StringBuilder.Remove(StringBuilder.Length - 1 - Environment.NewLine.Length, 1);
                StringBuilder.AppendLine(")");
            }
        }

        // The Students update is always emitted; when no contact fields apply, the SET holds only
        // the two preference columns appended below.
        StringBuilder.AppendLine("UPDATE Students SET ");
        if (DatabaseUpdateInfo)
        {
            if (UserInfoObject.WorkPhoneNumber != null) { StringBuilder.AppendLine("WorkPhoneNumber = @WorkPhoneNumber,"); }
            // PrivateMobilePhone is written to both MobilePhone and PrivateMobilePhone in
            // Students.
            if (UserInfoObject.PrivateMobilePhone != null) { StringBuilder.AppendLine("MobilePhone = @PrivateMobilePhone,"); StringBuilder.AppendLine("PrivateMobilePhone = @PrivateMobilePhone,"); }
            if (UserInfoObject.PhoneNumber != null) { StringBuilder.AppendLine("PhoneNumber = @PhoneNumber,"); }
            if (UserInfoObject.PrivateMail != null) { StringBuilder.AppendLine("PrivateMail = @PrivateMail,"); }
            if (UserInfoObject.WorkMobilePhone != null) { StringBuilder.AppendLine("WorkMobilePhone = @WorkMobilePhone,"); }
            if (UserInfoObject.WorkMail != null) { StringBuilder.AppendLine("WorkMail = @WorkMail,"); }
            if (UserInfoObject.OtherInfo != null) { StringBuilder.AppendLine("OtherInfo = @OtherInfo,"); }

        }
        // Each field line ends with a comma, so these final assignments close the SET list without
        // any trimming.
        StringBuilder.AppendLine(" NeverReceiveSMS = @NeverReceiveSMS, PicturePrivacySetting = @PicturePrivacySetting WHERE StudieNr = @UserName");
        // SMS table upsert: phone and email are only updated when given; Language is set only when
        // a row is inserted.
        StringBuilder.AppendLine("UPDATE ActivitiesSMSPhoneNumbers SET ");

        if (DatabaseUpdateInfo)
        {
            if (UserInfoObject.PrivateMobilePhone != null) { StringBuilder.AppendLine("PhoneNumber = @PrivateMobilePhone,"); }
            if (UserInfoObject.PrivateMail != null) { StringBuilder.AppendLine("Email = @PrivateMail,"); }
        }
        StringBuilder.AppendLine(@"
NeverReceiveSMS = @NeverReceiveSMS, PicturePrivacySetting = @PicturePrivacySetting
WHERE
UserName = @UserName

IF @@ROWCOUNT = 0 
    INSERT INTO ActivitiesSMSPhoneNumbers (UserName, PhoneNumber, Email, Language, NeverReceiveSMS, PicturePrivacySetting) 
    VALUES (
    @UserName
    , @SMSPhoneNumber
    , @SMSEmail
    , @LanguageID
    , @NeverReceiveSMS
    , @PicturePrivacySetting
    );
");
        // All statements run as one batch in a single command, in the order export, Students,
        // ActivitiesSMSPhoneNumbers.
        SqlCommand SQLCommand = new SqlCommand(StringBuilder.ToString(), localSQLDBConnection);
        SQLCommand.Parameters.AddWithValue("@UserName", UserInfoObject.Username ?? "");
        // Every parameter is added whether or not the batch references it; null fields become
        // DBNull.
        SQLCommand.Parameters.AddWithValue("@WorkPhoneNumber", (object?)UserInfoObject.WorkPhoneNumber?.Trim() ?? DBNull.Value);
        SQLCommand.Parameters.AddWithValue("@PrivateMobilePhone", (object?)UserInfoObject.PrivateMobilePhone?.Trim() ?? DBNull.Value);
        SQLCommand.Parameters.AddWithValue("@PhoneNumber", (object?)UserInfoObject.PhoneNumber?.Trim() ?? DBNull.Value);
        SQLCommand.Parameters.AddWithValue("@PrivateMail", (object?)UserInfoObject.PrivateMail?.Trim() ?? DBNull.Value);
        SQLCommand.Parameters.AddWithValue("@WorkMobilePhone", (object?)UserInfoObject.WorkMobilePhone?.Trim() ?? DBNull.Value);
        SQLCommand.Parameters.AddWithValue("@WorkMail", (object?)UserInfoObject.WorkMail?.Trim() ?? DBNull.Value);
        SQLCommand.Parameters.AddWithValue("@OtherInfo", (object?)UserInfoObject.OtherInfo?.Trim() ?? DBNull.Value);
        SQLCommand.Parameters.AddWithValue("@NeverReceiveSMS", UserInfoObject.NeverReceiveSMS);
        SQLCommand.Parameters.AddWithValue("@PicturePrivacySetting", UserInfoObject.PicturePrivacySetting);
        SQLCommand.Parameters.AddWithValue("@LanguageID", (int)UserInfoObject.LanguageID);
        // The insert uses these instead of @PrivateMobilePhone and @PrivateMail, so a new SMS row
        // gets empty text rather than null when no value is given; a value of only spaces also
        // becomes empty text.
        SQLCommand.Parameters.AddWithValue("@SMSPhoneNumber", string.IsNullOrWhiteSpace(UserInfoObject.PrivateMobilePhone) ? "" : UserInfoObject.PrivateMobilePhone.Trim());
        SQLCommand.Parameters.AddWithValue("@SMSEmail", string.IsNullOrWhiteSpace(UserInfoObject.PrivateMail) ? "" : UserInfoObject.PrivateMail.Trim());
        await SQLCommand.ExecuteNonQueryAsync();
    }
}
