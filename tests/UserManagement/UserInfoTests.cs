/*
 * Creates the larger product's Students, ActivitiesSMSPhoneNumbers and
 * ExportUserInfoToAdminSystems tables in a new database and gives student s1 two Students rows. It
 * checks how UserInfo combines the two rows into one set of properties. It then saves twice and
 * checks that the second save updates rows instead of adding new ones. The tables hold only the
 * columns UserInfo touches.
 */
using Microsoft.Data.SqlClient;
using UserManagement;

namespace Tests;

/// <summary>UserInfo on the caller's open connection to the larger product's database (its tables made here, as that product has them).</summary>
public class UserInfoTests
{
    [Fact]
    public async Task LoadsTheStudentsRows_SaveInfoUpdatesAndThenUpserts()
    {
        SqlServerStandIn.EnsureStarted();
        using SqlConnection Connection = new(SqlServerStandIn.ConnectionString(SqlServerStandIn.NewDatabase("UserInfo")));
        await Connection.OpenAsync();
        await SqlServerStandIn.Row(Connection, @"
Create Table Students (StudieNr NVarChar(50), WorkPhoneNumber NVarChar(50), MobilePhone NVarChar(50), PrivateMobilePhone NVarChar(50), PhoneNumber NVarChar(50),
PrivateMail NVarChar(100), WorkMobilePhone NVarChar(50), WorkMail NVarChar(100), OtherInfo NVarChar(200), FORNAVNE NVarChar(100), EFTERNAVN NVarChar(100),
Adresse NVarChar(100), Sted NVarChar(100), PostNummer NVarChar(10), City NVarChar(100), PicturePrivacySetting Int, UNILogin NVarChar(50), NeverReceiveSMS Bit,
SchoolCommunityHomeRoomNumber NVarChar(10), SchoolCommunityHomeStartDate Date, SchoolCommunityHomeEndDate Date, BirthDay NVarChar(10), BirthDate Date,
StartDato NVarChar(10), SlutDato NVarChar(10))
Create Table ActivitiesSMSPhoneNumbers (UserName NVarChar(50), PhoneNumber NVarChar(50), Email NVarChar(100), Language Int, NeverReceiveSMS Bit, PicturePrivacySetting Int)
Create Table ExportUserInfoToAdminSystems (DateTimeStamp DateTime, UserName NVarChar(50), WorkPhoneNumber NVarChar(50), PrivateMobilePhone NVarChar(50),
PhoneNumber NVarChar(50), PrivateMail NVarChar(100), WorkMobilePhone NVarChar(50), WorkMail NVarChar(100), OtherInfo NVarChar(200))");
        // Both rows share StudieNr s1 but differ field by field, so each assertion shows which row
        // a property was taken from.
        string Insert = "Insert Into Students (StudieNr, FORNAVNE, MobilePhone, WorkMail, StartDato, SlutDato, SchoolCommunityHomeStartDate, SchoolCommunityHomeEndDate, NeverReceiveSMS, PicturePrivacySetting) Values ('s1', @p0, @p1, @p2, @p3, @p4, @p5, @p6, @p7, @p8)";
        // The first row has an empty first name, a NULL mobile phone and a work mail, with
        // school-community-home dates in 2020.
        await SqlServerStandIn.Row(Connection, Insert, "", DBNull.Value, "a@work.dk", "15-08-2024", "30-06-2026", new DateTime(2020, 1, 1), new DateTime(2020, 12, 31), false, 0);
        // The second row has a name and a mobile phone but an empty work mail. Its
        // school-community-home dates run from ten days ago to ten days ahead.
        await SqlServerStandIn.Row(Connection, Insert, "Anna", "4511111111", "", "01-09-2025", "01-07-2027", DateTime.Today.AddDays(-10), DateTime.Today.AddDays(10), true, 2);

        UserInfo Info = new(Connection, "s1");

        // Empty or NULL values lose to set ones: the name and mobile phone come from row two and
        // the work mail from row one. NeverReceiveSMS and PicturePrivacySetting match row two.
        Assert.Equal(("Anna", "4511111111", "a@work.dk", true, 2), (Info.FirstName, Info.MobilePhone, Info.WorkMail, Info.NeverReceiveSMS, Info.PicturePrivacySetting));
        // The dd-MM-yyyy texts are parsed as day-month-year. The result is the earliest start,
        // 15-08-2024 from row one, and the latest end, 01-07-2027 from row two.
        Assert.Equal((new DateTime(2024, 8, 15), new DateTime(2027, 7, 1)), (Info.StartDateRealDate, Info.EndDateRealDate));
        // These are row two's dates, the range that includes today, rather than the 2020 range.
        Assert.Equal((DateTime.Today.AddDays(-10), DateTime.Today.AddDays(10)), (Info.SchoolCommunityHomeStartDateRealDate, Info.SchoolCommunityHomeEndDateRealDate));

        Info.PrivateMobilePhone = "4522222222";
        Info.PrivateMail = "anna@home.dk";
        await Info.SaveInfo(Info, Connection, true);
        Info.PrivateMail = "anna@new.dk";
        // The second save changes only the mail, so the asserts below show whether it updated the
        // rows made by the first save.
        await Info.SaveInfo(Info, Connection, true);

        // Both s1 rows in Students are updated, and the private mobile number is written into
        // MobilePhone as well.
        Assert.Equal(2, (await SqlServerStandIn.Row(Connection, "Select Count(*) From Students Where MobilePhone = '4522222222' And PrivateMobilePhone = '4522222222' And PrivateMail = 'anna@new.dk'"))[0]);
        // After two saves ActivitiesSMSPhoneNumbers holds exactly one row with the latest values.
        // The first save inserted it and the second updated it.
        Assert.Equal(new object[] { "4522222222", "anna@new.dk", true, 2, 1 }, await SqlServerStandIn.Row(Connection, "Select PhoneNumber, Email, NeverReceiveSMS, PicturePrivacySetting, (Select Count(*) From ActivitiesSMSPhoneNumbers) From ActivitiesSMSPhoneNumbers"));
        // The export table also ends with a single s1 row carrying the latest phone number and
        // mail.
        Assert.Equal(new object[] { "s1", "4522222222", "anna@new.dk", 1 }, await SqlServerStandIn.Row(Connection, "Select UserName, PrivateMobilePhone, PrivateMail, (Select Count(*) From ExportUserInfoToAdminSystems) From ExportUserInfoToAdminSystems"));
    }
}
